/*
 * Provides a static log for the license service that forwards every entry to a shared logger and
 * optionally echoes it to the console. The static constructor creates that logger under the common
 * application data folder in SYSAFEN\VP License Service\service_logs. It then applies the
 * LoggingLevel value from the HKLM registry key, if present, before any Log method writes.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    /// <summary>
    /// The log of the license service, written into the service's own folder at the level of its
    /// LoggingLevel registry value.
    /// </summary>
    public static class LogService
    {
        static LogService()
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logFolderPath = Path.Combine(appDataFolder, "SYSAFEN", "VP License Service", "service_logs");
            // The logger is created before the registry is read, so that the read itself can be
            // logged.
            logger = new SYSAFEN.Licensing.Shared.Services.LogService(logFolderPath, "svc_", -1);

            string loggingLevel = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SYSAFEN\\VP License Service", "LoggingLevel", null);
            logger.LogDebug($"LogService.ctor => Logging level read from registry: {loggingLevel}", true, true);
            if (loggingLevel != null)
            {
                // Parsing ignores case, so "debug" matches Debug, and numeric strings parse as
                // well; a missing or unknown name leaves the logger's default level in place.
                if (Enum.TryParse<SYSAFEN.Licensing.Shared.Services.LogService.LogLevels>(loggingLevel, true, out var logLevel))
                    logger.LogLevel = logLevel;
            }

            // This runs after the level is applied, so it reports the effective level.
            LogInfo($"Logger started. Logging level: {logger.LogLevel}.");
        }

        public static void LogDebug(string message, bool withTimeStamp = true, bool important = false, bool writeToConsole = false)
        {
            logger.LogDebug(message, withTimeStamp, important);
            WriteToConsole(message, SYSAFEN.Licensing.Shared.Services.LogService.LogLevels.Debug, important, writeToConsole);
        }

        public static void LogInfo(string message, bool withTimeStamp = true, bool important = false, bool writeToConsole = false)
        {
            logger.LogInfo(message, withTimeStamp, important);
            WriteToConsole(message, SYSAFEN.Licensing.Shared.Services.LogService.LogLevels.Info, important, writeToConsole);
        }

        public static void LogError(string message, bool withTimeStamp = true, bool important = false, bool writeToConsole = false)
        {
            logger.LogError(message, withTimeStamp, important);
            WriteToConsole(message, SYSAFEN.Licensing.Shared.Services.LogService.LogLevels.Error, important, writeToConsole);
        }

        public static void LogError(Exception e, bool withTimeStamp = true, bool important = false, bool writeToConsole = false)
        {
            logger.LogError(e, withTimeStamp, important);
            // Only the outer message reaches the console, not the inner exception; callers that
            // wrap an exception therefore show just their wrapper text.
            WriteToConsole(e.Message, SYSAFEN.Licensing.Shared.Services.LogService.LogLevels.Error, important, writeToConsole);
        }

        // The console gets the same entries as the log file.
        private static void WriteToConsole(string message, SYSAFEN.Licensing.Shared.Services.LogService.LogLevels level, bool important, bool writeToConsole)
        {
            // Output needs writeToConsole, and then either important or a current level at or
            // above the entry's level, compared by enum value.
            if (writeToConsole && (important || logger.LogLevel >= level))
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Assigned only in the static constructor; every Log method depends on it.
        /// </summary>
        private static SYSAFEN.Licensing.Shared.Services.LogService logger;
    }
}
