// Written from its callers (VLicense, the cache pages, the tool parts and the web parts), shaped like the other parts':
// an application page that keeps the licence VLicense validated for it.
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.PivotView
{
    public class LicensePageBase : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        internal object ObjLicense { get; set; }

        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            return new VLicense().CheckLicense(lcb, ph, withAdd);
        }
    }
}
