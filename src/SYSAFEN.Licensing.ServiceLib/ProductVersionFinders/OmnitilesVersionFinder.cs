/*
 * Reads one product's DisplayVersion from its uninstall key under HKEY_LOCAL_MACHINE to report the
 * installed version, plus a timestamp for that key. Register, called by the factory via
 * reflection, adds one name and one GUID.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class OmnitilesVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Omnitiles\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			ProductVersionFinderFactory.Default.Register<OmnitilesVersionFinder>("Omnitiles");
			ProductVersionFinderFactory.Default.Register<OmnitilesVersionFinder>
				(new Guid("9fbdfd63-fa5d-4f96-bfd4-28878ab00360"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Non-digit, non-dot characters are removed first, so "Release 3.2" becomes "3.2"
			// before parsing.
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
