/*
 * Checks the product license through LicenseManager.Validate, which uses the provider named in the
 * type's LicenseProvider attribute. The parameterless CheckLicense only reports whether a
 * SecureLicense came back and traces any validation exception. The page overload also stores the
 * license on the BaseLicPage and, when asked, writes a trial or expiry notice into a div at the
 * top of the PlaceHolderMain control, or of the page itself when that control is absent.
 */
namespace Prirador.SharePoint.ZipUtility
{
    using System;
    using System.ComponentModel;
    using System.Security.Cryptography;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility;
    using Prirador.Licensing.Helpers;

    /// <summary>
    /// The attribute makes LicenseManager.Validate use the ZaltaVex provider for this type.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private const string ProductName = "Prirador SharePoint Zip Utility";

        private const string AttentionImageUrl = "/_layouts/15/images/PriradorZipUtility/attention.gif";

        /// <summary>
        /// {0} takes the product name and {1} the remaining trial time, such as "12 days".
        /// </summary>
        private const string TrialMessageFormat = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.zip-vendor.example'>http://www.zip-vendor.example</a>.";

        private const string ExpiredMessageFormat = "Your License of {0} is expired.<br />Please visit <a href='http://www.zip-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.zip-vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.zip-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.zip-vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.zip-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.zip-vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// {0} receives the trial or expiry message and {1} the attention image URL.
        /// </summary>
        private const string LicenseNoticeFormat = "<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>";

        /// <summary>
        /// Returns true when the page holds a license. If withAdd is false or the license is not a
        /// trial, the page is left unchanged.
        /// </summary>
        public bool CheckLicense(BaseLicPage lcb, bool withAdd)
        {
            SecureLicense license = null;
            try
            {
                // Validate throws when no valid license is found, and the exception is only
                // traced, so lcb.License keeps whatever it held before.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = license;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            // A page without a license counts as expired.
            bool expired = lcb.License == null;
            if (!withAdd)
                return !expired;

            if (!expired && !((SecureLicense)lcb.License).IsTrial)
                return !expired;

            Control page = lcb;
            Control container = ZipUtilityHelper.FindControlById(page.Controls, "PlaceHolderMain");
            // Falls back to the page itself when no PlaceHolderMain control is found.
            Control host = container ?? page;

            HtmlGenericControl divLicense;
            // Reusing an existing divLicense means repeated calls replace the notice text instead
            // of stacking new divs.
            if (host.FindControl("divLicense") == null)
            {
                divLicense = new HtmlGenericControl("div");
                divLicense.ID = "divLicense";
                // AddAt(0) places the notice before every other control in the host.
                host.Controls.AddAt(0, divLicense);
            }
            else
            {
                divLicense = host.FindControl("divLicense") as HtmlGenericControl;
            }

            string message;
            if (expired)
            {
                message = string.Format(ExpiredMessageFormat, ProductName);
            }
            else
            {
                // Only the whole-day part is shown, so a remaining time of 12 days 20 hours reads
                // "12 days".
                TimeSpan remaining = license.GetFirstTimeLimit().RemainingTime;
                string days = remaining.Days.ToString() + " days";
                message = string.Format(TrialMessageFormat, ProductName, days);
            }
            // InnerHtml takes the message as markup, so its links and line breaks render.
            divLicense.InnerHtml = string.Format(LicenseNoticeFormat, message, AttentionImageUrl);

            return !expired;
        }

        /// <summary>
        /// Same check without a page: a validation exception goes to TraceLogger and results in
        /// false.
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
                TraceLogger.WriteLog(ex.Message);
            }
            return license != null;
        }
    }
}
