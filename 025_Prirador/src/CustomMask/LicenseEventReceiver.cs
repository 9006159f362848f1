/*
 * Base of both item receivers; CheckLicense asks a new VLicense, and the handlers return early
 * when it fails.
 */
namespace Prirador.CustomMask
{
    using Microsoft.SharePoint;
    using System.Security.Permissions;

    public class LicenseEventReceiver : SPItemEventReceiver
    {
        internal static bool CheckLicense()
        {
            VLicense license = new VLicense();
            return license.CheckLicense();
        }
    }
}
