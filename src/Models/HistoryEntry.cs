using System;

namespace ReSI.Models
{
    /// <summary>
    /// One finished session as kept in ReSI-History.csv: who connected, why, where, and when.
    /// HistoryCsv reads and writes it with CsvHelper, which maps the public properties by name.
    /// </summary>
    public class HistoryEntry
    {
        public string Who { get; set; }

        public string Why { get; set; }

        public string Where { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Derived from the two times, so it is written to the CSV but never read back from it;
        /// null while either time is missing.
        /// </summary>
        public TimeSpan? Duration
        {
            get { return EndTime - StartTime; }
        }
    }
}
