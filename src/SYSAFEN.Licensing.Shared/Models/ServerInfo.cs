/*
 * Holds the server host, the base address, the AJAX page path and the action names as static
 * strings, plus a user agent carrying the executing assembly's version.
 */
using System.Reflection;

namespace SYSAFEN.Licensing.Shared.Models
{
    public static class ServerInfo
    {
        public static readonly string UserAgent = string.Format("VP License Service, Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
        public static string Host = "license-server.example";
        /// <summary>
        /// Static field initializers run in textual order, so Host is already set here. Assigning
        /// Host later does not update ServerAddress.
        /// </summary>
        public static string ServerAddress = string.Concat("https://", Host, "/");
        public static string AdminAjaxPage = "wp-admin/admin-ajax.php ";
        public static string ActionLogin = "mm_login";
        public static string ActionLogout = "mm_logout";
        public static string ActionCheckLoginCookies = "mm_login_status";
        public static string ActionActivateLicense = "license_store_activate";
        public static string ActionReleaseLicense = "license_store_release";
        public static string ActionListLicenses = "license_store_list";
        public static string ActionGetVersion = "app_updates_get_version";
        public static string ActionListVersions = "app_updates_list_versions";
    }
}
