/*
 * Finds a product's installed version by reading DisplayVersion from its uninstall key in the
 * local machine registry, and reports a timestamp for that key. Register, reached by the factory
 * through reflection, adds one name and one GUID.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class MosaicVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Mosaic\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			ProductVersionFinderFactory.Default.Register<MosaicVersionFinder>("Mosaic");
			ProductVersionFinderFactory.Default.Register<MosaicVersionFinder>
				(new Guid("4ca1aa4f-5336-4f96-b847-4b3db6b03b5a"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Only digits and dots survive, so "v3.0.2" becomes "3.0.2" before Version.TryParse; a
			// failed parse returns null.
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
