/*
 * Feature receiver whose activation, deactivation, installation and uninstallation handlers do
 * nothing. It also holds helpers that add or remove an httpHandlers entry for ScriptResource.axd
 * in the web application's web.config. SwitchFeatureUpdateConfig finds the web application from
 * the feature's parent, whether that is a site collection or a web, and hands it to
 * UpdateWebConfig. It then saves the web application and applies the pending web.config
 * modifications across the farm.
 */
using System;
using System.IO;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.Tabs
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
        


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) 
        {
        }

        /// <summary>
        /// The element's path attribute is what the modification's Name selector matches, which is
        /// how the node is located in web.config.
        /// </summary>
        private const string HANDLER_ELEMENT = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";

        private static void UpdateWebConfig(SPWebApplication webApp, Boolean remove)
        {
            // Owner tags the entry as belonging to this code, and EnsureChildNode places the
            // element under Path when no node matching Name exists there.
            var modification = new SPWebConfigModification
            {
                Name = "add[@path='ScriptResource.axd']",
                Path = "configuration/system.web/httpHandlers",
                Owner = "Prirador.SharePoint.Tabs",
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = HANDLER_ELEMENT
            };

            if (remove)
            {
                // Removal happens only when the collection reports it holds an equal modification;
                // otherwise the collection is left as it is.
                if (webApp.WebConfigModifications.Contains(modification))
                    webApp.WebConfigModifications.Remove(modification);
            }
            else
                webApp.WebConfigModifications.Add(modification);
        }

        private void SwitchFeatureUpdateConfig(SPFeatureReceiverProperties properties, Boolean remove)
        {
            if (properties == null) throw new ArgumentNullException("properties");

            SPWebApplication webApp = null;

            // A site-collection feature has an SPSite parent, and a web-scoped feature has an
            // SPWeb parent, which reaches the web application through its site. Any other parent,
            // such as a web application or the farm, leaves webApp null.
            var currentSite = properties.Feature.Parent as SPSite;
            if (currentSite == null)
            {
                var currentWeb = properties.Feature.Parent as SPWeb;
                if (currentWeb != null) webApp = currentWeb.Site.WebApplication;
            }
            else
                webApp = currentSite.WebApplication;

            // Without a web application this stops with FileNotFoundException before any
            // configuration change is made.
            if (webApp == null) throw new FileNotFoundException();

            UpdateWebConfig(webApp, remove);
           
            // Update persists the changed collection, then all pending web.config modifications
            // are applied across the farm.
            webApp.Update();
            webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
    }
}
