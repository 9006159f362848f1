/*
 * Extension helpers over the SharePoint object model. They report a missing list as false instead
 * of throwing, return an empty value for a null field, and provide query, batch and update helpers
 * around list data. HasSchedulerFeature is what Feature1EventReceiver checks before it deletes the
 * shared timer job.
 */
using Microsoft.SharePoint;
using System;
using System.Text;
using Microsoft.SharePoint.WorkflowServices;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    internal static class SharePointExtensions
    {
        internal delegate void UnsafeUpdateAction();

        internal static bool ListExists(this SPWeb web, string listName)
        {
            try
            {
                // The lists indexer throws when no list matches, so the catch turns a missing list
                // into false. Every other exception is also reported as false.
                return web.Lists[listName] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool ListExistsById(this SPWeb web, Guid listID)
        {
            try
            {
                return web.Lists[listID] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static SPListItemCollection GetListItems(this SPList list, bool limitResults)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            // Discussion boards keep threads as folders, so the folders collection is returned,
            // and in this case the row limit is not applied.
            if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
                return list.Folders;

            // Recursive scope from the root folder includes items in every subfolder. With
            // limitResults set, at most MaxRowLimit (1000) rows come back.
            var listAllQuery = new SPQuery {ViewAttributes = "Scope=\"Recursive\"", Folder = list.RootFolder};

            if (limitResults)
                listAllQuery.RowLimit = (uint) SettingKeys.MaxRowLimit;

            return list.GetItems(listAllQuery);
        }

        internal static StringBuilder BuildDeleteBatch(SPList list)
        {
            StringBuilder strBatch = new StringBuilder();

            strBatch.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");

            // Each item becomes one Delete method with its ID put in place of {0}, so item 7 gives
            // a SetVar named ID holding 7. The loop covers every item in list.Items.
            string strBatchItem = "<Method><SetList Scope=\"Request\">" + list.ID + "</SetList>"
                                    + "<SetVar Name=\"ID\">{0}</SetVar>"
                                    + "<SetVar Name=\"Cmd\">Delete</SetVar></Method>";

            foreach (SPListItem item in list.Items)
            {
                strBatch.Append(string.Format(strBatchItem, item.ID.ToString()));
            }

            strBatch.Append("</Batch>");

            return strBatch;
        }

        internal static void RunWithUnsafeUpdates(this SPWeb web, UnsafeUpdateAction code)
        {
            ArgumentChecks.ThrowIfNull(web, "web");
            ArgumentChecks.ThrowIfNull(code, "code");

            // The prior setting is saved and restored in finally, so the web returns to its
            // earlier state even if the action throws.
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            try
            {
                code();
            }
            finally
            {
                web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        internal static Guid GetGuidField(this SPListItem item, string FieldName)
        {
            ArgumentChecks.ThrowIfNull(item, "Item");
            ArgumentChecks.ThrowIfNullOrEmpty(FieldName, "FieldName");
            // A null field yields Guid.Empty. A non-null value that is not GUID text makes the
            // Guid constructor throw FormatException.
            if (item[FieldName] != null)
                return new Guid(item[FieldName].ToString());
            return Guid.Empty;
        }

        internal static string GetStringField(this SPListItem item, string FieldName)
        {
            ArgumentChecks.ThrowIfNull(item, "Item");
            ArgumentChecks.ThrowIfNullOrEmpty(FieldName, "FieldName");
            if (item[FieldName] != null)
                return item[FieldName].ToString();
            return string.Empty;
        }

        internal static DateTime GetDateField(this SPListItem item, string FieldName)
        {
            ArgumentChecks.ThrowIfNull(item, "Item");
            ArgumentChecks.ThrowIfNullOrEmpty(FieldName, "FieldName");
            if (item[FieldName] != null)
                return ((DateTime)item[FieldName]);
            return default(DateTime);
        }

        internal static bool HasSchedulerFeature(this SPSite site)
        {
            // SPSite.Features holds only site-collection scoped features, so this returns true
            // only when the feature is active at that scope.
            var featGuid = new Guid("d13e233b-5a60-42a6-81d5-ffb9a9ab9e88");
            return site.Features[featGuid] != null;
        }
    }
}
