/*
 * Fetches the server's list of product versions in one request and returns the parsed XML. Any
 * failure is turned into an error document, so callers get a document rather than an exception.
 */
using System;
using System.IO;
using System.Xml;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    public class OnlineAppUpdatesService
    {
        /// <summary>
        /// The address is copied when the instance is created, so a later change of
        /// ServerInfo.ServerAddress does not reach an existing instance.
        /// </summary>
        private string serverAddress = ServerInfo.ServerAddress;

        /// <summary>
        /// Asks the server for the newest version of every product; the answer holds one
        /// ProductVersion element per product, or is an error Response.
        /// </summary>
        public XmlDocument ListVersions()
        {
            LogService.LogDebug("OnlineAppUpdatesService.ListVersions");

            string responseString = null;

            try
            {
                var https = new WwwFormUrlencoded(this.serverAddress + ServerInfo.AdminAjaxPage)
                {
                    UserAgent = ServerInfo.UserAgent
                };

                https.Fields.Add("action", ServerInfo.ActionListVersions);
                // The current UTC time is sent as Unix timestamp text along with the action.
                https.Fields.Add("timestamp", DateTimeUtil.DateTimeToUnixTimestamp(DateTime.UtcNow).ToString());

                using (var response = https.Send())
                {
                    using (var responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = responseStream.ReadToEnd();
                        LogService.LogDebug(string.Format("Server response: {0}{1}", Environment.NewLine, responseString));

                        var responseXml = new XmlDocument();
                        responseXml.LoadXml(responseString);

                        return responseXml;
                    }
                }
            }
            catch (Exception ex)
            {
                // This holds null when the failure came before the body was read, and the raw body
                // when it was read but could not be loaded as XML.
                ex.Data["Response"] = responseString;
                LogService.LogError(new Exception("There was an error while getting the application versions list.", ex));

                return ex.GetResponseXml();
            }
        }
    }
}
