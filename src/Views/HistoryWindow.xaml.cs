/*
 * Code-behind for a history window whose DataContext is expected to be a HistoryViewModel, and
 * every handler does nothing when it is not. Save hands a chosen file name to SaveToFile. Remove
 * passes the entries that pass the default collection view's filter. The context-menu handlers
 * instead take the selection of the DataGrid held in the clicked MenuItem's Tag. Both save paths
 * get their target from GetFilename, and unloading drops the filter predicate from the default
 * view.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.ViewModels;


namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for HistoryWindow.xaml
    /// </summary>
    public partial class HistoryWindow : OwnWindow
    {
        public HistoryWindow()
        {
            InitializeComponent();
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;

            var fileName = GetFilename();
            if (fileName == null) return;

            viewmodel.SaveToFile(fileName);
        }

        void Remove_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;

            // Enumerating the default view yields only the entries that pass its current Filter,
            // so Remove acts on the filtered entries and not on the whole collection.
            var view = CollectionViewSource.GetDefaultView(viewmodel.HistoryEntries);
            // ToList takes a snapshot first, so RemoveSelection can change HistoryEntries while
            // nothing is still enumerating the view.
            viewmodel.RemoveSelection(view.Cast<HistoryEntry>().ToList());
        }

        void SaveSelected_Click(object sender, RoutedEventArgs e)
        {
            var clickedItem = sender as MenuItem;
            if (clickedItem == null) return;
            // The DataGrid comes from the menu item's Tag. If the Tag holds no DataGrid, the click
            // is ignored.
            var dataGrid = clickedItem.Tag as DataGrid;
            if (dataGrid == null) return;

            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;

            var fileName = GetFilename();
            if (fileName == null) return;
    
            // SelectedItems is copied into a typed list before it is passed on, so later selection
            // changes do not affect what is saved.
            viewmodel.SaveSelectionToFile(fileName, dataGrid.SelectedItems.Cast<HistoryEntry>().ToList());
        }

        void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            var clickedItem = sender as MenuItem;
            if (clickedItem == null) return;
            var dataGrid = clickedItem.Tag as DataGrid;
            if (dataGrid == null) return;

            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;

            viewmodel.RemoveSelection(dataGrid.SelectedItems.Cast<HistoryEntry>().ToList());
        }

        string GetFilename()
        {

            // Configure save file dialog box
            var dlg = new SaveFileDialog
                      {
                          FileName = "ReSI-History",
                          DefaultExt = ".csv",
                          Filter = "csv documents (.csv)|*.csv"
                      };

            // Show save file dialog box
            var result = dlg.ShowDialog(Application.Current.MainWindow);
            // ShowDialog returns bool?, so both null and false (cancelled) return null, which
            // every caller treats as an abort.
            if (result != true) return null;

            // A file already at the chosen path is deleted before the name is returned, so saving
            // starts with no file at that path.
            if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);

            return dlg.FileName;
        }

        void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;
            viewmodel.Filter = string.Empty;
        }

        void HistoryWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as HistoryViewModel;
            if (viewmodel == null) return;
            var view = CollectionViewSource.GetDefaultView(viewmodel.HistoryEntries);
            // The default view belongs to the HistoryEntries collection and is shared by every
            // binding to it, so a filter left here would still apply the next time the collection
            // is shown.
            view.Filter = null;
        }
    }
}
