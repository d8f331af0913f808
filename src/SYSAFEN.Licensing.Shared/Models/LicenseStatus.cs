/*
 * Lists the two license states, which ParseXml reads from the status property.
 */
namespace SYSAFEN.Licensing.Shared.Models
{
    public enum LicenseStatus
    {
        Free,
        Activated
    }
}
