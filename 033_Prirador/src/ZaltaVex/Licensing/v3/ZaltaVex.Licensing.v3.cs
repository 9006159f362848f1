/*
 * Declares a notification delegate and enums for license state and licensed features.
 */
namespace ZaltaVex.Licensing.v3 {
    internal delegate void NotifyHandler(object p0, NotifyArgs p1);
    internal enum LicenseState {
        None,
        Trial,
        Full
    }
    internal enum LicenseFeature {
        None,
        Basic,
        Standard,
        Professional,
        Enterprise,
        Cloud,
        Addon,
        /// <summary>
        /// Explicit value; the earlier members count up from zero.
        /// </summary>
        Extended = 524288
    }
}
