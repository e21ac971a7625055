/*
 * Keeps an observable list of recordings for one FBZ in step with the remote side over SSH.
 * Refresh sends "list xml" plus the FBZ ID through an SshDownloader into a shared StringBuilder
 * and sets Busy. The Completed handler parses that XML into Recording objects, merges them on the
 * UI thread and clears Busy. A DispatcherTimer, armed by RefreshInterval, calls Refresh
 * periodically, and a download exception sets the interval to 0, which stops it.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ReSI;
using ReSI.Models;
using ReSI.SSH;

#endregion

namespace ReSI.ViewModels
{
	internal class RecordingsBrowserViewModel : NotifyModel
	{
		#region Fields and Constants

		private bool _busy;
		private FBZ _fbz;
		private SshConnection _sshConnection;
		private int _refreshInterval;
		private StringBuilder _listXml;
		readonly DispatcherTimer _reloadTimer;
		private SshDownloader _listloader;

		#endregion Fields and Constants

		#region Properties

		/// <summary>
		/// Gets or sets FBZ.
		/// </summary>
		public FBZ Fbz
		{
			get { return _fbz; }
			set { Set(ref _fbz, value); }
		}

		/// <summary>
		/// Gets or sets SshConnection.
		/// </summary>
		public SshConnection SshConnection
		{
			get { return _sshConnection; }
			set { Set(ref _sshConnection, value); }
		}

		/// <summary>
		/// Gets or sets Busy.
		/// </summary>
		public bool Busy
		{
			get { return _busy; }
			set { Set(ref _busy, value); }
		}

		/// <summary>
		/// Gets or sets Recordings.
		/// </summary>
		public ObservableCollection<Recording> Recordings { get; private set; }

		/// <summary>
		/// Setting any value restarts the timer from scratch. Zero or negative leaves it stopped,
		/// so automatic reload stays off until a positive interval is set; for example, 30 arms a
		/// tick every 30 seconds.
		/// </summary>
		public int RefreshInterval
		{
			get { return _refreshInterval; }
			set
			{
				Set(ref _refreshInterval, value);
				_reloadTimer.Stop();
				if (_refreshInterval <= 0) return;
				_reloadTimer.Interval = TimeSpan.FromSeconds(_refreshInterval);
				_reloadTimer.Start();
			}
		}

		#endregion Properties

		#region Constructors

		public RecordingsBrowserViewModel(SshConnection connection, FBZ fbz)
		{
			Fbz = fbz;
			SshConnection = connection;
			Recordings = new ObservableCollection<Recording>();

			_reloadTimer = new DispatcherTimer();
			_reloadTimer.Tick += _reloadTimer_Tick;

			// The first load starts at construction, but the timer is not armed until
			// RefreshInterval is set.
			Refresh();
		}

		#endregion Constructors

		#region Methods Callbacks

		void _reloadTimer_Tick(object sender, EventArgs e)
		{
			Logging.Debug("AutoReload");
			Refresh();
		}

		void listloader_Completed(object sender, SshDownloader.DownloadEventArgs e)
		{
			Logging.Debug("Completed: " + _listXml);

			// An error or an empty result skips parsing but still clears Busy, so the next Refresh
			// is not blocked.
			if (e.Exception != null || String.IsNullOrEmpty(_listXml.ToString()))
			{
				Logging.Debug("Skipping List-Parsing", e.Exception);
				Busy = false;
				return;
			}

			var reclist = new List<Recording>();

			try
			{
				var xdoc = XDocument.Parse(_listXml.ToString());
				if (xdoc.Root == null)
				{
					Logging.Error(ReSI_Resources.Properties.Resources.NoRootElement);
					Busy = false;
					return;
				}

				// From API 1.8.14 on, START and STOP are read with the extra flag of
				// GetDateTimeFromXml set.
				ApiVersion apiversion = SshApiVersion.FromXml(xdoc, "RECORDINGS");
				Logging.Debug("API-VERSION: {0}", apiversion);

				var listRecordings = xdoc.Root.Descendants("RECORDING");

				// A RECORDING without an ID attribute throws here and lands in the catch, so
				// nothing is merged for that load. ConvertError picks the DE child of CONVERROR
				// when the UI culture is de-DE and EN otherwise. Name joins WSYSTEM and the start
				// time in HH-mm-ss-dd-MM-yyyy form.
				reclist.AddRange(listRecordings.Select(recording => new Recording
				{
					ID = recording.Attribute("ID").Value,
					State = XmlHelper.GetStringFromXml(recording, "STATE"),
					StartTime = XmlHelper.GetDateTimeFromXml(recording, "START", (apiversion >= ApiVersion.version_1_8_14)),
					EndTime = XmlHelper.GetDateTimeFromXml(recording, "STOP", (apiversion >= ApiVersion.version_1_8_14)),
					Duration = TimeSpan.FromSeconds(XmlHelper.GetIntFromXml(recording, "DURATION")),
					RawSize = XmlHelper.GetUInt64FromXml(recording, "RAWSIZE"),
					VideoSize = XmlHelper.GetUInt64FromXml(recording, "VIDEOSIZE"),
					Wsystem = XmlHelper.GetStringFromXml(recording, "WSYSTEM"),
					ConvertProgress = XmlHelper.GetPercentageFromXml(recording, "PROGRESS"),
					ConvertError = WebUtility.HtmlDecode(XmlHelper.GetStringFromXml(recording.Element("CONVERROR"), WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture.ToString() == "de-DE" ? "DE" : "EN")),
					Name = XmlHelper.GetStringFromXml(recording, "WSYSTEM")
						+ "-" + XmlHelper.GetDateTimeFromXml(recording, "START", (apiversion >= ApiVersion.version_1_8_14)).ToString("HH-mm-ss-dd-MM-yyyy"),
					VideoType = XmlHelper.GetStringFromXml(recording, "VIDEOTYPE")
				}));


				// Invoke blocks until the merge has run on the UI thread, so Busy is cleared in
				// finally only after the list is updated.
				Application.Current.Dispatcher.Invoke(new Action(() => UpdateRecordings(reclist)), DispatcherPriority.Normal);


			}
			catch (Exception ex)
			{
				Logging.Error(ex);
			}
			finally
			{
				Busy = false;
			}
		}

		void loader_ExceptionOccured(object sender, SshDownloader.DownloadEventArgs e)
		{
			Logging.Error(e.Exception);
			// prevent automatic refresh
			RefreshInterval = 0;
		}

		#endregion Methods Callbacks

		#region Methods

		/// <summary>
		/// Merges in place so bound views keep their items. Incomplete entries are skipped, new IDs
		/// are appended, and every matched item gets its fields copied. An item that turns
		/// incomplete while already shown keeps its old fields, because the removal step checks the
		/// whole newlist.
		/// </summary>
		private void UpdateRecordings(List<Recording> newlist)
		{
			// Recordings -> die in newlist vorkommen -> aktualisieren

			// Recordings -> die nicht in newlist vorkommen -> hinzufügen
			foreach (Recording recording in newlist)
			{
				if (recording.State == "incomplete")
					continue;

				if (Recordings.All(r => r.ID != recording.ID))
				{
					Recordings.Add(recording);
				}

				// IsConverting and IsDownloadable follow State: cooking sets the first, cooked the
				// second, and any other state clears both.
				var rec = Recordings.First(r => r.ID == recording.ID);
				rec.IsConverting = recording.State == "cooking";
				rec.IsDownloadable = recording.State == "cooked";
				rec.VideoSize = recording.VideoSize;
				rec.RawSize = recording.RawSize;
				rec.StartTime = recording.StartTime;
				rec.EndTime = recording.EndTime;
				rec.Duration = recording.Duration;
				rec.Name = recording.Name;
				rec.State = recording.State;
				rec.ConvertProgress = recording.ConvertProgress;
				rec.ConvertError = recording.ConvertError;
				rec.VideoType = recording.VideoType;
			}

			// Recordings -> die nicht in newlist vorkommen -> entfernen
			foreach (Recording recording in Recordings.Where(recording => newlist.All(r => r.ID != recording.ID)).ToList())
			{
				// The candidates are copied with ToList first, since removing while enumerating
				// the collection would throw.
				Recordings.Remove(recording);
			}
		}

		/// <summary>
		/// Refreshes the current list of recordings
		/// </summary>
		public void Refresh()
		{
			// A load in flight blocks new ones, so timer ticks during a slow download are dropped.
			if (Busy)
				return;

			// Each call creates a fresh downloader and hands it _listXml; Close can cancel only
			// the latest one.
			_listloader = new SshDownloader(SshConnection, "list xml " + Fbz.ID);
			_listloader.Completed += listloader_Completed;
			_listloader.ExceptionOccured += loader_ExceptionOccured;
			Busy = true;
			_listloader.Download(out _listXml);
		}

		/// <summary>
		/// Cancels a running download and stops the automatic refresh
		/// </summary>
		public void Close()
		{
			// Cancel is called only while a load is in flight. Stopping the timer keeps ticks from
			// starting new loads after closing.
			if (Busy && _listloader != null)
			{
				_listloader.Cancel();
			}
			if (_reloadTimer != null)
				_reloadTimer.Stop();
		}

		#endregion Methods
	}
}
