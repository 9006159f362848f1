/*
 * Base for the aggregator's web parts that adds license checking on top of AjaxBasePart.
 * CheckLicense delegates the check to VLicense. Then, if a site collection feature with a fixed ID
 * is not active, it writes a red warning block into the given placeholder. IsFeatureActivated
 * looks the feature up with elevated privileges. The warning never changes the returned license
 * result.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Licensing;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Prirador.SocialAggregator
{
    public class BaseWebPart : AjaxBasePart
    {
        #region Base web part
        private object license;
        /// <summary>
        /// Untyped slot that derived parts can use to keep a license object; nothing here reads or
        /// writes it.
        /// </summary>
        protected object License { get { return this.license; } set { this.license = value; } }
        #endregion

        #region Methods
        protected string GetErrorDescription(Exception ex)
        {
            // Joins message and stack trace with a comma and space, e.g. "Timeout, at X.Y()".
            return string.Format("{0}, {1}", ex.Message, ex.StackTrace);
        }

        internal static bool CheckLicense(BaseWebPart lcb, PlaceHolder ph, bool withAdd)
        {
            var lic = new VLicense();
            // The value from VLicense is returned unchanged; the feature check below only adds a
            // visible warning.
            bool ret = lic.CheckLicense(lcb, ph);
            if (!IsFeatureActivated(new Guid("0bd97973-88b0-4e5c-a8a8-8dd174fd319b")))
            {
                string msg = "The Prirador Social Aggregator Web Part is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.torberel.com'>http://www.torberel.com</a>.";

                // With no placeholder the warning is skipped, but the feature lookup has already
                // run.
                if (ph != null)
                {

                    HtmlGenericControl licenseDiv ;
                    // Reuses a divLicense created by an earlier call, so several warnings share
                    // one container placed first in the placeholder.
                    if (ph.FindControl("divLicense") == null)
                    {
                        licenseDiv = new HtmlGenericControl("div");
                        licenseDiv.ID = "divLicense";
                        ph.Controls.AddAt(0, licenseDiv);
                    }
                    else
                    {
                        licenseDiv = ph.FindControl("divLicense") as HtmlGenericControl;
                    }
                    
                    // Separates this warning from text already in the container.
                    if (!string.IsNullOrEmpty(licenseDiv.InnerHtml))
                    {
                        licenseDiv.InnerHtml += "<br/>";
                    }
                    // {0} is the message and {1} is the warning icon's URL, resolved against the
                    // application root by the page.
                    licenseDiv.InnerHtml += string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, lcb.Page.ResolveUrl("~/_layouts/images/Prirador.SocialAggregator/attention.gif"));
                }
            }
            return ret;
        }

        internal static bool IsFeatureActivated(Guid featureID)
        {
            bool ret = false;
            // The delegate runs under the elevated account, so a new SPSite is opened by the
            // current site's ID; objects taken from SPContext would keep the caller's rights. ret
            // is set inside the delegate and read after it finishes.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in site.Features)
                    {
                        // Hidden feature definitions do not count as activated, even when their ID
                        // matches.
                        if (feature.DefinitionId == featureID && !feature.Definition.Hidden)
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            });
            return ret;
        }
        #endregion
    }
}
