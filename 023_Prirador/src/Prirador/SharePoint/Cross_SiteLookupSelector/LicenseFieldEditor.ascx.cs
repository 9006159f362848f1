/*
 * User control whose static CheckLicense rejects a null control, runs VLicense.CheckLicense
 * against the given placeholder and returns that result unchanged.
 */
using System;
using System.Web.UI.WebControls;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode;

using Prirador.Licensing;

using System.Security.Cryptography;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    public class LicenseFieldEditor : System.Web.UI.UserControl
    {
        private object _lcb;
        /// <summary>
        /// Plain get and set over _lcb with no validation or conversion, so callers must cast the
        /// stored object themselves.
        /// </summary>
        internal object LicenseState
        {
            get { return this._lcb; }
            set { this._lcb = value; }
        }

        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }

            var licenseKeyValidation = new VLicense();
            var result = licenseKeyValidation.CheckLicense(ph);
            return result;
        }
    }
}
