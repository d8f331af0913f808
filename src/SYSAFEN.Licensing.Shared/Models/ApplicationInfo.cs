using System;
using System.Collections.ObjectModel;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// An application of the user's account on the license server with its licenses and links.
    /// </summary>
    public class ApplicationInfo
    {
        public Guid ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public int TotalLicenses { get; set; }
        public int TotalActiveLicenses { get; set; }
        public int TotalFreeLicenses { get; set; }
        public Uri DownloadLink { get; set; }
        public Uri BuyLicenseLink { get; set; }
        public ObservableCollection<License> Licenses { get; set; }
    }
}
