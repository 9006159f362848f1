/*
 * A renewal moves through seven states, from None at 0 through Pending, Sent and its outcomes to
 * Cancelled at 6.
 */
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ZaltaVex.Licensing.v3
{
    internal enum RenewalStatus
    {
        None = 0,
        Pending = 1,
        Sent = 2,
        Accepted = 3,
        Declined = 4,
        Expired = 5,
        Cancelled = 6
    }
}
