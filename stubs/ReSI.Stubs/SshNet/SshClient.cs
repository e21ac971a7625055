// Stand-in for the SshClient of the modified SSH.NET build ReSI was written against, which no
// registry serves: SSH.NET 2023.0.0's SshClient plus the LogAdded hook that build had. 2023.0.0
// has no public log, so this client reports what it can see itself: the connection, the
// negotiated algorithms, host key and forwarded ports (errors come through ErrorOccurred). It also joins the two ports of a
// ForwardedPortLocalToSocks to the session.

using System;
using Renci.SshNet;

namespace ReSI
{
    /// <summary>
    /// One line of the SSH library log: Severity is "debug" or "info".
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public string Severity { get; private set; }

        public string Message { get; private set; }
    }

    public class SshClient : Renci.SshNet.SshClient
    {
        public SshClient(ConnectionInfo connectionInfo)
            : base(connectionInfo)
        {
            HostKeyReceived += (s, e) => Log("debug", "Received host key {0} ({1} bits)", e.HostKeyName, e.KeyLength);
        }

        public event EventHandler<LogEventArgs> LogAdded;

        protected override void OnConnecting()
        {
            Log("debug", "Connecting to {0}:{1} as {2}", ConnectionInfo.Host, ConnectionInfo.Port, ConnectionInfo.Username);
            base.OnConnecting();
        }

        protected override void OnConnected()
        {
            base.OnConnected();
            Log("info", "Connected to {0} ({1})", ConnectionInfo.ServerVersion, ConnectionInfo.Host);
            Log("debug", "Key exchange {0}, host key {1}, cipher {2}/{3}, MAC {4}/{5}", ConnectionInfo.CurrentKeyExchangeAlgorithm,
                ConnectionInfo.CurrentHostKeyAlgorithm, ConnectionInfo.CurrentClientEncryption, ConnectionInfo.CurrentServerEncryption,
                ConnectionInfo.CurrentClientHmacAlgorithm, ConnectionInfo.CurrentServerHmacAlgorithm);
        }

        protected override void OnDisconnected()
        {
            base.OnDisconnected();
            Log("info", "Disconnected from {0}", ConnectionInfo.Host);
        }

        /// <summary>
        /// A SOCKS port is carried by its inner channel port, which is the one the session knows.
        /// </summary>
        public new void AddForwardedPort(ForwardedPort port)
        {
            var socks = port as ForwardedPortLocalToSocks;
            base.AddForwardedPort(socks != null ? socks.Channel : port);
            Log("debug", "Added forwarded port {0}", port);
        }

        public new void RemoveForwardedPort(ForwardedPort port)
        {
            var socks = port as ForwardedPortLocalToSocks;
            base.RemoveForwardedPort(socks != null ? socks.Channel : port);
            Log("debug", "Removed forwarded port {0}", port);
        }

        private void Log(string severity, string format, params object[] args)
        {
            EventHandler<LogEventArgs> handler = LogAdded;
            if (handler != null)
                handler(this, new LogEventArgs(severity, String.Format(format, args)));
        }
    }
}
