using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SYSAFEN.Licensing.Shared.Utils.HttpUtils
{
    /// <summary>
    /// Converts between cookies and the text of a Set-Cookie header, in which several cookies are
    /// separated by commas. Each method is the inverse of the other.
    /// </summary>
    public static class CookieUtil
    {
        private const string expiresFormat = "ddd, dd-MMM-yyyy HH:mm:ss 'GMT'";

        /// <summary>
        /// Reads every cookie of a Set-Cookie header; a cookie without a domain attribute gets the
        /// given host. An empty or null header gives an empty collection.
        /// </summary>
        public static CookieCollection GetAllCookiesFromHeader(string header, string host)
        {
            var cookies = new CookieCollection();
            if (string.IsNullOrEmpty(header))
                return cookies;

            foreach (var cookieText in SplitCookies(header))
            {
                var parts = cookieText.Split(';');
                var nameValue = parts[0].Split(new[] { '=' }, 2);
                if (nameValue.Length < 2 || string.IsNullOrWhiteSpace(nameValue[0]))
                    continue;

                var cookie = new Cookie(nameValue[0].Trim(), nameValue[1].Trim(), "/", host);
                foreach (var attribute in parts.Skip(1))
                {
                    var pair = attribute.Split(new[] { '=' }, 2);
                    var value = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                    switch (pair[0].Trim().ToLowerInvariant())
                    {
                        case "path":
                            cookie.Path = value;
                            break;
                        case "domain":
                            cookie.Domain = value;
                            break;
                        case "expires":
                            if (DateTime.TryParseExact(value, new[] { expiresFormat, "r" }, CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal, out var expires))
                                cookie.Expires = expires;
                            break;
                        case "secure":
                            cookie.Secure = true;
                            break;
                        case "httponly":
                            cookie.HttpOnly = true;
                            break;
                    }
                }
                cookies.Add(cookie);
            }
            return cookies;
        }

        /// <summary>
        /// Writes the cookies as one Set-Cookie header that GetAllCookiesFromHeader reads back.
        /// </summary>
        public static string GetHeaderFromCookieCollection(CookieCollection cookies)
        {
            return string.Join(", ", cookies.Cast<Cookie>().Select(cookie =>
            {
                var text = $"{cookie.Name}={cookie.Value}; path={cookie.Path}";
                if (!string.IsNullOrEmpty(cookie.Domain))
                    text += $"; domain={cookie.Domain}";
                if (cookie.Expires != DateTime.MinValue)
                    text += "; expires=" + cookie.Expires.ToUniversalTime().ToString(expiresFormat, CultureInfo.InvariantCulture);
                if (cookie.Secure)
                    text += "; secure";
                if (cookie.HttpOnly)
                    text += "; httponly";
                return text;
            }));
        }

        private static IEnumerable<string> SplitCookies(string header)
        {
            var pieces = header.Split(',');
            for (int i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                // The comma after the weekday of an expires date belongs to the date.
                if (i + 1 < pieces.Length && Regex.IsMatch(piece, @"expires\s*=\s*[A-Za-z]{3}\s*$", RegexOptions.IgnoreCase))
                    piece += "," + pieces[++i];
                yield return piece;
            }
        }
    }
}
