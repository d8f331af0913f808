/*
 * Looks up a product's uninstall entry in the local machine registry to derive its installed
 * version and a timestamp for the key. Register, invoked by the factory through reflection, maps
 * two names and a GUID to this class.
 */
using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	class ColorextractVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Color Extract\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			// Keys are compared ignoring case and a duplicate throws, so no other finder may
			// register these names.
			ProductVersionFinderFactory.Default.Register<ColorextractVersionFinder>("Colorextract");
			ProductVersionFinderFactory.Default.Register<ColorextractVersionFinder>("Color Extract");
			ProductVersionFinderFactory.Default.Register<ColorextractVersionFinder>
				(new Guid("113eca80-e815-455f-98de-43244f0c96a5"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Non-digit, non-dot characters are dropped, so "2.0 beta" becomes "2.0".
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
