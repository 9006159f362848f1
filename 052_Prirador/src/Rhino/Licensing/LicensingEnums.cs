/*
 * Defines licensing enums: two reasons a license becomes invalid, and six license types with None
 * at zero.
 */
namespace Rhino.Licensing
{
    public enum InvalidationType : int
    {
        CannotGetNewLicense = 0,
        TimeExpired = 1,
    }

    public enum LicenseType : int
    {
        None = 0,
        Trial = 1,
        Standard = 2,
        Personal = 3,
        Floating = 4,
        Subscription = 5,
    }
}
