// Stand-in for VncSharp.RemoteDesktop (NuGet VncSharp), the WinForms VNC viewer control. A VNC viewer
// is a renderer: this plain stand-in only opens the TCP connection to the VNC server, reads the
// server's RFB version line and reports connect and loss. It draws nothing and sends no input.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VncSharp
{
    /// <summary>
    /// A WinForms control that connects to a VNC server on VncPort.
    /// </summary>
    public class RemoteDesktop : Panel
    {
        /// <summary>How long Connect waits for the server's version line.</summary>
        private const int ConnectTimeoutMilliseconds = 10000;

        private readonly object _lock = new object();
        private TcpClient _client;

        /// <summary>The TCP port of the VNC server.</summary>
        public int VncPort { get; set; }

        /// <summary>Whether a connection is open.</summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Raised by Connect once the server answered. The desktop size is not read by this
        /// stand-in, so it reports the control's size.
        /// </summary>
        public event EventHandler<ConnectEventArgs> ConnectComplete;

        /// <summary>Raised on the control's thread when the server closes the connection.</summary>
        public event EventHandler ConnectionLost;

        /// <summary>
        /// Connects to <paramref name="host"/> on VncPort and waits for the server's RFB version
        /// line; throws when the connection fails or the server does not speak RFB. This stand-in
        /// sends no input and draws nothing, so view-only and scaled change nothing.
        /// </summary>
        public void Connect(string host, bool viewOnly, bool scaled)
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected.");

            var client = new TcpClient();
            try
            {
                client.Connect(host, VncPort);
                client.ReceiveTimeout = ConnectTimeoutMilliseconds;
                NetworkStream stream = client.GetStream();

                // The server speaks first: "RFB xxx.yyy\n", 12 bytes.
                var version = new byte[12];
                int read = 0;
                while (read < version.Length)
                {
                    int n = stream.Read(version, read, version.Length - read);
                    if (n == 0)
                        throw new IOException("The VNC server closed the connection.");
                    read += n;
                }
                string line = Encoding.ASCII.GetString(version);
                if (!line.StartsWith("RFB ", StringComparison.Ordinal))
                    throw new InvalidDataException("Not a VNC server: " + line.TrimEnd('\n'));
                client.ReceiveTimeout = 0;
            }
            catch
            {
                client.Close();
                throw;
            }

            lock (_lock)
            {
                _client = client;
                IsConnected = true;
            }

            var watcher = new Thread(() => WatchConnection(client)) { IsBackground = true, Name = "VNC connection" };
            watcher.Start();

            var handler = ConnectComplete;
            if (handler != null)
                handler(this, new ConnectEventArgs(Width, Height));
        }

        /// <summary>
        /// Closes the connection without raising ConnectionLost.
        /// </summary>
        public void Disconnect()
        {
            TcpClient client;
            lock (_lock)
            {
                client = _client;
                _client = null;
                IsConnected = false;
            }
            if (client != null)
                client.Close();
        }

        /// <summary>
        /// Sends a key combination. This stand-in has no RFB session beyond the version line, so
        /// nothing is sent.
        /// </summary>
        public void SendSpecialKeys(SpecialKeys keys)
        {
            SendSpecialKeys(keys, false);
        }

        /// <summary>
        /// Presses, or with <paramref name="release"/> releases, a key combination. This stand-in
        /// has no RFB session beyond the version line, so nothing is sent.
        /// </summary>
        public void SendSpecialKeys(SpecialKeys keys, bool release)
        {
        }

        /// <summary>
        /// Switches between view-only and sending input. This stand-in sends no input, so nothing
        /// changes.
        /// </summary>
        public void SetInputMode(bool viewOnly)
        {
        }

        /// <summary>
        /// Switches between scaling the desktop to the control and showing it unscaled. This
        /// stand-in draws nothing, so nothing changes.
        /// </summary>
        public void SetScalingMode(bool scaled)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Disconnect();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads (and drops) what the server sends until it closes the connection, then reports the
        /// loss unless Disconnect closed it.
        /// </summary>
        private void WatchConnection(TcpClient client)
        {
            var buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            lock (_lock)
            {
                if (!ReferenceEquals(_client, client))
                    return;
                _client = null;
                IsConnected = false;
            }
            client.Close();

            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    var handler = ConnectionLost;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }));
            }
        }
    }
}
