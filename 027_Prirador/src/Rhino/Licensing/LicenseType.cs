/*
 * License kinds, from None (0) through Subscription (5), numbered without gaps.
 */
namespace Rhino.Licensing {
    public enum LicenseType {
        None = 0,
        Trial = 1,
        Standard = 2,
        Personal = 3,
        Floating = 4,
        Subscription = 5,       
    }
}
