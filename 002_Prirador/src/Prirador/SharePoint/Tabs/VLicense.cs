using System;
using ZaltaVex.Licensing.v3;
using System.ComponentModel;
using Microsoft.SharePoint;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.Tabs
{
    /// <summary>
    /// The attribute tells LicenseManager.Validate to use SecureLicenseProvider for this type; both
    /// CheckLicense overloads depend on it.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string component = "Prirador jQuery Tabs";

        private readonly string exclamation = "~/_layouts/images/PriradorTabs/attention.gif";

        private readonly string trailHtml = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";

        private readonly string expirationHtml = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense()
        {
            SecureLicense license = null;

            // Any validation exception is logged and treated as no licence, so the caller gets
            // false rather than an exception.
            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception e)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(e.Message);
            }

            // True only when the provider returned a SecureLicense.
            return license != null;
        }

        /// <summary>
        /// Validates the licence, stores it on the web part, and writes a banner into it when the
        /// licence is missing or a trial. Returns whether a licence was found.
        /// </summary>
        public bool CheckLicense(BaseWebPart currentWebPart)
        {
            SecureLicense license = null;

            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception e)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(e.Message);
            }

            bool ret = license != null;
            currentWebPart.License = license;

            string licenseMessage = string.Empty;
            if (!ret)
            {
                licenseMessage = string.Format(expirationHtml, component);
                ret = false;
            }
            else
            {
                // This returns before the banner step, so no banner is created or updated in this
                // case.
                if (license.IsUnlocked || license.IsActivated)
                    return true;     
                else if (license.IsTrial)
                {
                    TimeSpan span = license.GetFirstTimeLimit().RemainingTime;
                    string span2;
                    // A trial with 2 days 5 hours left shows "2 days". With 0 days 7 hours left it
                    // shows "7 hours", and with under an hour left it shows "0 hours".
                    if (span.Days != 0)
                        span2 = span.Days.ToString() + " days";
                    else
                        span2 = span.Hours.ToString() + " hours";
                    licenseMessage = string.Format(trailHtml, component, span2);
                }
            }

            if (currentWebPart != null)
            {
                HtmlGenericControl license2;

                // An existing divLicense is reused, so repeated calls on the same part replace the
                // banner instead of stacking new ones. AddAt(0) keeps the banner above the part's
                // other controls.
                if (currentWebPart.FindControl("divLicense") == null)
                {
                    license2 = new HtmlGenericControl("div");
                    license2.ID = "divLicense";
                    currentWebPart.Controls.AddAt(0, license2);
                }
                else
                    license2 = currentWebPart.FindControl("divLicense") as HtmlGenericControl;

                // The message is placed as raw HTML, because it carries its own links and line
                // breaks. The image path is resolved against the current page.
                license2.InnerHtml = string.Format(
                    "<div id='spanPriradorLicense'>" +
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
                    "</div>", licenseMessage, currentWebPart.Page.ResolveUrl(exclamation));
            }        
            return ret;
        }
    }//class
}//namespace
