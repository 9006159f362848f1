/*
 * Validates this class through the component-model LicenseManager, with SecureLicenseManager
 * declared as its license provider, and reports whether a SecureLicense came back. The overload
 * that takes a PlaceHolder also fills a notice banner. Failed validation gets the expiry message
 * and a trial license gets its remaining time, while activated and enterprise licenses return
 * before the banner is touched. The banner is a single div with a fixed ID at the top of the
 * placeholder, and later calls reuse it.
 */
using System;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.ResourceUtilization
{
    /// <summary>
    /// This is an Offline Activation
    /// </summary>
    [LicenseProviderAttribute(typeof(SecureLicenseManager))] 
    public class VLicense
    {
        private readonly string ProductName = "Prirador Resource Utilization Web Part";
        private readonly string logoUrl = "~/_layouts/images/Prirador.ResourceUtilization/attention.gif";
        /// <summary>
        /// {0} receives the product name and {1} the remaining trial time text built in
        /// CheckLicense(PlaceHolder).
        /// </summary>
        private readonly string trialMsg = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>."; 
        private readonly string expiredMsg = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information."
            +"If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>."
            + "<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                // Validation exceptions are traced and treated as no license, so this method
                // returns false instead of throwing.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            return license != null;
        }

        public bool CheckLicense(System.Web.UI.WebControls.PlaceHolder ph)
        {
            SecureLicense license = null;
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            bool isValid = license != null;
            string message = string.Empty;
            if (license == null)
            {
                message = string.Format(expiredMsg, ProductName);
                isValid = false;
            }
            else
            {
                // Activated and enterprise licenses return here without writing the banner, so a
                // div left by an earlier call keeps its old text.
                if (license.IsActivated)
                {
                    return true;
                }
                if (license.IsEnterpriseLicense)
                {
                    return true;
                }
                if (license.IsTrial)
                {
                    TimeSpan ts = license.GetFirstTimeLimit().RemainingTime;
                    // Shows whole days when at least one day remains and hours otherwise: 2 days 5
                    // hours shows "2 days", and 5 hours 40 minutes shows "5 hours".
                    string trialTime = ts.Days != 0 ? string.Concat(ts.Days.ToString(), " days") : string.Concat(ts.Hours.ToString(), " hours");
                    message = string.Format(trialMsg, ProductName, trialTime);
                }
            }
            // For a valid license that is neither activated, enterprise nor trial, the message
            // stays empty, but the banner is still written and true is returned.
            if (ph != null)
            {
                System.Web.UI.HtmlControls.HtmlGenericControl control = null;
                if (ph.FindControl("divLicense") == null)
                {
                    control = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                    control.ID = "divLicense";
                    // Inserting at index 0 puts the banner ahead of the placeholder's other
                    // controls.
                    ph.Controls.AddAt(0, control);
                }
                else
                {
                    control = ph.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
                }
                control.InnerHtml = @"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>";
                // Formats the template just assigned, putting the message into {0} as raw HTML, so
                // its links render, and the resolved logo URL into {1}.
                control.InnerHtml = string.Format(control.InnerHtml, message, ph.Page.ResolveUrl(logoUrl));
            }
            return isValid;
        }
    }
}
