// Stand-in for ForwardedPortLocalToSocks of the modified SSH.NET build ReSI was written against,
// which no registry serves. It listens on BoundHost:BoundPort; for each connection it opens a
// channel to the SOCKS server on the box (SocksHost:SocksPort, through an inner SSH.NET 2023.0.0
// ForwardedPortLocal on a free loopback port), asks it by SOCKS5 CONNECT for
// TargetHost:TargetPort, then relays bytes both ways.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ReSI
{
    public class ForwardedPortLocalToSocks : ForwardedPort, IDisposable
    {
        private readonly List<TcpClient> _connections = new List<TcpClient>();
        private TcpListener _listener;
        private bool _isDisposed;

        public ForwardedPortLocalToSocks(string boundHost, uint boundPort, string socksHost, uint socksPort, string targetHost,
            uint targetPort)
        {
            BoundHost = boundHost;
            BoundPort = boundPort;
            TargetHost = targetHost;
            TargetPort = targetPort;
            Channel = new ForwardedPortLocal(IPAddress.Loopback.ToString(), 0, socksHost, socksPort);
            Channel.Exception += (s, e) => RaiseExceptionEvent(e.Exception);
        }

        public string BoundHost { get; private set; }

        public uint BoundPort { get; private set; }

        public string TargetHost { get; private set; }

        public uint TargetPort { get; private set; }

        /// <summary>
        /// The port whose connections the session forwards to the SOCKS server; SshClient adds
        /// this one to the session.
        /// </summary>
        public ForwardedPortLocal Channel { get; private set; }

        public override bool IsStarted
        {
            get { return _listener != null && Channel.IsStarted; }
        }

        public override void Start()
        {
            CheckDisposed();
            if (!IsStarted)
                StartPort();
        }

        public override void Stop()
        {
            StopPort(TimeSpan.Zero);
        }

        protected override void StartPort()
        {
            Channel.Start();
            var listener = new TcpListener(Dns.GetHostAddresses(BoundHost)[0], (int) BoundPort);
            listener.Start();
            BoundPort = (uint) ((IPEndPoint) listener.LocalEndpoint).Port;
            _listener = listener;
            Task.Factory.StartNew(() => Accept(listener), TaskCreationOptions.LongRunning);
        }

        protected override void StopPort(TimeSpan timeout)
        {
            TcpListener listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();
            lock (_connections)
            {
                foreach (TcpClient connection in _connections)
                    connection.Close();
                _connections.Clear();
            }
            if (Channel.IsStarted)
                Channel.Stop();
        }

        protected override void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        public void Dispose()
        {
            Stop();
            Channel.Dispose();
            _isDisposed = true;
        }

        public override string ToString()
        {
            return String.Format("{0}:{1} -> SOCKS {2}:{3} -> {4}:{5}", BoundHost, BoundPort, Channel.Host, Channel.Port, TargetHost, TargetPort);
        }

        private void Accept(TcpListener listener)
        {
            while (listener == _listener)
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
                var originator = (IPEndPoint) client.Client.RemoteEndPoint;
                RaiseRequestReceived(originator.Address.ToString(), (uint) originator.Port);
                Task.Factory.StartNew(() => Relay(client), TaskCreationOptions.LongRunning);
            }
        }

        private void Relay(TcpClient client)
        {
            var socks = new TcpClient();
            lock (_connections)
            {
                _connections.Add(client);
                _connections.Add(socks);
            }
            try
            {
                socks.Connect(IPAddress.Loopback, (int) Channel.BoundPort);
                NetworkStream socksStream = socks.GetStream();
                Connect(socksStream);
                NetworkStream clientStream = client.GetStream();
                Task.WaitAll(Pump(clientStream, socksStream, socks.Client), Pump(socksStream, clientStream, client.Client));
            }
            catch (Exception e)
            {
                if (_listener != null)
                    RaiseExceptionEvent(e);
            }
            finally
            {
                client.Close();
                socks.Close();
                lock (_connections)
                {
                    _connections.Remove(client);
                    _connections.Remove(socks);
                }
            }
        }

        /// <summary>
        /// Copies one direction; at its end the other side is told that nothing more comes, so a
        /// peer that half-closes still gets its answer.
        /// </summary>
        private static Task Pump(Stream from, Stream to, Socket toSocket)
        {
            return from.CopyToAsync(to).ContinueWith(copy =>
                {
                    try
                    {
                        toSocket.Shutdown(SocketShutdown.Send);
                    }
                    catch (Exception)
                    {
                        // The other side is already closed.
                    }
                });
        }

        /// <summary>
        /// SOCKS5 (RFC 1928) without authentication: CONNECT to the target by IPv4 address or
        /// name.
        /// </summary>
        private void Connect(Stream socks)
        {
            socks.Write(new byte[] {5, 1, 0}, 0, 3);
            byte[] reply = Read(socks, 2);
            if (reply[0] != 5 || reply[1] != 0)
                throw new IOException("SOCKS server refused the connection without authentication");

            IPAddress address;
            byte[] host = IPAddress.TryParse(TargetHost, out address) && address.AddressFamily == AddressFamily.InterNetwork
                ? new byte[] {1}.Concat(address.GetAddressBytes()).ToArray()
                : new byte[] {3, (byte) TargetHost.Length}.Concat(Encoding.ASCII.GetBytes(TargetHost)).ToArray();
            byte[] request = new byte[] {5, 1, 0}.Concat(host).Concat(new[] {(byte) (TargetPort >> 8), (byte) TargetPort}).ToArray();
            socks.Write(request, 0, request.Length);

            reply = Read(socks, 4);
            if (reply[1] != 0)
                throw new IOException(String.Format("SOCKS CONNECT to {0}:{1} failed with code {2}", TargetHost, TargetPort, reply[1]));
            // The bound address that follows: IPv4, a name with its length byte, or IPv6; then the port.
            int length = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Read(socks, 1)[0];
            Read(socks, length + 2);
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("SOCKS server closed the connection");
            }
            return buffer;
        }
    }
}
