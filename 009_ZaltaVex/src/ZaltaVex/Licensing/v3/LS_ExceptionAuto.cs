/*
 * Export formats and a three-state sync direction, each with None as zero.
 */
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The values are single bits up to 256, but there is no [Flags], so Xml | Compressed, 130,
    /// prints as a number.
    /// </summary>
    internal enum ExportFormat
    {
        None = 0,
        Csv = 1,
        Xml = 2,
        Json = 4,
        Pdf = 8,
        Html = 16,
        Text = 32,
        Binary = 64,
        Compressed = 128,
        Encrypted = 256
    }
    internal enum SyncState
    {
        None = 0,
        Up = 1,
        Down = 2
    }
}
