using System;
using System.Globalization;
using System.Xml;

namespace SYSAFEN.Licensing.Shared.Utils
{
    /// <summary>
    /// Writes the elements of the license file format.
    /// </summary>
    public static class XmlUtil
    {
        public static XmlAttribute CreateXmlAttribute(XmlDocument xmlDoc, string name, string value)
        {
            var attribute = xmlDoc.CreateAttribute(name);
            attribute.Value = value;
            return attribute;
        }

        /// <summary>
        /// Creates an element holding the value as text. A one-item tuple gives the element's name
        /// attribute (a Property); a two-item tuple gives a Feature's expiration date and ID.
        /// A null value leaves the element empty.
        /// </summary>
        public static XmlElement PropertyToXml(string elementName, object attributes, object value, XmlDocument xmlDoc)
        {
            var element = xmlDoc.CreateElement(elementName);
            if (attributes is Tuple<string> property)
            {
                element.Attributes.Append(CreateXmlAttribute(xmlDoc, "name", property.Item1));
            }
            else if (attributes is Tuple<string, string> feature)
            {
                element.Attributes.Append(CreateXmlAttribute(xmlDoc, "expiration_date", feature.Item1));
                element.Attributes.Append(CreateXmlAttribute(xmlDoc, "feature_id", feature.Item2));
            }

            if (value is DateTime date)
            {
                // No zone is written, so reading the text back gives the same date and time.
                element.InnerText = date.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            else if (value != null)
            {
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return element;
        }
    }
}
