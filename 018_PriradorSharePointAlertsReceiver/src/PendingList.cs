/*
 * Keeps a SharePoint list of pending alert records in a web, one row per alert, list and item, and
 * adds, completes or removes those rows. CreatePendingList builds the list with its columns and
 * default view, and DeletePendingList removes it. InsertPendingAlert adds a row.
 * SaveItemUpdatedData and DeleteItemUpdatedData find rows with the same AlertID, ListID and ItemID
 * through one CAML query and act on the last row returned. Each instance method opens its own
 * SPSite and SPWeb from the alertSite URL under elevated privileges, and reaches the list through
 * GetList, which first adds the Confirmed column to a list that lacks it.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections.Specialized;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class PendingList
    {
        public const string AlertPendingListName = "Prirador Alert Pending List";
        public const string AlertPendingListViewName = "Alert Pending ListView";

        /// <summary>
        /// Display names of the columns; the internal names of columns with spaces encode the space
        /// as _x0020_, which is why the view and the CAML query use those forms instead.
        /// </summary>
        public const string AlertIDColumn = "AlertID";
        public const string AlertTypeColumn = "Alert Type";
        public const string OldValuesColumn = "Old Values";
        public const string NewValuesColumn = "New Values";
        public const string SchemaColumn = "Schema";
        public const string ListIDColumn = "ListID";
        public const string ItemIDColumn = "ItemID";
        public const string ConfirmedIDColumn = "Confirmed";

        public static void CreatePendingList(SPWeb web)
        {
            // Allows changes to the web even when the current request is a GET; it is reset after
            // the list and view are saved.
            web.AllowUnsafeUpdates = true;
            Guid listId = web.Lists.Add(AlertPendingListName, "", SPListTemplateType.GenericList);
            
            SPList pendingList = web.Lists[listId];

            // Each field has a fixed ID GUID and a SourceID set to the new list's ID, so the same
            // field IDs are used in every web where the list is created.
            pendingList.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"AlertID\" DisplayName=\"AlertID\" Required=\"TRUE\" Description=\"\" ID=\"{E4579FCC-A6DD-4e17-9937-D27281152BA5}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"AlertID\" ColName=\"float1\" RowOrdinal=\"0\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"Alert_x0020_Type\" DisplayName=\"Alert Type\" Required=\"TRUE\" Description=\"\" ID=\"{C138B2BC-3C0F-4fca-B976-9678819AFE78}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Alert_x0020_Type\" ColName=\"nvarchar3\" RowOrdinal=\"0\" Version=\"1\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Old_x0020_Values\" DisplayName=\"Old Values\" Required=\"TRUE\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{47EDBAC6-46D8-4e82-A302-363819672D50}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Old_x0020_Values\" ColName=\"ntext2\" RowOrdinal=\"0\" Version=\"1\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"New_x0020_Values\" DisplayName=\"New Values\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{836B62D1-DCBE-40d0-AE94-E91AEEE4C51A}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"New_x0020_Values\" ColName=\"ntext3\" RowOrdinal=\"0\" Version=\"1\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Schema\" DisplayName=\"Schema\" NumLines=\"5\" RichText=\"FALSE\" Description=\"\" ID=\"{F8AC9B77-6201-475a-B13C-0409C1874459}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Schema\" ColName=\"ntext4\" RowOrdinal=\"0\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"ListID\" DisplayName=\"ListID\" Description=\"\" ID=\"{C661FF8D-E0D7-49f4-87B6-12E74FEDCBC4}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"ListID\" ColName=\"nvarchar4\" RowOrdinal=\"0\" />");

            pendingList.Fields.AddFieldAsXml("<Field Type=\"Number\" Name=\"ItemID\" DisplayName=\"ItemID\" Description=\"\" ID=\"{B3301B1A-A89C-4ab9-B810-6893C6F467D4}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"ItemID\" ColName=\"float2\" RowOrdinal=\"0\" />");

            // Confirmed defaults to 1 (true), so rows added without setting it count as confirmed.
            pendingList.Fields.AddFieldAsXml("<Field Type=\"Boolean\" Name=\"Confirmed\" DisplayName=\"Confirmed\" ID=\"{896A8277-CAEB-459D-AA90-586380C51D46}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Confirmed\" ColName=\"bit4\" RowOrdinal=\"0\" Version=\"1\"><Default>1</Default> </Field>");
            // ItemID and Confirmed are left out of the view's columns even though the list stores
            // them.
            StringCollection viewFields = new StringCollection();
            viewFields.Add(AlertIDColumn);
            viewFields.Add("Alert_x0020_Type");
            viewFields.Add("Old_x0020_Values");
            viewFields.Add("New_x0020_Values");
            viewFields.Add(SchemaColumn);
            viewFields.Add(ListIDColumn);
            
            // Adds the view with no query (all rows), 100 rows per page, paging on, as the list's
            // default public HTML view.
            pendingList.Views.Add(AlertPendingListViewName, viewFields, string.Empty, 100, true, true, SPViewCollection.SPViewType.Html, false);

            pendingList.Update();

            web.AllowUnsafeUpdates = false;
            web.Update();
        }

        /// <summary>
        /// alertID must be a numeric string: Convert.ToInt32 throws FormatException on other text
        /// and gives 0 for null. alertSite is the URL used to open the site that holds the pending
        /// list.
        /// </summary>
        internal void InsertPendingAlert(string oldValues, string newValues, string schema, string alertID, Guid listID, int itemID, string alertType, string alertSite, bool confirmed)
        {
            // The SPSite is created inside the delegate so that it runs under the elevated
            // identity instead of the caller's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // AddItem goes through GetList, so the Confirmed column exists before it
                        // is set below.
                        SPListItem newItem = AddItem(alertSite, web);
                        newItem[PendingList.AlertIDColumn] = Convert.ToInt32(alertID);
						newItem[AlertTypeColumn] = alertType;
                        newItem[OldValuesColumn] = oldValues;
                        newItem[NewValuesColumn] = newValues;
                        newItem[SchemaColumn] = schema;
                        newItem[ListIDColumn] = listID;
                        newItem[ItemIDColumn] = itemID;
                        newItem[ConfirmedIDColumn] = confirmed;
                        newItem.Update();
                    }
                }

            });

        }

        /// <summary>
        /// Records the item's after-change XML on its pending row and marks it confirmed; a pending
        /// row for the same alert, list and item must already exist.
        /// </summary>
        public void SaveItemUpdatedData(string afterXml, string alertID, Guid listID, int itemID, string alertSite)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList pendingList = GetList(alertSite, web);
                        SPQuery pendingItemsQ = new SPQuery();
                        pendingItemsQ.Query = BuildPendingItemQuery(alertID, itemID, listID);
                        SPListItemCollection pendingItems = pendingList.GetItems(pendingItemsQ);
                        // The query has no ordering, so the last row in the returned order is
                        // taken; with no matching row the index Count - 1 is -1.
                        SPListItem updatePendingItem = pendingItems.GetItemById(pendingItems[pendingItems.Count - 1].ID);
                        updatePendingItem[NewValuesColumn] = afterXml;
                        // Setting Confirmed to true marks the pending row as having its new
                        // values.
                        updatePendingItem[ConfirmedIDColumn] = true;
                        updatePendingItem.Update();
                    }
                }
            });
        }

        /// <summary>
        /// Removes the last pending row that matches the alert, list and item, with the same lookup
        /// as SaveItemUpdatedData.
        /// </summary>
        public void DeleteItemUpdatedData(string alertID, Guid listID, int itemID, string alertSite)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(alertSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList pendingList = GetList(alertSite, web);
                        SPQuery pendingItemsQ = new SPQuery();
                        pendingItemsQ.Query = BuildPendingItemQuery(alertID, itemID, listID);
                        SPListItemCollection pendingItems = pendingList.GetItems(pendingItemsQ);
                        SPListItem updatePendingItem = pendingItems.GetItemById(pendingItems[pendingItems.Count - 1].ID);
                        updatePendingItem.Delete();
                        pendingList.Update();
                    }
                }
            });
            
        }


        /// <summary>
        /// Returns a new unsaved item; the caller sets its fields and calls Update to store it.
        /// </summary>
        private SPListItem AddItem(string alertSite, SPWeb web)
        {
            SPList pendingList = GetList(alertSite, web);
            return pendingList.Items.Add();
        }

        /// <summary>
        /// EnsureTablesStructure logs its own errors, so if the list is missing the title indexer
        /// on the next line throws instead.
        /// </summary>
        private SPList GetList(string alertSite, SPWeb web)
        {
            EnsureTablesStructure(web);
            SPList pendingList = web.Lists[PendingList.AlertPendingListName];
            return pendingList;
        }

        /// <summary>
        /// Builds a CAML filter that needs AlertID, ListID and ItemID all to match. For example,
        /// alertID "007", itemID 3 and a list GUID give Number value 7, the GUID's default
        /// hyphenated string as the Text value, and Number value 3.
        /// </summary>
        private string BuildPendingItemQuery(string alertID, int itemID, Guid listID)
        {
            return string.Format("<Where><And><And><Eq><FieldRef Name=\"AlertID\" /><Value Type=\"Number\">{0}</Value></Eq><Eq><FieldRef Name=\"ListID\" /><Value Type=\"Text\">{1}</Value></Eq></And><Eq><FieldRef Name=\"ItemID\" /><Value Type=\"Number\">{2}</Value></Eq></And></Where>", Convert.ToInt32(alertID).ToString(), listID.ToString(), itemID);
        }

        /// <summary>
        /// RecHelper.IsPendingListExists matches on the list title and returns false on any error,
        /// so this deletes only a list found by that title.
        /// </summary>
        public static void DeletePendingList(SPWeb web)
        {
            if (RecHelper.IsPendingListExists(web))
            {
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[PendingList.AlertPendingListName];
                list.Delete();
                web.AllowUnsafeUpdates = false;
                web.Update();
            }
        }

        /// <summary>
        /// Adds the Confirmed column, with the same field ID and default as CreatePendingList, to a
        /// pending list created without it. Any exception, such as a missing list, is logged and
        /// not rethrown.
        /// </summary>
        private static void EnsureTablesStructure(SPWeb web)
        {
            try
            {
                SPList list = web.Lists[PendingList.AlertPendingListName];
                if (!list.Fields.ContainsField(PendingList.ConfirmedIDColumn))
                {
                    Guid listId = list.ID;
                    web.AllowUnsafeUpdates = true;
                    list.Fields.AddFieldAsXml("<Field Type=\"Boolean\" Name=\"Confirmed\" DisplayName=\"Confirmed\" ID=\"{896A8277-CAEB-459D-AA90-586380C51D46}\" SourceID=\"" + listId.ToString() + "\" StaticName=\"Confirmed\" ColName=\"bit4\" RowOrdinal=\"0\" Version=\"1\"><Default>1</Default> </Field>");
                    list.Update();
                    web.AllowUnsafeUpdates = false;
                    web.Update();
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }
        }

    }
}
