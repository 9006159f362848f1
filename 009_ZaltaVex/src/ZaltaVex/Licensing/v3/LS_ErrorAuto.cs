/*
 * A channel kind enum and a flags set of license options.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ZaltaVex.Licensing.v3
{
    internal enum ChannelKind
    {
        None = 0,
        Primary = 1,
        Secondary = 2
    }
    /// <summary>
    /// Each option is one bit from 1 to 128, so all eight together equal 255.
    /// </summary>
    [Flags]
    internal enum LicenseOptions
    {
        None = 0,
        Read = 1,
        Write = 2,
        Delete = 4,
        Admin = 8,
        Sync = 16,
        Backup = 32,
        Export = 64,
        Import = 128
    }
}
