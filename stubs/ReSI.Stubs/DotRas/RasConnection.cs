// Stand-in for DotRas (the .NET wrapper of Windows RAS, rasapi32), which no registry serves here.
// A dialed connection stays in the process-wide list of active connections until it is hung up;
// nothing is sent anywhere. Only the members ReSI calls.

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

// The tests read what a dial was given (entry, pre-shared key, credentials) from the connection.
[assembly: InternalsVisibleTo("ReSI.Tests")]

namespace DotRas
{
    /// <summary>
    /// An active RAS connection.
    /// </summary>
    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();

        private RasConnection()
        {
        }

        /// <summary>
        /// The name of the phone book entry that was dialed.
        /// </summary>
        public string EntryName { get; private set; }

        /// <summary>
        /// The path of the phone book that holds the entry.
        /// </summary>
        internal string PhoneBookPath { get; private set; }

        /// <summary>
        /// The entry as it was dialed.
        /// </summary>
        internal RasEntry Entry { get; private set; }

        /// <summary>
        /// The pre-shared key the dial used.
        /// </summary>
        internal string PreSharedKey { get; private set; }

        /// <summary>
        /// The user credentials the dial used.
        /// </summary>
        internal NetworkCredential Credentials { get; private set; }

        /// <summary>
        /// The connections that are active.
        /// </summary>
        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (Active)
            {
                return new List<RasConnection>(Active).AsReadOnly();
            }
        }

        /// <summary>
        /// Ends the connection.
        /// </summary>
        public void HangUp()
        {
            lock (Active)
            {
                Active.Remove(this);
            }
        }

        /// <summary>
        /// Connects the entry of the phone book file, or finds its active connection.
        /// </summary>
        internal static RasConnection Dial(string phoneBookPath, RasEntry entry, NetworkCredential credentials)
        {
            lock (Active)
            {
                RasConnection connection = Active.FirstOrDefault(c => c.PhoneBookPath == phoneBookPath && c.EntryName == entry.Name);
                if (connection != null)
                {
                    return connection;
                }
                connection = new RasConnection
                {
                    EntryName = entry.Name,
                    PhoneBookPath = phoneBookPath,
                    Entry = entry,
                    PreSharedKey = RasEntry.GetPreSharedKey(phoneBookPath, entry.Name),
                    Credentials = credentials
                };
                Active.Add(connection);
                return connection;
            }
        }
    }
}
