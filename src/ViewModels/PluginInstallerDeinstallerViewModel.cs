/*
 * Drives a progress dialog for installing or removing a plugin, with one constructor for each
 * direction. Each constructor sets the starting title and mode and then subscribes to the
 * installer's or deinstaller's events, so every later change to Progress, Text, Title and IsDone
 * comes from those handlers. Installation reports a percentage from ZIP extraction and can be
 * cancelled; removal shows an indeterminate bar and cannot be cancelled.
 */
using ReSI.Models;
using ReSI.Plugins;
using ReSI_Resources.Properties;

namespace ReSI.ViewModels
{
    internal class PluginInstallerDeinstallerViewModel : NotifyModel
    {
        private int _progress;
        private bool _isIndeterminate;
        private string _text;
        private string _title;
        private bool _canCancel;
        private bool _isDone;
        /// <summary>
        /// Only one of these two is set, depending on which constructor ran; the other stays null.
        /// </summary>
        private readonly PluginInstaller _installer;
        private readonly PluginDeinstaller _deinstaller;

        public int Progress
        {
            get { return _progress; }
            set { Set(ref _progress, value); }
        }

        public bool IsIndeterminate
        {
            get { return _isIndeterminate; }
            set { Set(ref _isIndeterminate, value); }
        }

        public string Text
        {
            get { return _text; }
            set { Set(ref _text, value); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public bool CanCancel
        {
            get { return _canCancel; }
            set { Set(ref _canCancel, value); }
        }

        public bool IsDone
        {
            get { return _isDone; }
            set { Set(ref _isDone, value); }
        }

        public PluginInstallerDeinstallerViewModel(PluginInstaller installer)
        {
            // Create view model
            IsIndeterminate = false;
            Title = string.Format(Resources.InstallingPlugin, installer.Name);
            // Installation can be cancelled through Cancel, and its progress is known from the ZIP
            // entry count, so the bar starts determinate.
            CanCancel = true;
            _installer = installer;

            _installer.ZipFile.ExtractProgress += delegate(object sender, Ionic.Zip.ExtractProgressEventArgs args)
                                                {
                                                    // Change value, if there is a value
                                                    if (args.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry)
                                                    {
                                                        // Percentage of entries done, computed in floating
                                                        // point before truncation: 3 of 12 entries gives 25,
                                                        // and 5 of 12 gives 41.
                                                        Progress = (int)(args.EntriesExtracted * 100.0 / args.EntriesTotal);
                                                        Logging.Debug("{0} -> {1} = {2}", args.EntriesExtracted, args.EntriesTotal, Progress);
                                                    }

                                                    // If a current entry
                                                    if (args.EventType == Ionic.Zip.ZipProgressEventType.Extracting_BeforeExtractEntry)
                                                    {
                                                        // Shows the name of the entry about to be extracted.
                                                        Text = string.Format(Resources.Extracting, args.CurrentEntry.FileName);
                                                    }
                                                };

            _installer.InstallDone += delegate(object sender, System.EventArgs args)
                                    {
                                      IsIndeterminate= false;
                                      // Progress is set to 100 on success even if the last
                                      // extraction event reported less.
                                      Progress= 100;
                                      Title = Resources.InstallingComplete;
                                      Text = Resources.InstallingComplete;
                                      IsDone = true;
                                    };

            _installer.ErrorOccured += delegate(object sender, Renci.SshNet.Common.ExceptionEventArgs args)
                                     {
                                         // On failure IsDone is set but Progress stays where
                                         // extraction stopped, and the text shows the exception
                                         // message under the localized error label.
                                         IsDone = true;
                                         Title = Resources.InstallingPluginFailed;
                                         Text = string.Format("{0}:\n{1}", Resources.Error, args.Exception.Message);
                                     };
        }

        public PluginInstallerDeinstallerViewModel(PluginDeinstaller deinstaller)
        {
            // Create view model
            IsIndeterminate = true;
            // Removal reports no intermediate progress, so the bar stays indeterminate and
            // cancelling stays disabled until DeinstallDone or ErrorOccured arrives.
            Title = string.Format(Resources.DeinstallingPlugin, deinstaller.Name);
            CanCancel = false;
            _deinstaller = deinstaller;

            _deinstaller.DeinstallDone += delegate(object sender, System.EventArgs args)
                                        {
                                            Title = Resources.DeinstallingComplete;
                                            Text = Resources.DeinstallingComplete;
                                            IsIndeterminate = false;
                                            Progress = 100;
                                            IsDone = true;
                                        };

            _deinstaller.ErrorOccured += delegate(object sender, Renci.SshNet.Common.ExceptionEventArgs args)
                                       {   
                                           IsDone = true;
                                           Title = Resources.DeinstallingPluginFailed;
                                           Text = string.Format("{0}:\n{1}", Resources.Error, args.Exception.Message);
                                       };
        }

        /// <summary>
        /// Only an installation can be cancelled; for a removal _installer is null and the call
        /// does nothing.
        /// </summary>
        public void Cancel()
        {
            // Cancel installer
            _installer?.Cancel();
        }
    }
}
