using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// Web part base whose static CheckLicense delegates to VLicense (written after 026's FileCopyMove
    /// LicensePartBase); VLicense keeps the validated licence in License.
    /// </summary>
    public class LicensePartBase : WebPart
    {
        private object _license = null;

        internal object License
        {
            get { return _license; }
            set { _license = value; }
        }

        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vlicense = new VLicense();
            return vlicense.CheckLicense(lcb, ph, withAdd);
        }
    }
}
