using System;
using System.Net;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using SYSAFEN.Licensing.ServiceLib.Models;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
    /// <summary>
    /// Wrapper around login-related AJAX calls
    /// </summary>
    public class WebLoginService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebLoginService"/> class.
        /// </summary>
        public WebLoginService()
        {
            failedLoginCount = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebLoginService"/> class.
        /// </summary>
        /// <param name="serverAddress">The server address.</param>
        public WebLoginService(string serverAddress) : this()
        {
            this.serverAddress = serverAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebLoginService"/> class.
        /// </summary>
        /// <param name="serverAddress">The server address.</param>
        /// <param name="maxRetries">The maximum retries.</param>
        public WebLoginService(string serverAddress, int maxRetries) : this()
        {
            this.serverAddress = serverAddress;
            this.maxRetries = maxRetries;
        }

        /// <summary>
        /// Retrieves the cookies that are used for authentication by the WordPress server.
        /// Use this method to check WordPress login status.
        /// </summary>
        /// <returns>
        /// Cookies collection that can be used for subsequent calls;
        /// null if the user isn't logged in
        /// </returns>
        public CookieCollection GetLoginCookies()
        {
            lock (getLoginCookiesLock)
            {
                if (!AreLoginCookiesValid(Settings.LoginCookies))
                    Settings.LoginCookies = null;

                return Settings.LoginCookies;
            }
        }

        /// <summary>
        /// Retrieves the cookies that are used for authentication by the WordPress server,
        /// or null if the username/password combination is invalid.
        /// If cookies were previously stored, make sure they belong to the specified username;
        /// if not, submit new login data to the server.
        /// </summary>
        /// <param name="username">The WordPress username.</param>
        /// <param name="password">The WordPress password.</param>
        /// <param name="staySignedIn">if set to <c>true</c> then the login session is kept for a longer period.</param>
        /// <returns>A <see cref="CookieCollection"/> object containing authentication information.</returns>
        public CookieCollection GetLoginCookies(string username, SecureString password, bool staySignedIn)
        {
            return GetLoginCookies(username, password, staySignedIn, out string serverMessage);
        }

        /// <summary>
        /// Retrieves the cookies that are used for authentication by the WordPress server,
        /// or null if the username/password combination is invalid.
        /// If cookies were previously stored, make sure they belong to the specified username;
        /// if not, submit new login data to the server.
        /// </summary>
        /// <param name="username">The WordPress username.</param>
        /// <param name="password">The WordPress password.</param>
        /// <param name="staySignedIn">if set to <c>true</c> then the login session is kept for a longer period.</param>
        /// <param name="serverMessage">The server message.</param>
        /// <returns>A <see cref="CookieCollection" /> object containing authentication information.</returns>
        public CookieCollection GetLoginCookies(string username, SecureString password, bool staySignedIn, out string serverMessage)
        {
            serverMessage = null;

            CookieCollection result = Settings.LoginCookies;
            if (!AreLoginCookiesValid(result) || GetUsernameFromLoginCookies(result) != username)
            {
                Settings.LoginCookies = null;
                result = SendLogin(username, password, staySignedIn, out serverMessage);
                if (result != null)
                    Settings.LoginCookies = result;
            }
            return result;
        }

        /// <summary>
        /// Determines whether a user ir currently logged in to the WooCommerce site.
        /// </summary>
        /// <returns>
        ///   <c> true if the user is logged in; otherwise, <c> false </c>.</c>
        /// </returns>
        public bool IsLoggedIn()
        {
            return AreLoginCookiesValid(Settings.LoginCookies);
        }

        /// <summary>
        /// Determines whether the specified cookie collection contains valid login cookies.
        /// The result of the server check is cached for one second.
        /// </summary>
        /// <param name="cookies">The cookies.</param>
        /// <returns>
        ///   <c>true</c> if login cookies are valid; otherwise, <c>false</c>.
        /// </returns>
        public bool AreLoginCookiesValid(CookieCollection cookies)
        {
            LogService.LogDebug(nameof(AreLoginCookiesValid), true);
            if (cookies == null || cookies.Count == 0)
                return false;

            string hash = GetCookieCollectionHash(cookies);
            object result = MemoryCache.Default.Get(hash);
            if (result != null)
            {
                LogService.LogDebug($"Using cached value ({result})", true);
                return (bool)result;
            }

            HttpWebResponse response = null;
            XmlDocument responseXml = null;

            try
            {
                using (WwwFormUrlencoded req = new WwwFormUrlencoded(serverAddress + ServerInfo.AdminAjaxPage))
                {
                    req.UserAgent = ServerInfo.UserAgent;
                    req.Cookies.Add(cookies);
                    req.Fields.Add("action", ServerInfo.ActionCheckLoginCookies);

                    // Disposed in finally, so that the catch can still read it.
                    response = req.Send();
                    if (response == null)
                        return false;

                    responseXml = new XmlDocument();
                    responseXml.Load(response.GetResponseStream());
                    bool success = responseXml.SelectSingleNode("/Response").Attributes["result"].Value == "success";

                    MemoryCache.Default.Set(hash, success, DateTime.Now.AddSeconds(1));
                    return success;
                }
            }
            catch (Exception ex)
            {
                ex.Data.Add(nameof(response), response);
                if (response != null)
                {
                    ex.Data.Add($"{nameof(response)}.ContentType", response.ContentType);
                    ex.Data.Add($"{nameof(response)}.ContentLength", response.ContentLength);
                    ex.Data.Add($"{nameof(response)}.Headers", response.Headers);
                }

                ex.Data.Add(nameof(responseXml), responseXml?.ToString());
                if (responseXml != null)
                {
                    ex.Data.Add($"{nameof(responseXml)}.OuterXml", responseXml.OuterXml);
                }

                LogService.LogError(new
                    Exception("There was a problem while checking login cookies validity.", ex), true);
                return false;
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Gets the cookie collection hash.
        /// </summary>
        /// <param name="cookies">The cookies.</param>
        /// <returns></returns>
        private string GetCookieCollectionHash(CookieCollection cookies)
        {
            return CookieUtil.GetHeaderFromCookieCollection(cookies);
        }

        /// <summary>
        /// Submits the username and password to the server. If the login succeeds, returns
        /// the cookies that will identify user across subsequent calls.
        /// The cookies should not be considered permanent.
        /// </summary>
        /// <param name="username">The user name.</param>
        /// <param name="password">The user password.</param>
        /// <param name="keepSignedIn">if set to <c>true</c>, login session is kept longer.</param>
        /// <param name="serverMessage">The server message.</param>
        /// <returns>
        /// A <see cref="CookieCollection" /> object containing authentication information.
        /// </returns>
        /// <exception cref="SYSAFEN.Licensing.ServiceLib.Services.LoginMaxRetriesExceededException"></exception>
        public CookieCollection SendLogin(string username, SecureString password, bool keepSignedIn, out string serverMessage)
        {
            LogService.LogDebug($"Trying to log in to server (username:{username})", true);

            if (failedLoginCount >= maxRetries)
            {
                LogService.LogDebug("Login attempt failed - too many retries.", true);
                throw new LoginMaxRetriesExceededException("Exceeded maximum number of login attempts.");
            }

            HttpWebResponse response = null;
            XmlDocument responseXml = null;

            using (WwwFormUrlencoded req = new WwwFormUrlencoded(serverAddress + ServerInfo.AdminAjaxPage))
            {
                req.UserAgent = ServerInfo.UserAgent;
                req.Fields.Add("action", ServerInfo.ActionLogin);
                req.Fields.Add("log", username);
                req.Fields.Add("pwd", ConvertToUnsecureString(password));

                if (keepSignedIn)
                    req.Fields.Add("rememberme", "forever");

                try
                {
                    // Disposed in finally, so that the catch can still read it.
                    response = req.Send();
                    responseXml = new XmlDocument();
                    responseXml.Load(response.GetResponseStream());
                    serverMessage = responseXml.SelectSingleNode("//Message").InnerText;

                    if (responseXml.SelectSingleNode("/Response").Attributes["result"].Value == "success")
                    {
                        LogService.LogDebug("Login attempt succeeded.", true);
                        failedLoginCount = 0;
                        response.Cookies = CookieUtil.GetAllCookiesFromHeader(response.Headers["Set-Cookie"], response.ResponseUri.Host);
                        return response.Cookies;
                    }
                    else
                    {
                        LogService.LogDebug($"Login attempt failed. Server message: {serverMessage}", true);
                        ++failedLoginCount;
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    ex.Data.Add(nameof(response), response);
                    if (response != null)
                    {
                        ex.Data.Add($"{nameof(response)}.ContentType", response.ContentType);
                        ex.Data.Add($"{nameof(response)}.ContentLength", response.ContentLength);
                        ex.Data.Add($"{nameof(response)}.Headers", response.Headers);
                    }

                    ex.Data.Add(nameof(responseXml), responseXml?.ToString());
                    if (responseXml != null)
                    {
                        ex.Data.Add($"{nameof(responseXml)}.OuterXml", responseXml.OuterXml);
                    }

                    LogService.LogError(new Exception("There was a problem while sending login information.", ex), true);
                    serverMessage = "There was an error connecting to the server.";
                    return null;
                }
                finally
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Logs the user out using the login cookies obtained earlier during backend authentication.
        /// </summary>
        /// <returns></returns>
        public bool Logout()
        {
            return Logout(Settings.LoginCookies);
        }

        /// <summary>
        /// Logs the user out using the login cookies obtained earlier during backend authentication.
        /// </summary>
        /// <param name="cookies">The cookies.</param>
        /// <returns></returns>
        public bool Logout(CookieCollection cookies)
        {
            using (WwwFormUrlencoded req = new WwwFormUrlencoded(serverAddress + ServerInfo.AdminAjaxPage))
            {
                req.UserAgent = ServerInfo.UserAgent;
                req.Cookies.Add(cookies);
                req.Fields.Add("action", ServerInfo.ActionLogout);
                HttpWebResponse response = null;
                XmlDocument responseXml = null;

                try
                {
                    // Disposed in finally, so that the catch can still read it.
                    response = req.Send();
                    responseXml = new XmlDocument();
                    responseXml.Load(response.GetResponseStream());

                    bool success = responseXml.SelectSingleNode("/Response").Attributes["result"].Value == "success";
                    if (success)
                    {
                        Settings.LoginCookies = null;
                    }

                    return success;
                }
                catch (Exception ex)
                {
                    ex.Data.Add(nameof(response), response);
                    if (response != null)
                    {
                        ex.Data.Add($"{nameof(response)}.ContentType", response.ContentType);
                        ex.Data.Add($"{nameof(response)}.ContentLength", response.ContentLength);
                        ex.Data.Add($"{nameof(response)}.Headers", response.Headers);
                    }

                    ex.Data.Add(nameof(responseXml), responseXml?.ToString());
                    if (responseXml != null)
                    {
                        ex.Data.Add($"{nameof(responseXml)}.OuterXml", responseXml.OuterXml);
                    }

                    LogService.LogError(new Exception("There was a problem while logging out.", ex), true);
                    return false;
                }
                finally
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Converts a <see cref="SecureString"/> object to string.
        /// </summary>
        /// <param name="secstrPassword">The <see cref="SecureString"/> object.</param>
        /// <returns>String contents of the passed <see cref="SecureString"/></returns>
        private static string ConvertToUnsecureString(SecureString secstrPassword)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secstrPassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Extracts the username from the WordPress login cookies.
        /// </summary>
        /// <param name="cookies">The cookies.</param>
        /// <returns>The username, or null if no login cookie was found.</returns>
        public static string GetUsernameFromLoginCookies(CookieCollection cookies)
        {
            if (cookies == null || cookies.Count == 0)
                return null;

            Regex regex = new Regex(@"wordpress(_sec)*_[A-Fa-f0-9]+=(?<username>[^%]+)%", RegexOptions.IgnoreCase);
            foreach (var item in cookies)
            {
                Match m = regex.Match(item.ToString());
                if (m.Success)
                    return m.Groups["username"].Value;
            }

            return null;
        }

        private static object getLoginCookiesLock = new object();

        private int failedLoginCount;
        private string serverAddress = ServerInfo.ServerAddress;
        private int maxRetries = 5;
    }
}
