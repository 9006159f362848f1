/*
 * Defines internal license tiers and license feature values.
 */
namespace ZaltaVex.Licensing.Transport {
    internal enum LicenseTier {
        Trial,
        Basic,
        Standard,
        Professional,
        Enterprise,
        Academic,
        Site = 6,
        /// <summary>
        /// Evaluates to 524288.
        /// </summary>
        Unlimited = 65536 * 8
    }
    internal enum LicenseFeatures {
        None,
        /// <summary>
        /// Nonzero features are distinct bits, combinable with bitwise OR.
        /// </summary>
        Export = 2,
        Reporting = 4,
        OfflineUse = 8
    }
}
