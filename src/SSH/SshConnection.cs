/*
 * Manages one SSH session for a role, from authentication through port forwarding to teardown.
 * Start runs on a background task: it builds authentication methods from the role, takes the
 * target host and proxy from the main window's view model, connects, runs the first remote XML
 * parse, starts forwardings, and then starts dispatcher timers that poll the link and re-run the
 * shell parsers. Stop undoes this in reverse on the same _startStopTask, so only one of Start or
 * Stop runs at a time. Passwords, PINs and host-key decisions come from event handlers that fill
 * in the args object passed to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH.Pkcs11;
using ReSI.ViewModels;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using ReSI_Resources.Properties;

namespace ReSI.SSH
{
    /// <summary>
    /// Runtime state such as the client, username, flags and service box is marked XmlIgnore, so
    /// XmlSerializer writes only the connection settings and forwardings. Every setter that goes
    /// through Set stores its value through the NotifyModel base.
    /// </summary>
    public class SshConnection : NotifyModel
    {
        /// <summary>
        /// The constructors use this port. The host-key handler also uses it: for any other port,
        /// the known-hosts name takes the bracketed "[host]:port" form.
        /// </summary>
        public static readonly int DefaultPort = 22;
        public static readonly string DefaultRemoteBound = "127.0.0.1";
        public static readonly string DefaultFileExchangeRemoteBound = "127.0.0.2";
        public static readonly string DefaultVncOperatorBound = "127.0.0.4";

        /// <summary>
        /// Credential and smart-card events are raised on the background task that runs Start, not
        /// on the UI thread. Handlers return their answer by writing into the args object, which
        /// the Raise methods read back after the handler returns.
        /// </summary>
        public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
        public delegate void CredentialsEventHandler(object sender, SshCredentialsEventArgs e);
        public delegate void HostKeyEventHandler(object sender, HostKeyEventArgs e);
        public delegate void SshChangesEventHandler(object sender, Dictionary<object, SshChangeAction> changes);
        public delegate void WaitForSmartCardHandler(object sender, SshWaitForSmartcardEventArgs e);

        private string _address;
        private bool _isConnected;
        private bool _isConnecting;
        private int _port;
        private ServiceBox _serviceBox;
        private bool _noShellParsing;
        private RendezvousConnection _parentConnection;

        /// <summary>
        /// _startTime, _endTime, _reason and _role are recorded when Start succeeds. Stop reports
        /// them to ConnectionStatusChanged when the role is a Maintainer.
        /// </summary>
        private DateTime _endTime;
        /// <summary>
        /// Start takes this from the view model. The host-key handler uses it both to look up and
        /// to add entries.
        /// </summary>
        private SshKnownHostsFile _knownHostFile;
        private string _reason;
        /// <summary>
        /// Both parse timers store their running parse in the single _remoteTimerTask field. A tick
        /// from either timer is therefore skipped while any parse is still running.
        /// </summary>
        private readonly DispatcherTimer _remoteOperatorTimer;
        private readonly DispatcherTimer _remoteTimer;
        private Task _remoteTimerTask;
        private Role _role;
        /// <summary>
        /// Start and Stop both return at once while this task is still running. This keeps a
        /// connect and a disconnect from overlapping.
        /// </summary>
        private Task _startStopTask;
        private DateTime _startTime;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Holds the lowercase hex SHA-1 of the last status XML fetched with setsha. Start resets
        /// it to empty, and XmlChanged compares the remote hash against it.
        /// </summary>
        private string _lastSha1;

        /// <summary>
        /// The PKCS#11 library, session and slot live from the smart-card branch of Start until the
        /// cleanup in Start's finally block. When StopOnSmartcardRemove kept them open for the
        /// watcher task, they live until Stop.
        /// </summary>
        private Pkcs11.Pkcs11 _pkcs11;
        private Pkcs11Session _pkcs11Session;
        private Pkcs11Slot _pkcs11Slot;

        /// <summary>
        /// CancelSmartCardSearch sets this flag. SearchForSmartCard reads it to leave its loop, and
        /// Start reads it afterwards so a cancelled search ends quietly instead of throwing.
        /// </summary>
        private bool _cancelSearch;
        /// <summary>
        /// RegisterForWscChange fills both handles when HealthCheck is on. Stop passes them back to
        /// UnRegisterForWscChange.
        /// </summary>
        private GCHandle _gHandle;
        private IntPtr _regHandle;

        /// <summary>
        /// Chains to the full constructor with no address and port 22.
        /// </summary>
        public SshConnection() : this(null, DefaultPort) { }

        public SshConnection(string address) : this(address, DefaultPort) { }

        /// <summary>
        /// The Port setter validates the port, so an out-of-range value throws from the
        /// constructor. All four dispatcher timers are bound to Application.Current.Dispatcher, so
        /// a running WPF Application must exist before construction.
        /// </summary>
        public SshConnection(string address, int port)
        {
            Port = port;
            Address = address;
            _regHandle = IntPtr.Zero;

            Forwardings = new ObservableCollection<SshForwarding>();
            Forwardings.CollectionChanged += UpdateListEvents<SshForwarding>;
            IsConnected = false;

            // Version10 is assumed until Start's first parse reads the real version from the
            // status XML. XmlChanged relies on this value to decide whether a remote hash exists.
            ApiVersion = ApiVersion.Version10;

            Stopwatch = new Stopwatch();
            ServiceBox = new ServiceBox();

            // This timer is local and runs for the object's whole life. Each second it keeps
            // Stopwatch in step with IsConnected. It stops the stopwatch when the link drops and
            // restarts it from zero when the link comes back, so the elapsed time covers only the
            // current session.
            var stopwatchTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            stopwatchTimer.Tick += delegate
            {
                if (!IsConnected && Stopwatch.IsRunning)
                    Stopwatch.Stop();
                else if (IsConnected && !Stopwatch.IsRunning)
                {
                    Stopwatch.Reset();
                    Stopwatch.Start();
                }
                // A notification for "Stopwatch" is raised only while it runs, so bound views
                // refresh the elapsed time once a second.
                if (Stopwatch.IsRunning)
                    RaisePropertyChanged("Stopwatch");
            };
            stopwatchTimer.Start();

            // The one-second poll timer is started only after Start has connected. Stop stops it,
            // and so does the tick itself through Stop.
            _timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += _timer_Tick;

            // Five-second timer for maintainer roles: each tick re-runs SshMaintainerShell.Parse
            // on a task.
            _remoteTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _remoteTimer.Tick += _remoteTimer_Tick;

            // Five-second timer for operator roles: each tick re-runs SshOperatorShell.Parse on a
            // task.
            _remoteOperatorTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _remoteOperatorTimer.Tick += _remoteOperatorTimer_Tick;
        }

        public string Type
        {
            get { return "SSH"; }
        }

        public ObservableCollection<SshForwarding> Forwardings { get; set; }

        public string Address
        {
            get { return _address; }
            set { Set(ref _address, value); }
        }

        public int Port
        {
            get { return _port; }
            set
            {
                // The range 0 to 65535 is inclusive at both ends. For example, 65536 or -1 throws
                // an ArgumentException, and the previous value is kept.
                if ((value < 0) || (value > 65535))
                    throw new ArgumentException("Port must be between 0 - 65535");

                Set(ref _port, value);
            }
        }

        [XmlIgnore]
        public bool IsConnected
        {
            get { return _isConnected; }
            set { Set(ref _isConnected, value); }
        }

        [XmlIgnore]
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set { Set(ref _isConnecting, value); }
        }

        /// <summary>
        /// Start replaces the client on each attempt. Stop and Start's failure path dispose it but
        /// leave the reference in place.
        /// </summary>
        [XmlIgnore]
        public SshClient SshClient { get; private set; }

        /// <summary>
        /// Start computes this from the role and, for LDAP roles, from the view model's LDAP
        /// username.
        /// </summary>
        [XmlIgnore]
        public string Username { get; private set; }

        [XmlIgnore]
        public Stopwatch Stopwatch { get; private set; }

        [XmlIgnore]
        public ServiceBox ServiceBox
        {
            get { return _serviceBox; }
            set { Set(ref _serviceBox, value); }
        }

        /// <summary>
        /// When true, Start skips the API-version read and the shell parsers and does not start the
        /// parse timers. StartForwarding then marks each started forwarding's RemoteStatus as true,
        /// because no remote parse will report it.
        /// </summary>
        public bool NoShellParsing
        {
            get { return _noShellParsing; }
            set { Set(ref _noShellParsing, value); }
        }

        [XmlIgnore]
        public RendezvousConnection ParentConnection
        {
            get { return _parentConnection; }
            set { Set(ref _parentConnection, value); }
        }

        [XmlIgnore]
        public ApiVersion ApiVersion { get; set; }

        /// <summary>
        /// Enables registration for WSC status callbacks in Start and the provider check in
        /// WscHealtOk.
        /// </summary>
        [XmlIgnore]
        public bool HealthCheck { get; set; }

        /// <summary>
        /// A handler must set CanTrust on the args. Only a trusted answer causes the key to be
        /// written to the known-hosts file.
        /// </summary>
        public event HostKeyEventHandler HostKeyVerificationNeeded;
        public event CredentialsEventHandler PrivateKeyPassphraseNeeded;
        public event CredentialsEventHandler LoginPassphraseNeeded;
        public event CredentialsEventHandler SmartCardPinNeeded;
        public event ConnectionStatusEventHandler ConnectionStatusChanged;
        public event SshChangesEventHandler Changed;
        public event WaitForSmartCardHandler WaitForSmartCard;
        public event WaitForSmartCardHandler WaitForSmartCardDone;

        /// <summary>
        /// Only one Start or Stop may run at a time; a call made while one is in progress is logged
        /// and ignored. A null role or parent connection is logged and nothing starts. The connect
        /// itself runs on a background task, so this method returns before the outcome is known.
        /// Callers watch IsConnecting and IsConnected instead.
        /// </summary>
        public void Start(Role role, RendezvousConnection parentConnection, string reason)
        {
            if (_startStopTask != null && !_startStopTask.IsCompleted)
            {
                Logging.Info(Resources.StartStopTaskAlreadyRunning);
                return;
            }

            if (role == null)
            {
                Logging.Error(Resources.RoleIsNull, true);
                return;
            }

            if (parentConnection == null)
            {
                Logging.Error("ParentIsNull", true);
                return;
            }

            MainWindowViewModel vm = null;
            // The main window and its DataContext belong to the UI thread. Dispatcher.Invoke
            // blocks until the delegate has run, so vm is set before the next line reads it.
            Application.Current.Dispatcher.Invoke(new Action(delegate { vm = (MainWindowViewModel) Application.Current.MainWindow.DataContext; }));

            // An LDAP role gets the login name joined with the LDAP user, unless the login name
            // already holds a slash. For example, Loginname "admin" with LdapUsername "user1"
            // gives "admin/user1", while "admin/x" stays "admin/x".
            Username = role.IsLdap && !String.IsNullOrEmpty(vm.LdapUsername) && !role.Loginname.Contains("/")
                ? String.Format("{0}/{1}", role.Loginname, vm.LdapUsername)
                : role.Loginname;
            _parentConnection = parentConnection;
            _knownHostFile = vm.KnownHostsFile;
            // Cleared so that XmlChanged reports a change until some GetXml(true) call records a
            // hash for this session.
            _lastSha1 = "";


            // Methods are handed to ConnectionInfo in the order they are added below. Each role
            // branch adds its own set.
            var authMethods = new List<AuthenticationMethod>();
            // Every exception inside this task is caught, logged, and followed by cleanup of the
            // forwardings and client. The finally block always clears IsConnecting and releases
            // PKCS#11 where allowed.
            _startStopTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        IsConnecting = true;
                        if (role.UseSmartCard)
                        {
                            _pkcs11 = new Pkcs11.Pkcs11(vm.Pkcs11ApiDll, true);
                            // The first slot that already holds an initialized token is used. If
                            // there is none, SearchForSmartCard blocks this task until a card
                            // appears or the search is cancelled.
                            _pkcs11Slot = _pkcs11.GetSlots(true).FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized) ??
                                          SearchForSmartCard();
                            // A null slot after a cancelled search returns quietly, and the
                            // finally block still runs. Any other null slot becomes an error for
                            // the catch block.
                            if (_pkcs11Slot == null)
                            {
                                if (_cancelSearch)
                                    return;

                                throw new Exception(Resources.NoSmartCard);
                            }

                            Pkcs11SlotInfo slotInfo = _pkcs11Slot.GetSlotInfo();
                            Pkcs11TokenInfo tokenInfo = _pkcs11Slot.GetTokenInfo();

                            Logging.Info(Resources.UsingSmartCardToken, slotInfo.Description, tokenInfo.Label);
                            _pkcs11Session = _pkcs11Slot.CreateSession(true);

                            if (tokenInfo.TokenFlags.LoginRequired)
                            {
                                // With a protected authentication path, the PIN is entered on the
                                // reader itself, so Login gets a null PIN. The wait events bracket
                                // the blocking call so the UI can show a prompt, and the finally
                                // block clears that prompt even if Login throws.
                                if (tokenInfo.TokenFlags.ProtectedAuthenticationPath)
                                {
                                    RaiseWaitForSmartCard(true);
                                    try
                                    {
                                        _pkcs11Session.Login(Cku.User, null);
                                    }
                                    finally
                                    {
                                        RaiseWaitForSmartCardDone();
                                    }
                                }
                                else
                                {
                                    // A cancelled PIN dialog returns without connecting. A wrong
                                    // PIN makes Login throw into the catch block.
                                    SshCredentialsEventArgs pinArgs = RaiseSmartCardPinNeeded(Username);
                                    if (pinArgs.Cancel)
                                        return;
                                    _pkcs11Session.Login(Cku.User, pinArgs.Passphrase.ToInsecureString());
                                }
                            }

                            // Candidate keys come from two passes: certificate objects first, then
                            // raw public-key objects. A candidate is kept only when a private key
                            // with the same CKA_ID and the sign capability exists on the token.
                            var keys = new List<KeyHostAlgorithm>();
                            var certificateTemplate = new List<Pkcs11ObjectAttribute>
                                {new Pkcs11ObjectAttribute(Cka.Class, Cko.Certificate)};
                            foreach (Pkcs11Object certificateObject in _pkcs11Session.FindAllObjects(certificateTemplate))
                            {
                                // The attributes come back in request order, so index 0 is the ID,
                                // 1 the DER certificate value and 2 the label.
                                List<Pkcs11ObjectAttribute> attributes = _pkcs11Session.GetAttributeValue(certificateObject,
                                    new List<Cka> {Cka.Id, Cka.Value, Cka.Label});
                                string certLabel = attributes[2].GetValueAsString();
                                // On a token whose label contains "goid" in any letter case, only
                                // certificates whose label contains "aut" are used.
                                if (tokenInfo.Label.ToLower().Contains("goid") && !certLabel.ToLower().Contains("aut"))
                                {
                                    Logging.Debug("Skipping Certificate '{0}' on GoID Card", certLabel);
                                    continue;
                                }
                                byte[] certId = attributes[0].GetValueAsByteArray();
                                byte[] certValue = attributes[1].GetValueAsByteArray();
                                string certIdAsHex = ByteArrayToHexString(certId);
                                var x509 = new X509Certificate2(certValue);
                                // The cast assumes an RSA certificate. A certificate with another
                                // key type throws here, and that aborts the whole Start rather
                                // than just skipping that certificate.
                                RSAParameters par = ((RSACryptoServiceProvider) x509.PublicKey.Key).ExportParameters(false);
                                // RSAParameters holds the exponent in big-endian order, while the
                                // SSH.NET BigInteger constructor takes little-endian bytes, so the
                                // arrays are reversed. The zero byte appended on top keeps the value
                                // positive even when the top bit of the first byte is set.
                                var exp = new Renci.SshNet.Common.BigInteger(par.Exponent.Reverse().Concat(new byte[] {0}).ToArray());
                                var mod = new Renci.SshNet.Common.BigInteger(par.Modulus.Reverse().Concat(new byte[] {0}).ToArray());

                                // The template matches a signing private key by the certificate's
                                // ID. Only whether one exists is checked here; SignCallback looks
                                // it up again at signing time.
                                var privateKeyTemplate = new List<Pkcs11ObjectAttribute>
                                    {
                                        new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey),
                                        new Pkcs11ObjectAttribute(Cka.Id, certId),
                                        new Pkcs11ObjectAttribute(Cka.Sign, true)
                                    };
                                if (_pkcs11Session.FindAllObjects(privateKeyTemplate).FirstOrDefault() == null)
                                {
                                    Logging.Debug("No Matching PrivateKey to Certificate with ID '{0}' and Label '{1}' found. Continuing...", certIdAsHex, certLabel);
                                    continue;
                                }

                                Logging.Info("Found Certificate with ID '{0}' and Label '{1}' on SmartCard", certIdAsHex,
                                    certLabel);

                                // The key object holds only the public modulus, exponent and the
                                // ID. Signing is delegated to SignCallback, which runs the
                                // operation on the token through the open session.
                                var skey = new SmartCardRsaKey(mod, exp, certId, SignCallback);

                                keys.Add(new KeyHostAlgorithm("ssh-rsa", skey));
                            }
                            var publicKeyTemplate = new List<Pkcs11ObjectAttribute>
                                {
                                    new Pkcs11ObjectAttribute(Cka.Class, Cko.PublicKey)
                                };
                            foreach (Pkcs11Object pubKeyObject in _pkcs11Session.FindAllObjects(publicKeyTemplate))
                            {
                                List<Pkcs11ObjectAttribute> attributes = _pkcs11Session.GetAttributeValue(pubKeyObject,
                                    new List<Cka> {Cka.Id, Cka.PublicExponent, Cka.Modulus});
                                byte[] id = attributes[0].GetValueAsByteArray();
                                var pubExp = new Renci.SshNet.Common.BigInteger(attributes[1].GetValueAsByteArray().Reverse().Concat(new byte[] {0}).ToArray());
                                var pubMod = new Renci.SshNet.Common.BigInteger(attributes[2].GetValueAsByteArray().Reverse().Concat(new byte[] {0}).ToArray());
                                string idAsHex = ByteArrayToHexString(id);

                                var privateKeyTemplate = new List<Pkcs11ObjectAttribute>
                                    {
                                        new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey),
                                        new Pkcs11ObjectAttribute(Cka.Id, id),
                                        new Pkcs11ObjectAttribute(Cka.Sign, true)
                                    };
                                if (_pkcs11Session.FindAllObjects(privateKeyTemplate).FirstOrDefault() == null)
                                {
                                    Logging.Debug("No Matching PrivateKey to PublicKey with ID {0} found. Continuing...",
                                        idAsHex);
                                    continue;
                                }

                                Logging.Info("Found Key with ID '{0}' on SmartCard", idAsHex);

                                var skey = new SmartCardRsaKey(pubMod, pubExp, id, SignCallback);
                                keys.Add(new KeyHostAlgorithm("ssh-rsa", skey));
                            }
                            // A token with no certificate or public key that pairs with a signing
                            // private key aborts the connection.
                            if (keys.Count == 0)
                                throw new SshException(Resources.NoKeysOnSmartCard);

                            Logging.Debug("Found {0} usable Keys on SmartCard", keys.Count);
                            // All usable keys go into one smart-card method, which is the only
                            // authentication method for such a role.
                            authMethods.Add(new SmartCardAuthenticationMethod(Username, keys.ToArray()));
                        }
                        else if (role.IsLdap)
                        {
                            // The LDAP password is requested here, before connecting, and passed
                            // as a fixed string.
                            authMethods.Add(new PasswordAuthenticationMethod(Username, RaiseLoginLdapPassphraseNeeded(Username)));
                        }
                        else if (!String.IsNullOrEmpty(role.PrivateKey.ClearKey))
                        {
                            // GetPrivateKey has already logged any failure. A null result ends the
                            // start quietly.
                            PrivateKeyFile privateKey = GetPrivateKey(role);
                            if (privateKey == null)
                                return;
                            authMethods.Add(new PrivateKeyAuthenticationMethod(Username, true, privateKey));
                            // After the key, a password method is added that takes the
                            // RaiseYubiKeyNeeded method itself rather than a string. That prompt
                            // is marked with the YubiKey flag in its args.
                            authMethods.Add(new PasswordAuthenticationMethod(Username,
                                RaiseYubiKeyNeeded));
                        }
                        else
                        {
                            // Three keyboard-interactive attempts are queued, and then a plain
                            // password method. Each keyboard-interactive attempt answers every
                            // server prompt by raising LoginPassphraseNeeded with that prompt's
                            // text.
                            for (int i = 0; i < 3; i++)
                            {
                                var kbi = new KeyboardInteractiveAuthenticationMethod(Username);
                                kbi.AuthenticationPrompt +=
                                    (sender, e) =>
                                    {
                                        foreach (AuthenticationPrompt prompt in e.Prompts)
                                            prompt.Response = RaiseLoginPromptPassphraseNeeded(Username, prompt.Request);
                                    };
                                authMethods.Add(kbi);
                            }
                            authMethods.Add(new PasswordAuthenticationMethod(Username,
                                RaiseLoginPassphraseNeeded));
                        }

                        // A redirection host or port from the view model replaces the configured
                        // ones for the TCP connection only. The host-key lookup still uses Address
                        // and Port.
                        string rhost = String.IsNullOrEmpty(vm.RedirectionHost) ? Address : vm.RedirectionHost;
                        int rport = vm.RedirectionPort ?? Port;

                        SshProxy proxy = null;
                        switch (vm.UseProxy)
                        {
                            case SshProxyTypes.SystemProxy:
                                proxy =
                                    SshProxy.ParseProxyString(
                                        WebRequest.DefaultWebProxy.GetProxy(new Uri(String.Format("http://{0}", rhost))).ToString());
                                if (proxy.Host == rhost)
                                    proxy = null;
                                break;
                            case SshProxyTypes.ConfiguredProxy:
                                proxy = SshProxy.ParseProxyString(vm.HttpProxy);
                                break;
                        }

                        ConnectionInfo connectionInfo;

                        // Connects directly when no proxy is configured or the system proxy
                        // resolved to none; otherwise the connection tunnels through an HTTP
                        // proxy.
                        if (vm.UseProxy == SshProxyTypes.NoProxy || proxy == null)
                            connectionInfo = new ConnectionInfo(rhost, rport, Username, authMethods.ToArray());
                        else
                        {
                            Logging.Info("Using HTTP Proxy: Username => '{0}' Password => '{1}' Host => '{2}' Port => '{3}'",
                                         proxy.Username, String.IsNullOrEmpty(proxy.Password) ? String.Empty : "********",
                                         proxy.Host, proxy.Port);
                            connectionInfo = new ConnectionInfo(rhost, rport, Username, ProxyTypes.Http, proxy.Host, proxy.Port,
                                                                proxy.Username, proxy.Password, authMethods.ToArray());
                        }
                        // SshTimeout is taken as a number of seconds.
                        connectionInfo.Timeout = TimeSpan.FromSeconds(vm.SshTimeout);

                        // The handlers are attached before Connect because host-key verification
                        // and library log messages occur during the connect.
                        SshClient = new SshClient(connectionInfo);
                        SshClient.ErrorOccurred += _sshClient_ErrorOccurred;
                        SshClient.HostKeyReceived += _sshClient_HostKeyReceived;
                        SshClient.LogAdded += Session_LogAdded;

                        Logging.Info(Resources.ConnectingTo, String.Format("{0}:{1}", rhost, rport), "SSH");

                        SshClient.Connect();

                        Logging.Debug("Connecting... Done");

                        // The first parse reads the API version from the status XML with root
                        // "FBZCONF". Maintainers then run their full parse. Operators also read
                        // the storage API version from the "storage" XML before their parse.
                        if (!NoShellParsing)
                        {
                            Logging.Debug("Initial Parsing");
                            ApiVersion = SshApiVersion.FromXml(GetXml(false), "FBZCONF");
                            Logging.Debug("API-Version: {0}", ApiVersion);

                            if (role is Maintainer)
                                SshMaintainerShell.Parse(this, true);
                            if (role is Operator)
                            {
                                ServiceBox.StorageApiVersion = SshApiVersion.FromXml(GetStorageXml(), "STORAGE");
                                SshOperatorShell.Parse(this);
                            }

                            // WscStatusChangedHandler is registered only when HealthCheck is on.
                            // The handles it produces are kept for Stop.
                            if (HealthCheck)
                            {
                                WscApiHelper.RegisterForWscChange(WscStatusChangedHandler, out _gHandle, out _regHandle);
                                Logging.Debug("Registered Wsc Callback");
                            }
                            Logging.Debug("Initial Parsing... Done");
                        }

                        // When the forwardings outnumber the limit, only those with
                        // AutostartCommand start, up to the limit. For example, with a limit of 10
                        // and 15 forwardings of which 4 autostart, 4 start. Any StartException
                        // rethrows and aborts the whole Start, and the catch block then stops
                        // every forwarding.
                        if (Forwardings.Count > vm.MaximumForwardings)
                        {
                            Logging.Debug("Too Many Forwardings ({0}), just autostarting Forwardings with AutostartCommand",
                                          vm.MaximumForwardings);
                            foreach (SshForwarding f in Forwardings.Where(f => f.AutostartCommand).Take(vm.MaximumForwardings))
                            {
                                // logexception is false because the stored StartException is
                                // rethrown here and logged once by the catch block.
                                StartForwarding(f, false);
                                if (f.StartException != null)
                                    throw f.StartException;
                            }
                        }
                        else
                        {
                            foreach (SshForwarding f in Forwardings)
                            {
                                StartForwarding(f, false);
                                if (f.StartException != null)
                                    throw f.StartException;
                            }
                        }
                        Logging.Debug("StartForwardings Done");

                        // IsConnected turns true only after every forwarding has started. A
                        // failure before this point leaves the connection marked as not connected.
                        IsConnected = true;
                        IsConnecting = false;

                        _role = role;
                        _startTime = DateTime.Now;
                        _reason = reason;

                        _timer.Start();
                        // The first parse runs at once on the UI thread through BeginInvoke, and
                        // then the five-second timer takes over. The tick itself hands the parse
                        // to a task, so the UI thread is not blocked by it.
                        if (role is Maintainer && !NoShellParsing)
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                                       new Action(() =>
                                                                           {
                                                                               _remoteTimer_Tick(null, null);
                                                                               _remoteTimer.Start();
                                                                           }));
                        }
                        else if (role is Operator && !NoShellParsing)
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                                       new Action(() =>
                                                                           {
                                                                               _remoteOperatorTimer_Tick(null, null);
                                                                               _remoteOperatorTimer.Start();
                                                                           }));
                        }

                        // The token session is logged out once authentication has finished.
                        if (role.UseSmartCard && _pkcs11Session != null)
                        {
                            _pkcs11Session.Logout();

                            if (role.StopOnSmartcardRemove)
                            {
                                // This watcher runs for as long as the connection is up. When the
                                // card is pulled from the slot in use, it stops the connection.
                                // Any error in the watcher also stops the connection.
                                Task.Factory.StartNew(() =>
                                    {
                                        try
                                        {
                                            while (_pkcs11 != null && IsConnected)
                                            {
                                                uint slotId;
                                                bool present;

                                                _pkcs11.WaitForSlotEvent(true, out present, out slotId);

                                                if (present && slotId == _pkcs11Slot.Id)
                                                {
                                                    Logging.Debug("WaitForSlotEvent for Slot: {0}", slotId);
                                                    // A slot event counts as a removal when our slot has
                                                    // disappeared from the slot list or no longer
                                                    // reports a token. Events for other slots, and
                                                    // insertions, are ignored.
                                                    if (!_pkcs11.GetSlots(true).Any(s => s.Id == slotId) ||
                                                        (_pkcs11.GetSlotInfo(slotId).Flags & (uint) SlotInfoFlags.TOKEN_PRESENT) !=
                                                        (uint) SlotInfoFlags.TOKEN_PRESENT)
                                                    {
                                                        Logging.Info(Resources.StoppedOnSmartcardRemove);
                                                        Stop();
                                                        // continue returns to the loop condition, which ends
                                                        // the loop once Stop has cleared IsConnected.
                                                        continue;
                                                    }
                                                }
                                                Thread.Sleep(2000);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Stop();
                                            Logging.Error(e, true);
                                        }
                                        finally
                                        {
                                            Logging.Debug("SmartCard Check Task Done");
                                        }
                                    });
                            }
                        }
                        Logging.Info(Resources.ConnectedTo, String.Format("{0}:{1}", rhost, rport), "SSH");
                    }
                    catch (Exception e)
                    {
                        // On failure, every forwarding is stopped with its state reset, and the
                        // client's handlers are detached before the client is disposed, so a later
                        // attempt starts clean.
                        foreach (SshForwarding f in Forwardings)
                            StopForwarding(f, true);
                        IsConnected = false;
                        IsConnecting = false;
                        if (SshClient != null)
                        {
                            SshClient.ErrorOccurred -= _sshClient_ErrorOccurred;
                            SshClient.HostKeyReceived -= _sshClient_HostKeyReceived;
                            SshClient.LogAdded -= Session_LogAdded;
                            SshClient.Dispose();
                        }
                        Logging.Error(e, true);
                    }
                    finally
                    {
                        IsConnecting = false;

                        // With StopOnSmartcardRemove set on a connected start, the watcher task
                        // above still uses _pkcs11, so it must not be disposed here. Stop disposes
                        // it in that case.
                        if (role.UseSmartCard && (!role.StopOnSmartcardRemove || !IsConnected))
                        {
                            Logging.Debug("Cleaning up PKCS11");
                            if (_pkcs11Session != null)
                            {
                                _pkcs11Session.Dispose();
                                _pkcs11Session = null;
                            }
                            if (_pkcs11 != null)
                            {
                                _pkcs11.Dispose();
                                _pkcs11 = null;
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Blocks the start task until an initialized token appears in some slot or _cancelSearch
        /// is set. WaitForSmartCard(false) tells the UI to show a searching state that the user can
        /// cancel. Any PKCS#11 error ends the search as cancelled, and WaitForSmartCardDone is
        /// raised on every exit path.
        /// </summary>
        private Pkcs11Slot SearchForSmartCard()
        {
            Pkcs11Slot slot = null;
            _cancelSearch = false;
            RaiseWaitForSmartCard(false);
            while (slot == null && !_cancelSearch)
            {
                Logging.Debug("Searching for Slot (Cancel: {0})", _cancelSearch);
                try
                {
                    uint slotId;
                    bool present;

                    _pkcs11.WaitForSlotEvent(true, out present, out slotId);
                    if (present)
                    {
                        Logging.Debug("WaitForSlotEvent for Slot '{0}'", slotId);
                        if ((_pkcs11.GetSlotInfo(slotId).Flags & (uint) SlotInfoFlags.TOKEN_PRESENT) ==
                            (uint) SlotInfoFlags.TOKEN_PRESENT)
                        {
                            // A slot event counts only when the token is present and initialized.
                            // Otherwise slot stays null and the loop waits again after a 500 ms
                            // pause.
                            slot = _pkcs11.GetSlots(true).FirstOrDefault(s => s.Id == slotId && s.GetTokenInfo().TokenFlags.TokenInitialized);
                            Logging.Debug("WaitForSlotEvent found Slot '{0}' -> '{1}' (Init: {2})", slotId, slot, slot != null && slot.GetTokenInfo().TokenFlags.TokenInitialized);
                        }
                    }
                }
                catch (Exception e)
                {
                    slot = null;
                    _cancelSearch = true;
                    Logging.Error(e, true);
                }

                if (slot == null)
                    Thread.Sleep(500);
            }
            RaiseWaitForSmartCardDone();
            return slot;
        }

        /// <summary>
        /// Called by SmartCardRsaKey whenever authentication needs a signature. It finds the
        /// signing private key by ID again and signs the bytes on the token with the RSA PKCS #1
        /// mechanism. It needs _pkcs11Session to still be open; a missing key raises an
        /// SshException.
        /// </summary>
        private byte[] SignCallback(byte[] bytes, byte[] id)
        {
            Logging.Debug("SignCallback Called for Key with ID '{0}'", ByteArrayToHexString(id));
            using (var mechanism = new Pkcs11Mechanism(Ckm.RsaPkcs))
            {
                var searchTemplate = new List<Pkcs11ObjectAttribute>
                                                  {
                                                      new Pkcs11ObjectAttribute(Cka.Class, Cko.PrivateKey),
                                                      new Pkcs11ObjectAttribute(Cka.Id, id),
                                                      new Pkcs11ObjectAttribute(Cka.Sign, true)
                                                  };
                Pkcs11Object privateKeyObject = _pkcs11Session.FindAllObjects(searchTemplate).FirstOrDefault();
                if (privateKeyObject == null)
                    throw new SshException(String.Format("Unable to find private key with ID '{0}'", ByteArrayToHexString(id)));

                // Sign Data
                return _pkcs11Session.Sign(mechanism, privateKeyObject, bytes);
            }
        }

        /// <summary>
        /// Parses the role's stored key text, first without a passphrase. Every failure is logged
        /// and returns null, which Start treats as a quiet abort.
        /// </summary>
        private PrivateKeyFile GetPrivateKey(Role role)
        {
            var stream = new MemoryStream(Encoding.Default.GetBytes(role.PrivateKey.ClearKey));
            PrivateKeyFile privateKey;
            try
            {
                privateKey = new PrivateKeyFile(stream);
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                try
                {
                    // The first stream has already been read by the failed attempt, so a new
                    // stream is built before retrying with the passphrase.
                    stream = new MemoryStream(Encoding.Default.GetBytes(role.PrivateKey.ClearKey));
                    string passphrase = RaisePrivateKeyPassphraseNeeded(Username);
                    privateKey = new PrivateKeyFile(stream, passphrase);
                }
                catch (InvalidOperationException e)
                {
                    Logging.Error(Resources.WrongPassword, e, true);
                    return null;
                }
                catch (Exception e)
                {
                    Logging.Error(e, true);
                    return null;
                }
            }
            catch (Exception e)
            {
                Logging.Error(e, true);
                return null;
            }

            Logging.Info(string.Format(Resources.UsingPrivateKeyOf, role.Name));

            return privateKey;
        }

        /// <summary>
        /// Checks the limit on started forwardings before starting one. Failures are stored on the
        /// forwarding in StartException rather than thrown, and are logged only when logexception
        /// is true.
        /// </summary>
        public void StartForwarding(SshForwarding sshForwarding, bool logexception = true)
        {
            MainWindowViewModel vm = null;
            Application.Current.Dispatcher.Invoke(new Action(delegate { vm = (MainWindowViewModel) Application.Current.MainWindow.DataContext; }));

            // Counts only ports already started on this client. For example, with a limit of 5 and
            // 5 started, the sixth forwarding is refused and marked disconnected.
            if (SshClient.ForwardedPorts.Count(forwarding => forwarding.IsStarted) >= vm.MaximumForwardings)
            {
                sshForwarding.StartException = new SshException(String.Format(Resources.SshForwardingMaximumReached,
                                                                               vm.MaximumForwardings));
                sshForwarding.IsConnected = false;
                sshForwarding.RemoteStatus = false;
                if (logexception)
                    Logging.Error(sshForwarding.StartException, true);
                return;
            }

            Logging.Info(string.Format(Resources.StartingForwarding, sshForwarding.LocalBound, sshForwarding.LocalPort,
                                      sshForwarding.RemoteBound, sshForwarding.RemotePort, sshForwarding.IsSocks));
            try
            {
                sshForwarding.StartException = null;
                // A dynamic local port keeps its configured number when that port is free on
                // loopback. Otherwise it switches to a port the operating system picks.
                if (sshForwarding.DynamicLocalPort)
                    sshForwarding.LocalPort = CurrentlyFreePort((int) sshForwarding.LocalPort);
                sshForwarding.Start(SshClient);
                sshForwarding.IsConnected = true;
                if (NoShellParsing)
                    sshForwarding.RemoteStatus = true;
            }
            catch (Exception e)
            {
                sshForwarding.StartException = e;
                sshForwarding.IsConnected = false;
                sshForwarding.RemoteStatus = false;
                if (logexception)
                    Logging.Error(e, true);
            }
        }

        /// <summary>
        /// Stops the forwarding and removes its port from the client. With resetstate, it also
        /// clears the remote, recording and sharing status and drops the ForwardedPort reference.
        /// Errors are only logged, so loops that call this for every forwarding continue past a
        /// failure.
        /// </summary>
        public void StopForwarding(SshForwarding sshForwarding, bool resetstate)
        {
            try
            {
                if (sshForwarding.IsConnected || sshForwarding.IsConnecting)
                    Logging.Info(string.Format(Resources.StoppingForwarding, sshForwarding.LocalBound, sshForwarding.LocalPort,
                                              sshForwarding.RemoteBound, sshForwarding.RemotePort));
                sshForwarding.Stop();
                if (SshClient != null && sshForwarding.ForwardedPort != null)
                    SshClient.RemoveForwardedPort(sshForwarding.ForwardedPort);

                if (!resetstate) return;

                sshForwarding.RemoteStatus = null;
                sshForwarding.Recording = null;
                sshForwarding.Shared = null;
                sshForwarding.IsConnected = false;
                sshForwarding.ForwardedPort = null;
            }
            catch (Exception e)
            {
                Logging.Error(e, true);
            }
        }

        /// <summary>
        /// Test-binds the port on loopback and returns it if the bind succeeds. Otherwise it binds
        /// port 0 and returns the port the operating system assigned. For example, if 5900 is in
        /// use, the result might be 51234. An out-of-range number also fails the first bind and
        /// falls back.
        /// </summary>
        public static uint CurrentlyFreePort(int currentport)
        {
            // try a bind with current port
            TcpListener listener;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, currentport);
                listener.Start();
                listener.Stop();
                return (uint) currentport;
            }
            catch (Exception e)
            {
                Logging.Debug(e);
            }

            // Fall Back to OS Choice:
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int newport = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            return (uint) newport;
        }

        /// <summary>
        /// Debug-level messages from the SSH library are logged only when the SshDebug setting is
        /// on. Any other severity is logged as Info.
        /// </summary>
        private void Session_LogAdded(object sender, LogEventArgs e)
        {
            switch (e.Severity.ToLower())
            {
                case "debug":
                    if (Properties.Settings.Default.SshDebug)
                        Logging.Debug(e.Message);
                    break;
                default:
                    Logging.Info(e.Message);
                    break;
            }
        }

        /// <summary>
        /// While Start is still running, for example while it waits for a smart card, Stop is
        /// logged and ignored. The teardown runs on a task in a fixed order: timers, forwardings,
        /// client, statuses, status event, PKCS#11 and WSC.
        /// </summary>
        public void Stop()
        {
            if (_startStopTask != null && !_startStopTask.IsCompleted)
            {
                Logging.Info(Resources.StartStopTaskAlreadyRunning);
                return;
            }

            _startStopTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        IsConnecting = true;
                        // The timers stop first so that no poll tick calls Stop again and no parse
                        // starts while the client is being torn down.
                        if (_timer.IsEnabled) _timer.Stop();
                        if (_remoteTimer.IsEnabled) _remoteTimer.Stop();
                        if (_remoteOperatorTimer.IsEnabled) _remoteOperatorTimer.Stop();

                        // Forwardings are removed while the client is still alive, because
                        // StopForwarding removes each port from SshClient.
                        foreach (SshForwarding f in Forwardings)
                            StopForwarding(f, true);
                        if (SshClient != null)
                        {
                            // A failed disconnect or dispose is logged at Debug level, and the
                            // teardown continues.
                            try
                            {
                                if (SshClient.IsConnected)
                                    SshClient.Disconnect();
                                Logging.Info(Resources.DisconnectedWith,
                                             String.Format("{0}:{1}", SshClient.ConnectionInfo.Host,
                                                           SshClient.ConnectionInfo.Port), "SSH");
                                SshClient.ErrorOccurred -= _sshClient_ErrorOccurred;
                                SshClient.HostKeyReceived -= _sshClient_HostKeyReceived;
                                SshClient.LogAdded -= Session_LogAdded;
                                SshClient.Dispose();
                            }
                            catch (Exception e)
                            {
                                Logging.Debug("Disconnected failed, continuing anyway", e);
                            }
                        }
                        IsConnecting = false;
                        IsConnected = false;

                        // Every FBZ and its forwardings and Fusers are reset to an unknown or
                        // disconnected state.
                        if (ServiceBox != null)
                        {
                            foreach (FBZ fbz in ServiceBox.Fbzs)
                            {
                                fbz.IsConnected = false;
                                fbz.IsConnecting = false;
                                fbz.Deadline = null;
                                foreach (SshForwarding f in fbz.Forwardings)
                                    f.RemoteStatus = null;
                                foreach (Fuser fuser in fbz.Fusers)
                                    fuser.IsConnected = null;
                            }
                        }

                        // Only Maintainer sessions report start time, end time and reason. _role
                        // is set only by a Start that connected.
                        if (_role is Maintainer)
                        {
                            _endTime = DateTime.Now;
                            ConnectionStatusEventHandler connectionStatusChanged = ConnectionStatusChanged;
                            if (connectionStatusChanged != null)
                                connectionStatusChanged(this,
                                                        new ConnectionStatusEventArgs(_role, _reason, _startTime,
                                                                                      _endTime));
                        }

                        // _role is null until a Start has connected. With StopOnSmartcardRemove
                        // this is the only place the PKCS#11 library and session are released.
                        if (_role != null && _role.UseSmartCard)
                        {
                            Logging.Debug("Cleaning up PKCS11");
                            if (_pkcs11Session != null)
                            {
                                _pkcs11Session.Dispose();
                                _pkcs11Session = null;
                            }
                            if (_pkcs11 != null)
                            {
                                _pkcs11.Dispose();
                                _pkcs11 = null;
                            }
                        }

                        // Runs even when HealthCheck was off; in that case the handles are the
                        // values they held before.
                        WscApiHelper.UnRegisterForWscChange(_gHandle, _regHandle);
                    }
                    catch (Exception e)
                    {
                        IsConnecting = false;
                        Logging.Error(e, true);
                    }
                });
        }

        /// <summary>
        /// One-second poll that copies SshClient.IsConnected into IsConnected and calls Stop when
        /// the link has dropped. Each forwarding's IsConnected then follows whether its forwarded
        /// port is started.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            if (SshClient == null)
            {
                Logging.Debug("SshClientIsNull");
                IsConnecting = false;
                IsConnected = false;
                return;
            }

            IsConnected = SshClient.IsConnected;

            if (!IsConnected)
            {
                Logging.Info("Not Connected anymore, stopping the connection");
                Stop();
            }

            foreach (SshForwarding f in Forwardings)
                f.IsConnected = ((f.ForwardedPort != null) && (f.ForwardedPort.IsStarted));
        }

        /// <summary>
        /// Skips the tick while the previous parse task, from either timer, is still running, so
        /// parses never overlap.
        /// </summary>
        private void _remoteTimer_Tick(object sender, EventArgs e)
        {
            if (_remoteTimerTask != null && !_remoteTimerTask.IsCompleted)
            {
                Logging.Debug("_remoteTimerTask has not completed, waiting...");
                return;
            }

            // Passes false here, where the initial parse in Start passed true.
            _remoteTimerTask = Task.Factory.StartNew(() => SshMaintainerShell.Parse(this, false));
        }

        private void _remoteOperatorTimer_Tick(object sender, EventArgs e)
        {
            if (_remoteTimerTask != null && !_remoteTimerTask.IsCompleted)
            {
                Logging.Debug("_remoteTimerTask has not completed, waiting...");
                return;
            }

            _remoteTimerTask = Task.Factory.StartNew(() => SshOperatorShell.Parse(this));
        }

        /// <summary>
        /// Returns true when the remote status may have changed. Below API version 2, it always
        /// returns true. Otherwise it runs "status sha1" and compares the result, with newlines
        /// removed, to _lastSha1. An empty result, for example after a download error, counts as a
        /// change.
        /// </summary>
        public bool XmlChanged()
        {
            if (ApiVersion < SSH.ApiVersion.Version2)
                return true;

            var down = new SshDownloader(this, "status sha1");
            down.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
                {
                    Logging.Debug(args.Exception);
                };
            string newSha1 = down.DownloadBlocking().Replace("\n", String.Empty);
            Logging.Debug("Remote Sha1: {0} | Our SHA1: {1}", newSha1, _lastSha1);
            return newSha1 == String.Empty || newSha1 != _lastSha1;
        }

        /// <summary>
        /// Downloads the output of the "status" command and parses it. An empty result returns
        /// null, and malformed XML throws from Parse. With setsha, the UTF-8 bytes of the whole
        /// downloaded text are hashed and stored as 40 lowercase hex digits without dashes, the
        /// form XmlChanged compares against.
        /// </summary>
        public XDocument GetXml(bool setsha)
        {
            var down = new SshDownloader(this, "status");
            down.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
                {
                    Logging.Error(args.Exception, true);
                };

            string ret = down.DownloadBlocking();
            Logging.Debug("Cleared-XML: " + ret);
            if (String.IsNullOrEmpty(ret))
                return null;

            XDocument xml = XDocument.Parse(ret);

            if (xml.Root != null)
            {
                if (setsha)
                    _lastSha1 = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(ret))).Replace("-", String.Empty).ToLower();
                return xml;
            }

            _lastSha1 = String.Empty;
            Logging.Debug("XmlRootIsNull");
            return null;
        }

        /// <summary>
        /// Like GetXml, but for the "storage" command, and it never touches _lastSha1.
        /// </summary>
        public XDocument GetStorageXml()
        {
            var down = new SshDownloader(this, "storage");
            down.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
                {
                    Logging.Error(args.Exception, true);
                };

            string ret = down.DownloadBlocking();
            Logging.Debug("Cleared-XML: " + ret);
            if (String.IsNullOrEmpty(ret))
                return null;

            XDocument xml = XDocument.Parse(ret);

            if (xml.Root != null)
                return xml;

            Logging.Debug("XmlRootIsNull");
            return null;
        }

        /// <summary>
        /// Builds the flags in the fixed order -r, -s, -f, followed by the FBZ ID. For example,
        /// record and fullaccess with ID 7 give "fbzstart -r -f 7".
        /// </summary>
        public void StartRendezvousConnection(FBZ fbz, string reason, bool record, bool share, bool fullaccess)
        {
            Logging.Info(string.Format(Resources.StartingFbz, fbz.Name));
            SendRendezvousConnectionCommand(
                String.Format("fbzstart{0}{1}{2} {3}", record ? " -r" : "", share ? " -s" : "", fullaccess ? " -f" : "",
                              fbz.ID), fbz, reason);
        }

        /// <summary>
        /// Sends "fbzstop" followed by the FBZ ID, for example "fbzstop 7".
        /// </summary>
        public void StopRendezvousConnection(FBZ fbz, String reason)
        {
            Logging.Info(string.Format(Resources.StoppingFbz, fbz.Name));
            SendRendezvousConnectionCommand("fbzstop " + fbz.ID, fbz, reason);
        }

        /// <summary>
        /// Sets the flag that SearchForSmartCard polls and then waits up to two seconds for the
        /// start task to finish. It does not wait beyond that.
        /// </summary>
        public void CancelSmartCardSearch()
        {
            Logging.Debug("CancelSmartCardSearch");
            _cancelSearch = true;
            if (!_startStopTask.IsCompleted)
                _startStopTask.Wait(TimeSpan.FromSeconds(2));
            Logging.Debug("CancelSmartCardSearch Done");
        }

        /// <summary>
        /// Runs the command asynchronously and only while connected; otherwise the FBZ is left
        /// untouched. Success, meaning exit code 0, raises ConnectionStatusChanged with the FBZ as
        /// sender, no start time and the current time as end.
        /// </summary>
        private void SendRendezvousConnectionCommand(string command, FBZ fbz, string reason)
        {
            Logging.Debug("SendRendezvousConnectionCommand: {0}", command);

            if (!IsConnected)
            {
                Logging.Debug("Not connected, returning...");
                return;
            }

            var down = new SshDownloader(this, command);

            down.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
                {
                    fbz.IsConnecting = false;
                    ConnectionStatusEventHandler connectionStatusChanged = ConnectionStatusChanged;
                    if (connectionStatusChanged != null && args.ExitCode == 0)
                        connectionStatusChanged(fbz, new ConnectionStatusEventArgs(_role, reason, null, DateTime.Now));
                };

            down.ExceptionOccured += delegate(object sender, SshDownloader.DownloadEventArgs args)
                {
                    fbz.IsConnecting = false;
                    Logging.Error(args.Exception, true);
                };

            // IsConnecting is set before Download is called, so the handlers' reset to false comes
            // after it.
            fbz.IsConnecting = true;
            down.Download();
        }

        /// <summary>
        /// Looks up the host by name together with key type. The name is Address alone on port 22,
        /// or "[Address]:Port" otherwise, for example "[srv]:2222". A known host is trusted only if
        /// the Base64 key matches exactly. A known key of a different type counts as a new host. A
        /// new host is added to the known-hosts file only when the handler trusts it.
        /// </summary>
        private void _sshClient_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            string hostname = Address;
            if (Port != DefaultPort)
                hostname = String.Format("[{0}]:{1}", Address, Port);

            SshKnownHostsFileEntry knownHost =
                _knownHostFile.KnownHostsEntries.FirstOrDefault(
                    k => k.Hostnames.Contains(hostname) && k.KeyType == e.HostKeyName);

            if (knownHost != null)
            {
                Logging.Debug("Is a kown Host: " + hostname);
                if (knownHost.Key == Convert.ToBase64String(e.HostKey))
                {
                    Logging.Debug("HostKey is OK");
                    Logging.Info(Resources.HostKeyOk, SshKnownHostsFile.KnownHostsFile);
                    e.CanTrust = true;
                    return;
                }
                Logging.Error(string.Format(Resources.HostKeyNotOk, SshKnownHostsFile.KnownHostsFile, Address), true);
                e.CanTrust = false;
                return;
            }

            Logging.Debug("Is a new Host: " + hostname);
            RaiseHostKeyVerificationNeeded(e);
            if (!e.CanTrust)
                return;

            knownHost = new SshKnownHostsFileEntry {Hostnames = new[] {hostname}, KeyType = e.HostKeyName, Key = Convert.ToBase64String(e.HostKey) };
            _knownHostFile.AddNewKnownHostsEntry(knownHost);
            Logging.Info(Resources.AddedHostKey, hostname);
        }

        private void RaiseHostKeyVerificationNeeded(HostKeyEventArgs args)
        {
            Logging.Debug("RaiseHostKeyVerificationNeeded");
            HostKeyEventHandler hostKeyVerificationNeeded = HostKeyVerificationNeeded;
            if(hostKeyVerificationNeeded != null)
                hostKeyVerificationNeeded(this, args);
        }

        /// <summary>
        /// Asks through LoginPassphraseNeeded with the YubiKey flag set and returns the entered
        /// passphrase as a plain string.
        /// </summary>
        private string RaiseYubiKeyNeeded(string username)
        {
            Logging.Debug("RaiseYubiKeyNeeded");
            var args = new SshCredentialsEventArgs(this, username, true, false);
            CredentialsEventHandler loginPassphraseNeeded = LoginPassphraseNeeded;
            if (loginPassphraseNeeded != null)
                loginPassphraseNeeded(this, args);
            return args.Passphrase.ToInsecureString();
        }

        /// <summary>
        /// Asks through LoginPassphraseNeeded with neither the YubiKey nor the LDAP flag set. This
        /// is used for the password method of keyboard-interactive roles.
        /// </summary>
        private string RaiseLoginPassphraseNeeded(string username)
        {
            Logging.Debug("RaiseLoginPassphraseNeeded");
            var args = new SshCredentialsEventArgs(this, username, false, false);
            CredentialsEventHandler loginPassphraseNeeded = LoginPassphraseNeeded;
            if (loginPassphraseNeeded != null)
                loginPassphraseNeeded(this, args);
            return args.Passphrase.ToInsecureString();
        }

        /// <summary>
        /// Same event as the other login prompts, with the LDAP flag set.
        /// </summary>
        private string RaiseLoginLdapPassphraseNeeded(string username)
        {
            Logging.Debug("RaiseLoginPassphraseNeeded");
            var args = new SshCredentialsEventArgs(this, username, false, true);
            CredentialsEventHandler loginPassphraseNeeded = LoginPassphraseNeeded;
            if (loginPassphraseNeeded != null)
                loginPassphraseNeeded(this, args);
            return args.Passphrase.ToInsecureString();
        }

        /// <summary>
        /// Passes the server's keyboard-interactive prompt text to the handler so the dialog can
        /// show it.
        /// </summary>
        private string RaiseLoginPromptPassphraseNeeded(string username, string prompt)
        {
            Logging.Debug("RaiseLoginPromptPassphraseNeeded");
            var args = new SshCredentialsEventArgs(this, username, false, false, prompt);
            CredentialsEventHandler loginPassphraseNeeded = LoginPassphraseNeeded;
            if (loginPassphraseNeeded != null)
                loginPassphraseNeeded(this, args);
            return args.Passphrase.ToInsecureString();
        }

        /// <summary>
        /// Returns the whole args object instead of a string so that Start can check Cancel before
        /// using the PIN.
        /// </summary>
        private SshCredentialsEventArgs RaiseSmartCardPinNeeded(string username)
        {
            Logging.Debug("RaiseSmartCardPinNeeded");
            var args = new SshCredentialsEventArgs(this, username, false, false);
            CredentialsEventHandler smartCardPinNeeded = SmartCardPinNeeded;
            if (smartCardPinNeeded != null)
                smartCardPinNeeded(this, args);
            return args;
        }

        private string RaisePrivateKeyPassphraseNeeded(string username)
        {
            Logging.Debug("RaisePrivateKeyPassphraseNeeded");
            var args = new SshCredentialsEventArgs(this, username, false, false);
            CredentialsEventHandler privateKeyPassphraseNeeded = PrivateKeyPassphraseNeeded;
            if (privateKeyPassphraseNeeded != null)
                privateKeyPassphraseNeeded(this, args);
            return args.Passphrase.ToInsecureString();
        }

        /// <summary>
        /// Public, so code outside this class can raise Changed on behalf of this connection.
        /// </summary>
        public void RaiseChanged(Dictionary<object, SshChangeAction> changes)
        {
            Logging.Debug("RaiseChanged");
            SshChangesEventHandler changed = Changed;
            if (changed != null)
                changed(this, changes);
        }

        /// <summary>
        /// auth is true while the reader waits for a PIN on its own keypad, and false while
        /// searching for a card.
        /// </summary>
        private void RaiseWaitForSmartCard(bool auth)
        {
            Logging.Debug("RaiseWaitForSmartCard: Auth => {0}", auth);
            Logging.Info(Resources.LookingForSmartCard);
            WaitForSmartCardHandler waitForSmartCard = WaitForSmartCard;
            if (waitForSmartCard != null)
                waitForSmartCard(this, new SshWaitForSmartcardEventArgs(auth));
        }

        private void RaiseWaitForSmartCardDone()
        {
            Logging.Debug("RaiseWaitForSmartCardDone");
            WaitForSmartCardHandler waitForSmartCardDone = WaitForSmartCardDone;
            if (waitForSmartCardDone != null)
                waitForSmartCardDone(true, new SshWaitForSmartcardEventArgs(false));
        }

        private void _sshClient_ErrorOccurred(object sender, ExceptionEventArgs e)
        {
            Logging.Error(e.Exception, true);
        }

        /// <summary>
        /// Formats each byte as two hex digits and upper-cases the result. For example, {0x0A,
        /// 0xFF} gives "0AFF".
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var ret = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                ret.AppendFormat("{0:x2}", b);

            return ret.ToString().ToUpper();
        }

        /// <summary>
        /// WSC callback: when any provider is no longer healthy, it logs the error text and stops
        /// the connection.
        /// </summary>
        private void WscStatusChangedHandler(IntPtr param)
        {
            Logging.Debug("WscStatusChangedHandler");
            if (WscHealtOk())
                return;
            Logging.Error(String.Format(Resources.HealthError, WscApiHelper.ErrorString()), true);
            Stop();
        }

        /// <summary>
        /// With HealthCheck off, this always reports healthy. Otherwise every provider must report
        /// Good, and a single provider in any other state gives false.
        /// </summary>
        public bool WscHealtOk()
        {
            if (!HealthCheck)
                return true;
            return
                WscApiHelper.GetSecurityProviderHealths(WscApiHelper.WscProviders).All(
                    s => s.Value == WscApiHelper.WscSecurityProviderHealth.WscSecurityProviderHealthGood);
        }
    }
}
