/*
 * Sends the licensing server's three admin-ajax requests (activate, release and list licenses) and
 * hands each reply back as an XmlDocument. Every call follows the same path: return null at once
 * if there are no login cookies, then build a form request from the server address, user agent,
 * cookies, an action field, call-specific fields and a timestamp, send it, read the whole body and
 * parse it as XML. The only shared state is the server address fixed at construction. Exceptions
 * are not rethrown; the raw reply text is attached to the exception, which is logged and turned
 * into the return value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    public class OnlineStoreService
    {
        /// <summary>
        /// This initializer runs before either constructor body, so the parameterless constructor
        /// keeps the ServerInfo address and the other constructor overwrites it.
        /// </summary>
        private string serverAddress = ServerInfo.ServerAddress;

        public OnlineStoreService()
        {
        }

        public OnlineStoreService(string serverAddress)
        {
            this.serverAddress = serverAddress;
        }


        #region Activation

        /// <summary>
        /// Passes a null licenseId, so the request carries no license_id field.
        /// </summary>
        public XmlDocument ActivateLicense(Guid applicationId, string applicationKey, string machineId, string machineName, CookieCollection loginCookies)
        {
            return this.ActivateLicense(applicationId, applicationKey, machineId, machineName, null, loginCookies);
        }

        public XmlDocument ActivateLicense(Guid applicationId, string applicationKey, string machineId, string machineName, Guid? licenseId, CookieCollection loginCookies)
        {
            LogService.LogDebug("OnlineStoreService.ActivateLicense");

            // Declared outside the try so the catch block can attach whatever body was read; it
            // stays null if the failure happens before the body is read.
            string responseString = null;

            try
            {
                // A missing session returns null without any request, which callers can tell apart
                // from the error path, where a document built from the exception comes back.
                if (loginCookies == null)
                {
                    return null;
                }

                var https = new WwwFormUrlencoded(this.serverAddress + ServerInfo.AdminAjaxPage)
                {
                    UserAgent = ServerInfo.UserAgent
                };
                https.Cookies.Add(loginCookies);

                https.Fields.Add("action", ServerInfo.ActionActivateLicense);
                // The "D" format gives the 36-character hyphenated form without braces, e.g.
                // 0f8fad5b-d9cb-469f-a165-70867728950e, independent of the current culture.
                https.Fields.Add("application_id", applicationId.ToString("D", CultureInfo.InvariantCulture));
                https.Fields.Add("application_key", applicationKey);
                https.Fields.Add("machine_id", machineId);
                https.Fields.Add("machine_name", machineName);
                // license_id is optional; it is only sent when a specific license is requested.
                if (licenseId != null)
                {
                    https.Fields.Add("license_id", licenseId.Value.ToString("D", CultureInfo.InvariantCulture));
                }
                https.Fields.Add("timestamp", DateTimeUtil.DateTimeToUnixTimestamp(DateTime.UtcNow).ToString());

                // Both the response and its stream reader are disposed when the block ends,
                // including when LoadXml throws.
                using (var response = https.Send())
                {
                    using (var responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = responseStream.ReadToEnd();
                        LogService.LogDebug(string.Format("Server response: {0}{1}", Environment.NewLine, responseString));

                        // With PreserveWhitespace set, whitespace in the server's text is kept as
                        // nodes in the loaded document instead of being dropped.
                        var responseXml = new XmlDocument
                        {
                            PreserveWhitespace = true
                        };

                        // An empty or non-XML body makes LoadXml throw; responseString is already
                        // set by then, so the catch records the exact text the server sent.
                        responseXml.LoadXml(responseString);

                        return responseXml;
                    }
                }
            }
            catch (Exception ex)
            {
                // Stores the raw reply under the "Response" key of the exception's Data so it is
                // logged with the wrapped error.
                ex.Data["Response"] = responseString;
                LogService.LogError(new Exception("There was an error while activating license.", ex));

                // Instead of rethrowing, the method returns what the GetResponseXml extension
                // produces from the exception.
                return ex.GetResponseXml();
            }
        }


        public XmlDocument ReleaseLicense(Guid applicationId, string machineId, string machineName, CookieCollection loginCookies)
        {
            return this.ReleaseLicense(applicationId, machineId, machineName, null, loginCookies);
        }

        /// <summary>
        /// Same request flow as ActivateLicense, but without the application_key field.
        /// </summary>
        public XmlDocument ReleaseLicense(Guid applicationId, string machineId, string machineName, Guid? licenseId, CookieCollection loginCookies)
        {
            LogService.LogDebug("OnlineStoreService.ReleaseLicense");

            string responseString = null;

            try
            {
                if (loginCookies == null)
                {
                    return null;
                }

                var https = new WwwFormUrlencoded(this.serverAddress + ServerInfo.AdminAjaxPage)
                {
                    UserAgent = ServerInfo.UserAgent
                };
                https.Cookies.Add(loginCookies);

                https.Fields.Add("action", ServerInfo.ActionReleaseLicense);
                https.Fields.Add("application_id", applicationId.ToString("D", CultureInfo.InvariantCulture));
                https.Fields.Add("machine_id", machineId);
                https.Fields.Add("machine_name", machineName);
                if (licenseId != null)
                {
                    https.Fields.Add("license_id", licenseId.Value.ToString("D", CultureInfo.InvariantCulture));
                }
                https.Fields.Add("timestamp", DateTimeUtil.DateTimeToUnixTimestamp(DateTime.UtcNow).ToString());

                using (var response = https.Send())
                {
                    using (var responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = responseStream.ReadToEnd();
                        LogService.LogDebug(string.Format("Server response: {0}{1}", Environment.NewLine, responseString));

                        var responseXml = new XmlDocument { PreserveWhitespace = true };
                        responseXml.LoadXml(responseString);

                        return responseXml;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Data["Response"] = responseString;
                LogService.LogError(new Exception("There was an error while releasing license.", ex));

                return ex.GetResponseXml();
            }
        }

        #endregion


        #region Licenses list

        /// <summary>
        /// Sends only the action and timestamp fields, so the login cookies are what tie the reply
        /// to a user.
        /// </summary>
        public XmlDocument ListLicenses(CookieCollection loginCookies)
        {
            LogService.LogDebug("OnlineStoreService.ListLicenses");

            string responseString = null;

            try
            {
                if (loginCookies == null)
                {
                    // Unlike the two activation calls, this path logs the missing cookies before
                    // returning null.
                    LogService.LogDebug("No login cookies.");
                    return null;
                }

                var https = new WwwFormUrlencoded(this.serverAddress + ServerInfo.AdminAjaxPage)
                {
                    UserAgent = ServerInfo.UserAgent
                };
                https.Cookies.Add(loginCookies);

                https.Fields.Add("action", ServerInfo.ActionListLicenses);
                https.Fields.Add("timestamp", DateTimeUtil.DateTimeToUnixTimestamp(DateTime.UtcNow).ToString());

                using (var response = https.Send())
                {
                    using (var responseStream = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = responseStream.ReadToEnd();
                        LogService.LogDebug(string.Format("Server response: {0}{1}", Environment.NewLine, responseString));

                        var responseXml = new XmlDocument
                        {
                            PreserveWhitespace = true
                        };

                        responseXml.LoadXml(responseString);

                        return responseXml;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Data["Response"] = responseString;
                LogService.LogError(new Exception("There was an error while getting licenses list.", ex));

                return ex.GetResponseXml();
            }
        }

        #endregion

    }

}
