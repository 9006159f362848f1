/*
 * Validates the product license under elevated privileges and, when asked, shows a notice in a
 * placeholder. RenderLicenseMessage stores the validation result in LicenseState on the instance
 * it is given, and returns true when validation completed without an exception. With
 * throwLicenseExcption set, a null state or a trial license adds or updates a notice div at the
 * top of the placeholder, using one text for the null case and another for trials. The return
 * value does not depend on which notice is shown.
 */
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Web.UI.WebControls;
using Prirador.Helpers;

namespace Prirador.SharePoint.FileDownloader
{
    /// <summary>
    /// Derives from the SharePoint WebPart so web parts in this namespace share the license check;
    /// BulkDownloaderControl calls it with a newly created instance.
    /// </summary>
    public class LicensePartBase : WebPart
    {
        /// <summary>
        /// Holds the object returned by SecureLicenseManager.Validate, or null when validation did
        /// not complete.
        /// </summary>
        internal object LicenseState { get; set; }

        internal static bool RenderLicenseMessage(LicensePartBase lcb, PlaceHolder ph1, bool throwLicenseExcption)
        {
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }

            bool blnReturn = false;
            LicenseValidationRequestInfo oVLMSettings = new LicenseValidationRequestInfo();

            try
            {
                // Cleared first, so a failed validation leaves null, which the notice code treats
                // as having no valid license.
                lcb.LicenseState = null;
                SPSecurity.CodeToRunElevated codeToElevate = null;

                if (codeToElevate == null)
                    codeToElevate = new SPSecurity.CodeToRunElevated(
                        delegate()
                        {
                            lcb.LicenseState = SecureLicenseManager.Validate(lcb, typeof(LicensePartBase), oVLMSettings);
                        });

                // The delegate runs with elevated privileges, and blnReturn becomes true only if
                // it finishes; an exception leaves it false, and the empty catch keeps that
                // exception from reaching the caller.
                SPSecurity.RunWithElevatedPrivileges(codeToElevate);
                blnReturn = true;
            }
            catch { }

            // Check if Should Show Alert Message
            if (throwLicenseExcption == false)
                return blnReturn;

            bool regstatus = lcb.LicenseState == null;

            // The || short-circuits, so the cast to SecureLicense runs only when the state is not
            // null.
            if (regstatus || ((SecureLicense)lcb.LicenseState).IsTrial)
            {
                String strShow = "Your License of Prirador Bulk File Download Web Part is expired.<br />" +
                    "Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/" +
                    "</a>for product support and purchasing information." +
                     "If you have a valid license and your system configuration has changed,please refer to the support section at " +
                    "<a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>" +
                        "http://www.vendor.example/blogs/support/pages/default.aspx" +
                    "</a>.<br />" +
                    "For the latest news and updates please go to " +
                    "<a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>" +
                        "http://www.vendor.example/blogs/updates/default.aspx" +
                    "</a>.";
                String strShowCopy = "You are using Trial Version of Prirador Bulk File Download Web Part. It's valid within 30 days. For more information please refer to " +
                    "<a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>" +
                        "http://www.vendor.example" +
                    "</a>.";

                if (ph1 != null)
                {
                    System.Web.UI.HtmlControls.HtmlGenericControl divLicense;
                    // An existing divLicense in the placeholder is reused, so repeated calls
                    // overwrite its content instead of adding another div; a new div is inserted
                    // at index 0 so it sits above other placeholder content.
                    if (ph1.FindControl("divLicense") == null)
                    {
                        divLicense = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                        divLicense.ID = "divLicense";
                        ph1.Controls.AddAt(0, divLicense);
                    }
                    else
                        divLicense = ph1.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;

                    // A null state selects the first message and a trial license the second; both
                    // use the same markup, with {0} as the message and {1} as the resolved warning
                    // image URL.
                    if (regstatus)
                    {
                        divLicense.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>" +
                            "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                            "<table width='90%' style='background-color:#ffffe1;'>" +
                            "<tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
                            "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            strShow,
                            ph1.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileDownloader/attention.gif"));
                    }
                    else
                    {
                        divLicense.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'>" +
                            "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                            "<table width='90%' style='background-color:#ffffe1;'>" +
                            "<tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
                            "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                            strShowCopy,
                            ph1.Page.ResolveUrl("~/_layouts/15/images/Prirador.SharePoint.FileDownloader/attention.gif"));
                    }

                }
            }

            return blnReturn;
        }
    }
}
