/*
 * License levels with explicit values from 0 to 4, so tiers can be compared as integers.
 */
namespace Prirador.Licensing
{
    internal enum LicenseTier
    {
        Free = 0,
        Trial = 1,
        Standard = 2,
        Professional = 3,
        Enterprise = 4
    }
}
