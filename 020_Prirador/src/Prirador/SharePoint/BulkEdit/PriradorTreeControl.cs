using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.Licensing.Helpers;
using System.Xml.Linq;
using ResourceHelper = Prirador.Helpers.ResourceHelper;

namespace Prirador.SharePoint.BulkEdit
{
    ///<summary>
    /// Prirador implementation of asp.net server tree control for displaying list items. 
    /// This control supports following functions:
    /// - displaying SPList by root folder or any subfolder
    /// - filtering results by any fields from query
    /// - checkbox selection
    /// - for document libraries displays link (url) to file
    /// - for all other lists displays link (url) to list item display form.  
    ///</summary>
    [ToolboxItemAttribute(false)]
    public class PriradorTreeControl : System.Web.UI.UserControl, IDisposable
    {
        protected TreeView treeViewSource;
        protected PlaceHolder phTreeContent;
        protected Panel pnlSource;

        /// <summary> 
        ///Source site adress property  
        /// </summary> 
        public string SourceSiteUrl
        {
            get
            {

                // Empty when never set. SourceWeb compares this value to the context web's Url
                // with an exact string match, so any difference in case or trailing slash opens a
                // second SPSite.
                return ViewState["SourceSiteUrl"] != null ? (string)ViewState["SourceSiteUrl"] : string.Empty;
            }
            set
            {
                ViewState["SourceSiteUrl"] = value;
            }
        }

        /// <summary> 
        /// Source SPWeb property 
        /// </summary> 
        private SPWeb SourceWeb
        {
            get
            {
                // Resolved once and cached in the web field. The context web is reused and ownsWeb
                // stays false, so Dispose never disposes an object SharePoint owns for the
                // request.
                if (web == null)
                {
                    if (SPContext.Current.Web.Url.Equals(SourceSiteUrl))
                    {
                        web = SPContext.Current.Web;
                    }
                    else
                    {
                        // These objects are created here, so ownsWeb is set and Dispose must
                        // release both.
                        dspSite = new SPSite(SourceSiteUrl);
                        web = dspSite.OpenWeb();
                        ownsWeb = true;
                    }
                }
                return web;
            }
        }

        /// <summary>
        /// Source SPList property
        /// </summary>

        private SPList SourceList
        {
            get
            {
                // Looked up again on every access, so the methods below copy it into a local
                // variable before use.
                return SourceWeb.Lists[SourceListId];
            }
        }

        /// <summary>
        /// Returns or sets SPList ID property
        /// </summary>
        public Guid SourceListId
        {
            get
            {
                // Guid.Empty means no list has been set yet.
                return ViewState["SourceListId"] != null ? (Guid)ViewState["SourceListId"] : Guid.Empty;
            }
            set
            {
                ViewState["SourceListId"] = value;
            }
        }

        public string SourceFolderUrl
        {
            get
            {
                // Empty means the list's root folder. A URL whose folder does not exist also falls
                // back to the root folder, both here and in BuildComponentsTree.
                return ViewState["SourceFolderUrl"] != null ? (string)ViewState["SourceFolderUrl"] : string.Empty;
            }
            set
            {
                ViewState["SourceFolderUrl"] = value;
            }
        }


        public Guid SourceListViewId
        {
            get
            {
                // Guid.Empty, or an ID that matches no view, leaves the view null in
                // BuildComponentsTree, and with a null view the tree recurses into folders.
                return ViewState["SourceListViewId"] != null ? (Guid)ViewState["SourceListViewId"] : Guid.Empty;
            }
            set
            {
                ViewState["SourceListViewId"] = value;
            }
        }



        public bool TreeNodeCheckBoxState
        {
            get
            {
                // Becomes the root node's Checked value, and BuildTreeByView copies it to every
                // item, folder and group node it creates.
                return ViewState["TreeNodeCheckBoxState"] != null ? (bool)ViewState["TreeNodeCheckBoxState"] : false;
            }
            set
            {
                ViewState["TreeNodeCheckBoxState"] = value;
            }
        }

        public List<int> SelectedItems
        {
            get
            {
                // Holds list item integer IDs, not unique IDs. Returns null when unset, and
                // RestoreCheckedNodes checks for that.
                return ViewState["SelectedItems"] != null ? (List<int>)ViewState["SelectedItems"] : null;
            }
            set
            {
                ViewState["SelectedItems"] = value;
            }
        }

        private string RootNodeTitle
        {
            get
            {
                string s = string.Empty;

                SPList sourceList = SourceList;

                // Resolves the folder the same way BuildComponentsTree does, so the title matches
                // the folder the tree is built from.
                SPFolder folder = string.IsNullOrEmpty(SourceFolderUrl)
                    ? sourceList.RootFolder
                    : sourceList.ParentWeb.GetFolder(SourceFolderUrl);
                if (!folder.Exists)
                    folder = SourceList.RootFolder;

                // A generic list viewed at its root is titled by the list title.
                if (sourceList.BaseType == SPBaseType.GenericList && folder.UniqueId.Equals(sourceList.RootFolder.UniqueId))
                {
                    s = sourceList.Title;
                }
                else
                {

                    // Any other case uses the folder's own name. If the folder's parent has an
                    // empty name, the list title is used instead.
                    s = (!string.IsNullOrEmpty(folder.ParentFolder.Name)) ? folder.Name : sourceList.Title;

                }
                return s;
            }
        }

        public bool ShouldRebuildTree
        {
            get
            {
                return shouldRebuildTree;
            }

            set
            {
                shouldRebuildTree = value;
            }

        }

        public bool IsFilteredViewSelected
        {
            get
            {
                return isFilteredViewSelected;
            }

            set
            {
                isFilteredViewSelected = value;
            }

        }

        private string CheckedItemsQuery
        {
            get
            {
                // Comma-separated item integer IDs taken from the request URL, read by
                // RestoreCheckedNodes.
                return Request.QueryString["checked"];
            }
        }

        public bool IsEmpty
        {
            get
            {
                return isEmpty;
            }

            set
            {
                isEmpty = value;

            }

        }


        internal List<SimpleFilter> Filters
        {
            get
            {
                return filters;
            }

            set
            {
                filters = value;
            }
        }

        internal List<SPListItem> SourceItems
        {
            get
            {
                return sourceItems;
            }

            set
            {
                sourceItems = value;
            }
        }

        internal string CamlQuery
        {
            get
            {
                return ViewState["CamlQuery"] != null ? (string)ViewState["CamlQuery"] : string.Empty;
            }
            set
            {
                ViewState["CamlQuery"] = value;
            }
        }

        internal int ViewLimit
        {
            get
            {
                // Stored as an int but parsed from its text form. 0 means no limit in
                // BuildTreeByView.
                return ViewState["ViewLimit"] != null ? int.Parse(ViewState["ViewLimit"].ToString()) : 0;
            }
            set
            {
                ViewState["ViewLimit"] = value;
            }
        }

        internal SettingsListItem Settings
        {
            get
            {
                if (settings == null)
                {
                    // Loaded lazily, once per control instance, keyed by site ID and list ID. It
                    // can still be null afterwards, and GetTitle handles that.
                    settings = SettingsListManager.LoadSettings(SourceWeb.Site.ID, SourceList.ID);

                }
                return settings;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The tree is built during load only when a caller set ShouldRebuildTree beforehand.
            // Otherwise BuildTree has to be called explicitly.
            if (ShouldRebuildTree) BuildTree();
        }

        ///<summary>
        /// Builds the tree
        ///</summary>
        internal void BuildTree()
        {
            BuildComponentsTree();
        }

        internal void RestoreCheckedNodes()
        {
            // Expects the tree to be built already, because it reads treeViewSource.Nodes[0].
            if (SelectedItems != null && SelectedItems.Count > 0)
            {
                SPList list = SourceList;

                // Clears every current check before applying the saved selection. It walks from
                // the end of CheckedNodes toward the start.
                for (var i = treeViewSource.CheckedNodes.Count - 1; i >= 0; i--)
                {
                    var node = treeViewSource.CheckedNodes[i];
                    node.Checked = false;
                }


                // Each integer ID is resolved to the item's UniqueId, because tree node values
                // hold unique IDs.
                foreach (int itemId in SelectedItems)
                {
                    var item = list.GetItemById(itemId);
                    SelectItemInTree(treeViewSource.Nodes, item.UniqueId.ToString());
                }

                // CheckedNodes counts checked nodes at every depth. The root is checked only when
                // that total equals its direct child count, for example 3 checked items under a
                // root with 3 children.
                if (treeViewSource.Nodes[0].ChildNodes.Count == treeViewSource.CheckedNodes.Count)
                {
                    treeViewSource.Nodes[0].Checked = true;
                }
            }

            if (!string.IsNullOrEmpty(CheckedItemsQuery))
            {

                // Empty entries are skipped, so "4,,7," checks items 4 and 7.
                string[] items = CheckedItemsQuery.Split(',');
                SPList list = SourceList;


                for (int i = 0; i < items.Length; i++)
                {
                    string itemUniqueId = items[i];
                    if (!string.IsNullOrEmpty(itemUniqueId))
                    {
                        SPListItem item = list.GetItemById(int.Parse(itemUniqueId));
                        SelectItemInTree(treeViewSource.Nodes, item.UniqueId.ToString());
                    }
                }
                // Same rule as above for marking the root as checked.
                if (treeViewSource.Nodes[0].ChildNodes.Count == treeViewSource.CheckedNodes.Count)
                {
                    treeViewSource.Nodes[0].Checked = true;
                }
            }
        }


        private void SelectItemInTree(TreeNodeCollection collection, string nodeValue)
        {
            // Depth-first search. A matching node is checked, and its own children are not
            // searched.
            foreach (TreeNode node in collection)
            {
                if (node.Value == nodeValue)
                {
                    node.Checked = true;
                }
                else
                {
                    SelectItemInTree(node.ChildNodes, nodeValue);
                }
            }

        }

        internal List<Guid> GetCheckedItemIds()
        {
            List<Guid> selectedItems = new List<Guid>();

            SPList list = SourceList;
            foreach (TreeNode node in treeViewSource.CheckedNodes)
            {
                // Only leaves count. Group nodes always receive the item that created them and
                // folders with content have children, so these are skipped.
                if (node.ChildNodes.Count == 0)
                {
                    // Any node whose value is not a GUID, or whose lookup throws, is silently left
                    // out of the result.
                    try
                    {
                        SPListItem selectedItem = list.GetItemByUniqueId(new Guid(node.Value));

                        if (selectedItem != null) selectedItems.Add(selectedItem.UniqueId);
                    }
                    catch { }
                }
            }
            return selectedItems;

        }


        [Obsolete]
        private void BuildComponentsTree()
        {

            BuildTreeView(treeViewSource);

        }

        [Obsolete]
        private void BuildTreeView(TreeView treeView)
        {
            // Clears the nodes first, so repeated builds do not stack duplicate trees.
            treeView.Nodes.Clear();
            treeView.ShowCheckBoxes = TreeNodeTypes.All;
            treeView.ShowLines = true;
            // The click handler name has to exist in client script on the page. OnPreRender
            // registers the TreeView script bundle.
            treeView.Attributes.Add("onclick", "OnTreeClick(event)");
            treeView.Font.Size = FontUnit.Parse("8pt");
            // Every node starts collapsed. BuildComponentsTree expands only the root afterwards.
            treeView.ExpandDepth = 0;


            BuildComponentsTree(SourceWeb, treeView);

            // Checks are restored from the saved selection only on the first request.
            if (!IsPostBack) RestoreCheckedNodes();

        }

        [Obsolete]
        private void BuildComponentsTree(SPWeb web, TreeView treeControl)
        {

            SPList list = SourceList;

            SPFolder rootFolder;

            if (string.IsNullOrEmpty(SourceFolderUrl))
            {
                rootFolder = list.RootFolder;
            }
            else
            {
                rootFolder = list.ParentWeb.GetFolder(SourceFolderUrl);
            }

            // A folder URL that does not resolve to an existing folder falls back to the list
            // root.
            if (!rootFolder.Exists) rootFolder = list.RootFolder;

            // The root uses the list icon when it is the list's own root, and the folder icon
            // otherwise.
            string iconUrl = (list.RootFolder.UniqueId.Equals(rootFolder.UniqueId)) ? "~/_layouts/15/images/itdl.gif" : "~/_layouts/15/images/folder.gif";

            // The root's value is the folder's UniqueId, and its link opens the folder URL in a
            // new window.
            TreeNode rootNode = new TreeNode(SPHttpUtility.HtmlEncode(RootNodeTitle), rootFolder.UniqueId.ToString(), iconUrl, rootFolder.ServerRelativeUrl, "_blank");
            rootNode.Checked = TreeNodeCheckBoxState;


            Guid viewId = SourceListViewId;
            SPView view = null;
            try
            {
                // Looking up a missing view or Guid.Empty throws. The exception is swallowed and
                // view stays null.
                view = list.Views[viewId];
            }
            catch { }
            // Source priority: an explicit item list, then a stored CAML query, then the view.
            // Only the last path honors SourceFolderUrl.
            if (SourceItems != null)
            {
                BuildTreeByItems(rootNode, list.BaseType.Equals(SPListTemplateType.GenericList));
            }
            else if (!string.IsNullOrEmpty(CamlQuery))
            {
                BuildTreeByCamlQuery(rootNode, list);
            }
            else
            {
                // Without a view, folders are expanded recursively. With a view, folders appear as
                // plain nodes, and the view's scope decides what is returned.
                bool isFolderNeeded = (view == null);
                BuildTreeByView(view, rootFolder, rootNode, rootNode.Checked, true, isFolderNeeded, 0);
            }


            treeControl.Nodes.Add(rootNode);

            // IsEmpty reports whether the build produced any child under the root. An empty tree
            // also skips expanding the root.
            if (rootNode.ChildNodes.Count == 0)
            {
                IsEmpty = true;
                return;
            }
            else
            {
                IsEmpty = false;
            }
            rootNode.Expand();
        }

        private string GetTitle(SPListItem currentItem)
        {
            // Defaults to the item's Name. The settings' display field value replaces it when that
            // value is not null.
            string title = currentItem.Name;

            SettingsListItem currentSettings = Settings;
            if (currentSettings != null)
            {
                var displayField = Settings.DisplayField;
                if (displayField != null)
                {
                    object titleObj = currentItem[Settings.DisplayField.Id];
                    if (titleObj != null)
                    {
                        title = titleObj.ToString();
                    }
                }

            }
            // A title left empty is replaced with a localized placeholder.
            if (string.IsNullOrEmpty(title))
            {
                title = ResourceHelper.GetLocalizedString("Msg_NoTitle");
            }
            // Encoded because node text is rendered as HTML. The group nodes below rely on that
            // rendering to show markup.
            return SPHttpUtility.HtmlEncode(title);
        }

        private TreeNode BuildTreeByCamlQuery(TreeNode rootNode, SPList list)
        {
            SPQuery query = new SPQuery();

            // Always starts at the list root, whatever SourceFolderUrl says, and RecursiveAll
            // returns items from every subfolder in one flat result.
            query.Folder = list.RootFolder;
            // Sets the largest possible row limit so that paging does not cut the result short.
            query.RowLimit = uint.MaxValue;
            query.Query = CamlQuery;
            query.ViewAttributes += "Scope='RecursiveAll'";

            var items = list.GetItems(query);
            foreach (SPListItem item in items)
            {
                // Folder rows are skipped, so the tree holds only items, directly under the root.
                if (item.Folder != null) continue;
                var title = GetTitle(item);

                // Document library items link to the file itself, and other list items link to
                // their display form.
                if (item.ParentList.BaseType == SPBaseType.DocumentLibrary)
                {
                    string imageUrl = (item.File != null) ? string.Format("~/_layouts/15/images/{0}", item.File.IconUrl) : "~/_layouts/15/images/icgen.gif";
                    TreeNode node = new TreeNode(title, item.UniqueId.ToString(), imageUrl);
                    // A root web's server-relative URL is "/", which is dropped to avoid a double
                    // slash when the item URL is appended.
                    string serverUrl = item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl;
                    node.NavigateUrl = serverUrl + "/" + item.Url;
                    rootNode.ChildNodes.Add(node);
                }
                else
                {
                    TreeNode node = new TreeNode(title, item.UniqueId.ToString(), "~/_layouts/15/images/icgen.gif");
                    // The display form URL gets the item's integer ID as the ID query parameter,
                    // and the link opens in a new window.
                    node.NavigateUrl = string.Format("{0}?ID={1}", item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
                    node.Target = "_blank";
                    rootNode.ChildNodes.Add(node);


                }
            }
            return rootNode;
        }


        private TreeNode BuildTreeByItems(TreeNode rootNode, bool isIssue)
        {


            // Same node layout as BuildTreeByCamlQuery, but the items come from SourceItems in
            // their given order, and folders are skipped.
            foreach (SPListItem currentItem in SourceItems)
            {
                if (currentItem.Folder != null) continue;

                var title = GetTitle(currentItem);

                if (currentItem.ParentList.BaseType == SPBaseType.DocumentLibrary)
                {
                    string imageUrl = (currentItem.File != null) ? string.Format("~/_layouts/15/images/{0}", currentItem.File.IconUrl) : "~/_layouts/15/images/icgen.gif";
                    TreeNode node = new TreeNode(title, currentItem.UniqueId.ToString(), imageUrl);
                    string serverUrl = currentItem.Web.ServerRelativeUrl.Equals("/") ? string.Empty : currentItem.Web.ServerRelativeUrl;
                    node.NavigateUrl = serverUrl + "/" + currentItem.Url;
                    rootNode.ChildNodes.Add(node);
                }
                else
                {
                    TreeNode node = new TreeNode(title, currentItem.UniqueId.ToString(), "~/_layouts/15/images/icgen.gif");
                    node.NavigateUrl = string.Format("{0}?ID={1}", currentItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, currentItem.ID);
                    node.Target = "_blank";
                    rootNode.ChildNodes.Add(node);


                }
            }
            return rootNode;
        }



        private TreeNode BuildTreeByView(SPView view, SPFolder rootFolder, TreeNode currentNode, bool ischecked, bool isNavigateUrlNeeded, bool isFolderNeeded, int itemCount)
        {
            List<SimpleFilter> filterKeys = Filters;

            var sourceList = SourceList;
            var query = new SPQuery();
            // Without a Scope attribute the query returns only the direct children of this folder.
            // That is why folders need recursion to show their content.
            query.Folder = rootFolder;
            var fieldId = new List<Guid>();

            if (view != null)
            {
                try
                {
                    // The view's CAML, including any OrderBy and GroupBy, becomes the starting
                    // query. A failure while reading it is traced and the query is left as far as
                    // it got.
                    query.Query = view.Query;
                    if (view.Scope == SPViewScope.Recursive)
                    {
                        query.ViewAttributes += "Scope=\"Recursive\"";
                    }
                    // Group-by columns come from the view's query text. Only the first two are
                    // used below.
                    fieldId = ReadGroupByColumns(sourceList, view.Query);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
            }

            // if there are some filter keys
            if (filterKeys != null && IsFilteredViewSelected)
            {
                // Runs only when a filter list is present and IsFilteredViewSelected is true.
                string filterItems = null;
                int filterKeysCount = 0;
                foreach (var filterKey in filterKeys)
                {

                    // A value of "Asc" or "Desc" is a sort instruction for the named field, not a
                    // value to match.
                    if (filterKey.Value == "Asc" || filterKey.Value == "Desc")
                    {

                        // With no query yet, a sort by ID is seeded so that there is an OrderBy
                        // element to extend.
                        if (string.IsNullOrEmpty(query.Query)) query.Query = "<OrderBy><FieldRef Name='ID' /></OrderBy>";
                        // The closing tag is removed only when the query ends with it. The new
                        // FieldRef and a closing tag are then appended.
                        query.Query = query.Query.EndsWith("</OrderBy>") ? query.Query.Substring(0, query.Query.Length - "</OrderBy>".Length) : query.Query;
                        String ascending = (filterKey.Value == "Asc") ? "TRUE" : "FALSE";
                        // For example, the seeded query plus a Desc filter on Created becomes an
                        // OrderBy with FieldRef ID followed by FieldRef Created Ascending='FALSE'.
                        query.Query += "<FieldRef Name='" + SecurityElement.Escape(filterKey.Field) + "' " + "Ascending='" + ascending + "' />" + "</OrderBy>";

                    }
                    else
                    {
                        // Filters whose field has no matching static name in the list are ignored
                        // and not counted.
                        var field = sourceList.Fields.TryGetFieldByStaticName(filterKey.Field);

                        if (field != null)
                        {
                            if (field.Type == SPFieldType.DateTime)
                            {
                                // The value is split on '-' into year, month and day, in that
                                // order, and converted to an ISO 8601 string for the Value
                                // element.
                                var valueParts = filterKey.Value.Split('-');
                                var isoTime = SPUtility.CreateISO8601DateTimeFromSystemDateTime(new DateTime(int.Parse(valueParts[0]), int.Parse(valueParts[1]), int.Parse(valueParts[2])));
                                // StorageTZ='FALSE' is set only on date comparisons.
                                filterItems += string.Format("<Eq><FieldRef Name='{0}'/><Value Type='{1}' StorageTZ='FALSE' >{2}</Value></Eq>", filterKey.Field, field.Type, isoTime);
                            }
                            else
                            {
                                filterItems += string.Format("<Eq><FieldRef Name='{0}'/><Value Type='{1}'>{2}</Value></Eq>", filterKey.Field, field.Type, SecurityElement.Escape(filterKey.Value));
                            }
                            filterKeysCount++;
                            // Each condition after the first wraps everything so far, which keeps
                            // CAML And binary. Conditions A, B, C become And(And(A,B),C).
                            if (filterKeysCount >= 2) filterItems = "<And>" + filterItems + "</And>";
                        }

                    }
                }

                if (!string.IsNullOrEmpty(filterItems))
                {
                    // The Where clause is appended after whatever the query already holds,
                    // including any OrderBy or GroupBy.
                    query.Query = query.Query + "<Where>" + filterItems + "</Where>";
                }
            }

            var items = sourceList.GetItems(query);



            // GroupField
            string GF1Title = (fieldId.Count > 0) ? sourceList.Fields[fieldId[0]].Title : string.Empty;
            // Titles of the first and second group-by fields, shown in the group node labels. An
            // empty string means that level is not used.
            string GF2Title = (fieldId.Count > 1) ? sourceList.Fields[fieldId[1]].Title : string.Empty;
            // Starting values that no real field text is expected to match, so the first item
            // always opens a new group.
            string GF1Value = "Prirador#NON#";
            string GF2Value = "Prirador#NON#";

            // Groups are opened only when a value changes from the previous item. A value that
            // comes back after another value gets a second, separate group node.
            TreeNode firstGroupNode = null;
            TreeNode secondGroupNode = null;

            int itemsCountForLayer1 = 0;
            int itemsCountForLayer2 = 0;

            foreach (SPListItem currentItem in items)
            {
                // itemCount is passed by value into recursive calls, so items counted inside a
                // subfolder are not added to this level's count.
                itemCount++;
                var title = GetTitle(currentItem);
                var node = new TreeNode(title);
                // Every node takes the caller's checked state.
                node.Checked = ischecked;
                node.Target = "_blank";

                // Folder rows keep the folder's UniqueId as their value and link to the folder
                // URL.
                if (currentItem.Folder != null)
                {
                    node.Value = currentItem.Folder.UniqueId.ToString();
                    node.ImageUrl = "~/_layouts/15/images/folder.gif";
                    if (isNavigateUrlNeeded)
                    {
                        node.NavigateUrl = currentItem.Folder.ServerRelativeUrl;

                    }

                    // Recursion happens only when no view was found. It descends with the same
                    // view, filters and checked state.
                    if (isFolderNeeded)
                    {
                        BuildTreeByView(view, currentItem.Folder, node, ischecked, true, isFolderNeeded, itemCount);
                    }
                }
                else
                {
                    string nodeValue = string.Empty;
                    node.ImageUrl = "~/_layouts/15/images/icgen.gif";
                    string nodeUrl = string.Empty;
                    // In document libraries the node value is the file's UniqueId, and the node
                    // shows the file's own icon.
                    if (sourceList.BaseType == SPBaseType.DocumentLibrary)
                    {
                        // Other lists use the item's UniqueId as the value. Issue lists get the
                        // issue icon.
                        nodeValue = currentItem.File.UniqueId.ToString();
                        node.ImageUrl = string.Format("~/_layouts/15/images/{0}", currentItem.File.IconUrl);
                        if (isNavigateUrlNeeded)
                        {
                            string webUrl = currentItem.Web.ServerRelativeUrl.Equals("/") ? string.Empty : currentItem.Web.ServerRelativeUrl;
                            nodeUrl = webUrl + "/" + currentItem.Url;
                        }

                    }
                    else
                    {
                        nodeValue = currentItem.UniqueId.ToString();
                        // Place Issue image
                        if (sourceList.BaseType == SPBaseType.Issue)
                        {
                            node.ImageUrl = "~/_layouts/15/images/itissue.gif";
                        }
                        if (isNavigateUrlNeeded)
                        {
                            // Links to the display form with the item's integer ID.
                            nodeUrl = string.Format("{0}?ID={1}", currentItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, currentItem.ID);
                        }



                    }
                    node.Value = nodeValue;


                    if (!string.IsNullOrEmpty(nodeUrl))
                        node.NavigateUrl = nodeUrl;

                }

                // With group-by fields, the node goes under a group node. Otherwise it goes
                // directly under currentNode.
                if (fieldId.Count > 0)
                {

                    // Group values are compared as display text. A null field value becomes an
                    // empty string, so all such items share one group.
                    string GF1NewValue = (currentItem[fieldId[0]] != null) ? currentItem.Fields[fieldId[0]].GetFieldValueAsText(currentItem[fieldId[0]]) : string.Empty;


                    if (fieldId.Count > 1)
                    {
                        string GF2NewValue = (currentItem[fieldId[1]] != null) ? currentItem.Fields[fieldId[1]].GetFieldValueAsText(currentItem[fieldId[1]]) : string.Empty;
                        // If the first value is unchanged, only a change in the second value opens
                        // a new second-level node under the current first-level group.
                        if (GF1Value == GF1NewValue)
                        {
                            if (GF2Value != GF2NewValue)
                            {
                                GF2Value = GF2NewValue;
                                // Group nodes get an empty GUID as value and no icon.
                                secondGroupNode = new TreeNode(GF2Value, Guid.Empty.ToString(), "");
                                firstGroupNode.ChildNodes.Add(secondGroupNode);
                                itemsCountForLayer2 = 0;
                            }
                        }
                        else
                        {
                            // A new first-level value resets both counters and opens a new
                            // first-level node with a fresh second-level node inside it.
                            itemsCountForLayer1 = 0;
                            itemsCountForLayer2 = 0;
                            GF1Value = GF1NewValue;
                            GF2Value = GF2NewValue;
                            firstGroupNode = new TreeNode(GF1Value, Guid.Empty.ToString(), "");
                            secondGroupNode = new TreeNode(GF2Value, Guid.Empty.ToString(), "");
                            firstGroupNode.ChildNodes.Add(secondGroupNode);
                            currentNode.ChildNodes.Add(firstGroupNode);
                        }

                    }
                    else if (GF1Value != GF1NewValue)
                    {
                        // With one group field, a change of value opens a new first-level node
                        // under currentNode.
                        itemsCountForLayer1 = 0;
                        GF1Value = GF1NewValue;
                        firstGroupNode = new TreeNode(GF1Value, Guid.Empty.ToString(), "");
                        currentNode.ChildNodes.Add(firstGroupNode);
                    }


                    // With two group fields, items go into the second-level node, which expands on
                    // click.
                    if (fieldId.Count > 1)
                    {
                        secondGroupNode.ChildNodes.Add(node);
                        secondGroupNode.Checked = ischecked;
                        secondGroupNode.SelectAction = TreeNodeSelectAction.Expand;
                    }
                    else
                    {
                        firstGroupNode.ChildNodes.Add(node);
                    }

                    // The label is rebuilt after each item so the count shown stays current. Items
                    // with values A, A, B give "A (2)" and then "B (1)".
                    itemsCountForLayer1++;
                    // Field title and value are HTML-encoded before being placed inside the styled
                    // markup.
                    firstGroupNode.Text = string.Format("<span style=\"color:#003399;font-weight:bold;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:Black;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", SPHttpUtility.HtmlEncode(GF1Title), SPHttpUtility.HtmlEncode(GF1Value), itemsCountForLayer1);



                    firstGroupNode.Checked = ischecked;
                    firstGroupNode.SelectAction = TreeNodeSelectAction.Expand;

                    if (fieldId.Count > 1)
                    {
                        itemsCountForLayer2++;
                        secondGroupNode.Text = string.Format("<span style=\"color:#003399;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:#4c4c4c;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", SPHttpUtility.HtmlEncode(GF2Title), SPHttpUtility.HtmlEncode(GF2Value), itemsCountForLayer2);



                    }
                }
                else
                {
                    currentNode.ChildNodes.Add(node);
                }
                // The limit is checked after the item is added, so a limit of 5 stops the loop
                // right after the fifth item at this level.
                if (ViewLimit > 0 && itemCount >= ViewLimit) return currentNode;
            }

            return currentNode;
        }

        private static List<Guid> ReadGroupByColumns(SPList list, string query)
        {
            List<Guid> result = new List<Guid>();

            if (!string.IsNullOrEmpty(query))
            {
                try
                {
                    // A view query can hold several top-level elements, such as Where, OrderBy and
                    // GroupBy. Wrapping it in one element lets XmlDocument parse it.
                    query = "<prirador>" + query + "</prirador>";
                    var doc = new XmlDocument();
                    // A null resolver stops external entity or DTD references in the text from
                    // being fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(query);
                    var sNodeName = "GroupBy";
                    var sFieldRefTagName = "FieldRef";
                    // Finds GroupBy elements anywhere in the query, and collects every FieldRef
                    // inside them in document order.
                    var groupedElements = doc.GetElementsByTagName(sNodeName);

                    foreach (var groupedElement in groupedElements)
                    {
                        var fields = ((XmlElement)groupedElement).GetElementsByTagName(sFieldRefTagName);
                        foreach (XmlElement field in fields)
                        {
                            // Fields are matched by internal name. A lookup that throws ends
                            // parsing, and the IDs collected so far are returned.
                            result.Add(list.Fields.GetFieldByInternalName(field.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch (Exception)
                {

                }


            }
            return result;

        }

        #region IDisposable Members
        ///<summary>
        ///IDisposable dispose method
        ///</summary>
        void IDisposable.Dispose()
        {
            // Only objects this control opened itself are disposed. The context web is left alone.
            if (ownsWeb)
            {
                var el = web;
                if (el != null)
                {
                    web.Dispose();
                }
                if (dspSite != null)
                {
                    dspSite.Dispose();
                }
            }
            // base.Dispose() calls Control.Dispose directly, so it does not loop back into the
            // override below.
            base.Dispose();
        }

        /// <summary>
        /// Sends the public override through the interface method, so both ways of disposing run
        /// the same cleanup.
        /// </summary>
        public override void Dispose()
        {
            ((IDisposable)this).Dispose();
        }
        #endregion

        #region OnPreRender

        protected override void OnPreRender(EventArgs e)
        {
            // Registers the TreeView client script that the nodes' onclick handler needs.
            AppScripts.AddScript(this, AppScript.TreeView);
            base.OnPreRender(e);
        }

        /// <summary>
        /// True only when SourceWeb opened its own SPSite and SPWeb.
        /// </summary>
        private bool ownsWeb;
        private SPWeb web;
        private SPSite dspSite;

        /// <summary>
        /// Like the other plain fields below, this is not kept in ViewState and resets on every
        /// request.
        /// </summary>
        private bool shouldRebuildTree;

        private bool isFilteredViewSelected;
        bool isEmpty;


        /// <summary>
        /// Applied by BuildTreeByView only when isFilteredViewSelected is true.
        /// </summary>
        List<SimpleFilter> filters;


        /// <summary>
        /// When set, this list takes priority over both the CAML query and the view in
        /// BuildComponentsTree.
        /// </summary>
        List<SPListItem> sourceItems;
        /// <summary>
        /// Cached settings for the source list, loaded on first use by the Settings property.
        /// </summary>
        private SettingsListItem settings;
        #endregion
    }

    /// <summary>
    /// One filter entry. Field is a static field name, and Value is either a value to match or the
    /// sort direction "Asc" or "Desc".
    /// </summary>
    public class SimpleFilter
    {
        private string filterValue;
        private string filterField;
        public SimpleFilter(string value, string field)
        {
            Value = value;
            Field = field;
        }

        public string Value
        {
            get
            {
                return filterValue;
            }

            set
            {
                filterValue = value;
            }
        }

        public string Field
        {
            get
            {
                return filterField;
            }

            set
            {
                filterField = value;
            }
        }
    }

    /// <summary>
    /// Used in a using block: the constructor turns off item event firing and Dispose restores the
    /// earlier state. Deriving from SPItemEventReceiver gives access to the EventFiringEnabled
    /// property.
    /// </summary>
    public class DisabledItemEventsScope : SPItemEventReceiver, IDisposable
    {
        private bool previousEventFiringEnabled;

        /// <summary>
        /// Saves the current flag first, so nested scopes restore the state that was in force when
        /// each scope began.
        /// </summary>
        public DisabledItemEventsScope()
        {
            previousEventFiringEnabled = EventFiringEnabled;
            EventFiringEnabled = false;
        }

        /// <summary>
        /// Restores the saved value instead of forcing it back on, so an outer scope that had
        /// disabled events stays disabled.
        /// </summary>
        public void Dispose()
        {
            EventFiringEnabled = previousEventFiringEnabled;
        }
    }
}
