/*
 * Hands out loggers: a new EventLogger on each call, or a file logger for logs/<name>.log under
 * the program's folder. The file logger sends every level through one Write method. Write formats
 * the message, prefixes the local time and the level, and appends a single line per call.
 */
using LANDETRO.Common.Logging;
using LANDETRO.FaxMaker.Common;
using System;
using System.IO;

namespace LANDETRO.FaxMaker.Logging
{
    public interface IFaxMakerLogger
    {
        void Error(object message);
        void ErrorFormat(string format, params object[] args);
        void Info(string format, params object[] args);
        void Debug(string message);
    }

    /// <summary>
    /// Hands out the event logger and the file loggers
    /// </summary>
    public static class FaxMakerLogManager
    {
        public static EventLogger GetLogger(string name)
        {
            return new EventLogger(name);
        }

        public static IFaxMakerLogger GetFileLogger(string name)
        {
            return new FileLogger(Path.Combine(FMDirectory.GetRootDirectory(), "logs", name + ".log"));
        }

        /// <summary>
        /// Appends timestamped lines to a file
        /// </summary>
        private class FileLogger : IFaxMakerLogger
        {
            private readonly string path;

            public FileLogger(string path)
            {
                this.path = path;
                // Creates the logs folder up front, because File.AppendAllText creates a missing
                // file but not a missing folder; an existing folder is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            /// <summary>
            /// The message is passed as an argument to "{0}", so braces inside it are not read as
            /// format items.
            /// </summary>
            public void Error(object message) { Write("ERROR", "{0}", message); }
            public void ErrorFormat(string format, params object[] args) { Write("ERROR", format, args); }
            public void Info(string format, params object[] args) { Write("INFO", format, args); }
            public void Debug(string message) { Write("DEBUG", "{0}", message); }

            private void Write(string level, string format, params object[] args)
            {
                lock (this)
                {
                    // The lock serialises appends made through this instance. Each line holds the
                    // time as year-month-day and hour:minute:second, then the level, then the
                    // text.
                    File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}",
                        DateTime.Now, level, string.Format(format, args), Environment.NewLine));
                }
            }
        }
    }
}
