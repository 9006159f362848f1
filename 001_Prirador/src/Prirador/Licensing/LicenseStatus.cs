/*
 * Lists the license states None, Trial, Licensed, Expired and Blocked, numbered from zero.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing
{
    internal enum LicenseStatus
    {
        None,
        Trial,
        Licensed,
        Expired,
        Blocked
    }
}
