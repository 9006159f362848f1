/*
 * License states numbered zero through six, plus one high-bit value.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum LicenseStatus {
        None = 0,
        Pending = 1,
        Active = 2,
        Expired = 3,
        Suspended = 4,
        Revoked = 5,
        Invalid = 6,
        /// <summary>
        /// 1 &lt;&lt; 19 equals 524288.
        /// </summary>
        Legacy = (1 << 19),
    }
}
