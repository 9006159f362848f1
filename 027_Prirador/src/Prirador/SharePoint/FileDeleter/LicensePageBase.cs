/*
 * Gives layouts pages a shared license check. CheckLicense runs the licensing library's validation
 * elevated, stores the returned object in the page's LicenseState and reports whether validation
 * returned without throwing. When asked, it also adds or refreshes a "divLicense" panel at the top
 * of a placeholder. The panel shows an expired notice when no license state was obtained, or a
 * trial notice when the license is a trial.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZaltaVex.Licensing.v3;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;


namespace Prirador.SharePoint.FileDeleter
{
    /// <summary>
    /// Provides base functionality for checking license state
    /// </summary>
    public class LicensePageBase : LayoutsPageBase
    {
        /// <summary>
        /// Holds the object returned by validation, or null after a failed check; CheckLicense
        /// casts it to the license type to read IsTrial.
        /// </summary>
        private object _license;
        internal object LicenseState
        {
            get
            {
                return _license;
            }
            set
            {
                _license = value;
            }
        }

        /// <summary>
        /// Checks license state calling SPSecurity.RunWithElevatedPrivileges
        /// </summary>
        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }

            // result becomes true only when validation returns without throwing; any exception is
            // swallowed, which leaves result false.
            bool result = false;
            LicenseValidationRequestInfo attributes = new LicenseValidationRequestInfo();
            attributes.DisableTrials = false;
            try
            {
                // Cleared first so that a failed validation leaves null, which the notice logic
                // below treats as expired.
                lcb.LicenseState = null;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    lcb.LicenseState = SecureLicenseManager.Validate(lcb, typeof(LicensePageBase), attributes);
                });

                result = true;
            }
            catch { }

            // Without withAdd only the validation outcome is returned and no markup is touched.
            if (!withAdd)
                return result;

            bool isEqualNull = lcb.LicenseState == null;
            // A null state gets the expired notice and a trial license gets the trial notice; a
            // full license adds nothing. The return value is the same in every case.
            if (isEqualNull || ((SecureLicense)lcb.LicenseState).IsTrial)
            {
                const string expiredMessage = "Your License of Prirador Bulk File Delete is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information." +
                    "If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>." +
                    "<br />For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

                const string trialMessage = "You are using Trial Version of Prirador Bulk File Delete. It's valid within 30 days. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";

                // With a null placeholder no notice is shown, but the result is still returned.
                if (ph != null)
                {
                    HtmlGenericControl lpanel;
                    // An existing panel is reused, so repeated checks on one page replace its
                    // markup instead of stacking panels. A new panel is inserted at index 0 so it
                    // renders before the placeholder's other controls.
                    Control ctrl = ph.FindControl("divLicense");
                    if (ctrl == null)
                    {
                        lpanel = new HtmlGenericControl("div");
                        lpanel.ID = "divLicense";
                        ph.Controls.AddAt(0, lpanel);
                    }
                    else
                    {
                        lpanel = ctrl as HtmlGenericControl;
                    }

                    // Both branches fill the same template, with {0} as the message and {1} as the
                    // attention icon URL resolved against the page.
                    if (isEqualNull)
                    {
                        lpanel.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            expiredMessage, lcb.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileDeleter/attention.gif"));
                    }
                    else
                    {
                        lpanel.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            trialMessage, lcb.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileDeleter/attention.gif"));
                    }
                }
            }
            return result;
        }
    }
}
