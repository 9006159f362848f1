/*
 * Base for license-checked layouts pages. It carries a License object that the derived pages read,
 * and CheckLicense hands the page, a placeholder and the withAdd flag to a new VLicense and
 * returns its result.
 */
using System.ComponentModel;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;

namespace Prirador.SharePoint.FileUploaderWeb {
    /// <summary>
    /// LicensePageBase base class
    /// </summary>
    public class LicensePageBase : LayoutsPageBase {
        internal object License { get; set; }

        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd) {
            var lic = new VLicense();
            return lic.CheckLicense(lcb, ph, withAdd);
        }
    }
}
