/*
 * Exposes the ILicenseMan operations as a WCF service in which each operation forwards to a static
 * LicenseServiceLib method and turns failures into plain return values. Each call first records
 * "OK" for the calling client in a static MemoryCache shared by all instances. If the call throws,
 * the exception is logged through LogService and the record is overwritten with the exception
 * text, so a client can follow any call with GetLastOperationMessage to learn how it went. Clients
 * are told apart only by an integer ClientId message header; calls without it are served but leave
 * no record, and records expire ten minutes after they are written.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SYSAFEN.Licensing.ServiceLib;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared;
using SYSAFEN.Licensing.Shared.ServiceContracts;
using SYSAFEN.Licensing.Shared.Utils;
using System.Runtime.Caching;
using System.Security;

namespace SYSAFEN.Licensing.Service
{
    /// <summary>
    /// Exceptions that escape an operation reach the client as faults carrying the exception
    /// details; GetVersion and GetLastOperationMessage have no catch of their own, while the other
    /// operations catch every exception.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class LicenseManService : ILicenseMan
    {
        /// <summary>
        /// Returned by GetVersion and also written to the log when RendaRen starts the service
        /// host.
        /// </summary>
        public static readonly string Version = "1.6.0";

        /// <summary>
        /// Used as an absolute expiration, so a stored message disappears 600 seconds after its
        /// last write, whether or not it was read in between.
        /// </summary>
        private const long cacheLifetimeSeconds = 600;
        /// <summary>
        /// Static, so one cache serves all service instances and calls; its keys are client ids in
        /// string form and its values are "operation::message" strings.
        /// </summary>
        static MemoryCache __cache_LastOperationMessage = new MemoryCache("LastOperationMessage");

        /// <summary>
        /// Drops every stored message at once by disposing the cache and putting a fresh, empty one
        /// with the same name into the static field.
        /// </summary>
        internal static void InvalidateCache()
        {
            __cache_LastOperationMessage.Dispose();
            __cache_LastOperationMessage = new MemoryCache("LastOperationMessage");
        }

        /// <summary>
        /// Builds the value from the operation name and the message, e.g. "GetVersion" and "OK"
        /// give "GetVersion::OK", and stores it under the caller's id, replacing whatever that
        /// client had stored before.
        /// </summary>
        void StoreLastOperationMessage(string operationName, string message)
        {
            var clientId = GetClientIdFromHeaders().ToString();
            // The -1 that GetClientIdFromHeaders returns for a missing header is compared in
            // string form, so a client that sends -1 itself is treated like one that sends no
            // header.
            if (clientId == "-1")
                return;
            var key = operationName + "::" + message;
            __cache_LastOperationMessage.Set(clientId, key, DateTime.Now.AddSeconds(cacheLifetimeSeconds));
        }

        /// <summary>
        /// Reads the incoming message of the current call, so it works only while an operation is
        /// being served; returns -1 when no header named ClientId with an empty namespace is
        /// present.
        /// </summary>
        int GetClientIdFromHeaders()
        {
            var messageHeaders = OperationContext.Current.RequestContext.RequestMessage.Headers;
            var idx = messageHeaders.FindHeader("ClientId", "");
            if (idx != -1)
                return messageHeaders.GetHeader<int>(idx);
            else
                return -1;
        }

        public string GetVersion()
        {
            StoreLastOperationMessage(nameof(GetVersion), "OK");
            return Version;
        }

        /// <summary>
        /// Records nothing itself, so reading the message does not overwrite it; returns null for
        /// callers without a ClientId header and when nothing is stored or the entry has expired.
        /// </summary>
        public string GetLastOperationMessage()
        {
            var clientId = GetClientIdFromHeaders().ToString();
            if (clientId == "-1")
                return null;
            return (string)__cache_LastOperationMessage.Get(clientId);
        }

        public bool IsValidAppLicense(Guid appGuid)
        {
            try
            {
                // "OK" is written before the library call. It stays if the call returns and is
                // replaced in the catch if the call throws, so a false result without an exception
                // still leaves "OK".
                StoreLastOperationMessage(nameof(IsValidAppLicense), "OK");
                return LicenseServiceLib.IsValidAppLicense(appGuid, false);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(IsValidAppLicense), e.GetExceptionString());
                return false;
            }
        }
        /// <summary>
        /// Follows the same path as IsValidAppLicense, except that the library is called with its
        /// last argument set to true.
        /// </summary>
        public bool IsAvailableAppLicense(Guid appGuid)
        {
            try
            {
                StoreLastOperationMessage(nameof(IsAvailableAppLicense), "OK");
                return LicenseServiceLib.IsValidAppLicense(appGuid, true);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(IsAvailableAppLicense), e.GetExceptionString());
                return false;
            }
        }
        public string GetAppLicenseInfo(Guid appGuid)
        {
            try
            {
                StoreLastOperationMessage(nameof(GetAppLicenseInfo), "OK");
                // The library returns an XML node and its OuterXml is sent; a null node raises an
                // exception here, which the catch turns into a null result.
                return LicenseServiceLib.GetAppLicenseInfo(appGuid).OuterXml;
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetAppLicenseInfo), e.GetExceptionString());
                return null;
            }
        }

        public bool IsValidAppFeature(Guid appGuid, string featureId)
        {
            try
            {
                StoreLastOperationMessage(nameof(IsValidAppFeature), "OK");
                return LicenseServiceLib.IsValidAppFeature(appGuid, featureId, false);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(IsValidAppFeature), e.GetExceptionString());
                return false;
            }
        }
        /// <summary>
        /// Returns the library's jagged array unchanged, or null on failure.
        /// </summary>
        public string[][] GetAvailableAppFeatures(Guid appGuid)
        {
            try
            {
                StoreLastOperationMessage(nameof(GetAvailableAppFeatures), "OK");
                return LicenseServiceLib.GetAvailableAppFeatures(appGuid);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetAvailableAppFeatures), e.GetExceptionString());
                return null;
            }
        }

        public string GetApplicationList()
        {
            try
            {
                StoreLastOperationMessage(nameof(GetApplicationList), "OK");
                return LicenseServiceLib.GetAllAppInfosAsXml();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetApplicationList), e.GetExceptionString());
                // Unlike the operations that return null or false, failure here returns the
                // exception rendered by GetXmlString, so callers get an XML string in place of the
                // application list; the other string operations that end this way behave the same.
                return e.GetXmlString();
            }
        }

        public string GetMachineId()
        {
            try
            {
                StoreLastOperationMessage(nameof(GetMachineId), "OK");
                return LicenseServiceLib.GetMachineId();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetMachineId), e.GetExceptionString());
                return e.GetXmlString();
            }
        }
        public string ActivateLicense(Guid appGuid)
        {
            try
            {
                StoreLastOperationMessage(nameof(ActivateLicense), "OK");
                return LicenseServiceLib.ActivateLicense(appGuid);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(ActivateLicense), e.GetExceptionString());
                return e.GetXmlString();
            }
        }
        public string ReleaseLicense(Guid appGuid)
        {
            try
            {
                StoreLastOperationMessage(nameof(ReleaseLicense), "OK");
                return LicenseServiceLib.ReleaseLicense(appGuid);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(ReleaseLicense), e.GetExceptionString());
                return e.GetXmlString();
            }
        }
        public string ReleaseOtherPCLicense(Guid appGuid, string otherMachineID, string otherMachineName)
        {
            try
            {
                StoreLastOperationMessage(nameof(ReleaseOtherPCLicense), "OK");
                return LicenseServiceLib.ReleaseOtherPCLicense(appGuid, otherMachineID, otherMachineName);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(ReleaseOtherPCLicense), e.GetExceptionString());
                return e.GetXmlString();
            }
        }
        
        public bool IsLoggedIn()
        {
            try
            {
                StoreLastOperationMessage(nameof(IsLoggedIn), "OK");
                return LicenseServiceLib.IsLoggedIn();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(IsLoggedIn), e.GetExceptionString());
                return false;
            }
        }

        public string GetLoggedInUserName()
        {
            try
            {
                StoreLastOperationMessage(nameof(GetLoggedInUserName), "OK");
                return LicenseServiceLib.GetLoggedInUserName();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetLoggedInUserName), e.GetExceptionString());
                return null;
            }
        }

        /// <summary>
        /// Copies the password character by character into a SecureString, makes it read-only and
        /// passes it to the library; the using block disposes it once Login returns or throws.
        /// </summary>
        public bool Login(string username, string password, bool keepSignedIn, out string serverMessage)
        {
            try
            {
                using (var securePassword = new SecureString())
                {
                    // A null password throws here, and the catch reports that as a false result
                    // with a null serverMessage.
                    for (int i = 0; i < password.Length; i++)
                        securePassword.AppendChar(password[i]);
                    // Clears only this method's parameter reference.
                    password = null;
                    securePassword.MakeReadOnly();
                    StoreLastOperationMessage(nameof(Login), "OK");
                    return LicenseServiceLib.Login(username, securePassword, keepSignedIn, out serverMessage);
                }
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                // An out parameter must be assigned on every path, including this failure path,
                // where no server message is available.
                serverMessage = null;
                StoreLastOperationMessage(nameof(Login), e.GetExceptionString());
                return false;
            }
        }


        public bool Logout()
        {
            try
            {
                StoreLastOperationMessage(nameof(Logout), "OK");
                return LicenseServiceLib.Logout();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(Logout), e.GetExceptionString());
                return false;
            }
        }

        public string GetApplicationVersion(string appId)
        {
            try
            {
                StoreLastOperationMessage(nameof(GetApplicationVersion), "OK");
                return LicenseServiceLib.GetApplicationVersionAsXml(appId);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetApplicationVersion), e.GetExceptionString());
                return e.GetXmlString();
            }
        }

        public string GetApplicationInstalledVersion(string appId)
        {
            try
            {
                StoreLastOperationMessage(nameof(GetApplicationInstalledVersion), "OK");
                var version = LicenseServiceLib.GetApplicationInstalledVersion(appId);
                // A null version from the library gives a null result instead of an exception.
                return version?.ToString();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetApplicationInstalledVersion), e.GetExceptionString());
                return e.GetXmlString();
            }
        }

        public string GetApplicationInstallationTime(string appId)
        {
            try
            {
                StoreLastOperationMessage(nameof(GetApplicationInstallationTime), "OK");
                var time = LicenseServiceLib.GetApplicationInstallationTime(appId);
                // Format "u" with the invariant culture writes the pattern yyyy-MM-dd HH:mm:ssZ;
                // it only formats the value and does not convert it to UTC. A missing time gives
                // null.
                return time.HasValue ? time.Value.ToString("u", System.Globalization.CultureInfo.InvariantCulture) : null;
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(GetApplicationInstallationTime), e.GetExceptionString());
                return e.GetXmlString();
            }
        }

        /// <summary>
        /// Returns false on failure as well as on a false library result; only
        /// GetLastOperationMessage shows which of the two happened.
        /// </summary>
        public bool FixBrokenStoredLicenses()
        {
            try
            {
                StoreLastOperationMessage(nameof(FixBrokenStoredLicenses), "OK");
                return LicenseServiceLib.FixBrokenStoredLicenses();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                StoreLastOperationMessage(nameof(FixBrokenStoredLicenses), e.GetExceptionString());
                return false;
            }
        }
    }
}
