/*
 * Extension and helper methods over the SharePoint object model. They check whether a web has a
 * list by title or by id, get a list's items (folders for discussion boards), build a batch delete
 * command covering every item of a list, and pick the fields and views an upload form can use.
 * Each method walks SharePoint collections in their own order and returns a new result without
 * modifying the list.
 */
namespace SPExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Microsoft.SharePoint;

    /// <summary>
    /// SharePoint Object Model extensions
    /// </summary>
    public static class SPWebExtensions
    {
        /// <summary>
        /// Check if the list with the given name exists
        /// </summary>
        /// <param name="web">Current site</param>
        /// <param name="listName">The name of the list, that needs to be checked</param>
        /// <returns>Returns true if the list with the given name exists, false otherwise</returns>
        public static bool ListExists(this SPWeb web, string listName)
        {
            // Enumerates every list in the web and compares titles case-sensitively, returning at
            // the first match; a null listName gives false.
            SPListCollection lists = web.Lists;
            foreach (SPList list in lists)
            {
                if (list.Title.Equals(listName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if the list with the given Id exists. Note that we can check the Id of the list by navigating to its ListSettings page: http://&lt;host&gt;/_layouts/listedit.aspx?List=&lt;listId&gt;
        /// </summary>
        /// <param name="web">Current site</param>
        /// <param name="listId">The Id of the list, that needs to be checked</param>
        /// <returns>Returns true if the list with the given Id exists, false otherwise</returns>
        public static bool ListExists(this SPWeb web, Guid listId)
        {
            SPListCollection lists = web.Lists;
            foreach (SPList list in lists)
            {
                // object.Equals boxes both Guids and compares their values, so this is a plain id
                // match over all lists.
                if (object.Equals(list.ID, listId))
                {
                    return true;
                }
            }

            return false;
        }
        
        #region Extension of the SharePoint OM, might be usefull

        /// <summary>
        /// Used to get list items from SharePoint list, document library or discussion board (threads are folders).
        /// </summary>
        /// <param name="list">The list, for which we want to get all list items</param>
        /// <returns>Return the items collection.</returns>
        internal static SPListItemCollection GetAllListItems(this SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            // Discussion boards return Folders; every other template returns Items.
            if (list.BaseTemplate == SPListTemplateType.DiscussionBoard)
            {
                return list.Folders;
            }

            return list.Items;
        }

        /// <summary>
        /// Used for construction of the CAML string for batch delete.
        /// </summary>
        /// <param name="spList">List from which we want to delete all list items</param>
        /// <returns>StringBuilder with Xml describing what to delete.</returns>
        public static StringBuilder BuildBatchDeleteCommand(SPList spList)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
            // {0} is the only format slot and is filled per item with that item's ID. The list id
            // is concatenated once, in its default form without braces, so it cannot clash with
            // the slot. For example, items 3 and 7 give two Method elements inside one Batch.
            string commandCAML = "<Method><SetList Scope=\"Request\">" + spList.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";

            foreach (SPListItem item in spList.Items)
            {
                sb.Append(string.Format(commandCAML, item.ID.ToString()));
            }

            sb.Append(@"</Batch>");

            return sb;
        }

        /// <summary>
        /// Used to get all supported by SPFile upload fields from an SPWeb's list.
        /// </summary>
        /// <param name="list">The list for whose fields the method should get.</param>
        /// <returns>A list of SPFieldS </returns>
        internal static List<SPField> GetListSPFields(SPList list)
        {
            List<SPField> fields = new List<SPField>();
            // A null list yields an empty result rather than an exception.
            if (list != null)
            {
                foreach (SPField field in list.Fields)
                {
                    // Fields not shown in the edit form are skipped first. The rest must be
                    // visible and writable, and must not be of a computed, file, attachments,
                    // recurrence, cross-project link or all-day-event type.
                    if (field.ShowInEditForm == false)
                    {
                        continue;
                    }

                    if (!field.Hidden &&
                        !field.ReadOnlyField)
                    {
                        switch (field.Type)
                        {
                            // skip fields with these types
                            case SPFieldType.Computed:
                            case SPFieldType.File:
                            case SPFieldType.Attachments:
                            case SPFieldType.Recurrence:
                            case SPFieldType.CrossProjectLink:
                            case SPFieldType.AllDayEvent:
                                // This break only leaves the switch, so fields of these types are
                                // simply not added.
                                break;
                            default:
                                fields.Add(field);
                                break;
                        }
                    }
                }
            }

            return fields;
        }

        /// <summary>
        /// Gets all SPView's from a SPList, for which the SPView is not read only, hidden or requires client integration.
        /// </summary>
        /// <param name="list">The list for which we want to get all the views.</param>
        /// <returns>List of SPViews which is not read only, hidden or requires client integration.</returns>
        internal static List<SPView> GetListViews(SPList list)
        {
            List<SPView> views = new List<SPView>();
            // Unlike GetListSPFields there is no null check, so list must be non-null. The result
            // keeps the views' original order.
            foreach (SPView view in list.Views)
            {
                if (!view.Hidden &&
                    !view.RequiresClientIntegration &&
                    !view.ReadOnlyView)
                {
                    views.Add(view);
                }
            }

            return views;
        }
        #endregion
    }
}
