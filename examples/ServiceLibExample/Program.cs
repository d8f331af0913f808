/*
 * Drives LicenseServiceLib from the command line in the order a client uses it: log in, query the
 * session and machine, run the license operations for each named application, then delete invalid
 * stored licenses and log out. Every call goes through Show, which prints either its result or its
 * exception message, so one failing operation does not stop the ones after it.
 */
using System;
using System.Linq;
using System.Security;
using System.Xml;
using SYSAFEN.Licensing.ServiceLib;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.Examples
{
    /// <summary>
    /// Calls LicenseServiceLib as the license service does and prints what each operation returns.
    /// Usage: ServiceLibExample USER PASSWORD APPLICATION... (product names or GUIDs)
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // User, password and at least one application are needed; fewer than three arguments
            // end with exit code 1.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: ServiceLibExample USER PASSWORD APPLICATION...");
                return 1;
            }

            // Login takes a SecureString, so the password argument is copied in character by
            // character and then made read-only.
            var password = new SecureString();
            foreach (var c in args[1])
                password.AppendChar(c);
            password.MakeReadOnly();

            // Login's bool result and the server message from its out parameter are printed
            // together on one line.
            Show("Login", () => LicenseServiceLib.Login(args[0], password, false, out var serverMessage) + " (" + serverMessage + ")");
            Show("IsLoggedIn", () => LicenseServiceLib.IsLoggedIn());
            Show("GetLoggedInUserName", () => LicenseServiceLib.GetLoggedInUserName());
            Show("GetMachineId", () => LicenseServiceLib.GetMachineId());
            Show("GetAllAppInfosAsXml", () => LicenseServiceLib.GetAllAppInfosAsXml());

            foreach (var app in args.Skip(2))
            {
                Console.WriteLine($"--- {app}");
                Show("GetApplicationVersionAsXml", () => LicenseServiceLib.GetApplicationVersionAsXml(app));
                Show("GetApplicationInstalledVersion", () => LicenseServiceLib.GetApplicationInstalledVersion(app));
                Show("GetApplicationInstallationTime", () => LicenseServiceLib.GetApplicationInstallationTime(app));

                // A product name is turned into its GUID through the product's version entry.
                if (!Guid.TryParse(app, out var appGuid))
                {
                    try
                    {
                        var versionXml = new XmlDocument();
                        // GetApplicationVersionAsXml throws when no version is known for the name,
                        // and the catch then skips every license operation for this application.
                        versionXml.LoadXml(LicenseServiceLib.GetApplicationVersionAsXml(app));
                        appGuid = ProductVersionModel.ParseXml(versionXml).ProductId;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"No product GUID for {app}: {e.Message}");
                        continue;
                    }
                }

                Show("ActivateLicense", () => LicenseServiceLib.ActivateLicense(appGuid));
                Show("IsValidAppLicense", () => LicenseServiceLib.IsValidAppLicense(appGuid, false));
                // This is the same call as the line above but with ignoreExpirationDate set, so an
                // activated license that has expired still counts.
                Show("IsAvailableAppLicense", () => LicenseServiceLib.IsValidAppLicense(appGuid, true));
                Show("GetAppLicenseInfo", () => LicenseServiceLib.GetAppLicenseInfo(appGuid).OuterXml);
                Show("GetAvailableAppFeatures", () => LicenseServiceLib.GetAvailableAppFeatures(appGuid).Length + " feature(s)");
                // This runs last for the application, so the license activated above is released
                // on the server again.
                Show("ReleaseLicense", () => LicenseServiceLib.ReleaseLicense(appGuid));
            }

            Show("FixBrokenStoredLicenses", () => LicenseServiceLib.FixBrokenStoredLicenses());
            Show("Logout", () => LicenseServiceLib.Logout());
            return 0;
        }

        /// <summary>
        /// Taking a Func&lt;object&gt; lets bool, string, int and Version results all print through
        /// the same interpolation, and a null result prints as nothing after the colon.
        /// </summary>
        static void Show(string operation, Func<object> call)
        {
            try
            {
                Console.WriteLine($"{operation}: {call()}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{operation}: error: {e.Message}");
            }
        }
    }
}
