/*
 * Ordered license tiers, from None (0) up to Platinum (4).
 */
namespace Prirador.Licensing
{
    internal enum LicenseLevel
    {
        None = 0,
        Bronze = 1,
        Silver = 2,
        Gold = 3,
        Platinum = 4,
    }
}
