/*
 * Builds and drives the tool-pane editor for a bulk download web part, with inputs for site URL,
 * list, folder path, view and redirect URL laid out in one table inside ControlPanel. SyncChanges
 * fills those inputs from the web part's saved settings. ApplyChanges reads them back and turns
 * the typed folder path into a folder id and URL. The Refresh button and list-change postbacks
 * rebuild the dependent drop-downs and clear the folder path. Every lookup opens its own SPSite
 * and SPWeb from the text in SiteUrlBox, so that box must hold a resolvable URL before any binding
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.Helpers;
using Microsoft.SharePoint;
namespace Prirador.SharePoint.FileDownloader
{
    /// <summary>
    /// Both SyncChanges and ApplyChanges cast WebPartToEdit to BulkBaseWebPart, so this editor only
    /// works for web parts of that type and throws InvalidCastException otherwise.
    /// </summary>
    internal class BulkDownloaderEditorPart : SPEditorPart
	{
        private const string DottedLineHtml = "<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>";

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

		
		#region Constructors

        public BulkDownloaderEditorPart(string partName, string helpText)
            : base(partName, helpText)
        {
        }

		#endregion

		#region Override Properties

        // Set by FileDownloaderWebPart (its editor, FileDownloaderWebPartEditor, is this class).
        internal bool ShowOnlyLibraries { get; set; }
        internal bool UseFullMode { get; set; }

		#endregion

		#region Override Methods

        /// <summary>
        /// Creates every input before SyncChanges or the event handlers touch them. Each label and
        /// its input sit in separate rows, and the finished table is added to ControlPanel before
        /// the base method runs.
        /// </summary>
        protected override void CreateChildControls()
        {
            Table controlsTable = new Table();
            TableRow controlsRow = new TableRow();
            TableCell controlsCell = new TableCell();

            SiteUrlLabel = new Label();
            SiteUrlLabel.CssClass = "UserSectionHead";
            SiteUrlLabel.Text = ResourceHelper.GetLocalizedString("Site_Url");
            // Fixed IDs keep the control naming the same on every request, so posted values and
            // click or change events map back to these controls on postback.
            SiteUrlLabel.ID = "lblSiteUrl";
            controlsCell.Controls.Add(SiteUrlLabel);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsCell = new TableCell();
            controlsRow = new TableRow();
            SiteUrlBox = new TextBox();
            SiteUrlBox.CssClass = "UserInput";
            SiteUrlBox.ID = "tbxSiteUrl";
            ControlPanel.Controls.Add(SiteUrlBox);
            controlsCell.Controls.Add(SiteUrlBox);
            controlsRow.Cells.Add(controlsCell);

            RefreshButton = new Button();
            RefreshButton.CssClass = "UserButton";
            RefreshButton.Text = ResourceHelper.GetLocalizedString("Button_Refresh");
            RefreshButton.ID = "btnRefresh";
            // Refresh posts back and rebinds both drop-downs from whatever URL is currently typed
            // in SiteUrlBox.
            RefreshButton.Click += new EventHandler(btnRefresh_Click);
            controlsCell.Controls.Add(RefreshButton);

            controlsCell.Controls.Add(new LiteralControl("<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>"));

            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            ListLabel = new Label();
            ListLabel.CssClass = "UserSectionHead";
            ListLabel.Text = ResourceHelper.GetLocalizedString("Label_List");
            ListLabel.ID = "lblList";
            controlsCell.Controls.Add(ListLabel);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            ListDropDown = new DropDownList();
            ListDropDown.CssClass = "UserSelect";
            ListDropDown.ID = "ddlList";
            // Posts back as soon as another list is picked, so ddlList_SelectedIndexChanged can
            // rebuild the view choices for that list.
            ListDropDown.AutoPostBack = true;
            ListDropDown.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
            controlsCell.Controls.Add(ListDropDown);
            controlsCell.Controls.Add(new LiteralControl("<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>"));
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            FolderLabel = new Label();
            FolderLabel.CssClass = "UserSectionHead";
            FolderLabel.Text = ResourceHelper.GetLocalizedString("Label_Folder");
            FolderLabel.ID = "lblFolder";
            controlsCell.Controls.Add(FolderLabel);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            FolderBox = new TextBox();
            FolderBox.CssClass = "UserInput";
            FolderBox.ID = "tbxFolder";
            controlsCell.Controls.Add(FolderBox);
            controlsCell.Controls.Add(new LiteralControl("<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>"));
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            ViewLabel = new Label();
            ViewLabel.CssClass = "UserSectionHead";
            ViewLabel.Text = ResourceHelper.GetLocalizedString("Label_View");
            ViewLabel.ID = "lblView";
            controlsCell.Controls.Add(ViewLabel);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            // The view choice has no postback of its own; it is only read when ApplyChanges runs.
            ViewDropDown = new DropDownList();
            ViewDropDown.CssClass = "UserSelect";
            ViewDropDown.ID = "ddlView";
            controlsCell.Controls.Add(ViewDropDown);
            controlsCell.Controls.Add(new LiteralControl("<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>"));
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            Label lblRedirectUrl = new Label();
            lblRedirectUrl.CssClass = "UserSectionHead";
            lblRedirectUrl.Text = ResourceHelper.GetLocalizedString("Label_RedirectUrl");
            lblRedirectUrl.ID = "lblRedirectUrl";
            controlsCell.Controls.Add(lblRedirectUrl);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);

            controlsRow = new TableRow();
            controlsCell = new TableCell();
            RedirectUrlBox = new TextBox();
            RedirectUrlBox.CssClass = "UserInput";
            RedirectUrlBox.ID = "tbxRedirectUrl";
            controlsCell.Controls.Add(RedirectUrlBox);
            controlsRow.Cells.Add(controlsCell);
            controlsTable.Rows.Add(controlsRow);
            
            
            // The table is attached only after all rows are built, and it is the single child
            // added to ControlPanel here besides SiteUrlBox.
            ControlPanel.Controls.Add(controlsTable);
                
            base.CreateChildControls();
        }

        /// <summary>
        /// Order matters. Lists must be bound before SourceListId can be selected, and BindViews
        /// reads ListDropDown.SelectedValue, so the list must be selected before views are bound
        /// and the saved view chosen. If the saved list id is not among the bound lists, the
        /// drop-down keeps its default first item, and the views come from that list instead.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();

            var webPart = (Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts.BulkBaseWebPart)WebPartToEdit;

            SiteUrlBox.Text = webPart.ActualSourceSiteUrl;
            BindLists(SiteUrlBox.Text);
            SelectInDropDown(ListDropDown, webPart.SourceListId);

            // Turns the stored folder id into a path relative to the list root, such as
            // "Reports/Q1". It is empty when no folder is stored or the folder is the list root.
            FolderBox.Text = GetSourceFolderUrl(SiteUrlBox.Text, webPart.SourceFolderId);

            BindViews();
            SelectInDropDown(ViewDropDown, webPart.SourceViewId);

            // ApplyChanges stores the redirect URL URL-encoded, so it is decoded here for editing.
            RedirectUrlBox.Text = HttpUtility.UrlDecode(webPart.RedirectUrl);
        }

        /// <summary>
        /// Copies the posted input values onto the web part and always reports success.
        /// ViewDropDown must hold at least one item, because SelectedItem.Text is read directly.
        /// </summary>
        public override bool ApplyChanges()
        {
            var webpart = (Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts.BulkBaseWebPart)WebPartToEdit;
            // A URL that exactly matches the current web's URL is stored as an empty string. The
            // match is case-sensitive, so a trailing slash or different casing keeps the typed
            // text.
            webpart.SourceSiteUrl = SPContext.Current.Web.Url.Equals(SiteUrlBox.Text) ? string.Empty : SiteUrlBox.Text;
            webpart.SourceListId = ListDropDown.SelectedValue;
            // Returns null only when the list cannot be resolved from ListDropDown's value; in
            // that case both folder id and folder URL are stored as empty strings.
            var selectedFolder = GetSelectedFolder(SiteUrlBox.Text, ListDropDown.SelectedValue, FolderBox.Text);
            webpart.SourceFolderId = selectedFolder == null ? String.Empty : selectedFolder.UniqueId.ToString();
            webpart.SourceFolderUrl = selectedFolder == null ? String.Empty : selectedFolder.Url;
            webpart.SourceViewId = ViewDropDown.SelectedValue;
            webpart.SourceViewName = ViewDropDown.SelectedItem.Text;
            // Stored encoded, for example a space becomes "+"; SyncChanges decodes it again.
            webpart.RedirectUrl = HttpUtility.UrlEncode(RedirectUrlBox.Text);

            return true;
        }
        /// <summary>
        /// Walks the slash-separated path one segment at a time from the list's root folder,
        /// matching each segment to a subfolder Name exactly and case-sensitively. If any segment
        /// has no match, the result is the root folder, not the deepest folder reached. Example:
        /// "A/B" with A present but no B under it gives the root. An empty path, a leading slash or
        /// a trailing slash each produce an empty segment, so those also give the root.
        /// </summary>
        private SPFolder GetSelectedFolder(string webUrl, string listId, string folderUrl)
        {
            SPFolder returnFolder;
            using (var site = new SPSite(webUrl))
            {
                using (var web = site.OpenWeb())
                {
                    returnFolder = null;
                    // Any exception from the list lookup or the walk is caught, and the method
                    // returns whatever returnFolder held at that moment: null if the list itself
                    // was not found.
                    try
                    {
                        returnFolder = web.Lists[new Guid(listId)].RootFolder;
                        var folderFound = false;
                        foreach (var folder in folderUrl.Split('/'))
                        {
                            folderFound = false;
                            for (int i = 0; i < returnFolder.SubFolders.Count; i++)
                            {
                                if (folder.Equals(returnFolder.SubFolders[i].Name))
                                {
                                    folderFound = true;
                                    returnFolder = returnFolder.SubFolders[i];
                                    break;
                                }
                                else
                                { folderFound = false; }
                            }
                            if (!folderFound)
                            {
                                break;
                            }
                        }
                        if (!folderFound)
                        {
                            returnFolder = web.Lists[new Guid(listId)].RootFolder;
                        }
                    }
                    catch
                    {

                    }

                    return returnFolder;
                }
            }
        }

        private SPFolder InternalGetFolder(string webUrl, string folderId)
        {
            using (var site = new SPSite(webUrl))
            {
                using (var web = site.OpenWeb())
                {
                    return web.GetFolder(new Guid(folderId));
                }
            }
        }

        /// <summary>
        /// Converts a stored folder id into the path below its list's root folder, for display in
        /// FolderBox. Example: a folder at "/sites/a/Docs/Reports" in a list rooted at
        /// "/sites/a/Docs" gives "Reports". The result is empty for an empty id, for a folder that
        /// does not exist, or when the parent folder name is empty or "Lists", which is the case
        /// for a list's root folder.
        /// </summary>
        private string GetSourceFolderUrl(string webUrl, string folderId)
        {
            if (String.IsNullOrEmpty(folderId))
            {
                return String.Empty;
            }

            var folderUrl = String.Empty;
	        // With the flag off, an access-denied error surfaces as an exception to the caller
	        // instead of being handled by SharePoint's access-denied redirect. The previous value
	        // is restored in finally.
	        var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
	        SPSecurity.CatchAccessDeniedException = false;

	        try
            {
                using (var site = new SPSite(webUrl))
                {
                    using (var web = site.OpenWeb())
                    {
                var folder = web.GetFolder(new Guid(folderId));
                if (folder.Exists)
                {
                    var list = folder.ParentWeb.Lists[folder.ParentListId];
    
                    if (!String.IsNullOrEmpty(folder.ParentFolder.Name) && !String.Equals(folder.ParentFolder.Name, "Lists"))
                    {
                        folderUrl = folder.ServerRelativeUrl.Replace(folder.ParentWeb.Lists[folder.ParentListId].RootFolder.ServerRelativeUrl + "/", "");
                    }
                }
                    }
                }
	        }
	        finally 
	        {
		        SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
	        }
	
            return folderUrl;
        }

        #endregion
		#region Event Handlers

        /// <summary>
        /// Binding new lists resets the list selection, so views are rebuilt for the newly selected
        /// list. The old folder path belongs to the previous list and is cleared.
        /// </summary>
        void btnRefresh_Click(object sender, EventArgs e)
        {
            BindLists(SiteUrlBox.Text);
            BindViews();
            FolderBox.Text = string.Empty;
        }

        /// <summary>
        /// A folder path typed for the previous list is meaningless for the new one, so it is
        /// cleared along with rebuilding the views.
        /// </summary>
        void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            BindViews();
            FolderBox.Text = "";
        }

        /// <summary>
        /// Rebuilds ViewDropDown for the selected list. A localized Tree_View entry whose value is
        /// Guid.Empty always comes first, so choosing it stores the all-zero GUID as SourceViewId.
        /// The list's views from SharePointUtilities.GetPublicViews follow. With no list selected,
        /// the drop-down stays empty.
        /// </summary>
        void BindViews()
        {
            ViewDropDown.Items.Clear();
            if (ListDropDown.SelectedItem == null)
            {
                return;
            }
            ViewDropDown.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            Guid selectedListID = new Guid(ListDropDown.SelectedValue);
            using (SPSite currentSite = new SPSite(SiteUrlBox.Text))
            {
                using (SPWeb currentWeb = currentSite.OpenWeb())
                {
                    SPList sourceList = currentWeb.Lists[selectedListID];
	                foreach (SPView item in SharePointUtilities.GetPublicViews(sourceList))
                    {
                        ViewDropDown.Items.Add(new ListItem(item.Title, item.ID.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Fills ListDropDown with every non-hidden list of the web at webUrl, passed to
        /// DropDownFiller.FillDropDown as (list id, title) pairs. Access-denied errors propagate to
        /// the caller, as in GetSourceFolderUrl.
        /// </summary>
        void BindLists(string webUrl)
        {
            var catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
	        
	        try 
	        {	
                using (var site = new SPSite(webUrl))
                {
                    using (var web = site.OpenWeb())
                    {
                        List<KeyValuePair<string, string>> nameIdList = new List<KeyValuePair<string, string>>();
                        SPListCollection sourceLists = web.Lists;
                        // Clearing happens only after the site and web open, so if opening fails
                        // the previous items stay in place.
                        ListDropDown.Items.Clear();
                        foreach (SPList list in sourceLists)
                        {
                            if (!list.Hidden)
                            {
                                nameIdList.Add(new KeyValuePair<string, string>(list.ID.ToString(), list.Title));
                            }
                        }
                        DropDownFiller.FillDropDown(nameIdList, ref ListDropDown);
                    }
                }
	        }
	        finally 
	        {
		        SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
	        }
        }

        /// <summary>
        /// Selects the first item whose value equals valueToSelect. When nothing matches, the
        /// current selection is left untouched. ClearSelection runs first because a DropDownList
        /// may not have more than one item marked selected.
        /// </summary>
        void SelectInDropDown(DropDownList ddl, string valueToSelect)
        {
            var item = ddl.Items.FindByValue(valueToSelect);
            if (item != null)
            {
                ddl.ClearSelection();
                item.Selected = true;
            }
        }

		#endregion

		#region UI Controls

        /// <summary>
        /// Created in CreateChildControls and null until then, which is why SyncChanges calls
        /// EnsureChildControls first.
        /// </summary>
        protected Label SiteUrlLabel;
        protected Label ListLabel;
        protected Label FolderLabel;
        protected Label ViewLabel;
        protected Button RefreshButton;
        protected TextBox SiteUrlBox;
        protected TextBox FolderBox;
        protected DropDownList ListDropDown;
        protected DropDownList ViewDropDown;
		protected TextBox RedirectUrlBox;

        private bool _isUrlChanged = false;
        private bool _isViewChanged = false;

        internal bool IsUrlChanged { get => _isUrlChanged; set => _isUrlChanged=value; }
        internal bool IsViewChanged { get => _isViewChanged; set => _isViewChanged=value; }

		#endregion

	}
}
