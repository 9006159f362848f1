/*
 * Two enums: why a license was invalidated, and the license kind, whose zero default is None.
 */
namespace Rhino.Licensing
{
    public enum InvalidationType
    {
        CannotGetNewLicense = 0,
        TimeExpired = 1
    }

    public enum LicenseType
    {
        None = 0,
        Trial = 1,
        Standard = 2,
        Personal = 3,
        Floating = 4,
        Subscription = 5
    }
}
