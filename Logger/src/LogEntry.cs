/*
 * Immutable record of one log line. The local time is captured when the entry is constructed, not
 * when it is displayed or stored.
 */
using System;

namespace Logger
{
    public class LogEntry
    {
        #region Fields
        private DateTime __Date;
        private string __SubSystem;
        private LogSeverity __Severity;
        private string __Message;
        #endregion

        #region Properties

        public DateTime Date { get { return __Date; } }
        public string SubSystem { get { return __SubSystem; } }
        public LogSeverity Severity { get { return __Severity; } }
        public string Message { get { return __Message; } }

        #endregion

        #region Constructor
        public LogEntry(string subSystem,LogSeverity severity, string message)
        {
            // Local time, not UTC. Entries created around a clock change may sort out of order.
            __Date = DateTime.Now;
            __SubSystem = subSystem;
            __Severity = severity;
            __Message = message;
        }
        #endregion
    }
}
