using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

namespace SYSAFEN.Licensing.Shared.Utils.HttpUtils
{
    /// <summary>
    /// One form POST (application/x-www-form-urlencoded) to the license server.
    /// </summary>
    public class WwwFormUrlencoded : IDisposable
    {
        private readonly string url;

        public WwwFormUrlencoded(string url)
        {
            this.url = url;
        }

        public string UserAgent { get; set; }

        /// <summary>
        /// Sent as the request's Cookie header, whatever their domain.
        /// </summary>
        public CookieCollection Cookies { get; } = new CookieCollection();

        public NameValueCollection Fields { get; } = new NameValueCollection();

        /// <summary>
        /// Posts the fields and returns the server's response. Throws a WebException when the
        /// server can't be reached or answers with an error status.
        /// </summary>
        public HttpWebResponse Send()
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = UserAgent;
            if (Cookies.Count > 0)
            {
                request.Headers[HttpRequestHeader.Cookie] = string.Join("; ", Cookies.Cast<Cookie>().Select(c => c.Name + "=" + c.Value));
            }

            var body = string.Join("&", Fields.AllKeys.Select(key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(Fields[key] ?? "")));
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bodyBytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Holds nothing to release: the response belongs to the caller, whose error handling
        /// still reads it after this request is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
