using System.Net;

namespace SYSAFEN.Licensing.Shared.Utils.HttpUtils
{
    public static class Tls
    {
        /// <summary>
        /// Allows TLS 1.2 for every later HTTPS request of this process, besides what is already
        /// allowed.
        /// </summary>
        public static void ForceTls12()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
