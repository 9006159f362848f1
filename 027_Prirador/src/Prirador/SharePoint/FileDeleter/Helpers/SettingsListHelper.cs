/*
 * Stores per-list settings in a hidden list on the same web, one item per target list, matched by
 * a Text column holding that list's GUID. GetSettings and SaveSettings both run elevated against a
 * newly opened SPSite and SPWeb for the target list's web. Both call GetSettingsList, which
 * creates the settings list on first use and then adds any missing column, and then find the item
 * with a one-row CAML query. GetSettings copies each non-null column onto a SettingsListItem that
 * already holds defaults, while SaveSettings writes every column and adds an item when none
 * matched.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDeleter.Helpers
{
    internal class SettingsListHelper
    {
        public static string EmptyStringMarker = "EmptyString";
        /// <summary>
        /// The {0} slot receives the GUID through its default ToString, the lowercase hyphenated
        /// form that SaveSettings also writes, so the text comparison can match.
        /// </summary>
        private const string SettingsListQuery = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";
        private const string SettingsListName = "Prirador.SharePoint.FileDeleter.Settings.List";

        /// <summary>
        /// Column names shared by CreateSettingsList, CheckFields and the read and write code;
        /// changing one changes which column all of them use.
        /// </summary>
        private const string FieldListId = "ListId";
        private const string FieldCamlEnable = "CamlEnable";
        private const string FieldFastSearchEnable = "FastSearchEnable";
        private const string FieldFastSearchResultLenght = "FastSearchResultLenght";
        private const string FieldFastSearchSelectedFields = "FastSearchSelectedFields";
        private const string FiledTaxonomyEnable = "TaxonomyEnable";
        private const string FieldLimitView = "LimitView";
        private const string FieldDefaultFilter = "DefaultFilter";
        #region SettingsList methods
        /// <summary>
        /// Returns constructor defaults when no item matches, and each null column keeps its
        /// default too; a null list throws ArgumentNullException.
        /// </summary>
        internal static SettingsListItem GetSettings(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            SettingsListItem settings = new SettingsListItem();
            // The settings list is created on first use, which needs rights the current user may
            // not have, so the work runs elevated in a fresh SPSite opened from the list's web
            // URL, as SaveSettings does.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The using blocks dispose the site and web opened inside the elevated delegate
                // once the values are copied out.
                using (SPSite elevatedSite = new SPSite(list.ParentWeb.Url))
                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                {
                    SPList settingsList = GetSettingsList(elevatedWeb);
                    SPListItem item = FindSettingsListItem(settingsList, list.ID);
                    if (item != null)
                    {
                        if (item[FieldLimitView] != null)
                            settings.LimitView = (int)item[FieldLimitView];
                        if (item[FieldCamlEnable] != null)
                            settings.IsEnableCamlFilter = (bool)item[FieldCamlEnable];
                        if (item[FieldFastSearchEnable] != null)
                            settings.IsEnableFastSearch = (bool)item[FieldFastSearchEnable];
                        if (item[FieldFastSearchResultLenght] != null)
                            settings.FastSearchResultLenght = (int)item[FieldFastSearchResultLenght];
                        if (item[FiledTaxonomyEnable] != null)
                            settings.IsEnableTaxonomy = (bool)item[FiledTaxonomyEnable];
                        if (item[FieldDefaultFilter] != null)
                            settings.DefaultFilter = (string)item[FieldDefaultFilter];
                        if (item[FieldFastSearchSelectedFields] != null)
                            settings.FastSearchSelectedFields = (string)item[FieldFastSearchSelectedFields];
                    }
                }
            });
            return settings;
        }

        /// <summary>
        /// Updates the matching item or adds a new one, writes every setting together with the
        /// ListId key, then persists it with a single Update; null arguments throw
        /// ArgumentNullException.
        /// </summary>
        internal static void SaveSettings(SPList list, SettingsListItem settings)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elevatedSite = new SPSite(list.ParentWeb.Url))
                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                {
                    SPList settingsList = GetSettingsList(elevatedWeb);
                    // This is set after GetSettingsList, which manages the flag on its own, and
                    // the finally block resets it even if Update throws.
                    elevatedWeb.AllowUnsafeUpdates = true;

                    try
                    {
                        SPListItem item = FindSettingsListItem(settingsList, list.ID);
                        if (item == null)
                        {
                            item = settingsList.Items.Add();
                        }

                        item[FieldListId] = list.ID.ToString();
                        item[FieldLimitView] = settings.LimitView;
                        item[FieldCamlEnable] = settings.IsEnableCamlFilter;
                        item[FieldFastSearchEnable] = settings.IsEnableFastSearch;
                        item[FieldFastSearchResultLenght] = settings.FastSearchResultLenght;
                        item[FiledTaxonomyEnable] = settings.IsEnableTaxonomy;
                        item[FieldDefaultFilter] = settings.DefaultFilter;
                        item[FieldFastSearchSelectedFields] = settings.FastSearchSelectedFields;

                        item.Update();
                    }
                    finally
                    {
                        elevatedWeb.AllowUnsafeUpdates = false;
                    }
                }
            });
        }

        /// <summary>
        /// Adds a hidden generic list and its columns. The boolean argument marks a column
        /// required, which leaves only DefaultFilter and FastSearchSelectedFields optional here.
        /// The caller calls list.Update.
        /// </summary>
        private static SPList CreateSettingsList(SPWeb web)
        {
            Guid listGuid = web.Lists.Add(SettingsListName, "Use this list to configure Bulk File Delete Settings", SPListTemplateType.GenericList);
            SPList list = web.Lists[listGuid];
            list.Hidden = true;

            SPFieldCollection fields = list.Fields;
            fields.Add(FieldListId, SPFieldType.Text, true);
            fields.Add(FieldLimitView, SPFieldType.Integer, true);
            fields.Add(FieldDefaultFilter, SPFieldType.Text, false);
            fields.Add(FieldCamlEnable, SPFieldType.Boolean, true);
            fields.Add(FieldFastSearchEnable, SPFieldType.Boolean, true);
            fields.Add(FieldFastSearchResultLenght, SPFieldType.Integer, true);
            fields.Add(FieldFastSearchSelectedFields, SPFieldType.Text, false);
            fields.Add(FiledTaxonomyEnable, SPFieldType.Boolean, true);
            return list;
        }

        /// <summary>
        /// TryGetList returns null when no list has this title; in that case the list is created
        /// with unsafe updates on, and the flag is then set back to false.
        /// </summary>
        private static SPList GetSettingsList(SPWeb web)
        {
            SPList list = web.Lists.TryGetList(SettingsListName);
            if (list == null)
            {
                try
                {
                    web.AllowUnsafeUpdates = true;
                    list = CreateSettingsList(web);
                    list.Update();
                }
                finally
                {
                    web.AllowUnsafeUpdates = false;
                }
            }
            // Runs on every call, so a settings list that lacks any column gets it added before
            // use.
            CheckFields(web, list.ID);
            return list;
        }
        /// <summary>
        /// Adds, elevated, each settings column the list lacks, then calls Update once. Errors are
        /// written to the trace log and not rethrown, and the web's AllowUnsafeUpdates is restored
        /// to its value on entry.
        /// </summary>
        private static void CheckFields(SPWeb web, Guid listId)
        {
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            SPSecurity.CodeToRunElevated elevatedCode = null;
            try
            {
                if (elevatedCode == null)
                    elevatedCode = delegate()
                    {
                        web.AllowUnsafeUpdates = true;
                        SPList sList = web.Lists[listId];

                        if (!sList.Fields.ContainsField(FieldLimitView))
                            sList.Fields.Add(FieldLimitView, SPFieldType.Integer, true);
                        if (!sList.Fields.ContainsField(FieldDefaultFilter))
                            sList.Fields.Add(FieldDefaultFilter, SPFieldType.Text, true);
                        if (!sList.Fields.ContainsField(FieldCamlEnable))
                            sList.Fields.Add(FieldCamlEnable, SPFieldType.Boolean, true);
                        if (!sList.Fields.ContainsField(FieldFastSearchEnable))
                            sList.Fields.Add(FieldFastSearchEnable, SPFieldType.Boolean, true);
                        if (!sList.Fields.ContainsField(FieldFastSearchResultLenght))
                            sList.Fields.Add(FieldFastSearchResultLenght, SPFieldType.Integer, true);
                        if (!sList.Fields.ContainsField(FieldFastSearchSelectedFields))
                            sList.Fields.Add(FieldFastSearchSelectedFields, SPFieldType.Text, true);
                        if (!sList.Fields.ContainsField(FiledTaxonomyEnable))
                            sList.Fields.Add(FiledTaxonomyEnable, SPFieldType.Boolean, true);

                        sList.Update();
                    };

                SPSecurity.RunWithElevatedPrivileges(elevatedCode);
            }
            catch (Exception ex) {
                PriradorTraceProvider.LogToSharepointPortalDiagnostics("CheckFields error"+ex.ToString());
            }
            finally
            {
                web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Returns the first item whose ListId text equals the GUID string, or null when none does.
        /// With RowLimit 1, when several items share one list ID only the first returned is used. A
        /// null settingsList throws ArgumentNullException.
        /// </summary>
        private static SPListItem FindSettingsListItem(SPList settingsList, Guid listId)
        {
            if (settingsList == null)
            {
                throw new ArgumentNullException("settingsList");
            }
            SPListItem item = null;

            SPQuery query = new SPQuery();
            // For list ID 0f8fad5b-d9cb-469f-a165-70867728950e the query compares ListId with
            // exactly that lowercase text.
            query.Query = string.Format(SettingsListQuery, listId);
            query.RowLimit = 1;

            SPListItemCollection items = settingsList.GetItems(query);

            if (items.Count > 0)
            {
                item = items[0];
            }

            return item;
        }
        #endregion
    }
}
