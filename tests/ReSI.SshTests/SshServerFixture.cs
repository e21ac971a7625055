using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ReSI.Crypto;
using ReSI.SSH;
using ReSI.ViewModels;
using ReSI.Views;
using Xunit;

namespace ReSI.SshTests
{
    /// <summary>
    /// Every test marked [Collection("SshServer")] shares one SshServerFixture, and xUnit does not
    /// run those tests in parallel with one another.
    /// </summary>
    [CollectionDefinition("SshServer")]
    public class SshServerCollection : ICollectionFixture<SshServerFixture>
    {
    }

    /// <summary>
    /// The rendezvous server and the program around an SshConnection, shared by the tests of the
    /// "SshServer" collection:
    /// - its own sshd (must run as root) on 127.0.0.1:Port, with a new ed25519 host key, running
    ///   stubs/rendezvous/rendezvous-server (and operator_commands.py) as the forced command on
    ///   the files in StateDir; root logs in with ClientKey or ClientKeyEncrypted (passphrase
    ///   KeyPassphrase), PasswordUser with Password (password and keyboard-interactive);
    /// - targets behind the server on 127.0.0.1: a TCP echo (EchoPort), a SOCKS5 server
    ///   (SocksPort) and an HTTP CONNECT proxy (ProxyPort, which records what it was asked in
    ///   ProxyRequests);
    /// - a UI thread whose Application.Current.MainWindow.DataContext is ViewModel, the
    ///   MainWindowViewModel, and MainWindow.ConfigPassword set; RESI_USB makes the test output
    ///   folder the program's folder (known_hosts, history).
    /// </summary>
    public sealed class SshServerFixture : IDisposable
    {
        public const string PasswordUser = "resitest";
        public const string Password = "resi-secret";
        public const string KeyPassphrase = "key passphrase";

        private readonly Process _sshd;
        private readonly TcpListener[] _listeners;

        public SshServerFixture()
        {
            // Set before SshKnownHostsFile is created on the UI thread, so known_hosts goes in the
            // test output folder.
            Environment.SetEnvironmentVariable("RESI_USB", "True");
            // ConfigPassword is static, so the target passed to SetValue is null.
            typeof(MainWindow).GetProperty("ConfigPassword").SetValue(null, ConfigCrypto.ToSecureString("config password"));
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            // Application and Window need a thread of their own that keeps running Dispatcher.Run
            // for OnUiThread. IsBackground lets the test process exit while that loop is still
            // running.
            var ui = new Thread(() =>
                {
                    try
                    {
                        new Application {MainWindow = new Window {DataContext = ViewModel = new MainWindowViewModel()}};
                        ViewModel.KnownHostsFile = new SshKnownHostsFile();
                        // Starts with an empty known_hosts, so the first connection finds no known
                        // host key.
                        File.WriteAllText(SshKnownHostsFile.KnownHostsFile, "");
                        ViewModel.SshTimeout = 10;
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    // Set on failure too, so the constructor never waits forever; the error is
                    // thrown again on this thread below.
                    ready.Set();
                    Dispatcher.Run();
                }) {IsBackground = true};
            ui.Start();
            ready.Wait();
            if (failure != null)
                throw new InvalidOperationException("The UI thread did not start", failure);

            // A new folder for each fixture, so leftover state from an earlier run is never
            // reused.
            Dir = Path.Combine(Path.GetTempPath(), "resi-sshd-" + Guid.NewGuid().ToString("N"));
            StateDir = Path.Combine(Dir, "state");
            Directory.CreateDirectory(StateDir);
            // FindUp returns the ancestor folder that holds stubs/rendezvous, so that path is
            // added back here.
            string standIn = Path.Combine(FindUp("stubs/rendezvous"), "stubs", "rendezvous");
            foreach (string file in Directory.GetFiles(standIn).Where(f => !f.EndsWith(".xml")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));

            // -N "" gives the host key and the first client key no passphrase; client2 is
            // protected by KeyPassphrase.
            Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + Path.Combine(Dir, "host"));
            Run("ssh-keygen", "-q -t rsa -b 2048 -m PEM -N \"\" -f " + Path.Combine(Dir, "client"));
            Run("ssh-keygen", String.Format("-q -t rsa -b 2048 -m PEM -N \"{0}\" -f {1}", KeyPassphrase, Path.Combine(Dir, "client2")));
            ClientKey = File.ReadAllText(Path.Combine(Dir, "client"));
            ClientKeyEncrypted = File.ReadAllText(Path.Combine(Dir, "client2"));
            // host.pub reads "type base64 comment", so part 1 is the base64 key.
            HostKey = File.ReadAllText(Path.Combine(Dir, "host.pub")).Split(' ')[1];
            File.WriteAllText(Path.Combine(Dir, "authorized_keys"),
                File.ReadAllText(Path.Combine(Dir, "client.pub")) + File.ReadAllText(Path.Combine(Dir, "client2.pub")));
            // The password user runs the forced command too, so it must read and write there.
            Run("chmod", "-R a+rwX " + Dir);
            // sshd ignores a private host key that others can read, so the a+rwX above must be
            // narrowed again for it.
            Run("chmod", "600 " + Path.Combine(Dir, "host"));

            // Port 0 lets the system choose a free port for each listener.
            _listeners = new[] {Listen(Echo), Listen(Socks), Listen(Proxy)};
            EchoPort = ((IPEndPoint) _listeners[0].LocalEndpoint).Port;
            SocksPort = ((IPEndPoint) _listeners[1].LocalEndpoint).Port;
            ProxyPort = ((IPEndPoint) _listeners[2].LocalEndpoint).Port;

            // The port is only found free and then released; sshd has to bind it on its own.
            Port = FreePort();
            // StrictModes no is needed because the keys live in the world-writable temporary
            // folder. ForceCommand runs the rendezvous stub on every login, whatever command the
            // client asks for. The final empty string ends the file with a newline.
            File.WriteAllText(Path.Combine(Dir, "sshd_config"), String.Join("\n",
                "Port " + Port,
                "ListenAddress 127.0.0.1",
                "HostKey " + Path.Combine(Dir, "host"),
                "PidFile none",
                "AuthorizedKeysFile " + Path.Combine(Dir, "authorized_keys"),
                "StrictModes no",
                "PermitRootLogin yes",
                "PasswordAuthentication yes",
                "KbdInteractiveAuthentication yes",
                "UsePAM yes",
                "AllowTcpForwarding yes",
                "PrintMotd no",
                String.Format("ForceCommand RENDEZVOUS_DIR={0} /usr/bin/python3 {1}", StateDir, Path.Combine(Dir, "rendezvous-server")),
                ""));
            // sshd will not start without its privilege separation directory.
            Directory.CreateDirectory("/run/sshd");
            // -D keeps sshd in the foreground, so Kill in Dispose stops the server itself. -e
            // sends its log to standard error, which goes into SshdLog.
            _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + Path.Combine(Dir, "sshd_config"))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                });
            _sshd.ErrorDataReceived += (s, e) => SshdLog.Enqueue(e.Data);
            _sshd.BeginErrorReadLine();

            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!CanConnect(Port))
            {
                // xUnit does not call Dispose when the constructor throws, so the sshd process and
                // the listeners are cleaned up here before throwing.
                if (_sshd.HasExited || DateTime.Now > deadline)
                {
                    Dispose();
                    throw new InvalidOperationException("sshd did not start (it must run as root): " + String.Join("\n", SshdLog));
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for the connection's running start or stop task.</summary>
        public static void Wait(SshConnection connection)
        {
            // Reads the private field _startStopTask, so renaming it breaks this helper.
            var task = (Task) typeof(SshConnection).GetField("_startStopTask", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(connection);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(100);
            // Checks the condition once more after the deadline, so a change that came at the last
            // moment still passes.
            Assert.True(condition());
        }

        public string Dir { get; private set; }

        /// <summary>RENDEZVOUS_DIR of the forced command: status.xml and the other state files.</summary>
        public string StateDir { get; private set; }

        public int Port { get; private set; }

        /// <summary>The host key in base64, as known_hosts holds it; its type is "ssh-ed25519".</summary>
        public string HostKey { get; private set; }

        public string ClientKey { get; private set; }

        public string ClientKeyEncrypted { get; private set; }

        public int EchoPort { get; private set; }

        public int SocksPort { get; private set; }

        public int ProxyPort { get; private set; }

        public readonly System.Collections.Concurrent.ConcurrentQueue<string> ProxyRequests =
            new System.Collections.Concurrent.ConcurrentQueue<string>();

        public MainWindowViewModel ViewModel { get; private set; }

        /// <summary>What sshd wrote to its standard error.</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> SshdLog =
            new System.Collections.Concurrent.ConcurrentQueue<string>();

        /// <summary>Writes status.xml, the answer to "status".</summary>
        public void WriteStatus(string xml)
        {
            File.WriteAllText(Path.Combine(StateDir, "status.xml"), xml);
        }

        /// <summary>Runs action on the UI thread.</summary>
        public void OnUiThread(Action action)
        {
            // Blocks until action has run; an exception it throws comes back to the caller.
            Application.Current.Dispatcher.Invoke(action);
        }

        public void Dispose()
        {
            if (!_sshd.HasExited)
                _sshd.Kill();
            foreach (TcpListener listener in _listeners)
                listener.Stop();
            Directory.Delete(Dir, true);
        }

        /// <summary>Sends text to 127.0.0.1:port and returns what comes back as long.</summary>
        public static string SendAndReceive(uint port, string text)
        {
            using (var client = new TcpClient("127.0.0.1", (int) port))
            {
                client.ReceiveTimeout = 10000;
                byte[] data = Encoding.ASCII.GetBytes(text);
                client.GetStream().Write(data, 0, data.Length);
                // The echo returns exactly what was sent, so reading as many bytes as were written
                // is enough.
                byte[] buffer = ReadExactly(client.GetStream(), data.Length);
                return Encoding.ASCII.GetString(buffer);
            }
        }

        public static bool CanConnect(int port)
        {
            try
            {
                // Closes the connection at once; a refused connection means nothing listens there
                // yet.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindUp(string relative)
        {
            // Walks from the test binaries' folder up to the root of the file system.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, relative)))
                    return dir.FullName;
            throw new DirectoryNotFoundException(relative);
        }

        public static void Run(string file, string arguments)
        {
            // Waits for the tool to exit; any nonzero exit code throws with the command line.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) {UseShellExecute = false}))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + arguments + " failed");
            }
        }

        private static TcpListener Listen(Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop ends when Stop makes AcceptTcpClient throw. Each client is served on
            // its own task, and an IOException from a peer closing early is ignored.
            Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try
                        {
                            client = listener.AcceptTcpClient();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        Task.Factory.StartNew(() =>
                            {
                                using (client)
                                {
                                    try
                                    {
                                        serve(client);
                                    }
                                    catch (IOException)
                                    {
                                    }
                                }
                            }, TaskCreationOptions.LongRunning);
                    }
                }, TaskCreationOptions.LongRunning);
            return listener;
        }

        private static void Echo(TcpClient client)
        {
            // Echoes until the peer closes its side.
            client.GetStream().CopyTo(client.GetStream());
        }

        /// <summary>SOCKS5 without authentication, CONNECT only.</summary>
        private static void Socks(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            // SOCKS5 greeting: version, number of methods, then the methods. They are read and
            // skipped, and the reply 5,0 selects "no authentication".
            byte[] greeting = ReadExactly(stream, 2);
            ReadExactly(stream, greeting[1]);
            stream.Write(new byte[] {5, 0}, 0, 2);
            // Request header: version, command, reserved, address type. Type 1 is four IPv4 bytes;
            // any other type is read as a length byte followed by a host name.
            byte[] request = ReadExactly(stream, 4);
            string host = request[3] == 1
                ? new IPAddress(ReadExactly(stream, 4)).ToString()
                : Encoding.ASCII.GetString(ReadExactly(stream, ReadExactly(stream, 1)[0]));
            byte[] port = ReadExactly(stream, 2);
            // The port is big-endian; for example, bytes 0x1F 0x90 give 8080.
            using (var target = new TcpClient(host, port[0] << 8 | port[1]))
            {
                stream.Write(new byte[] {5, 0, 0, 1, 127, 0, 0, 1, 0, 0}, 0, 10);
                Relay(stream, target.GetStream());
            }
        }

        private void Proxy(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string request = reader.ReadLine();
            // Skips the header lines up to the blank line that ends the request.
            while (!String.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            // Recorded before the connect, so a test can see what was asked even if the target
            // cannot be reached.
            ProxyRequests.Enqueue(request);
            string[] target = request.Split(' ')[1].Split(':');
            using (var connection = new TcpClient(target[0], int.Parse(target[1])))
            {
                byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                stream.Write(ok, 0, ok.Length);
                Relay(stream, connection.GetStream());
            }
        }

        private static void Relay(Stream a, Stream b)
        {
            // Returns as soon as either direction ends; the caller's using block then closes the
            // target.
            Task.WaitAny(a.CopyToAsync(b), b.CopyToAsync(a));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                // A read of 0 means the peer closed before count bytes came. The IOException ends
                // that client's handler in Listen.
                if (n == 0)
                    throw new IOException("closed");
            }
            return buffer;
        }
    }
}
