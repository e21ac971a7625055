/*
 * Runs netsh with the given arguments in a hidden, elevated process, blocks until it exits, logs
 * the command and its exit code, and returns that code.
 */
using System.Diagnostics;
using ReSI.Models;

namespace ReSI.SSH
{
    class SshNetSh
    {
        public static int Run(string args)
        {
            var startInfo = new ProcessStartInfo("netsh", args)
            {
                Verb = "runas",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Logging.Info("Running '{0}' '{1}'", startInfo.FileName, startInfo.Arguments);
            using (var process = new Process {StartInfo = startInfo})
            {
                process.Start();
                process.WaitForExit();
                Logging.Info("ExitCode of '{0}' '{1}': {2}", startInfo.FileName, startInfo.Arguments, process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
