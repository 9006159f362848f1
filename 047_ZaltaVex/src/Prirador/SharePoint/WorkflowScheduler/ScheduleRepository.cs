/*
 * Stores workflow schedules as items in a hidden generic list on the site collection's root web,
 * and creates that list and any missing columns when the repository is constructed. The
 * constructor calls EnsureListCreated, which looks the list up by URL through GetSettingsList,
 * adds the list if it is absent, adds missing columns through EnsureFields, hides it, and calls
 * Update only when something changed. After that the SettingsList property resolves the list
 * lazily and caches it, and the get, save, list and delete methods all go through it. Each
 * schedule is one list item, keyed by its item ID, and WorkflowSchedule converts between the item
 * and the object.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using Prirador.SharePoint.WorkflowScheduler.Model;

namespace Prirador.SharePoint.WorkflowScheduler
{
    internal class ScheduleRepository
    {
        /// <summary>
        /// Passed as the new list's title in Lists.Add, from which SharePoint derives the /Lists/
        /// URL that GetSettingsList later builds from this same constant.
        /// </summary>
        private const string SettingsListName = "PriradorWorkflowSchedulerSettings";
        /// <summary>
        /// Passed as the second argument of Lists.Add, which sets the list's description.
        /// </summary>
        private const string SettingsListTitle = "Prirador Workflow Schedules";
        private SPSite site;
        /// <summary>
        /// Cached list, filled on first read of SettingsList; a null lookup result is not cached,
        /// so the next read repeats the lookup.
        /// </summary>
        private SPList list;
        private SPList SettingsList
        {
            get
            {
                if (list == null)
                {
                    list = GetSettingsList(site);
                }

                return list;
            }
        }

        /// <summary>
        /// Throws for a null site, then creates or repairs the list at once, so later reads of
        /// SettingsList can find it by URL.
        /// </summary>
        internal ScheduleRepository(SPSite site)
        {
            ArgumentChecks.ThrowIfNull(site, "site");

            this.site = site;
            EnsureListCreated(site);
        }

        /// <summary>
        /// Every step is idempotent: an existing list with all columns present and already hidden
        /// causes no write at all.
        /// </summary>
        private void EnsureListCreated(SPSite site)
        {
            SPWeb rootWeb = site.RootWeb;
            SharePointExtensions.RunWithUnsafeUpdates(rootWeb, () =>
            {
                SPList settingsList = GetSettingsList(site);
                bool hasUpdates = false;
                if (settingsList == null)
                {
                    // Lists.Add returns only the new list's ID, so the list object is read back
                    // from the collection by that ID.
                    Guid listId = rootWeb.Lists.Add(SettingsListName, SettingsListTitle, SPListTemplateType.GenericList);
                    settingsList = rootWeb.Lists[listId];
                    hasUpdates = true;
                }

                if (EnsureFields(settingsList))
                {
                    hasUpdates = true;
                }

                // Hidden keeps the list out of the site's normal list and navigation views.
                if (!settingsList.Hidden)
                {
                    settingsList.Hidden = true;
                    hasUpdates = true;
                }

                // A single Update saves the added columns and the Hidden flag together.
                if (hasUpdates)
                {
                    settingsList.Update();
                }
            });
        }

        /// <summary>
        /// Adds each column by internal name only when it is absent; the third argument of
        /// Fields.Add marks the column required. Existing columns are never changed, even if their
        /// type differs. For example, a list missing only LastRuntimeField gets one optional
        /// DateTime column, and the method returns true.
        /// </summary>
        private bool EnsureFields(SPList settingsList)
        {
            bool hasUpdates = false;

            if (!settingsList.Fields.ContainsField(SettingKeys.NameField))
            {
                settingsList.Fields.Add(SettingKeys.NameField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.EnableJobKey))
            {
                settingsList.Fields.Add(SettingKeys.EnableJobKey, SPFieldType.Boolean, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.SpecificAccountIdField))
            {
                settingsList.Fields.Add(SettingKeys.SpecificAccountIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.TimerSettingsField))
            {
                // Note is a multi-line text column, used here and for event data and the CAML
                // query because their text may be long.
                settingsList.Fields.Add(SettingKeys.TimerSettingsField, SPFieldType.Note, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.LastRuntimeField))
            {
                settingsList.Fields.Add(SettingKeys.LastRuntimeField, SPFieldType.DateTime, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.NextRuntimeField))
            {
                settingsList.Fields.Add(SettingKeys.NextRuntimeField, SPFieldType.DateTime, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.LastResolvedField))
            {
                settingsList.Fields.Add(SettingKeys.LastResolvedField, SPFieldType.Text, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.WebIdField))
            {
                settingsList.Fields.Add(SettingKeys.WebIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.WorkflowNameField))
            {
                settingsList.Fields.Add(SettingKeys.WorkflowNameField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.EventDataField))
            {
                settingsList.Fields.Add(SettingKeys.EventDataField, SPFieldType.Note, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.OverwriteWorkflowField))
            {
                settingsList.Fields.Add(SettingKeys.OverwriteWorkflowField, SPFieldType.Boolean, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.FieldNameAsyncField))
            {
                settingsList.Fields.Add(SettingKeys.FieldNameAsyncField, SPFieldType.Boolean, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.ListIdField))
            {
                settingsList.Fields.Add(SettingKeys.ListIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.IncludeFoldersField))
            {
                settingsList.Fields.Add(SettingKeys.IncludeFoldersField, SPFieldType.Boolean, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.ListViewIdField))
            {
                settingsList.Fields.Add(SettingKeys.ListViewIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.UseListViewItemsLimitField))
            {
                settingsList.Fields.Add(SettingKeys.UseListViewItemsLimitField, SPFieldType.Boolean, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.SingleListItemIdField))
            {
                settingsList.Fields.Add(SettingKeys.SingleListItemIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.CamlQueryField))
            {
                settingsList.Fields.Add(SettingKeys.CamlQueryField, SPFieldType.Note, false);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.ContentTypeNameField))
            {
                settingsList.Fields.Add(SettingKeys.ContentTypeNameField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.WorkflowIdField))
            {
                settingsList.Fields.Add(SettingKeys.WorkflowIdField, SPFieldType.Text, true);
                hasUpdates = true;
            }

            if (!settingsList.Fields.ContainsField(SettingKeys.ScheduledWorkflowVersion))
            {
                settingsList.Fields.Add(SettingKeys.ScheduledWorkflowVersion, SPFieldType.Text, true);
                hasUpdates = true;
            }

            return hasUpdates;
        }

        /// <summary>
        /// Returns null instead of throwing when the list cannot be found, which EnsureListCreated
        /// treats as the signal to create it.
        /// </summary>
        private SPList GetSettingsList(SPSite site)
        {
            SPList settingsList = null;
            try
            {
                SPWeb web = site.RootWeb;
                string format = string.Format("/Lists/{0}", SettingsListName);
                string listUrl = null;
                // A root web at "/" would otherwise produce "//Lists/..."; a root web at
                // "/sites/hr" gives "/sites/hr/Lists/PriradorWorkflowSchedulerSettings".
                if (web.ServerRelativeUrl == "/")
                {
                    listUrl = format;
                }
                else
                {
                    listUrl = web.ServerRelativeUrl + format;
                }
                // GetList throws when no list exists at the URL; the empty catch below turns that,
                // and any other failure, into a null result.
                settingsList = web.GetList(listUrl);
            }
            catch
            {
            }
            return settingsList;
        }

        /// <summary>
        /// Rejects zero or negative IDs before the lookup; GetItemById throws for an ID that has no
        /// item.
        /// </summary>
        internal WorkflowSchedule GetSchedule(int scheduleId)
        {
            ArgumentChecks.ThrowIfNotPositive(scheduleId, "schedule ID");
            SPListItem item = SettingsList.GetItemById(scheduleId);
            return new WorkflowSchedule(item);
        }

        /// <summary>
        /// An ItemId of 0 marks a schedule that has not been saved yet, so a new item is added; any
        /// other value overwrites the existing item with that ID.
        /// </summary>
        internal void SaveSchedule(WorkflowSchedule schedule)
        {
            ArgumentChecks.ThrowIfNull(schedule, "schedule");
            SharePointExtensions.RunWithUnsafeUpdates(SettingsList.ParentWeb, () =>
            {
                SPListItem item;
                if (schedule.ItemId == 0)
                {
                    // AddItem only creates the item in memory; it reaches the list when
                    // item.Update runs after SaveToItem fills in its fields.
                    item = SettingsList.AddItem();
                }
                else
                {
                    item = SettingsList.GetItemById(schedule.ItemId);
                }

                schedule.SaveToItem(item);
                item.Update();
            });
        }

        /// <summary>
        /// Returns every item as a schedule, or an empty list when there are none.
        /// </summary>
        internal List<WorkflowSchedule> GetSchedules()
        {
            List<WorkflowSchedule> schedules = new List<WorkflowSchedule>();
            // RecursiveAll from the root folder also includes items stored in subfolders, and the
            // maximum RowLimit stops the query from returning only the first page of results.
            SPQuery query = new SPQuery
            {
                Folder = SettingsList.RootFolder,
                ViewAttributes = "Scope=\"RecursiveAll\"",
                RowLimit = uint.MaxValue
            };
            SPListItemCollection items = SettingsList.GetItems(query);
            foreach (SPListItem item in items)
            {
                schedules.Add(new WorkflowSchedule(item));
            }
            return schedules;
        }

        /// <summary>
        /// Delete removes the item from the list straight away, so no Update call follows it.
        /// </summary>
        internal void DeleteSchedule(int scheduleId)
        {
            ArgumentChecks.ThrowIfNotPositive(scheduleId, "Schedule ID");
            SPListItem item = SettingsList.GetItemById(scheduleId);
            item.Delete();
        }
    }
}
