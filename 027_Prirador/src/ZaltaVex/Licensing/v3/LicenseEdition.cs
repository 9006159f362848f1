/*
 * License editions from None (0) up to Enterprise (3), numbered without gaps.
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum LicenseEdition {
        None = 0,
        Trial = 1,
        Standard = 2,
        Enterprise = 3,
    }
}
