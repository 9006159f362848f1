/*
 * Checks the product license through LicenseManager and, when a placeholder is given, shows a
 * notice banner for a trial or a missing license. A validation failure is traced and treated as
 * having no license. The first CheckLicense stores the license on the part and renders the banner.
 * The second one only reports whether a license validated.
 */
using System;
using ComponentModel = System.ComponentModel;
using WebControls = System.Web.UI.WebControls;
using Html = System.Web.UI.HtmlControls;
using ZaltaVex.Licensing.v3;
using  Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.GridView
{
    /// <summary>
    /// LicenseManager.Validate finds the ZaltaVex provider for this type through this attribute.
    /// </summary>
    [ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        private readonly string productName = "Prirador DataGrid Web Part";
		private readonly string attentionImageUrl = "~/_layouts/images/Prirador.SharePoint.GridView/attention.gif";
		private readonly string trialMessageFormat = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
		private readonly string expiredMessageFormat = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// Returns false only when no license validated. An activated or unlocked license returns
        /// true before any banner is touched. A trial or any other validated license also returns
        /// true but still renders the banner. For a trial the banner shows the remaining time; in
        /// the other cases its message is empty.
        /// </summary>
        public bool CheckLicense(LicensePartBase lcb, WebControls.PlaceHolder ph, bool withAdd)
        {
            SecureLicense license = null;
            try
            {
                // Validate throws when the license is invalid, so the catch leaves license null
                // and lcb.Object_ unassigned.
                license = ComponentModel.LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.Object_ = license;
            }
            catch (Exception ex)
            {
                // Only the exception message is traced, not the stack.
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool result = license != null;
            string msg = String.Empty;
            if (!result)
            {
                msg = string.Format(expiredMessageFormat, productName);
                result = false;
            }
            else
            {
                if (license.IsActivated || license.IsUnlocked) return true;

                if (license.IsTrial)
                {
                    // Remaining time is shown in whole days, or in hours once less than a day is
                    // left. For example, 2 days 5 hours gives "2 days" and 0 days 7 hours gives "7
                    // hours".
                    var interval = license.GetFirstTimeLimit().RemainingTime;
                    string days;
                    if (interval.Days != 0)
                    {
                        int d = interval.Days;
                        days = d.ToString() + " days";
                    }
                    else
                        days = interval.Hours.ToString() + " hours";
                    msg = String.Format(trialMessageFormat, productName, days);

                }
            }
            if (ph != null)
            {
                Html.HtmlGenericControl divLicense;
                // An existing divLicense is reused, so repeated calls replace the banner text
                // instead of stacking banners. A new one is inserted at index 0 so that it sits
                // above the placeholder's other content.
                if (ph.FindControl("divLicense") == null)
                {
                    divLicense = new Html.HtmlGenericControl("div");
                    divLicense.ID = "divLicense";
                    ph.Controls.AddAt(0, divLicense);
                }
                else
                    divLicense = ph.FindControl("divLicense") as Html.HtmlGenericControl;

                // {0} is the message built above and {1} is the warning image resolved against
                // lcb's page, so lcb must have a Page at this point.
                divLicense.InnerHtml = string.Format(
                    "<div id='spanPriradorLicense'>" +
                    "<div style='background-color:#ffffe1;padding:5px;'>" +
                    "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                    "<table width='90%' style='background-color:#ffffe1;'>" +
                    "<tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
                    "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr>" +
                    "</table>" +
                    "</blockquote></div></div>", msg, lcb.Page.ResolveUrl(attentionImageUrl));
            }
            return result;
        }

        /// <summary>
        /// Runs the same validation without storing the license or rendering anything; a trial
        /// counts as licensed.
        /// </summary>
        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {
                license = ComponentModel.LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            bool result = license != null;
            return result;
        }
    }
}
