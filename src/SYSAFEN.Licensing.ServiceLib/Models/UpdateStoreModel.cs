/*
 * Keeps a cached list of product versions known to the update server, together with what is
 * installed locally. On a cache miss, ProductVersions first refreshes registry storage from the
 * server if the last successful download is at least 24 hours old. It then parses each stored
 * update entry and asks a version finder for the product's installed version and installation
 * time. The list is cached for 600 seconds, and GetVersionForProduct looks it up by ID or name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Xml;
using SYSAFEN.Licensing.ServiceLib.ProductVersionFinders;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.ServiceLib.Models
{
    public class UpdateStoreModel
    {
        /// <summary>
        /// A failed server call leaves the timestamp unchanged, so every cache rebuild retries it
        /// until one succeeds.
        /// </summary>
        private static readonly TimeSpan timeBetweenOnlineChecks = new TimeSpan(24, 0, 0);

        private const long cacheLifetimeSeconds = 600;


        // LOCK
        private static object _lock_ProductVersions = new object();

        internal static void InvalidateCache()
        {
            MemoryCache.Default.Remove("VP_Updates_ProductVersions");
        }

        internal static List<ProductVersion> ProductVersions
        {
            get
            {
                lock (_lock_ProductVersions)
                {
                    object value = MemoryCache.Default.Get("VP_Updates_ProductVersions");

                    if (value != null)
                        return (List<ProductVersion>)value;

                    // The rebuild runs under the lock, including any server call, so other readers
                    // wait for it.
                    return GetUpdateInfoFromStorage();
                }
            }
        }

        private static List<ProductVersion> GetUpdateInfoFromStorage()
        {
            if (StoredDataNeedsUpdate())
            {
                RetrieveUpdateInfosFromServer();
            }

            List<ProductVersion> productVersions = new List<ProductVersion>();

            List<string> updateIds = RegistryStorageService.GetAllStoredUpdatesIds();

            if (updateIds != null)
            {
                foreach (string updateId in updateIds)
                {
                    XmlNode updateNode = RegistryStorageService.LoadUpdateInfo(updateId);
                    ProductVersion productVersion = null;
                    // A parse failure is logged and that entry is skipped rather than aborting the
                    // whole list.
                    try
                    {
                        productVersion = ProductVersionModel.ParseXml(updateNode);
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError(ex, writeToConsole: true);
                    }

                    if (productVersion != null)
                    {
                        IProductVersionFinder versionFinder = null;
                        try
                        {
                            versionFinder = ProductVersionFinderFactory.Default.Create(productVersion.ProductName);
                        }
                        catch (UnsupportedProductVersionFinderException ex)
                        {
                            // Log this and continue...
                            LogService.LogError(new Exception("Couldn't find a version finder for " + productVersion.ProductName, ex), writeToConsole: true);
                        }

                        // Without a finder the product is still listed, with InstalledVersion and
                        // InstallationTime not set by this method.
                        if (versionFinder != null)
                        {
                            productVersion.InstalledVersion = versionFinder.GetInstalledVersion();
                            productVersion.InstallationTime = versionFinder.GetInstallationTime();
                        }

                        productVersions.Add(productVersion);
                    }
                }
            }

            MemoryCache.Default.Set("VP_Updates_ProductVersions", productVersions, DateTime.Now.AddSeconds(cacheLifetimeSeconds));

            return productVersions;
        }

        private static bool StoredDataNeedsUpdate()
        {
            // Both sides use local time. A missing or unreadable setting reads as
            // DateTime.MinValue, which forces a refresh. Example: a last fetch at 09:00 yesterday
            // triggers a refresh from 09:00 today.
            return DateTime.Now - Settings.UpdateInfosLastReteivedFromServer >= timeBetweenOnlineChecks;
        }

        internal static bool RetrieveUpdateInfosFromServer()
        {
            OnlineAppUpdatesService svc = new OnlineAppUpdatesService();
            var responseAsXml = svc.ListVersions();

            if (responseAsXml != null)
			{
                // A response without a Response element or result attribute counts as a failure.
                var issuccess = responseAsXml.SelectSingleNode("/Response")?.Attributes["result"]?.Value == "success";

				if (issuccess)
				{
                    // Every ProductVersion element at any depth in the response is saved one at a
                    // time.
                    var productVersionNodes = responseAsXml.SelectNodes("//ProductVersion");
                    foreach (XmlNode productVersionNode in productVersionNodes)
                    {
                        RegistryStorageService.SaveUpdateInfo(productVersionNode);
                    }

                    // The timestamp is set only after all nodes are saved, so a throw while saving
                    // leaves the next rebuild to fetch again.
                    Settings.UpdateInfosLastReteivedFromServer = DateTime.Now;

                    // The cached list is not cleared here, so newly saved entries appear once the
                    // cache entry expires or InvalidateCache is called.
                    return true;
                }
            }

            return false;
        }

        internal static ProductVersion GetVersionForProduct(Guid prodGuid)
        {
            // Both lookups return the first match in stored order, or null if none matches; the
            // name overload compares case-sensitively.
            return ProductVersions.Where(pv => pv.ProductId == prodGuid).DefaultIfEmpty(null).First();
        }

        internal static ProductVersion GetVersionForProduct(string prodName)
        {
            return ProductVersions.Where(pv => pv.ProductName == prodName).DefaultIfEmpty(null).First();
        }
    }
}
