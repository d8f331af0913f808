/*
 * Reports a product's installed version and a timestamp from its uninstall key under
 * HKEY_LOCAL_MACHINE, a key separate from the one OmnitilesVersionFinder reads. Register, invoked
 * by reflection from the factory, adds two names and a GUID.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class OmnitilesStandaloneVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Omnitiles Standalone\";

		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			ProductVersionFinderFactory.Default.Register<OmnitilesStandaloneVersionFinder>("OmnitilesStandalone");
			ProductVersionFinderFactory.Default.Register<OmnitilesStandaloneVersionFinder>("Omnitiles Standalone");
			ProductVersionFinderFactory.Default.Register<OmnitilesStandaloneVersionFinder>
				(new Guid("0da05c71-1083-4c8a-b584-e374b91111e3"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Keeps digits and dots only, so "6.0.1 Standalone" becomes "6.0.1"; a result with one
			// part or more than four fails TryParse and gives null.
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
