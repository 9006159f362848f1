using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.FileDeleter
{
    /// <summary>
    /// Written from its callers, LicensePartBase.CheckLicense and 051's registration (no copy stands; 026's VLicense is the pattern): validates
    /// through the licensing runtime's SecureLicenseManager (the provider LicensePageBase names), keeps the licence on
    /// lcb and, with withAdd, puts the expired or trial notice at the top of ph. Refused: false.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private const string ExpiredMessage = "Your License of Prirador Bulk File Delete is expired.";
        private const string TrialMessage = "You are using Trial Version of Prirador Bulk File Delete. It's valid within {0} days.";

        /// <summary>The check the licence manager (051) runs by reflection when it registers the product.</summary>
        public bool CheckLicense()
        {
            return CheckLicense(new LicensePartBase(), null, false);
        }

        public bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            SecureLicense license = null;
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                Helpers.PriradorTraceProvider.LogToSharepointPortalDiagnostics(ex.Message);
            }
            lcb.LicenseData = license;
            if (withAdd && ph != null && (license == null || license.IsTrial))
            {
                var div = new HtmlGenericControl("div") { ID = "divLicense" };
                div.InnerHtml = license == null ? ExpiredMessage : string.Format(TrialMessage, license.GetFirstTimeLimit().RemainingTime.Days);
                ph.Controls.AddAt(0, div);
            }
            return license != null;
        }
    }
}
