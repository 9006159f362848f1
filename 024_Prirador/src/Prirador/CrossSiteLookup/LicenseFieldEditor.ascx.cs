/*
 * Holds a license object and offers a static check. The check rejects a null control, then returns
 * whatever a new VLicense reports for the given placeholder.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Prirador.CrossSiteLookup.FieldTypeCode;

namespace Prirador.CrossSiteLookup
{
    public class LicenseFieldEditor : UserControl
    {
        internal object License
        {
            get;
            set;
        }

        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null)
                throw new ArgumentNullException("lcb");

            VLicense license = new VLicense();

            return license.CheckLicense(ph);
        }
    }
}
