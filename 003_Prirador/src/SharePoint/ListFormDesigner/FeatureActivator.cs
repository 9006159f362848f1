/*
 * Registers the ASP.NET ScriptResource.axd handler in web.config when the feature activates and
 * takes it out again when it deactivates. Both events call UpdateWebConfig, which finds the web
 * application from the feature's parent. ApplyModification then adds or removes one
 * SPWebConfigModification in that application's collection. Finally the application is saved and
 * the farm's web service rewrites web.config.
 */
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;

namespace Prirador.SharePoint.ListFormDesigner
{
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        private const string ScriptResourceHandlerEntry = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            UpdateWebConfig(properties, false);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            UpdateWebConfig(properties, true);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private static void ApplyModification(SPWebApplication webApplication, bool remove)
        {
            // The name is an XPath relative to the path, so the node is found by its path
            // attribute under system.web/httpHandlers.
            SPWebConfigModification modification = new SPWebConfigModification("add[@path='ScriptResource.axd']", "configuration/system.web/httpHandlers");
            modification.Owner = "Prirador.SharePoint.FormDesigner";
            modification.Sequence = 0;
            // EnsureChildNode makes SharePoint add the Value node under the path when it is not
            // already there.
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            modification.Value = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";

            if (remove)
            {
                // Removal happens only when the collection reports a matching entry; otherwise the
                // collection is left unchanged.
                if (webApplication.WebConfigModifications.Contains(modification))
                {
                    webApplication.WebConfigModifications.Remove(modification);
                }
            }
            else
            {
                webApplication.WebConfigModifications.Add(modification);
            }
        }

        private void UpdateWebConfig(SPFeatureReceiverProperties properties, bool remove)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApplication = null;
            // The feature may be scoped to a site collection or to a single web, and both lead to
            // the same web application; any other parent leaves webApplication null.
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;

                if (web != null)
                {
                    webApplication = web.Site.WebApplication;
                }
            }
            else
            {
                webApplication = site.WebApplication;
            }

            if (webApplication == null)
            {
                // A parent that is neither an SPSite nor an SPWeb ends here, before any config
                // change is made.
                throw new FileNotFoundException();
            }

            ApplyModification(webApplication, remove);

            webApplication.Update();

            SPWebService webService = webApplication.Farm.Services.GetValue<SPWebService>();
            // This writes the collection's current entries into web.config, so the add or remove
            // above must already be done and saved.
            webService.ApplyWebConfigModifications();
        }
    }
}
