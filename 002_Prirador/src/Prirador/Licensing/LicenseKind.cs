/*
 * License tiers as integer values, with zero meaning none chosen.
 */
namespace Prirador.Licensing
{
    internal enum LicenseKind : int
    {
        Unspecified = 0,
        Trial = 1,
        Standard = 2,
        Enterprise = 3,
        Site = 4,
    }
}
