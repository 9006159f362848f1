/*
 * A web part base class that gets a license result and also checks whether one site-collection
 * feature is active. When that feature is not active, it writes an HTML warning into a
 * placeholder. CheckLicense first gets the result from VLicense and then calls
 * IsFeatureActivatedOnSite, which scans the current site collection's features with elevated
 * privileges. The warning never changes the license value that is returned.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.ImageSlider
{
    public class LicensePartBase : WebPart
    {
        internal object integrControl { get; set; }
        /// <summary>
        /// If ph is null, the feature warning is not written, but the license result is still
        /// returned.
        /// </summary>
        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            // проверяем лицензию
            var v = new VLicense();
            var isLicensed = v.CheckLicense(ph);

            if (!IsFeatureActivatedOnSite(new Guid("fc321f05-959f-42e1-a418-e1e5bfb4e89f")))
            {
                string strLicenseText = "The Prirador Image Slider Web Part is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";

                if (ph != null)
                {
                    HtmlGenericControl lblContent;  // label to display license exception
                    // An existing warning div is reused, so repeated calls add text to it instead
                    // of adding a second control with the same ID. A new div is inserted at index
                    // 0 so it renders before the placeholder's other children.
                    if (ph.FindControl("divLicense") == null)
                    {
                        lblContent = new HtmlGenericControl("div");
                        lblContent.ID = "divLicense";

                        ph.Controls.AddAt(0, lblContent);
                    }
                    else
                        lblContent = ph.FindControl("divLicense") as HtmlGenericControl;

                    // A line break separates the new warning from any text already in the div.
                    if (!string.IsNullOrEmpty(lblContent.InnerHtml))
                        lblContent.InnerHtml += @"<br/>";

                    lblContent.InnerHtml +=
                        string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", strLicenseText,
                        ph.Page.ResolveUrl("~/_layouts/images/Prirador.ImageSlider/attention.gif"));// gif with attention mark

                }
            }
            return isLicensed;
        }

        /// <summary>
        /// Returns true if SPFeature with passed in id is found in currently active SPSite
        /// </summary>
        /// <param name="featureId">Feature Id</param>
        /// <returns></returns>
        internal static bool IsFeatureActivatedOnSite(Guid featureId)
        {
            bool isActivated = false;
            // A new SPSite is opened from the context site's ID inside the elevated delegate,
            // because objects taken from SPContext keep the current user's rights. The using block
            // disposes of it.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in currentSite.Features)
                    {
                        // A feature counts only if its ID matches and its definition is not
                        // hidden. The loop stops at the first match, and false is returned when
                        // there is none.
                        if (feature.DefinitionId == featureId
                            && !feature.Definition.Hidden)
                        {
                            isActivated = true;
                            break;
                        }
                    }
                }
            });
            return isActivated;
        }
    }
}
