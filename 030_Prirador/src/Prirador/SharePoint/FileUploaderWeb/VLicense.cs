/*
 * Validates the product license through the component-model LicenseManager, which uses the
 * provider named in the LicenseProvider attribute, and reports the outcome as a bool. The overload
 * that takes a page stores the validated license on that page. When asked to, it also writes a
 * warning div at the top of a placeholder: an expired message when no license is present, or a
 * trial message with the remaining days. Validation exceptions are written to the licensing trace
 * instead of being rethrown, so callers see only false.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing;
using System.Web.UI.HtmlControls;
using System.Security.Principal;
using System.Security.Permissions;
using Prirador.Licensing.Helpers;
namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// Class for managing the license
    /// </summary>
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        #region Constructor

        /// <summary>
        /// Constructor of VLicense class
        /// </summary>
        public VLicense()
        {
        }

        #endregion

        #region Constants

        const string ProductName = "Prirador Bulk File Upload Web Part";
        const string AttentionIcoPath = "/_layouts/15/images/Prirador.SharePoint.FileUploader/attention.gif";
        /// <summary>
        /// The {0} and {1} slots are filled by string.Format with ProductName and the
        /// remaining-days text. Both messages contain HTML and are later assigned to InnerHtml,
        /// which does not encode its input.
        /// </summary>
        const string TrialMessage = @"You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
        const string ExpiredMessage = "Your License of {0} is expired.<br />" +
"Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/blogs/support/pages/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />" +
"For the latest news and updates please go to <a href='http://www.vendor.example/blogs/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/blogs/updates/default.aspx</a>.";


        #endregion

        /// <summary>
        /// Method for checking license of the product
        /// </summary>
        /// <param name="lcb">Page that receives the license</param>
        /// <param name="ph">PlaceHolder to include html content</param>
        /// <param name="withAdd">Need to add additional content</param>
        public bool CheckLicense(
            LicensePageBase lcb
            , PlaceHolder ph
            , bool withAdd)
        {
            // Fails fast on a null page, because lcb.License is written and read below.
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }

            SecureLicense license = null;
            try
            {


                // Validate throws when the provider can't grant a license, and the cast throws if
                // the provider returns a License of another type. Both cases end in the catch, and
                // lcb.License is then not assigned here.
                license = (SecureLicense)LicenseManager.Validate( typeof( VLicense ), this );
                lcb.License = license;


            }
            catch (Exception exc)
            {
                // Only the message is traced. Swallowing the exception lets the page keep
                // rendering, with the missing license reported through the return value.
                PriradorTraceProvider.WriteLicensingTrace(exc.Message);
            }

            var licenseMissing = (lcb.License == null);
            // Without withAdd, no markup is touched and only the bool is returned.
            if (!withAdd)
                return !licenseMissing;

            // Short-circuit evaluation means the cast and IsTrial run only when a license exists.
            if (licenseMissing || ((SecureLicense)lcb.License).IsTrial)
            {
                if (ph != null)
                {
                    HtmlGenericControl divWarningLicense;
                    // An existing divLicense is looked up by ID and reused, so repeated calls
                    // overwrite one warning instead of stacking several. A new div goes in at
                    // index 0, ahead of the placeholder's other controls.
                    if (ph.FindControl("divLicense") == null)
                    {
                        divWarningLicense = new HtmlGenericControl("div");
                        divWarningLicense.ID = "divLicense";
                        ph.Controls.AddAt(0, divWarningLicense);
                    }
                    else
                        divWarningLicense = (HtmlGenericControl)ph.FindControl("divLicense");

                    if (licenseMissing)
                    {
                        // ExpiredMessage has only the {0} slot, so the product name is the single
                        // argument it needs.
                        string template = string.Format(ExpiredMessage,
                            ProductName);
                        divWarningLicense.InnerHtml = string.Format(
                            "<div id='spanPriradorLicense'>" +
                            "<div style='background-color:#ffffe1;padding:5px;'>" +
                            "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                            "<table width='90%' style='background-color:#ffffe1;'><tr>" +
                            "<td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
                            "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td>" +
                            "</tr></table></blockquote>" +
                            "</div></div>",
                            template, AttentionIcoPath);
                    }
                    else if (license != null)
                    {
                        // Only whole days are shown. For example, a remaining time of 2 days 20
                        // hours becomes "2 days", and under one day it becomes "0 days".
                        TimeSpan time = license.GetFirstTimeLimit().RemainingTime;
                        string strTime = time.Days + " days";
                        string template = string.Format(TrialMessage,
                            ProductName, strTime);
                        divWarningLicense.InnerHtml = string.Format(
                            "<div id='spanPriradorLicense'>" +
                            "<div style='background-color:#ffffe1;padding:5px;'>" +
                            "<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>" +
                            "<table width='90%' style='background-color:#ffffe1;'><tr>" +
                            "<td style='padding:3px;'><img alt='' border='0' src='{1}' /></td>" +
                            "<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td>" +
                            "</tr></table></blockquote>" +
                            "</div></div>",
                            template, AttentionIcoPath);
                    }
                }
            }


            // A trial license also returns true; the warning is informational and does not change
            // the result.
            return !licenseMissing;
        }
        /// <summary>
        /// Performs the same validation without a page or any markup. Because it uses as instead of
        /// a cast, a License of another type yields false instead of throwing.
        /// </summary>
        public bool CheckLicense()
        {
            SecureLicense license = null;
            try
            {

                license = LicenseManager.Validate( typeof( VLicense ), this ) as SecureLicense;



            }
            catch (Exception exc)
            {
                PriradorTraceProvider.WriteLicensingTrace(exc.Message);
            }

            var licenseValid = (license != null);
            return licenseValid;
        }


    }
}
