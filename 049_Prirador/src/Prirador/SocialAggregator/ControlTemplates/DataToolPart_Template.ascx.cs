/*
 * Keeps an editable, ordered list of feed data sources for a tool part, with RSS and Twitter
 * sources, in a DataTable held in view state under "SourceGridTable". Each row holds a few display
 * columns plus the full FeedDataSource serialized into its "Settings" column. LoadProperties must
 * supply the incoming dictionary before the table is first built; from then on, grid commands and
 * the settings form each copy the table, change it, store it back and rebind through InitForm. A
 * second view state key, "CurrentSettingUid", records which source the form is editing: null means
 * none, the empty Guid string means a new source, and any other value is a row ID. The Properties
 * getter turns every row back into a FeedDataSources object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Prirador.SocialAggregator.Helpers;
using Prirador.SocialAggregator.Dto;
using Prirador.SocialAggregator.Configuration.Controls;
using Prirador.SocialAggregator.Configuration.Templates;

namespace Prirador.SocialAggregator.ControlTemplates
{
    /// <summary>
    /// Tool part UI whose state survives postbacks only through its two view state keys; the
    /// controls below are bound from the markup by field name.
    /// </summary>
    public class DataToolPartTemplate : ToolPartTemplateBase
    {
        /// <summary>
        /// XSLT editor shared by RSS and Twitter sources; its text is compared with the default
        /// layout file on save to decide whether a custom XSLT gets stored.
        /// </summary>
        protected TextEditorControl DataSourceXslEditor;
        /// <summary>
        /// Incoming property dictionary set by LoadProperties and read only by FindProperty when
        /// the source table is first created.
        /// </summary>
        private IDictionary<string, object> _properties;
        #region Controls

        protected global::System.Web.UI.WebControls.Literal ltrDataToolMessage;
        protected global::System.Web.UI.UpdatePanel SourcesPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SourcesListLegend;
        protected global::System.Web.UI.WebControls.DataGrid SourcesList;
        protected global::System.Web.UI.WebControls.LinkButton CreateNewDataSourceButton;
        protected global::System.Web.UI.WebControls.HiddenField DataSourceEditorCssHiddenField;
        protected global::System.Web.UI.WebControls.HiddenField DataSourceEditorXslHiddenField;
        protected global::System.Web.UI.UpdatePanel ConfigPanel;
        protected global::System.Web.UI.WebControls.Panel DataSourceGeneralSettings;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl DataSourceGeneralSettingsLegend;
        protected global::System.Web.UI.WebControls.Literal DataSourceGeneralSettingsMessage;
        protected global::System.Web.UI.WebControls.Literal DataSourceNameHeader;
        protected global::System.Web.UI.WebControls.TextBox DataSourceName;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator DataSourceNameValidator;
        protected global::System.Web.UI.WebControls.CheckBox DataSourceShow;
        protected global::System.Web.UI.WebControls.Literal MaxItemsLabel;
        protected global::System.Web.UI.WebControls.TextBox MaxItemsTextBox;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator TwitterRequiredValidator;
        protected global::System.Web.UI.WebControls.RangeValidator RangeValidator1;
        protected global::System.Web.UI.WebControls.Literal XslEditorLabel;
        protected global::System.Web.UI.WebControls.Literal DataSourceXslEditorHelp;
        protected global::System.Web.UI.WebControls.Panel DataSourceTypePanel;
        protected global::System.Web.UI.WebControls.RadioButtonList DataSourceTypeRadioButton;
        protected global::System.Web.UI.WebControls.Panel RSSDataSourcePanel;
        protected global::System.Web.UI.WebControls.Literal RSSUrlLabel;
        protected global::System.Web.UI.WebControls.TextBox RSSUrlTextBox;
        protected global::System.Web.UI.WebControls.Label lblDisplayMode;
        protected global::System.Web.UI.WebControls.DropDownList ddlRSSDisplayMode;
        protected global::System.Web.UI.WebControls.Label lblMsgLengthMax;
        protected global::System.Web.UI.WebControls.TextBox tbxMessageLengthMax1;
        protected global::System.Web.UI.WebControls.Label lblAuth;
        protected global::System.Web.UI.WebControls.RadioButton rbtnCredentialsNone;
        protected global::System.Web.UI.WebControls.RadioButton rbtnCredentialsDefault;
        protected global::System.Web.UI.WebControls.RadioButton rbtnCredentialsElevated;
        protected global::System.Web.UI.WebControls.RadioButton rbtnCredentialsCustom;
        protected global::System.Web.UI.WebControls.Panel pnlBasicAuth;
        protected global::System.Web.UI.WebControls.Label lblUserName;
        protected global::System.Web.UI.WebControls.TextBox tbxUserName;
        protected global::System.Web.UI.WebControls.Label lblUserPass;
        protected global::System.Web.UI.WebControls.TextBox tbxUserPass;
        protected global::System.Web.UI.WebControls.Label lblUserDomain;
        protected global::System.Web.UI.WebControls.TextBox tbxUserDomain;
        protected global::System.Web.UI.WebControls.Panel TwitterDataSourcePanel;
        protected global::System.Web.UI.WebControls.Literal Literal1;
        protected global::System.Web.UI.WebControls.TextBox TwitterScreenNameTextBox;
        protected global::System.Web.UI.WebControls.Panel TwitterUserPanel;
        protected global::System.Web.UI.WebControls.Literal Literal2;
        protected global::System.Web.UI.WebControls.LinkButton TwitterRequestPinLinkButton;
        protected global::System.Web.UI.WebControls.HiddenField TwitterAuthToken;
        protected global::System.Web.UI.WebControls.TextBox TwitterPinTextBox;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected global::System.Web.UI.WebControls.CheckBox AllowPostingCheckbox;
        protected global::System.Web.UI.WebControls.CheckBox AllowDeletingCheckbox;
        protected global::System.Web.UI.WebControls.Button SaveButton;
        protected global::System.Web.UI.WebControls.Button CloseButton;
        #endregion
        #region Drag n Drop emulation
        /// <summary>
        /// Wires the event handlers during Init so that postback events from the grid and buttons
        /// can reach them on this request.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // During Init, view state has not been restored yet, so this visibility reflects the
            // control's declared state and not what a previous postback set.
            if (DataSourceGeneralSettings.Visible)
            {
                CreateNewDataSourceButton_Init();
            }
            InitSettingsPanel();
            base.OnInit(e);
        }
        /// <summary>
        /// Builds the source table from the loaded properties only when view state holds no table
        /// yet, as on a first request or after RecreateChildControls cleared it. On later postbacks
        /// the table comes back from view state and is left unchanged.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // A null table here is the only trigger for rebuilding from _properties, so any edit
            // stored in view state takes precedence over the incoming properties.
            if (ViewState["SourceGridTable"] == null)
            {
                // View state is empty - create and bind data source table
                InitForm();
            }
        }
        /// <summary>
        /// Clearing both keys before the base call makes the next CreateChildControls rebuild the
        /// table from _properties and drop any half-finished edit.
        /// </summary>
        internal override void RecreateChildControls()
        {
            ViewState["SourceGridTable"] = null;
            ViewState["CurrentSettingUid"] = null;
            base.RecreateChildControls();
        }
        #endregion
        #region Events
        /// <summary>
        /// Labels are set during PreRender, after event handlers have run, so every request renders
        /// localized text whatever path it took.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            SetResourceStrings();
            base.OnPreRender(e);
        }
        /// <summary>
        /// Connects grid commands, buttons and radio buttons to their handlers; it runs on every
        /// request from OnInit.
        /// </summary>
        private void InitSettingsPanel()
        {
            SourcesList.EditCommand += SourcesList_EditCommand;
            SourcesList.DeleteCommand += SourcesList_DeleteCommand;
            SourcesList.ItemCommand += SourcesList_ItemCommand;

            // Buttons
            CreateNewDataSourceButton.Click += CreateNewDataSourceButton_Click;

            DataSourceTypeRadioButton.SelectedIndexChanged += DataSourceTypeRadioButton_SelectedIndexChanged;

            // Twitter
            TwitterRequestPinLinkButton.Click += TwitterRequestPinLinkButton_Click;

            // All four credential radio buttons share one handler, which enables the custom
            // credential fields only while the Custom option is checked.
            rbtnCredentialsNone.CheckedChanged += AuthRadioButton_CheckedChanged;
            rbtnCredentialsDefault.CheckedChanged += AuthRadioButton_CheckedChanged;
            rbtnCredentialsElevated.CheckedChanged += AuthRadioButton_CheckedChanged;
            rbtnCredentialsCustom.CheckedChanged += AuthRadioButton_CheckedChanged;
            
            // Form submit
            SaveButton.Click += SaveButton_Click;
            CloseButton.Click += CloseButton_Click;
        }

        /// <summary>
        /// Reads only the Custom button, so no matter which of the four raised the event, the basic
        /// auth panel follows that one option.
        /// </summary>
        private void AuthRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            pnlBasicAuth.Enabled = rbtnCredentialsCustom.Checked;
        }

        private void CheckBoxAllowBasicAuthRSS_CheckedChanged(object sender, EventArgs e)
        {
            pnlBasicAuth.Enabled = (sender as CheckBox).Checked;
        }

        private void TwitterRequestPinLinkButton_Click(object sender, EventArgs e)
        {
        }

        private void CheckBoxAllowBasicAuthTWITTER_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void TwitterPinTextBox_TextChanged(object sender, EventArgs e)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets the resource strings.
        /// </summary>
        private void SetResourceStrings()
        {
            DataSourceNameHeader.Text = ResourceHelper.GetLocalizedString("DataToolPart_DataSourceName");
            DataSourceShow.Text = ResourceHelper.GetLocalizedString("DataToolPart_Display");
            SourcesListLegend.InnerText = ResourceHelper.GetLocalizedString("DataToolPart_DSList");
            DataSourceGeneralSettingsLegend.InnerText = ResourceHelper.GetLocalizedString("DataToolPart_DSSettings");
            // The message is wrapped in a red span and set on a Literal, so the localized text is
            // written into the page as HTML.
            DataSourceGeneralSettingsMessage.Text = string.Format("<span style='color:red;'>{0}</span>", ResourceHelper.GetLocalizedString("DataToolPart_DataSourceMessage"));
            lblUserName.Text = ResourceHelper.GetLocalizedString("DataToolPart_UserName");
            lblUserPass.Text = ResourceHelper.GetLocalizedString("DataToolPart_UserPass");
            lblUserDomain.Text = ResourceHelper.GetLocalizedString("DataToolPart_UserDomain");
            lblAuth.Text = ResourceHelper.GetLocalizedString("DataToolPart_Auth");
            rbtnCredentialsNone.Text = ResourceHelper.GetLocalizedString("DataToolPart_None");
            rbtnCredentialsDefault.Text = ResourceHelper.GetLocalizedString("DataToolPart_UseDefaultCredentials");
            rbtnCredentialsElevated.Text = ResourceHelper.GetLocalizedString("DataToolPart_ElevatedCredentials");
            rbtnCredentialsCustom.Text = ResourceHelper.GetLocalizedString("DataToolPart_CustomCredentials");
            SaveButton.Text = ResourceHelper.GetLocalizedString("DataToolPart_SaveButton");
            CloseButton.Text = ResourceHelper.GetLocalizedString("DataToolPart_CloseButton");
        }
        /// <summary>
        /// Rebuilds the output from the view state table, deserializing each row's Settings string
        /// into a FeedDataSource and collecting them under the key "FeedDataSources". It expects
        /// the table to exist already.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get
            {
                var Props = new Dictionary<string, object>();
                FeedDataSources ds = new FeedDataSources();
                ds.DataSource = new List<FeedDataSource>();
                // Rows are read from a copy, so building the result leaves the view state table
                // untouched.
                DataTable SourcesTable = ((DataTable)ViewState["SourceGridTable"]).Copy();
                foreach (DataRow row in SourcesTable.Rows)
                {
                    // Every row is included, hidden ones too, because the Visible filter is
                    // applied only to the grid's view in InitForm. Each entry is the object
                    // serialized at its last save or reorder.
                    ds.DataSource.Add((FeedDataSource)DeserializeData(row["Settings"].ToString()));
                }
                Props.Add("FeedDataSources", ds);
                return Props;
            }
        }
        /// <summary>
        /// Only stores the dictionary; nothing reads it until CreateDataSourcesTable runs through
        /// FindProperty.
        /// </summary>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }
        /// <summary>
        /// Initializes the form.
        /// </summary>
        private void InitForm()
        {
            // bind list
            SourcesList.Columns[0].HeaderText = "#";
            SourcesList.Columns[1].HeaderText = ResourceHelper.GetLocalizedString("DataToolPart_SourceName");
            CreateNewDataSourceButton.Text = ResourceHelper.GetLocalizedString("DataToolPart_CreateNew");
            // Builds the table on first use so that the copy below always has something to read.
            if (this.ViewState["SourceGridTable"] == null)
            {
                CreateDataSourcesTable();
            }
            // Binds through a copy's default view: only rows with Visible true are shown, ordered
            // by Weight ascending. A source saved with the show box cleared stays in the table but
            // drops out of this grid.
            DataTable tbl = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            DataView dv = tbl.DefaultView;
            dv.RowFilter = "Visible=true";
            dv.Sort = "Weight";
            SourcesList.DataSource = dv;
            SourcesList.DataBind();

            // Bind toggle control
            foreach (DataGridItem i in SourcesList.Items)
            {
                // Each row's link buttons are found by ID and given localized icon markup; a row
                // that lacks one of these controls is skipped for that button.
                LinkButton EditButton = (LinkButton)i.FindControl("SourceListEditLinkButton");
                if (EditButton != null)
                {
                    EditButton.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetLocalizedString("DataToolPart_EditButton"),
                        ResourceHelper.ResolveImageUrl(this.Page, "edit.gif"));
                }
                LinkButton DelButton = (LinkButton)i.FindControl("SourceListDeleteLinkButton");
                if (DelButton != null)
                {
                    DelButton.Text = string.Format(
                        "<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetLocalizedString("DataToolPart_DeleteButton"),
                        ResourceHelper.ResolveImageUrl(this.Page, "delete.gif"));
                    // The client script returns false when the user cancels the confirm dialog,
                    // which stops the delete postback from happening.
                    DelButton.Attributes.Add("onclick", "if(!confirm('" + ResourceHelper.GetLocalizedString("DataToolPart_DeleteConfirm") + "')) return false;");
                }
                LinkButton DownButton = (LinkButton)i.FindControl("SourceListDownLinkButton");
                if (DownButton != null)
                {
                    DownButton.Text = string.Format(
                        "<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetLocalizedString("DataToolPart_DownButton"),
                        ResourceHelper.ResolveImageUrl(this.Page, "arrowdown.png"));
                    // The last row has nothing below it, so its Down arrow is hidden with CSS
                    // visibility, which keeps the column's space so the icons stay aligned.
                    if (i.ItemIndex == SourcesList.Items.Count - 1)
                    {
                        DownButton.Style.Add("visibility", "hidden");
                    }
                }
                LinkButton UpButton = (LinkButton)i.FindControl("SourceListUpLinkButton");
                if (UpButton != null)
                {
                    UpButton.Text = string.Format(
                        "<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        ResourceHelper.GetLocalizedString("DataToolPart_UpButton"),
                        ResourceHelper.ResolveImageUrl(this.Page, "arrowup.png"));
                    // The first row likewise hides its Up arrow; a grid with one row hides both.
                    if (i.ItemIndex == 0)
                    {
                        UpButton.Style.Add("visibility", "hidden");
                    }
                }
            }

            // Hide settings panel by default
            DataSourceGeneralSettings.Visible = false;
        }
        /// <summary>
        /// Creates the seven-column table and fills one row per FeedDataSource found in the
        /// properties. An empty or missing list still yields an empty table, so later code can
        /// count on view state holding a table.
        /// </summary>
        private void CreateDataSourcesTable()
        {
            DataTable dt = new DataTable();
            // Creating columns
            dt.Columns.Add(new DataColumn("ID", typeof(string)));
            dt.Columns.Add(new DataColumn("Weight", typeof(int)));
            dt.Columns.Add(new DataColumn("Type", typeof(string)));
            dt.Columns.Add(new DataColumn("Name", typeof(string)));
            dt.Columns.Add(new DataColumn("AllowShow", typeof(bool)));
            dt.Columns.Add(new DataColumn("Settings", typeof(string)));
            dt.Columns.Add(new DataColumn("Visible", typeof(bool)));
            // Find data source in ToolPart's properties
            FeedDataSources ds = this.FindProperty();
            if (ds != null && ds.DataSource != null)
            {
                // Loop through the data source and create table rows
                foreach (FeedDataSource fds in ds.DataSource)
                {
                    // Adding data
                    DataRow r = dt.NewRow();
                    // The ID is stored as a string so that Select filters and the grid's DataKeys
                    // can match it as text.
                    r["ID"] = fds.ID.ToString();
                    r["Name"] = fds.Name;
                    r["Weight"] = fds.Weight;
                    r["Type"] = fds.DataSourceType.ToString();
                    // Reads the Enabled param with "true" passed as the fallback; bool.Parse
                    // throws if the stored value is not "True" or "False" in any casing.
                    r["AllowShow"] = bool.Parse(fds.GetSafeStringParam("Enabled", "true"));
                    // Save the original object as string
                    r["Settings"] = SerializeData(fds);
                    // Every loaded source starts visible in the grid, whatever its Enabled value;
                    // only a save sets Visible from the show checkbox.
                    r["Visible"] = true;
                    dt.Rows.Add(r);
                }
            }
            // Save table in view state
            this.ViewState["SourceGridTable"] = dt;
        }

        /// <summary>
        /// Returns the stored FeedDataSources, or an empty new one when the key is absent; it needs
        /// LoadProperties to have run first.
        /// </summary>
        private FeedDataSources FindProperty()
        {
            if (_properties.ContainsKey("FeedDataSources")) {
                return (FeedDataSources)_properties["FeedDataSources"];
            }
            return new FeedDataSources();
        }

        /// <summary>
        /// Read helper for the string params of a source: it gives an empty string both when the
        /// param map is null and when the key is missing, so callers can't tell those cases apart.
        /// </summary>
        private string DataSourceInfo(FeedDataSource f, string key)
        {
            if (f.DataSourceParams == null) return string.Empty;
            if (f.DataSourceParams.ContainsKey(key))
            {
                return f.DataSourceParams[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Write helper that adds the key or overwrites its value, so repeated saves never hit a
        /// duplicate key. Unlike the read helper, it needs DataSourceParams to be non-null.
        /// </summary>
        private void DataSourceInfo(FeedDataSource f, string key, string val)
        {
            if (!f.DataSourceParams.ContainsKey(key))
            {
                f.DataSourceParams.Add(key, val);
            }
            else
            {
                f.DataSourceParams[key] = val;
            }
        }

        /// <summary>
        /// Loads one source into the settings form, chosen by its row ID. The panel is hidden first
        /// and shown only after a matching row is found, so an unknown ID leaves the form closed
        /// and CurrentSettingUid unchanged.
        /// </summary>
        private void BindCurrentSetting(string uid)
        {
            // Hide general settings pane
            Panel DataSourceGeneralSettings1 = DataSourceGeneralSettings;
            DataSourceGeneralSettings1.Visible = false;

            // Load settings
            DataTable SourcesTable = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            // Select searches a copy by the ID column; IDs are Guid strings, so at most the first
            // match is used.
            DataRow[] Result = SourcesTable.Select("ID='" + uid + "'");
            if (Result.Length <= 0)
                return;

            // Both type panels are hidden first, so only the branch that matches the stored type
            // turns its own panel back on.
            RSSDataSourcePanel.Visible = false;
            TwitterDataSourcePanel.Visible = false;
            
            DataSourceGeneralSettings.Visible = true;

            FeedDataSource feedDataSource =
               (FeedDataSource)this.DeserializeData(Result[0]["Settings"].ToString());
            DataSourceName.Text = feedDataSource.Name;
            // The show checkbox follows the Enabled param, with "true" as the fallback for sources
            // that never stored it.
            DataSourceShow.Checked = bool.Parse(feedDataSource.GetSafeStringParam("Enabled", "true"));
            // Select data source type
            WebHelper.SelectListItem(DataSourceTypeRadioButton, feedDataSource.DataSourceType);
            // The type is compared as a string because FeedDataSource keeps DataSourceType as the
            // enum name written by SaveCurrentSettings.
            if (feedDataSource.DataSourceType == DataSourceListType.RSS.ToString())
            {
                RSSUrlTextBox.Text = DataSourceInfo(feedDataSource, "_url");
                // Access
                string auth = DataSourceInfo(feedDataSource, "_auth");

                // Sets the four credential radios and, only for Custom, fills the stored user
                // name, password and domain.
                SetAccessControls(auth, feedDataSource);

                tbxMessageLengthMax1.Text = DataSourceInfo(feedDataSource, "MessageLengthMax");

                // Find display mode and select
                ListItem item = ddlRSSDisplayMode.Items.FindByValue(DataSourceInfo(feedDataSource, "DisplayMode"));
                // If the stored display mode is not among the dropdown's values, the current
                // selection is left as it is.
                if (item != null)
                {
                    ddlRSSDisplayMode.ClearSelection();
                    item.Selected = true;
                 }
                RSSDataSourcePanel.Visible = true;
                // Set Xslt
                String Xslt = DataSourceInfo(feedDataSource, "_xslt");
                // An empty stored XSLT means the source uses the default, because saving stores an
                // empty string whenever the editor text equals the layout file. The file is loaded
                // again here for display.
                if (String.IsNullOrEmpty(Xslt))
                {
                    Xslt = WebHelper.GetLayoutFileAsString("atom.xslt");
                }
                DataSourceXslEditor.Text = Xslt;
            }
            if (feedDataSource.DataSourceType == DataSourceListType.Twitter.ToString())
            {
                string authorized = DataSourceInfo(feedDataSource, "_auth");
                bool isAuthorized = false;
                bool.TryParse(authorized, out isAuthorized);
                TwitterUserPanel.Visible = isAuthorized;
                // Access
                AllowDeletingCheckbox.Checked = bool.Parse(feedDataSource.GetSafeStringParam("delete", "false"));
                // The posting checkbox shows the inverse of IsReadOnly, matching how
                // SaveCurrentSettings sets IsReadOnly from it.
                AllowPostingCheckbox.Checked = !feedDataSource.IsReadOnly;

                TwitterDataSourcePanel.Visible = true;
                TwitterUserPanel.Visible = true;

                // Same default-XSLT fallback as for RSS, but with the Twitter layout file.
                string Xslt = DataSourceInfo(feedDataSource, "_xslt");
                if (String.IsNullOrEmpty(Xslt))
                {
                    Xslt = WebHelper.GetLayoutFileAsString("twitter.xslt");
                }
                DataSourceXslEditor.Text = Xslt;

                string Base64Secret = string.Empty;
                // Each time the form opens, a fresh authorization URL and secret are requested;
                // the secret goes into a hidden field so that the save postback can pass it with
                // the entered pin to FeedHelper.GetAccessToken.
                string authorizationUrl = FeedHelper.TwitterGetAuthorizationUrl("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", ref Base64Secret);
                TwitterAuthToken.Value = Base64Secret;
                TwitterRequestPinLinkButton.OnClientClick = string.Format("javascript:window.open('{0}');return false;", authorizationUrl);
                // The stored pin is shown again so that SaveCurrentSettings can detect an
                // unchanged pin and skip the token exchange.
                TwitterPinTextBox.Text = DataSourceInfo(feedDataSource, "_pin");
                TwitterScreenNameTextBox.Text = DataSourceInfo(feedDataSource, "_screenname");
            }
            // DisplayMax is written for both types and read back on save with int.Parse.
            MaxItemsTextBox.Text = feedDataSource.DisplayMax.ToString();
            // Recorded last, so SaveCurrentSettings writes back to this row only if the lookup
            // above succeeded.
            this.ViewState["CurrentSettingUid"] = uid;
        }

        /// <summary>
        /// Resets all four radios, disables the credentials panel and clears its text boxes, then
        /// applies the stored auth value. For example, "Custom" checks that radio, enables the
        /// panel and fills the three fields, while "" or any unknown value checks None.
        /// </summary>
        private void SetAccessControls(string auth, FeedDataSource feedDataSource)
        {
            // Clearing first matters because these are separate RadioButtons: without it, a radio
            // left checked by an earlier binding could stay checked next to the new one.
            rbtnCredentialsNone.Checked = rbtnCredentialsDefault.Checked = rbtnCredentialsElevated.Checked = rbtnCredentialsCustom.Checked = false;
            pnlBasicAuth.Enabled = false;
            tbxUserName.Text = tbxUserPass.Text = tbxUserDomain.Text = string.Empty;
            switch (auth)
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
                    tbxUserName.Text = DataSourceInfo(feedDataSource, "UserName");
                    tbxUserPass.Text = DataSourceInfo(feedDataSource, "UserPass");
                    tbxUserDomain.Text = DataSourceInfo(feedDataSource, "UserDomain");
                    break;
                default:
                    rbtnCredentialsNone.Checked = true;
                    break;
            }
        }
        /// <summary>
        /// Fills the type radio list with RSS and Twitter, using the enum names as item values,
        /// which both the type-change handler and save convert back with Enum.Parse.
        /// </summary>
        private void CreateNewDataSourceButton_Init()
        {
            // Clearing first avoids adding the same two items twice when the items already exist.
            DataSourceTypeRadioButton.Items.Clear();
            DataSourceTypeRadioButton.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("DataToolPart_RSS"), DataSourceListType.RSS.ToString()));
            DataSourceTypeRadioButton.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("DataToolPart_Twitter"), DataSourceListType.Twitter.ToString()));
        }
        /// <summary>
        /// Opens the settings form for a new source with defaults: RSS type, the atom XSLT, no
        /// credentials, 10 items, shown, and the Twitter fields cleared.
        /// </summary>
        private void CreateNewDataSourceButton_Click(object sender, EventArgs e)
        {
            // Make general settings pane visible
            Panel DataSourceGeneralSettings1 = DataSourceGeneralSettings;
            DataSourceGeneralSettings1.Visible = true;

            string s = string.Empty;
            TextBox DataSourceName1 = DataSourceName;
            DataSourceName1.Text = s;
            // Selecting type of data source
            WebHelper.SelectListItem(DataSourceTypeRadioButton, DataSourceListType.RSS.ToString());
            // Panels
            RSSDataSourcePanel.Visible = true;
            // Only the RSS panel is shown because RSS is the preselected type; switching the radio
            // list later swaps panels through its change handler.
            TwitterDataSourcePanel.Visible = false;
            // Loading default xslt
            DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("atom.xslt");
            TwitterPinTextBox.Text = string.Empty;
            // Access
            TwitterUserPanel.Visible = false;
            TwitterScreenNameTextBox.Text = string.Empty;
            AllowPostingCheckbox.Checked = false;
            AllowDeletingCheckbox.Checked = false;
            RSSUrlTextBox.Text = string.Empty;
            rbtnCredentialsNone.Checked = true;
            MaxItemsTextBox.Text = "10";
            try
            {
                s = string.Empty;
                // Requests an authorization URL and secret ahead of time, so that choosing Twitter
                // later already has the pin link and the hidden secret ready.
                string authorizationUrl = FeedHelper.TwitterGetAuthorizationUrl("YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", ref s);
                TwitterAuthToken.Value = s;
                TwitterRequestPinLinkButton.OnClientClick = string.Format("javascript:window.open('{0}');return false;", authorizationUrl);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            DataSourceShow.Checked = true; //default view=show
            // The empty Guid string marks the form as holding a new source, which makes
            // SaveCurrentSettings create a row and not look one up.
            this.ViewState["CurrentSettingUid"] = Guid.Empty.ToString();
        }
        /// <summary>
        /// Removes a source and closes up the weights of the rows after it, keeping weights
        /// contiguous from 1 so that the Up and Down swaps still find neighbours.
        /// </summary>
        private void SourcesList_DeleteCommand(object source, DataGridCommandEventArgs e)
        {
            // Make general settings pane invisible
            Panel pgs = DataSourceGeneralSettings;
            pgs.Visible = false;

            DataTable SourcesTable = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            // The row is found through the grid's DataKeys at the clicked item index, so the
            // grid's key field has to be the ID column.
            DataRow[] Result = SourcesTable.Select("ID='" + SourcesList.DataKeys[e.Item.ItemIndex].ToString() + "'");
            if (Result.Length > 0)
            {
                // A missing row leaves the table and form unchanged except that the settings panel
                // stays hidden.
                int DeletedWeight = (int)Result[0]["Weight"];
                foreach (DataRow r in SourcesTable.Rows)
                {
                    // Every row whose weight is above the deleted row's weight moves down by
                    // one. The deleted row is removed right after. Example:
                    // with weights 1,2,3, deleting weight 2 leaves 1,2. Both the "Weight" column
                    // and the serialized "Settings" are updated so they stay in step.
                    if ((int)r["Weight"] > DeletedWeight)
                    {
                        r["Weight"] = (int)r["Weight"] - 1;
                        FeedDataSource feedDataSource = (FeedDataSource)this.DeserializeData(r["Settings"].ToString());
                        feedDataSource.Weight = (int)r["Weight"];
                        r["Settings"] = SerializeData(feedDataSource);
                    }
                }
                // The row is removed only after the loop, so the renumbering pass doesn't change
                // the collection while it is enumerating it.
                SourcesTable.Rows.Remove(Result[0]);
                this.ViewState["SourceGridTable"] = SourcesTable;
                // Any open edit is dropped because the row it pointed at may be the one just
                // deleted; InitForm then rebinds the grid and hides the settings panel.
                this.ViewState["CurrentSettingUid"] = null;
                InitForm();
            }
        }
        /// <summary>
        /// Opens the settings form for the clicked row, using its DataKeys value as the ID.
        /// </summary>
        private void SourcesList_EditCommand(object source, DataGridCommandEventArgs e)
        {
            BindCurrentSetting(SourcesList.DataKeys[e.Item.ItemIndex].ToString());
        }
        /// <summary>
        /// Handles the Up and Down commands by swapping weights with the neighbouring row; other
        /// command names leave bUpdated false and change nothing.
        /// </summary>
        private void SourcesList_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            bool bUpdated = false;
            DataTable SourcesTable = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
            if (e.CommandName == "Up")
            {// UP
                // The argument is treated as the clicked row's weight, since it is compared with
                // the Weight column.
                int TempIndex = int.Parse((string)e.CommandArgument);
                foreach (DataRow r1 in SourcesTable.Rows)
                {
                    // The weight is read once before either assignment, so a row changed by the
                    // first test can't also match the second in the same pass.
                    int t = (int)r1["Weight"];
                    // Up swap example: with weights 1,2,3 and Up clicked on weight 3, the row at 2
                    // becomes 3 and the row at 3 becomes 2. The serialized Settings are updated
                    // along with the column so that Properties reports the new order.
                    if (t + 1 == TempIndex)
                    {
                        r1["Weight"] = TempIndex;
                        FeedDataSource feedDataSource = (FeedDataSource)this.DeserializeData(r1["Settings"].ToString());
                        feedDataSource.Weight = TempIndex;
                        r1["Settings"] = SerializeData(feedDataSource);
                    }
                    if (t == TempIndex)
                    {
                        r1["Weight"] = TempIndex - 1;
                        FeedDataSource feedDataSource = (FeedDataSource)this.DeserializeData(r1["Settings"].ToString());
                        feedDataSource.Weight = TempIndex - 1;
                        r1["Settings"] = SerializeData(feedDataSource);
                    }
                }
                bUpdated = true;
            }
            if (e.CommandName == "Down")
            {// DOWN
                int TempIndex = int.Parse((string)e.CommandArgument);
                foreach (DataRow r1 in SourcesTable.Rows)
                {
                    int t = (int)r1["Weight"];
                    // Down is the mirror image: clicking Down on weight 1 moves the row at 2 to 1
                    // and the clicked row to 2.
                    if (t - 1 == TempIndex)
                    {
                        r1["Weight"] = TempIndex;
                        FeedDataSource feedDataSource = (FeedDataSource)this.DeserializeData(r1["Settings"].ToString());
                        feedDataSource.Weight = TempIndex;
                        r1["Settings"] = SerializeData(feedDataSource);
                    }
                    if (t == TempIndex)
                    {
                        r1["Weight"] = TempIndex + 1;
                        FeedDataSource feedDataSource = (FeedDataSource)this.DeserializeData(r1["Settings"].ToString());
                        feedDataSource.Weight = TempIndex + 1;
                        r1["Settings"] = SerializeData(feedDataSource);
                    }
                }
                bUpdated = true;
            }
            // After a reorder, the table is saved back and any open edit is dropped before the
            // grid rebinds with the new order.
            if (bUpdated == true)
            {
                DataSourceGeneralSettings.Visible = false;
                this.ViewState["SourceGridTable"] = SourcesTable;
                this.ViewState["CurrentSettingUid"] = null;
                InitForm();
            }
        }
        /// <summary>
        /// Swaps the visible type panel when the user picks a type and replaces the editor text
        /// with that type's default XSLT, discarding any custom XSLT typed so far.
        /// </summary>
        private void DataSourceTypeRadioButton_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Hide data source panels
            Panel pnl = RSSDataSourcePanel;
            pnl.Visible = false;
            Panel TwitterDataSourcePanel1 = TwitterDataSourcePanel;
            TwitterDataSourcePanel1.Visible = false;
            // Enum.Parse throws if the selected value is not a DataSourceListType name; the list's
            // values come from CreateNewDataSourceButton_Init.
            switch ((DataSourceListType)Enum.Parse(typeof(DataSourceListType), DataSourceTypeRadioButton.SelectedValue))
            {
                case DataSourceListType.RSS:
                    RSSDataSourcePanel.Visible = true;
                    DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("atom.xslt");
                    break;
                case DataSourceListType.Twitter:
                    TwitterDataSourcePanel.Visible = true;
                    TwitterUserPanel.Visible = true;
                    DataSourceXslEditor.Text = WebHelper.GetLayoutFileAsString("twitter.xslt");
                    break;
            }
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            SaveCurrentSettings();
        }
        /// <summary>
        /// Writes the form back into the table: it updates the row being edited or adds a new one,
        /// then closes the form and rebinds the grid.
        /// </summary>
        private void SaveCurrentSettings()
        {
            // With no source open in the form there is nothing to save, so the click does nothing.
            if (this.ViewState["CurrentSettingUid"] == null)
            {
                return;
            }
            // Validators run first; if any fails, the form stays open and neither the table nor
            // view state changes.
            this.Page.Validate();
            if (!this.Page.IsValid)
            {
                return;
            }
            DataTable SourcesTable = ((DataTable)this.ViewState["SourceGridTable"]).Copy();

            //find current row
            DataRow row = null;
            FeedDataSource feedDataSource = null;
            // Any value other than the empty Guid string is taken as the ID of an existing row.
            if (this.ViewState["CurrentSettingUid"].ToString() != Guid.Empty.ToString())
            {
                DataRow[] Result = SourcesTable.Select("ID='" + this.ViewState["CurrentSettingUid"].ToString() + "'");
                if (Result.Length > 0)
                {
                    row = Result[0];
                }
                //deserialize settings in data row
                feedDataSource = (FeedDataSource)this.DeserializeData(row["Settings"].ToString());
                // Restore weight
                feedDataSource.Weight = (int)row["Weight"];
            }
            else
            {
                //create datasource
                feedDataSource = new FeedDataSource();
                feedDataSource.ID = Guid.NewGuid();
                // New sources go last: with 3 rows, hidden ones included, the new weight is 4.
                feedDataSource.Weight = SourcesTable.Rows.Count + 1;
                // NewRow gives a detached row, which is added to the table only at the end,
                // through the RowState check.
                row = SourcesTable.NewRow();
            }
            if (row == null)
            {
                throw new NullReferenceException("row");
            }

            // Update settings from webcontrols
            feedDataSource.Name = DataSourceName.Text;
            // Sources default to read-only; only the Twitter branch sets this from the posting
            // checkbox.
            feedDataSource.IsReadOnly = true;

            // Only the params of the selected type are written; params already stored for the
            // other type are left in the object.
            switch ((DataSourceListType)Enum.Parse(typeof(DataSourceListType), DataSourceTypeRadioButton.SelectedValue))
            {
                case DataSourceListType.RSS:
                    feedDataSource.DataSourceType = DataSourceListType.RSS.ToString();
                    DataSourceInfo(feedDataSource, "_url", RSSUrlTextBox.Text);
                    DataSourceInfo(feedDataSource, "_auth", GetAccessControl());
                    DataSourceInfo(feedDataSource, "DisplayMode", ddlRSSDisplayMode.SelectedValue);
                    DataSourceInfo(feedDataSource, "MessageLengthMax", tbxMessageLengthMax1.Text);
                    DataSourceInfo(feedDataSource, "UserName", tbxUserName.Text);
                    DataSourceInfo(feedDataSource, "UserPass", tbxUserPass.Text);
                    DataSourceInfo(feedDataSource, "UserDomain", tbxUserDomain.Text);
                    //Xslt
                    string xsltA = WebHelper.GetLayoutFileAsString("atom.xslt");
                    // A custom XSLT is stored only when it differs from the default file,
                    // otherwise an empty string is stored, and binding falls back to the file.
                    if (!xsltA.Equals(DataSourceXslEditor.Text))
                    {
                        DataSourceInfo(feedDataSource, "_xslt", DataSourceXslEditor.Text);
                    }
                    else
                    {
                        DataSourceInfo(feedDataSource, "_xslt", string.Empty);
                    }
                    break;//RSS

                case DataSourceListType.Twitter:
                    feedDataSource.DataSourceType = DataSourceListType.Twitter.ToString();
                    DataSourceInfo(feedDataSource, "_screenname", TwitterScreenNameTextBox.Text);
                    string pin = DataSourceInfo(feedDataSource, "_pin");
                    // The token exchange runs only when the pin differs from the stored one; an
                    // unchanged pin keeps the existing token and secret.
                    if (!pin.Equals(TwitterPinTextBox.Text))
                    {
                        DataSourceInfo(feedDataSource, "_pin", TwitterPinTextBox.Text);
                        // Uses the secret kept in the hidden field when the form was opened, so
                        // the pin must come from the authorization URL issued with that same
                        // secret.
                        TweetSharp.OAuthAccessToken AccessTokenAndSecret = FeedHelper.GetAccessToken(TwitterAuthToken.Value, TwitterPinTextBox.Text);
                        DataSourceInfo(feedDataSource, "_Token", AccessTokenAndSecret.Token);
                        DataSourceInfo(feedDataSource, "_TokenSecret", AccessTokenAndSecret.TokenSecret);
                    }
                    // Allowing posting clears IsReadOnly, the inverse of how BindCurrentSetting
                    // shows it.
                    feedDataSource.IsReadOnly = !AllowPostingCheckbox.Checked;
                    DataSourceInfo(feedDataSource, "delete", AllowDeletingCheckbox.Checked.ToString());
                    //Xslt
                    string xsltT = WebHelper.GetLayoutFileAsString("twitter.xslt");
                    if (!xsltT.Equals(DataSourceXslEditor.Text))
                    {
                        DataSourceInfo(feedDataSource, "_xslt", DataSourceXslEditor.Text);
                    }
                    else
                    {
                        DataSourceInfo(feedDataSource, "_xslt", string.Empty);
                    }
                    break;//twitter
            }
            DataSourceInfo(feedDataSource, "Enabled", DataSourceShow.Checked.ToString());
            // int.Parse throws on text that isn't a whole number.
            feedDataSource.DisplayMax = int.Parse(MaxItemsTextBox.Text);
            // Flush settings to datarow
            row["Name"] = feedDataSource.Name;
            // The display columns are copied from the updated object, and Settings is serialized
            // after every field above is set, so the row and its stored object agree.
            row["Type"] = DataSourceTypeRadioButton.SelectedValue;
            row["AllowShow"] = DataSourceShow.Checked;
            row["Settings"] = SerializeData(feedDataSource);
            row["ID"] = feedDataSource.ID.ToString();
            row["Weight"] = feedDataSource.Weight;
            DataSourceInfo(feedDataSource, "Enabled", DataSourceShow.Checked.ToString());
            // Visible follows the show checkbox, so a source saved as not shown stays in the table
            // and in Properties but is filtered out of the grid.
            row["Visible"] = DataSourceShow.Checked;
            // Only a new row is still detached here; an existing row already belongs to the table
            // and is updated in place.
            if (row.RowState == DataRowState.Detached)
            {
                SourcesTable.Rows.Add(row);
            }
            this.ViewState["SourceGridTable"] = SourcesTable;
            // Clearing the edit key closes the form; InitForm then rebinds the grid from the saved
            // table and hides the settings panel.
            this.ViewState["CurrentSettingUid"] = null;
            InitForm();
        }
        /// <summary>
        /// Turns the credential radios into the stored auth string; SetAccessControls reads it
        /// back, and "None" is returned when nothing else is checked.
        /// </summary>
        private string GetAccessControl()
        {
            if (rbtnCredentialsDefault.Checked)
                return "Default";
            if (rbtnCredentialsElevated.Checked)
                return "Elevated";
            if (rbtnCredentialsCustom.Checked)
                return "Custom";
            return "None";
        }
        /// <summary>
        /// Closes the form without touching the table, so unsaved form changes are discarded while
        /// saved ones stay.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.ViewState["CurrentSettingUid"] = null;
            DataSourceGeneralSettings.Visible = false;
        }
        /// <summary>
        /// Builds the HTML for a source's title: an icon chosen by type, a tooltip saying enabled
        /// or disabled, then the name.
        /// </summary>
        public string GetDataSourceTitle(bool val, string sName, string sType)
        {
            // The name is HTML-encoded before it goes into the markup, since the result is
            // returned as raw HTML.
            sName = HttpUtility.HtmlEncode(sName);
            if (sType == DataSourceListType.RSS.ToString())
            {

                if (val == true)
                {
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, "rss.gif"),
                        sName,
                        ResourceHelper.GetLocalizedString("DataToolPart_DSEnabled"));
                }
                else
                {
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, "rss.gif"),
                        sName,
                        ResourceHelper.GetLocalizedString("DataToolPart_DSDisabled"));
                }
            }
            if (sType == DataSourceListType.Twitter.ToString())
            {
                if (val == true)
                {
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, "twitter.gif"),
                        sName,
                        ResourceHelper.GetLocalizedString("DataToolPart_DSEnabled"));
                }
                else
                {
                    return string.Format(
                        "<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
                        ResourceHelper.ResolveImageUrl(this.Page, "twitter.gif"),
                        sName,
                        ResourceHelper.GetLocalizedString("DataToolPart_DSDisabled"));
                }
            }
            // A type that is neither RSS nor Twitter gets no icon, only the encoded name.
            return sName;
        }
        #endregion
    }
}
