using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// Layouts page base whose CheckLicense delegates to VLicense (written after 026's FileCopyMove
    /// LicensePageBase); VLicense keeps the validated licence in License.
    /// </summary>
    public class LicensePageBase : LayoutsPageBase
    {
        private object _license = null;

        internal object License
        {
            get { return _license; }
            set { _license = value; }
        }

        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vlicense = new VLicense();
            return vlicense.CheckLicense(lcb, ph, withAdd);
        }

        protected bool CheckLicense(PlaceHolder ph)
        {
            return CheckLicense(this, ph, true);
        }
    }
}
