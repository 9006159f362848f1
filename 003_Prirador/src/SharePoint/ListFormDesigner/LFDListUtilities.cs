/*
 * Keeps form designer data in two hidden generic lists on the root web of the current site
 * collection. One list holds form XML records, and the other holds allowed groups and users for
 * each list id. Each access to the lists runs under SPSecurity.RunWithElevatedPrivileges and first
 * gets its list from CreateListSettings or CreatePermissionsListSettings, which create the list
 * and its columns on first use. Form records are found either by item id or by a CAML query that
 * matches form name (kept in Title), web URL, list id and form type. Writes are wrapped by setting
 * AllowUnsafeUpdates on the list's parent web.
 */
using System;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Security;
using System.Security.Permissions;
using System.Web;
using Prirador.BusinessFoundation.MetaForm;
using Prirador.BusinessFoundation;
using SPException = Microsoft.SharePoint.SPException;

namespace Prirador.SharePoint.ListFormDesigner
{
    internal static class LFDListUtilities
    {
        /// <summary>
        /// Used both as the name the settings list is created under and as the title it is looked
        /// up by.
        /// </summary>
        private const string listNameString = "PriradorFormDesignerSettings";
        /// <summary>
        /// Name and title of the second list, which stores one permission entry per list id in its
        /// Title field.
        /// </summary>
        private const string listPermissionsNameString = "PriradorFormDesignerSettingsPermissions";

        /// <summary>
        /// Column names for form records. The queries and writes keep the form name itself in the
        /// built-in Title field.
        /// </summary>
        internal const string listFieldListId = "VListId";
        internal const string listFieldWeb = "VWebUrl";
        internal const string listFieldFormName = "VFormName";
        internal const string listFieldFormType = "VFormType";
        internal const string listFieldXmlForm = "VXmlForm";
        
        /// <summary>
        /// Multi-line columns of the permissions list, written either as trimmed text or as an
        /// empty string.
        /// </summary>
        internal const string listFieldAllowedUsers = "VAllowedUsers";
        internal const string listFieldAllowedGroups = "VAllowedGroups";

        /// <summary>
        /// Returns the settings list and creates it on first use. The collection indexer throws
        /// when no list has that name, and the catch creates and configures the list.
        /// </summary>
        internal static SPList CreateListSettings()
        {
            SPList spListBackupSettingsTemp = null;
            // The delegate runs with the application pool identity's rights, so the list can be
            // created and read even when the current user lacks permission.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A fresh SPSite is opened inside the elevated block so that the elevated identity
                // applies; objects from SPContext keep the caller's rights.
                // The site and web stay open because the returned list is used through ParentWeb.
                SPSite site = new SPSite(SPContext.Current.Site.ID);
                {
                    // OpenWeb with no URL opens the web the SPSite was built for, which here is
                    // the root web of the current site collection.
                    SPWeb web = site.OpenWeb();
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            spListBackupSettingsTemp = web.Lists[LFDListUtilities.listNameString];
                        }
                        catch
                        {
                            // A generic list brings the built-in Title field. The new list is then
                            // read back through the same indexer.
                            web.Lists.Add(listNameString, "Prirador Form Designer Settings", SPListTemplateType.GenericList);
                            spListBackupSettingsTemp = web.Lists[LFDListUtilities.listNameString];
                            // The indexer finds lists by title, so the title must stay equal to
                            // this constant for later calls to find the list instead of trying to
                            // create it again.
                            spListBackupSettingsTemp.Title = LFDListUtilities.listNameString;
                            // Title keeps its internal name, which the queries and writes use.
                            // Only its display title is changed to the form-name column name.
                            SPField field = spListBackupSettingsTemp.Fields.GetFieldByInternalName("Title");
                            if (field.Title != LFDListUtilities.listFieldFormName)
                            {
                                field.Title = LFDListUtilities.listFieldFormName;
                                field.Update();
                            }
                            // Each column is added only if it is missing, so a partly set-up list
                            // gets completed. Every form column is created as required, with the
                            // form type as an integer and the XML as a multi-line note.
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldListId))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldListId, SPFieldType.Text, true);
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldWeb))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldWeb, SPFieldType.Text, true);
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldFormName))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldFormName, SPFieldType.Text, true);
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldFormType))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldFormType, SPFieldType.Integer, true);
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldXmlForm))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldXmlForm, SPFieldType.Note, true);
                            }
                            // Hidden keeps the list out of the site's normal list navigation.
                            spListBackupSettingsTemp.Hidden = true;
                            spListBackupSettingsTemp.Update();
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = true;
                        }
                    }
                }
            });
            return spListBackupSettingsTemp;
        }

        /// <summary>
        /// Adds a form record unless one with the same four keys already exists. Returns false for
        /// any null or empty string argument, for a duplicate, or when no list comes back, and
        /// returns true only after the new item is saved.
        /// </summary>
        internal static bool CreateNewRecordToSettings(string formName, string webUrl, string listId, int formType, string xmlform)
        {
            bool result = false;
            // The empty check runs before elevation, so rejected input never touches the list.
            if (String.IsNullOrEmpty(formName) || String.IsNullOrEmpty(listId) || String.IsNullOrEmpty(webUrl) || String.IsNullOrEmpty(xmlform))
                return false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    // AllowUnsafeUpdates lets item writes run during a GET request. It is set back
                    // to false on both the duplicate path and the success path.
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    // Builds a CAML filter of four Eq terms chained by nested And elements, since
                    // each And takes exactly two conditions. SecurityElement.Escape turns XML
                    // special characters into entities, so a form name "A&B" becomes "A&amp;B" and
                    // cannot break the query markup. The integer form type needs no escaping.
                    string formNameCAML = String.Concat(
                        "<Where><And><Eq><FieldRef Name=\"", "Title", "\" /><Value Type=\"Text\">", SecurityElement.Escape(formName), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldWeb, "\" /><Value Type=\"Text\">", SecurityElement.Escape(webUrl), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldListId, "\" /><Value Type=\"Text\">", SecurityElement.Escape(listId), "</Value></Eq>",
                        "<Eq><FieldRef Name=\"", LFDListUtilities.listFieldFormType, "\" /><Value Type=\"Integer\">", formType, "</Value></Eq>",
                        "</And></And></And></Where>");
                    SPQuery query = new SPQuery();
                    query.Query = formNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    // A match means the record already exists. This return leaves only the
                    // delegate, and the method then returns the false result.
                    if (listItems != null && listItems.Count > 0)
                    {
                        result = false;
                        list.ParentWeb.AllowUnsafeUpdates = false;
                        return;
                    }
                    SPListItem item = list.Items.Add();
                    item["Title"] = formName;
                    item[LFDListUtilities.listFieldListId] = listId;
                    item[LFDListUtilities.listFieldWeb] = webUrl;
                    item[LFDListUtilities.listFieldFormType] = formType;
                    item[LFDListUtilities.listFieldXmlForm] = xmlform;
                    item.Update();
                    list.ParentWeb.AllowUnsafeUpdates = false;
                    result = true;
                }
            });
            return result;
        }

        /// <summary>
        /// Replaces the XML of the item with the given id. An unknown id, or any failure in the
        /// lookup or save, is caught and reported as false.
        /// </summary>
        internal static bool SaveRecordToListById(int listItemID, string xmlData)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem = null;
                    try
                    {
                        listItem = list.GetItemById(listItemID);                        
                        listItem[LFDListUtilities.listFieldXmlForm] = xmlData;
                        listItem.Update();
                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                    finally
                    {
                        list.ParentWeb.AllowUnsafeUpdates = false;
                    }
                    list.ParentWeb.AllowUnsafeUpdates = false;
                }
            });
            return result;
        }

        /// <summary>
        /// Overwrites the XML of the first record that matches the four keys and returns true. When
        /// nothing matches, no record is created and the result is false; creating records is left
        /// to CreateNewRecordToSettings.
        /// </summary>
        internal static bool SaveRecordToList(string formName, string webUrl, string listId, int formType, string xmlData)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem=null;
                    // Same four-key filter as in CreateNewRecordToSettings, but here the arguments
                    // are not checked for empty values first.
                    string formNameCAML = String.Concat(
                        "<Where><And><Eq><FieldRef Name=\"", "Title", "\" /><Value Type=\"Text\">", SecurityElement.Escape(formName), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldWeb, "\" /><Value Type=\"Text\">", SecurityElement.Escape(webUrl), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldListId, "\" /><Value Type=\"Text\">", SecurityElement.Escape(listId), "</Value></Eq>",
                        "<Eq><FieldRef Name=\"", LFDListUtilities.listFieldFormType, "\" /><Value Type=\"Integer\">", formType, "</Value></Eq>",
                        "</And></And></And></Where>");
                    SPQuery query = new SPQuery();
                    query.Query = formNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    if (listItems != null && listItems.Count > 0)
                    {
                        // If several records share the keys, only the first one returned is
                        // updated.
                        listItem = listItems[0];
                    }
                    if (listItem != null)
                    {

                        listItem[LFDListUtilities.listFieldXmlForm] = xmlData;
                        listItem.Update();
                        result = true;
                    }
                    list.ParentWeb.AllowUnsafeUpdates = false;
                }
            });
            return result;
        }

        /// <summary>
        /// Deletes by item id. The lookup throws for an unknown id, so a missing item ends in the
        /// catch and returns false; true means the delete ran.
        /// </summary>
        internal static bool DeleteRecordFromListById(int listItemID)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    try
                    {
                        SPListItem listItem = list.GetItemById(listItemID);
                        if (listItem != null)
                            listItem.Delete();
                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                    finally
                    {
                        list.ParentWeb.AllowUnsafeUpdates = false;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Deletes the first record that matches the four keys and then updates the list. With no
        /// match nothing changes, and the result stays false.
        /// </summary>
        internal static bool DeleteRecordFromList(string formName, string webUrl, string listId, int formType)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem = null;
                    string formNameCAML = string.Concat(
                        "<Where><And><Eq><FieldRef Name=\"", "Title", "\" /><Value Type=\"Text\">", SecurityElement.Escape(formName), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldWeb, "\" /><Value Type=\"Text\">", SecurityElement.Escape(webUrl), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldListId, "\" /><Value Type=\"Text\">", SecurityElement.Escape(listId), "</Value></Eq>",
                        "<Eq><FieldRef Name=\"", LFDListUtilities.listFieldFormType, "\" /><Value Type=\"Integer\">", formType, "</Value></Eq>",
                        "</And></And></And></Where>");
                    SPQuery query = new SPQuery();
                    query.Query = formNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    if (listItems != null && listItems.Count > 0)
                    {
                        listItem = listItems[0];
                    }
                    if (listItem != null)
                    {
                        listItem.Delete();
                        list.Update();
                        result = true;
                    }
                    list.ParentWeb.AllowUnsafeUpdates = false;
                }
            });
            return result;
        }

        /// <summary>
        /// Inserts or updates the permission entry whose Title equals the list id. An existing
        /// entry gets its groups and users overwritten; otherwise a new entry is added. Null or
        /// empty groups and users are stored as empty strings, and other values are trimmed. The
        /// result is set to true only in the branch that adds a new item.
        /// </summary>
        internal static bool CreateNewPermissionSettings(string listId, string groups, string users)
        {
            bool result = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreatePermissionsListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    // Only Title is matched, so each list id is expected to have one entry. The
                    // first match is the one that gets updated.
                    string listNameCAML = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + SecurityElement.Escape(listId) + "</Value></Eq></Where>";
                    SPQuery query = new SPQuery();
                    query.Query = listNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    if (listItems != null && listItems.Count > 0)
                    {
                        SPListItem item = listItems[0];
                        if (!String.IsNullOrEmpty(groups))
                            item[LFDListUtilities.listFieldAllowedGroups] = groups.Trim();
                        else
                            item[LFDListUtilities.listFieldAllowedGroups] = string.Empty;
                        if (!String.IsNullOrEmpty(users))
                            item[LFDListUtilities.listFieldAllowedUsers] = users.Trim();
                        else
                            item[LFDListUtilities.listFieldAllowedUsers] = string.Empty;
                        item.Update();
                    }
                    else
                    {
                        SPListItem item = list.Items.Add();
                        item["Title"] = listId;
                        if (!String.IsNullOrEmpty(groups))
                            item[LFDListUtilities.listFieldAllowedGroups] = groups.Trim();
                        else
                            item[LFDListUtilities.listFieldAllowedGroups] = string.Empty;
                        if (!String.IsNullOrEmpty(users))
                            item[LFDListUtilities.listFieldAllowedUsers] = users.Trim();
                        else
                            item[LFDListUtilities.listFieldAllowedUsers] = string.Empty;
                        item.Update();
                        result = true;
                        list.ParentWeb.AllowUnsafeUpdates = false;
                    }                                        
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the first permission entry whose Title equals the escaped list id, or null when
        /// none matches or no list comes back.
        /// </summary>
        internal static SPListItem GetPermissionsConfigItemForList(string listId)
        {
            SPListItem result = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreatePermissionsListSettings();
                if (list != null)
                {
                    string listNameCAML = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + SecurityElement.Escape(listId) + "</Value></Eq></Where>";
                    SPQuery query = new SPQuery();
                    query.Query = listNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    if (listItems != null && listItems.Count > 0)
                    {
                        result = listItems[0];
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the permissions list, creating it on first use the same way CreateListSettings
        /// does. The indexer throws for a missing list, and the catch then creates the list, sets
        /// the display title of Title, adds the groups and users columns as optional multi-line
        /// notes, and hides the list.
        /// </summary>
        internal static SPList CreatePermissionsListSettings()
        {
            SPList spListBackupSettingsTemp = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The site and web stay open because the returned list is used through ParentWeb.
                SPSite site = new SPSite(SPContext.Current.Site.ID);
                {
                    SPWeb web = site.OpenWeb();
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            spListBackupSettingsTemp = web.Lists[listPermissionsNameString];
                        }
                        catch
                        {
                            web.Lists.Add(listPermissionsNameString, "Prirador Form Designer Permissions", SPListTemplateType.GenericList);
                            spListBackupSettingsTemp = web.Lists[listPermissionsNameString];
                            spListBackupSettingsTemp.Title = listPermissionsNameString;
                            SPField field = spListBackupSettingsTemp.Fields.GetFieldByInternalName("Title");
                            if (field.Title != LFDListUtilities.listFieldFormName)
                            {
                                field.Title = LFDListUtilities.listFieldListId;
                                field.Update();
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldAllowedGroups))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldAllowedGroups, SPFieldType.Note, false);
                            }
                            if (!spListBackupSettingsTemp.Fields.ContainsField(listFieldAllowedUsers))
                            {
                                spListBackupSettingsTemp.Fields.Add(listFieldAllowedUsers, SPFieldType.Note, false);
                            }
                            spListBackupSettingsTemp.Hidden = true;
                            spListBackupSettingsTemp.Update();
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = true;
                        }
                    }
                }
            });
            return spListBackupSettingsTemp;
        }

        /// <summary>
        /// Reads the XML of the item with the given id. There is no catch, so an unknown id or an
        /// XML field with no value throws to the caller; the finally only resets the flag.
        /// </summary>
        internal static string GetXmlConfigForList(int listId) 
        {
            string result = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem = null;
                    try
                    {
                        listItem = list.GetItemById(listId);
                        result = listItem[LFDListUtilities.listFieldXmlForm].ToString();
                    }
                    finally
                    {
                        list.ParentWeb.AllowUnsafeUpdates = false;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the XML of the first record that matches the four keys, or null when none
        /// matches. A match whose XML field has no value throws on ToString.
        /// </summary>
        internal static string GetXmlConfigForList(string formName, string webUrl, string listId, int formType)
        {
            string result = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem = null;
                    string formNameCAML = string.Concat(
                        "<Where><And><Eq><FieldRef Name=\"", "Title", "\" /><Value Type=\"Text\">", SecurityElement.Escape(formName), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldWeb, "\" /><Value Type=\"Text\">", SecurityElement.Escape(webUrl), "</Value></Eq>",
                        "<And><Eq><FieldRef Name=\"", LFDListUtilities.listFieldListId, "\" /><Value Type=\"Text\">", SecurityElement.Escape(listId), "</Value></Eq>",
                        "<Eq><FieldRef Name=\"", LFDListUtilities.listFieldFormType, "\" /><Value Type=\"Integer\">", formType, "</Value></Eq>",
                        "</And></And></And></Where>");
                    SPQuery query = new SPQuery();
                    query.Query = formNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    // When several records share the keys, only the first is read.
                    if (listItems != null && listItems.Count > 0)
                    {
                        listItem = listItems[0];
                        result = listItem[LFDListUtilities.listFieldXmlForm].ToString();
                    }
                    list.ParentWeb.AllowUnsafeUpdates = false;
                }
            });
            return result;
        }

        /// <summary>
        /// Loads the XML by item id in the same way as GetXmlConfigForList(int), then parses it. An
        /// empty XML string yields a null result instead of being parsed.
        /// </summary>
        internal static FormDocument LoadFormFromList(int listId) 
        {
            FormDocument result = null;
            string xml = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    SPListItem listItem = null;
                    try
                    {
                        listItem = list.GetItemById(listId);
                        xml = listItem[LFDListUtilities.listFieldXmlForm].ToString();
                    }
                    finally
                    {
                        list.ParentWeb.AllowUnsafeUpdates = false;
                    }
                }
            });
            // The parse runs after the elevated block has ended, so only the list access is
            // elevated.
            if (!String.IsNullOrEmpty(xml))
            {
                result = FormDocument.LoadFromString(xml);
            }
            return result;
        }

        /// <summary>
        /// Same as the id overload, but finds the record by the four keys through
        /// GetXmlConfigForList. No match or empty XML returns null.
        /// </summary>
        internal static FormDocument LoadFormFromList(string formName, string webUrl, string listId, int formType)
        {
            FormDocument result = null;
            string xml = LFDListUtilities.GetXmlConfigForList(formName, webUrl, listId, formType);
            if (!String.IsNullOrEmpty(xml))
            {
                result = FormDocument.LoadFromString(xml);
            }
            return result;
        }

        /// <summary>
        /// Returns every form record for one list id as a DataTable, whatever its web URL, form
        /// name or form type, or null when that list id has no records.
        /// </summary>
        internal static System.Data.DataTable GetConfigItemsForList(string listId)
        {
            System.Data.DataTable result = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = CreateListSettings();
                if (list != null)
                {
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    string formNameCAML = string.Concat("<Where><Eq><FieldRef Name=\"", LFDListUtilities.listFieldListId, "\" /><Value Type=\"Text\">", SecurityElement.Escape(listId), "</Value></Eq></Where>");
                    SPQuery query = new SPQuery();
                    query.Query = formNameCAML;
                    SPListItemCollection listItems = list.GetItems(query);
                    if (listItems != null && listItems.Count > 0)
                    {
                        // GetDataTable turns the matched items into rows, with their field values
                        // as columns.
                        result = listItems.GetDataTable();
                    }
                    list.ParentWeb.AllowUnsafeUpdates = false;
                }
            });

            return result;
        }
    }
}
