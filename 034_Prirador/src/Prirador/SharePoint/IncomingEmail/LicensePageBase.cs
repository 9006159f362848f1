/*
 * Base class for the layout pages that validates a license and, on request, writes warning notices
 * into a page placeholder. CheckLicense runs the validation with elevated privileges and stores
 * what comes back in LicenseData. It reports only whether validation finished without throwing.
 * When asked to add notices, it keeps one div at the top of the placeholder for an expired or
 * trial notice, then appends a second notice if the site collection feature is not active.
 * IsFeatureActivated supplies that last test and needs a current SharePoint context.
 */
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.IncomingEmail;
using Microsoft.Win32;
using System;

namespace Prirador.SharePoint.IncomingEmail
{
    public class LicensePageBase : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        /// <summary>
        /// Holds the last object Validate returned. It is null after a validation that threw, and
        /// CheckLicense clears it at the start of every call.
        /// </summary>
        object license;
        internal object LicenseData
        {
            get { return license; }
            set { license = value; }
        }

        /// <summary>
        /// The check the licence manager (051) runs by reflection when it registers the product
        /// (its Products.xml names this class): the result only, no page touched.
        /// </summary>
        public bool CheckLicense()
        {
            return CheckLicense(this, null, false);
        }

        /// <summary>
        /// lcb supplies both the page handed to Validate and the LicenseData slot. ph may be null,
        /// in which case nothing is rendered, but with withAdd true the feature state is still
        /// read.
        /// </summary>
        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null)
            {
                throw new ArgumentNullException("lcb");
            }

            bool result = false;
            var record = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            record.DontShowForms = true;
            try
            {
                // Cleared before validating so a value from an earlier call cannot survive a
                // validation that throws.
                lcb.LicenseData = null;
                // RunWithElevatedPrivileges runs the delegate under the application pool identity,
                // so validation does not depend on the current user's rights.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    lcb.LicenseData = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(lcb, typeof (LicensePageBase), record);
                });

                // Reached only when Validate did not throw, so result is true even if Validate
                // returned null. It says nothing about trial or expiry.
                result = true;
            }
            catch
            {
            }

            // With withAdd false the method ends here, before any control is created or the site
            // collection's features are read.
            if (!withAdd)
            {
                return result;
            }

            // A missing license object and a trial license both lead to a notice. Non-null data is
            // read as a SecureLicense to test IsTrial.
            bool flag = (lcb.LicenseData == null);
            if (flag || ((ZaltaVex.Licensing.v3.SecureLicense)lcb.LicenseData).IsTrial)
            {
                string text = "Your License of Prirador Incoming E-Mail for SharePoint 2013 is expired.<br />" +
                              "Please visit <a href=\'http://www.vendor.example/\' target=\'_blank\' style=\'color:red;font-weight:bold;\'>http://www.vendor.example/</a>" +
                              "for product support and purchasing information." +
                              "If you have a valid license and your system configuration has changed,please refer to the support section at " +
                              "<a href=\'http://www.vendor.example/blogs/support/pages/default.aspx\' target=\'_blank\' style=\'color:red;font-weight:bold;\'>http://www.vendor.example/blogs/support/pages/default.aspx</a>.<br />For the latest news and updates please go to " +
                              "<a href=\'http://www.vendor.example/blogs/updates/default.aspx\' target=\'_blank\' style=\'color:red;font-weight:bold;\'>http://www.vendor.example/blogs/updates/default.aspx</a>.";

                string text2 = "You are using Trial Version of Prirador Incoming E-Mail for SharePoint 2013. It's valid within 30 days. " +
                              "For more information please refer to <a style=\'color:red;font-weight:bold;\' target=\'_blank\' href=\'http://www.vendor.example\'>http://www.vendor.example</a>.";
                
                if (ph != null)
                {
                    HtmlGenericControl htmlGenericControl;
                    // The div goes in at index 0 so notices sit above the rest of the placeholder.
                    // Later calls find it by ID, so only one such div exists.
                    if (ph.FindControl("divLicense") == null)
                    {
                        htmlGenericControl = new HtmlGenericControl("div");
                        htmlGenericControl.ID = "divLicense";
                        ph.Controls.AddAt(0, htmlGenericControl);
                    }
                    else
                    {
                        htmlGenericControl = (ph.FindControl("divLicense") as HtmlGenericControl);
                    }
                    
                    // Null data shows the expired text, a trial license the trial text. Assigning
                    // InnerHtml replaces whatever an earlier call put there rather than adding to
                    // it.
                    if (flag)
                    {
                        htmlGenericControl.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", text, lcb.Page.ResolveUrl("~/_layouts/15/images/PriradorIncomingEmail/attention.gif"));
                    }
                    else
                    {
                        htmlGenericControl.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", text2, lcb.Page.ResolveUrl("~/_layouts/15/images/PriradorIncomingEmail/attention.gif"));
                    }
                }
            }

            // Runs whatever the license outcome. The features are read even when ph is null,
            // because ph is tested only afterwards.
            if (!IsFeatureActivated(new Guid("5841309A-B016-4895-ADB6-7AC997D491E4")))
            {
                string text3 = "The Prirador Incoming E-Mail for SharePoint 2013 is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style=\'color:red;font-weight:bold;\' target=\'_blank\' href=\'http://www.vendor.example\'>http://www.vendor.example</a>.";

                if (ph != null)
                {
                    HtmlGenericControl htmlGenericControl2;
                    if (ph.FindControl("divLicense") == null)
                    {
                        htmlGenericControl2 = new HtmlGenericControl("div");
                        htmlGenericControl2.ID = "divLicense";
                        ph.Controls.AddAt(0, htmlGenericControl2);
                    }
                    else
                    {
                        htmlGenericControl2 = (ph.FindControl("divLicense") as HtmlGenericControl);
                    }

                    // Appending with a break keeps the license notice. For a trial license on a
                    // site collection without the feature, the div ends up holding the trial
                    // notice, a break, then this notice.
                    if (!string.IsNullOrEmpty(htmlGenericControl2.InnerHtml))
                    {
                        htmlGenericControl2.InnerHtml += "<br/>";
                    }

                    htmlGenericControl2.InnerHtml += string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", text3, lcb.Page.ResolveUrl("~/_layouts/15/images/PriradorIncomingEmail/attention.gif"));
                }
            }

            // Reflects only whether validation threw; trial state and the feature check do not
            // change it.
            return result;
        }

        /// <summary>
        /// Reads SPContext.Current, so it works only inside a SharePoint request.
        /// </summary>
        internal static bool IsFeatureActivated(Guid featureId)
        {
            bool flag = false;
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // An SPSite opened inside the elevated delegate carries the elevated identity,
                // which the context site does not. The using block disposes it.
                using (SPSite mySite = new SPSite(SPContext.Current.Site.ID))
                {
                    // SPSite.Features lists features activated on the site collection, so a match
                    // means the feature is active there.
                    foreach (SPFeature feature in mySite.Features)
                    {
                        // A definition marked Hidden does not count, so a hidden feature with this
                        // id reports as not activated.
                        if (feature.DefinitionId == featureId && !feature.Definition.Hidden)
                        {
                            flag = true;
                            break;
                        }
                    }
                }
            });

            return flag;
        }
    }
}
