/*
 * Web part base class with the same LicenseInfo slot as the page base class. Its CheckLicense
 * passes the web part, placeholder and withAdd flag unchanged to a new VLicense instance and
 * returns that result.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.FileCopyMove
{
    public class LicensePartBase : WebPart
    {
        // Fields
        private object _license = null;

      
        internal object LicenseInfo
        {
            get
            {
                return _license;
            }
            set
            {
                _license = value;
            }
        }

        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vlicense = new VLicense();
            return vlicense.CheckLicense(lcb, ph, withAdd);
        }
    }
}
