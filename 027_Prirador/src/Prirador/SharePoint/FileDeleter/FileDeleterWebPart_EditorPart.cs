/*
 * Provides the tool-pane editor for FileDeleterWebPart. SPEditorPart is an abstract base that
 * holds its content in ControlPanel. When child controls are created, it wraps that panel in
 * SharePoint's TPPanel, built through reflection, and makes the wrapper its only child.
 * FileDeleterEditorPart lays out inputs for site URL, list, folder path, view and redirect URL.
 * SyncChanges fills these inputs from the web part's stored properties, and the refresh button and
 * list selection reload the dropdowns from the named site. ApplyChanges writes the values back,
 * storing the folder as a unique id and the redirect URL encoded, then rebuilds the part's tree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.FileDeleter.Helpers;
using Prirador.SharePoint.FileDeleter.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileDeleter
{

    #region SPEditorPart
    public abstract class SPEditorPart : EditorPart
    {
        /// <summary>
        /// Holds the TPPanel wrapper, which after CreateChildControls is the only child of this
        /// editor part.
        /// </summary>
        private Panel ctlPanel;

        public PartChromeState CollapseState { get { return _CollapseState; } set { _CollapseState = value; } }
        /// <summary>
        /// Defaults to Minimized; the third TPPanel constructor argument is true only when the
        /// part's ChromeState equals this value.
        /// </summary>
        private PartChromeState _CollapseState = PartChromeState.Minimized;

        /// <summary>
        /// Derived classes put their inputs here; this panel is the content handed to TPPanel.
        /// </summary>
        public Panel ControlPanel = new Panel();
        #region SPEditorPart Methods

        #region ..Load Refection Assembly
        /// <summary>
        /// Loaded by full name for every instance, because this is a field initializer. The flags
        /// restrict CreateInstance to public instance constructors.
        /// </summary>
        private Assembly _spAsm =
            Assembly.Load("Microsoft.SharePoint, Version=15.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        private BindingFlags _spFlags = BindingFlags.Instance | BindingFlags.Public;

        #endregion
        #region ..Constructor

        public SPEditorPart(string _ID, string PartTitle)
        {
            this.ID = _ID;
            this.Title = PartTitle;

            // ID is already assigned above, so ClientID reflects it when it is copied onto the
            // panel's id attribute.
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");

            //remove chrome
            this.ChromeType = PartChromeType.None;

        }
        #endregion
        //bootstrap the editor ui
        protected override void CreateChildControls()
        {
            //call the base CreateChildControls
            base.CreateChildControls();

            //use reflection to load the TPPanel control
            this.ctlPanel = (Panel)_spAsm.CreateInstance
                          ("Microsoft.SharePoint.WebPartPages.TPPanel", false, _spFlags,
                            null, new object[] { this.Title, this.ControlPanel, this.ChromeState == this.CollapseState },
                             null, null);
            //clear the controls under the editorpart
            this.Controls.Clear();

            //add the accordion panel as a child
            this.Controls.Add(this.ctlPanel);

        }

        #endregion
    }

    #endregion
    internal class FileDeleterEditorPart : SPEditorPart
    {
        #region controls
        protected Label siteUrlLabel, listLabel, folderLabel, viewLabel;
        protected Button refreshButton;
        protected TextBox siteUrlTextBox, folderTextBox, redirectUrlTextBox;
        protected DropDownList listDropDown, viewDropDown;
        #endregion
        public FileDeleterEditorPart(string _ID, string Title) : base(_ID, Title)
        {
            
        }
        #region EditorPart Methods
        /// <summary>
        /// The folder path typed by the user is resolved to an SPFolder, and its UniqueId is
        /// stored. The stored value is empty only when no folder is found at all. The redirect URL
        /// is stored encoded and decoded again in SyncChanges. BuildTree runs before RefreshTree.
        /// </summary>
        public override bool ApplyChanges()
        {
            var wp = (FileDeleterWebPart)this.WebPartToEdit;
            wp.SiteName = siteUrlTextBox.Text;
            wp.ListSource = listDropDown.SelectedValue;
            // A path such as "A/B" is resolved one segment at a time under the list root; an
            // unmatched path falls back to the list's root folder.
            var folder = GetLibFolder(siteUrlTextBox.Text, listDropDown.SelectedValue, folderTextBox.Text);
            wp.LibFolder = folder == null ? string.Empty : folder.UniqueId.ToString();
            wp.ListViewSource = viewDropDown.SelectedValue;
            wp.RedirectUrl = HttpUtility.UrlEncode(redirectUrlTextBox.Text);
            wp.BuildTree();
            wp.RefreshTree();
            return true;
        }
        public override void SyncChanges()
        {
            // Makes sure this class's controls exist; controls created earlier are kept.
            EnsureChildControls();

            var wp = ((FileDeleterWebPart)this.WebPartToEdit);
            SyncTextAndDropDown(siteUrlTextBox, listDropDown, wp.SiteName, wp.ListSource);
            SyncDropDownList(wp.ListViewSource);
            redirectUrlTextBox.Text = HttpUtility.UrlDecode(wp.RedirectUrl);
            // Only a stored folder id needs resolving; without one, the folder box keeps its
            // current text.
            if (!string.IsNullOrEmpty(wp.LibFolder))
            {
                // With CatchAccessDeniedException off, an access-denied failure surfaces as an
                // exception and lands in the catch below, which clears the folder box. The flag is
                // restored in finally.
                bool throwSecurityException = SPSecurity.CatchAccessDeniedException;
                SPSecurity.CatchAccessDeniedException = false;
                SPFolder libFolder = null;
                try
                {
                    // GeLibFolderFromSite leaves its SPSite open on success; the finally block
                    // disposes it through the folder's parent web.
                    libFolder = GeLibFolderFromSite(wp.SiteName, wp.LibFolder);
                    if (libFolder.Exists)
                    {
                        var lib = libFolder.ParentWeb.Lists[new Guid(wp.ListSource)];
                        // A parent named "Lists" or with an empty name means the folder is a list
                        // root, so the box is cleared. Otherwise the list root URL plus a slash is
                        // stripped; for example, "/sites/a/Docs/A/B" with root "/sites/a/Docs"
                        // gives "A/B".
                        if (string.IsNullOrEmpty(libFolder.ParentFolder.Name) || string.Equals(libFolder.ParentFolder.Name, "Lists"))
                            folderTextBox.Text = "";
                        else
                            folderTextBox.Text = libFolder.ServerRelativeUrl.Replace(libFolder.ParentWeb.Lists[libFolder.ParentListId].RootFolder.ServerRelativeUrl +"/","");
                    }
                    else
                    {
                        folderTextBox.Text = "";
                    }
                }
                catch
                {
                    folderTextBox.Text = "";
                }
                finally
                {
                    if (libFolder != null)
                        libFolder.ParentWeb.Site.Dispose();
                    SPSecurity.CatchAccessDeniedException = throwSecurityException;
                }
            }
        }

        /// <summary>
        /// Each slash-separated segment must equal a subfolder name exactly, using case-sensitive
        /// comparison. An empty path splits to one empty segment, matches nothing, and so yields
        /// the root folder. Exceptions inside the walk are swallowed.
        /// </summary>
        private SPFolder GetLibFolder( string siteUrl,  string listId, string url)
        {
            using (var site = new SPSite(siteUrl))
            {
                using (var web = site.OpenWeb())
                {
                    SPFolder folder = null;
                    try
                    {
                        folder = web.Lists[new Guid(listId)].RootFolder;
                        string[] folders = url.Split('/');
                        bool ok = false;
                        foreach (var f in folders)
                        {
                            // The flag is reset for each segment; the segment counts as found only
                            // if some subfolder matches.
                            ok = false;
                            for (var index = 0; index < folder.SubFolders.Count; index++)
                            {
                                if (f.Equals(folder.SubFolders[index].Name))
                                {
                                    ok = true;
                                    folder = folder.SubFolders[index];
                                    break;
                                }
                                ok = false;
                            }
                            if (!ok)
                                break;
                        }
                        // A path that stops partway is discarded as a whole, so the folder is
                        // never a partially matched ancestor.
                        if (!ok)
                            folder = null;
                    }
                    catch
                    {
                    }
                    // With a non-empty list id, a failed lookup falls back to the list's root
                    // folder.
                    if(folder == null && !string.IsNullOrEmpty(listId))
                        folder = web.Lists[new Guid(listId)].RootFolder;

                    return folder;
                }
            }
        }
        /// <summary>
        /// The list dropdown is reloaded from the site before selecting. A stored list id that is
        /// no longer present leaves whatever selection the binder made.
        /// </summary>
        private void SyncTextAndDropDown(TextBox textBox, DropDownList ddlBox, string source, string selectedVal)
        {

            textBox.Text = source;
            _LoadLibs(ddlBox, source);
            var item = ddlBox.Items.FindByValue(selectedVal);
            if (item != null)
            {
                ddlBox.ClearSelection();
                item.Selected = true;
            }
        }
        private void SyncDropDownList(string selectedVal)
        {
            // Views are loaded only when the site produced at least one list, because _LoadViews
            // needs a selected list id.
            if (listDropDown.Items.Count > 0)
            {
                _LoadViews();

                if (viewDropDown.Items.Count > 0)
                {
                    var item = viewDropDown.Items.FindByValue(selectedVal);
                    if (item != null)
                    {
                        viewDropDown.ClearSelection();
                        item.Selected = true;
                    }
                }
            }

        }
        /// <summary>
        /// This reads siteUrlTextBox and the selected list id, held in siteId, so both must be
        /// filled first. The first entry is the localized tree choice, whose value is Guid.Empty.
        /// </summary>
        private void _LoadViews()
        {
            viewDropDown.Items.Clear();
            var items = viewDropDown.Items;
            var title = ResourceHelper.GetLocalizedString("Tree_View");
            items.Add(new ListItem(title, Guid.Empty.ToString()));
            Guid siteId = new Guid(listDropDown.SelectedValue);
            using (SPSite site = new SPSite(siteUrlTextBox.Text))
            {
                using (SPWeb inSite = site.OpenWeb())
                {
                    SPList list = inSite.Lists[siteId];
                    foreach (SPView view in list.Views)
                    {
                        // Hidden, client-integration and read-only views are not offered.
                        if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView)
                            viewDropDown.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
            }

        }

        /// <summary>
        /// Looks the folder up by unique id within the web opened from the site address; the
        /// caller disposes the site through the folder's parent web.
        /// </summary>
        private SPFolder GeLibFolderFromSite(string siteUrl, string folderId)
        {
            // If OpenWeb or GetFolder throws, the site is disposed and the exception is rethrown
            // into the catch in SyncChanges.
            SPSite site = new SPSite(siteUrl);
            try
            {
                SPWeb inSite = site.OpenWeb();
                return inSite.GetFolder(new Guid(folderId));
            }
            catch
            {
                site.Dispose();
                throw;
            }
        }
        #endregion
        /// <summary>
        /// The base call runs first, so TPPanel already wraps ControlPanel when the table is added
        /// to it at the end.
        /// </summary>
        protected override void CreateChildControls()
        {
            var fileDeleterWebPart = ((FileDeleterWebPart)this.WebPartToEdit);
            base.CreateChildControls();

            Table tbl = new Table();
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            // A dotted divider placed after each input.
            string def = "<DIV style=\"WIDTH: 100%;margin-top:5px\" class=UserDottedLine></DIV>";

            siteUrlLabel = new Label();
            siteUrlLabel.CssClass = "UserSectionHead";
            siteUrlLabel.Text = ResourceHelper.GetLocalizedString("Site_Url");
            siteUrlLabel.ID = "lblSiteUrl";
            cell.Controls.Add(siteUrlLabel);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            cell = new TableCell();
            row = new TableRow();
            siteUrlTextBox = new TextBox();
            siteUrlTextBox.CssClass = "UserInput";
            siteUrlTextBox.ID = "tbxSiteUrl";
            siteUrlTextBox.Style.Add("width", "50%");
            ControlPanel.Controls.Add(siteUrlTextBox);
            cell.Controls.Add(siteUrlTextBox);
            row.Cells.Add(cell);
            refreshButton = new Button();
            refreshButton.CssClass = "UserButton";
            refreshButton.Text = ResourceHelper.GetLocalizedString("Btn_Refresh");
            refreshButton.ID = "btnRefresh";
            refreshButton.Click += btnRefresh_OnClick;
            cell.Controls.Add(refreshButton);
            cell.Controls.Add(new LiteralControl(def));
            row.Cells.Add(cell);
            tbl.Rows.Add(row);

            row = new TableRow();
            cell = new TableCell();
            listLabel = new Label();
            listLabel.CssClass = "UserSectionHead";
            listLabel.Text = ResourceHelper.GetLocalizedString("Label_List");
            listLabel.ID = "lblList";
            cell.Controls.Add(listLabel);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            listDropDown = new DropDownList();
            listDropDown.CssClass = "UserSelect";
            listDropDown.ID = "ddlList";
            // AutoPostBack makes a list change post back immediately, so the view dropdown is
            // refilled for the newly chosen list.
            listDropDown.AutoPostBack = true;
            listDropDown.SelectedIndexChanged += ddlList_SelectedIndexChanged;
            cell.Controls.Add(listDropDown);
            cell.Controls.Add(new LiteralControl(def));
            row.Cells.Add(cell);
            tbl.Rows.Add(row);

            row = new TableRow();
            cell = new TableCell();
            folderLabel = new Label();
            folderLabel.CssClass = "UserSectionHead";
            folderLabel.Text = ResourceHelper.GetLocalizedString("Label_Folder");
            folderLabel.ID = "lblFolder";
            cell.Controls.Add(folderLabel);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            folderTextBox = new TextBox();
            folderTextBox.CssClass = "UserInput";
            folderTextBox.ID = "tbxFolder";
            cell.Controls.Add(folderTextBox);
            cell.Controls.Add(new LiteralControl(def));
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            viewLabel = new Label();
            viewLabel.CssClass = "UserSectionHead";
            viewLabel.Text = ResourceHelper.GetLocalizedString("Label_View");
            viewLabel.ID = "lblView";
            cell.Controls.Add(viewLabel);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            viewDropDown = new DropDownList();
            viewDropDown.CssClass = "UserSelect";
            viewDropDown.ID = "ddlView";
            cell.Controls.Add(viewDropDown);
            cell.Controls.Add(new LiteralControl(def));
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            Label lblRedirectUrl = new Label();
            lblRedirectUrl.CssClass = "UserSectionHead";
            lblRedirectUrl.Text = ResourceHelper.GetLocalizedString("Label_RedirectUrl");
            lblRedirectUrl.ID = "lblRedirectUrl";
            cell.Controls.Add(lblRedirectUrl);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            row = new TableRow();
            cell = new TableCell();
            redirectUrlTextBox = new TextBox();
            redirectUrlTextBox.CssClass = "UserInput";
            redirectUrlTextBox.ID = "tbxRedirectUrl";
            cell.Controls.Add(redirectUrlTextBox);
            row.Cells.Add(cell);
            tbl.Rows.Add(row);
            ControlPanel.Controls.Add(tbl);
        }

        /// <summary>
        /// The folder path belongs to the previously selected list, so it is cleared along with
        /// reloading the views.
        /// </summary>
        void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            _LoadViews();
            folderTextBox.Text = string.Empty;
        }

        /// <summary>
        /// The lists are reloaded from whatever URL is currently typed, views are loaded only if
        /// any list came back, and the folder path is cleared.
        /// </summary>
        void btnRefresh_OnClick(object sender, EventArgs e)
        {
            _LoadLibs(listDropDown, siteUrlTextBox.Text);
            if (listDropDown.Items.Count > 0)
            {
                _LoadViews();
            }
            folderTextBox.Text = string.Empty;
        }
        /// <summary>
        /// The dropdown is cleared first, then filled with each visible list's id and title. Any
        /// failure, such as a bad URL or access denied, is swallowed and can leave the dropdown
        /// empty. The access-denied flag is restored in finally.
        /// </summary>
        private void _LoadLibs(DropDownList ddlBox, string site)
        {
            bool throwSecurityException = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                ddlBox.Items.Clear();

                List<KeyValuePair<string, string>> lstLists = new List<KeyValuePair<string, string>>();
                using (SPSite collection = new SPSite(site))
                using (var inSite = collection.OpenWeb())
                {
                    foreach (SPList list in inSite.Lists)
                    {
                        if (!list.Hidden)
                            lstLists.Add(new KeyValuePair<string, string>(list.ID.ToString(), list.Title));
                    }
                }

                Prirador.Helpers.DropDownBinder.PopulateDropDown(lstLists, ref ddlBox);
            }
            catch
            {
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = throwSecurityException;
            }
        }

    }
}
