/*
 * Feature receiver that keeps the web application's httpRuntime limits raised for large,
 * long-running file operations and removes web part gallery files on deactivation. Activation,
 * installation and upgrade all run the same configuration step. That step checks the content
 * service's existing web.config modifications under one owner name and adds or corrects only what
 * is missing before applying them. For site-scoped features, deactivation reads the File entries
 * from the feature's element manifests and deletes the gallery items whose file names match.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.FileCopyMove.Helpers;

namespace Prirador.SharePoint.FileCopyMove.Features.Feature1
{
    [Guid("2bc8c7e6-3214-4dc4-bb21-82bf328a380b")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Owner tag that marks the web.config modifications this receiver creates, so later runs
        /// can find them instead of adding duplicates.
        /// </summary>
        private const string kanbanModificationOwner = "Kanban.Owner";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ConfigWebForFileOperation();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Only a site-collection parent has a web part gallery to clean up; other scopes
            // return without doing anything.
            if (!(properties.Feature.Parent is SPSite)) return;

            SPSite site = (SPSite)properties.Feature.Parent;

            var files = new System.Collections.Generic.List<string>();
            var elems = properties.Definition.GetElementDefinitions(System.Globalization.CultureInfo.CurrentCulture);

            // Collects the Url attribute of every File element in every element manifest; these
            // names are compared with the gallery file names below.
            foreach (SPElementDefinition element in elems)
                foreach (System.Xml.XmlElement elem in element.XmlDefinition.ChildNodes)
                    if (elem.Name.Equals("File")) files.Add(elem.Attributes["Url"].Value);


            SPList solLib = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
            var itemList = new System.Collections.Generic.List<SPListItem>();
            // Matching items are gathered first and deleted in a separate loop, because deleting
            // inside the enumeration of solLib.Items would change the collection being enumerated.
            foreach (SPListItem item in solLib.Items)
                if (files.Contains(item.File.Name))
                    itemList.Add(item);
            foreach (SPListItem item in itemList) item.Delete();
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            ConfigWebForFileOperation();
        }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            ConfigWebForFileOperation();
        }

        /// <summary>
        /// Any exception, including one raised while applying the modifications, is logged and
        /// swallowed, so activation, installation or upgrade does not fail because of it.
        /// </summary>
        private void ConfigWebForFileOperation()
        {
            try
            {
                SPWebService webService = SPWebService.ContentService;

                SPSecurity.RunWithElevatedPrivileges(
                    delegate
                    {
                        bool isChanged = false;

                        // Only modifications with this receiver's owner are considered, which lets
                        // the method run repeatedly without stacking copies.
                        var mods = webService.WebConfigModifications.Where(c => c.Owner == kanbanModificationOwner).ToList();

                        var sizeMaxRequestLength =
                            mods.FirstOrDefault(c => c.Name == "maxRequestLength");

                        // An existing maxRequestLength entry is left as it is; only a missing one
                        // is added.
                        if (sizeMaxRequestLength == null)
                        {
                            sizeMaxRequestLength = new SPWebConfigModification("maxRequestLength",
                                                                               "configuration/system.web/httpRuntime")
                                                       {
                                                           Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                                                           Sequence = 0,
                                                           Owner = kanbanModificationOwner,
                                                           Value = "1048576" //1 GB
                                                       };
                            webService.WebConfigModifications.Add(sizeMaxRequestLength);

                            isChanged = true;
                        }

                        var executionTimeout = mods.FirstOrDefault(c => c.Name == "executionTimeout");
                        if (executionTimeout == null)
                        {
                            executionTimeout = new SPWebConfigModification("executionTimeout", "configuration/system.web/httpRuntime")
                                                   {
                                                       Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                                                       Sequence = 0,
                                                       Owner = kanbanModificationOwner, Value = "7200"
                                                   };
                            mods.Add(executionTimeout);
                            webService.WebConfigModifications.Add(executionTimeout);
                            isChanged = true;
                        }
                        else if (executionTimeout.Value != "7200")
                        {
                            executionTimeout.Value = "7200";
                            isChanged = true;
                        }

                        // Update and apply run only when something was added or changed, so a
                        // repeated activation with everything already in place pushes no
                        // web.config changes across the farm.
                        if(isChanged)
                        {
                            webService.Update();
                            webService.ApplyWebConfigModifications();
                        }
                    }
                    );
            
            }
            catch (Exception exception)
            {
                TraceLogger.LogTrace(exception.ToString());
            }

        }
    }
}
