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
        /// Reads a value of a key. Null when the key or value is missing.
        /// </summary>
        public static object RegistryGetValue(RegistryHive hive, string keyName, string valueName)
        {
            using (var key = OpenSubKey(hive, keyName))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Opens a key for reading in the 64-bit view of the registry where there is one, so a
        /// 32-bit process finds what installers wrote there. Null when the key is missing.
        /// </summary>
        internal static RegistryKey OpenSubKey(RegistryHive hive, string keyName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            {
                return baseKey.OpenSubKey(keyName.TrimEnd('\\'));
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
                using (var key = RegistryUtil.OpenSubKey(hive, keyName))
                {
                    if (key == null)
                        return null;
                    if (RegQueryInfoKey(key.Handle, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out long lastWriteTime) != 0)
                        return null;
                    return DateTime.FromFileTime(lastWriteTime);
                }
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder lpClass, IntPtr lpcchClass, IntPtr lpReserved,
            IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, IntPtr lpcValues, IntPtr lpcbMaxValueNameLen,
            IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);
    }
}
