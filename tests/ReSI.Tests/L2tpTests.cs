/*
 * Tests L2tpConnection dialing, hang-up, PSK storage and phone book entries through the DotRas
 * RasConnection and RasPhoneBook types. Every connection comes from NewConnection, which records
 * it in _connections so that Dispose can remove its phone book entry and hang up any session still
 * open under its name, even after a failed assertion. Tests that dial first set the config
 * password, then install UiThread and pump its dispatcher with RunUntil, so that posted dialer
 * events and the connections' timers run on the test thread. The Stop helper waits for the
 * ConnectionStatusChanged report that a stop raises. The AppState collection keeps xUnit from
 * running these tests in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DotRas;
using ReSI.Crypto;
using ReSI.L2TP;
using ReSI.Models;
using ReSI.ViewModels;
using ReSI.Views;
using Xunit;
using Resources = ReSI_Resources.Properties.Resources;

namespace ReSI.Tests
{
    /// <summary>
    /// L2TP connections over the DotRas stand-in, as the connection view and the main window use
    /// them. The program is read-only here, so its phone book is ReSI-Phonebook in the temp folder.
    /// </summary>
    [Collection("AppState")]
    public class L2tpTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures RESI_READONLY as it
        /// was before SetReadonly.
        /// </summary>
        private readonly string _readOnly = Environment.GetEnvironmentVariable("RESI_READONLY");
        /// <summary>
        /// xUnit builds a new instance for each test, so this list only holds the connections of
        /// the current test.
        /// </summary>
        private readonly List<L2tpConnection> _connections = new List<L2tpConnection>();

        public L2tpTests()
        {
            // Runs before every test, because each test gets its own instance.
            AppEnvironment.SetReadonly(true);
        }

        public void Dispose()
        {
            foreach (L2tpConnection connection in _connections)
            {
                connection.RemovePhonebookEntry();
                // Sessions are matched by entry name. NewConnection names are GUID-based, so only
                // sessions this test opened are hung up.
                foreach (RasConnection active in RasConnection.GetActiveConnections().Where(c => c.EntryName == connection.Name))
                {
                    active.HangUp();
                }
            }
            // Puts the variable back so later tests in the AppState collection start from the same
            // environment.
            Environment.SetEnvironmentVariable("RESI_READONLY", _readOnly);
        }

        [Fact]
        public void Start_DialsTheEntryAsTheMaintainerAndAutostartsTargets()
        {
            // Setting a ClearPassphrase encrypts it with this password (see the PSK test), so it
            // must be set before NewMaintainer or PSK.ClearPassphrase.
            UseConfigPassword();
            // The using block puts back the previous synchronization context even when an
            // assertion throws.
            using (var ui = new UiThread())
            {
                string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                L2tpConnection connection = NewConnection();
                connection.PSK.ClearPassphrase = "psk";
                connection.RemoteDefaultGateway = false;
                connection.Targets.Add(new L2tpTarget
                {
                    Address = "127.0.0.2",
                    Port = 5900,
                    AutostartCommand = true,
                    Command = new Command(1, "touch", "touch", marker + "-%HOST%-%PORT%")
                });

                connection.Start(NewMaintainer("service"), "repair");
                // Start returns before the dial completes. RunUntil pumps the dispatcher until
                // IsConnected is true or 10 seconds pass.
                ui.RunUntil(() => connection.IsConnected);

                // Single also asserts that exactly one session exists under this entry name.
                RasConnection active = RasConnection.GetActiveConnections().Single(c => c.EntryName == connection.Name);
                Assert.Equal("127.0.0.1", active.Entry.PhoneNumber);
                Assert.True(active.Entry.Options.UsePreSharedKey);
                Assert.False(active.Entry.Options.RemoteDefaultGateway);
                Assert.Equal("psk", active.PreSharedKey);
                Assert.Equal("service", active.Credentials.UserName);
                // This is the clear passphrase NewMaintainer gave the maintainer, so the dialer
                // received it decrypted.
                Assert.Equal("service passphrase", active.Credentials.Password);
                ui.RunUntil(() => File.Exists(marker + "-127.0.0.2-5900"));
                // RunUntil also returns at its deadline, so this assertion is what fails the test
                // when the command never ran.
                Assert.True(File.Exists(marker + "-127.0.0.2-5900"));
                File.Delete(marker + "-127.0.0.2-5900");

                // The line drops: the once-a-second check notices.
                active.HangUp();
                ui.RunUntil(() => !connection.IsConnected);
                // Here too, RunUntil can give up silently, so the assertion decides the result.
                Assert.False(connection.IsConnected);
            }
        }

        [Fact]
        public void Stop_HangsUpAndReportsMaintainerAndReason()
        {
            UseConfigPassword();
            using (var ui = new UiThread())
            {
                L2tpConnection connection = NewConnection();
                Maintainer maintainer = NewMaintainer("service");
                connection.Start(maintainer, "repair");
                ui.RunUntil(() => connection.IsConnected);

                ConnectionStatusEventArgs status = Stop(connection);

                // Role must be the very Maintainer object passed to Start, not a copy.
                Assert.Same(maintainer, status.Role);
                Assert.Equal("repair", status.Reason);
                Assert.True(status.StartTime <= status.EndTime);
                Assert.False(connection.IsConnected);
                Assert.DoesNotContain(RasConnection.GetActiveConnections(), c => c.EntryName == connection.Name);
            }
        }

        [Fact]
        public void PskSetInTheConnectionView_IsStoredEncryptedAndDecryptsBack()
        {
            UseConfigPassword();
            var viewModel = new L2tpConnectionViewModel(NewConnection());
            bool changed = false;
            // Setting the PSK must raise ObjectChanged on the connection.
            viewModel.L2tpConnection.ObjectChanged += (sender, e) => changed = true;

            // as L2tpConnectionView.L2tpPskBox_SavePassword does
            viewModel.L2tpConnection.PSK.ClearPassphrase = "new psk";

            Assert.True(changed);
            // Passphrase holds the encrypted form. Only decrypting it with the config password
            // gives the text back.
            Assert.NotEqual("new psk", viewModel.L2tpConnection.PSK.Passphrase);
            Assert.Equal("new psk", ConfigCrypto.Decrypt(viewModel.L2tpConnection.PSK.Passphrase, MainWindow.ConfigPassword, true));
            Assert.Equal("new psk", viewModel.L2tpConnection.PSK.ClearPassphrase);
        }

        [Fact]
        public void RenameAndRemove_ChangeThePhonebookEntry()
        {
            L2tpConnection connection = NewConnection();
            string oldName = connection.Name;

            connection.Name = oldName + "-renamed";
            // The view model is built after the rename, so it reads the phone book as the rename
            // left it.
            RasPhoneBook phoneBook = new L2tpPhonebookViewModel().PhoneBook;
            Assert.False(phoneBook.Entries.Contains(oldName));
            // The renamed entry keeps the connection's address as its phone number.
            Assert.Equal("127.0.0.1", phoneBook.Entries[oldName + "-renamed"].PhoneNumber);

            connection.RemovePhonebookEntry();
            Assert.False(new L2tpPhonebookViewModel().PhoneBook.Entries.Contains(oldName + "-renamed"));
        }

        [Fact]
        public void PhonebookSettingsPage_ListsTheProgramsEntries()
        {
            L2tpConnection first = NewConnection();
            L2tpConnection second = NewConnection();

            var names = new L2tpPhonebookViewModel().PhoneBook.Entries.Select(e => e.Name).ToList();

            Assert.Contains(first.Name, names);
            Assert.Contains(second.Name, names);
        }

        [Fact]
        public void StartAndStop_WithoutEntryOrMaintainer_LogAnErrorAndDoNotDial()
        {
            var errors = new List<string>();
            EventHandler<Logging.LoggingEventArgs> onError = (sender, e) => errors.Add(e.Message);
            Logging.ErrorOccured += onError;
            try
            {
                // Without a Name the connection has no phone book entry. Both the Start and the
                // Stop on it are expected to log EntryIsNull.
                var unnamed = new L2tpConnection {Address = "127.0.0.1"};
                unnamed.Start(new Maintainer {Loginname = "service"}, "repair");
                unnamed.Stop();
                L2tpConnection connection = NewConnection();
                // A null maintainer is expected to log MaintainerIsNull without dialing.
                connection.Start(null, "repair");

                Assert.False(connection.IsConnecting);
                Assert.DoesNotContain(RasConnection.GetActiveConnections(), c => c.EntryName == connection.Name);
            }
            finally
            {
                // ErrorOccured is static, so the handler is removed in finally to keep it from
                // collecting other tests' errors.
                Logging.ErrorOccured -= onError;
            }
            // Two EntryIsNull errors (from the unnamed Start and Stop) and one MaintainerIsNull
            // error are expected. Other logged errors do not fail the test.
            Assert.Equal(2, errors.Count(m => m == Resources.EntryIsNull));
            Assert.Single(errors, m => m == Resources.MaintainerIsNull);
        }

        [Fact]
        public void Start_WhileDialingOrConnected_KeepsTheFirstSession()
        {
            UseConfigPassword();
            using (var ui = new UiThread())
            {
                L2tpConnection connection = NewConnection();
                Maintainer first = NewMaintainer("first");
                Maintainer second = NewMaintainer("second");

                connection.Start(first, "first reason");
                // This second Start comes while the first is still dialing. The one at 339 comes
                // after connecting. Both must leave the first session as it is.
                connection.Start(second, "second reason"); // the dialer is busy
                ui.RunUntil(() => connection.IsConnected);
                connection.Start(second, "second reason"); // already connected

                Assert.Single(RasConnection.GetActiveConnections(), c => c.EntryName == connection.Name);
                // The session's user name shows which Start dialed: "first".
                Assert.Equal("first", RasConnection.GetActiveConnections().Single(c => c.EntryName == connection.Name).Credentials.UserName);
                ConnectionStatusEventArgs status = Stop(connection);
                Assert.Same(first, status.Role);
                Assert.Equal("first reason", status.Reason);
            }
        }

        /// <summary>
        /// A connection as the Importer makes it: ID and address, then the entry name.
        /// </summary>
        private L2tpConnection NewConnection()
        {
            var connection = new L2tpConnection
            {
                ID = _connections.Count,
                Address = "127.0.0.1"
            };
            // Name is set after Address. Test 283 shows that the entry written for a name carries
            // that address as its phone number.
            connection.Name = "L2tpTests-L2TP-" + Guid.NewGuid().ToString("N");
            _connections.Add(connection);
            return connection;
        }

        /// <summary>
        /// The config password MainWindow holds once the config is loaded, which secrets are
        /// encrypted with.
        /// </summary>
        private static void UseConfigPassword()
        {
            // ConfigPassword is static, so SetValue takes a null target.
            typeof(MainWindow).GetProperty("ConfigPassword").SetValue(null, ConfigCrypto.ToSecureString("config password"));
        }

        private static Maintainer NewMaintainer(string login)
        {
            var maintainer = new Maintainer {Name = login, Loginname = login};
            // Tests that call this set the config password first, because the setter encrypts the
            // passphrase.
            maintainer.L2tpPassphrase.ClearPassphrase = login + " passphrase";
            return maintainer;
        }

        /// <summary>
        /// Stops the connection and waits for the status it reports for the history.
        /// </summary>
        private static ConnectionStatusEventArgs Stop(L2tpConnection connection)
        {
            ConnectionStatusEventArgs status = null;
            using (var stopped = new ManualResetEventSlim())
            {
                // Subscribing before Stop ensures that a synchronously raised report is not
                // missed.
                connection.ConnectionStatusChanged += (sender, e) =>
                {
                    status = e;
                    stopped.Set();
                };
                connection.Stop();
                // Wait returns false after 10 seconds, so a missing report fails the test instead
                // of hanging it.
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
            }
            return status;
        }

        /// <summary>
        /// Makes the test thread work as the program's UI thread: the dialer's events are posted
        /// to its dispatcher, which runs them and the connections' timers while RunUntil waits.
        /// </summary>
        private sealed class UiThread : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Current is read at construction, before the constructor replaces it, so Dispose can
            /// put it back.
            /// </summary>
            private readonly SynchronizationContext _previous = Current;
            /// <summary>
            /// CurrentDispatcher returns the dispatcher of the calling thread and creates one if
            /// needed, so UiThread must be built on the test thread.
            /// </summary>
            private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

            public UiThread()
            {
                SetSynchronizationContext(this);
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Post only queues the callback. Nothing posted runs until RunUntil pushes a
                // frame. Send is not overridden, so a Send runs at once on the caller's thread.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);
            }

            public void RunUntil(Func<bool> condition)
            {
                DateTime deadline = DateTime.Now.AddSeconds(10);
                var frame = new DispatcherFrame();
                // The condition is only checked on the 50 ms ticks, so even a condition that is
                // already true returns after about one tick.
                var timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(50)};
                timer.Tick += (sender, e) =>
                {
                    if (condition() || DateTime.Now > deadline)
                    {
                        timer.Stop();
                        // Clearing Continue ends the PushFrame loop below.
                        frame.Continue = false;
                    }
                };
                timer.Start();
                // PushFrame runs a nested loop that handles posted callbacks and timers. It
                // returns on success or at the deadline alike.
                Dispatcher.PushFrame(frame);
            }

            public void Dispose()
            {
                // Restores the context that was current when this UiThread was built.
                SetSynchronizationContext(_previous);
            }
        }
    }
}
