/*
 * Reads and deletes pending alert entries held either in a SharePoint list or in a SQL table.
 * GetPendingItem and DeletePendingItem choose between the two by the parent web's
 * connection-string property: when that property is missing or empty they work on the list,
 * otherwise on a data context opened with the named connection string. GetPendingItem turns a
 * database row into an unsaved list item and stores the row's key in the item's Properties, and
 * DeletePendingItem reads that key back, so database deletes need items that came from
 * GetPendingItem.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Configuration;
using System.Web;

using Prirador.SharePoint.AlertWebPart.DAL;


namespace Prirador.SharePoint.AlertsReceivers
{
    public static class PendingListHelper
    {
        public static List<SPListItem> GetPendingItems(this SPList pendingList)
        {
            List<SPListItem> items = new List<SPListItem>();

            string connectionStringName = string.Empty;
            if (pendingList.ParentWeb.AllProperties.ContainsKey(Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName))
            {
                connectionStringName = pendingList.ParentWeb.AllProperties[Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName].ToString();
            }
            
                // Returns every item of the list, copied into a new List in one pass over the item
                // collection.
                return pendingList.Items.Cast<SPListItem>().ToList();
        }

        public static Microsoft.SharePoint.SPListItem GetPendingItem(this Microsoft.SharePoint.SPList pendingList, int id)
        {
            string connectionStringName = string.Empty;
            if (pendingList.ParentWeb.AllProperties.ContainsKey(Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName))
            {
                connectionStringName = pendingList.ParentWeb.AllProperties[Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName].ToString();
            }

            // With no connection string, id is a list item ID and the item comes straight from the
            // list; GetItemById throws when no item has that ID.
            if (string.IsNullOrEmpty(connectionStringName))
            {
                return pendingList.GetItemById(id);
            }

            using (PriradorAlertsDataDataContext context = new PriradorAlertsDataDataContext(System.Configuration.ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString))
            {
                // AddItem creates an in-memory item that is never saved here, because Update is
                // not called; it only carries the row's fields, and if no row has this id it is
                // returned with its fields unset.
                SPListItem listItem = pendingList.AddItem();

                PriradorPending item = context.PriradorPendings.FirstOrDefault(w => w.ID == id);

                if (item != null)
                {
                    listItem["AlertID"] = Convert.ToInt32(item.AlertID);
                    listItem["Alert Type"] = item.AlertType;
                    listItem["Old Values"] = item.OldValues;
                    listItem["New Values"] = item.NewValues;
                    listItem["Schema"] = item.Schema;
                    listItem["ListID"] = item.ListID;
                    listItem["ItemID"] = item.ItemID;
                    listItem[SPBuiltInFieldId.Modified] = item.DateCreated;
                    listItem["Confirmed"] = item.Confirmed;

                    // The database key is kept on the item because the unsaved item's own ID
                    // cannot locate the row; DeletePendingItem reads it under the same property
                    // name.
                    listItem.Properties.Add("IdDBPropName", item.ID);
                }


                return listItem;
            }
        }

        public static void DeletePendingItem(this SPList pendingList, SPListItem item)
        {
            string connectionStringName = string.Empty;
            if (pendingList.ParentWeb.AllProperties.ContainsKey(Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName))
            {
                connectionStringName = pendingList.ParentWeb.AllProperties[Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName].ToString();
            }

            if (string.IsNullOrEmpty(connectionStringName))
            {
                pendingList.Items.DeleteItemById(item.ID);
                return;
            }

            // Reads the key set by GetPendingItem; for an item without that property
            // Convert.ToInt32(null) gives 0, so the lookup below searches for ID 0.
            int dbId = Convert.ToInt32(item.Properties["IdDBPropName"]);

            using (PriradorAlertsDataDataContext context = new PriradorAlertsDataDataContext(System.Configuration.ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString))
            {
                PriradorPending pendingItem = context.PriradorPendings.FirstOrDefault(w => w.ID == dbId);

                // A missing row is skipped, so deleting the same item twice changes nothing and
                // raises no error.
                if (pendingItem != null)
                {
                    context.PriradorPendings.DeleteOnSubmit(pendingItem);
                    context.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Normalises HTML for comparison: decodes entities, drops the trailing semicolon after
        /// display:none and turns double quotes into single ones, so 'a="x"' and
        /// 'a=&amp;quot;x&amp;quot;' both become "a='x'".
        /// </summary>
        /// <summary>
        /// The name of the connection string that keeps the pending rows in SQL instead of the list: the
        /// alert site's web property (empty: the list). Written from its caller, PendingList.GetChangeSet.
        /// </summary>
        public static string GetListProvider(string alertSite)
        {
            string connectionStringName = string.Empty;
            // The delegate runs before RunWithElevatedPrivileges returns, so connectionStringName
            // is set by the time it is returned; the SPSite and SPWeb are opened inside it so they
            // carry the elevated identity, and both are disposed there.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(alertSite))
                using (SPWeb web = site.OpenWeb())
                    if (web.AllProperties.ContainsKey(Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName))
                        connectionStringName = web.AllProperties[Prirador.SharePoint.Alert.PriradorAlert.connectionStringPropName].ToString();
            });
            return connectionStringName;
        }

        /// <summary>
        /// Only the exact text display:none; loses its semicolon, so display: none; with a space is
        /// left as it is.
        /// </summary>
        public static string ToComparableHTML(this string str)
        {
            str = HttpUtility.HtmlDecode(str);
            str = str.Replace("display:none;", "display:none");
            str = str.Replace("\"", "'");
            return str;
        }
    }
}
