using System;
using System.Diagnostics;
using System.IO;
using ReSI.Models;
using ReSI.SSH;
using Xunit;
using static ReSI.SshTests.SshServerFixture;

namespace ReSI.SshTests
{
    /// <summary>
    /// The tunnel of a maintainer's file exchange: FileExchangeWindow forwards a free local port to
    /// the site's HTTP file service (the stand-in in stubs/fileservice) on 127.0.0.2 behind the
    /// rendezvous server while it is open. What is sent through it: ReSI.Tests/FileExchangeTests.
    /// </summary>
    [Collection("SshServer")]
    public class FileExchangeTunnelTests : IDisposable
    {
        private readonly SshServerFixture _server;
        private readonly Process _service;
        private readonly string _root;
        private readonly int _port;
        private SshConnection _connection;

        public FileExchangeTunnelTests(SshServerFixture server)
        {
            _server = server;
            // The fixture's view model is shared by every class in the "SshServer" collection, so
            // each class sets the forwarding limit it depends on.
            server.ViewModel.MaximumForwardings = 10;
            server.WriteStatus("<FBZCONF VERSION=\"7.3\"></FBZCONF>");
            // A fresh directory for each test keeps listings from earlier runs out; the test later
            // expects exactly the "docs" entry it creates here.
            _root = Path.Combine(server.Dir, "files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            _port = SshServerFixture.FreePort();
            // FindUp returns the ancestor that contains stubs/fileservice, so the same relative
            // path is appended again to reach the script.
            string script = Path.Combine(FindUp("stubs/fileservice"), "stubs", "fileservice", "fileservice.py");
            // Arguments are the script, the served root, the port and the bind address. Standard
            // output is redirected so the constructor can read the service's first line.
            _service = Process.Start(new ProcessStartInfo("python3", String.Format("{0} {1} {2} --bind 127.0.0.2", script, _root, _port))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            // Blocks until the service prints its first line, and fails the test unless that line
            // starts with "ready".
            Assert.StartsWith("ready", _service.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Only a connection made by Connect that is still connected is stopped. Wait blocks
            // until the stop has finished.
            if (_connection != null && _connection.IsConnected)
            {
                _connection.Stop();
                Wait(_connection);
            }
            // WaitForExit after Kill makes sure the process is gone before the next test starts
            // its own service.
            _service.Kill();
            _service.WaitForExit();
        }

        /// <summary>
        /// Walks from the application base directory through each parent and returns the first one
        /// holding the relative path. It throws DirectoryNotFoundException naming that path once
        /// the filesystem root has been passed.
        /// </summary>
        private static string FindUp(string relative)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, relative)))
                    return dir.FullName;
            throw new DirectoryNotFoundException(relative);
        }

        /// <summary>
        /// Links the connection both ways, listed by the site and pointing back to it through
        /// ParentConnection. It trusts any host key, starts with the "files" argument and waits
        /// until the start has finished.
        /// </summary>
        private SshConnection Connect()
        {
            var maintainer = new Maintainer {ID = 1, Name = "Max", Loginname = "root"};
            maintainer.PrivateKey.ClearKey = _server.ClientKey;
            var site = new RendezvousConnection {ID = 60, Name = "Plant A", CenterID = "7", Maintainer = maintainer};
            _connection = new SshConnection("127.0.0.1", _server.Port);
            site.SshConnections.Add(_connection);
            _connection.ParentConnection = site;
            _connection.HostKeyVerificationNeeded += (s, e) => e.CanTrust = true;
            _connection.Start(maintainer, site, "files");
            Wait(_connection);
            Assert.True(_connection.IsConnected);
            return _connection;
        }

        [Fact]
        public void FileExchangeWindow_TunnelsToTheSitesFileServiceWhileOpen()
        {
            SshConnection connection = Connect();
            // RemotePort is the service's port. LocalPort stays unset here; the copy started below
            // takes a free one.
            var files = new SshForwarding {Name = "Files", LocalBound = "127.0.0.1", RemoteBound = "127.0.0.1", RemotePort = (uint) _port};
            Directory.CreateDirectory(Path.Combine(_root, "docs"));

            // FileExchangeWindow_OnLoaded
            var used = new SshForwarding
                {
                    LocalBound = files.LocalBound,
                    LocalPort = Config.Importer.FreePort(),
                    RemoteBound = SshConnection.DefaultFileExchangeRemoteBound,
                    RemotePort = files.RemotePort
                };
            connection.StartForwarding(used, true);
            string baseurl = String.Format("http://{0}:{1}", used.LocalBound, used.LocalPort);

            Assert.True(used.IsConnected);
            // Fetches the root listing through the local end of the tunnel; the "docs" directory
            // created above must appear as a NAME element.
            using (var client = new FileExchangeLoader.NoKeepAlivesWebClient())
                Assert.Contains("<NAME>docs</NAME>", client.DownloadString(baseurl + "/"));

            // FileExchangeWindow_OnClosing
            connection.StopForwarding(used, true);

            Assert.False(used.IsConnected);
            // Beyond the forwarding's own flag, this checks that nothing accepts connections on
            // the local port any more.
            Assert.False(SshServerFixture.CanConnect((int) used.LocalPort));
        }
    }
}
