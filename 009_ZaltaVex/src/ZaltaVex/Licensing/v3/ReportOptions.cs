/*
 * Report option flags where Full and Default both equal Details | Raw | Export, 2 + 4 + 8 = 14,
 * leaving Summary out.
 */
using System;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ZaltaVex.Licensing.v3
{
    [Flags]
    internal enum ReportOptions
    {
        None = 0,
        Summary = 1,
        Details = 2,
        Raw = 4,
        Export = 8,
        Archive = 32,
        Full = 14,
        Verbose = 256,
        Default = 14
    }
}
