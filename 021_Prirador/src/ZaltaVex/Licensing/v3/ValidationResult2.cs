/*
 * Outcomes of a license validation check, with Valid as the zero default.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum ValidationResult2
    {
        Valid = 0,
        Expired = 1,
        Revoked = 2,
        Suspended = 3,
        GracePeriod = 4,
        Invalid = 5,
        Unlicensed = 6,
        /// <summary>
        /// Corrupted stands apart from the sequential codes 0 through 6.
        /// </summary>
        Corrupted = 524288,
    }
}
