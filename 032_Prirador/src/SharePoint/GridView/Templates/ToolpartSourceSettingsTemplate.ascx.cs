/*
 * Lets an editor choose where a grid web part gets its data: a SharePoint list on a chosen site,
 * or a table or view on a SQL Server. It also lets them pick which columns are visible and in what
 * order. Settings live in view-state properties across postbacks. On the first load they are
 * copied in from the owning GridWebPart and from web metadata, and OnPreRender copies the
 * controls' current values back into those properties. CreateChildControls must run first, since
 * it fetches gridWebPart from the parent control and wires every event handler. The SPSite and
 * SPWeb opened for the chosen site are kept in fields until OnUnload disposes them.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Globalization;

namespace Prirador.SharePoint.GridView.Templates
{
    /// <summary>
    /// Summary description for ToolpartSourceSettingsTemplate.
    /// </summary>
    public class ToolpartSourceSettingsTemplate : UserControl
    {
        #region Variables

        /// <summary>
        /// On the first load this list holds two items, SharepointList and then SQLTable, and their
        /// values are the enum names; SetSelectedValue depends on that order.
        /// </summary>
        protected RadioButtonList rblList;

        protected UpdatePanel upToolpart;

        /// <summary>
        /// divSharepoint and divSql are shown one at a time, according to DataSourceType.
        /// </summary>
        protected HtmlGenericControl divSharepoint;

        protected HtmlGenericControl divSql;

        protected DropDownList ddSite;

        protected DropDownList ddSelectList;

        protected TextBox tbServerName;

        protected CheckBox cbWinAuth;

        protected TextBox tbSqlUsername;

        protected TextBox tbPass;

        protected Button btnConnect;

        protected DropDownList ddSqlTables;

        protected DropDownList ddSqlDatabase;

        protected Label lblError;

        /// <summary>
        /// Columns of the current source that are not yet visible; BindingVisibleColumns removes
        /// every visible column from this box.
        /// </summary>
        protected ListBox lbAvailableColumns;

        /// <summary>
        /// Mirrors ListVisibleItems in its sorted order; the up and down handlers use this box's
        /// SelectedIndex as an index into ListVisibleItems.
        /// </summary>
        protected ListBox lbVisibleColumns;

        protected Button btnAllRight;

        protected Button btnRight;

        protected Button btnLeft;

        protected Button btnAllLeft;

        protected Button btnUp;

        protected Button btnDown;

        protected CheckBox cbOpenLinkInNewWindow1;

        /// <summary>
        /// Rebuilt from the visible columns each time they are bound, so a column can only be
        /// ordered by while it is visible.
        /// </summary>
        protected DropDownList ddlOrderBy;

        protected DropDownList ddlPaging;

        protected DropDownList ddlSort;

        /// <summary>
        /// Used as the prefix of the web metadata keys that hold the default paging, sort and
        /// order-by values.
        /// </summary>
        private string webPartID;
        /// <summary>
        /// Set in CreateChildControls from the parent ToolpartSourceSettings and null before then;
        /// it supplies the saved configuration on the first load.
        /// </summary>
        protected GridWebPart gridWebPart;
        /// <summary>
        /// Looked up from m_spListCollection, which belongs to m_spWeb, so it must not be used
        /// after ReleaseListWeb has disposed that web.
        /// </summary>
        private SPList m_spList;
        private SPListCollection m_spListCollection;
        /// <summary>
        /// Opened under elevated privileges in GetSPListCollection and disposed in ReleaseListWeb,
        /// either before a new one is opened or at unload.
        /// </summary>
        private SPSite m_spSite;
        private SPWeb m_spWeb;
        #endregion

        #region Properties

        public string WebPartId
        {
            get
            {
                return webPartID;
            }

            set
            {
                webPartID = value;
            }
        }

        /// <summary>
        /// Read only on the first load, when it is copied into cbOpenLinkInNewWindow1; it is not
        /// kept in view state.
        /// </summary>
        private bool isBlank = false;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is blank.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is blank; otherwise, <c>false</c>.
        /// </value>
        public bool IsBlank
        {
            get
            {
                return isBlank;
            }

            set
            {
                isBlank = value;
            }
        }

        /// <summary>
        /// Gets the is blank.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance is blank; otherwise, <c>false</c>.
        /// </returns>
        public bool GetIsBlank()
        {
            // Reads the check box, not the isBlank field, so once the user toggles the box this
            // can differ from IsBlank.
            return cbOpenLinkInNewWindow1.Checked;
        }

        public string DefaultPaging
        {
            get
            {
                // DefaultPaging, DefaultOrderBy and DefaultAscending all return an empty string
                // when their drop-down has no selected value.
                if (!string.IsNullOrEmpty(this.ddlPaging.SelectedValue))
                {
                    return this.ddlPaging.SelectedValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string DefaultOrderBy
        {
            get
            {
                if (!string.IsNullOrEmpty(this.ddlOrderBy.SelectedValue))
                {
                    return this.ddlOrderBy.SelectedValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string DefaultAscending
        {
            get
            {
                if (!string.IsNullOrEmpty(this.ddlSort.SelectedValue))
                {
                    return this.ddlSort.SelectedValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public bool IsFirstLoad
        {
            get
            {
                // Missing in view state means no request has finished the first-load branch of
                // InitializeControlsEvents yet; that branch stores false at its end.
                if (ViewState["_IsFirstLoad"] == null)
                {
                    return true;
                }

                // The stored bool goes through its string form, "True" or "False", before
                // Convert.ToBoolean parses it.
                return Convert.ToBoolean(Convert.ToString(ViewState["_IsFirstLoad"], CultureInfo.InvariantCulture));
            }

            set
            {
                ViewState["_IsFirstLoad"] = value;
            }
        }
        
        private List<SerializableOrderedListItem> listVisibleItems = null;

        public List<SerializableOrderedListItem> ListVisibleItems
        {
            get
            {
                // set ViewState value to listVisibleItems var;
                // this is needed because after Toolpart is refreshed
                // this value must be preserved
                if (ViewState["_listVisibleItems"] != null)
                {
                    // During one request, ViewState returns the same list instance, so Add and
                    // Clear on the returned list change the stored value in place.
                    listVisibleItems = (List<SerializableOrderedListItem>)ViewState["_listVisibleItems"];
                }

                // listVisibleItems was not created before, so
                // just create it now
                if (listVisibleItems == null)
                {
                    listVisibleItems = new List<SerializableOrderedListItem>();
                }

                // return listVisibleItems
                return listVisibleItems;
            }

            set
            {
                // set ViewState value
                // saves this value to maintain it after Toolpart is refreshed
                listVisibleItems = value;
                ViewState["_listVisibleItems"] = value;
            }
        }

        public GridDataSourceType DataSourceType
        {
            get
            {
                if (ViewState["_DataSourceType"] == null)
                {
                    return GridDataSourceType.SharepointList;
                }

                // Parsing the string form works whether the stored value is the enum or its name.
                return (GridDataSourceType)Enum.Parse(typeof(GridDataSourceType), ViewState["_DataSourceType"].ToString());
            }

            set
            {
                ViewState["_DataSourceType"] = value;
            }
        }

        public string ListName
        {
            get
            {
                if (ViewState["_ListName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["_ListName"].ToString();
            }

            set
            {
                ViewState["_ListName"] = value;
            }
        }

        public string SiteName
        {
            get
            {
                if (ViewState["_SiteName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["_SiteName"].ToString();
            }

            set
            {
                ViewState["_SiteName"] = value;
            }
        }

        public string SqlServerName
        {
            get
            {
                if (ViewState["SqlServerName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["SqlServerName"].ToString();
            }

            set
            {
                ViewState["SqlServerName"] = value;
            }
        }

        public string SqlDatabaseName
        {
            get
            {
                if (ViewState["SqlDatabaseName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["SqlDatabaseName"].ToString();
            }

            set
            {
                ViewState["SqlDatabaseName"] = value;
            }
        }

        public bool SqlWindowsAuthentication
        {
            get
            {
                if (ViewState["WindowsAuthentication"] == null)
                {
                    return false;
                }

                return Convert.ToBoolean(Convert.ToString(ViewState["WindowsAuthentication"], CultureInfo.InvariantCulture));
            }

            set
            {
                ViewState["WindowsAuthentication"] = value;
            }
        }

        public string SqlUserName
        {
            get
            {
                if (ViewState["SqlUserName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["SqlUserName"].ToString();
            }

            set
            {
                ViewState["SqlUserName"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the SQL password. It is not written into the page: it is held in the server's cache,
        /// under a key kept in the view state, for 30 minutes after the last postback; when none is held, the
        /// web part's stored password stands.
        /// </summary>
        public string SqlPassword
        {
            get
            {
                // Falls back when no key has been created yet, or when the cache entry has expired
                // or been evicted.
                if (ViewState["SqlPasswordKey"] == null || HttpRuntime.Cache[ViewState["SqlPasswordKey"].ToString()] == null)
                {
                    return this.gridWebPart == null ? string.Empty : this.gridWebPart.SqlPassword ?? string.Empty;
                }

                return HttpRuntime.Cache[ViewState["SqlPasswordKey"].ToString()].ToString();
            }

            set
            {
                if (ViewState["SqlPasswordKey"] == null)
                {
                    // The key is created once and then travels in view state, so later sets
                    // overwrite the same cache entry.
                    ViewState["SqlPasswordKey"] = Guid.NewGuid().ToString();
                }

                // A null value is stored as an empty string; the 30-minute span is a sliding
                // expiration with no absolute limit.
                HttpRuntime.Cache.Insert(ViewState["SqlPasswordKey"].ToString(), value ?? string.Empty, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
            }
        }

        public string SqlTableName
        {
            get
            {
                if (ViewState["SqlTableName"] == null)
                {
                    return string.Empty;
                }

                return ViewState["SqlTableName"].ToString();
            }

            set
            {
                ViewState["SqlTableName"] = value;
            }
        }
        #endregion

        protected override void CreateChildControls()
        {
            // Registers this instance under its own type so other controls in the same request can
            // find it; a second instance on the page would replace the first.
            this.Page.Items[typeof(ToolpartSourceSettingsTemplate)] = this;

            // The parent must be a ToolpartSourceSettings, or this cast throws an
            // InvalidCastException.
            this.gridWebPart = (GridWebPart)((ToolpartSourceSettings)this.Parent).gridWebPart;
            // Handlers are attached here, before postback events are raised, so button and
            // drop-down events reach this control.
            this.InitializeControlsEvents();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Runs after every postback handler, so these values are the final choices of this
            // request and are what the next request and the owner read.
            this.ListName = this.ddSelectList.SelectedValue;
            this.SiteName = this.ddSite.SelectedValue;
            this.SqlDatabaseName = this.ddSqlDatabase.SelectedValue;
            // An empty password box keeps the password already held; otherwise a box posted back
            // empty would wipe it.
            if (!string.IsNullOrEmpty(this.tbPass.Text))
            {
                this.SqlPassword = this.tbPass.Text;
            }

            this.SqlServerName = this.tbServerName.Text;
            this.SqlTableName = this.ddSqlTables.SelectedValue;
            this.SqlUserName = this.tbSqlUsername.Text;
            this.SqlWindowsAuthentication = this.cbWinAuth.Checked;

            // rblList must have a selected item whose value is an enum name; an empty selection
            // makes Enum.Parse throw.
            this.DataSourceType = (GridDataSourceType)Enum.Parse(typeof(GridDataSourceType), this.rblList.SelectedValue);

            // Rebuilds ListVisibleItems from lbVisibleColumns, so the visible box's order is what
            // is kept.
            this.AssociateVisibleItems();

            this.tbPass.Text = this.SqlPassword;
        }

        protected override void OnUnload(EventArgs e)
        {
            // Disposes the web and site opened for the list collection before the control leaves
            // the page.
            this.ReleaseListWeb();
            base.OnUnload(e);
        }

        /// <summary>
        /// Sets the selected value.
        /// </summary>
        private void SetSelectedValue()
        {
            // Index 0 is SharepointList and index 1 is SQLTable, in the order the items were added
            // on the first load.
            if (this.gridWebPart.DataSourceType == GridDataSourceType.SharepointList)
            {
                this.rblList.SelectedIndex = 0;
            }
            else
            {
                this.rblList.SelectedIndex = 1;
            }

            // Both drop-downs are matched by value: web ID strings for sites and the bound list
            // values for lists.
            foreach (ListItem item in this.ddSite.Items)
            {
                item.Selected = item.Value == this.gridWebPart.SiteName;
            }

            foreach (ListItem item in this.ddSelectList.Items)
            {
                item.Selected = item.Value == this.gridWebPart.ListName;
            }

            // These view-state properties were seeded from the web part just before, on the first
            // load, which is the only time this method is called.
            this.tbServerName.Text = this.SqlServerName;
            this.tbSqlUsername.Text = this.SqlUserName;
            this.tbPass.Text = this.SqlPassword;
            this.cbWinAuth.Checked = this.SqlWindowsAuthentication;
            // With Windows authentication, the user name and password are not used by
            // CreateConnection, so their boxes are disabled.
            this.tbSqlUsername.Enabled = !this.cbWinAuth.Checked;
            this.tbPass.Enabled = !this.cbWinAuth.Checked;

            // The order matters: ShowTables needs the database selected by ShowDatabases, and
            // ShowSqlColumns needs the table selected by ShowTables.
            this.ShowDatabases();
            this.ShowTables();
            this.ShowSqlColumns();
        }

        private void InitializeTemplate()
        {
            this.cbWinAuth.Text = PriradorHelper.GetResourceString("sqlWinAuth");
            this.btnConnect.Text = PriradorHelper.GetResourceString("sqlConnect");
        }

        private void RegisterScripts()
        {
            // body
            string script = string.Empty;
            // Calls appendHandlers one second after load, and exposes the postback calls for
            // btnRight and btnLeft as globals, so client script can move columns as if the buttons
            // had been clicked.
            script = "window.setTimeout(function() { appendHandlers(); }, 1000);";
            script += string.Format("var _moveRight = \"{0}\";", Page.ClientScript.GetPostBackEventReference(this.btnRight, string.Empty));
            script += string.Format("var _moveLeft = \"{0}\";", Page.ClientScript.GetPostBackEventReference(this.btnLeft, string.Empty));

            // A fresh GUID key is used each time, so ASP.NET never treats this script or the
            // include below as already registered.
            ScriptManager.RegisterStartupScript(this.Page, this.GetType(), Guid.NewGuid().ToString("N"), script, true);

            ScriptManager.RegisterClientScriptInclude(this.Page, this.GetType(), Guid.NewGuid().ToString("N"), Page.ResolveClientUrl("~/_layouts/Prirador.SharePoint.GridView/virtobox.js"));
        }

        private void InitializeControlsEvents()
        {
            this.RegisterScripts();

            // First-load branch: seeds every setting from web metadata and the web part; later
            // postbacks take their settings from view state instead.
            if (this.IsFirstLoad)
            {
                this.cbOpenLinkInNewWindow1.Checked = this.IsBlank;

                // Select Paging from web metadata
                string selectedPaging = WebMetadataHelper.GetMetaValue(SPContext.Current.Web, this.WebPartId + "Default");
                // Paging is matched by display text and sort by value; when no item matches, the
                // drop-down keeps its current selection.
                ListItem ahemPaging = this.ddlPaging.Items.FindByText(selectedPaging);
                if (ahemPaging != null)
                {
                    this.ddlPaging.ClearSelection();
                    ahemPaging.Selected = true;
                }

                // Select Sort from web metadata
                string selectedSort = WebMetadataHelper.GetMetaValue(SPContext.Current.Web, this.WebPartId + "DefaultSort");
                ahemPaging = this.ddlSort.Items.FindByValue(selectedSort);
                if (ahemPaging != null)
                {
                    this.ddlSort.ClearSelection();
                    ahemPaging.Selected = true;
                }

                // Load all configure value when open editpart page
                this.SiteName = this.gridWebPart.SiteName;
                this.ListName = this.gridWebPart.ListName;
                this.ListVisibleItems = this.gridWebPart.VisibleFields;

                this.DataSourceType = this.gridWebPart.DataSourceType;
                this.SqlDatabaseName = this.gridWebPart.SqlDatabaseName;
                // Goes through the SqlPassword setter, so the saved password is put in the cache
                // under this control's key.
                this.SqlPassword = this.gridWebPart.SqlPassword;
                this.SqlServerName = this.gridWebPart.SqlServerName;
                this.SqlUserName = this.gridWebPart.SqlUserName;
                this.SqlTableName = this.gridWebPart.SqlTableName;
                this.SqlWindowsAuthentication = this.gridWebPart.SqlWindowsAuthentication;

                // Any items from markup are replaced; each value is an enum name so OnPreRender
                // and RblListSelectedIndexChanged can parse it.
                this.rblList.Items.Clear();
                this.rblList.Items.Add(new ListItem(PriradorHelper.GetResourceString("SharepointList"), GridDataSourceType.SharepointList.ToString()));
                this.rblList.Items.Add(new ListItem(PriradorHelper.GetResourceString("SQLServer"), GridDataSourceType.SQLTable.ToString()));

                // select the right radio button
                foreach (ListItem item in this.rblList.Items)
                {
                    item.Selected = item.Value == this.gridWebPart.DataSourceType.ToString();
                }
            }

            // register events
            this.rblList.SelectedIndexChanged += new EventHandler(this.RblListSelectedIndexChanged);

            // Uses the web part's saved type here; lines further down override this with the
            // view-state DataSourceType, which can differ after the user switches.
            this.divSharepoint.Visible = this.gridWebPart.DataSourceType == GridDataSourceType.SharepointList;
            this.divSql.Visible = this.gridWebPart.DataSourceType == GridDataSourceType.SQLTable;

            this.ddSite.SelectedIndexChanged += new EventHandler(this.DdSiteSelectedIndexChanged);
            this.ddSelectList.SelectedIndexChanged += new EventHandler(this.DdSelectListSelectedIndexChanged);

            this.btnAllLeft.Click += new EventHandler(this.BtnAllLeftClick);
            this.btnAllRight.Click += new EventHandler(this.BtnAllRightClick);
            this.btnLeft.Click += new EventHandler(this.BtnLeftClick);
            this.btnRight.Click += new EventHandler(this.BtnRightClick);
            this.btnDown.Click += new EventHandler(this.BtnDownClick);
            this.btnUp.Click += new EventHandler(this.BtnUpClick);
            this.btnConnect.Click += new EventHandler(this.BtnConnectClick);
            this.cbWinAuth.CheckedChanged += new EventHandler(this.CbWinAuthCheckedChanged);
            this.ddSqlDatabase.SelectedIndexChanged += new EventHandler(this.DdSqlDatabaseSelectedIndexChanged);
            this.ddSqlTables.SelectedIndexChanged += new EventHandler(this.DdSqlTablesSelectedIndexChanged);

            // configuring SPGrid Control To="SharePoint List"
            this.LoadSiteCollection();

            // bind ddSelectList datasource
            // processed after configuring SPSite value
            // bind the first list in the dropdownlist
            this.BindingListCollection(false);

            this.BindingAvailableColumns(this.m_spList);

            // When load toolpart the first time
            // Bind value to all control in toolpart....
            if (this.IsFirstLoad)
            {
                // Loads every shown field of m_spList, then BindingVisibleColumns removes the
                // visible ones, so each column ends up in only one box.
                this.BindAvailableColumns(true);

                this.BindingVisibleColumns();

                // Select Order BY
                string selectedValue = WebMetadataHelper.GetMetaValue(SPContext.Current.Web, this.WebPartId + "DefaultfieldN");
                // The key ends in "DefaultfieldN"; the order-by value is matched by value against
                // the visible columns just bound.
                ListItem item = this.ddlOrderBy.Items.FindByValue(selectedValue);
                if (item != null)
                {
                    this.ddlOrderBy.ClearSelection();
                    item.Selected = true;
                }

                // From here on, postbacks skip both first-load branches.
                this.IsFirstLoad = false;
            }

            // Visibility follows the type held in view state, which RblListSelectedIndexChanged
            // may have changed.
            this.divSharepoint.Visible = this.DataSourceType == GridDataSourceType.SharepointList;
            this.divSql.Visible = this.DataSourceType == GridDataSourceType.SQLTable;

            this.InitializeTemplate();

            // Refills the password box from the held password, since it may have posted back
            // empty.
            this.tbPass.Text = this.SqlPassword;
        }

        /// <summary>
        /// Appends the chosen column with Order equal to the current count; for example, with three
        /// visible columns the new one gets Order 3 and sorts last.
        /// </summary>
        private void BtnRightClick(object sender, EventArgs e)
        {
            // add field to gridview
            if (this.lbAvailableColumns.SelectedItem == null)
            {
                return;
            }

            ListItem listitem = new ListItem(this.lbAvailableColumns.SelectedItem.Text, this.lbAvailableColumns.SelectedItem.Value);

            listitem.Selected = false;

            this.ListVisibleItems.Add(
                new SerializableOrderedListItem(listitem.Text, listitem.Value, ListVisibleItems.Count));

            // Reloads the available box in full and then rebinds the visible one, which removes
            // the moved column from the available box.
            this.BindAvailableColumns(true);
            this.UpdateOrderOfItems();
            this.BindingVisibleColumns();
        }

        private void BtnLeftClick(object sender, EventArgs e)
        {
            // Finds the first visible item whose value matches the selection; if none matches,
            // Remove(null) returns false and the list is unchanged.
            SerializableOrderedListItem itemToBeRemoved = null;

            // get the item that will be moved
            foreach (SerializableOrderedListItem item in this.ListVisibleItems)
            {
                if (item.ItemValue == this.lbVisibleColumns.SelectedValue)
                {
                    itemToBeRemoved = item;
                    break;
                }
            }

            // remove the item from ListVisibleItems
            this.ListVisibleItems.Remove(itemToBeRemoved);

            // update list order for list items
            for (int i = 0; i < this.ListVisibleItems.Count; i++)
            {
                this.ListVisibleItems[i].Order = i;
            }

            this.BindAvailableColumns(true);
            this.UpdateOrderOfItems();
            this.BindingVisibleColumns();
        }

        private void BtnUpClick(object sender, EventArgs e)
        {
            if (this.lbVisibleColumns.Items.Count == 0)
            {
                return;
            }

            // Index -1 (no selection) and index 0 (already first) leave the list as it is.
            // Otherwise it swaps with the item above; for example, with A, B, C and index 2
            // selected, the list becomes A, C, B.
            if (this.lbVisibleColumns.SelectedIndex > 0)
            {
                SerializableOrderedListItem temp = this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex];
                this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex] = this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex - 1];
                this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex - 1] = temp;
            }

            // Renumbering makes each Order match the new position, so the sort in
            // BindingVisibleColumns keeps the swap.
            this.UpdateOrderOfItems();

            this.BindingVisibleColumns();
        }

        private void BtnDownClick(object sender, EventArgs e)
        {
            if (this.lbVisibleColumns.Items.Count == 0)
            {
                return;
            }

            // Only a selected item that is not the last is swapped with the one below it.
            if (this.lbVisibleColumns.SelectedIndex >= 0 && this.lbVisibleColumns.SelectedIndex < this.lbVisibleColumns.Items.Count - 1)
            {
                SerializableOrderedListItem temp = this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex];
                this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex] = this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex + 1];
                this.ListVisibleItems[this.lbVisibleColumns.SelectedIndex + 1] = temp;
            }

            this.UpdateOrderOfItems();

            this.BindingVisibleColumns();
        }

        private void BtnAllRightClick(object sender, EventArgs e)
        {
            // add all field to visible fields in gridview
            foreach (ListItem item in this.lbAvailableColumns.Items)
            {
                // Appends the available columns in their box order, numbering them on from the
                // current count.
                this.ListVisibleItems.Add(
                    new SerializableOrderedListItem(item.Text, item.Value, this.ListVisibleItems.Count));
            }

            // Every available column is now visible, so the box is emptied directly instead of
            // being rebuilt.
            this.lbAvailableColumns.Items.Clear();

            this.UpdateOrderOfItems();

            this.BindingVisibleColumns();
        }

        private void BtnAllLeftClick(object sender, EventArgs e)
        {
            // Clears every visible column, and the order-by choices with them, then reloads all
            // fields of the current source into the available box.
            this.lbVisibleColumns.Items.Clear();
            this.ddlOrderBy.Items.Clear();
            this.ListVisibleItems.Clear();
            this.BindAvailableColumns(true);
        }

        private void ClearViewState() 
        {
            this.ListVisibleItems.Clear();
        }
        
        /// <summary>
        /// A new site invalidates the list choice and its columns, so visible columns are dropped
        /// and the list drop-down is rebound for the new site.
        /// </summary>
        private void DdSiteSelectedIndexChanged(object sender, EventArgs e)
        {
            ListVisibleItems.Clear();
            this.lbVisibleColumns.Items.Clear();
            this.BindingListCollection(true);
            this.ClearViewState();
        }

        private void LoadSiteCollection()
        {
            if (this.ddSite.Items.Count == 0)
            {
                this.ddSite.DataSource = this.GetSiteCollection().DefaultView;
                this.ddSite.DataBind();

                foreach (ListItem item in this.ddSite.Items)
                {
                    item.Selected = item.Value == this.SiteName;
                }
            }
        }

        /// <summary>
        /// Builds an ID/Name table of the webs in the current site collection that the current user
        /// can view list items in; ID is the web's GUID string.
        /// </summary>
        private DataTable GetSiteCollection()
        {
            DataTable s = new DataTable();
            s.Columns.Add(new DataColumn("ID", typeof(string)));
            s.Columns.Add(new DataColumn("Name", typeof(string)));
            
            // A new SPSite opened by ID inside the elevated delegate runs as the elevated account,
            // whereas SPContext.Current.Site keeps the caller's identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPSite osite = SPContext.Current.Site;
                using (SPSite site = new SPSite(osite.ID))
                {
                    foreach (SPWeb web in site.AllWebs)
                    {
                        // The check uses the real user's login, so webs that user cannot read are
                        // left out even though the enumeration is elevated.
                        if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                        {
                            DataRow r;
                            r = s.NewRow();
                            r["ID"] = web.ID.ToString();
                            // A web with an empty name and no parent is the root web; it gets a
                            // resource label instead of a blank entry.
                            r["Name"] = string.IsNullOrEmpty(web.Name) && web.ParentWeb == null ? PriradorHelper.GetResourceString("DataToolPart_HomeWebSite") : web.Name;
                            s.Rows.Add(r);
                        }

                        // Each web from AllWebs is a new object and is disposed here whether or
                        // not it was added.
                        web.Dispose();
                    }
                }
            });
            
            return s;
        }
        
        private void DdSelectListSelectedIndexChanged(object sender, EventArgs e)
        {
            // Puts a flag in the request context that the list changed.
            PriradorHelper.AddToContext("DataSourceListChanged", "1");

            this.ListVisibleItems.Clear();
            this.lbVisibleColumns.Items.Clear();
            this.ClearViewState();

            // The string indexer of SPListCollection looks a list up by title.
            this.m_spList = this.m_spListCollection[this.ddSelectList.SelectedValue];

            this.BindAvailableColumns(true);
        }

        private void BindingListCollection(bool forceRebind)
        {
            // Reopens the web for the selected site on every call, disposing whatever was opened
            // before.
            this.m_spListCollection = this.GetSPListCollection(this.ddSite.SelectedValue);

            // The drop-down is rebound only when it is empty or when the caller forces it, as a
            // site change does; otherwise its entries are kept.
            if (this.ddSelectList.Items.Count == 0 || forceRebind)
            {
                this.ddSelectList.DataSource = this.m_spListCollection;
                this.ddSelectList.DataBind();
            }

            foreach (ListItem item in this.ddSelectList.Items)
            {
                item.Selected = this.ListName == item.Value;
            }

            if (this.IsFirstLoad)
            {
                this.SetSelectedValue();
            }

            // When the web could not be opened or the user lacks rights, the collection is null
            // and so is m_spList, which leaves the available SharePoint columns empty.
            this.m_spList = this.m_spListCollection == null ? null : this.m_spListCollection[this.ddSelectList.SelectedValue];
        }

        private SPListCollection GetSPListCollection(string siteGUID)
        {
            try
            {
                SPListCollection collection = null;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Disposes the previous web and site first so that repeated calls in one
                    // request do not leave them open.
                    this.ReleaseListWeb();
                    SPSite osite = SPContext.Current.Site;
                    this.m_spSite = new SPSite(osite.ID);
                    // An empty or malformed site ID makes the Guid constructor throw; the catch
                    // below shows the message and the method returns null.
                    this.m_spWeb = this.m_spSite.OpenWeb(new Guid(siteGUID));
                    // Without ViewListItems the collection stays null, though the opened web and
                    // site remain in the fields until released.
                    if (this.m_spWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                    {
                        collection = this.m_spWeb.Lists;
                    }
                });
                return collection;
            }
            catch (Exception ex)
            {
                this.lblError.Text = ex.Message;
            }

            return null;
        }

        private void ReleaseListWeb()
        {
            // The web is disposed before its site, and both fields are nulled so a second call
            // does nothing.
            if (this.m_spWeb != null)
            {
                this.m_spWeb.Dispose();
                this.m_spWeb = null;
            }

            if (this.m_spSite != null)
            {
                this.m_spSite.Dispose();
                this.m_spSite = null;
            }
        }
        
        private void UpdateColumnSelection(object sender, EventArgs e)
        {
            this.BindAvailableColumns(true);
            this.ClearViewState();
        }

        private void BindingAvailableColumns(SPList list)
        {
        }
        
        private void RblListSelectedIndexChanged(object sender, EventArgs e)
        {
            PriradorHelper.AddToContext("DataSourceTypeChanged", "1");

            this.DataSourceType = (GridDataSourceType)Enum.Parse(typeof(GridDataSourceType), this.rblList.SelectedValue);
            this.divSharepoint.Visible = this.DataSourceType == GridDataSourceType.SharepointList;
            this.divSql.Visible = this.DataSourceType == GridDataSourceType.SQLTable;
            this.lbAvailableColumns.Items.Clear();
            this.lbVisibleColumns.Items.Clear();
            this.ListVisibleItems.Clear();

            if (this.DataSourceType == GridDataSourceType.SharepointList)
            {
                this.BindAvailableColumns(true);
            }
            else
            {
                this.ShowSqlColumns();
            }
            
            this.BindingVisibleColumns();
        }

        /// <summary>
        /// Binds the available columns.
        /// </summary>
        /// <param name="forceToReload">if set to <c>true</c> [force to reload].</param>
        private void BindAvailableColumns(bool forceToReload)
        {
            // For SharePoint the available box is reloaded only when forced or empty; the SQL
            // branch always reloads columns from the server.
            if (this.DataSourceType == GridDataSourceType.SharepointList)
            {
                if (forceToReload || this.lbAvailableColumns.Items.Count == 0)
                {
                    this.lbAvailableColumns.Items.Clear();
                    if (this.m_spList == null)
                    {
                        return;
                    }

                    foreach (SPField field in this.m_spList.Fields)
                    {
                        // Only fields that PriradorHelper.ShowField accepts are offered; each
                        // shows its title and carries its internal name as its value.
                        if (PriradorHelper.ShowField(field))
                        {
                            this.lbAvailableColumns.Items.Add(new ListItem(field.Title, field.InternalName));
                        }
                    }
                }
            }
            else
            {
                this.ShowSqlColumns();
            }
        }

        /// <summary>
        /// Sets each item's Order to its list position, such as 0, 1, 2 for three items.
        /// </summary>
        private void UpdateOrderOfItems()
        {
            int index = 0;

            foreach (SerializableOrderedListItem item in this.ListVisibleItems)
            {
                item.Order = index;
                index++;
            }
        }

        private void BindingVisibleColumns()
        {
            this.lbVisibleColumns.Items.Clear();
            this.ddlOrderBy.Items.Clear();

            // Sorts with the item type's own comparison, so the list order matches the Order
            // values set before this call.
            this.ListVisibleItems.Sort();

            int count = 0;

            foreach (SerializableOrderedListItem item in this.ListVisibleItems)
            {
                this.lbVisibleColumns.Items.Add(new ListItem(item.ItemText, item.ItemValue));

                this.ddlOrderBy.Items.Add(new ListItem(item.ItemText, item.ItemValue));

                // The available box's copy of each visible column is removed, matched by text and
                // value, and count tallies how many were found there.
                if (this.lbAvailableColumns.Items.FindByText(item.ItemText) != null)
                {
                    this.lbAvailableColumns.Items.Remove(new ListItem(item.ItemText, item.ItemValue));
                    count++;
                }
            }

            // When none of the visible items was found in the available box, ListVisibleItems is
            // emptied; the two boxes filled above keep their entries, and OnPreRender rebuilds the
            // list from lbVisibleColumns.
            if (count == 0)
            {
                this.ListVisibleItems.Clear();
            }
        }

        /// <summary>
        /// Builds a new list in lbVisibleColumns order and stores it through the setter, which also
        /// writes it to view state.
        /// </summary>
        private void AssociateVisibleItems()
        {
            List<SerializableOrderedListItem> list = new List<SerializableOrderedListItem>();

            foreach (ListItem item in this.lbVisibleColumns.Items)
            {
                list.Add(new SerializableOrderedListItem(
                    item.Text,
                    item.Value,
                    list.Count - 1));
            }

            this.ListVisibleItems = list;
        }
        
        private void BtnConnectClick(object sender, EventArgs e)
        {
            // Clears any earlier error, then lists the databases and the tables of whichever
            // database is then selected.
            this.lblError.Text = string.Empty;
            this.ShowDatabases();
            this.ShowTables();
        }

        /// <summary>
        /// Shows the databases.
        /// </summary>
        private void ShowDatabases()
        {
            this.ddSqlDatabase.Items.Clear();
            // The placeholder's value is empty, so ShowTables and ShowSqlColumns do nothing until
            // a real database is selected.
            this.ddSqlDatabase.Items.Add(new ListItem(PriradorHelper.GetResourceString("sqlSelectDatabase"), string.Empty));

            if (!string.IsNullOrEmpty(this.tbServerName.Text))
            {
                // Connects to master to read sys.databases, whatever database is currently
                // selected.
                string connectionString = this.CreateConnection("master");

                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    SqlDataAdapter da = new SqlDataAdapter("SELECT [name] FROM sys.databases", cnn);
                    DataSet ds = new DataSet();

                    // A failed connection or query shows its message in lblError and leaves only
                    // the placeholder.
                    try
                    {
                        da.Fill(ds);
                        foreach (DataRow row in ds.Tables[0].Rows)
                        {
                            ddSqlDatabase.Items.Add(new ListItem(row["name"].ToString(), row["name"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        this.lblError.Text = ex.Message;
                    }

                    cnn.Close();
                }

                // Reselects the saved database name; if it is no longer listed, nothing is
                // selected and the placeholder shows.
                foreach (ListItem item in ddSqlDatabase.Items)
                {
                    item.Selected = item.Value == this.SqlDatabaseName;
                }
            }
        }

        private void ShowTables()
        {
            this.ddSqlTables.Items.Clear();
            this.ddSqlTables.Items.Add(new ListItem(PriradorHelper.GetResourceString("sqlSelectTable"), string.Empty));

            // Needs both a server name and a selected database; otherwise only the placeholder is
            // shown.
            if (!string.IsNullOrEmpty(this.tbServerName.Text) && !string.IsNullOrEmpty(this.ddSqlDatabase.SelectedValue))
            {
                string connectionString = this.CreateConnection();

                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    // Lists both base tables and views by name, sorted.
                    SqlDataAdapter da = new SqlDataAdapter(@"
                    SELECT [TABLE_NAME]
                    FROM [INFORMATION_SCHEMA].[TABLES]
                    WHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'
                    ORDER BY [TABLE_NAME]", cnn);
                    DataSet ds = new DataSet();

                    try
                    {
                        da.Fill(ds);
                        foreach (DataRow row in ds.Tables[0].Rows)
                        {
                            ddSqlTables.Items.Add(new ListItem(row["TABLE_NAME"].ToString(), row["TABLE_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        this.lblError.Text = ex.Message;
                    }

                    cnn.Close();
                }

                // Reselects the saved table in the same way as ShowDatabases reselects the
                // database.
                foreach (ListItem item in ddSqlTables.Items)
                {
                    item.Selected = item.Value == this.SqlTableName;
                }
            }
        }

        private string CreateConnection()
        {
            return this.CreateConnection(string.Empty);
        }

        /// <summary>
        /// An empty argument means the selected database. For example, CreateConnection("master")
        /// sets Initial Catalog=master, while CreateConnection() uses ddSqlDatabase.SelectedValue.
        /// </summary>
        private string CreateConnection(string selectedDB)
        {
            selectedDB = string.IsNullOrEmpty(selectedDB) ? this.ddSqlDatabase.SelectedValue : selectedDB;

            // The builder escapes the entered values, so a server name or password with special
            // characters forms a valid connection string.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = this.tbServerName.Text;
            builder.InitialCatalog = selectedDB;

            // Integrated Security=SSPI
            if (this.cbWinAuth.Checked)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = this.tbSqlUsername.Text;
                // A password box posted back empty falls back to the held password, so connecting
                // again does not need it retyped.
                builder.Password = string.IsNullOrEmpty(this.tbPass.Text) ? this.SqlPassword : this.tbPass.Text;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Keeps the credential boxes' enabled state and grey or white background in step with the
        /// check box, and stores the choice in view state.
        /// </summary>
        private void CbWinAuthCheckedChanged(object sender, EventArgs e)
        {
            this.tbSqlUsername.Enabled = !this.cbWinAuth.Checked;
            this.tbPass.Enabled = !this.cbWinAuth.Checked;

            this.SqlWindowsAuthentication = this.cbWinAuth.Checked;
            if (this.cbWinAuth.Checked)
            {
                this.tbPass.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#ccc");
                this.tbSqlUsername.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#ccc");
            }
            else
            {
                this.tbPass.Style.Add(HtmlTextWriterStyle.BackgroundColor, "White");
                this.tbSqlUsername.Style.Add(HtmlTextWriterStyle.BackgroundColor, "White");
            }
        }

        private void DdSqlTablesSelectedIndexChanged(object sender, EventArgs e)
        {
            // A new table makes the current visible columns meaningless, so they are cleared and
            // the available box is loaded from the new table.
            this.SqlTableName = this.ddSqlTables.SelectedValue;
            this.lbVisibleColumns.Items.Clear();
            this.ShowSqlColumns();
        }

        private void DdSqlDatabaseSelectedIndexChanged(object sender, EventArgs e)
        {
            // Reloads the table list for the new database; the available columns stay until a
            // table is picked.
            this.SqlDatabaseName = this.ddSqlDatabase.SelectedValue;
            this.ShowTables();
        }
        private void ShowSqlColumns()
        {
            this.lbAvailableColumns.Items.Clear();

            // Needs a server, a database and a table; when any is missing, the available box is
            // left empty.
            if (!string.IsNullOrEmpty(this.tbServerName.Text) && !string.IsNullOrEmpty(this.ddSqlDatabase.SelectedValue) && !string.IsNullOrEmpty(this.ddSqlTables.SelectedValue))
            {
                string connectionString = this.CreateConnection();

                using (SqlConnection cnn = new SqlConnection(connectionString))
                {
                    SqlDataAdapter da = new SqlDataAdapter(@"
                    SELECT [COLUMN_NAME], [DATA_TYPE]
                    FROM [INFORMATION_SCHEMA].[COLUMNS]
                    WHERE [TABLE_NAME] = @tableName", cnn);
                    // The table name is passed as a parameter, not put into the SQL text.
                    da.SelectCommand.Parameters.AddWithValue("@tableName", this.ddSqlTables.SelectedValue);
                    DataSet ds = new DataSet();

                    try
                    {
                        da.Fill(ds);

                        foreach (DataRow row in ds.Tables[0].Rows)
                        {
                            // Column names serve as both text and value.
                            this.lbAvailableColumns.Items.Add(new ListItem(row["COLUMN_NAME"].ToString(), row["COLUMN_NAME"].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        this.lblError.Text = ex.Message;
                    }

                    cnn.Close();
                }
            }
        }
    }
}
