/*
 * Decides whether the calendar web part may run and, when given a host control, shows a notice
 * panel at the top of that control. CheckLicense(lcb, withAdd) asks the license manager to
 * validate this type. When no license comes back, it falls back to a fixed trial end date. When a
 * license exists, it returns early for activated or unlocked ones and otherwise builds a trial
 * countdown. The message goes into a single div with ID divLicense, which is created once and
 * reused on later calls. The parameterless overload only reports whether validation produced a
 * license.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.ComponentModel;
using Prirador.Licensing.Helpers;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.Calendar.Templates;
namespace Prirador.SharePoint.Calendar {
    /// <summary>
    /// The attribute makes LicenseManager.Validate use SecureLicenseManager for this type.
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense {

        private readonly string productName = "Prirador Calendar Web Part";
        private readonly string librarySearchInfo = "~/_layouts/15/images/Prirador.Calendar/attention.gif";
        private readonly string activationWindowTimeLeft = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.calendar-vendor.example'>http://www.calendar-vendor.example</a>.";
        private readonly string activationWindowTimeIsUp = "Your License of {0} is expired.<br />Please visit <a href='http://www.calendar-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.calendar-vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.calendar-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.calendar-vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to <a href='http://www.calendar-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.calendar-vendor.example/blogs/updates/default.aspx</a>.";

        /// <summary>
        /// Captured when the instance is built, so the fallback trial window is measured from
        /// construction time, not from the call.
        /// </summary>
        private DateTime foundationDate = DateTime.Now;
        private DateTime trialExpiresDate = new DateTime(2022, 12, 10);

        public bool CheckLicense(LicenseControlBase lcb, bool withAdd) {

            SecureLicense lic = null;
            try {
                // A failed validation is logged and leaves lic null, which sends control to the
                // date-based trial branch.
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                lcb.License = lic;
            }
            catch (Exception exc) {
                PriradorTraceProvider.WriteLicensingTrace(exc.Message);
            }

            bool isLicense = (lic != null);

            string message = string.Empty;
            if (!isLicense) {
                //check foundation date
                if (trialExpiresDate > foundationDate) {

                    var timeLeft = trialExpiresDate - foundationDate;
                    // Below one whole day the hours are shown instead: 2 days 5 hours gives "2
                    // days", and 0 days 7 hours gives "7 hours".
                    var timeLeftMessage = ((timeLeft.Days == 0) ? timeLeft.Hours + " hours" : timeLeft.Days + " days");

                    message = string.Format(activationWindowTimeLeft, productName, timeLeftMessage);
                    // During the date-based trial the caller is told to go on, even though a
                    // notice is shown.
                    isLicense = true;//it is still acceptable - it is trial.

                }
                else {
                    message = string.Format(activationWindowTimeIsUp, productName);
                    isLicense = false;
                }

            }
            else {
                //if it is fine
                if (lic.IsActivated || lic.IsUnlocked) {
                    // Returns before the panel code, so no notice is added or changed for an
                    // activated or unlocked license.
                    return true;
                }

                // A license that is neither activated, unlocked nor trial leaves the message
                // empty, yet an empty notice is still rendered below.
                if (lic != null && lic.IsTrial) {
                    // Uses the license's first time limit for the countdown.
                    var timeLeft = lic.GetFirstTimeLimit().RemainingTime;
                    var timeLeftMessage = ((timeLeft.Days == 0) ? timeLeft.Hours + " hours" : timeLeft.Days + " days");


                    message = string.Format(activationWindowTimeLeft, productName, timeLeftMessage);
                }
            }

            if (lcb != null) {

                HtmlGenericControl validationMessage = null;
                // Looking the div up by ID keeps repeated calls from stacking several notices;
                // AddAt(0) places it before the control's other children.
                if (lcb.FindControl("divLicense") == null) {
                    validationMessage = new HtmlGenericControl("div");
                    validationMessage.ID = "divLicense";
                    lcb.Controls.AddAt(0, validationMessage);
                }
                else {
                    validationMessage = lcb.FindControl("divLicense") as HtmlGenericControl;
                }

                // Resolves the ~ path against the application root; without a page, the image src
                // is left empty.
                string attentionAddress = lcb.Page != null ? lcb.Page.ResolveUrl(librarySearchInfo) : string.Empty;
                // The message is inserted as raw HTML so its links stay live.
                validationMessage.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>"
                                 + @"<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>"
                                        + @"<table width='90%' style='background-color:#ffffe1;'>"
                                            + @"<tr>"
                                            + @"<td style='padding:3px;'>"
                                                + @"<img alt='' border='0' src='{1}' />"
                                            + @"</td>"
                                            + @"<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td>"
                                            + @"</tr>"
                                        + @"</table>"
                                    + @"</blockquote></div></div>", message, attentionAddress);
            }

            return isLicense;
        }

        public bool CheckLicense() {
            SecureLicense lic = null;
            try {
                // Same validation as above but without touching any control; errors go to Logger
                // instead of the trace provider.
                lic = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception exc) {
                Logger.LogError(exc.Message);
            }

            return (lic != null);
        }

    }

}
