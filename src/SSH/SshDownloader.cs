/*
 * Runs a remote command over the connection's SSH client and streams its standard output either
 * into a local file or into a string, reporting progress and the outcome through events. A
 * download starts the command with BeginExecute, then chains asynchronous reads. Each Callback
 * handles one buffer, writes it out and issues the next read until the command has finished with
 * nothing buffered, Cancel was called, the connection is lost or the time limit passes. Meanwhile
 * a one-second DispatcherTimer turns byte counters, shared with the read callbacks under a lock,
 * into size, speed and percentage. Every end of a download raises Completed, and most failures
 * raise ExceptionOccured before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using ReSI.Models;
using ReSI_Resources.Properties;
using Renci.SshNet;
using Renci.SshNet.Common;
using Settings = ReSI.Properties.Settings;

namespace ReSI.SSH
{
    internal class SshDownloader : NotifyModel
    {
        public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);

        /// <summary>
        /// Size of the read buffer, 64 KiB, so one read delivers at most this many bytes.
        /// </summary>
        private const int Buffersize = 65536;
        private readonly SshConnection _connection;
        private readonly string _destination;
        private readonly string _source;
        /// <summary>
        /// Set by Cancel and read by the read callback, which stops at its next pass.
        /// </summary>
        private bool _canceltoken;
        /// <summary>
        /// Bytes read since the last timer tick; the tick turns it into Speed and resets it to
        /// zero.
        /// </summary>
        private int _currentreadbytes;
        private int _downloadedPercentage;
        private ulong? _downloadedSize;
        private ulong? _filesize;
        private DispatcherTimer _dispatcherTimer;
        /// <summary>
        /// Makes counter updates in the read callback exclusive with the timer tick, since the two
        /// can run on different threads.
        /// </summary>
        private object _lockObject;
        private double? _speed;
        private DateTime _startDateTime;
        private Stopwatch _stopwatch;
        /// <summary>
        /// Bytes read since the download started; copied into DownloadedSize on each tick.
        /// </summary>
        private ulong? _totalreadbytes;
        /// <summary>
        /// Set only by the string download; the file download writes raw bytes and never uses it.
        /// </summary>
        private Decoder _decoder;
        /// <summary>
        /// Total time limit for a download, measured from its start; null means no limit.
        /// </summary>
        private TimeSpan? _timeOut;

        /// <summary>
        /// Expected size in bytes, if known; without it the percentage stays unchanged until
        /// completion sets it to 100.
        /// </summary>
        public ulong? FileSize
        {
            get { return _filesize; }
            set { Set(ref _filesize, value); }
        }

        public ulong? DownloadedSize
        {
            get { return _downloadedSize; }
            set { Set(ref _downloadedSize, value); }
        }

        public int DownloadedPercentage
        {
            get { return _downloadedPercentage; }
            set { Set(ref _downloadedPercentage, value); }
        }

        public double? Speed
        {
            get { return _speed; }
            set { Set(ref _speed, value); }
        }

        /// <summary>
        /// Leaves the destination unset, so this instance is meant for the string downloads.
        /// </summary>
        public SshDownloader(SshConnection connection, string source)
        {
            _connection = connection;
            _source = source;
            FileSize = null;

            Init();
        }

        public SshDownloader(SshConnection connection, string source, string destination)
        {
            _connection = connection;
            _source = source;
            _destination = destination;
            FileSize = null;

            Init();
        }

        /// <summary>
        /// A known file size lets the timer tick compute DownloadedPercentage.
        /// </summary>
        public SshDownloader(SshConnection connection, string source, string destination, ulong? filesize)
        {
            _connection = connection;
            _source = source;
            _destination = destination;
            FileSize = filesize;

            Init();
        }

        /// <summary>
        /// Shared by all constructors. The DispatcherTimer belongs to the dispatcher of the
        /// constructing thread, so its ticks run there, and only while that thread processes its
        /// dispatcher queue.
        /// </summary>
        private void Init()
        {
            _currentreadbytes = 0;
            _totalreadbytes = 0;

            _stopwatch = new Stopwatch();
            _lockObject = new object();

            _dispatcherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;

            // The setting is read as minutes: 5 gives a five-minute limit, while 0 or a negative
            // value leaves _timeOut null and CheckTimeOut never fails.
            var timeout = Settings.Default.SshCommandTimeout;
            if (timeout > 0)
            {
                _timeOut = TimeSpan.FromMinutes(timeout);
            }
        }

        /// <summary>
        /// Downloads content from server and saves it into file asynchronously
        /// </summary>
        public void DownloadAsync()
        {
            try
            {
                Logging.Debug($"DownloadAsync: {_source}");

                // Checked before any file is touched, so an unconnected client leaves an existing
                // destination file as it was.
                if (!_connection.SshClient.IsConnected)
                {
                    var exception = new SshException("Client not connected");

                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(1));
                    return;
                }

                // Deleting first matters because OpenOrCreate does not truncate; an older, longer
                // file would otherwise keep its trailing bytes.
                if (File.Exists(_destination))
                {
                    File.Delete(_destination);
                }

                // The stream and writer stay open after this method returns; they travel in
                // AsyncStatus and are closed by CleanUp.
                var fileStream = new FileStream(_destination, FileMode.OpenOrCreate, FileAccess.Write);
                var binaryWriter = new BinaryWriter(fileStream);

                // The command starts only after the destination is open, so a destination that
                // cannot be opened leaves no command running.
                var command = _connection.SshClient.CreateCommand(_source);
                var asyncCommand = command.BeginExecute();
                var buffer = new byte[Buffersize];

                // Timer, stopwatch and start time are reset for each download; the start time is
                // what CheckTimeOut measures against.
                _dispatcherTimer.Start();
                _stopwatch.Reset();
                _stopwatch.Start();

                _startDateTime = DateTime.Now;

                // Only the first read is issued here. ReadFromStream issues each later one, so
                // this method returns at once while the download continues on the callbacks.
                command.OutputStream.BeginRead(buffer, 0, buffer.Length, Callback,
                    new AsyncStatus(buffer, binaryWriter, command.OutputStream, fileStream, command, asyncCommand));
            }
            catch (ObjectDisposedException exception)
            {
                // A disposed object, such as a client torn down with its connection, ends the
                // download as a completion with exit code 0 and no ExceptionOccured.
                Logging.Debug(exception);

                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception exception)
            {
                // Any other failure is reported twice: ExceptionOccured with the exception, then
                // Completed with exit code 1.
                RaiseExceptionOccured(exception);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// Downloads stdout from server and returns it as string
        /// </summary>
        /// <param name="stringvalue">Returns stdout from server</param>
        public void Download(out StringBuilder stringvalue)
        {
            Logging.Debug($"DownloadToString: {_source}");
            // The builder is handed back at once but filled later by the read callbacks, so it is
            // complete only after Completed has been raised.
            stringvalue = new StringBuilder();

            try
            {
                if (!_connection.SshClient.IsConnected)
                {
                    var exception = new SshException("Client not connected");

                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(1));
                    return;
                }

                var command = _connection.SshClient.CreateCommand(_source);
                var asyncCommand = command.BeginExecute();
                var buffer = new byte[Buffersize];
                var stringWriter = new StringWriter(stringvalue);
                // A fresh decoder for each download means no bytes left over from an earlier
                // string download reach this one.
                _decoder = _connection.SshClient.ConnectionInfo.Encoding.GetDecoder();

                _dispatcherTimer.Start();
                _stopwatch.Reset();
                _stopwatch.Start();

                _startDateTime = DateTime.Now;

                // Passes the StringWriter form of AsyncStatus, so ReadFromStream decodes text
                // instead of writing bytes.
                command.OutputStream.BeginRead(buffer, 0, buffer.Length, Callback,
                    new AsyncStatus(buffer, stringWriter, command.OutputStream, command, asyncCommand));
            }
            catch (ObjectDisposedException exception)
            {
                Logging.Debug(exception);

                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception exception)
            {
                RaiseExceptionOccured(exception);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        ///     Downloads stdout from server and returns it as string
        /// </summary>
        /// <returns>stdout from server</returns>
        public string DownloadBlocking()
        {
            // Both handlers below set these from the callback thread while this method polls them.
            var done = false;
            var error = false;

            // These handlers are removed again once the download is done, so calling this
            // method twice on one instance does not stack them.
            DownloadEventHandler completed = (sender, args) =>
            {
                Logging.Debug("DownloadBlocking Completed");
                done = true;
                // A cancelled download completes with exit code 0, so it counts as success here
                // and returns whatever text had arrived.
                error = args.ExitCode != 0;
            };
            Completed += completed;

            DownloadEventHandler exceptionOccured = (sender, args) =>
            {
                Logging.Debug("DownloadBlocking ExceptionOccured");

                done = true;
                error = true;
            };
            ExceptionOccured += exceptionOccured;

            StringBuilder str;
            Download(out str);

            try
            {
                // Polls every 100 ms. The loop also ends when the client disconnects; error then
                // keeps its value so far, and the text read up to that point is returned.
                while (!done && _connection.SshClient.IsConnected)
                {
                    Logging.Debug("Waiting for done: " + _source);
                    Thread.Sleep(100);
                }
            }
            catch (ObjectDisposedException)
            {
                // Reading IsConnected on a disposed client lands here and makes the result empty.
                error = true;
            }
            Completed -= completed;
            ExceptionOccured -= exceptionOccured;

            // Any failure returns an empty string rather than partial output.
            return !error ? str.ToString() : "";
        }

        /// <summary>
        ///     Downloads stdout from server
        /// </summary>
        public void Download()
        {
            // Starts a string download and discards the builder, so results are visible only
            // through the events.
            StringBuilder str;
            Download(out str);
        }

        /// <summary>
        /// Publishes progress once a second during a download. Example: 32768 bytes read in 500 ms
        /// since the last tick give Speed 65536 bytes per second, and 50,000 of 200,000 bytes give
        /// DownloadedPercentage 25.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            lock (_lockObject)
            {
                DownloadedSize = _totalreadbytes;

                // Skips the speed update when no time has passed, which avoids dividing by zero.
                if (_stopwatch.ElapsedMilliseconds != 0)
                {
                    Speed = Math.Floor(_currentreadbytes * 1000.0d / _stopwatch.ElapsedMilliseconds);
                }

                if (FileSize.HasValue)
                {
                    if (FileSize.Value != 0 && _totalreadbytes.HasValue)
                    {
                        DownloadedPercentage = (int)(_totalreadbytes.Value * 100.0d / FileSize.Value);
                    }
                }

                // The counter and stopwatch restart together, so the next Speed covers just the
                // next interval.
                _currentreadbytes = 0;

                _stopwatch.Reset();
                _stopwatch.Start();

                RaiseProgressChanged(new DownloadEventArgs(0));
            }
        }

        /// <summary>
        /// Wraps ReadFromStream so that an exception escaping it, for example one thrown by a
        /// Completed handler called from its catch blocks, still reaches ExceptionOccured.
        /// </summary>
        private void Callback(IAsyncResult ar)
        {
            try
            {
                ReadFromStream(ar);
            }
            catch (Exception exception)
            {
                RaiseExceptionOccured(exception);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// Handles one finished read and decides the next step: end the download, or issue the next
        /// read with the same status. Guards run first, in this order: missing state, lost
        /// connection, time limit. Each reports exit code 1, and the last two clean up first.
        /// </summary>
        private void ReadFromStream(IAsyncResult ar)
        {
            var status = ar.AsyncState as AsyncStatus;

            try
            {
                if (status == null)
                {
                    var exception = new SshException("Async status is null");

                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                if (!_connection.SshClient.IsConnected)
                {
                    CleanUp(status);

                    var exception = new SshException("Client not connected");

                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                if (!CheckTimeOut())
                {
                    CleanUp(status);

                    var exception = new SshException("TimedOut");

                    RaiseExceptionOccured(exception);
                    RaiseCompleted(new DownloadEventArgs(exception, 1));
                    return;
                }

                // EndRead returns the byte count; 0 skips writing but still runs the completion
                // checks below.
                var readbytes = status.Stream.EndRead(ar);
                if (readbytes != 0)
                {
                    lock (_lockObject)
                    {
                        // Both counters change under the lock, so a timer tick never sees one
                        // updated without the other.
                        _totalreadbytes = _totalreadbytes + (ulong)readbytes;
                        _currentreadbytes += readbytes;
                    }

                    // Only the bytes actually read are copied and written, never the rest of the
                    // buffer.
                    var goodbytes = new byte[readbytes];
                    Array.Copy(status.ByteArray, goodbytes, readbytes);

                    // Exactly one output is set per download: Writer with FileStream for files, or
                    // StringWriter for strings. The others are null.
                    if (status.Writer != null)
                    {
                        status.Writer.Write(goodbytes);
                        status.Writer.Flush();
                    }

                    if (status.FileStream != null)
                    {
                        status.FileStream.Flush();
                    }

                    if (status.StringWriter != null)
                    {
                        // Decoding uses the connection's encoding. The decoder keeps the start of
                        // a multi-byte character split across two reads until the rest arrives.
                        var chars = new char[_decoder.GetCharCount(goodbytes, 0, readbytes)];
                        _decoder.GetChars(goodbytes, 0, readbytes, chars, 0);
                        status.StringWriter.Write(chars);
                        status.StringWriter.Flush();
                    }
                }

                // The buffer is zeroed before it is handed to the next read.
                Array.Clear(status.ByteArray, 0, status.ByteArray.Length);

                // Finished or cancelled: if nothing more is buffered the download ends here,
                // otherwise the remaining output is still read.
                if (status.CommandAsyncResult.IsCompleted || _canceltoken)
                {
                    // Length serves as the amount of output waiting in the command's stream.
                    // Example: the command exits with 3000 bytes still buffered, so this is false
                    // and another read drains them before completion.
                    if (status.Stream.Length == 0)
                    {
                        Logging.Debug($"Completed '{status.Command.CommandText}' (Cancel: {_canceltoken}) (ExitCode: {status.Command.ExitStatus}): StdOut: '{(status.Command.Result)}' StdErr: '{status.Command.Error}'");

                        CleanUp(status);

                        // Completed carries the command's own exit status, so a failing remote
                        // command reports failure without ExceptionOccured.
                        RaiseCompleted(new DownloadEventArgs(status.Command.ExitStatus));

                        // The detailed error log is written after the event handlers have run.
                        if (status.Command.ExitStatus != 0)
                        {
                            Logging.Error(string.Format(Resources.CommandError, status.Command.CommandText,
                                status.Command.ExitStatus, status.Command.Error.Trim(), status.Command.Result.Trim()));
                        }
                    }
                    else
                    {
                        // Data already buffered makes this condition false from the start, so the
                        // next read follows without waiting.
                        while (status.Stream.Length == 0 && _connection.SshClient.IsConnected && !_canceltoken &&
                               !status.CommandAsyncResult.IsCompleted)
                        {
                            Logging.Debug("Waiting for Data...");

                            if (!CheckTimeOut())
                            {
                                CleanUp(status);

                                var exception = new SshException("TimedOut");

                                RaiseExceptionOccured(exception);
                                RaiseCompleted(new DownloadEventArgs(exception, 1));
                                return;
                            }

                            Thread.Sleep(200);
                        }

                        // A cancel ends with exit code 0 plus a Cancelled exception, so
                        // RaiseCompleted leaves DownloadedSize and Speed as they were.
                        if (_canceltoken)
                        {
                            Logging.Debug("Cancelled: " + _canceltoken);
                            
                            CleanUp(status);

                            RaiseCompleted(new DownloadEventArgs(new SshException("Cancelled"), 0));
                        }
                        else
                        {
                            // Chains the next read with the same buffer and status; the download
                            // continues in the next Callback.
                            status.Stream.BeginRead(status.ByteArray, 0, status.ByteArray.Length, Callback, status);
                        }
                    }
                }
                else
                {
                    // While the command is still running, this polls every 200 ms until output
                    // arrives, the command finishes, the client disconnects or Cancel is called.
                    // It checks the time limit on each pass, so a silent command stops at the
                    // limit when one is set.
                    while (status.Stream.Length == 0 && _connection.SshClient.IsConnected && !_canceltoken &&
                           !status.CommandAsyncResult.IsCompleted)
                    {
                        Logging.Debug("Waiting for Data...");

                        if (!CheckTimeOut())
                        {
                            CleanUp(status);

                            var exception = new SshException("TimedOut");

                            RaiseExceptionOccured(exception);
                            RaiseCompleted(new DownloadEventArgs(exception, 1));
                            return;
                        }

                        Thread.Sleep(200);
                    }

                    if (_canceltoken)
                    {
                        Logging.Debug("Cancelled: " + _canceltoken);

                        CleanUp(status);

                        RaiseCompleted(new DownloadEventArgs(new SshException("Cancelled"), 0));
                    }
                    else
                    {
                        // Also reached when the wait ended because the command finished or the
                        // client disconnected; the next callback then handles that case.
                        status.Stream.BeginRead(status.ByteArray, 0, status.ByteArray.Length, Callback, status);
                    }
                }
            }
            catch (ObjectDisposedException exception)
            {
                // As in DownloadAsync, disposal ends the download as exit code 0 without
                // ExceptionOccured; CleanUp runs only when the state is known.
                Logging.Debug(exception);

                if (status != null)
                    CleanUp(status);
                RaiseCompleted(new DownloadEventArgs(0));
            }
            catch (Exception exception)
            {
                if (status != null)
                    CleanUp(status);
                RaiseExceptionOccured(exception);
                RaiseCompleted(new DownloadEventArgs(1));
            }
        }

        /// <summary>
        /// Cancels running command
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag. The download stops at the next read callback or polling pass,
            // and Completed is raised from there.
            _canceltoken = true;
        }

        /// <summary>
        /// Returns false once the time since the download began exceeds the limit. Example: with a
        /// 5-minute limit, a check 5 minutes 1 second after the start fails, while one at exactly 5
        /// minutes still passes.
        /// </summary>
        private bool CheckTimeOut()
        {
            // return true if no timeout is set
            if (!_timeOut.HasValue)
            {
                return true;
            }

            var elapsedtime = DateTime.Now.Subtract(_startDateTime);
            Logging.Debug($"Timeout for {_source}: {elapsedtime.CompareTo(_timeOut.Value)}");

            // compare elapsed time with timeout
            return elapsedtime.CompareTo(_timeOut.Value) <= 0;
        }

        /// <summary>
        /// Stops progress reporting, disposes the command and closes the writers. The remote command
        /// is cancelled only if it is still running and the connection is up.
        /// </summary>
        private void CleanUp(AsyncStatus status)
        {
            // Stopping the timer first means no further progress ticks are scheduled after the
            // download ends.
            _dispatcherTimer.Stop();
            _stopwatch.Stop();

            try
            {
                if (_connection.SshClient.IsConnected && !status.CommandAsyncResult.IsCompleted)
                    status.Command.CancelAsync();
            }
            catch (ObjectDisposedException exception)
            {
                // A stopped connection has disposed the client, and its channels with it.
                Logging.Debug(exception);
            }
            // The command is disposed whether or not it was cancelled.
            status.Command.Dispose();

            // Closes whichever outputs this download used, as set up by the matching AsyncStatus
            // constructor.
            if (status.Writer != null)
            {
                status.Writer.Close();
                status.Writer.Dispose();
            }

            if (status.FileStream != null)
            {
                status.FileStream.Close();
                status.FileStream.Dispose();
            }

            if (status.StringWriter != null)
            {
                status.StringWriter.Close();
                status.StringWriter.Dispose();
            }
        }

        /// <summary>
        /// Always reports exit code 1 with the exception. The handler is copied to a local first,
        /// so a listener unsubscribing between the check and the call does not cause a call on
        /// null.
        /// </summary>
        private void RaiseExceptionOccured(Exception exception)
        {
            var handler = ExceptionOccured;

            if (handler != null)
            {
                handler(this, new DownloadEventArgs(exception, 1));
            }
        }

        private void RaiseCompleted(DownloadEventArgs downloadEventArgs)
        {
            var handler = Completed;

            // Set to 100 on every completion, including failures and cancels.
            DownloadedPercentage = 100;

            // Only a plain success sets the size to FileSize and clears Speed; when FileSize is
            // unknown it is null, so DownloadedSize becomes null too.
            if (downloadEventArgs.Exception == null && downloadEventArgs.ExitCode == 0)
            {
                DownloadedSize = FileSize;
                Speed = null;
            }

            if (handler != null)
            {
                handler(this, downloadEventArgs);
            }
        }

        private void RaiseProgressChanged(DownloadEventArgs downloadEventArgs)
        {
            var handler = ProgressChanged;

            if (handler != null)
            {
                handler(this, downloadEventArgs);
            }
        }

        public event DownloadEventHandler ProgressChanged;

        public event DownloadEventHandler Completed;

        public event DownloadEventHandler ExceptionOccured;

        /// <summary>
        /// ExitCode is 0 for success, cancel or disposal, 1 for local failures, or the remote
        /// command's exit status on normal completion. Exception is set on errors and on cancel.
        /// </summary>
        internal class DownloadEventArgs
        {
            public DownloadEventArgs(int exitcode)
            {
                ExitCode = exitcode;
            }

            public DownloadEventArgs(Exception exception, int exitcode)
            {
                Exception = exception;
                ExitCode = exitcode;
            }

            public Exception Exception { get; private set; }

            public int ExitCode { get; private set; }
        }

        /// <summary>
        /// Per-download state carried through BeginRead's state argument, so every callback in the
        /// chain uses the same buffer, outputs and command.
        /// </summary>
        public class AsyncStatus
        {
            public AsyncStatus(byte[] array, BinaryWriter writer, Stream stream, FileStream fileStream, SshCommand command,
                IAsyncResult commandAsyncResult)
            {
                ByteArray = array;
                Writer = writer;
                Stream = stream;
                FileStream = fileStream;
                Command = command;
                CommandAsyncResult = commandAsyncResult;
            }

            public AsyncStatus(byte[] array, StringWriter writer, Stream stream, SshCommand command,
                IAsyncResult commandAsyncResult)
            {
                ByteArray = array;
                StringWriter = writer;
                Stream = stream;
                Command = command;
                CommandAsyncResult = commandAsyncResult;
            }

            public byte[] ByteArray { get; set; }

            public FileStream FileStream { get; set; }

            public BinaryWriter Writer { get; set; }

            public Stream Stream { get; set; }

            public SshCommand Command { get; set; }

            public IAsyncResult CommandAsyncResult { get; set; }

            public StringWriter StringWriter { get; set; }
        }
    }
}
