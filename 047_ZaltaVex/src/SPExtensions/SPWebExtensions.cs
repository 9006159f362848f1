/*
 * Extension helpers for SharePoint lists: check whether a list exists by title or ID, fetch a
 * list's items including those inside folders, and build an XML batch that deletes each item of a
 * list.
 */
using System;
using Microsoft.SharePoint;
using System.Text;
using Prirador.SharePoint.WorkflowScheduler.Helpers;



namespace SPExtensions
{
    public static class SPWebExtensions
    {
        public static bool ListExists(this SPWeb web, string listName)
        {
            // Any exception thrown by the indexer, such as for a missing list, is reported as
            // false rather than rethrown.
            try
            {
                return web.Lists[listName] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool ListExists(this SPWeb web, Guid listId)
        {
            try
            {
                return web.Lists[listId] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static SPListItemCollection GetItemsFast(this SPList list, bool applyLimitation)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // For discussion boards the list's folders are returned directly, so the row limit is
            // not applied to them.
            if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
            {
                return list.Folders;
            }

            var query = new SPQuery();
            // Recursive scope makes the query return items from all subfolders, not only those
            // directly in the root folder.
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.Folder = list.RootFolder;

            if (applyLimitation)
            {
                query.RowLimit = (uint)Constants.LimitItemsCount;
            }

            return list.GetItems(query);
        }

        public static StringBuilder BuildBatchDeleteCommand(SPList spList)
        {
            StringBuilder sbBatchXml = new StringBuilder();
            sbBatchXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
            // The list ID is fixed once in the stub, and {0} is filled with each item's ID, so
            // every Method deletes from the same list.
            string methodstub = "<Method><SetList Scope=\"Request\">" + spList.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";
            foreach (
                SPListItem item in spList.Items)
            {
                sbBatchXml.Append(String.Format(methodstub, item.ID.ToString()));
            }

            sbBatchXml.Append("</Batch>");
            return sbBatchXml;
        }
    }
}
