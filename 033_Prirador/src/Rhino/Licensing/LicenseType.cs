/*
 * License kinds and the two reasons a license can be invalidated; None is 0.
 */
namespace Rhino.Licensing
{
    public enum LicenseType
    {
        None,
        Trial,
        Standard,
        Personal,
        Floating,
        Subscription
    }

    public enum InvalidationType
    {
        CannotGetNewLicense,
        TimeExpired,
    }
}
