/*
 * Serves licenses from registry storage through two in-memory caches whose entries live for 600
 * seconds. Licenses returns the cached list, or rebuilds it from storage under a lock. The rebuild
 * keeps only licenses that pass the Activated and machine checks and deletes the rest from
 * storage. Per-license expiry results are cached separately by license ID. Each write or delete
 * goes to RegistryStorageService first and then calls InvalidateCache, so the next read reloads
 * from storage and re-evaluates expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Xml;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib.Models
{
	public class LicenseStoreModel
	{
		private const long cacheLifetimeSeconds = 600;

		/// <summary>
		/// Keyed by the license ID string; holds the boxed bool results of
		/// LicenseModel.HasLicenseExpired.
		/// </summary>
		private static MemoryCache hasLicenseExpiredCache = new MemoryCache("HasLicenseExpired");

		// LOCK
		private static object _lock_Licenses = new object();

		/// <summary>
		/// Call when a new license has been saved in order to be able to use it immediately.
		/// </summary>
		internal static void InvalidateCache()
		{
			MemoryCache.Default.Remove("VP_Licensing_Licenses");
			// DisposeMemoryCache as Dispose indirectly calls removes all
			hasLicenseExpiredCache.Dispose();
			// The field is replaced with a fresh instance because a disposed MemoryCache can no
			// longer be used.
			hasLicenseExpiredCache = new MemoryCache("HasLicenseExpired");
		}

		internal static List<License> Licenses
		{
			get
			{
				lock (_lock_Licenses)
				{
					// The lock serialises rebuilds, so concurrent cache misses do not each scan
					// storage and delete invalid licenses; a later waiter finds the list already
					// cached.
					object value = MemoryCache.Default.Get("VP_Licensing_Licenses");

					if (value != null)
						return (List<License>)value;

					return GetLicensesFromStorage();
				}
			}
		}

		private static List<License> GetLicensesFromStorage()
		{
			List<License> licenses = new List<License>();

			List<Guid> licenseIds = RegistryStorageService.GetAllValidStoredLicensesIds();

			if (licenseIds != null)
			{
				foreach (Guid licenseId in licenseIds)
				{
					XmlNode licenseNode = RegistryStorageService.LoadLicense(licenseId);
					// A null parse result is skipped and that entry stays in storage.
					License license = SYSAFEN.Licensing.Shared.Models.LicenseModel.ParseXml(licenseNode);

					if (license != null)
					{
						// Expiration is ignored here so expired licenses stay listed and can still
						// be reported; only a wrong status or machine ID deletes a license.
						if (LicenseModel.IsValidLicense(license, ignoreExpirationDate: true))
						{
							licenses.Add(license);
						}
						else
						{
							LogService.LogInfo($"Invalid license {license.Id}. It will be removed.", writeToConsole: true);
							RegistryStorageService.DeleteLicense(license);
						}
					}
				}
			}

			// An empty list is cached too, so with no stored licenses storage is not read again
			// for 600 seconds.
			MemoryCache.Default.Set("VP_Licensing_Licenses", licenses, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

			return licenses;
		}

		internal static License GetLicenseForApplication(Guid appGuid)
		{
			// Licenses with Activated status come first; otherwise any license for the app is returned
			// so callers can still report on it.
			var license = Licenses.Where(l => l.ApplicationId == appGuid && l.Status == LicenseStatus.Activated).DefaultIfEmpty(null).First();

			// if no valid license is found, return even invalid one
			if (license == null)
			{
				license = Licenses.Where(l => l.ApplicationId == appGuid).DefaultIfEmpty(null).First();
			}

			return license;
		}

		internal static bool HasLicenseExpired(License license)
		{
			if (license == null)
			{
				throw new ArgumentNullException(nameof(license));
			}


			// A cached result answers repeated checks without re-reading the machine ID until the
			// entry expires or InvalidateCache runs.
			object value = hasLicenseExpiredCache.Get(license.Id.ToString());

			if (value != null)
			{
				return (bool)value;
			}
			else
			{
				var hasLicenseExpired = LicenseModel.HasLicenseExpired(license);
				hasLicenseExpiredCache.Set(license.Id.ToString(), hasLicenseExpired, DateTime.Now.AddSeconds(cacheLifetimeSeconds));
				return hasLicenseExpired;
			}
		}

		internal static bool HasActiveExpiredTimeLimitedLicenseForApp(Guid appGuid)
		{
			License license = GetLicenseForApplication(appGuid);
			if (license != null)
			{
				// Despite the name, this only checks for an Activated trial license and never looks at
				// expiration.
				return license.Status == LicenseStatus.Activated && license.IsTrial;
			}
			return false;
		}

		internal static void SaveLicenseXml(XmlNode licenseNode)
		{
			RegistryStorageService.SaveLicense(licenseNode);
			InvalidateCache();
		}

		internal static bool DeleteLicense(License license)
		{
			var isDeleted = RegistryStorageService.DeleteLicense(license);
			InvalidateCache();
			return isDeleted;
		}

		internal static bool DeleteInvalidLicenses()
		{
			var allDeleted = RegistryStorageService.DeleteInvalidLicenses();
			InvalidateCache();
			return allDeleted;
		}

		internal static LicenseFeature GetLicenseFeature(Guid appGuid, string featureId)
		{
			License license = GetLicenseForApplication(appGuid);

			if (license == null)
			{
				return null;
			}

			// The match ignores case, so "export" finds a feature stored as "EXPORT"; no match
			// returns null.
			return license.Features.Where(f => f.FeatureId.Equals(featureId, StringComparison.InvariantCultureIgnoreCase)).DefaultIfEmpty(null).First();
		}

		internal static bool HasLicenseFeatureExpired(LicenseFeature feature)
		{
			var hasLicenseFeatureExpired = Models.LicenseFeatureModel.HasLicenseFeatureExpired(feature);
			
			return hasLicenseFeatureExpired;
		}

		internal static List<LicenseFeature> GetAvailableAppFeatures(Guid appGuid)
		{
			License license = GetLicenseForApplication(appGuid);
			if (license == null)
			{
				return new List<LicenseFeature>();
			}
			// ToList returns a new list, so callers can change it without touching the cached
			// license.
			return license.Features.ToList();
		}
	}
}
