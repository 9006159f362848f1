/*
 * Checks the product license through .NET's LicenseManager, using the provider named in the
 * LicenseProvider attribute, and can show the result in a page placeholder. Both methods count an
 * exception, or a license that is not a SecureLicense, as no license, and they log the exception
 * message. The placeholder overload returns true at once for a full or valid license. Otherwise it
 * writes an expired or trial notice into a single div that is reused across calls.
 */
namespace Prirador.SharePoint.CustomMask
{
    using System;
    using System.ComponentModel;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using ZaltaVex.Licensing.v3;
    using Prirador.Licensing.Helpers;

    /// <summary>
    /// The licence is checked through the ZaltaVex provider named on this attribute.
    /// </summary>
    [LicenseProvider(typeof(ag))]
    public class VLicense
    {
        #region Fields (4)

        /// <summary>
        /// {0} takes the product name.
        /// </summary>
        private readonly string errorFormat = "Your License of {0} is expired.<br />Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>" +
                        "for product support and purchasing information." +
                        "If you have a valid license and your system configuration has changed,please refer to the support section at " +
                        "<a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";
        private readonly string errorPicUrl = "~/_layouts/images/Prirador.SharePoint.CustomMask/attention.gif";
        private readonly string productName = "Prirador Custom Mask Web Part";
        /// <summary>
        /// {0} takes the product name and {1} the remaining-time text built in
        /// CheckLicense(PlaceHolder).
        /// </summary>
        private readonly string trialFormat = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";

        #endregion Fields

        #region Methods (2)

        // Public Methods (2)
        public bool CheckLicense()
        {
            SecureLicense licence = null;
            try
            {
                // Validate throws when no license is granted; the catch turns that into a false
                // result.
                licence = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.LogError(ex.Message);
            }

            return (licence != null);
        }

        public bool CheckLicense(PlaceHolder ph)
        {
            SecureLicense licence = null;
            try
            {
                licence = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.LogError(ex.Message);
            }

            // Any SecureLicense counts as a success, including a trial; only a missing license
            // gives false.
            bool result = (licence != null);

            string msg = string.Empty;
            if (!result)
            {
                msg = string.Format(this.errorFormat, this.productName);
                result = false;
            }
            else
            {
                // A full or valid license returns before the placeholder is touched, so no notice
                // is shown.
                if (licence.IsFullVersion || licence.IsValid)
                {
                    return true;
                }
                // An activated trial shows its time left in days, or in hours when the days are
                // zero; for example, 2 days 5 hours shows '2 days', and 0 days 7 hours shows '7
                // hours'. If the license is not activated, msg stays empty and the result stays
                // true.
                if (licence.IsActivated)
                {
                    TimeSpan ts = licence.TimeLeft;
                    string timeLeftVal;
                    if (ts.Days != 0)
                        timeLeftVal = ts.Days + " days";
                    else
                        timeLeftVal = ts.Hours + " hours";

                    msg = string.Format(this.trialFormat, this.productName, timeLeftVal);
                }
            }

            if (ph != null)
            {
                HtmlGenericControl ctrl;
                // The 'divLicense' div is created once at index 0 and reused after that, so a
                // repeated check replaces the notice rather than adding another one.
                if (ph.FindControl("divLicense") == null)
                {
                    ctrl = new HtmlGenericControl("div");
                    ctrl.ID = "divLicense";
                    ph.Controls.AddAt(0, ctrl);
                }
                else
                {
                    ctrl = ph.FindControl("divLicense") as HtmlGenericControl;
                }

                // msg is inserted as HTML, so its links and line breaks render; {1} is the warning
                // image, resolved to a URL for the page.
                ctrl.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, ph.Page.ResolveUrl(errorPicUrl));
            }

            return result;
        }

        #endregion Methods
    }
}
