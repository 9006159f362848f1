/*
 * Handles the lifecycle of a site-scoped feature. Activation creates an ItemWatcherService and a
 * WebPartListStore for the site and keeps neither. Deactivation stops the watcher's timer job,
 * deletes the store's list, and then walks every web and list of the site to remove list event
 * receivers. Install and upgrade both run FeatureOperation, which replaces the content service's
 * web.config changes tagged with OwnerName by a single maxRequestLength attribute on httpRuntime.
 */
using System;
using System.Runtime.InteropServices;
using Prirador.KanbanTaskManager.Helpers;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint;
using System.Linq;

namespace Prirador.KanbanTaskManager.Features.Prirador.KanbanBoardWebPart
{
    [Guid("727726de-1510-4a8e-9de8-cbd70235cb02")]
    public class PriradorEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// This tag is stored on each web.config modification made here, and is used later to find
        /// and remove them.
        /// </summary>
        const string OwnerName = "Kanban.Owner";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // Parent is an SPSite only for a site-scoped feature; otherwise nothing is
                // created.
                SPSite spSite = properties.Feature.Parent as SPSite;
                if (spSite != null)
                {
                    new ItemWatcherService(spSite);
                    new WebPartListStore(spSite);
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and swallowed, so activation does not fail when either
                // constructor throws.
                TraceProvider.WriteTrace(ex);
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite spSite = properties.Feature.Parent as SPSite;
            if (spSite != null)
            {
                var symbol = new ItemWatcherService(spSite);
                symbol.KillTimerJob();
                var mytemp = new WebPartListStore(spSite);
                mytemp.DeleteList();
            }

            SPWebCollection webs = spSite.AllWebs;
            // The web count is read once into i before the loop starts.
            for (int i = webs.Count, j = 0; j < i; j++)
            {
                try
                {
                    SPWeb web = webs[j];
                    SPListCollection lists = web.Lists;
                    for (int ic = lists.Count, jc = 0; jc < ic; jc++)
                    {
                        // Each list has its own try block, so a failure on one list is traced and
                        // the remaining lists are still processed.
                        try
                        {
                            SPList list = lists[jc];
                            using (ListEventReceiverWriter man = new ListEventReceiverWriter(web, list))
                            {
                                man.RemoveReceivers();
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceProvider.WriteTrace(ex);
                        }
                    }
                    // Webs taken from AllWebs by index are opened objects that the caller must
                    // dispose.
                    web.Dispose();
                }
                catch (Exception ex)
                {
                    TraceProvider.WriteTrace(ex);
                }
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            FeatureOperation();
        }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            FeatureOperation();
        }

        private void FeatureOperation()
        {
            try
            {
                SPWebService ws = SPWebService.ContentService;
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    List<SPWebConfigModification> configMods = new List<SPWebConfigModification>();
                    // Matching entries are copied out first, because removing from the collection
                    // while enumerating it would break the enumeration.
                    foreach (SPWebConfigModification configMod in ws.WebConfigModifications)
                    {
                        if (configMod.Owner == OwnerName)
                        {
                            configMods.Add(configMod);
                        }
                    }

                    // Removing earlier entries first keeps repeated installs and upgrades from
                    // stacking duplicate modifications under this owner.
                    foreach (SPWebConfigModification configModToDelete in configMods)
                    {
                        ws.WebConfigModifications.Remove(configModToDelete);
                    }

                    if (configMods.Count > 0)
                    {
                        ws.Update();
                        ws.ApplyWebConfigModifications();
                    }

                    SPWebConfigModification modification = new SPWebConfigModification("maxRequestLength", "configuration/system.web/httpRuntime");
                    // EnsureAttribute writes maxRequestLength as an attribute of the element at
                    // the given path instead of adding a new node.
                    modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                    modification.Sequence = 0;
                    modification.Owner = OwnerName;
                    modification.Value = "1048576";
                    ws.WebConfigModifications.Add(modification);
                    ws.Update();
                    // Update persists the modification list, and ApplyWebConfigModifications
                    // writes it out to the web.config files.
                    ws.ApplyWebConfigModifications();

                });
            }
            catch (Exception ex)
            {
                TraceProvider.WriteTrace(ex);
            }
        }

    }
}
