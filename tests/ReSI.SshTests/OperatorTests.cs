/*
 * Each test writes operator.json, the JSON state the SSH server fixture answers operator commands
 * from, and then connects an operator. It then drives SshConnection, SshDownloader and the view
 * models, waiting for their asynchronous results with WaitUntil. Tests change the server's side by
 * rewriting that file and then refreshing. Messages raised through Logging.ErrorOccured are
 * collected so tests can check the server's wording. The last region calls SshOperatorShell.Parse
 * directly on XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ReSI.Models;
using ReSI.SSH;
using ReSI.ViewModels;
using Xunit;
using static ReSI.SshTests.SshServerFixture;

namespace ReSI.SshTests
{
    /// <summary>
    /// An operator's connection to the rendezvous server stand-in (stubs/rendezvous, its operator
    /// commands kept in operator.json): the site list, site sessions, logs, recordings, transfers,
    /// access control and recording approval, through SshConnection and the view models as the
    /// operator view and its windows use them.
    /// </summary>
    [Collection("SshServer")]
    public class OperatorTests : IDisposable
    {
        /// <summary>
        /// Unix seconds for 2023-11-14 22:13:20 UTC. Recordings stop and the transfer is dated 600
        /// seconds later, which is why the tests expect 22:23:20 and a ten-minute duration.
        /// </summary>
        private const long Start = 1700000000;
        private readonly SshServerFixture _server;
        private readonly List<SshConnection> _connections = new List<SshConnection>();
        /// <summary>
        /// The logging event may be raised off the test thread, so OnError adds under a lock on
        /// this list.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        public OperatorTests(SshServerFixture server)
        {
            _server = server;
            // These settings live on the shared view model, and other classes may leave them
            // changed. With no proxy and no redirection, Connect goes directly to 127.0.0.1.
            server.ViewModel.MaximumForwardings = 10;
            server.ViewModel.UseProxy = SshProxyTypes.NoProxy;
            server.ViewModel.RedirectionHost = null;
            server.ViewModel.RedirectionPort = null;
            server.WriteStatus("<FBZCONF VERSION=\"7.3\"></FBZCONF>");
            // Several tests rewrite the state file, so every test instance starts from the same
            // state.
            WriteState();
            // The event is static. Removing the handler in Dispose stops finished test instances
            // from collecting later messages.
            Logging.ErrorOccured += OnError;
        }

        public void Dispose()
        {
            Logging.ErrorOccured -= OnError;
            foreach (SshConnection connection in _connections.Where(c => c.IsConnected))
            {
                connection.Stop();
                Wait(connection);
            }
        }

        #region Helpers

        private void OnError(object sender, Logging.LoggingEventArgs e)
        {
            lock (_errors)
                _errors.Add(e.Message);
        }

        /// <summary>
        /// The server's operator state: site 7 "Plant A" with the maintainers alice (3) and bob (4)
        /// and the forwarding 12 "Panel"; a recording r1 and an incomplete one r2; a transfer t1.
        /// </summary>
        private void WriteState(string version = "7.3", string moreSites = "")
        {
            string json = @"{'version': '$V', 'session_seconds': 3600, 'cook_step': 50,
 'fbzs': [{'id': 7, 'name': 'Plant A', 'description': 'Line 1', 'connected': false, 'deadline': null,
   'log': '2023-11-14 22:13:20 session started -r\n',
   'fusers': [{'id': '3', 'name': 'alice', 'connected': false}, {'id': '4', 'name': 'bob', 'connected': false}],
   'forwardings': [{'id': '12', 'name': 'Panel', 'fuserdesc': 'HMI panel', 'port': 5900, 'open': true,
     'recording': true, 'share': 'rw', 'vncport': 5901, 'accesscontrol': true,
     'access': {'3': 'view-only', '4': 'full access'},
     'disclaimer': {'text': 'Recorded.', 'data': 'JVBERi0=', 'mime': 'application/pdf'}}]}$MORE],
 'recordings': [
  {'id': 'r1', 'fbz': 7, 'state': 'complete', 'start': $S, 'stop': $E, 'wsystem': 'HMI01', 'videotype': 'webm',
   'raw': 'FBS 001.000\n', 'video': null, 'progress': 0, 'error': null},
  {'id': 'r2', 'fbz': 7, 'state': 'incomplete', 'start': $E, 'stop': $E, 'wsystem': 'HMI01', 'videotype': 'webm',
   'raw': '', 'video': null, 'progress': 0, 'error': null}],
 'transfers': [{'id': 't1', 'fbz': 7, 'filename': 'in/Bericht \u00e4.txt', 'state': 'done', 'date': $E,
   'operation': 'upload', 'data': 'report\n'}]}";
            // The quotes are swapped before the placeholders are filled, and no inserted value
            // contains a quote. With the default Start, $S becomes 1700000000 and $E becomes
            // 1700000600.
            json = json.Replace('\'', '"').Replace("$V", version).Replace("$MORE", moreSites)
                .Replace("$S", Start.ToString()).Replace("$E", (Start + 600).ToString());
            File.WriteAllText(StateFile, json);
        }

        private string StateFile
        {
            get { return Path.Combine(_server.StateDir, "operator.json"); }
        }

        /// <summary>An operator's rendezvous connection to the server, started and connected.</summary>
        private SshConnection Connect()
        {
            // Uses the fixture's client key. The site ID is 40 plus the number of connections so
            // far, so a second connection in the same test gets 41; RememberedFbz entries are
            // keyed by this ID.
            var op = new Operator {ID = 1, Name = "Olga", Loginname = "root"};
            op.PrivateKey.ClearKey = _server.ClientKey;
            var site = new RendezvousConnection {ID = 40 + _connections.Count, Name = "Box", Operator = op};
            var connection = new SshConnection("127.0.0.1", _server.Port);
            site.SshConnections.Add(connection);
            connection.ParentConnection = site;
            connection.HostKeyVerificationNeeded += (s, e) => e.CanTrust = true;
            _connections.Add(connection);
            connection.Start(op, site, null);
            Wait(connection);
            Assert.True(connection.IsConnected);
            return connection;
        }

        /// <summary>What RecordingsBrowserView.SendCommand does for convert, abort and remove.</summary>
        private static void SendCommand(RecordingsBrowserViewModel vm, string what, Recording recording)
        {
            // The command is the verb and the recording's ID, for example "cook r1". Busy is set
            // before the download and cleared on Completed, just before Refresh. Callers therefore
            // wait for !Busy together with the state they expect.
            var sd = new SshDownloader(vm.SshConnection, string.Format("{0} {1}", what, recording.ID));
            vm.Busy = true;
            sd.Completed += (a, b) =>
                {
                    vm.Busy = false;
                    vm.Refresh();
                };
            sd.Download();
        }

        /// <summary>
        /// Only a unique path under the fixture directory; the file itself is created by the
        /// downloader.
        /// </summary>
        private string TempFile()
        {
            return Path.Combine(_server.Dir, Guid.NewGuid().ToString("N"));
        }

        #endregion

        [Fact]
        public void Connect_ReadsTheSiteListAndTheTimerRefreshesIt()
        {
            SshConnection connection = Connect();

            Assert.Equal(ApiVersion.Version73, connection.ServiceBox.StorageApiVersion);
            FBZ fbz = Assert.Single(connection.ServiceBox.Fbzs);
            Assert.Equal(7, fbz.ID);
            Assert.Equal("Plant A", fbz.Name);
            Assert.False(fbz.IsConnected);
            Assert.Null(fbz.Deadline);
            Assert.Equal(new[] {"alice", "bob"}, fbz.Fusers.Select(f => f.Maintainer.Name));
            SshForwarding panel = Assert.Single(fbz.Forwardings);
            Assert.Equal("12", panel.CenterID);
            Assert.Equal("HMI panel", panel.FuserDescription);
            Assert.True(panel.Recording);
            Assert.Equal("rw", panel.Share);
            Assert.True(panel.AccessControlAvailable);
            // The state holds vncport 5901, yet it reads null while the site has no session; it
            // appears only after the session starts, as the next test shows.
            Assert.Null(panel.VncPort);
            Assert.Equal(new[] {"view-only", "full access"}, panel.AccessControl.Select(f => f.Access));
            // The access list refers to the same Maintainer objects as the site's fusers, matched
            // by the key "3".
            Assert.Same(fbz.Fusers[0].Maintainer, panel.AccessControl[0].Maintainer);

            // Adds site 8 without calling any refresh; only the connection's periodic timer can
            // pick it up.
            WriteState(moreSites: ", {'id': 8, 'name': 'Plant B', 'fusers': [], 'forwardings': []}".Replace('\'', '"'));

            WaitUntil(() => connection.ServiceBox.Fbzs.Count == 2);
            // The refresh keeps the existing FBZ object and appends the new one after it.
            Assert.Same(fbz, connection.ServiceBox.Fbzs[0]);
            Assert.Equal("Plant B", connection.ServiceBox.Fbzs[1].Name);
        }

        [Fact]
        public void StartRendezvousConnection_StartsTheSessionWithItsOptions_StopEndsIt()
        {
            SshConnection connection = Connect();
            FBZ fbz = connection.ServiceBox.Fbzs[0];
            var reported = new List<ConnectionStatusEventArgs>();
            // Only events whose sender is this site are kept.
            connection.ConnectionStatusChanged += (s, e) =>
                {
                    if (s == fbz)
                        reported.Add(e);
                };

            // With all three options set, the server's log line records "-r -s -f", which is
            // checked next.
            connection.StartRendezvousConnection(fbz, "repair", true, true, true);

            WaitUntil(() => reported.Count == 1);
            Assert.Equal("repair", reported[0].Reason);
            Assert.Contains("session started -r -s -f", File.ReadAllText(StateFile));
            // Connected and Deadline arrive through a later parse than the status event, so they
            // are waited for separately.
            WaitUntil(() => fbz.IsConnected && fbz.Deadline != null);
            Assert.Equal(5901u, fbz.Forwardings[0].VncPort);

            connection.StopRendezvousConnection(fbz, "done");

            WaitUntil(() => !fbz.IsConnected && fbz.Deadline == null);
            Assert.Equal("done", reported[1].Reason);
        }

        [Fact]
        public void FbzLogViewModel_ShowsTheSiteLog()
        {
            SshConnection connection = Connect();

            // Construction starts the load itself, and Busy stays true until the log has been
            // read.
            var vm = new FbzLogViewModel(connection, connection.ServiceBox.Fbzs[0]);

            WaitUntil(() => !vm.Busy);
            Assert.Equal("2023-11-14 22:13:20 session started -r\n", vm.LogData);
        }

        [Fact]
        public void RecordingsBrowser_ListsCompleteRecordings_AndDownloadsTheRawFile()
        {
            SshConnection connection = Connect();

            var vm = new RecordingsBrowserViewModel(connection, connection.ServiceBox.Fbzs[0]);

            // Only r1 is listed; r2 has the state "incomplete".
            WaitUntil(() => !vm.Busy && vm.Recordings.Count > 0);
            Recording recording = Assert.Single(vm.Recordings);
            DateTime start = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime();
            // The name is the wsystem value and the local start time in the form
            // HH-mm-ss-dd-MM-yyyy.
            Assert.Equal("HMI01-" + start.ToString("HH-mm-ss-dd-MM-yyyy"), recording.Name);
            Assert.Equal(start.AddMinutes(10), recording.EndTime);
            Assert.Equal(TimeSpan.FromMinutes(10), recording.Duration);
            Assert.Equal(12ul, recording.RawSize);
            // No converted video exists yet, so only the raw file can be fetched.
            Assert.False(recording.IsDownloadable);

            // RecordingsBrowserView.DownloadRaw_OnClick
            string file = TempFile();
            // Passes the destination and the expected size; a finished download leaves Downloader
            // null.
            recording.Downloader = new SshDownloader(connection, "rawfile " + recording.ID, file, recording.RawSize);
            recording.Downloader.DownloadAsync();

            WaitUntil(() => recording.Downloader == null);
            Assert.False(recording.IsDownloading);
            Assert.Equal("FBS 001.000\n", File.ReadAllText(file));
        }

        [Fact]
        public void RecordingsBrowser_ConvertsThenDownloadsTheVideo_AbortsAndRemoves()
        {
            SshConnection connection = Connect();
            var vm = new RecordingsBrowserViewModel(connection, connection.ServiceBox.Fbzs[0]);
            WaitUntil(() => !vm.Busy && vm.Recordings.Count > 0);
            Recording recording = vm.Recordings[0];

            SendCommand(vm, "cook", recording);
            WaitUntil(() => !vm.Busy && recording.IsConverting);
            // Progress reads 50 right after the cook, matching cook_step in the state. One more
            // refresh must show a downloadable video with conversion over.
            Assert.Equal(50, recording.ConvertProgress);
            vm.Refresh();
            WaitUntil(() => !vm.Busy && recording.IsDownloadable);
            Assert.False(recording.IsConverting);

            string file = TempFile();
            // The converted video is fetched with cookedfile; the server sends the same 12 bytes
            // as the raw file.
            recording.Downloader = new SshDownloader(connection, "cookedfile " + recording.ID, file, recording.VideoSize);
            recording.Downloader.DownloadAsync();
            WaitUntil(() => recording.Downloader == null);
            Assert.Equal(12ul, recording.VideoSize);
            Assert.Equal("FBS 001.000\n", File.ReadAllText(file));

            // Resetting the state puts r1 back to complete without a video, so it can be cooked
            // again and then aborted.
            WriteState();
            vm.Refresh();
            WaitUntil(() => !vm.Busy && recording.State == "complete");
            SendCommand(vm, "cook", recording);
            WaitUntil(() => !vm.Busy && recording.IsConverting);
            SendCommand(vm, "abort-cooking", recording);
            WaitUntil(() => !vm.Busy && recording.State == "complete" && !recording.IsConverting);

            SendCommand(vm, "delete", recording);
            // Deleting r1 empties the list, since r2 is never listed.
            WaitUntil(() => !vm.Busy && vm.Recordings.Count == 0);
        }

        [Fact]
        public void FileExchangeHistory_ListsTransfers_DownloadsAndDeletesThem()
        {
            SshConnection connection = Connect();

            var vm = new FileExchangeHistoryViewModel(connection, connection.ServiceBox.Fbzs[0]);

            WaitUntil(() => !vm.Busy && vm.Transfers.Count > 0);
            TransferEntry entry = Assert.Single(vm.Transfers);
            Assert.Equal("in/Bericht ä.txt", entry.Filename);
            // Filename keeps the "in/" directory; UseableFilename has only the last path segment.
            Assert.Equal("Bericht ä.txt", entry.UseableFilename);
            Assert.Equal(7ul, entry.Size);
            Assert.Equal("upload", entry.Operation);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 23, 20, DateTimeKind.Utc).ToLocalTime(), entry.Date);

            // The auto-reload after the transfer's state changed
            File.WriteAllText(StateFile, File.ReadAllText(StateFile).Replace("\"done\"", "\"failed\""));
            vm.Refresh();
            WaitUntil(() => !vm.Busy);
            Assert.Equal("failed", entry.State);

            // FileExchangeHistoryWindow.Download_Click and Remove_Click
            string file = TempFile();
            entry.Downloader = new SshDownloader(connection, "getxfer " + entry.ID, file, entry.Size);
            entry.Downloader.DownloadAsync();
            WaitUntil(() => entry.IsDownloaded);
            Assert.Equal("report\n", File.ReadAllText(file));

            // DownloadBlocking returns only after the command has finished, so the Refresh that
            // follows already sees the removal.
            new SshDownloader(connection, "delete " + entry.ID).DownloadBlocking();
            vm.Refresh();
            WaitUntil(() => !vm.Busy && vm.Transfers.Count == 0);
        }

        [Fact]
        public void Download_ToAFullDisk_FailsAndStopsReportingProgress()
        {
            SshConnection connection = Connect();
            string dir = Path.Combine(_server.Dir, "full");
            Directory.CreateDirectory(dir);
            // A 4 KiB tmpfs filled by the 4096-byte filler leaves no room for the 7-byte transfer.
            // Mounting needs root.
            Run("mount", "-t tmpfs -o size=4k tmpfs " + dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "filler"), new byte[4096]);
                SshDownloader downloader = null;
                // The downloader is constructed on the fixture's UI thread, as it would be from a
                // window.
                _server.OnUiThread(() => downloader = new SshDownloader(connection, "getxfer t1", Path.Combine(dir, "t1"), 7));
                int exitCode = -1, progress = 0;
                downloader.Completed += (s, e) => exitCode = e.ExitCode;
                downloader.ProgressChanged += (s, e) => progress++;

                downloader.DownloadAsync();
                // -1 marks "not completed yet"; the Completed handler replaces it with the real
                // exit code.
                WaitUntil(() => exitCode != -1);
                int reported = progress;
                // The pause gives any late progress events time to arrive; the count must not grow
                // after completion.
                Thread.Sleep(2500);

                Assert.Equal(1, exitCode);
                Assert.Equal(reported, progress);
            }
            finally
            {
                Run("umount", "-l " + dir);
            }
        }

        [Fact]
        public void AccessControl_SwitchesOneMaintainer_AndAllAtOnce()
        {
            SshConnection connection = Connect();
            FBZ fbz = connection.ServiceBox.Fbzs[0];
            SshForwarding panel = fbz.Forwardings[0];
            var vm = new AccessControlViewModel(fbz, panel, connection);
            Fuser alice = panel.AccessControl[0];

            // Alice starts as view-only, so the switch must make her full access both locally and
            // in the server's state.
            vm.SwitchAccess(alice);

            // The operator timer's parse may briefly put back what it read before the switch.
            WaitUntil(() => !vm.Busy && alice.Access == "full access");
            Assert.Contains("\"3\": \"full access\"", File.ReadAllText(StateFile));

            // Sets every maintainer to view-only; bob starts with full access.
            vm.AllRead();

            WaitUntil(() => !vm.Busy && panel.AccessControl.All(f => f.Access == "view-only"));
            // A direct parse reloads from the server, so the second check covers the server's
            // state and not only local values.
            SshOperatorShell.Parse(connection);
            Assert.All(panel.AccessControl, f => Assert.Equal("view-only", f.Access));
        }

        [Fact]
        public void AskRecordingApproval_ReusesAnApprovalWhoseDisclaimerChecksumMatches()
        {
            SshConnection connection = Connect();
            SshForwarding panel = connection.ServiceBox.Fbzs[0].Forwardings[0];
            // The checksum is SHA-256 over the disclaimer's text, data and MIME type joined in
            // that order as UTF-8, in lowercase hex without dashes. It uses the same three values
            // as the disclaimer in the state.
            string checksum = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Recorded.JVBERi0=application/pdf")))
                .Replace("-", "").ToLower();
            var list = connection.ParentConnection.Operator.RememberedRecordingFbzList;
            // A remembered approval is matched on the rendezvous connection's ID and the
            // forwarding's ID "12".
            list.Add(new RememberedFbz {RconId = connection.ParentConnection.ID, ForwardingId = "12", AllowRecording = true, Checksum = checksum});

            Assert.True(panel.AskRecordingApproval(true, connection));

            // The matching approval is used as it is, so no second entry is added.
            Assert.Single(list);
        }

        #region Rules beneath

        [Fact]
        public void StorageParse_UpdatesInPlace_RemovesWhatIsGone_AndReadsMissingElementsAsUnknown()
        {
            var box = new ServiceBox();
            // Parses into a bare ServiceBox with no connection or server. Version 7.3 carries the
            // deadline as Unix seconds.
            SshOperatorShell.Parse(box, XDocument.Parse(
                "<STORAGE VERSION='7.3'><FBZ ID='7'><NAME>A</NAME><CONNECTED>true</CONNECTED><DEADLINE>1700000000</DEADLINE>" +
                "<FUSER ID='3'><NAME>alice</NAME></FUSER>" +
                "<FORWARDING ID='12'><NAME>Panel</NAME><PORT>5900</PORT><FUSER ID='3'><ACCESS>view-only</ACCESS></FUSER><FUSER ID='9'><ACCESS>full access</ACCESS></FUSER></FORWARDING>" +
                "<FORWARDING ID='13'><NAME>Web</NAME><PORT>80</PORT></FORWARDING></FBZ>" +
                "<FBZ ID='8'><NAME>B</NAME></FBZ></STORAGE>"));
            FBZ fbz = box.Fbzs[0];
            SshForwarding panel = fbz.Forwardings[0];

            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime(), fbz.Deadline);
            // Elements that are absent are read as unknown: null for nullable values and false for
            // AccessControlAvailable.
            Assert.Null(fbz.Fusers[0].IsConnected);
            Assert.Null(panel.RemoteStatus);
            Assert.Null(panel.Recording);
            Assert.Null(panel.Share);
            Assert.False(panel.AccessControlAvailable);
            Assert.Equal("Panel", panel.FuserName);
            // A maintainer the site does not list has no name to show and is left out.
            Assert.Equal("3", Assert.Single(panel.AccessControl).CenterID);

            // The second parse leaves out site 8, forwarding 13 and every FUSER element, and uses
            // version 1.0, where the deadline is local text.
            SshOperatorShell.Parse(box, XDocument.Parse(
                "<STORAGE VERSION='1.0'><FBZ ID='7'><NAME>A2</NAME><CONNECTED>false</CONNECTED><DEADLINE>2023-11-14 10:00:00</DEADLINE>" +
                "<FORWARDING ID='12'><NAME>Panel</NAME><PORT>5901</PORT><OPEN>true</OPEN></FORWARDING></FBZ></STORAGE>"));

            Assert.Same(fbz, Assert.Single(box.Fbzs));
            Assert.Same(panel, Assert.Single(fbz.Forwardings));
            Assert.Equal("A2", fbz.Name);
            // The text is taken as a plain local time without conversion; DateTime equality
            // ignores Kind.
            Assert.Equal(new DateTime(2023, 11, 14, 10, 0, 0), fbz.Deadline);
            Assert.Empty(fbz.Fusers);
            Assert.Empty(panel.AccessControl);
            Assert.Equal(5901u, panel.RemotePort);
            Assert.True(panel.RemoteStatus);
        }

        [Fact]
        public void RecordingsAndTransfers_BeforeVersion11_ReadDatesAsLocalText()
        {
            // The older version is written before Connect, so the first parse already uses it.
            WriteState("1.0");
            SshConnection connection = Connect();

            var recordings = new RecordingsBrowserViewModel(connection, connection.ServiceBox.Fbzs[0]);
            var transfers = new FileExchangeHistoryViewModel(connection, connection.ServiceBox.Fbzs[0]);

            WaitUntil(() => recordings.Recordings.Count > 0 && transfers.Transfers.Count > 0);
            DateTime start = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime();
            // The expected values are the same local times as at version 7.3.
            Assert.Equal(start, recordings.Recordings[0].StartTime);
            Assert.Equal(start.AddMinutes(10), transfers.Transfers[0].Date);
        }

        [Fact]
        public void ServerErrors_AreReportedWithTheServersMessage_AndLeaveTheStateAsItWas()
        {
            SshConnection connection = Connect();
            FBZ fbz = connection.ServiceBox.Fbzs[0];
            // The server does not know site 99.
            var unknown = new FBZ {ID = 99, Name = "Gone"};

            var log = new FbzLogViewModel(connection, unknown);
            WaitUntil(() => !log.Busy);
            WaitUntil(() => _errors.Any(e => e.Contains("unknown FBZ 99")));
            // A failed load leaves LogData empty rather than null.
            Assert.Equal("", log.LogData);

            // A forwarding the site does not have: the access stays as it was.
            var vm = new AccessControlViewModel(fbz, new SshForwarding {CenterID = "77", LocalBound = "127.0.0.1"}, connection);
            var alice = new Fuser {CenterID = "3", Access = "view-only"};
            vm.SwitchAccess(alice);
            WaitUntil(() => !vm.Busy);
            WaitUntil(() => _errors.Any(e => e.Contains("unknown forwarding 77")));
            Assert.Equal("view-only", alice.Access);

            // Stopping a site without a session: no status change is reported.
            bool reported = false;
            connection.ConnectionStatusChanged += (s, e) => reported = true;
            // Site 7 has no session, so the server refuses the stop.
            connection.StopRendezvousConnection(fbz, "");
            WaitUntil(() => _errors.Any(e => e.Contains("FBZ 7 is not connected")));
            // A refused stop must not leave the site marked as connecting.
            Assert.False(fbz.IsConnecting);
            Assert.False(reported);
        }

        #endregion
    }
}
