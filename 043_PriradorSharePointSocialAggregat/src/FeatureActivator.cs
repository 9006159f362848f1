/*
 * Registers the ScriptResource.axd handler in web.config when the feature is activated and removes
 * it when the feature is deactivating. Both events go through ChangeFeatureStatus, which finds the
 * web application from the feature's parent. ChangeHttpModule then adds or removes an
 * SPWebConfigModification, and ChangeFeatureStatus saves the web application and asks the farm web
 * service to apply the modifications. Removal matches entries by owner, name and path, so all
 * three must stay in step with what activation adds.
 */
using System;
using System.IO;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.SocialAggregator
{
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {

        const string webConfigModificationValue = @"<add verb=""GET,HEAD"" path=""ScriptResource.axd"" type=""System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" validate=""false""/>";


        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ChangeFeatureStatus(properties, false);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ChangeFeatureStatus(properties, true);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }

        private static void ChangeHttpModule(SPWebApplication webApp, bool removeModule)
        {
            SPWebConfigModification webConfigModification = new SPWebConfigModification();

            webConfigModification.Owner = typeof(FeatureActivator).Namespace;
            webConfigModification.Sequence = 0;
            webConfigModification.Type =
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            webConfigModification.Value = webConfigModificationValue;

            // The Name is an XPath, relative to Path, that finds the node, so EnsureChildNode can
            // recognize the node it wrote; it must select the element that Value creates.
            const string xPath = @"add[@path='ScriptResource.axd']";
            const string webConfigPath = @"configuration/system.web/httpHandlers";
            webConfigModification.Path = webConfigPath;
            webConfigModification.Name = xPath;


            if (removeModule)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited; every
                // matching entry is removed, including duplicates added by repeated activation.
                for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
                {
                    SPWebConfigModification existing = webApp.WebConfigModifications[i];
                    if (existing.Owner == webConfigModification.Owner && existing.Name == webConfigModification.Name && existing.Path == webConfigModification.Path)
                    {
                        webApp.WebConfigModifications.RemoveAt(i);
                    }
                }
            }
            else
            {
                webApp.WebConfigModifications.Add(webConfigModification);

            }
        }

        private void ChangeFeatureStatus(SPFeatureReceiverProperties properties, bool removeModule)
        {
            if(properties == null)
                throw new ArgumentNullException("properties");

            SPWebApplication webApp = null;
            SPSite webSite = properties.Feature.Parent as SPSite;
            // Only a site or web parent yields a web application; any other parent leaves webApp
            // null and ends in FileNotFoundException.
            if (webSite == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web != null) webApp = web.Site.WebApplication;
            }
            else
            {
                webApp = webSite.WebApplication;
            }

            if (webApp == null) throw new FileNotFoundException();

            ChangeHttpModule(webApp, removeModule);

            // Update saves the changed modification collection before ApplyWebConfigModifications
            // writes it out to the farm's web.config files.
            webApp.Update();
            webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }

    }

}
