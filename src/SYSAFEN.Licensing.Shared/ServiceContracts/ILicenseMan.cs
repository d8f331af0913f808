/*
 * Declares the WCF service contract for license, feature, login and application version queries,
 * keyed mostly by application GUID. The contract requires encrypted and signed messages.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace SYSAFEN.Licensing.Shared.ServiceContracts
{
    /// <summary>
    /// EncryptAndSign makes WCF demand a binding that can both encrypt and sign messages; a binding
    /// that cannot provide that protection is rejected.
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
    public interface ILicenseMan
    {
        [OperationContract]
        string GetVersion();
        [OperationContract]
        string GetLastOperationMessage();
        [OperationContract]
        bool IsValidAppLicense(Guid appGuid);
        [OperationContract]
        bool IsAvailableAppLicense(Guid appGuid);
        [OperationContract]
        string GetAppLicenseInfo(Guid appGuid);
        [OperationContract]
        bool IsValidAppFeature(Guid appGuid, string featureId);
        /// <summary>
        /// Each inner array describes one feature.
        /// </summary>
        [OperationContract]
        string[][] GetAvailableAppFeatures(Guid appGuid);
        [OperationContract]
        string GetApplicationList();
        [OperationContract]
        string GetMachineId();
        [OperationContract]
        string ActivateLicense(Guid appGuid);
        [OperationContract]
        string ReleaseLicense(Guid appGuid);
        /// <summary>
        /// Takes both the ID and the name of the other machine, which match the machine_id and
        /// machine_name properties stored in a license.
        /// </summary>
        [OperationContract]
        string ReleaseOtherPCLicense(Guid appGuid, string otherMachineID, string otherMachineName);
        [OperationContract]
        bool IsLoggedIn();
        [OperationContract]
        string GetLoggedInUserName();
        /// <summary>
        /// WCF returns the out parameter in the reply message together with the bool result, so
        /// callers get the server's message even when login fails.
        /// </summary>
        [OperationContract]
        bool Login(string username, string password, bool keepSignedIn, out string serverMessage);
        [OperationContract]
        bool Logout();
        [OperationContract]
        string GetApplicationVersion(string appId);
        [OperationContract]
        string GetApplicationInstalledVersion(string appId);
        string GetApplicationInstallationTime(string appId);
        [OperationContract]
        bool FixBrokenStoredLicenses();
    }
}
