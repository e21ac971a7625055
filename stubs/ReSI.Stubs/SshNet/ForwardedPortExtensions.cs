// Stand-in for ForwardedPort.Stop(TimeSpan) of the modified SSH.NET build ReSI was written
// against, which no registry serves. SSH.NET 2023.0.0's public Stop() waits up to the connection
// timeout for open channels; this stops with the given wait through the protected
// StopPort(TimeSpan) that Stop() itself calls.
using System;
using System.Reflection;
using Renci.SshNet;

namespace ReSI
{
    public static class ForwardedPortExtensions
    {
        private static readonly MethodInfo StopPort = typeof(ForwardedPort).GetMethod("StopPort",
            BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(TimeSpan) }, null);

        public static void Stop(this ForwardedPort port, TimeSpan timeout)
        {
            if (port.IsStarted)
                StopPort.Invoke(port, new object[] { timeout });
        }
    }
}
