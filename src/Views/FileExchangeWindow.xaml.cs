/*
 * Code-behind for a WPF window that lists a remote directory and moves files over HTTP through an
 * SSH port forward. On load it builds a forwarding to a free local port, stores the resulting http
 * base URL in the view model, starts the forwarding and refreshes the listing. On closing it
 * cancels the refresh, cancels every transfer and stops the forwarding. Most actions first check
 * ConnectionEstablished and fetch the view model from DataContext, then build a request path by
 * appending an ISO-8859-1 URL-encoded name to viewmodel.FullPath. Each transfer is a
 * FileExchangeUpDownload in viewmodel.UpDownloads, which the transfer list's buttons cancel, open
 * or remove, and grid rows dragged onto that list reach DownloadFiles under the
 * "FileExchangeEntries" format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using System.Windows.Forms;
using TaskDialogInterop;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataGrid = System.Windows.Controls.DataGrid;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace ReSI.Views
{
    /// <summary>
    /// Interaction logic for FileExchangeWindow.xaml
    /// </summary>
    public partial class FileExchangeWindow
    {
        #region Constructors (1) 

        /// <summary>
        ///     Default Constructor
        /// </summary>
        public FileExchangeWindow()
        {
            InitializeComponent();
        }

        #endregion Constructors 

        #region Methods (27) 

        /// <summary>
        ///     Helper method
        /// </summary>
        private bool ConnectionEstablished()
        {
            // This returns false when DataContext is not a FileExchangeViewModel, so every action
            // guarded by it also refuses to run before the view model is bound; otherwise it needs
            // a non-null SshConnection that reports IsConnected.
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return false;

            return viewmodel.SshConnection != null && 
                   viewmodel.SshConnection.IsConnected;
        }

        /// <summary>
        ///     Event Listener - leave the window
        /// </summary>
        private void Exit_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FileExchangeWindow_OnClosing(object sender, CancelEventArgs e)
        {
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // Refresh is cancelled and Busy is cleared first, then each loader is cancelled, and
            // only then is the forwarding stopped, so cancellation is requested for every request
            // before the local port they use is shut.
            viewmodel.CancelRefresh();
            viewmodel.Busy = false;

            foreach (var upDownload in viewmodel.UpDownloads)
                upDownload.Loader.Cancel();

            // Only a forwarding that reports connected is stopped; the true flag matches the one
            // passed to StartForwarding in the Loaded handler.
            if (viewmodel.UsedSshForwarding.IsConnected)
                viewmodel.SshConnection.StopForwarding(viewmodel.UsedSshForwarding, true);
        }

        private void FileExchangeWindow_OnDrop(object sender, DragEventArgs e)
        {
            // Drops that carry no file paths, such as plain text, are ignored without a message,
            // while a file drop during a disconnect logs the Disconnected error.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // FileDrop data is an array of full local paths, one for each dropped item.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
                return;

            //upload many at once into single directory
            foreach (var item in files)
            {
                // Path.GetFileName returns an empty string for a path that ends in a separator,
                // such as "C:\\dir\\", so that entry is skipped and the loop goes on with the next
                // one.
                var filename = Path.GetFileName(item);

                if (string.IsNullOrEmpty(filename))
                    continue;

                // Each file gets its own loader and list entry, so it can be cancelled or removed
                // from the list on its own.
                var upDownload = new FileExchangeUpDownload
                                 {
                                     Loader = new FileExchangeLoader(),
                                     Name = filename
                                 };

                viewmodel.UpDownloads.Add(upDownload);

                //refresh directory after upload
                upDownload.Loader.Completed += (o, args) =>
                {
                    // BasePath is compared with FullPath at completion time, so if the user has
                    // moved to another directory during the upload, the current listing is not
                    // refreshed.
                    if ((o as FileExchangeLoader).BasePath == viewmodel.FullPath)
                        viewmodel.Refresh();
                };

                // PutFile takes the target directory, the encoded remote name and the local source
                // path; for example "Bericht ä.txt" becomes "Bericht+%e4.txt", since HttpUtility
                // encodes a space as "+" and ä as its single ISO-8859-1 byte.
                upDownload.Loader.PutFile(
                    viewmodel.FullPath,
                    HttpUtility.UrlEncode(filename, Encoding.GetEncoding("iso-8859-1")),
                    item);
            }
        }

        private void FileExchangeWindow_OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only for file drags while connected; None shows the no-drop cursor,
            // and Handled keeps child controls from overriding the effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && ConnectionEstablished()
                       ? DragDropEffects.Copy
                       : DragDropEffects.None;
            
            e.Handled = true;
        }

        private void FileExchangeWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // Setup goes on only when the main window's DataContext is a MainWindowViewModel;
            // otherwise the window stays open with no forwarding and no base URL.
            if (!(Application.Current.MainWindow.DataContext is MainWindowViewModel))
                return;

            try
            {
                Logging.Debug("Creating new Forwarding");
                // The new forwarding copies the bound address and remote port from the configured
                // SshForwarding, but takes its local port from Config.Importer.FreePort and its
                // remote bound from SshConnection.DefaultFileExchangeRemoteBound.
                viewmodel.UsedSshForwarding = new SshForwarding
                {
                    LocalBound = viewmodel.SshForwarding.LocalBound,
                    LocalPort = Config.Importer.FreePort(),
                    RemoteBound = SshConnection.DefaultFileExchangeRemoteBound,
                    RemotePort = viewmodel.SshForwarding.RemotePort
                };
                var baseurl = string.Format("http://{0}:{1}",
                                    viewmodel.UsedSshForwarding.LocalBound,
                                    viewmodel.UsedSshForwarding.LocalPort);

                Logging.Debug("BaseUrl: " + baseurl);

                // BaseUrl is set and Refresh is called only after StartForwarding returns without
                // throwing; any exception in this block is logged and closes the window.
                viewmodel.SshConnection.StartForwarding(viewmodel.UsedSshForwarding, true);

                viewmodel.BaseUrl = baseurl;
                viewmodel.Refresh();
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
                Close();
            }
        }

        /// <summary>
        ///     Listener for file download menu item
        /// </summary>
        private void Download_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // ToList copies the current selection, so DownloadFiles works on its own list and not
            // on the live SelectedItems collection.
            DownloadFiles(viewmodel.SelectedItems.ToList());
        }

        private void DownloadFiles(List<FileExchangeEntry> items)
        {
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // An empty list does nothing, a single item is saved through a save dialog, and
            // several items go into one folder chosen in a folder browser.
            if (items.Count == 0)
                return;

            if (items.Count == 1)
            {
                var item = items.First();

                // The dialog is filled in with the remote name and its extension and opens on the
                // desktop.
                var saveFileDialog = new SaveFileDialog
                {
                    FileName = item.Name,
                    DefaultExt = Path.GetExtension(item.Name),
                    InitialDirectory =
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // ShowDialog returns a nullable bool, so both cancel and null abort the download.
                if (saveFileDialog.ShowDialog(Application.Current.MainWindow) != true)
                    return;

                var upDownload = new FileExchangeUpDownload
                                 {
                                     Loader = new FileExchangeLoader(),
                                     Name = item.Name
                                 };
                viewmodel.UpDownloads.Add(upDownload);

                // FullPath is used directly as the prefix of the encoded name, with no separator
                // added here; downloads attach no Completed handler because they leave the remote
                // listing unchanged.
                upDownload.Loader.GetFile(
                    viewmodel.FullPath + HttpUtility.UrlEncode(item.Name, Encoding.GetEncoding("iso-8859-1")),
                    saveFileDialog.FileName);

                return;
            }

            var dialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = ReSI_Resources.Properties.Resources.DownloadFilesDescription
            };

            // The WinForms folder dialog needs an IWin32Window owner, which the GetIWin32Window
            // extension supplies for this WPF window.
            if (dialog.ShowDialog(this.GetIWin32Window()) != System.Windows.Forms.DialogResult.OK)
                return;

            foreach (var entry in items)
            {
                var upDownload = new FileExchangeUpDownload
                                 {
                                     Loader = new FileExchangeLoader(),
                                     Name = entry.Name
                                 };
                viewmodel.UpDownloads.Add(upDownload);

                // The local target is SelectedPath, a backslash and the remote name, so "C:\\Temp"
                // and "a.txt" give "C:\\Temp\\a.txt"; this method does not check for files that
                // already exist there.
                upDownload.Loader.GetFile(
                    viewmodel.FullPath + HttpUtility.UrlEncode(entry.Name, Encoding.GetEncoding("iso-8859-1")),
                    dialog.SelectedPath + "\\" + entry.Name);
            }
        }

        /// <summary>
        ///     File upload event listener
        /// </summary>
        private void Upload_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }


            // An empty filter shows no file-type list, and Multiselect lets one dialog queue
            // several uploads.
            var dialog = new OpenFileDialog
            {
                Filter = "",
                Multiselect = true,
            };

            if (dialog.ShowDialog(Application.Current.MainWindow) != true)
                return;

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            //upload many at once into single directory
            foreach (var item in dialog.FileNames)
            {
                var filename = Path.GetFileName(item);
                
                // Unlike the drop handler, an empty file name here returns from the method, so any
                // remaining selected files are not uploaded.
                if (string.IsNullOrEmpty(filename))
                    return;

                var upDownload = new FileExchangeUpDownload
                                 {
                                     Loader = new FileExchangeLoader(),
                                     Name = filename
                                 };

                viewmodel.UpDownloads.Add(upDownload);

                //refresh directory after upload
                upDownload.Loader.Completed += (o, args) =>
                                               {
                                                   if ((o as FileExchangeLoader).BasePath == viewmodel.FullPath)
                                                       viewmodel.Refresh();
                                               };

                upDownload.Loader.PutFile(
                    viewmodel.FullPath,
                    HttpUtility.UrlEncode(filename, Encoding.GetEncoding("iso-8859-1")),
                    item);
            }
        }

        /// <summary>
        ///     Listener for refresh
        /// </summary>
        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            if(!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            // A refresh that is still running makes a new request wait for nothing: the click is
            // simply ignored.
            if (viewmodel.Busy)
                return;

            viewmodel.Refresh();
        }

        /// <summary>
        ///     Map enter on an entry to changing into its directory
        /// </summary>
        private void EntriesItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter leads straight to ChangeDirectory, which checks Busy and the entry type but
            // not the connection, whereas the double-click path checks the connection first.
            if (e.Key == Key.Enter)
                ChangeDirectory(sender);
        }

        /// <summary>
        ///     Change into the directory on left double click
        /// </summary>
        private void EntriesItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Right and middle double clicks are ignored, so only the left button opens a
            // directory.
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            ChangeDirectory(sender);
        }

        /// <summary>
        ///     File - New Directory event listener
        /// </summary>
        private void NewFolder_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            // The shared AskReasonView dialog is reused in its one-line input mode to ask for the
            // folder name.
            var askViewModel = new AskReasonViewModel
                       {
                           AskOneLineInput = true,
                           Title = ReSI_Resources.Properties.Resources.NewFolder
                       };

            var view = new AskReasonView
                       {
                           DataContext = askViewModel,
                           Owner = this
                       };

            view.ShowDialog();

            // Only an explicit false aborts; a null DialogResult falls through, and the
            // empty-input check below decides.
            if (view.DialogResult.HasValue)
                if (!view.DialogResult.Value)
                    return;

            if (string.IsNullOrEmpty(askViewModel.OneLineInput))
                return;

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            // The new directory's URL is FullPath followed by the encoded folder name, and the
            // listing is refreshed right after the call.
            FileExchangeLoader.CreateDirectory(viewmodel.FullPath +
                                               HttpUtility.UrlEncode(askViewModel.OneLineInput, Encoding.GetEncoding("iso-8859-1")));

            viewmodel.Refresh();
        }

        /// <summary>
        ///     File - Remove listener
        /// </summary>
        private void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            if (!viewmodel.SelectedItems.Any())
                return;

            // Selected names are joined with ", ", for example "a.txt, b", and the plural wording
            // is used when more than one item is selected.
            if (!AskReallyRemove(
                string.Join(", ", viewmodel.SelectedItems.Select(i => i.Name).ToArray()),
                viewmodel.SelectedItems.Count > 1))
                return;

            // One Delete is issued for each selected item, followed by a single refresh for the
            // whole batch.
            foreach (var item in viewmodel.SelectedItems)
                FileExchangeLoader.Delete(viewmodel.FullPath + 
                                         HttpUtility.UrlEncode(item.Name, Encoding.GetEncoding("iso-8859-1")));

            viewmodel.Refresh();
        }

        //Removes an up-/download from the list
        private void RemoveUpDownload_OnClick(object sender, RoutedEventArgs e)
        {
            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            var control = sender as Control;
            if (control == null)
                return;

            var upDownload = control.Tag as FileExchangeUpDownload;
            if (upDownload == null)
                return;

            // A transfer whose WebClient exists and reports IsBusy stays in the list; it has to be
            // cancelled or finish first.
            if (upDownload.Loader.WebClient != null &&
                upDownload.Loader.WebClient.IsBusy)
                return;

            viewmodel.UpDownloads.Remove(upDownload);
        }

        private void UpDownload_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListBoxItem;
            if (item == null)
                return;

            var upDownload = item.DataContext as FileExchangeUpDownload;
            if (upDownload == null)
                return;

            // Only loaders that report 100 percent are opened; Process.Start with a file path
            // opens it in the program associated with its type.
            if (upDownload.Loader.ProgressPercentage != 100)
                return;

            try
            {
                Process.Start(upDownload.Loader.LocalFile);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void CancelUpDownload_OnClick(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var upDownload = control.Tag as FileExchangeUpDownload;
            if (upDownload == null)
                return;

            // Cancel, Remove and the open buttons all find their transfer through the Tag of the
            // sending control.
            upDownload.Loader.Cancel();
        }

        private void OpenFolderOfFile_OnClick(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var upDownload = control.Tag as FileExchangeUpDownload;
            if (upDownload == null)
                return;

            try
            {
                // The explorer "/select," argument opens the folder with the file highlighted, and
                // the path is quoted so that names with spaces stay one argument.
                Process.Start("explorer.exe", "/select, \"" + upDownload.Loader.LocalFile + "\"");
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void OpenFile_OnClick(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var upDownload = control.Tag as FileExchangeUpDownload;
            if (upDownload == null)
                return;

            try
            {
                Process.Start(upDownload.Loader.LocalFile);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void DataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key reuses the remove handler, passing null for the event args, which
            // Remove_OnClick does not read.
            if (e.Key == Key.Delete)
                Remove_OnClick(sender, null);
        }

        private void UpDownloads_DragOver(object sender, DragEventArgs e)
        {
            // Only the custom "FileExchangeEntries" format from the entries grid is accepted here,
            // so files dragged from the desktop get None.
            e.Effects = e.Data.GetDataPresent("FileExchangeEntries") && ConnectionEstablished()
                       ? DragDropEffects.Copy
                       : DragDropEffects.None;

            e.Handled = true;
        }

        private void UpDownloads_Drop(object sender, DragEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }
            
            if (e.Data.GetDataPresent("FileExchangeEntries"))
            {
                // The as cast gives null, and the drop is ignored, when the stored payload is not
                // a List<FileExchangeEntry>.
                var items = e.Data.GetData("FileExchangeEntries") as List<FileExchangeEntry>;
                if (items == null)
                    return;

                Logging.Debug("Received count: " + items.Count);

                DownloadFiles(items);
            }
        }

        private void EntriesGrid_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // The drag starts when the pointer leaves the grid with the left button held, not
            // after a movement threshold inside it.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            var from = sender as DependencyObject;
            if (from == null)
                return;

            var items = viewmodel.SelectedItems;

            Logging.Debug("Selected count: " + items.Count);

            try
            {
                // DragDrop.DoDragDrop blocks until the drop ends, so UpDownloads_Drop runs inside
                // this call and any exception from it is caught and logged here.
                var dataobject = new DataObject("FileExchangeEntries", items);
                DragDrop.DoDragDrop(from, dataobject, DragDropEffects.Copy);
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
            }
        }

        private void Backward_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ConnectionEstablished())
            {
                Logging.Error(ReSI_Resources.Properties.Resources.Disconnected, SkipExistingErrorDialog: true);
                return;
            }

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            // OnTop marks the top directory, so there is nothing to go back to.
            if (viewmodel == null || viewmodel.OnTop)
                return;

            // The last two segments of the split are dropped; with a trailing slash, "/a/b/"
            // splits into "", "a", "b", "" and joining the first two gives "/a".
            var directories = viewmodel.RelativePath.Split(new[] {'/'});
            viewmodel.RelativePath = string.Join("/", directories, 0, directories.Length - 2);

            Logging.Debug("Back To: " + viewmodel.RelativePath);

            viewmodel.Refresh();
        }

        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            /*
             * There exists a problem within the multiselect based on rowheader or cell selection. 
             * The user unable to perform drag actions on selected rows.
             */
            // get the depencency object
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            // Marking the mouse-down handled on a row that is already part of a multi-row
            // selection keeps the DataGrid from reducing the selection to that row, so a drag can
            // carry all selected rows.
            var grid = sender as DataGrid;
            if (grid == null)
                return;
    
            // fnd the parent row
            while (originalSource != null && !(originalSource is DataGridRow))
                originalSource = VisualTreeHelper.GetParent(originalSource);
    
            // set the handled state of event if one or more rows are currently seleceted
            if (originalSource != null && 
                grid.SelectedItems.Contains((originalSource as DataGridRow).Item) && 
                grid.SelectedItems.Count > 1)
                e.Handled = true;
        }

        /// <summary>
        ///     Helper method
        /// </summary>
        private void ChangeDirectory(object sender)
        {
            // The sender is the row control, and its DataContext holds the FileExchangeEntry.
            var item = sender as Control;
            if (item == null)
                return;

            FileExchangeViewModel viewmodel = DataContext as FileExchangeViewModel;
            if (viewmodel == null)
                return;

            if (viewmodel.Busy)
                return;

            var entry = item.DataContext as FileExchangeEntry;
            if (entry == null)
                return;

            // Only entries typed "DIR" can be opened; files are left alone.
            if (entry.Type != "DIR")
                return;

            // From "/" with entry "docs" this gives "/docs", and from "/docs" with "img" it gives
            // "/docs/img".
            viewmodel.RelativePath = string.Format("{0}/{1}",
                                                    viewmodel.RelativePath != "/" ? viewmodel.RelativePath : "",
                                                    entry.Name);
            
            viewmodel.Refresh();
        }

        /// <summary>
        ///     Helper method
        /// </summary>
        private bool AskReallyRemove(string filename, bool multiple)
        {
            // Yes and No are custom buttons, so the result is the index of the clicked button
            // rather than a standard dialog result.
            var options = new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.ReallyRemove,
                    multiple ? ReSI_Resources.Properties.Resources.Files : ReSI_Resources.Properties.Resources.File, 
                    filename),
                Owner = this,
                CustomButtons = new[] { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No },
                MainIcon = VistaTaskDialogIcon.Information
            };


            //show a confirmation box
            var result = TaskDialog.Show(options);
            // Index 0 is the first custom button, Yes; any other value counts as No.
            return result.CustomButtonResult == 0;
        }
        #endregion Methods 
    }
}
