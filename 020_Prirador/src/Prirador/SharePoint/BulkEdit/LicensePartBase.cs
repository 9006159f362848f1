/*
 * Creates a new VLicense on each call and returns its license check result for the given
 * placeholder.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.BulkEdit
{
    public static class LicensePartBase
    {
        internal static bool CheckLicense(PlaceHolder ph)
        {
            VLicense license = new VLicense();
            return license.CheckLicense(ph);
        }
    }
}
