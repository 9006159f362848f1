/*
 * Checks the product license through System.ComponentModel.LicenseManager, using the provider
 * named by the class attribute, and can show a notice in a page placeholder. A validation
 * exception is traced and treated as no license. CheckLicense(PlaceHolder) returns true at once
 * for an activated or unlocked license. With no license it writes an expired notice and returns
 * false; otherwise it returns true and shows a notice carrying any trial time left. The
 * parameterless overload only reports whether a license object came back, so a trial counts as
 * licensed.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;
using Prirador.UrlShortener.Configuration;

namespace Prirador.UrlShortener
{
    /// <summary>
    /// Makes LicenseManager.Validate use the ZaltaVex SecureLicenseManager for this type.
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string ProductName = "Prirador Url Shortener";
        private readonly string AttentionIcoPath =
            "~/_layouts/15/images/Prirador.UrlShortener/attention.gif";

        /// <summary>
        /// {0} is ProductName and {1} the remaining time built in CheckLicense, e.g. "3 days".
        /// </summary>
        private readonly string TrialMessage =
            "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";

        private readonly string ExpiredMessage =
         "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense license = null;
            try
            {
                var validationResult =
                        System.ComponentModel.LicenseManager.Validate(typeof(VLicense), this);
                // A result that is not a SecureLicense counts as no license.
                license = validationResult as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            var licensed = license != null;
            string msg = string.Empty;
            if (!licensed)
            {
                msg = string.Format(ExpiredMessage, ProductName);
                licensed = false;
            }
            else
            {
                // Fully licensed users get no notice, and the placeholder is left untouched.
                if (license.IsActivated || license.IsUnlocked)
                    return true;

                // A license that is neither activated, unlocked nor trial keeps an empty message
                // but still returns true, with the notice box rendered.
                if(license.IsTrial)
                {
                    var y = license.GetFirstTimeLimit().RemainingTime;
                    // Example: 3 days 5 hours left gives "3 days", while 0 days 5 hours gives "5
                    // hours".
                    var remaining = y.Days != 0 ? y.Days.ToString() + " days" : y.Hours.ToString() + " hours";
                    
                    msg = string.Format(TrialMessage, ProductName, remaining);
                }
            }
            if (ph != null)
            {
                var placeHolderName = "divLicense";
                HtmlGenericControl div;
                // The notice div is found by its ID, so repeated calls on one page overwrite one
                // notice instead of adding more. A new div goes in as the placeholder's first
                // control.
                if(ph.FindControl(placeHolderName) == null)
                {
                    div = new HtmlGenericControl("div");
                    div.ID = placeHolderName;
                    ph.Controls.AddAt(0, div);
                }
                else
                {                    
                    div = ph.FindControl(placeHolderName) as HtmlGenericControl;
                }
                // ResolveUrl turns the "~/" icon path into a path under the application root.
                div.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, ph.Page.ResolveUrl(AttentionIcoPath));
            }
            return licensed;
        }

        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                var validationResult =
                        System.ComponentModel.LicenseManager.Validate(typeof(VLicense), this);
                license = validationResult as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            var licensed = license != null;
            return licensed;
        }
    }  
}
