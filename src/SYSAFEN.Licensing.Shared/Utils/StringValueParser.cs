using System;
using System.Globalization;

namespace SYSAFEN.Licensing.Shared.Utils
{
    /// <summary>
    /// Parses the values of the license server's XML, independent of the machine's culture.
    /// Each method throws when the text is not a valid value.
    /// </summary>
    public static class StringValueParser
    {
        public static float ParseFloat(this string value)
        {
            return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static int ParseInt(this string value)
        {
            return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matches the enum names ignoring case, e.g. "activated" gives LicenseStatus.Activated.
        /// </summary>
        public static T ParseEnum<T>(this string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value.Trim(), true);
        }

        public static DateTime ParseDateTime(this string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
