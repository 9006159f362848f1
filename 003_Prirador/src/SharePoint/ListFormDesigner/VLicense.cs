/*
 * Validates the product license through LicenseManager using the attached licensing provider.
 * CheckLicense() only reports whether a license object came back. CheckLicense(BaseWebPart) also
 * stores the license on the part and, for missing or trial licenses, writes a notice into a
 * "divLicense" element at the top of the part's controls. Validation exceptions are traced and
 * treated as having no license.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.ListFormDesigner
{
    /// <summary>
    /// Validates the product license and renders a notice for trial or expired licenses.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string _productName = "Prirador List Form Designer";
        private readonly string _attentionImageUrl = "~/_layouts/images/Prirador.SharePoint.ListFormDesigner/attention.gif";
        private readonly string _trialMessageFormat = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        private readonly string _expiredMessageFormat = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

        public bool CheckLicense()
        {
            SecureLicense license = null;

            try
            {
                // Validate throws when no license is found; the exception is traced and license
                // stays null.
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            return license != null;
        }

        public bool CheckLicense(BaseWebPart lcb)
        {
            SecureLicense license = null;

            try
            {
                license = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            // The license is stored on the part even when it is null, so the part can see the
            // outcome.
            lcb.License = license;

            bool isValid = license != null;
            string message = string.Empty;

            if (!isValid)
            {
                message = string.Format(_expiredMessageFormat, _productName);
                isValid = false;
            }
            else
            {
                // An unlocked or activated license returns true at once, and no notice is written.
                if (license.IsUnlocked || license.IsActivated)
                    return true;

                // A license that is neither unlocked, activated nor trial leaves the message
                // empty, still writes the notice box, and returns true.
                if (license.IsTrial)
                {
                    TimeSpan remaining = license.GetFirstTimeLimit().RemainingTime;
                    string validity;

                    // Shows whole days when there is at least one; otherwise shows hours. Example:
                    // 2 days 5 hours gives "2 days", and 0 days 7 hours gives "7 hours".
                    if (remaining.Days != 0)
                        validity = remaining.Days.ToString() + " days";
                    else
                        validity = remaining.Hours.ToString() + " hours";

                    message = string.Format(_trialMessageFormat, _productName, validity);
                }
            }

            if (lcb != null)
            {
                HtmlGenericControl divLicense;

                // An existing divLicense is reused so that repeated checks do not stack notices; a
                // new one is inserted at index 0 so it renders first.
                if (lcb.FindControl("divLicense") == null)
                {
                    divLicense = new HtmlGenericControl("div");
                    divLicense.ID = "divLicense";
                    lcb.Controls.AddAt(0, divLicense);
                }
                else
                {
                    divLicense = lcb.FindControl("divLicense") as HtmlGenericControl;
                }

                // The message goes in as raw HTML, and the attention image path is resolved
                // relative to the application root.
                divLicense.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", message, lcb.Page.ResolveUrl(_attentionImageUrl));
            }

            // Returns false only when validation produced no license.
            return isValid;
        }
    }
}
