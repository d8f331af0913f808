using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using LicenseServer;
using Microsoft.Win32;
using SYSAFEN.Licensing.ServiceLib;
using SYSAFEN.Licensing.ServiceLib.Models;
using SYSAFEN.Licensing.ServiceLib.Services;
using SYSAFEN.Licensing.Shared.Models;
using Xunit;
using SharedLicenseModel = SYSAFEN.Licensing.Shared.Models.LicenseModel;

namespace SYSAFEN.Licensing.Tests
{
    /// <summary>
    /// Starts the license server stand-in on a free loopback port and points the service's
    /// ServerAddress setting at it; removes the registry values the tests write.
    /// </summary>
    public class LicenseServerFixture : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets "Settings" and "Updates" be appended directly. The path is
        /// relative to HKLM, so Registry.GetValue and Registry.SetValue calls prefix it with the
        /// hive name, while Registry.LocalMachine.OpenSubKey uses it as it stands.
        /// </summary>
        private const string serviceKey = @"SOFTWARE\SYSAFEN\VP License Service\";
        /// <summary>
        /// Null when no ServerAddress value existed, in which case Dispose leaves the value
        /// deleted.
        /// </summary>
        private readonly object previousServerAddress;

        public LicenseServerFixture()
        {
            // The constructor loads the data file and throws if it cannot be read. The tests below
            // expect it to hold the demo account and the LicenseManager 1.6.1 and Mosaic 1.9.0
            // versions.
            Server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerData.xml"));
            Server.Start(FreePort());
            // This must run before DeleteWrittenValues, which deletes ServerAddress; in the other
            // order there would be nothing left to restore.
            previousServerAddress = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + serviceKey + "Settings", "ServerAddress", null);
            DeleteWrittenValues();
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + serviceKey + "Settings", "ServerAddress", Server.Address);
        }

        public Server Server { get; }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused loopback port. The listener is stopped
        /// at once so the port is free for an HttpListener to take.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
            DeleteWrittenValues();
            if (previousServerAddress != null)
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + serviceKey + "Settings", "ServerAddress", previousServerAddress);
        }

        /// <summary>
        /// Either key may be missing, so the ?. skips it. DeleteValue with false does not throw for
        /// an absent value, which makes this safe to call both before the first test and after the
        /// last one.
        /// </summary>
        private static void DeleteWrittenValues()
        {
            using (var settings = Registry.LocalMachine.OpenSubKey(serviceKey + "Settings", true))
            using (var updates = Registry.LocalMachine.OpenSubKey(serviceKey + "Updates", true))
            {
                foreach (var name in new[] { "ServerAddress", "LoginCookies", "UpdateInfosLastReteivedFromServer" })
                    settings?.DeleteValue(name, false);
                foreach (var name in new[] { "licensemanager", "automap", "walls and tiles", "mosaic" })
                    updates?.DeleteValue(name, false);
            }
        }
    }

    /// <summary>
    /// xUnit creates one LicenseServerFixture for every class that carries
    /// [Collection("LicenseServer")] and runs those tests one after another. This matters because
    /// they share the registry and the login state.
    /// </summary>
    [CollectionDefinition("LicenseServer")]
    public class LicenseServerCollection : ICollectionFixture<LicenseServerFixture>
    {
    }

    [Collection("LicenseServer")]
    public class LicenseServiceLibTests
    {
        private const string licensesKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\SYSAFEN\VP License Service\Licenses";
        /// <summary>
        /// The tests expect this id to resolve to the product "Mosaic", both in the server's
        /// version data and in the "VP Mosaic" uninstall entry.
        /// </summary>
        private static readonly Guid mosaic = new Guid("4ca1aa4f-5336-4f96-b847-4b3db6b03b5a");
        private readonly LicenseServerFixture fixture;

        public LicenseServiceLibTests(LicenseServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Copies the text character by character because the library's login calls take a
        /// SecureString.
        /// </summary>
        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
                secure.AppendChar(c);
            return secure;
        }

        private static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void LoginUserNameAndLogoutGoThroughTheServer()
        {
            Assert.False(LicenseServiceLib.Login("demo", Secure("wrong"), false, out var refusal));
            Assert.Equal("The password you entered for the username demo is incorrect.", refusal);
            // The stored cookies of demo are not those of another user: that login goes to the server.
            Assert.True(LicenseServiceLib.Login("demo", Secure("demo-password"), false, out _));
            // A name that is not in the data file's accounts gets the server's "Unknown username."
            // answer.
            Assert.False(LicenseServiceLib.Login("someone", Secure("demo-password"), false, out var unknown));
            Assert.Equal("Unknown username.", unknown);
            try
            {
                Assert.True(LicenseServiceLib.Login("demo", Secure("demo-password"), true, out var message));
                Assert.Equal("Login successful.", message);
                Assert.True(LicenseServiceLib.IsLoggedIn());
                Assert.Equal("demo", LicenseServiceLib.GetLoggedInUserName());
            }
            finally
            {
                // Logging out in finally keeps a failed assertion from leaving the shared
                // collection logged in for later tests.
                Assert.True(LicenseServiceLib.Logout());
            }
            Assert.False(LicenseServiceLib.IsLoggedIn());
            Assert.Null(LicenseServiceLib.GetLoggedInUserName());
        }

        [Fact]
        public void StoreOperationsAnswerWithTheServersRefusal()
        {
            Assert.True(LicenseServiceLib.Login("demo", Secure("demo-password"), false, out _));
            try
            {
                var answers = new[]
                {
                    LicenseServiceLib.ActivateLicense(mosaic),
                    LicenseServiceLib.ReleaseLicense(mosaic),
                    LicenseServiceLib.ReleaseOtherPCLicense(mosaic, "another-machine", "OTHER-PC"),
                    LicenseServiceLib.GetAllAppInfosAsXml()
                };
                Assert.All(answers.Select(Load), answer =>
                {
                    Assert.Equal("error", answer.SelectSingleNode("/Response/@result").Value);
                    Assert.Contains("no licences", answer.SelectSingleNode("/Response/Message").InnerText);
                });
            }
            finally
            {
                LicenseServiceLib.Logout();
            }
        }

        [Fact]
        public void StoreOperationsNeedALogin()
        {
            // Relies on no earlier test in the collection staying logged in.
            var ex = Assert.Throws<InvalidOperationException>(() => LicenseServiceLib.ActivateLicense(mosaic));
            Assert.Equal("You are not logged in.", ex.Message);
        }

        [Fact]
        public void ChecksRefuseAnApplicationWithoutLicense()
        {
            Assert.False(LicenseServiceLib.IsValidAppLicense(mosaic, true));
            Assert.False(LicenseServiceLib.IsValidAppFeature(mosaic, "export", true));
            Assert.Empty(LicenseServiceLib.GetAvailableAppFeatures(mosaic));
            // Assert.Throws checks for the exact type, so this passes only if System.Exception
            // itself is thrown, not a subclass.
            Assert.Throws<Exception>(() => LicenseServiceLib.GetAppLicenseInfo(mosaic));
        }

        [Fact]
        public void StoredLicenseOfAnotherMachineIsRemovedOnLoad()
        {
            var license = SharedTests.LicenseOfAnotherMachine();
            LicenseStoreModel.SaveLicenseXml(SharedLicenseModel.LicenseToXml(license).DocumentElement);
            // Confirms the save reached the registry first. That way the null result at the end
            // proves the check removed the licence, not that it was never stored.
            Assert.Equal(license.Id, SharedLicenseModel.ParseXml(RegistryStorageService.LoadLicense(license.Id)).Id);

            Assert.False(LicenseServiceLib.IsValidAppLicense(license.ApplicationId, true));
            Assert.Null(RegistryStorageService.LoadLicense(license.Id));
        }

        [Fact]
        public void LicenseThatIsNotActivatedIsRefused()
        {
            var license = SharedTests.LicenseOfAnotherMachine();
            // Free status on this machine's id leaves the missing activation as the only reason to
            // refuse it.
            license.Status = LicenseStatus.Free;
            license.MachineId = LicenseServiceLib.GetMachineId();
            LicenseStoreModel.SaveLicenseXml(SharedLicenseModel.LicenseToXml(license).DocumentElement);
            try
            {
                Assert.False(LicenseServiceLib.IsValidAppLicense(license.ApplicationId, true));
                Assert.False(LicenseServiceLib.IsValidAppFeature(license.ApplicationId, "export", true));
            }
            finally
            {
                // This licence is not expected to be removed by the checks, so the test deletes it
                // itself.
                LicenseStoreModel.DeleteLicense(license);
            }
        }

        [Fact]
        public void FixRemovesStoredValuesThatAreNoLicense()
        {
            // Three bytes that cannot be parsed as a licence.
            Registry.SetValue(licensesKey, "broken", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);

            Assert.True(LicenseServiceLib.FixBrokenStoredLicenses());
            Assert.Null(Registry.GetValue(licensesKey, "broken", null));
        }

        [Fact]
        public void FailedLoginsStopAtTheRetryLimit()
        {
            // The retry limit is 3. Three wrong passwords each return null, and the fourth call
            // throws even though its password is correct.
            var loginService = new WebLoginService(fixture.Server.Address, 3);

            Assert.Null(loginService.SendLogin("demo", Secure("wrong"), false, out var message));
            Assert.Contains("incorrect", message);
            Assert.Null(loginService.SendLogin("demo", Secure("wrong"), false, out _));
            Assert.Null(loginService.SendLogin("demo", Secure("wrong"), false, out _));
            Assert.Throws<LoginMaxRetriesExceededException>(() => loginService.SendLogin("demo", Secure("demo-password"), false, out _));
        }

        [Fact]
        public void VersionIsFoundByNameAndByGuid()
        {
            // Looks the product up by name. The expected version and download link come from the
            // data file.
            var byName = Load(LicenseServiceLib.GetApplicationVersionAsXml("LicenseManager"));
            Assert.Equal("success", byName.SelectSingleNode("/Response/@result").Value);
            Assert.Equal("1.6.1", byName.SelectSingleNode("//Version/@string").Value);
            Assert.Equal("https://license-server.example/downloads/LicenseManager-1.6.1.msi", byName.SelectSingleNode("//DownloadLink").InnerText);

            var byGuid = ProductVersionModel.ParseXml(Load(LicenseServiceLib.GetApplicationVersionAsXml(mosaic.ToString())));
            Assert.Equal("Mosaic", byGuid.ProductName);
            Assert.Equal(new Version(1, 9, 0), byGuid.Version);

            // Assert.Throws<Exception> again requires exactly System.Exception.
            Assert.Throws<Exception>(() => LicenseServiceLib.GetApplicationVersionAsXml("Unknown Product"));
        }

        [Fact]
        public void InstalledVersionIsReadFromTheProductsUninstallEntry()
        {
            const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Mosaic";
            // The leading "v" is expected to be dropped, giving 2.1.0. The name "Mosaic" and the
            // mosaic guid must both lead to this same "VP Mosaic" entry.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + uninstallKey, "DisplayVersion", "v2.1.0");
            try
            {
                Assert.Equal(new Version(2, 1, 0), LicenseServiceLib.GetApplicationInstalledVersion("Mosaic"));
                Assert.Equal(new Version(2, 1, 0), LicenseServiceLib.GetApplicationInstalledVersion(mosaic.ToString()));
                // A DisplayVersion that does not parse as a version yields null rather than an
                // exception.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + uninstallKey, "DisplayVersion", "unknown");
                Assert.Null(LicenseServiceLib.GetApplicationInstalledVersion("Mosaic"));
            }
            finally
            {
                // Passing false means no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(uninstallKey, false);
            }
            Assert.Null(LicenseServiceLib.GetApplicationInstalledVersion("Mosaic"));
        }

        [Fact]
        public void AnswersThatAreNoResponseCountAsFailures()
        {
            // A web page where the server should be: the stored versions stay in use.
            Assert.Contains("1.6.1", LicenseServiceLib.GetApplicationVersionAsXml("LicenseManager"));
            // Clearing the last retrieval time and the cache forces the next version lookup to
            // contact the server instead of returning cached data.
            Settings.UpdateInfosLastReteivedFromServer = DateTime.MinValue;
            UpdateStoreModel.InvalidateCache();
            // Answers every request with an HTML page and the default status 200, so the failure
            // lies in the content, not the HTTP status.
            var page = new HttpListener();
            var address = $"http://127.0.0.1:{LicenseServerFixture.FreePort()}/";
            page.Prefixes.Add(address);
            page.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (page.IsListening)
                    {
                        var context = page.GetContext();
                        var body = Encoding.UTF8.GetBytes("<html><body>Site maintenance</body></html>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The page was closed.
                }
            });
            ServerInfo.ServerAddress = address;
            try
            {
                Assert.Contains("1.6.1", LicenseServiceLib.GetApplicationVersionAsXml("LicenseManager"));

                var loginService = new WebLoginService(address);
                Assert.Null(loginService.SendLogin("demo", Secure("demo-password"), false, out var message));
                Assert.Equal("There was an error connecting to the server.", message);
                var cookies = new CookieCollection { new Cookie("wordpress_0a1b", "demo%7C1", "/", "127.0.0.1") };
                Assert.False(loginService.AreLoginCookiesValid(cookies));
                Assert.False(loginService.Logout(cookies));
            }
            finally
            {
                ServerInfo.ServerAddress = fixture.Server.Address;
                UpdateStoreModel.InvalidateCache();
                // Closing the listener makes GetContext throw, which ends the worker loop through
                // its catch.
                page.Close();
            }
        }

        [Fact]
        public void MaintenanceLooksForExpiredSubscriptions()
        {
            // The log file name uses today's local date in the yyyyMMdd format.
            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SYSAFEN", "VP License Service", "service_logs", "svc_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Counts the matching log lines, treating a missing file as 0.
            Func<int> runs = () => File.Exists(logFile) ? File.ReadLines(logFile).Count(l => l.Contains("expired subscription license(s) found")) : 0;
            var before = runs();

            LicenseServiceLib.RenewExpiredSubscriptions();

            // Each maintenance run must add exactly one line to the count.
            Assert.Equal(before + 1, runs());
        }
    }
}
