/*
 * Adds and removes single-host IPv4 addresses on the Ethernet adapter chosen in settings, by
 * running netsh commands through SshNetSh. SetUnicastAddress records each address it adds in a
 * shared static list, and Cleanup later deletes every recorded address. The netsh target is the
 * adapter's WMI interface index when one is found, otherwise its connection name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using ReSI.Models;
using ReSI.Properties;
using System.Management;

namespace ReSI.SSH
{
    class SshMappingInterface
    {
        /// <summary>
        /// Holds only addresses whose netsh add returned exit code 0; addresses already on the
        /// adapter are never added here, so Cleanup removes only what this class created.
        /// </summary>
        private static readonly List<string> SetAddresses = new List<string>();

        public static bool AnyAddressSet { get { return SetAddresses.Any(); } }

        public static void SetUnicastAddress(string address)
        {
            // Parse throws on malformed input; a well-formed IPv6 address is logged and ignored.
            if (IPAddress.Parse(address).AddressFamily != AddressFamily.InterNetwork)
            {
                Logging.Error("Sry! IPv4 Only :/", true);
                return;
            }

            if (AddressExists(address))
            {
                Logging.Info("Nothing to ADD. IP {0} does already exist on {1}.", address, GetMappingInterface().Name);
                return;
            }

            var hasUnicastAddresses = HasUnicastAddresses();
            var adapter = GetMappingInterface();
            var ifid = GetMappingInterfaceNetShId();
            var exitCode = SshNetSh.Run(String.Format("interface ip {0} address \"{1}\" {2} {3} 255.255.255.255",
                    hasUnicastAddresses ? "add" : "set",
                    ifid ?? adapter.Name,
                    hasUnicastAddresses ? "" : "static",
                    address));

            if (exitCode != 0)
            {
                Logging.Error(string.Format("Unable to SET IP {0} on {1} ('{2}') (ExitCode: {3})", address, adapter.Name, ifid, exitCode), true);
                return;
            }

            SetAddresses.Add(address);

            // Polls up to 20 times at 500 ms (about 10 seconds) until a socket can bind to the new
            // address; the method returns silently even if it never becomes usable.
            var i = 0;
            var available = false;
            while (!available && i < 20)
            {
                if (!AddressUsable(address))
                {
                    i++;
                    Thread.Sleep(500);
                }
                else
                {
                    available = true;
                }
            }
        }

        public static void RemoveUnicastAddress(string address)
        {
            var adapter = GetMappingInterface();
            if (!AddressExists(address))
            {
                Logging.Info("Nothing to DELETE. IP does not exist on {0}.", adapter.Name);
                return;
            }

            var ifid = GetMappingInterfaceNetShId();
            // The addr= form names the exact address to delete, leaving the adapter's other
            // addresses in place.
            var exitCode = SshNetSh.Run(string.Format("interface ip delete address \"{0}\" addr={1}", ifid ?? adapter.Name, address));
            if (exitCode != 0)
            {
                Logging.Error(string.Format("Unable to DELETE IP {0} on {1} ({2}) (ExitCode: {3})", address, adapter.Name, ifid, exitCode), true);
            }
        }

        /// <summary>
        /// Only interfaces reported as Ethernet are considered, so adapters of other types can
        /// never be chosen as the mapping interface.
        /// </summary>
        public static List<NetworkInterface> GetNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .ToList()
                .Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .ToList();
        }

        public static List<string> GetNetworkInterfacesDescription()
        {
            return GetNetworkInterfaces()
                .Select(n => n.Description)
                .ToList();
        }

        public static NetworkInterface GetMappingInterface()
        {
            // Matches on Description, the value stored in settings; returns null when no Ethernet
            // adapter has that description.
            return GetNetworkInterfaces().FirstOrDefault(i => i.Description == Settings.Default.MappingInterface);
        }

        public static string GetMappingInterfaceNetShId()
        {
            // Maps each WMI adapter's NetConnectionID, which corresponds to NetworkInterface.Name,
            // to its InterfaceIndex, the numeric id netsh accepts.
            var query = "SELECT * FROM Win32_NetworkAdapter";
            List<MappingInterface> list;
            using (var searcher = new ManagementObjectSearcher { Query = new ObjectQuery(query) })
            using (var results = searcher.Get())
            {
                var interfaces = results.Cast<ManagementObject>();
                list = interfaces.Select(o => new MappingInterface
                {
                    Id = (uint)o["InterfaceIndex"],
                    NetConnectionID = (string)o["NetConnectionID"],
                }).ToList();
            }
            var mapinterface = GetMappingInterface();
            var selectedInterface = list.FirstOrDefault(i => i.NetConnectionID == mapinterface.Name);
            // Null tells callers to fall back to the adapter's connection name.
            return selectedInterface != null ? selectedInterface.Id.ToString() : null;
        }

        public static string GetMappingInterfaceDescription()
        {
            var mappingInterface = GetMappingInterface();
            if (mappingInterface != null)
                return mappingInterface.Description;

            // Without a configured match, the first Ethernet adapter whose description contains
            // "Loopback" is used; if there is none, the result is null.
            var loopback = GetNetworkInterfacesDescription().FirstOrDefault(i => i.Contains("Loopback"));
            if (!string.IsNullOrEmpty(loopback))
                mappingInterface = GetNetworkInterfaces().FirstOrDefault(i => i.Description == loopback);
            if (mappingInterface != null)
                return mappingInterface.Description;
            return null;
        }

        public static void Cleanup()
        {
            Logging.Debug("Cleanup SshMappingInterface");
            foreach (var address in SetAddresses)
            {
                RemoveUnicastAddress(address);
            }
            // Clearing after the loop means a failed delete is logged but the address is still
            // dropped from the list.
            SetAddresses.Clear();
        }

        private static bool AddressUsable(string address)
        {
            try
            {
                // Binding and listening on a fixed port shows whether the OS already accepts the
                // address as local; ReuseAddress lets repeated probes rebind the port.
                var localEp = new IPEndPoint(IPAddress.Parse(address), 11111);
                using (var s = new Socket(localEp.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.Blocking = true;
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    s.Bind(localEp);
                    s.Listen(1);
                    s.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any bind or listen failure counts as not yet usable.
                Logging.Debug(ex);
                return false;
            }
        }

        private static bool AddressExists(string address)
        {
            return GetMappingInterface().GetIPProperties().UnicastAddresses.Any(ua => ua.Address.ToString() == address);
        }

        private static bool HasUnicastAddresses()
        {
            return GetMappingInterface().GetIPProperties().UnicastAddresses
                .Any(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !ip.Address.ToString().StartsWith("169."));
        }

        /// <summary>
        /// Pairs a WMI interface index with its connection name for the lookup in
        /// GetMappingInterfaceNetShId.
        /// </summary>
        internal class MappingInterface
        {
            public NetworkInterface NetworkInterface { get; set; }
            public uint Id { get; set; }
            public string NetConnectionID { get; set; }
        }
    }
}
