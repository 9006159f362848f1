/*
 * Builds a checkbox TreeView of the contents of one SharePoint list folder, optionally shaped by a
 * view's query and by up to two GroupBy levels, and later reads back which leaf nodes are checked.
 * All settings are kept in ViewState, so they survive postbacks and must be set before RebuildTree
 * runs. RebuildTree clears and rebuilds the tree through TreeContent, which makes the root node
 * and fills it through GetItemsFromView. GetItemsFromView uses GetViewQuery for the CAML query and
 * CheckOutGroupBy for the grouping fields. GetCheckedItemIds then turns the checked leaf node
 * values back into GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileDownloader
{
    public class PriradorTree : System.Web.UI.UserControl
    {
        public const string ImgFolderPath = "/_layouts/15/images/folder.gif";
        public const string ImgLibraryPath = "/_layouts/15/images/itdl.gif";
        public const string ImgStsPath = "/_layouts/15/images/stsicon.gif";
        public const string ImgIcoDefault = "/_layouts/15/images/icgen.gif";
        /// <summary>
        /// A format string; {0} receives the icon file name from an SPFile IconUrl.
        /// </summary>
        public const string ImgIcoFilePath = "/_layouts/15/images/{0}";

        protected TreeView treeViewSource;
        protected PlaceHolder phTreeContent;
        protected Panel pnlSource;

        /// <summary>
        /// Each ViewState-backed property below returns a default when unset: Guid.Empty, an empty
        /// string or false, while SelectedItems returns null.
        /// </summary>
        public Guid SourceListId
        {
            get => 
                this.ViewState["SourceListId"] == null ? Guid.Empty : ((Guid) this.ViewState["SourceListId"]);
            set => 
                this.ViewState["SourceListId"] = value;
        }

        public Guid SourceFolderId
        {
            get => 
                this.ViewState["SourceFolderId"] == null ? Guid.Empty : ((Guid) this.ViewState["SourceFolderId"]);
            set => 
                this.ViewState["SourceFolderId"] = value;
        }

        public string SourceSiteUrl
        {
            get => 
                this.ViewState["SourceSiteUrl"] == null ? string.Empty : ((string) this.ViewState["SourceSiteUrl"]);
            set => 
                this.ViewState["SourceSiteUrl"] = value;
        }

        public Guid SourceListViewId
        {
            get => 
                this.ViewState["SourceListViewId"] == null ? Guid.Empty : ((Guid) this.ViewState["SourceListViewId"]);
            set => 
                this.ViewState["SourceListViewId"] = value;
        }

        public bool TreeNodeCheckBoxState
        {
            get => 
                this.ViewState["TreeNodeCheckBoxState"] == null ? false : ((bool) this.ViewState["TreeNodeCheckBoxState"]);
            set => 
                this.ViewState["TreeNodeCheckBoxState"] = value;
        }

        public List<Guid> SelectedItems
        {
            get => 
                this.ViewState["SelectedItems"] == null ? null : ((List<Guid>) this.ViewState["SelectedItems"]);
            set => 
                this.ViewState["SelectedItems"] = value;
        }

        /// <summary>
        /// Opens its own site and web on each read. A generic list's root folder shows the list
        /// title. Any other folder shows its own name, unless its parent folder's name is empty, in
        /// which case the list title is used.
        /// </summary>
        private string RootNodeTitle
        {
            get
            {
                string title = string.Empty;
                using (SPSite site = new SPSite(this.SourceSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = web.Lists[this.SourceListId];
                        SPFolder folder = list.ParentWeb.GetFolder(this.SourceFolderId);
                        if ((list.BaseType == SPBaseType.GenericList) && folder.UniqueId.Equals(list.RootFolder.UniqueId))
                        {
                            title = list.Title;
                        }
                        else
                        {
                            title = string.IsNullOrEmpty(folder.ParentFolder.Name) ? list.Title : folder.Name;
                        }
                    }
                }
                return title;
            }
        }

        /// <summary>
        /// When data binding, the rebuilt tree is passed SelectedItems, which is null if never set,
        /// to restore earlier checks.
        /// </summary>
        internal void RebuildTree(bool isDataBinding)
        {
            this.TreeContent();
            if (isDataBinding)
            {
                Prirador.Helpers.SharePointUtilities.CheckTreeNodes(this.treeViewSource, this.SelectedItems);
            }
        }

        private void TreeContent()
        {
            // Clearing first lets RebuildTree be called again without duplicating the root.
            this.treeViewSource.Nodes.Clear();
            this.treeViewSource.ShowLines = true;
            this.treeViewSource.ExpandDepth = 0;
            this.treeViewSource.ShowCheckBoxes = TreeNodeTypes.All;
            // Clicks are handed to a client function OnTreeClick that the hosting page must
            // provide.
            this.treeViewSource.Attributes.Add("onclick", "OnTreeClick(event)");
            this.treeViewSource.Font.Size = FontUnit.Parse("8pt");
            using (SPSite site = new SPSite(this.SourceSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[this.SourceListId];
                    SPFolder folder = web.GetFolder(this.SourceFolderId);
                    // The list's root folder gets the library icon and any other folder the folder
                    // icon.
                    string imageUrl = !list.RootFolder.UniqueId.Equals(folder.UniqueId) ? ImgFolderPath : ImgLibraryPath;
                    TreeNode rootNode = new TreeNode(SPHttpUtility.HtmlEncode(this.RootNodeTitle), folder.UniqueId.ToString(), imageUrl, folder.ServerRelativeUrl, "_blank") {
                        Checked = this.TreeNodeCheckBoxState
                    };
                    Guid sourceListViewId = this.SourceListViewId;
                    // With no view, displayItems is true and GetItemsFromView recurses into every
                    // subfolder; with a view, subfolders appear as childless nodes and their
                    // contents show only if the view's recursive scope returns them.
                    SPView view = sourceListViewId.Equals(Guid.Empty) ? null : list.Views[sourceListViewId];
                    bool displayItems = view == null;
                    TreeNode result = null;
                    using (new SPMonitoredScope("Prirador - GetItemsFromView"))
                    {
                        // The root's checked state is passed down so every generated node starts
                        // with the same check state.
                        result = this.GetItemsFromView(view, folder, rootNode, rootNode.Checked, true, displayItems);
                    }
                    // ASP.NET takes a node out of its own child list once it is added to a parent; Mono does not (a cycle).
                    if (result != rootNode) rootNode.ChildNodes.Add(result);
                    this.treeViewSource.Nodes.Add(rootNode);
                    // ExpandDepth 0 collapses everything, so only the root is opened to show the
                    // first level.
                    rootNode.Expand();
                }
            }
        }

        /// <summary>
        /// Appends nodes for each item in the folder to parentNode and returns that same
        /// parentNode. Items are placed under group nodes when the view groups by one or two
        /// fields. Groups are built from runs of consecutive equal values, so the query's order
        /// decides grouping: first-level values A, A, B, A give three nodes, A (2), B (1) and A
        /// (1).
        /// </summary>
        private TreeNode GetItemsFromView(SPView view, SPFolder folder, TreeNode parentNode, bool checkBox, bool hyperLink, bool displayItems)
        {
            SPList list = folder.ParentWeb.Lists[this.SourceListId];
            List<Guid> groupByFieldIds = new List<Guid>();
            SPQuery viewQuery = this.GetViewQuery(list, view, folder);
            bool isDocumentLibrary = list.BaseType == SPBaseType.DocumentLibrary;
            SPListItemCollection items = list.GetItems(viewQuery);
            if (view != null)
            {
                groupByFieldIds = this.CheckOutGroupBy(list, view.Query);
            }
            string firstGroupTitle = (groupByFieldIds.Count > 0) ? list.Fields[groupByFieldIds[0]].Title : string.Empty;
            string secondGroupTitle = (groupByFieldIds.Count > 1) ? list.Fields[groupByFieldIds[1]].Title : string.Empty;
            // Marks that no group exists yet, so a first item whose value differs from this text
            // opens a new group.
            string firstGroupValue = "Prirador#NON#";
            string secondGroupValue = "Prirador#NON#";
            TreeNode firstGroupNode = null;
            TreeNode secondGroupNode = null;
            int firstGroupCount = 0;
            int secondGroupCount = 0;
            string localizedString = Prirador.Helpers.ResourceHelper.GetLocalizedString("Msg_NoTitle");
            using (new SPMonitoredScope("Prirador - For loop"))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    TreeNode itemNode;
                    SPListItem viewItem = items[i];
                    // Items with an empty name show the localized no-title text; names are
                    // HTML-encoded because node text is rendered as markup.
                    string itemName = SPHttpUtility.HtmlEncode(string.IsNullOrEmpty(viewItem.Name) ? localizedString : viewItem.Name);
                    if (viewItem.Folder != null)
                    {
                        TreeNode child = new TreeNode(itemName, viewItem.Folder.UniqueId.ToString(), ImgFolderPath);
                        if (hyperLink)
                        {
                            child.NavigateUrl = viewItem.Folder.ServerRelativeUrl;
                            child.Target = "_blank";
                        }
                        if (displayItems)
                        {
                            // The recursive call returns child itself, so the comparison avoids
                            // adding a node to its own children.
                            TreeNode children = this.GetItemsFromView(view, viewItem.Folder, child, checkBox, true, displayItems);
                            if (children != child) child.ChildNodes.Add(children);
                        }
                        itemNode = child;
                    }
                    else if (!isDocumentLibrary)
                    {
                        itemNode = new TreeNode(itemName, viewItem.UniqueId.ToString(), ImgIcoDefault);
                        if (hyperLink)
                        {
                            itemNode.NavigateUrl = string.Format("{0}?ID={1}", viewItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, viewItem.ID);
                            itemNode.Target = "_blank";
                        }
                        foreach (string attachmentName in viewItem.Attachments)
                        {
                            SPFile file = list.ParentWeb.GetFile(viewItem.Attachments.UrlPrefix + attachmentName);
                            string iconUrl = string.Format(ImgIcoFilePath, file.IconUrl);
                            TreeNode child = new TreeNode(SPHttpUtility.HtmlEncode(file.Name), file.UniqueId.ToString(), iconUrl);
                            child.Checked = true;
                            if (hyperLink)
                            {
                                child.NavigateUrl = file.ServerRelativeUrl;
                                child.Target = "_blank";
                            }
                            itemNode.ChildNodes.Add(child);
                        }
                    }
                    else
                    {
                        string iconUrl = (viewItem.File != null) ? string.Format(ImgIcoFilePath, viewItem.File.IconUrl) : ImgIcoDefault;
                        itemNode = new TreeNode(itemName, viewItem.UniqueId.ToString(), iconUrl);
                        if (hyperLink)
                        {
                            // A root web ("/") gives an empty prefix to avoid a double slash, e.g.
                            // web "/sites/a" and item URL "Docs/x.docx" give
                            // "/sites/a/Docs/x.docx".
                            string webUrl = viewItem.Web.ServerRelativeUrl.Equals("/") ? string.Empty : viewItem.Web.ServerRelativeUrl;
                            itemNode.NavigateUrl = webUrl + "/" + viewItem.Url;
                            itemNode.Target = "_blank";
                        }
                    }
                    itemNode.Checked = checkBox;
                    if (groupByFieldIds.Count > 0)
                    {
                        // Missing group values become an empty string, so such items gather under
                        // a group with an empty value.
                        string firstValue = (viewItem[groupByFieldIds[0]] != null) ? viewItem.Fields[groupByFieldIds[0]].GetFieldValueAsText(viewItem[groupByFieldIds[0]]) : string.Empty;
                        if (groupByFieldIds.Count > 1)
                        {
                            string secondValue = (viewItem[groupByFieldIds[1]] != null) ? viewItem.Fields[groupByFieldIds[1]].GetFieldValueAsText(viewItem[groupByFieldIds[1]]) : string.Empty;
                            // If the first value is unchanged, a new second-level node opens under
                            // the current first-level group only when the second value changes.
                            // The second count resets, but the first count keeps running.
                            if (firstGroupValue == firstValue)
                            {
                                if (secondGroupValue != secondValue)
                                {
                                    secondGroupValue = secondValue;
                                    secondGroupNode = new TreeNode(secondGroupValue, Guid.Empty.ToString());
                                    firstGroupNode.ChildNodes.Add(secondGroupNode);
                                    secondGroupCount = 0;
                                }
                            }
                            else
                            {
                                // A new first value starts both levels afresh, with both counters
                                // reset.
                                firstGroupCount = 0;
                                secondGroupCount = 0;
                                firstGroupValue = firstValue;
                                secondGroupValue = secondValue;
                                firstGroupNode = new TreeNode(firstGroupValue, Guid.Empty.ToString());
                                secondGroupNode = new TreeNode(secondGroupValue, Guid.Empty.ToString());
                                firstGroupNode.ChildNodes.Add(secondGroupNode);
                                parentNode.ChildNodes.Add(firstGroupNode);
                            }
                        }
                        else if (firstGroupValue != firstValue)
                        {
                            firstGroupCount = 0;
                            firstGroupValue = firstValue;
                            firstGroupNode = new TreeNode(firstGroupValue, Guid.Empty.ToString());
                            parentNode.ChildNodes.Add(firstGroupNode);
                        }
                        if (groupByFieldIds.Count > 1)
                        {
                            secondGroupNode.ChildNodes.Add(itemNode);
                            // Expand makes clicking a group's text open it instead of posting back
                            // a selection.
                            secondGroupNode.Checked = checkBox;
                            secondGroupNode.SelectAction = TreeNodeSelectAction.Expand;
                        }
                        else
                        {
                            firstGroupNode.ChildNodes.Add(itemNode);
                        }
                        firstGroupCount++;
                        // The label is rewritten for every item added, so after the third item in
                        // a group it reads "Status : Open (3)", and the final text shows the
                        // group's total.
                        firstGroupNode.Text = $"<span style=\"color:#003399;font-weight:bold;font-family:tahoma,sans-serif; font-size:8pt;\">{SPHttpUtility.HtmlEncode(firstGroupTitle)} : <span style=\"color:Black;\">{SPHttpUtility.HtmlEncode(firstGroupValue)} <span style=\"font-weight:lighter;\">({firstGroupCount})</span></span></span>";
                        firstGroupNode.Checked = checkBox;
                        firstGroupNode.SelectAction = TreeNodeSelectAction.Expand;
                        if (groupByFieldIds.Count > 1)
                        {
                            secondGroupCount++;
                            secondGroupNode.Text = $"<span style=\"color:#003399;font-family:tahoma,sans-serif; font-size:8pt;\">{SPHttpUtility.HtmlEncode(secondGroupTitle)} : <span style=\"color:#4c4c4c;\">{SPHttpUtility.HtmlEncode(secondGroupValue)} <span style=\"font-weight:lighter;\">({secondGroupCount})</span></span></span>";
                            secondGroupNode.Checked = checkBox;
                        }
                    }
                    else
                    {
                        parentNode.ChildNodes.Add(itemNode);
                    }
                }
            }
            return parentNode;
        }

        /// <summary>
        /// Builds a query limited to the given folder that returns only the fields needed to build
        /// nodes.
        /// </summary>
        private SPQuery GetViewQuery(SPList targetList, SPView curView, SPFolder curFolder)
        {
            SPQuery query = new SPQuery {
                Folder = curFolder
            };
            bool isDocumentLibrary = targetList.BaseType == SPBaseType.DocumentLibrary;
            // The block carries no Query tags, matching the view query text.
            string attachmentsFilter = "<Where><Eq><FieldRef Name='Attachments' /><Value Type='Attachments'>1</Value></Eq></Where>";
            if (curView != null)
            {
                query.Query = curView.Query;
                if (curView.Scope == SPViewScope.Recursive)
                {
                    query.ViewAttributes = query.ViewAttributes + "Scope=\"Recursive\"";
                }
                // With a view, the row limit is lifted so the tree is not cut to the view's page
                // size.
                query.RowLimit = uint.MaxValue;
            }
            query.ViewFields = "<FieldRef Name='ID' />" + "<FieldRef Name='Title' />" + "<FieldRef Name='UniqueId' />" + "<FieldRef Name='FSObjType' />";
            // For lists other than document libraries, only items with attachments are returned.
            // An existing Where clause is wrapped in And, e.g. "<Where><Eq>X</Eq></Where>" becomes
            // "<Where><And><Eq>X</Eq><Eq>…Attachments…</Eq></And></Where>"; the 7 skips the
            // "<Where>" tag itself.
            if (!isDocumentLibrary)
            {
                string queryText = query.Query ?? "";
                int index = queryText.IndexOf("<Where>");
                if (index != -1)
                {
                    queryText = queryText.Insert(index + 7, "<And>");
                    int whereEndIndex = queryText.IndexOf("</Where>");
                    string andAttachmentsFilter = "<Eq><FieldRef Name='Attachments' /><Value Type='Attachments'>1</Value></Eq></And>";
                    queryText = queryText.Insert(whereEndIndex, andAttachmentsFilter);
                    query.Query = queryText;
                }
                else
                {
                    // With no Where clause, the filter is placed after whatever query text there
                    // is, such as an OrderBy.
                    query.Query = queryText + attachmentsFilter;
                }
                query.ViewFields = query.ViewFields + "<FieldRef Name='Attachments' />";
            }
            else
            {
                query.ViewFields = query.ViewFields + "<FieldRef Name='FileLeafRef' /><FieldRef Name='FileRef' />";
            }
            query.ViewFieldsOnly = true;
            return query;
        }

        /// <summary>
        /// Returns the field ids named in the view query's GroupBy elements, in document order;
        /// GetItemsFromView uses at most the first two.
        /// </summary>
        private List<Guid> CheckOutGroupBy(SPList targetList, string queryString)
        {
            List<Guid> fieldIds = new List<Guid>();
            if (!string.IsNullOrEmpty(queryString))
            {
                try
                {
                    // A view query is a fragment of sibling elements such as Where, OrderBy and
                    // GroupBy, so it is wrapped in one root to parse as XML.
                    queryString = "<prirador>" + queryString + "</prirador>";
                    System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                    // A null resolver keeps the parser from fetching external resources.
                    document.XmlResolver = null;
                    document.LoadXml(queryString);
                    foreach (System.Xml.XmlElement groupByElement in document.GetElementsByTagName("GroupBy"))
                    {
                        foreach (System.Xml.XmlElement fieldRefElement in groupByElement.GetElementsByTagName("FieldRef"))
                        {
                            fieldIds.Add(targetList.Fields.GetFieldByInternalName(fieldRefElement.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return fieldIds;
        }

        /// <summary>
        /// Returns the GUIDs of checked leaf nodes: documents, list items without attachments,
        /// attachments, and folders shown without children. Group nodes and folders that have
        /// children are skipped.
        /// </summary>
        internal List<Guid> GetCheckedItemIds()
        {
            List<Guid> itemIds = new List<Guid>();
            // Unchecking the root keeps it from being counted if it has no children.
            this.treeViewSource.Nodes[0].Checked = false;
            foreach (TreeNode node in this.treeViewSource.CheckedNodes)
            {
                if (node.ChildNodes.Count == 0)
                {
                    try
                    {
                        // Values that are not GUIDs are skipped.
                        itemIds.Add(new Guid(node.Value));
                    }
                    catch
                    {
                    }
                }
            }
            return itemIds;
        }
    }
}
