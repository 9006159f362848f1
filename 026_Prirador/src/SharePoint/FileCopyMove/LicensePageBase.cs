/*
 * Layouts page base class that holds a license object and checks it. CheckLicense clears the
 * stored license and then validates it with elevated privileges. If validation throws, the
 * exception is swallowed and the license stays null. When asked, it then puts a notice at the top
 * of a placeholder, choosing the expired message for a null license and the trial message for a
 * trial license. The return value only reports whether validation completed without throwing.
 */
using System;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.FileCopyMove
{
    public class LicensePageBase : LayoutsPageBase
    {
        // Fields
        private object _license = null;

      

        /// <summary>
        /// Holds the object returned by SecureLicense.Validate, or null after a failed check;
        /// CheckLicense casts it to SecureLicense.
        /// </summary>
        internal object LicenseInfo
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
        /// Validates for lcb and stores the result in lcb.LicenseInfo; a null lcb throws
        /// ArgumentNullException, while a null ph only skips the notice.
        /// </summary>
        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }
            bool ret = false;
            CheckSettings cs = new CheckSettings();
            // Location checking is switched on in the settings passed to Validate.
            cs.CheckLocation = true;

            try
            {                
                // Cleared first so a validation that throws leaves null, which is later read as
                // expired.
                lcb.LicenseInfo = null;
                // The call runs under the application pool identity through
                // RunWithElevatedPrivileges, so the current user's rights do not limit it.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                     lcb.LicenseInfo = SecureLicense.Validate(lcb, typeof(LicensePageBase), cs);
                });
                // Reached only when Validate returned without throwing.
                ret = true;
            }
            catch
            {

            }

            // With withAdd false no markup is touched and only the result is returned.
            if (withAdd)
            {
                bool isExpired = lcb.LicenseInfo == null;
                // A non-null license that is not a trial adds no notice.
                if (isExpired || ((SecureLicense)lcb.LicenseInfo).IsTrial)
                {
                    string trialBody = "Your License of Prirador Bulk File Copy and Move is expired.<br />" +
                        "Please visit <a href='http://www.product-vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/</a>" +
                        "for product support and purchasing information." +
                        "If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.product-vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/support/pages/default.aspx</a>." +
                        "<br />" +
                        "For the latest news and updates please go to <a href='http://www.product-vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/blogs/updates/default.aspx</a>.";
                    string body = "You are using Trial Version of Prirador Bulk File Copy and Move. It's valid within 30 days. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
                    if (ph != null)
                    {
                        HtmlGenericControl div = null;

                        // An existing "divLicense" in the placeholder is reused, so repeated calls
                        // do not stack notices; a new div goes at index 0, which puts it above the
                        // other controls.
                        if (ph.FindControl("divLicense") == null)
                        {
                            div = new HtmlGenericControl("div");
                            div.ID = "divLicense";
                            ph.Controls.AddAt(0, div);
                        }
                        else
                        {
                            div = ph.FindControl("divLicense") as HtmlGenericControl;
                        }

                        // Both branches build the same markup and attention image and differ only
                        // in the message.
                        if (isExpired)
                        {
                            div.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                        trialBody, lcb.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileCopyMove/attention.gif"));
                        }
                        else
                        {
                            div.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                        body, lcb.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileCopyMove/attention.gif"));
                        }
                    }
                }
            }

            // The result is independent of the notice, so a trial license returns true and still
            // shows the trial message.
            return ret;
            
        }
    }
}
