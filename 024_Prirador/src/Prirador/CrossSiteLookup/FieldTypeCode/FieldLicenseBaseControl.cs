/*
 * Base field control that gives derived controls a static CheckLicense helper and an untyped
 * License property; CheckLicense rejects a null control, then hands the placeholder to VLicense.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode
{
    public class FieldLicenseBaseControl : BaseFieldControl
    {
        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph)
        {
            if (lcb == null)
                throw new ArgumentNullException("lcb");
            var vcl = new VLicense();
            return vcl.CheckLicense(ph);
        }
        internal object License { get; set; }
    }
}
