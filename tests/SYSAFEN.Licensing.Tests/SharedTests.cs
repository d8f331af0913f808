/*
 * Checks the shared licensing models against XML. A license is written out and read back, an
 * application info response is parsed, and an exception is turned into the error response that
 * clients read. LicenseOfAnotherMachine builds the sample license that these tests use. It is
 * internal, so other test classes in this assembly can build the same license.
 */
using System;
using System.Linq;
using System.Xml;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using Xunit;

// The service tests share the registry and the license server stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SYSAFEN.Licensing.Tests
{
    public class SharedTests
    {
        /// <summary>
        /// A license of another machine, which no check of the service accepts.
        /// </summary>
        internal static License LicenseOfAnotherMachine()
        {
            var license = new License(LicenseStatus.Activated)
            {
                Id = Guid.NewGuid(),
                LicenseType = LicenseType.Types.Subscription,
                ExpirationDate = new DateTime(2027, 3, 1, 12, 30, 0),
                ApplicationId = Guid.NewGuid(),
                ApplicationName = "Walls & Tiles",
                MachineId = "another-machine",
                MachineName = "OTHER-PC",
                IssuedOn = new DateTime(2026, 3, 1, 8, 0, 0),
                Owner = "demo"
            };
            // One feature has an expiration date and one has none, so the round trip covers both
            // cases.
            license.Features.Add(new LicenseFeature { FeatureId = "export", FeatureName = "Export", ExpirationDate = new DateTime(2027, 1, 31) });
            license.Features.Add(new LicenseFeature { FeatureId = "print", FeatureName = "Print" });
            return license;
        }

        [Fact]
        public void LicenseWithTwoFeaturesReadsBackUnchanged()
        {
            var license = LicenseOfAnotherMachine();

            var read = LicenseModel.ParseXml(LicenseModel.LicenseToXml(license));

            // Ten scalar properties are compared as two arrays, so one assertion covers the whole
            // license.
            Assert.Equal(
                new object[] { license.Id, license.Status, license.LicenseType, license.ExpirationDate, license.ApplicationId, license.ApplicationName, license.MachineId, license.MachineName, license.IssuedOn, license.Owner },
                new object[] { read.Id, read.Status, read.LicenseType, read.ExpirationDate, read.ApplicationId, read.ApplicationName, read.MachineId, read.MachineName, read.IssuedOn, read.Owner });
            // "print Print " ends in a space because the second feature has no date, which formats
            // as empty.
            Assert.Equal(new[] { "export Export 2027-01-31", "print Print " },
                read.Features.Select(f => $"{f.FeatureId} {f.FeatureName} {f.ExpirationDate:yyyy-MM-dd}"));
        }

        private static XmlDocument ApplicationInfoXml(string appIdAttribute)
        {
            // Two copies of the sample license are built, each with its own random ApplicationId,
            // and their XML is embedded in the response.
            var licenses = string.Concat(Enumerable.Range(0, 2).Select(i => LicenseModel.LicenseToXml(LicenseOfAnotherMachine()).DocumentElement.OuterXml));
            var xml = new XmlDocument();
            // appIdAttribute is inserted as it stands, so passing "" leaves out app_id altogether.
            // The app_name value "Walls &amp;amp; Tiles" loads as "Walls &amp; Tiles", and the
            // parser is expected to decode it once more to "Walls & Tiles". Only a Download link
            // is given, so there is no buy link.
            xml.LoadXml($"<Response result=\"success\"><ApplicationInfo format=\"1\" {appIdAttribute} app_name=\"Walls &amp;amp; Tiles\" total_licenses=\"3\" total_active=\"2\" total_free=\"1\">" +
                "<Links><Link name=\"Download\">https://license-server.example/downloads/WallsAndTiles.msi</Link></Links>" + licenses + "</ApplicationInfo></Response>");
            return xml;
        }

        [Fact]
        public void ApplicationInfoWithTwoLicensesIsRead()
        {
            var appInfo = ApplicationInfoModel.ParseXml(ApplicationInfoXml("app_id=\"882b2ad7-8747-4b86-98f8-8b042bcb64d6\""));

            Assert.Equal(new Guid("882b2ad7-8747-4b86-98f8-8b042bcb64d6"), appInfo.ApplicationId);
            Assert.Equal("Walls & Tiles", appInfo.ApplicationName);
            Assert.Equal(new[] { 3, 2, 1 }, new[] { appInfo.TotalLicenses, appInfo.TotalActiveLicenses, appInfo.TotalFreeLicenses });
            Assert.Equal("https://license-server.example/downloads/WallsAndTiles.msi", appInfo.DownloadLink.ToString());
            Assert.Null(appInfo.BuyLicenseLink);
            Assert.Equal(2, appInfo.Licenses.Count);
            // The licenses had random ApplicationIds of their own, so this passes only if the
            // parser gives each one the application's ID.
            Assert.All(appInfo.Licenses, l => Assert.Equal(appInfo.ApplicationId, l.ApplicationId));
        }

        [Fact]
        public void ApplicationInfoWithoutApplicationIdIsRefusedWithItsXml()
        {
            // With no app_id, parsing must fail with this exact message, and the inner exception
            // must carry the raw XML under the ApplicationInfoXML data key.
            var ex = Assert.Throws<Exception>(() => ApplicationInfoModel.ParseXml(ApplicationInfoXml("")));

            Assert.Equal("The application info XML contains no valid application ID.", ex.Message);
            Assert.Contains("total_licenses=\"3\"", (string)ex.InnerException.Data["ApplicationInfoXML"]);
        }

        [Fact]
        public void ExceptionBecomesTheErrorResponseThatClientsParse()
        {
            var response = new XmlDocument();
            // GetXmlString must produce a Response element with result="error" and the exception
            // message in a Message child.
            response.LoadXml(new InvalidOperationException("You are not logged in.").GetXmlString());

            Assert.Equal("error", response.SelectSingleNode("/Response").Attributes["result"].Value);
            Assert.Equal("You are not logged in.", response.SelectSingleNode("/Response/Message").InnerText);
        }
    }
}
