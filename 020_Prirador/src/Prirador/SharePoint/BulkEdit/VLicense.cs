/*
 * Checks the product licence and, when it is missing or on trial, writes a notice at the top of a
 * page placeholder. CheckLicense asks LicenseManager.Validate for a SecureLicense, picks the
 * notice text from the licence state, and returns whether any licence was obtained.
 */
using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.Licensing.Helpers;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.BulkEdit
{
    /// <summary>
    /// Bulk Edit's licence check, written after 019's BulkCheckIn VLicense: LicenseManager.Validate for this
    /// type goes through the ZaltaVex SecureLicenseManager. Unlicensed, the notice goes into the placeholder.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        readonly string ProductName = "Prirador Bulk Edit";
        readonly string AttentionIcoPath = "~/_layouts/15/images/Prirador.SharePoint.BulkEdit/attention.gif";
        /// <summary>
        /// Placeholder {0} takes the product name and {1} the time left, given as days or hours.
        /// </summary>
        readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
        readonly string ExpiredMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>" +
                                    "for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>." +
                                    "<br />For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// True for an activated, unlocked or trial licence (a trial with a notice of the time left);
        /// false, with the expiry notice, when there is none.
        /// </summary>
        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense lic = null;
            try
            {
                // A failure here is traced and not thrown. lic then stays null, which leads to the
                // expiry notice and a false result.
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            string messages = string.Empty;
            // Activated or unlocked licences return before any notice is written. A licence that
            // is none of activated, unlocked or trial keeps the empty message, so an empty notice
            // is shown and true is returned.
            if (lic == null)
                messages = string.Format(ExpiredMessage, ProductName);
            else if (lic.IsActivated || lic.IsUnlocked)
                return true;
            else if (lic.IsTrial)
            {
                // Shows days when at least one whole day is left, and hours otherwise: 2 days 5
                // hours shows "2 days", and 0 days 7 hours shows "7 hours".
                TimeSpan left = lic.GetFirstTimeLimit().RemainingTime;
                messages = string.Format(TrialMessage, ProductName, left.Days != 0 ? left.Days + " days" : left.Hours + " hours");
            }

            if (ph != null)
            {
                // An existing divLicense is reused and its HTML replaced, so repeated calls leave
                // a single notice at the top of the placeholder.
                var spanLic = ph.FindControl("divLicense") as HtmlGenericControl;
                if (spanLic == null)
                {
                    spanLic = new HtmlGenericControl("div") { ID = "divLicense" };
                    ph.Controls.AddAt(0, spanLic);
                }
                spanLic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", messages, ph.ResolveUrl(AttentionIcoPath));
            }
            // With a null placeholder no notice is shown, but the result is the same.
            return lic != null;
        }
    }
}
