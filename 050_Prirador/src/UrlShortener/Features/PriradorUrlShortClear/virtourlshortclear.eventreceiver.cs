using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener.Features.PriradorUrlShortClear
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("08b62805-b9b1-40e4-83be-314f79215b3d")]
    public class PriradorUrlShortClearEventReceiver : SPFeatureReceiver
    {        
        /// <summary>
        /// Removes the module's web.config entries from the web application that owns the site
        /// collection.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                // Parent must be an SPSite; any other scope fails on site.WebApplication and ends
                // in the SPException below.
                var site = properties.Feature.Parent as SPSite;
                SPWebApplication app = site.WebApplication;
                FeatureHelper.RemoveModule(app);
            }
            catch (Exception ex)
            {
                throw new SPException("Exception deactivating feature: " + ex);

            }
        }
    }
}
