using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ReSI.Crypto;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;
using Resources = ReSI_Resources.Properties.Resources;
using static ReSI.SshTests.SshServerFixture;

namespace ReSI.SshTests
{
    /// <summary>
    /// A maintainer's SSH connection to the rendezvous server stand-in, through SshConnection as
    /// the program joins it: Start with a role and its rendezvous connection, the main window's
    /// view model for the settings, and handlers on the events the main window subscribes.
    /// </summary>
    [Collection("SshServer")]
    public class SshTests : IDisposable
    {
        private static int _nextId = 1;
        private readonly SshServerFixture _server;
        private readonly MainWindowViewModel _vm;
        private readonly List<SshConnection> _connections = new List<SshConnection>();
        private readonly List<string> _errors = new List<string>();

        public SshTests(SshServerFixture server)
        {
            _server = server;
            _vm = server.ViewModel;
            ResetSettings();
            server.WriteStatus(Status("7.3", Forwarding("11", "Echo", server.EchoPort), Socks("12", "Panel", server.SocksPort, server.EchoPort)));
            Logging.ErrorOccured += OnError;
        }

        public void Dispose()
        {
            Logging.ErrorOccured -= OnError;
            foreach (SshConnection connection in _connections.Where(c => c.IsConnected))
            {
                connection.Stop();
                Wait(connection);
            }
            _vm.RendezvousConnections.Clear();
            ResetSettings();
        }

        #region Helpers

        /// <summary>The settings the tests change; the view model keeps them in Settings.</summary>
        private void ResetSettings()
        {
            _vm.MaximumForwardings = 10;
            _vm.UseProxy = SshProxyTypes.NoProxy;
            _vm.HttpProxy = null;
            _vm.RedirectionHost = null;
            _vm.RedirectionPort = null;
        }

        private void OnError(object sender, Logging.LoggingEventArgs e)
        {
            lock (_errors)
                _errors.Add(e.Message);
        }

        private static string Status(string version, params string[] forwardings)
        {
            return String.Format("<FBZCONF VERSION=\"{0}\"><FBZ ID=\"1\"><NAME>Site 1</NAME>{1}</FBZ></FBZCONF>", version,
                String.Concat(forwardings));
        }

        private static string Forwarding(string id, string name, int port, string more = "<OPEN>true</OPEN>")
        {
            return String.Format("<FORWARDING ID=\"{0}\"><NAME>{1}</NAME><PORT>{2}</PORT>{3}</FORWARDING>", id, name, port, more);
        }

        private static string Socks(string id, string name, int socksPort, int targetPort)
        {
            return Forwarding(id, name, socksPort, String.Format("<ADDR>127.0.0.1</ADDR><DYNAMIC>{0}</DYNAMIC><OPEN>true</OPEN>", targetPort));
        }

        private static Maintainer KeyMaintainer(string key)
        {
            var maintainer = new Maintainer {ID = 1, Name = "Max", Loginname = "root"};
            maintainer.PrivateKey.ClearKey = key;
            return maintainer;
        }

        /// <summary>
        /// The site "Site 1" (CenterID 1) with one SSH connection to the server and the
        /// forwardings the status lists: the echo target and a SOCKS one to the echo target.
        /// </summary>
        private SshConnection Site(Role role, string address = "127.0.0.1", int port = 0)
        {
            var connection = new SshConnection(address, port == 0 ? _server.Port : port);
            connection.Forwardings.Add(new SshForwarding
                {
                    CenterID = "11", LocalBound = "127.0.0.1", LocalPort = (uint) SshServerFixture.FreePort(), RemoteBound = "127.0.0.1",
                    RemotePort = (uint) _server.EchoPort
                });
            connection.Forwardings.Add(new SshForwarding
                {
                    CenterID = "12", IsSocks = true, LocalBound = "127.0.0.1", LocalPort = (uint) SshServerFixture.FreePort(),
                    RemoteBound = "127.0.0.1", RemotePort = (uint) _server.SocksPort, TargetAddr = "127.0.0.1",
                    TargetPort = (uint) _server.EchoPort
                });
            var site = new RendezvousConnection {ID = _nextId++, Name = "Site 1", CenterID = "1", Maintainer = role as Maintainer};
            site.SshConnections.Add(connection);
            connection.ParentConnection = site;
            _vm.RendezvousConnections.Add(site);
            connection.HostKeyVerificationNeeded += (s, e) => e.CanTrust = true;
            _connections.Add(connection);
            return connection;
        }

        private static void Start(SshConnection connection, Role role)
        {
            connection.Start(role, connection.ParentConnection, "maintenance");
            Wait(connection);
        }

        private static void AnswerPassphrase(SshConnection connection, string passphrase)
        {
            connection.PrivateKeyPassphraseNeeded += (s, e) => e.Passphrase = ConfigCrypto.ToSecureString(passphrase);
        }

        #endregion

        [Fact]
        public void Start_WithKey_ReadsStatusAndRelaysThroughEachForwarding()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            bool passwordAsked = false;
            connection.LoginPassphraseNeeded += (s, e) => passwordAsked = true;

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.True(connection.IsConnected);
            Assert.False(passwordAsked);
            Assert.Equal(ApiVersion.Version73, connection.ApiVersion);
            Assert.All(connection.Forwardings, f => Assert.True(f.IsConnected && f.RemoteStatus == true));
            Assert.Equal("Panel - " + _server.EchoPort, connection.Forwardings[1].Name);
            Assert.Equal("hello", SshServerFixture.SendAndReceive(connection.Forwardings[0].LocalPort, "hello"));
            Assert.Equal("via socks", SshServerFixture.SendAndReceive(connection.Forwardings[1].LocalPort, "via socks"));
        }

        [Fact]
        public void Start_WithEncryptedKey_AsksForThePassphrase()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKeyEncrypted));
            AnswerPassphrase(connection, SshServerFixture.KeyPassphrase);

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.True(connection.IsConnected);
        }

        [Fact]
        public void Start_WithWrongPassphrase_ReportsWrongPasswordAndStaysDisconnected()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKeyEncrypted));
            AnswerPassphrase(connection, "wrong");

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.False(connection.IsConnected);
            Assert.Contains(Resources.WrongPassword, _errors);
        }

        [Fact]
        public void Start_WithoutKey_LogsInByKeyboardInteractiveOrPassword()
        {
            var prompts = new List<string>();
            var maintainer = new Maintainer {ID = 2, Name = "Pat", Loginname = SshServerFixture.PasswordUser};
            SshConnection connection = Site(maintainer);
            connection.LoginPassphraseNeeded += (s, e) =>
                {
                    prompts.Add(e.Prompt);
                    e.Passphrase = ConfigCrypto.ToSecureString(SshServerFixture.Password);
                };
            Start(connection, maintainer);
            Assert.True(connection.IsConnected);
            Assert.Contains(prompts, p => p != null && p.Contains("assword"));
            connection.Stop();
            Wait(connection);

            // A directory (LDAP) role logs in with the password method only.
            maintainer.IsLdap = true;
            prompts.Clear();
            Start(connection, maintainer);
            Assert.True(connection.IsConnected);
            Assert.Equal(new string[] {null}, prompts);
        }

        [Fact]
        public void HostKey_NewIsAskedAndStored_KnownConnectsWithoutAsking()
        {
            string hostname = String.Format("[127.0.0.1]:{0}", _server.Port);
            _vm.KnownHostsFile.KnownHostsEntries.Where(k => k.Hostnames.Contains(hostname)).ToList()
                .ForEach(k => _vm.KnownHostsFile.KnownHostsEntries.Remove(k));
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            int asked = 0;
            connection.HostKeyVerificationNeeded += (s, e) => asked++;

            Start(connection, connection.ParentConnection.Maintainer);
            Assert.Equal(1, asked);
            Assert.Contains(String.Format("{0} ssh-ed25519 {1}", hostname, _server.HostKey), File.ReadAllLines(SshKnownHostsFile.KnownHostsFile));
            connection.Stop();
            Wait(connection);
            WaitUntil(() => _vm.KnownHostsFile.KnownHostsEntries.Any(k => k.Hostnames.Contains(hostname)));

            Start(connection, connection.ParentConnection.Maintainer);
            Assert.True(connection.IsConnected);
            Assert.Equal(1, asked);
        }

        [Fact]
        public void HostKey_TwoNewHosts_AreEachListedOnce()
        {
            SshKnownHostsFile file = _vm.KnownHostsFile;
            Func<string, int> listed = host => file.KnownHostsEntries.ToList().Count(k => k.Hostnames.Contains(host));
            foreach (string host in new[] {"[first.invalid]:2222", "[second.invalid]:2222"})
            {
                file.AddNewKnownHostsEntry(new SshKnownHostsFileEntry {Hostnames = new[] {host}, KeyType = "ssh-ed25519", Key = _server.HostKey});
                WaitUntil(() => listed(host) > 0);
            }

            WaitUntil(() => listed("[first.invalid]:2222") == 1 && listed("[second.invalid]:2222") == 1);
        }

        [Fact]
        public void HostKey_Changed_IsRefusedWithoutAsking()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey), "localhost");
            string hostname = String.Format("[localhost]:{0}", _server.Port);
            _vm.KnownHostsFile.KnownHostsEntries.Add(new SshKnownHostsFileEntry
                {
                    Hostnames = new[] {hostname}, KeyType = "ssh-ed25519", Key = Convert.ToBase64String(new byte[51])
                });
            bool asked = false;
            connection.HostKeyVerificationNeeded += (s, e) => asked = true;

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.False(connection.IsConnected);
            Assert.False(asked);
            Assert.Contains(String.Format(Resources.HostKeyNotOk, SshKnownHostsFile.KnownHostsFile, "localhost"), _errors);
        }

        [Fact]
        public void StartStopForwarding_ThenStop_ClosesAllAndReportsTheSession()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            ConnectionStatusEventArgs status = null;
            connection.ConnectionStatusChanged += (s, e) => status = e;
            Start(connection, connection.ParentConnection.Maintainer);
            SshForwarding echo = connection.Forwardings[0];

            connection.StopForwarding(echo, true);
            Assert.False(SshServerFixture.CanConnect((int) echo.LocalPort));
            connection.StartForwarding(echo);
            Assert.Equal("again", SshServerFixture.SendAndReceive(echo.LocalPort, "again"));

            connection.Stop();
            Wait(connection);
            Assert.False(connection.IsConnected);
            Assert.All(connection.Forwardings, f => Assert.False(SshServerFixture.CanConnect((int) f.LocalPort)));
            Assert.Same(connection.ParentConnection.Maintainer, status.Role);
            Assert.Equal("maintenance", status.Reason);
            Assert.True(status.StartTime <= status.EndTime);
        }

        [Fact]
        public void StatusChange_WhileConnected_RaisesChangedWithTheActions()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            // An operator's connection to the same server, as a .resi with <servicebox> gives.
            var box = new RendezvousConnection {ID = _nextId++, Name = "Box", Operator = new Operator {ID = 1}};
            box.SshConnections.Add(new SshConnection("127.0.0.1", _server.Port));
            _vm.RendezvousConnections.Add(box);
            Dictionary<object, SshChangeAction> changes = null;
            connection.Changed += (s, c) => changes = c;
            Start(connection, connection.ParentConnection.Maintainer);
            // A site the server does not list, whose maintainer nothing else uses.
            var gone = new RendezvousConnection {ID = _nextId++, Name = "Site 2", CenterID = "2", Maintainer = new Maintainer {ID = 2, Loginname = "root"}};
            gone.SshConnections.Add(new SshConnection("127.0.0.1", _server.Port));
            _vm.RendezvousConnections.Add(gone);

            _server.WriteStatus(Status("7.3", Socks("12", "Panel", _server.SocksPort, _server.EchoPort), Forwarding("13", "Web", 8080)));
            WaitUntil(() => changes != null);

            var removed = changes.Where(c => c.Value == SshChangeAction.Remove).Select(c => c.Key as object[]).ToArray();
            Assert.Same(connection.Forwardings[0], removed.Single(k => k != null && k.Length == 3)[2]);
            Assert.Equal(new object[] {gone, gone.Maintainer}, removed.Single(k => k == null || k.Length == 2));
            var added = (object[]) changes.Single(c => c.Value == SshChangeAction.Add).Key;
            Assert.Equal(new object[] {connection.ParentConnection, connection}, added.Take(2));
            Assert.Equal(8080u, ((SshForwarding) added[2]).RemotePort);
        }

        [Fact]
        public void StatusChange_AfterAStatusWithASiteWithoutName_IsStillApplied()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            Dictionary<object, SshChangeAction> changes = null;
            connection.Changed += (s, c) => changes = c;
            connection.NoShellParsing = true; // the test runs the parses, not the timer
            Start(connection, connection.ParentConnection.Maintainer);

            // A new site without NAME fails the parse.
            _server.WriteStatus(Status("7.3", Forwarding("11", "Echo", _server.EchoPort)).Replace("</FBZCONF>", "<FBZ ID=\"3\"/></FBZCONF>"));
            Assert.ThrowsAny<Exception>(() => SshMaintainerShell.Parse(connection, true));

            // The next parse, on another thread as the timer's are, still takes the maintainer's lock.
            _server.WriteStatus(Status("7.3", Forwarding("11", "Echo", _server.EchoPort), Forwarding("13", "Web", 8080)));
            var parse = new Thread(() => SshMaintainerShell.Parse(connection, true));
            parse.Start();
            parse.Join();
            Assert.NotNull(changes);
        }

        [Fact]
        public void Start_ThroughRedirectionAndConfiguredProxy()
        {
            _vm.RedirectionHost = "127.0.0.1";
            _vm.RedirectionPort = _server.Port;
            _vm.UseProxy = SshProxyTypes.ConfiguredProxy;
            _vm.HttpProxy = "http://127.0.0.1:" + _server.ProxyPort;
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey), "box.invalid", 2222);

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.True(connection.IsConnected);
            Assert.Contains(_server.ProxyRequests, r => r.StartsWith("CONNECT 127.0.0.1:" + _server.Port + " "));
        }

        [Fact]
        public void Terminal_SendsCommandAndShowsItsOutput()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            Start(connection, connection.ParentConnection.Maintainer);
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(File.ReadAllBytes(Path.Combine(_server.StateDir, "status.xml"))))
                .Replace("-", "").ToLower();

            var terminal = new SshTerminalViewModel(connection);
            WaitUntil(() => terminal.Lines.Contains("rendezvous>"));
            terminal.SendCommand("status sha1");

            WaitUntil(() => terminal.Lines.Contains(sha1));
            terminal.Close();

            // A closed terminal no longer follows the connection.
            connection.Stop();
            Wait(connection);
            Assert.DoesNotContain("Disconnected", terminal.Lines);
        }

        [Fact]
        public void SmartCardSettingsRefresh_ReportsALibraryThatDoesNotLoad()
        {
            var smartCard = new SmartCardSettingsViewModel(_vm);

            smartCard.Refresh();

            WaitUntil(() => _errors.Count > 0);
            Assert.Empty(smartCard.Keys);
        }

        [Fact]
        public void ExportImport_ForwardingKeepsItsDescription()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            connection.Forwardings[0].FuserDescription = "Panel PC";
            string file = Path.Combine(_server.Dir, "Site.resi");
            var password = ConfigCrypto.ToSecureString("export password");
            using (var exporter = new Config.Exporter())
            {
                exporter.PasswordNeeded += (s, e) => e.Passphrase = password;
                Assert.True(exporter.Export(file, connection.ParentConnection, _vm.KnownHostsFile));
            }

            var imported = new MainWindowViewModel {KnownHostsFile = _vm.KnownHostsFile};
            using (var importer = new Config.Importer())
            {
                importer.PasswordNeeded += (s, e) => e.Passphrase = password;
                importer.Import(file, imported);
            }

            SshForwarding forwarding = imported.RendezvousConnections.Single().SshConnections.SelectMany(c => c.Forwardings).First(f => f.CenterID == "11");
            Assert.Equal("Panel PC", forwarding.FuserDescription);
        }

        #region Rules

        [Theory]
        [InlineData("7.3", ApiVersion.Version73)]
        [InlineData("5.4", ApiVersion.ApiV3)]
        [InlineData("1.1", ApiVersion.Version11)]
        [InlineData("9.0", ApiVersion.Version73)]
        [InlineData(null, ApiVersion.Version10)]
        public void ApiVersion_FromTheVersionAttribute(string version, ApiVersion expected)
        {
            var xml = new XDocument(new XElement("FBZCONF", version == null ? null : new XAttribute("VERSION", version)));

            Assert.Equal(expected, SshApiVersion.FromXml(xml, "FBZCONF"));
        }

        [Fact]
        public void ProxyString_WithCredentialsAndWithoutPort_UsesPort80()
        {
            SshProxy proxy = SshProxy.ParseProxyString("http://user:secret@proxy.example");

            Assert.Equal(new object[] {"user", "secret", "proxy.example", 80}, new object[] {proxy.Username, proxy.Password, proxy.Host, proxy.Port});
        }

        [Fact]
        public void Parse_ReadsRecordingFromAccessFromApiV3AndFromRecordingBefore()
        {
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            Start(connection, connection.ParentConnection.Maintainer);
            SshForwarding echo = connection.Forwardings[0];

            _server.WriteStatus(Status("5.4", Forwarding("11", "Echo", _server.EchoPort,
                "<OPEN>false</OPEN><ACCESS>VNC</ACCESS><RECORDING>false</RECORDING><SHARE>screen</SHARE>")));
            SshMaintainerShell.Parse(connection, true);
            Assert.Equal(false, echo.RemoteStatus);
            Assert.Equal(true, echo.Recording);
            Assert.Equal(true, echo.Shared);

            connection.ApiVersion = ApiVersion.Version12;
            _server.WriteStatus(Status("1.2", Forwarding("11", "Echo", _server.EchoPort, "<ACCESS>VNC</ACCESS><RECORDING>false</RECORDING>")));
            SshMaintainerShell.Parse(connection, true);
            Assert.Equal(false, echo.Recording);
            Assert.Equal(false, echo.Shared);
        }

        [Fact]
        public void Start_WithHealthCheckWhereSecurityCenterIsAbsent_OrWhereStatusFails_Fails()
        {
            _server.WriteStatus("<FBZCONF VERSION=\"7.3\"><HEALTHCHECK>true</HEALTHCHECK><FBZ ID=\"1\"><NAME>Site 1</NAME></FBZ></FBZCONF>");
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));

            Start(connection, connection.ParentConnection.Maintainer);

            Assert.False(connection.IsConnected);
            Assert.Contains(String.Format(Resources.HealthError, WscApiHelper.ErrorString()), _errors);

            // The status answers the version read, then fails ("status sha1" too).
            EventHandler<Logging.LoggingEventArgs> fail = (s, e) =>
                {
                    if (e.Message.StartsWith("API-Version"))
                        File.Delete(Path.Combine(_server.StateDir, "status.xml"));
                };
            Logging.SetLogLevel("Debug");
            Logging.EntryAdded += fail;
            Start(connection, connection.ParentConnection.Maintainer);
            Logging.EntryAdded -= fail;
            Logging.SetLogLevel("Info");

            Assert.False(connection.IsConnected);
            Assert.Contains(String.Format(Resources.UnableToGetXmlData, "RendezvousBox"), _errors);
        }

        [Fact]
        public void ForwardingLimit_StartsOnlyAutostartOnesAndRefusesMore()
        {
            _vm.MaximumForwardings = 1;
            SshConnection connection = Site(KeyMaintainer(_server.ClientKey));
            connection.Forwardings[1].AutostartCommand = true;

            Start(connection, connection.ParentConnection.Maintainer);
            Assert.True(connection.Forwardings[1].IsConnected);
            Assert.False(connection.Forwardings[0].IsConnected);

            connection.StartForwarding(connection.Forwardings[0]);
            Assert.Equal(String.Format(Resources.SshForwardingMaximumReached, 1), connection.Forwardings[0].StartException.Message);
        }

        #endregion
    }
}
