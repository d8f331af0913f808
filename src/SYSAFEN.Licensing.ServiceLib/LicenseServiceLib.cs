using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using SYSAFEN.Licensing.ServiceLib.Models;
using SYSAFEN.Licensing.ServiceLib.ProductVersionFinders;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib
{
    /// <summary>
    /// The operations of the license service: the licenses stored on this machine, the license
    /// server's store and sign-in, and product versions. The service creates one instance; every
    /// operation is static.
    /// </summary>
    public class LicenseServiceLib
    {
        private static readonly WebLoginService webLoginService;
        private static readonly OnlineStoreService onlineStoreService;

        /// <summary>
        /// Points ServerInfo at the server of the ServerAddress setting before any server call.
        /// </summary>
        static LicenseServiceLib()
        {
            ServerInfo.ServerAddress = (string)RegistryStorageService.GetSetting("ServerAddress", ServerInfo.ServerAddress);
            ServerInfo.Host = new Uri(ServerInfo.ServerAddress).Host;
            LogService.LogInfo($"License server: {ServerInfo.ServerAddress}");

            // One login service for all logins, so its count of failed attempts holds.
            webLoginService = new WebLoginService();
            onlineStoreService = new OnlineStoreService();
        }

        /// <summary>
        /// True when a license of the application is activated on this machine and, unless
        /// ignoreExpirationDate is set, has not expired.
        /// </summary>
        public static bool IsValidAppLicense(Guid appGuid, bool ignoreExpirationDate)
        {
            var license = LicenseStoreModel.GetLicenseForApplication(appGuid);
            if (license == null)
            {
                LogService.LogInfo($"IsValidAppLicense => No license stored for application {appGuid}.");
                return false;
            }

            if (!Models.LicenseModel.IsValidLicense(license, ignoreExpirationDate: true))
                return false;

            return ignoreExpirationDate || !LicenseStoreModel.HasLicenseExpired(license);
        }

        public static XmlDocument GetAppLicenseInfo(Guid appGuid)
        {
            var license = LicenseStoreModel.GetLicenseForApplication(appGuid);
            if (license == null)
            {
                var ex = new Exception("No license of this application is stored on this machine.");
                ex.Data.Add(nameof(appGuid), appGuid);
                throw ex;
            }
            return Shared.Models.LicenseModel.LicenseToXml(license);
        }

        public static bool IsValidAppFeature(Guid appGuid, string featureId, bool ignoreExpirationDate)
        {
            if (!IsValidAppLicense(appGuid, ignoreExpirationDate))
                return false;

            var feature = LicenseStoreModel.GetLicenseFeature(appGuid, featureId);
            return feature != null && (ignoreExpirationDate || !LicenseStoreModel.HasLicenseFeatureExpired(feature));
        }

        /// <summary>
        /// The features of the application's valid license, each as { ID, name, expiration date
        /// (yyyy-MM-dd, empty when none) }; none without a valid license.
        /// </summary>
        public static string[][] GetAvailableAppFeatures(Guid appGuid)
        {
            if (!IsValidAppLicense(appGuid, false))
                return new string[0][];

            return LicenseStoreModel.GetAvailableAppFeatures(appGuid)
                .Select(f => new[] { f.FeatureId, f.FeatureName, f.ExpirationDate?.ToString("yyyy-MM-dd") ?? string.Empty })
                .ToArray();
        }

        /// <summary>
        /// The server's list of the user's applications and their licenses, as XML.
        /// </summary>
        public static string GetAllAppInfosAsXml()
        {
            return onlineStoreService.ListLicenses(GetLoginCookies()).OuterXml;
        }

        public static string GetMachineId()
        {
            return MachineIdService.GetMachineId();
        }

        public static string ActivateLicense(Guid appGuid)
        {
            // The service holds no application keys.
            var response = onlineStoreService.ActivateLicense(appGuid, string.Empty, MachineIdService.GetMachineId(), Environment.MachineName, GetLoginCookies());
            SaveActivatedLicense(response);
            return response.OuterXml;
        }

        /// <summary>
        /// Releases this machine's license of the application on the server and, once released,
        /// deletes it here.
        /// </summary>
        public static string ReleaseLicense(Guid appGuid)
        {
            var license = LicenseStoreModel.GetLicenseForApplication(appGuid);
            var response = onlineStoreService.ReleaseLicense(appGuid, MachineIdService.GetMachineId(), Environment.MachineName, license?.Id, GetLoginCookies());
            if (license != null && IsSuccess(response))
            {
                LicenseStoreModel.DeleteLicense(license);
            }
            return response.OuterXml;
        }

        public static string ReleaseOtherPCLicense(Guid appGuid, string otherMachineID, string otherMachineName)
        {
            return onlineStoreService.ReleaseLicense(appGuid, otherMachineID, otherMachineName, GetLoginCookies()).OuterXml;
        }

        public static bool IsLoggedIn()
        {
            return webLoginService.IsLoggedIn();
        }

        /// <summary>
        /// The user name of the stored login cookies; null when no one is logged in.
        /// </summary>
        public static string GetLoggedInUserName()
        {
            return WebLoginService.GetUsernameFromLoginCookies(webLoginService.GetLoginCookies());
        }

        public static bool Login(string username, SecureString password, bool keepSignedIn, out string serverMessage)
        {
            try
            {
                return webLoginService.GetLoginCookies(username, password, keepSignedIn, out serverMessage) != null;
            }
            catch (LoginMaxRetriesExceededException ex)
            {
                LogService.LogError(ex);
                serverMessage = ex.Message;
                return false;
            }
        }

        public static bool Logout()
        {
            return webLoginService.Logout();
        }

        /// <summary>
        /// A success Response holding the stored ProductVersion of the product, given by its GUID
        /// or its name (e.g. "LicenseManager").
        /// </summary>
        public static string GetApplicationVersionAsXml(string appId)
        {
            var productVersion = Guid.TryParse(appId, out var productGuid) ? UpdateStoreModel.GetVersionForProduct(productGuid) : UpdateStoreModel.GetVersionForProduct(appId);
            if (productVersion == null)
            {
                var ex = new Exception("No version information is known for this application.");
                ex.Data.Add(nameof(appId), appId);
                throw ex;
            }

            var response = new XmlDocument();
            var responseNode = response.AppendChild(response.CreateElement("Response"));
            responseNode.Attributes.Append(XmlUtil.CreateXmlAttribute(response, "result", "success"));
            responseNode.AppendChild(response.ImportNode(RegistryStorageService.LoadUpdateInfo(productVersion.ProductName), true));
            return response.OuterXml;
        }

        public static Version GetApplicationInstalledVersion(string appId)
        {
            return GetVersionFinder(appId).GetInstalledVersion();
        }

        public static DateTime? GetApplicationInstallationTime(string appId)
        {
            return GetVersionFinder(appId).GetInstallationTime();
        }

        public static bool FixBrokenStoredLicenses()
        {
            return LicenseStoreModel.DeleteInvalidLicenses();
        }

        /// <summary>
        /// The service's maintenance: activates each expired subscription license of this machine
        /// again, so that a subscription renewed on the server is renewed here. Needs a login.
        /// </summary>
        public static void RenewExpiredSubscriptions()
        {
            try
            {
                var expiredSubscriptions = LicenseStoreModel.Licenses
                    .Where(l => l.LicenseType == LicenseType.Types.Subscription && LicenseStoreModel.HasLicenseExpired(l))
                    .ToList();
                LogService.LogInfo($"RenewExpiredSubscriptions => {expiredSubscriptions.Count} expired subscription license(s) found.");

                foreach (var license in expiredSubscriptions)
                {
                    var response = onlineStoreService.ActivateLicense(license.ApplicationId, string.Empty, MachineIdService.GetMachineId(), Environment.MachineName, license.Id, GetLoginCookies());
                    SaveActivatedLicense(response);
                    LogService.LogInfo($"RenewExpiredSubscriptions => License {license.Id}: {response.SelectSingleNode("//Message")?.InnerText}");
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(new Exception("Renewing expired subscriptions failed.", ex));
            }
        }

        private static CookieCollection GetLoginCookies()
        {
            var cookies = webLoginService.GetLoginCookies();
            if (cookies == null || cookies.Count == 0)
            {
                throw new InvalidOperationException("You are not logged in.");
            }
            return cookies;
        }

        private static bool IsSuccess(XmlDocument response)
        {
            return response.SelectSingleNode("/Response")?.Attributes["result"]?.Value == "success";
        }

        /// <summary>
        /// Saves the signed license of a successful activation once its signature is verified.
        /// </summary>
        private static void SaveActivatedLicense(XmlDocument response)
        {
            if (!IsSuccess(response))
                return;

            var licenseXml = new XmlDocument { PreserveWhitespace = true };
            licenseXml.LoadXml(response.SelectSingleNode("//License").OuterXml);
            if (!XmlVerificationService.VerifyXmlDocument(licenseXml))
            {
                var ex = new CryptographicException("The signature of the activated license is not valid.");
                ex.Data.Add("LicenseXML", licenseXml.OuterXml);
                throw ex;
            }
            LicenseStoreModel.SaveLicenseXml(licenseXml.DocumentElement);
        }

        private static IProductVersionFinder GetVersionFinder(string appId)
        {
            return Guid.TryParse(appId, out var productGuid) ? ProductVersionFinderFactory.Default.Create(productGuid) : ProductVersionFinderFactory.Default.Create(appId);
        }
    }
}
