/*
 * Static helpers for the check-in and approval pages. They select list-control entries, test
 * whether a folder or list exists by Guid, tick tree nodes for selected ids, and judge whether an
 * item qualifies. They also collect qualifying items from a folder tree and parse a pipe-separated
 * id string. Where SharePoint is queried, SPSecurity.CatchAccessDeniedException is switched off so
 * access-denied errors arrive as exceptions. Those become false, and a finally block always
 * restores the earlier setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.BulkCheckIn.Helpers
{
    static class WebHelper
    {
    /// <summary>
    /// Selects the first entry whose value or text matches findText. Other selections are cleared
    /// only when a match exists, so a miss leaves the selection unchanged.
    /// </summary>
    internal static void SelectListControlItem(ListControl lc, string findText, TextValueEnum findBy)
    {
        ListItem foundedItem = null;
        if (findBy == TextValueEnum.Value)
            foundedItem = lc.Items.FindByValue(findText);
        else
            foundedItem = lc.Items.FindByText(findText);

        if (foundedItem != null)
        {
            lc.ClearSelection();
            foundedItem.Selected = true;
        }
    }
	
	
        /// <summary>
        /// Returns folder exists
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="libFolder"></param>
        /// <returns></returns>
        internal static bool IsFolderExists(string siteName, string libFolder)
        {
            // Null or empty input returns false without opening a site.
            if (String.IsNullOrEmpty(siteName) || String.IsNullOrEmpty(libFolder))
                return false;
            using (var site = new Microsoft.SharePoint.SPSite(siteName))
            {
                using (SPWeb Web = site.OpenWeb())
                {
                    SPFolder folder = null;
                    bool catchSpDenyValue = SPSecurity.CatchAccessDeniedException;
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        // A malformed Guid string or a denied access lands in the catch and gives
                        // false.
                        folder = Web.GetFolder(new Guid(libFolder));
                        return folder.Exists;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        SPSecurity.CatchAccessDeniedException = catchSpDenyValue;
                    }

                }
            }
        }
        /// <summary>
        /// Returns list exists
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="librarySource"></param>
        /// <returns></returns>
        internal static bool IsListExists(string siteName, string librarySource)
        {
            // The outer try also turns a failed SPSite construction, such as a bad URL, into
            // false.
            try
            {
                if (String.IsNullOrEmpty(siteName) || String.IsNullOrEmpty(librarySource))
                    return false;
                using (var site = new Microsoft.SharePoint.SPSite(siteName))
                {
                    using (SPWeb currentWeb = site.OpenWeb())
                    {
                        bool catchSpDenyValue = SPSecurity.CatchAccessDeniedException;
                        SPSecurity.CatchAccessDeniedException = false;
                        try
                        {
                            // The indexer throws when no list has that id, so reaching return true
                            // means the list was found.
                            SPList list = currentWeb.Lists[new Guid(librarySource)];
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = catchSpDenyValue;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// method thet check nodes in treeView by items id
        /// </summary>
        /// <param name="treeViewSource">Tree view</param>
        /// <param name="selectedItems">collection with selected items </param>
        internal static void SetSelectedItems(TreeView treeViewSource, List<Guid> selectedItems)
        {
            // A null or empty list leaves every node as it was; otherwise all ticks are cleared
            // first.
            if (selectedItems == null)
                return;
            if (selectedItems.Count > 0)
            {
                for (int ndxChNode = (treeViewSource.CheckedNodes.Count - 1); ndxChNode >= 0; ndxChNode--)
                    treeViewSource.CheckedNodes[ndxChNode].Checked = false;
                // Matching uses Guid.ToString(), lowercase with hyphens, so node values must be in
                // that form.
                foreach (Guid itemId in selectedItems)
                    CheckNode(treeViewSource.Nodes, itemId.ToString());
                // Needs at least one root node. Example: a root with 3 children and 3 ticked nodes
                // in total also ticks the root.
                if (treeViewSource.Nodes[0].ChildNodes.Count == treeViewSource.CheckedNodes.Count)
                    treeViewSource.Nodes[0].Checked = true;
            }
        }

        /// <summary>
        /// Depth-first search; a matching node is ticked and its children are not searched further.
        /// </summary>
        private static void CheckNode(TreeNodeCollection treenode, string value)
        {
            foreach (TreeNode node in treenode)
            {
                if (node.Value == value)
                {
                    node.Checked = true;
                    continue;
                }
                CheckNode(node.ChildNodes, value);

            }
        }

        /// <summary>
        /// Check Item
        /// </summary>
        /// <param name="subitem">SPListItem</param>
        /// <returns></returns>
        internal static bool IsGoodItem(SPListItem subitem, bool isCheckIn)
        {
            // Any exception from the checks below counts as not qualifying.
            bool catchSpDenyValue = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                if (isCheckIn)
                    return IsGoodItemCheckIn(subitem);
                else
                    return IsGoodItemApprove(subitem);
            }
            catch
            {
                return false;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchSpDenyValue;
            }
        }

        /// <summary>
        /// The user must hold both rights for an item to qualify for approval.
        /// </summary>
        static readonly SPBasePermissions RightsRequired = SPBasePermissions.EditListItems | SPBasePermissions.ApproveItems;

        private static bool IsGoodItemApprove(SPListItem subitem)
        {
            bool isGoodItem = false;

            if (subitem.DoesUserHavePermissions(RightsRequired))
                isGoodItem = subitem.File == null || (subitem.File.CheckOutType == SPFile.SPCheckOutType.None);
            return isGoodItem;
        }
        private static bool IsGoodItemCheckIn(SPListItem subitem)
        {
            bool isGoodItem = false;
            // A file qualifies for check-in when it is checked out, either by the current user or
            // by someone else while the user can cancel checkouts.
            if (subitem.File != null && subitem.File.CheckOutType != SPFile.SPCheckOutType.None)
            {
                if ((subitem.File.CheckedOutByUser.ID.Equals(SPContext.Current.Web.CurrentUser.ID)) || (subitem.DoesUserHavePermissions(SPBasePermissions.CancelCheckout)))
                {
                    isGoodItem = true;
                }
            }
            return isGoodItem;
        }
        /// <summary>
        /// Recursive method for the library subfolder iterations
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="folder">SPFolder</param>
        /// <param name="isCheckIn">Check-in or approve mode</param>
        /// <param name="fileIdList">Collected item ids</param>
        internal static void RecursiveSubItemsIn(SPList list, SPFolder folder, bool isCheckIn, ref List<Guid> fileIdList)
        {   
            // One query with Recursive scope returns items from the folder and all its subfolders,
            // so the method itself never recurses.
            SPQuery query = new SPQuery();
            query.Folder = folder;
            query.ViewAttributes = "Scope=\"Recursive\"";

            SPListItemCollection items = list.GetItems(query);
            for (int i = 0; i < items.Count; i++)
            {
                // Only qualifying UniqueIds are appended; the caller's list must already exist and
                // is never cleared.
                if (IsGoodItem(items[i], isCheckIn))
                    fileIdList.Add(items[i].UniqueId);
            }
        }

        internal static List<int> GetSelectedItems(string strItems)
        {
            var idList = new List<int>();
            if (!string.IsNullOrEmpty(strItems))
            {
                // Example: "3||7|x" gives [3, 7]. Empty parts are dropped, non-integers are
                // skipped and duplicates are kept.
                var items = strItems.Split(new []
                                              {
                                                  '|'
                                              }, StringSplitOptions.RemoveEmptyEntries);

                int itemId;
                foreach (var item in items)
                {
                    if (Int32.TryParse(item, out itemId))
                        idList.Add(itemId);
                }
            }
            return idList;
        }
    }
}
