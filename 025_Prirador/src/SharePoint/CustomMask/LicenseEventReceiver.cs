/*
 * Base item event receiver that provides a static license check: CheckLicense creates a VLicense
 * and returns the result of its CheckLicense().
 */
using Microsoft.SharePoint;
using Prirador.SharePoint.CustomMask;
using System.Security.Permissions;
using System.Web.UI;
using System.Web;

namespace Prirador.SharePoint.CustomMask
{
    public class LicenseEventReceiver : SPItemEventReceiver
    {
        public LicenseEventReceiver()
        {


        }
        internal static bool CheckLicense()
        {
            VLicense vlicense = new VLicense();
            bool licvObj = vlicense.CheckLicense();
            return licvObj;
        }
    }
}
