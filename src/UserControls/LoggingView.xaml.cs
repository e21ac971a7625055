/*
 * Code-behind for a view of log entries that sorts and filters the default collection view of the
 * view model's LoggingEntries. On load it sorts that view by DateTime, newest first. When the
 * combo box selection changes it filters the same view to entries at or above the chosen severity.
 * Both handlers change the one default view, so the sort and the filter apply together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.UserControls
{
    /// <summary>
    ///     Interaction logic for LoggingView.xaml
    /// </summary>
    public partial class LoggingView
    {
        #region Constructor

        public LoggingView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
#pragma warning disable 4014
            // BeginInvoke queues the filter change on the dispatcher and the returned operation is
            // not awaited, which is why warning 4014 is suppressed around the call.
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
#pragma warning restore 4014
            {
                LoggingSeverity newValue;
                var viewModel = DataContext as LoggingViewModel;
                if (viewModel == null) return;
                var itemView = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.LoggingEntries);
                var comboBox = sender as ComboBox;
                if (itemView == null || comboBox == null) return;
                // The selected value's text is parsed into LoggingSeverity, ignoring case; text
                // that does not parse returns early and leaves the current filter in place.
                if (!Enum.TryParse(comboBox.SelectedValue.ToString(), true, out newValue)) return;
                itemView.Filter = w =>
                {
                    try
                    {
                        var entry = w as LoggingEntry;
                        // Enum comparison uses the underlying values, so entries below the chosen
                        // level are hidden; items that are not LoggingEntry are hidden too.
                        return entry != null && entry.Severity >= newValue;
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex, true);
                        return false;
                    }
                };
            }));
        }

        private void LoggingView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as LoggingViewModel;
            if (viewModel == null) return;
            var itemView = System.Windows.Data.CollectionViewSource.GetDefaultView(viewModel.LoggingEntries);
            // Each run of Loaded adds one more SortDescription to the view.
            itemView.SortDescriptions.Add(new System.ComponentModel.SortDescription("DateTime",
                System.ComponentModel.ListSortDirection.Descending));
        }

        #endregion
    }
}
