/*
 * Base class for field controls that adds a license check. CheckLicense creates a VLicense and
 * returns its result for the given placeholder, without using the control or withAdd arguments.
 */
using System.Security;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Prirador.CustomMask.MaskEditors;


namespace Prirador.CustomMask
{
    public class FieldLicenseBaseControl : BaseFieldControl
    {
        internal object LicenseInfo { get; set; }

        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense lc = new VLicense();
            return lc.CheckLicense(ph);
        }
    }
}
