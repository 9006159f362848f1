/*
 * Records pending alert changes for SharePoint list items and later compares the stored before and
 * after snapshots of an item. Records live either in a SharePoint list on the alert site or in a
 * SQL table reached through a LINQ data context, chosen per call by whether a connection string
 * name is configured. AddPendingItem stores the old values, SaveItemUpdatedData writes the new
 * values with an appended ows__changed attribute and sets Confirmed, GetChangeSet re-diffs a
 * stored pair, and DeleteItemUpdatedData removes one record. GetChangedColumns rewrites typed
 * attribute values on both snapshots into one canonical text, so a value written in two formats is
 * not reported as changed. Each instance operation opens its own SPSite and SPWeb from the site
 * URL inside RunWithElevatedPrivileges and disposes them before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using System.Data;
using System.Xml;
using System.Collections;
using System.Configuration;
using System.Globalization;
using Prirador.SharePoint.Alert;
using Prirador.SharePoint.AlertWebPart.DAL;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Manager for pending list
    /// </summary>
    public class PendingList
    {
        /// <summary>
        /// Title given to the pending list when it is created, and the name of the view added to
        /// it.
        /// </summary>
        public const string AlertPendingListName = "Prirador Alert Pending List";
        public const string AlertPendingListViewName = "Alert Pending ListView";
        public const string IdDBPropName = "IdDBPropName";
        /// <summary>
        /// Column constants are display names and are used as SPListItem indexers; the XML field
        /// definitions and the view field list use the internal names, where a space is written as
        /// _x0020_, e.g. "Alert Type" becomes "Alert_x0020_Type".
        /// </summary>
        public const string AlertIDColumn = "AlertID";
        public const string AlertTypeColumn = "Alert Type";
        public const string OldValuesColumn = "Old Values";
        public const string NewValuesColumn = "New Values";
        public const string SchemaColumn = "Schema";
        public const string ListIDColumn = "ListID";
        public const string ItemIDColumn = "ItemID";
        public const string ConfirmedIDColumn = "Confirmed";

        /// <summary>
        /// Creates pending list
        /// </summary>
        /// <param name="web">web</param>
        /// <returns>pending list ID</returns>
        public static Guid CreatePendingList(SPWeb web)
        {
            // Any failure is traced and turns into Guid.Empty, so callers learn of a failure from
            // the return value rather than from an exception.
            try
            {
                web.AllowUnsafeUpdates = true;
                var listId = web.Lists.Add(AlertPendingListName, "", SPListTemplateType.GenericList);
                SPList list = web.Lists[listId];
                // Each column is added from a CAML field definition with a fixed field ID and with
                // SourceID set to the new list's ID. AlertID, Alert Type and Old Values are marked
                // Required.
                list.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"AlertID\" DisplayName=\"AlertID\" Required=\"TRUE\" Description=\"\" ID=\"{E4579FCC-A6DD-4e17-9937-D27281152BA5}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"AlertID\" ColName=\"float1\" RowOrdinal=\"0\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"Alert_x0020_Type\" DisplayName=\"Alert Type\" Required=\"TRUE\" Description=\"\" ID=\"{C138B2BC-3C0F-4fca-B976-9678819AFE78}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Alert_x0020_Type\" ColName=\"nvarchar3\" RowOrdinal=\"0\" Version=\"1\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Old_x0020_Values\" DisplayName=\"Old Values\" Required=\"TRUE\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{47EDBAC6-46D8-4e82-A302-363819672D50}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Old_x0020_Values\" ColName=\"ntext2\" RowOrdinal=\"0\" Version=\"1\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"New_x0020_Values\" DisplayName=\"New Values\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{836B62D1-DCBE-40d0-AE94-E91AEEE4C51A}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"New_x0020_Values\" ColName=\"ntext3\" RowOrdinal=\"0\" Version=\"1\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Schema\" DisplayName=\"Schema\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{F8AC9B77-6201-475a-B13C-0409C1874459}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Schema\" ColName=\"ntext4\" RowOrdinal=\"0\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"ListID\" DisplayName=\"ListID\" Description=\"\" ID=\"{C661FF8D-E0D7-49f4-87B6-12E74FEDCBC4}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"ListID\" ColName=\"nvarchar4\" RowOrdinal=\"0\" />");
                list.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"ItemID\" DisplayName=\"ItemID\" Description=\"\" ID=\"{B3301B1A-A89C-4ab9-B810-6893C6F467D4}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"ItemID\" ColName=\"float2\" RowOrdinal=\"0\" />");
                // Confirmed defaults to 1. EnsureConfirmedColumn adds the same definition to lists
                // created without it, so the two strings must stay identical.
                list.Fields.AddFieldAsXml("<Field Type=\"Boolean\" Name=\"Confirmed\" DisplayName=\"Confirmed\" ID=\"{896A8277-CAEB-459D-AA90-586380C51D46}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Confirmed\" ColName=\"bit4\" RowOrdinal=\"0\" Version=\"1\"><Default>1</Default> </Field>");

                // The view shows AlertID, Alert Type, Old Values, New Values, Schema and ListID.
                // ItemID and Confirmed are stored but not displayed.
                StringCollection viewFields = new StringCollection();
                viewFields.Add(AlertIDColumn);
                viewFields.Add("Alert_x0020_Type");
                viewFields.Add("Old_x0020_Values");
                viewFields.Add("New_x0020_Values");
                viewFields.Add(SchemaColumn);
                viewFields.Add(ListIDColumn);
                // Arguments give the view name, its fields, an empty query, a row limit of 100,
                // paging on, the view as the list's default, HTML type, and a public (not
                // personal) view.
                list.Views.Add(AlertPendingListViewName, viewFields, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);
                list.Update();
                web.AllowUnsafeUpdates = false;
                web.Update();
                return listId;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
                return Guid.Empty;
            }
        }


        /// <summary>
        /// Picks the storage from the web property named by PriradorAlert.connectionStringPropName.
        /// A missing or empty property means the SharePoint list. The other methods ask
        /// PendingListHelper.GetListProvider instead, so both lookups must agree for a record to be
        /// found again.
        /// </summary>
        internal void AddPendingItem(string oldValues, string newValues, string schema, string alertID, 
            Guid listID, int itemID, string alertType, string alertSite, bool confirmed)
        {
            // The SPSite is built inside the elevated delegate so that it and the SPWeb opened
            // from it carry the elevated identity.
            SPSecurity.RunWithElevatedPrivileges(delegate(){

                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {

                        string sqlConnection = string.Empty;

                        if (web.AllProperties.ContainsKey(PriradorAlert.connectionStringPropName))
                            sqlConnection = web.AllProperties[PriradorAlert.connectionStringPropName].ToString();

                        if (string.IsNullOrEmpty(sqlConnection))
                        {
                            // Requires the pending list to exist. GetPendingList returns null when
                            // it doesn't, and the item cannot be created.
                            SPListItem item = this.AddPendingListItem(alertSite, web);

                            // alertID must be a numeric string. Convert.ToInt32 throws on text
                            // such as "abc" and gives 0 for null.
                            item[AlertIDColumn] = Convert.ToInt32(alertID);
                            item[AlertTypeColumn] = alertType;
                            item[OldValuesColumn] = oldValues;
                            item[NewValuesColumn] = newValues;
                            item[SchemaColumn] = schema;
                            item[ListIDColumn] = listID;
                            item[ItemIDColumn] = itemID;
                            item[ConfirmedIDColumn] = confirmed;

                            // Nothing is written to the list until this Update. AlertID, Alert
                            // Type and Old Values are required columns, so they must be set first.
                            item.Update();
                        }
                        else
                        {
                            // запись в БД
                            using (PriradorAlertsDataDataContext db =
                            new PriradorAlertsDataDataContext(ConfigurationManager.ConnectionStrings[sqlConnection].ConnectionString))
                            {
                                // The web property holds the name of a configuration connection
                                // string, which is resolved through ConfigurationManager, not the
                                // connection string itself.
                                PriradorPending newData = new PriradorPending();

                                newData.AlertID = Convert.ToInt32(alertID);
                                newData.AlertType = alertType;
                                newData.OldValues = oldValues;
                                newData.NewValues = newValues;
                                newData.Schema = schema;
                                newData.ListID = listID.ToString();
                                newData.ItemID = itemID;
                                // DateCreated is the only ordering key NewestPending uses, so it
                                // decides which of several records for the same alert, list and
                                // item is treated as current.
                                newData.DateCreated = DateTime.Now;
                                newData.Confirmed = confirmed;

                                // InsertOnSubmit only queues the row; SubmitChanges performs the
                                // insert.
                                db.PriradorPendings.InsertOnSubmit(newData);
                                db.SubmitChanges();
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Приводит дату к UTC-формату
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        DateTime ToUtc(DateTime dt, SPWeb web)
        {
           // Treats dt as local time in the web's regional time zone, not the server's, and
           // converts it to UTC.
           return web.RegionalSettings.TimeZone.LocalTimeToUTC(dt);
        }

        /// <summary>
        /// Удаляет Id из начала строки
        /// </summary>
        /// <param name="input">Входная строка</param>
        /// <returns>Ровно строка</returns>
        string RemoveIdPrefix(string input) 
        {
            // Returns the second piece after splitting on '#' and ';' with empty pieces dropped,
            // e.g. "3;#some text" gives "some text". With fewer than two pieces, e.g. "abc", the
            // index lookup throws, and the catch returns the input unchanged. Null input also
            // lands in the catch and comes back as null.
            string result = null;

            try
            {
                result = input.Split(new char[] { '#', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                                .GetValue(1).ToString();
            }
            catch
            {
                result = input;
            }

            return result;
        }

        /// <summary>
        /// Удаление общих данных с учетом типов поля
        /// </summary>
        /// <param name="afterItemData">Данные нового айтема</param>
        /// <param name="beforeItemData">Данные старого айтема</param>
        /// <param name="fcoll">Поля SPList</param>
        /// <returns>Строковой массив с разницей</returns>
        string[] GetChangedColumns(string afterItemData, string beforeItemData, SPFieldCollection fcoll)
        {
            // Stays empty when either snapshot is null, empty or whitespace, so such a pair
            // reports no changes.
            string[] resultValues = new string[]{};

            if( !string.IsNullOrWhiteSpace(afterItemData) &&
                !string.IsNullOrWhiteSpace(beforeItemData))
            {
                // Each snapshot is expected to be a single XML element whose attributes are named
                // "ows_" plus a field's internal name. Malformed XML makes LoadXml throw, and that
                // is not caught here.
                XmlDocument oldSchemaXml = new XmlDocument();
                oldSchemaXml.LoadXml(beforeItemData);

                XmlElement columns = oldSchemaXml.DocumentElement;

                XmlDocument newSchemaXml = new XmlDocument();
                newSchemaXml.LoadXml(afterItemData);

                XmlElement newColumns = newSchemaXml.DocumentElement;

                string fieldInternalName = "";

                // For every field, the matching attribute on both snapshots is rewritten in place
                // to a canonical text. Only real value changes then survive the final comparison.
                for (int i = 0; i < fcoll.Count; i++)
                {
                    // Fields with no FieldValueType skip the typed rewrites below but still reach
                    // the Last_x0020_Modified / Created_x0020_Date check.
                    if (fcoll[i].FieldValueType != null)
                    {
                        fieldInternalName = fcoll[i].InternalName;

                        #region DateTimeFields

                        // Dates are parsed with the current culture, shifted from the site's time
                        // zone to UTC, and written in sortable form with a trailing Z. For
                        // example, 10:00 local on a UTC+3 site becomes "…T07:00:00Z" on both
                        // sides.
                        if (fcoll[i].FieldValueType.Name.Equals("DateTime"))
                        {
                            if (columns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                DateTime dt = Convert.ToDateTime(columns.Attributes["ows_" + fieldInternalName].Value);
                                dt = this.ToUtc(dt, fcoll.Web);

                                columns.Attributes["ows_" + fieldInternalName].Value = dt.ToString("s") + "Z";
                            }

                            if (newColumns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                DateTime newdt = Convert.ToDateTime(newColumns.Attributes["ows_" + fieldInternalName].Value);
                                newdt = this.ToUtc(newdt, fcoll.Web);

                                newColumns.Attributes["ows_" + fieldInternalName].Value = newdt.ToString("s") + "Z";
                            }
                        }

                        #endregion

                        #region IntFields

                        // Covers type names that start with "Int". Leading zeros and similar
                        // variants collapse, e.g. "007" becomes "7". A value such as "1.5", or one
                        // outside Int32 range, makes Convert.ToInt32 throw, and the exception
                        // leaves this method.
                        if (fcoll[i].FieldValueType.Name.StartsWith("Int"))
                        {
                            if (columns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                int it = Convert.ToInt32(columns.Attributes["ows_" + fieldInternalName].Value);

                                columns.Attributes["ows_" + fieldInternalName].Value = it.ToString();
                            }

                            if (newColumns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                int newit = Convert.ToInt32(newColumns.Attributes["ows_" + fieldInternalName].Value);

                                newColumns.Attributes["ows_" + fieldInternalName].Value = newit.ToString();
                            }
                        }

                        #endregion

                        #region DoubleFields

                        // Doubles are parsed and reprinted with invariant formatting, so both
                        // sides use the same representation.
                        if (fcoll[i].FieldValueType.Name.StartsWith("Double"))
                        {
                            // Example: "1.50" on one side and "1.5" on the other both become
                            // "1.5".
                            if (columns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                double db = Convert.ToDouble(columns.Attributes["ows_" + fieldInternalName].Value, CultureInfo.InvariantCulture);

                                columns.Attributes["ows_" + fieldInternalName].Value = db.ToString(CultureInfo.InvariantCulture);
                            }

                            if (newColumns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                double dbnew = Convert.ToDouble(newColumns.Attributes["ows_" + fieldInternalName].Value, CultureInfo.InvariantCulture);

                                newColumns.Attributes["ows_" + fieldInternalName].Value = dbnew.ToString(CultureInfo.InvariantCulture);
                            }
                        }

                        #endregion

                        #region BooleanFields

                        // "1" and "0" are mapped to "true" and "false" first. Any other text must
                        // be a value Convert.ToBoolean accepts, or it throws. The result is
                        // written as "True" or "False", so "1" and "True" compare equal.
                        if (fcoll[i].FieldValueType.Name.StartsWith("Boolean"))
                        {
                            if (columns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                string value = columns.Attributes["ows_" + fieldInternalName].Value;
                                bool b = Convert.ToBoolean(value == "1" ? "true" : value == "0" ? "false" : value);

                                columns.Attributes["ows_" + fieldInternalName].Value = b.ToString();
                            }

                            if (newColumns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                string valuenew = newColumns.Attributes["ows_" + fieldInternalName].Value;
                                bool bnew = Convert.ToBoolean(valuenew == "1" ? "true" : valuenew == "0" ? "false" : valuenew);

                                newColumns.Attributes["ows_" + fieldInternalName].Value = bnew.ToString();
                            }
                        }

                        #endregion

                        #region MultipleTextFields

                        // String-typed fields on both sides go through the same
                        // PendingListHelper.ToComparableHTML conversion, so the comparison sees
                        // one form of the text.
                        if (fcoll[i].FieldValueType.Name.StartsWith("String"))
                        {
                            if (newColumns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                newColumns.Attributes["ows_" + fieldInternalName].Value =
                                    PendingListHelper.ToComparableHTML(newColumns.Attributes["ows_" + fieldInternalName].Value);
                            }
                            if (columns.Attributes["ows_" + fieldInternalName] != null)
                            {
                                columns.Attributes["ows_" + fieldInternalName].Value =
                                    PendingListHelper.ToComparableHTML(columns.Attributes["ows_" + fieldInternalName].Value);
                            }
                        }

                        #endregion
                    }

                    // These two fields are matched by internal name regardless of type. Their
                    // values pass through RemoveIdPrefix before date parsing. Unlike the typed
                    // branches there is no null check, so both snapshots must carry these
                    // attributes or this block throws.
                    if (fcoll[i].InternalName == "Last_x0020_Modified" || fcoll[i].InternalName == "Created_x0020_Date")
                    {
                        fieldInternalName = fcoll[i].InternalName;

                        DateTime dt = Convert.ToDateTime(this.RemoveIdPrefix(columns.Attributes["ows_" + fieldInternalName].Value));
                        dt = this.ToUtc(dt, fcoll.Web);
                        columns.Attributes["ows_" + fieldInternalName].Value = dt.ToString("s") + "Z";
                        
                        DateTime newdt = Convert.ToDateTime(this.RemoveIdPrefix(newColumns.Attributes["ows_" + fieldInternalName].Value));
                        newdt = this.ToUtc(newdt, fcoll.Web);
                        newColumns.Attributes["ows_" + fieldInternalName].Value = newdt.ToString("s") + "Z";
                    }
                }

                // Определение атрибутов, которых нету в старом элементе
                IEnumerable<XmlAttribute> enumOldColumns = columns.Attributes.Cast<XmlAttribute>();

                // Выборка различий между старыми полями
                resultValues = (from i in newColumns.Attributes.Cast<XmlAttribute>()
                               where (enumOldColumns.FirstOrDefault(x => x.Name == i.Name) == null) ||
                                     (enumOldColumns.FirstOrDefault(x => x.Name == i.Name).Value.ToString() != i.Value.ToString())
                               select i.Name).ToArray<string>();
            }

            // Holds the names, with their "ows_" prefix, of new-side attributes that are missing
            // from the old side or whose normalized value differs. Attributes present only in the
            // old snapshot are not reported. Example: old ows_Title="A"; new ows_Title="B" and
            // ows_X="1"; result is ows_Title and ows_X.
            return resultValues;
        }

        /// <summary>
        /// Gets items that changed
        /// </summary>
        /// <param name="alertSite">alert site</param>
        /// <param name="alertID">alert id</param>
        /// <param name="listID">list id</param>
        /// <param name="itemID">item id</param>
        /// <param name="fields">list fields</param>
        /// <returns>Список различий</returns>
        public string[] GetChangeSet(string alertSite, string alertID, Guid listID, int itemID, SPFieldCollection fields)
        {
            // Remains empty when no matching record exists.
            string[] resultValues = new string[]{};
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // An empty provider name selects the SharePoint list; otherwise it names a
                        // configuration connection string.
                        string sqlConnection = PendingListHelper.GetListProvider(alertSite);

                        if (string.IsNullOrEmpty(sqlConnection))
                        {
                            // The pending list must exist here, since a null list cannot be
                            // queried.
                            SPList pendingList = this.GetPendingList(alertSite, web);

                            SPQuery query = new SPQuery();
                            query.Query = this.BuildItemQuery(alertID, itemID, listID); 

                            SPListItemCollection items = pendingList.GetItems(query);

                            if (items != null && items.Count > 0)
                            {
                                // The CAML query has no OrderBy, so the record used is whichever
                                // the list returns last. It is then loaded again by its ID.
                                SPListItem lastItem = items.GetItemById(items[items.Count - 1].ID);

                                string oldText = (lastItem[OldValuesColumn] ?? "").ToString();
                                string updatedText = (lastItem[NewValuesColumn] ?? "").ToString();

                                // The new snapshot is passed first and the old one second,
                                // matching GetChangedColumns' parameter order.
                                resultValues = this.GetChangedColumns(updatedText, oldText, fields);
                            }
                        }
                        else
                        {
                            using (PriradorAlertsDataDataContext db = new PriradorAlertsDataDataContext(ConfigurationManager.ConnectionStrings[sqlConnection].ConnectionString))
                            {
                                // In the database, the record with the latest DateCreated for this
                                // alert, list and item is used.
                                PriradorPending pItem = NewestPending(db, alertID, listID, itemID);

                                if (pItem != null)
                                {
                                    string oldText = (pItem.OldValues ?? "").ToString();
                                    string updatedText = (pItem.NewValues ?? "").ToString();

                                    resultValues = this.GetChangedColumns(updatedText, oldText, fields);
                                }
                            }
                        }
                    }
                }
            });

            // RunWithElevatedPrivileges runs the delegate before returning, so resultValues
            // already holds the delegate's assignment here.
            return resultValues;
        }

        /// <summary>
        /// Gets pending items
        /// </summary>
        /// <param name="alertSite">alert site</param>
        /// <param name="alertID">alert id</param>
        /// <param name="listID">list id</param>
        /// <returns>list item collection</returns>
        public List<SPListItem> GetPendingItems(string alertSite, string alertID, Guid listID)
        {
            // Reads only the SharePoint list, whatever provider is configured, and returns every
            // record of the alert for the list across all its items.
            List<SPListItem> result = new List<SPListItem>();

            SPSecurity.RunWithElevatedPrivileges(delegate(){
            
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList pendingList = this.GetPendingList(alertSite, web);

                        SPQuery query = new SPQuery();
                        // Filters by alert and list only, with no ItemID condition.
                        query.Query = this.BuildListQuery(alertID, listID);

                        result = pendingList.GetItems(query).Cast<SPListItem>().ToList();
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Save changes of updated item to list
        /// </summary>
        /// <param name="afterXml">Xml of updated item</param>
        /// <param name="alertID">alert id</param>
        /// <param name="listID">list id</param>
        /// <param name="itemID">item id</param>
        /// <param name="alertSite">alert site</param>
        /// <param name="fields">list fields</param>
        public void SaveItemUpdatedData(string afterXml, string alertID, Guid listID, int itemID, string alertSite, SPFieldCollection fields)
        {
            // Writes to the database when a SQL provider is configured, otherwise to the site list.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                // Same storage choice and record selection as GetChangeSet: the newest database
                // row, or the last list item the query returns.
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        string sqlConnection = PendingListHelper.GetListProvider(alertSite);

                        if (!string.IsNullOrEmpty(sqlConnection))
                        {
                            using (PriradorAlertsDataDataContext db = new PriradorAlertsDataDataContext(ConfigurationManager.ConnectionStrings[sqlConnection].ConnectionString))
                            {
                                PriradorPending pItem = NewestPending(db, alertID, listID, itemID);

                                if (pItem != null)
                                {
                                    string oldValues = (pItem.OldValues ?? "").ToString();
                                    // afterXml is cut at its last '/', which drops the closing
                                    // "/>" of a self-closing element, and an ows__changed
                                    // attribute is appended. For example, old <row ows_Title="A"
                                    // /> and afterXml <row ows_Title="B" /> give <row
                                    // ows_Title="B"  ows__changed="ows_Title" />. An afterXml with
                                    // no '/' makes Substring throw. Because the old snapshot lacks
                                    // ows__changed, a later GetChangeSet on this record also
                                    // reports ows__changed.
                                    pItem.NewValues =
                                        afterXml.Substring(0, afterXml.LastIndexOf('/')) +
                                        " ows__changed=\"" +
                                        string.Join("| ", this.GetChangedColumns(afterXml, oldValues, fields)) +
                                        "\" />";
                                    // Confirmed is set to true whenever new values are saved,
                                    // whatever it was at insert time.
                                    pItem.Confirmed = true;
                                    db.SubmitChanges();
                                }
                            }
                            // Returns here so that the SQL path never touches the SharePoint list.
                            return;
                        }

                        SPList pendingList = this.GetPendingList(alertSite, web);

                        SPQuery query = new SPQuery();
                        query.Query = this.BuildItemQuery(alertID, itemID, listID); 

                        SPListItemCollection items = pendingList.GetItems(query);

                        if (items != null && items.Count > 0)
                        {
                            // The diff uses afterXml as received, before ows__changed is appended,
                            // so that attribute is not compared in this call.
                            SPListItem lastItem = items.GetItemById(items[items.Count - 1].ID);

                            string oldText = (lastItem[OldValuesColumn] ?? "").ToString();
                            string newText =
                                afterXml.Substring(0, afterXml.LastIndexOf('/')) +
                                " ows__changed=\"" +
                                string.Join("| ", this.GetChangedColumns(afterXml, oldText, fields)) +
                                "\" />";

                            // The stored NewValues carries the appended ows__changed attribute,
                            // and Confirmed is set before the single Update that saves both.
                            lastItem[NewValuesColumn] = newText;
                            lastItem[ConfirmedIDColumn] = true;
                            lastItem.Update();
                        }

                    }
                }
            });
        }

        /// <summary>
        /// Delete updated data from pending list after updating list item
        /// </summary>
        /// <param name="alertID">alert id</param>
        /// <param name="listID">list id</param>
        /// <param name="itemID">item id</param>
        /// <param name="alertSite">alert site</param>
        public void DeleteItemUpdatedData(string alertID, Guid listID, int itemID, string alertSite)
        {
            // Removes only one record, the newest database row or the last list item returned;
            // other records for the same alert, list and item remain.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        string sqlConnection = PendingListHelper.GetListProvider(alertSite);

                        if (!string.IsNullOrEmpty(sqlConnection))
                        {
                            using (PriradorAlertsDataDataContext db = new PriradorAlertsDataDataContext(ConfigurationManager.ConnectionStrings[sqlConnection].ConnectionString))
                            {
                                PriradorPending pItem = NewestPending(db, alertID, listID, itemID);

                                if (pItem != null)
                                {
                                    db.PriradorPendings.DeleteOnSubmit(pItem);
                                    db.SubmitChanges();
                                }
                            }
                            return;
                        }

                        SPList pendingList = this.GetPendingList(alertSite, web);

                        SPQuery query = new SPQuery();
                        query.Query = this.BuildItemQuery(alertID, itemID, listID);

                        SPListItemCollection items = pendingList.GetItems(query);

                        if (items != null && items.Count > 0)
                        {
                            SPListItem item = items.GetItemById(items[items.Count - 1].ID);

                            // Deleting the item removes the record from the list directly; no
                            // separate Update is needed.
                            if (item != null)
                                item.Delete();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Adds list item to pending list
        /// </summary>
        /// <param name="url">web url</param>
        /// <param name="web">web</param>
        /// <returns>result of insert</returns>
        SPListItem AddPendingListItem(string url, SPWeb web)
        {
            // Items.Add only creates an unsaved item; the caller fills it and calls Update. If the
            // pending list is missing, GetPendingList returns null and the item cannot be created.
            return this.GetPendingList(url, web).Items.Add();
        }

        /// <summary>
        /// Gets pending list
        /// </summary>
        /// <param name="url">web url</param>
        /// <param name="web">web</param>
        /// <returns>pending list</returns>
        SPList GetPendingList(string url, SPWeb web)
        {
            // Runs on every lookup, so a list created without Confirmed gains that column before
            // it is read or written.
            EnsureConfirmedColumn(web);

            Guid listID;

            // RecHelper.IsPendingListExists supplies the list ID. When it reports no list, null is
            // returned and callers that use the result directly fail.
            if (!RecHelper.IsPendingListExists(web, out listID))
            {
                return null;
            }

            return web.Lists.GetList(listID, false);
        }

        /// <summary>
        /// Generate and format CAML
        /// </summary>
        /// <param name="alertID">alert id</param>
        /// <param name="itemID">item id</param>
        /// <param name="listGuid">list id</param>
        /// <returns>CAML</returns>
        string BuildItemQuery(string alertID, int itemID, Guid listGuid)
        {
            // Matches AlertID and ItemID as numbers and ListID as text against the Guid's default
            // string form. alertID is normalized through Convert.ToInt32, so "05" is queried as 5.
            // No OrderBy is given.
            return string.Format(
             @"<Where><And><And><Eq><FieldRef Name=""AlertID"" /><Value Type=""Number"">{0}</Value></Eq><Eq><FieldRef Name=""ListID"" /><Value Type=""Text"">{1}</Value></Eq></And><Eq><FieldRef Name=""ItemID"" /><Value Type=""Number"">{2}</Value></Eq></And></Where>"
          , Convert.ToInt32(alertID).ToString(), listGuid.ToString(), itemID);
        }

        /// <summary>
        /// Same filter as BuildItemQuery without the ItemID condition, so it matches every record
        /// of an alert in one list.
        /// </summary>
        string BuildListQuery(string alertID, Guid listGuid)
        {
            return string.Format(
            @"<Where><And><Eq><FieldRef Name=""AlertID"" /><Value Type=""Number"">{0}</Value></Eq><Eq><FieldRef Name=""ListID"" /><Value Type=""Text"">{1}</Value></Eq></And></Where>"
            , Convert.ToInt32(alertID).ToString(), listGuid.ToString());  
        }

        /// <summary>
        /// Deletes pending list
        /// </summary>
        /// <param name="web">web</param>
        public static void DeletePendingList(SPWeb web)
        {
            // Does nothing when RecHelper reports no pending list on the web.
            Guid listID;

            if (RecHelper.IsPendingListExists(web, out listID))
            {
                web.AllowUnsafeUpdates = true;
                web.Lists.GetList(listID, false).Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }

        /// <summary>
        /// Fix for 15.2.3
        /// Добавим колонку Confirmed если обновили WSP
        /// </summary>
        /// <param name="web"></param>
        static void EnsureConfirmedColumn(SPWeb web)
        {
            // Failures are traced and swallowed, so a lookup through GetPendingList goes on even
            // if the column could not be added.
            try
            {

                Guid listID;

                var pendingList = RecHelper.IsPendingListExists(web, out listID) ? web.Lists.GetList(listID, false) : null;

                // The column is added only when a pending list exists and has no field named
                // Confirmed, so repeated calls change nothing.
                if (pendingList != null && !pendingList.Fields.ContainsField(ConfirmedIDColumn))
                {
                    Guid pendingListGuid = pendingList.ID;

                    web.AllowUnsafeUpdates = true;
                    pendingList.Fields.AddFieldAsXml("<Field Type=\"Boolean\" Name=\"Confirmed\" DisplayName=\"Confirmed\" ID=\"{896A8277-CAEB-459D-AA90-586380C51D46}\" SourceID=\"" + pendingListGuid.ToString() + "\" StaticName=\"Confirmed\" ColName=\"bit4\" RowOrdinal=\"0\" Version=\"1\"><Default>1</Default> </Field>");
                    pendingList.Update();
                    web.AllowUnsafeUpdates = false;
                    web.Update();
                }

            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }
        }

        /// <summary>The newest database record of the alert, list and item, or null.</summary>
        private static PriradorPending NewestPending(PriradorAlertsDataDataContext db, string alertID, Guid listID, int itemID)
        {
            // Orders by DateCreated descending and takes the first match, or null. ListID is
            // compared as text against listID.ToString(), the same form AddPendingItem writes to
            // the table.
            return (from li in db.PriradorPendings
                    orderby li.DateCreated descending
                    where li.AlertID == Convert.ToInt32(alertID)
                    where li.ItemID == itemID
                    where li.ListID == listID.ToString()
                    select li).FirstOrDefault();
        }
    }
}
