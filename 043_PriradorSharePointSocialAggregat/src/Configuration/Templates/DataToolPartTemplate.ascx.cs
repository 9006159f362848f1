/*
 * Edits the ordered list of RSS and Twitter feed sources behind a web part tool part. The working
 * copy lives in ViewState under "SourceGridTable" as a DataTable. Each row of that table holds the
 * serialized FeedDataSource plus the columns the grid needs. The table is built from the
 * dictionary passed to LoadProperties, so that call must come before the first bind, and the
 * Properties getter turns it back into a FeedDataSources object. Grid commands and the Save and
 * Close buttons work on a copy of the table, store the copy back, and rebind the grid. ViewState
 * "CurrentSettingUid" tracks the settings form: null means no form is open, the empty Guid string
 * means a new source, and any other value is the ID of the row being edited.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using Prirador.SharePoint.SocialAggregator.Configuration.Controls;
using Prirador.SharePoint.SocialAggregator.Helpers;
using Prirador.SharePoint.SocialAggregator.Dto;

namespace Prirador.SharePoint.SocialAggregator.Configuration.Templates
{
    /// <summary>
    /// Tool part template that manages the list of feed data sources (RSS, Twitter).
    /// </summary>
    public class DataToolPartTemplate : ToolPartTemplateBase
    {
        #region UI Controls

        #region Main Panel

        protected Panel DataSourceTypePanel;
        /// <summary>
        /// Filled by InitializationListsItems with one item per DataSourceListType name; the
        /// selected value is turned back into the enum with Enum.Parse on type change and on save.
        /// </summary>
        protected RadioButtonList DataSourceTypeRadioButton;

        protected Button SaveButton;
        protected Button CloseButton;

        protected HtmlGenericControl SourcesListLegend;

        /// <summary>
        /// Its DataKeys hold each row's "ID" value, which the edit and delete handlers use to find
        /// the matching row in the ViewState table.
        /// </summary>
        protected DataGrid SourcesList;
        protected LinkButton CreateNewDataSourceButton;

        #endregion

        #region DataSource General Panel

        /// <summary>
        /// Whether this panel is visible is what counts as the settings form being open; every
        /// handler that changes the table hides it.
        /// </summary>
        protected Panel DataSourceGeneralSettings;
        protected HtmlGenericControl DataSourceGeneralSettingsLegend;

        protected Literal DataSourceGeneralSettingsMessage;
        protected Literal DataSourceNameHeader;
        protected TextBox DataSourceName;
        protected CheckBox DataSourceShow;

        protected TextBox MaxItemsTextBox;
        protected TextBox MaxDisplayCount;
        /// <summary>
        /// Holds the XSLT for the source; SaveDataSource stores its text only when it differs from
        /// the default layout file for the chosen type.
        /// </summary>
        protected TextEditorControl DataSourceXslEditor;

        #endregion

        #region RSS Panel

        protected Panel RSSDataSourcePanel;

        protected Literal RSSUrlLabel;
        protected TextBox RSSUrlTextBox;
        protected DropDownList ddlRSSDisplayMode;
        /// <summary>
        /// Saved and loaded as the "MessageLengthMax" parameter of an RSS source.
        /// </summary>
        protected TextBox tbxMessageLengthMax1;

        protected TextBox tbxUserName;
        protected TextBox tbxUserPass;
        protected TextBox tbxUserDomain;
        protected Label lblUserName;
        protected Label lblUserPass;
        protected Label lblUserDomain;
        protected Label lblAuth;

        /// <summary>
        /// Holds the custom user name, password and domain fields; it is enabled only while the
        /// custom credentials option is checked.
        /// </summary>
        protected Panel pnlBasicAuth;
        protected RadioButton rbtnCredentialsNone;
        protected RadioButton rbtnCredentialsDefault;
        protected RadioButton rbtnCredentialsElevated;
        protected RadioButton rbtnCredentialsCustom;

        #endregion

        #region Twitter Panel

        protected Panel TwitterDataSourcePanel;

        protected TextBox TwitterScreenNameTextBox;

        protected Panel TwitterUserPanel;
        protected TextBox TwitterPinTextBox;
        protected LinkButton TwitterRequestPinLinkButton;

        /// <summary>
        /// Carries the request token that came with the Twitter authorization URL across the
        /// postback, so SaveDataSource can exchange it together with the typed PIN for an access
        /// token.
        /// </summary>
        protected HiddenField TwitterAuthToken;

        /// <summary>
        /// Its checked state is saved as the inverse of IsReadOnly for Twitter sources.
        /// </summary>
        protected CheckBox AllowPostingCheckbox;
        /// <summary>
        /// Saved as the "delete" parameter, stored as the text of a bool.
        /// </summary>
        protected CheckBox AllowDeletingCheckbox;

        #endregion

        #endregion

        #region Event Implementation

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Init"/> event. This method notifies the server control that it should perform actions common to each HTTP request for the page it is associated with, such as setting up a database query. At this stage in the page life cycle, server controls in the hierarchy are created and initialized, view state is restored, and form controls reflect client-side data. Use the <see cref="E:System.Web.UI.Control.Init"/> event to initialize settings needed during the lifetime of the incoming Web request.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> object that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            // The type list is rebuilt here only while the settings panel is visible at this point
            // of the request.
            if (DataSourceGeneralSettings.Visible)
            {
                // Fill data source types list
                // Initialize lists
                InitializationListsItems();
            }
            // Assign events
            AssignEvents();

            base.OnInit(e);
        }

        /// <summary>
        /// When overridden in a derived class, is called by the ASP.NET page framework to notify server controls that use composition-based implementation to create any child controls they contain in preparation for posting back or rendering.
        /// </summary>
        protected override void CreateChildControls()
        {
            // On a postback where the table already exists, the grid is not rebound here, so grid
            // commands resolve against the items bound on an earlier request.
            base.CreateChildControls();
            
            if (ViewState["SourceGridTable"] == null)
            {
                BindDataSourcesList();
            }


        }

        /// <summary>
        /// Сбросить датасорсы из вьюстейта.
        /// </summary>
        internal override void SyncProperties()
        {
            // reset!
            ViewState["SourceGridTable"] = null;
            // Clearing both keys makes the next CreateChildControls rebuild the table from
            // loadedProperties and drops any open edit.
            ViewState["CurrentSettingUid"] = null; 
            
            base.SyncProperties();
        }

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.PreRender"/> event. This method notifies the server control that it should perform actions common to all requests, such as setting up a databinding, before the <see cref="M:System.Web.UI.Control.Render(System.Web.UI.HtmlTextWriter)"/> method is called. This event allows a server control to finalize the creation of a control hierarchy that will be used for later rendering.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> object that contains the event data.</param>
        protected override void OnPreRender(EventArgs e)
        {
            // Texts are set at PreRender so they are in place on every request, after any event
            // handler has run.
            UpdateUiLabels();

            base.OnPreRender(e);
        }

        private void AssignEvents()
        {
            // DataSourceList events
            SourcesList.EditCommand += SourceListEditCommand;
            SourcesList.DeleteCommand += SourceListDeleteCommand;
            SourcesList.ItemCommand += SourceListCommand;

            CreateNewDataSourceButton.Click += CreateNewDataSourceClick;

            // DataSourceGeneralSettings events
            DataSourceTypeRadioButton.SelectedIndexChanged += DataSourceTypeSelectedIndexChanged;

            // RequestPIN from Twitter
            TwitterRequestPinLinkButton.Click += RequestPinButtonCLick;

            // Assign events which will enable/disable panel with user credentials
            rbtnCredentialsNone.CheckedChanged += UserCredentialsRadioButtonCheckedChanged;
            // All four credential options share one handler, which recomputes the panel state from
            // the custom option alone.
            rbtnCredentialsDefault.CheckedChanged += UserCredentialsRadioButtonCheckedChanged;
            rbtnCredentialsElevated.CheckedChanged += UserCredentialsRadioButtonCheckedChanged;
            rbtnCredentialsCustom.CheckedChanged += UserCredentialsRadioButtonCheckedChanged;

            // save datasource
            SaveButton.Click += SaveButtonClick;
            CloseButton.Click += CloseButtonClick;
        }

        private void UserCredentialsRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            // Only the panel's Enabled state changes; the user name, password and domain text is
            // kept, and SaveDataSource stores it whichever option is chosen.
            pnlBasicAuth.Enabled = rbtnCredentialsCustom.Checked;
        }

        /// <summary>
        /// Sets the localized texts of the labels and buttons.
        /// </summary>
        private void UpdateUiLabels()
        {
            DataSourceGeneralSettingsMessage.Text = string.Format("<span style='color:red;'>{0}</span>", ResourceHelper.GetResourceString("DataToolPart_DataSourceMessage"));
            SaveButton.Text = ResourceHelper.GetResourceString("DataToolPart_SaveButton");
            CloseButton.Text = ResourceHelper.GetResourceString("DataToolPart_CloseButton");
            DataSourceNameHeader.Text = ResourceHelper.GetResourceString("DataToolPart_DataSourceName");
            DataSourceShow.Text = ResourceHelper.GetResourceString("DataToolPart_Display");
            SourcesListLegend.InnerText = ResourceHelper.GetResourceString("DataToolPart_DSList");
            DataSourceGeneralSettingsLegend.InnerText = ResourceHelper.GetResourceString("DataToolPart_DSSettings");
            lblUserName.Text = ResourceHelper.GetResourceString("DataToolPart_UserName");
            lblUserPass.Text = ResourceHelper.GetResourceString("DataToolPart_UserPass");
            lblUserDomain.Text = ResourceHelper.GetResourceString("DataToolPart_UserDomain");
            lblAuth.Text = ResourceHelper.GetResourceString("DataToolPart_Auth");
            rbtnCredentialsNone.Text = ResourceHelper.GetResourceString("DataToolPart_None");
            rbtnCredentialsDefault.Text = ResourceHelper.GetResourceString("DataToolPart_UseDefaultCredentials");
            rbtnCredentialsElevated.Text = ResourceHelper.GetResourceString("DataToolPart_ElevatedCredentials");
            rbtnCredentialsCustom.Text = ResourceHelper.GetResourceString("DataToolPart_CustomCredentials");
        }

        #endregion

        #region Buttons/DataSouceCommands Implementation

        /// <summary>
        /// The PIN link's OnClientClick script, set in CreateNewDataSourceClick and BindDataSource,
        /// ends with "return false", so a click opens a window or shows an alert in the browser
        /// instead of posting back.
        /// </summary>
        private void RequestPinButtonCLick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles the Click event of the CreateNewDataSourceButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void CreateNewDataSourceClick(object sender, EventArgs e)
        {
            // Opens the form with defaults for a new source: RSS type, the atom.xslt layout, no
            // credentials and 10 items.
            DataSourceGeneralSettings.Visible = true;

            DataSourceName.Text = String.Empty;

            WebHelper.SelectListItem(DataSourceTypeRadioButton, DataSourceListType.RSS.ToString());    
            RSSDataSourcePanel.Visible = true;
            TwitterDataSourcePanel.Visible = false;
            // Loading the default RSS layout here means SaveDataSource finds the editor text equal
            // to atom.xslt and stores an empty "_xslt" unless the user has edited it.
            DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("atom.xslt");

            // Twitter
            TwitterPinTextBox.Text = String.Empty;
            TwitterUserPanel.Visible = false;
            TwitterScreenNameTextBox.Text = String.Empty;
            AllowPostingCheckbox.Checked = false;
            AllowDeletingCheckbox.Checked = false;

            //// RSS Authentication 
            //------------------------
            RSSUrlTextBox.Text = String.Empty;
            rbtnCredentialsNone.Checked = true;
            MaxItemsTextBox.Text = "10";

            // A Twitter authorization URL is requested up front, so the PIN link already works if
            // the user switches the type to Twitter.
            try
            {
                string token = String.Empty;
                string authUrl = FeedHelper.TwitterGetAuthorizationUrl("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", ref token);
                // The token returned through the ref argument is kept in the hidden field until
                // the PIN is exchanged on save.
                TwitterAuthToken.Value = token;
                TwitterRequestPinLinkButton.OnClientClick = string.Format("javascript:window.open('{0}');return false;", authUrl);
            }
            catch (Exception)
            {
                // If the authorization request throws, the link shows an alert instead of opening
                // a window.
                TwitterRequestPinLinkButton.OnClientClick = "javascript:alert('Enable remote HTTP access to Twitter server'); return false;";
            }
            DataSourceShow.Checked = true;
            // The empty Guid string tells SaveDataSource to create a new row rather than update an
            // existing one.
            this.ViewState["CurrentSettingUid"] = Guid.Empty.ToString();
        }

        /// <summary>
        /// Handles the Click event of the DataSourceListRemove control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void SourceListDeleteCommand(object sender, DataGridCommandEventArgs e)
        {
            // Any open edit form is closed whether or not the row is found.
            DataSourceGeneralSettings.Visible = false;

            // Remove appropriate Datasource element
            DataTable table = ((DataTable)ViewState["SourceGridTable"]).Copy();
            // The grid's data key for the clicked item is the row "ID", so at most one row is
            // expected to match.
            DataRow[] row = table.Select("ID='" + SourcesList.DataKeys[e.Item.ItemIndex] + "'");

            if (row.Length > 0)
            {
                // Shift weights
                int deletedWeight = (int)row[0]["Weight"];
                foreach (DataRow r in table.Rows)
                {
                    if ((int)r["Weight"] >= deletedWeight)
                    {
                        r["Weight"] = (int)r["Weight"] - 1;
                        // The weight is also written into the serialized settings, because
                        // Properties rebuilds the sources from the "Settings" column alone.
                        FeedDataSource settings = (FeedDataSource)DeserializeData(r["Settings"].ToString());
                        settings.Weight = (int)r["Weight"];
                        r["Settings"] = SerializeData(settings);
                    }
                }

                // Do a delete operation
                table.Rows.Remove(row[0]);
                // The table is stored back as a whole, since only the copy was changed.
                ViewState["SourceGridTable"] = table;
                ViewState["CurrentSettingUid"] = null;
                BindDataSourcesList();
            }
        }

        /// <summary>
        /// Handles the Click event of the DataSourceListEdit control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void SourceListEditCommand(object sender, DataGridCommandEventArgs e)
        {
            // Loads the row with this key into the settings form and records its ID as the one
            // being edited.
            BindDataSource(SourcesList.DataKeys[e.Item.ItemIndex].ToString());
        }

        /// <summary>
        /// Handles the Click event of the DataSourceListUpDown control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void SourceListCommand(object sender, DataGridCommandEventArgs e)
        {
            // The flag is set only for the "Up" and "Down" command names; any other command
            // passing through this handler leaves the table untouched.
            bool flag = false;

            // Get values
            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();

            if (e.CommandName == "Up") // Up
            {
                // Get current value
                int currentPos = int.Parse((string)e.CommandArgument);

                foreach (DataRow row in dt.Rows)
                {
                    // Each row's original weight is read before any change, and the two tests
                    // below exclude each other, so no row is moved twice in one pass.
                    int pos = (int)row["Weight"];
                    // Moving up swaps the clicked row with the one directly above it. For example,
                    // when the row at weight 3 moves up, the row at 2 becomes 3 and the clicked
                    // row becomes 2.
                    if (pos + 1 == currentPos)
                    {
                        row["Weight"] = currentPos;
                        FeedDataSource settings = (FeedDataSource)DeserializeData(row["Settings"].ToString());
                        settings.Weight = currentPos;
                        row["Settings"] = SerializeData(settings);
                    }
                    if (pos == currentPos)
                    {
                        row["Weight"] = currentPos - 1;
                        FeedDataSource settings = (FeedDataSource)DeserializeData(row["Settings"].ToString());
                        settings.Weight = currentPos - 1;
                        row["Settings"] = SerializeData(settings);
                    }
                }
                flag = true;
            }

            if (e.CommandName == "Down") // Down
            {
                // Get current value
                int currentPos = int.Parse((string)e.CommandArgument);

                foreach (DataRow row in dt.Rows)
                {
                    int pos = (int)row["Weight"];
                    // Moving down mirrors the up case. For example, when the row at weight 2 moves
                    // down, the row at 3 becomes 2 and the clicked row becomes 3.
                    if (pos - 1 == currentPos)
                    {
                        row["Weight"] = currentPos;
                        FeedDataSource settings = (FeedDataSource)DeserializeData(row["Settings"].ToString());
                        settings.Weight = currentPos;
                        row["Settings"] = SerializeData(settings);
                    }

                    if (pos == currentPos)
                    {
                        row["Weight"] = currentPos + 1;
                        FeedDataSource settings = (FeedDataSource)DeserializeData(row["Settings"].ToString());
                        settings.Weight = currentPos + 1;
                        row["Settings"] = SerializeData(settings);
                    }
                }
                flag = true;
            }

            // Save it !
            if (flag)
            {
                // The reordered table replaces the stored one, any open edit is dropped, and the
                // grid is rebound sorted by the new weights.
                DataSourceGeneralSettings.Visible = false;
                ViewState["SourceGridTable"] = dt;
                ViewState["CurrentSettingUid"] = null;
                BindDataSourcesList();
            }
        }

        /// <summary>
        /// Обработчик событий UI, переключает панель с параметрами в зависимости от выбранного типа источника данных.
        /// </summary>
        private void DataSourceTypeSelectedIndexChanged(object sender, EventArgs e)
        {
            // Hide all
            RSSDataSourcePanel.Visible = false;
            // Both type panels are hidden first, so only the panel for the selected type ends up
            // visible.
            TwitterDataSourcePanel.Visible = false;

            // Changing the type replaces the XSL editor text with that type's default layout,
            // which discards any XSLT typed so far.
            switch ((DataSourceListType)Enum.Parse(typeof(DataSourceListType), DataSourceTypeRadioButton.SelectedValue))
            {
                case DataSourceListType.RSS:
                    RSSDataSourcePanel.Visible = true;
                    DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("atom.xslt");
                    break;
                case DataSourceListType.Twitter:
                    TwitterDataSourcePanel.Visible = true;
                    // The Twitter user panel is shown whenever Twitter is selected.
                    TwitterUserPanel.Visible = true;
                    DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("twitter.xslt");
                    break;
            }
        }

        /// <summary>
        /// Handles the Click event of the SaveHeaderButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void SaveButtonClick(object sender, EventArgs e)
        {
            // Does nothing unless a form is open and the page passes validation; see
            // SaveDataSource.
            SaveDataSource();
        }

        /// <summary>
        /// Handles the Click event of the SourceListCloseButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void CloseButtonClick(object sender, EventArgs e)
        {
            // Reset it!
            ViewState["CurrentSettingUid"] = null;
            // Closes the form without touching the stored table, so unsaved input is dropped.
            DataSourceGeneralSettings.Visible = false;
        }

        #endregion


        #region XmlToJavaScriptDataSource Implementation

        private void BindDataSourcesList()
        {
            // Create some labels
            SourcesList.Columns[0].HeaderText = "#";
            // Column 0 shows the position marker and column 1 the source title.
            SourcesList.Columns[1].HeaderText = ResourceHelper.GetResourceString("DataToolPart_SourceName");
            CreateNewDataSourceButton.Text = ResourceHelper.GetResourceString("DataToolPart_CreateNew");

            // reset data source!
            if (ViewState["SourceGridTable"] == null)
            {
                // The table is generated from loadedProperties only when ViewState has none, which
                // is after SyncProperties or on the first bind.
                GenerateDataSourceGridTable();
            }

            // Bind data to the grid control
            DataTable tbl = ((DataTable)ViewState["SourceGridTable"]).Copy();
            // Create the sorted DataView
            DataView dtV = tbl.DefaultView;
            // The grid shows only rows whose "Visible" column is true. Rows saved with the display
            // box cleared stay in the table and are still returned by Properties.
            dtV.RowFilter = "Visible=true";
            // Sorting by Weight makes the grid order match the order the up and down commands
            // maintain.
            dtV.Sort = "Weight";

            // Bind
            SourcesList.DataSource = dtV;
            SourcesList.DataBind();

            // Update images
            foreach (DataGridItem item in SourcesList.Items)
            {
                // Edit button
                LinkButton editLinkButton = (LinkButton)item.FindControl("SourceListEditLinkButton");
                if (editLinkButton != null)
                {
                    editLinkButton.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetResourceString("DataToolPart_EditButton"),
                        ResourceHelper.ResolveImageUrl(Page, "edit.gif")
                        );
                }

                // Delete button
                LinkButton deleteLinkButton = (LinkButton)item.FindControl("SourceListDeleteLinkButton");
                if (deleteLinkButton != null)
                {
                    deleteLinkButton.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetResourceString("DataToolPart_DeleteButton"),
                        ResourceHelper.ResolveImageUrl(Page, "delete.gif")
                        );
                    // delete confirmation
                    deleteLinkButton.Attributes.Add("onclick", @"if(!confirm('" + ResourceHelper.GetResourceString("DataToolPart_DeleteConfirm") + @"')) return false;");
                }

                // Down button
                LinkButton downLinkButton = (LinkButton)item.FindControl("SourceListDownLinkButton");
                if (downLinkButton != null)
                {
                    downLinkButton.Text = string.Format(
                        "<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetResourceString("DataToolPart_DownButton"),
                        ResourceHelper.ResolveImageUrl(Page, "arrowdown.png")
                        );

                    // The down arrow is hidden on the last shown row and the up arrow on the
                    // first, by item index in the sorted and filtered view. The CSS visibility
                    // setting keeps their space in the layout.
                    if (item.ItemIndex == (SourcesList.Items.Count - 1))
                    {
                        downLinkButton.Style.Add("visibility", "hidden");
                    }
                }

                LinkButton upLinkButton = (LinkButton)item.FindControl("SourceListUpLinkButton");
                if (upLinkButton != null)
                {
                    upLinkButton.Text = string.Format(
                        "<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetResourceString("DataToolPart_UpButton"),
                        ResourceHelper.ResolveImageUrl(Page, "arrowup.png")
                        );

                    if (item.ItemIndex == 0)
                    {
                        upLinkButton.Style.Add("visibility", "hidden");
                    }
                }
            }

            // Binding always ends with the settings form closed.
            DataSourceGeneralSettings.Visible = false;
        }

        /// <summary>
        /// Settings are kept in the ViewState as a DataTable for the grid;
        /// it contains a weight field to keep the order.
        /// </summary>
        private void GenerateDataSourceGridTable()
        {
            // The columns mirror the stored FeedDataSource. "Settings" holds the full serialized
            // object, and the other columns are copies used for display, lookup, filtering and
            // sorting.
            var dt = new DataTable();
            dt.Columns.Add(new DataColumn("ID", typeof(string)));
            dt.Columns.Add(new DataColumn("Weight", typeof(int)));
            dt.Columns.Add(new DataColumn("Type", typeof(string)));
            dt.Columns.Add(new DataColumn("Name", typeof(string)));
            dt.Columns.Add(new DataColumn("AllowShow", typeof(bool)));
            dt.Columns.Add(new DataColumn("Settings", typeof(string)));
            dt.Columns.Add(new DataColumn("Visible", typeof(bool))); // Used for the sorted dataview

            DataRow dr;
            // Reads the sources from the dictionary given to LoadProperties; an empty
            // FeedDataSources is used when that dictionary has no "FeedDataSources" key.
            var props = GetFeedDataSources();

            if ((props != null) && (props.DataSource != null))
            {
                foreach (var curSetting in props.DataSource)
                {
                    dr = dt.NewRow();
                    dr["ID"] = curSetting.ID.ToString();
                    dr["Name"] = curSetting.Name;
                    // Weights are copied as stored; nothing here renumbers them.
                    dr["Weight"] = curSetting.Weight;
                    dr["Type"] = curSetting.DataSourceType.ToString();
                    // The "Enabled" parameter defaults to "true" and goes through Boolean.Parse,
                    // which throws on any text other than true or false.
                    dr["AllowShow"] = Boolean.Parse(curSetting.GetSafeStringParam("Enabled", "true"));
                    dr["Settings"] = SerializeData(curSetting);
                    // Every loaded row starts out visible in the grid whatever its "Enabled"
                    // value; SaveDataSource later sets this column from the display checkbox.
                    dr["Visible"] = true;

                    dt.Rows.Add(dr);
                }
            }

            ViewState["SourceGridTable"] = dt;
        }

        #endregion

        #region Implementation Part

        public override IDictionary<string, Object> Properties
        {
            get
            {
                // The result is rebuilt from the ViewState table on every read, so it reflects all
                // saved edits, moves and deletes since the last bind.
                return GetProperties();
            }
        }

        private Dictionary<String, Object> GetProperties()
        {
            var ret = new Dictionary<String, Object>();

            // Read back everything
            var feedDataSources = new FeedDataSources();
            feedDataSources.DataSource = new List<FeedDataSource>();

            // Rows are read in table order, not weight order; each source carries its own Weight
            // inside the serialized settings.
            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();
            foreach (DataRow settingsRow in dt.Rows)
            {
                feedDataSources.DataSource.Add((FeedDataSource)DeserializeData(settingsRow["Settings"].ToString()));
            }
            ret.Add("FeedDataSources", feedDataSources);

            return ret;
        }

        /// <summary>
        /// Set by LoadProperties and read by GetFeedDataSources when the grid table is generated.
        /// </summary>
        IDictionary<String, Object> loadedProperties;
        public override void LoadProperties(IDictionary<string, object> props)
        {
            this.loadedProperties = props;
        }

        #endregion

        #region DataToolPart 14.0 implementation

        /// <summary>
        /// Gets the data source or default empty data source.
        /// </summary>
        /// <returns></returns>
        FeedDataSources GetFeedDataSources()
        {
            // With no "FeedDataSources" key, an empty FeedDataSources is returned, and
            // GenerateDataSourceGridTable then adds no rows.
            if (loadedProperties.ContainsKey("FeedDataSources"))
            {
                return (FeedDataSources)loadedProperties["FeedDataSources"];
            }
            return new FeedDataSources();
        }

        string GetParameterValue(FeedDataSource ds,string key)
        {
            // A missing parameter or a null parameter dictionary both give String.Empty, so
            // callers can compare the result with Equals without a null check.
            if (ds.DataSourceParams != null &&
                ds.DataSourceParams.ContainsKey(key))
            {
                return ds.DataSourceParams[key];
            }
            return String.Empty;
        }

        void SetParameterValue(FeedDataSource ds,string key,string value)
        {
            // Adds the key or overwrites its value, so each key appears once; it expects
            // DataSourceParams to exist already.
            if (!ds.DataSourceParams.ContainsKey(key))
            {
                ds.DataSourceParams.Add(key,value);
            }
            else ds.DataSourceParams[key] = value;
        }

        void BindDataSource(string uid)
        {
            // The form stays hidden if no row has this ID, and CurrentSettingUid is then left
            // unchanged.
            DataSourceGeneralSettings.Visible = false;

            // Dig settings!
            var table = ((DataTable)ViewState["SourceGridTable"]).Copy();
            var row = table.Select("ID='" + uid + "'");
            if (row.Length > 0)
            {
                RSSDataSourcePanel.Visible = false;
                TwitterDataSourcePanel.Visible = false;

                // The form is filled from the deserialized settings, not from the grid columns.
                var storedSettings = (FeedDataSource)DeserializeData(row[0]["Settings"].ToString());

                DataSourceGeneralSettings.Visible = true;

                DataSourceName.Text = storedSettings.Name;
                DataSourceShow.Checked = Boolean.Parse(storedSettings.GetSafeStringParam("Enabled", "true"));
                // The stored type string is matched against the radio item values, which are the
                // DataSourceListType names.
                WebHelper.SelectListItem(DataSourceTypeRadioButton, storedSettings.DataSourceType);

                if (storedSettings.DataSourceType == DataSourceListType.RSS.ToString())
                {
                    // Bind it
                    RSSUrlTextBox.Text = GetParameterValue(storedSettings,"_url");
                    var atoken = GetParameterValue(storedSettings,"_auth");
                    // All four options are cleared first, so exactly one ends up checked after the
                    // switch below.
                    rbtnCredentialsNone.Checked = rbtnCredentialsDefault.Checked = rbtnCredentialsElevated.Checked = rbtnCredentialsCustom.Checked = false;
                    pnlBasicAuth.Enabled = false;
                    tbxUserName.Text = tbxUserPass.Text = tbxUserDomain.Text = string.Empty;
                    // The "_auth" value maps back to an option. "Default", "Elevated" and "Custom"
                    // select their option, and any other value, including "None" and the empty
                    // string, selects no credentials.
                    switch (atoken)
                    {
                        case "Default":
                            rbtnCredentialsDefault.Checked = true;
                            break;
                        case "Elevated":
                            rbtnCredentialsElevated.Checked = true;
                            break;
                        case "Custom":
                            rbtnCredentialsCustom.Checked = true;
                            pnlBasicAuth.Enabled = true;
                            tbxUserName.Text = GetParameterValue(storedSettings,"UserName");
                            tbxUserPass.Text = GetParameterValue(storedSettings, "UserPass");
                            tbxUserDomain.Text = GetParameterValue(storedSettings, "UserDomain");
                            break;
                        default:
                            rbtnCredentialsNone.Checked = true;
                            break;
                    }

                    tbxMessageLengthMax1.Text = GetParameterValue(storedSettings,"MessageLengthMax");
                    // The display mode is selected only if the stored value matches an item;
                    // otherwise the current selection stays.
                    var dm = ddlRSSDisplayMode.Items.FindByValue(GetParameterValue(storedSettings, "DisplayMode"));
                    if (dm != null)
                    {
                        ddlRSSDisplayMode.ClearSelection();
                        dm.Selected = true;
                    }
                    RSSDataSourcePanel.Visible = true;

                    var xslCode = GetParameterValue(storedSettings, "_xslt");
                    // An empty "_xslt" means the source uses the default layout, which is then
                    // shown in the editor.
                    if (String.IsNullOrEmpty(xslCode))
                    {
                        xslCode = WebHelper.GetLayoutFileAsString("atom.xslt");
                    }
                    DataSourceXslEditor.Text = xslCode;
                }

                if (storedSettings.DataSourceType == DataSourceListType.Twitter.ToString())
                {
                    var useUser = GetParameterValue(storedSettings,"_auth");
                    // Security
                    bool useUserBool = false;
                    Boolean.TryParse(useUser, out useUserBool);
                    TwitterUserPanel.Visible = useUserBool;
                    // A missing "delete" parameter counts as false.
                    this.AllowDeletingCheckbox.Checked = Boolean.Parse(storedSettings.GetSafeStringParam("delete", "false"));
                    this.AllowPostingCheckbox.Checked = !storedSettings.IsReadOnly;

                    TwitterDataSourcePanel.Visible = true;
                    TwitterUserPanel.Visible = true;

                    // Xml/Xsl
                    var xslCode = GetParameterValue(storedSettings, "_xslt");
                    if (String.IsNullOrEmpty(xslCode))
                    {
                        xslCode = WebHelper.GetLayoutFileAsString("twitter.xslt");
                    }
                    DataSourceXslEditor.Text = xslCode;

                    // RequestPIN from Twitter related
                    string authUrl;
                    string token = String.Empty;
                    // A fresh authorization URL and request token are fetched each time a Twitter
                    // source is opened for editing.
                    authUrl = FeedHelper.TwitterGetAuthorizationUrl("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", ref token);
                    TwitterAuthToken.Value = token;
                    TwitterRequestPinLinkButton.OnClientClick = string.Format("javascript:window.open('{0}');return false;", authUrl);
                    // The stored PIN is shown so that SaveDataSource can tell whether the user
                    // entered a new one.
                    TwitterPinTextBox.Text = GetParameterValue(storedSettings,"_pin");
                    TwitterScreenNameTextBox.Text = GetParameterValue(storedSettings,"_screenname");
                }

                MaxItemsTextBox.Text = storedSettings.DisplayMax.ToString();
                // Recording the ID here is what lets SaveDataSource update this row instead of
                // ignoring the save.
                ViewState["CurrentSettingUid"] = uid;
            }
        }

        void InitializationListsItems()
        {
            // Configuring data source type list
            DataSourceTypeRadioButton.Items.Clear();
            // The items are cleared first so that repeated calls do not add duplicate items.
            DataSourceTypeRadioButton.Items.Add(
                new ListItem(
                    ResourceHelper.GetResourceString("DataToolPart_RSS"),
                    DataSourceListType.RSS.ToString()
                    )
                );
            DataSourceTypeRadioButton.Items.Add(
                new ListItem(
                    ResourceHelper.GetResourceString("DataToolPart_Twitter"),
                    DataSourceListType.Twitter.ToString()
                    )
                );
        }


        /// <summary>
        /// Tkaes values from UI and saves to ViewState
        /// </summary>
        void SaveDataSource()
        {
            // Without an open form, that is after Close, delete, a move or a save, the click does
            // nothing.
            if (ViewState["CurrentSettingUid"] == null)
                return;

            // Check validation
            Page.Validate();
            // Any failing validator on the page stops the save and leaves the form open.
            if (!Page.IsValid)
                return;

            // Resave it and return back
            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();
            FeedDataSource currentSetting = null;
            DataRow row = null;

            // Any value other than the empty Guid string is taken as the ID of an existing row to
            // update.
            if (ViewState["CurrentSettingUid"].ToString() != Guid.Empty.ToString())
            {
                // Get the stored datasource
                DataRow[] rows = dt.Select("ID='" + ViewState["CurrentSettingUid"].ToString() + "'");
                if (rows.Length > 0)
                    row = rows[0];

                // update exitsing
                currentSetting = (FeedDataSource)DeserializeData(row["Settings"].ToString());
                // The row's weight wins over the one in the serialized settings, keeping the order
                // set by moves and deletes.
                currentSetting.Weight = (int)row["Weight"];
            }
            else
            {
                currentSetting = new FeedDataSource();
                currentSetting.ID = Guid.NewGuid();
                // A new source goes to the end: with three rows weighted 1 to 3, it gets weight 4.
                currentSetting.Weight = dt.Rows.Count + 1;
                row = dt.NewRow();
            }

            if (row == null)
                throw new NullReferenceException("row");

            // common parameters
            currentSetting.Name = DataSourceName.Text;
            // Sources default to read-only; only the Twitter branch changes this, from the posting
            // checkbox.
            currentSetting.IsReadOnly = true;
            var dslt = (DataSourceListType)Enum.Parse(typeof(DataSourceListType), DataSourceTypeRadioButton.SelectedValue);

            switch (dslt)
            {
                case DataSourceListType.RSS:
                    // parameters
                    currentSetting.DataSourceType = DataSourceListType.RSS.ToString();
                    SetParameterValue(currentSetting, "_url", RSSUrlTextBox.Text);
                    SetParameterValue(currentSetting,"_auth", GetCurrentRssAuth());
                    SetParameterValue(currentSetting,"DisplayMode", ddlRSSDisplayMode.SelectedValue);
                    SetParameterValue(currentSetting,"MessageLengthMax", tbxMessageLengthMax1.Text);
                    SetParameterValue(currentSetting, "UserName", tbxUserName.Text);
                    SetParameterValue(currentSetting, "UserPass", tbxUserPass.Text);
                    SetParameterValue(currentSetting, "UserDomain", tbxUserDomain.Text);
                    string xslt = WebHelper.GetLayoutFileAsString("atom.xslt");
                    // The XSLT is stored only when it differs from atom.xslt. An empty value makes
                    // BindDataSource load the current default layout instead.
                    if (!xslt.Equals(DataSourceXslEditor.Text))
                    {
                        SetParameterValue(currentSetting,"_xslt", DataSourceXslEditor.Text);
                    }
                    else
                    {
                        SetParameterValue(currentSetting,"_xslt", string.Empty);
                    }
                    break;
                case DataSourceListType.Twitter:
                    // parameters
                    currentSetting.DataSourceType = DataSourceListType.Twitter.ToString();
                    SetParameterValue(currentSetting,"_screenname", TwitterScreenNameTextBox.Text);
                    var oldpin = GetParameterValue(currentSetting,"_pin");
                    // The token exchange runs only when the typed PIN differs from the stored one.
                    // For a new source the stored PIN is empty, so any typed PIN triggers it. An
                    // unchanged PIN keeps the earlier "_Token" and "_TokenSecret".
                    if (!oldpin.Equals(TwitterPinTextBox.Text))
                    {
                        SetParameterValue(currentSetting,"_pin", TwitterPinTextBox.Text);

                        // Uses the request token from the hidden field, which came from the
                        // authorization URL fetched when the form was opened.
                        var atoken = FeedHelper.GetAccessToken(this.TwitterAuthToken.Value, TwitterPinTextBox.Text);
                        SetParameterValue(currentSetting,"_Token", atoken.Token);
                        SetParameterValue(currentSetting, "_TokenSecret", atoken.TokenSecret);
                    }

                    currentSetting.IsReadOnly = !AllowPostingCheckbox.Checked;
                    SetParameterValue(currentSetting,"delete", AllowDeletingCheckbox.Checked.ToString());
                    string xslttw = WebHelper.GetLayoutFileAsString("twitter.xslt");
                    if (!xslttw.Equals(DataSourceXslEditor.Text))
                    {
                        SetParameterValue(currentSetting,"_xslt", DataSourceXslEditor.Text);
                    }
                    else
                    {
                        SetParameterValue(currentSetting,"_xslt", string.Empty);
                    }
                    break;
            }
            // Stored before serialization, so the saved settings carry the display choice that
            // GenerateDataSourceGridTable reads back as "AllowShow".
            SetParameterValue(currentSetting, "Enabled", DataSourceShow.Checked.ToString());

            // int.Parse throws for text that is not an integer.
            currentSetting.DisplayMax = int.Parse(MaxItemsTextBox.Text);

            // Update row
            row["Name"] = currentSetting.Name;
            // The grid columns are refreshed from the same values as the serialized settings, so
            // display, lookup by ID and sorting by Weight stay in step with them.
            row["Type"] = DataSourceTypeRadioButton.SelectedValue;
            row["AllowShow"] = DataSourceShow.Checked;
            row["Settings"] = SerializeData(currentSetting);
            row["ID"] = currentSetting.ID.ToString();
            row["Weight"] = currentSetting.Weight;
            SetParameterValue(currentSetting,"Enabled", DataSourceShow.Checked.ToString());
            // A source saved with the display box cleared drops out of the grid because of the
            // RowFilter in BindDataSourcesList.
            row["Visible"] = DataSourceShow.Checked;

            // Only a new row is still detached from the table; an existing row is already part of
            // it.
            if (row.RowState == DataRowState.Detached)
                dt.Rows.Add(row);

            // The changed copy replaces the stored table, the form is marked closed, and the
            // rebind shows the result and hides the panel.
            ViewState["SourceGridTable"] = dt;

            // Reset it back
            ViewState["CurrentSettingUid"] = null;

            // Bind DataSource's List
            BindDataSourcesList();
        }

        string GetCurrentRssAuth()
        {
            // The options are checked in a fixed order and the first checked one wins; with none
            // checked the result is "None".
            if (rbtnCredentialsDefault.Checked)
                return "Default";
            if (rbtnCredentialsElevated.Checked)
                return "Elevated";
            if (rbtnCredentialsCustom.Checked)
                return "Custom";

            return "None";
        }


        /// <summary>
        /// Builds the grid title as an icon image followed by the HTML-encoded name. The icon file
        /// is the lowercased type name plus ".gif", for example "rss.gif" for RSS. The image title
        /// shows the enabled or disabled text chosen by val.
        /// </summary>
        public string GetDataSourceTitle(bool val, string sName, string sType)
        {
            switch(sType)
            {
                case "RSS":
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, DataSourceListType.RSS.ToString().ToLowerInvariant() +".gif"),
                        HttpUtility.HtmlEncode(sName),
                        ResourceHelper.GetResourceString(val ? "DataToolPart_DSEnabled" : "DataToolPart_DSDisabled")
                        );
                case "Twitter":
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, DataSourceListType.Twitter.ToString().ToLowerInvariant() + ".gif"),
                        HttpUtility.HtmlEncode(sName),
                        ResourceHelper.GetResourceString(val ? "DataToolPart_DSEnabled" : "DataToolPart_DSDisabled")
                        );
            }
            // Types other than "RSS" and "Twitter" get the encoded name with no icon.
            return HttpUtility.HtmlEncode(sName);
        }

        #endregion
    }
}
