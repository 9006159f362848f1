/*
 * Checks the product licence through the .NET `LicenseManager`, which calls the provider named in
 * the class attribute, and stores the result on the given `LicensePartBase`. It decides from that
 * whether a licence notice applies and returns `true` when none does. When asked to, it writes an
 * HTML notice (expired or trial) into a single reused div at the top of a `PlaceHolder`.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web;

namespace Prirador.SharePoint.FileCopyMove
{
    /// <summary>
    /// Class to verifiry license key
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class VLicense
    {
        /// <summary>
        /// This is inserted as `{0}` in both notice texts.
        /// </summary>
        readonly string productName = "Prirador Bulk File Copy and Move";
        /// <summary>
        /// `{0}` takes the product name and `{1}` the remaining time text, such as "10 days".
        /// </summary>
        readonly string msg_notActivated = "You are using Trial Version of {0}. It's valid within {1}. " +
            "For more information please refer to <a style='color:red;font-weight:500;' target='_blank' " +
            "href='https://www.vendor.example'>https://www.vendor.example</a>.";
        readonly string msg_expired = "Your License of {0} is expired." +
        "<br />Please visit <a href='https://www.vendor.example/' target='_blank' " +
        "style='color:red;font-weight:500;'>https://www.vendor.example/</a>" +
        "for product support and purchasing information.If you have a valid license and your system configuration has changed," +
        "please refer to the support section at <a href='https://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:500;'>" +
        "https://www.vendor.example/blogs/support/pages/default.aspx</a>." +
        "<br />For the latest news and updates please go to <a href='https://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:500;'>" +
        "https://www.vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// Set to the current time when the instance is created; together with `notActiveEndDate`
        /// it forms a window in which a missing licence raises no notice.
        /// </summary>
        DateTime notActiveStartDate = DateTime.Now;
        DateTime notActiveEndDate = new DateTime(2023, 12, 15);

        /// <summary>
        /// `{0}` receives a fully formatted message, which is placed inside the styled notice box.
        /// </summary>
        readonly string htmlMsg = @"<div id='spanPriradorLicense' style='background-color:#ffffe1;padding:5px;'><div style='border-left:solid 2px #CE3431;padding:0 10px;font-size:13px;color:#ff0000;display:flex;align-items:center'><img alt='Attention' border='0' src='/_layouts/15/images/Prirador.SharePoint.FileCopyMove/attention.gif' /><div style='padding:0 10px'>{0}</div></div></div>";
        /// <summary>
        /// The check the licence manager (051) runs by reflection when it registers the product
        /// (its Products.xml names this class): the result only, no page touched.
        /// </summary>
        public bool CheckLicense()
        {
            // Uses a fresh `LicensePartBase` and no placeholder, so only the result is computed
            // and no page is changed.
            return CheckLicense(new LicensePartBase(), null, false);
        }

        public bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null) throw new ArgumentNullException("lcb");
            SecureLicense lic = null;
            try
            {
                // A failed validation throws. The message is traced and `lic` stays `null`, while
                // `lcb.LicenseInfo` keeps whatever it held before. If the result is of another
                // licence type, the `as` cast yields `null`, which is then stored.
                lic = LicenseManager.Validate(typeof(VLicense), this) as ZaltaVex.Licensing.v3.SecureLicense;
                lcb.LicenseInfo = lic;
            }
            catch (Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool showMessage = (lcb.LicenseInfo == null);
            // While the end of the window is later than the start, a missing licence is not
            // treated as a problem.
            if (showMessage && notActiveEndDate > notActiveStartDate) showMessage = false;

            // Without `withAdd`, the method returns here and never touches the placeholder.
            if (!withAdd) return !showMessage;

            // `&&` binds tighter than `||`, so this reads as `showMessage || (lic != null &&
            // lic.IsTrial)`: a notice is shown for a missing licence or a trial licence.
            if (showMessage || (lic != null) && lic.IsTrial)
            {
                if (ph != null)
                {
                    HtmlGenericControl divLicense;
                    // An existing div is reused, so repeated calls replace the notice instead of
                    // stacking new ones. `AddAt(0)` puts it first in the placeholder.
                    if (ph.FindControl("divLicense") == null)
                    {
                        divLicense = new HtmlGenericControl("div");
                        divLicense.ID = "divLicense";
                        ph.Controls.AddAt(0, divLicense);
                    }
                    else
                    {
                        divLicense = ph.FindControl("divLicense") as HtmlGenericControl;
                    }

                    if (showMessage)
                    {
                        string msgInner = string.Format(msg_expired, productName);
                        divLicense.InnerHtml = string.Format(htmlMsg, msgInner);
                    }
                    else
                    {
                        // While the window is open, the days left count down to its end. Once it
                        // has passed and a licence exists, the licence's first time limit gives
                        // the remaining time. For example, 10.5 days left gives `ts.Days` of 10,
                        // shown as "10 days", because `Days` drops the fraction.
                        TimeSpan ts = notActiveEndDate - notActiveStartDate;
                        if (notActiveEndDate < notActiveStartDate && lic != null) ts = lic.GetFirstTimeLimit().RemainingTime;

                        string tsToShow = ts.Days.ToString() + " days";
                        string msgStr = string.Format(msg_notActivated, productName, tsToShow);
                        divLicense.InnerHtml = string.Format(htmlMsg, msgStr);
                    }

                }
            }
            // `true` means no expired notice was needed; a trial licence still returns `true`.
            return !showMessage;
        }
    }
}
