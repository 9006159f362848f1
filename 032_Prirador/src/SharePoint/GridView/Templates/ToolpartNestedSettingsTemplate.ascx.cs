/*
 * Lets a user configure nested child rows for a grid web part: the child list or SQL table, the
 * child and parent join columns, and which child columns are shown and in what order. The source
 * kind, site, list and SQL connection details come from a source-settings template found in
 * Page.Items, and the initial settings are copied from the grid web part only on the first load.
 * Each setting is kept in view state. The dropdowns and list boxes are filled either from
 * SharePoint list fields or from SQL Server INFORMATION_SCHEMA queries, depending on the source
 * type. Handlers edit the visible-column list, and OnPreRender copies the controls' final state
 * back into view state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.GridView.Templates
{
    public class ToolpartNestedSettingsTemplate : UserControl
    {
        protected Label lblError;
        protected CheckBox cbEnabled;
        protected Label lblNestedTable;
        protected Label lblChildColumn;
        protected Label lblParentColumn;
        protected DropDownList ddNestedList;
        protected DropDownList ddChildColumn;
        protected DropDownList ddParentColumn;
        protected ListBox lbAvailableColumns;
        protected ListBox lbVisibleColumns;
        protected Button btnAllRight;
        protected Button btnRight;
        protected Button btnLeft;
        protected Button btnAllLeft;
        protected Button btnUp;
        protected Button btnDown;
        protected GridWebPart gridWebPart;

        /// <summary>
        /// Backing list for ListVisibleItems; it is only a per-request cache, because the getter
        /// prefers the copy in view state.
        /// </summary>
        private List<SerializableOrderedListItem> _listVisibleItems;
        private ToolpartSourceSettingsTemplate ToolpartSource
        {
            get
            {
                // The source-settings template is looked up by its type as the key in the
                // per-request Page.Items; this control only reads that entry.
                var contextValue = Page.Items[typeof (ToolpartSourceSettingsTemplate)];
                return contextValue != null ? contextValue as ToolpartSourceSettingsTemplate : null;
            }
        }

        private GridDataSourceType SourceType
        {
            get
            {
                // With no source template registered for the request, SharePoint-list mode is
                // assumed.
                var contextValue = Page.Items[typeof (ToolpartSourceSettingsTemplate)];
                return contextValue != null
                           ? (contextValue as ToolpartSourceSettingsTemplate).DataSourceType
                           : GridDataSourceType.SharepointList;
            }
        }

        public bool IsFirstLoad
        {
            get
            {
                // A missing entry means nothing has been bound yet; DataBindControls sets this to
                // false at its end, so the web part's saved settings are copied only once per
                // view-state lifetime.
                if (ViewState["_IsFirstLoad"] == null)
                    return true;
                return
                    Convert.ToBoolean(ViewState["_IsFirstLoad"].ToString(), CultureInfo.InvariantCulture);
            }
            set { ViewState["_IsFirstLoad"] = value; }
        }

        public bool NestedEnabled
        {
            get
            {
                // Defaults to enabled when nothing has been stored yet.
                if (ViewState["NestedEnabled"] == null)
                    return true;
                return
                    Convert.ToBoolean(ViewState["NestedEnabled"].ToString(), CultureInfo.InvariantCulture);
            }
            set { ViewState["NestedEnabled"] = value; }
        }

        public string NestedListName
        {
            get
            {
                if (ViewState["NestedListName"] == null)
                    return string.Empty;
                return ViewState["NestedListName"].ToString();
            }
            set { ViewState["NestedListName"] = value; }
        }

        public string NestedChildColumnName
        {
            get
            {
                if (ViewState["NestedChildColumnName"] == null)
                    return string.Empty;
                return ViewState["NestedChildColumnName"].ToString();
            }
            set { ViewState["NestedChildColumnName"] = value; }
        }

        public string NestedParentColumnName
        {
            get
            {
                if (ViewState["NestedParentColumnName"] == null)
                    return string.Empty;
                return ViewState["NestedParentColumnName"].ToString();
            }
            set { ViewState["NestedParentColumnName"] = value; }
        }

        public List<SerializableOrderedListItem> ListVisibleItems
        {
            get
            {
                // View state wins over the field, so a list restored from an earlier postback
                // replaces whatever the field held.
                if (ViewState["_listVisibleItems"] != null)
                {
                    _listVisibleItems = (List<SerializableOrderedListItem>) ViewState["_listVisibleItems"];
                }
                if (_listVisibleItems == null)
                {
                    // A new empty list is kept only in the field, not in view state, so additions
                    // to it last only for this request until the setter is called, as
                    // SaveColumnOrder does in OnPreRender.
                    _listVisibleItems = new List<SerializableOrderedListItem>();
                }
                return _listVisibleItems;
            }
            set
            {
                _listVisibleItems = value;
                ViewState["_listVisibleItems"] = value;
            }
        }

        protected override void CreateChildControls()
        {
            // The parent must be a ToolpartNestedSettings, or this cast throws; the web part is
            // taken from it before binding.
            gridWebPart = ((ToolpartNestedSettings) Parent).gridWebPart;
            // Wiring happens during child creation so that the button and selection handlers are
            // attached before postback events are raised.
            DataBindControls(false);
        }

        private void BindToolpartLabels()
        {
            cbEnabled.Text = PriradorHelper.GetResourceString("nestedEnabled");
            // SharePoint lists talk about fields, while SQL sources talk about columns; the table
            // label uses the same text in both modes.
            if (SourceType == GridDataSourceType.SharepointList)
            {
                lblChildColumn.Text = PriradorHelper.GetResourceString("nestedChildField");
                lblNestedTable.Text = PriradorHelper.GetResourceString("nestedChildList");
                lblParentColumn.Text = PriradorHelper.GetResourceString("nestedParentField");
            }
            else
            {
                lblChildColumn.Text = PriradorHelper.GetResourceString("nestedChildColumn");
                lblNestedTable.Text = PriradorHelper.GetResourceString("nestedChildList");
                lblParentColumn.Text = PriradorHelper.GetResourceString("nestedParentColumn");
            }
        }

        private void RegisterJScript()
        {
            var jscript = string.Empty;
            //Append handler
            jscript = "function priradorNestedAppendHandler() { window.status = typeof(appendHandlersNested); if (typeof(appendHandlersNested) == 'function') appendHandlersNested(); else window.setTimeout(priradorNestedAppendHandler, 1000);  } priradorNestedAppendHandler();";
            //Server side event handler
            jscript += string.Format("var _moveRightNested = \"{0}\";",
                                     Page.ClientScript.GetPostBackEventReference(btnRight, string.Empty));
            // The postback references for the right and left buttons are exposed as global strings
            // so client script can trigger those server clicks.
            jscript += string.Format("var _moveLeftNested = \"{0}\";",
                                     Page.ClientScript.GetPostBackEventReference(btnLeft, string.Empty));
            // A new GUID key is used on each call, so registering twice in one request adds the
            // script twice instead of replacing it.
            var startUpName = Guid.NewGuid().ToString("N");
            ScriptManager.RegisterStartupScript(Page, GetType(), startUpName, jscript, true);
            ScriptManager.RegisterClientScriptInclude(Page, GetType(), Guid.NewGuid().ToString("N"),
                                                      Page.ResolveClientUrl(
                                                          "~/_layouts/Prirador.SharePoint.GridView/virtobox.js"));
        }

        private void DataBindControls(bool forceLoad)
        {
            RegisterJScript();
            if (IsFirstLoad)
            {
                // On the first load, the stored settings are seeded from the web part's saved
                // properties and the checkbox is set from them.
                NestedEnabled = gridWebPart.NestedEnabled;
                NestedListName = gridWebPart.NestedListName;
                NestedChildColumnName = gridWebPart.NestedChildColumnName;
                NestedParentColumnName = gridWebPart.NestedParentColumnName;
                ListVisibleItems = gridWebPart.NestedVisibleFields;
                cbEnabled.Checked = NestedEnabled;
            }
            btnAllLeft.Click += btnAllLeft_Click;

            btnAllRight.Click += btnAllRight_Click;

            btnDown.Click += btnDown_Click;

            btnLeft.Click += btnLeft_Click;

            btnRight.Click += btnRight_Click;

            btnUp.Click += btnUp_Click;

            cbEnabled.CheckedChanged += cbEnabled_CheckedChanged;

            ddNestedList.SelectedIndexChanged += ddNestedList_SelectedIndexChanged;

            ddChildColumn.SelectedIndexChanged += ddChildColumn_SelectedIndexChanged;

            ddParentColumn.SelectedIndexChanged += ddParentColumn_SelectedIndexChanged;
            // Data sources are queried only on a first load with nesting enabled, or when forced;
            // on other postbacks the dropdowns and list boxes keep their items through their own
            // view state.
            if ((IsFirstLoad && NestedEnabled) || forceLoad)
            {
                // The order matters: the table or list dropdown is filled first because the column
                // binders read its selected value.
                BindListDataSource();
                BindAvailableDestinationColumns();
                BindParentColumns();
                BindVisibleColumns();
            }
            RefreshToolpartControls();
            BindToolpartLabels();
            // Cleared after the first pass, so later requests no longer overwrite the user's edits
            // with the web part's values.
            IsFirstLoad = false;
        }

        private void ddParentColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            NestedParentColumnName = ddParentColumn.SelectedValue;
        }

        private void ddChildColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            NestedChildColumnName = ddChildColumn.SelectedValue;
        }

        private void ddNestedList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A different child list or table makes the chosen visible columns meaningless, so
            // they are discarded and the columns are rebound for the new selection.
            NestedListName = ddNestedList.SelectedValue;
            ListVisibleItems.Clear();
            lbVisibleColumns.Items.Clear();
            BindAvailableDestinationColumns();
        }

        private void cbEnabled_CheckedChanged(object sender, EventArgs e)
        {
            NestedEnabled = cbEnabled.Checked;
            RefreshToolpartControls();
            // Enabling loads the list and column choices; disabling only greys out the controls
            // and keeps their current content.
            if (NestedEnabled)
            {
                BindListDataSource();
                BindAvailableDestinationColumns();
                BindParentColumns();
            }
        }

        private void RefreshToolpartControls()
        {
            // Every editor control follows the checkbox state.
            ddNestedList.Enabled = cbEnabled.Checked;
            ddChildColumn.Enabled = cbEnabled.Checked;
            ddParentColumn.Enabled = cbEnabled.Checked;
            lbAvailableColumns.Enabled = cbEnabled.Checked;
            lbVisibleColumns.Enabled = cbEnabled.Checked;
            btnAllLeft.Enabled = cbEnabled.Checked;
            btnAllRight.Enabled = cbEnabled.Checked;
            btnLeft.Enabled = cbEnabled.Checked;
            btnRight.Enabled = cbEnabled.Checked;
            btnUp.Enabled = cbEnabled.Checked;
            btnDown.Enabled = cbEnabled.Checked;
        }

        private void BindListDataSource()
        {
            if (SourceType == GridDataSourceType.SharepointList)
            {
                // SiteName must hold a GUID string, or the Guid constructor throws a
                // FormatException.
                var web = SPContext.Current.Site.OpenWeb(new Guid(ToolpartSource.SiteName));
                ddNestedList.DataSource = web.Lists;
                ddNestedList.DataBind();
                // The web is disposed after DataBind, which has already copied the items into the
                // dropdown.
                web.Dispose();
            }
            else
            {
                BindSqlTables();
            }
            // Re-selects the saved list or table by value; if nothing matches, no item is marked
            // selected.
            foreach (ListItem item in ddNestedList.Items)
            {
                item.Selected = item.Value == NestedListName;
            }
        }

        private void BindAvailableDestinationColumns()
        {
            if (SourceType == GridDataSourceType.SharepointList)
            {
                var web = SPContext.Current.Site.OpenWeb(new Guid(ToolpartSource.SiteName));
                ddChildColumn.Items.Clear();
                // The child-column choices come from the fields of the list currently selected in
                // the nested-list dropdown.
                foreach (SPField field in web.Lists[ddNestedList.SelectedValue].Fields)
                {
                    if (PriradorHelper.ShowField(field))
                        ddChildColumn.Items.Add(new ListItem(field.Title, field.InternalName));
                }
                web.Dispose();
                foreach (ListItem item in ddChildColumn.Items)
                {
                    item.Selected = NestedChildColumnName == item.Value;
                }
                // In SharePoint mode the available list box is refilled from the same nested list.
                BindAvailableColumns();
            }
            else
            {
                // Despite the name it calls, this fills the child-column dropdown and the
                // available list box from the selected table's columns.
                BindSqlParentColumns();
            }
        }

        private void BindParentColumns()
        {
            if (SourceType == GridDataSourceType.SharepointList)
            {
                var web = SPContext.Current.Site.OpenWeb(new Guid(ToolpartSource.SiteName));
                ddParentColumn.Items.Clear();
                // In SharePoint mode the parent-column choices come from the grid's own source
                // list, named in the source template.
                foreach (SPField field in web.Lists[ToolpartSource.ListName].Fields)
                {
                    if (PriradorHelper.ShowField(field))
                        ddParentColumn.Items.Add(new ListItem(field.Title, field.InternalName));
                }
                web.Dispose();
                foreach (ListItem item in ddParentColumn.Items)
                {
                    item.Selected = NestedParentColumnName == item.Value;
                }
            }
            else
            {
                // Despite the name it calls, this fills the parent-column dropdown, here from the
                // columns of the selected nested table.
                BindSqlChildColumns();
            }
        }

        private void btnUp_Click(object sender, EventArgs e)
        {
            if (lbVisibleColumns.Items.Count == 0)
                return;
            // Index 0, the top item, and -1, meaning no selection, are left in place. For example,
            // with index 2 selected, entries 2 and 1 swap.
            if (lbVisibleColumns.SelectedIndex > 0)
            {
                // Indexing the stored list by the list box's index relies on BindVisibleColumns
                // having listed the stored items in the same order.
                var tempItem = ListVisibleItems[lbVisibleColumns.SelectedIndex];
                ListVisibleItems[lbVisibleColumns.SelectedIndex] = ListVisibleItems[lbVisibleColumns.SelectedIndex - 1];
                ListVisibleItems[lbVisibleColumns.SelectedIndex - 1] = tempItem;
            }
            SaveColumnsOrder();
            BindVisibleColumns();
        }

        private void btnRight_Click(object sender, EventArgs e)
        {
            if (lbAvailableColumns.SelectedItem == null)
                return;
            // The new entry's order is the current count, so with three visible columns it gets
            // order 3 and lands last after sorting.
            ListVisibleItems.Add(new SerializableOrderedListItem(lbAvailableColumns.SelectedItem.Text,
                                                                 lbAvailableColumns.SelectedItem.Value,
                                                                 ListVisibleItems.Count));
            SaveColumnsOrder();
            BindVisibleColumns();
        }

        private void btnLeft_Click(object sender, EventArgs e)
        {
            SerializableOrderedListItem column = null;
            foreach (SerializableOrderedListItem item in ListVisibleItems)
            {
                // The first stored entry whose value equals the list box selection is the one
                // removed.
                if (item.ItemValue ==
                    lbVisibleColumns.SelectedValue)
                {
                    column = item;
                    break;
                }
            }
            ListVisibleItems.Remove(column);
            // Renumbers the remaining entries 0, 1, 2 and so on, closing the gap left by the
            // removal.
            for (var x = 0; x < ListVisibleItems.Count; x++)
            {
                ListVisibleItems[x].Order = x;
            }
            SaveColumnsOrder();
            BindVisibleColumns();
        }

        private void btnDown_Click(object sender, EventArgs e)
        {
            if (lbVisibleColumns.Items.Count == 0)
                return;
            // The last entry is not swapped. A SelectedIndex of -1 with items present is not
            // swapped either.
            if (lbVisibleColumns.SelectedIndex >= 0 && lbVisibleColumns.SelectedIndex < lbVisibleColumns.Items.Count - 1)
            {
                var tempItem = ListVisibleItems[lbVisibleColumns.SelectedIndex];
                ListVisibleItems[lbVisibleColumns.SelectedIndex] = ListVisibleItems[lbVisibleColumns.SelectedIndex + 1];
                ListVisibleItems[lbVisibleColumns.SelectedIndex + 1] = tempItem;
            }
            SaveColumnsOrder();
            BindVisibleColumns();
        }

        /// <summary>
        /// Copies every available column into the visible list in its current order, then empties
        /// the available box.
        /// </summary>
        private void btnAllRight_Click(object sender, EventArgs e)
        {
            foreach (ListItem item in lbAvailableColumns.Items)
            {
                ListVisibleItems.Add(new SerializableOrderedListItem(item.Text, item.Value,
                                                                     ListVisibleItems.Count));
            }
            lbAvailableColumns.Items.Clear();
            SaveColumnsOrder();
            BindVisibleColumns();
        }

        private void btnAllLeft_Click(object sender, EventArgs e)
        {
            lbVisibleColumns.Items.Clear();
            ListVisibleItems.Clear();
            // The available box is rebuilt from the source, so every column is offered again.
            BindAvailableColumns();
        }

        private void SaveColumnsOrder()
        {
            // Numbers entries by their current position, so the later Sort keeps any swap just
            // made. For example, after swapping positions 1 and 2, the items at those positions
            // get orders 1 and 2.
            int order = 0;
            foreach (var item in ListVisibleItems)
            {
                item.Order = order;
                order++;
            }
        }

        private void BindVisibleColumns()
        {
            lbVisibleColumns.Items.Clear();
            // Sorts by SerializableOrderedListItem's own comparison before listing, so the list
            // box and the stored list share one order.
            ListVisibleItems.Sort();
            var foundCount = 0;
            foreach (var item in ListVisibleItems)
            {
                lbVisibleColumns.Items.Add(new ListItem(item.ItemText, item.ItemValue));
                // Visible columns are removed from the available box; the lookup is by text, and
                // the removal matches an item with the same text and value.
                if (lbAvailableColumns.Items.FindByText(item.ItemText) != null)
                {
                    lbAvailableColumns.Items.Remove(new ListItem(item.ItemText, item.ItemValue));
                    foundCount++;
                }
            }
            if (foundCount == 0)
            {
                ListVisibleItems.Clear();
            }
        }

        private void BindAvailableColumns()
        {
            // Starts from an empty box, so columns removed earlier reappear.
            lbAvailableColumns.Items.Clear();
            if (SourceType == GridDataSourceType.SharepointList)
            {
                var web = SPContext.Current.Site.OpenWeb(new Guid(ToolpartSource.SiteName));
                SPList currentList = web.Lists[ddNestedList.SelectedValue];
                foreach (SPField field in currentList.Fields)
                {
                    if (PriradorHelper.ShowField(field))
                        lbAvailableColumns.Items.Add(new ListItem(field.Title, field.InternalName));
                }
                web.Dispose();
            }
            else
            {
                // In SQL mode the available columns are a copy of the child-column dropdown,
                // including its leading select prompt with an empty value.
                foreach (ListItem item in ddChildColumn.Items)
                {
                    lbAvailableColumns.Items.Add(item);
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Another control marks a change of data source type in the request context, which
            // discards the visible columns and forces a full rebind for the new source.
            if (PriradorHelper.GetFromContext("DataSourceTypeChanged") != null)
            {
                ListVisibleItems.Clear();
                lbVisibleColumns.Items.Clear();
                DataBindControls(true);
            }
            base.OnPreRender(e);
            // After the handlers have run, the controls' final values are written back into view
            // state for the next postback.
            NestedEnabled = cbEnabled.Checked;
            NestedListName = ddNestedList.SelectedValue;
            NestedChildColumnName = ddChildColumn.SelectedValue;
            NestedParentColumnName = ddParentColumn.SelectedValue;
            SaveColumnOrder();
        }

        private void SaveColumnOrder()
        {
            var columns = new List<SerializableOrderedListItem>();
            foreach (ListItem item in lbVisibleColumns.Items)
            {
                // Rebuilds the stored list from the list box, so the saved order is exactly what
                // is displayed; assigning it through the property also stores it in view state.
                columns.Add(new SerializableOrderedListItem(item.Text, item.Value, columns.Count - 1));
            }
            ListVisibleItems = columns;
        }

        #region SQL

        private void BindSqlChildColumns()
        {
            // Without a selected table there is nothing to query, and the parent dropdown keeps
            // its current items.
            if (!String.IsNullOrEmpty(ddNestedList.SelectedValue))
            {
                var connectionString = GetSqlConnectionString();
                ddParentColumn.Items.Clear();
                // A prompt with an empty value always comes first, so an unsaved parent column
                // matches nothing else.
                ddParentColumn.Items.Add(new ListItem(PriradorHelper.GetResourceString("nestedSelectParentColumn"),
                                                      string.Empty));
                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    var adapter = new SqlDataAdapter(
                        @"
                    SELECT [COLUMN_NAME], [DATA_TYPE]
                    FROM [INFORMATION_SCHEMA].[COLUMNS]
                    WHERE [TABLE_NAME] = @tableName", sqlConnection);
                    // The table name is passed as a parameter rather than inserted into the SQL
                    // text.
                    adapter.SelectCommand.Parameters.AddWithValue("@tableName", ddNestedList.SelectedValue);
                    var fillDataSet = new DataSet();
                    try
                    {
                        // Fill opens and closes the connection itself; if it fails, the message is
                        // shown in the error label and the dropdown keeps only the prompt.
                        adapter.Fill(fillDataSet);
                        foreach (DataRow row in fillDataSet.Tables[0].Rows)
                        {
                            ddParentColumn.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(),
                                                                  row["COLUMN_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        lblError.Text = ex.Message;
                    }
                    sqlConnection.Close();
                }
                // Restores the saved parent column by value; if it is empty or unknown, nothing is
                // marked selected.
                foreach (ListItem item in ddParentColumn.Items)
                {
                    item.Selected = item.Value == NestedParentColumnName;
                }
            }
        }

        private void BindSqlParentColumns()
        {
            // Cleared before the guard, so the available box ends up empty whenever server,
            // database or table is missing.
            lbAvailableColumns.Items.Clear();
            // Connection details and a selected table are all required before the database is
            // queried.
            if (!String.IsNullOrEmpty(ToolpartSource.SqlServerName) &&
                !String.IsNullOrEmpty(ToolpartSource.SqlDatabaseName) &&
                !String.IsNullOrEmpty(ddNestedList.SelectedValue))
            {
                var connectionString = GetSqlConnectionString();
                ddChildColumn.Items.Clear();
                ddChildColumn.Items.Add(new ListItem(PriradorHelper.GetResourceString("nestedSelectChildColumn"),
                                                     string.Empty));
                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    var adapter = new SqlDataAdapter(
                        @"
                    SELECT [COLUMN_NAME], [DATA_TYPE]
                    FROM [INFORMATION_SCHEMA].[COLUMNS]
                    WHERE [TABLE_NAME] = @tableName", sqlConnection);
                    adapter.SelectCommand.Parameters.AddWithValue("@tableName", ddNestedList.SelectedValue);
                    var fillDataSet = new DataSet();
                    try
                    {
                        adapter.Fill(fillDataSet);
                        // Each column name becomes both an available display column and a child
                        // join choice.
                        foreach (DataRow row in fillDataSet.Tables[0].Rows)
                        {
                            lbAvailableColumns.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(),
                                                                      row["COLUMN_NAME"].ToString()));
                            ddChildColumn.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(),
                                                                 row["COLUMN_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        lblError.Text = ex.Message;
                    }
                    sqlConnection.Close();
                }
                foreach (ListItem item in ddChildColumn.Items)
                {
                    item.Selected = item.Value == NestedChildColumnName;
                }
            }
            else
            {
                // With incomplete details both join dropdowns are emptied, without even the prompt
                // items.
                ddChildColumn.Items.Clear();
                ddParentColumn.Items.Clear();
            }
        }

        private void BindSqlTables()
        {
            ddNestedList.Items.Clear();
            // The prompt with an empty value is added first, so with no server or database
            // configured it is the only choice.
            ddNestedList.Items.Add(new ListItem(PriradorHelper.GetResourceString("sqlSelectTable"), string.Empty));
            if (!String.IsNullOrEmpty(ToolpartSource.SqlServerName) &&
                !String.IsNullOrEmpty(ToolpartSource.SqlDatabaseName))
            {
                var connectionString = GetSqlConnectionString();
                using (var sqlConnection = new SqlConnection(connectionString))
                {
                    var adapter = new SqlDataAdapter(
                        @"
                    SELECT [TABLE_NAME]
                    FROM [INFORMATION_SCHEMA].[TABLES]
                    WHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'
                    ORDER BY [TABLE_NAME]", sqlConnection);
                    var fillDataSet = new DataSet();
                    try
                    {
                        adapter.Fill(fillDataSet);
                        foreach (DataRow row in fillDataSet.Tables[0].Rows)
                        {
                            ddNestedList.Items.Add(new ListItem(row["TABLE_NAME"].ToString(), row["TABLE_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        lblError.Text = ex.Message;
                    }
                    sqlConnection.Close();
                }
            }
        }

        private string GetSqlConnectionString()
        {
            string connectionString = string.Empty;
            var databaseName = ToolpartSource.SqlDatabaseName;
            // Windows authentication uses the process identity through integrated security;
            // otherwise the SQL login from the source template is placed in the connection string.
            if (ToolpartSource.SqlWindowsAuthentication)
            {
                // The connection string builder quotes the server, database and credential values,
                // so special characters in them do not break the string.
                connectionString = new SqlConnectionStringBuilder { DataSource = ToolpartSource.SqlServerName,
                                                 InitialCatalog = databaseName, IntegratedSecurity = true }.ConnectionString;
            }
            else
            {
                connectionString = new SqlConnectionStringBuilder { DataSource = ToolpartSource.SqlServerName,
                                                 InitialCatalog = databaseName, UserID = ToolpartSource.SqlUserName,
                                                 Password = ToolpartSource.SqlPassword }.ConnectionString;
            }
            return connectionString;
        }
        #endregion SQL

    }
}
