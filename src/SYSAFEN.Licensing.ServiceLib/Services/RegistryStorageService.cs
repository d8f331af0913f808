/*
 * Keeps licenses, product update info and service settings in the local machine registry. Licenses
 * are encrypted with StringCipher and stored as binary values named by the license GUID in brace
 * form; update info is stored as plain XML strings named by the lowercased product name. Load
 * methods reverse the storage step and return the License or ProductVersion element. Most public
 * entry points catch exceptions, log them and return null or false, while the helpers
 * DeleteRegistryValue and GetAllStoredLicensesValueNames let exceptions reach their callers.
 * Housekeeping methods drop value names that do not parse as GUIDs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Xml;
using Microsoft.Win32;
using SYSAFEN.Licensing.ServiceLib.Utils;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    internal class RegistryStorageService
    {
        private const string settingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\SYSAFEN\VP License Service\Settings\";
        private const string licensesRegKey = @"SOFTWARE\SYSAFEN\VP License Service\Licenses";
        /// <summary>
        /// The static Registry.GetValue and SetValue calls need the full name including the hive,
        /// while Registry.LocalMachine.OpenSubKey takes the path without it, hence both forms.
        /// </summary>
        private const string licensesRegKeyWithHive = @"HKEY_LOCAL_MACHINE\" + licensesRegKey;
        private const string updatesRegKey = @"SOFTWARE\SYSAFEN\VP License Service\Updates";
        private const string updatesRegKeyWithHive = @"HKEY_LOCAL_MACHINE\" + updatesRegKey;

        /// <summary>
        /// The ID comes from LicenseModel.ParseXml; a parse failure here is not caught and reaches
        /// the caller.
        /// </summary>
        internal static void SaveLicense(XmlNode licenseXml)
        {
            var licenseId = GetLicenseIdFromXml(licenseXml);
            SaveLicense(licenseId, licenseXml);
        }

        internal static void SaveLicense(Guid licenseId, XmlNode licenseXml)
        {
            var licenseStorageId = GetLicenseStorageId(licenseId);

            LogService.LogInfo(string.Format("SaveLicense => Saving license {0}.", licenseStorageId));

            // Removes any existing value for this ID first; a failed delete only returns false,
            // which is ignored, so the save still goes ahead.
            DeleteLicense(licenseId);

            // The cipher passphrase is built by BitConverter.ToString from a fixed base64
            // constant, and LoadLicense must use the same expression or decryption fails.
            var licenseXmlStr = StringCipher.Encrypt(licenseXml.OuterXml, BitConverter.ToString(Convert.FromBase64String("UExBQ0VIT0xERVJfS0VZ")));
            // The encrypted string is read as base64 and stored as raw bytes; LoadLicense
            // re-encodes the bytes to base64 before decrypting. These two lines sit outside the
            // try, so errors here reach the caller.
            var licenseBytes = Convert.FromBase64String(licenseXmlStr);

            try
            {
                Registry.SetValue(licensesRegKeyWithHive, licenseStorageId, licenseBytes, RegistryValueKind.Binary);
                LogService.LogInfo("SaveLicense => License saved.");
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Saving license failed.");
                LogService.LogError(exceptionString, false, false);
            }
        }

        private static Guid GetLicenseIdFromXml(XmlNode licenseXml)
        {
            return LicenseModel.ParseXml(licenseXml).Id;
        }

        internal static XmlNode LoadLicense(Guid licenseId)
        {
            var licenseStorageId = GetLicenseStorageId(licenseId);

            LogService.LogInfo(string.Format("LoadLicense => Loading license {0}.", licenseStorageId));

            try
            {
                // A value of another registry kind fails the byte[] cast, and the catch turns that
                // into a null result.
                var licenseBytes = (byte[])Registry.GetValue(licensesRegKeyWithHive, licenseStorageId, null);
                if (licenseBytes == null)
                {
                    return null;
                }

                var licenseXmlStr = Convert.ToBase64String(licenseBytes);
                var licenseXml = StringCipher.Decrypt(licenseXmlStr, BitConverter.ToString(Convert.FromBase64String("UExBQ0VIT0xERVJfS0VZ")));

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(licenseXml);
                // Returns the first License element anywhere in the decrypted document, or null if
                // there is none.
                return xmlDoc.SelectSingleNode("//License");
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Loading license failed.");
                LogService.LogError(exceptionString, false, false);

                return null;
            }
        }

        internal static bool DeleteLicense(License license)
        {
            if (license == null)
            {
                // This overload throws on null instead of logging and returning false like the
                // rest of the class.
                throw new ArgumentNullException("license");
            }

            return DeleteLicense(license.Id);
        }

        internal static bool DeleteLicense(Guid licenseId)
        {
            var licenseStorageId = GetLicenseStorageId(licenseId);

            LogService.LogInfo(string.Format("DeleteLicense => Deleting license {0}.", licenseStorageId));

            try
            {
                var success = DeleteRegistryValue(licenseStorageId);
                if (success)
                {
                    LogService.LogInfo("DeleteLicense => Deleting license succeeded.");
                    return true;
                }

                LogService.LogError("DeleteLicense => Deleting license failed.");
                return false;
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Deleting license failed.");
                LogService.LogError(exceptionString, false, false);

                return false;
            }
        }

        /// <summary>
        /// Returns true when the value is absent afterwards, which includes the cases where it
        /// never existed or the Licenses key is missing. Exceptions are left to the callers' try
        /// blocks.
        /// </summary>
        private static bool DeleteRegistryValue(string valueName)
        {
            using (var hKey = Registry.LocalMachine.OpenSubKey(licensesRegKey, true))
            {
                if (hKey != null)
                {
                    // RegistryKey.DeleteValue(name) throws when the value does not exist, so it is
                    // only called after the value has been found.
                    var value = hKey.GetValue(valueName);
                    if (value != null)
                    {
                        hKey.DeleteValue(valueName);
                    }
                }

                // Reads the value back through the static API to confirm it is gone, rather than
                // trusting DeleteValue.
                var storedLicense = Registry.GetValue(licensesRegKeyWithHive, valueName, null);
                if (storedLicense == null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null when the Licenses key is missing or an error occurs, and an empty list when
        /// the key exists but holds no GUID-named values.
        /// </summary>
        internal static System.Collections.Generic.List<Guid> GetAllValidStoredLicensesIds()
        {
            LogService.LogInfo("GetAllStoredLicensesIds => Retrieving all stored licenses IDs.");

            try
            {
                var licenseStorageIds = GetAllStoredLicensesValueNames();
                // Names that fail Guid.TryParse are skipped; those left are parsed a second time
                // by Guid.Parse, which cannot fail after the filter.
                return licenseStorageIds?.Where(id =>
                {
                    Guid parsedId;
                    return Guid.TryParse(id, out parsedId);
                })
                .Select(id => Guid.Parse(id))
                .ToList();
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Retrieving all stored licenses IDs failed.");
                LogService.LogError(exceptionString, false, false);

                return null;
            }
        }

        /// <summary>
        /// Not wrapped in a try; callers are expected to catch any registry error. A missing key
        /// gives null rather than an empty array.
        /// </summary>
        internal static string[] GetAllStoredLicensesValueNames()
        {
            using (var hKey = Registry.LocalMachine.OpenSubKey(licensesRegKey, false))
            {
                if (hKey != null)
                {
                    return hKey.GetValueNames();
                }

                LogService.LogError("Licenses storage key not found in registry.");
                return null;
            }
        }

        /// <summary>
        /// The "B" format wraps the GUID in braces, e.g. {0f8fad5b-d9cb-469f-a165-70867728950e},
        /// and Guid.TryParse accepts that form, so names written here pass the GUID filters.
        /// </summary>
        private static string GetLicenseStorageId(Guid licenseId)
        {
            return licenseId.ToString("B", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false only when the key is missing or an exception occurs; failed deletions of
        /// single values are logged and the result is still true.
        /// </summary>
        internal static bool DeleteInvalidLicenses()
        {
            LogService.LogInfo("DeleteInvalidLicenses => Looking for invalid licenses.");

            try
            {
                var valueNames = GetAllStoredLicensesValueNames();
                if (valueNames == null)
                {
                    return false;
                }

                foreach (var valueName in valueNames)
                {
                    // The empty name is the key's default value, which is left alone.
                    if (valueName == "")
                    {
                        continue;
                    }

                    Guid licenseId;
                    // Any name Guid.TryParse rejects, such as "abc", is deleted; names in any GUID
                    // format it accepts, with or without braces, are kept.
                    if (!Guid.TryParse(valueName, out licenseId))
                    {
                        LogService.LogInfo("DeleteInvalidLicenses => Found invalid license with key '" + valueName + "'.");

                        if (!DeleteRegistryValue(valueName))
                        {
                            LogService.LogError("DeleteInvalidLicenses => failed to delete invalid license key '" + valueName + "'.");
                        }
                    }
                }


                return true;
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Deleting invalid licenses failed.");
                LogService.LogError(exceptionString, false, false);

                return false;
            }
        }

        /// <summary>
        /// If the product name cannot be parsed, productId is null and GetUpdateStorageId throws
        /// inside the next method's try, so the save is only logged as failed.
        /// </summary>
        internal static void SaveUpdateInfo(XmlNode updateXml)
        {
            var productId = GetProductIdFromXml(updateXml);
            SaveUpdateInfo(productId, updateXml);
        }

        internal static void SaveUpdateInfo(string productId, XmlNode updateXml)
        {
            LogService.LogInfo(string.Format("SaveUpdateInfo => Saving update info {0}.", productId));

            try
            {
                // Kept inside the try so a null productId is caught and logged instead of thrown.
                var updateStorageId = GetUpdateStorageId(productId);
                // Update info is stored as plain XML text, unlike licenses, which are encrypted.
                Registry.SetValue(updatesRegKeyWithHive, updateStorageId, updateXml.OuterXml, RegistryValueKind.String);
                LogService.LogInfo("SaveUpdateInfo => Update info saved.");
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Saving update info failed.");
                LogService.LogError(exceptionString, false, false);
            }
        }

        /// <summary>
        /// The storage ID for update info is the ProductName from the parsed XML; any parse error
        /// yields null.
        /// </summary>
        private static string GetProductIdFromXml(XmlNode updateXml)
        {
            try
            {                
                return ProductVersionModel.ParseXml(updateXml).ProductName;
            }
            catch (Exception ex)
            {
                LogService.LogError("Error occurred in GetProductIdFromXml");
                LogService.LogError(ex);
                return null;                
            }            
        }

        internal static XmlNode LoadUpdateInfo(string productId)
        {
            LogService.LogInfo(string.Format("LoadUpdateInfo => Loading update info {0}.", productId));

            // This call is outside the try, so a null productId throws to the caller instead of
            // returning null.
            var updateStorageId = GetUpdateStorageId(productId);

            try
            {
                // A value that is not a string fails the cast and is caught, giving null.
                var updateInfo = (string)Registry.GetValue(updatesRegKeyWithHive, updateStorageId, null);
                if (updateInfo == null)
                {
                    return null;
                }

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(updateInfo);
                return xmlDoc.SelectSingleNode("//ProductVersion");
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Loading update info failed.");
                LogService.LogError(exceptionString, false, false);

                return null;
            }
        }

        internal static System.Collections.Generic.List<string> GetAllStoredUpdatesIds()
        {
            LogService.LogInfo("GetAllStoredUpdatesIds => Retrieving all stored update infos IDs.");

            try
            {
                using (var hKey = Registry.LocalMachine.OpenSubKey(updatesRegKey, false))
                {
                    if (hKey != null)
                    {
                        // Drops the empty default-value name; the names returned are the
                        // lowercased IDs written by GetUpdateStorageId.
                        return hKey.GetValueNames().Where(id => !string.IsNullOrEmpty(id)).ToList();
                    }

                    LogService.LogError("Updates storage key not found in registry.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                var exceptionString = ex.GetExceptionString();

                LogService.LogError("Retrieving all stored update infos IDs failed.");
                LogService.LogError(exceptionString, false, false);

                return null;
            }
        }

        /// <summary>
        /// Lowercasing with the invariant culture makes "MyApp" and "myapp" share one value and
        /// keeps the name the same whatever the machine's locale.
        /// </summary>
        private static string GetUpdateStorageId(string productId)
        {
            return productId.ToLowerInvariant();
        }
        
        /// <summary>
        /// Registry.GetValue returns defaultValue when the value is missing but null when the
        /// Settings key itself does not exist. No exception handling here.
        /// </summary>
        internal static object GetSetting(string settingName, object defaultValue = null)
        {
            return Registry.GetValue(settingsKey, settingName, defaultValue);
        }

        internal static void SetSetting(string settingName, object value)
        {
            // SetValue creates the Settings key if needed and picks the registry type from the
            // object's type, e.g. int as DWord and string as String; errors reach the caller.
            Registry.SetValue(settingsKey, settingName, value);
        }
    }
}
