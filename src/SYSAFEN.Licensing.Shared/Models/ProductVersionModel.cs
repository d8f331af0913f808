using System;
using System.Net;
using System.Xml;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// Reads the ProductVersion entries of the update server, e.g.
    /// &lt;ProductVersion product_id="..." product_name="Mosaic"&gt;&lt;Version string="1.9.0" /&gt;&lt;DownloadLink&gt;...&lt;/DownloadLink&gt;&lt;/ProductVersion&gt;
    /// </summary>
    public class ProductVersionModel
    {
        /// <summary>
        /// Accepts the ProductVersion element itself or any node in a document containing one.
        /// </summary>
        public static ProductVersion ParseXml(XmlNode xmlNode)
        {
            if (xmlNode.Name != "ProductVersion")
                xmlNode = xmlNode.SelectSingleNode("//ProductVersion");
            if (xmlNode == null)
                throw new Exception("The given XML is not a valid ProductVersion XML.");

            var res = new ProductVersion();
            try
            {
                res.ProductId = Guid.Parse(xmlNode.SelectSingleNode("@product_id").Value);
            }
            catch (Exception e)
            {
                e.Data.Add("ProductVersionXML", xmlNode.OuterXml);
                throw new Exception("The product version XML contains no valid product ID.", e);
            }
            try
            {
                res.ProductName = WebUtility.HtmlDecode(xmlNode.SelectSingleNode("@product_name").Value);
            }
            catch (Exception e)
            {
                e.Data.Add("ProductVersionXML", xmlNode.OuterXml);
                throw new Exception("The product version XML contains no valid product name.", e);
            }
            try
            {
                res.Version = Version.Parse(xmlNode.SelectSingleNode("Version/@string").Value);
            }
            catch (Exception e)
            {
                e.Data.Add("ProductVersionXML", xmlNode.OuterXml);
                throw new Exception("The product version XML contains no valid version.", e);
            }
            try
            {
                // As with the links of an application info, a bad link leaves the property unset.
                var downloadNode = xmlNode.SelectSingleNode("DownloadLink");
                res.DownloadLink = downloadNode != null ? new Uri(WebUtility.HtmlDecode(downloadNode.InnerText)) : null;
            }
            catch (Exception)
            {
                res.DownloadLink = null;
            }
            return res;
        }
    }
}
