/*
 * Holds the license type enum and maps it to and from the lower-case strings used by the server.
 * GetServerType reads an enum member's Description attribute, and FromServerType looks a string up
 * in a case-insensitive table. Trial is written as "time_limited" and also read back from "trial".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SYSAFEN.Licensing.Shared.Models
{
    public static class LicenseType
    {
        public enum Types
        {
            [Description("none")]
            None,
            [Description("perpetual")]
            Perpetual,
            [Description("subscription")]
            Subscription,
            [Description("time_limited")]
            Trial
        }

        /// <summary>
        /// Extension method: it gets the enum field by name through reflection and returns its
        /// first Description, so Trial gives "time_limited". A member without a Description falls
        /// back to its enum name.
        /// </summary>
        public static string GetServerType(this LicenseType.Types value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var descriptionAttributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return descriptionAttributes != null && descriptionAttributes.Length != 0 ? descriptionAttributes[0].Description : value.ToString();
        }

        /// <summary>
        /// The keys are lower case because FromServerType lowercases its input before the lookup,
        /// and the extra "trial" key gives Trial a second accepted spelling.
        /// </summary>
        private static readonly Dictionary<string, LicenseType.Types> typeMapper = new Dictionary<string, LicenseType.Types>(3)
        {
            { "none", LicenseType.Types.None},
            { "perpetual", LicenseType.Types.Perpetual},
            { "subscription", LicenseType.Types.Subscription},
            { "time_limited", LicenseType.Types.Trial },
            { "trial", LicenseType.Types.Trial }
        };

        public static LicenseType.Types FromServerType(string serverType)
        {
            // ToLowerInvariant makes "Perpetual" and "PERPETUAL" both match, while a null
            // serverType throws a NullReferenceException here.
            if (typeMapper.TryGetValue(serverType.ToLowerInvariant(), out var retval))
                return retval;
            // An unknown string throws ArgumentException with the rejected text stored in Data
            // under "serverType".
            var ex = new ArgumentException("Invalid server type", nameof(serverType));
            ex.Data.Add("serverType", serverType);
            throw ex;
        }
    }
}
