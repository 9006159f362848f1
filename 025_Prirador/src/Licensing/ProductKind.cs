/*
 * Lists product editions, with fixed values from 0 to 4.
 */
using System.Web.UI;

namespace Prirador.Licensing
{
    internal enum ProductKind
    {
        Standard = 0,
        Professional = 1,
        Enterprise = 2,
        Trial = 3,
        Unlimited = 4
    }
}
