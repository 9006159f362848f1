/*
 * Validates the product license through the System.ComponentModel LicenseManager and renders a
 * notice for trial or missing licenses. The two CheckLicense overloads that take a caller store
 * the validated license on it (a web part base or a page base). They then fill a div with ID
 * divLicense at the start of the given placeholder with the trial or expiry text. The
 * parameterless overload only reports whether validation produced a license.
 */
using System;
using ZaltaVex.Licensing.v3;
using System.Security.Cryptography;
using Prirador.Licensing.Helpers;
using Prirador.SharePoint.BulkCheckIn;
using System.ComponentModel;
using ZaltaVex;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// Makes LicenseManager.Validate for this type go through the ZaltaVex SecureLicenseManager.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// ProductName fills {0} in both messages; TrialMessage's {1} receives the remaining-time
        /// text.
        /// </summary>
        readonly string ProductName = "Prirador Bulk Check In";
        readonly string AttentionIcoPath = "~/_layouts/images/Prirador.SharePoint.BulkCheckIn/attention.gif";
        readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
        readonly string ExpiredMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>"+
                                    "for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>."+
                                    "<br />For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// Returns true for any license that validates, including a trial, and false only when
        /// validation throws or yields no SecureLicense. Activated or unlocked licenses return
        /// before the placeholder is touched, so no notice is rendered for them.
        /// </summary>
        public bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            #region VLic
            SecureLicense lic = null;
            try
            {
                // Validate throws when no valid license is found; the exception is only traced,
                // lic stays null and the caller's License is left unchanged.
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = lic;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool result = false;
            string messages = string.Empty;
            if (lic != null)
            {
                result = true;
                if (lic.IsActivated || lic.IsUnlocked)
                    return true;
                else
                {
                    // A license that is neither activated, unlocked nor trial keeps result true
                    // with an empty message, so an empty notice box is rendered.
                    if (lic.IsTrial)
                    {
                        // Remaining time is shown in whole days, or in hours once less than a day
                        // is left: 2 days 5 hours shows "2 days", and 0 days 7 hours shows "7
                        // hours".
                        TimeSpan left = lic.GetFirstTimeLimit().RemainingTime;
                        string outTime = left.Days != 0 ? left.Days + " days" : left.Hours + " hours";
                        result = true;
                        messages = string.Format(TrialMessage, ProductName, outTime);
                    }
                }
            }
            else
            {
                // A missing license gets the expiry text and a false result.
                messages = string.Format(ExpiredMessage, ProductName);
                result = false;
            }

            if (ph != null)
            {
                HtmlGenericControl spanLic;
                // Reusing an existing divLicense stops repeated checks in one request from adding
                // a second notice; a new one is inserted at index 0 so it appears before the
                // placeholder's other content.
                if (ph.FindControl("divLicense") == null)
                {                    
                    spanLic = new HtmlGenericControl("div");
                    spanLic.ID = "divLicense";
                    ph.Controls.AddAt(0, spanLic);
                }
                else
                    spanLic = ph.FindControl("divLicense") as HtmlGenericControl;

                // {0} is the message and {1} is the attention icon URL, resolved against the
                // caller's page.
                spanLic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", messages, lcb.Page.ResolveUrl(AttentionIcoPath));
            }
            #endregion
 
            return result;
        }

        /// <summary>
        /// Same validation and notice logic as the LicensePartBase overload, for callers that
        /// derive from LicensePageBase.
        /// </summary>
        public bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            #region VLic
            SecureLicense lic = null;
            try
            {
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = lic;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool result = false;
            string messages = string.Empty;
            if (lic != null)
            {
                result = true;
                if (lic.IsActivated || lic.IsUnlocked)
                    return true;
                else
                {
                    if (lic.IsTrial)
                    {
                        TimeSpan left = lic.GetFirstTimeLimit().RemainingTime;
                        string outTime = left.Days != 0 ? left.Days + " days" : left.Hours + " hours";
                        messages = string.Format(TrialMessage, ProductName, outTime);
                        result = true;
                    }
                }
            }
            else
            {
                messages = string.Format(ExpiredMessage, ProductName);
                result = false;
            }

            if (ph != null)
            {
                HtmlGenericControl spanLic;
                if (ph.FindControl("divLicense") == null)
                {
                    spanLic = new HtmlGenericControl("div");
                    spanLic.ID = "divLicense";
                    ph.Controls.AddAt(0, spanLic);
                }
                else
                    spanLic = ph.FindControl("divLicense") as HtmlGenericControl;

                spanLic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", messages,lcb.Page.ResolveUrl(AttentionIcoPath));
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Validation only: no license is stored and no notice is rendered; the result is true
        /// exactly when a SecureLicense was obtained.
        /// </summary>
        public bool CheckLicense()
        {
            #region VLic
            SecureLicense lic = null;
            try
            {
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            return lic != null;         
            #endregion
        }
    }
}
