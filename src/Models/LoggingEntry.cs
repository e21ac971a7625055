using System;

namespace ReSI.Models
{
    /// <summary>
    /// One row of the log pane.
    /// </summary>
    public class LoggingEntry
    {
        public DateTime DateTime { get; set; }

        public LoggingSeverity Severity { get; set; }

        public string Message { get; set; }
    }
}
