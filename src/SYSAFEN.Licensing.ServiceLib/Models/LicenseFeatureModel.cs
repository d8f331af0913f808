/*
 * Decides whether a license feature counts as expired. A feature stays live only if it exists,
 * carries an expiration date, and that date plus one day of grace is not yet behind the current
 * UTC time. The outcome is logged before it is returned.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using SYSAFEN.Licensing.Shared;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using SYSAFEN.Licensing.ServiceLib.Services;

namespace SYSAFEN.Licensing.ServiceLib.Models
{
	internal class LicenseFeatureModel
    {
        private static readonly TimeSpan oneDayOffset = new TimeSpan(1, 0, 0, 0);

        internal static bool HasLicenseFeatureExpired(LicenseFeature feature)
        {
            var isValid = IsValidLicenseExpirationDate(feature);

            if (isValid)
            {
                LogService.LogInfo($"HasLicenseFeatureExpired => License feature ({feature.FeatureName}) has valid expiration date.", writeToConsole: true);
                return false;
            }
            else
            {
                // The null-conditional is needed here because a null feature reaches this branch.
                LogService.LogInfo($"HasLicenseFeatureExpired => License feature ({feature?.FeatureName}) has invalid expiration date.", writeToConsole: true);
            }

            return true;
        }

        private static bool IsValidLicenseExpirationDate(LicenseFeature feature)
        {
            if (feature == null)
            {
                return false;
            }

            // A null date makes the lifted comparison false, so the HasValue test is what rejects
            // it. Example: a date of 10:00 on day 5 stays valid until 10:00 UTC on day 6.
            if (!feature.ExpirationDate.HasValue || feature.ExpirationDate + oneDayOffset < DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }
    }
}
