/*
 * Provides the settings form for the bulk-edit web part. The form holds the site URL, list,
 * folder, view, a reorderable field list, two flags and a redirect URL. SyncChanges reads the web
 * part's stored properties, opens the current web, fills the list dropdown, then loads fields,
 * folder, views and flags for the selected list. ApplyChanges writes the form back to the web
 * part. Along the way it prefixes the folder with the list's root folder URL and URL-encodes the
 * redirect URL, which SyncChanges later decodes. Picking another list, or refreshing, reloads
 * views and fields from scratch and clears the folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.Licensing.Helpers;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkEdit
{
    /// <summary>
    /// Child controls exist only after CreateChildControls, so SyncChanges and ApplyChanges both
    /// call EnsureChildControls before they touch any field below.
    /// </summary>
    internal class BulkEditEditorPart : SPEditorPart
    {
        protected Table LayoutTable;
        protected Label SiteUrlLabel;
        protected Label ListLabel;
        protected Label FolderLabel;
        protected Label ViewLabel;
        protected Button RefreshButton;
        protected TextBox SiteUrlTextBox;
        protected TextBox FolderTextBox;
        protected TextBox RedirectUrlTextBox;
        protected DropDownList ListDropDown;
        protected DropDownList ViewDropDown;
        protected CheckBox TreeNodeCheckBox;
        protected CheckBox WorkflowAutoStartCheckBox;
        /// <summary>
        /// Loaded from an .ascx through Page.LoadControl rather than constructed, so its ListView
        /// and row templates come from the markup.
        /// </summary>
        protected FieldsListView FieldsList;

        /// <summary>
        /// Separator markup appended after most input groups in the layout table.
        /// </summary>
        private const string divHtml = "<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>";

        private const string TreeViewCheckedItemsDelimeter = "#All#";
        
        // <summary>
        //  Path to user control. Call through page.LoadControl() method
        // </summary>
        private const string FieldListViewControlPath = "~/_controltemplates/15/Prirador.SharePoint.BulkEdit/FieldsListView.ascx";
        
        /// <summary>
        /// Set to true by ApplyChanges once it has written to a BulkEditWebPart; SyncChanges then
        /// asks that web part to rebuild its control.
        /// </summary>
        public bool IsApplied { get; set; }

        /// <summary>
        /// Opens the site in the site URL box and looks up the selected list by its GUID value;
        /// false when no list is selected.
        /// </summary>
        private bool IsSourceListLibrary
        {
            get
            {
                if (ListDropDown.SelectedItem == null)
                    return false;

                // Both SPSite and SPWeb are created here, so both are disposed by the using
                // blocks.
                using (var oSite = new SPSite(SiteUrlTextBox.Text))
                using (var oWeb = oSite.OpenWeb())
                {
                    var oList = oWeb.Lists[new Guid(ListDropDown.SelectedValue)];
                    return oList.BaseType == SPBaseType.DocumentLibrary;
                }
            }
        }

        public BulkEditEditorPart(String clientId, String val)
            : base(clientId, val)
        {
        }

        protected override void OnInit(EventArgs e)
        {
            EnsureAjaxScriptManager();
            base.OnInit(e);
        }

        /// <summary>
        /// Adds an AJAX ScriptManager only when the page has none and the part is not inside a web
        /// part preview.
        /// </summary>
        private void EnsureAjaxScriptManager()
        {
            var scriptManager = ScriptManager.GetCurrent(Page);
            var isPreview = Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview;

            if (scriptManager != null || isPreview)
                return;

            scriptManager = new ScriptManager
            {
                EnablePartialRendering = true,
                EnableScriptGlobalization = true,
                EnableScriptLocalization = true
            };
            // The startup script saves the form's action and turns off SharePoint's submit wrapper
            // so partial postbacks can work; the type and key pair means repeated registration
            // emits it once.
            ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup",
                "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);

            if (Page.Form == null)
                return;

            var onSubmit = Page.Form.Attributes["onsubmit"];
            // Changing "return _spFormOnSubmitWrapper();" to a plain call means the wrapper's
            // return value no longer decides whether the form submits.
            if (!string.IsNullOrEmpty(onSubmit) && onSubmit == "return _spFormOnSubmitWrapper();")
            {
                Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
            }

            // Inserted as the form's first control so it comes before any control on the page that
            // needs a ScriptManager.
            Page.Form.Controls.AddAt(0, scriptManager);
        }

        /// <summary>
        /// Builds a one-column table with a label row followed by an input row for each setting,
        /// then adds the table to ControlPanel.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // create table
            LayoutTable = new Table();

            var mainRow = new TableRow();
            var mainCell = new TableCell();

            // site url control
            SiteUrlLabel = new Label
            {
                CssClass = "UserSectionHead",
                Text = ResourceHelper.GetLocalizedString("Site_Url"),
                ID = "lblSiteUrl"
            };
            mainCell.Controls.Add(SiteUrlLabel);

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            mainCell = new TableCell();
            mainRow = new TableRow();

            // Not editable by the user; SyncChanges fills it with the current web's URL, and
            // ApplyChanges and the list handlers open that site.
            SiteUrlTextBox = new TextBox { Enabled = false, CssClass = "UserInput", ID = "tbxSiteUrl" };
            ControlPanel.Controls.Add(SiteUrlTextBox);

            mainCell.Controls.Add(SiteUrlTextBox);
            mainRow.Cells.Add(mainCell);

            RefreshButton = new Button()
            {
                CssClass = "UserButton",
                Text = ResourceHelper.GetLocalizedString("Button_Refresh"),
                ID = "btnRefresh"
            };
            RefreshButton.Click += btnRefresh_Click;
            RefreshButton.Visible = false;
            mainCell.Controls.Add(RefreshButton);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);

            LayoutTable.Rows.Add(mainRow);

            // list label control
            mainRow = new TableRow();
            mainCell = new TableCell();

            ListLabel = new Label()
            {
                CssClass = "UserSectionHead",
                Text = ResourceHelper.GetLocalizedString("Label_List"),
                ID = "lblList"
            };
            mainCell.Controls.Add(ListLabel);

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // list dropdown control
            mainRow = new TableRow();
            mainCell = new TableCell();

            // AutoPostBack makes a list change post back at once, so ddlList_SelectedIndexChanged
            // can reload views and fields for the new list.
            ListDropDown = new DropDownList() { CssClass = "UserSelect", ID = "ddlList", AutoPostBack = true };
            ListDropDown.SelectedIndexChanged += ddlList_SelectedIndexChanged;
            mainCell.Controls.Add(ListDropDown);

            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // folder label control
            mainRow = new TableRow();
            mainCell = new TableCell();

            FolderLabel = new Label
            {
                CssClass = "UserSectionHead",
                Text = ResourceHelper.GetLocalizedString("Label_Folder"),
                ID = "lblFolder"
            };
            mainCell.Controls.Add(FolderLabel);

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // folder textbox control
            mainRow = new TableRow();
            mainCell = new TableCell();

            FolderTextBox = new TextBox { CssClass = "UserInput", ID = "tbxFolder" };
            mainCell.Controls.Add(FolderTextBox);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // view label control
            mainRow = new TableRow();
            mainCell = new TableCell();

            ViewLabel = new Label
            {
                CssClass = "UserSectionHead",
                Text = ResourceHelper.GetLocalizedString("Label_View"),
                ID = "lblView"
            };
            mainCell.Controls.Add(ViewLabel);

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // view dropdown control
            mainRow = new TableRow();
            mainCell = new TableCell();

            ViewDropDown = new DropDownList() { CssClass = "UserSelect", ID = "ddlView" };
            mainCell.Controls.Add(ViewDropDown);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // field checkboxlist paging control
            mainRow = new TableRow();
            mainCell = new TableCell();

            // The cast expects the .ascx to inherit FieldsListView; the ID gives its child
            // controls stable IDs across postbacks.
            FieldsList = Page.LoadControl(FieldListViewControlPath) as FieldsListView;
            FieldsList.ID = "flv";

            mainCell.Controls.Add(FieldsList);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // tree view checkbox state control
            mainRow = new TableRow();
            mainCell = new TableCell();

            TreeNodeCheckBox = new CheckBox
            {
                ID = "cbTreeNodeCheckBoxState",
                Text = ResourceHelper.GetLocalizedString("TreeViewChecked")
            };

            mainCell.Controls.Add(TreeNodeCheckBox);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // workflow state control
            mainRow = new TableRow();
            mainCell = new TableCell();

            WorkflowAutoStartCheckBox = new CheckBox
            {
                ID = "cbIsWfAutoStartEnables",
                Text = ResourceHelper.GetLocalizedString("BulkEditSettings_lblWorkflow")
            };

            mainCell.Controls.Add(WorkflowAutoStartCheckBox);
            mainCell.Controls.Add(new LiteralControl(divHtml));

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // redirect label control
            mainRow = new TableRow();
            mainCell = new TableCell();

            var lblRedirectUrl = new Label
            {
                CssClass = "UserSectionHead",
                Text = ResourceHelper.GetLocalizedString("Label_RedirectUrl"),
                ID = "lblRedirectUrl"
            };
            mainCell.Controls.Add(lblRedirectUrl);

            mainRow.Cells.Add(mainCell);
            LayoutTable.Rows.Add(mainRow);

            // redirect textbox control
            mainRow = new TableRow();
            mainCell = new TableCell();

            RedirectUrlTextBox = new TextBox { CssClass = "UserInput", ID = "tbxRedirectUrl" };
            mainCell.Controls.Add(RedirectUrlTextBox);

            mainRow.Cells.Add(mainCell);

            LayoutTable.Rows.Add(mainRow);

            ControlPanel.Controls.Add(LayoutTable);
        }

        /// <summary>
        /// Copies the web part's stored settings into the form; it does nothing when the edited
        /// part is not a BulkEditWebPart.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();

            var webpart = WebPartToEdit as BulkEditWebPart;
            if (webpart == null)
                return;

            // The site is always the current context web, not the web part's stored SourceSiteUrl.
            var url = SPContext.Current.Web.Url;
            SiteUrlTextBox.Text = url;

            // Stored fields keep their saved order and flags; InitializeFields later appends any
            // editable list fields missing from them.
            var settingsFields = SettingsListManager.DeserializeFields(webpart.FieldsSettings);
            // An empty SourceListId becomes Guid.Empty, so the next step still has a value to look
            // for.
            Guid currentSelectedListId = string.IsNullOrEmpty(webpart.SourceListId) ? Guid.Empty : new Guid(webpart.SourceListId);

            var currentListFolder = webpart.SourceFolderUrl;
            var viewId = webpart.SourceViewId;
            var treeViewCheckboxState = webpart.TreeNodeCheckboxState;
            var isWfAutoStartEnables = webpart.IsWfAutoStartEnables;
            var redirectUrl = webpart.RedirectUrl;

            try
            {
                using (var oSite = new SPSite(url))
                using (var oWeb = oSite.OpenWeb())
                {
                    InitializeLists(oWeb);
                    WebHelper.SelectByValueIgnoreCase(ListDropDown, currentSelectedListId.ToString());
                    // DropDownList treats its first item as selected when none is, so this branch
                    // is skipped only when the list dropdown has no items.
                    if (!string.IsNullOrEmpty(ListDropDown.SelectedValue))
                    {
                        // Re-read from the dropdown because the stored id may have matched
                        // nothing; the fields and views then belong to the list that is actually
                        // shown.
                        currentSelectedListId = new Guid(ListDropDown.SelectedValue);
                        var oList = oWeb.Lists[currentSelectedListId];

                        InitializeFields(oList, settingsFields);
                        var spFolder = oWeb.GetFolder(currentListFolder);

                        // A stored folder that no longer exists leaves the folder box empty rather
                        // than showing a dead path.
                        FolderTextBox.Text = spFolder.Exists ? spFolder.Url : string.Empty;

                        InitializeViews(oList);
                        WebHelper.SelectByValueIgnoreCase(ViewDropDown, viewId);

                        TreeNodeCheckBox.Checked = treeViewCheckboxState;
                        WorkflowAutoStartCheckBox.Checked = isWfAutoStartEnables;
                        // Decoding reverses the UrlEncode in ApplyChanges.
                        RedirectUrlTextBox.Text = HttpUtility.UrlDecode(redirectUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any SharePoint failure is written to the trace and not rethrown, so the form may
                // be only partly filled.
                PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            }

            // After an apply, the web part rebuilds its control so the new settings show on the
            // page.
            if (IsApplied)
            {
                webpart.EnsureControl(true);
            }
        }

        /// <summary>
        /// Returns false and saves nothing when the site in the URL box does not exist; otherwise
        /// it returns true, including when the edited part is not a BulkEditWebPart.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            if (!ListHelper.SiteExists(SiteUrlTextBox.Text))
                return false;

            var webpart = WebPartToEdit as BulkEditWebPart;

            if (webpart != null)
            {
                webpart.TreeNodeCheckboxState = TreeNodeCheckBox.Checked;
                webpart.IsWfAutoStartEnables = WorkflowAutoStartCheckBox.Checked;
                // SerializeFields first rereads the checkbox states and row order from the
                // rendered list, so the user's latest clicks are saved.
                webpart.FieldsSettings = FieldsList.SerializeFields();
                webpart.SourceSiteUrl = SiteUrlTextBox.Text;
                webpart.SourceListId = ListDropDown.SelectedValue;
                var currentListFolder = FolderTextBox.Text;

                // A folder is stored relative to the web, prefixed with the list's root folder URL.
                // For example, "2024" in a list at "Docs" becomes "Docs/2024". A value that already
                // starts with that URL is kept as is.
                if (!string.IsNullOrEmpty(currentListFolder))
                {
                    // Uses the list's root folder URL relative to the web, which SyncChanges later
                    // passes to SPWeb.GetFolder.
                    string oList;
                    using (var oSite = new SPSite(SiteUrlTextBox.Text))
                    using (var oWeb = oSite.OpenWeb())
                    {
                        oList = oWeb.Lists[new Guid(ListDropDown.SelectedValue)].RootFolder.Url;
                    }
                    // The prefix check is case-sensitive: with a root of "Docs", "docs/2024" is
                    // prefixed again to "Docs/docs/2024".
                    if (!currentListFolder.StartsWith(oList))
                    {
                        currentListFolder = oList + "/" + currentListFolder;
                    }
                }

                webpart.SourceFolderUrl = currentListFolder;
                webpart.SourceViewId = ViewDropDown.SelectedValue;
                // Encoded for storage; SyncChanges decodes it.
                webpart.RedirectUrl = HttpUtility.UrlEncode(RedirectUrlTextBox.Text);

                IsApplied = true;
            }

            return true;
        }

        /// <summary>
        /// Falls back to the current web when the typed site does not exist, then refills lists and
        /// resets views, fields and folder for whichever list ends up selected. An empty list
        /// dropdown leaves SelectedValue empty, and the Guid constructor then throws.
        /// </summary>
        void btnRefresh_Click(object sender, EventArgs e)
        {
            var url = ListHelper.SiteExists(SiteUrlTextBox.Text) ? SiteUrlTextBox.Text : SPContext.Current.Web.Url;
            SiteUrlTextBox.Text = url;
            using (SPSite oSite = new SPSite(url))
            using (SPWeb oWeb = oSite.OpenWeb())
            {
                InitializeLists(oWeb);
                Guid selectedListGuid = new Guid(ListDropDown.SelectedValue);
                SPList oList = oWeb.Lists[selectedListGuid];
                InitializeViews(oList);
                // Passing null discards the stored field settings, so every editable field comes
                // back ticked in both columns.
                InitializeFields(oList, null);
                FolderTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Reloads views and fields for the newly chosen list with all fields ticked, and clears
        /// the folder, since a folder from the old list would not apply.
        /// </summary>
        void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            using (SPSite oSite = new SPSite(SiteUrlTextBox.Text))
            using (SPWeb oWeb = oSite.OpenWeb())
            {
                Guid selectedListGuid = new Guid(ListDropDown.SelectedValue);
                SPList oList = oWeb.Lists[selectedListGuid];
                InitializeViews(oList);
                InitializeFields(oList, null);
                FolderTextBox.Text = "";
            }
        }

        private void InitializeLists(SPWeb oWeb)
        {
            ListHelper.FillLists(ListDropDown, oWeb);
        }

        /// <summary>
        /// The first entry is a localized tree-view item whose value is Guid.Empty; the list's own
        /// views are appended after it.
        /// </summary>
        private void InitializeViews(SPList oList)
        {
            ViewDropDown.Items.Clear();
            ViewDropDown.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            ListHelper.FillViews(ViewDropDown, oList, true);
        }

        /// <summary>
        /// With null settings, every editable field is added with Apply and Checked both true. With
        /// stored settings, the saved order is kept and only new fields are appended, with both
        /// flags false. For example, stored [A, B] and list fields A, B, C give [A, B, C], where C
        /// is unticked. Stored fields that are no longer editable stay in the list.
        /// </summary>
        private void InitializeFields(SPList oList, List<Field> settingsFields)
        {
            var settingFields = settingsFields == null;
            if (settingFields)
                settingsFields = new List<Field>();
            foreach (SPField field in ListHelper.GetEditableFields(oList))
            {
                if (settingsFields.Any(f => f.Id.Equals(field.Id))) continue;
                settingsFields.Add(new Field
                {
                    Apply = settingFields,
                    Checked = settingFields,
                    DisplayName = field.Title,
                    Id = field.Id
                });
            }
            // SetFields stores the list in ViewState, and RefreshFields binds it, so the ListView
            // shows the merged result.
            FieldsList.SetFields(settingsFields);
            FieldsList.RefreshFields();
        }
    }
}
