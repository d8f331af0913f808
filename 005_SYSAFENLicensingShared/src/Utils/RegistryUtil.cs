using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SYSAFEN.Licensing.Shared.Utils
{
    public static class RegistryUtil
    {
        /// <summary>
        /// Reads a value from the 64-bit view of the registry where there is one, so a 32-bit
        /// process finds what installers wrote there. Null when the key or value is missing.
        /// </summary>
        public static object RegistryGetValue(RegistryHive hive, string keyName, string valueName)
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(keyName.TrimEnd('\\')))
            {
                return key?.GetValue(valueName);
            }
        }
    }

    /// <summary>
    /// Queries the information of one registry key.
    /// </summary>
    public class RegQuery
    {
        private readonly RegistryHive hive;
        private readonly string keyName;

        public RegQuery(RegistryHive hive, string keyName)
        {
            this.hive = hive;
            this.keyName = keyName;
        }

        /// <summary>
        /// When the key was last written, in local time. Null when the key is missing or the time
        /// can't be known, as with a registry that has no Windows API behind it (Mono).
        /// </summary>
        public DateTime? LastWriteTime
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return null;
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                    using (var key = baseKey.OpenSubKey(keyName.TrimEnd('\\')))
                    {
                        if (key == null)
                            return null;
                        if (RegQueryInfoKey(key.Handle, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long lastWriteTime) != 0)
                            return null;
                        return DateTime.FromFileTime(lastWriteTime);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder lpClass, IntPtr lpcchClass, IntPtr lpReserved,
            IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, IntPtr lpcValues, IntPtr lpcbMaxValueNameLen,
            IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);
    }
}
