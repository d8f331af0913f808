using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.Shared.Services
{
    /// <summary>
    /// A central logging class that manages the log output.
    /// </summary>
    public class LogService
    {
        /// <summary>
        /// The available log levels and their meanings.
        /// </summary>
        public enum LogLevels
        {
            /// <summary>
            /// Disabled logs, no entries will be made.
            /// </summary>
            None = 0,
            /// <summary>
            /// Enable error logs, which are highest priority.
            /// </summary>
            Error = 1,
            /// <summary>
            /// Enable warning logs, which are a bit less important that error logs.
            /// This contains the error logs.
            /// </summary>
            Warning = 2,
            /// <summary>
            /// Enable info logs for all the basic output states.
            /// This contains the error, warning and info logs.
            /// </summary>
            Info = 3,
            /// <summary>
            /// Enable all possible log output (warning, error, info, and debug).
            /// </summary>
            Debug = 4
        };

        // logfile variables
        private readonly string baseLogPath;
        private readonly string baseLogFileName;

        /// <summary>
        /// The current log level
        /// </summary>
        public LogLevels LogLevel = LogLevels.Info;

        // how many log files to keep
        private readonly int maxLogFilesToKeep;
        /// <summary>
        /// Used whenever the constructor receives zero or a negative count, including the default
        /// of -1.
        /// </summary>
        private readonly int defaultMaxLogFilesToKeep = 30;
        /// <summary>
        /// Create a new instance of a log service.
        /// This can be used to write logs into a defined file inside a folder.
        /// </summary>
        /// <param name="logPath">The folder path where logs should be written to.</param>
        /// <param name="baseLogFileName">The base name for the log file.
        /// Creating a new log file will add the current date as suffix, eg.: baseLogFileName + date + .log</param>
        /// <param name="maxLogFilesToKeep">How many log files to keep before deleting old ones</param>
        public LogService(string logPath, string baseLogFileName, int maxLogFilesToKeep = -1)
        {
            // The folder is created before DeleteOldLogs runs, because GetFiles on a missing
            // directory would throw.
            baseLogPath = logPath;
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            this.baseLogFileName = baseLogFileName;
            // Any value of zero or below falls back to 30, so at least one file is always kept; a
            // caller cannot turn pruning off.
            this.maxLogFilesToKeep = maxLogFilesToKeep > 0 ? maxLogFilesToKeep : defaultMaxLogFilesToKeep;

            // Pruning happens only here and when callers invoke DeleteOldLogs; writing a new day's
            // file never triggers it.
            DeleteOldLogs();
        }

        /// <summary>
        /// Create the filename for the log file.
        /// </summary>
        private string licenseLogFileName
        {
            get
            {
                // The name is rebuilt on every access, so a process running past midnight starts a
                // new file without a restart. For base "License" on 5 March 2024 this gives
                // "License20240305".
                var logFile = Path.Combine(baseLogPath, baseLogFileName + DateTime.Now.ToString("yyyyMMdd"));
                // ChangeExtension replaces anything after the last dot, so a base name containing
                // a dot loses its tail. For "app.v" the result is "app.log" rather than
                // "app.v20240305.log".
                return Path.ChangeExtension(logFile, ".log");
            }
        }

        /// <summary>
        /// Delete all old log files that exceed the number of max log files to keep.
        /// </summary>
        public void DeleteOldLogs()
        {
            var directory = new DirectoryInfo(baseLogPath);
            // The pattern matches any file that starts with the base name, so logs of another base
            // that shares this prefix are counted and may be deleted too.
            FileInfo[] files = directory.GetFiles(baseLogFileName + "*.log", SearchOption.TopDirectoryOnly);
            // Newest first by creation time, so every index from maxLogFilesToKeep onward is an
            // older file. For 35 files with 30 kept, indexes 30 to 34 are removed.
            var oldLogFiles = files.OrderByDescending(f => f.CreationTime).ToArray();

            // With no more files than the limit, the loop body never runs.
            for (int i = maxLogFilesToKeep; i < oldLogFiles.Count(); i++)
            {
                // delete old, superfluous log files
                oldLogFiles[i].Delete();
            }
        }


        /// <summary>
        /// Log a debug message. This only gets added if the log level was set to debug.
        /// </summary>
        /// <param name="message">The log output message.</param>
        /// <param name="withTimeStamp">If set to true, prepends the current time to the log output. Default: true</param>
        /// <param name="important">Sets whether this log entry is important and will be written even if the log level would prohibit it. Default: false</param>
        public void LogDebug(string message, bool withTimeStamp = true, bool important = false)
        {
            // The check relies on the numeric enum order None < Error < Warning < Info < Debug;
            // reordering the values changes which messages pass.
            if (!important && LogLevel < LogLevels.Debug)
                return;

            // With withTimeStamp false the line still carries the prefix and colon, for example
            // "[D] : text".
            var timeStamp = withTimeStamp ? DateTime.Now.ToString("HH:mm:ss.ffff (zzz)", CultureInfo.InvariantCulture) : "";
            WriteToLogFile($"[D] {timeStamp}: {message}");
        }

        /// <summary>
        /// Log an info message. Info messages are written at log levels "Info" or higher.
        /// </summary>
        /// <param name="message">The log output message</param>
        /// <param name="withTimeStamp">If set to true, prepends the current time to the log output. Default: true</param>
        /// <param name="important">Sets whether this log entry is important and will be written even if the log level would prohibit it. Default: false</param>
        public void LogInfo(string message, bool withTimeStamp = true, bool important = false)
        {
            if (!important && LogLevel < LogLevels.Info)
                return;

            var timeStamp = withTimeStamp ? DateTime.Now.ToString("HH:mm:ss.ffff (zzz)", CultureInfo.InvariantCulture) : "";
            WriteToLogFile($"[I] {timeStamp}: {message}");
        }

        /// <summary>
        /// Log a warning. Writes a warning at log levels "Warning" or higher.
        /// </summary>
        /// <param name="message">The log output message.</param>
        /// <param name="withTimeStamp">If set to true, prepends the current time to the log output. Default: true</param>
        /// <param name="important">Sets whether this log entry is important and will be written even if the log level would prohibit it. Default: false</param>
        public void LogWarning(string message, bool withTimeStamp = true, bool important = false)
        {
            if (!important && LogLevel < LogLevels.Warning)
                return;

            var timeStamp = withTimeStamp ? DateTime.Now.ToString("HH:mm:ss.ffff (zzz)", CultureInfo.InvariantCulture) : "";
            WriteToLogFile($"[W] {timeStamp}: {message}");
        }

        /// <summary>
        /// Log an error. Writes a string message at log levels "Error" or higher.
        /// </summary>
        /// <param name="message">The log output message.</param>
        /// <param name="withTimeStamp">If set to true, prepends the current time to the log output. Default: true</param>
        /// <param name="important">Sets whether this log entry is important and will be written even if the log level would prohibit it. Default: false</param>
        public void LogError(string message, bool withTimeStamp = true, bool important = false)
        {
            // At LogLevel None, errors are dropped unless important is set.
            if (!important && LogLevel < LogLevels.Error)
                return;

            var timeStamp = withTimeStamp ? DateTime.Now.ToString("HH:mm:ss.ffff (zzz)", CultureInfo.InvariantCulture) : "";
            WriteToLogFile($"[E] {timeStamp}: {message}");
        }

        /// <summary>
        /// Log an error. Writes the given exception object into the log file at log levels "Error" or higher.
        /// </summary>
        /// <param name="e">The exception to write.</param>
        /// <param name="withTimeStamp">If set to true, prepends the current time to the log output. Default: true</param>
        /// <param name="important">Sets whether this log entry is important and will be written even if the log level would prohibit it. Default: false</param>
        public void LogError(Exception e, bool withTimeStamp = true, bool important = false)
        {
            if (!important && LogLevel < LogLevels.Error)
                return;

            var timeStamp = withTimeStamp ? DateTime.Now.ToString("HH:mm:ss.ffff (zzz)", CultureInfo.InvariantCulture) : "";
            WriteToLogFile($"[E] {timeStamp}: {ExceptionExtension.GetExceptionString(e)}");
        }

        // write to the current log file
        private void WriteToLogFile(string message)
        {
            try
            {
                // The file is opened and closed on every call, which keeps no handle between
                // writes, and AppendText creates the file on the first write of the day.
                using (StreamWriter w = File.AppendText(licenseLogFileName))
                {
                    w.WriteLine(message);
                }
            }
            catch
            {
                // Failures are swallowed so logging never throws into the caller; the message goes
                // only to the debug output.
                Debug.WriteLine($"VP License Service could not open {licenseLogFileName} for writing.");
            }
        }
    }
}
