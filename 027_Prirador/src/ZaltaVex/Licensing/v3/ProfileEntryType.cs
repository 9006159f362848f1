/*
 * Profile entry kinds whose numbers have gaps; Custom is 64 and the four extended kinds follow at
 * 65 to 68.
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum ProfileEntryType {
        None = 0,
        Hardware = 1,
        Software = 3,
        Network = 4,
        Display = 7,
        Storage = 8,
        Custom = 64,
        ExtendedOne = 65,
        ExtendedTwo = 66,
        ExtendedThree = 67,
        ExtendedFour = 68,
    }
}
