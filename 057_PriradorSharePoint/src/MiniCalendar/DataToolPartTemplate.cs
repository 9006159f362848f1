/*
 * Edits the list of calendar data sources for a mini calendar web part. A grid shows the saved
 * sources, and an editor panel creates or changes one source of seven kinds: SharePoint list, SQL
 * table, XML file, Google calendar, external content type, SharePoint web service or Exchange.
 * Working state lives in ViewState: "SourceGridTable" holds one row per source with its serialized
 * DataSourceSetting, and "CurrentSettingUid" names the row under edit, with Guid.Empty meaning a
 * new one. LoadProperties must run before the first CreateChildControls, which builds that table
 * from the loaded config, and Properties turns the table back into a DataSourceConfig. Selector
 * handlers rebuild dependent dropdowns in a fixed chain ending in BindFieldsInfo, SaveGridSettings
 * copies the panel back into the row, and passwords are held in ViewState beside the server and
 * user they belong to.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Security;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Prirador.SharePoint.Exchange;

using Google.GData.Calendar;

using Microsoft.BusinessData;

using Microsoft.BusinessData.Infrastructure;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;

namespace Prirador.SharePoint.MiniCalendar
{
	/// <summary>
	/// Its public members are Properties, LoadProperties, GetDSTitle, ExecuteSpPKeys, ShowField and
	/// ResetViewState. The remaining members are event handlers, binding steps and helpers for
	/// them.
	/// </summary>
	public class DataToolPartTemplate : UserControl
	{
		#region [ ++++++ UI Components ++++++ ]
		protected Literal ltrDataToolMessage;
		protected Literal ltrCreateEditMessage;
		protected Literal ltrCalendarName;
		protected Literal ltrSelectSite;
		protected Literal ltrSelectList;
		protected Literal ltrDisplayColumn;
		protected Literal ltrDateTimeFields;
		protected Literal ltrDateTimeFieldsMess;
		protected Literal ltrStartField;
		protected Literal ltrEndField;

		protected Panel panDataSourceConfig;
		protected Panel panSPListDataSource;
		protected TextBox txtSourceName;

		/// <summary>
		/// Lists the sources from the ViewState table, filtered to rows marked Visible and sorted
		/// by Weight. Its Edit, Delete, Up and Down commands each work on a copy of that table and
		/// store the copy back.
		/// </summary>
		protected DataGrid grdSources;
		
		protected Literal ltrSelectSiteCollection;
		/// <summary>
		/// Holds site collection URLs, not IDs. The stored SPSiteCollectionId setting is also a
		/// URL, and the current site collection is the first entry.
		/// </summary>
		protected DropDownList ddlSelectSiteCollection;
		
		/// <summary>
		/// Shown in place of ddlSelectSiteCollection when AvailableSiteCollection refuses to list
		/// the farm. Every SharePoint-list lookup checks its Visible flag to decide whether the
		/// site collection URL comes from the dropdown or from tbSiteCollection.
		/// </summary>
		protected Panel pnSiteCollectionTextBox;
		protected TextBox tbSiteCollection;
		protected Button btnTestSiteCollection;
		
		/// <summary>
		/// Values are SPWeb IDs as GUID strings, produced by AvailableSpWebs. BindSpList,
		/// BindSpViewList and BindFieldsInfo parse them back into Guids.
		/// </summary>
		protected DropDownList ddSelectSite;
		/// <summary>
		/// Values are list GUID strings. The SharePoint-list binders index the web's list
		/// collection with new Guid(SelectedValue), so they check for an empty selection before
		/// that call.
		/// </summary>
		protected DropDownList ddSelectList;
		protected DropDownList ddDisplayField;
		protected DropDownList ddStartField;
		protected DropDownList ddEndField;

		protected Button btnSave;
		protected Button btnClose;
		protected LinkButton lbCreateNewDS;

		protected CheckBox cbShow;
		protected CheckBox ReadOnlyCheckBox;

		/// <summary>
		/// Item values are DataSourceListType names that are parsed back with Enum.Parse. Item
		/// values and enum names must therefore stay in step.
		/// </summary>
		protected RadioButtonList rbDataSourceType;

		protected Literal ltDatasourceIconUrl;
		protected TextBox tbDatasourceIconUrl;

		protected Panel panSQLListDataSource;
		protected Literal ltrSelectSqlServer;
		protected Literal ltrSelectSqlUser;
		protected Literal ltrSqlPassword;
		protected Literal ltrSelectDataBase;
		protected Literal ltrSelectSqlTable;
		protected Literal ltrPrimaryKeyFieldSql;
		protected Literal ltrTooltipColumn;
		
		protected TextBox txtServerName;
		protected TextBox txtUserName;
		protected TextBox txtSqlPassword;
		/// <summary>
		/// The first item is a placeholder with an empty value. BindSqlTable and BindFieldsInfo
		/// treat that empty value as "no database chosen".
		/// </summary>
		protected DropDownList ddSqlDataBase;
		protected Button btnGetBases;
		protected DropDownList ddSqlTable;

		protected Literal ltrOrderByClause;
		protected TextBox tbOrderByClause;
		
		protected Label lblError;
		/// <summary>
		/// Filled only on the SQL path, with the table's primary key columns. It follows a first
		/// item with an empty value.
		/// </summary>
		protected DropDownList ddPrimaryKey;

		protected HtmlGenericControl lgdDSList;
		protected HtmlGenericControl lgdDGSettings;

		/// <summary>
		/// When a source is opened, its selection is taken from the first entry of the stored
		/// ListToolTipField setting.
		/// </summary>
		protected DropDownList ddToolTipField;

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

		/// <summary>
		/// Holds the fields still available for the mouse-over text. The arrow buttons move fields
		/// between this list and lstMouseOverSelectedField, removing each moved field from the list
		/// it left.
		/// </summary>
		protected ListBox lstMouseOverField;
		/// <summary>
		/// The order of items here is the display order. The up and down buttons change it by
		/// swapping neighbouring items.
		/// </summary>
		protected ListBox lstMouseOverSelectedField;

		protected Button btnFieldAllRight;
		protected Button btnFieldOneRight;
		protected Button btnFieldOneLeft;
		protected Button btnFieldAllLeft;
		protected Button btnFieldUp;
		protected Button btnFieldDown;

		protected HtmlGenericControl divTooltipStd;
		protected HtmlGenericControl divDisableTooltip;
		protected CheckBox cbDisableTooltip;
		
		protected HtmlGenericControl divTooltipPro;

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

		/// <summary>
		/// Picks the source's item colour. It is stored as the CalendarColor setting through
		/// GetRgbString and read back through CalendarUtils.ParseRgbColor.
		/// </summary>
		protected ColorPicker selectColorBackground;

		protected Literal ltrSelectPercent;
		/// <summary>
		/// Offers Number fields for SharePoint lists, or columns whose type name contains "int" for
		/// SQL. The first, empty-valued item means no percent bar, and OnPreRender then hides
		/// selectPercentColor.
		/// </summary>
		protected DropDownList ddPercent;
		protected ColorPicker selectPercentColor;

		protected Literal ltrSelectPercentHeight;
		protected TextBox txtPercentHeight;

		protected HtmlGenericControl divEventColoring;

		protected Literal ltrEventColoringField;
		protected DropDownList ddEventColoringField;

		/// <summary>
		/// Holds one row per choice value or per site user, each with a hidden id and a small
		/// colour picker. SaveGridSettings reads those rows back into the ChoiceColor setting.
		/// </summary>
		protected Repeater repEventColoring;

		protected HtmlGenericControl toolTipDiv;
		protected Literal ltrCollapseTooltip;

		protected HtmlGenericControl divAdvancedOptions;
		protected Literal ltrAdvancedOptions;

		protected Panel panFilters;

		protected HtmlGenericControl divFilters;
		protected Literal ltrFiltersOptions;

		protected HiddenField hfTooltip;
		protected HiddenField hfAdvanced;
		/// <summary>
		/// Carries the expand state of the filter section between postbacks. The client script
		/// writes "1" or "0", and OnPreRender reads it to show or hide divFilters.
		/// </summary>
		protected HiddenField hfFilters;
		
		/// <summary>
		/// Values "0", "1" and "2" mean no filter, filtering by a list view, and an advanced CAML
		/// filter from fBuilder. PrepareComponentFiltersType creates these items.
		/// </summary>
		protected RadioButtonList rbFiltersType;
		
		protected Panel panFiltersView;
		protected Panel panFiltersAdvanced;
		
		/// <summary>
		/// Builds a CAML filter for the chosen list. Its provider's CamlSource is loaded from and
		/// saved to the FilterCAML setting.
		/// </summary>
		protected Prirador.SharePoint.FilterExpression.FilterExpressionBuilder fBuilder;

		protected Panel ExchangeDataSourcePanel;
		protected CheckBox ExchangeTrustedConnection;
		protected Literal ExchangeUrlLabel;
		protected TextBox ExchangeUrl;
		protected Literal ExchangeUserNameLabel;
		protected TextBox ExchangeUserName;
		protected Literal ExchangePasswordLabel;
		protected TextBox ExchangePassword;
		protected Button ExchangeVerifyConnectionButton;
		protected Label ExchangeVerifyConnectionMessageLabel;
		protected Panel ExchangeUserPanel;
		/// <summary>
		/// The selected value is stored as ExchangeVersion. It is also copied into the setting that
		/// CreateExchangeDataSourceSetting builds for connection checks.
		/// </summary>
		protected DropDownList ExchangeVersionList;

		// UI ADDED
		protected ExchangeUserEntityEditor ExchangeUserMailbox;
		protected Literal ExchangeMailboxLabel;
		protected Literal ltrUserEntityEditorHelp;
		protected Literal ExchangeVersionLabel;
		protected Literal ltExProcessingPrivateEvents;
		/// <summary>
		/// The selected value is stored as ExchangePrivateEventsProcessing.
		/// PrepareComponentSourceType expects three items already present and only replaces their
		/// texts.
		/// </summary>
		protected RadioButtonList rblExProcessingPrivateEvents;

		protected CheckBox cbEnableAppointmentAccept;

		#region GoogleDataSource
		protected Panel GoogleDataSourcePanel;

		protected Literal ltGoogleUserName;
		protected TextBox tbGoogleUserName;

		protected Literal ltGooglePassword;
		protected TextBox tbGooglePassword;

		protected Label lbGoogleConnectionTestResult;
		protected Button btnGoogleTestConnection;

		protected Literal ltGoogleAvailableCalendars;
		/// <summary>
		/// Values are calendar IDs cut from each entry's self URI. "-1" marks the placeholder used
		/// when nothing could be loaded.
		/// </summary>
		protected DropDownList ddlGoogleAvailableCalendars;
		#endregion

		#region External Content Type
		protected Panel pnExternalDataSource;
		protected Literal ltEDSExternalDatasource;
		protected Label lbEDSTestMessage;
		protected Button btnEDSTestConnection;
		/// <summary>
		/// Picks an external content type. Its PickedValue pair holds the LOB system instance and
		/// the entity, whose "Read List" view supplies the field lists.
		/// </summary>
		protected EntityPicker epEDSPicker;
		protected Literal ltEDSPrimaryKey;
		protected DropDownList ddlEDSPrimaryKey;
		#endregion

		#region "SharePoint web service"
		protected Panel pnSPWSPanel;
		protected Literal ltSPWSSiteCollectionUrl;
		protected Literal ltSPWSAuthenticationType;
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

		/// <summary>
		/// Passed to every CalendarListHelper call as the authentication type, and stored as
		/// SPWSAuthenticationType.
		/// </summary>
		protected DropDownList ddlSPWSAuthenticationType;
		#endregion

		protected Panel DisplayFieldsPanel;
		#endregion

		/// <summary>
		/// Config handed in by LoadProperties. Only its "DataSourceConfig" entry is read, and only
		/// when the grid table is first created.
		/// </summary>
		private IDictionary<string, object> dataSourceProp;

		#region ++++++[ Event Handlers ]++++++
        /// <summary>
        /// Builds the radio items and wires handlers during Init, ahead of postback event
        /// processing, so the change and click events raised later in this request reach these
        /// handlers.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // This control's ViewState holds passwords under the __SqlPassword,
            // __ExchangePassword, __GooglePassword and __SPWSPassword keys. This call makes the
            // page encrypt its view state.
            Page.RegisterRequiresViewStateEncryption();
            // The two radio lists are refilled only while the editor panel is visible. When the
            // panel is hidden, they keep whatever items they already carry.
            if (panDataSourceConfig.Visible)
            {
                PrepareComponentSourceType();
                PrepareComponentFiltersType();
            }

            PrepareEventHandlers();

            base.OnInit(e);

            // The Google and external-content test buttons are wired here rather than in
            // PrepareEventHandlers. Their result labels are hidden on every request, so a message
            // shows only on the postback that set it.
            btnGoogleTestConnection.Click += new EventHandler(btnGoogleTestConnection_Click);
            this.lbGoogleConnectionTestResult.Visible = false;
            this.btnEDSTestConnection.Click += new EventHandler(btnEDSTestConnection_Click);
            this.lbGoogleConnectionTestResult.Visible = false;
            this.lbEDSTestMessage.Visible = false;
            this.lbEDSTestMessage.Text = "";
        }

        /// <summary>
        /// Validates the picked external content type and, when it is valid, fills the field
        /// dropdowns from it through BindFieldsInfo. The success text reuses the Google connection
        /// string. Any exception, from validation or from the metadata catalog, is shown in red and
        /// logged.
        /// </summary>
        void btnEDSTestConnection_Click(object sender, EventArgs e)
        {
            try
            {
                this.epEDSPicker.Validate();
                if (this.epEDSPicker.IsValid)
                {
                    BindFieldsInfo();
                    lbEDSTestMessage.ForeColor = System.Drawing.Color.Green;
                    lbEDSTestMessage.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleConnectionSuccess");    
                    lbEDSTestMessage.Visible = true;   
                }
            }
            catch (Exception ex)
            {
                lbEDSTestMessage.ForeColor = System.Drawing.Color.Red;
                lbEDSTestMessage.Text = ex.Message;
                TraceLogger.WriteError(ex.ToString());   
                lbEDSTestMessage.Visible = true;
            }
        }

        /// <summary>
        /// Signs in to Google Calendar with the given credentials and loads the account's own
        /// calendars into ddlGoogleAvailableCalendars, returning true on success. On any exception
        /// it logs and shows the error, reduces the dropdown to the "-1" placeholder and returns
        /// false. showlbStatus governs only the success message; failures are shown either way.
        /// </summary>
        private bool ConnectAndPopulateWithGoogle(string userName, string password, bool showlbStatus)
        {
            bool res = true;
            try
            {
                // The string is the application name passed to the GData service.
                CalendarService service = new CalendarService("PriradorAjaxMiniCalendarWebPart");
                // Use the GData Library to setCredentials 
                service.setUserCredentials(userName, password);
                // Query for calendars    
                CalendarQuery query = new CalendarQuery();
                // This feed lists the calendars that the signed-in account owns.
                query.Uri = new Uri("https://www.google.com/calendar/feeds/default/owncalendars/full");
                CalendarFeed resultFeed = service.Query(query);
                // An empty feed leaves the dropdown untouched, so items from an earlier load stay
                // in it.
                if (resultFeed.Entries != null && resultFeed.Entries.Count > 0)
                {
                    ddlGoogleAvailableCalendars.Items.Clear();
                    foreach (CalendarEntry entry in resultFeed.Entries)
                    {
                        // The text is the calendar title and the value is the text after the last
                        // '/' of the entry's self URI. A URI ending in "/abc" yields "abc", which
                        // is what GoogleSelectedCalendar stores.
                        ddlGoogleAvailableCalendars.Items.Add(new ListItem(entry.Title.Text, entry.SelfUri.ToString().Substring(entry.SelfUri.ToString().LastIndexOf("/")+1)));
                    }
                }

                // OpenDataSourceForEdit passes false, so reopening a Google source fills the
                // dropdown without a success message.
                lbGoogleConnectionTestResult.Visible = showlbStatus;
                lbGoogleConnectionTestResult.ForeColor = System.Drawing.Color.Green;
                lbGoogleConnectionTestResult.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleConnectionSuccess");
            }
            catch (Exception e)
            {
                // Any failure, from sign-in to the feed query, is handled here.
                TraceLogger.WriteError(e.ToString());   
                lbGoogleConnectionTestResult.Visible = true;
                lbGoogleConnectionTestResult.ForeColor = System.Drawing.Color.Red;
                lbGoogleConnectionTestResult.Text = e.Message;
                ddlGoogleAvailableCalendars.Items.Clear();
                // "-1" is the placeholder value that SaveGridSettings stores as an empty
                // GoogleSelectedCalendar.
                ddlGoogleAvailableCalendars.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_GoogleNotSelected"), "-1"));
                res = false;
            }
            return res;
        }

        /// <summary>
        /// The password comes from GetGoogleRealPassword, so an empty password box reuses the
        /// password held for the same user name.
        /// </summary>
        void btnGoogleTestConnection_Click(object sender, EventArgs e)
        {
            ConnectAndPopulateWithGoogle(this.tbGoogleUserName.Text.Trim(), GetGoogleRealPassword(), true);
        }

		/// <summary>
		/// Builds the grid only when the ViewState table is absent, that is, on first load or after
		/// ResetViewState; otherwise the grid restores itself from view state. BindGrids also hides
		/// the editor panel.
		/// </summary>
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			if (this.ViewState["SourceGridTable"] == null)
				BindGrids();
            // Clears error text set on an earlier request. Binders that run later in this request
            // can still set it.
            lblError.Text = string.Empty;
		}

        /// <summary>
        /// Forgets the grid table and the open edit, so the next run of this class's
        /// CreateChildControls rebuilds the table from dataSourceProp. It calls the base
        /// CreateChildControls rather than the override, so nothing is rebound here.
        /// </summary>
        internal void ResetViewState()
        {
            this.ViewState["SourceGridTable"] = null;
            this.ViewState["CurrentSettingUid"] = null;
            base.CreateChildControls();
        }

		/// <summary>
		/// Runs the final visibility pass after all event handlers have run, so settings made by
		/// handlers can be overridden here. It also registers the client scripts the editor needs.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			if (panDataSourceConfig.Visible && panSQLListDataSource.Visible)
			{
				// Under Windows authentication the SQL user name and password boxes are disabled
				// here. The checkbox handler itself only stores values and rebinds.
				txtUserName.Enabled = txtSqlPassword.Enabled = !cbUseTrustedConnection.Checked;
			}
			if (panDataSourceConfig.Visible)
			{
				// The percent colour picker shows only once a percent field is chosen, because the
				// first ddPercent item has an empty value.
				selectPercentColor.SetDisplay(!string.IsNullOrEmpty(ddPercent.SelectedValue));
			}

			// "0" hides both filter panels, "1" shows the list-view panel and "2" shows the
			// advanced builder. Any other value, such as the empty value when nothing is selected,
			// leaves the panels as they are.
			switch (rbFiltersType.SelectedValue)
			{
				case "0":
					{
						panFiltersView.Visible = false;
						panFiltersAdvanced.Visible = false;
						break;
					}
				case "1":
					{
						panFiltersAdvanced.Visible = false;
						panFiltersView.Visible = true;
						break;
					}
				case "2":
					{
						panFiltersView.Visible = false;
						panFiltersAdvanced.Visible = true;
						break;
					}
			}

			// Texts are reapplied on every render so they follow the current culture.
			InitLabels();
			string smallColorScript = CalendarUtils.GetSmallColorChangeScript();
			string smallColorDropDownScript = CalendarUtils.GetSmallColorDropDownChangeScript();
			string colorChangeScript = CalendarUtils.GetColorChangeScript();
			// During an asynchronous postback, the two small-colour scripts and the colour-change
			// script are registered; on other requests only the colour-change script is. Each
			// script has a fixed key, and the IsStartupScriptRegistered checks keep it from being
			// registered twice.
			if (ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
			{
				if (!this.Page.ClientScript.IsStartupScriptRegistered("236A0338-383E-4ba4-BB4B-D5CFC1B33723"))
					this.Page.ClientScript.RegisterStartupScript(this.GetType(), "236A0338-383E-4ba4-BB4B-D5CFC1B33723", smallColorScript, true);
				if (!this.Page.ClientScript.IsStartupScriptRegistered("EE70AC5E-AF91-4977-BE00-D7A354CB9AAF"))
					this.Page.ClientScript.RegisterStartupScript(this.GetType(), "EE70AC5E-AF91-4977-BE00-D7A354CB9AAF", smallColorDropDownScript, true);
				if (!this.Page.ClientScript.IsStartupScriptRegistered("C577D1CD-B1AC-4566-8721-BB4B50D7F79E"))
					this.Page.ClientScript.RegisterStartupScript(this.GetType(), "C577D1CD-B1AC-4566-8721-BB4B50D7F79E", colorChangeScript, true);
			}
			if (!this.Page.ClientScript.IsStartupScriptRegistered("C577D1CD-B1AC-4566-8721-BB4B50D7F79E"))
				this.Page.ClientScript.RegisterStartupScript(this.GetType(), "C577D1CD-B1AC-4566-8721-BB4B50D7F79E", colorChangeScript, true);
			// The tooltip and advanced sections are hidden at render time, whatever the edit and
			// type-change handlers set for them.
			toolTipDiv.Visible = ltrCollapseTooltip.Visible = false;
			divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
			// {0} is the filter div, {1} the plus icon, {2} the caption and {3} the hidden field.
			// Clicking the icon toggles the div and records the new state in hfFilters.
			ltrFiltersOptions.Text = string.Format("<img style='border:0; cursor:hand;' onclick=\"CollapseExpandTooltip('{0}', this, '{3}');\" alt='' align='absmiddle' src='{1}' />{2}",
				divFilters.ClientID,
				this.Page.ResolveUrl("/_layouts/15/images/PriradorMiniCalendar/plusxp.gif"),
				CalendarUtils.GetLocalizedString("DataToolPart_FilterOptions"),
				hfFilters.ClientID
				);
			// The script toggles an element's display, writes '1' (shown) or '0' (hidden) into the
			// hidden field, and swaps 'plusxp' and 'minusxp' in the icon's src. It is registered
			// under the page type with a fixed key, so it is emitted once per page.
			string collapseExpandTooltip = @"
function CollapseExpandTooltip(id1, imgref, idHid)
{
	var obj = document.getElementById(id1);
	var hid = document.getElementById(idHid);
	if(obj.style.display == 'none')
	{
		obj.style.display = '';
		hid.value = '1';
	}
	else
	{
		obj.style.display = 'none';
		hid.value = '0';
	}
	if(imgref)
	{
		if(imgref.src.indexOf('plusxp')>=0)
		{
			var re = /plusxp/g;
			imgref.src = imgref.src.replace(re, 'minusxp');
		}
		else
		{
			var re = /minusxp/g;
			imgref.src = imgref.src.replace(re, 'plusxp');
		}
	}
}
";
			Page.ClientScript.RegisterStartupScript(Page.GetType(), "coll_exp", collapseExpandTooltip, true);

			// Restores the filter section from hfFilters. An empty value or "0" keeps it
			// collapsed; anything else expands it and switches the icon to the minus image to
			// match.
			if (string.IsNullOrEmpty(hfFilters.Value) || hfFilters.Value == "0")
				divFilters.Style[HtmlTextWriterStyle.Display] = "none";
			else
			{
				divFilters.Style[HtmlTextWriterStyle.Display] = "";
				ltrFiltersOptions.Text = ltrFiltersOptions.Text.Replace("plusxp", "minusxp");
			}

			// These controls are hidden on every render, whatever the edit or type-change code
			// set.
			ltrPrimaryKeyFieldSql.Visible = ddPrimaryKey.Visible = false;
			ltrTooltipsPath.Visible = tbTooltipsPath.Visible = cbShowTooltipsFieldName.Visible = false;
			cbEnableAppointmentAccept.Visible = false;

			ltDatasourceIconUrl.Visible = tbDatasourceIconUrl.Visible = false;

			ltEDSPrimaryKey.Visible = ddlEDSPrimaryKey.Visible = false;

			// Loads the filter builder's client script from the web resource embedded in the
			// builder's assembly.
			Page.ClientScript.RegisterClientScriptInclude("my_fbb_script",
				Page.ClientScript.GetWebResourceUrl(typeof(Prirador.SharePoint.FilterExpression.FilterExpressionBuilder), "Prirador.SharePoint.MiniCalendar.FilterExpression.Scripts.FilterExpressionBuilder.js"));

			base.OnPreRender(e);
		}

		/// <summary>
		/// Prepare component's event handlers
		/// </summary>
		private void PrepareEventHandlers()
		{
			// Edit opens the editor and Delete removes a row. ItemCommand handles Up and Down, but
			// the grid raises it for its other commands too.
			grdSources.EditCommand += new DataGridCommandEventHandler(GrdSourcesEditCommand);
			grdSources.DeleteCommand += new DataGridCommandEventHandler(GrdSourcesDeleteCommand);
			grdSources.ItemCommand += new DataGridCommandEventHandler(GrdSourcesItemCommand);

			// The site, list, type and database selectors each rebuild the controls that depend on
			// them. Their handlers call the binders in that dependency order.
			ddSelectSite.SelectedIndexChanged += new EventHandler(DdSelectSiteSelectedIndexChanged);
			ddSelectList.SelectedIndexChanged += new EventHandler(DdSelectListSelectedIndexChanged);

			btnSave.Click += new EventHandler(BtnSaveClick);
			btnClose.Click += new EventHandler(BtnCloseClick);
			lbCreateNewDS.Click += new EventHandler(LbCreateNewDSClick);
			rbDataSourceType.SelectedIndexChanged += new EventHandler(RbDataSourceTypeSelectedIndexChanged);
			btnGetBases.Click += new EventHandler(BtnGetBasesClick);
			ddSqlDataBase.SelectedIndexChanged += new EventHandler(DdSqlDataBaseSelectedIndexChanged);
			ddSqlTable.SelectedIndexChanged += new EventHandler(DdSqlTableSelectedIndexChanged);

			// The four arrow buttons move fields between the available and selected mouse-over
			// lists. Up and Down reorder the selected list.
			btnFieldAllLeft.Click += new EventHandler(SelectedFieldLeftAll);
			btnFieldAllRight.Click += new EventHandler(SelectedFieldRightAll);
			btnFieldOneLeft.Click += new EventHandler(SelectedFieldLeft);
			btnFieldOneRight.Click += new EventHandler(SelectedFieldRight);
			btnFieldUp.Click += new EventHandler(SelectedFieldUp);
			btnFieldDown.Click += new EventHandler(SelectedFieldDown);

			cbShowAttachments.CheckedChanged += new EventHandler(CbShowAttachments_CheckedChanged);

			cbUseTrustedConnection.CheckedChanged += new EventHandler(CbUseTrustedConnectionCheckedChanged);

			ddPercent.SelectedIndexChanged += new EventHandler(DdPercent_SelectedIndexChanged);

			ddEventColoringField.SelectedIndexChanged += new EventHandler(DdEventColoringField_SelectedIndexChanged);
			repEventColoring.ItemDataBound += new RepeaterItemEventHandler(repEventColoring_ItemDataBound);

			rbFiltersType.SelectedIndexChanged += new EventHandler(rbFiltersType_SelectedIndexChanged);

			ExchangeVerifyConnectionButton.Click += new EventHandler(ExchangeVerifyConnectionButtonClick);
			ExchangeTrustedConnection.CheckedChanged += new EventHandler(ExchangeTrustedConnectionCheckedChanged);

			btnSPWSTestConnection.Click += new EventHandler(btnSPWSTestConnection_Click);
			cbSPWSAuthenticateAsCurrentUser.CheckedChanged += new EventHandler(cbSPWSAuthenticateAsCurrentUser_CheckedChanged);

			ddlSPWSList.SelectedIndexChanged += new EventHandler(ddlSPWSList_SelectedIndexChanged);
            
            ddlSelectSiteCollection.SelectedIndexChanged += new EventHandler(ddlSelectSiteCollection_SelectedIndexChanged);
            btnTestSiteCollection .Click += new EventHandler(btnTestSiteCollection_Click);
		}
        
        /// <summary>
        /// Used when site collections are entered by URL. It rebinds webs, lists, views and fields
        /// for the typed URL and clears the colour rows, since the field they belonged to may no
        /// longer be offered. Errors are only logged, which leaves the dropdowns as far as binding
        /// got.
        /// </summary>
        private void btnTestSiteCollection_Click(object sender, EventArgs e)
        {
            try
            {
                this.BindListToDataToolPartTemplate(tbSiteCollection.Text.Trim());
                this.BindSpList();
                this.BindSpViewList();
                this.BindFieldsInfo();
                this.repEventColoring.DataSource = null;
                this.repEventColoring.DataBind();
                // Audience targeting is rechecked only while its section is visible. Once hidden
                // here, it stays hidden until a type change or a new source shows it again.
                if (divAudienceTargeting.Visible)
                    divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
            }
            catch (Exception ex)
            {
                TraceLogger.WriteError(ex.ToString());   
            }
        }


		/// <summary>
		/// Showing the credentials panel also records the current login and password as the
		/// baseline that GetSPWSPassword compares against.
		/// </summary>
		void cbSPWSAuthenticateAsCurrentUser_CheckedChanged(object sender, EventArgs e)
		{
			pnSPWSCredentials.Visible = !cbSPWSAuthenticateAsCurrentUser.Checked;
			if (pnSPWSCredentials.Visible)
			{
				ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
				ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
			}
		}

		/// <summary>
		/// Records the typed credentials before the lookups, so GetSPWSPassword hands these values
		/// to CalendarListHelper. The web-service lists, views and fields are then reloaded in that
		/// order, each step reading the previous step's selection.
		/// </summary>
		void btnSPWSTestConnection_Click(object sender, EventArgs e)
		{
			if (pnSPWSCredentials.Visible)
			{
				ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
				ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
			}
			this.BindSpList();
			this.BindSpViewList();
			this.BindFieldsInfo();
		}

		/// <summary>
		/// Init labels texts. Localization.
		/// </summary>
		private void InitLabels()
		{
			ltrDataToolMessage.Text = CalendarUtils.GetLocalizedString("DataToolPart_SelectCalendarMessage");
			ltrCreateEditMessage.Text = string.Format("<span style='color:red;'>{0}</span>", CalendarUtils.GetLocalizedString("DataToolPart_DataSourceMessage"));
			ltrCalendarName.Text = CalendarUtils.GetLocalizedString("DataToolPart_CalendarName");
			ltrSelectSite.Text = CalendarUtils.GetLocalizedString("DataToolPart_SelectWeb");
			ltrSelectList.Text = CalendarUtils.GetLocalizedString("DataToolPart_SelectList");
			ltrDisplayColumn.Text = CalendarUtils.GetLocalizedString("DataToolPart_DisplayedColumn");
			ltrDateTimeFields.Text = CalendarUtils.GetLocalizedString("DataToolPart_DateTimeFields");
			ltrDateTimeFieldsMess.Text = CalendarUtils.GetLocalizedString("DataToolPart_DateTimeFieldsMessage");
			ltrStartField.Text = CalendarUtils.GetLocalizedString("DataToolPart_StartField");
			ltrEndField.Text = CalendarUtils.GetLocalizedString("DataToolPart_EndField");
			btnSave.Text = CalendarUtils.GetLocalizedString("DataToolPart_SaveButton");
			btnClose.Text = CalendarUtils.GetLocalizedString("DataToolPart_CloseButton");
			// Checkbox captions get a leading space to separate the text from the box.
			cbShow.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_ShowOnCalendar");

			ltDatasourceIconUrl.Text = CalendarUtils.GetLocalizedString("DataToolPart_DatasourceIconUrl");

			lgdDSList.InnerText = CalendarUtils.GetLocalizedString("DataToolPart_DSList");
			lgdDGSettings.InnerText = CalendarUtils.GetLocalizedString("DataToolPart_DSSettings");

			ltrSelectSqlServer.Text = CalendarUtils.GetLocalizedString("DataToolPart_SQLServer");
			ltrSelectSqlUser.Text = CalendarUtils.GetLocalizedString("DataToolPart_SQLUserName");
			ltrSqlPassword.Text = CalendarUtils.GetLocalizedString("DataToolPart_SQLPassword");
			ltrSelectDataBase.Text = CalendarUtils.GetLocalizedString("DataToolPart_SQLDbName");
			btnGetBases.Text = CalendarUtils.GetLocalizedString("DataToolPart_BrowseBasesButton");
			ltrSelectSqlTable.Text = CalendarUtils.GetLocalizedString("DataToolPart_SQLDbTableName");
			ltrPrimaryKeyFieldSql.Text = CalendarUtils.GetLocalizedString("DataToolPart_PrimaryKeyMessage");
			ltrTooltipColumn.Text = CalendarUtils.GetLocalizedString("DataToolPart_ToolTipMessage");

			ltrXmlFilePath.Text = CalendarUtils.GetLocalizedString("DataToolPart_XmlFilePath");

			ltrItemsPath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemsPath");
			ltrTitlePath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemTitlePath");
			ltrStartDatePath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemStartDatePath");
			ltrEndDatePath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemEndDatePath");
			ltrIsAllDayPath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemIsAllDayPath");
			ltrTooltipsPath.Text = CalendarUtils.GetLocalizedString("DataToolPart_ItemTooltipsPath");
			cbShowTooltipsFieldName.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_ShowTooltipFieldNames");
			ltXmlNamespaces.Text = CalendarUtils.GetLocalizedString("DataToolPart_XmlNamespaces");

			ltrAvailableColumns.Text = CalendarUtils.GetLocalizedString("DataToolPart_AvailableCols") + ":";
			ltrDisplayColumns.Text = CalendarUtils.GetLocalizedString("DataToolPart_DisplayCols") + ":";
			cbShowAttachments.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_ShowAttachments");
			cbShowOnlyPictures.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_OnlyPictures");
			cbShowPicturePreview.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_PreviewEnabled");

			ltrSelectView.Text = CalendarUtils.GetLocalizedString("DataToolPart_SelectView");
			cbUseTrustedConnection.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_SqlUseTrustedConnection");

			cbAudienceTargeting.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_AudienceTargeting");

			ltEDSExternalDatasource.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExternalContentTypeName");
			btnEDSTestConnection.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleTestConnection");

			ltEDSPrimaryKey.Text = CalendarUtils.GetLocalizedString("DataToolPart_PrimaryKeyMessage");

			selectColorBackground.SelectColorCaption = CalendarUtils.GetLocalizedString("DataToolPart_ItemColor");
			selectColorBackground.ColorValueText = CalendarUtils.GetLocalizedString("DataToolPart_Color");

			selectPercentColor.SelectColorCaption = CalendarUtils.GetLocalizedString("DataToolPart_PercentColorField");
			selectPercentColor.ColorValueText = CalendarUtils.GetLocalizedString("DataToolPart_Color");

			ltrSelectPercentHeight.Text = CalendarUtils.GetLocalizedString("DataToolPart_PercentHeightField") + ":";
			ltrSelectPercent.Text = CalendarUtils.GetLocalizedString("DataToolPart_PercentField");

			ltrEventColoringField.Text = CalendarUtils.GetLocalizedString("DataToolPart_EventColoringField") + ":";

			#region UI Added
			ExchangeTrustedConnection.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_ExchangeTrustedConnection");
			ExchangeUrlLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeUrlLabel") + ":";
			ExchangeUserNameLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeUserNameLabel");
			ExchangePasswordLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangePasswordLabel");
			ExchangeVerifyConnectionButton.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionButton");
			// The click swaps the caption for a wait text, disables the button, then posts back
			// explicitly with the button's name as the event target. The explicit postback is
			// needed because a browser does not submit a disabled button.
			ExchangeVerifyConnectionButton.OnClientClick = string.Format("this.value='{0}...';this.disabled = true;__doPostBack(this.name, '');", CalendarUtils.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionButtonWait"));
			ltrUserEntityEditorHelp.Text = CalendarUtils.GetLocalizedString("DataToolPart_UserEntityEditorHelp");
			ExchangeMailboxLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeMailboxLabel");
			ReadOnlyCheckBox.Text = " " + CalendarUtils.GetLocalizedString("DataToolPart_ReadOnlyCheckBox");
			// The read-only checkbox is hidden on every render. Its Checked value, set by the edit
			// and type-change code, is still saved as IsReadOnly.
			ReadOnlyCheckBox.Visible = false;
			ExchangeVersionLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeVersionLabel");
			cbEnableAppointmentAccept.Text = CalendarUtils.GetLocalizedString("DataToolPart_EnableAppointmentAccept");
			#endregion

			ltGoogleUserName.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleUserName");
			ltGooglePassword.Text = CalendarUtils.GetLocalizedString("DataToolPart_GooglePassword");
			btnGoogleTestConnection.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleTestConnection");
			ltGoogleAvailableCalendars.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleAvailableCalendars");
			cbDisableTooltip.Text = CalendarUtils.GetLocalizedString("DataToolPart_DisableTooltip");
			ltExProcessingPrivateEvents.Text = CalendarUtils.GetLocalizedString("DataToolPart_PrivateEventsProcessing");
			ltrOrderByClause.Text = CalendarUtils.GetLocalizedString("DataToolPart_OrderBy");

			ltSPWSSiteCollectionUrl.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSSiteUrl");
			btnSPWSTestConnection.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSTestConnection");

			cbSPWSAuthenticateAsCurrentUser.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSTrustedConnection");
			ltSPWSLogin.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSLogin");
			ltSPWSPassword.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSPassword");

			ltSPWSList.Text = CalendarUtils.GetLocalizedString("DataToolPart_SPWSSelectList");
			ltSPWSAuthenticationType.Text = CalendarUtils.GetLocalizedString("DataToolPart_AuthenticationType");

			ltrSelectSiteCollection.Text = CalendarUtils.GetLocalizedString("DataToolPart_SelectSiteCollection");
			btnTestSiteCollection.Text = CalendarUtils.GetLocalizedString("DataToolPart_GoogleTestConnection");

		}

		#endregion
		#region ++++++[ Implementation of ITemplateBase ]++++++
		/// <summary>
		/// Get web control data properties
		/// </summary>
		public IDictionary<string, object> Properties
		{
			// Built anew from the grid table on each read; nothing is cached.
			get
			{
				return this.GetPropertiesForSave();
			}
		}

		/// <summary>
		/// Deserializes each row's Settings string, in table row order, into a fresh
		/// DataSourceConfig under the "DataSourceConfig" key. It works on a copy, so the ViewState
		/// table is left as is. Row order, not Weight, sets list order here; each weight travels
		/// inside its setting.
		/// </summary>
		Dictionary<string, object> GetPropertiesForSave()
		{
			Dictionary<string, object> rVal = new Dictionary<string, object>();
			DataSourceConfig config = new DataSourceConfig();
			config.DataSources = new List<DataSourceSetting>();
			DataTable grdSourcesCopy = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
			foreach (DataRow dr in grdSourcesCopy.Rows)
			{
				config.DataSources.Add(DataSourceSetting.Deserialize(dr["Settings"].ToString()));
			}
			rVal.Add("DataSourceConfig", config);
			return rVal;
		}

		/// <summary>
		/// Load web control data properties and settings
		/// </summary>
		public void LoadProperties(IDictionary<string, object> props)
		{
			// Must run before the first CreateChildControls, because CreateDataTable reads this
			// dictionary through GetProperty.
			this.dataSourceProp = props;
		}

		#endregion
		#region ++++++[ Bind Grid ]++++++
		/// <summary>
		/// Binds the grid from a copy of the ViewState table, creating the table first when it is
		/// absent, then decorates each row's link buttons with icons. It ends by hiding the editor,
		/// so every rebind closes an open edit.
		/// </summary>
		private void BindGrids()
		{
			grdSources.Columns[0].HeaderText = "#";
			grdSources.Columns[1].HeaderText = CalendarUtils.GetLocalizedString("DataToolPart_SourceName");
			lbCreateNewDS.Text = CalendarUtils.GetLocalizedString("DataToolPart_CreateNew");
			if (this.ViewState["SourceGridTable"] == null)
				CreateDataTable();
			DataTable grdSourcesCopy = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
			DataView odv = grdSourcesCopy.DefaultView;
			// The filter and sort apply to the copy's view; the stored table keeps its insertion
			// order.
			odv.RowFilter = "Visible=true";
			odv.Sort = "Weight";
			grdSources.DataSource = odv;
			grdSources.DataBind();
			foreach (DataGridItem dgi in grdSources.Items)
			{
				LinkButton lb = (LinkButton)dgi.FindControl("lbEdit");
				if (lb != null)
				{
					lb.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", CalendarUtils.GetLocalizedString("DataToolPart_EditButton"), CalendarUtils.ResolveImageUrl(this.Page, "edit.gif"));
				}
				LinkButton lbB = (LinkButton)dgi.FindControl("lbDelete");
				if (lbB != null)
				{
					lbB.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", CalendarUtils.GetLocalizedString("DataToolPart_DeleteButton"), CalendarUtils.ResolveImageUrl(this.Page, "delete.gif"));
					// The confirm text is built into inline script, and returning false cancels
					// the postback.
					lbB.Attributes.Add("onclick", "if(!confirm('" + CalendarUtils.GetLocalizedString("DataToolPart_DeleteConfirm") + "')) return false;");
				}
				LinkButton lbD = (LinkButton)dgi.FindControl("lbDown");
				if (lbD != null)
				{
					lbD.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", CalendarUtils.GetLocalizedString("DataToolPart_DownButton"), CalendarUtils.ResolveImageUrl(this.Page, "arrowdown.png"));
					// Down is hidden on the last row and Up on the first. visibility:hidden keeps
					// the column width, so the icons stay aligned.
					if (dgi.ItemIndex == grdSources.Items.Count - 1)
						lbD.Style.Add("visibility", "hidden");
				}
				LinkButton lbU = (LinkButton)dgi.FindControl("lbUp");
				if (lbU != null)
				{
					lbU.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", CalendarUtils.GetLocalizedString("DataToolPart_UpButton"), CalendarUtils.ResolveImageUrl(this.Page, "arrowup.png"));
					if (dgi.ItemIndex == 0)
						lbU.Style.Add("visibility", "hidden");
				}
			}
			panDataSourceConfig.Visible = false;
		}

		/// <summary>
		/// Creates the ViewState table from the loaded config, one row per source. Each row holds
		/// the serialized setting plus columns copied out of it for display and sorting.
		/// </summary>
		private void CreateDataTable()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add(new DataColumn("ID", typeof(string)));
			dt.Columns.Add(new DataColumn("Weight", typeof(int)));
			dt.Columns.Add(new DataColumn("Type", typeof(string)));
			dt.Columns.Add(new DataColumn("Name", typeof(string)));
			dt.Columns.Add(new DataColumn("AllowShow", typeof(bool)));
			dt.Columns.Add(new DataColumn("Settings", typeof(string)));
			dt.Columns.Add(new DataColumn("Visible", typeof(bool)));
			dt.Columns.Add(new DataColumn("ColorCode", typeof(string)));

			DataRow NewRow;
			DataSourceConfig config = GetProperty();
			if (config != null && config.DataSources != null)
			{
				foreach (DataSourceSetting dss in config.DataSources)
				{
					// SharePoint-list sources without an SPWebId are left out of the table.
					if (dss.DataSourceType == DataSourceListType.SharePointList.ToString())
					{
						string spWebId = GetSpSetting(dss, "SPWebId");
						if (string.IsNullOrEmpty(spWebId))
						{
							continue;
						}
					}
					// Under a Standard licence, Exchange sources are left out too. Because
					// Properties reads only this table, they are also absent from the config it
					// returns.
					if (dss.DataSourceType == DataSourceListType.Exchange.ToString() && LicensingHelper.IsStandard())
					{
						continue;
					}

					NewRow = dt.NewRow();
					NewRow["ID"] = dss.ID.ToString();
					NewRow["Name"] = dss.Name;
					NewRow["Weight"] = dss.Weight;
					NewRow["Type"] = dss.DataSourceType.ToString();
					// Enabled must hold text that bool.Parse accepts, "True" or "False" in any
					// case. An empty value throws FormatException.
					NewRow["AllowShow"] = bool.Parse(GetSpSetting(dss, "Enabled"));
					NewRow["Settings"] = dss.Serialize();
					NewRow["Visible"] = true;
					// CalendarColor goes through ParseRgbColor to an int and through ColorToHex to
					// the hex string shown in the grid.
					int tClr = CalendarUtils.ParseRgbColor(GetSpSetting(dss, "CalendarColor"));
					NewRow["ColorCode"] = CalendarUtils.ColorToHex(tClr);
					dt.Rows.Add(NewRow);
				}
			}
			this.ViewState["SourceGridTable"] = dt;
		}

		/// <summary>
		/// Falls back to an empty DataSourceConfig, and the caller checks its DataSources for null.
		/// </summary>
		private DataSourceConfig GetProperty()
		{
			if (dataSourceProp.ContainsKey("DataSourceConfig"))
				return (DataSourceConfig)dataSourceProp["DataSourceConfig"];
			return new DataSourceConfig();
		}

		/// <summary>
		/// Returns string.Empty when the parameter bag is null or lacks the key, so callers treat
		/// an empty value and a missing key alike.
		/// </summary>
		private string GetSpSetting(DataSourceSetting ds, string paramName)
		{
			if (ds.DataSourceParams != null && ds.DataSourceParams.ContainsKey(paramName))
				return ds.DataSourceParams[paramName];
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Adds or overwrites the value. DataSourceParams must not be null, which is why a new
		/// setting gets a dictionary before the first call.
		/// </summary>
		private void SetSpSetting(DataSourceSetting ds, string paramName, string paramVal)
		{
			if (!ds.DataSourceParams.ContainsKey(paramName))
				ds.DataSourceParams.Add(paramName, paramVal);
			else
			{
				ds.DataSourceParams[paramName] = paramVal;
			}
		}

		/// <summary>
		/// Loads the source with the given ID into the editor. All type panels and options are
		/// reset first, the branch for the stored type shows and fills its panel, the shared fields
		/// are filled, and the ID goes into CurrentSettingUid so SaveGridSettings updates this row.
		/// An ID with no matching row leaves the editor hidden and CurrentSettingUid untouched.
		/// </summary>
		private void OpenDataSourceForEdit(string editId)
		{
			panDataSourceConfig.Visible = false;
			DataTable grdSourcesCopy = (DataTable)this.ViewState["SourceGridTable"];

			grdSourcesCopy = grdSourcesCopy.Copy();

			// Looks the row up on the copy; the filter expression compares the ID column with the
			// given text.
			DataRow[] drs = grdSourcesCopy.Select("ID='" + editId + "'");
			if (drs.Length > 0)
			{
				panSPListDataSource.Visible = false;
				panSQLListDataSource.Visible = false;
				ExchangeDataSourcePanel.Visible = false;

				divAttachments.Visible = false;
				panFilters.Visible = false;
				divAttachments.Visible = false;

				divAudienceTargeting.Visible = false;
				cbAudienceTargeting.Checked = false;

				divEventColoring.Visible = false;

				DisplayFieldsPanel.Visible = true;

				ltrCollapseTooltip.Visible = toolTipDiv.Visible = true;
				ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = true;
				XmlDataSourcePanel.Visible = false;
				GoogleDataSourcePanel.Visible = false;
				pnExternalDataSource.Visible = false;
				pnSPWSPanel.Visible = false;
				lbSPWSConnectionResult.Visible = false;

				// Reset here so that BindSpDataSource below decides afresh between the dropdown
				// and the text box.
				pnSiteCollectionTextBox.Visible = false;

				panDataSourceConfig.Visible = true;

				// Audience targeting starts visible, and each branch other than the SharePoint
				// list hides it again.
				panDataSourceType.Visible = divAudienceTargeting.Visible = true;

				DataSourceSetting dss = DataSourceSetting.Deserialize(drs[0]["Settings"].ToString());
				txtSourceName.Text = dss.Name;
				// Enabled must parse as a bool, as in CreateDataTable.
				cbShow.Checked = bool.Parse(GetSpSetting(dss, "Enabled"));
				ReadOnlyCheckBox.Checked = dss.IsReadOnly;
				ReadOnlyCheckBox.Enabled = true;

				divDisableTooltip.Visible = false;

				CalendarUtils.SelectRadioItem(rbFiltersType, GetSpSetting(dss, "FilterType"));
				string iconUrl = GetSpSetting(dss, "DatasourceIconUrl");
				if (!string.IsNullOrEmpty(iconUrl))
				{
					tbDatasourceIconUrl.Text = iconUrl;
				}
				else
				{
					tbDatasourceIconUrl.Text = string.Empty;
				}

				// The binding order matters: site collections, then webs of the chosen collection,
				// then lists of the chosen web, then views, then the filter builder. Each Select
				// must happen before the next Bind, because every binder reads the selection made
				// just before it.
				if (dss.DataSourceType == DataSourceListType.SharePointList.ToString())
				{
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.SharePointList.ToString());
					panSPListDataSource.Visible = true;
					rbFiltersType.Items[2].Enabled = true;
					panFilters.Visible = true;
					BindSpDataSource();
					// pnSiteCollectionTextBox is visible only when BindSpDataSource could not list
					// the farm. In that case the stored URL goes into the text box, falling back
					// to the current site collection when it is empty.
					if (!pnSiteCollectionTextBox.Visible)
						CalendarUtils.SelectDropDownItem(ddlSelectSiteCollection, GetSpSetting(dss, "SPSiteCollectionId"));
					else
					{
						tbSiteCollection.Text = GetSpSetting(dss, "SPSiteCollectionId");
						if(string.IsNullOrEmpty(tbSiteCollection.Text))
							tbSiteCollection.Text = Microsoft.SharePoint.SPContext.Current.Site.Url;
					}
					string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
					BindListToDataToolPartTemplate(siteCollectionUrl);
					CalendarUtils.SelectDropDownItem(ddSelectSite, GetSpSetting(dss, "SPWebId"));
					BindSpList();
					CalendarUtils.SelectDropDownItem(ddSelectList, GetSpSetting(dss, "SPListId"));
					BindSpViewList();
					CalendarUtils.SelectDropDownItem(ddSelectView, GetSpSetting(dss, "SPListViewId"));
					BindFilterList();
                    // A stored CAML filter is handed to the builder's provider after
                    // BindFilterList has reset the builder, so the builder shows the stored
                    // expression.
                    if (!String.IsNullOrEmpty(GetSpSetting(dss, "FilterCAML")))
                    {
                        ((Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = GetSpSetting(dss, "FilterCAML");
                        this.fBuilder.ClearNodeCollection();
                    }

					divAttachments.Visible = true;

					// Missing or unparsable flags stay false, because TryParse writes false on
					// failure.
					bool showAttachments = false, showAttachmentsOnlyPictures = false, showAttachmentsAllowPreview = false;
					string tmpVal = GetSpSetting(dss, "ShowAttachments");
					if (!string.IsNullOrEmpty(tmpVal))
						bool.TryParse(tmpVal, out showAttachments);
					cbShowAttachments.Checked = showAttachments;
					tmpVal = GetSpSetting(dss, "ShowAttachmentsOnlyPictures");
					if (!string.IsNullOrEmpty(tmpVal))
						bool.TryParse(tmpVal, out showAttachmentsOnlyPictures);
					cbShowOnlyPictures.Checked = showAttachmentsOnlyPictures;
					tmpVal = GetSpSetting(dss, "ShowAttachmentsAllowPreview");
					if (!string.IsNullOrEmpty(tmpVal))
						bool.TryParse(tmpVal, out showAttachmentsAllowPreview);
					cbShowPicturePreview.Checked = showAttachmentsAllowPreview;
					// The two picture options depend on attachments being shown, matching
					// CbShowAttachments_CheckedChanged.
					if (!cbShowAttachments.Checked)
					{
						cbShowOnlyPictures.Enabled = false;
						cbShowPicturePreview.Enabled = false;
					}

					bool audienceTargeting = false;
					tmpVal = GetSpSetting(dss, "AudienceTargeting");
					if (!string.IsNullOrEmpty(tmpVal))
						bool.TryParse(tmpVal, out audienceTargeting);
					cbAudienceTargeting.Checked = audienceTargeting;
					// The section stays visible only if ListDataSourceHelper reports audience
					// targeting as enabled for the chosen list.
					if (divAudienceTargeting.Visible)
						divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);

					divEventColoring.Visible = true;

					// Disabling the tooltip is offered only for SharePoint lists. The box starts
					// unchecked and takes the stored value if there is one.
					divDisableTooltip.Visible = true;
					cbDisableTooltip.Checked = false;
					tmpVal = GetSpSetting(dss, "DisableTooltip");
					if (!string.IsNullOrEmpty(tmpVal))
					{
						cbDisableTooltip.Checked = bool.Parse(tmpVal);
					}

				}
				else if (dss.DataSourceType == DataSourceListType.SQLList.ToString())
				{
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.SQLList.ToString());
					panSQLListDataSource.Visible = true;
					txtServerName.Text = GetSpSetting(dss, "SqlServerName");
					// SqlWinAuth must parse as a bool.
					cbUseTrustedConnection.Checked = bool.Parse(GetSpSetting(dss, "SqlWinAuth"));
					ViewState["__SqlServer"] = GetSpSetting(dss, "SqlServerName");
					txtUserName.Text = GetSpSetting(dss, "SqlUserName");
					ViewState["__SqlUser"] = GetSpSetting(dss, "SqlUserName");
					txtSqlPassword.Text = GetSpSetting(dss, "SqlUserPassword");
					ViewState["__SqlPassword"] = GetSpSetting(dss, "SqlUserPassword");
					BindSqlDatabase();
					CalendarUtils.SelectDropDownItem(ddSqlDataBase, GetSpSetting(dss, "SqlDatabaseName"));
					BindSqlTable();
					CalendarUtils.SelectDropDownItem(ddSqlTable, GetSpSetting(dss, "SqlTableName"));

					tbOrderByClause.Text = GetSpSetting(dss, "SqlOrderBy");

					divAudienceTargeting.Visible = false;
				}
				else if (dss.DataSourceType == DataSourceListType.Exchange.ToString())
				{
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.Exchange.ToString());
					CalendarUtils.SelectDropDownItem(ExchangeVersionList, GetSpSetting(dss, "ExchangeVersion"));
					ExchangeDataSourcePanel.Visible = true;
					DisplayFieldsPanel.Visible = false;
					ExchangeUrl.Text = GetSpSetting(dss, "ExchangeServerUrl");
					ExchangeTrustedConnection.Checked = bool.Parse(GetSpSetting(dss, "ExchangeWinAuth"));

					ExchangeUserPanel.Visible = true;
					if (ExchangeTrustedConnection.Checked)
						ExchangeUserPanel.Visible = false;

					ViewState["__ExchangeServer"] = GetSpSetting(dss, "ExchangeServerUrl");
					ExchangeUserName.Text = GetSpSetting(dss, "ExchangeUserName");
					ViewState["__ExchangeUser"] = GetSpSetting(dss, "ExchangeUserName");
					ExchangePassword.Text = GetSpSetting(dss, "ExchangeUserPassword");
					ViewState["__ExchangePassword"] = GetSpSetting(dss, "ExchangeUserPassword");
					ExchangeUserMailbox.EnableBrowse = true;
					ExchangeUserMailbox.Enabled = true;
					ExchangeUserMailbox.DataSource = CreateExchangeDataSourceSetting();
					ExchangeUserMailbox.SelectedValue = GetSpSetting(dss, "ExchangeMailbox");

					// Optional keys are read only when present, so a setting without them leaves
					// these controls as they are.
					if (!string.IsNullOrEmpty(GetSpSetting(dss, "ExchangeAllowAccept")))
						cbEnableAppointmentAccept.Checked = bool.Parse(GetSpSetting(dss, "ExchangeAllowAccept"));

					if (!string.IsNullOrEmpty(GetSpSetting(dss, "ExchangePrivateEventsProcessing")))
						rblExProcessingPrivateEvents.SelectedValue = GetSpSetting(dss, "ExchangePrivateEventsProcessing");

					divAudienceTargeting.Visible = false;
				}
				else if (dss.DataSourceType == DataSourceListType.Xml.ToString())
				{
					ReadOnlyCheckBox.Enabled = false;
					ReadOnlyCheckBox.Checked = true;
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.Xml.ToString());
					DisplayFieldsPanel.Visible = false;
					toolTipDiv.Visible = ltrCollapseTooltip.Visible = false;
					panFilters.Visible = false;
					divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
					XmlDataSourcePanel.Visible = true;
					tbXmlFilePath.Text = GetSpSetting(dss, "XmlFilePath");
					tbItemsPath.Text = GetSpSetting(dss, "XmlItemsPath");
					tbTitlePath.Text = GetSpSetting(dss, "XmlTitlePath");
					tbStartDatePath.Text = GetSpSetting(dss, "XmlStartDatePath");
					tbEndDatePath.Text = GetSpSetting(dss, "XmlEndDatePath");
					tbIsAllDayPath.Text = GetSpSetting(dss, "XmlIsAllDayPath");
					JavaScriptSerializer Js = new JavaScriptSerializer();
					// XmlTooltipsPath holds a JSON string array, and joining with CRLF puts one
					// path per line. ["a/b","c"] becomes "a/b" and "c" on two lines, the inverse
					// of the split in SaveGridSettings.
					string[] xmlTooltipsPath = Js.Deserialize<string[]>(GetSpSetting(dss, "XmlTooltipsPath"));
					tbTooltipsPath.Text = string.Join("\r\n", xmlTooltipsPath);
					// Without the key, field names are shown and the checkbox defaults to true.
					cbShowTooltipsFieldName.Checked = dss.DataSourceParams.ContainsKey("XmlShowTooltipFieldNames") ? bool.Parse(GetSpSetting(dss, "XmlShowTooltipFieldNames")) : true;
					tbXmlNamespaces.Text = GetSpSetting(dss, "XmlNamespaces");
				}
				else if (dss.DataSourceType == DataSourceListType.Google.ToString())
				{
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.Google.ToString());
					DisplayFieldsPanel.Visible = false;
					panFilters.Visible = false;
					divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
					GoogleDataSourcePanel.Visible = true;
					tbGoogleUserName.Text = GetSpSetting(dss, "GoogleUserName");
					this.ViewState["__GoogleUser"] = GetSpSetting(dss, "GoogleUserName");
					tbGooglePassword.Text = GetSpSetting(dss, "GooglePassword");
					this.ViewState["__GooglePassword"] = GetSpSetting(dss, "GooglePassword");
					this.ConnectAndPopulateWithGoogle(tbGoogleUserName.Text, GetGoogleRealPassword(), false);
					CalendarUtils.SelectDropDownItem(ddlGoogleAvailableCalendars, GetSpSetting(dss, "GoogleSelectedCalendar"));
					divAudienceTargeting.Visible = false;
				}
				else if (dss.DataSourceType == DataSourceListType.External.ToString())
				{
					CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.External.ToString());
					panFilters.Visible = false;
					divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
					pnExternalDataSource.Visible = true;
					try
					{
						string ctName = GetSpSetting(dss, "ExternalName");
						string spSiteURL = Microsoft.SharePoint.SPContext.Current.Site.Url;
						string nSpace = GetSpSetting(dss, "ExternalNamespace");
						using (SPSite oSite = new SPSite(spSiteURL))
						using (SPServiceContextScope scope = new SPServiceContextScope(SPServiceContext.GetContext(oSite)))
						{

							BdcService service = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
							IMetadataCatalog catalog = service.GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
							IEntity ctE = catalog.GetEntity(nSpace, ctName);
							// Takes the first LOB system instance of the entity's LOB system.
							ILobSystemInstance ctLob = ((Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>)ctE.GetLobSystem().GetLobSystemInstances())[0].Value;
							IFieldCollection ctFields = ctE.GetFinderView("Read List").Fields;
							this.epEDSPicker.PickedValue = new Pair<ILobSystemInstance, IEntity>(ctLob, ctE);
							if (this.epEDSPicker.IsValid)
							{
								ddlEDSPrimaryKey.Items.Clear();
								ddDisplayField.Items.Clear();
								ddStartField.Items.Clear();
								ddEndField.Items.Clear();

								ddStartField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_DataSourceSelectField"), string.Empty));
								ddEndField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_DataSourceNoEndDateField"), string.Empty));
								foreach (IField field in ctFields)
								{
									// Fields marked as identifiers become the primary key
									// candidates.
									if (field.TypeDescriptor.ContainsIdentifier)
										ddlEDSPrimaryKey.Items.Add(new ListItem(field.Name, field.Name));
									ddDisplayField.Items.Add(new ListItem(field.Name, field.Name));
									// Fields of exact type System.DateTime may serve as start or
									// end dates.
									if (field.TypeDescriptor.TypeName == "System.DateTime")
									{
										ddStartField.Items.Add(new ListItem(field.Name, field.Name));
										ddEndField.Items.Add(new ListItem(field.Name, field.Name));
									}
									// Nullable dates qualify only as end dates. IndexOf > 0 needs
									// both names past position 0; a type name like
									// System.Nullable`1[[System.DateTime …]] passes, with
									// "Nullable" at index 7. FindByValue keeps a field from being
									// added twice.
									if (field.TypeDescriptor.TypeName.IndexOf("Nullable") > 0 && field.TypeDescriptor.TypeName.IndexOf("System.DateTime") > 0)
									{
										if (ddEndField.Items.FindByValue(field.Name) == null)
											ddEndField.Items.Add(new ListItem(field.Name, field.Name));
									}
								}

								CalendarUtils.SelectDropDownItem(ddlEDSPrimaryKey, GetSpSetting(dss, "ExternalPrimaryKey"));
								CalendarUtils.SelectDropDownItem(ddStartField, GetSpSetting(dss, "ListStartDateField"));
								CalendarUtils.SelectDropDownItem(ddEndField, GetSpSetting(dss, "ListEndDateField"));
								CalendarUtils.SelectDropDownItem(ddDisplayField, GetSpSetting(dss, "ListDisplayField"));
							}
						}
					}
					catch (Exception exd)
					{
						TraceLogger.WriteError(exd.ToString());   
					}
					divAudienceTargeting.Visible = false;
				}
				else if (dss.DataSourceType == DataSourceListType.SPWebService.ToString())
				{
					pnSPWSPanel.Visible = true;
					rbDataSourceType.SelectedValue = DataSourceListType.SPWebService.ToString();
					panFilters.Visible = true;
					divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
					rbFiltersType.Items[2].Enabled = false;
					divAudienceTargeting.Visible = false;

					ReadOnlyCheckBox.Checked = true;
					ReadOnlyCheckBox.Enabled = false;

					tbSPWSSiteCollectionUrl.Text = GetSpSetting(dss, "SPWSSiteUrl");

					// An absent flag keeps the checkbox's current state.
					if (!string.IsNullOrEmpty(GetSpSetting(dss, "SPWSTrustedConnection")))
					{
						cbSPWSAuthenticateAsCurrentUser.Checked = bool.Parse(GetSpSetting(dss, "SPWSTrustedConnection"));
					}

					if (cbSPWSAuthenticateAsCurrentUser.Checked)
						pnSPWSCredentials.Visible = false;
					else
					{
						pnSPWSCredentials.Visible = true;
						tbSPWSLogin.Text = GetSpSetting(dss, "SPWSLogin");
						tbSPWSPassword.Text = GetSpSetting(dss, "SPWSPassword");
						// The stored credentials become the baseline, so GetSPWSPassword returns
						// the stored password while the password box is empty.
						ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
						ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
					}

					BindSpList();
					CalendarUtils.SelectDropDownItem(ddlSPWSList, GetSpSetting(dss, "SPListId"));					
					BindSpViewList();
					CalendarUtils.SelectDropDownItem(ddSelectView, GetSpSetting(dss, "SPListViewId"));
					CalendarUtils.SelectDropDownItem(ddlSPWSAuthenticationType, GetSpSetting(dss, "SPWSAuthenticationType"));
				}

				// Fields for the visible source type are loaded only now, after the type branch
				// has chosen the site, list, table or entity. The stored field selections below
				// need these items to exist.
				BindFieldsInfo();

				// The colour rows are cleared, then BindRepChoice rebuilds them from the stored
				// ChoiceColor when the source is a SharePoint list with a colouring field.
				this.repEventColoring.DataSource = null;
				this.repEventColoring.DataBind();

				// The stored value is passed for every type; a selection takes effect only when
				// the matching item was loaded.
				CalendarUtils.SelectDropDownItem(ddPrimaryKey, GetSpSetting(dss, "SqlPKField"));

				CalendarUtils.SelectDropDownItem(ddDisplayField, GetSpSetting(dss, "ListDisplayField"));

                CalendarUtils.SelectDropDownItem(ddPercent, GetSpSetting(dss, "PercentField"));
                txtPercentHeight.Text = GetSpSetting(dss, "PercentFieldHeight");

				CalendarUtils.SelectDropDownItem(ddEventColoringField, GetSpSetting(dss, "EventColoringField"));
				this.BindRepChoice(GetSpSetting(dss, "ChoiceColor"));

				// ListToolTipField is a ';'-separated list of field names. For "Title;Location;",
				// Title becomes the tooltip dropdown's selection and both names move, in that
				// order, from the available to the selected list. Names not found in the available
				// list are skipped.
				string tooltips = GetSpSetting(dss, "ListToolTipField");
				string[] tooltipFields = tooltips.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
				bool isSetDefTooltip = false;
				foreach (string fInt in tooltipFields)
				{
					if (!isSetDefTooltip)
					{
						CalendarUtils.SelectDropDownItem(ddToolTipField, fInt);
						isSetDefTooltip = true;
					}
					ListItem li = lstMouseOverField.Items.FindByValue(fInt);
					if (li != null)
					{
						lstMouseOverSelectedField.Items.Add(new ListItem(li.Text, li.Value));
						lstMouseOverField.Items.Remove(li);
					}
				}
				divTooltipStd.Visible = false;
				divTooltipPro.Visible = false;

				CalendarUtils.SelectDropDownItem(ddStartField, GetSpSetting(dss, "ListStartDateField"));

				CalendarUtils.SelectDropDownItem(ddEndField, GetSpSetting(dss, "ListEndDateField"));

				// The stored colour strings are parsed to ints for the two colour pickers.
				int iCalendarColor = CalendarUtils.ParseRgbColor(GetSpSetting(dss, "CalendarColor"));
				selectColorBackground.SetColorFields(iCalendarColor);

				iCalendarColor = CalendarUtils.ParseRgbColor(GetSpSetting(dss, "PercentFieldColor"));
				selectPercentColor.SetColorFields(iCalendarColor);

				// From here on, SaveGridSettings updates this row instead of adding one.
				this.ViewState["CurrentSettingUid"] = editId;
			}

			ltrCollapseTooltip.Visible = toolTipDiv.Visible = false;
			ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
		}

		#endregion
		/// <summary>
		/// Rebuilds the seven source-type items in a fixed order, each valued by its
		/// DataSourceListType name. The Exchange item sits at index 6 and is disabled under a
		/// Standard licence.
		/// </summary>
		private void PrepareComponentSourceType()
		{
			this.rbDataSourceType.Items.Clear();
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SPList"), DataSourceListType.SharePointList.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SQLList"), DataSourceListType.SQLList.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_Xml"), DataSourceListType.Xml.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_Google"), DataSourceListType.Google.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_External"), DataSourceListType.External.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SPWS"), DataSourceListType.SPWebService.ToString()));
			this.rbDataSourceType.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_Exchange"), DataSourceListType.Exchange.ToString()));
			this.rblExProcessingPrivateEvents.Items[0].Text = CalendarUtils.GetLocalizedString("DataToolPart_DoNotShowPrivateEvents");
			this.rblExProcessingPrivateEvents.Items[1].Text = CalendarUtils.GetLocalizedString("DataToolPart_ShowPrivateEventsAsEmptyRectangles");
			this.rblExProcessingPrivateEvents.Items[2].Text = CalendarUtils.GetLocalizedString("DataToolPart_ShowPrivateEvents");

			if (LicensingHelper.IsStandard())
			{
				this.rbDataSourceType.Items[6].Enabled = false; // Exchange
			}
		}
		/// <summary>
		/// "0", "1" and "2" are the FilterType codes that OnPreRender reads and SaveGridSettings
		/// stores. Index 2 is the item the web-service path disables.
		/// </summary>
		private void PrepareComponentFiltersType()
		{
			this.rbFiltersType.Items.Clear();
			this.rbFiltersType.Items.Add(new ListItem("None", "0"));
			this.rbFiltersType.Items.Add(new ListItem("List View", "1"));
			this.rbFiltersType.Items.Add(new ListItem("Advanced", "2"));
		}

		/// <summary>
		/// Fills the site-collection dropdown. When the farm could not be listed, it hides the
		/// dropdown and shows the URL text box instead. Nothing here switches back;
		/// OpenDataSourceForEdit and the type-change handler reset the text box panel before
		/// calling.
		/// </summary>
		private void BindSpDataSource()
		{
			bool hasPermission = true;
			ddlSelectSiteCollection.DataSource = this.AvailableSiteCollection(out hasPermission).DefaultView;
			ddlSelectSiteCollection.DataBind();
			if(!hasPermission)
			{
				ddlSelectSiteCollection.Visible = false;
				pnSiteCollectionTextBox.Visible = true;	
			}

		}

		/// <summary>
		/// Lists site collections as ID/Name rows, both holding the URL, with the current site
		/// collection first under a localized label. It runs elevated and counts site collections
		/// across every web application of the farm's web services; above 500 it stops, returns
		/// only the current row and reports hasPermission as false, so 501 site collections give
		/// one row and the text box. Exceptions are logged and the rows gathered so far are
		/// returned.
		/// </summary>
		private DataTable AvailableSiteCollection(out bool hasPermission)
		{
			SPSecurity.CodeToRunElevated elevatedAction = null;
			DataTable dt = new DataTable();
			dt.Columns.Add(new DataColumn("ID", typeof(string))); 
			dt.Columns.Add(new DataColumn("Name", typeof(string)));

			DataRow dr;
			SPUser currentUser = SPContext.Current.Web.CurrentUser;
			bool allowLoad = true;
			hasPermission = allowLoad;
			try
			{
				elevatedAction =
					delegate()
					{
						SPFarm farm = SPFarm.Local;
						// Turned off so that access-denied errors inside the enumeration arrive as
						// exceptions.
						bool oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
						SPSecurity.CatchAccessDeniedException = false;
						SPServiceCollection services = farm.Services;
						dr = dt.NewRow();
						dr["ID"] = SPContext.Current.Site.Url;
						dr["Name"] = CalendarUtils.GetLocalizedString("DataToolPart_Current");
						dt.Rows.Add(dr);
						dt.AcceptChanges();
						int countSites = 0;

						if (services != null)
						{
							foreach (SPService service in services)
							{
								if (service is SPWebService)
								{
									SPWebService webService = (SPWebService)service;
									if (webService.WebApplications != null)
									{
										foreach (SPWebApplication webApp in webService.WebApplications)
										{
											if (webApp.Sites != null)
											{
												countSites += webApp.Sites.Count;
											}
										}
									}
								}
							}
							if (countSites > 500)
							{
								allowLoad = false;
								// Leaving early keeps the table at the single current-site row.
								return;
							}
							foreach (SPService service in services)
							{
								if (service is SPWebService)
								{
									SPWebService webService = (SPWebService)service;
									foreach (SPWebApplication webApp in webService.WebApplications)
									{
										foreach (SPSite site in webApp.Sites)
										{
											try
											{
												// The current site collection was added first, so it
												// is skipped here; the comparison ignores case.
												if (!string.Equals(SPContext.Current.Site.Url, site.Url, StringComparison.InvariantCultureIgnoreCase))
												{
													dr = dt.NewRow();
													dr["ID"] = site.Url;
													dr["Name"] = site.Url;
													dt.Rows.Add(dr);
													dt.AcceptChanges();
												}
											}
											finally
											{
												// Each SPSite from the enumeration is disposed once
												// its URL has been read.
												site.Dispose();
											}
										}
									}
								}
							}
						}
						SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;
					};
				SPSecurity.RunWithElevatedPrivileges(elevatedAction);
			}
			catch (Exception ex)
			{
				// The message carries the assembly file version ahead of the exception text.
				TraceLogger.WriteError(string.Format("VMCNewDS:{0}; {1}", CalendarUtils.GetAssemblyFileVersion(), ex.ToString()));
			}

			hasPermission = allowLoad;
			return dt;
		}
		/// <summary>
		/// Lists each web of the current site collection in which the current user can view items,
		/// as GUID/name rows. The code runs elevated, so the permission check names the user's
		/// login explicitly. A root web with an empty name gets a localized home label, and
		/// exceptions are swallowed so the rows gathered so far are returned.
		/// </summary>
		private DataTable GetSpwebsInSc()
		{
			SPSecurity.CodeToRunElevated elevatedAction = null;
			DataTable dt = new DataTable();
			dt.Columns.Add(new DataColumn("ID", typeof(string)));
			dt.Columns.Add(new DataColumn("Name", typeof(string)));
			DataRow dr;
			try
			{
				elevatedAction = () =>
				{
					using (SPSite osite = new SPSite(SPContext.Current.Site.ID))
					{
						foreach (SPWeb ospw in osite.AllWebs)
						{
							try
							{
								if (SPContext.Current.Web.CurrentUser != null && ospw.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
								{
									dr = dt.NewRow();
									dr["ID"] = ospw.ID.ToString();
									dr["Name"] = (string.IsNullOrEmpty(ospw.Name) && ospw.ParentWeb == null) ? CalendarUtils.GetLocalizedString("DataToolPart_HomeWebSite") : ospw.Name;
									dt.Rows.Add(dr);
								}
							}
							finally
							{
								// Each web from AllWebs is disposed after use.
								if (ospw != null)
									ospw.Dispose();
							}
						}
					}
				};
				SPSecurity.RunWithElevatedPrivileges(elevatedAction);
			}
			catch
			{
			}
			return dt;
		}

		/// <summary>
		/// Lists the viewable webs of the given site collection URL. An empty URL, or the current
		/// site collection's URL compared ignoring case, goes to GetSpwebsInSc instead.
		/// CatchAccessDeniedException is switched off here and restored in the finally block.
		/// </summary>
		private DataTable AvailableSpWebs(string sitecollectionUrl)
		{
			bool oldcatch;
			SPSecurity.CodeToRunElevated elevatedAction = null;

            if (string.IsNullOrEmpty(sitecollectionUrl) || string.Equals(sitecollectionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
                return GetSpwebsInSc();


			DataTable dt = new DataTable();
			dt.Columns.Add(new DataColumn("ID", typeof(string)));
			dt.Columns.Add(new DataColumn("Name", typeof(string)));
			DataRow dr;
			string currentLoginName = string.Empty;
			// Outside the elevated block the current user is the real user, so the login name is
			// captured here.
			if (SPContext.Current.Web.CurrentUser != null)
				currentLoginName = SPContext.Current.Web.CurrentUser.LoginName;
			oldcatch = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				elevatedAction = () =>
				{
					using (SPSite osite = new SPSite(sitecollectionUrl))
					{
						foreach (SPWeb ospw in osite.AllWebs)
						{
							try
							{
								if (SPContext.Current.Web.CurrentUser != null && ospw.DoesUserHavePermissions(currentLoginName, SPBasePermissions.ViewListItems))
								{
									dr = dt.NewRow();
									dr["ID"] = ospw.ID.ToString();
									dr["Name"] = (string.IsNullOrEmpty(ospw.Name) && ospw.ParentWeb == null) ? 
										CalendarUtils.GetLocalizedString("DataToolPart_HomeWebSite") : ospw.Name;
									dt.Rows.Add(dr);
								}
							}
							finally
							{
								if (ospw != null)
									ospw.Dispose();
							}
						}
					}
				};
				SPSecurity.RunWithElevatedPrivileges(elevatedAction);
			}
			catch (Exception ex)
			{
				TraceLogger.WriteError(ex.ToString());   
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = oldcatch;
			}
			return dt;
		}

		/// <summary>
		/// Binds the web dropdown for the given site collection URL.
		/// </summary>
		private void BindListToDataToolPartTemplate(string SiteCollectionUrl)
		{
			ddSelectSite.DataSource = this.AvailableSpWebs(SiteCollectionUrl).DefaultView;
			ddSelectSite.DataBind();
		}

		/// <summary>
		/// Fills the SharePoint list dropdown from the selected web, in the site collection named
		/// by the dropdown or the text box. When the web-service panel is visible it also fills
		/// ddlSPWSList through CalendarListHelper.GetLists; a null result shows that call's error
		/// text in red.
		/// </summary>
		private void BindSpList()
		{
			ddSelectList.Items.Clear();
			if (!string.IsNullOrEmpty(ddSelectSite.SelectedValue))
			{
				if (!pnSiteCollectionTextBox.Visible)
					ddSelectList.DataSource = this.GetSharePointList(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue);
				else
					ddSelectList.DataSource = this.GetSharePointList(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue);
				ddSelectList.DataBind();
			}
			if(pnSPWSPanel.Visible)
			{
				this.lbSPWSConnectionResult.Visible = false;
				string spSiteURL = tbSPWSSiteCollectionUrl.Text.Trim();
				ddlSPWSList.Items.Clear();
				if (!string.IsNullOrEmpty(spSiteURL))
				{
					// A trailing '/' is stripped unless the URL is just "/", so a URL ending in
					// "/site/" becomes one ending in "/site".
					if (spSiteURL.Length > 1 & spSiteURL.EndsWith("/"))
					{
						spSiteURL = spSiteURL.TrimEnd('/');
					}
					string msgerror = string.Empty;
					Dictionary<string,string> resTable = CalendarListHelper.GetLists(spSiteURL, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out msgerror);
					if (resTable != null)
					{
						foreach (string str in resTable.Keys)
						{
							// Keys are list IDs and values are display names.
							ddlSPWSList.Items.Add(new ListItem(resTable[str],str));
						}
					}
					else
					{
						this.lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
						this.lbSPWSConnectionResult.Text = msgerror;
						this.lbSPWSConnectionResult.Visible = true;
					}
				}				
			}
		}

		/// <summary>
		/// Opens the current site collection elevated, opens the web by GUID, and returns that
		/// web's list collection if the user may view its items. It returns null when there is no
		/// current user, when the permission is lacking, or when the check throws. spWebId must be
		/// a GUID string, since new Guid throws FormatException otherwise.
		/// </summary>
		private SPListCollection GetSharePointList(string spWebId)
		{
			SPSecurity.CodeToRunElevated elevatedAction = null;
			SPListCollection rVal = null;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				elevatedAction = () =>
				{
					SPSite osite = new SPSite(SPContext.Current.Site.ID);
					SPWeb osp = osite.OpenWeb(new Guid(spWebId));
					{
						try
						{
							if (osp.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
							{
								rVal = osp.Lists;
							}
						}
						catch { }
					}
				};
				SPSecurity.RunWithElevatedPrivileges(elevatedAction);
			}
			return rVal;
		}

		/// <summary>
		/// Delegates to the current-site overload when the URL is empty or equals the current site
		/// URL, using a case-sensitive comparison. Otherwise it opens the site collection by URL,
		/// and any exception yields null.
		/// </summary>
		private SPListCollection GetSharePointList(string sitecollectionUrl, string spWebId)
		{
			SPSecurity.CodeToRunElevated elevatedAction = null;
            if (string.IsNullOrEmpty(sitecollectionUrl) || string.Equals(sitecollectionUrl, SPContext.Current.Site.Url))
                return GetSharePointList(spWebId);

			SPListCollection rVal = null;
			if (SPContext.Current.Web.CurrentUser != null)
			{
				try
				{
					elevatedAction = () =>
					{
						SPSite osite = new SPSite(sitecollectionUrl);
						SPWeb osp = osite.OpenWeb(new Guid(spWebId));
						{
							try
							{
								if (osp.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
								{
									rVal = osp.Lists;
								}
							}
							catch { }
						}
					};
					SPSecurity.RunWithElevatedPrivileges(elevatedAction);
				}
				catch { }
			}
			return rVal;
		}

		/// <summary>
		/// Fills the view dropdown for the selected SharePoint list and puts a "none" item valued
		/// "0" first, which SaveGridSettings treats as no view. For a web-service source with a
		/// list selected, it replaces the items with "none" and the views from
		/// CalendarListHelper.GetViews.
		/// </summary>
		private void BindSpViewList()
		{
			ddSelectView.Items.Clear();
			if (ddSelectSite.SelectedItem != null && ddSelectList.SelectedItem != null)
			{
				if (!pnSiteCollectionTextBox.Visible)
					ddSelectView.DataSource = this.GetSharePointList(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)].Views;
				else
					ddSelectView.DataSource = this.GetSharePointList(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)].Views;
				ddSelectView.DataBind();
				ddSelectView.Items.Insert(0, new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_NoneViewSelected"), "0"));
			}
			if (ddlSPWSList.SelectedItem!=null && rbDataSourceType.SelectedValue == DataSourceListType.SPWebService.ToString())
			{
				ddSelectView.Items.Clear();
				ddSelectView.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_NoneViewSelected"), "0"));
				string msgerror = string.Empty;
				System.Collections.Generic.Dictionary<string, string> nameList = CalendarListHelper.GetViews(tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out msgerror);
				if (nameList != null)
				{
					foreach (string str in nameList.Keys)
					{
						ddSelectView.Items.Add(new ListItem(nameList[str], str));
					}
				}
				else
				{
					this.lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
					this.lbSPWSConnectionResult.Text = msgerror;
					this.lbSPWSConnectionResult.Visible = true;
				}
			}
		}

		/// <summary>
		/// Lists the server's databases into ddSqlDataBase after an empty-valued placeholder; with
		/// no server name, only the placeholder is left. Connection and query errors go to
		/// lblError.
		/// </summary>
		private void BindSqlDatabase()
		{
			this.ddSqlDataBase.Items.Clear();
			this.ddSqlDataBase.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SelectDB"), string.Empty));
			if (!string.IsNullOrEmpty(txtServerName.Text))
			{
				// Asks for "master". Under Windows authentication GetSqlConnectionString uses the
				// dropdown's value instead, which here is the placeholder's empty value, so the
				// catalog is left unset.
				string sqlConnectionString = GetSqlConnectionString("master");
				using (SqlConnection myConnection = new SqlConnection(sqlConnectionString))
				{
					SqlDataAdapter adapter = new SqlDataAdapter("SELECT [name] FROM sysdatabases", myConnection);
					DataSet dbs = new DataSet();
					try
					{
						adapter.Fill(dbs);
						foreach (DataRow dr in dbs.Tables[0].Rows)
						{
							this.ddSqlDataBase.Items.Add(new ListItem(dr["name"].ToString(), dr["name"].ToString()));
						}
					}
					catch (Exception exd)
					{
						this.lblError.Text = exd.Message;
					}
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Lists the base tables and views of the chosen database, ordered by name, after a
		/// placeholder. Both a server name and a database are needed.
		/// </summary>
		private void BindSqlTable()
		{
			this.ddSqlTable.Items.Clear();
			this.ddSqlTable.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SelectTable"), string.Empty));
			if (!string.IsNullOrEmpty(this.txtServerName.Text) && !string.IsNullOrEmpty(this.ddSqlDataBase.SelectedValue))
			{
				string sqlConnectionString = GetSqlConnectionString();
				using (SqlConnection myConnection = new SqlConnection(sqlConnectionString))
				{
					SqlDataAdapter adapter = new SqlDataAdapter(@"
SELECT [TABLE_NAME]
FROM [INFORMATION_SCHEMA].[TABLES]
WHERE [TABLE_TYPE] = 'BASE TABLE' OR [TABLE_TYPE] = 'VIEW'
ORDER BY [TABLE_NAME]", myConnection);
					DataSet dbs = new DataSet();
					try
					{
						adapter.Fill(dbs);
						foreach (DataRow dr in dbs.Tables[0].Rows)
						{
							this.ddSqlTable.Items.Add(new ListItem(dr["TABLE_NAME"].ToString(), dr["TABLE_NAME"].ToString()));
						}
					}
					catch (Exception exd)
					{
						this.lblError.Text = exd.Message;
					}
					myConnection.Close();
				}
			}
		}

		/// <summary>
		/// Reloads every field control for the visible source panel, with each list starting from
		/// its placeholder. Panels are checked in the order SharePoint list, SQL, Exchange, Google,
		/// external, web service, and the first match supplies the fields. Selections are lost
		/// here, so callers select stored values afterwards.
		/// </summary>
		private void BindFieldsInfo()
		{

			ddDisplayField.Items.Clear();
			ddDisplayField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_DataSourceSelectField"), string.Empty));

            ddToolTipField.Items.Clear();
			ddToolTipField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_ToolTipSelectField"), string.Empty));

			lstMouseOverField.Items.Clear();
			lstMouseOverSelectedField.Items.Clear();

			ddStartField.Items.Clear();
			ddEndField.Items.Clear();
			ddStartField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_DataSourceSelectField"), string.Empty));
			ddEndField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_DataSourceNoEndDateField"), string.Empty));

			ddPercent.Items.Clear();
			ddPercent.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_NoneViewSelected"), string.Empty));

			ddEventColoringField.Items.Clear();
			ddEventColoringField.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_NoneViewSelected"), string.Empty));
			// A SharePoint list supplies fields only once a list is selected, and the return skips
			// the other panels.
			if (panSPListDataSource.Visible && !string.IsNullOrEmpty(ddSelectList.SelectedValue))
			{
                SPList splist = null;
                if(!pnSiteCollectionTextBox.Visible)
				    splist = this.GetSharePointList(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)];
                else
                    splist = this.GetSharePointList(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)];

                SPFieldCollection fc = splist.Fields;
				for (int i = 0; i < fc.Count; i++)
				{
					try
					{
						// Fields are read one at a time, and a field that throws is skipped
						// instead of ending the loop.
						object col = fc[i];
						if (col is SPField)
						{
							SPField fld = col as SPField;
							// Only non-hidden fields of the types ShowField accepts appear. Each
							// item's value is the field's static name and its text is the display
							// title.
							if (this.ShowField(fld))
							{
								ddDisplayField.Items.Add(new ListItem(fld.Title, fld.StaticName));
								ddToolTipField.Items.Add(new ListItem(fld.Title, fld.StaticName));
								lstMouseOverField.Items.Add(new ListItem(fld.Title, fld.StaticName));
								// DateTime fields, and calculated fields with DateTime output, can
								// serve as start or end dates.
								if (fld.Type == SPFieldType.DateTime || (fld.Type == SPFieldType.Calculated && ((SPFieldCalculated)fld).OutputType == SPFieldType.DateTime))
								{
									ddStartField.Items.Add(new ListItem(fld.Title, fld.StaticName));
									ddEndField.Items.Add(new ListItem(fld.Title, fld.StaticName));
								}
								if (fld.Type == SPFieldType.Number)
								{
									ddPercent.Items.Add(new ListItem(fld.Title, fld.StaticName));
								}
								// Choice and person fields can drive event colouring;
								// BindRepChoice builds the colour rows for them.
								if (fld.Type == SPFieldType.Choice || fld.Type == SPFieldType.User)
								{
									ddEventColoringField.Items.Add(new ListItem(fld.Title, fld.StaticName));
								}
							}
						}
					}
					catch { }
				}
				return;
			}
			if (panSQLListDataSource.Visible)
			{
				if (!string.IsNullOrEmpty(this.txtServerName.Text) && !string.IsNullOrEmpty(this.ddSqlDataBase.SelectedValue) && !string.IsNullOrEmpty(this.ddSqlTable.SelectedValue))
				{
					// The primary key list is rebuilt only when server, database and table are all
					// chosen.
					ddPrimaryKey.Items.Clear();
					ddPrimaryKey.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_NoEdit"), string.Empty));
					// The reader owns its connection, so disposing it closes the connection that
					// ExecuteSpPKeys opened.
					using (IDataReader reader = this.ExecuteSpPKeys(ddSqlTable.SelectedValue))
					{
						while (reader.Read())
						{
							string columnName = (string)reader["COLUMN_NAME"];

							this.ddPrimaryKey.Items.Add(new ListItem(columnName, columnName));
						}
					}
					string sqlConnectionString = GetSqlConnectionString();
					using (SqlConnection myConnection = new SqlConnection(sqlConnectionString))
					{
						SqlDataAdapter adapter = new SqlDataAdapter(@"
SELECT [COLUMN_NAME], [DATA_TYPE]
FROM [INFORMATION_SCHEMA].[COLUMNS]
WHERE [TABLE_NAME] = @tableName", myConnection);
						adapter.SelectCommand.Parameters.AddWithValue("@tableName", this.ddSqlTable.SelectedValue);
						DataSet dbs = new DataSet();
						try
						{
							adapter.Fill(dbs);
							foreach (DataRow dr in dbs.Tables[0].Rows)
							{
								string type = dr["DATA_TYPE"].ToString().ToLower();
								ddDisplayField.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
								ddToolTipField.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
								lstMouseOverField.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
								// Type names are matched by substring. "datetime" also matches
								// "smalldatetime", "datetime2" and "datetimeoffset", and "int"
								// matches "bigint", "smallint" and "tinyint" as well as "int".
								if (type.IndexOf("datetime") >= 0)
								{
									this.ddStartField.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
									this.ddEndField.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
								}
								if (type.IndexOf("int") >= 0)
								{
									ddPercent.Items.Add(new ListItem(dr["COLUMN_NAME"].ToString(), dr["COLUMN_NAME"].ToString()));
								}
							}
						}
						catch (Exception exd)
						{
							this.lblError.Text = exd.Message;
						}
						myConnection.Close();
					}
				}
			}
			else
				if (ExchangeDataSourcePanel.Visible)
				{
					// Exchange items expose a fixed set of eight property names for tooltips.
					string[] strs = new string[] { "Subject", "Location", "StartTime", "EndTime", "Resources", "Importance", "Description", "Organizer" };
					foreach (string s in strs)
					{
						ddToolTipField.Items.Add(new ListItem(s, s));
						lstMouseOverField.Items.Add(new ListItem(s, s));
					}
				}
				else
					if (GoogleDataSourcePanel.Visible)
					{
						// Google events offer only Location for the mouse-over text.
						string[] strs = new string[] { "Location" };
						foreach (string s in strs)
						{
							lstMouseOverField.Items.Add(new ListItem(s, s));
						}
					}
					else
					{
						// The external path looks the picker's entity up again in the catalog and
						// applies the same rules as OpenDataSourceForEdit. Identifiers become key
						// candidates, DateTime fields become date candidates, and nullable
						// DateTime fields become end-date candidates.
						if (pnExternalDataSource.Visible)
						{
							if (this.epEDSPicker.IsValid)
							{
								if (!epEDSPicker.PickedValue.IsNullOrEmpty)
								{
									Pair<ILobSystemInstance, IEntity> ctValue = epEDSPicker.PickedValue;
									string ctName = ctValue.Second.Name;
									string spSiteURL = Microsoft.SharePoint.SPContext.Current.Site.Url;
									string nSpace = ctValue.Second.Namespace;
									using (SPSite oSite = new SPSite(spSiteURL))
									using (SPServiceContextScope scope = new SPServiceContextScope(SPServiceContext.GetContext(oSite)))
									{

										BdcService service = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
										IMetadataCatalog catalog = service.GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
										IEntity ctE = catalog.GetEntity(nSpace, ctName);
										ILobSystemInstance ctLob = ((Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>)ctE.GetLobSystem().GetLobSystemInstances())[0].Value;
										IFieldCollection ctFields = ctE.GetFinderView("Read List").Fields;
										foreach (IField field in ctFields)
										{
											if (field.TypeDescriptor.ContainsIdentifier)
												ddlEDSPrimaryKey.Items.Add(new ListItem(field.Name, field.Name));
											ddDisplayField.Items.Add(new ListItem(field.Name, field.Name));
											lstMouseOverField.Items.Add(new ListItem(field.Name, field.Name));
											if (field.TypeDescriptor.TypeName == "System.DateTime")
											{
												ddStartField.Items.Add(new ListItem(field.Name, field.Name));
												ddEndField.Items.Add(new ListItem(field.Name, field.Name));
											}
											if (field.TypeDescriptor.TypeName.IndexOf("Nullable") > 0 && field.TypeDescriptor.TypeName.IndexOf("System.DateTime") > 0)
											{
												if (ddEndField.Items.FindByValue(field.Name) == null)
													ddEndField.Items.Add(new ListItem(field.Name, field.Name));
											}
										}
									}
								}
							}
						}
						else
							if (pnSPWSPanel.Visible)
							{
								string msgerror = string.Empty;
								System.Collections.Generic.Dictionary<string, string> nameList = CalendarListHelper.GetSelectableFields(tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out msgerror);
								if (nameList != null)
								{
									foreach (string str in nameList.Keys)
									{
										ddDisplayField.Items.Add(new ListItem(nameList[str], str));
										ddToolTipField.Items.Add(new ListItem(nameList[str], str));
										lstMouseOverField.Items.Add(new ListItem(nameList[str], str));
									}
								}
								else
								{
									this.lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
									this.lbSPWSConnectionResult.Text = msgerror;
									this.lbSPWSConnectionResult.Visible = true;
								}

								System.Collections.Generic.Dictionary<string, string> dateFields = 
									CalendarListHelper.GetDateFields(tbSPWSSiteCollectionUrl.Text, ddlSPWSList.SelectedValue, cbSPWSAuthenticateAsCurrentUser.Checked, tbSPWSLogin.Text.Trim(), GetSPWSPassword(), ddlSPWSAuthenticationType.SelectedValue, out msgerror);
								if (dateFields != null)
								{
									foreach (string str in dateFields.Keys)
									{
										ddStartField.Items.Add(new ListItem(dateFields[str], str));
										ddEndField.Items.Add(new ListItem(dateFields[str], str));
									}
								}
								else
								{
									this.lbSPWSConnectionResult.ForeColor = System.Drawing.Color.Red;
									this.lbSPWSConnectionResult.Text = msgerror;
									this.lbSPWSConnectionResult.Visible = true;
								}
							}
					}
		}

		/// <summary>
		/// Builds the colour rows for the selected colouring field of a SharePoint list: one row
		/// per choice for a choice field, or one per site user, keyed by login name, for a person
		/// field. A row's colour comes from colorConfig when its key matches; otherwise it is
		/// empty. Fields of other types bind an empty table, and any other source type, or no field
		/// or list, clears the rows.
		/// </summary>
		private void BindRepChoice(string colorConfig)
		{
			if (panSPListDataSource.Visible && !string.IsNullOrEmpty(ddEventColoringField.SelectedValue) && !string.IsNullOrEmpty(ddSelectList.SelectedValue))
			{
				SPList splist = null;
                if(!pnSiteCollectionTextBox.Visible)
				    splist = this.GetSharePointList(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)];
                else
                    splist = this.GetSharePointList(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue)[new Guid(ddSelectList.SelectedValue)];	

				SPFieldCollection fc = splist.Fields;
				for (int i = 0; i < fc.Count; i++)
				{
					try
					{
						object col = fc[i];
						if (col is SPField)
						{
							SPField fld = col as SPField;
							// The field is matched by static name, the value ddEventColoringField
							// carries.
							if (fld.StaticName == ddEventColoringField.SelectedValue)
							{
								DataTable dt = new DataTable();
								dt.Columns.Add(new DataColumn("Title", typeof(string)));
								dt.Columns.Add(new DataColumn("Color", typeof(string)));
								DataRow dr;
								EventColoringSetting sett = EventColoringSetting.Deserialize(colorConfig);
								if (fld is SPFieldChoice)
								{
									SPFieldChoice chFld = fld as SPFieldChoice;
									foreach (string s in chFld.Choices)
									{
										dr = dt.NewRow();
										dr["Title"] = s;
										string color = string.Empty;
										if (sett.EventColoringParams.ContainsKey(s))
											color = sett.EventColoringParams[s];
										dr["Color"] = color;
										dt.Rows.Add(dr);
									}
								}
								else if (fld is SPFieldUser)
								{
									// Users are taken from AllUsers of the current site
									// collection's root web.
									SPUserCollection suc = SPContext.Current.Site.RootWeb.AllUsers;
									foreach (SPUser s in suc)
									{
										dr = dt.NewRow();
										dr["Title"] = s.LoginName;
										string color = string.Empty;
										if (sett.EventColoringParams.ContainsKey(s.LoginName))
											color = sett.EventColoringParams[s.LoginName];
										dr["Color"] = color;
										dt.Rows.Add(dr);
									}
								}
								repEventColoring.DataSource = dt.DefaultView;
								repEventColoring.DataBind();
							}
						}
					}
					catch { }
				}
			}
			else
			{
				this.repEventColoring.DataSource = null;
				this.repEventColoring.DataBind();
			}
		}

		/// <summary>
		/// Clears the filter builder and points it at the selected list. CreateExpressionPlace gets
		/// the site collection URL, the list's web URL and the list title, and a ';' is appended. A
		/// list must be selected, since SelectedItem.Text is read.
		/// </summary>
		private void BindFilterList()
		{
			this.fBuilder.ClearNodeCollection();
            if (!pnSiteCollectionTextBox.Visible)
            {
                this.fBuilder.DataSource = Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(ddlSelectSiteCollection.SelectedValue, this.GetSharePointList(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue).Web.Url, ddSelectList.SelectedItem.Text) + ";";
            }
            else
            {
                this.fBuilder.DataSource = Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider.CreateExpressionPlace(tbSiteCollection.Text.Trim(), this.GetSharePointList(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue).Web.Url, ddSelectList.SelectedItem.Text) + ";";
            }
			this.fBuilder.DataBind();
		}
		#region EventColoring
		/// <summary>
		/// Copies the colour held in each row's hidden field into that row's small colour picker.
		/// </summary>
		private void repEventColoring_ItemDataBound(Object sender, RepeaterItemEventArgs e)
		{
			HiddenField hfSmall = e.Item.FindControl("hfSmall") as HiddenField;
			SmallColorPicker scp = e.Item.FindControl("smallColor") as SmallColorPicker;
			if (hfSmall != null && scp != null)
			{
				scp.HexValue = hfSmall.Value;
			}
		}
		#endregion
		/// <summary>
		/// OnPreRender shows the filter panels that match the selection, so this handler does
		/// nothing.
		/// </summary>
		private void rbFiltersType_SelectedIndexChanged(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Opens the editor for a new SharePoint-list source with defaults: enabled, no filter, no
		/// attachments, a blue item colour and a black percent bar four units high. Fields of every
		/// other type are cleared, so nothing carries over from an earlier edit. Setting
		/// CurrentSettingUid to Guid.Empty makes SaveGridSettings add a row.
		/// </summary>
		private void LbCreateNewDSClick(object sender, EventArgs e)
		{
			panDataSourceConfig.Visible = true;

			txtSourceName.Text = string.Empty;

			divDisableTooltip.Visible = true;

			CalendarUtils.SelectRadioItem(rbDataSourceType, DataSourceListType.SharePointList.ToString());
			CalendarUtils.SelectRadioItem(rbFiltersType, "0");
			panDataSourceType.Visible = divAudienceTargeting.Visible = true;
			panSPListDataSource.Visible = true;
			DisplayFieldsPanel.Visible = true;
			panFilters.Visible = true;

			panSQLListDataSource.Visible = false;
			ExchangeDataSourcePanel.Visible = false;
			GoogleDataSourcePanel.Visible = false;
			pnExternalDataSource.Visible = false;
			pnSPWSPanel.Visible = false;

			cbUseTrustedConnection.Checked = false;
			txtServerName.Text = string.Empty;
			txtUserName.Text = string.Empty;
			txtSqlPassword.Text = string.Empty;
			tbDatasourceIconUrl.Text = string.Empty;

			// Clearing the SQL baseline makes the next GetSQLRealPassword start from the boxes.
			ViewState["__SqlPassword"] = null;
			ViewState["__SqlServer"] = null;
			ViewState["__SqlUser"] = null;

			divDisableTooltip.Visible = true;

			cbShow.Checked = true;

			this.BindSpDataSource();
			if (!pnSiteCollectionTextBox.Visible)
				this.BindListToDataToolPartTemplate(ddlSelectSiteCollection.SelectedValue);
			else
			{
				tbSiteCollection.Text = Microsoft.SharePoint.SPContext.Current.Site.Url;
				this.BindListToDataToolPartTemplate(tbSiteCollection.Text.Trim());
			}

			// Uses the same dependency order as elsewhere: lists, views, fields, then the filter
			// builder.
			this.BindSpList();
			this.BindSpViewList();
			this.BindFieldsInfo();
			this.BindFilterList();

			this.repEventColoring.DataSource = null;
			this.repEventColoring.DataBind();

			this.divTooltipStd.Visible = false;
			this.divTooltipPro.Visible = false;

			divAttachments.Visible = true;
			cbShowAttachments.Checked = cbShowOnlyPictures.Checked = cbShowPicturePreview.Checked = false;
			cbShowOnlyPictures.Enabled = cbShowPicturePreview.Enabled = false;

			if (divAudienceTargeting.Visible)
			{
				if (!pnSiteCollectionTextBox.Visible)
					divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
				else
					divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(tbSiteCollection.Text.Trim(), ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
			}

			divEventColoring.Visible = true;

			// Color.FromArgb with three arguments gives alpha 255, so (102, 140, 217) becomes ARGB
			// 0xFF668CD9, the int -10056487.
			System.Drawing.Color clr = System.Drawing.Color.FromArgb(102, 140, 217);
			int iCalendarColor = clr.ToArgb();
			selectColorBackground.SetColorFields(iCalendarColor);

			// Black with alpha 255 is 0xFF000000, the int -16777216.
			clr = System.Drawing.Color.FromArgb(0, 0, 0);
			iCalendarColor = clr.ToArgb();
			selectPercentColor.SetColorFields(iCalendarColor);

			txtPercentHeight.Text = "4";

			ExchangePassword.Text = string.Empty;
			ExchangeUserName.Text = string.Empty;
			ExchangeUrl.Text = string.Empty;
			ExchangeTrustedConnection.Checked = false;
			ExchangeUserMailbox.EnableBrowse = false;
			ExchangeUserMailbox.Enabled = false;
			ExchangeUserMailbox.SelectedValue = string.Empty;
			ReadOnlyCheckBox.Enabled = true;
			ReadOnlyCheckBox.Checked = false;
			tbXmlFilePath.Text = tbTooltipsPath.Text = tbTitlePath.Text = tbStartDatePath.Text = tbItemsPath.Text = tbIsAllDayPath.Text = tbEndDatePath.Text = tbXmlNamespaces.Text = string.Empty;

			tbGoogleUserName.Text = tbGooglePassword.Text = string.Empty;
			ddlGoogleAvailableCalendars.Items.Clear();
			ddlGoogleAvailableCalendars.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("GoogleNotSelected"), "-1"));

			XmlDataSourcePanel.Visible = false;
			this.ViewState["CurrentSettingUid"] = Guid.Empty.ToString();
		}

		/// <summary>
		/// Deletes the clicked row and closes the gap in weights: every row at or above the deleted
		/// weight drops by one, then the row is removed. With weights 1, 2, 3 and the row at 2
		/// deleted, the others become 1 and 2. Only the Weight column changes here.
		/// </summary>
		private void GrdSourcesDeleteCommand(object source, DataGridCommandEventArgs e)
		{
			panDataSourceConfig.Visible = false;
			DataTable grdSourcesCopy = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
			DataRow[] drs = grdSourcesCopy.Select("ID='" + grdSources.DataKeys[e.Item.ItemIndex].ToString() + "'");
			if (drs.Length > 0)
			{
				foreach (DataRow dr in grdSourcesCopy.Rows)
				{
					if((int)dr["Weight"] >= (int)drs[0]["Weight"])
						dr["Weight"] = (int)dr["Weight"] - 1;
				}

				grdSourcesCopy.Rows.Remove(drs[0]);
				this.ViewState["SourceGridTable"] = grdSourcesCopy;
				this.ViewState["CurrentSettingUid"] = null;
				// Rebinding sorts by the new weights and closes any open edit.
				this.BindGrids();
			}
		}

		private void GrdSourcesEditCommand(object source, DataGridCommandEventArgs e)
		{
			// The row's data key is the source ID passed to the editor.
			this.OpenDataSourceForEdit(grdSources.DataKeys[e.Item.ItemIndex].ToString());
		}

		/// <summary>
		/// Handles Up and Down by swapping Weight with the neighbouring row, in both the column and
		/// the serialized setting. ItemCommand fires for every grid command, so Edit and Delete
		/// also arrive here and leave moved false.
		/// </summary>
		private void GrdSourcesItemCommand(object source, DataGridCommandEventArgs e)
		{
			bool moved = false;
			DataTable grdSourcesCopy = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
			if (e.CommandName == "Up")
			{
				int weight = int.Parse((string)e.CommandArgument);
				foreach (DataRow dr in grdSourcesCopy.Rows)
				{
					// Each row's weight is read once, before either test, so a row changed by the
					// first test is not changed again by the second. For Up on weight 3, the row
					// at 2 becomes 3 and the row at 3 becomes 2.
					int dgrCurrentWeight = (int)dr["Weight"];
					if (dgrCurrentWeight + 1 == weight)
					{
						dr["Weight"] = weight;
						DataSourceSetting dssLower = DataSourceSetting.Deserialize(dr["Settings"].ToString());
						dssLower.Weight = weight;
						dr["Settings"] = dssLower.Serialize();
					}
					if (dgrCurrentWeight == weight)
					{
						dr["Weight"] = (weight - 1);
						DataSourceSetting dssHigher = DataSourceSetting.Deserialize(dr["Settings"].ToString());
						dssHigher.Weight = weight - 1;
						dr["Settings"] = dssHigher.Serialize();
					}
				}
				moved = true;
			}
			if (e.CommandName == "Down")
			{
				int weight = int.Parse((string)e.CommandArgument);
				foreach (DataRow dr in grdSourcesCopy.Rows)
				{
					int dgrCurrentWeight = (int)dr["Weight"];
					// Down mirrors Up: for weight 2, the row at 3 becomes 2 and the row at 2
					// becomes 3.
					if ((dgrCurrentWeight-1) == weight)
					{
						dr["Weight"] = weight;
						DataSourceSetting dssHigher = DataSourceSetting.Deserialize(dr["Settings"].ToString());
						dssHigher.Weight = weight;
						dr["Settings"] = dssHigher.Serialize();
					}
					if (dgrCurrentWeight == weight)
					{
						dr["Weight"] = (weight + 1);
						DataSourceSetting dssUpper = DataSourceSetting.Deserialize(dr["Settings"].ToString());
						dssUpper.Weight = weight + 1;
						dr["Settings"] = dssUpper.Serialize();
					}
				}
				moved = true;
			}
			if (moved)
			{
				panDataSourceConfig.Visible = false;
				this.ViewState["SourceGridTable"] = grdSourcesCopy;
				this.ViewState["CurrentSettingUid"] = null;
				this.BindGrids();
			}
		}

		/// <summary>
		/// Switches the editor to another source type. Every type panel and option returns to a
		/// neutral state, then the chosen type shows its panel and reloads what it needs. Values in
		/// the panels now hidden stay on their controls.
		/// </summary>
		private void RbDataSourceTypeSelectedIndexChanged(object sender, EventArgs e)
		{
			panSPListDataSource.Visible = false;
			panSQLListDataSource.Visible = false;
			pnSPWSPanel.Visible = false;
			ExchangeDataSourcePanel.Visible = false;
			divAttachments.Visible = false;
			divAudienceTargeting.Visible = false;
			cbAudienceTargeting.Checked = false;
			divEventColoring.Visible = false;
			pnSiteCollectionTextBox.Visible = false;
			panFilters.Visible = false;
			DisplayFieldsPanel.Visible = true;

			ltrCollapseTooltip.Visible = toolTipDiv.Visible = true;
			ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = true;
			XmlDataSourcePanel.Visible = false;
			GoogleDataSourcePanel.Visible = false;
			pnExternalDataSource.Visible = false;

			ReadOnlyCheckBox.Enabled = true;

			divDisableTooltip.Visible = false;

			rbFiltersType.Items[2].Enabled = true;

			// The radio value must be a DataSourceListType name, or Enum.Parse throws.
			DataSourceListType srcType = (DataSourceListType)Enum.Parse(typeof(DataSourceListType), rbDataSourceType.SelectedValue);

			switch (srcType)
			{
				case DataSourceListType.SharePointList:
					{
						panSPListDataSource.Visible = true;
						panFilters.Visible = true;
						divAttachments.Visible = true;
						divEventColoring.Visible = true;

						this.BindSpDataSource();
						string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
						this.BindListToDataToolPartTemplate(siteCollectionUrl);
						// Preselects the root web when the user can read it in that site
						// collection, and the current web otherwise.
						if (CalendarUtils.CanReadWebInSite(siteCollectionUrl, Microsoft.SharePoint.SPContext.Current.Site.RootWeb.ID))
							CalendarUtils.SelectDropDownItem(ddSelectSite, Microsoft.SharePoint.SPContext.Current.Site.RootWeb.ID.ToString());
						else
							CalendarUtils.SelectDropDownItem(ddSelectSite, Microsoft.SharePoint.SPContext.Current.Web.ID.ToString());
						this.BindSpList();
						this.BindSpViewList();
						this.BindFieldsInfo();
						cbShowAttachments.Checked = cbShowOnlyPictures.Checked = cbShowPicturePreview.Checked = false;
						cbShowOnlyPictures.Enabled = cbShowPicturePreview.Enabled = false;
						if (divAudienceTargeting.Visible)
							divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);

						divDisableTooltip.Visible = true;

						break;
					}
				case DataSourceListType.SQLList:
					{
						panSQLListDataSource.Visible = true;
						this.BindSqlDatabase();
						this.BindSqlTable();
						this.BindFieldsInfo();
						break;
					}
				case DataSourceListType.Exchange:
					{
						ExchangeDataSourcePanel.Visible = true;
						DisplayFieldsPanel.Visible = false;
						this.BindFieldsInfo();
					}
					break;
				case DataSourceListType.Xml:
					{
						DisplayFieldsPanel.Visible = false;
						ltrCollapseTooltip.Visible = toolTipDiv.Visible = false;
						panFilters.Visible = false;
						divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
						XmlDataSourcePanel.Visible = true;
						ReadOnlyCheckBox.Enabled = false;
						ReadOnlyCheckBox.Checked = true;
					}
					break;
				case DataSourceListType.Google:
					{
						DisplayFieldsPanel.Visible = false;
						panFilters.Visible = false;
						divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
						GoogleDataSourcePanel.Visible = true;
						lbGoogleConnectionTestResult.Visible = false;
						this.BindFieldsInfo();
					}
					break;
				case DataSourceListType.External:
					{
						panFilters.Visible = false;
						divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
						pnExternalDataSource.Visible = true;
						// The picker counts as invalid until the user tests it again.
						epEDSPicker.IsValid = false;
						lbEDSTestMessage.Visible = false;
						this.BindFieldsInfo();
					}
					break;
				case DataSourceListType.SPWebService:
					{
						panFilters.Visible = true;
						rbFiltersType.Items[2].Enabled = false;
						divAdvancedOptions.Visible = ltrAdvancedOptions.Visible = false;
						pnSPWSPanel.Visible = true;

						ReadOnlyCheckBox.Enabled = false;
						ReadOnlyCheckBox.Checked = true;

						// Web-service sources start with current-user authentication and hidden
						// credentials.
						cbSPWSAuthenticateAsCurrentUser.Checked = true;
						pnSPWSCredentials.Visible = false;

						this.BindSpList();
						this.BindSpViewList();
						this.BindFieldsInfo();
					}
					break;
			}
		}

		void ddlSelectSiteCollection_SelectedIndexChanged(object sender, EventArgs e)
		{
			// A new site collection invalidates webs, lists, views, fields and colour rows, which
			// are rebuilt in that order.
			this.BindListToDataToolPartTemplate(ddlSelectSiteCollection.SelectedValue);
			this.BindSpList();
			this.BindSpViewList();
			this.BindFieldsInfo();
			this.repEventColoring.DataSource = null;
			this.repEventColoring.DataBind();
			if (divAudienceTargeting.Visible)
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
		}

		void ddlSPWSList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// A new web-service list needs new views and fields.
			this.BindSpViewList();
			this.BindFieldsInfo();
		}

		void DdSelectSiteSelectedIndexChanged(object sender, EventArgs e)
		{
			// A new web invalidates its lists and everything that depends on them.
			this.BindSpList();
			this.BindSpViewList();
			this.BindFieldsInfo();
			this.repEventColoring.DataSource = null;
			this.repEventColoring.DataBind();

			string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();

			if (divAudienceTargeting.Visible)
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(siteCollectionUrl, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
		}

		void DdSelectListSelectedIndexChanged(object sender, EventArgs e)
		{
			this.BindSpViewList();
			this.BindFieldsInfo();
			this.repEventColoring.DataSource = null;
			this.repEventColoring.DataBind();

			string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();

			if (divAudienceTargeting.Visible)
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(siteCollectionUrl, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
		}

		void BtnGetBasesClick(object sender, EventArgs e)
		{
			// The password box comes back empty after a postback: left empty, it keeps the password held
			// for the same server and user.
			bool keepPassword = string.IsNullOrEmpty(txtSqlPassword.Text) && (string)this.ViewState["__SqlServer"] == txtServerName.Text
				&& (string)this.ViewState["__SqlUser"] == txtUserName.Text;
			// The baseline now matches the boxes, and GetSQLRealPassword compares later requests
			// against these values.
			this.ViewState["__SqlServer"] = txtServerName.Text;
			this.ViewState["__SqlUser"] = txtUserName.Text;
			if (!keepPassword)
				this.ViewState["__SqlPassword"] = txtSqlPassword.Text;
			BindSqlDatabase();
			BindSqlTable();
			BindFieldsInfo();
		}

		/// <summary>
		/// Switching authentication rebuilds the database, table and field lists with the new
		/// credentials. Under Windows authentication the held user and password are left as they
		/// were.
		/// </summary>
		void CbUseTrustedConnectionCheckedChanged(object sender, EventArgs e)
		{
			this.ViewState["__SqlServer"] = txtServerName.Text;
			if (!cbUseTrustedConnection.Checked)
			{
				this.ViewState["__SqlUser"] = txtUserName.Text;
				this.ViewState["__SqlPassword"] = txtSqlPassword.Text;
			}
			BindSqlDatabase();
			BindSqlTable();
			BindFieldsInfo();

		}

		void DdSqlDataBaseSelectedIndexChanged(object sender, EventArgs e)
		{
			BindSqlTable();
			BindFieldsInfo();
		}

		void DdSqlTableSelectedIndexChanged(object sender, EventArgs e)
		{
			BindFieldsInfo();
		}

		void ExchangeTrustedConnectionCheckedChanged(object sender, EventArgs e)
		{
			// Credentials are asked for only without Windows authentication.
			ExchangeUserPanel.Visible = !ExchangeTrustedConnection.Checked;
		}

		/// <summary>
		/// Checks the Exchange connection by resolving the name "a" with a setting built from the
		/// current controls. On success the mailbox picker is enabled with a fresh setting. On
		/// failure an event recording the process's authentication type, user name and exception
		/// goes to EtwTraceSession, the message is shown and the picker is disabled.
		/// </summary>
		private void ExchangeVerifyConnectionButtonClick(object sender, EventArgs e)
		{
			DataSourceSetting dss = CreateExchangeDataSourceSetting();
			ExchangeHelper helper = new ExchangeHelper(dss);
			try
			{
				helper.ResolveName("a");
				ExchangeUserMailbox.EnableBrowse = true;
				ExchangeUserMailbox.Enabled = true;
				ExchangeUserMailbox.SelectedValue = string.Empty;
				ExchangeUserMailbox.DataSource = CreateExchangeDataSourceSetting();
			}
			catch (Exception exc)
			{
				if (WindowsIdentity.GetCurrent() != null)
				{
					var currentIdentity = WindowsIdentity.GetCurrent();

					EtwTraceSession.StartTraceSession();
					EtwTraceSession.WriteTraceEvent(0u, EtwTraceSession.TraceLevel.Major, Guid.Empty, "Prirador.SharePoint.MiniCalendarWebPart", "Prirador Ajax Calendar", "Web parts", "AuthenticationType: " + currentIdentity.AuthenticationType + "; UserName: " + currentIdentity.Name + "; Exception: " + exc.ToString());
					EtwTraceSession.StopTraceSession();
				}
				this.ExchangeVerifyConnectionMessageLabel.Visible = true;
				this.ExchangeVerifyConnectionMessageLabel.Text = exc.Message;
				ExchangeUserMailbox.EnableBrowse = false;
				ExchangeUserMailbox.Enabled = false;
				ExchangeUserMailbox.SelectedValue = string.Empty;
				return;
			}
			this.ExchangeVerifyConnectionMessageLabel.Text = CalendarUtils.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionMessageLabel");
		}

		/// <summary>
		/// Builds a transient setting from the Exchange controls for the connection check and the
		/// mailbox picker. The nested initializer calls Add on the dictionary that DataSourceParams
		/// returns, rather than assigning a new one.
		/// </summary>
		private DataSourceSetting CreateExchangeDataSourceSetting()
		{
			return new DataSourceSetting
			{
				DataSourceParams =
								{
									{ "ExchangeServerUrl", this.ExchangeUrl.Text },
									{ "ExchangeWinAuth", this.ExchangeTrustedConnection.Checked.ToString() },
									{ "ExchangeVersion", this.ExchangeVersionList.SelectedValue },									
									{ "ExchangeUserName", this.ExchangeUserName.Text },
									{ "ExchangeUserPassword", this.ExchangePassword.Text },
									{ "ExchangeMailbox", this.ExchangeUserMailbox.SelectedValue },
									{ "ExchangeAllowAccept", this.cbEnableAppointmentAccept.Checked.ToString() }
								}
			};
		}
		/// <summary>
		/// Swaps the text and value of the selected item with the item below; the last item cannot
		/// move down. Afterwards the selection is cleared, so it does not stay on the item that now
		/// holds the neighbour's text.
		/// </summary>
		void SelectedFieldDown(object sender, EventArgs e)
		{
			int index = lstMouseOverSelectedField.SelectedIndex;
			if (index >= 0 && index < lstMouseOverSelectedField.Items.Count - 1)
			{
				ListItem li = lstMouseOverSelectedField.Items[index];
				ListItem liDwn = lstMouseOverSelectedField.Items[index + 1];
				string tmpT = li.Text;
				string tmpV = li.Value;
				li.Text = liDwn.Text;
				li.Value = liDwn.Value;
				liDwn.Text = tmpT;
				liDwn.Value = tmpV;
				lstMouseOverSelectedField.ClearSelection();
			}
		}
		/// <summary>
		/// Does the same swap with the item above; the first item cannot move up.
		/// </summary>
		void SelectedFieldUp(object sender, EventArgs e)
		{
			int index = lstMouseOverSelectedField.SelectedIndex;
			if (index > 0 && index <= lstMouseOverSelectedField.Items.Count)
			{
				ListItem li = lstMouseOverSelectedField.Items[index];
				ListItem liUp = lstMouseOverSelectedField.Items[index - 1];
				string tmpT = li.Text;
				string tmpV = li.Value;
				li.Text = liUp.Text;
				li.Value = liUp.Value;
				liUp.Text = tmpT;
				liUp.Value = tmpV;
				lstMouseOverSelectedField.ClearSelection();
			}
		}
		/// <summary>
		/// Copies the selected available fields to the end of the selected list, then removes them
		/// in a second pass, since a collection cannot change while it is being enumerated.
		/// </summary>
		void SelectedFieldRight(object sender, EventArgs e)
		{
			List<ListItem> alr = new List<ListItem>();
			foreach (ListItem li in lstMouseOverField.Items)
			{
				if (li.Selected)
				{
					lstMouseOverSelectedField.Items.Add(new ListItem(li.Text, li.Value));
					alr.Add(li);
				}
			}
			foreach (ListItem li in alr)
			{
				lstMouseOverField.Items.Remove(li);
			}
		}
		/// <summary>
		/// Makes the same two passes in the other direction, putting returned fields at the end of
		/// the available list.
		/// </summary>
		void SelectedFieldLeft(object sender, EventArgs e)
		{
			List<ListItem> alr = new List<ListItem>();
			foreach (ListItem li in lstMouseOverSelectedField.Items)
			{
				if (li.Selected)
				{
					lstMouseOverField.Items.Add(new ListItem(li.Text, li.Value));
					alr.Add(li);
				}
			}
			foreach (ListItem li in alr)
			{
				lstMouseOverSelectedField.Items.Remove(li);
			}
		}
		void SelectedFieldRightAll(object sender, EventArgs e)
		{
			List<ListItem> alr = new List<ListItem>();
			foreach (ListItem li in lstMouseOverField.Items)
			{
				lstMouseOverSelectedField.Items.Add(new ListItem(li.Text, li.Value));
				alr.Add(li);
			}
			foreach (ListItem li in alr)
			{
				lstMouseOverField.Items.Remove(li);
			}
		}
		void SelectedFieldLeftAll(object sender, EventArgs e)
		{
			List<ListItem> alr = new List<ListItem>();
			foreach (ListItem li in lstMouseOverSelectedField.Items)
			{
				lstMouseOverField.Items.Add(new ListItem(li.Text, li.Value));
				alr.Add(li);
			}
			foreach (ListItem li in alr)
			{
				lstMouseOverSelectedField.Items.Remove(li);
			}
		}
		void CbShowAttachments_CheckedChanged(object sender, EventArgs e)
		{
			// The picture-only and preview options are usable only while attachments are shown.
			cbShowOnlyPictures.Enabled = cbShowAttachments.Checked;
			cbShowPicturePreview.Enabled = cbShowAttachments.Checked;
		}
		void DdPercent_SelectedIndexChanged(object sender, EventArgs e)
		{

		}
		void DdEventColoringField_SelectedIndexChanged(object sender, EventArgs e)
		{
			// A new colouring field starts with no stored colours, so every row's colour is empty.
			this.BindRepChoice(string.Empty);
		}
		void BtnSaveClick(object sender, EventArgs e)
		{
			this.SaveGridSettings();
		}
		/// <summary>
		/// Writes the editor back into the grid table. Nothing happens without an open edit or when
		/// page validation fails. An existing row is updated from its deserialized setting, so keys
		/// the editor does not touch are kept, while Guid.Empty adds a new row. The copy replaces
		/// the ViewState table only at the end, so an early return leaves the table and the open
		/// edit unchanged.
		/// </summary>
		private void SaveGridSettings()
		{
			if (this.ViewState["CurrentSettingUid"] == null)
				return;

			Page.Validate();
			if (!Page.IsValid)
			{
				return;
			}

			DataTable grdSourcesCopy = ((DataTable)this.ViewState["SourceGridTable"]).Copy();
			string CurrSetId = this.ViewState["CurrentSettingUid"].ToString();
			// Guid.Empty is the marker LbCreateNewDSClick sets for a new source.
			if (CurrSetId != Guid.Empty.ToString())
			{
				DataRow[] drs = grdSourcesCopy.Select("ID='" + this.ViewState["CurrentSettingUid"].ToString() + "'");
				if (drs.Length > 0)
				{
					DataSourceSetting dss = DataSourceSetting.Deserialize(drs[0]["Settings"].ToString());

					dss.Name = txtSourceName.Text;
					// The weight stays as the row has it; only Up, Down and Delete change weights.
					dss.Weight = (int)drs[0]["Weight"];

					dss.IsReadOnly = this.ReadOnlyCheckBox.Checked;
					if (!string.IsNullOrEmpty(tbDatasourceIconUrl.Text.Trim()))
					{
						SetSpSetting(dss, "DatasourceIconUrl", tbDatasourceIconUrl.Text.Trim());
					}
					else
					{
						SetSpSetting(dss, "DatasourceIconUrl", string.Empty);
					}
					DataSourceListType srcType = (DataSourceListType)Enum.Parse(typeof(DataSourceListType), rbDataSourceType.SelectedValue);
					switch (srcType)
					{
						case DataSourceListType.SharePointList:
							{
								dss.DataSourceType = DataSourceListType.SharePointList.ToString();
								string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
								SetSpSetting(dss, "SPSiteCollectionId", siteCollectionUrl);
								SetSpSetting(dss, "SPWebId", ddSelectSite.SelectedValue);
								SetSpSetting(dss, "SPListName", ddSelectList.SelectedItem.Text);
								SetSpSetting(dss, "SPListId", ddSelectList.SelectedValue);
								// Save pushes the builder's state into its provider before
								// CamlSource is read below.
								this.fBuilder.Save();
								// A list-view filter with no view chosen is stored as no filter.
								// Only filter type "1" keeps the view ID, and other types store
								// "0"; only type "2" keeps the CAML text.
								if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
								{
									SetSpSetting(dss, "FilterType", "0");
								}
								else
								{
									SetSpSetting(dss, "FilterType", rbFiltersType.SelectedValue);
								}
								if (GetSpSetting(dss, "FilterType") == "1")
									SetSpSetting(dss, "SPListViewId", ddSelectView.SelectedValue);
								else
									SetSpSetting(dss, "SPListViewId", "0");
								if (GetSpSetting(dss, "FilterType") == "2")
									SetSpSetting(dss, "FilterCAML", ((Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider)fBuilder.Provider).CamlSource);
								else
									SetSpSetting(dss, "FilterCAML", string.Empty);
								SetSpSetting(dss, "EventColoringField", ddEventColoringField.SelectedValue);
								string colorCfg = string.Empty;
								if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
								{
									EventColoringSetting sett = new EventColoringSetting();
									sett.EventColoringParams = new Dictionary<string, string>();
									// Each colour row yields an id and a hex colour.
									// Dictionary.Add throws if two rows share an id.
									foreach (RepeaterItem ritm in repEventColoring.Items)
									{
										HiddenField hfId = ritm.FindControl("hfId") as HiddenField;
										SmallColorPicker smallClr = ritm.FindControl("smallColor") as SmallColorPicker;
										if (hfId != null && smallClr != null)
										{
											sett.EventColoringParams.Add(hfId.Value, smallClr.HexValue);
										}
									}
									colorCfg = sett.Serialize();
								}


								SetSpSetting(dss, "ChoiceColor", colorCfg);
								SetSpSetting(dss, "ShowAttachments", cbShowAttachments.Checked.ToString());
								SetSpSetting(dss, "ShowAttachmentsOnlyPictures", cbShowOnlyPictures.Checked.ToString());
								SetSpSetting(dss, "ShowAttachmentsAllowPreview", cbShowPicturePreview.Checked.ToString());
								SetSpSetting(dss, "AudienceTargeting", cbAudienceTargeting.Checked.ToString());
								SetSpSetting(dss, "DisableTooltip", cbDisableTooltip.Checked.ToString());
								break;
							}
						case DataSourceListType.SQLList:
							{
								dss.DataSourceType = DataSourceListType.SQLList.ToString();
								SetSpSetting(dss, "SqlServerName", txtServerName.Text);
								SetSpSetting(dss, "SqlWinAuth", cbUseTrustedConnection.Checked.ToString());
								SetSpSetting(dss, "SqlUserName", txtUserName.Text);
								// The password comes from GetSQLRealPassword, so an empty box
								// keeps the one held for the same server and user.
								SetSpSetting(dss, "SqlUserPassword", GetSQLRealPassword());
								SetSpSetting(dss, "SqlDatabaseName", ddSqlDataBase.SelectedValue);
								SetSpSetting(dss, "SqlTableName", ddSqlTable.SelectedValue);
								SetSpSetting(dss, "SqlPKField", ddPrimaryKey.SelectedValue);
								SetSpSetting(dss, "SqlOrderBy", this.tbOrderByClause.Text.Trim());
								break;
							}
						case DataSourceListType.Exchange:
							{
								dss.DataSourceType = DataSourceListType.Exchange.ToString();
								SetSpSetting(dss, "ExchangeServerUrl", ExchangeUrl.Text);
								SetSpSetting(dss, "ExchangeWinAuth", ExchangeTrustedConnection.Checked.ToString());
								SetSpSetting(dss, "ExchangeUserName", ExchangeUserName.Text);
								SetSpSetting(dss, "ExchangeMailbox", this.ExchangeUserMailbox.SelectedValue);
								// An empty resolved password leaves the stored Exchange password
								// in place.
								var pwd = this.GetExchangeRealPassword();
								if (!string.IsNullOrEmpty(pwd))
								{ 
									SetSpSetting(dss, "ExchangeUserPassword", pwd);
								}
								SetSpSetting(dss, "ExchangeVersion", this.ExchangeVersionList.SelectedValue);
								SetSpSetting(dss, "ExchangeAllowAccept", cbEnableAppointmentAccept.Checked.ToString());
								SetSpSetting(dss, "ExchangePrivateEventsProcessing", this.rblExProcessingPrivateEvents.SelectedValue.ToString());
								break;
							}
						case DataSourceListType.Xml:
							{
								dss.DataSourceType = DataSourceListType.Xml.ToString();
								SetSpSetting(dss, "XmlFilePath", tbXmlFilePath.Text.Trim());
								SetSpSetting(dss, "XmlItemsPath", tbItemsPath.Text.Trim());
								SetSpSetting(dss, "XmlTitlePath", tbTitlePath.Text.Trim());
								SetSpSetting(dss, "XmlStartDatePath", tbStartDatePath.Text.Trim());
								SetSpSetting(dss, "XmlEndDatePath", tbEndDatePath.Text.Trim());
								SetSpSetting(dss, "XmlIsAllDayPath", tbIsAllDayPath.Text.Trim());
								// Holds one tooltip path per line. Blank lines are dropped, and
								// the array is stored as JSON for OpenDataSourceForEdit to read
								// back.
								string[] xmlTooltipsPath = tbTooltipsPath.Text.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
								JavaScriptSerializer Js = new JavaScriptSerializer();
								SetSpSetting(dss, "XmlTooltipsPath", Js.Serialize(xmlTooltipsPath));
								// Stored in lower case; bool.Parse accepts either case when
								// reading it back.
								SetSpSetting(dss, "XmlShowTooltipFieldNames", cbShowTooltipsFieldName.Checked.ToString().ToLower());
								SetSpSetting(dss, "XmlNamespaces", tbXmlNamespaces.Text.Trim());
							}
							break;
						case DataSourceListType.Google:
							{
								dss.DataSourceType = DataSourceListType.Google.ToString();
								SetSpSetting(dss, "GoogleUserName", tbGoogleUserName.Text.Trim());
								if (!string.IsNullOrEmpty(GetGoogleRealPassword()))
								{
									SetSpSetting(dss, "GooglePassword", GetGoogleRealPassword());
								}
								// The "-1" placeholder is stored as an empty calendar ID.
								SetSpSetting(dss, "GoogleSelectedCalendar", ddlGoogleAvailableCalendars.SelectedValue != "-1" ? ddlGoogleAvailableCalendars.SelectedValue : "");
							}
							break;
						case DataSourceListType.External:
							{
								dss.DataSourceType = DataSourceListType.External.ToString();

								try
								{
									// An external source needs a primary key. Without one the save
									// stops with a red message, and an exception stops it after
									// logging; either way the open edit and the table stay as they
									// were.
									epEDSPicker.Validate();
									if (epEDSPicker.IsValid)
									{
										if (string.IsNullOrEmpty(ddlEDSPrimaryKey.SelectedValue))
										{
											lbEDSTestMessage.ForeColor = System.Drawing.Color.Red;
											lbEDSTestMessage.Visible = true;
											lbEDSTestMessage.Text = CalendarUtils.GetLocalizedString("DataToolPart_PrimaryKeyNotSelected");
											return;
										}
										SetSpSetting(dss, "ExternalName", epEDSPicker.PickedValue.Second.Name);
										SetSpSetting(dss, "ExternalNamespace", epEDSPicker.PickedValue.Second.Namespace);
										SetSpSetting(dss, "ExternalPrimaryKey", ddlEDSPrimaryKey.SelectedValue);
									}
								}
								catch (Exception ex)
								{
									TraceLogger.WriteError(ex.ToString());   
									return;
								}
							}
							break;
						case DataSourceListType.SPWebService:
							{
								dss.DataSourceType = DataSourceListType.SPWebService.ToString();
								SetSpSetting(dss, "SPWSSiteUrl", tbSPWSSiteCollectionUrl.Text.Trim());
								SetSpSetting(dss, "SPWSTrustedConnection", cbSPWSAuthenticateAsCurrentUser.Checked.ToString());
								SetSpSetting(dss, "SPWSLogin", tbSPWSLogin.Text.Trim());
								SetSpSetting(dss, "SPWSPassword", GetSPWSPassword());
								// A list must be selected in ddlSPWSList, since SelectedItem.Text
								// is read.
								SetSpSetting(dss, "SPListName", ddlSPWSList.SelectedItem.Text);
								SetSpSetting(dss, "SPListId", ddlSPWSList.SelectedValue);
								if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
								{
									SetSpSetting(dss, "FilterType", "0");
								}
								else
								{
									SetSpSetting(dss, "FilterType", rbFiltersType.SelectedValue);
								}
								if (GetSpSetting(dss, "FilterType") == "1")
									SetSpSetting(dss, "SPListViewId", ddSelectView.SelectedValue);
								else
									SetSpSetting(dss, "SPListViewId", "0");
								SetSpSetting(dss, "EventColoringField", ddEventColoringField.SelectedValue);
								string colorCfg = string.Empty;
								if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
								{
									EventColoringSetting sett = new EventColoringSetting();
									sett.EventColoringParams = new Dictionary<string, string>();
									foreach (RepeaterItem ritm in repEventColoring.Items)
									{
										HiddenField hfId = ritm.FindControl("hfId") as HiddenField;
										SmallColorPicker smallClr = ritm.FindControl("smallColor") as SmallColorPicker;
										if (hfId != null && smallClr != null)
										{
											sett.EventColoringParams.Add(hfId.Value, smallClr.HexValue);
										}
									}
									colorCfg = sett.Serialize();
								}
								SetSpSetting(dss, "ChoiceColor", colorCfg);
								// Web-service sources always store DisableTooltip as false.
								SetSpSetting(dss, "DisableTooltip", false.ToString());
								SetSpSetting(dss, "SPWSAuthenticationType", ddlSPWSAuthenticationType.SelectedValue);
								break;
							}
					}

					// These settings are shared by all types and are written after the
					// type-specific ones.
					SetSpSetting(dss, "ListDisplayField", ddDisplayField.SelectedValue);
					SetSpSetting(dss, "PercentField", ddPercent.SelectedValue);
					SetSpSetting(dss, "PercentFieldHeight", txtPercentHeight.Text);
					SetSpSetting(dss, "PercentFieldColor", selectPercentColor.GetRgbString());
					SetSpSetting(dss, "ListStartDateField", ddStartField.SelectedValue);
					SetSpSetting(dss, "ListEndDateField", ddEndField.SelectedValue);

					SetSpSetting(dss, "CalendarColor", selectColorBackground.GetRgbString());
					SetSpSetting(dss, "Enabled", cbShow.Checked.ToString());


					// The row's display columns are refreshed from the saved setting.
					drs[0]["Name"] = dss.Name;
					drs[0]["Type"] = rbDataSourceType.SelectedValue;
					drs[0]["AllowShow"] = cbShow.Checked;
					drs[0]["Settings"] = dss.Serialize();

					int iCalendarColor = CalendarUtils.ParseRgbColor(GetSpSetting(dss, "CalendarColor"));
					drs[0]["ColorCode"] = CalendarUtils.ColorToHex(iCalendarColor);
				}
			}
			else
			{
				// A new source gets a fresh ID and a weight one past the current row count, so it
				// sorts last; with three rows it gets weight 4.
				DataSourceSetting dss = new DataSourceSetting();
				dss.ID = Guid.NewGuid();
				dss.Name = txtSourceName.Text;
				dss.Weight = grdSourcesCopy.Rows.Count + 1;

				dss.IsReadOnly = this.ReadOnlyCheckBox.Checked;
				// SetSpSetting needs a dictionary to write into.
				dss.DataSourceParams = new Dictionary<string, string>();
				if (!string.IsNullOrEmpty(tbDatasourceIconUrl.Text.Trim()))
				{
					SetSpSetting(dss, "DatasourceIconUrl", tbDatasourceIconUrl.Text.Trim());
				}
				else
				{
					SetSpSetting(dss, "DatasourceIconUrl", string.Empty);
				}
				DataSourceListType srcType = (DataSourceListType)Enum.Parse(typeof(DataSourceListType), rbDataSourceType.SelectedValue);
				switch (srcType)
				{
					case DataSourceListType.SharePointList:
						{
							dss.DataSourceType = DataSourceListType.SharePointList.ToString();
							string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
							SetSpSetting(dss, "SPSiteCollectionId", siteCollectionUrl);
							SetSpSetting(dss, "SPWebId", ddSelectSite.SelectedValue);
							SetSpSetting(dss, "SPListName", ddSelectList.SelectedItem.Text);
							SetSpSetting(dss, "SPListId", ddSelectList.SelectedValue);
							this.fBuilder.Save();
							if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
							{
								SetSpSetting(dss, "FilterType", "0");
							}
							else
							{
								SetSpSetting(dss, "FilterType", rbFiltersType.SelectedValue);
							}
							if (GetSpSetting(dss, "FilterType") == "1")
								SetSpSetting(dss, "SPListViewId", ddSelectView.SelectedValue);
							else
								SetSpSetting(dss, "SPListViewId", "0");
							if (GetSpSetting(dss, "FilterType") == "2")
								SetSpSetting(dss, "FilterCAML", ((Prirador.SharePoint.FilterExpression.CamlFilterExpressionProvider)fBuilder.Provider).CamlSource);
							else
								SetSpSetting(dss, "FilterCAML", string.Empty);
							SetSpSetting(dss, "EventColoringField", ddEventColoringField.SelectedValue);
							string colorCfg = string.Empty;
							if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
							{
								EventColoringSetting sett = new EventColoringSetting();
								sett.EventColoringParams = new Dictionary<string, string>();
								foreach (RepeaterItem ritm in repEventColoring.Items)
								{
									HiddenField hfId = ritm.FindControl("hfId") as HiddenField;
									SmallColorPicker smallClr = ritm.FindControl("smallColor") as SmallColorPicker;
									if (hfId != null && smallClr != null)
									{
										sett.EventColoringParams.Add(hfId.Value, smallClr.HexValue);
									}
								}
								colorCfg = sett.Serialize();
							}
							SetSpSetting(dss, "ChoiceColor", colorCfg);
							SetSpSetting(dss, "ShowAttachments", cbShowAttachments.Checked.ToString());
							SetSpSetting(dss, "ShowAttachmentsOnlyPictures", cbShowOnlyPictures.Checked.ToString());
							SetSpSetting(dss, "ShowAttachmentsAllowPreview", cbShowPicturePreview.Checked.ToString());
							SetSpSetting(dss, "AudienceTargeting", cbAudienceTargeting.Checked.ToString());
							SetSpSetting(dss, "DisableTooltip", cbDisableTooltip.Checked.ToString());
							break;
						}
					case DataSourceListType.SQLList:
						{
							dss.DataSourceType = DataSourceListType.SQLList.ToString();
							SetSpSetting(dss, "SqlServerName", txtServerName.Text);
							SetSpSetting(dss, "SqlWinAuth", cbUseTrustedConnection.Checked.ToString());
							SetSpSetting(dss, "SqlUserName", txtUserName.Text);
							SetSpSetting(dss, "SqlUserPassword", GetSQLRealPassword());
							SetSpSetting(dss, "SqlDatabaseName", ddSqlDataBase.SelectedValue);
							SetSpSetting(dss, "SqlTableName", ddSqlTable.SelectedValue);
							SetSpSetting(dss, "SqlPKField", ddPrimaryKey.SelectedValue);
							SetSpSetting(dss, "SqlOrderBy", this.tbOrderByClause.Text.Trim());
							break;
						}
					case DataSourceListType.Exchange:
						{
							dss.DataSourceType = DataSourceListType.Exchange.ToString();
							SetSpSetting(dss, "ExchangeServerUrl", ExchangeUrl.Text);
							SetSpSetting(dss, "ExchangeWinAuth", ExchangeTrustedConnection.Checked.ToString());
							SetSpSetting(dss, "ExchangeUserName", ExchangeUserName.Text);
							SetSpSetting(dss, "ExchangeUserPassword", GetExchangeRealPassword());
							SetSpSetting(dss, "ExchangeVersion", this.ExchangeVersionList.SelectedValue);
							SetSpSetting(dss, "ExchangeMailbox", this.ExchangeUserMailbox.SelectedValue);
							SetSpSetting(dss, "ExchangeAllowAccept", cbEnableAppointmentAccept.Checked.ToString());
							break;
						}
					case DataSourceListType.Xml:
						{
							dss.DataSourceType = DataSourceListType.Xml.ToString();
							SetSpSetting(dss, "XmlFilePath", tbXmlFilePath.Text.Trim());
							SetSpSetting(dss, "XmlItemsPath", tbItemsPath.Text.Trim());
							SetSpSetting(dss, "XmlTitlePath", tbTitlePath.Text.Trim());
							SetSpSetting(dss, "XmlStartDatePath", tbStartDatePath.Text.Trim());
							SetSpSetting(dss, "XmlEndDatePath", tbEndDatePath.Text.Trim());
							SetSpSetting(dss, "XmlIsAllDayPath", tbIsAllDayPath.Text.Trim());
							string[] xmlTooltipsPath = tbTooltipsPath.Text.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
							JavaScriptSerializer Js = new JavaScriptSerializer();
							SetSpSetting(dss, "XmlTooltipsPath", Js.Serialize(xmlTooltipsPath));
							SetSpSetting(dss, "XmlShowTooltipFieldNames", cbShowTooltipsFieldName.Checked.ToString().ToLower());
							SetSpSetting(dss, "XmlNamespaces", tbXmlNamespaces.Text.Trim());
						}
						break;
					case DataSourceListType.Google:
						{
							dss.DataSourceType = DataSourceListType.Google.ToString();
							SetSpSetting(dss, "GoogleUserName", tbGoogleUserName.Text.Trim());
							if (!string.IsNullOrEmpty(GetGoogleRealPassword()))
							{
								SetSpSetting(dss, "GooglePassword", GetGoogleRealPassword());
							}

							SetSpSetting(dss, "GoogleSelectedCalendar", ddlGoogleAvailableCalendars.SelectedValue != "-1" ? ddlGoogleAvailableCalendars.SelectedValue : "");
						}
						break;
					case DataSourceListType.External:
						{
							dss.DataSourceType = DataSourceListType.External.ToString();

							try
							{
								epEDSPicker.Validate();
								if (epEDSPicker.IsValid)
								{
									if (string.IsNullOrEmpty(ddlEDSPrimaryKey.SelectedValue))
									{
										lbEDSTestMessage.ForeColor = System.Drawing.Color.Red;
										lbEDSTestMessage.Visible = true;
										lbEDSTestMessage.Text = CalendarUtils.GetLocalizedString("DataToolPart_PrimaryKeyNotSelected");
										return;
									}
									SetSpSetting(dss, "ExternalName", epEDSPicker.PickedValue.Second.Name);
									SetSpSetting(dss, "ExternalNamespace", epEDSPicker.PickedValue.Second.Namespace);
									SetSpSetting(dss, "ExternalPrimaryKey", ddlEDSPrimaryKey.SelectedValue);
								}
							}
							catch (Exception ex)
							{
                                TraceLogger.WriteError(ex.ToString());   
								return;
							}
						}
						break;
					case DataSourceListType.SPWebService:
						{
							dss.DataSourceType = DataSourceListType.SPWebService.ToString();
							SetSpSetting(dss, "SPWSSiteUrl", tbSPWSSiteCollectionUrl.Text.Trim());
							SetSpSetting(dss, "SPWSTrustedConnection", cbSPWSAuthenticateAsCurrentUser.Checked.ToString());
							SetSpSetting(dss, "SPWSLogin", tbSPWSLogin.Text.Trim());
							SetSpSetting(dss, "SPWSPassword", GetSPWSPassword());
							SetSpSetting(dss, "SPListName", ddlSPWSList.SelectedItem.Text);
							SetSpSetting(dss, "SPListId", ddlSPWSList.SelectedValue);
							if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
							{
								SetSpSetting(dss, "FilterType", "0");
							}
							else
							{
								SetSpSetting(dss, "FilterType", rbFiltersType.SelectedValue);
							}
							if (GetSpSetting(dss, "FilterType") == "1")
								SetSpSetting(dss, "SPListViewId", ddSelectView.SelectedValue);
							else
								SetSpSetting(dss, "SPListViewId", "0");
							SetSpSetting(dss, "EventColoringField", ddEventColoringField.SelectedValue);
							string colorCfg = string.Empty;
							if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
							{
								EventColoringSetting sett = new EventColoringSetting();
								sett.EventColoringParams = new Dictionary<string, string>();
								foreach (RepeaterItem ritm in repEventColoring.Items)
								{
									HiddenField hfId = ritm.FindControl("hfId") as HiddenField;
									SmallColorPicker smallClr = ritm.FindControl("smallColor") as SmallColorPicker;
									if (hfId != null && smallClr != null)
									{
										sett.EventColoringParams.Add(hfId.Value, smallClr.HexValue);
									}
								}
								colorCfg = sett.Serialize();
							}
							SetSpSetting(dss, "ChoiceColor", colorCfg);
							SetSpSetting(dss, "DisableTooltip", false.ToString());
							SetSpSetting(dss, "SPWSAuthenticationType", ddlSPWSAuthenticationType.SelectedValue);
							break;
						}
				}

				SetSpSetting(dss, "ListDisplayField", ddDisplayField.SelectedValue);
				SetSpSetting(dss, "PercentField", ddPercent.SelectedValue);
				SetSpSetting(dss, "PercentFieldHeight", txtPercentHeight.Text);
				SetSpSetting(dss, "PercentFieldColor", selectPercentColor.GetRgbString());
				SetSpSetting(dss, "ListStartDateField", ddStartField.SelectedValue);
				SetSpSetting(dss, "ListEndDateField", ddEndField.SelectedValue);

				SetSpSetting(dss, "CalendarColor", selectColorBackground.GetRgbString());
				SetSpSetting(dss, "Enabled", cbShow.Checked.ToString());

				DataRow nrw = grdSourcesCopy.NewRow();
				nrw["ID"] = dss.ID.ToString();
				nrw["Name"] = dss.Name;
				nrw["Type"] = rbDataSourceType.SelectedValue;
				nrw["Weight"] = dss.Weight;
				nrw["AllowShow"] = cbShow.Checked;
				nrw["Visible"] = true;
				nrw["Settings"] = dss.Serialize();

				int iCalendarColor = CalendarUtils.ParseRgbColor(GetSpSetting(dss, "CalendarColor"));
				nrw["ColorCode"] = CalendarUtils.ColorToHex(iCalendarColor);

				grdSourcesCopy.Rows.Add(nrw);
			}

			// The edit closes, and BindGrids redraws the grid and hides the editor.
			this.ViewState["SourceGridTable"] = grdSourcesCopy;
			this.ViewState["CurrentSettingUid"] = null;
			this.BindGrids();
		}

		void BtnCloseClick(object sender, EventArgs e)
		{
			// Forgets the open edit, so a save does nothing until a source is opened again.
			this.ViewState["CurrentSettingUid"] = null;
			panDataSourceConfig.Visible = false;
		}

		/// <summary>
		/// Returns the HTML for a grid row's name: an icon for the source type, greyed when val is
		/// false and carrying a tooltip text, followed by sName. An unknown type returns sName
		/// alone.
		/// </summary>
		public string GetDSTitle(bool val, string sName, string sType)
		{
			if (sType == DataSourceListType.SharePointList.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "spsource.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "spsource_grey.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSDisabled"));
			}
			else if (sType == DataSourceListType.SQLList.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "sql_source.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "sql_source_grey.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSDisabled"));
			}
			else if (sType == DataSourceListType.Exchange.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "exchange.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "exchange-grey.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSDisabled"));
			}
			else if (sType == DataSourceListType.Xml.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "xml.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "xml-grey.gif"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSDisabled"));
			}
			else if (sType == DataSourceListType.Google.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "gcal.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "gcal-grey.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSDisabled"));
			}
			else if (sType == DataSourceListType.External.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "external.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "external-grey.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
			}
			else if (sType == DataSourceListType.SPWebService.ToString())
			{
				if (val)
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "spws.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
				else
					return string.Format("<img alt='' align='absmiddle' title='{2}' border='0' src='{0}' /> {1}",
						CalendarUtils.ResolveImageUrl(this.Page, "spws-grey.png"), sName, CalendarUtils.GetLocalizedString("DataToolPart_DSEnabled"));
			}
			return sName;
		}

		/// <summary>
		/// Exec SQL "sp_pkeys" stored procedura
		/// more info http://msdn2.microsoft.com/en-us/library/ms179849.aspx
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public IDataReader ExecuteSpPKeys(string tableName)
		{
			// Runs the sp_pkeys system procedure for the table, on the connection that
			// GetSqlConnectionString builds. The connection stays open and belongs to the returned
			// reader, which closes it when the reader is closed or disposed. If the command fails,
			// the connection is closed and the exception rethrown.
			SqlParameter tableNameParam = new SqlParameter("@table_name", SqlDbType.NVarChar, 384);
			tableNameParam.Value = tableName;

			string connectionString = GetSqlConnectionString();

			// Create and open a connection to the database.
			SqlConnection connection = new SqlConnection(connectionString);
			connection.Open();

			SqlDataReader reader;
			try
			{
				// Create and populate a SqlCommand object.
				SqlCommand command = new SqlCommand("sp_pkeys", connection);
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(tableNameParam);

				// Start returning results.
				reader = command.ExecuteReader(CommandBehavior.CloseConnection);
				// Clean up the command object.
				command.Parameters.Clear();
			}
			catch
			{
				// Close the connection if any error occurs.
				connection.Close();
				throw;
			}
			return reader;
		}
		#region Pwds
		/// <summary>
		/// Returns the SQL password to use and maintains the ViewState baseline of server, user and
		/// password. If the server or user changed, the baseline resets to the boxes and the box
		/// text is returned; if both match and the box is empty, the held password is returned;
		/// otherwise the box text is returned and held. With baseline S/U/P and an empty box for S
		/// and U it returns P, but after a change of user it returns the empty box text.
		/// </summary>
		private string GetSQLRealPassword()
		{
			string pwd = txtSqlPassword.Text;
			if (this.ViewState["__SqlServer"] != null && this.ViewState["__SqlUser"] != null)
			{
				if ((string)this.ViewState["__SqlServer"] != txtServerName.Text || (string)this.ViewState["__SqlUser"] != txtUserName.Text)
				{
					this.ViewState["__SqlServer"] = txtServerName.Text;
					this.ViewState["__SqlUser"] = txtUserName.Text;
					this.ViewState["__SqlPassword"] = txtSqlPassword.Text;
				}
				else
				{
					if (string.IsNullOrEmpty(pwd) && this.ViewState["__SqlPassword"] != null)
					{
						pwd = (string)this.ViewState["__SqlPassword"];
					}
					else
					{
						this.ViewState["__SqlPassword"] = txtSqlPassword.Text;
					}
				}
			}
			else
			{
				this.ViewState["__SqlServer"] = txtServerName.Text;
				this.ViewState["__SqlUser"] = txtUserName.Text;
				this.ViewState["__SqlPassword"] = txtSqlPassword.Text;
			}
			return pwd;
		}

		/// <summary>
		/// Applies the same rule for Exchange, keyed on server URL and user name.
		/// </summary>
		private string GetExchangeRealPassword()
		{
			string pwd = ExchangePassword.Text;
			if (this.ViewState["__ExchangeServer"] != null && this.ViewState["__ExchangeUser"] != null)
			{
				if ((string)this.ViewState["__ExchangeServer"] != ExchangeUrl.Text || (string)this.ViewState["__ExchangeUser"] != ExchangeUserName.Text)
				{
					this.ViewState["__ExchangeServer"] = ExchangeUrl.Text;
					this.ViewState["__ExchangeUser"] = ExchangeUserName.Text;
					this.ViewState["__ExchangePassword"] = ExchangePassword.Text;
				}
				else
				{
					if (string.IsNullOrEmpty(pwd) && this.ViewState["__ExchangePassword"] != null)
					{
						pwd = (string)this.ViewState["__ExchangePassword"];
					}
					else
					{
						this.ViewState["__ExchangePassword"] = ExchangePassword.Text;
					}
				}
			}
			else
			{
				this.ViewState["__ExchangeServer"] = ExchangeUrl.Text;
				this.ViewState["__ExchangeUser"] = ExchangeUserName.Text;
				this.ViewState["__ExchangePassword"] = ExchangePassword.Text;
			}
			return pwd;
		}

		/// <summary>
		/// Applies the same rule for Google, keyed on the user name alone.
		/// </summary>
		private string GetGoogleRealPassword()
		{
			string pwd = tbGooglePassword.Text;
			if (this.ViewState["__GoogleUser"] != null)
			{
				if ((string)this.ViewState["__GoogleUser"] != tbGoogleUserName.Text)
				{
					this.ViewState["__GoogleUser"] = tbGoogleUserName.Text;
					this.ViewState["__GooglePassword"] = tbGooglePassword.Text;
				}
				else
				{
					if (string.IsNullOrEmpty(pwd) && this.ViewState["__GooglePassword"] != null)
					{
						pwd = (string)this.ViewState["__GooglePassword"];
					}
					else
					{
						this.ViewState["__GooglePassword"] = tbGooglePassword.Text;
					}
				}
			}
			else
			{
				this.ViewState["__GoogleUser"] = tbGoogleUserName.Text;
				this.ViewState["__GooglePassword"] = tbGooglePassword.Text;
			}
			return pwd;
		}

		/// <summary>
		/// Applies the same rule for the web service, keyed on the login alone.
		/// </summary>
		private string GetSPWSPassword()
		{
			string pwd = tbSPWSPassword.Text;
			if (this.ViewState["__SPWSLogin"] != null)
			{
				if ((string)this.ViewState["__SPWSLogin"] != tbSPWSLogin.Text)
				{
					this.ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
					this.ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
				}
				else
				{
					if (string.IsNullOrEmpty(pwd) && this.ViewState["__SPWSPassword"] != null)
					{
						pwd = (string)this.ViewState["__SPWSPassword"];
					}
					else
					{
						this.ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
					}
				}
			}
			else
			{
				this.ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
				this.ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
			}
			return pwd;
		}
		#endregion
		private string GetSqlConnectionString()
		{
			// Uses the database chosen in ddSqlDataBase.
			return GetSqlConnectionString(string.Empty);
		}

		/// <summary>
		/// Builds a connection string for the server in txtServerName. Under Windows authentication
		/// the catalog comes from ddSqlDataBase and dbName is not used. Otherwise the catalog is
		/// dbName, or the selected database when dbName is empty, with the user name and the
		/// password from GetSQLRealPassword.
		/// </summary>
		private string GetSqlConnectionString(string dbName)
		{
			SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
			dbName = string.IsNullOrEmpty(dbName) ? ddSqlDataBase.SelectedValue : dbName;
			connectionBuilder.DataSource = txtServerName.Text;
			if (cbUseTrustedConnection.Checked)
			{
				connectionBuilder.InitialCatalog = ddSqlDataBase.SelectedValue ?? string.Empty;
				connectionBuilder.IntegratedSecurity = true;
			}
			else
			{
				connectionBuilder.InitialCatalog = dbName ?? string.Empty;
				connectionBuilder.UserID = txtUserName.Text;
				// GetSQLRealPassword may update the ViewState baseline, so building a connection
				// string can change it.
				connectionBuilder.Password = GetSQLRealPassword() ?? string.Empty;
			}
			return connectionBuilder.ConnectionString;
		}

		/// <summary>
		/// Accepts a field when it is not hidden and its type is one of the fourteen listed, from
		/// Counter to Currency. Types such as Boolean and Computed are left out.
		/// </summary>
		[CLSCompliant(false)]
		public bool ShowField(SPField field)
		{
			if (field.Type == SPFieldType.Counter || field.Type == SPFieldType.DateTime || field.Type == SPFieldType.Text || field.Type == SPFieldType.URL || field.Type == SPFieldType.User || field.Type == SPFieldType.Note || field.Type == SPFieldType.AllDayEvent || field.Type == SPFieldType.Calculated || field.Type == SPFieldType.Number || field.Type == SPFieldType.Choice || field.Type == SPFieldType.MultiChoice || field.Type == SPFieldType.Lookup || field.Type == SPFieldType.File || field.Type == SPFieldType.Currency)
			{
				if (!field.Hidden)
				{
					return true;
				}
			}
			return false;
		}
	}
}
