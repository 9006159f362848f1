/*
 * Base class for layouts pages that check licensing. CheckLicense asks VLicense whether the page
 * is licensed and separately checks whether a given site collection feature is active. If the
 * feature is not active, it places a warning banner in the supplied placeholder. The VLicense
 * result is returned unchanged, so the feature check affects only the banner.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.Script.Serialization;
using System.Xml.XPath;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.ResourceUtilization
{
    public class LicensePageBase : LayoutsPageBase
    {
        /// <summary>
        /// Backing field for LicenseState. This class stores and returns it but never inspects it.
        /// </summary>
        private object _vl = null;
        internal object LicenseState
        {
            get { return _vl; }
            set { _vl = value; }
        }

        public LicensePageBase()
        { }


        /// <summary>
        /// With a null ph, both checks still run but no banner is added. lcb is used only to
        /// resolve the banner image URL, so it must be non-null whenever the banner is built.
        /// </summary>
        internal static bool CheckLicense(LicensePageBase lcb,PlaceHolder ph, bool withAdd)
        {
            VLicense lic = new VLicense();
            bool isLicensed = lic.CheckLicense(ph);

            if (!IsFeatureActive(new Guid("72dd9ffa-19f9-4023-9d4f-68c380b38d7e")))
            {
                string slMessage = "The Prirador Resource Utilization for SharePoint 2013 is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor-site.example'>http://www.vendor-site.example</a>.";

                if (ph != null)
                {
                    HtmlGenericControl div;
                    // Reusing an existing divLicense means repeated calls on one page share a
                    // single container. Each later message is appended after a <br/>.
                    if (ph.FindControl("divLicense") == null)
                    {
                        div = new HtmlGenericControl("div");
                        div.ID = "divLicense";
                        // Inserted at index 0 so the banner renders above the placeholder's other
                        // content.
                        ph.Controls.AddAt(0, div);
                    }
                    else
                    {
                        div = ph.FindControl("divLicense") as HtmlGenericControl;
                    }

                    if (!string.IsNullOrEmpty(div.InnerHtml))
                    {
                        div.InnerHtml += "<br/>";
                    }

                    div.InnerHtml += string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", slMessage, lcb.Page.ResolveUrl("~/_layouts/15/images/Prirador.ResourceUtilization/attention.gif"));
                }
            }

            return isLicensed;
        }

        internal static bool IsFeatureActive(Guid featureId)
        {
            bool bRet = false;
            // Runs with elevated privileges and opens a new SPSite by the current site's id, so
            // the feature list can be read whatever the user's rights; the using block disposes
            // that site. Only a matching feature whose definition is not hidden counts as active.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in site.Features)
                    {
                        if (feature.DefinitionId == featureId)
                        {
                            if (!feature.Definition.Hidden)
                            {
                                bRet = true;
                                break;
                            }
                        }
                    }
                }
            });

            return bRet;
        }
    }
}
