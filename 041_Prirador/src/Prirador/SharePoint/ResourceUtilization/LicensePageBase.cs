/*
 * Base class for application pages that checks licensing and, when a given feature is not
 * activated on the current site collection, injects a warning block at the top of a placeholder.
 * CheckLicense returns only the license checker's answer; the feature test adds a visual warning
 * but does not change the result. IsFeatureActivated does the lookup under elevated privileges.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.ResourceUtilization {
    public class LicensePageBase : LayoutsPageBase {
        private object m_LicenseSettings;
        internal object LicenseState {
            get { return m_LicenseSettings; }
            set { m_LicenseSettings = value; }
        }

        #region Global Check License Method
        /// <summary>
        /// lcb is used only to resolve the image URL, so it must be non-null whenever ph is; when
        /// ph is null the warning is skipped entirely.
        /// </summary>
        internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd) {
            VLicense vLicense = new VLicense();

            bool result = vLicense.CheckLicense(ph);
            var guid = new Guid("9B941666-EBAB-4A17-8ED2-78B2DBA3E688");

            if (!IsFeatureActivated(guid)) {
                var msg = "The Prirador Resource Utilization for SharePoint 2010 is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.product-vendor.example'>http://www.product-vendor.example</a>.";
                if (ph != null) {
                    System.Web.UI.HtmlControls.HtmlGenericControl div;
                    // Reusing the div with ID divLicense lets several calls share one container: a
                    // second warning is appended after a br, so the content reads first warning,
                    // line break, second warning.
                    if (ph.FindControl("divLicense") == null) {
                        div = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                        div.ID = "divLicense";
                        ph.Controls.AddAt(0, div);
                    } else {
                        div = ph.FindControl("divLicense") as System.Web.UI.HtmlControls.HtmlGenericControl;
                    }
                    if (!String.IsNullOrEmpty(div.InnerHtml)) {
                        div.InnerHtml += "<br/>";
                    }
                    div.InnerHtml += String.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
                        msg, lcb.Page.ResolveUrl("~/_layouts/images/Prirador.ResourceUtilization/attention.gif"));
                }
            }


            return result;
        }
        #endregion

        internal static bool IsFeatureActivated(Guid featureId) {
            bool isActivated = false;
            // A new SPSite opened inside the elevated delegate runs with the elevated identity,
            // which SPContext's own objects would not; SPContext.Current must be non-null.
            SPSecurity.CodeToRunElevated runWithElevated = delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID)) {
                    foreach (SPFeature feature in site.Features) {
                        if (feature.DefinitionId == featureId) {
                            // A matching feature whose definition is Hidden does not count, so the
                            // method returns false for it.
                            if (!feature.Definition.Hidden) {
                                isActivated = true;
                                break;
                            }

                        }
                    }
                }
            };
            SPSecurity.RunWithElevatedPrivileges(runWithElevated);

            return isActivated;
        }
    }
}
