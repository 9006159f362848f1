/*
 * Three access levels ordered by value, with Basic as the zero default.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum AccessTier
    {
        Basic = 0,
        Trial = 1,
        Full = 2,
    }
}
