/*
 * Shows a SharePoint folder or list as a tree of checkable nodes and deletes the items and folders
 * the user checks. OnInit wires the buttons and the view dropdown; OnLoad checks the license,
 * fills the dropdown on first load, calls ApplyViewMode and re-checks any preset item IDs. The
 * selected dropdown value chooses the plain tree, the CAML builder, the fast search panel or the
 * taxonomy picker. BuildTree then fills the tree from the CAML query if one is set, else from the
 * taxonomy items if any, else by walking the folder. The folder, list, site URL, ids and Settings
 * must be set before OnLoad, because LoadViewOptions and BuildTree read them without null checks.
 * The delete buttons run DeleteFiles and then SaveData, which redirects, closes the dialog in
 * OnPreRender, or switches to fast search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.FileDeleter.AdvancedFilter;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter
{
    /// <summary>
    /// User control whose state lives in plain fields, so everything except the taxonomy flag in
    /// ViewState must be set again on each request.
    /// </summary>
    public class PriradorTreeControl : UserControl
    {
        #region Fields

        private const string FolderImageUrl = "~/_layouts/15/images/folder.gif";
        private const string ListImageUrl = "~/_layouts/15/images/itdl.gif";
        private const string GenericImageUrl = "~/_layouts/15/images/icgen.gif";
        private const string IconUrlFormat = "~/_layouts/15/images/{0}";

        protected TreeView treeView;
        protected TreeNode rootNode;
        protected Button btnDelete;
        protected Button btnDeleteCln;
        protected Button btnCancel;
        protected Button btnCancelCln;
        protected PlaceHolder phContent;
        protected PlaceHolder phLicense;
        protected PlaceHolder phTreeContent;
        protected Label lblView;
        protected DropDownList ddlView1;
        protected Panel panelTree;
        protected Button btnCamlQuery;
        protected Button btnTaxonomy;
        protected CamlBuilderControl camlBuilderControl;
        protected Panel panelCamlBuilder;
        protected Panel panelFastSearch;
        protected FastSearchControl fastSearchControl;
        protected Panel panelTaxonomyControl;

        /// <summary>
        /// Set by SaveData when the request carries IsDlg=1; OnPreRender then emits the script that
        /// closes the modal dialog.
        /// </summary>
        private bool isDialog;
        /// <summary>
        /// Exposed as IsDialogMode. When true, the cancel buttons get no client-side dialog close,
        /// ReturnUrl reads the Redirect parameter, and SaveData shows fast search instead of
        /// redirecting.
        /// </summary>
        private bool addTaxonomyControl;
        private SPFolder folder;
        private string siteUrl;
        private string rootNavigateUrl;
        private SPList currentList;
        /// <summary>
        /// Exposed as ListId and used as a list id: HasTaxonomyField looks the list up with it, and
        /// the CAML builder and the taxonomy and fast search helpers receive it.
        /// </summary>
        private Guid siteId;
        /// <summary>
        /// Exposed as SelectedViewId and holding the selected dropdown value. Guid.Empty means the
        /// plain tree; any other value is looked up as a list view in LoadTreeView.
        /// </summary>
        private Guid currentListId;
        /// <summary>
        /// Integer list item IDs that CheckNodes marks as checked after the first tree build.
        /// </summary>
        private List<int> selectedIDs;
        /// <summary>
        /// CAML query text exposed as CamlQuery; when it is non-empty, BuildTree uses
        /// LoadTreeViewCAMLBuilder ahead of every other source.
        /// </summary>
        private string compareField;

        /// <summary>
        /// Items found by the taxonomy picker; BuildTree uses them only when the CAML query is
        /// empty.
        /// </summary>
        private List<SPListItem> taxonomyItemKeys;
        /// <summary>
        /// Supplies the enable flags, DefaultFilter and LimitView that drive the dropdown contents
        /// and the per-folder item cap.
        /// </summary>
        private SettingsListItem currentSettings;

        #endregion

        #region Properties

        private bool IsDialog
        {
            get { return isDialog; }
            set { isDialog = value; }
        }

        internal bool IsDialogMode
        {
            get { return this.addTaxonomyControl; }
            set { this.addTaxonomyControl = value; }
        }

        internal SPFolder CurrentFolder
        {
            get { return this.folder; }
            set { this.folder = value; }
        }

        internal string SiteUrl
        {
            get { return this.siteUrl; }
            set { this.siteUrl = value; }
        }

        internal string RootNavigateUrl
        {
            get { return this.rootNavigateUrl; }
            set { this.rootNavigateUrl = value; }
        }

        internal SPList CurrentList
        {
            get { return this.currentList; }
            set { this.currentList = value; }
        }

        internal Guid ListId
        {
            get { return siteId; }
            set { siteId = value; }
        }

        internal Guid SelectedViewId
        {
            get { return this.currentListId; }
            set { this.currentListId = value; }
        }

        internal List<int> CheckedItemIds
        {
            get { return this.selectedIDs; }
            set { this.selectedIDs = value; }
        }

        internal string CamlQuery
        {
            get { return compareField; }
            set { compareField = value; }
        }

        internal List<SPListItem> TaxonomyItems
        {
            get { return taxonomyItemKeys; }
            set { taxonomyItemKeys = value; }
        }

        internal string ReturnUrl
        {
            get 
            {
                // In IsDialogMode the Redirect query parameter wins, falling back to the
                // URL-decoded value stored by the setter; otherwise the Source parameter is used,
                // so a set value is only read back in that mode.
                return addTaxonomyControl ? (string.IsNullOrEmpty(Request["Redirect"]) ? HttpUtility.UrlDecode(this.stRedirectUrl) : Request["Redirect"]) 
                    : Request["Source"];
            }
            set { stRedirectUrl = value; }
        }

        internal SettingsListItem Settings
        {
            get { return currentSettings; }
            set { currentSettings = value; }
        }


        private string stRedirectUrl = string.Empty;

        #endregion

        #region Events

        /// <summary>
        /// Each button pair shares one server handler, so both buttons of a pair behave the same.
        /// </summary>
        private void AddEvents()
        {
            this.btnDelete.Click += BtnDelete_Click;
            this.btnDeleteCln.Click += BtnDelete_Click;

            this.btnCancel.Click += BtnCancel_Click;
            this.btnCancelCln.Click += BtnCancel_Click;

            this.ddlView1.SelectedIndexChanged += DdlView_SelectedIndexChange;

            this.btnCamlQuery.Click += BtnCamlQuery_Click;
            this.btnTaxonomy.Click += BtnTaxonomy_Click;

            // Outside IsDialogMode, cancel closes the hosting modal dialog in the browser; the
            // server handler still runs if a postback happens.
            if (!addTaxonomyControl)
            {
                this.btnCancel.OnClientClick = "window.frameElement.commonModalDialogClose(1,'');";
                this.btnCancelCln.OnClientClick = "window.frameElement.commonModalDialogClose(1,'');";
            }

            // The fast search script is assigned first and the confirm call is appended, so the
            // postback goes ahead only when ConfirmDelete returns true.
            this.btnDelete.OnClientClick = fastSearchControl.GetDownloadCallScript();
            this.btnDeleteCln.OnClientClick = fastSearchControl.GetDownloadCallScript();

            this.btnDelete.OnClientClick += "return ConfirmDelete(this);";
            this.btnDeleteCln.OnClientClick += "return ConfirmDelete(this);";
        }

        private void LoadResource()
        {
            /* Replace buttons title*/
            this.btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            this.btnCancelCln.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            this.btnDelete.Text = ResourceHelper.GetLocalizedString("Button_Delete");
            this.btnDeleteCln.Text = ResourceHelper.GetLocalizedString("Button_Delete");
            this.btnCamlQuery.Text = ResourceHelper.GetLocalizedString("Button_CamlQuery");
            this.btnTaxonomy.Text = ResourceHelper.GetLocalizedString("Button_Taxonomy");

            lblView.Text = ResourceHelper.GetLocalizedString("Label_View");
        }

        #endregion

        #region Events Treatment

        /// <summary>
        /// Handlers are attached in OnInit so they exist before ASP.NET raises postback events
        /// after load.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.AddEvents();
            this.LoadResource();
        }

        protected override void OnLoad(EventArgs e)
        {
            // With no valid license the tree area is hidden and nothing else loads, including the
            // dropdown and the tree.
            bool showContent = LicensePartBase.CheckLicense(new LicensePartBase() {Page = Page}, phLicense, true);

             if(!showContent){
                 phTreeContent.Visible = false;
                 return;
             }

            // Runs on first load, and again whenever the dropdown came back empty. Passing true
            // keeps ApplyViewMode from reading the CAML builder, and CheckNodes comes last because
            // it needs the tree that ApplyViewMode builds.
            if (!IsPostBack || ddlView1.Items.Count == 0)
            {
                LoadViewOptions();
                ApplyViewMode(true);
                CheckNodes(); 
                
            }

            // LoadTaxonomyControl sets this ViewState flag and ApplyViewMode clears it, so the
            // taxonomy panel is loaded again on every postback while the taxonomy option stays
            // selected.
            var isAddedTaxonomyControl = this.ViewState["AddTaxonomyControl"] != null;

            if(isAddedTaxonomyControl && this.IsPostBack && this.ddlView1.SelectedValue.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E"))
                this.LoadTaxonomyControl();
        }

        private void BtnCamlQuery_Click(object sender, System.EventArgs e)
        {
            // A non-empty query makes BuildTree list the CAML results instead of walking the
            // folder.
            compareField = camlBuilderControl.GetCamlQuery();
            
            BuildTree();
        }

        private void BtnTaxonomy_Click(object sender, System.EventArgs e)
        {
            // The taxonomy results are used only while the CAML query is empty, because BuildTree
            // checks the query first.
            taxonomyItemKeys = TaxonomyControlHelper.FindTaggedItems(panelTaxonomyControl);
            
            BuildTree();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            // Deletion happens first; SaveData then decides whether the page redirects, closes the
            // dialog or shows fast search.
            DeleteFiles();
            SaveData();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Redirects only to a URL that IsLocalUrl accepts; any other value leaves the page
            // where it is.
            if (!string.IsNullOrEmpty(ReturnUrl) && IsLocalUrl(ReturnUrl)) 
                HttpContext.Current.Response.Redirect(ReturnUrl);
        }

        private bool IsLocalUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
                return false;

            if (!uri.IsAbsoluteUri)
                return !url.StartsWith("//") && !url.StartsWith("/\\") && !url.StartsWith("\\");

            return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        private void SaveData()
        {
            // In IsDialogMode no redirect happens; the fast search panel is shown instead.
            if (addTaxonomyControl)
            {
                LoadFastSearchControl();
                return;
            }

            // Only the exact value "1" counts; the flag makes OnPreRender close the dialog rather
            // than redirect.
            if (Request["IsDlg"] != null && Request["IsDlg"] == "1")
            {
                this.IsDialog = true;
                return;
            }

            if (!string.IsNullOrEmpty(ReturnUrl) && IsLocalUrl(ReturnUrl)) 
                HttpContext.Current.Response.Redirect(ReturnUrl);
        }

        /// <summary>
        /// Clears the dropdown and rebuilds it, starting with Guid.Empty for the plain tree, then
        /// the enabled special modes, then the list's views. The special modes use fixed GUID
        /// strings that ApplyViewMode and OnLoad compare against.
        /// </summary>
        internal void LoadViewOptions()
        {
            ddlView1.Items.Clear();

            this.ddlView1.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            if (currentSettings.IsEnableCamlFilter)
                ddlView1.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));

            if (currentSettings.IsEnableFastSearch)
                ddlView1.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));
            


            // HasTaxonomyField opens its own site from siteUrl and siteId, while the views below
            // come from the current folder's list.
            if (HasTaxonomyField() && currentSettings.IsEnableTaxonomy)
                ddlView1.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));

            SPWeb web = this.folder.ParentWeb;
            SPList list = web.Lists[this.folder.ParentListId];
            foreach (SPView view in list.Views)
            {
                // Hidden views, views that need client integration and read-only views are
                // skipped.
                if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView)
                {
                    ddlView1.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                }
            }
            
            /*Select default view*/
            var defaultViewItem = ddlView1.Items.FindByValue(currentSettings.DefaultFilter);
            // If DefaultFilter matches no option value, the current selection is left as it is,
            // normally the first (tree) entry.
            if (defaultViewItem != null)
            {
                ddlView1.ClearSelection();
                defaultViewItem.Selected = true;
            }
        }

        /// <summary>
        /// Rebuilds the tree from scratch on each call, so earlier check states are lost unless
        /// CheckNodes runs afterwards.
        /// </summary>
        internal void BuildTree()
        {
            this.treeView.Nodes.Clear();

            this.treeView.ShowLines = true;
            this.treeView.ExpandDepth = 0;
            this.treeView.ShowCheckBoxes = TreeNodeTypes.All;

            this.treeView.Font.Size = FontUnit.Parse("8pt");
            this.treeView.Attributes.Add("onclick", "OnTreeClick(event)");

            // Cancel is hidden only in IsDialogMode when there is no ReturnUrl to go back to.
            btnCancel.Visible = !addTaxonomyControl || !string.IsNullOrEmpty(ReturnUrl);
            btnCancelCln.Visible = btnCancel.Visible;

            // When the parent folder's name is empty, the root shows the list title instead of the
            // folder name.
            string nameFolder = string.IsNullOrEmpty(this.folder.ParentFolder.Name) ? this.currentList.Title : this.folder.Name;
            
            string img;
            img = this.currentList.RootFolder.UniqueId.Equals(this.folder.UniqueId) ? "~/_layouts/15/images/itdl.gif" : "~/_layouts/15/images/folder.gif";

            // The root node's value is the folder's UniqueId; DeleteFiles compares against it so
            // the root folder itself is never deleted.
            this.rootNode = new TreeNode(nameFolder, this.folder.UniqueId.ToString(), img, RootNavigateUrl, "_blank");
            this.rootNode.Expand();
            this.rootNode.Checked = true;

            // Source priority is the CAML query, then the taxonomy results, then the folder walk.
            if (!string.IsNullOrEmpty(compareField))
            {
                LoadTreeViewCAMLBuilder(rootNode);
            } 
            else if (taxonomyItemKeys != null)
            {
                LoadTreeViewTaxonomyBuilder(rootNode, this.currentList.BaseType.Equals(SPListTemplateType.GenericList));
            }
            else
            {
                // Recursion into subfolders happens only when no view is selected; item counting
                // starts at 0 for the root folder.
                LoadTreeView(this.folder, this.rootNode, true, true, Guid.Empty.Equals(this.currentListId), 0);
            }

            this.treeView.Nodes.Add(this.rootNode);
        }

        internal void LoadTaxonomyControl()
        {
            this.panelTaxonomyControl.Visible = true;
            this.panelTree.Visible = true;
            // The last argument tells the helper whether the configured default filter is the
            // taxonomy option.
            TaxonomyControlHelper.LoadTaxonomyControl(this.Page, this.panelTaxonomyControl, siteUrl, siteId, currentSettings.DefaultFilter.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E"));

            this.panelCamlBuilder.Visible = false;
            this.panelFastSearch.Visible = false;

            // Read by OnLoad on later postbacks to reload this control.
            this.ViewState["AddTaxonomyControl"] = true;
        }

        private void LoadFastSearchControl()
        {
            this.panelFastSearch.Visible = true;
            this.fastSearchControl.RegisterFastSearchInit(siteUrl, siteId);

            this.panelCamlBuilder.Visible = false;
            this.panelTaxonomyControl.Visible = false;
            // The tree panel is hidden, so in this mode DeleteFiles takes the fast search branch.
            this.panelTree.Visible = false;
        }

        private void LoadCamlBuilderControl()
        {
            this.panelCamlBuilder.Visible = true;
            this.panelTree.Visible = true;
            this.panelFastSearch.Visible = false;
            this.panelTaxonomyControl.Visible = false;

            camlBuilderControl.SiteUrl = this.siteUrl;
            // Passes siteId as the list id, as everywhere else in this control.
            camlBuilderControl.ListId = this.siteId.ToString();
            camlBuilderControl.BindExpressionBuilder();

            // Restores a query kept from an earlier request; the tree itself is built only when
            // the CAML button is clicked.
            if(!string.IsNullOrEmpty(compareField))
                camlBuilderControl.SetCamlQuery(compareField);
        }

        private void LoadTreeViewDefault()
        {
            this.panelCamlBuilder.Visible = false;
            this.panelFastSearch.Visible = false;
            this.panelTaxonomyControl.Visible = false;
            this.panelTree.Visible = true;

            BuildTree();
        }

        #endregion

        #region Main methods       

        private void DdlView_SelectedIndexChange(object sender, EventArgs e)
        {
            // Every dropdown value is a GUID string, so this parse succeeds for all options built
            // by LoadViewOptions.
            this.currentListId = new Guid(ddlView1.SelectedValue);
            // Passing false captures the CAML builder's current query before the mode changes.
            ApplyViewMode(false);
        }

        /// <summary>
        /// Check some selected nodes
        /// </summary>
        private void CheckNodes()
        {
            // Does nothing when there are no IDs or no tree, for example in CAML or fast search
            // mode before any tree is built.
            if (selectedIDs == null || selectedIDs.Count == 0 || treeView.Nodes.Count == 0)
                return;

            // Walks backwards so that, if unchecking removes a node from CheckedNodes, the
            // remaining indexes don't shift past unvisited nodes.
            for (int i = treeView.CheckedNodes.Count - 1; i >= 0; i--)
            {
                treeView.CheckedNodes[i].Checked = false;
            }

            SPListItem ke;
            foreach (var key in selectedIDs)
            {
                ke = this.CurrentList.GetItemById(key);
                // Nodes are matched on the item's UniqueId as a string, the same form used for
                // node values.
                CheckNode(treeView.Nodes, ke.UniqueId.ToString());
            }

            // The root ends up checked only if every direct child is checked; a root with no
            // children stays checked.
            var isParentChecked = true;
            foreach (TreeNode childNode in treeView.Nodes[0].ChildNodes)
            {
                if (childNode.Checked) continue;
                isParentChecked = false;
                break;
            }
            treeView.Nodes[0].Checked = isParentChecked;
        }

        /// <summary>
        /// Depth-first search. A matching node is checked along with its whole subtree, and the
        /// search does not descend further into it; every node with the same value is matched.
        /// </summary>
        private void CheckNode(TreeNodeCollection nodes, string key)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Value == key)
                {
                    node.Checked = true;
                    CheckAllChilds(node.ChildNodes);
                }
                else
                    CheckNode(node.ChildNodes, key);
            }
        }

        private void CheckAllChilds(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                node.Checked = true;
                CheckAllChilds(node.ChildNodes);
            }
        }

        /// <summary>
        /// Lists one folder's contents under parentNode, using the selected view's query, scope and
        /// group-by when a view is chosen. Nodes are nested under group header nodes for up to two
        /// group-by fields.
        /// </summary>
        private TreeNode LoadTreeView(SPFolder folder, TreeNode parentNode, bool showFolders, bool addLink, bool noView, int limitCount)
        {
            SPWeb web = folder.ParentWeb;
            SPList list = web.Lists[folder.ParentListId];

            SPQuery query = new SPQuery();            
            query.Folder = folder;

            var groupByFields = new List<Guid>();
            // If the view lookup or its query fails, the exception is ignored and the plain folder
            // query runs with no grouping.
            if (!Guid.Empty.Equals(this.currentListId))
            {
                try
                {
                    SPView currentView = list.Views[this.currentListId];
                    query.Query = currentView.Query;

                    if (currentView.Scope == SPViewScope.Recursive)
                        query.ViewAttributes += "Scope=\"Recursive\"";

                    groupByFields = GetGroupByFields(list, currentView.Query);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            var childs = list.GetItems(query);
            
            // Titles of the first two group-by fields, used as labels in the group header text.
            string fieldTag1 = groupByFields.Count > 0 ? list.Fields[groupByFields[0]].Title : string.Empty;
            string fieldTag2 = groupByFields.Count > 1 ? list.Fields[groupByFields[1]].Title : string.Empty;

            // Sentinel starting keys, so the first item's value differs from them and opens the
            // first group.
            var key1 = "Prirador#NON#";
            var key2 = "Prirador#NON#";
            TreeNode newNode = null;
            TreeNode newNode2 = null;

            int groupCount = 0;
            int groupCount2 = 0;

            foreach (SPListItem child in childs)
            {
                string name = string.IsNullOrEmpty(child.Name) ? ResourceHelper.GetLocalizedString("Msg_NoTitle") : child.Name;

                TreeNode childNode = null;

                // Folders, list items and documents each get their own icon, node value and link
                // form.
                if (child.Folder != null)
                {
                    childNode = new TreeNode(name, child.Folder.UniqueId.ToString(), "~/_layouts/15/images/folder.gif");
                    if (addLink)
                    {
                        childNode.NavigateUrl = child.Folder.ServerRelativeUrl;
                        childNode.Target = "_blank";
                    }
                    // The recursive call receives limitCount by value. With LimitView 10, a folder
                    // met as the 5th entry starts its child count at 4 and shows at most 6
                    // entries, while the parent keeps counting from its own value.
                    if (noView)
                        LoadTreeView(child.Folder, childNode, true, true, noView, limitCount);
                }
                else if (child.ParentList.BaseType != SPBaseType.DocumentLibrary)
                {
                    childNode = new TreeNode(name, child.UniqueId.ToString(), "~/_layouts/15/images/icgen.gif");
                    if (addLink)
                    {
                        // List items link to the list's display form with the item ID.
                        childNode.NavigateUrl = string.Format("{0}?ID={1}", child.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, child.ID);
                        childNode.Target = "_blank";
                    }
                }
                else
                {
                    var iconUrl = string.Format("~/_layouts/15/images/{0}", child.File.IconUrl);
                    childNode = new TreeNode(name, child.File.UniqueId.ToString(), iconUrl);

                    if (addLink)
                    {
                        // For the root web "/" the prefix is empty, so "Docs/a.docx" becomes
                        // "/Docs/a.docx"; for the web "/sites/x" it becomes
                        // "/sites/x/Docs/a.docx".
                        var iWebUrl = child.Web.ServerRelativeUrl.Equals("/") ? string.Empty : child.Web.ServerRelativeUrl;
                        childNode.NavigateUrl = iWebUrl + "/" + child.Url;
                        childNode.Target = "_blank";
                    }
                }

                // Every caller here passes true, so all listed entries start checked.
                childNode.Checked = showFolders;

                // A new header is created whenever an item's value differs from the previous
                // item's. Items with the same value share one header only when they arrive one
                // after another.
                if (groupByFields.Count > 0)
                {
                    // A null field value counts as the empty string, so such items group under an
                    // empty label.
                    var value1 = child[groupByFields[0]] != null ? child.Fields[groupByFields[0]].GetFieldValueAsText(child[groupByFields[0]]) : string.Empty;

                    if (groupByFields.Count > 1)
                    {
                        var value2 = child[groupByFields[1]] != null ? child.Fields[groupByFields[1]].GetFieldValueAsText(child[groupByFields[1]]) : string.Empty;

                        // With two levels, the same outer value with a new inner value adds an
                        // inner header under the current outer one; a new outer value starts both
                        // headers afresh.
                        if (key1 == value1)
                        {
                            if (key2 != value2)
                            {
                                key2 = value2;
                                // Header nodes carry Guid.Empty as their value, which separates
                                // them from real items.
                                newNode2 = new TreeNode(key2, Guid.Empty.ToString(), "");
                                newNode.ChildNodes.Add(newNode2);

                                groupCount2 = 0;
                            }
                        }
                        else
                        {
                            groupCount = 0;
                            groupCount2 = 0;

                            key1 = value1;
                            key2 = value2;

                            newNode = new TreeNode(key1, Guid.Empty.ToString(), "");
                            newNode2 = new TreeNode(key2, Guid.Empty.ToString(), "");
                            newNode.ChildNodes.Add(newNode2);
                            parentNode.ChildNodes.Add(newNode);
                        }
                    }
                    else
                    {
                        if (key1 != value1)
                        {
                            groupCount = 0;
                            key1 = value1;

                            newNode = new TreeNode(key1, Guid.Empty.ToString(), "");
                            parentNode.ChildNodes.Add(newNode);
                        }
                    }

                    if (groupByFields.Count > 1)
                    {
                        newNode2.ChildNodes.Add(childNode);
                        newNode2.Checked = true;
                        newNode2.SelectAction = TreeNodeSelectAction.Expand;
                    }
                    else
                    {
                        newNode.ChildNodes.Add(childNode);
                    }

                    // The count is rewritten on every item, so the header ends with the group's
                    // size. Three consecutive items valued "A" give "Field : A (3)". Field names
                    // and values are HTML-encoded because the node text is rendered as markup.
                    groupCount++;
                    newNode.Text = string.Format("<span style=\"color:#003399;font-weight:bold;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:Black;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", HttpUtility.HtmlEncode(fieldTag1), HttpUtility.HtmlEncode(key1), groupCount);
                    newNode.Checked = true;
                    newNode.SelectAction = TreeNodeSelectAction.Expand;

                    if (groupByFields.Count > 1)
                    {
                        groupCount2++;
                        newNode2.Text = string.Format("<span style=\"color:#003399;font-family:tahoma,sans-serif; font-size:8pt;\">{0} : <span style=\"color:#4c4c4c;\">{1} <span style=\"font-weight:lighter;\">({2})</span></span></span>", HttpUtility.HtmlEncode(fieldTag2), HttpUtility.HtmlEncode(key2), groupCount2);
                    }
                }
                else
                    parentNode.ChildNodes.Add(childNode);

                // Counting includes items placed inside groups. A LimitView of zero or less stops
                // the loop after the first item.
                limitCount++;

                if (limitCount >= currentSettings.LimitView)
                    break;
            }
            return parentNode;
        }

        /// <summary>
        /// Runs the built CAML query across the whole list from the root folder with no row limit
        /// and adds matches as a flat list. Folders are skipped, and list items without attachments
        /// are skipped too.
        /// </summary>
        private TreeNode LoadTreeViewCAMLBuilder(TreeNode parentNode)
        {
            SPQuery query = new SPQuery();
            query.Folder = this.currentList.RootFolder;
            query.RowLimit = uint.MaxValue;
            query.Query = this.compareField;
            // The attributes start empty, so this sets the scope to RecursiveAll, which also
            // returns items inside subfolders.
            query.ViewAttributes += "Scope='RecursiveAll'";

            SPListItemCollection childs = this.currentList.GetItems(query);

            foreach (SPListItem child in childs)
            {
                if (child.Folder != null) 
                    continue;

                string name = string.IsNullOrEmpty(child.Name) ? ResourceHelper.GetLocalizedString("Msg_NoTitle") : child.Name;
                
                if (child.ParentList.BaseType != SPBaseType.DocumentLibrary)
                {
                    if (child.Attachments.Count == 0) 
                        continue;
                    
                    TreeNode childNode = new TreeNode(name, child.UniqueId.ToString(), "~/_layouts/15/images/icgen.gif");
                    childNode.NavigateUrl = string.Format("{0}?ID={1}", child.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, child.ID);
                    childNode.Target = "_blank";

                    parentNode.ChildNodes.Add(childNode);
                    continue;
                }

                // A document without a File object falls back to the generic icon instead of
                // failing.
                var iconUrl = child.File != null ? string.Format("~/_layouts/15/images/{0}", child.File.IconUrl) : "~/_layouts/15/images/icgen.gif";
                var childNodeDoc = new TreeNode(name, child.UniqueId.ToString(), iconUrl);

                var iWebUrl = child.Web.ServerRelativeUrl.Equals("/") ? string.Empty : child.Web.ServerRelativeUrl;
                 childNodeDoc.NavigateUrl = iWebUrl + "/" + child.Url;

                parentNode.ChildNodes.Add(childNodeDoc);
            }

            return parentNode;
        }

        /// <summary>
        /// Adds the taxonomy results as a flat list, skipping folders. Unlike the CAML loader, it
        /// keeps list items that have no attachments.
        /// </summary>
        private TreeNode LoadTreeViewTaxonomyBuilder(TreeNode parentNode, bool isDocLibrary)
        {
            // BuildTree calls this only with a non-null list, so a null return is never added to
            // the tree.
            if (this.taxonomyItemKeys == null)
                return null;

            foreach (var item in this.taxonomyItemKeys)
            {
                if(item.Folder != null)
                    continue;
                
                var name = string.IsNullOrEmpty(item.Name) ? ResourceHelper.GetLocalizedString("Msg_NoTitle") : item.Name;

                if (item.ParentList.BaseType != SPBaseType.DocumentLibrary)
                {
                    var childNode = new TreeNode(name, item.UniqueId.ToString(), "~/_layouts/15/images/icgen.gif");
                    childNode.NavigateUrl = string.Format("{0}?ID={1}", item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
                    childNode.Target = "_blank";
                    
                    parentNode.ChildNodes.Add(childNode);
                    continue;
                }

                var iconUrl = item.File != null ? string.Format("~/_layouts/15/images/{0}", item.File.IconUrl) : "~/_layouts/15/images/icgen.gif";
                var childNodeDoc = new TreeNode(name, item.UniqueId.ToString(), iconUrl);

                var iWebUrl = item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl;
                childNodeDoc.NavigateUrl = iWebUrl + "/" + item.Url;

                parentNode.ChildNodes.Add(childNodeDoc);
            }

            return parentNode;
        }
       
        /// <summary>
        /// Returns the ids of the FieldRef elements under every GroupBy in a view query, in
        /// document order. LoadTreeView reads the first two as outer and inner groups.
        /// </summary>
        private static List<Guid> GetGroupByFields(SPList list, string strView)
        {
            var fields = new List<Guid>();

            if (string.IsNullOrEmpty(strView))
                return fields;

            try
            {
                // A view query is a set of sibling elements such as
                // "<Where>…</Where><GroupBy>…</GroupBy>"; wrapping them gives the single root
                // element that XmlDocument requires.
                strView = "<prirador>" + strView + "</prirador>";

                var doc = new XmlDocument();
                // With no resolver, no external resources are fetched while the query is parsed.
                doc.XmlResolver = null;
                doc.LoadXml(strView);
                XmlElement viewGroupBys;
                var shemaGroupBys = doc.GetElementsByTagName("GroupBy").GetEnumerator();

                while (shemaGroupBys.MoveNext())
                {
                    viewGroupBys = (XmlElement) shemaGroupBys.Current;
                    var grouBysFieldRef = viewGroupBys.GetElementsByTagName("FieldRef");

                    foreach (XmlElement fieldRef in grouBysFieldRef)
                    {
                        // An unknown internal name throws, and the catch below then returns the
                        // ids gathered so far.
                        var field = list.Fields.GetFieldByInternalName(fieldRef.GetAttribute("Name"));

                        fields.Add(field.Id);
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return fields;
        }
        
        /// <summary>
        /// Clears the taxonomy ViewState flag, optionally captures the CAML query, then shows the
        /// panel for the selected option. Any view or the plain tree option falls through to
        /// LoadTreeViewDefault.
        /// </summary>
        internal void ApplyViewMode(bool withoutCaml)
        {
            this.treeView.Visible = true;
            this.ViewState["AddTaxonomyControl"] = null;

            if (!withoutCaml)
                this.compareField = camlBuilderControl.GetCamlQuery();

            if (ddlView1.SelectedValue.Equals("E7578EA4-96F8-47D4-A701-26DEF53541B8"))
            {
                LoadCamlBuilderControl();                
            }
            else if (ddlView1.SelectedValue.Equals("9D1EA88D-112A-4D1C-B1A0-58C541410312"))
            {
                LoadFastSearchControl();
            }
            else if (ddlView1.SelectedValue.Equals("F576FA0C-AB7C-4DA3-BF73-390257F6085E"))
            {
                LoadTaxonomyControl();
            }
            else
                LoadTreeViewDefault();
        }

        private void DeleteFiles()
        {
            // The visible panel chooses the source: fast search returns item GUIDs, while every
            // other mode uses the tree's checked nodes.
            if (panelFastSearch.Visible)
            {
                var ids = this.fastSearchControl.GetSelectedItemIds();

                if (ids == null)
                {
                    PriradorTraceProvider.LogToSharepointPortalDiagnostics("DeleteFiles(): ids == null");
                    return;
                }

                foreach (Guid guid in ids)
                {
                    var item = CurrentList.GetItemByUniqueId(guid);
                    
                    if(item != null)
                        item.Delete();
                }
            }
            else
            {                
                foreach (TreeNode node in treeView.CheckedNodes)
                {
                    // With CatchAccessDeniedException off, an access-denied error throws here
                    // instead of sending the user to the access-denied page. The catch ignores it,
                    // and finally restores the previous setting for each node.
                    bool prev = SPSecurity.CatchAccessDeniedException;
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        // A node value that is not a folder's id yields a folder whose Exists is
                        // false, and the code then tries it as a list item.
                        SPFolder checkedFolder = CurrentList.ParentWeb.GetFolder(new Guid(node.Value));

                        if (checkedFolder.Exists)
                        {
                            // The root folder node stays checked by default, so it is skipped
                            // here.
                            if (checkedFolder.UniqueId.Equals(this.folder.UniqueId)) 
                                continue;
                            
                            // Deleting a folder removes its contents too; checked descendants
                            // visited later then fail, and those errors are ignored.
                            checkedFolder.Delete();
                        }
                        else
                        {
                            var item = CurrentList.GetItemByUniqueId(new Guid(node.Value));
                            
                            if(item != null)
                                item.Delete();
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        SPSecurity.CatchAccessDeniedException = prev;
                    }
                }
            }
        }

        #endregion

        protected override void OnPreRender(EventArgs e)
        {
            if (IsDialog)
            {
                // Waits for sp.js to load before closing the dialog with an OK result.
                var script = @"<script type=""text/javascript"">
                    SP.SOD.executeFunc('sp.js', 'SP.ClientContext',closeDialog);
                    function closeDialog()
{
                window.frameElement.commonModalDialogClose(SP.UI.DialogResult.OK, '');
}
</script>";
                    
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "closeModalDialogKey", script, false);
            }

            // The script resources are registered only when the helper reports that the required
            // products are present.
            if(TaxonomyControlHelper.HasRequiredProducts())
                ScriptLink.RegisterScriptAfterUI(this.Page, "ScriptResources.resx", false, true);
        }

        /// <summary>
        /// Opens its own SPSite from siteUrl and finds the list by siteId; both are disposed by the
        /// using blocks.
        /// </summary>
        private bool HasTaxonomyField()
        {
            // Without a site URL or list id there is nothing to check, so the taxonomy option
            // stays out of the dropdown.
            if (string.IsNullOrEmpty(siteUrl) || this.siteId.Equals(Guid.Empty))
                return false;

            using (var spSite = new SPSite(siteUrl))
            {
                using (var spWeb = spSite.OpenWeb())
                {
                    var spList = spWeb.Lists[this.siteId];

                    if (spList == null)
                        return false;

                    foreach (SPField column in spList.Fields)
                    {
                        // Taxonomy columns report the Invalid base type, so they are recognised by
                        // their TypeAsString in single- or multi-value form.
                        if (column.Type.Equals(SPFieldType.Invalid))
                            if (column.TypeAsString == "TaxonomyFieldType" || column.TypeAsString == "TaxonomyFieldTypeMulti")
                                return true;
                    }
                    return false;
                }
            }
        }  
    }
}
