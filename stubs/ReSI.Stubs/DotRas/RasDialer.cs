// Stand-in for DotRas (the .NET wrapper of Windows RAS, rasapi32), which no registry serves here.
// Dialing looks the entry up in the phone book file and, when it is there, connects it as an
// active RasConnection; there is no VPN server behind it, so the credentials are only kept.
// Events come back on the caller's synchronization context, as the library's do. Only the members
// ReSI calls.

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    /// <summary>
    /// Dials phone book entries.
    /// </summary>
    public class RasDialer
    {
        /// <summary>
        /// The name of the entry to dial.
        /// </summary>
        public string EntryName { get; set; }

        /// <summary>
        /// The path of the phone book that holds the entry.
        /// </summary>
        public string PhoneBookPath { get; set; }

        /// <summary>
        /// The user credentials for the connection.
        /// </summary>
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Whether a dial is in progress.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        /// Raised when the state of the dial changes.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when a dial has ended.
        /// </summary>
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        /// <summary>
        /// Raised when dialing fails with an exception.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Starts dialing the entry; DialCompleted reports the end.
        /// </summary>
        public void DialAsync()
        {
            if (IsBusy)
            {
                throw new InvalidOperationException("A dial is already in progress.");
            }
            IsBusy = true;
            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            string entryName = EntryName;
            string phoneBookPath = PhoneBookPath;
            NetworkCredential credentials = Credentials;
            ThreadPool.QueueUserWorkItem(state => Dial(operation, entryName, phoneBookPath, credentials));
        }

        private void Dial(AsyncOperation operation, string entryName, string phoneBookPath, NetworkCredential credentials)
        {
            Exception error = null;
            bool connected = false;
            try
            {
                operation.Post(OnStateChanged, RasConnectionState.OpenPort);
                RasEntry entry = RasPhoneBook.Read(phoneBookPath, null).FirstOrDefault(e => e.Name == entryName);
                if (entry == null)
                {
                    error = new InvalidOperationException(string.Format("The phone book {0} has no entry named {1}.", phoneBookPath, entryName));
                }
                else
                {
                    operation.Post(OnStateChanged, RasConnectionState.Authenticate);
                    RasConnection.Dial(phoneBookPath, entry, credentials);
                    operation.Post(OnStateChanged, RasConnectionState.Connected);
                    connected = true;
                }
            }
            catch (Exception ex)
            {
                operation.Post(OnError, ex);
            }
            operation.PostOperationCompleted(state =>
            {
                IsBusy = false;
                EventHandler<DialCompletedEventArgs> handler = DialCompleted;
                if (handler != null)
                {
                    handler(this, new DialCompletedEventArgs(error, false, null, false, connected));
                }
            }, null);
        }

        private void OnStateChanged(object state)
        {
            EventHandler<StateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new StateChangedEventArgs((RasConnectionState)state));
            }
        }

        private void OnError(object exception)
        {
            EventHandler<ErrorEventArgs> handler = Error;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs((Exception)exception));
            }
        }
    }

    /// <summary>
    /// The states a dial passes.
    /// </summary>
    public enum RasConnectionState
    {
        OpenPort,
        Authenticate,
        Connected
    }

    /// <summary>
    /// Carries the new state of a dial.
    /// </summary>
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state)
        {
            State = state;
        }

        /// <summary>
        /// The state the dial reached.
        /// </summary>
        public RasConnectionState State { get; private set; }
    }

    /// <summary>
    /// Carries the end of a dial.
    /// </summary>
    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DialCompletedEventArgs(Exception error, bool cancelled, object userState, bool timedOut, bool connected)
            : base(error, cancelled, userState)
        {
            TimedOut = timedOut;
            Connected = connected;
        }

        /// <summary>
        /// Whether the dial timed out.
        /// </summary>
        public bool TimedOut { get; private set; }

        /// <summary>
        /// Whether the dial connected.
        /// </summary>
        public bool Connected { get; private set; }
    }
}
