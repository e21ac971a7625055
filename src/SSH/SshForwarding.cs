/*
 * Models one SSH local port forwarding and the live state reported for it, and raises change
 * notifications through NotifyModel when its settable properties change. Start turns the stored
 * endpoints into an SSH.NET forwarded port, either plain or SOCKS, registers it on the given
 * client and starts it; Stop halts it. Setting IsConnected or RemoteStatus can start the attached
 * Command or the live view automatically once both are true. FromXml builds forwardings from an
 * XML element. StartVncWindow first gets recording approval through AskRecordingApproval, then
 * opens the live view either through an external command or in a window on its own thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ReSI.SSH
{
	public class SshForwarding : NotifyModel
	{
		#region Properties

		#region Normal Properties

		private bool _accessControlAvailable;

		private string _localBound;

		public string LocalBound
		{
			get { return _localBound; }
			set
			{
				// Equal values return before validation, so re-assigning the current value never
				// throws, even null while the field is still unset; any other null, empty or
				// whitespace value raises ArgumentException.
				if(value == _localBound) return;
				if(string.IsNullOrWhiteSpace(value))
					throw new ArgumentException("LocalBound is mandatory.");
				_localBound = value;
				RaisePropertyChanged("LocalBound", true);
			}
		}

		private uint _localPort;

		public uint LocalPort
		{
			get { return _localPort; }
			set
			{
				if(value == _localPort) return;
				// Because uint cannot be negative, the accepted range is 0 to 65535; for example,
				// 65535 is stored and 65536 throws.
				if(value > 65535u) throw new ArgumentException("Port must be between 0 - 65535.");
				_localPort = value;
				RaisePropertyChanged("LocalPort", !DynamicLocalPort);
			}
		}

		private string _remoteBound;

		/// <summary>
		/// Remote Bound for TCP-Forwarding (127.0.0.1)
		/// </summary>
		public string RemoteBound
		{
			get { return _remoteBound; }
			set { Set(ref _remoteBound, value, true); }
		}

		private uint _remotePort;

		/// <summary>
		/// Remote Port for TCP-Forwarding
		/// </summary>
		public uint RemotePort
		{
			get { return _remotePort; }
			set { Set(ref _remotePort, value, true); }
		}

		private int? _commandId;

		/// <summary>
		/// Command ID ONLY used for serialisation
		/// </summary>
		public int? CommandId
		{
			get { return _commandId; }
			set { Set(ref _commandId, value, true); }
		}

		private Command _command;

		/// <summary>
		/// Execute this program after the forwarding has been started
		/// </summary>
		[XmlIgnore]
		public Command Command
		{
			get { return _command; }
			set
			{
				// The old command's ObjectChanged subscription is dropped before the replacement,
				// so a replaced command no longer calls RaiseObjectChanged here.
				if(_command != null)
					_command.ObjectChanged -= RaiseObjectChanged;
				Set(ref _command, value, true);
				// For a non-null command exactly one identifier stays set: a plugin keeps only
				// PluginName and gets no subscription, and any other command keeps only CommandId.
				// A null command clears both.
				if(_command != null && _command.IsPlugin)
				{
					Logging.Debug("Setting PluginName to {0}", _command.Name);
					PluginName = _command.Name;
					CommandId = null;
				}
				else
				{
					PluginName = null;
					if(_command == null)
						CommandId = null;
					else
					{
						CommandId = _command.ID;
						// Removing before adding keeps the handler attached only once, even when
						// the same command is assigned again.
						_command.ObjectChanged -= RaiseObjectChanged;
						_command.ObjectChanged += RaiseObjectChanged;
					}
				}
			}
		}

		private string _pluginName;

		/// <summary>
		/// Name of the plugin
		/// </summary>
		public string PluginName
		{
			get { return _pluginName; }
			set { Set(ref _pluginName, value, true); }
		}

		private ForwardedPort _forwardedPort;

		[XmlIgnore]
		public ForwardedPort ForwardedPort
		{
			get { return _forwardedPort; }
			set
			{
				// Assigning the same port returns early. A new non-null port gets both handlers,
				// each removed first so it is attached at most once; a null value only clears the
				// reference.
				if(value == _forwardedPort) return;
				if(value != null)
				{
					value.Exception -= forwardedPort_Exception;
					value.Exception += forwardedPort_Exception;
					value.RequestReceived -= forwardedPort_RequestReceived;
					value.RequestReceived += forwardedPort_RequestReceived;
				}
				_forwardedPort = value;
				RaisePropertyChanged("ForwardedPort", false);
			}
		}

		private bool _isConnected;

		/// <summary>
		/// True, wenn die Verbindung offen ist.
		/// </summary>
		[XmlIgnore]
		public bool IsConnected
		{
			get { return _isConnected; }
			set
			{
				// Autostart runs only when Set reports false is not the case, the connection is
				// now open, AutostartCommand is on and a Command exists; a RemoteStatus of null
				// counts as closed. If Recording is null or false, the command starts directly; if
				// it is true, the live view goes through the recording-approval path instead.
				if(!Set(ref _isConnected, value, true) || !_isConnected || !AutostartCommand || Command == null)
					return;
				if(RemoteStatus == null || !RemoteStatus.Value)
					return;
				if(Recording == null)
				{
					Command.Start(this);
					return;
				}
				if(Recording.Value)
				{
					StartVncWindow(false);
					return;
				}
				Command.Start(this);
			}
		}

		private bool? _remoteStatus;

		/// <summary>
		/// true, wenn der Port auf der Gegenseite geöffnet ist.
		/// </summary>
		[XmlIgnore]
		public bool? RemoteStatus
		{
			get { return _remoteStatus; }
			set
			{
				// Applies the same checks as the IsConnected setter, so whichever of the two
				// becomes true last triggers the autostart. For example, IsConnected set to true
				// while RemoteStatus is null does nothing until RemoteStatus turns true.
				if(!Set(ref _remoteStatus, value, true) || !_isConnected || !AutostartCommand || Command == null)
					return;
				if(RemoteStatus == null || !RemoteStatus.Value)
					return;
				if(Recording == null)
				{
					Command.Start(this);
					return;
				}
				if(Recording.Value)
				{
					StartVncWindow(false);
					return;
				}
				Command.Start(this);
			}
		}

		private bool? _liveview;

		/// <summary>
		/// True, wenn der Liveview offen ist, null wenn unbekannt.
		/// </summary>
		[XmlIgnore]
		public bool? LiveView
		{
			get { return _liveview; }
			set { Set(ref _liveview, value, true); }
		}

		private bool? _recording;

		/// <summary>
		/// True, wenn aufgenommen wird, null wenn unbekannt.
		/// </summary>
		[XmlIgnore]
		public bool? Recording
		{
			get { return _recording; }
			set { Set(ref _recording, value, true); }
		}

		private bool? _shared;

		/// <summary>
		/// True, wenn der Bildschirm freigegeben ist, null wenn unbekannt.
		/// </summary>
		[XmlIgnore]
		public bool? Shared
		{
			get { return _shared; }
			set { Set(ref _shared, value, true); }
		}

		private string _share;

		[XmlIgnore]
		public string Share
		{
			get { return _share; }
			set { Set(ref _share, value, true); }
		}

		/// <summary>
		/// Depreciated.
		/// </summary>
		[XmlIgnore]
		public bool IsConnecting { get { return false; } }

		private bool _autostartCommand;

		/// <summary>
		/// Execute Command automatically
		/// </summary>
		public bool AutostartCommand
		{
			get { return _autostartCommand; }
			set { Set(ref _autostartCommand, value, true); }
		}

		private bool _dynamicLocalPort;

		public bool DynamicLocalPort
		{
			get { return _dynamicLocalPort; }
			set
			{
				if(value == _dynamicLocalPort) return;
				_dynamicLocalPort = value;
				if(!_dynamicLocalPort)
					LocalPort = LocalPort;
				RaisePropertyChanged("DynamicLocalPort", true);
			}
		}

		private string _name;
		public string Name
		{
			get { return _name; }
			set { Set(ref _name, value, true); }
		}

		private string _desc;
		public string Description
		{
			get { return _desc; }
			set { Set(ref _desc, value, true); }
		}

		private string _fusername;
		public string FuserName
		{
			get { return _fusername; }
			set { Set(ref _fusername, value, true); }
		}

		private string _fuserdesc;
		public string FuserDescription
		{
			get { return _fuserdesc; }
			set { Set(ref _fuserdesc, value, true); }
		}

		private Exception _startException;

		/// <summary>
		/// Exception that occured when trying to start this forwarding
		/// </summary>
		[XmlIgnore]
		public Exception StartException
		{
			get { return _startException; }
			set { Set(ref _startException, value, true); }
		}

		private uint? _vncPort;

		/// <summary>
		/// Port zu der der VNC-Tunnel aufgebaut wird -&gt; wenn er geöffnet wird, ist liveview verfügbar
		/// </summary>
		[XmlIgnore]
		public uint? VncPort
		{
			get { return _vncPort; }
			set
			{
				// LiveView follows VncPort only when the value actually changes: any port makes it
				// true and null makes it false.
				if(Set(ref _vncPort, value, true))
					LiveView = _vncPort != null;
			}
		}

		#region C5 Forwarding
		/// <summary>
		/// Erwartete ID vom Remote-Host
		/// </summary>
		private string _centerid;
		public string CenterID
		{
			get { return _centerid; }
			set { Set(ref _centerid, value, true); }
		}

		/// <summary>
		/// Ist das Forwarding ein S7-Forwarding?
		/// </summary>
		private bool _iss7;
		/// <summary>
		/// Ist das Forwarding ein S7-Forwarding?
		/// </summary>
		public bool IsS7
		{
			get { return _iss7; }
			set { Set(ref _iss7, value, true); }
		}

		/// <summary>
		/// ist das Forwarding ein Socks-Forwarding?
		/// </summary>
		private bool _isSocks;
		/// <summary>
		/// ist das Forwarding ein Socks-Forwarding?
		/// </summary>
		public bool IsSocks
		{
			get { return _isSocks; }
			set { Set(ref _isSocks, value, true); }
		}

		/// <summary>
		/// Target-Addr for Socks-Forwardings
		/// </summary>
		private string _targetAddr;
		/// <summary>
		/// Target-Addr for Socks-Forwardings
		/// </summary>
		public string TargetAddr
		{
			get { return _targetAddr; }
			set { Set(ref _targetAddr, value, true); }
		}

		/// <summary>
		/// TargetPort for Socks-Forwardings
		/// </summary>
		private uint _targetPort;
		/// <summary>
		/// TargetPort for Socks-Forwardings
		/// </summary>
		public uint TargetPort
		{
			get { return _targetPort; }
			set { Set(ref _targetPort, value, true); }
		}

		[XmlIgnore]
		public bool AccessControlAvailable
		{
			get { return _accessControlAvailable; }
			set { Set(ref _accessControlAvailable, value, true); }
		}

		[XmlIgnore]
		public ObservableCollection<Fuser> AccessControl { get; set; }
		#endregion
		#endregion
		#endregion

		public SshForwarding()
		{
			// Text properties start empty rather than null, and AccessControl gets its own
			// collection; LocalBound and the ports keep their defaults until assigned.
			Name = string.Empty;
			Description = string.Empty;
			FuserName = string.Empty;
			FuserDescription = string.Empty;
			AccessControl = new ObservableCollection<Fuser>();
		}

		public void Start(SshClient sshClient)
		{
			// A non-loopback local address is passed to SshMappingInterface before binding, but
			// only when a mapping interface is configured. IPAddress.Parse needs a literal address
			// here, so a host name such as "localhost" throws.
			if(!string.IsNullOrEmpty(ReSI.Properties.Settings.Default.MappingInterface) && !System.Net.IPAddress.IsLoopback(System.Net.IPAddress.Parse(LocalBound)))
				SshMappingInterface.SetUnicastAddress(LocalBound);

			// A SOCKS forwarding also carries TargetAddr and TargetPort; the plain one connects
			// only LocalBound:LocalPort to RemoteBound:RemotePort. Both go through the
			// ForwardedPort setter, which attaches the logging handlers.
			if(IsSocks)
			{
				Logging.Debug("Creating ForwardedPortLocalToSocks: {0}:{1} -> {2}:{3} ({4}:{5})", LocalBound, LocalPort, RemoteBound, RemotePort, TargetAddr, TargetPort);
				ForwardedPort = new ForwardedPortLocalToSocks(LocalBound, LocalPort, RemoteBound, RemotePort, TargetAddr, TargetPort);
			}
			else
			{
				Logging.Debug("Creating ForwardedPortLocal: {0}:{1} -> {2}:{3}", LocalBound, LocalPort, RemoteBound, RemotePort);
				ForwardedPort = new ForwardedPortLocal(LocalBound, LocalPort, RemoteBound, RemotePort);
			}
			// SSH.NET requires a forwarded port to belong to a client before it can be started, so
			// the add must come first.
			sshClient.AddForwardedPort(ForwardedPort);
			ForwardedPort.Start();
		}

		public void Stop()
		{
			// Does nothing while no port has been assigned, as is the case before the first Start.
			if(ForwardedPort != null)
				ForwardedPort.Stop(TimeSpan.Zero);
		}

		public void StartVncWindow(bool isOperator, SshConnection sshConnection = null)
		{
			// Everything runs through a synchronous Invoke on the UI dispatcher, so the caller
			// waits until the approval dialog is answered and the viewer has been launched.
			Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					var vm = Application.Current.MainWindow.DataContext as MainWindowViewModel;
					if(vm == null)
						return;
					if(sshConnection == null)
						sshConnection = vm.RendezvousConnections.SelectMany(rendezvousConnection => rendezvousConnection.SshConnections).FirstOrDefault(s => s.Forwardings.Any(h => h == this));
					// Operators on API version 5.4 or higher connect to a separate VNC bound;
					// everyone else uses the default remote bound.
					RemoteBound = isOperator && sshConnection.ApiVersion >= ApiVersion.Version54 ? SshConnection.DefaultVncOperatorBound : SshConnection.DefaultRemoteBound;
					// Approval is checked before any tunnel or viewer is opened; a refusal only
					// writes a log entry.
					if(!AskRecordingApproval(isOperator, sshConnection))
					{
						Logging.Info("Recording was not approved!");
						return;
					}
					// The external live-view command is used unless the built-in viewer is chosen
					// or no command is configured.
					if(!vm.UseOwnVnc && vm.LiveViewCommand != null)
					{
						// For an operator with a known VncPort, a separate forwarding from a free
						// local port to that VNC port is created, and the viewer is launched
						// against it instead of against this forwarding.
						if(isOperator && VncPort != null)
						{
							var fw = new SshForwarding
								{
									LocalBound = LocalBound,
									LocalPort = Config.Importer.FreePort(),
									RemoteBound = RemoteBound,
									RemotePort = VncPort.Value
								};
							sshConnection.StartForwarding(fw, true);
							// If the temporary forwarding did not connect, the method gives up
							// without launching a viewer.
							if(!fw.IsConnected)
								return;
							var proc = vm.LiveViewCommand.Start(fw);
							if(proc == null)
							{
								// When no process was started, the temporary tunnel is closed at
								// once; otherwise it stays open until the viewer process exits.
								sshConnection.StopForwarding(fw, false);
								return;
							}
							proc.Exited += (a,b) =>
							{
								Logging.Debug("Process Exited");
								sshConnection.StopForwarding(fw, false);
							};
						}
						else
						{
							vm.LiveViewCommand.Start(this);
						}
					}
					else
					{
						// The built-in viewer gets its own thread and dispatcher, so the window
						// runs independently of the main UI thread. Operators get a view-only
						// model that carries the connection; everyone else gets a model with only
						// this forwarding.
						var viewerThread = new Thread(() =>
															{
																// Installing a dispatcher synchronization context
																// makes async continuations inside the window return
																// to this viewer thread.
																SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
																VncWindow liveView;
																if(isOperator)
																{
																	liveView = new VncWindow
																		{
																			DataContext =
																				new VncViewModel
																					{
																						SshConnection = sshConnection,
																						SshForwarding = this,
																						ViewOnly = true
																					}
																		};
																}
																else
																{
																	liveView = new VncWindow
																		{
																			DataContext = new VncViewModel { SshForwarding = this }
																		};
																}
																// Closing the window shuts down the viewer thread's
																// own dispatcher, which lets Dispatcher.Run below
																// return so the thread can end.
																liveView.Closed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
																liveView.Show();
																System.Windows.Threading.Dispatcher.Run();
															});

						// WPF windows need an STA thread. As a background thread, it does not keep
						// the process alive after the main window exits.
						viewerThread.SetApartmentState(ApartmentState.STA);
						viewerThread.IsBackground = true;
						// Any thread that might create a window must first be made into an STA thread: 
						viewerThread.Start();
					}
				}), DispatcherPriority.Normal);
		}

		#region Port-Forwarding
		/// <summary>
		/// Logs each incoming connection on the forwarded port with a localized message built from
		/// the originator and the bound endpoint; a sender of any other type logs an empty string.
		/// </summary>
		void forwardedPort_RequestReceived(object sender, PortForwardEventArgs e)
		{
			string output = "";
			if(sender is ForwardedPortLocal)
			{
				var p = sender as ForwardedPortLocal;
				output = string.Format(ReSI_Resources.Properties.Resources.ForwardingRequestReceived, e.OriginatorHost, e.OriginatorPort, p.BoundHost, p.BoundPort);
			}
			else if(sender is ForwardedPortLocalToSocks)
			{
				var p = sender as ForwardedPortLocalToSocks;
				output = string.Format(ReSI_Resources.Properties.Resources.ForwardingSocksRequestReceived, e.OriginatorHost, e.OriginatorPort, p.BoundHost, p.BoundPort, p.TargetHost, p.TargetPort);
			}
			Logging.Info(output);
		}

		/// <summary>
		/// Logs the bound host and port together with the exception raised by the forwarded port;
		/// both port types use the same message format.
		/// </summary>
		void forwardedPort_Exception(object sender, ExceptionEventArgs e)
		{
			string output = "";
			if(sender is ForwardedPortLocal)
			{
				var p = sender as ForwardedPortLocal;
				output = string.Format(ReSI_Resources.Properties.Resources.Forwarding_Exception, p.BoundHost, p.BoundPort);
			}
			else if(sender is ForwardedPortLocalToSocks)
			{
				var p = sender as ForwardedPortLocalToSocks;
				output = string.Format(ReSI_Resources.Properties.Resources.Forwarding_Exception, p.BoundHost, p.BoundPort);
			}
			Logging.Error(output, e.Exception);
		}
		#endregion

		/// <summary>
		/// Turns one forwarding element into a list. It returns one plain forwarding, or, when
		/// DYNAMIC elements exist, one SOCKS forwarding per DYNAMIC value in place of the plain
		/// one.
		/// </summary>
		public static List<SshForwarding> FromXml(XElement forwarding)
		{
			var idAttribute = forwarding.Attribute("ID");
			var list = new List<SshForwarding>();
			var port = forwarding.Element("PORT");
			var name = forwarding.Element("NAME");
			var fuserName = forwarding.Element("FUSERNAME");
			var fuserDesc = forwarding.Element("FUSERDESC");
			var s7Addr = forwarding.Element("S7ADDR");
			var s7Port = forwarding.Element("S7PORT");
			var addr = forwarding.Element("ADDR");
			var open = forwarding.Element("OPEN");
			// The ID attribute and the PORT element must be present, and PORT must hold a valid
			// uint; otherwise creation throws. The remote end is always 127.0.0.1.
			var f = new SshForwarding
								{
									RemotePort = uint.Parse(port.Value),
									RemoteBound = "127.0.0.1",
									CenterID = idAttribute.Value
								};
			// Order matters: NAME fills both Name and FuserName, then FUSERNAME, if present,
			// overrides only FuserName. FUSERDESC fills both descriptions.
			if(name != null)
			{
				f.Name = name.Value;
				f.FuserName = name.Value;
			}
			if(fuserDesc != null)
			{
				f.Description = fuserDesc.Value;
				f.FuserDescription = fuserDesc.Value;
			}
			if(fuserName != null)
			{
				f.FuserName = fuserName.Value;
			}
			// The presence of either S7 element marks the forwarding as S7. S7ADDR and S7PORT
			// replace the loopback bind address and the free local port respectively, and an empty
			// S7ADDR makes the LocalBound setter throw.
			f.IsS7 = s7Addr != null || s7Port != null;
			f.LocalBound = s7Addr != null ? s7Addr.Value : "127.0.0.1";
			f.LocalPort = s7Port != null ? uint.Parse(s7Port.Value) : Config.Importer.FreePort();
			// OPEN must be "true" or "false" in any letter case. Setting it here cannot autostart
			// anything, because IsConnected is still false.
			if(open != null)
				f.RemoteStatus = bool.Parse(open.Value);
			var hasDyanmic = false;
			foreach(var dynamic in forwarding.Descendants("DYNAMIC"))
			{
				hasDyanmic = true;
				var dPort = uint.Parse(dynamic.Value);
				var dfw = new SshForwarding
										{
											LocalBound = f.LocalBound,
											LocalPort = f.IsS7 ? dPort : Config.Importer.FreePort(),
											RemoteBound = f.RemoteBound,
											RemotePort = f.RemotePort,
											TargetAddr = addr.Value,
											TargetPort = dPort,
											Command = f.Command,
											AutostartCommand = f.AutostartCommand,
											IsS7 = f.IsS7,
											Name = string.Format("{0} - {1}", f.Name, dPort),
											FuserName = string.Format("{0} - {1}", f.FuserName, dPort),
											Description = f.Description,
											FuserDescription = f.FuserDescription,
											CenterID = f.CenterID,
											IsSocks = true
										};
				Logging.Debug("Creating SOCKS-Forwarding for {0}:{1}", dfw.TargetAddr, dfw.TargetPort);
				list.Add(dfw);
			}
			if(!hasDyanmic)
				list.Add(f);
			return list;
		}

		#region Recording Approval
		public bool AskRecordingApproval(bool isOperator, SshConnection sshConnection)
		{
			// Approvals are remembered separately for the operator and the maintainer of the
			// parent connection.
			ObservableCollection<RememberedFbz> list = isOperator
				? sshConnection.ParentConnection.Operator.RememberedRecordingFbzList
				: sshConnection.ParentConnection.Maintainer.RememberedRecordingFbzList;

			var vm = new RecordingWarningViewModel(sshConnection)
				{
					Title = ReSI_Resources.Properties.Resources.RecordingWarning,
					Instruction = ReSI_Resources.Properties.Resources.RecordingWarningLong
				};

			var customDataSha = string.Empty;
			// From API version 7.3 the server supplies a disclaimer text, data and MIME type, read
			// in three blocking calls; the SHA-256 of the three, as lower-case hex, ties a
			// remembered approval to that exact content.
			if(sshConnection.ApiVersion >= ApiVersion.Version73)
			{
				// The first disclaimer argument is the parent connection's CenterID, or, for an
				// operator, the ID of the Fbz that contains this forwarding; the second is this
				// forwarding's CenterID.
				var id = sshConnection.ParentConnection.CenterID;
				if(isOperator)
				{
					id = sshConnection.ServiceBox.Fbzs.FirstOrDefault(fbz => fbz.Forwardings.Contains(this)).ID.ToString();
				}
				var parameter = string.Format("{0} {1}", id, CenterID);

				var getter = new SshDownloader(sshConnection, string.Format("disclaimer text {0}", parameter));
				vm.CustomInstruction = getter.DownloadBlocking();

				var dataGetter = new SshDownloader(sshConnection, string.Format("disclaimer data {0}", parameter));
				vm.CustomData = dataGetter.DownloadBlocking();

				var mimeTypeGetter = new SshDownloader(sshConnection, string.Format("disclaimer mime {0}", parameter));
				vm.CustomDataMime = mimeTypeGetter.DownloadBlocking().Trim();

				customDataSha = System.BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(vm.CustomInstruction + vm.CustomData + vm.CustomDataMime))).Replace("-", string.Empty).ToLower();
			}

			// A remembered approval matches on the parent connection ID and this forwarding's
			// CenterID. It is discarded, and the user is asked again, when its checksum differs
			// from the one computed here, so changed disclaimer content needs fresh approval.
			var remembered = list.FirstOrDefault(r => r.RconId == sshConnection.ParentConnection.ID && r.ForwardingId == CenterID);
			if(remembered != null && remembered.Checksum != customDataSha)
			{
				list.Remove(remembered);
				remembered = null;
			}
			// The dialog is shown on the UI thread. Recording is allowed only when ShowDialog
			// returns true; closing or cancelling counts as a refusal.
			if(remembered == null)
			{
				Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						vm.ShowCustomData = !string.IsNullOrEmpty(vm.CustomData);
						vm.ShowCustomInstruction = !string.IsNullOrEmpty(vm.CustomInstruction);
						var win = new RecordingWarning { DataContext = vm };
						var result = win.ShowDialog();
						remembered = new RememberedFbz
							{
								RconId = sshConnection.ParentConnection.ID,
								ForwardingId = CenterID,
								AllowRecording = result != null && result.Value,
								Checksum = customDataSha
							};
						// Only approvals are stored, and only when the user ticks Remember, so a
						// refusal is asked again next time.
						if(vm.Remember && remembered.AllowRecording)
							list.Add(remembered);
					}), DispatcherPriority.Normal);
			}
			// Because Invoke is synchronous, remembered is already set here on both paths.
			return remembered.AllowRecording;
		}
		#endregion
	}
}
