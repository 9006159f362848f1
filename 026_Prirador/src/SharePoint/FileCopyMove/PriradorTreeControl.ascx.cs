/*
 * Renders a SharePoint copy/move page as two trees: a source tree of items from one list or
 * library, which the user checks, and a destination tree of lists and folders, where the user
 * selects a single target node. Values that must survive postbacks, such as the source and
 * destination URLs, ids and modes, live in view state, while the host sets the plain properties,
 * Settings among them, on each request. OnInit wires the events, and OnLoad checks the license
 * and, when RequiresRebuild is set, calls ConfigureControls to bind the views, build both trees
 * and check preselected items. The copy and move buttons check the combined path length, gather
 * the checked ids and pass them to CopyManager. ProcessLog then refreshes the trees, lets
 * OnPreRender close the dialog, or redirects.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Prirador.SharePoint.FileCopyMove.AdvancedFilter;
using Prirador.SharePoint.FileCopyMove.Helpers;

namespace Prirador.SharePoint.FileCopyMove
{
    /// <summary>
    /// The plain buttons and their Cln twins share handlers and are always shown, enabled and
    /// labelled as pairs.
    /// </summary>
    public class PriradorTreeControl : UserControl
    {
        #region Controls

        /// <summary>
        /// Source tree whose node values are item, folder or attachment file UniqueIds as strings;
        /// group-by header nodes carry Guid.Empty instead.
        /// </summary>
        protected TreeView treeViewSource;
        /// <summary>
        /// Destination tree whose selected node value becomes the copy target id; folder nodes also
        /// carry their server-relative URL as tooltip, which the path-length check reads.
        /// </summary>
        protected TreeView treeViewDest;
        protected Button btnCopy;
        protected Button btnCopyCln;
        protected Button btnCancel;
        protected Button btnCancelCln;
        protected Button btnMove;
        protected Button btnMoveCln;
        protected Button btnRefresh;
        protected Label lblDestSiteUrl;
        protected TextBox tbxDestSiteUrl;
        protected PlaceHolder phContent;
        protected PlaceHolder phLicense;
        protected Panel panelTree;
        protected Panel pnlDest;
        protected Panel pnlDestSiteEdit;
        protected CheckBox cbOverwrite;
        protected DropDownList ddlView;
        protected Button btnSourceListMode;
        protected CamlBuilderControl camlBuilderControl;
        protected Panel panelCamlBuilder;
        protected Panel panelFastSearch;
        protected FastSearchControl fastSearchControl;
        protected Panel panelTaxonomyControl;
        protected Button btnCamlQuery;
        protected Button btnTaxonomy;
        protected UpdatePanel upTreeContent;
        protected Literal litSimpleJS;
        /// <summary>
        /// Receives the path-length error as raw HTML, so the message in ErrorMessage keeps its
        /// bold markup; InitControls empties it on every request.
        /// </summary>
        protected HtmlGenericControl errDiv;

        #endregion Controls

        #region Variables
        /// <summary>
        /// Result log of the last operation, set by ProcessLog and read by OnPreRender in the same
        /// request to hand the outcome back to the dialog opener.
        /// </summary>
        private AppLog targetLog;
        #endregion Variables

        #region Properties

        /// <summary>
        /// Each view-state property below returns a fixed default when its key is missing, so it
        /// can be read before the host has set it without a cast failure.
        /// </summary>
        public string SourceSiteUrl
        {
            get
            {
                if (ViewState["SourceSiteUrl"] == null)
                    return string.Empty;
                return (string)ViewState["SourceSiteUrl"];
            }
            set
            {
                ViewState["SourceSiteUrl"] = value;
            }
        }

        /// <summary>
        /// Id of the source list inside the web at SourceSiteUrl; every tree build opens that list
        /// by this id.
        /// </summary>
        public Guid SourceListId
        {
            get
            {
                if (ViewState["SourceListId"] == null)
                    return Guid.Empty;
                return (Guid)ViewState["SourceListId"];
            }
            set
            {
                ViewState["SourceListId"] = value;
            }
        }

        /// <summary>
        /// Optional server-relative folder to root the source tree at; when empty or not found, the
        /// list root folder is used.
        /// </summary>
        public string SourceFolderUrl
        {
            get
            {
                if (ViewState["SourceFolderUrl"] == null)
                    return string.Empty;
                return (string)ViewState["SourceFolderUrl"];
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
                if (ViewState["SourceListViewId"] == null)
                    return Guid.Empty;
                return (Guid)ViewState["SourceListViewId"];
            }
            set
            {
                ViewState["SourceListViewId"] = value;
            }
        }

        /// <summary>
        /// Initial checked state given to the source root and to every item node built from a view.
        /// </summary>
        public bool SourceCheckState
        {
            get
            {
                if (ViewState["SourceCheckState"] == null)
                    return false;
                return (bool)ViewState["SourceCheckState"];
            }
            set
            {
                ViewState["SourceCheckState"] = value;
            }
        }

        /// <summary>
        /// URL of the destination web; btnRefresh_Click replaces it with the URL of the web the
        /// typed address resolves to.
        /// </summary>
        public string DestSiteUrl
        {
            get
            {
                if (ViewState["DestSiteUrl"] == null)
                    return string.Empty;
                return (string)ViewState["DestSiteUrl"];
            }
            set
            {
                ViewState["DestSiteUrl"] = value;
            }
        }

        /// <summary>
        /// Not kept in view state, so the host must assign it on every request; ConfigureControls
        /// and the view list setup read it without a null check.
        /// </summary>
        public SettingsListItem Settings { get; set; }

        /// <summary>
        /// Single roots the destination tree at one list folder; Filter and All list the web's
        /// visible lists, Filter keeping only titles found in DestListFilter.
        /// </summary>
        public DestListModeEnum DestListMode
        {
            get
            {
                if (ViewState["DestListMode"] == null)
                    return DestListModeEnum.All;
                return (DestListModeEnum)ViewState["DestListMode"];
            }
            set
            {
                ViewState["DestListMode"] = value;
            }
        }

        public string DestListTitle
        {
            get
            {
                if (ViewState["DestListTitle"] == null)
                    return string.Empty;
                return (string)ViewState["DestListTitle"];
            }
            set
            {
                ViewState["DestListTitle"] = value;
            }
        }

        /// <summary>
        /// Stored under the key DestFolder; in single-list mode it is joined to the destination
        /// list's root folder URL with a slash.
        /// </summary>
        public string DestFolderUrl
        {
            get
            {
                if (ViewState["DestFolder"] == null)
                    return string.Empty;
                return (string)ViewState["DestFolder"];
            }
            set
            {
                ViewState["DestFolder"] = value;
            }
        }

        /// <summary>
        /// Matched with string.Contains against each list title, so a filter text of "Docs;Tasks"
        /// keeps lists titled "Docs", "Tasks" and also "Task".
        /// </summary>
        public string DestListFilter
        {
            get
            {
                if (ViewState["DestListFilter"] == null)
                    return string.Empty;
                return (string)ViewState["DestListFilter"];
            }
            set
            {
                ViewState["DestListFilter"] = value;
            }
        }

        /// <summary>
        /// Where ProcessLog redirects after an operation outside a web part and outside a dialog; a
        /// non-empty value also keeps Cancel visible in web part mode.
        /// </summary>
        public string RedirectUrl
        {
            get
            {
                if (ViewState["RedirectUrl"] == null)
                    return string.Empty;
                return (string)ViewState["RedirectUrl"];
            }
            set
            {
                ViewState["RedirectUrl"] = value;
            }
        }

        /// <summary>
        /// Chooses which of the Copy and Move button pairs ConfigureControls shows; CopyMove shows
        /// both.
        /// </summary>
        public CopyMoveModeEnum CopyMoveMode
        {
            get
            {
                if (ViewState["CopyMoveMode"] == null)
                    return CopyMoveModeEnum.CopyMove;
                return (CopyMoveModeEnum)ViewState["CopyMoveMode"];
            }
            set
            {
                ViewState["CopyMoveMode"] = value;
            }
        }

        public bool IsWebPart
        {
            get
            {
                if (ViewState["IsWebPart"] == null)
                    return false;
                return (bool)ViewState["IsWebPart"];
            }
            set
            {
                ViewState["IsWebPart"] = value;
            }
        }

        /// <summary>
        /// Cached by ConfigureControls from the source list; it decides which destination lists are
        /// offered and whether the list/library mode switch appears.
        /// </summary>
        public SPBaseType SourceListBaseType
        {
            get
            {
                if (ViewState["SourceListBaseType"] == null)
                    return SPBaseType.GenericList;
                return (SPBaseType)ViewState["SourceListBaseType"];
            }
            set
            {
                ViewState["SourceListBaseType"] = value;
            }
        }

        /// <summary>
        /// Ids to pre-check in the source tree after a rebuild; not in view state, so it applies
        /// only in the request where the host sets it.
        /// </summary>
        public List<Guid> SelectedItems { get; set; }

        /// <summary>
        /// When true, a generic list is treated as a source of attachment files: the source tree
        /// shows attachments under each item, the destination offers libraries, and Move stays
        /// disabled.
        /// </summary>
        public bool IsLibrarySourceMode
        {
            get
            {
                if (ViewState["IsLibrarySourceMode"] == null)
                    return false;
                return (bool)ViewState["IsLibrarySourceMode"];
            }
            set
            {
                ViewState["IsLibrarySourceMode"] = value;
            }
        }

        /// <summary>
        /// Read once in OnLoad; when true the whole control is configured from the current
        /// properties.
        /// </summary>
        public bool RequiresRebuild { get; set; }

        /// <summary>
        /// Set by ProcessLog when running inside a dialog so OnPreRender emits the close script
        /// instead of redirecting.
        /// </summary>
        private bool IsRedirect { get; set; }

        /// <summary>
        /// CAML filter from the builder; when non-empty the source tree is built from it instead of
        /// from a view.
        /// </summary>
        public string CamlQuery { get; set; }
        /// <summary>
        /// Items chosen through the taxonomy picker; when set and no CAML query is present, they
        /// form the source tree.
        /// </summary>
        public IEnumerable<SPListItem> ItemsByTaxonomy { get; set; }
        #endregion Properties

        #region Methods

        #region Init Methods

        /// <summary>
        /// Set Events
        /// </summary>
        private void InitControls()
        {
            // Cancel runs its client script first, which closes the dialog; the server handler
            // still reports a null result through ProcessLog.
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancelCln.Click += new EventHandler(btnCancel_Click);
            btnRefresh.Click += new EventHandler(btnRefresh_Click);
            // Copy and move buttons call this client function with the control's ClientID before
            // posting back.
            string clientFunc = string.Format("Prirador.CopyMove.FastSearch.Download('{0}')", ClientID);
            btnCopy.Click += new EventHandler(btnCopy_Click);
            btnCopy.OnClientClick = clientFunc;
            btnCopyCln.Click += new EventHandler(btnCopy_Click);
            btnCopyCln.OnClientClick = clientFunc;
            btnMove.Click += new EventHandler(btnMove_Click);
            btnMove.OnClientClick = clientFunc;
            btnMoveCln.Click += new EventHandler(btnMove_Click);
            btnMoveCln.OnClientClick = clientFunc;
            treeViewDest.SelectedNodeChanged += Dest_SelectedNodeChanged;
            treeViewDest.TreeNodePopulate += TreeViewDest_TreeNodePopulate;
            ddlView.SelectedIndexChanged += ddlView_SelectedIndexChanged;
            btnSourceListMode.Click += new EventHandler(SourceListMode_Click);
            btnCamlQuery.Click += new EventHandler(BtnCamlQuery_Click);
            btnTaxonomy.Click += new EventHandler(BtnTaxonomy_Click);


            // Result 1 is passed to the dialog close call with an empty return value.
            btnCancel.OnClientClick = "window.frameElement.commonModalDialogClose(1, '');";
            btnCancelCln.OnClientClick = "window.frameElement.commonModalDialogClose(1, '');";
            errDiv.InnerHtml = "";
        }

        /// <summary>
        /// Next level of dest tree
        /// </summary>
        private void TreeViewDest_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            // Opens the web at DestSiteUrl and loads one more level of permitted subfolders under
            // the expanded node, whose value holds a folder UniqueId.
            using (var site = new SPSite(DestSiteUrl))
            {
                using (var web = site.OpenWeb())
                {
                    var folderId = new Guid(e.Node.Value);
                    var parentFolder = web.GetFolder(folderId);
                    GetFolder(parentFolder, e.Node);
                    Console.WriteLine(sender);
                }
            }
        }

        /// <summary>
        /// Set Labels Text
        /// </summary>
        private void GenerateLabels()
        {
            // Each label comes from the resource helper by key; the paired buttons get the same
            // text.
            btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            btnCancelCln.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            btnCopy.Text = ResourceHelper.GetLocalizedString("Button_Copy");
            btnCopyCln.Text = ResourceHelper.GetLocalizedString("Button_Copy");
            btnMoveCln.Text = ResourceHelper.GetLocalizedString("Button_Move");
            btnMove.Text = ResourceHelper.GetLocalizedString("Button_Move");
            btnRefresh.Text = ResourceHelper.GetLocalizedString("Button_Refresh");
            lblDestSiteUrl.Text = ResourceHelper.GetLocalizedString("Label_DestSiteUrl");
            cbOverwrite.Text = ResourceHelper.GetLocalizedString("CheckBox_Overwrite");
            btnCamlQuery.Text = ResourceHelper.GetLocalizedString("Button_CamlQuery");
            btnTaxonomy.Text = ResourceHelper.GetLocalizedString("Button_Taxonomy");
        }
        /// <summary>
        ///  Add the main events and inits labels
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // Events are wired here so handlers exist before postback events are raised; labels
            // are set on every request because they are not persisted.
            InitControls();
            GenerateLabels();
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            // Both timeouts are in seconds, so 36000 allows long copy or move runs of up to ten
            // hours on full and partial postbacks.
            Page.Server.ScriptTimeout = 36000;
            // The script manager is looked up on the master page when there is one, else on the
            // page itself; if neither has it the timeout is left as is.
            ScriptManager sm = (Page.Master != null
                                            ? Page.Master.FindControl("ScriptManager")
                                                            : Page.FindControl("ScriptManager")) as ScriptManager;
            if (sm != null)
            {
                sm.AsyncPostBackTimeout = 36000;
            }
            // Without a valid license the whole tree area is hidden and no tree is built.
            if (!LicensePartBase.CheckLicense(new LicensePartBase() { Page = this.Page }, phLicense, true))
            {
                upTreeContent.Visible = false;
                return;
            }
            if (RequiresRebuild)
                ConfigureControls();

            // The taxonomy panel is set up again on postbacks while the taxonomy picker option is
            // selected, so its contents are in place before click events run.
            if (ViewState["AddTaxonomyControl"] != null && IsPostBack && ddlView.SelectedValue.Equals(Constants.FeatureGuidD))
            {
                AddTaxonomyControl();
            }

            // Button state is recomputed on every load from the current destination selection and
            // path length; Move also needs library source mode off.
            var isValid = IsVisibleSelectedNode();
            Enabled_Copy(isValid);
            Enabled_Move(isValid && !IsLibrarySourceMode);
        }

        #region Methods

        /// <summary>
        /// Load Default Values
        /// </summary>
        internal void ConfigureControls()
        {
            // Copy shows for CopyMove and Copy modes, Move for CopyMove and Move modes.
            btnCopy.Visible = CopyMoveMode == CopyMoveModeEnum.CopyMove || CopyMoveMode == CopyMoveModeEnum.Copy;
            btnCopyCln.Visible = btnCopy.Visible;
            btnMove.Visible = CopyMoveMode == CopyMoveModeEnum.CopyMove || CopyMoveMode == CopyMoveModeEnum.Move;
            btnMoveCln.Visible = btnMove.Visible;
            using (SPSite site = new SPSite(SourceSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Indexing Lists by id throws when the list is missing, so SourceSiteUrl and
                    // SourceListId must be set before a rebuild.
                    SPList list = web.Lists[SourceListId];
                    SourceListBaseType = list.BaseType;
                    // The view list is bound first because the source tree build that follows
                    // reads the selected entry in it.
                    SourceTreeSetting(list);
                    SPHelper.SelectListItem(ddlView, SourceListViewId.ToString(), ItemMatchMode.Value);
                    // Only generic lists offer the switch to library mode; libraries always show
                    // the overwrite option, lists only while in library mode.
                    if (SourceListBaseType == SPBaseType.GenericList)
                    {
                        cbOverwrite.Visible = IsLibrarySourceMode;
                        btnSourceListMode.Visible = true;
                        btnSourceListMode.Text = !IsLibrarySourceMode ? ResourceHelper.GetLocalizedString("SwitchSourceListModeToLibrary") : ResourceHelper.GetLocalizedString("SwitchSourceListModeToList");
                    }
                    else
                    {
                        btnSourceListMode.Visible = false;
                        cbOverwrite.Visible = true;
                    }
                }
            }

            // Cancel is hidden only in a web part with no redirect target, since there is then no
            // dialog to close and nowhere to go.
            btnCancel.Visible = !IsWebPart || !string.IsNullOrEmpty(RedirectUrl);
            btnCancelCln.Visible = btnCancel.Visible;
            // Cross-site copying lets the user type another destination web; otherwise the
            // destination stays at DestSiteUrl.
            if (Settings.AllowCrossSiteOperation)
            {
                tbxDestSiteUrl.Text = DestSiteUrl;
                pnlDestSiteEdit.Visible = true;
            }
            else
            {
                pnlDestSiteEdit.Visible = false;
            }
            // Applying the view mode builds the source tree, so SetSelectedItems must run after it
            // to find nodes to check.
            ApplyViewMode(true);
            //Trees building
            DestTreeSetting(treeViewDest);
            SetSelectedItems();

        }

        /// <summary>
        /// List of available Views
        /// </summary>
        private void SourceTreeSetting(SPList list)
        {
            // The first entry, with an empty Guid value, means a plain folder tree; the feature
            // entries follow the list's own views.
            SPHelper.BindViews(ddlView, list);

            ddlView.Items.Insert(0, new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            if (Settings.IsEnableCamlFilter)
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), Constants.FeatureGuidB));
            if (Settings.IsEnableFastSearch)
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), Constants.FeatureGuidC));

            // The taxonomy entry needs both managed metadata fields in the source list and the
            // setting enabled.
            if (TaxonomyUtils.CheckExistingMetadataFields(SourceSiteUrl, SourceListId) && Settings.IsEnableTaxonomy)
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), Constants.FeatureGuidD));

            // A stored view id wins; otherwise the default filter from the settings is selected
            // and remembered as the view id if it exists in the list.
            if (!SourceListViewId.Equals(Guid.Empty))
            {
                ddlView.Items.FindByValue(SourceListViewId.ToString()).Selected = true;
            }
            else
            {
                ListItem viewItem = ddlView.Items.FindByValue(Settings.DefaultFilter);
                if (viewItem != null)
                {
                    ddlView.ClearSelection();
                    viewItem.Selected = true;
                    SourceListViewId = new Guid(viewItem.Value);
                }
            }
        }

        #region Events

        protected void btnCopy_Click(object sender, EventArgs e)
        {
            // Both copy buttons arrive here; the move pair goes through the same path with the
            // Move operation.
            ProcessRequest(OperationType.Copy);
        }

        protected void btnMove_Click(object sender, EventArgs e)
        {
            ProcessRequest(OperationType.Move);
        }

        private void ProcessRequest(OperationType action)
        {
            // Without a selected destination node the click does nothing and no log is produced.
            if (treeViewDest.SelectedNode != null)
            {
                try
                {
                    // A path that is too long is reported as a one-entry error log with id -1
                    // rather than attempting the operation.
                    if (!IsVisibleSelectedNode())
                    {
                        AppLog validation = new AppLog();
                        validation.Init(action == OperationType.Copy ? "Copy" : "Move");
                        validation.sourceUrl = SourceSiteUrl;
                        validation.targetUrl = DestSiteUrl;
                        LogItem validationItem = validation.Add(Guid.Empty);
                        validationItem.id = -1;
                        validationItem.itemType = "Error";
                        validationItem.name = "InokeOperation";
                        validationItem.msg = "";
                        validationItem.error = ErrorMessage;
                        validationItem.errorDetails = "";
                        ProcessLog(validation);
                        return;
                    }
                    // The overwrite flag read here comes from the checkbox, which is hidden for
                    // generic lists outside library mode.
                    InvokeOperation(action, cbOverwrite.Checked);
                }
                catch (Exception exception)
                {
                    // Any failure during the operation becomes a single error entry with the
                    // message and stack trace, is written to the trace log, and is returned like a
                    // normal result.
                    AppLog log = new AppLog();
                    log.Init(action == OperationType.Copy ? "Copy" : "Move");
                    log.sourceUrl = SourceSiteUrl;
                    log.targetUrl = DestSiteUrl;
                    if (targetLog != null)
                    {
                        targetLog.sourceList = SourceListId.ToString();
                        targetLog.targetList = DestListTitle;
                    }
                    LogItem item = log.Add(Guid.Empty);
                    item.id = -1;
                    item.itemType = "Error";
                    item.name = "InokeOperation";
                    item.msg = "Error";
                    item.error = exception.Message + ": " + exception.StackTrace;
                    item.errorDetails = exception.ToString();
                    TraceLogger.LogTrace(exception.ToString());

                    ProcessLog(log);

                }
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            // A null log lets OnPreRender close the dialog with null as its result.
            ProcessLog(null);
        }

        protected void btnRefresh_Click(object sender, EventArgs e)
        {

            try
            {
                // Opening the web normalises whatever the user typed to the web's own URL; any
                // failure falls back to the current web and rewrites the text box.
                using (SPSite site = new SPSite(tbxDestSiteUrl.Text))
                {
                    using (SPWeb web = site.OpenWeb())
                        DestSiteUrl = web.Url;
                }
            }
            catch
            {
                DestSiteUrl = SPContext.Current.Web.Url;
                tbxDestSiteUrl.Text = DestSiteUrl;
            }

            // The destination tree is rebuilt for the new web, which drops the previous selection.
            DestTreeSetting(treeViewDest);
        }

        /// <summary>
        /// Valid only when a destination node is selected and its tooltip plus a slash plus the
        /// longest source path is under 250 characters, for example 20 + 1 + 230 = 251 fails.
        /// </summary>
        private bool IsVisibleSelectedNode()
        {
            if (treeViewDest.SelectedNode == null)
            {
                return false;
            }
            // List and site nodes carry no tooltip, so for them only the slash and the source path
            // count.
            var path = treeViewDest.SelectedNode.ToolTip + "/" + MaxPathLengthNode;
            return path.Length < 250;
        }

        /// <summary>
        /// Check length URL
        /// </summary>
        private string MaxPathLengthNode
        {
            get
            {
                // Takes the longest string GetPaths yields for the source root's children; with no
                // children this is null and the path adds nothing after the slash.
                return treeViewSource.Nodes[0].ChildNodes.GetPaths().OrderByDescending(path => path.Length).FirstOrDefault();
            }
        }
        /// <summary>
        /// Error message if URL length is not valid
        /// </summary>
        private string ErrorMessage
        {
            get
            {
                // HTML shown in errDiv and in the validation log: the destination path with the
                // longest source path in bold, then the message.
                return treeViewDest.SelectedNode.ToolTip + "/<b>" + MaxPathLengthNode +
                    "</b><br/>" + "The operation cannot be performed because the URL length is too long!";
            }
        }

        /// <summary>
        /// Check URL length and if ou can use Copy or Move operation
        /// </summary>
        private void Dest_SelectedNodeChanged(object sender, EventArgs e)
        {

            {
                // Outside single-list mode the root node is the web itself, which is not a valid
                // target, so selecting it is undone and both actions are disabled; in single mode
                // the root is a folder and stays selectable.
                if (!DestListMode.Equals(DestListModeEnum.Single) && treeViewDest.SelectedNode != null && treeViewDest.SelectedNode.ValuePath.Equals(treeViewDest.Nodes[0].ValuePath))
                {
                    Enabled_Copy(false);
                    Enabled_Move(false);
                    treeViewDest.SelectedNode.Selected = false;
                    return;
                }

                var IsValid = IsVisibleSelectedNode();
                Enabled_Copy(IsValid && treeViewDest.SelectedNode != null);
                Enabled_Move(IsValid && !IsLibrarySourceMode && treeViewDest.SelectedNode != null);
                // The error text is cleared as soon as a valid node is chosen.
                errDiv.InnerHtml = !IsValid ? ErrorMessage : "";
            }
        }

        /// <summary>
        /// Builders the tree
        /// </summary>
        private void ddlView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A changed choice in the view list reads the CAML builder's current query before
            // switching panels.
            ApplyViewMode(false);
        }

        /// <summary>
        /// Change the Source Library Mode
        /// </summary>
        private void SourceListMode_Click(object sender, EventArgs e)
        {
            // Both trees are rebuilt because the mode changes which destination lists match and
            // whether attachments appear in the source.
            ChangeSourceListMode();
            RefreshTrees();
        }

        private void BtnCamlQuery_Click(object sender, EventArgs e)
        {
            // The source tree is rebuilt from the builder's query; an empty query falls back to
            // taxonomy items or the selected view.
            CamlQuery = camlBuilderControl.GetCamlQuery();
            SourceTreeSetting(treeViewSource);
        }

        private void BtnTaxonomy_Click(object sender, EventArgs e)
        {
            // Picked taxonomy items are used only while CamlQuery is empty, since
            // SourceTreeSetting checks the query first.
            ItemsByTaxonomy = TaxonomyUtils.GetSelectedTaxonomy(panelTaxonomyControl);
            SourceTreeSetting(treeViewSource);
        }

        /// <summary>
        /// Result of the file move / copy
        /// </summary>
        private void ProcessLog(AppLog log)
        {
            // A web part refreshes in place; a dialog (IsDlg=1 in the query string) is closed in
            // OnPreRender; other pages redirect only when RedirectUrl is set, else nothing
            // changes.
            targetLog = log;
            if (IsWebPart)
                RefreshTrees();
            else if (Request.QueryString["IsDlg"] == "1")
            {
                IsRedirect = true;
            }
            else if (!string.IsNullOrEmpty(RedirectUrl))
                HttpContext.Current.Response.Redirect(RedirectUrl);
        }

        /// <summary>
        /// enable button copy, depending on validate length url
        /// </summary>
        /// <param name="enable">enable button copy</param>
        private void Enabled_Copy(bool enable)
        {
            btnCopy.Enabled = enable;
            btnCopyCln.Enabled = enable;
        }

        /// <summary>
        /// enable button move, depending on validate length url
        /// </summary>
        /// <param name="enable">enable button move</param>
        private void Enabled_Move(bool enable)
        {
            btnMove.Enabled = enable;
            btnMoveCln.Enabled = enable;
        }
        #endregion

        /// <summary>
        /// Flipping the mode disables Move in library mode and shows the overwrite option only
        /// there; callers rebuild the trees afterwards.
        /// </summary>
        private void ChangeSourceListMode()
        {
            IsLibrarySourceMode = !IsLibrarySourceMode;
            Enabled_Move(!IsLibrarySourceMode);
            cbOverwrite.Visible = IsLibrarySourceMode;
            btnSourceListMode.Text = !IsLibrarySourceMode ? ResourceHelper.GetLocalizedString("SwitchSourceListModeToLibrary") : ResourceHelper.GetLocalizedString("SwitchSourceListModeToList");
        }

        /// <summary>
        /// Checks the preselected items in the source tree
        /// </summary>
        private void SetSelectedItems()
        {
            // Does nothing when no preselection was given or the source tree is empty.
            if (SelectedItems == null || treeViewSource.Nodes.Count == 0)
                return;

            // Walks from the last index down so unchecking stays correct while nodes leave the
            // CheckedNodes collection.
            for (var i = treeViewSource.CheckedNodes.Count - 1; i >= 0; i--)
                treeViewSource.CheckedNodes[i].Checked = false;

            // Each id is searched through the whole tree; nodes whose value matches no id stay
            // unchecked.
            foreach (var s in SelectedItems)
                SourceTreeChecked(treeViewSource.Nodes, s.ToString());

            // The root becomes checked when the checked count equals its direct child count, e.g.
            // 3 children with 3 matches; checked nested nodes count toward this total too.
            if (treeViewSource.Nodes[0].ChildNodes.Count == treeViewSource.CheckedNodes.Count)
                treeViewSource.Nodes[0].Checked = true;
        }

        /// <summary>
        /// Depth-first search that checks every node whose value equals the id and does not descend
        /// below a match.
        /// </summary>
        private void SourceTreeChecked(TreeNodeCollection children, string value)
        {
            foreach (TreeNode child in children)
            {
                if (child.Value == value)
                    child.Checked = true;
                else
                    SourceTreeChecked(child.ChildNodes, value);
            }
        }

        /// <summary>
        /// Rebuilds both trees from the current properties; any user checks and destination
        /// selection are lost.
        /// </summary>
        internal void RefreshTrees()
        {
            SourceTreeSetting(treeViewSource);
            DestTreeSetting(treeViewDest);
        }

        /// <summary>
        /// Source Tree 
        /// </summary>
        /// <param name="TreeView">Reference TreeView Control</param>
        private void SourceTreeSetting(TreeView TreeView)
        {
            // Each build clears the tree, renders checkboxes on every node and routes clicks to
            // the page's OnTreeClick client handler.
            TreeView.Nodes.Clear();
            TreeView.ShowLines = true;
            TreeView.ExpandDepth = 0;
            TreeView.ShowCheckBoxes = TreeNodeTypes.All;
            TreeView.Attributes.Add("onclick", "OnTreeClick(event)");
            TreeView.Font.Size = FontUnit.Parse("8pt");

            using (SPSite site = new SPSite(SourceSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[SourceListId];
                    SPFolder folder = list.RootFolder;
                    // A folder URL that does not resolve falls back to the list root, but the root
                    // label and icon still follow the URL text.
                    if (!string.IsNullOrEmpty(SourceFolderUrl))
                    {
                        folder = web.GetFolder(SourceFolderUrl);
                        if (!folder.Exists)
                        {
                            folder = list.RootFolder;
                        }
                    }
                    string imageUrl = list.RootFolder.ServerRelativeUrl.Equals(SourceFolderUrl) ||
                                      string.IsNullOrEmpty(SourceFolderUrl)
                                          ? "~/_layouts/images/itdl.gif"
                                          : "~/_layouts/images/folder.gif";
                    // The root value is the folder's UniqueId and its link opens the folder in a
                    // new window; it is titled with the list name when no folder URL is set.
                    TreeNode root = new TreeNode(string.IsNullOrEmpty(SourceFolderUrl) ? list.Title : folder.Name, folder.UniqueId.ToString(), imageUrl, SPUtility.ConcatUrls(web.Url, folder.Url), "_blank");
                    root.Checked = SourceCheckState;
                    TreeNode nodes;
                    // Precedence: a CAML query first, then taxonomy items, and otherwise the view
                    // selected in the list.
                    if (!string.IsNullOrEmpty(CamlQuery))
                        nodes = GetNodesByCaml(root, list);
                    else if (ItemsByTaxonomy != null)
                        nodes = GetNodesByTaxonomy(root, list.BaseType.Equals(SPListTemplateType.GenericList));
                    else
                    {
                        Guid viewId = Guid.Empty;
                        try
                        {
                            // Any entry that is not a Guid leaves viewId empty, which builds the
                            // plain folder tree.
                            viewId = new Guid(ddlView.SelectedValue);
                        }
                        catch { }

                        // With no view, the local flag named currentChecked is passed as
                        // wholechecked, so subfolders are expanded recursively; with a view,
                        // folders stay leaves and the view's own scope decides depth.
                        SPView view = viewId.Equals(Guid.Empty) ? null : list.Views[viewId];
                        var currentChecked = view == null;
                        nodes = GetNodesWithView(list, view, folder, root, SourceCheckState, true, currentChecked);
                    }
                    // Each of the three fills root and returns it: a node added to its own child list is a cycle.
                    if (nodes != root) root.ChildNodes.Add(nodes);
                    TreeView.Nodes.Add(root);

                    // Only the root is expanded; deeper nodes start collapsed because ExpandDepth
                    // is 0.
                    root.Expand();
                }
            }
        }

        private TreeNode GetNodesByCaml(TreeNode viewNode, SPList list)
        {
            // Queries the whole list from the root folder with RecursiveAll and no row cap, so the
            // result is a flat list of every matching item under the root node.
            SPQuery source = new SPQuery();
            source.Folder = list.RootFolder;
            source.RowLimit = uint.MaxValue;
            source.Query = CamlQuery;
            source.ViewAttributes += "Scope='RecursiveAll'";
            foreach (SPListItem item in list.GetItems(source))
            {
                // Folders are skipped entirely, so nested items appear directly under the root.
                if (item.Folder == null)
                {
                    string subtitle = HttpUtility.HtmlEncode(string.IsNullOrEmpty(item.Name) ? ResourceHelper.GetLocalizedString("Msg_NoTitle") : item.Name);
                    // List items appear only when they have attachments and link to the display
                    // form with their ID; other items are dropped.
                    if (item.ParentList.BaseType != SPBaseType.DocumentLibrary)
                    {
                        if (item.Attachments.Count != 0)
                        {
                            TreeNode node = new TreeNode(subtitle, item.UniqueId.ToString(), "~/_layouts/images/icgen.gif");
                            node.NavigateUrl = string.Format("{0}?ID={1}", item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
                            node.Target = "_blank";
                            viewNode.ChildNodes.Add(node);
                        }
                    }
                    else
                    {
                        string imageUrl = item.File != null ? string.Format("~/_layouts/images/{0}", item.File.IconUrl) : "~/_layouts/images/icgen.gif";
                        TreeNode node = new TreeNode(subtitle, item.UniqueId.ToString(), imageUrl);
                        // A root web URL of "/" becomes empty to avoid a double slash: web
                        // "/sites/a" with item URL "Docs/x.docx" gives "/sites/a/Docs/x.docx", the
                        // root web gives "/Docs/x.docx".
                        string webUrl = item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl;
                        node.NavigateUrl = webUrl + "/" + item.Url;
                        viewNode.ChildNodes.Add(node);
                    }
                }
            }
            return viewNode;
        }

        /// <summary>
        /// Builds the same flat list as the CAML path from the picked items, except that list items
        /// are added whether or not they have attachments; the flag argument is not read.
        /// </summary>
        private TreeNode GetNodesByTaxonomy(TreeNode viewNode, bool enableDownload)
        {
            // Returns null when no items were picked; the caller only reaches here when
            // ItemsByTaxonomy is set.
            if (ItemsByTaxonomy == null)
                return null;
            foreach (SPListItem item in ItemsByTaxonomy)
            {
                if (item.Folder == null)
                {
                    string subtitle = HttpUtility.HtmlEncode(string.IsNullOrEmpty(item.Name) ? ResourceHelper.GetLocalizedString("Msg_NoTitle") : item.Name);
                    if (item.ParentList.BaseType != SPBaseType.DocumentLibrary)
                    {
                        TreeNode node = new TreeNode(subtitle, item.UniqueId.ToString(), "~/_layouts/images/icgen.gif");
                        node.NavigateUrl = string.Format("{0}?ID={1}", item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
                        node.Target = "_blank";
                        viewNode.ChildNodes.Add(node);
                    }
                    else
                    {

                        string imageUrl = item.File != null ? string.Format("~/_layouts/images/{0}", item.File.IconUrl) : "~/_layouts/images/icgen.gif";
                        TreeNode node = new TreeNode(subtitle, item.UniqueId.ToString(), imageUrl);
                        string webUrl = item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl;
                        node.NavigateUrl = webUrl + "/" + item.Url;
                        viewNode.ChildNodes.Add(node);
                    }
                }
            }
            return viewNode;
        }

        /// <summary>
        /// Destination Tree 
        /// </summary>
        private void DestTreeSetting(TreeView TreeView)
        {

            // Rebuilt from scratch each time, with selected nodes drawn in light blue.
            TreeView.Nodes.Clear();
            TreeView.ShowLines = true;
            TreeView.ExpandDepth = 0;

            TreeNodeStyle myselectionstyle = new TreeNodeStyle();
            myselectionstyle.BackColor = Color.LightBlue;
            TreeView.SelectedNodeStyle.CopyFrom(myselectionstyle);

            TreeView.Font.Size = FontUnit.Parse("8pt");
            TreeView.NodeStyle.HorizontalPadding = Unit.Pixel(3);


            try
            {
                using (SPSite dstSite = new SPSite(DestSiteUrl))
                {
                    using (SPWeb dstWeb = dstSite.OpenWeb())
                    {
                        TreeNode siteNode = null;
                        // Single mode roots the tree at one list folder taken by title, falling
                        // back to the list root when DestFolderUrl is empty or does not exist.
                        if (DestListMode == DestListModeEnum.Single)
                        {
                            SPList dstList = dstWeb.Lists.TryGetList(DestListTitle);
                            var dstFolder = dstList.RootFolder;
                            if (!string.IsNullOrEmpty(DestFolderUrl))
                            {

                                dstFolder = dstWeb.GetFolder(dstList.RootFolder.ServerRelativeUrl + "/" + DestFolderUrl);
                                if (!dstFolder.Exists)
                                {
                                    dstFolder = dstList.RootFolder;
                                }
                            }
                            // The library icon marks the list root and the folder icon any
                            // subfolder.
                            var imageUrl = dstFolder.UniqueId != dstList.RootFolder.UniqueId ? "~/_layouts/images/folder.gif" : "~/_layouts/images/itdl.gif";
                            siteNode = new TreeNode(dstFolder.Name, dstFolder.UniqueId.ToString(), imageUrl);
                            var folders = GetFolder(dstFolder, siteNode);
                            if (folders != siteNode) siteNode.ChildNodes.Add(folders);
                        }
                        else
                        {
                            // Other modes root the tree at the web, whose value is the web ID;
                            // Dest_SelectedNodeChanged keeps that root from being a target.
                            siteNode = new TreeNode(dstWeb.Title, dstWeb.ID.ToString(), "~/_layouts/images/stsicon.gif");

                            IEnumerable<SPList> lists = null;
                            if (DestListMode == DestListModeEnum.Filter)
                            {
                                lists = dstWeb.Lists.Cast<SPList>()
                                    .Where(l => !l.Hidden && DestListFilter.Contains(l.Title)).ToList();
                            }
                            else
                            {
                                lists = dstWeb.Lists.Cast<SPList>().Where(l => !l.Hidden).ToList();
                            }

                            // Libraries copy only to libraries; a generic list copies to lists, or
                            // to libraries in library mode; other base types keep every listed
                            // list.
                            if (SourceListBaseType == SPBaseType.DocumentLibrary)
                                lists = lists.Where(l => l.BaseType == SPBaseType.DocumentLibrary);
                            else if (SourceListBaseType == SPBaseType.GenericList)
                                lists = IsLibrarySourceMode ? lists.Where(l => l.BaseType == SPBaseType.DocumentLibrary) : lists.Where(l => l.BaseType == SPBaseType.GenericList);
                            using (var dstMonitoredScope = new SPMonitoredScope("Prirador - Dest tree"))
                            {
                                foreach (SPList list in lists)
                                {
                                    try
                                    {
                                        // A list is offered only when the user can add, edit and
                                        // delete items in it; a failing check logs the exception
                                        // and skips that list.
                                        bool addItem = list.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                                        bool addList = list.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                                        bool addFolder = list.DoesUserHavePermissions(SPBasePermissions.DeleteListItems);
                                        if (addItem && addList && addFolder)
                                        {
                                            // The list node's value is its root folder UniqueId,
                                            // the id TreeViewDest_TreeNodePopulate resolves on
                                            // expand and the one passed as destination.
                                            TreeNode listNode = new TreeNode(list.Title, list.RootFolder.UniqueId.ToString(), "~/_layouts/images/itdl.gif");
                                            // An expand marker is shown only when the root folder
                                            // has subfolders backed by list items; the children
                                            // load later through TreeNodePopulate.
                                            listNode.PopulateOnDemand = HasSubFolders(list.RootFolder);
                                            siteNode.ChildNodes.Add(listNode);
                                        }

                                    }
                                    catch (Exception exception)
                                    {
                                        TraceLogger.LogTrace(exception.ToString());
                                    }
                                }
                            }
                        }
                        siteNode.Expand();
                        siteNode.SelectAction = TreeNodeSelectAction.Select;
                        TreeView.Nodes.Add(siteNode);
                        // An empty tree replaces the whole destination panel with a notice.
                        if (siteNode.ChildNodes.Count < 1)
                        {
                            pnlDest.Controls.Clear();
                            pnlDest.Controls.Add(new LiteralControl("There are no items or you have no permissions"));
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                pnlDest.Controls.Clear();
                pnlDest.Controls.Add(new LiteralControl("<span style='color:#a80000'>You have no permission to access this resource</span>"));
            }
            catch (Exception)
            {
                pnlDest.Controls.Clear();
                pnlDest.Controls.Add(new LiteralControl("There are no items or you have no permissions"));
            }
        }

        /// <summary>
        /// Subfolders without a list item are ignored, so such folders neither show nor make a node
        /// expandable.
        /// </summary>
        private bool HasSubFolders(SPFolder folder)
        {
            return folder.SubFolders.OfType<SPFolder>().Any(f => f.Item != null);
        }

        /// <summary>
        /// Adds one level of child folders for which the user has add, edit and delete rights, each
        /// expandable on demand; it returns the same parent node it filled.
        /// </summary>
        private TreeNode GetFolder(SPFolder folder, TreeNode parentNode)
        {
            foreach (SPFolder subfolder in folder.SubFolders)
            {
                if (subfolder.Item != null)
                {
                    bool addItem = subfolder.Item.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                    bool addList = subfolder.Item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                    bool addFolder = subfolder.Item.DoesUserHavePermissions(SPBasePermissions.DeleteListItems);

                    if (addItem && addList && addFolder)
                    {
                        TreeNode C = new TreeNode(subfolder.Name, subfolder.UniqueId.ToString(),
                            "~/_layouts/images/folder.gif");
                        // The server-relative URL stored as tooltip is what IsVisibleSelectedNode
                        // measures.
                        C.ToolTip = subfolder.ServerRelativeUrl;
                        C.PopulateOnDemand = HasSubFolders(subfolder);
                        parentNode.ChildNodes.Add(C);
                    }
                }
            }
            return parentNode;
        }


        /// <summary>
        /// Builds a query scoped to one folder: with a view it takes the view's query, recursive
        /// scope and an unlimited row count; without one it keeps the SPQuery defaults.
        /// </summary>
        private SPQuery GetSPQueryFromView(SPList list, SPView view, SPFolder folder)
        {
            SPQuery query = new SPQuery();
            query.Folder = folder;
            var isDocLibrary = list.BaseType == SPBaseType.DocumentLibrary;
            var attachmentsCamlFilter = "<Where><Eq><FieldRef Name='Attachments' /><Value Type='Attachments'>1</Value></Eq></Where>";

            if (view != null)
            {
                query.Query = view.Query;
                if (view.Scope == SPViewScope.Recursive)
                {
                    query.ViewAttributes += "Scope=\"Recursive\"";
                }
                query.RowLimit = uint.MaxValue;
            }

            // Only the fields the tree needs are fetched, with ViewFieldsOnly set below; libraries
            // add the file name and path, library-mode lists add Attachments.
            query.ViewFields = "<FieldRef Name='ID' />" +
                "<FieldRef Name='Title' />" +
                "<FieldRef Name='UniqueId' />" +
                "<FieldRef Name='FSObjType' />";
            // For a list in library source mode only items with attachments are wanted. An
            // existing Where clause is wrapped in an And with the attachments test; with no Where,
            // a whole Where block is appended. The appended block carries no Query tags, matching
            // the view query text.
            if (!isDocLibrary)
            {
                if (IsLibrarySourceMode)
                {
                    var camlFilter = query.Query ?? "";
                    var index = camlFilter.IndexOf("<Where>");
                    if (index != -1)
                    {
                        // Example: "<Where><Eq>A</Eq></Where>" becomes
                        // "<Where><And><Eq>A</Eq><Eq>attachments test</Eq></And></Where>"; the
                        // text after the Where block, such as OrderBy, is kept.
                        camlFilter = camlFilter.Insert(index + 7, "<And>");
                        var endIndex = camlFilter.IndexOf("</Where>");
                        var filter = "<Eq><FieldRef Name='Attachments' /><Value Type='Attachments'>1</Value></Eq></And>";
                        camlFilter = camlFilter.Insert(endIndex, filter);

                        query.Query = camlFilter;
                    }
                    else
                    {
                        query.Query = camlFilter + attachmentsCamlFilter;
                    }
                    query.ViewFields += "<FieldRef Name='Attachments' />";
                }
            }
            else
            {
                query.ViewFields += "<FieldRef Name='FileLeafRef' /><FieldRef Name='FileRef' />";
            }
            query.ViewFieldsOnly = true;
            return query;
        }

        /// <summary>
        /// Builds one folder's level of the source tree, grouped by up to the first two GroupBy
        /// fields of the view; it recurses into subfolders only when wholechecked is set and
        /// returns the parent node it filled.
        /// </summary>
        private TreeNode GetNodesWithView(SPList list, SPView view, SPFolder parentFolder, TreeNode parentNode, bool currentChecked, bool onlyfolders, bool wholechecked)
        {

            List<Guid> nodesFields = new List<Guid>();
            //get query
            SPQuery query = GetSPQueryFromView(list, view, parentFolder);
            bool isDocLibrary = list.BaseType == SPBaseType.DocumentLibrary;

            //get group fields of the view caml query
            if (view != null)
            {
                // Group fields come from the view query's GroupBy; without a view the items hang
                // directly under the parent.
                nodesFields = GetViewFields(list, view.Query);
            }

            //add additional fields
            foreach (var fieldId in nodesFields)
            {
                // Group fields missing from the fetched fields are added so their values can be
                // read from each item.
                if (!query.ViewFields.Contains("Name='" + list.Fields[fieldId].InternalName + "'"))
                {
                    query.ViewFields = query.ViewFields + "<FieldRef Name='" + list.Fields[fieldId].InternalName + "' />";
                }
            }

            //query items
            SPListItemCollection items = list.GetItems(query);


            //group names
            string node1Name = nodesFields.Count > 0 ? list.Fields[nodesFields[0]].Title : string.Empty;
            // Field titles used in the group header text, such as "Status : Open (3)".
            string node2Name = nodesFields.Count > 1 ? list.Fields[nodesFields[1]].Title : string.Empty;

            //node1Value
            string node1Value = "Prirador#NON#";
            //node2Value
            string node2Value = "Prirador#NON#";
            // The sentinel start values differ from any field text, so the first item always opens
            // a new group.
            TreeNode node1 = null;
            TreeNode node2 = null;
            int node1Count = 0;
            int node2Count = 0;

            string itemCustomName = ResourceHelper.GetLocalizedString("Msg_NoTitle");

            using (var monitoredScope = new SPMonitoredScope("Prirador - For loop"))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    SPListItem item = items[i];

                    TreeNode itemNode = null;

                    //folders
                    if (item.Folder != null)
                    {
                        // Folder nodes take the folder UniqueId as value and, when links are on,
                        // open the folder in a new window.
                        itemNode = new TreeNode(item.Folder.Name, item.Folder.UniqueId.ToString(), "~/_layouts/images/folder.gif");
                        if (onlyfolders)
                        {
                            itemNode.NavigateUrl = item.Folder.ServerRelativeUrl;
                            itemNode.Target = "_blank";
                        }
                        // Only the plain folder tree recurses; with a view the folder stays a
                        // leaf.
                        if (wholechecked)
                        {
                            var children = GetNodesWithView(list, view, item.Folder, itemNode, currentChecked, true, wholechecked);
                            if (children != itemNode) itemNode.ChildNodes.Add(children);
                        }
                    }
                    else
                    {
                        string subtitle = HttpUtility.HtmlEncode(string.IsNullOrEmpty(item.Name) ? itemCustomName : item.Name);
                        //list items
                        if (!isDocLibrary)
                        {
                            itemNode = new TreeNode(subtitle, item.UniqueId.ToString(), "~/_layouts/images/icgen.gif");

                            if (onlyfolders)
                            {
                                itemNode.NavigateUrl = string.Format("{0}?ID={1}",
                                                                          item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
                                itemNode.Target = "_blank";
                            }


                            // In library mode every attachment becomes a child node, always
                            // pre-checked, whose value is the attachment file's UniqueId.
                            if (IsLibrarySourceMode)
                            {
                                TreeNode node;
                                foreach (string attachmentFile in item.Attachments)
                                {
                                    SPFile file = list.ParentWeb.GetFile(item.Attachments.UrlPrefix + attachmentFile);
                                    string imageUrl = string.Format("~/_layouts/images/{0}", file.IconUrl);
                                    node = new TreeNode(file.Name, file.UniqueId.ToString(), imageUrl);
                                    node.Checked = true;
                                    if (onlyfolders)
                                    {
                                        node.NavigateUrl = file.ServerRelativeUrl;
                                        node.Target = "_blank";
                                    }
                                    itemNode.ChildNodes.Add(node);
                                }
                            }
                        }
                        //document library
                        else
                        {

                            // Library items show their file type icon, falling back to a generic
                            // icon when there is no file.
                            var imageUrl = item.File != null ? string.Format("~/_layouts/images/{0}", item.File.IconUrl) : "~/_layouts/images/icgen.gif";
                            itemNode = new TreeNode(subtitle, item.UniqueId.ToString(), imageUrl);
                            if (onlyfolders)
                            {
                                var webLink = item.Web.ServerRelativeUrl.Equals("/") ? string.Empty : item.Web.ServerRelativeUrl;
                                itemNode.NavigateUrl = webLink + "/" + item.Url;
                                itemNode.Target = "_blank";
                            }
                        }
                    }
                    // Item nodes take the caller's checked state; attachment children keep their
                    // own checked state.
                    itemNode.Checked = currentChecked;


                    //only 2 levels max
                    if (nodesFields.Count > 0)
                    {
                        //get group names
                        string item1Name = item[nodesFields[0]] != null ? item.Fields[nodesFields[0]].GetFieldValueAsText(item[nodesFields[0]]) : string.Empty;

                        // A new group opens whenever a value differs from the previous item's, so
                        // equal values merge only when adjacent; a value seen again later gets a
                        // second header.
                        if (nodesFields.Count > 1)
                        {
                            string item2Name = item[nodesFields[1]] != null ? item.Fields[nodesFields[1]].GetFieldValueAsText(item[nodesFields[1]]) : string.Empty;

                            //first level
                            if (node1Value == item1Name)
                            {
                                // Same first value but a new second value opens a new subgroup
                                // under the current first-level node.
                                if (node2Value != item2Name)
                                {
                                    node2Value = item2Name;
                                    node2 = new TreeNode(HttpUtility.HtmlEncode(node2Value), Guid.Empty.ToString());
                                    node1.ChildNodes.Add(node2);
                                    node2Count = 0;
                                }
                            }
                            else
                            {
                                // A new first value resets both counters and opens a first-level
                                // node holding a fresh subgroup.
                                node1Count = 0;
                                node2Count = 0;
                                node1Value = item1Name;
                                node2Value = item2Name;
                                node1 = new TreeNode(HttpUtility.HtmlEncode(node1Value), Guid.Empty.ToString());
                                node2 = new TreeNode(HttpUtility.HtmlEncode(node2Value), Guid.Empty.ToString());
                                node1.ChildNodes.Add(node2);
                                parentNode.ChildNodes.Add(node1);

                            }
                        }
                        else if (node1Value != item1Name)
                        {
                            node1Count = 0;
                            node1Value = item1Name;
                            node1 = new TreeNode(HttpUtility.HtmlEncode(node1Value), Guid.Empty.ToString());
                            parentNode.ChildNodes.Add(node1);
                        }

                        //both node have the data
                        if (nodesFields.Count > 1)
                        {
                            // With two group fields the item goes into the current subgroup,
                            // otherwise into the first-level group.
                            node2.ChildNodes.Add(itemNode);
                            node2.Checked = currentChecked;
                            node2.SelectAction = TreeNodeSelectAction.Expand;
                        }
                        else
                        {
                            node1.ChildNodes.Add(itemNode);
                        }


                        //updating counters and texts
                        node1Count++;

                        node1.Text = "<span style=\"color:#003399;font-weight:bold;font-family:tahoma,sans-serif; font-size:8pt;\">" +
                                     HttpUtility.HtmlEncode(node1Name) + " : <span style=\"color:Black;\">" + HttpUtility.HtmlEncode(node1Value) + " <span style=\"font-weight:lighter;\">(" + node1Count + ")</span></span></span>";

                        node1.Checked = currentChecked;
                        node1.SelectAction = TreeNodeSelectAction.Expand;

                        //checking second level new checkboxes
                        if (nodesFields.Count > 1)
                        {
                            node2Count++;

                            node2.Text =
                            "<span style=\"color:#003399;font-family:tahoma,sans-serif; font-size:8pt;\">" + HttpUtility.HtmlEncode(node2Name) + " : <span style=\"color:#4c4c4c;\">" + HttpUtility.HtmlEncode(node2Value) + " <span style=\"font-weight:lighter;\">(" + node2Count + ")</span></span></span>";
                            node2.Checked = currentChecked;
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
        /// Collects the ids of the GroupBy field references in the view query, in document order.
        /// </summary>
        private static List<Guid> GetViewFields(SPList list, string viewQuery)
        {
            List<Guid> nodesFields = new List<Guid>();
            if (!string.IsNullOrEmpty(viewQuery))
            {
                try
                {
                    // The query is a fragment of sibling elements, so it is wrapped in one root
                    // element to parse as XML.
                    viewQuery = "<prirador>" + viewQuery + "</prirador>";
                    XmlDocument viewXml = new XmlDocument();
                    viewXml.LoadXml(viewQuery);
                    foreach (XmlElement groupByElement in viewXml.GetElementsByTagName("GroupBy"))
                    {
                        foreach (XmlElement fieldRef in groupByElement.GetElementsByTagName("FieldRef"))
                        {
                            // A parse failure or an unknown internal name ends collection quietly
                            // and keeps whatever ids were found so far.
                            nodesFields.Add(list.Fields.GetFieldByInternalName(fieldRef.GetAttribute("Name")).Id);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return nodesFields;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // In a dialog the result log is serialized to JSON and a startup script closes the
            // dialog with result 1; a cancel passes null.
            if (IsRedirect)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string result = targetLog == null ? "null" : serializer.Serialize(targetLog);
                string script = string.Format("window.frameElement.commonModalDialogClose({0}, {1});", 1, result);
                ScriptManager.RegisterStartupScript(upTreeContent, upTreeContent.GetType(), "CloseWindow", script, true);
            }
            else
            {
                // Otherwise, script resources are registered only when the source site has
                // taxonomy.
                if (TaxonomyUtils.HasTaxonomy(SourceSiteUrl))
                {
                    ScriptLink.RegisterScriptAfterUI(Page, "ScriptResources.resx", false, true);
                }
            }
        }

        #region Validations

        /// <summary>
        /// Shows the panel for the option selected in the view list: CAML builder, fast search,
        /// taxonomy picker, or the plain tree for any view.
        /// </summary>
        internal void ApplyViewMode(Boolean isInitState)
        {
            treeViewSource.Visible = true;
            // The taxonomy flag is cleared here and set again only by AddTaxonomyControl, so
            // OnLoad stops rebuilding that panel once another option is chosen.
            ViewState["AddTaxonomyControl"] = null;
            if (!isInitState)
            {
                // On user-driven changes the builder's current query is kept, so the CAML panel
                // reopens with it.
                CamlQuery = camlBuilderControl.GetCamlQuery();
            }
            if (ddlView.SelectedValue.Equals(Constants.FeatureGuidB))
            {
                AddCamlBuilder();
            }
            else if (ddlView.SelectedValue.Equals(Constants.FeatureGuidC))
            {
                AddFastSearchControl();
            }
            else if (ddlView.SelectedValue.Equals(Constants.FeatureGuidD))
            {
                AddTaxonomyControl();
            }
            else
            {
                CheckSource();
            }
        }

        private void AddTaxonomyControl()
        {
            panelTaxonomyControl.Visible = true;
            panelTree.Visible = true;

            // Without Settings the taxonomy panel starts checked when the stored view id is the
            // taxonomy entry; otherwise when that entry is the default filter.
            bool currentChecked = Settings == null ? SourceListViewId.ToString().Equals(Constants.FeatureGuidD) :
                Settings.DefaultFilter.Equals(Constants.FeatureGuidD);

            TaxonomyUtils.EnableTaxonomyFilter(Page, panelTaxonomyControl, SourceSiteUrl, SourceListId, currentChecked);
            panelCamlBuilder.Visible = false;
            panelFastSearch.Visible = false;
            ViewState["AddTaxonomyControl"] = true;
        }

        private void AddFastSearchControl()
        {
            // Fast search replaces the tree panel; InvokeOperation then takes its selected ids
            // when the source tree has no checked nodes.
            panelFastSearch.Visible = true;
            fastSearchControl.InitializeSearch(SourceSiteUrl, SourceListId);
            panelCamlBuilder.Visible = false;
            panelTaxonomyControl.Visible = false;
            panelTree.Visible = false;
        }

        private void AddCamlBuilder()
        {
            panelCamlBuilder.Visible = true;
            panelTree.Visible = true;
            panelFastSearch.Visible = false;
            panelTaxonomyControl.Visible = false;

            camlBuilderControl.SiteUrl = SourceSiteUrl;
            camlBuilderControl.ListId = SourceListId.ToString();

            // The builder is rebound to the source list before any saved query is restored into
            // it.
            camlBuilderControl.RebindFilter();

            if (!String.IsNullOrEmpty(CamlQuery))
            {
                camlBuilderControl.SetCamlQuery(CamlQuery);
            }
        }

        private void CheckSource()
        {
            panelCamlBuilder.Visible = false;
            panelFastSearch.Visible = false;
            panelTaxonomyControl.Visible = false;
            panelTree.Visible = true;
            // Only this branch builds the source tree right away; the CAML and taxonomy panels
            // wait for their buttons.
            SourceTreeSetting(treeViewSource);
        }

        /// <summary>
        /// Invoke the file move / copy
        /// </summary>
        /// <param name="operation">Is the source will copy or move</param>
        /// <param name="isOverwrite">is overwrited the destination items</param>
        private void InvokeOperation(OperationType operation, bool isOverwrite)
        {

            List<Guid> selecteds = null;

            // Checked source nodes take priority; the ids are taken with Flatten over the root's
            // children, not from CheckedNodes itself.
            if (treeViewSource.CheckedNodes.Count > 0)
            {
                selecteds = treeViewSource.Nodes[0].ChildNodes.Flatten();
            }
            else if (panelFastSearch.Visible)
            {
                selecteds = fastSearchControl.GetSelectedIds();
            }

            // With nothing selected no operation runs and no result is reported.
            if (selecteds != null && selecteds.Count > 0)
            {
                AppLog resultLog = InvokeItems(selecteds, operation);
                ProcessLog(resultLog);
            }
        }

        private AppLog InvokeItems(List<Guid> items, OperationType operation)
        {
            // The destination id is the selected node's value, a folder UniqueId for list and
            // folder nodes.
            CopyManager copyManager = new CopyManager()
            {
                Source = { SiteUrl = SourceSiteUrl, SourceId = SourceListId },
                Destination = { SiteUrl = DestSiteUrl, SourceId = new Guid(treeViewDest.SelectedNode.Value) },
                Overwrite = cbOverwrite.Checked,
                Operation = operation,
                IsLibraryMode = IsLibrarySourceMode
            };

            copyManager.Run(items);

            // The manager's log becomes the result that ProcessLog hands back to the dialog or
            // keeps for a web part refresh.
            return copyManager.Log;
        }

        #endregion Validations

        #endregion Methods
    }

    #endregion Methods
}
