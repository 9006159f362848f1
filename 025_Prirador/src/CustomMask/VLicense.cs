/*
 * Checks the product license through the .NET LicenseManager and can show a notice in a page
 * PlaceHolder. The overload that takes a PlaceHolder builds a trial or expiry message and puts it
 * in a single reused div. The overload without one only reports whether a license object was
 * obtained. In both overloads a failed validation is traced and treated as no license.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;

namespace Prirador.CustomMask
{
    /// <summary>
    /// Tells LicenseManager.Validate which provider checks licenses for this type.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
    #region Variables
        /// <summary>
        /// Inserted as {0} into both messages.
        /// </summary>
        private readonly string _productId = "Prirador Custom Mask";
        private readonly string _attentionImgUrl = @"/_layouts/15/images/Prirador.CustomMask/attention.gif";
        /// <summary>
        /// Format arguments: {0} is the product, {1} is the remaining trial time such as "3 days".
        /// </summary>
        private readonly string _expiredTrialMsg =
            @"You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        private readonly string _expiredLicenseMsg =
    @"Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
    #endregion

    #region Methods
        /// <summary>
        /// Returns true for an unlocked or activated license without touching ph. A trial license
        /// returns true and shows its remaining time. A missing license returns false with the
        /// expiry message. Any other license returns true, and the box is still shown but with an
        /// empty message.
        /// </summary>
        public bool CheckLicense(PlaceHolder ph)
        {
            #region licensing
            SecureLicense lic = null;
            try
            {
                // Validate throws when no valid license is found; the exception is only traced,
                // and lic stays null.
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool isValid = lic != null;
            string message = string.Empty;
            if (!isValid)
            {
                message = string.Format(_expiredLicenseMsg, _productId);
                isValid = false;
            }
            else
            {
                // The early return means no notice div is added for a full license.
                if (lic.IsUnlocked || lic.IsActivated)
                    return true;
                if (lic.IsTrial)
                {
                    TimeSpan span = lic.GetFirstTimeLimit().RemainingTime;
                    // Shows days when there is at least one, otherwise hours: 3 days 5 hours gives
                    // "3 days", and 0 days 5 hours gives "5 hours".
                    string timeLeft = span.Days != 0 ? span.Days + " days" : span.Hours + " hours";
                    message = string.Format(_expiredTrialMsg, _productId, timeLeft);
                }
            }
            #endregion

            if (ph != null)
            {
                HtmlGenericControl div1;
                // An existing divLicense is reused, so repeated calls do not stack notices. A new
                // div goes in at index 0, so it appears first in the placeholder.
                if (ph.FindControl("divLicense") == null)
                {
                    div1 = new HtmlGenericControl("div");
                    div1.ID = "divLicense";
                    ph.Controls.AddAt(0, div1);
                }
                else
                {
                    div1 = ph.FindControl("divLicense") as HtmlGenericControl;
                }

                // The message is put into the HTML as it is, so its links and tags render.
                div1.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", message, _attentionImgUrl);
            }
            return isValid;
        }

        /// <summary>
        /// A quiet check that shows nothing. It returns true for any license object, including a
        /// trial one.
        /// </summary>
        public bool CheckLicense()
        {
            #region licensing
            SecureLicense lic = null;
            try
            {
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            bool isValid = lic != null;
            return isValid;
            #endregion
        }
    #endregion
    } 
}
