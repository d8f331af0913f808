/*
 * Gives the Manager one static logger. The first use of any member runs the static constructor,
 * which creates the shared logger in the common application data folder and applies a level read
 * from the registry. Every Log method then passes its arguments unchanged to that logger.
 */
using System;
using System.IO;
using SYSAFEN.Licensing.Shared.Services;

namespace SYSAFEN.Licensing.Manager.Services
{
    public static class LogService
    {
        static LogService()
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logFolderPath = Path.Combine(appDataFolder, "SYSAFEN", "DALMELIO License Manager", "manager_logs");
            logger = new SYSAFEN.Licensing.Shared.Services.LogService(logFolderPath, "mgr_", -1);

            string loggingLevel = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SYSAFEN\\DALMELIO License Manager", "LoggingLevel", null);
            // Written before any level is applied, with both the timestamp and important flags
            // set, so the raw registry text is recorded, including a null.
            logger.LogDebug($"LogService.ctor => Logging level read from registry: {loggingLevel}", true, true);
            // When the value is missing, or TryParse cannot match it to a LogLevels member (case
            // is ignored, so "debug" matches Debug), the logger keeps the level it was created
            // with.
            if (loggingLevel != null)
            {
                if (Enum.TryParse<SYSAFEN.Licensing.Shared.Services.LogService.LogLevels>(loggingLevel, true, out var logLevel))
                    logger.LogLevel = logLevel;
            }

            // This goes through the class's own LogInfo, which works here because the logger field
            // has already been assigned above.
            LogInfo($"Logger started. Logging level: {logger.LogLevel}.");
        }

        public static void LogDebug(string message, bool withTimeStamp = true, bool important = false)
        {
            logger.LogDebug(message, withTimeStamp, important);
        }

        public static void LogInfo(string message, bool withTimeStamp = true, bool important = false)
        {
            logger.LogInfo(message, withTimeStamp, important);
        }

        public static void LogWarning(string message, bool withTimeStamp = true, bool important = false)
        {
            logger.LogWarning(message, withTimeStamp, important);
        }

        public static void LogError(string message, bool withTimeStamp = true, bool important = false)
        {
            logger.LogError(message, withTimeStamp, important);
        }
        public static void LogError(Exception e, bool withTimeStamp = true, bool important = false)
        {
            logger.LogError(e, withTimeStamp, important);
        }

        private static SYSAFEN.Licensing.Shared.Services.LogService logger;
    }
}
