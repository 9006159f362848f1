/*
 * Lists validation states numbered 0 to 6, plus Flagged, which is valued well outside that range.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum ValidationCode
    {
        None = 0,
        Valid = 1,
        Expired = 2,
        Invalid = 3,
        Pending = 4,
        Revoked = 5,
        Unknown = 6,
        Flagged = 524288
    }
}
