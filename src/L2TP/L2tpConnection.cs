/*
 * Keeps one L2TP VPN tunnel as a bindable model and mirrors its settings into a RAS phone book
 * entry, kept in the app folder or, when read-only, in the temp folder. Setting Name opens,
 * renames or creates that entry, which Start needs: Start writes the PSK, address and gateway
 * option into the entry, then dials asynchronously with a maintainer's credentials.
 * _dialer_DialCompleted sets the connection flags and records the start time. A one-second timer
 * polls the active RAS connections to set IsConnected and drive the Stopwatch. Stop hangs up on a
 * background task and raises ConnectionStatusChanged with the stored maintainer, reason and times.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using DotRas;
using ReSI.Annotations;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;

namespace ReSI.L2TP
{
	using Properties = ReSI_Resources.Properties;

	/// <summary>
	/// Representing L2TP connection.
	/// </summary>
	public class L2tpConnection : NotifyModel
	{
		public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);

		#region Fields
		private string _address;
		private int _id;
		private bool _isConnected;
		private bool _isConnecting;
		private string _name;
		private L2tpPsk _psk;
		private bool _remoteDefaultGateway;
		private string _centerid;
		private readonly RasDialer _dialer;
		private readonly RasPhoneBook _phoneBook;
		private DateTime _endTime;
		private RasEntry _entry;
		private Maintainer _maintainer;
		private string _reason;
		private DateTime _startTime;
		#endregion

		#region Properties
		/// <summary>
		/// Type of the tunnel (=L2TP).
		/// </summary>
		public string Type
		{
			get
			{
				return "L2TP";
			}
		}

		/// <summary>
		/// The ID for the Tunnel.
		/// </summary>
		public int ID
		{
			get
			{
				return _id;
			}
			set
			{
				Set(ref _id, value, true);
			}
		}

		/// <summary>
		/// Address of the L2TP-Server.
		/// </summary>
		public string Address
		{
			get
			{
				return _address;
			}
			set
			{
				Set(ref _address, value, true);
				// Until Name has opened or created an entry, only the field changes; after that
				// the entry's phone number is kept in step and saved.
				if (_entry == null)
				{
					return;
				}
				_entry.PhoneNumber = _address;
				_entry.Update();
			}
		}

		///<summary>
		/// PSK for the L2TP Connection
		///</summary>
		public L2tpPsk PSK
		{
			get
			{
				return _psk;
			}
			set
			{
				Set(ref _psk, value, true);
				if (_psk == null)
				{
					return;
				}
				// Removing before adding keeps a single subscription when the same PSK object is
				// assigned again.
				_psk.ObjectChanged -= RaiseObjectChanged;
				_psk.ObjectChanged += RaiseObjectChanged;
			}
		}

		/// <summary>
		/// Name of the L2TP.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Returning early on an unchanged name avoids renaming or reopening the entry.
				if (value == _name)
				{
					return;
				}
				// An entry under the old name is renamed in place; if the rename fails, the name
				// stays as it was.
				if (_name != null && _phoneBook.Entries.Contains(_name))
				{
					_entry = _phoneBook.Entries[_name];
					if (!_entry.Rename(value))
					{
						Logging.Error(Properties.Resources.RenameFailed);
						return;
					}
					Logging.Debug(string.Format("Renamed L2TP Entry {0} -> {1}", _name, value));
				}
				Set(ref _name, value, true);
				// After a successful rename the entry exists under the new name, so it is opened
				// here; only an unknown name leads on to creating a new entry.
				if (_phoneBook.Entries.Contains(_name))
				{
					_entry = _phoneBook.Entries[_name];
					Logging.Debug(string.Format("Opened L2TP Entry {0}", _name));
					return;
				}
				// The first RAS device of type Vpn is used; without one no entry is created and
				// _entry stays as it was.
				RasDevice device = RasDevice.GetDevices().FirstOrDefault(d => d.DeviceType == RasDeviceType.Vpn);
				if (device == null)
				{
					Logging.Error(Properties.Resources.DeviceIsNull);
					return;
				}
				// Address may still be null here if Name is set first; the Address setter later
				// writes the number into the entry.
				_entry = RasEntry.CreateVpnEntry(_name, Address, RasVpnStrategy.L2tpOnly, device);
				_phoneBook.Entries.Add(_entry);
				Logging.Debug(string.Format("Created L2TP Entry {0}", _name));
			}
		}

		/// <summary>
		/// Is the Tunnel connected and active.
		/// </summary>
		[XmlIgnore]
		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
			set
			{
				// Only a change to true starts the autostart commands, so the timer's repeated
				// true values do not restart them.
				if (!Set(ref _isConnected, value, true))
				{
					return;
				}
				if (!_isConnected)
				{
					return;
				}
				// Targets without a resolved Command are skipped even when AutostartCommand is
				// set.
				var autostart = Targets.Where(l2TpTarget => l2TpTarget.Command != null && l2TpTarget.AutostartCommand);
				foreach (L2tpTarget autostartTarget in autostart)
				{
					autostartTarget.Command.Start(autostartTarget);
				}
			}
		}

		/// <summary>
		/// Is the Tunnel connecting.
		/// </summary>
		[XmlIgnore]
		public bool IsConnecting
		{
			get
			{
				return _isConnecting;
			}
			set
			{
				Set(ref _isConnecting, value, true ,"IsConnecting");
			}
		}

		/// <summary>
		/// Enable to have the Remote Gateway as Default Gateway.
		/// </summary>
		public bool RemoteDefaultGateway
		{
			get
			{
				return _remoteDefaultGateway;
			}
			set
			{
				Set(ref _remoteDefaultGateway, value, true ,"RemoteDefaultGateway");
			}
		}

		/// <summary>
		/// Center ID for the L2TP to Connect to.
		/// </summary>
		public string CenterID
		{
			get
			{
				return _centerid;
			}
			set
			{
				Set(ref _centerid, value, true);
			}
		}

		/// <summary>
		/// The targets of the tunnel. The XmlSerializer
		/// needs <see cref="ObservableCollection{L2tpTarget}"/> to deserialize.
		/// </summary>
		public ObservableCollection<L2tpTarget> Targets { get; set; }

		/// <summary>
		/// Measures how long the tunnel has been connected.
		/// </summary>
		[XmlIgnore]
		public Stopwatch Stopwatch { get; private set; }
		#endregion

		#region EventRegion
		/// <summary>
		/// Connected or Disconnected from a Center.
		/// </summary>
		public event ConnectionStatusEventHandler ConnectionStatusChanged;
		#endregion

		#region ConstructorRegion

		/// <summary>
		/// Initializes a new instance of the <see cref="L2tpConnection"></see> class.
		/// </summary>
		public L2tpConnection()
		{
			Targets = new ObservableCollection<L2tpTarget>();
			Targets.CollectionChanged += UpdateListEvents<L2tpTarget>;
			PSK = new L2tpPsk();

			_dialer = new RasDialer();
			_phoneBook = new RasPhoneBook();
			// In read-only mode the phone book goes to the temp folder so nothing is written to
			// the app folder.
			string phonebook = Path.Combine(AppEnvironment.IsReadOnly() ? Path.GetTempPath() : MainWindowViewModel.ReSIFolder(), "ReSI-Phonebook");
			_phoneBook.Open(phonebook);

			// Needed for callback: connecting, connected, ...
			_dialer.DialCompleted += _dialer_DialCompleted;
			// The dialer callbacks log errors and state changes and settle the connection flags
			// once dialing ends.
			_dialer.Error += _dialer_Error;
			_dialer.StateChanged += _dialer_StateChanged;
			RemoteDefaultGateway = true;
			Stopwatch = new Stopwatch();

			// Check current state of connection every second
			var timer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(1)};
			// Polling also catches connections dropped or made outside this object, which no
			// dialer callback reports.
			timer.Tick += _timer_Tick;
			timer.Start();
		}
		#endregion

		#region MethodRegion

		/// <summary>
		/// Connect to the Tunnel.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
		public void Start(Maintainer maintainer, string reason)
		{
			if (_entry == null)
			{
				Logging.Error(Properties.Resources.EntryIsNull);
				return;
			}
			if (maintainer == null)
			{
				Logging.Error(Properties.Resources.MaintainerIsNull);
				return;
			}
			try
			{
				// The entry is rewritten on each Start so the current PSK, address and gateway
				// flag are used even if they changed since the entry was created.
				_entry.Options.UsePreSharedKey = true;
				_entry.UpdateCredentials(RasPreSharedKey.Client, PSK.ClearPassphrase);
				_entry.PhoneNumber = Address;
				_entry.Options.RemoteDefaultGateway = RemoteDefaultGateway;
				// An entry whose device was lost gets the first Vpn device again; without one,
				// dialing is abandoned.
				if (_entry.Device == null)
				{
					RasDevice device = RasDevice.GetDevices().FirstOrDefault(d => d.DeviceType == RasDeviceType.Vpn);
					if (device == null)
					{
						Logging.Error(Properties.Resources.DeviceIsNull);
						return;
					}
					_entry.Device = device;
				}
				Logging.Debug(_entry.PhoneNumber + " - " + _entry.Device + " - " + _entry.FramingProtocol);
				_entry.Update();

				_dialer.EntryName = Name;
				_dialer.PhoneBookPath = _entry.Owner.Path;
				// The tunnel login comes from the maintainer, not from this object; the PSK above
				// only secures the L2TP layer.
				_dialer.Credentials = new NetworkCredential(maintainer.Loginname, maintainer.L2tpPassphrase.ClearPassphrase);

				Logging.Info(string.Format(Properties.Resources.ConnectingTo, Address, "L2TP"));
				// The busy and connected checks come after the entry update, so the entry is saved
				// even when no dial follows.
				if (_dialer.IsBusy)
				{
					Logging.Info(Properties.Resources.DialerIsBusy);
					return;
				}

				if (IsConnected)
				{
					Logging.Info(Properties.Resources.AlreadyConnected);
					return;
				}
				// Maintainer and reason are kept only for the ConnectionStatusChanged event raised
				// by Stop.
				_maintainer = maintainer;
				_reason = reason;
				IsConnecting = true;
				// DialAsync returns at once; the outcome arrives in _dialer_DialCompleted, which
				// clears IsConnecting.
				_dialer.DialAsync();
			}
			catch (Exception ex)
			{
				Logging.Error(ex);
				// Both flags are cleared so the UI does not stay in a connecting state after a
				// failed setup.
				IsConnected = false;
				IsConnecting = false;
			}
		}

		/// <summary>
		/// Disconnect from the Tunnel.
		/// </summary>
		public void Stop()
		{
			if (_entry == null)
			{
				Logging.Error(Properties.Resources.EntryIsNull);
				return;
			}
			if (!IsConnected)
			{
				return;
			}
			// Hanging up runs off the UI thread, so the property changes and the event below are
			// raised from that background task.
			Task.Factory.StartNew(() =>
			{
				ReadOnlyCollection<RasConnection> connections = RasConnection.GetActiveConnections();
				// With no active connection for this name nothing is changed; the timer later sets
				// IsConnected from the real state.
				if (connections.All(c => c.EntryName != Name))
				{
					return;
				}
				IsConnecting = true;
				connections.First(c => c.EntryName == Name).HangUp();
				IsConnected = false;
				IsConnecting = false;
				_endTime = DateTime.Now;
				Logging.Info(string.Format(Properties.Resources.DisconnectedWith, Address, "L2TP"));
				ConnectionStatusChanged(this, new ConnectionStatusEventArgs(_maintainer, _reason, _startTime, _endTime));
			});
		}

		public void RemovePhonebookEntry()
		{
			if (_entry == null || _phoneBook == null)
			{
				return;
			}
			_phoneBook.Entries.Remove(_entry);
			Logging.Debug("Removing PhonebookEntry");
		}

		private void _timer_Tick(object sender, EventArgs e)
		{
			if (_entry == null)
			{
				return;
			}
			ReadOnlyCollection<RasConnection> connections = RasConnection.GetActiveConnections();
			IsConnected = connections.Any(c => c.EntryName == Name);
			// A lost connection stops the stopwatch and keeps its last elapsed time; a new
			// connection resets it, so the time shown covers only the current session.
			if (!IsConnected && Stopwatch.IsRunning)
			{
				Stopwatch.Stop();
			}
			else if (IsConnected && !Stopwatch.IsRunning)
			{
				Stopwatch.Reset();
				Stopwatch.Start();
			}
			if (Stopwatch.IsRunning)
			{
				// The notification is raised every tick while running so bound views refresh the
				// elapsed time once a second.
				RaisePropertyChanged("Stopwatch");
			}
		}

		private void _dialer_StateChanged(object sender, StateChangedEventArgs e)
		{
			Logging.Debug("dialer_StateChanged: " + string.Join(string.Empty, e.State, " "));
		}

		private void _dialer_Error(object sender, ErrorEventArgs e)
		{
			Logging.Error(e.GetException());
		}

		private void _dialer_DialCompleted(object sender, DialCompletedEventArgs e)
		{
			Logging.Debug(string.Format("Cancelled '{0}', Connected '{1}', TimedOut '{2}', Userstate '{3}'",
				e.Cancelled, e.Connected, e.TimedOut, e.UserState));
			if (e.Error != null)
			{
				Logging.Error(e.Error);
			}
			// A failed or cancelled dial sets IsConnected to false and leaves the start time
			// unchanged.
			IsConnected = e.Connected;
			IsConnecting = false;
			if (!IsConnected)
			{
				return;
			}
			_startTime = DateTime.Now;
			Logging.Info(string.Format(Properties.Resources.ConnectedTo, Address, "L2TP"));
		}
		#endregion
	}
}
