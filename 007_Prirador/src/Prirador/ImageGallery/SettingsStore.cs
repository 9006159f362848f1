/*
 * Stores gallery settings as rows in a hidden list, one row per web and list pair, on the web that
 * OpenWeb returns for the given site. SaveSettings and LoadSettings copy their arguments into a
 * small nested object and run its method under elevated privileges. Both paths open the site,
 * fetch the settings list (creating it, or adding missing columns), and find the row with a CAML
 * query on the two identifiers. They then either write every field and update the row, or convert
 * the row into a GallerySettings. Errors on either path are logged and swallowed, so a failed load
 * returns null and a failed save returns silently.
 */
using System;
using SP = Microsoft.SharePoint;



using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;


namespace Prirador.ImageGallery
{
    static class SettingsStore
    {
        /// <summary>
        /// The list is looked up by this title through TryGetList, so a different title makes the
        /// next call create a new, empty list.
        /// </summary>
        private static string SettingsListName = "PriradorImageGallerySettingsList";
        private static string WebIdFieldName = "WebId";
        private static string ListIdFieldName = "ListId";
        private static string ThumbWithFieldName = "ThumbWidth";
        private static string ThumbHeightFieldName = "ThumbHeight";
        private static string UseThumbnailFieldName = "UseThumbnails";
        /// <summary>
        /// These names are used both to create the columns and as item indexer keys, so each must
        /// match the column exactly, spaces and spelling included.
        /// </summary>
        private static string AddJQueryFieldName = "Add Jquery";
        private static string IsEnabledFieldName = "Is Enbaled";

        /// <summary>
        /// Matches rows whose WebId and ListId text columns both equal the given values; the
        /// placeholders are filled with Guid.ToString() output, the same format the save path
        /// writes, so plain text equality finds the row.
        /// </summary>
        private static string CamlQuery = "<Where><And><Eq><FieldRef Name=\"WebId\" /><Value Type=\"Text\">{0}</Value></Eq><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{1}</Value></Eq></And></Where>";

        /// <summary>
        /// Creates the list from the generic template, hides it, and adds every settings column as
        /// required.
        /// </summary>
        private static SPList CreateSettingsList(SPWeb web)
        {
            Guid id = web.Lists.Add(SettingsListName, "", SPListTemplateType.GenericList);
            SPList result = web.Lists[id];
            result.Hidden = true;

            result.Fields.Add(WebIdFieldName, SPFieldType.Text, true);
            result.Fields.Add(ListIdFieldName, SPFieldType.Text, true);
            result.Fields.Add(UseThumbnailFieldName, SPFieldType.Boolean, true);
            result.Fields.Add(ThumbHeightFieldName, SPFieldType.Number, true);
            result.Fields.Add(ThumbWithFieldName, SPFieldType.Number, true);

            result.Fields.Add(AddJQueryFieldName, SPFieldType.Boolean, true);
            result.Fields.Add(IsEnabledFieldName, SPFieldType.Boolean, true);
            return result;
        }

        /// <summary>
        /// Adds the enabled and jQuery columns to a list that lacks them and leaves other columns
        /// alone; it runs on every load and save.
        /// </summary>
        private static void UpdateSettingsList(SPList list)
        {
            if (!list.Fields.ContainsField(IsEnabledFieldName))
            {
                list.Fields.Add(IsEnabledFieldName, SPFieldType.Boolean, true);
            }

            if (!list.Fields.ContainsField(AddJQueryFieldName))
            {
                list.Fields.Add(AddJQueryFieldName, SPFieldType.Boolean, true);
            }

        }
        /// <summary>
        /// Reads each column by name and casts it directly, so an empty column or a value of
        /// another type throws; the exception is logged and the method returns null, which makes
        /// the row load as no settings.
        /// </summary>
        private static GallerySettings GetSettingsFromItem(SPListItem item)
        {
            try
            {
                // Identifiers are stored as text and parsed back; text that is not in Guid form
                // throws FormatException and ends in the catch.
                Guid SpWebId = new Guid(item[WebIdFieldName].ToString());
                Guid SpListId = new Guid(item[ListIdFieldName].ToString());

                GallerySettings viewInfo = new GallerySettings(SpWebId, SpListId);
                viewInfo.UseThumbnails = (bool)item[UseThumbnailFieldName];
                viewInfo.ThumbHeight = (double)item[ThumbHeightFieldName];
                viewInfo.ThumbWidth = (double)item[ThumbWithFieldName];
                viewInfo.AddJquery = (bool)item[AddJQueryFieldName];
                viewInfo.IsEnabled = (bool)item[IsEnabledFieldName];
                return viewInfo;
            }
            catch (Exception exc)
            {
                DiagnosticsLogger.Log(exc.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the first matching row or null; if several rows match, only the first one the
        /// query returns is read or overwritten.
        /// </summary>
        private static SPListItem GetSettingsListItem(SPList list, Guid webId, Guid listId)
        {
            SPQuery query = new SPQuery();
            query.Query = string.Format(CamlQuery, webId.ToString(), listId.ToString());
            SPListItemCollection collection = list.GetItems(query);
            if (collection.Count <= 0)
                return null;
            return collection[0];
        }

        /// <summary>
        /// Because this can create the list or add columns, the load path writes too, and both
        /// elevated methods turn on AllowUnsafeUpdates around it.
        /// </summary>
        private static SPList GetSettingsList(SPWeb web)
        {
            SPList list = web.Lists.TryGetList(SettingsListName);
            if (list == null)
            {
                list = CreateSettingsList(web);
            }
            UpdateSettingsList(list);
            return list;
        }
        /// <summary>
        /// Only siteId decides where the list lives; settings.WebId and settings.ListId are just
        /// the row key, so settings for every web in the site share one list.
        /// </summary>
        internal static void SaveSettings(Guid siteId, GallerySettings settings)
        {
            SettingsSaver method = new SettingsSaver();
            method.SiteId = siteId;
            method.Settings = settings;
            // The delegate runs synchronously under the application pool identity, and SharePoint
            // objects get that identity only when opened inside it, so Save opens its own SPSite
            // from the id.
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(method.Save));
        }

        internal static GallerySettings LoadSettings(Guid siteId, Guid webId, Guid listId)
        {
            SettingsLoader method = new SettingsLoader();
            method.SiteId = siteId;
            method.WebId = webId;
            method.ListId = listId;
            // Result stays null unless a matching row is found and parses, so null covers no row,
            // a malformed row and any error.
            method.Result = null;
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(method.Load));
            return method.Result;
        }

        #region ElevatedPrivilege sections

        /// <summary>
        /// Carries the arguments into the elevated call, since the CodeToRunElevated delegate takes
        /// no parameters.
        /// </summary>
        private sealed class SettingsSaver
        {
            public Guid SiteId;
            public GallerySettings Settings;
            public void Save()
            {
                using (SPSite site = new SPSite(SiteId))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList list = SettingsStore.GetSettingsList(web);
                            SPListItem item = SettingsStore.GetSettingsListItem(list, Settings.WebId, Settings.ListId);
                            // A missing row becomes a new item; existing rows are overwritten and
                            // never deleted here.
                            if (item == null)
                            {
                                item = list.AddItem();
                            }
                            item[WebIdFieldName] = Settings.WebId.ToString();
                            item[ListIdFieldName] = Settings.ListId.ToString();
                            item[UseThumbnailFieldName] = Settings.UseThumbnails;
                            item[ThumbHeightFieldName] = Settings.ThumbHeight;
                            item[ThumbWithFieldName] = Settings.ThumbWidth;

                            item[AddJQueryFieldName] = Settings.AddJquery;
                            item[IsEnabledFieldName] = Settings.IsEnabled;

                            // Nothing is stored until Update; an exception from any assignment or
                            // from the update is logged, and the caller is not told.
                            item.Update();
                        }
                        catch (Exception exc)
                        {
                            DiagnosticsLogger.Log(exc.ToString());
                        }
                        finally
                        {
                            // Runs in finally so the flag is cleared on both success and failure
                            // before the web is disposed.
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors SettingsSaver for reads; LoadSettings reads Result after the elevated delegate
        /// returns.
        /// </summary>
        private sealed class SettingsLoader
        {
            public GallerySettings Result;
            public Guid SiteId;
            public Guid WebId;
            public Guid ListId;
            public void Load()
            {
                using (SPSite site = new SPSite(SiteId))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList list = SettingsStore.GetSettingsList(web);
                            SPListItem item = SettingsStore.GetSettingsListItem(list, WebId, ListId);
                            if (item != null)
                            {
                                // Can still be null here when the row's values fail to convert.
                                Result = SettingsStore.GetSettingsFromItem(item);
                            }
                        }
                        catch (Exception exc)
                        {
                            DiagnosticsLogger.Log(exc.ToString());
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
