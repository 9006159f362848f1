using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using Microsoft.SharePoint.WebPartPages;
using System.Linq;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        #region Feature Activate
        /// <summary>
        /// Feature activated event
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
        #endregion
        #region Feature Deactivation
        /// <summary>
        /// Feature Deactivating event
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

        }
        #endregion
        #region Feature Installation
        /// <summary>
        /// feature installed event;
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {

        }
        #endregion

        #region Feature UnInstallation
        /// <summary>
        /// Feature Uninstalling event
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
        #endregion

        const string ASP_ADD = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";

        /// <summary>
        /// Adds the modification to web config for resolver.
        /// </summary>
        /// <param name="webApplication">The web application.</param>
        private static void AddModificationToWebApplication(SPWebApplication webApplication, bool forRetraction)
        {
            // EnsureChildNode matches on Name, so adding this again does not duplicate the handler
            // entry. The Owner value groups the entry with this feature's modifications.
            SPWebConfigModification mod3 = new SPWebConfigModification
            {
                Path = "configuration/system.web/httpHandlers",
                Name = "add[@path='ScriptResource.axd']",
                Sequence = 0,
                Owner = "Prirador.SharePoint.Chart",
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = ASP_ADD
            };
            // Retraction removes the same modification only if the collection still holds it, then
            // returns without adding it back.
            if (forRetraction)
            {
                // We are running disable scenario
                if( webApplication.WebConfigModifications.Contains(mod3))
                {
                    webApplication.WebConfigModifications.Remove(mod3);
                }
                return;
            }
            webApplication.WebConfigModifications.Add(mod3);
        }

        private void ApplyConfigModification(SPFeatureReceiverProperties properties, Boolean forRetraction)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApp = null;
            // The feature may be scoped to a site collection or a web, and both resolve to their
            // web application. Any other parent leaves webApp null and throws.
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web != null)
                {
                    webApp = web.Site.WebApplication;
                }
            }
            else
            {
                webApp = site.WebApplication;
            }
            if (webApp == null)
            {
                throw new FileNotFoundException();
            }

            AddModificationToWebApplication(webApp, forRetraction);
            // The web application is saved so the changed modification list persists, then the
            // queued modifications are written to web.config across the farm.
            webApp.Update();
            webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
    }
}
