/*
 * Browses a remote directory over HTTP by downloading an XML listing of the current folder and
 * turning each ENTRY element into a FileExchangeEntry in Entries. RelativePath holds the folder,
 * and FullPath joins it to BaseUrl to build the request URL. Refresh starts an asynchronous
 * download whose completion handler calls ParseXml and then updates StatusText. Busy stays raised
 * while a download runs and blocks overlapping refreshes; this matters because the reload timer
 * calls Refresh on its own once RefreshInterval is above zero. Folder names are encoded and
 * decoded as ISO-8859-1 in both directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using ReSI.Models;
using ReSI.SSH;
using ReSI_Resources.Properties;

namespace ReSI.ViewModels
{
    internal class FileExchangeViewModel : NotifyModel
    {
        private bool _busy;
        private string _baseUrl;
        private string _relativePath;
        private bool _onTop;
        private string _statusText;
        private int _refreshInterval;
        private FileExchangeLayoutStyle _layoutStyle;
        /// <summary>
        /// Kept in a field so CancelRefresh and the busy check in Refresh can reach the download in
        /// progress; each Refresh replaces it.
        /// </summary>
        private WebClient _webClient;
        /// <summary>
        /// Created once in the constructor; RefreshInterval stops and restarts it, and each tick
        /// calls Refresh.
        /// </summary>
        private readonly DispatcherTimer _reloadTimer;

        public ObservableCollection<FileExchangeUpDownload> UpDownloads { get; set; }
        public ObservableCollection<FileExchangeEntry> Entries { get; set; }

        public SshConnection SshConnection { get; set; }
        public SshForwarding SshForwarding { get; set; }
        public SshForwarding UsedSshForwarding { get; set; }

        public bool Busy
        {
            get { return _busy; }
            set { Set(ref _busy, value); }
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            set { Set(ref _baseUrl, value); }
        }

        public string RelativePath
        {
            get { return _relativePath; }
            // Normalises the path so it always ends with a slash: null or empty becomes "/", and
            // "docs/sub" becomes "docs/sub/". FullPath relies on that trailing slash, and OnTop is
            // true only at the root "/".
            set
            {
                if(string.IsNullOrEmpty(value))
                {
                    value = "/";
                }

                if(!value.EndsWith("/"))
                {
                    value += "/";
                }

                Set(ref _relativePath, value);
                OnTop = _relativePath == "/";
            }
        }

        /// <summary>
        /// BaseUrl plus RelativePath with each folder name URL-encoded in ISO-8859-1, as the
        /// listing sends the names; the loop's slash after the last, empty part is left off.
        /// </summary>
        public string FullPath
        {
            get
            {
                // Example: RelativePath "/a b/" splits into "", "a b" and "", which gives "/a+b//"
                // before trimming and "/a+b/" after.
                StringBuilder path = new StringBuilder();

                foreach(string dir in RelativePath.Split('/'))
                {
                    path.Append(HttpUtility.UrlEncode(dir, Encoding.GetEncoding("iso-8859-1")) + "/");
                }

                return BaseUrl + path.ToString(0, path.Length - 1);
            }
        }

        public bool OnTop
        {
            get { return _onTop; }
            set { Set(ref  _onTop, value);}
        }

        public string StatusText
        {
            get { return _statusText; }
            set { Set(ref _statusText, value); }
        }

        public int RefreshInterval
        {
            get { return _refreshInterval; }
            set
            {
                // Every set stops the timer first. A zero or negative interval therefore leaves
                // automatic reload off, and a positive one restarts the count from the full
                // interval, so 30 gives a reload every 30 seconds.
                Set(ref _refreshInterval, value);

                // Start reload timer
                _reloadTimer.Stop();

                if(_refreshInterval <= 0)
                {
                    return;
                }

                _reloadTimer.Interval = TimeSpan.FromSeconds(_refreshInterval);
                _reloadTimer.Start();
            }
        }

        public FileExchangeLayoutStyle Layout
        {
            get { return _layoutStyle; }
            set { Set(ref _layoutStyle, value);}
        }

        /// <summary>
        /// Builds a new list on each read from the entries whose IsSelected is set; changing that
        /// list does not touch Entries.
        /// </summary>
        public List<FileExchangeEntry> SelectedItems
        {
            get { return Entries.Where(e => e.IsSelected).ToList(); }
        }

        public FileExchangeViewModel(SshConnection sshConnection, SshForwarding sshForwarding)
        {
            // Create view model
            SshConnection = sshConnection;
            SshForwarding = sshForwarding;
            Entries = new ObservableCollection<FileExchangeEntry>();
            UpDownloads = new ObservableCollection<FileExchangeUpDownload>();

            // The timer is wired up here but stays stopped until RefreshInterval gets a positive
            // value.
            _reloadTimer = new DispatcherTimer();
            _reloadTimer.Tick += this._reloadTimer_Tick;

            RelativePath = "/";
            Layout = FileExchangeLayoutStyle.IconList;
        }

        /// <summary>
        /// Cancels the XML loading.
        /// </summary>
        public void CancelRefresh()
        {
            // Cancel work
            if((_webClient != null) && (_webClient.IsBusy))
            {
                // Only a running download is cancelled; the completion handler still runs and
                // resets Busy.
                _webClient.CancelAsync();
            }
        }

        /// <summary>
        /// Refreshes and loads the XML file.
        /// </summary>
        public void Refresh()
        {
            // Cancel if already busy
            if(((_webClient != null) && (_webClient.IsBusy)) || Busy)
            {
                // Checking Busy as well as IsBusy keeps the reload timer or a repeated call from
                // starting a second download while one is pending.
                return;
            }

            using(_webClient = new WebClient())
            {
                _webClient.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args)
                               {
                                  Logging.Debug(string.Format("Getting String changed: {0} => {1}%", FullPath, args.ProgressPercentage));
                                  Busy = true;                                  
                               };

                _webClient.DownloadStringCompleted += delegate(object sender, DownloadStringCompletedEventArgs args)
                               {
                                   Logging.Debug(string.Format("Getting String done: {0}", FullPath));
                                   // Busy is cleared before the error test, so a failed or
                                   // cancelled download does not leave Refresh blocked; on error
                                   // the current Entries stay as they were.
                                   Busy = false;

                                   // Test error
                                   if(args.Error != null)
                                   {
                                       Logging.Error(args.Error, true);
                                       return;
                                   }

                                   // Load data
                                   ParseXml(args.Result);

                                   // Update status text
                                   StatusText = string.Format("{0}: {1}", Resources.RemotePath, RelativePath);
                               };

                // Start getting the data
                Busy = true;
                Logging.Debug(string.Format("Getting String: {0}", FullPath));
                // The completion handler runs later; Refresh returns as soon as the download has
                // started.
                _webClient.DownloadStringAsync(new Uri(FullPath));
            }
        }

        /// <summary>
        /// Called when reload timer ticks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _reloadTimer_Tick(object sender, EventArgs e)
        {
            // Auto refresh lock
            Logging.Debug("AutoReload");

            // Refresh
            Refresh();
        }

        /// <summary>
        /// Parse the XML data
        /// </summary>
        /// <param name="xml">XML data</param>
        private void ParseXml(string xml)
        {
            try
            {
                // Test if something to do
                if(xml == null)
                {
                    // Thrown only to reach the catch below, which logs it; Entries is left
                    // unchanged because clearing happens further down.
                    throw new ArgumentNullException("xml");
                }

                Logging.Debug(string.Format("Parsing:\\n {0}", xml));

                // Load the data
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
                XDocument xmlDocument;
                // Reads through the settings above, which ignore any DTD and set no resolver, so
                // nothing outside the string is fetched; whitespace-only nodes are dropped.
                using(XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    xmlDocument = XDocument.Load(reader);
                }
                
                // Test errors
                if(xmlDocument.Root == null)
                {
                    // Only logs and carries on; with no root the loop below finds no entries, so
                    // the list ends up empty.
                    Logging.Error(Resources.UnableToGetXmlData, true);
                }

                // Clear the view model.
                Entries.Clear();
                
                // Get all entries from file list.
                foreach(XElement element in xmlDocument.Descendants("ENTRY"))
                {
                    // Get entry attribute
                    XAttribute type = element.Attribute("TYPE");
                    // ENTRY elements are taken from any depth. A missing NAME, DATE or SIZE child
                    // leaves that property at its default.
                    XElement name = element.Element("NAME");
                    XElement date = element.Element("DATE");
                    XElement size = element.Element("SIZE");

                    FileExchangeEntry entry = new FileExchangeEntry();

                     if(type != null)
                    {
                        entry.Type = type.Value;
                    }

                    if(name != null)
                    {
                        // Convert from hex chars back
                        try
                        {
                            // Names arrive URL-encoded in ISO-8859-1, the same encoding FullPath
                            // uses; if decoding throws, the raw text is kept.
                            entry.Name = HttpUtility.UrlDecode(name.Value, Encoding.GetEncoding("iso-8859-1"));
                        } catch(Exception ex)
                        {
                            Logging.Debug(ex);
                            entry.Name = name.Value;
                        }
                    }

                    if(date != null)
                    {
                        // An unparsable date becomes DateTime.MinValue and an unparsable size
                        // becomes 0, so the entry is still listed.
                        entry.Date = DateTime.TryParse(date.Value, out var parsedDate) ? parsedDate : default(DateTime);
                    }

                    if(size != null)
                    {
                        entry.Size = ulong.TryParse(size.Value, out var parsedSize) ? parsedSize : 0;
                    }
                    
                    // Load image
                    string extension =System.IO. Path.GetExtension(entry.Name);
                    if(string.IsNullOrEmpty(extension))
                    {
                        // Files without an extension use the "UNKNOWN" key for the icon lookup.
                        extension = "UNKNOWN";
                    }

                    // A TYPE of "DIR" in any letter case gets the folder icon; every other type
                    // gets the icon for its extension.
                    entry.Image = entry.Type.ToUpper() == "DIR" ? IconReader.GetIconFromExtension("", true) : IconReader.GetIconFromExtension(extension, false);

                    // Add the entry
                    if(Entries.All(e => e.Name != entry.Name))
                    {
                        // Entries are unique by name: a later ENTRY whose name is already listed
                        // is skipped, so the first one wins.
                        Entries.Add(entry);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure ends parsing, and entries added before it stay in the list.
                Logging.Error(ex, true);
            }
        }
    }
}
