/*
 * Names where a license came from, with Unspecified as default.
 */
namespace Prirador.Licensing
{
    internal enum LicenseSource
    {
        Unspecified = 0,
        Local = 1,
        Remote = 2,
        Cloud = 3,
        Hybrid = 4
    }
}
