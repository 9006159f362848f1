using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Xml;

namespace Prirador.Helpers
{
    internal static class SharePointUtilities
    {
        /// <summary>
        /// Gets selected field IDs from group by text
        /// </summary>
        /// <param name="selectedList">selected list object</param>
        /// <param name="defaultGroupByValue">default group by value</param>
        /// <returns>List of field IDs</returns>
        internal static List<Guid> GetGroupByFieldIds(SPList selectedList, string defaultGroupByValue)
        {
            List<Guid> ret = new List<Guid>();

            if (!string.IsNullOrEmpty(defaultGroupByValue))
            {
                try
                {
                    // to treat as an XML
                    defaultGroupByValue = "<prirador>" + defaultGroupByValue + "</prirador>";

                    XmlDocument doc = new XmlDocument();
                    // No resolver, so external entities and DTDs in the stored markup are not
                    // fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(defaultGroupByValue);

                    foreach (XmlElement groupByXmlNode in doc.GetElementsByTagName("GroupBy"))
                    {
                        foreach (XmlElement field in groupByXmlNode.GetElementsByTagName("FieldRef"))
                        {
                            ret.Add(selectedList.Fields.GetFieldByInternalName(field.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Checks if there is a folder with the specified id in the site
        /// </summary>
        /// <param name="spSiteGuidString">sharepoint site id</param>
        /// <param name="spWebGuidString">sharepoint folder id</param>
        /// <returns>True if selected folder exist.</returns>
        internal static bool FolderExists(string spSiteGuidString, string spWebGuidString)
        {
            if (string.IsNullOrEmpty(spSiteGuidString) || string.IsNullOrEmpty(spWebGuidString))
                return false;

            using (SPSite spSite = new SPSite(new Guid(spSiteGuidString)))
            {
                using (SPWeb spWeb = spSite.OpenWeb())
                {
                    SPFolder folder = null;
                    // Access denied must surface as an exception here rather than a redirect to
                    // the access-denied page; the old setting is restored in finally because it is
                    // shared.
                    bool oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        folder = spWeb.GetFolder(new Guid(spWebGuidString));
                        return folder.Exists;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;
                    }
                }
            }
        }

        /// <summary>
        /// Checks if list could be accessed
        /// </summary>
        /// <param name="spSiteGuidString">sharepoint site id</param>
        /// <param name="spListGuidString">sharepoint list id</param>
        /// <returns>True if the list could be accessed.</returns>
        internal static bool ListExists(string spSiteGuidString, string spListGuidString)
        {
            try
            {
                if (string.IsNullOrEmpty(spSiteGuidString) || string.IsNullOrEmpty(spListGuidString))
                    return false;

                using (SPSite spSite = new SPSite(new Guid(spSiteGuidString)))
                {
                    using (SPWeb spWeb = spSite.OpenWeb())
                    {
                        bool oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

                        SPSecurity.CatchAccessDeniedException = false;
                        try
                        {
                            // check than list could be works with
                            SPList list = spWeb.Lists[new Guid(spListGuidString)];
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;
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
        /// Gets ID's of Choosed Filed's Ids list from string of Id's that separated by "|".
        /// </summary>
        /// <param name="GroupByIDs">List of ID strings.</param>
        /// <returns>List of choosed filed's ids.</returns>
        internal static List<int> ParseIdList(string GroupByIDs)
        {
            List<int> ChoosedFieldsIds = new List<int>();
            if (!string.IsNullOrEmpty(GroupByIDs))
            {
                string[] IDsList = GroupByIDs.Split(
                    new char[1] { '|' },
                    StringSplitOptions.RemoveEmptyEntries);

                foreach (string fieldID in IDsList)
                {
                    int intValue;
                    if (int.TryParse(fieldID, out intValue))
                    {
                        ChoosedFieldsIds.Add(intValue);
                    }
                }
            }
            return ChoosedFieldsIds;
        }

        /// <summary>
        /// Sets to the Control.selected item by the specifyed ValueMode 
        /// </summary>
        /// <param name="control">ListControl</param>
        /// <param name="selectedSearchingProperty">Selected property</param>
        /// <param name="mode">Selcted mode</param>
        internal static void SelectListItem(ListControl control, string selectedSearchingProperty, ValueMode mode)
        {
            ListItem selectedItem = null;
            if (mode == ValueMode.Value)
            {
                selectedItem = control.Items.FindByValue(selectedSearchingProperty);
            }
            else
            {
                selectedItem = control.Items.FindByText(selectedSearchingProperty);
            }
            if (selectedItem != null)
            {
                control.ClearSelection();
                selectedItem.Selected = true;
            }
        }


        /// <summary>
        /// Gets list of SPView
        /// </summary>
        /// <param name="spList">Sp list</param>        
        /// <returns>Returns list of views</returns>
        internal static List<SPView> GetPublicViews(SPList spList)
        {
            List<SPView> viewsList = new List<SPView>();
            foreach (SPView view in spList.Views)
            {
                // Hidden, client-integration and read-only views are excluded since they cannot be
                // chosen as ordinary views.
                if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView)
                {
                    viewsList.Add(view);
                }
            }
            return viewsList;
        }

        /// <summary>
        /// Set the groupby fields on the list of properties on web control
        /// </summary>
        /// <param name="viewFields">View fields</param>        
        /// <param name="selectedValues">List of Ids of guids to select</param>
        internal static void CheckTreeNodes(System.Web.UI.WebControls.TreeView viewFields, List<Guid> selectedValues)
        {
            if (selectedValues != null)
            {
                if (selectedValues.Count > 0)
                {
                    // Iterates backwards because unchecking removes nodes from CheckedNodes.
                    for (int i = viewFields.CheckedNodes.Count - 1; i >= 0; i--)
                    {
                        viewFields.CheckedNodes[i].Checked = false;
                    }
                    foreach (Guid id in selectedValues)
                    {
                        SearchTreeView(viewFields.Nodes, id.ToString());
                    }
                    // Assumes at least one root node; the root is checked when all of its children
                    // are. Only direct children are counted, though deeper matches also count as
                    // checked.
                    if (viewFields.Nodes[0].ChildNodes.Count == viewFields.CheckedNodes.Count)
                        viewFields.Nodes[0].Checked = true;
                }
            }
        }

        /// <summary>
        /// Find nodes and set Check property to true
        /// </summary>
        /// <param name="nodes">The list of nodes where to search</param>
        /// <param name="id">Id to search</param>
        private static void SearchTreeView(TreeNodeCollection nodes, string id)
        {
            foreach (TreeNode node in nodes)
            {
                // A matching node's children are not searched, so a match hides deeper duplicates.
                if (node.Value == id)
                {
                    node.Checked = true;
                }
                else
                {
                    SearchTreeView(node.ChildNodes, id);
                }
            }
        }

    }
}
