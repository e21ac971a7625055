using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml.Serialization;
using ReSI.L2TP;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// A program started for a forwarding or an L2TP target. %HOST% and %PORT% in the arguments
    /// are replaced with where the target is reached, e.g. "/v:%HOST%:%PORT%".
    /// </summary>
    public class Command : NotifyModel
    {
        private int _id;
        private string _name;
        private string _fileName;
        private string _arguments;
        private bool _isPlugin;
        private string _pluginName;

        public Command()
        {
        }

        public Command(int id)
        {
            ID = id;
        }

        public Command(int id, string name, string fileName, string arguments)
        {
            ID = id;
            Name = name;
            FileName = fileName;
            Arguments = arguments;
        }

        public int ID
        {
            get { return _id; }
            set { Set(ref _id, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public string FileName
        {
            get { return _fileName; }
            set { Set(ref _fileName, value); }
        }

        public string Arguments
        {
            get { return _arguments; }
            set { Set(ref _arguments, value); }
        }

        /// <summary>
        /// Plugin commands live in their plugin and are never saved in the config.
        /// </summary>
        [XmlIgnore]
        public bool IsPlugin
        {
            get { return _isPlugin; }
            set { Set(ref _isPlugin, value); }
        }

        [XmlIgnore]
        public string PluginName
        {
            get { return _pluginName; }
            set { Set(ref _pluginName, value); }
        }

        /// <summary>
        /// Starts the command on the local end of the forwarding.
        /// </summary>
        /// <returns>the started process, or null if it could not be started</returns>
        public Process Start(SshForwarding forwarding)
        {
            return Start(forwarding.LocalBound, forwarding.LocalPort);
        }

        /// <summary>
        /// Starts the command on the target's address and port.
        /// </summary>
        /// <returns>the started process, or null if it could not be started</returns>
        public Process Start(L2tpTarget target)
        {
            return Start(target.Address, target.Port);
        }

        /// <summary>
        /// Events are raised, so callers can act when the program exits.
        /// </summary>
        private Process Start(string host, uint port)
        {
            string arguments = (Arguments ?? string.Empty)
                .Replace("%HOST%", host)
                .Replace("%PORT%", port.ToString(CultureInfo.InvariantCulture));
            Logging.Debug("Starting command {0}: {1} {2}", Name, FileName, arguments);
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(FileName, arguments),
                    EnableRaisingEvents = true
                };
                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                Logging.Error(ex, true);
                return null;
            }
        }
    }
}
