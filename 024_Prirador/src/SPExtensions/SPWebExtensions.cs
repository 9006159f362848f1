/*
 * Extension helpers for sequences and for SharePoint webs and lists: distinct filtering by key,
 * checks for whether a list or item exists, item retrieval, and building a batch-delete XML
 * command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;

namespace SPExtensions
{
    public static class SPWebExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source,
              Func<TSource, TKey> keySelector)
        {
            // Lazy: yields the first element for each key as the source is enumerated, comparing
            // keys with the default equality comparer.
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }

        public static bool ListExists(this SPWeb web, string listName)
        {
            foreach (SPList list in web.Lists)
            {
                // A linear scan of every list; the title must match exactly, including case.
                if (list.Title.Equals(listName))
                    return true;
            }
            return false;
        }

        public static bool ListExists(this SPWeb web, Guid listId)
        {
            foreach (SPList list in web.Lists)
            {
                if (object.Equals(list.ID, listId))
                    return true;
            }
            return false;
        }

        internal static SPListItemCollection GetAllListItems(this SPList list)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            // A document library returns list.Folders instead of list.Items; a null list throws
            // ArgumentNullException.
            if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                return list.Folders;
            return list.Items;
        }

        /// <summary>
        /// Not an extension. Returns the Batch XML without running it, with one Delete Method per
        /// item; items 3 and 8 give two Methods with ID 3 and ID 8.
        /// </summary>
        public static StringBuilder BuildBatchDeleteCommand(SPList spList)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?><Batch>");
            string command = "<Method><SetList Scope=\"Request\">" + spList.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";

            foreach (SPListItem item in spList.Items)
            {
                builder.Append(string.Format(command, item.ID.ToString()));
            }

            builder.Append(@"</Batch>");

            return builder;
        }

        public static bool ListItemExists(this SPList list, int itemId)
        {
            SPQuery query = new SPQuery();
            // Queries the Counter ID field, so true means an item with that ID exists.
            query.Query = string.Format(""
            + "<Where>"
            + "<Eq>"
            + "<FieldRef Name='ID' />"
            + "<Value Type='Counter'>{0}</Value>"
            + "</Eq>"
            + "</Where>", itemId);

            return list.GetItems(query).Count > 0;
        }
    }
}
