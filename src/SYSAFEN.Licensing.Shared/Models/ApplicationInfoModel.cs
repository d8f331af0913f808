/*
 * Turns an ApplicationInfo XML element into an ApplicationInfo object, along with the licenses
 * listed under it. ParseXml finds the element and rejects format versions above 1. It then reads
 * the ID, name and license counts, and any download or buy links. ParseLicensesListFromXml builds
 * each license through LicenseModel.ParseXml, and ParseXml then stamps the application's ID and
 * name onto every license. Required fields that fail are rethrown as a wrapped Exception, with the
 * offending XML attached in Data for diagnostics.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Xml;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// Represents the ApplicationInfo model class.
    /// </summary>
    public class ApplicationInfoModel
    {
        #region XML Handling
        /// <summary>
        /// Generates an <see cref="ApplicationInfo"/> object from the given xml node.
        /// </summary>
        public static ApplicationInfo ParseXml(XmlNode xmlNode)
        {
            // if this is no application info node, try to search for an application info
            if (xmlNode.Name != "ApplicationInfo")
            {
                try
                {
                    // The leading "//" searches the whole owning document from its root, not only
                    // below this node, and takes the first ApplicationInfo in document order.
                    xmlNode = xmlNode.SelectSingleNode("//ApplicationInfo");
                }
                catch (Exception e)
                {
                    // The XML is attached to the caught exception, which becomes the inner
                    // exception, so the details survive the wrapping.
                    e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                    throw new Exception("The given XML is not a valid ApplicationInfo XML.", e);
                }
            }

            var format = xmlNode.SelectSingleNode("@format").Value.ParseFloat();
            // Versions up to 1 are accepted: for example "1" or "0.9" pass, while "1.1" is
            // rejected.
            if (format > 1d)
            {
                var e = new Exception("The application info file version is not supported.");
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw e;
            }

            ApplicationInfo res = new ApplicationInfo();
            try
            {
                // A missing attribute makes SelectSingleNode return null, so reading Value throws;
                // a malformed GUID makes Guid.Parse throw. Both are caught and rethrown below.
                res.ApplicationId = Guid.Parse(xmlNode.SelectSingleNode("@app_id").Value);
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw new Exception("The application info XML contains no valid application ID.", e);
            }
            try
            {
                // The name is HTML-decoded, so entities such as "&amp;" become plain characters.
                res.ApplicationName = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("@app_name").Value);
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw new Exception("The application info XML contains no valid application name.", e);
            }

            try
            {
                // The three counts are parsed independently; nothing here checks that active plus
                // free equals the total.
                res.TotalLicenses = xmlNode.SelectSingleNode("@total_licenses").Value.ParseInt();
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw new Exception("The application info XML contains no valid total number of licenses.", e);
            }
            try
            {
                res.TotalActiveLicenses = xmlNode.SelectSingleNode("@total_active").Value.ParseInt();
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw new Exception("The application info XML contains no valid total number of active licenses.", e);
            }
            try
            {
                res.TotalFreeLicenses = xmlNode.SelectSingleNode("@total_free").Value.ParseInt();
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
                throw new Exception("The application info XML contains no valid total number of free licenses.", e);
            }
            // Links are optional. An absent node yields null, while a malformed URI throws inside
            // the try, so the property is not assigned and parsing carries on.
            try
            {
                var downloadNode = xmlNode.SelectSingleNode("Links/Link[@name='Download']");
                res.DownloadLink = downloadNode != null ? new Uri(WebUtility.HtmlDecode(downloadNode.InnerText)) : null;
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
            }
            try
            {
                var buyNode = xmlNode.SelectSingleNode("Links/Link[@name='Buy']");
                res.BuyLicenseLink = buyNode != null ? new Uri(WebUtility.HtmlDecode(buyNode.InnerText)) : null;
            }
            catch (Exception e)
            {
                e.Data.Add("ApplicationInfoXML", xmlNode.OuterXml);
            }

            // create the license list
            res.Licenses = ParseLicensesListFromXml(xmlNode);

            // This overwrites whatever application ID and name LicenseModel.ParseXml may have set
            // on each license.
            foreach (var license in res.Licenses)
            {
                license.ApplicationId = res.ApplicationId;
                license.ApplicationName = res.ApplicationName;
            }
            return res;
        }

        /// <summary>
        /// Parse a list of licenses from an XmlNode.
        /// </summary>
        private static ObservableCollection<License> ParseLicensesListFromXml(XmlNode xmlNode)
        {
            // The relative path "License" matches only direct child elements, so no License
            // elements means an empty collection.
            XmlNodeList licenseNodes = xmlNode.SelectNodes("License");
            var res = new ObservableCollection<License>();
            foreach (XmlNode licenseNode in licenseNodes)
            {
                // The first license that fails aborts the whole list; no partial collection is
                // returned.
                try
                {
                    res.Add(LicenseModel.ParseXml(licenseNode));
                }
                catch (Exception e)
                {
                    // Both the full parent XML and the single failing License element are
                    // recorded, so the bad entry can be located.
                    e.Data.Add("LicensesXML", xmlNode.OuterXml);
                    e.Data.Add("CurrentlyParsing", licenseNode.OuterXml);
                    throw new Exception("An error occurred while importing licenses from XML.", e);
                }
            }
            return res;
        }
        #endregion
    }
}
