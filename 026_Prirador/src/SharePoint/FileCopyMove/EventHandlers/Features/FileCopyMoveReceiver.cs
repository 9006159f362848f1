/*
 * On deactivation at site collection scope, removes from the root web's web part gallery each item
 * whose file name matches the Url of a File element in the feature's element manifests; the other
 * feature events do nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Xml;

namespace Prirador.SharePoint.FileCopyMove.EventHandlers.Features
{
    public class FileCopyMoveReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Only a site collection parent is handled; for any other scope nothing is deleted.
            if (properties.Feature.Parent is SPSite)
            {
                SPSite site = (SPSite)properties.Feature.Parent;

                List<string> definedFiles = new List<string>();
                SPElementDefinitionCollection definitions = properties.Definition.GetElementDefinitions(System.Globalization.CultureInfo.CurrentCulture);
                foreach (SPElementDefinition definition in definitions)
                {
                    // Only direct children named exactly "File" count, and their Url value is
                    // later compared with the gallery file's name.
                    foreach (XmlElement node in definition.XmlDefinition.ChildNodes)
                    {
                        if (node.Name.Equals("File"))
                        {
                            definedFiles.Add(node.Attributes["Url"].Value);
                        }
                    }
                }

                SPList fileCopyMoveList = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
                List<SPListItem> fileToDelete = new List<SPListItem>();
                foreach (SPListItem item in fileCopyMoveList.Items)
                {
                    if (definedFiles.Contains(item.File.Name))
                    {
                        fileToDelete.Add(item);
                    }
                }

                // Items are deleted in a second loop because deleting inside the enumeration over
                // Items would change the collection being iterated.
                foreach (SPListItem item in fileToDelete)
                {
                    item.Delete();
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
