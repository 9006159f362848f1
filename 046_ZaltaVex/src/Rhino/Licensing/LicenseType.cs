/*
 * License kinds; None is zero, so an unset value means None.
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
}
