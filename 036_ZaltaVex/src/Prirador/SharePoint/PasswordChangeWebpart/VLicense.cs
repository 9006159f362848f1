/*
 * Checks the web part's license through the .NET LicenseManager, which the class attribute routes
 * to SecureLicenseManager. The web part overload also stores the license on the web part and
 * renders a warning banner for trial or missing licenses. The parameterless overload only reports
 * whether validation produced a license. Any validation exception is logged and treated as having
 * no license.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.PasswordChangeWebpart
{
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string m_ProductName = "Prirador Password Change for SharePoint 2019";
        /// <summary>
        /// App-relative path that ResolveUrl turns into a URL for the banner's image.
        /// </summary>
        private readonly string m_AttentionImageName = "~/_layouts/15/images/Prirador.SharePoint.PasswordChangeWebpart/attention.gif";
        /// <summary>
        /// Format placeholder {0} takes the product name and {1} takes the remaining trial time
        /// text.
        /// </summary>
        private readonly string m_TrialMessage = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        /// <summary>
        /// Uses only the {0} product-name placeholder.
        /// </summary>
        private readonly string m_ExpiredMessage = "Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";
        public bool CheckLicense(PasswordChangeWebpart lcb)
        {

            SecureLicense mylicense = null;
            try
            {
                // Validate uses the provider named in the class attribute, and the cast yields
                // null if the result is not a SecureLicense.
                mylicense = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = mylicense;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and mylicense stays null, so the code below treats a
                // failure as expired.
                PasswordChangeTrace.LogDiagnostic(ex.Message);
            }

            var licensed = mylicense != null;
            var licenseMessage = string.Empty;
            if (licensed == false)
            {
                licenseMessage = string.Format(m_ExpiredMessage, m_ProductName);
                licensed = false;
            }
            else
            {
                // Fully licensed installs return early, so no banner is added or updated.
                if (mylicense.IsActivated || mylicense.IsUnlocked)
                {
                    return true;
                }
                if (mylicense.IsTrial)
                {
                    var trialTIMEspan = mylicense.GetFirstTimeLimit().RemainingTime;
                    // Falls back to hours under one day, so 0 days 5 hours gives "5 hours" and 3
                    // days 5 hours gives "3 days".
                    string daysAvailable = (trialTIMEspan.Days == 0)
                                               ? trialTIMEspan.Hours.ToString() + " hours" : trialTIMEspan.Days.ToString() + " days";
                    licenseMessage = string.Format(m_TrialMessage, m_ProductName, daysAvailable);
                }
            }

            // A trial license still returns true, and a license that is neither activated,
            // unlocked nor trial gets an empty message.
            if (lcb != null)
            {
                HtmlGenericControl divControl;
                // The banner is looked up by ID so that repeated calls overwrite one div rather
                // than stacking new ones.
                if (lcb.FindControl("divLicense") == null)
                {
                    divControl = new HtmlGenericControl("div");
                    divControl.ID = "divLicense";
                    // Index 0 places the banner above the web part's other controls.
                    lcb.Controls.AddAt(0, divControl);
                }
                else
                {
                    divControl = lcb.FindControl("divLicense") as HtmlGenericControl;
                }

                divControl.InnerHtml =
                    $"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{lcb.Page.ResolveUrl(m_AttentionImageName)}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{licenseMessage}</td></tr></table></blockquote></div></div>";
            }

            return licensed;
        }

        /// <summary>
        /// Does not touch any web part or render output, so it suits checks where no page is
        /// available.
        /// </summary>
        public bool CheckLicense()
        {
            SecureLicense mylicense = null;
            try
            {
                mylicense = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PasswordChangeTrace.LogDiagnostic(ex.Message);
            }

            return (mylicense != null);

        }

    }
}
