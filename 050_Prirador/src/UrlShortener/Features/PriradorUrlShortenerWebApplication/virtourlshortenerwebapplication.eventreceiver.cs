/*
 * Registers and removes an HTTP module in the web.config of the web application the feature
 * belongs to. Activation queues two EnsureChildNode modifications, one under
 * system.web/httpModules and one under system.webServer/modules. Each adds an element named
 * PriradorUrlShortenerModule with the module type's assembly-qualified name. It then saves the web
 * application and asks the farm's web service to apply pending modifications. Deactivation hands
 * the web application to FeatureHelper.RemoveModule. Failures in either path are rethrown as
 * SPException carrying the original exception's text.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener.Features.PriradorUrlShortenerWebApplication
{
    [Guid("34daec42-954a-4be0-94d8-eda2c0b59fa7")]
    public class PriradorUrlShortenerWebApplicationEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPAdministrationWebApplication adminApp = SPAdministrationWebApplication.Local;
            SPWebApplication app = (SPWebApplication)properties.Feature.Parent;

            try
            {
                // The name is an XPath relative to the path and identifies the node, so
                // EnsureChildNode adds the element only when no match exists. FeatureHelper later
                // finds these entries by the same string.
                app.WebConfigModifications.Add(CreateModification("add[@name='PriradorUrlShortenerModule']",
                    "configuration/system.web/httpModules",
                    string.Format("<add name='PriradorUrlShortenerModule' type='{0}' />", typeof(PriradorUrlShortenerModule).AssemblyQualifiedName)));
                app.WebConfigModifications.Add(CreateModification("add[@name='PriradorUrlShortenerModule']",
                    "configuration/system.webServer/modules",
                    string.Format("<add name='PriradorUrlShortenerModule' type='{0}' />", typeof(PriradorUrlShortenerModule).AssemblyQualifiedName)));
                // Update persists the queued modifications on the web application before
                // ApplyWebConfigModifications writes them out to the web.config files.
                app.Update();
                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (Exception ex)
            {
                throw new SPException("Exception activating features: " + ex);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication app = (SPWebApplication)properties.Feature.Parent;
                FeatureHelper.RemoveModule(app);
            }
            catch (Exception ex)
            {
                throw new SPException("Exception deactivating feature: " + ex);
            }
        }
        protected SPWebConfigModification CreateModification(string name, string path, string value)
        {
            SPWebConfigModification modification = new SPWebConfigModification(name, path);
            modification.Owner = "PriradorSofware";
            modification.Value = value;
            // EnsureChildNode makes the modification add or keep a child node under the path,
            // rather than set an attribute or a section.
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            return modification;
        }
    }
}
