/*
 * Layouts page base with the same license check as FieldLicenseBaseControl. A new VLicense decides
 * for the given placeholder, and the control and withAdd arguments are not used.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Prirador.CustomMask.MaskEditors;

namespace Prirador.CustomMask
{
    public class LicensePageBase : LayoutsPageBase
    {
        internal object LicenseInfo { get; set; }

        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense lc = new VLicense();
            return lc.CheckLicense(ph);
        }
    }
}
