using System;

namespace SYSAFEN.Licensing.Shared.Models
{
    /// <summary>
    /// A feature that a license unlocks; a feature without an expiration date counts as expired.
    /// </summary>
    public class LicenseFeature
    {
        public string FeatureId { get; set; }
        public string FeatureName { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
