/*
 * Runs on feature events of a site-collection feature. On activation it makes sure the config list
 * and the settings list exist on the root web, and the field pages and login control later read
 * these lists through ActiveDirectoryConfigSetup. The other events do nothing. The two private
 * helpers build a web.config entry that registers the ScriptResource.axd handler, then add it to
 * or remove it from the web application depending on a flag, and push the result to the farm.
 */
namespace Prirador.SharePoint.ADConfigFeature
{
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI.WebControls;
    using System.Security.Principal;
    using System.Data;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Workflow;
    using System.IO;
    using System.Security.Permissions;
    using System.Collections.Generic;
    using System.Web.Configuration;
    using System.Web.Script.Serialization;

    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        private const string ModificationValue = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The parent is cast to SPSite, so activation expects a site-collection scope; another
            // scope fails this cast.
            SPWeb web = ((SPSite)properties.Feature.Parent).RootWeb;
            ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            ActiveDirectoryConfigSetup.GetOrCreateSettingsList(web);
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

        private static void AddRemoveWebConfigModification(SPWebApplication webApplication, bool removeModification)
        {
            // The name is an XPath, relative to the httpHandlers section, that identifies the
            // node. EnsureChildNode makes SharePoint add Value there when no matching node exists,
            // and Owner groups the entries made under this name.
            SPWebConfigModification myWebConfigModification = new SPWebConfigModification("add[@path='ScriptResource.axd']", "configuration/system.web/httpHandlers");
            myWebConfigModification.Owner = "Prirador.SharePoint.ADConfigFeature";
            myWebConfigModification.Sequence = 0;
            myWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            myWebConfigModification.Value = ModificationValue;
            // The flag chooses removal, which only happens when an equal modification is already
            // in the collection, or addition.
            if (removeModification)
            {
                if (webApplication.WebConfigModifications.Contains(myWebConfigModification))
                {
                    webApplication.WebConfigModifications.Remove(myWebConfigModification);
                }
            }
            else
            {
                webApplication.WebConfigModifications.Add(myWebConfigModification);
            }
        }

        private void EnableAnonymousAccess(SPFeatureReceiverProperties properties, bool deactivation)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            SPWebApplication webApplication = null;
            // The web application comes from either a site or a web parent; for any other parent
            // none is found and FileNotFoundException is thrown.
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
                throw new System.IO.FileNotFoundException();
            }
            AddRemoveWebConfigModification(webApplication, deactivation);
            // Update persists the modification collection, and ApplyWebConfigModifications then
            // writes it into web.config; both steps are needed for the handler entry to take
            // effect.
            webApplication.Update();
            webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }
    }
}
