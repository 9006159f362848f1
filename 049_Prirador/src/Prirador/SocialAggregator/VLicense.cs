/*
 * Checks the product license through the component-model LicenseManager, using the provider set by
 * the class attribute, and reports whether a license object was returned. The overload for web
 * parts also builds a warning banner for missing, expired or trial licenses and puts it at the top
 * of a placeholder. Validation failures are logged and treated as unlicensed instead of being
 * thrown.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;


namespace Prirador.SocialAggregator
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// _TRIALWARNING takes the product name and the remaining validity, while _VLICENSE_WARNING
        /// takes only the product name; both are HTML and go into the banner unescaped.
        /// </summary>
        private readonly string _PRODUCTNAME = "Prirador Social Aggregator";
        private readonly string _TRIALWARNING = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product.example'>http://www.product.example</a>.";
        private readonly string _VLICENSE_WARNING = "Your License of {0} is expired.<br />Please visit <a href='http://www.product.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product.example/</a>" +
                                                    "for product support and purchasing information." +
                                                    "If you have a valid license and your system configuration has changed," +
                                                    "please refer to the support section at <a href='http://www.product.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product.example/blogs/support/pages/default.aspx</a>." +
                                                    "<br />For the latest news and updates please go to <a href='http://www.product.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product.example/blogs/updates/default.aspx</a>.";
        private readonly string _ATTENTION_ICONPATH = "~/_layouts/15/images/Prirador.SocialAggregator/attention.gif";

        public bool CheckLicense()
        {
            ZaltaVex.Licensing.v3.SecureLicense securedLicense = null;

            try
            {
                // LicenseManager.Validate throws when no valid license is found, so the catch
                // leaves securedLicense null and the method returns false; the cast also gives
                // null for any other license type.
                securedLicense = LicenseManager.Validate(typeof(VLicense), this) as ZaltaVex.Licensing.v3.SecureLicense;
            }
            catch (Exception ex)
            {
                UlsLogger.WriteEntry(ex.Message);
            }

            return (securedLicense != null);
        }

        public bool CheckLicense(BaseWebPart webPart, PlaceHolder ph)
        {
            ZaltaVex.Licensing.v3.SecureLicense securedLicense = null;

            try
            {
                securedLicense = LicenseManager.Validate(typeof(VLicense), this) as ZaltaVex.Licensing.v3.SecureLicense;
            }
            catch (Exception ex)
            {
                UlsLogger.WriteEntry(ex.Message);
            }

            var isLicensed = securedLicense != null;
            var licenseMessage = string.Empty;

            if (!isLicensed)
            {
                licenseMessage = string.Format(_VLICENSE_WARNING, _PRODUCTNAME);
            }
            else
            {
                // Activated or unlocked licenses return before any banner is built, so the
                // placeholder stays untouched.
                if (securedLicense.IsActivated || securedLicense.IsUnlocked) return true;

                // A license that is neither activated, unlocked nor trial keeps the empty message,
                // yet the banner below is still rendered and true is returned.
                if (securedLicense.IsTrial)
                {
                    TimeSpan remaining = securedLicense.GetFirstTimeLimit().RemainingTime;
                    // Under one whole day the remaining time is shown in hours, otherwise in whole
                    // days: 2 days and 5 hours gives "2 days", and 0 days and 7 hours gives "7
                    // hours".
                    var validity = remaining.Days == 0
                        ? remaining.Hours.ToString() + " hours"
                        : remaining.Days.ToString() + " days";
                    licenseMessage = string.Format(_TRIALWARNING, _PRODUCTNAME, validity);
                }
            }

            // Without a placeholder the method only reports the result and renders nothing.
            if (ph != null)
            {
                HtmlGenericControl divLic;

                // The banner div is created once and inserted at index 0 so that it appears first;
                // later calls find it by ID and overwrite its content.
                if (webPart.FindControl("divLicense") == null)
                {
                    divLic = new HtmlGenericControl("div");
                    divLic.ID = "divLicense";

                    ph.Controls.AddAt(0, divLic);
                }
                else
                {
                    divLic = ph.FindControl("divLicense") as HtmlGenericControl;
                }

                // {0} is the license message and {1} the resolved attention icon URL, and the
                // whole markup replaces any earlier banner content.
                divLic.InnerHtml = String.Format
                    ("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>"
                    , licenseMessage, webPart.Page.ResolveUrl(_ATTENTION_ICONPATH));
            }

            // Trial licenses return true here even though the trial warning banner has been shown.
            return isLicensed;
        }
    }
}
