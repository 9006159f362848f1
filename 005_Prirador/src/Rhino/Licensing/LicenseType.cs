/*
 * Six license kinds, with None at zero so it is the enum's default value.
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
