/*
 * Checks the web part's license through LicenseManager.Validate and can render a warning banner
 * into a page placeholder. Each method traces any validation exception and treats it as no
 * license. CheckLicense() only reports whether a SecureLicense came back.
 * CheckLicense(PlaceHolder) also separates activated or unlocked, trial and failed states and
 * builds an HTML message. GetSecureLicense returns the license object itself.
 */
using System;
using System.ComponentModel;
using Prirador.Licensing.Helpers;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.TaggingFeature
{
    /// <summary>
    /// Makes LicenseManager.Validate on this type go through the ZaltaVex provider.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// Fills the {0} slot of both the trial and failed messages.
        /// </summary>
        readonly string productName = "Prirador Tag Cloud Web Part";        

        /// <summary>
        /// App-relative path that CheckLicense(PlaceHolder) resolves against the hosting page.
        /// </summary>
        readonly string attentionIconUrl = "~/_layouts/images/TaggingFeature/attention.gif";

        /// <summary>
        /// {0} takes the product name and {1} the remaining period, such as "12 days" or "7 hours".
        /// </summary>
        readonly string trialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor-site.example'>http://www.vendor-site.example</a>.";
        /// <summary>
        /// Only {0} is used, filled with productName when validation fails.
        /// </summary>
        readonly string failedMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor-site.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor-site.example/</a>"
            + "for product support and purchasing information."
           +"If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor-site.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor-site.example/blogs/support/pages/default.aspx</a>."
           +"<br />For the latest news and updates please go to <a href='http://www.vendor-site.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor-site.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense()
        {
            
            SecureLicense sLic = null;
            try
            {
                // The as-cast means a returned license of another type also counts as no license.
                sLic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace( ex.Message);
            }
            return (sLic != null);

        }

        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense sLic = null;
            try
            {
                sLic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            bool success =  (sLic != null);
            string message = string.Empty;
            if(!success)
            {
                message = string.Format(failedMessage, productName);
                success = false;

            }
            else
            {
                // Activated or unlocked licenses return true at once, so no banner is written and
                // an existing divLicense keeps its earlier content. A license that is neither of
                // these nor a trial leaves the message empty but success true.
                if (sLic.IsActivated || sLic.IsUnlocked)
                {
                    return true;
                }
                else if (sLic.IsTrial)
                {
                    // A trial shows whole days when at least one remains, otherwise hours. Two
                    // days and five hours gives "2 days", while zero days and seven hours gives "7
                    // hours".
                    TimeSpan ts = sLic.GetFirstTimeLimit().RemainingTime;
                    string period = ts.Days != 0 ? ts.Days + " days" : ts.Hours + " hours";

                    message = string.Format(trialMessage, productName, period);
                    
                }
            }

            if (ph != null)
            {
                System.Web.UI.HtmlControls.HtmlGenericControl div;
                // Reusing the div with ID divLicense makes repeated calls replace the banner
                // instead of stacking new ones. A new div goes in at index 0 so it renders first.
                if (ph.FindControl("divLicense") == null)
                {
                    div = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                    div.ID = "divLicense";

                    ph.Controls.AddAt(0, div);
                }
                else
                {
                    div = ph.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
                }
                // The message goes in as raw HTML at {0} and the resolved icon URL at {1}. ph.Page
                // must be set for ResolveUrl.
                div.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", message, ph.Page.ResolveUrl(attentionIconUrl));
            }
            // Returns true for a trial, with its banner shown, and false when validation failed.
            return success;
        }


        /// <summary>
        /// Gives callers the license details, or null when validation threw or returned something
        /// other than a SecureLicense.
        /// </summary>
        internal SecureLicense GetSecureLicense()
        {
            SecureLicense sLic = null;
            try
            {
                sLic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            return sLic;
        }

    }
}
