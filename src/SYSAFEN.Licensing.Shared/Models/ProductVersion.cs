using System;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// The newest version of a product on the update server, and what is installed of it here.
    /// </summary>
    public class ProductVersion
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// The newest version online.
        /// </summary>
        public Version Version { get; set; }
        public Uri DownloadLink { get; set; }
        /// <summary>
        /// Null when the product is not installed on this machine.
        /// </summary>
        public Version InstalledVersion { get; set; }
        /// <summary>
        /// Null when the installation time is not known.
        /// </summary>
        public DateTime? InstallationTime { get; set; }
    }
}
