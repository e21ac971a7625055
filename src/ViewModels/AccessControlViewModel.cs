/*
 * Runs remote access-mode commands over an SSH connection for one FBZ and copies successful
 * results into the local Fuser access strings. Each public action builds an SshDownloader whose
 * command text combines Fbz.ID and SshForwarding.CenterID. It attaches a completion delegate that
 * changes Access only when the remote exit code is 0, then sets Busy and starts the download. The
 * completion and exception paths both clear Busy on the WPF application dispatcher, so Busy stays
 * true from the call until one of those events fires. The constructor needs a non-null fbz because
 * it reads Fbz.Name at once.
 */
using System;

using ReSI.Models;
using ReSI.SSH;

namespace ReSI.ViewModels 
{
    public class AccessControlViewModel : NotifyModel
    {
        #region properties
        /// <summary>
        /// Supplies the CenterID placed in every command and, for the bulk actions, the
        /// AccessControl list whose entries are updated on success.
        /// </summary>
        public SshForwarding SshForwarding { get; set; }

        public SshConnection SshConnection { get; set; }

        public FBZ Fbz { get; set; }

        private bool _busy;
        /// <summary>
        /// Set to true just before each Download call and back to false by the completion or
        /// exception handler.
        /// </summary>
        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value, true, "Busy"); }
        }

        private string _filter;
        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value, true, "Filter"); }
        }


        private Fuser _selectedFuser;
        public Fuser SelectedFuser
        {
            get { return _selectedFuser; }
            set { Set(ref _selectedFuser, value, true, "SelectedFuser"); }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value, true, "Title"); }
        }
        #endregion

        #region constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="AccessControlViewModel"/> class.
        /// </summary>
        /// <param name="fbz">The FBZ.</param>
        /// <param name="forwarding">The forwarding.</param>
        /// <param name="sshConnection">The SSH connection.</param>
        public AccessControlViewModel(FBZ fbz, SshForwarding forwarding, SshConnection sshConnection)
        {
            Fbz = fbz;
            // Example: an FBZ named Lab gives the title "AccessControl: Lab"; a null fbz throws
            // here before the other properties are assigned.
            Title = string.Format("AccessControl: {0}", Fbz.Name);
            SshForwarding = forwarding;
            SshConnection = sshConnection;
        }
        #endregion

        /// <summary>
        /// Switches the access.
        /// </summary>
        /// <param name="fuser">The fuser.</param>
        public void SwitchAccess(Fuser fuser)
        {
            // Only the exact string view-only maps to full, so any other value, including null or
            // an unknown string, requests view. Example: Access "full access" gives mode view and
            // the command "accessmode view <Fbz.ID> <CenterID> FUSER_<fuser.CenterID>".
            string mode = fuser.Access == "view-only" ? "full" : "view";
            var downloader = new SshDownloader(SshConnection,
                string.Format("accessmode {0} {1} {2} FUSER_{3}", mode, Fbz.ID, SshForwarding.CenterID, fuser.CenterID));
            // The anonymous delegate captures mode and fuser so it can write the matching stored
            // string once the command succeeds; a nonzero exit code leaves Access unchanged but
            // still clears Busy.
            downloader.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
                                        {
                                            // The remote command takes "full"/"view", but the
                                            // stored Access strings are "full access"/"view-only",
                                            // and the mode choice above compares against the latter.
                                            if (args.ExitCode == 0)
                                                fuser.Access = (mode == "view") ? "view-only" : "full access";
                                            downloader_Completed(sender, args);
                                        };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            // Busy is raised before Download starts, so a handler that fires during the call still
            // leaves it false afterwards.
            Busy = true;
            downloader.Download();
        }

        /// <summary>
        /// Grants full access to all maintainers.
        /// </summary>
        public void AllWrite()
        {
            // Targets the maintainers group rather than one user; on exit code 0 every entry in
            // SshForwarding.AccessControl is marked full access locally, without re-reading the
            // state from the remote side.
            var downloader = new SshDownloader(SshConnection,
                string.Format("accessmode full {0} {1} maintainers", Fbz.ID, SshForwarding.CenterID));
            downloader.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
                                        {
                                            if (args.ExitCode == 0)
                                                foreach (Fuser f in SshForwarding.AccessControl)
                                                {
                                                    f.Access = "full access";
                                                }
                                            downloader_Completed(sender, args);
                                        };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            downloader.Download();
        }

        /// <summary>
        /// Grants view-only access to all maintainers.
        /// </summary>
        public void AllRead()
        {
            // Same flow as AllWrite with mode view; on success each listed Fuser becomes
            // view-only.
            var downloader = new SshDownloader(SshConnection,
                string.Format("accessmode view {0} {1} maintainers", Fbz.ID, SshForwarding.CenterID));
            downloader.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
                                        {
                                            if (args.ExitCode == 0)
                                                foreach (Fuser f in SshForwarding.AccessControl)
                                                {
                                                    f.Access = "view-only";
                                                }
                                            downloader_Completed(sender, args);
                                        };
            downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            downloader.Download();
        }

        /// <summary>
        /// Handles the ExceptionOccured event of the downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void downloader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            // Dispatcher.Invoke runs the assignment synchronously on the application's UI thread,
            // so the raising thread waits until Busy is cleared before the error is logged.
            System.Windows.Application.Current.Dispatcher.Invoke(
                                           new Action
                                           (() =>
                                            {
                                                Busy = false;
                                            }), System.Windows.Threading.DispatcherPriority.Normal);
            Logging.Error(e.Exception);
        }

        /// <summary>
        /// Handles the Completed event of the downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void downloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            // Runs after the delegate's Access updates, so the new Access values are already in
            // place when Busy becomes false.
            System.Windows.Application.Current.Dispatcher.Invoke(
                                            new Action
                                                (() =>
                                                                 {
                                                                     Busy = false;
                                                                 }), System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
