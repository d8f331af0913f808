// Stand-in for the remote licence server (ServerInfo.ServerAddress + ServerInfo.AdminAjaxPage).
// Sign-in is a plain stand-in, the licence store always refuses (it issues, releases and lists no
// licence), and updates are served from its own data file (LicenseServerData.xml).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace LicenseServer
{
    /// <summary>
    /// A small HTTP server on a loopback port that answers the admin ajax actions of the remote
    /// licence server with XML responses.
    /// </summary>
    public class Server
    {
        private const string AdminAjaxPath = "/wp-admin/admin-ajax.php";
        private const string StoreRefusal = "The licence store of this stand-in server issues, releases and lists no licences.";
        private static readonly Regex LoginCookieName = new Regex("^wordpress_[A-Fa-f0-9]+$");

        private readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<XmlElement> productVersions = new List<XmlElement>();
        private readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();
        private readonly string cookieName = "wordpress_" + RandomHex(16);
        private readonly byte[] hmacKey = RandomBytes(32);
        private HttpListener listener;
        private Thread listenerThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="Server"/> class and loads its data file.
        /// </summary>
        /// <param name="dataFilePath">The path of the data file (accounts and product versions).</param>
        public Server(string dataFilePath)
        {
            var data = new XmlDocument();
            data.Load(dataFilePath);
            foreach (XmlElement account in data.SelectNodes("/LicenseServerData/Accounts/Account"))
                accounts[account.GetAttribute("user")] = account.GetAttribute("password");
            foreach (XmlElement productVersion in data.SelectNodes("/LicenseServerData/ProductVersions/ProductVersion"))
                productVersions.Add(productVersion);
        }

        /// <summary>
        /// Gets the address the server listens on, e.g. <c>http://127.0.0.1:18455/</c>.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Starts listening on the given loopback port; requests are served on a background thread.
        /// </summary>
        /// <param name="port">The TCP port.</param>
        public void Start(int port)
        {
            Address = string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port);
            listener = new HttpListener();
            listener.Prefixes.Add(Address);
            listener.Start();
            listenerThread = new Thread(Listen) { IsBackground = true, Name = "LicenseServer" };
            listenerThread.Start(listener);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Stop()
        {
            listener?.Close();
            listener = null;
            listenerThread?.Join(5000);
            listenerThread = null;
        }

        /// <summary>
        /// Accepts requests until the listener is stopped; each one is handled on the thread pool.
        /// </summary>
        private void Listen(object state)
        {
            var current = (HttpListener)state;
            try
            {
                while (current.IsListening)
                {
                    HttpListenerContext context = current.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Handles one request; an exception answers 500 with an error response.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim();
                if (!string.Equals(path, AdminAjaxPath, StringComparison.Ordinal))
                {
                    Send(response, 404, CreateResponse(false, "Not found."));
                    return;
                }
                Dictionary<string, string> form = ReadForm(context.Request);
                Send(response, 200, Dispatch(form, context.Request, response));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Request failed: " + ex);
                try
                {
                    Send(response, 500, CreateResponse(false, "Internal server error."));
                }
                catch (Exception)
                {
                    response.Abort();
                }
            }
        }

        /// <summary>
        /// Picks the operation by the form field <c>action</c> and builds its answer.
        /// </summary>
        private XmlDocument Dispatch(Dictionary<string, string> form, HttpListenerRequest request, HttpListenerResponse response)
        {
            string action = Field(form, "action");
            switch (action)
            {
                case "mm_login":
                    return Login(Field(form, "log"), Field(form, "pwd"), Field(form, "rememberme") == "forever", response);
                case "mm_login_status":
                    return FindSession(request) != null
                        ? CreateResponse(true, "Logged in.")
                        : CreateResponse(false, "Not logged in.");
                case "mm_logout":
                    string token = FindSession(request);
                    if (token != null)
                        sessions.TryRemove(token, out Session _);
                    return CreateResponse(true, "You are now logged out.");
                case "license_store_activate":
                case "license_store_release":
                case "license_store_list":
                    return CreateResponse(false, StoreRefusal);
                case "app_updates_list_versions":
                    XmlDocument doc = CreateResponse(true, "OK");
                    lock (productVersions)
                    {
                        foreach (XmlElement productVersion in productVersions)
                            doc.DocumentElement.AppendChild(doc.ImportNode(productVersion, true));
                    }
                    return doc;
                default:
                    return CreateResponse(false, "Unknown action.");
            }
        }

        /// <summary>
        /// Checks the account and, on success, opens a session and sets a WordPress-style login cookie.
        /// </summary>
        private XmlDocument Login(string user, string password, bool rememberMe, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(user) || !accounts.TryGetValue(user, out string expected))
                return CreateResponse(false, "Unknown username.");
            if (!string.Equals(password, expected, StringComparison.Ordinal))
                return CreateResponse(false, "The password you entered for the username " + user + " is incorrect.");

            DateTime expiry = DateTime.UtcNow.AddDays(rememberMe ? 14 : 2);
            long unixExpiry = (long)(expiry - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string token = RandomHex(16);
            sessions[token] = new Session { User = user, Expiry = expiry };

            string payload = user + "|" + unixExpiry.ToString(CultureInfo.InvariantCulture) + "|" + token;
            string hmac;
            using (var hasher = new HMACSHA256(hmacKey))
                hmac = ToHex(hasher.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            string cookie = cookieName + "=" + Uri.EscapeDataString(payload + "|" + hmac) + "; path=/";
            if (rememberMe)
                cookie += "; expires=" + expiry.ToString("ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
            response.AppendHeader("Set-Cookie", cookie);
            return CreateResponse(true, "Login successful.");
        }

        /// <summary>
        /// Returns the token of the live session named by the request's login cookie, or null.
        /// </summary>
        private string FindSession(HttpListenerRequest request)
        {
            string header = request.Headers["Cookie"] ?? string.Empty;
            foreach (string part in header.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0 || !LoginCookieName.IsMatch(part.Substring(0, eq).Trim()))
                    continue;
                string[] fields = Uri.UnescapeDataString(part.Substring(eq + 1).Trim().Trim('"')).Split('|');
                if (fields.Length == 4 && sessions.TryGetValue(fields[2], out Session session))
                {
                    if (session.Expiry <= DateTime.UtcNow)
                        sessions.TryRemove(fields[2], out Session _);
                    else if (string.Equals(session.User, fields[0], StringComparison.Ordinal))
                        return fields[2];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds <c>&lt;Response result="..."&gt;&lt;Message&gt;text&lt;/Message&gt;&lt;/Response&gt;</c>.
        /// </summary>
        private static XmlDocument CreateResponse(bool success, string message)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement("Response");
            root.SetAttribute("result", success ? "success" : "error");
            doc.AppendChild(root);
            root.AppendChild(doc.CreateElement("Message")).InnerText = message;
            return doc;
        }

        /// <summary>
        /// Writes the XML answer with the given status code and closes the response.
        /// </summary>
        private static void Send(HttpListenerResponse response, int statusCode, XmlDocument doc)
        {
            byte[] body;
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    doc.Save(writer);
                body = stream.ToArray();
            }
            response.StatusCode = statusCode;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// Reads an application/x-www-form-urlencoded request body into a field dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            var form = new Dictionary<string, string>(StringComparer.Ordinal);
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                form[Unescape(name)] = Unescape(value);
            }
            return form;
        }

        private static string Unescape(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        private static string Field(Dictionary<string, string> form, string name) =>
            form.TryGetValue(name, out string value) ? value : null;

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }

        private static string RandomHex(int byteCount) => ToHex(RandomBytes(byteCount));

        private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();

        /// <summary>
        /// A logged-in session: its user and the time it ends.
        /// </summary>
        private sealed class Session
        {
            public string User;
            public DateTime Expiry;
        }
    }
}
