using System;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>
    /// The product's licence check as its callers name it (in no folder): the pages' check is LicensePageBase.CheckLicense;
    /// the timer job's is the same validation without a page.
    /// </summary>
    internal class VLicense
    {
        public bool CheckLicense(LicensePageBase page, PlaceHolder ph, bool withAdd) { return LicensePageBase.CheckLicense(page, ph, withAdd); }

        public bool CheckLicense()
        {
            try { return SecureLicenseManager.Validate(null, typeof(LicensePageBase), new LicenseValidationRequestInfo { DontShowForms = true }) != null; }
            catch (Exception) { return false; }
        }
    }
}
