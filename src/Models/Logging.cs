using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using ReSI.ViewModels;

namespace ReSI.Models
{
    /// <summary>
    /// The program's log: every entry at or above the log level goes to the log file (after
    /// Init) and to EntryAdded; errors also to ErrorOccured. Works before Init, without a file.
    /// Called from any thread.
    /// </summary>
    public static class Logging
    {
        public class LoggingEventArgs : EventArgs
        {
            public LoggingSeverity Severity { get; set; }

            public string Message { get; set; }

            public Exception Exception { get; set; }

            public DateTime DateTime { get; set; }

            /// <summary>
            /// Info goes to the status bar, an error to a dialog or a tray balloon.
            /// </summary>
            public bool ShowGui { get; set; }

            /// <summary>
            /// The error dialog is shown before the logging call returns.
            /// </summary>
            public bool IsBlocking { get; set; }
        }

        public static event EventHandler<LoggingEventArgs> EntryAdded;

        public static event EventHandler<LoggingEventArgs> ErrorOccured;

        private static readonly object FileLock = new object();
        private static ILog _log;
        private static LoggingSeverity _level = LoggingSeverity.Info;

        public static string Logfile { get; private set; }

        /// <summary>
        /// Starts the log file ReSI.log in the ReSI folder (the temp folder when read-only).
        /// </summary>
        public static void Init(bool enableFileLogging = false)
        {
            if (!enableFileLogging || _log != null)
                return;
            string folder = AppEnvironment.IsReadOnly() ? Path.GetTempPath() : MainWindowViewModel.ReSIFolder();
            Logfile = Path.Combine(folder, "ReSI.log");
            var layout = new PatternLayout("%date %-5level %message%newline");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = Logfile,
                AppendToFile = true,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 2,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logging).Assembly), appender);
            _log = LogManager.GetLogger(typeof(Logging));
        }

        /// <summary>
        /// Sets the lowest severity that is logged, by name ("Debug", "Info", "Error").
        /// </summary>
        public static void SetLogLevel(string level)
        {
            LoggingSeverity severity;
            if (Enum.TryParse(level, true, out severity))
                _level = severity;
        }

        /// <summary>
        /// An exception among the arguments is also logged as the entry's exception.
        /// </summary>
        public static void Debug(string message, params object[] args)
        {
            Add(LoggingSeverity.Debug, Format(message, args), args.OfType<Exception>().FirstOrDefault(), false, false);
        }

        public static void Debug(Exception ex)
        {
            Add(LoggingSeverity.Debug, ex.Message, ex, false, false);
        }

        public static void Info(string message, params object[] args)
        {
            Add(LoggingSeverity.Info, Format(message, args), args.OfType<Exception>().FirstOrDefault(), true, false);
        }

        public static void Info(Exception ex)
        {
            Add(LoggingSeverity.Info, ex.Message, ex, true, false);
        }

        /// <param name="showGui">show the error to the user</param>
        /// <param name="close">the error ends the application: the dialog blocks until closed</param>
        /// <param name="SkipExistingErrorDialog">no new dialog while one is shown (the window drops those anyway)</param>
        public static void Error(string message, bool showGui = true, bool close = false, bool SkipExistingErrorDialog = false)
        {
            Add(LoggingSeverity.Error, message, null, showGui, close);
        }

        public static void Error(Exception exception, bool showGui = true, bool close = false)
        {
            Add(LoggingSeverity.Error, exception.Message, exception, showGui, close);
        }

        public static void Error(string message, Exception exception, bool showGui = true, bool close = false)
        {
            Add(LoggingSeverity.Error, message, exception, showGui, close);
        }

        /// <summary>
        /// Formats only with arguments, so plain messages may hold braces.
        /// </summary>
        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
                return message;
            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                return message + " " + string.Join(" ", args);
            }
        }

        private static void Add(LoggingSeverity severity, string message, Exception exception, bool showGui, bool isBlocking)
        {
            if (severity < _level)
                return;
            if (_log != null)
            {
                lock (FileLock)
                {
                    switch (severity)
                    {
                        case LoggingSeverity.Debug:
                            _log.Debug(message, exception);
                            break;
                        case LoggingSeverity.Info:
                            _log.Info(message, exception);
                            break;
                        default:
                            _log.Error(message, exception);
                            break;
                    }
                }
            }
            var args = new LoggingEventArgs
            {
                Severity = severity,
                Message = message,
                Exception = exception,
                DateTime = DateTime.Now,
                ShowGui = showGui,
                IsBlocking = isBlocking
            };
            var entryAdded = EntryAdded;
            if (entryAdded != null)
                entryAdded(null, args);
            var errorOccured = ErrorOccured;
            if (severity == LoggingSeverity.Error && errorOccured != null)
                errorOccured(null, args);
        }
    }
}
