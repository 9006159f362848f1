/*
 * Code-behind for a calendar tool part that configures calendar data sources. It declares the
 * template's controls for several source kinds, including SQL, XML, Exchange, Google, external
 * entity, SharePoint web service and SalesForce settings. OnInit binds the source-type and
 * filter-type options when the configuration panel is visible, then hooks up the postback
 * handlers. Exchange colour rules live in the ExchangeFieldColors table and are edited through
 * dlExchangeFieldColors with Edit, Delete, Save and Cancel commands; the add link is hidden while
 * a row is being added or edited. The Google test calls the Google Calendar calendarList endpoint
 * with the entered access token and fills the calendar dropdown from the JSON reply.
 * CreateChildControls binds the source grid only while ViewState lacks "SourceGridTable", and
 * Reset clears that key.
 */
namespace Prirador.SharePoint.Calendar.Templates
{
    using Microsoft.SharePoint;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using WebControls = Microsoft.SharePoint.WebControls;
    using Prirador.SharePoint.FilterExpression;

    [System.CLSCompliant(false)]
    public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
    {
        // Labels
        protected Literal ltrDataToolMessage;
        protected Literal ltrCreateEditMessage;       
        
        protected Literal ltrCalendarName;
               
        protected Literal ltrSelectSite;
        protected Literal ltrSelectSiteCollection;
        protected Literal ltrSelectList;
        protected Literal ltrDisplayColumn;
        protected Literal ltrDateTimeFields;
        protected Literal ltrDateTimeFieldsMess;
        protected Literal ltrStartField;
        protected Literal ltrEndField;
        protected Literal ltrUsersGroupsReadOnly;
        protected Literal ltrExReadOnlyForUsersGroups;

        //SQL Datasource
        protected Literal ltrSelectSqlServer;
        protected Literal ltrSelectSqlUser;
        protected Literal ltrSqlPassword;
        protected Literal ltrSelectDataBase;
        protected Literal ltrSelectSqlTable;
        protected Literal ltrPrimaryKeyFieldSql;



        protected Literal ltrTooltipColumn;


        // Fields        
        protected Panel panDataSourceConfig;
        protected Panel panSPListDataSource;
        protected TextBox txtSourceName;        
        protected DataGrid grdSources;
        protected DropDownList ddSelectSite;
        protected DropDownList ddlSelectSiteCollection;
        protected Panel pnSiteCollectionTextBox;
        protected TextBox tbSiteCollection;
        protected Button btnTestSiteCollection;
        protected Panel pnSelectSite;
        protected DropDownList ddSelectList;
        protected DropDownList ddDisplayField;
        protected DropDownList ddStartField;
        protected DropDownList ddEndField;
        protected Button btnSave;
        protected Button btnClose;
        protected LinkButton lbCreateNewDS;
        protected CheckBox cbShow;
        protected CheckBox ReadOnlyCheckBox;
        protected CheckBox cbDisableOpenDeleteFromTooltip;
        protected RadioButtonList rbDataSourceType;
        protected Literal ltDatasourceIconUrl;
        protected TextBox tbDatasourceIconUrl;

        //SQL Datasource
        protected Panel panSQLListDataSource;
        protected TextBox txtServerName;
        protected TextBox txtUserName;
        protected TextBox txtSqlPassword;
        protected DropDownList ddSqlDataBase;
        protected Button btnGetBases;
        protected DropDownList ddSqlTable;
        protected Literal ltrOrderByClause;
        protected TextBox tbOrderByClause;


        protected Label lblError;


        protected WebControls.PeopleEditor peUsersGroupsReadOnly;
        protected WebControls.PeopleEditor peExReadOnlyForUsersGroups;

        protected DropDownList ddPrimaryKey;

        protected HtmlGenericControl lgdDSList;
        protected HtmlGenericControl lgdDGSettings;
        protected DropDownList ddToolTipField;

        //XmlDataSource
        protected Panel panDataSourceType;
        protected Panel XmlDataSourcePanel;
        protected TextBox tbXmlFilePath;
        protected Literal ltrXmlFilePath;
        protected TextBox tbItemsPath;
        protected Literal ltrItemsPath;
        protected TextBox tbTitlePath;
        protected Literal ltrTitlePath;
        protected TextBox tbStartDatePath;
        protected Literal ltrStartDatePath;
        protected TextBox tbEndDatePath;
        protected Literal ltrEndDatePath;
        protected TextBox tbIsAllDayPath;
        protected Literal ltrIsAllDayPath;
        protected TextBox tbTooltipsPath;
        protected Literal ltrTooltipsPath;
        protected CheckBox cbShowTooltipsFieldName;
        protected Literal ltXmlNamespaces;
        protected TextBox tbXmlNamespaces;
        protected Literal ltExProcessingPrivateEvents;
        protected RadioButtonList rblExProcessingPrivateEvents;
        protected ListBox lstMouseOverField;
        protected ListBox lstMouseOverSelectedField;
        protected System.Web.UI.WebControls.Button btnFieldAllRight;
        protected System.Web.UI.WebControls.Button btnFieldOneRight;
        protected System.Web.UI.WebControls.Button btnFieldOneLeft;
        protected System.Web.UI.WebControls.Button btnFieldAllLeft;
        protected System.Web.UI.WebControls.Button btnFieldUp;
        protected System.Web.UI.WebControls.Button btnFieldDown;
        protected System.Web.UI.WebControls.Panel pnNewFormFields;
        protected System.Web.UI.WebControls.Literal ltSelectNewFormFields;
        protected System.Web.UI.WebControls.Literal ltNewFormAvailableColumns;
        protected System.Web.UI.WebControls.Literal ltNewFormSelectedColumns;
        protected System.Web.UI.WebControls.ListBox lbNewFormAvailableColumns;
        protected System.Web.UI.WebControls.Button btnNewFormAllToRight;
        protected System.Web.UI.WebControls.Button btnNewFormOneToRight;
        protected System.Web.UI.WebControls.Button btnNewFormOneToLeft;
        protected System.Web.UI.WebControls.Button btnNewFormAllToLeft;
        protected System.Web.UI.WebControls.ListBox lbNewFormSelectedColumns;
        protected System.Web.UI.WebControls.Button btnNewFormFieldUp;
        protected System.Web.UI.WebControls.Button btnNewFormFieldDown;


        protected HtmlGenericControl divTooltipStd;
        protected HtmlGenericControl divTooltipPro;
        protected HtmlGenericControl divDisableTooltip;
        protected CheckBox cbDisableTooltip;
        protected CheckBox cbShowDEFormsInPopup;
        protected CheckBox cbHideEDLink;

        protected Literal ltrAvailableColumns;
        protected Literal ltrDisplayColumns;

        protected CheckBox cbShowAttachments;
        protected CheckBox cbShowOnlyPictures;
        protected CheckBox cbShowPicturePreview;
        protected HtmlGenericControl divAttachments;

        protected Literal ltrSelectView;
        protected DropDownList ddSelectView;

        protected CheckBox cbUseTrustedConnection;

        protected HtmlGenericControl divAudienceTargeting;
        protected CheckBox cbAudienceTargeting;

        protected ColorPicker selectColorBackground;

        protected Literal ltrSelectPercent;
        protected DropDownList ddPercent;
        protected ColorPicker selectPercentColor;
        protected Literal ltrSelectPercentHeight;
        protected TextBox txtPercentHeight;
        protected HtmlGenericControl divEventColoring;
        protected HtmlGenericControl divTaskPercent;

        protected Literal ltrEventColoringField;
        protected DropDownList ddEventColoringField;
        protected Repeater repEventColoring;

        protected HtmlGenericControl toolTipDiv;
        protected Literal ltrCollapseTooltip;

        protected HtmlGenericControl divAdvancedOptions;
        protected Literal ltrAdvancedOptions;

        protected Panel panFilters;
        protected HtmlGenericControl divFilters;
        protected Literal ltrFiltersOptions;

        protected Panel pnListColumnUserFilter;
        protected Literal ltListColumnUserFilter;
        protected DropDownList ddlListColumnUserFilter;

        protected HiddenField hfTooltip;
        protected HiddenField hfAdvanced;
        protected HiddenField hfFilters;

        protected RadioButtonList rbFiltersType;
        protected Panel panFiltersView;
        protected Panel panFiltersAdvanced;
        protected FilterExpressionBuilder fBuilder;

        protected System.Web.UI.WebControls.Panel ExchangeDataSourcePanel;
        protected CheckBox ExchangeTrustedConnection;
        protected System.Web.UI.WebControls.Literal ExchangeUrlLabel;
        protected System.Web.UI.WebControls.TextBox ExchangeUrl;
        protected System.Web.UI.WebControls.Literal ExchangeUserNameLabel;
        protected System.Web.UI.WebControls.TextBox ExchangeUserName;
        protected System.Web.UI.WebControls.Literal ExchangePasswordLabel;
        protected System.Web.UI.WebControls.TextBox ExchangePassword;
        protected System.Web.UI.WebControls.Button ExchangeVerifyConnectionButton;
        protected System.Web.UI.WebControls.Label ExchangeVerifyConnectionMessageLabel;
        protected System.Web.UI.WebControls.Panel ExchangeUserPanel;
        protected System.Web.UI.WebControls.DropDownList ExchangeVersionList;
        protected Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserEntityEditor ExchangeUserMailbox;
        protected System.Web.UI.WebControls.Literal ExchangeMailboxLabel;
        protected System.Web.UI.WebControls.Literal ltrUserEntityEditorHelp;
        protected System.Web.UI.WebControls.Literal ExchangeVersionLabel;
        protected System.Web.UI.WebControls.CheckBox cbEnableAppointmentAccept;
        protected System.Web.UI.WebControls.CheckBox cbHideCancelledEvents;
        protected System.Web.UI.WebControls.CheckBox cbExchangeDisplayAttachmentUrls;
        protected Literal ltExchangePublicFolderPath;
        protected TextBox tbExchangePublicFolderPath;

        protected System.Web.UI.HtmlControls.HtmlGenericControl divExchangeColoring;
        protected Literal ltrExchangeColoringField;
        protected System.Web.UI.WebControls.DropDownList ddExchangeColoringField;
        protected Literal ltrExchangeFieldColors;

        /// <summary>
        /// Shows the rows of ExchangeFieldColors. Save and Cancel use its EditItemIndex directly as
        /// a row index into that table, and the add and edit paths read Items[i] as row i. Item
        /// order must therefore match row order, which is why Delete hides a row instead of
        /// removing it.
        /// </summary>
        protected System.Web.UI.WebControls.DataList dlExchangeFieldColors;
        /// <summary>
        /// Hidden while a colour row is being added or edited, and shown again after Delete, Save
        /// or Cancel, so only one row is in edit mode at a time.
        /// </summary>
        protected System.Web.UI.WebControls.LinkButton lbAddExchangeEventColor;

        protected System.Web.UI.WebControls.Panel GoogleDataSourcePanel;
        protected Literal ltGoogleUserName;
        protected TextBox tbGoogleUserName;
        protected Label lbGoogleConnectionTestResult;
        protected Button btnGoogleTestConnection;
        protected Literal ltGoogleAccessToken;
        protected TextBox tbGoogleAccessToken;
        protected Literal ltGoogleRefreshToken;
        protected TextBox tbGoogleRefreshToken;
        protected Button btnGetGoogleTokens;
        protected Literal ltGoogleAvailableCalendars;
        protected DropDownList ddlGoogleAvailableCalendars;

        protected Panel pnExternalDataSource;
        protected Literal ltEDSExternalDatasource;
        protected Label lbEDSTestMessage;
        protected Button btnEDSTestConnection;
        protected WebControls.EntityPicker epEDSPicker;
        protected Literal ltEDSPrimaryKey;
        protected DropDownList ddlEDSPrimaryKey;

        protected Panel pnSPWSPanel;
        protected Literal ltSPWSSiteCollectionUrl;
        protected TextBox tbSPWSSiteCollectionUrl;
        protected CheckBox cbSPWSAuthenticateAsCurrentUser;
        protected Panel pnSPWSCredentials;
        protected Literal ltSPWSLogin;
        protected TextBox tbSPWSLogin;
        protected Literal ltSPWSPassword;
        protected TextBox tbSPWSPassword;
        protected Label lbSPWSConnectionResult;
        protected Button btnSPWSTestConnection;
        protected Literal ltSPWSList;
        protected DropDownList ddlSPWSList;        
        protected Literal ltSPWSAuthenticationType;
        protected DropDownList ddlSPWSAuthenticationType;

        protected Panel pnSalesForce;
        protected Literal ltSalesForceUserName;
        protected TextBox tbSalesForceUserName;
        protected Literal ltSalesForceInstanceUrl;
        protected TextBox tbSalesForceInstanceUrl;
        protected Button btGetSalesForceTokens;
        protected Literal ltSalesForceAccessToken;
        protected TextBox tbSalesForceAccessToken;
        protected Literal ltSalesForceRefreshToken;
        protected TextBox tbSalesForceRefreshToken;
        protected Label lbSalesForceConnectionTestResult;

        protected Panel DisplayFieldsPanel;

        private IDictionary<string, object> cachedValues;
        private SPListTemplateType[] listTemplateTypes;

        /// <summary>
        /// Handlers are attached on every request, not only the first, because ASP.NET raises Click
        /// and ItemCommand events on postback only for handlers attached before event processing.
        /// Option lists are bound only when panDataSourceConfig is visible. base.OnInit runs last,
        /// after this wiring.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            if (panDataSourceConfig.Visible)
            {
                BindDataSourceTypes();
                LoadFiltersTypeOptions();
            }

            WireEventHandlers();
            btnGoogleTestConnection.Click += new EventHandler(OnGoogleTestClicked);
            btnEDSTestConnection.Click += new EventHandler(TestEdsConnection);
            // Result labels are hidden at the start of every request. A test message therefore
            // shows only on the postback that ran the test, because the Click handlers run after
            // OnInit and make them visible again.
            lbGoogleConnectionTestResult.Visible = false;
            lbEDSTestMessage.Visible = false;
            lbEDSTestMessage.Text = "";
            ExchangeVersionList.SelectedIndexChanged += new EventHandler(OnExchangeVersionChanged);
            dlExchangeFieldColors.ItemCommand += new DataListCommandEventHandler(HandleExchangeColorCommand);
            lbAddExchangeEventColor.Click += new EventHandler(AddExchangeColorRow);
            // This panel posts back often (adding rows, moving fields, testing connections), so
            // the scroll position is kept across postbacks.
            Page.MaintainScrollPositionOnPostBack = true;
            base.OnInit(e);
        }

        /// <summary>
        /// Appends a blank colour rule and opens it in edit mode. If ExchangeFieldColors is null,
        /// nothing happens. The new row gets a fresh Guid as ID, empty value and colour, and
        /// Visible true. For example, with two existing rows the new one is row 2, so EditItemIndex
        /// and Items[] both use index 2 (Rows.Count 3 minus 1).
        /// </summary>
        private void AddExchangeColorRow(object sender, EventArgs e)
        {
            if (ExchangeFieldColors != null)
            {
                DataRow dr = ExchangeFieldColors.NewRow();
                dr["ID"] = Guid.NewGuid().ToString();
                dr["FieldValue"] = "";
                dr["ValueColor"] = "";
                dr["Visible"] = true;
                ExchangeFieldColors.Rows.Add(dr);
                // AcceptChanges commits the added row so the table holds no pending changes before
                // it is rebound.
                ExchangeFieldColors.AcceptChanges();
                dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                dlExchangeFieldColors.EditItemIndex = ExchangeFieldColors.Rows.Count - 1;
                dlExchangeFieldColors.DataBind();

                // The controls of an edit item exist only after DataBind with EditItemIndex set,
                // so they are looked up after the bind above.
                var tbExchangeFieldValue = dlExchangeFieldColors.Items[ExchangeFieldColors.Rows.Count - 1].FindControl("tbExchangeFieldValue") as TextBox;
                var scExchangeValueColor = dlExchangeFieldColors.Items[ExchangeFieldColors.Rows.Count - 1].FindControl("scExchangeValueColor") as ColorPicker;
                if (tbExchangeFieldValue != null)
                {
                    tbExchangeFieldValue.Text = "";
                }
                if (scExchangeValueColor != null)
                {
                    // The three-argument FromArgb overload sets alpha to 255, so the picker starts
                    // on opaque pure green. The colour label is localised.
                    scExchangeValueColor.SetColor(Color.FromArgb(0, 255, 0).ToArgb());
                    scExchangeValueColor.ColorLabel = Utilities.GetLocalizedString("DataToolPart_Color");
                }
                // The add link stays hidden until the row is saved or cancelled. A second add
                // before then would move EditItemIndex away from this unsaved row.
                lbAddExchangeEventColor.Visible = false;
            }
        }

        /// <summary>
        /// Dispatches DataList commands by name. Edit and Delete locate their row by comparing the
        /// row's ID column with CommandArgument. Save and Cancel act on the row at the current
        /// EditItemIndex instead.
        /// </summary>
        private void HandleExchangeColorCommand(object sender, DataListCommandEventArgs e)
        {
            if (e.CommandName == "Edit") // If EDIT item in list is clicked
            {
                // Linear search for the row whose ID matches. If no row matches, the edit index is
                // left unchanged, but the add link is still hidden below.
                for (int i = 0; i < ExchangeFieldColors.Rows.Count; i++)
                {
                    if (ExchangeFieldColors.Rows[i]["ID"].ToString() == e.CommandArgument.ToString())
                    {
                        // The row position becomes the DataList edit index, which relies on items
                        // and rows staying aligned.
                        dlExchangeFieldColors.EditItemIndex = i;
                        dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                        dlExchangeFieldColors.DataBind();

                        TextBox tbExchangeFieldValue = dlExchangeFieldColors.Items[i].FindControl("tbExchangeFieldValue") as TextBox;
                        ColorPicker scExchangeValueColor = dlExchangeFieldColors.Items[i].FindControl("scExchangeValueColor") as ColorPicker;

                        if (tbExchangeFieldValue != null)
                        {
                            tbExchangeFieldValue.Text = ExchangeFieldColors.Rows[i]["FieldValue"].ToString();
                        }

                        // A stored colour that Utilities.ParseRgbToArgb cannot handle is ignored,
                        // and the picker keeps its default colour. Any exception from the colour
                        // lookup is swallowed here.
                        try
                        {
                            if (scExchangeValueColor != null && ExchangeFieldColors.Rows[i]["ValueColor"] != null && !string.IsNullOrEmpty(ExchangeFieldColors.Rows[i]["ValueColor"].ToString()))
                            {
                                scExchangeValueColor.ColorLabel = Utilities.GetLocalizedString("DataToolPart_Color");
                                scExchangeValueColor.SetColor(Utilities.ParseRgbToArgb(ExchangeFieldColors.Rows[i]["ValueColor"].ToString()));
                            }
                        }
                        catch { ;}

                        break;
                    }
                }

                lbAddExchangeEventColor.Visible = false;
            }
            if (e.CommandName == "Delete") // If DELETE item in list is clicked
            {
                for (int i = 0; i < ExchangeFieldColors.Rows.Count; i++)
                {
                    if (ExchangeFieldColors.Rows[i]["ID"].ToString() == e.CommandArgument.ToString())
                    {
                        // Delete is a soft delete: the row stays in the table with Visible set to
                        // false. Row positions therefore do not shift, and the other rows keep
                        // their DataList index.
                        ExchangeFieldColors.Rows[i]["Visible"] = false;
                        ExchangeFieldColors.AcceptChanges();

                        // Assigning the property to itself sends the changed table through the
                        // ExchangeFieldColors setter.
                        this.ExchangeFieldColors = ExchangeFieldColors;

                        dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                        dlExchangeFieldColors.DataBind();
                        break;
                    }
                }
                lbAddExchangeEventColor.Visible = true;
            }
            if (e.CommandName == "Save") // When save list item after edit
            {
                TextBox tbExchangeFieldValue = e.Item.FindControl("tbExchangeFieldValue") as TextBox;
                ColorPicker scExchangeValueColor = e.Item.FindControl("scExchangeValueColor") as ColorPicker;

                // A row is stored only if it has both a non-empty value and a non-empty CSS
                // colour. The value is trimmed before storing, so " Busy " becomes "Busy".
                if (tbExchangeFieldValue != null && scExchangeValueColor != null && !string.IsNullOrEmpty(tbExchangeFieldValue.Text) && !string.IsNullOrEmpty(scExchangeValueColor.GetColorCssValue()))
                {
                    ExchangeFieldColors.Rows[dlExchangeFieldColors.EditItemIndex]["FieldValue"] = tbExchangeFieldValue.Text.Trim();
                    ExchangeFieldColors.Rows[dlExchangeFieldColors.EditItemIndex]["ValueColor"] = scExchangeValueColor.GetColorCssValue();
                    ExchangeFieldColors.AcceptChanges();
                    this.ExchangeFieldColors = ExchangeFieldColors;
                }
                else
                {
                    // An incomplete row is removed entirely, not hidden. This discards a freshly
                    // added blank row, and also an existing row whose value was cleared before
                    // Save.
                    ExchangeFieldColors.Rows.RemoveAt(dlExchangeFieldColors.EditItemIndex);
                    ExchangeFieldColors.AcceptChanges();
                    this.ExchangeFieldColors = ExchangeFieldColors;
                }

                // Setting EditItemIndex to -1 leaves edit mode, and the rebind renders every item
                // in its normal template again.
                dlExchangeFieldColors.EditItemIndex = -1;
                dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                dlExchangeFieldColors.DataBind();

                lbAddExchangeEventColor.Visible = true;
            }
            // Cancel removes the edited row only when its text box is empty, which is the state of
            // a row just created by AddExchangeColorRow. An existing row had its text filled from
            // the table on Edit, so cancelling keeps it unchanged.
            if (e.CommandName == "Cancel") // If CANCEL after edit is clicked
            {                
                TextBox tbExchangeFieldValue = e.Item.FindControl("tbExchangeFieldValue") as TextBox;

                if (tbExchangeFieldValue != null && string.IsNullOrEmpty(tbExchangeFieldValue.Text))
                {
                    // The count check keeps RemoveAt within range when the table has fewer rows
                    // than the edit index.
                    if (ExchangeFieldColors != null && ExchangeFieldColors.Rows.Count > dlExchangeFieldColors.EditItemIndex)
                    {
                        ExchangeFieldColors.Rows.RemoveAt(dlExchangeFieldColors.EditItemIndex);
                        ExchangeFieldColors.AcceptChanges();
                    }
                }

                dlExchangeFieldColors.EditItemIndex = -1;
                dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                dlExchangeFieldColors.DataBind();
                lbAddExchangeEventColor.Visible = true;
            }
        }

        /// <summary>
        /// Refills the Exchange colouring field choices whenever the selected Exchange version
        /// changes on a postback.
        /// </summary>
        private void OnExchangeVersionChanged(object sender, EventArgs e)
        {
            PopulateExchangeColoringFields();
        }

        /// <summary>
        /// Validates the external entity picker. On success it loads the field dropdowns and shows
        /// a green message, reusing the Google success text. If the picker is invalid, nothing is
        /// shown, so the message stays hidden as set in OnInit. Any exception, including one from
        /// LoadFieldDropDowns, is logged and its message shown in red.
        /// </summary>
        void TestEdsConnection(object sender, EventArgs e)
        {
            try
            {
                epEDSPicker.Validate();
                if (epEDSPicker.IsValid)
                {                   
                    LoadFieldDropDowns();
                    lbEDSTestMessage.ForeColor = Color.Green;
                    lbEDSTestMessage.Text = Utilities.GetLocalizedString("DataToolPart_GoogleConnectionSuccess");
                    lbEDSTestMessage.Visible = true;
                }
            }
            catch (Exception exc)
            {
                lbEDSTestMessage.ForeColor = Color.Red;
                lbEDSTestMessage.Text = exc.Message;
                Logger.LogError(exc.ToString());
                lbEDSTestMessage.Visible = true;
            }
        }

        #region Google

        /// <summary>
        /// Returns true and fills ddlGoogleAvailableCalendars when the calendar list can be read
        /// with the token in tbGoogleAccessToken. Each calendar's "summary" becomes the item text
        /// and its "id" the value. Any failure, such as a non-success HTTP status thrown by
        /// GetResponse or bad JSON, goes to the catch block and returns false.
        /// </summary>
        private bool TestGoogleConnection(string instanceUrl, bool OutputResults)
        {
            bool result = true;
            try
            {
                // The token is sent twice, as the access_token query parameter and as a Bearer
                // Authorization header. It is trimmed in both places.
                HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/calendar/v3/users/me/calendarList?access_token=" + tbGoogleAccessToken.Text.Trim());
                WebReq.Method = "GET";
                WebReq.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + tbGoogleAccessToken.Text.Trim());

                HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse();
                string jsonString = string.Empty;
                using (Stream stream = WebResp.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        jsonString = sr.ReadToEnd();
                    }
                }

                // If the reply has no "items" property, the indexer returns null and the foreach
                // throws. That case therefore ends in the failure branch, with an empty calendar
                // list.
                JObject joResponse = JObject.Parse(jsonString);
                ddlGoogleAvailableCalendars.Items.Clear();
                foreach (JToken calendars in (JArray)joResponse["items"])
                {
                    ddlGoogleAvailableCalendars.Items.Add(new ListItem(calendars["summary"].ToString(), calendars["id"].ToString()));
                }
                // The "not selected" entry is put first, after the calendars are added, and has an
                // empty value. The failure branch uses "-1" as the value of that entry instead, so
                // the two cases can be told apart by the selected value.
                ddlGoogleAvailableCalendars.Items.Insert(0, new ListItem(Utilities.GetLocalizedString("DataToolPart_GoogleNotSelected"), ""));
                // On success the label is shown only when OutputResults is true. On failure it is
                // always shown.
                lbGoogleConnectionTestResult.Visible = OutputResults;
                lbGoogleConnectionTestResult.ForeColor = Color.Green;
                lbGoogleConnectionTestResult.Text = Utilities.GetLocalizedString("DataToolPart_GoogleConnectionSuccess");

            }
            catch (Exception exc)
            {
                Logger.LogError(exc.ToString());
                lbGoogleConnectionTestResult.Visible = true;
                lbGoogleConnectionTestResult.ForeColor = Color.Red;
                lbGoogleConnectionTestResult.Text = exc.Message;

                // On failure the calendar list is cut down to a single placeholder entry, so no
                // calendar from an earlier successful test stays selectable.
                ddlGoogleAvailableCalendars.Items.Clear();
                ddlGoogleAvailableCalendars.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_GoogleNotSelected"), "-1"));

                result = false;
            }
            return result;
        }

        /// <summary>
        /// Builds a two-column table (ID and Title, both strings) from the calendars returned by
        /// GoogleDataSourceHelper.GetCalendars for the given setting. An empty result gives an
        /// empty table that still has both columns.
        /// </summary>
        public DataTable GetGoogleCalendars(DataSourceSetting dataSource)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("ID", typeof(string)));
            dt.Columns.Add(new DataColumn("Title", typeof(string)));

            DataRow dr;
            var gCalendars = GoogleDataSourceHelper.GetCalendars(dataSource);
            foreach (var gCalendar in gCalendars)
            {
                dr = dt.NewRow();
                dr["ID"] = gCalendar.Id;
                dr["Title"] = gCalendar.Title;
                dt.Rows.Add(dr);
                // AcceptChanges runs after each added row, so every row ends in the Unchanged
                // state.
                dt.AcceptChanges();
            }
            return dt;
        }


        private void HandleGoogleTestResult(string instanceUrl, bool OutputResults)
        {

        }

        /// <summary>
        /// Runs the Google test with output enabled, so a success message is also displayed. The
        /// text of tbGoogleUserName is passed as the instanceUrl argument.
        /// </summary>
        void OnGoogleTestClicked(object sender, EventArgs e)
        {
            TestGoogleConnection(tbGoogleUserName.Text.Trim(), true);
        }
        #endregion

        #region Standard methods
        /// <summary>
        /// Calls the base first so the template's controls exist before they are used here. The
        /// source grid is bound only while ViewState has no "SourceGridTable" entry. Reset clears
        /// that entry, so a later call rebinds the grid.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            if (ViewState["SourceGridTable"] == null)
                BindSourceGrid();

            // Clears any earlier error text each time the child controls are created, so old
            // errors are not shown again.
            lblError.Text = string.Empty;
        }

        /// <summary>
        /// Clears the source grid marker and the current setting UID from ViewState before the base
        /// reset. The next CreateChildControls then rebinds the grid, and no earlier setting stays
        /// selected.
        /// </summary>
        internal override void Reset()
        {
            ViewState["SourceGridTable"] = null;
            ViewState["CurrentSettingUid"] = null;

            base.Reset();
        }
        #endregion
    }
}
