/*
 * Base web part that holds an untyped object and offers two static license checks. One delegates
 * to VLicense with the part, a placeholder and a flag. The other reports whether the current site
 * has a visible feature with the given definition ID.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing;
using Prirador.Licensing.Helpers;
using System.Resources;

namespace Prirador.SharePoint.GridView
{
    /// <summary>
    /// LicensePartBase
    /// </summary>
    public class LicensePartBase : WebPart
    {
        internal object Object_
        {
            get;
            set;
        }

        public LicensePartBase()
        {
            ;
        }

        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vLic = new VLicense();
            return vLic.CheckLicense(lcb, ph, withAdd);
        }

        internal static bool CheckLicensedApp(Guid appId)
        {
            bool result = false;
            // Runs elevated and opens a fresh SPSite by ID, so the feature list is read under the
            // elevated account; the site is disposed afterwards. The first visible match ends the
            // loop.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature sPFeature in site.Features)
                    {
                        if (sPFeature.DefinitionId == appId && sPFeature.Definition.Hidden == false)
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
