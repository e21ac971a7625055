/*
 * Lets the user download, convert and delete recordings held by a RecordingsBrowserViewModel over
 * its SSH connection. Each row button carries its Recording in Tag. A download runs a remote
 * command such as "rawfile 42" into a chosen file through an SshDownloader stored on the
 * recording, so a second click on the same button cancels it. Convert and delete go through
 * SendCommand, which marks the view model busy until the command completes and then refreshes the
 * list. Closing the window cancels running downloads and closes the view model.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReSI.Extensions;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using TaskDialogInterop;
using Control = System.Windows.Controls.Control;

namespace ReSI.Views
{
    public partial class RecordingsBrowserView
    {
        public RecordingsBrowserView()
        {
            InitializeComponent();
        }

        private void Exit_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as RecordingsBrowserViewModel;
            if (viewmodel == null)
                return;
            // Skips the refresh while a command sent through SendCommand is still running; its
            // completion refreshes anyway.
            if (viewmodel.Busy)
                return;
            viewmodel.Refresh();
        }

        private void DownloadVideo_OnClick(object sender, RoutedEventArgs e)
        {
            // "cooked" selects the converted video, which takes its extension from VideoType and
            // its size from VideoSize.
            DownloadAsync(sender, "cookedfile", "cooked");
        }

        private void DownloadRaw_OnClick(object sender, RoutedEventArgs e)
        {
            // The raw recording uses the fixed extension "fbs" and RawSize.
            DownloadAsync(sender, "rawfile", "fbs");
        }

        /// <summary>
        /// what is the remote command verb placed before the recording ID; filetype is either
        /// "cooked" or a raw extension.
        /// </summary>
        private void DownloadAsync(object sender, string what, string filetype)
        {
            var viewmodel = DataContext as RecordingsBrowserViewModel;
            if (viewmodel == null)
                return;

            var control = sender as Control;
            if (control == null)
                return;

            var recording = control.Tag as Recording;
            if (recording == null)
                return;

            // An existing downloader means a transfer is already running, so this click cancels it
            // instead of starting another.
            if (recording.Downloader != null)
            {
                recording.Downloader.Cancel();
                return;
            }

            // For a cooked "webm" recording the default extension becomes ".webm"; the raw "fbs"
            // is given without a dot.
            var sfd = new SaveFileDialog
            {
                FileName = recording.Name,
                DefaultExt = (filetype == "cooked") ? "." + recording.VideoType : filetype,
                InitialDirectory =
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
            };
            // FilterIndex is 1-based: 1 is AVI, 2 is WebM and 3 is All files.
            sfd.Filter = "AVI files (.avi)|*.avi|WebM files (.webm)|*.webm|All files (*.*)|*.*";
            if (filetype != "cooked")
            {
                sfd.FilterIndex = 3;
            }
            else
            {
                // The filter follows the video type, e.g. "avi" gives index 1; unknown types fall
                // back to All files.
                switch (recording.VideoType)
                {
                    case "avi":
                        sfd.FilterIndex = 1;
                        break;
                    case "webm":
                        sfd.FilterIndex = 2;
                        break;
                    default:
                        sfd.FilterIndex = 3;
                        break;
                }
            }
            // ShowDialog returns a nullable bool, so both false and null abort the download.
            if (sfd.ShowDialog(Application.Current.MainWindow) != true)
                return;

            var size = (filetype == "cooked") ? recording.VideoSize : recording.RawSize;
            // The remote command is "<what> <ID>", e.g. "cookedfile 7", and the size is passed
            // along with the target file.
            recording.Downloader = new SshDownloader(viewmodel.SshConnection,
                                                     string.Format("{0} {1}", what, recording.ID), sfd.FileName,
                                                     size);
            recording.Downloader.DownloadAsync();
        }

        private void Convert_OnClick(object sender, RoutedEventArgs e)
        {
            var viewmodel = DataContext as RecordingsBrowserViewModel;
            if (viewmodel == null)
                return;

            var control = sender as Control;
            if (control == null)
                return;

            var recording = control.Tag as Recording;
            if (recording == null)
                return;

            // The same button toggles: it starts conversion, or aborts it while IsConverting is
            // set.
            var what = "cook";
            if (recording.IsConverting)
                what = "abort-cooking";
            SendCommand(recording, what);
        }

        private void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            var control = sender as Control;
            if (control == null)
                return;

            var recording = control.Tag as Recording;
            if (recording == null)
                return;

            var td = new TaskDialogOptions
            {
                Title = ReSI_Resources.Properties.Resources.AskReallyRemove,
                MainInstruction = string.Format(ReSI_Resources.Properties.Resources.ReallyRemove, ReSI_Resources.Properties.Resources.Recording, recording.Name),
                CustomButtons = new[] {ReSI_Resources.Properties.Resources._Yes, ReSI_Resources.Properties.Resources._No},
                MainIcon = VistaTaskDialogIcon.Information,
                Owner = GetWindow(this)
            };
            var tdResult = TaskDialog.Show(td);
            // CustomButtonResult 0 is the first custom button, Yes; any other result sends
            // nothing.
            if (tdResult.CustomButtonResult == 0)
                SendCommand(recording, "delete");
        }

        private void SendCommand(Recording recording, string what)
        {
            var viewmodel = DataContext as RecordingsBrowserViewModel;
            if (viewmodel == null)
                return;

            // This constructor has no target file, so it only runs the command.
            var sd = new SshDownloader(viewmodel.SshConnection, string.Format("{0} {1}", what, recording.ID));
            viewmodel.Busy = true;
            // Command failures are reported through Logging.Error instead of being raised here.
            sd.ExceptionOccured += (o, args) => Logging.Error(args.Exception, true);
            // Busy is cleared and the list reloaded once the command finishes, so a deleted or
            // converting recording shows its new state.
            sd.Completed += (a, b) =>
                            {
                                viewmodel.Busy = false;
                                viewmodel.Refresh();
                            };
            sd.Download();
        }

        private void RecordingsBrowserView_OnClosing(object sender, CancelEventArgs e)
        {
            var viewmodel = DataContext as RecordingsBrowserViewModel;
            if (viewmodel == null)
                return;

            // Only recordings that are downloading and still hold a downloader are cancelled,
            // before the view model closes the connection.
            foreach (
                var recording in viewmodel.Recordings.Where(
                    recording => recording.IsDownloading && recording.Downloader != null))
                recording.Downloader.Cancel();
            viewmodel.Close();
        }
    }
}
