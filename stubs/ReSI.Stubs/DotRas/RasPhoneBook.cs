// Stand-in for DotRas (the .NET wrapper of Windows RAS, rasapi32), which no registry serves here.
// A phone book is a plain ini file, one [section] per entry, read on Open and written entry by
// entry on Add, Update, Rename and Remove. Only the members ReSI calls.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DotRas
{
    /// <summary>
    /// A RAS phone book file and its entries.
    /// </summary>
    public class RasPhoneBook
    {
        private static readonly object FileLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="RasPhoneBook"/> class.
        /// </summary>
        public RasPhoneBook()
        {
            Entries = new RasEntryCollection(this);
        }

        /// <summary>
        /// The path of the phone book file.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The entries of the phone book.
        /// </summary>
        public RasEntryCollection Entries { get; private set; }

        /// <summary>
        /// Opens the phone book file at the path and reads its entries; a missing file is an empty
        /// phone book.
        /// </summary>
        public void Open(string phoneBookPath)
        {
            if (string.IsNullOrEmpty(phoneBookPath))
            {
                throw new ArgumentException("The phone book path is empty.", "phoneBookPath");
            }
            Path = phoneBookPath;
            Entries.Load(Read(phoneBookPath, this));
        }

        /// <summary>
        /// Writes one entry to the file: a new entry (oldName null) is added, the section named
        /// oldName is replaced by the entry, or removed when entry is null. The other sections stay
        /// as the file has them, so phone books opened on the same file do not undo each other.
        /// </summary>
        internal bool Write(string oldName, RasEntry entry)
        {
            lock (FileLock)
            {
                List<RasEntry> entries = Read(Path, null);
                int index = entries.FindIndex(e => e.Name == (oldName ?? entry.Name));
                // A new entry, or a renamed one, may not take a name the file already has.
                if (entry != null && (oldName == null ? index >= 0 : entry.Name != oldName && entries.Any(e => e.Name == entry.Name)))
                {
                    return false;
                }
                if (entry == null)
                {
                    if (index >= 0)
                    {
                        entries.RemoveAt(index);
                    }
                }
                else if (index >= 0)
                {
                    entries[index] = entry;
                }
                else
                {
                    entries.Add(entry);
                }
                var text = new StringBuilder();
                foreach (RasEntry e in entries)
                {
                    text.AppendFormat(CultureInfo.InvariantCulture, "[{0}]\r\n", e.Name);
                    text.AppendFormat(CultureInfo.InvariantCulture, "PhoneNumber={0}\r\n", e.PhoneNumber);
                    text.AppendFormat(CultureInfo.InvariantCulture, "Device={0}\r\n", e.Device == null ? null : e.Device.Name);
                    text.AppendFormat(CultureInfo.InvariantCulture, "VpnStrategy={0}\r\n", e.VpnStrategy);
                    text.AppendFormat(CultureInfo.InvariantCulture, "FramingProtocol={0}\r\n", e.FramingProtocol);
                    text.AppendFormat(CultureInfo.InvariantCulture, "UsePreSharedKey={0}\r\n", e.Options.UsePreSharedKey ? 1 : 0);
                    text.AppendFormat(CultureInfo.InvariantCulture, "RemoteDefaultGateway={0}\r\n\r\n", e.Options.RemoteDefaultGateway ? 1 : 0);
                }
                File.WriteAllText(Path, text.ToString());
                return true;
            }
        }

        /// <summary>
        /// Reads the entries of a phone book file.
        /// </summary>
        internal static List<RasEntry> Read(string path, RasPhoneBook owner)
        {
            var entries = new List<RasEntry>();
            lock (FileLock)
            {
                if (!File.Exists(path))
                {
                    return entries;
                }
                RasEntry entry = null;
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        entry = new RasEntry(line.Substring(1, line.Length - 2)) {Owner = owner};
                        entries.Add(entry);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (entry == null || equals < 0)
                    {
                        continue;
                    }
                    string value = line.Substring(equals + 1);
                    switch (line.Substring(0, equals))
                    {
                        case "PhoneNumber":
                            entry.PhoneNumber = value.Length == 0 ? null : value;
                            break;
                        case "Device":
                            entry.Device = RasDevice.GetDevices().FirstOrDefault(d => d.Name == value);
                            break;
                        case "VpnStrategy":
                            entry.VpnStrategy = (RasVpnStrategy)Enum.Parse(typeof(RasVpnStrategy), value);
                            break;
                        case "FramingProtocol":
                            entry.FramingProtocol = (RasFramingProtocol)Enum.Parse(typeof(RasFramingProtocol), value);
                            break;
                        case "UsePreSharedKey":
                            entry.Options.UsePreSharedKey = value == "1";
                            break;
                        case "RemoteDefaultGateway":
                            entry.Options.RemoteDefaultGateway = value == "1";
                            break;
                    }
                }
            }
            return entries;
        }
    }

    /// <summary>
    /// The entries of a phone book, found by name.
    /// </summary>
    public class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly RasPhoneBook _owner;
        private readonly List<RasEntry> _entries = new List<RasEntry>();

        internal RasEntryCollection(RasPhoneBook owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The entry with the name, or null.
        /// </summary>
        public RasEntry this[string name]
        {
            get
            {
                return _entries.FirstOrDefault(e => e.Name == name);
            }
        }

        /// <summary>
        /// Whether an entry has the name.
        /// </summary>
        public bool Contains(string name)
        {
            return _entries.Any(e => e.Name == name);
        }

        /// <summary>
        /// Adds the entry to the phone book and its file.
        /// </summary>
        public void Add(RasEntry item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            if (_owner.Path == null)
            {
                throw new InvalidOperationException("The phone book is not open.");
            }
            if (Contains(item.Name) || !_owner.Write(null, item))
            {
                throw new ArgumentException("The phone book already has an entry named " + item.Name + ".", "item");
            }
            item.Owner = _owner;
            _entries.Add(item);
        }

        /// <summary>
        /// Removes the entry from the phone book and its file.
        /// </summary>
        public bool Remove(RasEntry item)
        {
            if (item == null || !_entries.Remove(item))
            {
                return false;
            }
            _owner.Write(item.Name, null);
            RasEntry.ClearPreSharedKey(_owner.Path, item.Name);
            item.Owner = null;
            return true;
        }

        public IEnumerator<RasEntry> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Load(IEnumerable<RasEntry> entries)
        {
            _entries.Clear();
            _entries.AddRange(entries);
        }
    }
}
