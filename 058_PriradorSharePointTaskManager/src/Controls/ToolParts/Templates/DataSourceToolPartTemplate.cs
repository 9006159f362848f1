/*
 * Edits a web part's task data source: which site and list to read, which list fields fill each
 * task role, which grid columns to show, color coding rules and other display options.
 * LoadProperties hands in the stored settings, and CreateChildControls fills every control from
 * them on the first request only, after RefreshSite has filled the library dropdown that most
 * other steps read. Between postbacks the column list, the color rules and the index of the rule
 * being edited are kept in ViewState, and the grid and list views are rebound from there after
 * each change. Reading Properties builds a new DataSourceConfig from the current control values
 * and also creates or deletes the task index field in SharePoint.
 */
namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates {

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Web.UI.WebControls;

    using Microsoft.SharePoint;
    using System.Web.UI;

    /// <summary>
    /// Represents a DataSourceToolPartTemplate control.
    /// </summary>
    public class DataSourceToolPartTemplate : Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates.ToolPartTemplateBase {
        /// <summary>
        /// Marker value for the parent-task dropdown meaning that task folders act as parent tasks;
        /// the same text is written as a literal in PopulateColumnsList and GetToolPartProperties,
        /// so all three must stay equal.
        /// </summary>
        private const string SummaryTaskFolderValue = "Summary_Task_Folder";
        #region Control

        /// <summary>
        /// None of these controls is created in this class; OnInit and the handlers use them
        /// without null checks, so each one has to exist before OnInit runs.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblSiteName;
        protected System.Web.UI.WebControls.Label lblLibraryName;
        protected System.Web.UI.WebControls.Button btnRefreshSite;
        protected System.Web.UI.WebControls.TextBox tbxSiteName;
        protected System.Web.UI.WebControls.DropDownList ddlLibrary;
        protected System.Web.UI.WebControls.DropDownList ddlTitleColumn;
        protected System.Web.UI.WebControls.DropDownList ddlStartDateColumn;
        protected System.Web.UI.WebControls.DropDownList ddlEndDateColumn;
        protected System.Web.UI.WebControls.DropDownList ddlPercentCompletedColumn;
        protected System.Web.UI.WebControls.DropDownList ddlParentTaskColumn;
        protected System.Web.UI.WebControls.DropDownList ddlPredecessorTaskColumn;
        protected System.Web.UI.WebControls.DropDownList ddlResourceColumn;
        protected System.Web.UI.WebControls.CheckBox cbReadOnly;
        /// <summary>
        /// Shows the rows of SelectedColumnsTable sorted by Order, and raises the edit, update,
        /// cancel, delete and Up/Down commands handled below.
        /// </summary>
        protected System.Web.UI.WebControls.DataGrid ViewsList;
        protected System.Web.UI.WebControls.LinkButton lbCreateNewColumn;
        /// <summary>
        /// Its text is parsed into FrozenColumnCount on save; text that is not a number leaves the
        /// config's own value.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox txbFozenColumnCount;
        protected System.Web.UI.WebControls.Label ldlViewName;
        protected System.Web.UI.WebControls.DropDownList ddlView;
        protected System.Web.UI.WebControls.CheckBox cbUserCanChangeView;
        protected System.Web.UI.WebControls.DropDownList ddlGroupBy1;
        protected System.Web.UI.WebControls.DropDownList ddlGroupBy2;
        protected System.Web.UI.WebControls.RadioButton rbGroupBy1Asc;
        protected System.Web.UI.WebControls.RadioButton rbGroupBy1Desc;
        protected System.Web.UI.WebControls.RadioButton rbGroupBy2Asc;
        protected System.Web.UI.WebControls.RadioButton rbGroupBy2Desc;
        protected System.Web.UI.WebControls.CheckBox cbShowAttachmentsIcon;
        protected System.Web.UI.WebControls.CheckBox cbAutoCalculateSummaryTaskProgress;
        /// <summary>
        /// Its SelectedIndex, not its value, is stored as NewFormMode, so the order of its items
        /// decides what a saved number means.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ddlNewFormMode;
        protected System.Web.UI.WebControls.TextBox txbDefaultValues;
        protected System.Web.UI.WebControls.CheckBox cbShowTitleAsLink;
        protected System.Web.UI.WebControls.CheckBox cbShowEmptyDateTask;

        /// <summary>
        /// Lists the rules in ColorCodingList; a rule is changed in pnlColorCodingEdit and written
        /// back by SaveColorCoding.
        /// </summary>
        protected System.Web.UI.WebControls.ListView lvColorCodings;
        protected System.Web.UI.WebControls.LinkButton lblAddTaskColorSchema;
        protected System.Web.UI.WebControls.Panel pnlColorCodingEdit;
        protected System.Web.UI.WebControls.TextBox tbColorCodingName;
        protected System.Web.UI.WebControls.CheckBox cbTaskColor;
        protected Prirador.SharePoint.TaskManager.Controls.ToolParts.ColorPicker cpTaskColor;
        protected System.Web.UI.WebControls.CheckBox cbTaskBorderColor;
        protected Prirador.SharePoint.TaskManager.Controls.ToolParts.ColorPicker cpTaskBorderColor;
        protected System.Web.UI.WebControls.CheckBox cbTaskProgressColor;
        protected Prirador.SharePoint.TaskManager.Controls.ToolParts.ColorPicker cpTaskProgressColor;
        protected System.Web.UI.WebControls.CheckBox cbBackgroundRowColor;
        protected Prirador.SharePoint.TaskManager.Controls.ToolParts.ColorPicker cpBackgroundRowColor;
        protected System.Web.UI.WebControls.CheckBox cbForegroundRowColor;
        protected Prirador.SharePoint.TaskManager.Controls.ToolParts.ColorPicker cpForegroundRowColor;
        /// <summary>
        /// Holds the condition rows of the rule open in the editor; GetConditions reads them back
        /// from the rendered rows.
        /// </summary>
        protected System.Web.UI.WebControls.ListView lvColorCodingConditions;
        protected System.Web.UI.WebControls.LinkButton lbColorCodingConditionAdd;
        protected System.Web.UI.WebControls.Button btnColorCodingConditionSave;
        protected System.Web.UI.WebControls.Button btnColorCodingConditionCancel;

        /// <summary>
        /// Its SelectedIndex is cast to and from FlagType, so the item order has to follow the
        /// enum's numeric values.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ddlTaskFlag;
        protected System.Web.UI.WebControls.TextBox tbxDefaultTaskDuration;
        protected System.Web.UI.WebControls.CheckBox cbEnforcePredecessorDependencies;
        protected System.Web.UI.WebControls.CheckBox cbShowOutlineNumber;
        /// <summary>
        /// These two buttons act as the on/off state of task moving: at any time one of them is
        /// shown, and GetToolPartProperties decides from the Activate button's visibility whether
        /// to delete or ensure the task index field.
        /// </summary>
        protected System.Web.UI.WebControls.Button btnActivateMoveTask;
        protected System.Web.UI.WebControls.Button btnDeactivateMoveTask;
        #endregion

        #region Properties

        /// <summary>
        /// Dictionary given to LoadProperties; it is read for "SiteName", "ListId" and
        /// "DataSourceConfig", so it has to be set before CreateChildControls or any handler that
        /// reads the config.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, object> toolPartProperties;


        #endregion

        #region Event Handlers

        /// <summary>
        /// Attaches the handlers during init, so the commands raised by each postback reach the
        /// methods below.
        /// </summary>
        protected override void OnInit(System.EventArgs e) {
            btnRefreshSite.Click += new EventHandler(btnRefreshSite_Click);
            ddlLibrary.SelectedIndexChanged += new EventHandler(ddlLibrary_SelectedIndexChanged);

            ViewsList.EditCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(ViewsList_EditCommand);
            ViewsList.UpdateCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(ViewsList_UpdateCommand);
            ViewsList.CancelCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(ViewsList_CancelCommand);
            ViewsList.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(ViewsList_ItemCommand);
            ViewsList.DeleteCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(ViewsList_DeleteCommand);
            lbCreateNewColumn.Click += new EventHandler(lbCreateNewColumn_Click);
            lblAddTaskColorSchema.Click += new EventHandler(lblAddTaskColorSchema_Click);
            btnColorCodingConditionSave.Click += new EventHandler(btnColorCodingConditionSave_Click);
            btnColorCodingConditionCancel.Click += new EventHandler(btnColorCodingConditionCancel_Click);
            lbColorCodingConditionAdd.Click += new EventHandler(lbColorCodingConditionAdd_Click);

            lvColorCodingConditions.ItemDataBound += new EventHandler<ListViewItemEventArgs>(lvColorCodingConditions_ItemDataBound);
            lvColorCodingConditions.ItemCommand += new EventHandler<ListViewCommandEventArgs>(lvColorCodingConditions_ItemCommand);
            lvColorCodings.ItemCommand += new EventHandler<ListViewCommandEventArgs>(lvColorCodings_ItemCommand);
            lvColorCodings.ItemDataBound += new EventHandler<ListViewItemEventArgs>(lvColorCodings_ItemDataBound);
            btnActivateMoveTask.Click += new EventHandler(btnActivateMoveTask_Click);
            btnDeactivateMoveTask.Click += new EventHandler(btnDeactivateMoveTask_Click);
        }

        /// <summary>
        /// Only swaps which button is shown; SharePoint is not changed until Properties is read,
        /// when the visible Activate button leads to DeleteTaskIndexField.
        /// </summary>
        private void btnDeactivateMoveTask_Click(object sender, EventArgs e) {
            btnDeactivateMoveTask.Visible = false;
            btnActivateMoveTask.Visible = true;
        }

        /// <summary>
        /// Only swaps which button is shown; EnsureTaskIndexField is called later, when Properties
        /// is read.
        /// </summary>
        void btnActivateMoveTask_Click(object sender, EventArgs e) {
            btnDeactivateMoveTask.Visible = true;
            btnActivateMoveTask.Visible = false;
        }

        /// <summary>
        /// Working column list, kept in ViewState so edits survive postbacks; its columns are
        /// FieldID (string), DisplayName, Width (int) and Order (int). It stays null until
        /// DisplaySelectedColumns creates it.
        /// </summary>
        private DataTable SelectedColumnsTable {
            get { return (DataTable)ViewState["selectedColumns"]; }
            set { ViewState["selectedColumns"] = value; }
        }

        /// <summary>
        /// Position in ColorCodingList of the rule open in the editor, or null when the editor
        /// holds a new rule; SaveColorCoding uses it to choose between replacing and appending.
        /// </summary>
        private int? EditingColorCodingIndex {
            get { return (int?)ViewState["colorCodingItemIndex"]; }
            set { ViewState["colorCodingItemIndex"] = value; }
        }

        /// <summary>
        /// Color rules kept in ViewState across postbacks, so ColorCodingInfo and its conditions
        /// must be serializable. It stays null until InitColors or lbLoadColumnsFromCamlQuery_Click
        /// sets it.
        /// </summary>
        private List<ColorCodingInfo> ColorCodingList {
            get { return (List<ColorCodingInfo>)ViewState["colorCodingList"]; }
            set { ViewState["colorCodingList"] = value; }
        }

        /// <summary>
        /// Appends a blank row whose Order equals the current row count, so with rows of Order 0 to
        /// 2 the new row gets Order 3. Because the grid is sorted by Order, this number is also the
        /// row's grid index and can be used as the EditItemIndex. The table must already exist.
        /// </summary>
        private void lbCreateNewColumn_Click(object sender, EventArgs e) {
            DataTable selectedColumns = SelectedColumnsTable;
            DataRow row = selectedColumns.NewRow();
            int newRowOrder = selectedColumns.Rows.Count;
            row["FieldID"] = string.Empty;
            row["DisplayName"] = string.Empty;
            row["Width"] = 0;
            row["Order"] = newRowOrder;
            selectedColumns.Rows.Add(row);

            // The edit index has to be set before the rebind, because the edit template and its
            // dropdown are only built by DataBind.
            ViewsList.EditItemIndex = newRowOrder;
            DisplaySelectedColumns();

            // This lookup only works after the DataBind inside DisplaySelectedColumns has built
            // the items.
            DropDownList ddlAvailabelFields = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");
            if (ddlAvailabelFields != null) {
                PopulateColumns(ddlAvailabelFields, FieldFilter.All);

                // The two pseudo fields go after the list's own fields;
                // PopulateTaskColumsFromConfig tells them apart by these same IDs when it reloads
                // saved columns.
                ddlAvailabelFields.Items.Add(new ListItem { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
                ddlAvailabelFields.Items.Add(new ListItem { Text = "[Task.WBS]", Value = PriradorTaskFields.WBSFieldId.ToString() });
            }
        }

        /// <summary>
        /// On the first call it builds the table schema and fills the rows from the saved config or
        /// from defaults. Later calls reuse the ViewState table, so any edit to the rows shows up
        /// after this rebind.
        /// </summary>
        private void DisplaySelectedColumns() {
            DataTable finalColumns;

            if (SelectedColumnsTable == null) {
                finalColumns = new DataTable();
                finalColumns.Columns.Add(new DataColumn("FieldID", typeof(string)));
                finalColumns.Columns.Add(new DataColumn("DisplayName", typeof(string)));
                finalColumns.Columns.Add(new DataColumn("Width", typeof(int)));
                finalColumns.Columns.Add(new DataColumn("Order", typeof(int)));
                // The table is stored before it is filled because lbRefreshColumnsClick reads
                // SelectedColumnsTable and does nothing while it is null.
                SelectedColumnsTable = finalColumns;

                DataSourceConfig config = (DataSourceConfig)toolPartProperties["DataSourceConfig"];

                // Saved columns take precedence; when there are none, the grid falls back to the
                // ID and Title columns, and the color rules are also reset to the defaults for
                // this list.
                if (config != null && config.SelectedColumns != null && config.SelectedColumns.Count > 0)
                    PopulateTaskColumsFromConfig(finalColumns, config);
                else {
                    lbRefreshColumnsClick();
                    lbLoadColumnsFromCamlQuery_Click();
                }
            }
            else {
                finalColumns = SelectedColumnsTable;
            }

            DataView view = finalColumns.DefaultView;
            // Sorting on Order makes each item's grid index match its Order when the values run
            // from 0 without gaps, which the add, delete and move handlers keep true.
            view.Sort = "Order";

            ViewsList.Columns[0].HeaderText = "Column";
            ViewsList.Columns[1].HeaderText = "Width (px)";

            ViewsList.DataSource = view;
            ViewsList.DataBind();

            // Rebinding creates new items each time, so the link texts are replaced with image
            // markup on every call, not only once.
            foreach (DataGridItem item in ViewsList.Items) {
                LinkButton btLb = (LinkButton)item.FindControl("lbEdit");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Edit", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/edit.gif"));
                }

                btLb = (LinkButton)item.FindControl("lbSave");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Save", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/saveitem.gif"));
                }

                btLb = (LinkButton)item.FindControl("lbCancel");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Cancel", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/cancel.gif"));
                }

                btLb = (LinkButton)item.FindControl("lbDown");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Down", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/arrowdown.png"));
                    // The last row cannot move down and the first cannot move up; "visibility:
                    // hidden" hides the arrow but keeps its space, so the columns stay aligned.
                    if (item.ItemIndex == ViewsList.Items.Count - 1) {
                        btLb.Style.Add("visibility", "hidden");
                    }
                }

                btLb = (LinkButton)item.FindControl("lbUp");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Up", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/arrowup.png"));
                    if (item.ItemIndex == 0) {
                        btLb.Style.Add("visibility", "hidden");
                    }
                }

                btLb = (LinkButton)item.FindControl("lbDelete");
                if (btLb != null) {
                    btLb.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Delete", this.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.TaskManager/delete.gif"));
                }
            }
        }

        /// <summary>
        /// Populate Task Columns From config
        /// </summary>
        /// <param name="selectedColumns">list selected columns</param>
        /// <param name="config">config</param>
        void PopulateTaskColumsFromConfig(DataTable selectedColumns, DataSourceConfig config) {
            // Needs tbxSiteName and ddlLibrary to be filled already, because the list is opened
            // from their values. The outer catch leaves the table empty if the site or list cannot
            // be opened.
            try {
                using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                        // The counter goes up only after a row is added, so a column that fails
                        // leaves no gap: saved columns A, a failing one, then B end up as A with
                        // Order 0 and B with Order 1.
                        int order = 0;
                        DataRow row;
                        foreach (var columnInfo in config.SelectedColumns) {
                            try {
                                row = selectedColumns.NewRow();
                                // The pseudo fields are not list fields, so they get fixed labels
                                // here instead of being looked up in the list's Fields.
                                if (columnInfo.ID == PriradorTaskFields.DurationFieldId) {
                                    row["FieldID"] = PriradorTaskFields.DurationFieldId.ToString();
                                    row["DisplayName"] = "[Task.Duration]";
                                }
                                else if (columnInfo.ID == PriradorTaskFields.WBSFieldId) {
                                    row["FieldID"] = PriradorTaskFields.WBSFieldId.ToString();
                                    row["DisplayName"] = "[Task.WBS]";
                                }
                                else {
                                    // Columns saved from a list field are resolved by ID; if this
                                    // lookup throws, the inner catch skips only that column.
                                    var column = sharepointList.Fields[columnInfo.ID];
                                    row["FieldID"] = column.Id.ToString();
                                    row["DisplayName"] = column.Title;
                                }
                                row["Width"] = columnInfo.Width;
                                row["Order"] = order;
                                selectedColumns.Rows.Add(row);
                                order++;
                            }
                            catch {
                            }
                        }
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Leaves edit mode without reading the editor controls, then rebinds.
        /// </summary>
        private void ViewsList_CancelCommand(object sender, DataGridCommandEventArgs e) {
            ViewsList.EditItemIndex = -1;
            DisplaySelectedColumns();
        }

        /// <summary>
        /// Finds the edited row by comparing the grid's data key for this item with FieldID in a
        /// DataTable filter expression, and updates only the first match.
        /// </summary>
        private void ViewsList_UpdateCommand(object sender, DataGridCommandEventArgs e) {
            if (SelectedColumnsTable != null) {
                DataTable selectedColumns = SelectedColumnsTable;
                string columnID = ViewsList.DataKeys[e.Item.ItemIndex].ToString();
                DataRow[] rows = selectedColumns.Select("FieldID='" + columnID + "'");

                if (rows.Length > 0) {
                    DataGridItem item = e.Item;

                    DropDownList ddlField = (DropDownList)item.FindControl("ddlAvailabelFields");
                    // If the field selection or the width is blank, that value stays as it was.
                    if (ddlField != null && !string.IsNullOrEmpty(ddlField.SelectedValue.Trim())) {
                        rows[0]["FieldID"] = ddlField.SelectedItem.Value;
                        rows[0]["DisplayName"] = ddlField.SelectedItem.Text;
                    }

                    TextBox tbWidth = (TextBox)item.FindControl("txtWidth");
                    if (tbWidth != null && !string.IsNullOrEmpty(tbWidth.Text.Trim())) {
                        rows[0]["Width"] = int.Parse(tbWidth.Text);
                    }
                }
            }

            ViewsList.EditItemIndex = -1;
            DisplaySelectedColumns();
        }

        /// <summary>
        /// Puts the clicked row into edit mode, rebinds, and then fills the editor's dropdown,
        /// which only exists after the rebind.
        /// </summary>
        private void ViewsList_EditCommand(object sender, DataGridCommandEventArgs e) {
            ViewsList.EditItemIndex = e.Item.ItemIndex;
            DisplaySelectedColumns();

            
            DropDownList ddlAvailabelFields = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");
            if (ddlAvailabelFields != null) {
                PopulateColumns(ddlAvailabelFields, FieldFilter.All);

                ddlAvailabelFields.Items.Add(new ListItem { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
                ddlAvailabelFields.Items.Add(new ListItem { Text = "[Task.WBS]", Value = PriradorTaskFields.WBSFieldId.ToString() });

                #region Select column by field id
                // The row's current field is preselected only if it is still among the items;
                // otherwise the dropdown keeps its first item selected.
                string columnID = ViewsList.DataKeys[ViewsList.EditItemIndex].ToString();
                if (ddlAvailabelFields.Items.FindByValue(columnID) != null)
                    ddlAvailabelFields.SelectedValue = columnID;
                #endregion
            }
        }

        /// <summary>
        /// Clears the dropdown first so repeated calls do not add the same items twice; if no
        /// library is selected it stays empty. Filters can be combined as flags, as in Text | Note.
        /// </summary>
        private void PopulateColumns(DropDownList ddl, FieldFilter filter, bool notIncludeDuration) {
            ddl.Items.Clear();

            if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue)) {
                using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                        List<KeyValuePair<string, string>> bindingList = FieldHelper.GetFilteredFields(sharepointList, filter);

                        DropDownHelper.AddItems(bindingList, ddl);
                    }
                }
            }
        }

        private void PopulateColumns(DropDownList ddl, FieldFilter filter) {
            PopulateColumns(ddl, filter, false);
        }

        /// <summary>
        /// The grid raises ItemCommand for every command, including edit and delete, so
        /// selectedColumns stays null for anything other than Up or Down and no extra rebind
        /// happens. CommandArgument holds the row's Order as a string.
        /// </summary>
        private void ViewsList_ItemCommand(object sender, DataGridCommandEventArgs e) {
            DataTable selectedColumns = null;

            if (e.CommandName == "Up") {
                selectedColumns = SelectedColumnsTable;
                int currentOrder = int.Parse((string)e.CommandArgument);
                foreach (DataRow row in selectedColumns.Rows) {
                    int rowOrder = (int)row["Order"];
                    // Swaps two neighbours: moving Order 2 up turns the row at 1 into 2 and the
                    // row at 2 into 1. Each test uses the Order read before any change, so the two
                    // assignments do not interfere with each other.
                    if (rowOrder + 1 == currentOrder) {
                        row["Order"] = currentOrder;
                    }

                    if (rowOrder == currentOrder) {
                        row["Order"] = currentOrder - 1;
                    }
                }
            }
            else if (e.CommandName == "Down") {
                selectedColumns = SelectedColumnsTable;
                int currentOrder = int.Parse((string)e.CommandArgument);
                foreach (DataRow row in selectedColumns.Rows) {
                    int rowOrder = (int)row["Order"];
                    // Mirror of the Up case: moving Order 1 down turns the row at 2 into 1 and the
                    // row at 1 into 2.
                    if (rowOrder - 1 == currentOrder) {
                        row["Order"] = currentOrder;
                    }

                    if (rowOrder == currentOrder) {
                        row["Order"] = currentOrder + 1;
                    }
                }
            }

            if (selectedColumns != null) {
                DisplaySelectedColumns();
            }
        }

        /// <summary>
        /// Finds the row by FieldID and does nothing when none matches. Every row at or after the
        /// deleted Order, including the deleted row, moves back by one, so orders 0,1,2,3 with 1
        /// deleted become 0,1,2 after the removal.
        /// </summary>
        private void ViewsList_DeleteCommand(object sender, DataGridCommandEventArgs e) {
            DataTable selectedColumns = SelectedColumnsTable;
            DataRow[] rows = selectedColumns.Select("FieldID='" + ViewsList.DataKeys[e.Item.ItemIndex].ToString() + "'");

            if (rows.Length > 0) {
                int deletedOrder = (int)rows[0]["Order"];
                foreach (DataRow row in selectedColumns.Rows) {
                    if ((int)row["Order"] >= deletedOrder) {
                        row["Order"] = (int)row["Order"] - 1;
                    }
                }

                selectedColumns.Rows.Remove(rows[0]);

                DisplaySelectedColumns();
            }
        }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
        }

        /// <summary>
        /// Switching the list resets the columns to ID and Title before the rebind, so the grid
        /// shows the new list's fields. It then refills views and role dropdowns, keeping saved
        /// choices that still exist, updates the task-move buttons and reloads the default color
        /// rules.
        /// </summary>
        private void ddlLibrary_SelectedIndexChanged(object sender, EventArgs e) {
            lbRefreshColumnsClick();
            DisplaySelectedColumns();
            DataSourceConfig config = (DataSourceConfig)toolPartProperties["DataSourceConfig"];
            PopulateViews(config);
            PopulateColumnsList(config);

            PopulateMoveTask(config);
            lbLoadColumnsFromCamlQuery_Click();
        }

        /// <summary>
        /// Replaces the color rules with three defaults, but only when the list has both the task
        /// status and due date fields; otherwise the list is left empty.
        /// </summary>
        private void lbLoadColumnsFromCamlQuery_Click() {
            try {
                if (ColorCodingList == null) {
                    ColorCodingList = new List<ColorCodingInfo>();
                }

                // Clearing happens before SharePoint is opened, so a failure ends with no rules
                // instead of rules left over from another list.
                ColorCodingList.Clear();
                using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                        if (sharepointList.Fields[SPBuiltInFieldId.TaskStatus] != null && sharepointList.Fields[SPBuiltInFieldId.TaskDueDate] != null) {

                            #region Default
                            // Each condition stores the field's Guid as a string in FieldName, and
                            // the status text as FilterValue.
                            ColorCodingList.Add(new ColorCodingInfo {
                                Name = "Completed",
                                Flag = FlagType.Green,
                                TaskColor = 0x66AA00,
                                Conditions = new List<ColorCodingCondition>(new ColorCodingCondition[] 
                                {
                                    new ColorCodingCondition{
                                        FieldName = SPBuiltInFieldId.TaskStatus.ToString(),
                                        FilterOperator = FilterOperatorType.Equal,
                                        FilterValue = "Completed"
                                    }
                                })
                            });

                            // "In Progress" and "Overdue" share the status condition and differ
                            // only in the due-date operator against "[Today]": GreaterThanOrEqual
                            // here and LessThan below.
                            ColorCodingList.Add(new ColorCodingInfo {
                                Name = "In Progress",
                                Flag = FlagType.Yellow,
                                TaskColor = 0xFADC00,
                                Conditions = new List<ColorCodingCondition>(new ColorCodingCondition[] 
                                {
                                    new ColorCodingCondition{
                                        FieldName = SPBuiltInFieldId.TaskDueDate.ToString(),
                                        FilterOperator = FilterOperatorType.GreaterThanOrEqual,
                                        FilterValue = "[Today]"
                                    },
                                    new ColorCodingCondition{
                                        FieldName = SPBuiltInFieldId.TaskStatus.ToString(),
                                        FilterOperator = FilterOperatorType.Equal,
                                        FilterValue = "In Progress"
                                    }
                                })
                            });

                            ColorCodingList.Add(new ColorCodingInfo {
                                Name = "Overdue",
                                Flag = FlagType.Red,
                                TaskColor = 0xCC3333,
                                ForegroundColor = 0xCC3333,
                                Conditions = new List<ColorCodingCondition>(new ColorCodingCondition[] 
                                {
                                    new ColorCodingCondition{
                                        FieldName = SPBuiltInFieldId.TaskDueDate.ToString(),
                                        FilterOperator = FilterOperatorType.LessThan,
                                        FilterValue = "[Today]"
                                    },
                                    new ColorCodingCondition{
                                        FieldName = SPBuiltInFieldId.TaskStatus.ToString(),
                                        FilterOperator = FilterOperatorType.Equal,
                                        FilterValue = "In Progress"
                                    }
                                })
                            });
                            #endregion
                        }
                    }
                }
            }
            catch (Exception) {

            }

            // Placed after the try so the rule list is rebound even when loading failed; the list
            // is no longer null here, so InitColors does not read any config.
            InitColors();
        }

        /// <summary>
        /// Resets the selected columns to the ID and Title fields
        /// </summary>
        private void lbRefreshColumnsClick() {
            // Does nothing until DisplaySelectedColumns has created the table. Each new row's
            // Order is the row count before it is added, so ID gets 0 and Title gets 1, both with
            // width 0. A failure after Clear leaves the table with only the rows added so far,
            // possibly none.
            try {
                if (SelectedColumnsTable != null) {
                    DataTable selectedColumns = SelectedColumnsTable;
                    selectedColumns.Rows.Clear();

                    using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                        using (SPWeb currentWeb = currentSite.OpenWeb()) {
                            SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];

                            #region Add ID field and Title field
                            DataRow row = SelectedColumnsTable.NewRow();
                            DataRow idRow = row;
                            idRow["FieldID"] = SPBuiltInFieldId.ID.ToString();
                            row["DisplayName"] = sharepointList.Fields[SPBuiltInFieldId.ID].Title;
                            row["Width"] = 0;
                            row["Order"] = selectedColumns.Rows.Count;
                            selectedColumns.Rows.Add(row);

                            DataRow titleRow = SelectedColumnsTable.NewRow();
                            titleRow["FieldID"] = SPBuiltInFieldId.Title.ToString();
                            titleRow["DisplayName"] = sharepointList.Fields[SPBuiltInFieldId.Title].Title;
                            titleRow["Width"] = 0;
                            titleRow["Order"] = selectedColumns.Rows.Count;
                            selectedColumns.Rows.Add(titleRow);
                            #endregion
                        }
                    }
                }
            }
            catch (Exception) {

            }
        }

        /// <summary>
        /// Fills each role dropdown from the list's fields of a matching type, then selects the
        /// saved field, passing the built-in field ID as the third argument. Optional roles get a
        /// "[Not use]" item with an empty value at index 0, which is stored as an empty field name
        /// on save; the title and start-date roles have no such item.
        /// </summary>
        private void PopulateColumnsList(DataSourceConfig config) {
            PopulateColumns(ddlTitleColumn, FieldFilter.Text | FieldFilter.Note);
            DropDownHelper.SelectItem(ddlTitleColumn, config.TaskNameFieldName, SPBuiltInFieldId.Title.ToString());

            PopulateColumns(ddlStartDateColumn, FieldFilter.DateTime);
            DropDownHelper.SelectItem(ddlStartDateColumn, config.StartDateFieldName, SPBuiltInFieldId.StartDate.ToString());

            PopulateColumns(ddlEndDateColumn, FieldFilter.DateTime);
            ddlEndDateColumn.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            DropDownHelper.SelectItem(ddlEndDateColumn, config.EndDateFieldName, SPBuiltInFieldId.TaskDueDate.ToString());

            PopulateColumns(ddlPercentCompletedColumn, FieldFilter.Number);
            ddlPercentCompletedColumn.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            DropDownHelper.SelectItem(ddlPercentCompletedColumn, config.PercentCompletedFieldName, SPBuiltInFieldId.PercentComplete.ToString());

            PopulateColumns(ddlResourceColumn, FieldFilter.All);
            ddlResourceColumn.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            DropDownHelper.SelectItem(ddlResourceColumn, config.ResourceFieldName, SPBuiltInFieldId.AssignedTo.ToString());

            // The third argument passes true here; the other calls go through the two-argument
            // overload, which passes false.
            PopulateColumns(ddlParentTaskColumn, FieldFilter.Lookup, true);
            ddlParentTaskColumn.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });

            bool isSummaryTaskLibrary = IsSummaryTaskLibrary();
            if (isSummaryTaskLibrary) {
                // The folder marker goes at index 1, right after "[Not use]", and only for
                // libraries with a summary task content type.
                ddlParentTaskColumn.Items.Insert(1, new ListItem { Text = "[Summary Task Folder]", Value = "Summary_Task_Folder" });
            }

            // When folders act as parents, the marker is selected instead of a field name.
            if (config.FolderIsParentTask) {
                DropDownHelper.SelectItem(ddlParentTaskColumn, "Summary_Task_Folder", string.Empty);
            }
            else {
                DropDownHelper.SelectItem(ddlParentTaskColumn, config.ParentTaskFieldName, "OwningTaskID");
            }

            PopulateColumns(ddlPredecessorTaskColumn, FieldFilter.Lookup);
            ddlPredecessorTaskColumn.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            DropDownHelper.SelectItem(ddlPredecessorTaskColumn, config.PredecessorTaskFieldName, "RelationTaskID");

            #region other
            cbReadOnly.Checked = config.IsReadOnly;
            cbUserCanChangeView.Checked = config.UserCanChangeView;

            PopulateColumns(ddlGroupBy1, FieldFilter.All);
            ddlGroupBy1.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            // The saved group-by field is matched by its Guid string; on save an empty selection
            // is stored as Guid.Empty.
            DropDownHelper.SelectItem(ddlGroupBy1, config.GroupBy1.ID.ToString(), string.Empty);

            PopulateColumns(ddlGroupBy2, FieldFilter.All);
            ddlGroupBy2.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });
            DropDownHelper.SelectItem(ddlGroupBy2, config.GroupBy2.ID.ToString(), string.Empty);

            rbGroupBy1Asc.Checked = config.GroupBy1.Asc;
            rbGroupBy1Desc.Checked = !config.GroupBy1.Asc;
            rbGroupBy2Asc.Checked = config.GroupBy2.Asc;
            rbGroupBy2Desc.Checked = !config.GroupBy2.Asc;

            cbShowAttachmentsIcon.Checked = !string.IsNullOrEmpty(config.AttachmentsFieldName);

            cbAutoCalculateSummaryTaskProgress.Checked = config.AutoCalculateSummaryTaskProgress;
            // NewFormMode is used directly as an item index.
            ddlNewFormMode.SelectedIndex = config.NewFormMode;
            txbDefaultValues.Text = config.DefaultValues;
            cbShowTitleAsLink.Checked = config.TitleAsLink;
            cbShowEmptyDateTask.Checked = config.ShowEmptyDateTask;

            cbEnforcePredecessorDependencies.Checked = config.EnforcePredecessorDependencies;
            cbShowOutlineNumber.Checked = config.ShowOutlineNumber;
            #endregion
        }

        /// <summary>
        /// Kiểm tra thư viện tài liệu có phải là dạng thư viện tháp chú không
        /// </summary>
        /// <returns>true: Có phải là thư viện tháp chú</returns>
        private bool IsSummaryTaskLibrary() {
            // Returns true as soon as any content type of the list derives from the built-in
            // summary task type. It returns false when content types are disabled or when opening
            // the site or list throws.
            try {
                using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                        if (sharepointList.ContentTypesEnabled) {
                            foreach (SPContentType type in sharepointList.ContentTypes) {
                                if (type.Id.IsChildOf(SPBuiltInContentTypeId.SummaryTask))
                                    return true;
                            }
                        }
                    }
                }
            }
            catch (Exception) {
            }

            return false;
        }

        /// <summary>
        /// Reloads only the library dropdown from the typed site URL and selects the saved ListId
        /// if the new site has it; the column and role controls are not refilled here.
        /// </summary>
        private void btnRefreshSite_Click(object sender, EventArgs e) {
            RefreshSite(tbxSiteName.Text);
        }

        /// <summary>
        /// Runs the full setup only while the ViewState flag is missing, so later postbacks keep
        /// the values restored from ViewState instead of overwriting them with saved settings.
        /// RefreshSite comes first because every later step reads ddlLibrary.SelectedValue, and the
        /// config from toolPartProperties must not be null here.
        /// </summary>
        protected override void CreateChildControls() {
            if (ViewState["DataSourceToolPartTemplate_PostBack"] == null) {
                tbxSiteName.Text = GetConfigValue("SiteName");
                RefreshSite(tbxSiteName.Text);

                DisplaySelectedColumns();

                DataSourceConfig config = (DataSourceConfig)toolPartProperties["DataSourceConfig"];
                PopulateViews(config);
                PopulateColumnsList(config);
                PopulateMoveTask(config);
                txbFozenColumnCount.Text = config.FrozenColumnCount.ToString();

                // If the config had no saved columns, DisplaySelectedColumns has already put the
                // default rules into ColorCodingList, and InitColors then keeps those instead of
                // config.ColorCodings.
                InitColors(config);

                tbxDefaultTaskDuration.Text = config.DefaultTaskDuration.ToString();

                // Set last, after all controls have been filled.
                ViewState["DataSourceToolPartTemplate_PostBack"] = true;
            }
        }

        /// <summary>
        /// Rebinds the existing rules, or an empty list if none have been loaded; it never reads a
        /// config.
        /// </summary>
        private void InitColors() {
            InitColors(null);
        }

        /// <summary>
        /// The config's rules are used only while ColorCodingList is still null; after that,
        /// ViewState is the only source.
        /// </summary>
        private void InitColors(DataSourceConfig config) {
            if (ColorCodingList == null) {
                if (config != null) {
                    ColorCodingList = config.ColorCodings;
                }
                else {
                    ColorCodingList = new List<ColorCodingInfo>();
                }
            }

            lvColorCodings.DataSource = ColorCodingList;
            lvColorCodings.DataBind();
        }

        /// <summary>
        /// Clearing the index makes SaveColorCoding append the rule instead of replacing one.
        /// </summary>
        void lblAddTaskColorSchema_Click(object sender, EventArgs e) {
            EditingColorCodingIndex = null;
            BindCurrentInfoOnEditorPanel(new ColorCodingInfo());
        }

        /// <summary>
        /// Fills the editor from a rule. Each color checkbox is checked when the rule has that
        /// color, and the picker gets either the rule's color or a fixed fallback, so a picker
        /// always has a value even when its box is unchecked.
        /// </summary>
        void BindCurrentInfoOnEditorPanel(ColorCodingInfo currentInfo) {
            if (currentInfo == null) {
                throw new ArgumentNullException("currentInfo");
            }
            pnlColorCodingEdit.Visible = true;
            tbColorCodingName.Text = currentInfo.Name;

            cbTaskColor.Checked = currentInfo.TaskColor.HasValue;
            cpTaskColor.SelectColor((currentInfo.TaskColor != null) ? (int)currentInfo.TaskColor : 0x79AAE6);

            cbTaskColor.Checked = currentInfo.TaskColor.HasValue;
            cpTaskColor.SelectColor((currentInfo.TaskColor != null) ? (int)currentInfo.TaskColor : 0x79AAE6);

            cbTaskProgressColor.Checked = currentInfo.TaskProgressColor.HasValue;
            cpTaskProgressColor.SelectColor((currentInfo.TaskProgressColor != null) ? (int)currentInfo.TaskProgressColor : 0x808080);

            cbBackgroundRowColor.Checked = currentInfo.BackgroundColor.HasValue;
            cpBackgroundRowColor.SelectColor((currentInfo.BackgroundColor != null) ? (int)currentInfo.BackgroundColor : 0xFFFFFF);

            cbForegroundRowColor.Checked = currentInfo.ForegroundColor.HasValue;
            cpForegroundRowColor.SelectColor((currentInfo.ForegroundColor != null) ? (int)currentInfo.ForegroundColor : 0x000000);

            // Flag is cast to an index, matching the cast back in SaveColorCoding.
            ddlTaskFlag.SelectedIndex = (int)currentInfo.Flag;
            PopulateCondition(currentInfo.Conditions);
        }

        /// <summary>
        /// A rule with no conditions gets one blank condition, so the editor always shows at least
        /// one row. The blank is added to the list passed in, which for an opened rule is that
        /// rule's own Conditions list.
        /// </summary>
        private void PopulateCondition(List<ColorCodingCondition> conditions) {
            if (conditions.Count == 0) {
                conditions.Add(new ColorCodingCondition());
            }

            lvColorCodingConditions.DataSource = conditions;
            lvColorCodingConditions.DataBind();
        }

        /// <summary>
        /// Reads the current rows first so that values typed since the last bind are kept, then
        /// adds a blank row and rebinds.
        /// </summary>
        void lbColorCodingConditionAdd_Click(object sender, EventArgs e) {
            List<ColorCodingCondition> conditions = GetConditions();
            conditions.Add(new ColorCodingCondition());
            PopulateCondition(conditions);
        }

        /// <summary>
        /// Rebuilds the conditions from the rendered rows in their display order. The operator's
        /// value is parsed as an int and cast to FilterOperatorType, the inverse of how
        /// ItemDataBound selects it.
        /// </summary>
        List<ColorCodingCondition> GetConditions() {
            List<ColorCodingCondition> conditions = new List<ColorCodingCondition>();
            foreach (ListViewItem item in lvColorCodingConditions.Items) {

                string fieldName = (item.FindControl("ddlColorCodingConditionFieldName") as DropDownList).SelectedValue;
                string filterOperator = (item.FindControl("ddlColorCodingConditionOperator") as DropDownList).SelectedValue;
                string filterValue = (item.FindControl("tbColorCodingConditionFilterValue") as TextBox).Text;

                conditions.Add(new ColorCodingCondition {
                    FieldName = fieldName,
                    FilterOperator = (FilterOperatorType)(int.Parse(filterOperator)),
                    FilterValue = filterValue
                });
            }

            return conditions;
        }

        /// <summary>
        /// Each condition row opens SharePoint again through PopulateColumns to list all fields,
        /// then selects the condition's field; the operator is matched on the enum's int as a
        /// string, with "0" as the third argument.
        /// </summary>
        void lvColorCodingConditions_ItemDataBound(object sender, ListViewItemEventArgs e) {
            ColorCodingCondition currentCondition = (ColorCodingCondition)((ListViewDataItem)e.Item).DataItem;
            DropDownList ddlColorCodingConditionFieldName = (e.Item.FindControl("ddlColorCodingConditionFieldName") as DropDownList);
            PopulateColumns(ddlColorCodingConditionFieldName, FieldFilter.All);
            DropDownHelper.SelectItem(ddlColorCodingConditionFieldName, currentCondition.FieldName, string.Empty);

            DropDownList ddlColorCodingConditionOperator = (e.Item.FindControl("ddlColorCodingConditionOperator") as DropDownList);
            DropDownHelper.SelectItem(ddlColorCodingConditionOperator, ((int)currentCondition.FilterOperator).ToString(), "0");
        }

        /// <summary>
        /// Hides Up on the first rule and Down on the last one; the count comes from
        /// ColorCodingList, so that list must be the one just bound.
        /// </summary>
        void lvColorCodings_ItemDataBound(object sender, ListViewItemEventArgs e) {
            ImageButton btnUp = (e.Item.FindControl("ibtnMoveUp") as ImageButton);
            ImageButton btnDown = (e.Item.FindControl("ibtnMoveDown") as ImageButton);

            if (((ListViewDataItem)e.Item).DataItemIndex == 0) {
                btnUp.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
            }
            if (((ListViewDataItem)e.Item).DataItemIndex == ColorCodingList.Count - 1) {
                btnDown.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
            }
        }

        /// <summary>
        /// DataItemIndex points straight into ColorCodingList because the view is bound to the
        /// whole list. Delete and move change positions, so they close the editor and clear the
        /// editing index, which could otherwise point at a different rule.
        /// </summary>
        void lvColorCodings_ItemCommand(object sender, ListViewCommandEventArgs e) {
            if (e.CommandName == "EditColorCodingInfo") {
                EditingColorCodingIndex = ((ListViewDataItem)e.Item).DataItemIndex;
                BindCurrentInfoOnEditorPanel(ColorCodingList[((ListViewDataItem)e.Item).DataItemIndex]);
            }
            else if (e.CommandName == "DeleteColorCodingInfo") {
                ColorCodingList.RemoveAt(((ListViewDataItem)e.Item).DataItemIndex);
                InitColors();
                pnlColorCodingEdit.Visible = false;
                EditingColorCodingIndex = null;
            }
            else if (e.CommandName == "MoveUpColorCodingInfo") {
                int index = ((ListViewDataItem)e.Item).DataItemIndex;
                if (index > 0) {
                    ColorCodingInfo item = ColorCodingList[index];
                    ColorCodingList.RemoveAt(index);
                    ColorCodingList.Insert(index - 1, item);

                    InitColors();
                    pnlColorCodingEdit.Visible = false;
                    EditingColorCodingIndex = null;
                }
            }
            else if (e.CommandName == "MoveDownColorCodingInfo") {

                int index = ((ListViewDataItem)e.Item).DataItemIndex;
                if (index < ColorCodingList.Count - 1) {
                    ColorCodingInfo item = ColorCodingList[index];
                    ColorCodingList.RemoveAt(index);
                    // After the removal, index + 1 equal to the count means the item was second to
                    // last, so it is appended: with 4 rules, moving index 2 removes it, the count
                    // becomes 3, and it is added back at index 3.
                    if (index + 1 == ColorCodingList.Count) {
                        ColorCodingList.Add(item);
                    }
                    else {
                        ColorCodingList.Insert(index + 1, item);
                    }

                    InitColors();
                    pnlColorCodingEdit.Visible = false;
                    EditingColorCodingIndex = null;
                }

            }
        }

        /// <summary>
        /// Reads the rows, drops the clicked one and rebinds; if the last row is deleted,
        /// PopulateCondition adds a blank one again.
        /// </summary>
        void lvColorCodingConditions_ItemCommand(object sender, ListViewCommandEventArgs e) {
            if (e.CommandName == "DeleteColorCodingCondition") {
                List<ColorCodingCondition> conditions = GetConditions();
                conditions.RemoveAt(((ListViewDataItem)e.Item).DataItemIndex);

                PopulateCondition(conditions);
            }
        }

        /// <summary>
        /// Drops the editor's contents; ColorCodingList is not changed.
        /// </summary>
        void btnColorCodingConditionCancel_Click(object sender, EventArgs e) {
            pnlColorCodingEdit.Visible = false;
            EditingColorCodingIndex = null;
        }

        void btnColorCodingConditionSave_Click(object sender, EventArgs e) {
            SaveColorCoding();
        }

        /// <summary>
        /// Builds a new rule only from the editor fields read below, then replaces the rule at
        /// EditingColorCodingIndex or appends it, and rebinds. An unchecked color box stores null
        /// for that color.
        /// </summary>
        private void SaveColorCoding() {
            pnlColorCodingEdit.Visible = false;
            ColorCodingInfo info = new ColorCodingInfo();
            info.Name = tbColorCodingName.Text;
            info.Conditions = GetConditions();
            if (cbTaskColor.Checked) {
                info.TaskColor = cpTaskColor.GetSelectedColor();
            }
            else {
                info.TaskColor = null;
            }
            if (cbTaskProgressColor.Checked) {
                info.TaskProgressColor = cpTaskProgressColor.GetSelectedColor();
            }
            else {
                info.TaskProgressColor = null;
            }
            if (cbBackgroundRowColor.Checked) {
                info.BackgroundColor = cpBackgroundRowColor.GetSelectedColor();
            }
            else {
                info.BackgroundColor = null;
            }
            if (cbForegroundRowColor.Checked) {
                info.ForegroundColor = cpForegroundRowColor.GetSelectedColor();
            }
            else {
                info.ForegroundColor = null;
            }
            // The dropdown index becomes the FlagType value, the inverse of
            // BindCurrentInfoOnEditorPanel.
            info.Flag = (FlagType)ddlTaskFlag.SelectedIndex;

            if (EditingColorCodingIndex != null) {
                ColorCodingList[(int)EditingColorCodingIndex] = info;
            }
            else {
                ColorCodingList.Add(info);
            }
            InitColors();

            EditingColorCodingIndex = null;
        }

        /// <summary>
        /// Lists only views that are not hidden, not personal, not read-only and need no client
        /// integration; each item's value is FieldHelper.ToBracedUpper of the view ID. "[All
        /// Items]" with an empty value is inserted at index 0 and stands for no specific view.
        /// </summary>
        private void PopulateViews(DataSourceConfig config) {
            ddlView.Items.Clear();
            List<KeyValuePair<string, string>> bindingList = new List<KeyValuePair<string, string>>();

            if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue)) {
                using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                        foreach (SPView view in sharepointList.Views) {
                            if (view.Hidden == false &&
                                view.RequiresClientIntegration == false &&
                                view.ReadOnlyView == false &&
                                view.PersonalView == false) {
                                bindingList.Add(new KeyValuePair<string, string>(FieldHelper.ToBracedUpper(view.ID), view.Title));
                            }
                        }
                    }
                }
            }

            DropDownHelper.AddItems(bindingList, ddlView);
            ddlView.Items.Insert(0, new ListItem("[All Items]", string.Empty));

            DropDownHelper.SelectItem(ddlView, config.ViewId, string.Empty);
        }

        private void PopulateMoveTask(DataSourceConfig config) {
            // A non-empty index field name means task moving is on, so Deactivate is shown;
            // otherwise Activate is shown.
            string id = PriradorTaskFields.GetTaskIndexFieldName(tbxSiteName.Text, ddlLibrary.SelectedValue);
            if (!string.IsNullOrEmpty(id)) {
                btnActivateMoveTask.Visible = false;
                btnDeactivateMoveTask.Visible = true;
            }
            else {
                btnActivateMoveTask.Visible = true;
                btnDeactivateMoveTask.Visible = false;
            }
        }

        /// <summary>
        /// Lists the site's visible lists by ID and title, then selects the saved ListId.
        /// Properties stores ListId as a Guid, and GetConfigValue turns it into the same string
        /// form that list.ID.ToString() produces, so the lookup matches. If the site cannot be
        /// opened, the catch leaves the dropdown empty.
        /// </summary>
        private void RefreshSite(string siteName) {
            ddlLibrary.Items.Clear();

            try {
                using (SPSite currentSite = new SPSite(siteName)) {
                    using (SPWeb currentWeb = currentSite.OpenWeb()) {
                        List<KeyValuePair<string, string>> bindingList = new List<KeyValuePair<string, string>>();

                        foreach (SPList list in currentWeb.Lists) {
                            if (list.Hidden == false) {
                                bindingList.Add(new KeyValuePair<string, string>(list.ID.ToString(), list.Title));
                            }
                        }

                        DropDownHelper.AddItems(bindingList, ddlLibrary);

                        ListItem libraryItem = ddlLibrary.Items.FindByValue(GetConfigValue("ListId"));
                        if (libraryItem != null) {
                            ddlLibrary.ClearSelection();
                            libraryItem.Selected = true;
                        }
                    }
                }
            }
            catch (Exception) {
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Keeps a reference to the dictionary; this must run before CreateChildControls, which
        /// reads it.
        /// </summary>
        public override void LoadProperties(System.Collections.Generic.IDictionary<string, object> props) {
            toolPartProperties = props;
        }

        /// <summary>
        /// A missing key returns an empty string; ToString turns stored values such as the ListId
        /// Guid into text.
        /// </summary>
        private string GetConfigValue(string key) {
            if (toolPartProperties.ContainsKey(key)) {
                return toolPartProperties[key].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a new dictionary on every read, and each read also creates or deletes the task
        /// index field in SharePoint.
        /// </summary>
        public override System.Collections.Generic.IDictionary<string, object> Properties {
            get {
                return GetToolPartProperties();
            }
        }

        /// <summary>
        /// Collects the control values into "SiteName", "ListId" and "DataSourceConfig"; ListId is
        /// Guid.Empty when no library is selected.
        /// </summary>
        private Dictionary<string, object> GetToolPartProperties() {
            Dictionary<string, object> props = new Dictionary<string, object>();
            props.Add("SiteName", tbxSiteName.Text);

            if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue)) {
                props.Add("ListId", new Guid(ddlLibrary.SelectedValue));
            }
            else {
                props.Add("ListId", Guid.Empty);
            }

            DataSourceConfig config = new DataSourceConfig();
            int k;
            if (int.TryParse(txbFozenColumnCount.Text, out k)) {
                config.FrozenColumnCount = k;
            }
            config.ViewId = ddlView.SelectedValue;
            config.TaskNameFieldName = ddlTitleColumn.SelectedValue;
            config.StartDateFieldName = ddlStartDateColumn.SelectedValue;
            config.EndDateFieldName = ddlEndDateColumn.SelectedValue;
            config.PercentCompletedFieldName = ddlPercentCompletedColumn.SelectedValue;
            config.ResourceFieldName = ddlResourceColumn.SelectedValue;

            // The folder marker becomes FolderIsParentTask with an empty field name; any other
            // value, including an empty one, is stored as the field name.
            if (ddlParentTaskColumn.SelectedValue == "Summary_Task_Folder") {
                config.FolderIsParentTask = true;
                config.ParentTaskFieldName = string.Empty;
            }
            else {
                config.FolderIsParentTask = false;
                config.ParentTaskFieldName = ddlParentTaskColumn.SelectedValue;
            }

            config.PredecessorTaskFieldName = ddlPredecessorTaskColumn.SelectedValue;

            // An empty selection ("[Not use]") is stored as Guid.Empty; any other value is parsed
            // as a field Guid.
            if (string.IsNullOrEmpty(ddlGroupBy1.SelectedValue)) {
                config.GroupBy1.ID = Guid.Empty;
            }
            else {
                config.GroupBy1.ID = new Guid(ddlGroupBy1.SelectedValue);
            }
            config.GroupBy1.Asc = rbGroupBy1Asc.Checked;

            if (string.IsNullOrEmpty(ddlGroupBy2.SelectedValue)) {
                config.GroupBy2.ID = Guid.Empty;
            }
            else {
                config.GroupBy2.ID = new Guid(ddlGroupBy2.SelectedValue);
            }
            config.GroupBy2.Asc = rbGroupBy2Asc.Checked;

            config.IsReadOnly = cbReadOnly.Checked;

            // Stays empty unless the box is checked, the list allows attachments and the field can
            // be read; any failure keeps it empty.
            config.AttachmentsFieldName = string.Empty;
            if (cbShowAttachmentsIcon.Checked) {
                try {
                    using (SPSite currentSite = new SPSite(tbxSiteName.Text)) {
                        using (SPWeb currentWeb = currentSite.OpenWeb()) {
                            SPList sharepointList = currentWeb.Lists[new Guid(ddlLibrary.SelectedValue)];
                            if (sharepointList.EnableAttachments) {
                                config.AttachmentsFieldName = sharepointList.Fields[SPBuiltInFieldId.Attachments].InternalName;
                            }
                        }
                    }
                }
                catch (Exception) {
                }
            }

            // Saves the columns in Order sequence, and SelectedColumnsTable must exist by this
            // point. A row whose FieldID is not a Guid, such as a new blank row that was never
            // updated, fails Guid parsing and is skipped.
            DataView view = SelectedColumnsTable.DefaultView;
            view.Sort = "Order";
            config.UserCanChangeView = cbUserCanChangeView.Checked;
            for (int i = 0; i < view.Count; i++) {
                DataRowView row = view[i];

                try {
                    config.SelectedColumns.Add(new TaskColumnInfo { ID = new Guid((string)row["FieldID"]), Width = (int)row["Width"] });
                }
                catch (Exception) {
                }
            }

            config.AutoCalculateSummaryTaskProgress = cbAutoCalculateSummaryTaskProgress.Checked;
            config.NewFormMode = ddlNewFormMode.SelectedIndex;
            config.DefaultValues = txbDefaultValues.Text;
            config.TitleAsLink = cbShowTitleAsLink.Checked;
            config.ShowEmptyDateTask = cbShowEmptyDateTask.Checked;

            #region Color Convension

            // Stores the ViewState rules, or an empty list if no rules were ever loaded.
            config.ColorCodings = ColorCodingList;

            if (config.ColorCodings == null) {
                config.ColorCodings = new List<ColorCodingInfo>();
            }
            #endregion

            // The view's title is stored next to its ID; "[All Items]" gives an empty name.
            if (!string.IsNullOrEmpty(ddlView.SelectedValue)) {
                config.ViewName = ddlView.SelectedItem.Text;
            }
            else {
                config.ViewName = string.Empty;
            }

            // Negative or non-numeric input falls back to 72, and zero is kept: "-5" gives 72,
            // "abc" gives 72, "0" gives 0.
            int defaultDuration;
            if (int.TryParse(tbxDefaultTaskDuration.Text, out defaultDuration)) {
                if (defaultDuration < 0) {
                    config.DefaultTaskDuration = 72;
                }
                else {
                    config.DefaultTaskDuration = defaultDuration;
                }
            }
            else {
                config.DefaultTaskDuration = 72;
            }

            config.EnforcePredecessorDependencies = cbEnforcePredecessorDependencies.Checked;
            config.ShowOutlineNumber = cbShowOutlineNumber.Checked;
            config.TaskIndexFieldName = string.Empty;

            #region MoveTask
            // The visible button decides the change: a visible Activate button means task moving
            // is off, so the field is deleted; otherwise it is ensured.
            if (btnActivateMoveTask.Visible) {
                PriradorTaskFields.DeleteTaskIndexField(tbxSiteName.Text, ddlLibrary.SelectedValue);
            }
            else {
                PriradorTaskFields.EnsureTaskIndexField(tbxSiteName.Text, ddlLibrary.SelectedValue);
            }
            #endregion
            // Added last, under the same key that CreateChildControls and the handlers read
            // through toolPartProperties.
            props.Add("DataSourceConfig", config);
            return props;
        }
        #endregion
    }
}
