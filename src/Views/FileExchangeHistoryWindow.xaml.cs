/*
 * Window listing file transfers of an SSH connection, with commands to refresh, delete and
 * download the selected entries. Deleting asks for confirmation and then sends one "delete <ID>"
 * command per entry, blocking until each finishes. Downloading sends "getxfer <ID>" per entry and
 * writes the result to a file chosen through a save dialog for one entry or a folder dialog for
 * several. The FileExchangeHistoryViewModel in DataContext supplies the SSH connection, the busy
 * flag and the refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TaskDialogInterop;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI_Resources.Properties;
using Microsoft.Win32;
using Application = System.Windows.Application;

using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;

namespace ReSI.Views
{
    public partial class FileExchangeHistoryWindow
    {

        public FileExchangeHistoryWindow()
        {
            InitializeComponent();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as FileExchangeHistoryViewModel;
            if (viewmodel != null) viewmodel.Refresh();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as FileExchangeHistoryViewModel;
            // Materialised once so the same array is used for the prompt, the loop and the
            // last-entry check.
            var selected = TransfersDataGrid.SelectedItems.Cast<TransferEntry>();
            var fileExchangeEntries = selected as TransferEntry[] ?? selected.ToArray();
            if (viewmodel == null || !fileExchangeEntries.Any()) return;

            // With entries "a.txt" and "b.txt" selected, the prompt names "a.txt, b.txt" and uses
            // the plural word.
            if (!AskReallyRemove(String.Join(", ", fileExchangeEntries.Select(i => i.Filename).ToArray()), fileExchangeEntries.Count() > 1)) return;
            
            foreach (var entry in fileExchangeEntries)
            {
                var sshDownloader = new SshDownloader(viewmodel.SshConnection, $"delete {entry.ID}");
                viewmodel.Busy = true;
                sshDownloader.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
                {
                    Logging.Error(args.Exception, true, true);
                };
                // Only the last entry's completion clears Busy and refreshes; since each deletion
                // blocks, that is also the last to finish.
                sshDownloader.Completed += delegate(object a, SshDownloader.DownloadEventArgs b)
                {
                    if (entry != fileExchangeEntries.Last()) return;

                    viewmodel.Busy = false;
                    viewmodel.Refresh();
                };
                sshDownloader.DownloadBlocking();
            }
        }

        /// <summary>
        /// Returns true only when the first custom button (Yes, index 0) is chosen; dismissing the
        /// dialog leaves CustomButtonResult null and counts as no.
        /// </summary>
        private bool AskReallyRemove(string filename, bool multiple)
        {
            var tdOpts = new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                MainInstruction =
                    String.Format(ReSI_Resources.Properties.Resources.ReallyRemove, multiple ? ReSI_Resources.Properties.Resources.Files : ReSI_Resources.Properties.Resources.File,
                        filename),
                CustomButtons = new[] { ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No },
                MainIcon = VistaTaskDialogIcon.Information,
                Owner = this
            };

            var result = TaskDialog.Show(tdOpts);
            return result.CustomButtonResult != null && result.CustomButtonResult.Value == 0;
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as FileExchangeHistoryViewModel;

            if (viewmodel == null) return;

            var selected = TransfersDataGrid.SelectedItems.Cast<TransferEntry>();
            var fileExchangeEntries = selected as TransferEntry[] ?? selected.ToArray();
            if (!fileExchangeEntries.Any()) return;

            // One entry gets a save dialog so the user can rename it; several go into a chosen
            // folder under their usable filenames.
            if (fileExchangeEntries.Count() == 1)
            {
                var entry = fileExchangeEntries.First();
                var savefile = new SaveFileDialog
                {
                    FileName = entry.UseableFilename,
                    DefaultExt = Path.GetExtension(entry.UseableFilename)
                };
                var result = savefile.ShowDialog(Application.Current.MainWindow);
                if (result != true) return;

                // The downloader is kept on the entry, and the size is passed along with the
                // command and target path.
                entry.Downloader = new SshDownloader(viewmodel.SshConnection, $"getxfer {entry.ID}",
                    savefile.FileName, entry.Size);
                entry.Downloader.DownloadAsync();
            }
            else
            {
                // Determine, which Directory should be bound
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    Description = ReSI_Resources.Properties.Resources.DownloadFilesDescription
                };
                var result = dialog.ShowDialog(this.GetIWin32Window());

                if (result != System.Windows.Forms.DialogResult.OK) return;

                foreach (var entry in fileExchangeEntries)
                {
                    // Each download is started asynchronously, so several transfers can run at
                    // once.
                    entry.Downloader = new SshDownloader(viewmodel.SshConnection, $"getxfer {entry.ID}",
                    dialog.SelectedPath + "\\"+ entry.UseableFilename, entry.Size);
                    entry.Downloader.DownloadAsync();
                }
            }
        }

        private void TransfersDataGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                Remove_Click(sender, null);
        }
    }
}
