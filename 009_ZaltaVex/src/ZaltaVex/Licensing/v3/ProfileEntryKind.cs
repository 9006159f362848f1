/*
 * Profile entry kinds ranked None, Primary, Secondary and Tertiary with values 0 to 3.
 */
using System.Windows.Forms;
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
    internal enum ProfileEntryKind
    {
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 3
    }
}
