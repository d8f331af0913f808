/*
 * Validates a license against this machine. It must be Activated, bound to the machine ID reported
 * by MachineIdService and, unless told otherwise, within its expiration date plus one day of grace
 * in UTC. IsValidLicense is the shared check. IsValidLicenseForApp adds an application ID match.
 * HasLicenseExpired runs the status and machine checks first, so an invalid license is also
 * reported as expired. Each step logs its outcome.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using SYSAFEN.Licensing.Shared;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using SYSAFEN.Licensing.ServiceLib.Services;

namespace SYSAFEN.Licensing.ServiceLib.Models
{
	internal class LicenseModel
    {
        private static readonly TimeSpan oneDayOffset = new TimeSpan(1, 0, 0, 0);

        internal static bool IsValidLicenseForApp(License license, Guid appGuid)
        {
            // The && short-circuits, so a null license throws ArgumentNullException inside
            // IsValidLicense before ApplicationId is read.
            return IsValidLicense(license, ignoreExpirationDate: false) && license.ApplicationId == appGuid;
        }

        internal static bool HasLicenseExpired(License license)
        {
            // Expiration is skipped here and checked separately below, so the log tells a bad
            // license apart from a merely expired one; both return true.
            if (!IsValidLicense(license, ignoreExpirationDate: true))
            {
                LogService.LogError("HasLicenseExpired => Invalid license.", writeToConsole: true);
                return true;
            }

            var isValid = IsValidLicenseExpirationDate(license);

            if (isValid)
            {
                LogService.LogInfo("HasLicenseExpired => License has valid expiration date.", writeToConsole: true);
                return false;
            }
            else
            {
                LogService.LogError("HasLicenseExpired => Invalid license expiration date.", writeToConsole: true);
            }

            return true;
        }

        internal static bool IsValidLicense(License license, bool ignoreExpirationDate)
        {
            if (license == null)
            {
                throw new ArgumentNullException(nameof(license));
            }

            LogService.LogInfo($"IsValidLicense => Validating license {license.Id}.", writeToConsole: true);

            if (license.Status != LicenseStatus.Activated)
            {
                LogService.LogError("IsValidLicense => Invalid license status.", writeToConsole: true);
                return false;
            }

            if (license.MachineId != MachineIdService.GetMachineId())
            {
                LogService.LogError("IsValidLicense => Invalid machine ID in license.", writeToConsole: true);
                return false;
            }

            if (!ignoreExpirationDate && !IsValidLicenseExpirationDate(license))
            {
                LogService.LogError("IsValidLicense => license expired or invalid expiration date in license.", writeToConsole: true);
                return false;
            }

            LogService.LogInfo("IsValidLicense => License valid.", writeToConsole: true);
            return true;
        }

        private static bool IsValidLicenseExpirationDate(License license)
        {
            if (license == null)
            {
                return false;
            }

            // With the one-day grace, a license dated midnight of day 5 is still accepted until
            // midnight of day 6 UTC.
            if (license.ExpirationDate + oneDayOffset < DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }
    }
}
