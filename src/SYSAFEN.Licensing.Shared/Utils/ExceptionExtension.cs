using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace SYSAFEN.Licensing.Shared.Utils
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// The exception with its type, message, Data entries and stack trace, followed by each
        /// inner exception in the same form.
        /// </summary>
        public static string GetExceptionString(this Exception e)
        {
            var sb = new StringBuilder();
            for (var current = e; current != null; current = current.InnerException)
            {
                if (current != e)
                    sb.AppendLine("--- Inner exception ---");
                sb.AppendLine($"{current.GetType().FullName}: {current.Message}");
                foreach (DictionaryEntry entry in current.Data)
                {
                    sb.AppendLine($"  Data[{entry.Key}] = {entry.Value}");
                }
                if (current.StackTrace != null)
                    sb.AppendLine(current.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The error answer that every client parses, as a string.
        /// </summary>
        public static string GetXmlString(this Exception e)
        {
            return e.GetResponseXml().OuterXml;
        }

        /// <summary>
        /// The error answer that every client parses:
        /// &lt;Response result="error"&gt;&lt;Message&gt;the exception's message&lt;/Message&gt;&lt;/Response&gt;
        /// </summary>
        public static XmlDocument GetResponseXml(this Exception e)
        {
            var xmlDoc = new XmlDocument();
            var response = xmlDoc.AppendChild(xmlDoc.CreateElement("Response"));
            response.Attributes.Append(XmlUtil.CreateXmlAttribute(xmlDoc, "result", "error"));
            response.AppendChild(xmlDoc.CreateElement("Message")).InnerText = e.Message;
            return xmlDoc;
        }
    }
}
