/*
 * Stores per-list bulk-edit settings as items of a hidden generic list on a site collection's root
 * web. GetOrCrerateList finds that list by title or creates it, and AddFields brings its columns
 * up to the schema in GetCurrentFields; every save and load goes through it first. The save
 * methods run elevated, delete any item whose ListId matches and add a fresh one. LoadSettings
 * scans the items for the first matching ListId and copies each non-null column into a
 * SettingsListItem. Field selections are kept as XML in note columns, with
 * FieldSettingsEmptyString standing for an empty or null selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.BulkEdit
{
	public static class SettingsListManager
	{

        /// <summary>
        /// Title the settings list is looked up and created by; with a different title, TryGetList
        /// no longer finds the existing list and a new empty one is created.
        /// </summary>
        private const string LIST_TITLE = "Prirador.SharePoint.BulkEdit.Settings.List";
        /// <summary>
        /// CAML filter on the ListId text column; the save methods fill {0} with the list id after
        /// SecurityElement.Escape, so characters such as &lt; or &amp; cannot break the XML.
        /// </summary>
        private const string QUERY_TEMPLATE = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";

        public const string UseCurrentViewValue = "UseCurrentViewValue";

        /// <summary>
        /// Creates the settings list rather than looking it up: only on a root web, hidden, with
        /// every schema column added. AllowUnsafeUpdates is reset in finally even when creation
        /// fails. The Hidden flag is saved by the list.Update calls that AddFields makes for each
        /// column it adds to the new list.
        /// </summary>
        static SPList GetCurrentList(SPWeb rootWeb)
        {
            if (!rootWeb.IsRootWeb)
                throw new Exception("Isn't root web");

            SPList list = null;

            try
            {
                rootWeb.AllowUnsafeUpdates = true;

                Guid listId = rootWeb.Lists.Add(LIST_TITLE, "", SPListTemplateType.GenericList);                
                list = rootWeb.Lists[listId];
                list.Hidden = true;
                AddFields(list);
            }
            finally
            {
                rootWeb.AllowUnsafeUpdates = false;
            }
            return list;
        }
        /// <summary>
        /// Returns the existing list after adding any schema columns it lacks, so a list created
        /// with fewer columns gains the rest on first access; otherwise creates the list. Failures
        /// while updating are written to the licensing trace and rethrown.
        /// </summary>
        static SPList GetOrCrerateList(SPWeb rootWeb)
        {
            SPList list = rootWeb.Lists.TryGetList(LIST_TITLE);
            if (list != null)
            {
                try
                {
                    rootWeb.AllowUnsafeUpdates = true;

                    AddFields(list);
                    return rootWeb.Lists[LIST_TITLE];
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("Error checking list" + ex.ToString());
                    throw;
                }
                finally
                {
                    rootWeb.AllowUnsafeUpdates = false;
                }
            }
            else
                return GetCurrentList(rootWeb);
        }
        /// <summary>
        /// Column schema of the settings list: 17 internal names mapped to SharePoint field types.
        /// A new dictionary is built on each call; a column added here carries data only if the
        /// save methods write it and LoadSettings reads it.
        /// </summary>
        static Dictionary<string,SPFieldType> GetCurrentFields()
        {
            return new Dictionary<string, SPFieldType>
            {   
                {"webId", SPFieldType.Text }, 
                {"ListId", SPFieldType.Text }, 
                {"MenuActive", SPFieldType.Boolean }, 
                {"SelectedFields", SPFieldType.Note }, 
                {"ListViewId", SPFieldType.Text }, 
                {"ViewField", SPFieldType.Note }, 
                {"TreeViewCheckBoxState", SPFieldType.Boolean },
                {"WFAutoStartEnabled", SPFieldType.Boolean},
                {"changeCTEnabled", SPFieldType.Boolean},
                {"longOperTrailingHtml", SPFieldType.Text},
                {"longOperLeadingHtml", SPFieldType.Text},
                {"limitView", SPFieldType.Integer},
                {"enableCamlFilter", SPFieldType.Boolean},
                {"enableFastSearch", SPFieldType.Boolean},
                {"fastSearchResultLenght", SPFieldType.Integer},
                {"fastSearchFields", SPFieldType.Text},
                {"enableTaxonomy", SPFieldType.Boolean}
            };
        }
        /// <summary>
        /// Adds only the columns the list lacks, so repeated calls change nothing once the schema
        /// is complete, and calls list.Update after each added column.
        /// </summary>
        static void AddFields(SPList list)
        {
           
            var currentFields = GetCurrentFields();
            foreach (var field in currentFields)
            {
                if(!list.Fields.ContainsField(field.Key))
                {
                    bool isAddToDefaultForm = true;
                    // The third argument of SPFieldCollection.Add is the required flag, so each
                    // new column except these three is created as required.
                    if (field.Key == "SelectedFields" || field.Key == "ListViewId" || field.Key == "ViewField")
                        isAddToDefaultForm = false;
                    list.Fields.Add(field.Key, field.Value, isAddToDefaultForm);
                    list.Update();
                }
            }
        }

        #region Serialization

        /// <summary>
        /// Null and empty lists both become FieldSettingsEmptyString, so DeserializeFields turns
        /// either back into an empty list; otherwise the list is written as XML by XmlSerializer.
        /// </summary>
        internal static string SerializeFields(List<Field> selectedFields)
        {
            if (selectedFields == null || selectedFields.Count == 0)
                return FieldSettingsEmptyString;

            StringBuilder sb = new StringBuilder();
            XmlSerializer serializer = new XmlSerializer(selectedFields.GetType());
            using (StringWriter writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, selectedFields);
            }

            return sb.ToString();
        }

        internal static List<Field> DeserializeFields(string value)
        {
            // Null, empty text and the sentinel all give a new empty list, never null; anything
            // else is parsed as the XML that SerializeFields produces.
            if (String.IsNullOrEmpty(value) || value.Equals(FieldSettingsEmptyString))
                return new List<Field>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<Field>));
            return serializer.Deserialize(new StringReader(value)) as List<Field>;
        }

        internal static String SerializeField(Field selectedField)
        {
            // A missing field is stored as the sentinel rather than as XML.
            if (selectedField == null)
                return FieldSettingsEmptyString;
            StringBuilder sb = new StringBuilder();
            XmlSerializer serializer = new XmlSerializer(selectedField.GetType());
            using (StringWriter writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, selectedField);
            }
            
            return sb.ToString();
        }

        internal static Field DeserializeField(string value)
        {
            // Field is a reference type here, so the sentinel or an empty value reads back as
            // null.
            if (String.IsNullOrEmpty(value) || value.Equals(FieldSettingsEmptyString))
                return default(Field);
            XmlSerializer serializer = new XmlSerializer(typeof(Field));
            return serializer.Deserialize(new StringReader(value)) as Field;
        }

        #endregion

        /// <summary>
        /// Replaces the settings item for listId under elevated privileges: matching items are
        /// deleted and a new item is written with the given values. ViewField, limitView and the
        /// search and taxonomy columns are not set, so the new item leaves them empty and
        /// LoadSettings keeps the SettingsListItem defaults for them.
        /// </summary>
        internal static void SaveSettings(Guid siteId, string listTitle, string webId, string listId, bool menuActive, List<Field> selectedFields, string listViewId, bool treeViewCheckBoxState, bool wfAutoStartEnabled, bool changeCTEnabled, string longOperTrailingHtml, string longOperLeadingHtml)
        {
            SPSecurity.RunWithElevatedPrivileges(
            delegate()
            {
                using (SPSite site = new SPSite(siteId))
                using (SPWeb rootWeb = site.RootWeb)
                {
                    SPList list = GetOrCrerateList(rootWeb);
                    // Unsafe updates are enabled for the deletes and the add, after the list has
                    // been fetched or created.
                    rootWeb.AllowUnsafeUpdates = true;

                    SPQuery query = new SPQuery();
                    query.Query = String.Format(QUERY_TEMPLATE, System.Security.SecurityElement.Escape(listId));

                    SPListItemCollection existedItems = list.GetItems(query);
                    // Earlier items for the same list are removed, so the save replaces the
                    // settings rather than updating them in place.
                    for (int i = 0; i < existedItems.Count; i++)
                        existedItems[i].Delete();

                    SPListItem currentItem = list.Items.Add();
                    currentItem["Title"] = listTitle;
                    currentItem["webId"] = webId;
                    currentItem["ListId"] = listId;
                    currentItem["MenuActive"] = menuActive;
                    currentItem["SelectedFields"] = SerializeFields(selectedFields);
                    currentItem["ListViewId"] = listViewId;
                    currentItem["TreeViewCheckBoxState"] = treeViewCheckBoxState;
                    currentItem["WFAutoStartEnabled"] = wfAutoStartEnabled;
                    currentItem["changeCTEnabled"] = changeCTEnabled;
                    currentItem["longOperTrailingHtml"] = longOperTrailingHtml;
                    currentItem["longOperLeadingHtml"] = longOperLeadingHtml;
                    currentItem.Update();

                    rootWeb.AllowUnsafeUpdates = false;  
                }
            });
        }

        /// <summary>
        /// Same replace-by-ListId flow as SaveSettings, but writes every schema column from a
        /// SettingsListItem, including ViewField through SerializeField, limitView and the search
        /// and taxonomy columns.
        /// </summary>
        internal static void SaveSettingsItem(Guid siteId, SettingsListItem settings)
        {
            SPSecurity.RunWithElevatedPrivileges(
            delegate()
            {
                using (SPSite site = new SPSite(siteId))
                using (SPWeb rootWeb = site.RootWeb)
                {
                    SPList list = GetOrCrerateList(rootWeb);
                    rootWeb.AllowUnsafeUpdates = true;

                    SPQuery query = new SPQuery();
                    query.Query = String.Format(QUERY_TEMPLATE, System.Security.SecurityElement.Escape(settings.ListId));

                    SPListItemCollection existedItems = list.GetItems(query);
                    for (int i = 0; i < existedItems.Count; i++)
                        existedItems[i].Delete();

                    SPListItem currentItem = list.Items.Add();
                    currentItem["Title"] = settings.Title;
                    currentItem["webId"] = settings.WebId;
                    currentItem["ListId"] = settings.ListId;
                    currentItem["MenuActive"] = settings.MenuActive;
                    currentItem["SelectedFields"] = SerializeFields(settings.SelectedFields);
                    currentItem["ListViewId"] = settings.ListViewId;
                    currentItem["ViewField"] = SerializeField(settings.DisplayField);
                    currentItem["TreeViewCheckBoxState"] = settings.TreeViewCheckBoxState;
                    currentItem["WFAutoStartEnabled"] = settings.WFAutoStartEnabled;
                    currentItem["changeCTEnabled"] = settings.ChangeCTEnabled;
                    currentItem["longOperTrailingHtml"] = settings.LongOperTrailingHtml;
                    currentItem["longOperLeadingHtml"] = settings.LongOperLeadingHtml;

                    currentItem["limitView"] = settings.LimitView;

                    currentItem["enableCamlFilter"] = settings.IsEnableCamlFilter;
                    currentItem["enableFastSearch"] = settings.IsEnableFastSearch;
                    currentItem["fastSearchResultLenght"] = settings.FastSearchResultLenght;
                    currentItem["fastSearchFields"] = settings.FastSearchSelectedFields;
                    currentItem["enableTaxonomy"] = settings.IsEnableTaxonomy;
                    
                    currentItem.Update();

                    rootWeb.AllowUnsafeUpdates = false;
                }
            });
        }

        /// <summary>
        /// Empty site or list ids are rejected with a NullReferenceException. Unlike the saves,
        /// this runs without RunWithElevatedPrivileges, so reading the list, and creating or
        /// extending it through GetOrCrerateList, happens with the current user's rights.
        /// </summary>
        internal static SettingsListItem LoadSettings(Guid siteId, Guid listId)
        {
            if (siteId.Equals(Guid.Empty) || listId.Equals(Guid.Empty))
                throw new NullReferenceException("GetSettings(Guid siteId, Guid listId)");

            SettingsListItem result = new SettingsListItem();
            using (SPSite site = new SPSite(siteId))
            using (SPWeb rootWeb = site.RootWeb)
            {
                // Scans every item and compares ListId as a Guid, so the stored text matches
                // regardless of letter case or braces. The first match wins, and an item whose
                // ListId is null or not a GUID makes the scan throw.
                var rawData = GetOrCrerateList(rootWeb).Items.Cast<SPListItem>().FirstOrDefault(item => new Guid(item["ListId"].ToString()).Equals(listId));
                if (rawData != null)
                {
                    // Each column is copied only when present, so columns a save left empty keep
                    // the SettingsListItem defaults. Boolean.Parse and Int32.Parse read the stored
                    // value's text; for example, "True" becomes true.
                    if (rawData["Title"] != null)
                        result.Title = rawData["Title"].ToString();
                    if (rawData["webId"] != null)
                        result.WebId = rawData["webId"].ToString();
                    if (rawData["ListId"] != null)
                        result.ListId = rawData["ListId"].ToString();
                    if (rawData["MenuActive"] != null)
                        result.MenuActive = Boolean.Parse(rawData["MenuActive"].ToString());
                    if (rawData["SelectedFields"] != null)
                        result.SelectedFields = DeserializeFields(rawData["SelectedFields"].ToString());
                    if (rawData["ViewField"] != null)
                        result.DisplayField = DeserializeField(rawData["ViewField"].ToString());
                    if (rawData["ListViewId"] != null)
                        result.ListViewId = rawData["ListViewId"].ToString();
                    if (rawData["TreeViewCheckBoxState"] != null)
                        result.TreeViewCheckBoxState = Boolean.Parse(rawData["TreeViewCheckBoxState"].ToString());
                    if (rawData["WFAutoStartEnabled"] != null)
                        result.WFAutoStartEnabled = Boolean.Parse(rawData["WFAutoStartEnabled"].ToString());
                    if (rawData["changeCTEnabled"] != null)
                        result.ChangeCTEnabled = Boolean.Parse(rawData["changeCTEnabled"].ToString());
                    if (rawData["longOperTrailingHtml"] != null)
                        result.LongOperTrailingHtml = rawData["longOperTrailingHtml"].ToString();
                    if (rawData["longOperLeadingHtml"] != null)
                        result.LongOperLeadingHtml = rawData["longOperLeadingHtml"].ToString();
                    if (rawData["limitView"] != null)
                        result.LimitView = Int32.Parse(rawData["limitView"].ToString());

                    if (rawData["enableCamlFilter"] != null)
                        result.IsEnableCamlFilter = Boolean.Parse(rawData["enableCamlFilter"].ToString());
                    if (rawData["enableFastSearch"] != null)
                        result.IsEnableFastSearch = Boolean.Parse(rawData["enableFastSearch"].ToString());
                    if (rawData["fastSearchResultLenght"] != null)
                        result.FastSearchResultLenght = Int32.Parse(rawData["fastSearchResultLenght"].ToString());
                    if (rawData["fastSearchFields"] != null)
                        result.FastSearchSelectedFields = rawData["fastSearchFields"].ToString();
                    if (rawData["enableTaxonomy"] != null)
                        result.IsEnableTaxonomy = Boolean.Parse(rawData["enableTaxonomy"].ToString());
                }
            }
            // With no matching item, the result is a fresh SettingsListItem holding only its
            // defaults.
            return result;
        }

        /// <summary>
        /// Sentinel stored in place of XML for an empty selection; both deserializers check for it
        /// before parsing.
        /// </summary>
        public static string FieldSettingsEmptyString = "EmptyString";
	}
}
