/*
 * Gives layouts pages a CheckLicense helper that passes a placeholder to VLicense.CheckLicense and
 * returns its result.
 */
using Microsoft.SharePoint.WebControls;

namespace Prirador.UrlShortener
{
    public class LicensePageBase : LayoutsPageBase
    {
        protected bool CheckLicense(System.Web.UI.WebControls.PlaceHolder ph)
        {
            VLicense vl = new VLicense();
            return vl.CheckLicense(ph);
        }
    }
}
