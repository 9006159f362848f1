/*
 * Builds a checkbox TreeView of a SharePoint list and turns the checked leaves back into item ids.
 * The tree is either a recursive folder tree or the flat or grouped result of a chosen list view.
 * The host stores the site, list, folder, view and mode in ViewState before calling MakeControl.
 * GenerateSourceTree opens the site, makes the start-folder node and picks the mode.
 * GetItemsFromView adds one node per query result under up to two levels of group nodes, taken
 * from the view's GroupBy fields by GetGroupFieldId. GetCheckedItems reopens the list on postback
 * and resolves each checked leaf's value as an item unique id.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Prirador.Helpers;
using Prirador.Licensing;
using Prirador.SharePoint.BulkCheckIn.Helpers;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class PriradorTree : UserControl
    {
        #region Constants

        /// <summary>
        /// Image paths are resolved relative to the application. ImgIcoFilePath takes a file's icon
        /// name through string.Format.
        /// </summary>
        public const string ImgFolderPath = "~/_layouts/images/folder.gif";
        public const string ImgLibraryPath = "~/_layouts/images/itdl.gif";
        public const string ImgStsPath = "~/_layouts/images/stsicon.gif";
        public const string ImgIcoDefault = "~/_layouts/images/icgen.gif";
        public const string ImgIcoFilePath = "~/_layouts/images/{0}";

        #endregion

        #region Member Variables

        protected System.Web.UI.WebControls.TreeView treeViewSource;
        protected System.Web.UI.WebControls.PlaceHolder phTreeContent;
        protected System.Web.UI.WebControls.Panel pnlSource;

        #endregion

        #region Properties

        public bool IsCheckIn
        {
            get
            {
                if (ViewState["IsCheckIn"] == null) return false;
                return (bool)ViewState["IsCheckIn"];
            }
            set { ViewState["IsCheckIn"] = value; }
        }

        public System.Guid SourceListId
        {
            get
            {
                if (ViewState["SourceListId"] == null) return System.Guid.Empty;
                return (System.Guid)ViewState["SourceListId"];
            }
            set { ViewState["SourceListId"] = value; }
        }

        public System.Guid SourceFolderId
        {
            get
            {
                if (ViewState["SourceFolderId"] == null) return System.Guid.Empty;
                return (System.Guid)ViewState["SourceFolderId"];
            }
            set { ViewState["SourceFolderId"] = value; }
        }

        public string SourceSiteUrl
        {
            get
            {
                if (ViewState["SourceSiteUrl"] == null) return string.Empty;
                return (string)ViewState["SourceSiteUrl"];
            }
            set { ViewState["SourceSiteUrl"] = value; }
        }

        public System.Guid SourceListViewId
        {
            get
            {
                if (ViewState["SourceListViewId"] == null) return System.Guid.Empty;
                return (System.Guid)ViewState["SourceListViewId"];
            }
            set { ViewState["SourceListViewId"] = value; }
        }

        /// <summary>
        /// The initial checked state given to the root node and passed down to every node the tree
        /// builds.
        /// </summary>
        public bool TreeNodeCheckBoxState
        {
            get
            {
                if (ViewState["TreeNodeCheckBoxState"] == null) return false;
                return (bool)ViewState["TreeNodeCheckBoxState"];
            }
            set { ViewState["TreeNodeCheckBoxState"] = value; }
        }

        /// <summary>
        /// Selected Items should be checked in Tree View
        /// </summary>
        public List<System.Guid> SelectedItems
        {
            get
            {
                // Null when never set. MakeControl(true) passes it to WebHelper.SetSelectedItems.
                if (ViewState["SelectedItems"] == null) return null;
                return (List<System.Guid>)ViewState["SelectedItems"];
            }
            set { ViewState["SelectedItems"] = value; }
        }

        private bool IsSourceListViewIdEmpty { get { return SourceListViewId.Equals(System.Guid.Empty); } }

        /// <summary>
        /// An empty view id means folder mode: the tree walks subfolders recursively instead of
        /// running a view query.
        /// </summary>
        private bool IsTreeViewMode { get { return IsSourceListViewIdEmpty; } }

        private string SourceFolderName
        {
            get
            {
                string sFolderName = string.Empty;
                using (SPSite site = new SPSite(SourceSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = web.Lists[SourceListId];
                        SPFolder folder = list.ParentWeb.GetFolder(SourceFolderId);

                        // The root folder of a generic list shows the list title. Otherwise a
                        // folder whose parent folder has an empty name also shows the list title,
                        // and any other folder shows its own name.
                        if ((list.BaseType == SPBaseType.GenericList) && (folder.UniqueId.Equals(list.RootFolder.UniqueId)))
                        {
                            sFolderName = list.Title;
                        }
                        else
                        {
                            sFolderName = string.IsNullOrEmpty(folder.ParentFolder.Name) ? list.Title : folder.Name;
                        }
                    }
                }

                return sFolderName;
            }
        }

        #endregion

        #region Methods

        internal void MakeControl(bool setSelectedItems)
        {
            // The tree is always rebuilt from SharePoint. Selected items are applied only when
            // asked, after the nodes exist.
            GenerateSourceTree();
            if (setSelectedItems)
                WebHelper.SetSelectedItems(treeViewSource, SelectedItems);
        }

        /// <summary>
        /// Make Source Tree View
        /// </summary>
        private void GenerateSourceTree()
        {
            treeViewSource.Nodes.Clear();
            treeViewSource.ShowLines = true;
            // Only the root is expanded at first, and the client-side OnTreeClick handler is
            // attached to the whole tree.
            treeViewSource.ExpandDepth = 0;
            treeViewSource.ShowCheckBoxes = TreeNodeTypes.All;
            treeViewSource.Attributes.Add("onclick", "OnTreeClick(event)");
            treeViewSource.Font.Size = FontUnit.Parse("8pt");

            using (SPSite site = new SPSite(SourceSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[SourceListId];
                    SPFolder folder = web.GetFolder(SourceFolderId);

                    // The start folder gets the library icon when it is the list root and the
                    // folder icon otherwise. Its node value is the folder's unique id, and it
                    // links to the folder in a new window.
                    string icoUrl = (!list.RootFolder.UniqueId.Equals(folder.UniqueId)) ? ImgFolderPath : ImgLibraryPath;
                    TreeNode ndParent = new TreeNode(SourceFolderName, folder.UniqueId.ToString(), icoUrl, folder.ServerRelativeUrl, "_blank");
                    ndParent.Checked = TreeNodeCheckBoxState;

                    System.Guid sourceViewIdValue = SourceListViewId;
                    SPView spView = sourceViewIdValue.Equals(System.Guid.Empty) ? null : list.Views[sourceViewIdValue];
                    // Folder mode (no view) recurses into every subfolder. View mode shows only
                    // what the view query returns for the start folder.
                    bool recursive = (spView == null);

                    GetItemsFromView(spView, folder, ndParent, ndParent.Checked, true, recursive);
                    treeViewSource.Nodes.Add(ndParent);
                    ndParent.Expand();
                }
            }
        }

        private TreeNode GetItemsFromView(SPView view, SPFolder folder, TreeNode node, bool isCheck, bool addNavigationUrl, bool recursive)
        {
            SPList splist = folder.ParentWeb.Lists[SourceListId];
            SPQuery query = new SPQuery();
            // Limits the query to the given folder. With no view, the query has no filter or
            // order, so it returns every item and subfolder directly inside that folder.
            query.Folder = folder; 
            
            List<System.Guid> groupFields = new List<System.Guid>();

            if (view != null)
            {
                // Errors while copying the view settings are swallowed, and the query keeps
                // whatever was set before the failure.
                try
                {
                    query.Query = view.Query;
                    // A recursive view also returns items from the subfolders of the start folder.
                    if (view.Scope == SPViewScope.Recursive)
                        query.ViewAttributes += "Scope=\"Recursive\"";
                    groupFields = GetGroupFieldId(splist, view.Query);
                }
                catch (Exception) { }
            }

            SPListItemCollection items = splist.GetItems(query);

            // Titles of the first two GroupBy fields, used in the group labels; any further
            // GroupBy fields are ignored.
            string fName1 = groupFields.Count > 0 ? splist.Fields[groupFields[0]].Title : string.Empty;
            string fName2 = groupFields.Count > 1 ? splist.Fields[groupFields[1]].Title : string.Empty;
            // The sentinel marks that no group has started yet, so the first item opens a new
            // group node.
            string groupName1 = "Prirador#NON#";
            string groupName2 = "Prirador#NON#";

            TreeNode parentNode1 = null, parentNode2 = null;
            int count1 = 0, count2 = 0;
            string noTitle = ResourceHelper.GetLocalizedString("Msg_NoTitle");

            // When the request carries an "i" parameter, the node is returned without children,
            // after the query has already run.
            if (Request["i"] != null) return node;

            foreach (SPListItem item in items)
            {
                // Items with an empty Name get the localized no-title text.
                string itemTitle = string.IsNullOrEmpty(item.Name) ? noTitle : item.Name;
                TreeNode childNode = null;

                if (item.Folder != null)
                {
                    // Folder nodes carry the folder's unique id as their value. In folder mode
                    // they are filled by recursing with the same checked state.
                    childNode = new TreeNode(itemTitle, item.Folder.UniqueId.ToString(), ImgFolderPath);

                    if (addNavigationUrl)
                    {
                        childNode.NavigateUrl = item.Folder.ServerRelativeUrl;
                        childNode.Target = "_blank";
                    }
                    if (recursive)
                    {
                        GetItemsFromView(view, item.Folder, childNode, isCheck, true, recursive);
                    }

                } // folder
                else
                {
                    // Non-folder items that WebHelper.IsGoodItem rejects for the current check-in
                    // or approval mode are skipped and get no node.
                    if (!WebHelper.IsGoodItem(item, IsCheckIn))
                        continue;

                    // Files use their own icon: an IconUrl of x.png gives ~/_layouts/images/x.png.
                    // Other items use the generic icon.
                    string imgUrl = (item.File != null) ? string.Format(ImgIcoFilePath, item.File.IconUrl) : ImgIcoDefault;
                    childNode = new TreeNode(itemTitle, item.UniqueId.ToString(), imgUrl);

                    if (addNavigationUrl)
                    {
                        // A root web's "/" is dropped to avoid a double slash. Web /sites/a with
                        // item Docs/f.txt gives /sites/a/Docs/f.txt, while the root web gives
                        // /Docs/f.txt.
                        string webRelativeUrl = (item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl);
                        childNode.NavigateUrl = webRelativeUrl + "/" + item.Url;
                        childNode.Target = "_blank";
                    }

                } // item

                // should be checked ?
                childNode.Checked = isCheck;

                // if exists group by fields
                if (groupFields.Count > 0)
                {
                    // A new group node starts whenever the value differs from the previous item's
                    // value. If the same value appears again after a different one, it gets a
                    // second group node.
                    string fValue1 = (item[groupFields[0]] != null) ? item.Fields[groupFields[0]].GetFieldValueAsText(item[groupFields[0]]) : string.Empty;

                    if (groupFields.Count > 1)
                    {
                        string fValue2 = (item[groupFields[1]] != null) ? item.Fields[groupFields[1]].GetFieldValueAsText(item[groupFields[1]]) : string.Empty;

                        // Within the same first-level group, a second-level node is added only
                        // when the second value changes, and its count restarts.
                        if (groupName1 == fValue1)
                        {
                            if (groupName2 != fValue2)
                            {
                                groupName2 = fValue2;

                                string defValue = !string.IsNullOrWhiteSpace(groupName2) ? groupName2 : "Prirador#NON#";
                                TreeNode nodeEx = new TreeNode(defValue, System.Guid.Empty.ToString(), string.Empty);

                                parentNode1.ChildNodes.Add(nodeEx);
                                parentNode2 = nodeEx;
                                count2 = 0;
                            }
                        }
                        else
                        {
                            // A new first-level value starts fresh group nodes at both levels and
                            // resets both counts.
                            count1 = 0;
                            count2 = 0;

                            groupName1 = fValue1;
                            groupName2 = fValue2;

                            string defValue1 = !string.IsNullOrWhiteSpace(groupName1) ? groupName1 : "Prirador#NON#";
                            parentNode1 = new TreeNode(defValue1, System.Guid.Empty.ToString(), string.Empty);

                            string defValue2 = !string.IsNullOrWhiteSpace(groupName2) ? groupName2 : "Prirador#NON#";
                            parentNode2 = new TreeNode(defValue2, System.Guid.Empty.ToString(), string.Empty);

                            parentNode1.ChildNodes.Add(parentNode2);
                            node.ChildNodes.Add(parentNode1);
                        }
                    } // 2 group fields
                    else
                    {
                        if (groupName1 != fValue1)
                        {
                            count1 = 0;
                            groupName1 = fValue1;
                            string defValue1 = !string.IsNullOrWhiteSpace(groupName1) ? groupName1 : "Prirador#NON#";
                            parentNode1 = new TreeNode(defValue1, System.Guid.Empty.ToString(), string.Empty);
                            node.ChildNodes.Add(parentNode1);
                        }
                    }

                    // With two group fields the item goes under the second-level node; otherwise
                    // it goes directly under the first-level node.
                    if (groupFields.Count > 1)
                    {
                        parentNode2.ChildNodes.Add(childNode);
                        parentNode2.Checked = isCheck;
                        parentNode2.SelectAction = TreeNodeSelectAction.Expand;
                    }
                    else
                    {
                        parentNode1.ChildNodes.Add(childNode);
                    }

                    count1++;
                    // The label is rebuilt after each item from the HTML-encoded field title, the
                    // group value and the running count. Items valued A, A, B give labels A (1),
                    // then A (2), then B (1) on a new node.
                    parentNode1.Text = string.Format("<span style=\"color:#003399;font-weight:bold;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:Black;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", System.Web.HttpUtility.HtmlEncode(fName1), System.Web.HttpUtility.HtmlEncode(groupName1), count1);
                    parentNode1.Checked = isCheck;
                    parentNode1.SelectAction = TreeNodeSelectAction.Expand;

                    if (groupFields.Count > 1)
                    {
                        count2++;
                        parentNode2.Text = string.Format("<span style=\"color:#003399;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:#4c4c4c;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", System.Web.HttpUtility.HtmlEncode(fName2), System.Web.HttpUtility.HtmlEncode(groupName2), count2);
                        parentNode2.Checked = isCheck;
                    }
                }
                else
                {
                    // Without grouping, items and folders hang directly under the given node.
                    node.ChildNodes.Add(childNode);
                }
            }

            // out result
            return node;
        }

        /// <summary>
        /// Get Group Feilds Ids
        /// </summary>
        /// <param name="list"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        private List<System.Guid> GetGroupFieldId(SPList list, string query)
        {
            List<System.Guid> groupFields = new List<System.Guid>();
            if (!string.IsNullOrEmpty(query))
            {
                try
                {
                    // A view query is a fragment of sibling elements such as Where and GroupBy, so
                    // it is wrapped in one root element before it is loaded as an XML document.
                    query = "<prirador>" + query + "</prirador>";
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(query);

                    foreach (XmlElement group in doc.GetElementsByTagName("GroupBy"))
                        foreach (XmlElement field in group.GetElementsByTagName("FieldRef"))
                        {
                            // Fields are looked up by internal name. A parse or lookup error stops
                            // the scan, and the ids found so far are returned.
                            groupFields.Add(list.Fields.GetFieldByInternalName(field.GetAttribute("Name")).Id);
                        }
                }
                catch (Exception) { }
            }
            return groupFields;
        }

        /// <summary>
        /// Get checked"s library Ids
        /// </summary>
        /// <returns></returns>
        internal List<System.Guid> GetCheckedItems(bool includeSubitems)
        {
            List<System.Guid> ids = new List<System.Guid>();

            using (SPSite siteCollection = new SPSite(SourceSiteUrl))
            {
                using (SPWeb web = siteCollection.OpenWeb())
                {
                    SPList list = web.Lists[SourceListId];

                    foreach (TreeNode node in treeViewSource.CheckedNodes)
                    {
                        // Only leaf nodes are resolved. Group nodes and folders with loaded
                        // children are skipped, and their checked children are handled as nodes of
                        // their own.
                        if (node.ChildNodes.Count == 0)
                        {
                            try
                            {
                                // Any error while resolving a node is swallowed, and that node
                                // adds no id.
                                SPListItem item = list.GetItemByUniqueId(new Guid(node.Value));
                                if (item != null)
                                {
                                    // With includeSubitems, a folder leaf (for example, a folder
                                    // not expanded in view mode) is replaced by the ids
                                    // WebHelper.RecursiveSubItemsIn collects under it for the
                                    // current mode. Otherwise the node's own item id is added.
                                    if (item.Folder != null && includeSubitems != false)
                                        WebHelper.RecursiveSubItemsIn(list, item.Folder, IsCheckIn, ref ids);
                                    else ids.Add(item.UniqueId);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            return ids;
        }

        #endregion
    }
}
