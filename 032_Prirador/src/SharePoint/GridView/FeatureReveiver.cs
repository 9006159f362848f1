using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using System.IO;

namespace Prirador.SharePoint.GridView
{
    /// <summary>
    /// Feature receiver that adds the ScriptResource.axd handler entry to the web application's
    /// web.config on activation and removes it on deactivation.
    /// </summary>
    public class FeatureReveiver : SPFeatureReceiver
    {
        private const string handler = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast expects a site-scoped feature. AddOrRemoveSMDHandler also accepts a
            // web-scoped parent.
            var site = (SPSite)properties.Feature.Parent;
            
            var rootWeb = site.RootWeb;
            rootWeb.AllowUnsafeUpdates = true;

            // false means add. The same method with true removes the entry.
            AddOrRemoveSMDHandler(properties, false); // add
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Removal matches on name, owner, sequence and value, so these must equal what
            // activation used.
            AddOrRemoveSMDHandler(properties, true); //on feature delete remove this handler
        }

        /// <summary>
        /// Occurs after the Feature is installed.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {

        }

        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
   
        }

        /// <summary>
        /// Resolves the web application from a site or web parent, changes its web.config entries,
        /// then applies them across the farm.
        /// </summary>
        private void AddOrRemoveSMDHandler(SPFeatureReceiverProperties properties, bool remove)
        {
            // Get the IISWebApplication by Url from the current feature context
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            SPWebApplication webApp = null;
            // A site-scoped feature gives an SPSite. A web-scoped one gives an SPWeb, whose site
            // supplies the web application.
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

            // Any other parent scope leaves no web application, and the method throws instead of
            // changing nothing.
            if (webApp == null)
            {
                throw new FileNotFoundException();
            }

            // Add the Web.Config modifications
            AddRemoveWebAppModications(webApp, remove);

            // Apply the changes and save the web application
            SPWebService service = webApp.Farm.Services.GetValue<SPWebService>();
            // Pushes the stored modifications to the web.config files on the farm's servers after
            // the web application is saved.
            webApp.Update();
            service.ApplyWebConfigModifications();
        }

        /// <summary>
        /// Builds the modification for the handler entry and adds it to, or removes it from, the
        /// web application's collection.
        /// </summary>
        private static void AddRemoveWebAppModications(SPWebApplication iisWebApp, bool remove)
        {
            // Generate a new WebConfigModification object
            SPWebConfigModification modification = new SPWebConfigModification(
                "add[@path='ScriptResource.axd']",
                "configuration/system.web/httpHandlers");

            // Set the owner of the change. This name will be used as the key to remove the changes
            modification.Owner = "Prirador.TaggingFeature";

            // Set the sequence for applying the change (If there are more than one owner for a change)
            modification.Sequence = 0;

            // Set the type of the modification
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;

            // Set the value for the modification
            modification.Value = handler;

            // Apply modification
            if (remove)
            {
                // Remove runs only when an equal modification is present, so a second deactivation
                // does nothing.
                if (iisWebApp.WebConfigModifications.Contains(modification))
                    iisWebApp.WebConfigModifications.Remove(modification);
            }
            else
            {
                // Add the modified entry
                iisWebApp.WebConfigModifications.Add(modification);
            }
        }
    }
}
