using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.ResourceManager.Config;
using System.Security.Policy;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Web;


namespace Prirador.ResourceManager.Features.Prirador.Resource_Manager_WebPart
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("9f09b774-3ad0-4d1f-a0f6-ea6c83abf6e8")]
    public class PriradorEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Assumes site scope: if the feature parent is not an SPSite, site is null and this
        /// throws. The root web is opened and disposed by the using blocks.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {

            var site = properties.Feature.Parent as SPSite;
            {
                using (var web = site.OpenWeb(site.RootWeb.ID))
                {
                    SPSecurity.RunWithElevatedPrivileges(() => { });

                };
            }
        }

        /// <summary>
        /// Uses the same site-scoped pattern as activation. The using block disposes the
        /// web it opened.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var site = properties.Feature.Parent as SPSite;
            {
                using (var web = site.OpenWeb(site.RootWeb.ID))
                {
                    SPSecurity.RunWithElevatedPrivileges(() => { });
                };
            }
        }
    }
}
