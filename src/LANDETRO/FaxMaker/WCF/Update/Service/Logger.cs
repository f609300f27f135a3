using LANDETRO.Common.Logging;
using LANDETRO.FaxMaker.Logging;
using LANDETRO.FaxMaker.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace LANDETRO.FaxMaker.WCF.Update.Service
{
    /// <summary>
    /// Class defining the logger for Update Service
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Logger name
        /// </summary>
        public static string LoggerName = "LANDETRO FaxMaker Updates";
        /// <summary>
        /// EventLog Logger object instance
        /// </summary>
        public static EventLogger Instance { get; set; }
        /// <summary>
        /// FaxMaker File Logger interface
        /// </summary>
        public static IFaxMakerLogger FileLogger { get; set; }

        /// <summary>
        /// Runs on first use of Logger; if the event logger cannot be obtained, the type
        /// initializer throws and every later use of Logger fails with a
        /// TypeInitializationException.
        /// </summary>
        static Logger()
        {
            Instance = FaxMakerLogManager.GetLogger(LoggerName) as EventLogger;
            FileLogger = FaxMakerLogManager.GetFileLogger("WCF.Update.Service");

            // Only the event logger is checked; a null FileLogger is not caught here and surfaces
            // later at its first call.
            if (Instance == null)
                throw new LoggerInitializationFailedException(LoggerName);
        }

        /// <summary>
        /// Helper method to log information on update configuration
        /// </summary>
        /// <param name="title">The main message title</param>
        /// <param name="affectedUpdates">The updates involved</param>
        public static void LogUpdateEvent(string title, IEnumerable<UpdateDefinition> affectedUpdates)
        {
            // The update list is written as indented JSON under a blank line, e.g. "title", empty
            // line, "Updates:", then the array.
            Instance.Log(new EventLogEntry
            {
                Details = string.Format("{0}{1}{1}Updates:{1}{2}",
                                        title,
                                        System.Environment.NewLine,
                                        JsonConvert.SerializeObject(affectedUpdates, Formatting.Indented)),
                Component = LoggerName,
                LogType = EventLogEntryType.Information,
                Severity = EventLogEntry.LogSeverity.Verbose
            });
        }
    }
}
