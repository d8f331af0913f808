/*
 * Turns a license between an XML element tree and a License object, in both directions. ParseXml
 * finds the License element and rejects file versions above 1.0. It then reads each named Property
 * child in turn and throws a wrapped exception that carries the license XML under "LicenseXML".
 * Features are parsed last, through ParseFeatureListFromXml. LicenseToXml writes the same Property
 * names back, with version 1.0, so its output passes ParseXml's version check.
 * LicenseFeaturesToXml supplies the features element.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Xml;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.Shared.Models
{
    public class LicenseModel
    {
        public static License ParseXml(XmlNode xmlNode)
        {
            // When given a document or another element, "//License" searches from the document
            // root and takes the first License element anywhere; if there is none, xmlNode becomes
            // null and the next line throws.
            if (xmlNode.Name != "License")
                xmlNode = xmlNode.SelectSingleNode("//License");
            // A parsed version of 1.0 or lower passes and 1.1 is rejected; a missing
            // license_file_version attribute makes SelectSingleNode return null and throws a
            // NullReferenceException here.
            if (StringValueParser.ParseFloat(xmlNode.SelectSingleNode("@license_file_version").Value) > 1.0)
            {
                var ex = new Exception("The license file version is not supported.");
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw ex;
            }
            LicenseStatus status;
            try
            {
                status = StringValueParser.ParseEnum<LicenseStatus>(xmlNode.SelectSingleNode("Property[@name='status']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid status.", ex);
            }
            // Status is passed to the constructor, and later steps read it back through
            // license.Status to decide whether a missing issued_on is fatal.
            var license = new License(status);
            try
            {
                license.Id = Guid.Parse(xmlNode.SelectSingleNode("Property[@name='guid']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid GUID.", ex);
            }
            try
            {
                // HTML entities are decoded before the lookup, so an encoded value still matches
                // the lower-case keys in LicenseType.
                var serverLicenseTypeString = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("Property[@name='license_type']").InnerText);
                license.LicenseType = LicenseType.FromServerType(serverLicenseTypeString);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid license type.", ex);
            }

            try
            {
                var prettyLicenseTypeNode = xmlNode.SelectSingleNode("Property[@name='pretty_license_type']");
                // Without a pretty_license_type node the enum name is used, so a Trial license
                // shows "Trial"; LicenseToXml never writes this node, so a round-tripped license
                // always takes this fallback.
                license.PrettyLicenseType = prettyLicenseTypeNode != null ? WebUtility.HtmlDecode(prettyLicenseTypeNode.InnerText) : license.LicenseType.ToString();
            }
            catch (Exception ex)
            {
                // Unlike the other blocks, this catch does not rethrow, so parsing continues and
                // PrettyLicenseType keeps whatever value it had.
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
            }
            // This lookup is outside any try, so a missing expiration_date node surfaces as a
            // NullReferenceException without the LicenseXML data.
            var expDate = xmlNode.SelectSingleNode("Property[@name='expiration_date']").InnerText;
            // DateTime.TryParse uses the current culture. An unparseable date is tolerated only
            // when IsTrial is true, and ExpirationDate is then left unassigned here.
            if (DateTime.TryParse(expDate, out var parsed))
            {
                license.ExpirationDate = parsed;
            }
            else if (!license.IsTrial)
            {
                var ex = new Exception("The license contains no valid expiration date.");
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw ex;
            }
            try
            {
                license.ApplicationId = Guid.Parse(xmlNode.SelectSingleNode("Property[@name='application_id']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid application ID.", ex);
            }
            try
            {
                license.ApplicationName = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("Property[@name='application_name']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid application name.", ex);
            }
            try
            {
                license.MachineId = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("Property[@name='machine_id']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid machine id.", ex);
            }
            try
            {
                license.MachineName = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("Property[@name='machine_name']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid machine name.", ex);
            }
            try
            {
                license.IssuedOn = StringValueParser.ParseDateTime(xmlNode.SelectSingleNode("Property[@name='issued_on']").InnerText);
            }
            catch (Exception ex)
            {
                // A Free license may lack a valid issued_on and parsing continues; only an
                // Activated license treats that as fatal.
                if (license.Status == LicenseStatus.Activated)
                {
                    ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                    throw new Exception("The license contains no valid 'issued on' date.", ex);
                }
            }
            try
            {
                license.Owner = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("Property[@name='license_owner']").InnerText);
            }
            catch (Exception ex)
            {
                ex.Data.Add("LicenseXML", xmlNode.OuterXml);
                throw new Exception("The license contains no valid license owner.", ex);
            }
            license.Features = ParseFeatureListFromXml(xmlNode);
            return license;
        }

        private static ObservableCollection<LicenseFeature> ParseFeatureListFromXml(XmlNode xmlNode)
        {
            // The path is relative to the License element: it selects Feature elements under the
            // Property whose name is "features", and gives an empty list when there are none.
            var featureNodes = xmlNode.SelectNodes("Property[@name='features']/Feature");
            var retval = new ObservableCollection<LicenseFeature>();
            foreach (XmlNode featureNode in featureNodes)
            {
                var feature = new LicenseFeature();
                try
                {
                    // Both feature_id and expiration_date attributes must exist; a missing one
                    // yields a null attribute, and the NullReferenceException is caught and
                    // wrapped below.
                    feature.FeatureId = featureNode.Attributes["feature_id"].Value;
                    feature.FeatureName = featureNode.InnerText;
                    // An empty expiration_date, as LicenseFeaturesToXml writes for a feature with
                    // no expiry, fails TryParse, so ExpirationDate stays without a value and the
                    // round trip keeps it empty.
                    if (DateTime.TryParse(featureNode.Attributes["expiration_date"].Value, out var expDate))
                    {
                        feature.ExpirationDate = expDate;
                    }
                    retval.Add(feature);
                }
                catch (Exception ex)
                {
                    // FeaturesXML holds the whole License element, and CurrentlyParsing holds the
                    // single Feature that failed.
                    ex.Data.Add("FeaturesXML", xmlNode.OuterXml);
                    ex.Data.Add("CurrentlyParsing", featureNode.OuterXml);
                    throw new Exception("An error occurred while importing features from XML.", ex);
                }

            }
            return retval;
        }

        /// <summary>
        /// Properties are written as Property elements in a fixed order under a new License root,
        /// and the features element comes last.
        /// </summary>
        public static XmlDocument LicenseToXml(License license)
        {
            var retval = new XmlDocument();
            var lic = retval.AppendChild(retval.CreateElement("License"));
            lic.Attributes.Append(XmlUtil.CreateXmlAttribute(retval, "license_file_version", "1.0"));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("guid"), license.Id, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("status"), license.Status, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("license_type"), license.LicenseType, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("expiration_date"), license.ExpirationDate, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("application_id"), license.ApplicationId, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("application_name"), license.ApplicationName, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("machine_id"), license.MachineId, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("machine_name"), license.MachineName, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("issued_on"), license.IssuedOn, retval));
            lic.AppendChild(XmlUtil.PropertyToXml("Property", new Tuple<string>("license_owner"), license.Owner, retval));
            lic.AppendChild(LicenseFeaturesToXml(license, retval));
            return retval;
        }

        private static XmlElement LicenseFeaturesToXml(License license, XmlDocument xmlDoc)
        {
            // The features element is created with a null value and then filled with one Feature
            // child per feature; a null Features collection leaves it empty.
            var node = XmlUtil.PropertyToXml("Property", new Tuple<string>("features"), null, xmlDoc);
            if (license.Features != null)
            {
                foreach (var feature in license.Features)
                {
                    // A feature that expires is written as yyyy-MM-dd, and one with no expiration
                    // is written as an empty string.
                    var expiration = feature.ExpirationDate.HasValue ? feature.ExpirationDate.Value.ToString("yyyy-MM-dd") : string.Empty;
                    var nodeAttrs = new Tuple<string, string>(expiration, feature.FeatureId);
                    node.AppendChild(XmlUtil.PropertyToXml("Feature", nodeAttrs, feature.FeatureName, xmlDoc));
                }
            }
            return node;
        }
    }
}
