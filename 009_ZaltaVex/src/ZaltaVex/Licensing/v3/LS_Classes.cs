/*
 * Three small enums for mode, level and retry policy, each with None as its zero value.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.IsolatedStorage;
using Microsoft.Win32.SafeHandles;

namespace ZaltaVex.Licensing.v3
{
    internal enum ModeKind
    {
        None,
        Online,
        Offline
    }
    internal enum LevelKind
    {
        None,
        Low,
        High
    }

    /// <summary>
    /// The values 2, 4 and 8 are separate bits, but there is no [Flags], so a combination such as 6
    /// prints as a plain number.
    /// </summary>
    internal enum RetryPolicy
    {
        None = 0,
        Linear = 2,
        Exponential = 4,
        Fixed = 8
    }
}
