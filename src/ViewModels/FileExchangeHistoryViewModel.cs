/*
 * Keeps an observable list of file transfers for one FBZ in step with the remote side by running
 * the "list xml xfer" command and merging its XML result. Refresh starts a download into _listXml
 * unless one is already running. The completion handler parses TRANSFER elements into
 * TransferEntry objects, then hands the list to UpdateTransfers on the WPF dispatcher, which
 * merges by ID and clears Busy. A DispatcherTimer calls Refresh periodically once RefreshInterval
 * is set to a positive number of seconds, and the constructor starts the first load immediately.
 */
using ReSI.Models;
using ReSI.SSH;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace ReSI.ViewModels
{
    internal class FileExchangeHistoryViewModel : NotifyModel
    {
        #region Private Fields
        private bool _busy;
        private FBZ _fbz;
        private SshConnection _sshConnection;
        private int _refreshInterval;
        private SshDownloader _listloader;
        private StringBuilder _listXml;
        /// <summary>
        /// Each tick calls Refresh; the timer's interval and whether it runs are controlled only by
        /// the RefreshInterval setter.
        /// </summary>
        private readonly DispatcherTimer _reloadTimer;
        #endregion

        #region Properties
        public FBZ Fbz
        {
            get { return _fbz; }
            set { Set(ref _fbz, value, true, "Fbz"); }
        }

        public SshConnection SshConnection
        {
            get { return _sshConnection; }
            set { Set(ref _sshConnection, value, true, "SshConnection"); }
        }

        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value, true, "Busy"); }
        }

        public int RefreshInterval
        {
            get { return _refreshInterval; }
            set
            {
                Set(ref _refreshInterval, value, true, "RefreshInterval");
                // The timer is stopped on every assignment, so zero or a negative value turns auto
                // reload off. Example: 30 restarts it to tick every 30 seconds, and because
                // Refresh returns early while Busy, a slow download just skips ticks.
                _reloadTimer.Stop();
                if (_refreshInterval <= 0) return;
                _reloadTimer.Interval = TimeSpan.FromSeconds(_refreshInterval);
                _reloadTimer.Start();
            }
        }

        public ObservableCollection<TransferEntry> Transfers { get; private set; }
        #endregion

        public FileExchangeHistoryViewModel(SshConnection connection, FBZ fbz)
        {
            Fbz = fbz;
            SshConnection = connection;
            Transfers = new ObservableCollection<TransferEntry>();
            // The timer must exist before anything assigns RefreshInterval, because the setter
            // uses it.
            _reloadTimer = new DispatcherTimer();
            _reloadTimer.Tick += _reloadTimer_Tick;
            Refresh();
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            // A refresh requested while a download is in flight is dropped, not queued.
            if (Busy) return;
            _listloader = new SshDownloader(SshConnection, "list xml xfer " + Fbz.ID);
            _listloader.Completed += listloader_Completed;
            _listloader.ExceptionOccured += loader_ExceptionOccured;
            Busy = true;
            // The downloader hands out through the out parameter the StringBuilder it fills; the
            // completion handler reads the result through _listXml.
            _listloader.Download(out _listXml);

        }

        /// <summary>
        /// Handles the Completed event of the listloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void listloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
        {
            Logging.Debug("Completed: " + _listXml);
            // An exception on the completion args or empty output ends the refresh without
            // touching Transfers, so the previous list stays in place.
            if (e.Exception != null || String.IsNullOrEmpty(_listXml.ToString()))
            {
                Logging.Debug("Skipping List-Parsing", e.Exception);
                Busy = false;
                return;
            }

            List<TransferEntry> transferslist = new List<TransferEntry>();

            try
            {
                var xdoc = XDocument.Parse(_listXml.ToString());
                if (xdoc.Root == null)
                {
                    Logging.Error(ReSI_Resources.Properties.Resources.NoRootElement);
                    Busy = false;
                    return;
                }


                // The version read from the TRANSFERS document decides how DATE is parsed: the
                // flag passed to GetDateTimeFromXml is true only for ApiVersion.V1 or newer.
                var version = SshApiVersion.FromXml(xdoc, "TRANSFERS");

                IEnumerable<XElement> elements = xdoc.Root.Descendants("TRANSFER");
                // AddRange enumerates at once, so a TRANSFER without an ID attribute throws here,
                // and the catch below logs it and abandons the whole list. Filenames are
                // URL-decoded as ISO-8859-1, so %E4 becomes ä.
                transferslist.AddRange(
                    elements.Select(
                        transfer =>
                        new TransferEntry
                            {
                                ID = transfer.Attribute("ID").Value,
                                State = transfer.GetStringFromXml("STATE"),
                                Size = transfer.GetUInt64FromXml("SIZE"),
                                Date = transfer.GetDateTimeFromXml("DATE", version >= ApiVersion.V1),
                                Filename = HttpUtility.UrlDecode(transfer.GetStringFromXml("FILENAME"), Encoding.GetEncoding("iso-8859-1")),
                                Operation = transfer.GetStringFromXml("OPERATION")
                            }));
                
            } catch (Exception ex)
            {
                Logging.Error(ex);
                Busy = false;
                return;
            }

            // Parsing stays on the thread that raised Completed; only the collection changes run
            // on the dispatcher thread that owns the bound UI.
            Application.Current.Dispatcher.Invoke(
                                               new Action
                                                   (() => UpdateTransfers(transferslist)),
                                               DispatcherPriority.Normal);


        }

        /// <summary>
        /// Updates the transfers.
        /// </summary>
        /// <param name="newlist">The newlist.</param>
        private void UpdateTransfers(List<TransferEntry> newlist)
        {
            // Merge by ID: new entries are added, existing ones are updated in place, which keeps
            // the bound rows and their selection.
            foreach (TransferEntry transfer in newlist)
            {
                // A new ID is appended first, so the First lookup below always finds an entry (for
                // a new one it copies fields onto itself). If the XML repeats an ID, the later
                // element's values overwrite the earlier ones in the same row.
                if (Transfers.All(t => t.ID != transfer.ID))
                {
                    Transfers.Add(transfer);
                }
                TransferEntry existing = Transfers.First(t => t.ID == transfer.ID);
                existing.State = transfer.State;
                existing.Date = transfer.Date;
                existing.Filename = transfer.Filename;
                existing.Operation = transfer.Operation;
                existing.Size = transfer.Size;
            }

            // ToList snapshots the stale entries so Transfers is not modified while the Where
            // query enumerates it. Example: old IDs A, B, C and new list B, D leave B updated, D
            // added, and A and C removed.
            foreach (TransferEntry transfer in Transfers.Where(transfer => newlist.All(t => t.ID != transfer.ID)).ToList())
            {
                Transfers.Remove(transfer);
            }

            Busy = false;

        }

        /// <summary>
        /// Handles the ExceptionOccured event of the loader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DownloadEventArgs"/> instance containing the event data.</param>
        private void loader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
        {
            Logging.Error(e.Exception);
        }

        /// <summary>
        /// Runs on the dispatcher thread because the timer is a DispatcherTimer.
        /// </summary>
        private void _reloadTimer_Tick(object sender, EventArgs e)
        {
            Logging.Debug("AutoReload");
            Refresh();
        }
    }
}
