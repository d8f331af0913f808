using System;
using System.Text.RegularExpressions;
using SYSAFEN.Licensing.Shared.Utils;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
	/// <summary>
	/// Version lookup based on the product's uninstall registry entry.
	/// </summary>
	class WallsandtilesVersionFinder : IProductVersionFinder
	{
		private static readonly string registryKeyName =
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VP Walls & Tiles\";
		private static readonly string registryValueName = "DisplayVersion";

		public static void Register()
		{
			// Both spellings and the GUID resolve to this finder.
			ProductVersionFinderFactory.Default.Register<WallsandtilesVersionFinder>("Wallsandtiles");
			ProductVersionFinderFactory.Default.Register<WallsandtilesVersionFinder>("Walls and Tiles");
			ProductVersionFinderFactory.Default.Register<WallsandtilesVersionFinder>
				(new Guid("882b2ad7-8747-4b86-98f8-8b042bcb64d6"));
		}

		public Version GetInstalledVersion()
		{
			string val = (string)RegistryUtil.RegistryGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
				registryKeyName, registryValueName);

			if (string.IsNullOrEmpty(val))
				return null;

			// Keeps digits and dots, so "9.0.3 pro" becomes "9.0.3". An empty or single-part
			// result returns null.
			string cleanVersion = Regex.Replace(val, "[^0-9.]", "");
			return Version.TryParse(cleanVersion, out Version version) ? version : null;
		}
		public DateTime? GetInstallationTime()
		{
			var query = new RegQuery(Microsoft.Win32.RegistryHive.LocalMachine, registryKeyName);
			// Takes the install time from the uninstall key's last write time.
			return query.LastWriteTime;
		}
	}
}
