// Stand-in for DotRas (the .NET wrapper of Windows RAS, rasapi32), which no registry serves here.
// An entry of a phone book file; its pre-shared key is kept, as Windows keeps it, outside the
// file (here in the process). Only the members ReSI calls.

using System;
using System.Collections.Generic;

namespace DotRas
{
    /// <summary>
    /// A phone book entry.
    /// </summary>
    public class RasEntry
    {
        private static readonly Dictionary<string, string> PreSharedKeys = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RasEntry"/> class.
        /// </summary>
        public RasEntry(string name)
        {
            Name = name;
            Options = new RasEntryOptions();
        }

        /// <summary>
        /// The name of the entry.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The number or address dialed.
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// The device the entry dials on.
        /// </summary>
        public RasDevice Device { get; set; }

        /// <summary>
        /// The VPN protocol the entry uses.
        /// </summary>
        public RasVpnStrategy VpnStrategy { get; set; }

        /// <summary>
        /// The framing protocol of the entry.
        /// </summary>
        public RasFramingProtocol FramingProtocol { get; set; }

        /// <summary>
        /// The options of the entry.
        /// </summary>
        public RasEntryOptions Options { get; private set; }

        /// <summary>
        /// The phone book that holds the entry, or null.
        /// </summary>
        public RasPhoneBook Owner { get; internal set; }

        /// <summary>
        /// Creates a VPN entry, not yet in a phone book; like a new Windows VPN entry, it routes
        /// through the remote network's gateway.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The entry name is empty.", "name");
            }
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            return new RasEntry(name)
            {
                PhoneNumber = serverAddress,
                VpnStrategy = strategy,
                Device = device,
                FramingProtocol = RasFramingProtocol.Ppp,
                Options = {RemoteDefaultGateway = true}
            };
        }

        /// <summary>
        /// Writes the entry to its phone book file.
        /// </summary>
        public bool Update()
        {
            return OwnerOrThrow().Write(Name, this);
        }

        /// <summary>
        /// Renames the entry, in its phone book file too; false if the name is empty or taken.
        /// </summary>
        public bool Rename(string newName)
        {
            if (string.IsNullOrEmpty(newName))
            {
                return false;
            }
            string oldName = Name;
            if (Owner == null)
            {
                Name = newName;
                return true;
            }
            Name = newName;
            if (!Owner.Write(oldName, this))
            {
                Name = oldName;
                return false;
            }
            lock (PreSharedKeys)
            {
                string key;
                if (PreSharedKeys.TryGetValue(KeyOf(Owner.Path, oldName), out key))
                {
                    PreSharedKeys.Remove(KeyOf(Owner.Path, oldName));
                    PreSharedKeys[KeyOf(Owner.Path, newName)] = key;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores the pre-shared key of the entry.
        /// </summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            RasPhoneBook owner = OwnerOrThrow();
            lock (PreSharedKeys)
            {
                PreSharedKeys[KeyOf(owner.Path, Name)] = value;
            }
            return true;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The pre-shared key stored for an entry of a phone book file, or null.
        /// </summary>
        internal static string GetPreSharedKey(string phoneBookPath, string name)
        {
            lock (PreSharedKeys)
            {
                string key;
                return PreSharedKeys.TryGetValue(KeyOf(phoneBookPath, name), out key) ? key : null;
            }
        }

        internal static void ClearPreSharedKey(string phoneBookPath, string name)
        {
            lock (PreSharedKeys)
            {
                PreSharedKeys.Remove(KeyOf(phoneBookPath, name));
            }
        }

        private static string KeyOf(string phoneBookPath, string name)
        {
            return System.IO.Path.GetFullPath(phoneBookPath) + "|" + name;
        }

        private RasPhoneBook OwnerOrThrow()
        {
            if (Owner == null)
            {
                throw new InvalidOperationException("The entry " + Name + " is not in a phone book.");
            }
            return Owner;
        }
    }

    /// <summary>
    /// The options of a phone book entry.
    /// </summary>
    public class RasEntryOptions
    {
        /// <summary>
        /// Whether the entry authenticates with a pre-shared key.
        /// </summary>
        public bool UsePreSharedKey { get; set; }

        /// <summary>
        /// Whether the remote network becomes the default gateway while connected.
        /// </summary>
        public bool RemoteDefaultGateway { get; set; }
    }

    /// <summary>
    /// The VPN protocols an entry may use.
    /// </summary>
    public enum RasVpnStrategy
    {
        L2tpOnly
    }

    /// <summary>
    /// The framing protocols of an entry.
    /// </summary>
    public enum RasFramingProtocol
    {
        Ppp
    }

    /// <summary>
    /// Which pre-shared key is meant.
    /// </summary>
    public enum RasPreSharedKey
    {
        Client
    }
}
