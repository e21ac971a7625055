using ReSI.Models;
using ReSI.SSH;
using System.Text;
using System;

namespace ReSI.ViewModels
{
    internal class FbzLogViewModel : NotifyModel
    {
        #region Private Fields
        private string _logData;
        private bool _busy;
        private SshConnection _sshConnection;
        private FBZ _fbz;
        private string _title;
        private StringBuilder _stringBuilder;
        private SshDownloader _downloader;
        #endregion

        #region Properties
        public string LogData
        {
            get { return _logData; }
            set { Set(ref _logData, value, true, "LogData"); }
        }

        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value, true, "Busy"); }
        }

        public SshConnection SshConnection
        {
            get { return _sshConnection; }
            set { Set(ref _sshConnection, value, true, "SshConnection"); }
        }

        public FBZ Fbz
        {
            get { return _fbz; }
            set { Set(ref _fbz, value, true, "Fbz"); }
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value, true, "Title"); }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FbzLogViewModel"/> class.
        /// </summary>
        /// <param name="sshConnection">The SSH connection.</param>
        /// <param name="fbz">The FBZ.</param>
        public FbzLogViewModel(SshConnection sshConnection, FBZ fbz)
        {
            SshConnection = sshConnection;
            Fbz = fbz;
            Title = ReSI_Resources.Properties.Resources.Logging + ": " + Fbz.Name;
            // The log download starts as soon as the view model is created.
            Refresh();
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            // While a download is running, a further refresh is ignored.
            if (Busy)
            return;
            _downloader = new SshDownloader(SshConnection, "getlog " + Fbz.ID);
            _downloader.Completed += downloader_Completed;
            _downloader.ExceptionOccured += downloader_ExceptionOccured;
            Busy = true;
            // The builder is filled by the downloader and read only in the Completed handler.
            _downloader.Download(out _stringBuilder);

        }

        /// <summary>
        /// Handles the ExceptionOccured event of the downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void downloader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            // Unlike AccessControlViewModel, Busy is set directly without the dispatcher here.
            Busy = false;
            Logging.Error(e.Exception);
        }

        /// <summary>
        /// Handles the Completed event of the downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void downloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            Busy = false;
            LogData = _stringBuilder.ToString();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        internal void Close()
        {
            // Cancel is only called while a download is still pending.
            if (_downloader != null && Busy)
            {
                _downloader.Cancel();
            }
        }
    }
}
