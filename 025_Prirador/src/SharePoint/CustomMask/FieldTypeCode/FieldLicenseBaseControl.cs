/*
 * Base field control that combines a license check with a check that one site collection feature
 * is active. CheckLicense returns only the license result. A missing feature does not change that
 * result, but when a placeholder is given, a warning block is appended to a divLicense element
 * placed first in the placeholder and created on first use. CheckFeatureActivate scans the current
 * site collection's activated features with elevated privileges.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


namespace Prirador.SharePoint.CustomMask.FieldTypeCode
{
    public class FieldLicenseBaseControl : BaseFieldControl
    {
        object license = null;
        internal object dlv
        {
            get { return license; }
            set { license = value; }
        }

        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vlicense = new VLicense();
            bool licvObj = vlicense.CheckLicense(ph);

            if (!CheckFeatureActivate((new Guid("6105C54D-6B72-4CE8-8A99-D8235BC34ABC"))))
            {
                string msg = "The Prirador Cutom Mask and Unique Field Validation is not Activated in the current site collection. Some features may not work correctly. Go to [Site Settings] > [Site collection features] and activate the feature. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";
                if (ph != null)
                {
                    HtmlGenericControl hgc;
                    // Reusing an existing divLicense lets several warnings stack in one container,
                    // separated by <br/>, instead of adding a new div on each call.
                    if (ph.FindControl("divLicense") == null)
                    {
                        hgc = new HtmlGenericControl("div");
                        hgc.ID = "divLicense";
                        ph.Controls.AddAt(0, hgc);
                    }
                    else
                    {
                        hgc = ph.FindControl("divLicense") as HtmlGenericControl;
                    }
                    if (!String.IsNullOrEmpty(hgc.InnerHtml))
                    {
                        hgc.InnerHtml += "<br/>";
                    }
                    // The image URL is resolved through ph.Page, so ph must already belong to a
                    // page.
                    hgc.InnerHtml += String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, ph.Page.ResolveUrl("~/_layouts/images/Prirador.SharePoint.CustomMask/attention.gif"));
                }
            }

            return licvObj;
        }
        internal static bool CheckFeatureActivate(Guid featureID)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Reopens the current site by ID inside the elevated delegate so the enumeration
                // runs under the elevated identity. It depends on SPContext.Current, so it needs a
                // request context.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in site.Features)
                    {
                        // site.Features lists only features activated at site-collection scope,
                        // and the definition must also not be hidden for the result to be true.
                        if (feature.DefinitionId == featureID &&
                            !feature.Definition.Hidden)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            });
            return result;
        }

    }
}
