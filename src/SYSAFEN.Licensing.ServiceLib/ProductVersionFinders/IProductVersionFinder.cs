/*
 * Contract for reporting a product's locally installed version and installation time.
 */
using System;

namespace SYSAFEN.Licensing.ServiceLib.ProductVersionFinders
{
    public interface IProductVersionFinder
    {
        Version GetInstalledVersion();
        DateTime? GetInstallationTime();
    }
}
