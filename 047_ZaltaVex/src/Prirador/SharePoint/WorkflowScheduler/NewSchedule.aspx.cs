/*
 * Base class for the scheduler's layout pages. It holds an untyped PageData slot, passes a
 * placeholder to a license check, and reports whether a given feature is active and visible on the
 * current site collection.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.WorkflowServices;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.WorkflowScheduler.Helpers;


namespace Prirador.SharePoint.WorkflowScheduler
{
    public class LicensePageBase : LayoutsPageBase
    {
        private object _pageData;   
        internal object PageData
        {
            get { return _pageData;}
            set { _pageData = value; }
        }

        public LicensePageBase()
        {
        }

        internal static bool CheckLicense(System.Web.UI.WebControls.PlaceHolder ph)
        {
            VLicense vLicense = new VLicense();
            return vLicense.CheckLicense(ph);
        }

        internal static bool IsFeatureActive(Guid productId)
        {
            var result = false;

            // Runs elevated and opens a new SPSite by ID so the feature list can be read whatever
            // the current user's rights are. The using block disposes that elevated site.
            SPSecurity.RunWithElevatedPrivileges(()=>
            {
                using (var siteElevated = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (var feature in siteElevated.Features)
                    {
                        if (feature.DefinitionId != productId)
                            continue;

                        // Hidden feature definitions are skipped, so a matching feature counts
                        // only if its definition is visible.
                        if (feature.Definition.Hidden)
                            continue;

                        result = true;
                        break;
                    }
                }       
            });

            return result;
        }
    }
}
