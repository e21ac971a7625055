/*
 * Code-behind for a window that lists Fuser entries in a data grid with access switches. When the
 * DataContext is set, the window subscribes to the view model's PropertyChanged. A change to
 * Filter re-filters the grid's default collection view and selects the first visible entry. The
 * buttons forward to the view model's SwitchAccess, AllWrite and AllRead.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;

namespace ReSI.Views
{
    public partial class AccessControlWindow  : OwnWindow
    {
        public AccessControlWindow()
        {
            InitializeComponent();
        }

        private void AccessControlWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = DataContext as AccessControlViewModel;
            if (viewModel == null) return;

            Logging.Debug("Attaching to Properties");

            viewModel.PropertyChanged += viewModel_PropertyChanged;
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as AccessControlViewModel;
            if (viewModel == null) return;
            viewModel.Filter = string.Empty;
        }

        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke queues the re-filter on the UI thread and returns at once, so the grid
            // is only touched there.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var viewModel = DataContext as AccessControlViewModel;

                if (e.PropertyName != "Filter" || viewModel == null) return;

                // weird: http://stackoverflow.com/questions/568966/how-do-i-dynamically-filter-wpf-datagrid
                var view = CollectionViewSource.GetDefaultView(FuserDataGrid.ItemsSource);
                // Reads Filter by reflection and lowercases it for matching. A null Filter throws
                // at ToString.
                var value = viewModel.GetType().GetProperty(e.PropertyName).GetValue(viewModel, null).ToString().ToLower();
                // The predicate runs for every row each time the view refreshes. A row that throws
                // is logged and hidden.
                view.Filter = w =>
                              {
                                  try
                                  {
                                      // Only the Maintainer.Name and Access properties are passed
                                      // to FilterHelper as fields to match.
                                      var include = new[] {"Maintainer.Name", "Access"};
                                      return FilterHelper.Filter(w as Fuser, include, value);
                                  }
                                  catch (Exception exception)
                                  {
                                      Logging.Error(exception, true);
                                      return false;
                                  }
                              };
                // Selects the first row still visible, or null when the filter hides every row.
                viewModel.SelectedFuser = view.Cast<Fuser>().FirstOrDefault();
            }));
        }

        private void SwitchAccess_Click(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null) return;
            Logging.Debug("SwitchAccess_Click: {0} {1} {2}", sender, DataContext, control.DataContext.GetType());
            // Only a control whose DataContext is a Fuser switches access. Any other control is
            // ignored.
            var fuser = control.DataContext as Fuser;
            if (fuser == null) return;
            (DataContext as AccessControlViewModel).SwitchAccess(fuser);
        }

        private void AllWrite_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as AccessControlViewModel).AllWrite();
        }

        private void AllRead_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as AccessControlViewModel).AllRead();
        }
    }
}
