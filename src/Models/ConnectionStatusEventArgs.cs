using System;

namespace ReSI.Models
{
    /// <summary>
    /// The end (or, for a site session, the change) of a connection, with what the history
    /// records: who, why, and when.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(Role role, string reason, DateTime? startTime, DateTime? endTime)
        {
            Role = role;
            Reason = reason;
            StartTime = startTime;
            EndTime = endTime;
        }

        public Role Role { get; private set; }

        public string Reason { get; private set; }

        public DateTime? StartTime { get; private set; }

        public DateTime? EndTime { get; private set; }
    }
}
