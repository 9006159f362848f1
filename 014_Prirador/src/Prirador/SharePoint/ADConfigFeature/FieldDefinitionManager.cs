/*
 * Manages a configuration list of profile field definitions grouped into field sets, plus a
 * separate list of field formats, for the site collection of the current SharePoint request. Rows
 * with an empty FieldSetUid form the default set, and every other distinct FieldSetUid is a named
 * set whose rows are copies of default rows. Adds and deletes made through the default set reach
 * every named set, and edits of any row reach every row sharing its Title and PropertyName.
 * Definition reads and the add, find, update and delete of field formats fill the fields of a
 * small private helper, run its method through SPSecurity.RunWithElevatedPrivileges, then read
 * results back from the same fields. A property bag entry under PersonCacheKey marks Person
 * fields, and GetFieldDefinitions shows it as an extra column.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Xsl;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// All members are static and read SPContext.Current, so they only work inside a SharePoint
    /// request.
    /// </summary>
    internal class FieldDefinitionManager
    {
        /// <summary>
        /// Static property !
        /// </summary>
        public static string PersonCacheKey = "personCache";
        /// <summary>
        /// Written into that extra column for every row without a stored entry, so a row whose
        /// entry exists but holds an empty string, as MarkPersonCache writes, can be told apart
        /// from one that was never marked.
        /// </summary>
        public static string EmptyValueMarker = "EmpyValue";

        /// <summary>
        /// AttachUnassignedFields - copies the default field set into a new field set
        /// </summary>
        internal static bool AttachUnassignedFields(string sNewFieldSetUid)
        {
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            // AllowUnsafeUpdates lets item writes go through without form digest validation during
            // this request; it is set back to false before returning.
            web.AllowUnsafeUpdates = true;
            // The config list holds one row per field per field set; all work below is skipped
            // when the helper gives back null.
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                //Check for name existing 
                string queryEx = @"<Where><Eq><FieldRef Name=""FieldSetUid"" /><Value Type=""Text"">" + SecurityElement.Escape(sNewFieldSetUid) + "</Value></Eq></Where>";
                // SecurityElement.Escape turns XML special characters into entities, so the id
                // cannot break the CAML markup it is pasted into.
                SPQuery qEx = new SPQuery();
                qEx.Query = queryEx;
                var coll = CoreProfileList.GetItems(qEx);
                // && binds tighter than ||, so the copy is refused either when rows already carry
                // this id or when the id equals the default set's name, which stands for rows with
                // no FieldSetUid.
                if (coll != null && coll.Count > 0 || sNewFieldSetUid == ADConfigResources.DefaultFieldsetName)
                {
                    return false;
                }
                // Default rows are those with no FieldSetUid value. Example: four default rows and
                // the id Sales give four new rows, each a copy with FieldSetUid set to Sales.
                string query = @"<Where><IsNull><FieldRef Name=""FieldSetUid"" /></IsNull></Where>";
                SPQuery q = new SPQuery();
                q.Query = query;
                var items = CoreProfileList.GetItems(q);
                foreach (SPListItem item in items)
                {
                    // Each copy is a new item; the source row is only read, so the default set
                    // stays as it was.
                    SPListItem newItem = CoreProfileList.Items.Add();
                    newItem["PropertyName"] = item["PropertyName"];
                    newItem["DisplayName"] = item["DisplayName"];
                    newItem["TabName"] = item["TabName"];
                    newItem["SortOrder"] = item["SortOrder"];
                    // This is the one column not copied from the source: it stamps the copy as
                    // belonging to the new set.
                    newItem["FieldSetUid"] = sNewFieldSetUid;
                    newItem["AllowView"] = item["AllowView"];
                    newItem["AllowEdit"] = item["AllowEdit"];
                    newItem["Title"] = item["Title"];
                    newItem["AllowSearch"] = item["AllowSearch"];
                    newItem["AllowEmptyValues"] = item["AllowEmptyValues"];
                    newItem["AllowMultipleValues"] = item["AllowMultipleValues"];
                    newItem["FieldFormat"] = item["FieldFormat"];
                    newItem["IsLookup"] = item["IsLookup"];
                    newItem["LookupValues"] = item["LookupValues"];
                    newItem["MaxValueLength"] = item["MaxValueLength"];

                    // Item.Update writes the row; the later CoreProfileList.Update only commits
                    // list-level settings.
                    newItem.Update();
                }

                CoreProfileList.Update();
            }
            web.AllowUnsafeUpdates = false;
            // True for any id that passed the check, including when the default set has no rows to
            // copy.
            return true;
        }

        /// <summary>
        /// DeleteFieldSet
        /// </summary>
        internal static bool DeleteFieldSet(string sFieldSetUid)
        {
            // Blank or whitespace ids are refused, since an empty FieldSetUid is how default rows
            // are recognised.
            if (string.IsNullOrEmpty(sFieldSetUid) || sFieldSetUid.Trim().Length == 0)
            {
                return false;
            }
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            web.AllowUnsafeUpdates = true;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                // Only rows whose FieldSetUid equals the id are matched; default rows have no
                // FieldSetUid, so with the rows this class writes the default set cannot be
                // removed here.
                string query = @"<Where><Eq><FieldRef Name=""FieldSetUid"" /><Value Type=""Text"">" + SecurityElement.Escape(sFieldSetUid) + "</Value></Eq></Where>";
                SPQuery q = new SPQuery();
                q.Query = query;
                var items = CoreProfileList.GetItems(q);
                if (items != null && items.Count > 0)
                {
                    // Counting down from the last index keeps the lower indices pointing at items
                    // not yet visited even if a deletion removes an entry from the collection.
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        items[i].Delete();
                    }
                    CoreProfileList.Update();
                    return true;
                }
            }
            // False means the list was unavailable or no row carried this id.
            return false;
        }

        /// <summary>
        /// GetFieldSetUids
        /// </summary>
        internal static DataTable GetFieldSetUids(bool bAllowAppendDefaultFieldSet)
        {
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            DataTable fieldSetTable = null;
            if (CoreProfileList != null)
            {
                // GetDataTable flattens every list row into a DataTable, so the whole config list
                // is read just to collect the set ids.
                DataTable sourceTable = CoreProfileList.Items.GetDataTable();
                DataView dv = new DataView(sourceTable);
                string[] cols = { "FieldSetUid" };
                // ToTable with distinct set to true keeps one row per FieldSetUid value. Example:
                // rows with FieldSetUid blank, A, A and B yield three rows: blank, A and B.
                fieldSetTable = dv.ToTable(true, cols);
                for (int i = fieldSetTable.Rows.Count - 1; i >= 0; i--)
                {
                    // A blank value stands for the default set; DBNull and an empty string both
                    // read as blank through ToString.
                    if (fieldSetTable.Rows[i]["FieldSetUid"].ToString().Trim().Length == 0)
                    {
                        if (!bAllowAppendDefaultFieldSet)
                        {
                            // Without the flag the default entry is dropped, so the example gives
                            // A and B; AddFieldDefinition relies on this to list only named sets.
                            fieldSetTable.Rows.RemoveAt(i);
                            fieldSetTable.AcceptChanges();
                        }
                        else
                        {
                            // With the flag the blank is renamed to the default set's name, so the
                            // example gives the default name, A and B.
                            fieldSetTable.Rows[i]["FieldSetUid"] = ADConfigResources.DefaultFieldsetName;
                            fieldSetTable.AcceptChanges();
                        }
                        // Only the first blank entry met while scanning from the end is handled.
                        break;
                    }
                }
                return fieldSetTable;
            }
            return null;
        }

        /// <summary>
        /// Puts an empty string under PersonCacheKey in the item's property bag, replacing any
        /// earlier value; nothing is stored until the caller runs Update on the item.
        /// </summary>
        internal static void MarkPersonCache(SPListItem item)
        {
            if (item.Properties.Contains(FieldDefinitionManager.PersonCacheKey))
            {
                item.Properties[FieldDefinitionManager.PersonCacheKey] = "";
            }
            else
            {
                item.Properties.Add(FieldDefinitionManager.PersonCacheKey, "");
            }
        }
        /// <summary>
        /// Removes the entry only when it is present, so an unmarked item is left as it is; like
        /// MarkPersonCache it needs a later Update on the item to be stored.
        /// </summary>
        internal static void ClearPersonCache(SPListItem item)
        {
            if (item.Properties.Contains(FieldDefinitionManager.PersonCacheKey))
            {
                item.Properties.Remove(FieldDefinitionManager.PersonCacheKey);
            }
        }

        /// <summary>
        /// Writes the person cache value of an item with elevated privileges
        /// </summary>
        internal static void SetPersonCacheElevated(int nUserProfileSPListItemInd, string sPC_CACHE)
        {
            // The id and value go into the helper's fields because the elevated call takes a
            // parameterless delegate; Write reads them back inside that call.
            PersonCacheWriter helper = new PersonCacheWriter();
            helper.ItemId = nUserProfileSPListItemInd;
            helper.CacheValue = sPC_CACHE;
            try
            {
                // Any exception from the elevated write is only traced, so the caller gets no sign
                // that the value was not stored.
                SPSecurity.RunWithElevatedPrivileges(helper.Write);
            }
            catch (Exception exc)
            {
                TraceHelper.TraceMessage(exc.ToString());
            }
        }


        /// <summary>
        /// AddFieldDefinition
        /// </summary>
        internal static bool AddFieldDefinition(string sFieldSet, string sPropertyName, string sDisplayName, string sTabName, int iSortOrder, bool bView, bool bSearch, bool bEdit, bool bAllowEmptyValues, bool bAllowMultipleValues, string sFieldFormat, int iMaxValueLength, bool bIsLookup, string sLookupValues, string sFieldType, int? iMinIntValue, int? iMaxIntValue, string sPersons, bool bDateOnly, bool bShowInPersonSharepoint)
        {
            // Stays false only when the config list cannot be obtained; every path through the
            // list branch ends with true.
            bool result = false;
            // Opens a web object of its own, which the using block disposes once all items are
            // written.
            using (SPWeb web = SPContext.Current.Site.OpenWeb())
            {
                SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
                
                web.AllowUnsafeUpdates = true;
                SPListItem propertyForEdit = null;
                if (CoreProfileList != null)
                {
                    // Adding to the default set also adds a copy to every named set, so all sets
                    // keep the same fields; adding to a named set touches only that set.
                    if (sFieldSet == ADConfigResources.DefaultFieldsetName)
                    {
                        string queryEx = @"<Where><And><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(sPropertyName) + "</Value></Eq><IsNull><FieldRef Name='FieldSetUid' /></IsNull></And></Where>";
                        SPQuery qEx = new SPQuery();
                        qEx.Query = queryEx;

                        var items = CoreProfileList.GetItems(qEx);

                        // The default row comes first; its FieldSetUid is written empty, which the
                        // IsNull queries elsewhere treat as the default set.
                        propertyForEdit = CoreProfileList.Items.Add();
                        propertyForEdit["Title"] = sDisplayName;
                        propertyForEdit["PropertyName"] = sPropertyName;
                        propertyForEdit["TabName"] = sTabName;
                        propertyForEdit["SortOrder"] = iSortOrder;
                        propertyForEdit["AllowEdit"] = bEdit;
                        propertyForEdit["AllowSearch"] = bSearch;
                        propertyForEdit["AllowView"] = bView;
                        propertyForEdit["FieldSetUid"] = String.Empty;
                        propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                        propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                        propertyForEdit["FieldFormat"] = sFieldFormat;
                        propertyForEdit["FieldType"] = sFieldType;
                        propertyForEdit["MinIntValue"] = iMinIntValue;
                        propertyForEdit["MaxIntValue"] = iMaxIntValue;
                        propertyForEdit["Persons"] = sPersons;
                        propertyForEdit["DateOnly"] = bDateOnly;
                        
                        propertyForEdit["IsLookup"] = bIsLookup;
                        // An empty lookup string is stored as a null column value rather than as
                        // empty text.
                        if (sLookupValues.Length > 0)
                        {
                            propertyForEdit["LookupValues"] = sLookupValues;
                        }
                        else
                        {
                            propertyForEdit["LookupValues"] = null;
                        }
                        // Zero or a negative length is stored as null; for example 50 is written
                        // as 50, while 0 clears the column.
                        if (iMaxValueLength > 0)
                        {
                            propertyForEdit["MaxValueLength"] = iMaxValueLength;
                        }
                        else
                        {
                            propertyForEdit["MaxValueLength"] = null;
                        }
                        // A field shown in the person view gets a property bag entry; otherwise a
                        // Person field has any entry removed, and fields of other types are left
                        // alone.
                        if (bShowInPersonSharepoint)
                        {
                            MarkPersonCache(propertyForEdit);
                        }
                        else
                        {
                            if (sFieldType == "Person")
                            {
                                ClearPersonCache(propertyForEdit);
                            }
                        }
                        // This Update stores the columns together with the property bag change
                        // made by MarkPersonCache or ClearPersonCache.
                        propertyForEdit.Update();

                        //Add the property to other profiles

                        var knownFieldSets = GetFieldSetUids(false);
                        // GetFieldSetUids(false) leaves out the default entry, so the loop runs
                        // once per named set. Example: with sets A and B present, one call creates
                        // three rows, for the default set, A and B.
                        foreach (DataRow row in knownFieldSets.Rows)
                        {
                            propertyForEdit = CoreProfileList.Items.Add();
                            propertyForEdit["Title"] = sDisplayName;
                            propertyForEdit["PropertyName"] = sPropertyName;
                            propertyForEdit["TabName"] = sTabName;
                            propertyForEdit["SortOrder"] = iSortOrder;
                            propertyForEdit["AllowEdit"] = bEdit;
                            propertyForEdit["AllowSearch"] = bSearch;
                            propertyForEdit["AllowView"] = bView;
                            // Each copy takes its set id from the distinct-id table, which is how
                            // the new field joins that set.
                            propertyForEdit["FieldSetUid"] = row["FieldSetUid"].ToString();
                            propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                            propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                            propertyForEdit["FieldFormat"] = sFieldFormat;
                            propertyForEdit["FieldType"] = sFieldType;
                            propertyForEdit["MinIntValue"] = iMinIntValue;
                            propertyForEdit["MaxIntValue"] = iMaxIntValue;
                            propertyForEdit["Persons"] = sPersons;
                            propertyForEdit["IsLookup"] = bIsLookup;
                            if (sLookupValues.Length > 0)
                            {
                                propertyForEdit["LookupValues"] = sLookupValues;
                            }
                            else
                            {
                                propertyForEdit["LookupValues"] = null;
                            }
                            if (iMaxValueLength > 0)
                            {
                                propertyForEdit["MaxValueLength"] = iMaxValueLength;
                            }
                            else
                            {
                                propertyForEdit["MaxValueLength"] = null;
                            }
                            if (bShowInPersonSharepoint)
                            {
                                MarkPersonCache(propertyForEdit);
                            }
                            else
                            {
                                if (sFieldType == "Person")
                                {
                                    ClearPersonCache(propertyForEdit);
                                }
                            }
                            propertyForEdit.Update();
                        }
                    }
                    else
                    {
                        // A named set receives a single row stamped with sFieldSet; the default
                        // set and other named sets do not see this field.
                        propertyForEdit = CoreProfileList.Items.Add();
                        propertyForEdit["Title"] = sDisplayName;
                        propertyForEdit["PropertyName"] = sPropertyName;
                        propertyForEdit["TabName"] = sTabName;
                        propertyForEdit["SortOrder"] = iSortOrder;
                        propertyForEdit["AllowEdit"] = bEdit;
                        propertyForEdit["AllowSearch"] = bSearch;
                        propertyForEdit["AllowView"] = bView;
                        propertyForEdit["FieldSetUid"] = sFieldSet;
                        propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                        propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                        propertyForEdit["FieldFormat"] = sFieldFormat;
                        propertyForEdit["FieldType"] = sFieldType;
                        propertyForEdit["MinIntValue"] = iMinIntValue;
                        propertyForEdit["MaxIntValue"] = iMaxIntValue;
                        propertyForEdit["Persons"] = sPersons;
                        propertyForEdit["IsLookup"] = bIsLookup;
                        if (sLookupValues.Length > 0)
                        {
                            propertyForEdit["LookupValues"] = sLookupValues;
                        }
                        else
                        {
                            propertyForEdit["LookupValues"] = null;
                        }
                        if (iMaxValueLength > 0)
                        {
                            propertyForEdit["MaxValueLength"] = iMaxValueLength;
                        }
                        else
                        {
                            propertyForEdit["MaxValueLength"] = null;
                        }
                        if (bShowInPersonSharepoint)
                        {
                            MarkPersonCache(propertyForEdit);
                        }
                        else
                        {
                            if (sFieldType == "Person")
                            {
                                ClearPersonCache(propertyForEdit);
                            }
                        }
                        propertyForEdit.Update();
                    }
                    // Reached on every path through the branch above, so the method returns true
                    // whenever the list exists.
                    web.AllowUnsafeUpdates = false;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// AddSimpleFieldDefinition
        /// </summary>
        internal static bool AddSimpleFieldDefinition(string sFieldSet, string sPropertyName, string sDisplayName, string sTabName, int iSortOrder, bool bView, bool bSearch, bool bEdit, bool bAllowEmptyValues, bool bAllowMultipleValues, string sFieldFormat, int iMaxValueLength, bool bIsLookup, string sLookupValues)
        {
            // Follows AddFieldDefinition, including the fan-out from the default set, but writes
            // only the text, flag, format, lookup and length columns; FieldType, the integer
            // bounds, Persons, DateOnly and the person cache entry are not touched.
            bool result = false;
            using (SPWeb web = SPContext.Current.Site.OpenWeb())
            {
                SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);

                web.AllowUnsafeUpdates = true;
                SPListItem propertyForEdit = null;
                if (CoreProfileList != null)
                {
                    // Default set: one row with an empty FieldSetUid plus one copy per named set.
                    if (sFieldSet == ADConfigResources.DefaultFieldsetName)
                    {
                        string queryEx = @"<Where><And><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(sPropertyName) + "</Value></Eq><IsNull><FieldRef Name='FieldSetUid' /></IsNull></And></Where>";
                        SPQuery qEx = new SPQuery();
                        qEx.Query = queryEx;

                        var items = CoreProfileList.GetItems(qEx);

                        propertyForEdit = CoreProfileList.Items.Add();
                        propertyForEdit["Title"] = sDisplayName;
                        propertyForEdit["PropertyName"] = sPropertyName;
                        propertyForEdit["TabName"] = sTabName;
                        propertyForEdit["SortOrder"] = iSortOrder;
                        propertyForEdit["AllowEdit"] = bEdit;
                        propertyForEdit["AllowSearch"] = bSearch;
                        propertyForEdit["AllowView"] = bView;
                        propertyForEdit["FieldSetUid"] = String.Empty;
                        propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                        propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                        propertyForEdit["FieldFormat"] = sFieldFormat;
                        propertyForEdit["IsLookup"] = bIsLookup;
                        // Empty lookup text and non-positive lengths are stored as null, the same
                        // normalisation AddFieldDefinition applies.
                        if (sLookupValues.Length > 0)
                        {
                            propertyForEdit["LookupValues"] = sLookupValues;
                        }
                        else
                        {
                            propertyForEdit["LookupValues"] = null;
                        }
                        if (iMaxValueLength > 0)
                        {
                            propertyForEdit["MaxValueLength"] = iMaxValueLength;
                        }
                        else
                        {
                            propertyForEdit["MaxValueLength"] = null;
                        }
                        propertyForEdit.Update();

                        //Add the property to other profiles

                        var knownFieldSets = GetFieldSetUids(false);
                        // One copy per named set; GetFieldSetUids(false) already excludes the
                        // default entry.
                        foreach (DataRow row in knownFieldSets.Rows)
                        {
                            propertyForEdit = CoreProfileList.Items.Add();
                            propertyForEdit["Title"] = sDisplayName;
                            propertyForEdit["PropertyName"] = sPropertyName;
                            propertyForEdit["TabName"] = sTabName;
                            propertyForEdit["SortOrder"] = iSortOrder;
                            propertyForEdit["AllowEdit"] = bEdit;
                            propertyForEdit["AllowSearch"] = bSearch;
                            propertyForEdit["AllowView"] = bView;
                            propertyForEdit["FieldSetUid"] = row["FieldSetUid"].ToString();
                            propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                            propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                            propertyForEdit["FieldFormat"] = sFieldFormat;
                            propertyForEdit["IsLookup"] = bIsLookup;
                            if (sLookupValues.Length > 0)
                            {
                                propertyForEdit["LookupValues"] = sLookupValues;
                            }
                            else
                            {
                                propertyForEdit["LookupValues"] = null;
                            }
                            if (iMaxValueLength > 0)
                            {
                                propertyForEdit["MaxValueLength"] = iMaxValueLength;
                            }
                            else
                            {
                                propertyForEdit["MaxValueLength"] = null;
                            }
                            propertyForEdit.Update();
                        }
                    }
                    else
                    {
                        // Named set only: one row, nothing copied to other sets.
                        propertyForEdit = CoreProfileList.Items.Add();
                        propertyForEdit["Title"] = sDisplayName;
                        propertyForEdit["PropertyName"] = sPropertyName;
                        propertyForEdit["TabName"] = sTabName;
                        propertyForEdit["SortOrder"] = iSortOrder;
                        propertyForEdit["AllowEdit"] = bEdit;
                        propertyForEdit["AllowSearch"] = bSearch;
                        propertyForEdit["AllowView"] = bView;
                        propertyForEdit["FieldSetUid"] = sFieldSet;
                        propertyForEdit["AllowEmptyValues"] = bAllowEmptyValues;
                        propertyForEdit["AllowMultipleValues"] = bAllowMultipleValues;
                        propertyForEdit["FieldFormat"] = sFieldFormat;
                        propertyForEdit["IsLookup"] = bIsLookup;
                        if (sLookupValues.Length > 0)
                        {
                            propertyForEdit["LookupValues"] = sLookupValues;
                        }
                        else
                        {
                            propertyForEdit["LookupValues"] = null;
                        }
                        if (iMaxValueLength > 0)
                        {
                            propertyForEdit["MaxValueLength"] = iMaxValueLength;
                        }
                        else
                        {
                            propertyForEdit["MaxValueLength"] = null;
                        }
                        propertyForEdit.Update();
                    }
                    web.AllowUnsafeUpdates = false;
                    // True whenever the config list exists, whichever branch ran.
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// UpdateFieldDefinition - Save item based on ID
        /// </summary>
        internal static bool UpdateFieldDefinition(int iID, string sPropertyName, string sTitle, string sTabName, int iSortOrder, bool bAllowEmptyValues, bool bAllowMultipleValues, string sFieldFormat,
            int iMaxValueLength, bool bIsLookup, string sLookupValues, string sFieldType, int? iMinIntValue, int? iMaxIntValue, string sPersons, bool bDateOnly, bool bShowInPersonSharepoint)
        {
            // Uses the RootWeb of the context site rather than a separately opened web.
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                SPListItem propertyForEdit = null;
                // The row chosen by id supplies the stored Title and PropertyName used for
                // matching; the new values come only from the parameters.
                propertyForEdit = CoreProfileList.Items.GetItemById(iID);
                if (propertyForEdit != null)
                {
                    web.AllowUnsafeUpdates = true;

                    // Matching on the stored Title and PropertyName, not on the set, finds the row
                    // itself and each copy in other sets. Example: editing the Phone row of set A
                    // also rewrites the default Phone row and set B's, when they share that Title
                    // and PropertyName.
                    string queryEx = @"<Where><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(propertyForEdit["Title"].ToString()) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(propertyForEdit["PropertyName"].ToString()) + "</Value></Eq></And></Where>";
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;
                    var items = CoreProfileList.GetItems(qEx);

                    if (items != null && items.Count > 0)
                    {
                        // AllowView, AllowSearch and AllowEdit are not written here, so each set
                        // keeps its own permission flags; UpdateFieldPermissions changes them one
                        // row at a time.
                        foreach (SPListItem item in items)
                        {
                            item["Title"] = sTitle;
                            item["PropertyName"] = sPropertyName;
                            item["TabName"] = sTabName;
                            item["SortOrder"] = iSortOrder;
                            item["AllowEmptyValues"] = bAllowEmptyValues;
                            item["AllowMultipleValues"] = bAllowMultipleValues;
                            item["FieldFormat"] = sFieldFormat;
                            item["FieldType"] = sFieldType;
                            item["MinIntValue"] = iMinIntValue;
                            item["MaxIntValue"] = iMaxIntValue;
                            item["Persons"] = sPersons;
                            item["DateOnly"] = bDateOnly;
                            item["IsLookup"] = bIsLookup;
                            // Empty lookup text and non-positive lengths become null, as on
                            // insert.
                            if (sLookupValues.Length > 0)
                            {
                                item["LookupValues"] = sLookupValues;
                            }
                            else
                            {
                                item["LookupValues"] = null;
                            }
                            if (iMaxValueLength > 0)
                            {
                                item["MaxValueLength"] = iMaxValueLength;
                            }
                            else
                            {
                                item["MaxValueLength"] = null;
                            }
                            // Person cache rule as on insert: marked when shown in the person
                            // view, removed from a Person field otherwise; item.Update below
                            // stores the property bag with the columns.
                            if (bShowInPersonSharepoint)
                            {
                                MarkPersonCache(item);
                            }
                            else
                            {
                                if (sFieldType == "Person")
                                {
                                    ClearPersonCache(item);
                                }
                            }
                            item.Update();

                        }
                    }
                    // Reached whenever the id resolved to an item, and the method then reports
                    // true.
                    CoreProfileList.Update();

                    web.AllowUnsafeUpdates = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// UpdateSimpleFieldDefinition
        /// </summary>
        internal static bool UpdateSimpleFieldDefinition(int iID, string sPropertyName, string sTitle, string sTabName, int iSortOrder, bool bAllowEmptyValues, bool bAllowMultipleValues, string sFieldFormat,
            int iMaxValueLength, bool bIsLookup, string sLookupValues)
        {
            // Same matching and rewrite as UpdateFieldDefinition, limited to the columns
            // AddSimpleFieldDefinition writes; FieldType, the bounds, Persons, DateOnly and the
            // person cache entry keep their stored values.
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                SPListItem propertyForEdit = null;
                propertyForEdit = CoreProfileList.Items.GetItemById(iID);
                if (propertyForEdit != null)
                {
                    web.AllowUnsafeUpdates = true;

                    // Matches the row and its copies in every set through the stored Title and
                    // PropertyName pair.
                    string queryEx = @"<Where><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(propertyForEdit["Title"].ToString()) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(propertyForEdit["PropertyName"].ToString()) + "</Value></Eq></And></Where>";
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;
                    var items = CoreProfileList.GetItems(qEx);

                    if (items != null && items.Count > 0)
                    {
                        foreach (SPListItem item in items)
                        {
                            item["Title"] = sTitle;
                            item["PropertyName"] = sPropertyName;
                            item["TabName"] = sTabName;
                            item["SortOrder"] = iSortOrder;
                            item["AllowEmptyValues"] = bAllowEmptyValues;
                            item["AllowMultipleValues"] = bAllowMultipleValues;
                            item["FieldFormat"] = sFieldFormat;
                            item["IsLookup"] = bIsLookup;
                            if (sLookupValues.Length > 0)
                            {
                                item["LookupValues"] = sLookupValues;
                            }
                            else
                            {
                                item["LookupValues"] = null;
                            }
                            if (iMaxValueLength > 0)
                            {
                                item["MaxValueLength"] = iMaxValueLength;
                            }
                            else
                            {
                                item["MaxValueLength"] = null;
                            }
                            item.Update();

                        }
                    }
                    CoreProfileList.Update();

                    web.AllowUnsafeUpdates = false;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// UpdateFieldPermissions
        /// </summary>
        internal static bool UpdateFieldPermissions(int iID, bool bView, bool bSearch, bool bEdit)
        {
            // Unlike the other update methods, this changes only the row with the given id, so
            // permissions can differ between the default set and each named set.
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                SPListItem propertyForEdit = null;
                propertyForEdit = CoreProfileList.Items.GetItemById(iID);
                if (propertyForEdit != null)
                {
                    propertyForEdit["AllowEdit"] = bEdit;
                    propertyForEdit["AllowSearch"] = bSearch;
                    propertyForEdit["AllowView"] = bView;
                    // The three flags are saved on this one item; no copy in another set is
                    // touched.
                    propertyForEdit.Update();
                    CoreProfileList.Update();
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Remove item if exists 
        /// </summary>
        internal static bool DeleteFieldDefinition(string sFieldSetUid, string sTitle, string sPropertyName)
        {
            // A field is identified by its Title and PropertyName pair within a set.
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                // Deleting from the default set removes the field from every set; deleting from a
                // named set removes only that set's row.
                if (sFieldSetUid == ADConfigResources.DefaultFieldsetName)
                {
                    /*
                     *  step1 - delete from Default
                     *  step2 - delete from others
                     */
                    //1: Step1
                    string queryEx = @"<Where><And><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(sTitle) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(sPropertyName) + "</Value></Eq></And><IsNull><FieldRef Name='FieldSetUid' /></IsNull></And></Where>";
                    // Selects default rows, those with no FieldSetUid, that carry the given pair.
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;

                    var items = CoreProfileList.GetItems(qEx);

                    if (items != null && items.Count > 0)
                    {
                        // Only the first default match is deleted.
                        items[0].Delete();
                        CoreProfileList.Update();
                    }
                    //2: Step 2
                    queryEx = @"<Where><And><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(sTitle) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(sPropertyName) + "</Value></Eq></And><IsNotNull><FieldRef Name='FieldSetUid' /></IsNotNull></And></Where>";
                     // The second query selects every row with the same pair that has a
                     // FieldSetUid, across all named sets.
                     qEx = new SPQuery();
                    qEx.Query = queryEx;

                     items = CoreProfileList.GetItems(qEx);

                    if (items != null && items.Count > 0)
                    {
                        for (int i = items.Count - 1; i >= 0; i--)
                        {
                            items[i].Delete();
                        }
                        CoreProfileList.Update();
                        // In the default branch true comes only from here, when copies in named
                        // sets were found and removed; with no copies the method reaches the final
                        // false even after step one ran.
                        return true;
                    }

                }
                else
                {

                    // All three values must match, so only the row of that named set is selected.
                    string queryEx = @"<Where><And><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(sTitle) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(sPropertyName) + "</Value></Eq></And><Eq><FieldRef Name='FieldSetUid' /><Value Type='Text'>" + SecurityElement.Escape(sFieldSetUid) + "</Value></Eq></And></Where>";
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;
                    var items = CoreProfileList.GetItems(qEx);

                    if (items != null && items.Count > 0)
                    {
                        // Only the first match in that set is removed.
                        items[0].Delete();
                        CoreProfileList.Update();
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Remove item if exists 
        /// </summary>
        internal static bool DeleteFieldById(int iID)
        {
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                // The id can point at a row of any set.
                SPListItem item = CoreProfileList.Items.GetItemById(iID);
                if (item != null)
                {
                    //3 delete in other place
                    if (item["FieldSetUid"] == null || string.IsNullOrEmpty(item["FieldSetUid"].ToString()))
                    {
                        // A default row, recognised by a null or empty FieldSetUid, takes its
                        // copies in every named set with it; a row of a named set is removed
                        // alone. The ?. operators avoid a NullReferenceException when Title or
                        // PropertyName is empty on the item.
                        string queryEx = @"<Where><And><And><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(item["Title"]?.ToString()) + "</Value></Eq><Eq><FieldRef Name='PropertyName' /><Value Type='Text'>" + SecurityElement.Escape(item["PropertyName"]?.ToString()) + "</Value></Eq></And><IsNotNull><FieldRef Name='FieldSetUid' /></IsNotNull></And></Where>";
                        SPQuery qEx = new SPQuery();
                        qEx.Query = queryEx;
                        var listCollection = CoreProfileList.GetItems(qEx);
                        if (listCollection != null && listCollection.Count > 0)
                        {
                            // Counting down keeps the lower indices valid while items are removed.
                            for (int i = listCollection.Count - 1; i >= 0; i--)
                            {
                                listCollection[i].Delete();
                            }
                        }
                    }
                    //1 delete default one
                    item.Delete();

                    //2 update list
                    CoreProfileList.Update();
                    // True whenever the id resolved, whether or not copies existed.
                    return true;

                }
            }
            return false;
        }
        /// <summary>
        /// GetFieldDefinitions
        /// </summary>
        internal static DataTable GetFieldDefinitions(string sFieldSetUid)
        {
            // The loader's fields carry the query in and the table and empty flag out, since the
            // elevated call takes no arguments and returns nothing.
            FieldDefinitionLoader helepr = new FieldDefinitionLoader();
            helepr.Results = null;
            helepr.CamlQuery = "";
            if (sFieldSetUid == ADConfigResources.DefaultFieldsetName)
            {
                // The default set is selected by a missing FieldSetUid.
                helepr.CamlQuery = @"<Where><IsNull><FieldRef Name=""FieldSetUid"" /></IsNull></Where>";
            }
            else
            {
                // A named set is selected by exact FieldSetUid equality.
                helepr.CamlQuery = @"<Where><Eq><FieldRef Name=""FieldSetUid"" /><Value Type=""Text"">" + SecurityElement.Escape(sFieldSetUid) + "</Value></Eq></Where>";
            }
            helepr.IsEmpty = false;
            // Load runs with elevated privileges, so definitions are read regardless of the
            // current user's rights on the config list.
            SPSecurity.RunWithElevatedPrivileges(helepr.Load);

            // Null, not an empty table, signals that the set has no rows.
            if (helepr.IsEmpty)
            {
                return null;
            }
            DataView dv = new DataView(helepr.Results);
            // Sorted by SortOrder, then Title; for example rows Fax with 2, Phone with 1 and Mail
            // with 1 come back as Mail, Phone, Fax.
            dv.Sort = "SortOrder, Title";
            // ToTable copies the rows in the view's order into a new table, which replaces the
            // loader's unsorted one.
            helepr.Results = dv.ToTable();
            return helepr.Results;
        }

        /// <summary>
        /// Tab names come from the choices defined on the TabName choice column, not from values
        /// used in rows, so a choice appears even when no field uses it; null when the list or a
        /// choice column of that name is missing.
        /// </summary>
        internal static StringCollection GetTabNames()
        {
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);
            if (CoreProfileList != null)
            {
                SPFieldChoice choiceField = CoreProfileList.Fields.GetField("TabName") as SPFieldChoice;
                if (choiceField != null)
                {
                    // The choices are copied into a new collection, so changes by the caller do
                    // not reach the field object.
                    StringCollection tabs = new StringCollection(); tabs.AddRange(choiceField.Choices.ToArray()); return tabs;
                }
            }
            return null;
        }

        /// <summary>
        /// Get all field formats
        /// </summary>
        internal static DataTable GetFieldListTable(bool bAllowAppendNONE)
        {
            // Reads the field format list; the caller gets null only when that list cannot be
            // obtained.
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.RootWeb;
            SPList spS = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(web);
            DataTable spDataTable = null;
            if (spS != null)
            {
                // GetDataTable returns null for a list with no items, which the else branch
                // covers.
                spDataTable = spS.Items.GetDataTable();
                if (spDataTable != null)
                {
                    // delete rows with empy key
                    for (int i = spDataTable.Rows.Count - 1; i >= 0; i--)
                    {
                        // Rows with a blank Title are dropped, scanning from the end so a removal
                        // does not skip the next row.
                        if (spDataTable.Rows[i]["Title"].ToString().Trim().Length == 0)
                        {
                            spDataTable.Rows.RemoveAt(i);
                            spDataTable.AcceptChanges();
                        }
                    }
                }
                else
                {
                    //create empty table with needed cols
                    spDataTable = new DataTable();
                    // The same four columns list rows supply, so callers can bind to the table
                    // whether or not any format exists.
                    spDataTable.Columns.Add("ID", typeof(int));
                    spDataTable.Columns.Add("Title", typeof(string));
                    spDataTable.Columns.Add("FieldFormatComment", typeof(string));
                    spDataTable.Columns.Add("FieldFormatRegEx", typeof(string));
                }

                // With the flag a None row with ID 0 is put first as an entry meaning no format;
                // AddFieldFormat refuses that title, so no real format can share it.
                if (bAllowAppendNONE)
                {
                    DataRow newRow = spDataTable.NewRow();
                    newRow["ID"] = 0;
                    newRow["Title"] = ADConfigResources.None;
                    newRow["FieldFormatComment"] = "";
                    newRow["FieldFormatRegEx"] = "";
                    spDataTable.Rows.InsertAt(newRow, 0);
                    // AcceptChanges marks the inserted row as unchanged, so the table holds no
                    // pending edits.
                    spDataTable.AcceptChanges();
                }


                return spDataTable;
            }
            return null;
        }
        /// <summary>
        /// Add new field format
        /// </summary>
        internal static bool AddFieldFormat(string sName, string sComment, string sRegExp)
        {
            // Fields are filled before the elevated call because Create takes no arguments;
            // Created is read back as the result.
            var elev = new FieldFormatCreator();
            elev.FormatTitle = sName;
            elev.FormatComment = sComment;
            elev.FormatRegEx = sRegExp;
            // Create assigns Web and FormatList again from its own elevated site object.
            elev.Web = SPContext.Current.Site.RootWeb;
            elev.FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(elev.Web);
            elev.Created = false;
            // The None title is kept for the placeholder row GetFieldListTable can add, so it is
            // rejected before any list access.
            if (elev.FormatTitle == ADConfigResources.None)
            {
                return false;
            }
           
            
            // Create leaves Created false when a format with the same title already exists.
            SPSecurity.RunWithElevatedPrivileges(elev.Create);
            return elev.Created;
        }
        /// <summary>
        /// FindFieldFormat
        /// </summary>
        internal static SPListItem FindFieldFormat(string sName)
        {
            var elev = new FieldFormatFinder();
            elev.SearchTitle = sName;
            // A null or empty name returns null without querying the list.
            if (string.IsNullOrEmpty(elev.SearchTitle))
            {
                return null;
            }            
            elev.Found = null;
            SPWeb web = SPContext.Current.Site.RootWeb;
            elev.FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(web);
            SPSecurity.RunWithElevatedPrivileges(elev.Find);
            // Null when no format has that title; otherwise the first match.
            return elev.Found;
        }

        /// <summary>
        /// UpdateFieldFormat
        /// </summary>
        internal static bool UpdateFieldFormat(int nId, string sName, string sComment, string sRegExp)
        {
            // Only comment and regular expression reach the updater, so the format's Title stays
            // as stored.
            var elev = new FieldFormatUpdater();
            elev.ItemId = nId;
            elev.FormatComment = sComment;
            elev.FormatRegEx = sRegExp;
            elev.Web = SPContext.Current.Site.RootWeb;
            elev.FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(elev.Web);
            elev.Updated = false;
            // Apply sets Updated to true only when the id resolves to an item.
            SPSecurity.RunWithElevatedPrivileges(elev.Apply);
            return elev.Updated;
        }
        /// <summary>
        /// DeleteFieldFormat
        /// </summary>
        internal static void DeleteFieldFormat(int nId)
        {
            // Returns nothing, so the caller cannot tell whether an item was deleted.
            var elev = new FieldFormatDeleter();
            elev.ItemId = nId;
            elev.Web = SPContext.Current.Site.RootWeb;
            elev.FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(elev.Web);
            // Delete2 runs elevated and removes the item with this id from the field format list.
            SPSecurity.RunWithElevatedPrivileges(elev.Delete2);
        }

        /// <summary>
        /// Elevated code
        /// </summary>
        private sealed class FieldDefinitionLoader
        {
            /// <summary>
            /// CAML Where clause set by GetFieldDefinitions before Load runs.
            /// </summary>
            public string CamlQuery;
            /// <summary>
            /// Filled by Load with the matching rows plus the PersonCacheKey column;
            /// GetFieldDefinitions later replaces it with a sorted copy.
            /// </summary>
            public DataTable Results;
            /// <summary>
            /// Set to true by Load when no rows match; the caller resets it to false first.
            /// </summary>
            public bool IsEmpty;

            /// <summary>
            /// Just get information
            /// </summary>
            internal void Load()
            {
                // A new SPSite opened from the context site's id inside the elevated call carries
                // the elevated account's rights; the using blocks dispose both objects.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList CoreProfileList = ActiveDirectoryConfigSetup.GetOrCreateConfigList(web);

                        SPQuery q = new SPQuery();
                        q.Query = CamlQuery;
                        var items = CoreProfileList.GetItems(q);
                        // The items collection is kept for reading property bags below, since the
                        // DataTable holds only column values.
                        Results = items.GetDataTable();
                        
                        // An empty result stops here, and the caller then returns null instead of
                        // a table.
                        if (Results == null || Results.Rows.Count == 0)
                        {
                            IsEmpty = true;
                            return;
                        }
                        // Added as an extra column; every row starts with EmptyValueMarker and
                        // only Person rows with a stored entry replace it.
                        Results.Columns.Add(FieldDefinitionManager.PersonCacheKey);
                        foreach (DataRow row in Results.Rows)
                        {
                            row[FieldDefinitionManager.PersonCacheKey] = FieldDefinitionManager.EmptyValueMarker;

                            // A set flag is expected to read as the text 1; any other text, blank
                            // included, becomes No. The six flag columns below are converted the
                            // same way, so the table holds display text rather than booleans.
                            if (row["AllowView"].ToString() == "1")
                            {
                                row["AllowView"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["AllowView"] = ADConfigResources.No;
                            }

                            if (row["AllowEdit"].ToString() == "1")
                            {
                                row["AllowEdit"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["AllowEdit"] = ADConfigResources.No;
                            }

                            if (row["AllowSearch"].ToString() == "1")
                            {
                                row["AllowSearch"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["AllowSearch"] = ADConfigResources.No;
                            }

                            if (row["AllowEmptyValues"].ToString() == "1")
                            {
                                row["AllowEmptyValues"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["AllowEmptyValues"] = ADConfigResources.No;
                            }

                            if (row["AllowMultipleValues"].ToString() == "1")
                            {
                                row["AllowMultipleValues"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["AllowMultipleValues"] = ADConfigResources.No;
                            }

                            if (row["IsLookup"].ToString() == "1")
                            {
                                row["IsLookup"] = ADConfigResources.Yes;
                            }
                            else
                            {
                                row["IsLookup"] = ADConfigResources.No;
                            }
                            // Only Person fields look up their list item to read the property bag
                            // entry.
                            if (row["FieldType"].ToString() == "Person")
                            {
                                // ID is parsed from its text form to compare with SPListItem.ID;
                                // FirstOrDefault scans the whole collection for each Person row.
                                var nPropId = int.Parse(row["ID"].ToString());
                                var item =  
                                    items
                                    .Cast<SPListItem>().FirstOrDefault(x => x.ID == nPropId);
                                if (item != null)
                                {
                                    // Any present entry, even the empty string MarkPersonCache
                                    // writes, replaces the marker. Example: a marked row 12 gets
                                    // an empty string, while an unmarked row 13 keeps
                                    // EmptyValueMarker.
                                    if (item.Properties.Contains(FieldDefinitionManager.PersonCacheKey))
                                    {
                                        row[FieldDefinitionManager.PersonCacheKey] =
                                            item.Properties[FieldDefinitionManager.PersonCacheKey];
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delegate of AddFieldFormat's elevated call; the fields carry the new format in and
        /// Created out.
        /// </summary>
        private sealed class FieldFormatCreator
        {
            public SPList FormatList;
            public SPWeb Web;
            public string FormatTitle;
            public bool Created;
            public string FormatComment;
            public string FormatRegEx;

            internal void Create()
            {
                // The site is reopened by id so the elevated account's rights apply to the list
                // access below.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                Web = site.RootWeb;
                FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(Web);
                if (FormatList != null)
                {
                    Web.AllowUnsafeUpdates = true;

                    // Titles act as unique keys: an existing format with the same title stops
                    // creation and leaves Created false.
                    string queryEx = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(FormatTitle) + "</Value></Eq></Where>";
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;


                    var items = FormatList.GetItems(qEx);
                    if (items != null && items.Count > 0)
                    {
                        Created = false;
                        Web.AllowUnsafeUpdates = false;
                        return;
                    }


                    // The new item gets the three text columns; SharePoint assigns its ID when
                    // Update saves it.
                    SPListItem cItem = FormatList.Items.Add();
                    cItem["Title"] = FormatTitle;
                    cItem["FieldFormatComment"] = FormatComment;
                    cItem["FieldFormatRegEx"] = FormatRegEx;
                    cItem.Update();
                    Web.AllowUnsafeUpdates = false;
                    // Created becomes true only after the item is saved.
                    Created = true;
                }
                }
            }
        }
        /// <summary>
        /// Delegate of FindFieldFormat; SearchTitle goes in and Found comes out.
        /// </summary>
        private sealed class FieldFormatFinder
        {
            public SPList FormatList;
            public string SearchTitle;
            public SPListItem Found;

            internal void Find()
            {
                // A null list leaves Found at null.
                if (FormatList != null)
                {
                    string queryEx = @"<Where><Eq><FieldRef Name=""Title"" /><Value Type=""Text"">" + SecurityElement.Escape(SearchTitle) + "</Value></Eq></Where>";
                    SPQuery qEx = new SPQuery();
                    qEx.Query = queryEx;


                    var items = FormatList.GetItems(qEx);
                    if (items != null && items.Count > 0)
                    {
                        // Only the first item with that title is returned.
                        Found = items[0];
                    }
                }
            }


        }
        /// <summary>
        /// Delegate of UpdateFieldFormat; it rewrites the comment and regular expression of one
        /// item chosen by id.
        /// </summary>
        private sealed class FieldFormatUpdater
        {

            public SPList FormatList;
            public SPWeb Web;
            public int ItemId;
            public string FormatComment;
            public string FormatRegEx;
            public bool Updated;

            internal void Apply()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                Web = site.RootWeb;
                FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(Web);
                if (FormatList != null)
                {
                    Web.AllowUnsafeUpdates = true;

                    // The row is looked up by its list item id.
                    SPListItem item = FormatList.Items.GetItemById(ItemId);
                    if (item != null)
                    {
                        item["FieldFormatComment"] = FormatComment;
                        item["FieldFormatRegEx"] = FormatRegEx;
                        item.Update();

                        Updated = true;
                    }
                    // AllowUnsafeUpdates is turned back off whether or not an item was found.
                    Web.AllowUnsafeUpdates = false;
                }
                }
            }


        }
        /// <summary>
        /// Delegate of DeleteFieldFormat; ItemId selects the format to remove.
        /// </summary>
        private sealed class FieldFormatDeleter
        {
            public SPList FormatList;
            public SPWeb Web;
            public int ItemId;
            internal void Delete2()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                Web = site.RootWeb;
                FormatList = ActiveDirectoryConfigSetup.GetOrCreateFieldTypesList(Web);
                if (FormatList != null)
                {
                    Web.AllowUnsafeUpdates = true;

                    SPListItem item = FormatList.Items.GetItemById(ItemId);
                    if (item != null)
                    {
                        // The item is deleted directly; FormatList.Update then saves list-level
                        // state.
                        item.Delete();
                        FormatList.Update();
                    }
                    Web.AllowUnsafeUpdates = false;
                }
                }
            }


        }
           
        /// <summary>
        /// Delegate of SetPersonCacheElevated; ItemId selects the config list row and CacheValue is
        /// stored under PersonCacheKey.
        /// </summary>
        private sealed class PersonCacheWriter
        {
            public int ItemId;
            public string CacheValue;

            internal void Write()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb rweb = site.OpenWeb())
                    {
                        // AllowUnsafeUpdates on this web lets the item write go through without
                        // form digest validation.
                        rweb.AllowUnsafeUpdates = true;
                        SPListItem item = ActiveDirectoryConfigSetup.GetOrCreateConfigList(rweb).GetItemById(ItemId);
                        if (item != null)
                        {
                            // Overwrites an existing entry or adds one, the same choice
                            // MarkPersonCache makes, but with the given value instead of an empty
                            // string.
                            if (item.Properties.Contains(FieldDefinitionManager.PersonCacheKey))
                            {
                                item.Properties[FieldDefinitionManager.PersonCacheKey] = CacheValue;
                            }
                            else
                            {
                                item.Properties.Add(FieldDefinitionManager.PersonCacheKey, CacheValue);
                            }
                            // Unlike MarkPersonCache, this saves the item itself, so the entry is
                            // stored at once.
                            item.Update();
                        }
                    }
                }
            }
        }
    }
}
