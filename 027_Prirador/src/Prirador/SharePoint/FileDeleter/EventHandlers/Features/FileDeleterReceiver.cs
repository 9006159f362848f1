/*
 * On deactivation at site-collection scope, removes web part gallery items whose file name matches
 * the Url attribute of a File element in the feature's element manifests. The other three receiver
 * methods do nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using System.Collections.Generic;
namespace Prirador.SharePoint.FileDeleter.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>

    public class FileDeleterReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Features scoped to anything other than a site collection leave the gallery
            // untouched.
            if (properties.Feature.Parent is SPSite)
            {
                var site = (SPSite)properties.Feature.Parent;
                var xmlNames = new List<string>();
                // Manifests are read for the current culture, and only direct child elements named
                // exactly "File" contribute names.
                SPElementDefinitionCollection definitions = properties.Definition.GetElementDefinitions(System.Globalization.CultureInfo.CurrentCulture);
                foreach (SPElementDefinition definition in definitions)
                {
                    foreach (XmlElement element in definition.XmlDefinition.ChildNodes)
                    {
                        if (element.Name.Equals("File"))
                        {
                            // The Url string is later compared with the gallery file's Name, so
                            // only an exactly equal string counts as a match.
                            xmlNames.Add(element.Attributes["Url"].Value);
                        }
                    }
                }
                {
                    // Only the root web's web part gallery is searched.
                    var siteQueryCatalog = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
                    {
                        // Matches are gathered first and deleted in a second loop so the Items
                        // collection is not changed while it is being enumerated.
                        var webPartsToBeDeleted = new List<SPListItem>();
                        foreach (SPListItem item in siteQueryCatalog.Items)
                        {
                            if (xmlNames.Contains(item.File.Name))
                            {
                                webPartsToBeDeleted.Add(item);
                            }
                        }
                        foreach (var webPartToBeDeleted in webPartsToBeDeleted)
                        {
                            webPartToBeDeleted.Delete();
                        }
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
