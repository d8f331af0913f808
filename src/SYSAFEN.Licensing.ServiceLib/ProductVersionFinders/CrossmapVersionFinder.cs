/*
 * Derives a product's installed version from the DisplayVersion value of its uninstall key under
 * HKEY_LOCAL_MACHINE and reports a timestamp for that key. Register, called by the factory via
 * reflection, maps one name and one GUID here.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class CrossmapVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Crossmap\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			ProductVersionFinderFactory.Default.Register<CrossmapVersionFinder>("Crossmap");
			ProductVersionFinderFactory.Default.Register<CrossmapVersionFinder>
				(new Guid("62fbcbee-2ecc-406d-bcd2-2cd560122270"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Removes all but digits and dots before parsing; "1.4.0 RC" becomes "1.4.0", while an
			// empty result fails TryParse and gives null.
			string cleanVersion = Regex.Replace(val, "[^0-9.]", "");
			return Version.TryParse(cleanVersion, out Version version) ? version : null;
		}
		public DateTime? GetInstallationTime()
		{
			var query = new RegQuery(Microsoft.Win32.RegistryHive.LocalMachine, registryKeyName);
			return query.LastWriteTime;
		}
	}
}
