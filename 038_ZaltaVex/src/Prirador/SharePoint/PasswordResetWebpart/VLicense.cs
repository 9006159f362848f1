/*
 * Validates the product licence through the component-model LicenseManager and reports the result
 * for the password reset web part. The overload that takes a web part stores the validated license
 * on it. When the licence is missing, or is neither activated nor unlocked, it injects or
 * refreshes an HTML notice at the top of the web part's controls. The parameterless overload only
 * returns whether validation produced a license.
 */
namespace Prirador.SharePoint.PasswordResetWebpart
{
    using System;
    using Microsoft.SharePoint.WebControls;
    using System.Web;
    using System.Web.UI.HtmlControls;
    using System.ComponentModel;
    using ZaltaVex.Licensing.v3;

    /// <summary>
    /// LicenseManager.Validate reads this attribute to choose the licence provider for VLicense.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        readonly string PRODUCT_NAME = "Prirador Password Reset for SharePoint 2013";
        readonly string ATTENTION_IMAGE = "~/_layouts/15/images/Prirador.PasswordResetWebpart/attention.gif";
        readonly string EXPIRED_TRIAL = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.productvendor.example'>http://www.productvendor.example</a>.";
        readonly string EXPIRED_PRODUCT = "Your License of {0} is expired.<br />Please visit <a href='http://www.productvendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.productvendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/</a>.<br />For the latest news and updates please go to <a href='http://www.productvendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.productvendor.example/</a>.";

        /// <summary>
        /// Returns false only when validation yields no license. Activated or unlocked licences
        /// return true with no banner, and trial licences return true while showing the remaining
        /// time.
        /// </summary>
        public bool CheckLicense(PasswordResetWebpart lcb)
        {
            SecureLicense license = null;
            try
            {
                // A failed validation is logged and leaves license null; the `as` cast also yields
                // null if the provider returns another license type.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = license;
            }
            catch (Exception ex)
            {
                PasswordResetLogger.WriteTrace2(ex.Message);
            }
            bool blLicensed = !(license == null);
            string blMessage = String.Empty;
            if (!blLicensed)
            {
                blMessage = String.Format(EXPIRED_PRODUCT, PRODUCT_NAME);
                blLicensed = false;
            }
            else
            {
                // The early return means fully licensed installs never create or update the
                // banner, so a banner added earlier in the same control tree is left as it was.
                if (license.IsActivated || license.IsUnlocked)
                {
                    return true;
                }
                else if (license.IsTrial)
                {
                    // Only the first time limit is consulted for the remaining trial time.
                    TimeSpan ts = license.GetFirstTimeLimit().RemainingTime;
                    // Whole days win when any remain; for example 2 days 5 hours shows "2 days",
                    // while 0 days 7 hours shows "7 hours".
                    string days = ((ts.Days != 0) ? ts.Days + " days" : ts.Hours + " hours");
                    blMessage = String.Format(EXPIRED_TRIAL, PRODUCT_NAME, days);
                }
            }
            // A licence that is neither activated, unlocked nor trial still reaches this point
            // with an empty message, so an empty-text banner is rendered.
            if (lcb != null)
            {
                HtmlGenericControl htmlLicense;
                // Reuses an existing divLicense so that repeated checks replace its HTML instead
                // of stacking several banners.
                if (lcb.FindControl("divLicense") == null)
                {
                    htmlLicense = new HtmlGenericControl("div");
                    htmlLicense.ID = "divLicense";
                    // Inserting at index 0 places the notice above the web part's other child
                    // controls.
                    lcb.Controls.AddAt(0, htmlLicense);
                }
                else
                    htmlLicense = lcb.FindControl("divLicense") as HtmlGenericControl;
                htmlLicense.InnerHtml = String.Format("<div id='spanPriradorLicense'>" +
                "<div style='background-color:#ffffe1;padding:5px;'>" +
                "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                "<table width='90%' style='background-color:#ffffe1;'>" +
                "<tr>" +
                "<td style='padding:3px;'>" +
                "<img alt='' border='0' src='{1}' />" +
                "</td>" +
                "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td>" +
                "</tr>" +
                "</table>" +
                "</blockquote>" +
                "</div>" +
                "</div>", blMessage, lcb.Page.ResolveUrl(ATTENTION_IMAGE));
            }
            return blLicensed;
        }

        /// <summary>
        /// Same validation without touching any web part or rendering output; trial or unactivated
        /// licences still count as valid.
        /// </summary>
        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PasswordResetLogger.WriteTrace2(ex.Message);
            }
            return !(license == null);
        }
    }
}
