/*
 * Keeps per-list settings as items in a hidden generic list inside the parent web of each
 * configured list, one item per list, found by the list's ID text. Reads and writes both run
 * elevated and reopen the web from `list.ParentWeb.Url`, so the settings list is reached whatever
 * the caller's rights. Every access goes through `GetSettingsList`, which creates the list when it
 * is missing and then runs `CheckFields` to add any missing columns. Only after that does
 * `GetSettingsItem` query for the row. `GetSettings` maps the columns into a `SettingsListItem`,
 * and `SaveSettings` writes one back, creating the row when none exists.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileCopyMove
{
    /// <summary>
    /// This class is created to encapsulate Settings Manipulations
    /// </summary>
    public static class SettingsListManager
    {
        #region Consts

        private const string SettingsListName = "Prirador.SharePoint.FileCopyMove.Settings";
        /// <summary>
        /// `{0}` receives a `Guid`, which `string.Format` renders as 36-character lower-case
        /// hyphenated text, the same text `SaveSettings` stores through `ToString()`. The Text
        /// comparison therefore finds the row.
        /// </summary>
        private const string ListIdQuery = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";
        private const string CamlEnableField = "CamlEnable";
        private const string FastSearchEnableField = "FastSearchEnable";
        private const string FastSearchResultLengthField = "FastSearchResultLenght";
        private const string FastSearchSelectedFieldsField = "FastSearchSelectedFields";
        private const string TaxonomyEnableField = "TaxonomyEnable";
        private const string LimitViewField = "LimitView";
        private const string DefaultFilterField = "DefaultFilter";
        private static readonly string WebId = "WebId";
        private static readonly string ListId = "ListId";
        /// <summary>
        /// The `AllowEditLink` constant names the `AllowCrossSiteOperation` column.
        /// </summary>
        private static readonly string AllowEditLink = "AllowCrossSiteOperation";

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets List Settings
        /// </summary>
        /// <param name="list"></param>
        internal static SettingsListItem GetSettings(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            // When no settings row exists, this object is returned with its own defaults.
            var res = new SettingsListItem();
            // Elevation applies only to SharePoint objects created inside the delegate, which is
            // why the site is opened anew from the URL rather than through `list.ParentWeb`
            // directly.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // This uses list.ParentWeb as SaveSettings does, so reads and writes reach the
                // same web's settings list.
                using (SPSite site = new SPSite(list.ParentWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {

                        // Even a read may create the settings list or add columns, because
                        // `GetSettingsList` does both when they are missing.
                        var item = GetSettingsItem(GetSettingsList(web), list.ID);
                        if (item != null)
                        {


                            // Each value is copied only when the column holds one, so an empty
                            // column leaves the default. The casts unbox directly, so a value of
                            // another stored type would throw `InvalidCastException`.
                            if (item["LimitView"] != null)
                            {
                                res.LimitView = (int)item["LimitView"];
                            }

                            if (item["CamlEnable"] != null)
                            {
                                res.IsEnableCamlFilter = (bool)item["CamlEnable"];
                            }

                            if (item["FastSearchEnable"] != null)
                            {
                                res.IsEnableFastSearch = (bool)item["FastSearchEnable"];
                            }
                            if (item["FastSearchResultLenght"] != null)
                            {
                                res.FastSearchResultLenght = (int)item["FastSearchResultLenght"];
                            }
                            if (item["TaxonomyEnable"] != null)
                            {
                                res.IsEnableTaxonomy = (bool)item["TaxonomyEnable"];
                            }

                            if (item[DefaultFilterField] != null)
                            {
                                res.DefaultFilter = (string)item[DefaultFilterField];
                            }

                            if (item[FastSearchSelectedFieldsField] != null)
                            {
                                res.FastSearchSelectedFields = (string)item[FastSearchSelectedFieldsField];
                            }

                            if (item[AllowEditLink] != null)
                            {
                                res.AllowCrossSiteOperation = (bool)item[AllowEditLink];
                            }
                        }
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Save List Settings
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="list"></param>
        internal static void SaveSettings(SPList list, SettingsListItem settings)
        {
            // Both arguments are checked before elevation, so a `null` fails fast with the
            // parameter's name.
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(list.ParentWeb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList settingsList = GetSettingsList(web);

                        // Writes are otherwise refused outside a validated POST request. The flag
                        // is set back to `false` in the `finally`, not to its earlier value.
                        web.AllowUnsafeUpdates = true;

                        try
                        {
                            // find the side settings
                            var item = GetSettingsItem(settingsList, list.ID);

                            // No row for this list yet means a new one is added, so each list ends
                            // up with a single row as long as every write comes through here.
                            if (item ==null)
                                item = settingsList.Items.Add();

                            // The web ID recorded is that of the web opened from the list's parent
                            // URL.
                            item[WebId] = web.ID.ToString();
                            item[ListId] = list.ID.ToString();
                            item[AllowEditLink] = settings.AllowCrossSiteOperation;

                            item["LimitView"] = settings.LimitView;
                            item["CamlEnable"] = settings.IsEnableCamlFilter;

                            item["FastSearchEnable"] = settings.IsEnableFastSearch;
                            item["FastSearchResultLenght"] = settings.FastSearchResultLenght;

                            item["TaxonomyEnable"] = settings.IsEnableTaxonomy;
                            item[DefaultFilterField] = settings.DefaultFilter;
                            item[FastSearchSelectedFieldsField] = settings.FastSearchSelectedFields;
                            // One `Update` commits every assigned column together.
                            item.Update();
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            });
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Creates the hidden settings list. `Fields.Add` takes name, type and a required flag; all
        /// columns are required except `DefaultFilter` and `FastSearchSelectedFields`.
        /// </summary>
        private static SPList CreateSettingsList(SPWeb web)
        {
            Guid listID = web.Lists.Add(
              SettingsListName,
              "Use this list to configure Bulk File Copy Move Settings",
              SPListTemplateType.GenericList);


            SPList list = web.Lists[listID];

            // Setting `Hidden` only takes effect once `list.Update()` runs, which
            // `GetSettingsList` does right after this method returns.
            list.Hidden = true;


            SPFieldCollection fld = list.Fields;
            fld.Add(WebId, SPFieldType.Text, true);
            fld.Add(ListId, SPFieldType.Text, true);
            fld.Add(AllowEditLink, SPFieldType.Boolean, true);
            fld.Add("LimitView", SPFieldType.Integer, true);
            fld.Add(DefaultFilterField, SPFieldType.Text, false);
            fld.Add("CamlEnable", SPFieldType.Boolean, true);

            fld.Add("FastSearchEnable", SPFieldType.Boolean, true);
            fld.Add("FastSearchResultLenght", SPFieldType.Integer, true);
            fld.Add(FastSearchSelectedFieldsField, SPFieldType.Text, false);

            fld.Add("TaxonomyEnable", SPFieldType.Boolean, true);
            return list;
        }


        private static SPList GetSettingsList(SPWeb web)
        {
            // `TryGetList` looks the list up by title and returns `null` instead of throwing when
            // it is absent.
            SPList list = web.Lists.TryGetList(SettingsListName);

            if (list == null)
            {
                try
                {
                    // Creating a list is a write, so unsafe updates are allowed for it and
                    // switched back off in the `finally`.
                    web.AllowUnsafeUpdates = true;
                    list = CreateSettingsList(web);
                    list.Update();
                }
                finally
                {
                    web.AllowUnsafeUpdates = false;
                }
            }
            // This runs on every call, so a list made by an earlier layout gains any columns added
            // since.
            CheckFields(web, list.ID);
            return list;
        }

        private static void CheckFields(SPWeb web, Guid listID)
        {
            // The caller's `AllowUnsafeUpdates` value is saved and restored in the `finally`, so
            // `SaveSettings` still has it on when this returns.
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            //check fields
            try
            {
                // The `web` passed in was opened by the caller. Any failure is logged and
                // swallowed, so a column check that fails does not stop settings from being read
                // or saved.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {

                    web.AllowUnsafeUpdates = true;

                    // The list is fetched again by ID from this web before its fields are checked.
                    SPList list = web.Lists[listID];


                    if (!list.Fields.ContainsField(WebId))
                    {
                        list.Fields.Add(WebId, SPFieldType.Text, true);
                    }

                    if (!list.Fields.ContainsField(ListId))
                    {
                        list.Fields.Add(ListId, SPFieldType.Text, true); ;
                    }

                    if (!list.Fields.ContainsField(AllowEditLink))
                    {
                        list.Fields.Add(AllowEditLink, SPFieldType.Boolean, true);
                    }

                    if (!list.Fields.ContainsField("LimitView"))
                    {
                        list.Fields.Add("LimitView", SPFieldType.Integer, true);
                    }

                    if (!list.Fields.ContainsField(DefaultFilterField))
                    {
                        list.Fields.Add(DefaultFilterField, SPFieldType.Text, true);
                    }

                    if (!list.Fields.ContainsField("CamlEnable"))
                    {
                        list.Fields.Add("CamlEnable", SPFieldType.Boolean, true);
                    }

                    if (!list.Fields.ContainsField("FastSearchEnable"))
                    {
                        list.Fields.Add("FastSearchEnable", SPFieldType.Boolean, true);
                    }

                    if (!list.Fields.ContainsField("FastSearchResultLenght"))
                    {
                        list.Fields.Add("FastSearchResultLenght", SPFieldType.Integer, true);
                    }

                    if (!list.Fields.ContainsField(FastSearchSelectedFieldsField))
                    {
                        list.Fields.Add(FastSearchSelectedFieldsField, SPFieldType.Text, true);
                    }

                    if (!list.Fields.ContainsField("TaxonomyEnable"))
                    {
                        list.Fields.Add("TaxonomyEnable", SPFieldType.Boolean, true);
                    }

                    // One `Update` after all additions saves the list's changes together.
                    list.Update();
                });
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, goes to the trace log
                // through `TraceLogger`.
                TraceLogger.LogTrace("CheckFields error" + ex.ToString());
            }
            finally
            {
                web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        #endregion

        // ==================================== Items ====================================
        private static SPListItem GetSettingsItem(SPList settingsList, Guid listID)
        {
            // The query needs a list to run against, so a `null` is rejected at once.
            if (settingsList == null)
            {
                throw new ArgumentNullException("settingsList");
            }

            SPListItem retVal = null;

            // find it in items in settings list
            SPQuery query = new SPQuery();
            query.Query = string.Format(ListIdQuery, listID);
            // Only the first match is fetched; if two rows ever share a list ID, the first one
            // returned is the one read and updated.
            query.RowLimit = 1;
            var items = settingsList.GetItems(query);
            // No match returns `null`; `SaveSettings` then adds a row, and `GetSettings` returns
            // defaults.
            if (items.Count > 0)
            {
                retVal = items[0];
            }

            return retVal;
        }
    }
}
