/*
 * Decides whether a newer License Manager version is available, asking the license service no more
 * than once every 24 hours. The time of the last completed check is stored as a string in a
 * machine-wide registry value. LicenseManagerHasUpdate reads that time and calls
 * CheckHasUpdateOnline only when more than 24 hours have passed. CheckHasUpdateOnline compares the
 * online version with the local one and records the new check time.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using SYSAFEN.Licensing.Manager.ViewModels;

namespace SYSAFEN.Licensing.Manager.Services
{
    internal class UpdateCheckService
    {
        private const string LastCheckTimeRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\SYSAFEN\\DALMELIO License Manager\\Settings\\";
        private const string LastCheckTimeRegistryValueName = "LastUpdateCheckTime";

        internal static bool LicenseManagerHasUpdate(out string downloadLink)
        {
            LogService.LogDebug("LicenseManagerHasUpdate");
            DateTime lastCheckTime = GetLastUpdateCheckTime();
            TimeSpan span = DateTime.Now - lastCheckTime;
            // A missing or unreadable time comes back as DateTime.MinValue, so the check runs. For
            // example, a check 30 hours ago gives 30 > 24 and runs again, while one 5 hours ago
            // returns false with no link.
            if(span.TotalHours > 24)
            {
                LogService.LogInfo("Checking for License Manager application update.");
                return CheckHasUpdateOnline(out downloadLink);
            }
            else
            {
                downloadLink = null;
                return false;
            }
        }

        private static bool CheckHasUpdateOnline(out string downloadLink)
        {
            downloadLink = null;
            XmlDocument versionXml = ServiceConnectorService.GetApplicationVersion("LicenseManager");
            
            // The reply counts only if the root Response element has result set to "success"; a
            // null document gives false.
            bool success = versionXml != null && versionXml.SelectSingleNode("/Response")?.Attributes["result"].Value == "success";

            if(!success)
            {
                return false;
            }

            string versionString = versionXml.SelectSingleNode("//Version").Attributes["string"].Value;
            if (Version.TryParse(versionString, out Version onlineVersion))
            {
                Version localVersion = Version.Parse(MainVM.Version);
                downloadLink = versionXml.SelectSingleNode("//DownloadLink").InnerText;
                // The time is written only after the online version parses, so a failed check is
                // tried again on the next call. For example, online 2.1.0 against local 2.0.5
                // returns true.
                SetLastUpdateCheckTime(DateTime.Now);
                return onlineVersion > localVersion;
            }
            else
            {
                LogService.LogDebug($"CheckHasUpdateOnline => There was an error parsing the online version ({versionString})");
                return false;
            }
        }

        private static DateTime GetLastUpdateCheckTime()
        {
            LogService.LogDebug("GetLastUpdateCheckTime");
            // The value is written with DateTime.ToString and read with TryParse, both in the
            // current culture; an absent key or value gives null.
            string lastCheckTimeString = (string)Registry.GetValue(LastCheckTimeRegistryKey, LastCheckTimeRegistryValueName, null);
            if(lastCheckTimeString != null && DateTime.TryParse(lastCheckTimeString, out DateTime checkTime))
            {
                return checkTime;
            }
            else
            {
                return new DateTime();
            }
        }

        private static void SetLastUpdateCheckTime(DateTime time)
        {
            LogService.LogDebug("SetLastUpdateCheckTime");
            Registry.SetValue(LastCheckTimeRegistryKey, LastCheckTimeRegistryValueName, time.ToString(), RegistryValueKind.String);
        }
    }
}
