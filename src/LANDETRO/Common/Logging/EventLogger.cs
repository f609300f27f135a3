/*
 * Writes an entry's details to the Windows event log under a fixed source name, using the entry's
 * type as the event level and registering the source first when it is missing; a separate
 * exception type reports a logger that could not be set up.
 */
using System;
using System.Diagnostics;

namespace LANDETRO
{
    /// <summary>
    /// An entry for the event log
    /// </summary>
    public class EventLogEntry
    {
        public enum LogSeverity { Verbose }

        public string Details { get; set; }
        public string Component { get; set; }
        public EventLogEntryType LogType { get; set; }
        public LogSeverity Severity { get; set; }
    }
}

namespace LANDETRO.Common.Logging
{
    /// <summary>
    /// Writes entries to the Windows event log under its source
    /// </summary>
    public class EventLogger
    {
        private readonly string source;

        public EventLogger(string source)
        {
            this.source = source;
        }

        public void Log(EventLogEntry entry)
        {
            // The source is checked on every call, and a missing source is registered under the
            // Application log before the write.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");
            EventLog.WriteEntry(source, entry.Details, entry.LogType);
        }
    }

    public class LoggerInitializationFailedException : Exception
    {
        /// <summary>
        /// For the name "Fax", the message reads: Logger 'Fax' could not be initialized.
        /// </summary>
        public LoggerInitializationFailedException(string loggerName)
            : base(string.Format("Logger '{0}' could not be initialized", loggerName))
        {
        }
    }
}
