/*
 * Checks the product licence through the component-model LicenseManager, which uses the provider
 * named in the class attribute. One overload only answers yes or no. The other also writes a trial
 * or expiry notice into a placeholder for the web part to render. A failed validation is logged
 * and treated as no licence.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using System.Web.UI;

namespace Prirador.SharePoint.SocialAggregator
{
	[LicenseProvider(typeof(ProductLicenseProvider))]
    public class VLicense
    {
        readonly string productNameFull = "Prirador Social Aggregator";
        readonly string attention_gif = "~/_layouts/images/Prirador.SocialAggregator/attention.gif";
        readonly string mgs1 = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        readonly string mgs2 = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense()
        {
            SecureLicense licSecure = null;

            try
            {
                // Validate throws when no valid licence is found, and a result of any other type
                // is cast to null. Both count as unlicensed.
                licSecure = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch(Exception xLicErr)
            {
                UlsLogger.WriteUlsLog(xLicErr.Message);
            }

            return (licSecure != null);
        }

        public bool CheckLicense(BaseWebPart lcb, PlaceHolder ph)
        {
            SecureLicense licSecure = null;

            try
            {
                licSecure = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception xLicErr)
            {
                UlsLogger.WriteUlsLog(xLicErr.Message);
            }

            bool returnvalue = licSecure != null;

          
            string mgs = string.Empty;

            // With no licence, the expiry notice is shown and false is returned.
            if (!returnvalue)
            {
                mgs = string.Format(mgs2, productNameFull);
                returnvalue = false;
            }
            else
            {
                // A full or unlocked licence returns true at once and leaves the placeholder
                // untouched.
                if (licSecure.IsUnlocked || licSecure.IsFullVersion)
                {
                    return true;
                }

                if (licSecure.IsTrial)
                {
                    // Trial time prints as days when at least one whole day remains, and as hours
                    // otherwise. For example, 3 days 4 hours gives "3 days" and 0 days 5 hours
                    // gives "5 hours". A trial still returns true.
                    TimeSpan t = licSecure.GetTimeLimit().TimeRemaining;

                    String time = t.Days != 0 ? t.Days + " days" : t.Hours + " hours";

                    mgs = string.Format(mgs1, productNameFull, time);
                }
            }

            // The notice div is looked up first in the web part. When absent, it is created at
            // position 0 of the placeholder, so it renders ahead of other content. A licensed
            // state that is neither trial nor full leaves the message empty but still renders the
            // box.
            if (ph != null)
            {
                HtmlGenericControl divLicense = null;
                if (lcb.FindControl("divLicense") == null)
                {
                    divLicense = new HtmlGenericControl("div");
                    divLicense.ID = "divLicense";
                    ph.Controls.AddAt(0, divLicense);
                }
                else
                {
                    divLicense = ph.FindControl("divLicense") as HtmlGenericControl;
                }

                // The message is inserted as raw HTML next to the attention image, whose URL is
                // resolved against the page.
                divLicense.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>"
                    , mgs, lcb.Page.ResolveUrl(attention_gif));
            }

            return returnvalue;
        }
    }
}
