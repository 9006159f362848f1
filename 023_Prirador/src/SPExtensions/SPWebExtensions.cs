namespace SPExtensions
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Microsoft.SharePoint;
    using System.Web;

    #endregion //Usings

    /// <summary>
    /// The <see cref="SPWeb"/> ext class.
    /// </summary>
    public static class SPWebExtensions
    {
        /// <summary>
        /// Extension to be able to use distinct on a ienum
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="keySelector"></param>
        /// <returns></returns>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>
        (this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // The first element for each key wins, and later duplicates are dropped. Evaluation is
            // deferred, so the source is read only as the results are enumerated.
            var knownKeys = new HashSet<TKey>();
            foreach (TSource element in source)
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
        }

        /// <summary>
        /// The list exists.
        /// </summary>
        /// <param name="web">
        /// The web.
        /// </param>
        /// <param name="listName">
        /// The list name.
        /// </param>
        /// <returns>
        /// Indicates whether the list exists or not.
        /// </returns>
        public static bool ListExists(this SPWeb web, string listName)
        {
            // Title match is exact and case-sensitive, and the loop walks every list in the web.
            foreach (SPList list in web.Lists)
            {
                if (list.Title.Equals(listName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates whether the list exists or not.
        /// </summary>
        /// <param name="web">
        /// The web.
        /// </param>
        /// <param name="listId">
        /// The list ID.
        /// </param>
        /// <returns>
        /// Indicates whether the list exists or not.
        /// </returns>
        public static bool ListExists(this SPWeb web, Guid listId)
        {
            foreach (SPList list in web.Lists)
            {
                if (list.ID.Equals(listId))
                {
                    return true;
                }
            }

            return false;
        }

        internal static SPListItemCollection GetItemsOrFolders(this SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // Discussion board threads are folders, so for that template the folders are returned
            // instead of the items.
            if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
            {
                return list.Folders;
            }

            return list.Items;
        }

        /// <summary>
        /// Build SharePoint Batch delete command
        /// </summary>
        /// <param name="spList"></param>
        /// <returns></returns>
        public static StringBuilder BuildBatchDeleteCommand(SPList spList)
        {

            StringBuilder batchCommand = new StringBuilder();

            //Processing batch
            batchCommand.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
            // One Delete method per item, tied to the list by its ID. The Scope="Request" SetList
            // is shared for the whole batch.
            string methodFormat = "<Method><SetList Scope=\"Request\">" + spList.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";

            // A list with no items yields an empty Batch element.
            foreach (SPListItem listItem in spList.Items)
            {
                batchCommand.Append(String.Format(methodFormat, listItem.ID.ToString()));
            }
            batchCommand.Append("</Batch>");

            return batchCommand;
        }

        /// <summary>
        /// Indicate that item with specify Id is already exists or not
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static bool ListItemExists(this SPList list, int itemId)
        {
            SPQuery q = new SPQuery();
            // Counter queries match on the item ID, so this returns true only when that exact item
            // exists.
            q.Query = string.Format("<Where><Eq><FieldRef Name='ID' /><Value Type='Counter'>{0}</Value></Eq></Where>", itemId);

            return list.GetItems(q).Count > 0;
        }
    }
}
