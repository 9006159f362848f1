using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.Licensing.Helpers;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    /// <summary>
    /// Makes LicenseManager.Validate for this type go through the ZaltaVex SecureLicenseManager
    /// (written after 019's VLicense).
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        readonly string ProductName = "Prirador Cross-Site Lookup Selector";
        readonly string AttentionIcoPath = "~/_layouts/images/Prirador.Cross-SiteLookupSelector/attention.gif";
        readonly string TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
        readonly string ExpiredMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a> for product support and purchasing information.";

        /// <summary>
        /// The check the licence manager (051) runs by reflection when it registers the product
        /// (its Products.xml names this class): the result only, no page touched.
        /// </summary>
        public bool CheckLicense()
        {
            return CheckLicense(null);
        }

        /// <summary>
        /// True for an activated, unlocked or trial licence (a trial with a notice of the time left);
        /// false with the expiry notice when there is none.
        /// </summary>
        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense lic = null;
            try
            {
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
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
                if (lic.IsTrial)
                {
                    TimeSpan left = lic.GetFirstTimeLimit().RemainingTime;
                    string outTime = left.Days != 0 ? left.Days + " days" : left.Hours + " hours";
                    messages = string.Format(TrialMessage, ProductName, outTime);
                }
            }
            else
                messages = string.Format(ExpiredMessage, ProductName);

            if (ph != null)
            {
                var spanLic = ph.FindControl("divLicense") as HtmlGenericControl;
                if (spanLic == null)
                {
                    spanLic = new HtmlGenericControl("div") { ID = "divLicense" };
                    ph.Controls.AddAt(0, spanLic);
                }
                string icon = ph.Page != null ? ph.Page.ResolveUrl(AttentionIcoPath) : AttentionIcoPath.Substring(1);
                spanLic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><table width='90%'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;'>{0}</td></tr></table></div></div>", messages, icon);
            }
            return result;
        }
    }
}
