/*
 * Reads a product's uninstall entry under HKEY_LOCAL_MACHINE to report its installed version and a
 * timestamp for that key. Register maps four names and a GUID to the same class, so each alias
 * yields an identical finder reading the same registry key.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class MaterialmanagerVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Material Manager\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			// The factory's dictionary ignores case, so "materialmanager" also matches, but adding
			// any of these names a second time throws ArgumentException.
			ProductVersionFinderFactory.Default.Register<MaterialmanagerVersionFinder>("Materialmanager");
			ProductVersionFinderFactory.Default.Register<MaterialmanagerVersionFinder>("Material Manager");
			ProductVersionFinderFactory.Default.Register<MaterialmanagerVersionFinder>("Materialmanagerpro");
			ProductVersionFinderFactory.Default.Register<MaterialmanagerVersionFinder>("Material Manager Pro");
			ProductVersionFinderFactory.Default.Register<MaterialmanagerVersionFinder>
				(new Guid("75098421-028d-4e19-bb35-54890508f42f"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// For example "10.1 SP2" becomes "10.12" once the space and letters are removed.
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
