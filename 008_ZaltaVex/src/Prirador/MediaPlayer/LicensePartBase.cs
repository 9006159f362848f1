/*
 * Base web part that checks a license for the parts derived from it and keeps the result in
 * License. CheckLicense runs validation with elevated privileges and with forms turned off. An
 * exception makes it return false and leaves License null. When a message is requested and the
 * license is missing or a trial, it puts a notice div at the top of the given placeholder. The
 * media player part calls it from CreateChildControls and builds its player only when it returns
 * true.
 */
using System;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.MediaPlayer
{
    public class LicensePartBase : WebPart
    {
        #region Internal properties
        /// <summary>
        /// License object
        /// </summary>
        internal object License { get; set; }
        #endregion

        /// <summary>
        /// Validate license for the specified web part.
        /// </summary>
        /// <param name="lcb">Web part to validate</param>
        /// <param name="phForMessage">Placeholder for the license message</param>
        /// <param name="displayMessage">Whether to display the license message</param>
        /// <returns></returns>
        internal static bool CheckLicense(LicensePartBase lcb, System.Web.UI.WebControls.PlaceHolder phForMessage, bool displayMessage)
        {
            // The web part is required. The placeholder may be null, in which case no notice is
            // written.
            if (lcb == null)
                throw new ArgumentNullException("lcb");

            // Becomes true only if Validate returns without throwing. A trial license therefore
            // still yields true.
            bool rez = false;

            var lcBehavior = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            lcBehavior.DontShowForms = true;

            try
            {
                // Cleared first so that a failed validation leaves License null rather than
                // keeping an older value. The message branch below treats null as a missing
                // license.
                lcb.License = null;
                // The lambda assigns the part's property, so the validated object is still
                // available after the elevated delegate returns.
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    lcb.License = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(lcb, typeof(LicensePartBase), lcBehavior);
                });
                rez = true;
            }
            catch
            {
            }

            if (displayMessage)
            {
                bool lcMissing = lcb.License == null;
                // Despite its name, this flag is true for a missing license and for a trial
                // license. A present, non-trial license shows no notice.
                bool lcExpired = (lcMissing || ((ZaltaVex.Licensing.v3.SecureLicense)lcb.License).IsTrial);
                if (lcExpired)
                {
                    string lcNetScript = "Your License of Prirador Media Player is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>"
                                       + "for product support and purchasing information."
                                       + "If you have a valid license and your system configuration has changed,"
                                       + "please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>."
                                       + "<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

                    string lcTrial = "You are using Trial Version of Prirador Media Player. It's valid within 30 days. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>"
                                + "http://www.vendor.example</a>.";
                    // Without a placeholder, nothing is shown, but the return value stays the
                    // same.
                    if (phForMessage != null)
                    {
                        // The div is created once, with ID divLicense, and inserted at index 0 so
                        // it renders before any other content in the placeholder. Later calls
                        // reuse it and overwrite its InnerHtml.
                        if (phForMessage.FindControl("divLicense") == null)
                        {
                            System.Web.UI.HtmlControls.HtmlGenericControl divLicense = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                            divLicense.ID = "divLicense";
                            phForMessage.Controls.AddAt(0, divLicense);
                        }
                        var generic = phForMessage.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
                        // A missing license gets the expired text and a trial license gets the
                        // trial text. Both use the same framed markup, with the attention image
                        // resolved against the page.
                        if (lcMissing)
                        {
                            generic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>"
                            + "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>"
                            + "<table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>"
                            + "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            lcNetScript,
                            (lcb.Page.ResolveUrl("~/_layouts/images/Prirador.MediaPlayer/attention.gif")));
                        }
                        else
                        {
                            generic.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>"
                            + "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>"
                            + "<table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>"
                            + "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            lcTrial,
                            (lcb.Page.ResolveUrl("~/_layouts/images/Prirador.MediaPlayer/attention.gif")));
                        }
                    }
                }
            }
            return rez;
        }
    }
}
