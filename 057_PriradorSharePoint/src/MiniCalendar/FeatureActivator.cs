/*
 * Defines a feature receiver whose four lifecycle overrides do nothing. The private helpers build
 * a web.config modification that ensures an httpHandlers entry for ScriptResource.axd.
 * ChangeConfigModificationMode finds the web application from a site- or web-scoped feature
 * parent, adds or removes the modification, then saves and applies it.
 */
using System;
using System.Security.Permissions;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.MiniCalendar
{
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        /// <summary>
        /// The complete element written as the child node. Its path attribute must match the XPath
        /// name given at construction so SharePoint can tell whether the node already exists.
        /// </summary>
        private const string _value = "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>";
        public override void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }

        private static void UpdateConfigSettings(SPWebApplication webapp, bool uninstall)
        {
            // The name is an XPath relative to the configuration/system.web/httpHandlers section.
            // EnsureChildNode adds the node only if that XPath finds nothing.
            SPWebConfigModification modification = new SPWebConfigModification("add[@path='ScriptResource.axd']", "configuration/system.web/httpHandlers");
            modification.Owner = "Prirador.SharePoint.MiniCalendar";
            modification.Sequence = 0;
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            modification.Value = _value;


            // Removal happens only when the collection reports the modification as present;
            // otherwise it is added.
            if (uninstall)
            {
                if (webapp.WebConfigModifications.Contains(modification))
                {
                    webapp.WebConfigModifications.Remove(modification);
                }

            }
            else
            {
                webapp.WebConfigModifications.Add(modification);
            }
            
        }
        private void ChangeConfigModificationMode(SPFeatureReceiverProperties properties, bool uninstall)
        {
            // A feature parent that is neither an SPSite nor an SPWeb leaves webapp null and ends
            // in a FileNotFoundException.
            if (properties == null)
                throw new ArgumentNullException("properties");

            SPWebApplication webapp = null;

            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web != null)
                {
                    webapp = web.Site.WebApplication;
                }
            }
            else
            {
                webapp = site.WebApplication;
            }

            if (webapp == null)
                throw new FileNotFoundException();


            UpdateConfigSettings(webapp, uninstall);

            // Update saves the changed collection on the web application, then the pending
            // modifications are applied to every server's web.config.
            webapp.Update();
            webapp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
    }
}
