/*
 * Runs when a site-scoped feature is deactivated. It reads the Url attribute of every File element
 * in the feature's element manifests, then deletes each item in the root web's Web Part gallery
 * whose file name matches one of those values. The activation, installation and uninstalling
 * overrides do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using System.Globalization;

namespace Prirador.SharePoint.FileDownloader.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    public class FileDownloaderReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {

        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // If the feature's parent is not an SPSite, the cast gives null and nothing is
            // removed.
            SPSite site = properties.Feature.Parent as SPSite;

            if (site != null)
            {
                var _site = site;
                List<string> fileNames = new List<string>();

                // Element definitions are read for the current culture. Only direct children named
                // exactly "File" count, and each one must carry a Url attribute.
                foreach (SPElementDefinition elementDef in properties.Definition.GetElementDefinitions(CultureInfo.CurrentCulture))
                {
                    foreach (XmlElement el in elementDef.XmlDefinition.ChildNodes)
                    {
                        if (el.Name.Equals("File"))
                            fileNames.Add(el.Attributes["Url"].Value);
                    }
                }

                var list = _site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
                {
                    List<SPListItem> delQuery = new List<SPListItem>();

                    foreach (SPListItem item in list.Items)
                    {
                        // Matching uses List<string>.Contains, which is an exact, case-sensitive
                        // comparison against the bare file name. A Url that includes a folder path
                        // will not match an item here.
                        if (fileNames.Contains(item.File.Name))
                            delQuery.Add(item);
                    }
                    // Items are collected first and deleted in a second loop, so the list's Items
                    // collection is not changed while it is being enumerated.
                    foreach (SPListItem deleteItem in delQuery)
                    {
                        deleteItem.Delete();
                    }
                }
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

    }
}
