/*
 * Runs the data-source part of a calendar web part's tool pane. The configured sources are kept as
 * rows of a DataTable in view state, listed in a grid, and edited one at a time in a settings
 * panel. CreateSourceGridTable builds that table from the configuration that LoadProperties stores
 * in props. BindSourceGrid shows the table's visible rows in weight order, and Properties turns
 * the rows back into a DataSourceConfig. SaveViewState and LoadViewState take SQL passwords out of
 * view state and keep them in the server cache between postbacks. OnPreRender sets panel
 * visibility, captions and client scripts from the final control state just before the page
 * renders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CKEditor.NET;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.FilterExpression;


namespace Prirador.SharePoint.Calendar.Templates
{
	public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
	{
		/// <summary>
		/// Runs after the postback event handlers have changed control values, so the visibility
		/// and text set here match the final state of the request.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{			
			if (panDataSourceConfig.Visible && panSQLListDataSource.Visible)
			{				
				// This is checked again on every render, so checking or clearing the
				// trusted-connection box takes effect once its postback returns. When the box is
				// checked, the user name and password boxes are disabled.
				txtUserName.Enabled = txtSqlPassword.Enabled = !cbUseTrustedConnection.Checked;
			}
			if (panDataSourceConfig.Visible)
			{
				// The percent colour picker is shown only when a percent field is chosen. An empty
				// SelectedValue, such as a blank item or no items at all, hides it.
				selectPercentColor.SetDisplay(!String.IsNullOrEmpty(ddPercent.SelectedValue));
			}

			// "0" hides both filter panels, "1" shows only the view filter and "2" shows only the
			// advanced filter. Any other value, including an empty string when nothing is
			// selected, leaves both panels as they already were.
			switch (rbFiltersType.SelectedValue)
			{
				case "0":
					panFiltersView.Visible = false;
					panFiltersAdvanced.Visible = false;
					break;
				case "1":
					panFiltersAdvanced.Visible = false;
					panFiltersView.Visible = true;
					break;
				case "2":
					panFiltersView.Visible = false;
					panFiltersAdvanced.Visible = true;
					break;
			}

			LocalizeControls();
			string colorChangeScript = Utilities.SmallColorChangeScript();
			string colorDropDownChangeScript = Utilities.SmallColorDropDownChangeScript();
			// On a partial (async) postback the two colour scripts are skipped, so they are
			// registered only on full page loads. Each IsStartupScriptRegistered check keeps the
			// script from being added twice under the same key.
			bool isInAsyncPostBack = ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack;
			if (!isInAsyncPostBack)
			{
				if (!this.Page.ClientScript.IsStartupScriptRegistered("FF1490F7-1A7E-42be-94DD-53EAD465E38A"))
				{
					this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(),
						"FF1490F7-1A7E-42be-94DD-53EAD465E38A", colorChangeScript, true);
				}
				if (!this.Page.ClientScript.IsStartupScriptRegistered("3CBF2080-527D-4221-AB92-167B2DD7AFEE"))
				{
					this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(),
						"3CBF2080-527D-4221-AB92-167B2DD7AFEE", colorDropDownChangeScript, true);
				}
			}

			// Each of the three literals renders an expander icon followed by a localized caption.
			// The onclick passes the client id of the section's div as {0} and of its hidden field
			// as {3}, which the client function below uses.
			ltrCollapseTooltip.Text = String.Format(
				"<img style='border:0; cursor:hand;' onclick=\"CollapseExpandTooltip('{0}', this, '{3}');\" alt='' " +
				"align='absmiddle' src='{1}' />{2}",
				this.toolTipDiv.ClientID,
				this.Page.ResolveUrl("~/_layouts/15/images/Prirador.Calendar/plusxp.gif"),
				Utilities.GetLocalizedString("DataToolPart_TooltipOptions"),
				this.hfTooltip.ClientID);
			ltrAdvancedOptions.Text = String.Format(
				"<img style='border:0; cursor:hand;' onclick=\"CollapseExpandTooltip('{0}', this, '{3}');\" alt='' " +
				"align='absmiddle' src='{1}' />{2}",
				this.divAdvancedOptions.ClientID,
				this.Page.ResolveUrl("~/_layouts/15/images/Prirador.Calendar/plusxp.gif"),
				Utilities.GetLocalizedString("DataToolPart_AdvOptions"),
				hfAdvanced.ClientID);
			ltrFiltersOptions.Text = String.Format(
				"<img style='border:0; cursor:hand;' onclick=\"CollapseExpandTooltip('{0}', this, '{3}');\" alt='' " +
				"align='absmiddle' src='{1}' />{2}",
				this.divFilters.ClientID,
				this.Page.ResolveUrl("~/_layouts/15/images/Prirador.Calendar/plusxp.gif"),
				Utilities.GetLocalizedString("DataToolPart_FilterOptions"),
				hfFilters.ClientID);

			// Toggles the div's display and writes '1' (open) or '0' (closed) into the hidden
			// field, so the open or closed state is posted back and restored by the three checks
			// below. It also swaps plusxp and minusxp in the icon's src.
			string script = @"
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
			// Registered on every render under the fixed key "coll_exp". ClientScriptManager
			// ignores a second registration with the same type and key.
			this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "coll_exp", script, true);

			// An empty value or "0" keeps the section collapsed. Any other value reopens it, and
			// because the icon markup was just built with plusxp, the Replace switches it to the
			// minus image. The two blocks below do the same for the tooltip and filter sections.
			if (string.IsNullOrEmpty(hfAdvanced.Value) || hfAdvanced.Value == "0")
				divAdvancedOptions.Style[HtmlTextWriterStyle.Display] = "none";
			else
			{
				divAdvancedOptions.Style[HtmlTextWriterStyle.Display] = "";
				ltrAdvancedOptions.Text = ltrAdvancedOptions.Text.Replace("plusxp", "minusxp");
			}

			if (string.IsNullOrEmpty(hfTooltip.Value) || hfTooltip.Value == "0")
				toolTipDiv.Style[HtmlTextWriterStyle.Display] = "none";
			else
			{
				toolTipDiv.Style[HtmlTextWriterStyle.Display] = "";
				ltrCollapseTooltip.Text = ltrCollapseTooltip.Text.Replace("plusxp", "minusxp");
			}

			if (string.IsNullOrEmpty(hfFilters.Value) || hfFilters.Value == "0")
				divFilters.Style[HtmlTextWriterStyle.Display] = "none";
			else
			{
				divFilters.Style[HtmlTextWriterStyle.Display] = "";
				ltrFiltersOptions.Text = ltrFiltersOptions.Text.Replace("plusxp", "minusxp");
			}

			// Adds the filter builder's script, served as an embedded web resource from the
			// assembly of FilterExpressionBuilder.
			this.Page.ClientScript.RegisterClientScriptInclude("my_fbb_script",
				this.Page.ClientScript.GetWebResourceUrl(typeof (FilterExpressionBuilder),
					"Prirador.SharePoint.FilterExpression.Scripts.FilterExpressionBuilder.js"));
			// The page view state is encrypted while it holds a web service, SQL or Exchange password.
			if (ViewState["__SPWSPassword"] != null || ViewState["__SqlPassword"] != null || ViewState["__ExchangePassword"] != null)
				this.Page.RegisterRequiresViewStateEncryption();
			base.OnPreRender(e);
		}

		/// <summary>
		/// The SQL passwords, the one typed in the form and those in the sources' settings, are not written
		/// into the page's view state: they are held in the server's cache, under a key kept in the view
		/// state, until the next postback (30 minutes at most). If the cache has lost them, the sources take
		/// their stored passwords again.
		/// </summary>
		protected override object SaveViewState()
		{
			// The form's password is stored under the key "__SqlPassword", and each source's
			// password under that source row's ID.
			var passwords = new Dictionary<string, string>();
			passwords["__SqlPassword"] = (string)ViewState["__SqlPassword"];
			// It is removed before base.SaveViewState runs, so it is not serialized. LoadViewState
			// puts it back from the cache.
			ViewState.Remove("__SqlPassword");
			if (ViewState["SourceGridTable"] != null)
			{
				foreach (DataRow row in ((DataTable)ViewState["SourceGridTable"]).Rows)
				{
					// A quick text search runs before deserializing, so only settings strings that
					// contain the quoted key are parsed. The rest yield null and are skipped.
					DataSourceSetting setting = row["Settings"].ToString().Contains("\"SqlUserPassword\"") ? DataSourceSetting.Deserialize(row["Settings"].ToString()) : null;
					if (setting == null || setting.DataSourceParams == null || !setting.DataSourceParams.ContainsKey("SqlUserPassword"))
						continue;
					passwords[row["ID"].ToString()] = setting.DataSourceParams["SqlUserPassword"];
					setting.DataSourceParams.Remove("SqlUserPassword");
					// The row is rewritten without the password, so the grid table saved in view
					// state carries none. LoadViewState adds it back to rows whose ID has a cached
					// entry.
					row["Settings"] = setting.Serialize();
				}
				((DataTable)ViewState["SourceGridTable"]).AcceptChanges();
			}
			// The cache key is created once and then travels in view state. Later postbacks reuse
			// it and overwrite the same cache entry.
			if (ViewState["__SqlPasswords"] == null)
				ViewState["__SqlPasswords"] = Guid.NewGuid().ToString();
			// Sliding expiration: each Insert restarts the 30 minutes. After a longer pause the
			// entry is gone, and LoadViewState falls back to the stored configuration.
			System.Web.HttpRuntime.Cache.Insert((string)ViewState["__SqlPasswords"], passwords, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
			return base.SaveViewState();
		}

		protected override void LoadViewState(object savedState)
		{
			// Runs first so that ViewState already holds the restored cache key and grid table.
			base.LoadViewState(savedState);
			// Gives null when there is no key, the cache entry has expired, or the entry is of
			// another type. All three cases lead to the fallback below.
			var passwords = ViewState["__SqlPasswords"] == null ? null : System.Web.HttpRuntime.Cache[(string)ViewState["__SqlPasswords"]] as Dictionary<string, string>;
			if (passwords == null)
			{
				// Fallback: passwords are rebuilt from the stored configuration, keyed by source
				// ID. The form password is then taken from the source named by CurrentSettingUid,
				// if that source has one.
				passwords = new Dictionary<string, string>();
				if (GetDataSourceConfig().DataSources != null)
					foreach (DataSourceSetting stored in GetDataSourceConfig().DataSources)
						if (stored.DataSourceParams != null && stored.DataSourceParams.ContainsKey("SqlUserPassword"))
							passwords[stored.ID.ToString()] = stored.DataSourceParams["SqlUserPassword"];
				if (ViewState["CurrentSettingUid"] != null && passwords.ContainsKey(ViewState["CurrentSettingUid"].ToString()))
					passwords["__SqlPassword"] = passwords[ViewState["CurrentSettingUid"].ToString()];
			}
			if (passwords.ContainsKey("__SqlPassword"))
				ViewState["__SqlPassword"] = passwords["__SqlPassword"];
			if (ViewState["SourceGridTable"] != null)
			{
				foreach (DataRow row in ((DataTable)ViewState["SourceGridTable"]).Rows)
				{
					// Rows with no matching password entry are left as they are.
					if (!passwords.ContainsKey(row["ID"].ToString()))
						continue;
					DataSourceSetting setting = DataSourceSetting.Deserialize(row["Settings"].ToString());
					// The password is put back into the row's settings and the row is
					// re-serialized, so the in-memory table again holds the full settings used by
					// BuildProperties.
					setting.DataSourceParams["SqlUserPassword"] = passwords[row["ID"].ToString()];
					row["Settings"] = setting.Serialize();
				}
				((DataTable)ViewState["SourceGridTable"]).AcceptChanges();
			}
		}

		/// <summary>
		/// Each += adds one more subscription, so this must run only once per control instance; a
		/// second call would make every handler run twice. ddPercent and rbFiltersType go to
		/// OnEmptyEventHandler; their new values take effect through the checks in OnPreRender.
		/// </summary>
		private void WireEventHandlers()
		{
			this.grdSources.EditCommand += OnEditSourceCommand;
			this.grdSources.DeleteCommand += OnDeleteSourceCommand;
			this.grdSources.ItemCommand += OnMoveSourceCommand;
			this.ddSelectSite.SelectedIndexChanged += OnSiteCollectionInputChanged;
			this.ddSelectList.SelectedIndexChanged += OnSiteSelectionChanged;
			// An anonymous delegate is used here because btnSaveDataSource_Click is called with no
			// arguments and so cannot be attached as an EventHandler directly.
			this.btnSave.Click += delegate { btnSaveDataSource_Click(); };
			this.btnClose.Click += new EventHandler(OnBtnCloseDSService);
			this.lbCreateNewDS.Click += new EventHandler(OnNewDataSourceClick);
			this.rbDataSourceType.SelectedIndexChanged += new EventHandler(OnDataSourceTypeChanged);
			this.btnGetBases.Click += new EventHandler(OnSqlCredentialsChanged);
			this.ddSqlDataBase.SelectedIndexChanged += new EventHandler(OnSqlListChanged);
			this.ddSqlTable.SelectedIndexChanged += new EventHandler(OnListChanged);
			this.btnNewFormOneToRight.Click += new EventHandler(AddSelectedNewFormColumns);
			this.btnNewFormAllToRight.Click += new EventHandler(AddAllNewFormColumns);
			this.btnNewFormOneToLeft.Click += new EventHandler(RemoveSelectedNewFormColumns);
			this.btnNewFormAllToLeft.Click += new EventHandler(RemoveAllNewFormColumns);
			this.btnNewFormFieldUp.Click += new EventHandler(MoveNewFormColumnUp);
			this.btnNewFormFieldDown.Click += new EventHandler(MoveNewFormColumnDown);
			this.btnFieldAllLeft.Click += new EventHandler(btSelectedRemoveAll_Click);
			this.btnFieldAllRight.Click += new EventHandler(AddAllMouseOverFields);
			this.btnFieldOneLeft.Click += new EventHandler(RemoveSelectedMouseOverFields);
			this.btnFieldOneRight.Click += new EventHandler(AddSelectedMouseOverFields);
			this.btnFieldUp.Click += new EventHandler(MoveMouseOverFieldUp);
			this.btnFieldDown.Click += new EventHandler(MoveMouseOverFieldDown);
			this.cbShowAttachments.CheckedChanged += new EventHandler(cbShowAttachments_OnCheckedChanged);
			this.cbUseTrustedConnection.CheckedChanged +=new EventHandler(OnSqlServerChanged);
			this.ddPercent.SelectedIndexChanged += new EventHandler(OnEmptyEventHandler);
			this.ddEventColoringField.SelectedIndexChanged +=
				new EventHandler(btnLoadEventColoringList_Click);
			this.repEventColoring.ItemDataBound += new RepeaterItemEventHandler(OnColoringItemDataBound);
			rbFiltersType.SelectedIndexChanged += new EventHandler(OnEmptyEventHandler);
			this.ExchangeVerifyConnectionButton.Click +=
				new EventHandler(OnVerifyExchangeConnection);
			this.ExchangeTrustedConnection.CheckedChanged +=
				new EventHandler(OnExchangeTrustedConnectionChanged);
			btnSPWSTestConnection.Click += OnSpwsTestConnectionClick;
			cbSPWSAuthenticateAsCurrentUser.CheckedChanged += OnSpwsAuthenticateChanged;
			ddlSPWSList.SelectedIndexChanged += OnSpwsListSelectedIndexChanged;
			ddlSelectSiteCollection.SelectedIndexChanged += OnSiteCollectionChanged;
			btnTestSiteCollection.Click += OnTestSiteCollectionClick;
		}

		/// <summary>
		/// Clears every dropdown that depends on the site, rebinds the sites for the typed URL, and
		/// then reloads lists, views and fields for the chosen web.
		/// </summary>
		void OnTestSiteCollectionClick(object sender, EventArgs e)
		{
			try
			{
				ddSelectSite.Items.Clear();
				ddSelectList.Items.Clear();
				ddSelectView.Items.Clear();
				ddDisplayField.Items.Clear();
				ddStartField.Items.Clear();
				ddEndField.Items.Clear();

				BindSiteDropDown(this.tbSiteCollection.Text.Trim());

				// The web id comes from the site dropdown when that panel is visible, and
				// otherwise from GetWebId for the typed URL. An empty id skips all the loading
				// below.
				string iWebId = pnSelectSite.Visible ? ddSelectSite.SelectedValue : GetWebId(this.tbSiteCollection.Text.Trim());
				if (!String.IsNullOrEmpty(iWebId))
				{
					using (SPSite site = new SPSite(this.tbSiteCollection.Text.Trim()))
					{
						// new Guid throws FormatException for text that is not a GUID; the catch
						// below logs it.
						using (SPWeb web = site.OpenWeb(new Guid(iWebId)))
						{
							// If the typed text is a prefix of the web's URL, it is kept. For
							// example, typed ".../sites/a" with web ".../sites/a/sub" stays as
							// typed. Otherwise the text box is replaced by the web's full URL. The
							// comparison is case-sensitive.
							if (!web.Url.StartsWith(this.tbSiteCollection.Text.Trim()))
							{
								this.tbSiteCollection.Text = web.Url;
							}
						}
					}
					LoadListDropDowns();
					LoadViewDropDown();
					LoadFieldDropDowns();
					// Binding null empties the colouring repeater, so no rows from the previous
					// list remain.
					repEventColoring.DataSource = null;
					repEventColoring.DataBind();
					// Audience targeting is only checked again while its section is visible. Once
					// hidden here, it stays hidden.
					if (divAudienceTargeting.Visible)
					{
						divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(this.tbSiteCollection.Text.Trim(), iWebId, ddSelectList.SelectedValue);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged and swallowed, which can leave the dropdowns partly
				// filled.
				Logger.LogError(ex.ToString());
			}
		}

		void OnSpwsListSelectedIndexChanged(object sender, EventArgs e)
		{
			LoadViewDropDown();
			LoadFieldDropDowns();
		}

		void OnSpwsAuthenticateChanged(object sender, EventArgs e)
		{
			// The credentials panel appears only when not authenticating as the current user. Its
			// values are copied into view state, where a stored password makes OnPreRender request
			// view state encryption.
			pnSPWSCredentials.Visible = !cbSPWSAuthenticateAsCurrentUser.Checked;
			if (pnSPWSCredentials.Visible)
			{
				ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
				ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
			}
		}

		void OnSpwsTestConnectionClick(object sender, EventArgs e)
		{
			// The typed credentials are saved before the reloads so the list, view and field loads
			// can read them from view state.
			if (pnSPWSCredentials.Visible)
			{                
				ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
				ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
			}
			LoadListDropDowns();
			LoadViewDropDown();
			LoadFieldDropDowns();
		}
		
		/// <summary>
		/// Called from OnPreRender, so every caption is set again from the localized resources on
		/// each request.
		/// </summary>
		private void LocalizeControls()
		{
			ltrDataToolMessage.Text = Utilities.GetLocalizedString("DataToolPart_SelectCalendarMessage");
			ltrCreateEditMessage.Text = String.Format("<span style='color:red;'>{0}</span>", Utilities.GetLocalizedString("DataToolPart_DataSourceMessage"));
			ltrCalendarName.Text = Utilities.GetLocalizedString("DataToolPart_CalendarName");
			ltrSelectSite.Text = Utilities.GetLocalizedString("DataToolPart_SelectWeb");
			ltrSelectList.Text = Utilities.GetLocalizedString("DataToolPart_SelectList");
			ltrDisplayColumn.Text = Utilities.GetLocalizedString("DataToolPart_DisplayedColumn");
			ltrDateTimeFields.Text = Utilities.GetLocalizedString("DataToolPart_DateTimeFields");
			ltrDateTimeFieldsMess.Text = Utilities.GetLocalizedString("DataToolPart_DateTimeFieldsMessage");
			ltrStartField.Text = Utilities.GetLocalizedString("DataToolPart_StartField");
			ltrEndField.Text = Utilities.GetLocalizedString("DataToolPart_EndField");
			btnSave.Text = Utilities.GetLocalizedString("DataToolPart_SaveButton");
			btnClose.Text = Utilities.GetLocalizedString("DataToolPart_CloseButton");
			cbShow.Text = " " + Utilities.GetLocalizedString("DataToolPart_ShowOnCalendar");
			ltDatasourceIconUrl.Text = Utilities.GetLocalizedString("DataToolPart_DatasourceIconUrl");
			ltrUsersGroupsReadOnly.Text = Utilities.GetLocalizedString("DataToolPart_UsersGroupsReadOnly");
			ltrExReadOnlyForUsersGroups.Text = Utilities.GetLocalizedString("DataToolPart_UsersGroupsReadOnly");
			lgdDSList.InnerText = Utilities.GetLocalizedString("DataToolPart_DSList");
			lgdDGSettings.InnerText = Utilities.GetLocalizedString("DataToolPart_DSSettings");
			ltrSelectSqlServer.Text = Utilities.GetLocalizedString("DataToolPart_SQLServer");
			ltrSelectSqlUser.Text = Utilities.GetLocalizedString("DataToolPart_SQLUserName");
			ltrSqlPassword.Text = Utilities.GetLocalizedString("DataToolPart_SQLPassword");
			ltrSelectDataBase.Text = Utilities.GetLocalizedString("DataToolPart_SQLDbName");
			btnGetBases.Text = Utilities.GetLocalizedString("DataToolPart_BrowseBasesButton");
			ltrSelectSqlTable.Text = Utilities.GetLocalizedString("DataToolPart_SQLDbTableName");
			ltrPrimaryKeyFieldSql.Text = Utilities.GetLocalizedString("DataToolPart_PrimaryKeyMessage");
			ltrTooltipColumn.Text = Utilities.GetLocalizedString("DataToolPart_ToolTipMessage");
			ltrXmlFilePath.Text = Utilities.GetLocalizedString("DataToolPart_XmlFilePath");
			ltrItemsPath.Text = Utilities.GetLocalizedString("DataToolPart_ItemsPath");
			ltrTitlePath.Text = Utilities.GetLocalizedString("DataToolPart_ItemTitlePath");
			ltrStartDatePath.Text = Utilities.GetLocalizedString("DataToolPart_ItemStartDatePath");
			ltrEndDatePath.Text = Utilities.GetLocalizedString("DataToolPart_ItemEndDatePath");
			ltrIsAllDayPath.Text = Utilities.GetLocalizedString("DataToolPart_ItemIsAllDayPath");
			ltrTooltipsPath.Text = Utilities.GetLocalizedString("DataToolPart_ItemTooltipsPath");
			cbShowTooltipsFieldName.Text = Utilities.GetLocalizedString("DataToolPart_ShowTooltipFieldNames");
			cbShowTooltipsFieldName.Text = " " + Utilities.GetLocalizedString("DataToolPart_ShowTooltipFieldNames");
			ltXmlNamespaces.Text = Utilities.GetLocalizedString("DataToolPart_XmlNamespaces");
			ltListColumnUserFilter.Text = Utilities.GetLocalizedString("DataToolPart_ListColumnUserFilter");
			ltrAvailableColumns.Text = Utilities.GetLocalizedString("DataToolPart_AvailableCols") + ":";
			ltrDisplayColumns.Text = Utilities.GetLocalizedString("DataToolPart_DisplayCols") + ":";
			cbShowAttachments.Text = " " + Utilities.GetLocalizedString("DataToolPart_ShowAttachments");
			cbShowOnlyPictures.Text = " " + Utilities.GetLocalizedString("DataToolPart_OnlyPictures");
			cbShowPicturePreview.Text = " " + Utilities.GetLocalizedString("DataToolPart_PreviewEnabled");
			ltrSelectView.Text = Utilities.GetLocalizedString("DataToolPart_SelectView");
			cbUseTrustedConnection.Text = " " + Utilities.GetLocalizedString("DataToolPart_SqlUseTrustedConnection");
			cbAudienceTargeting.Text = " " + Utilities.GetLocalizedString("DataToolPart_AudienceTargeting");
			selectColorBackground.Caption = Utilities.GetLocalizedString("DataToolPart_ItemColor");
			selectColorBackground.ColorLabel = Utilities.GetLocalizedString("DataToolPart_Color");
			selectPercentColor.Caption = Utilities.GetLocalizedString("DataToolPart_PercentColorField");
			selectPercentColor.ColorLabel = Utilities.GetLocalizedString("DataToolPart_Color");
			ltrSelectPercentHeight.Text = Utilities.GetLocalizedString("DataToolPart_PercentHeightField") + ":";
			ltrSelectPercent.Text = Utilities.GetLocalizedString("DataToolPart_PercentField");

			ltrEventColoringField.Text = Utilities.GetLocalizedString("DataToolPart_EventColoringField") + ":";

			ltNewFormAvailableColumns.Text = Utilities.GetLocalizedString("DataToolPart_AvailableCols") + ":";
			ltNewFormSelectedColumns.Text = Utilities.GetLocalizedString("DataToolPart_DisplayCols") + ":";
			ltSelectNewFormFields.Text = Utilities.GetLocalizedString("DataToolPart_SelectNewFormFields") + ":";

			ExchangeTrustedConnection.Text = " " +
				Utilities.GetLocalizedString("DataToolPart_ExchangeTrustedConnection");
			ExchangeUrlLabel.Text = Utilities.GetLocalizedString("DataToolPart_ExchangeUrlLabel") + ":";
			ExchangeUserNameLabel.Text = Utilities.GetLocalizedString("DataToolPart_ExchangeUserNameLabel");
			ExchangePasswordLabel.Text = Utilities.GetLocalizedString("DataToolPart_ExchangePasswordLabel");
			ExchangeVerifyConnectionButton.Text =
				Utilities.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionButton");
			// The client script disables the button and shows the wait text. Because a disabled
			// button is not submitted with the form, it then posts back by itself through
			// __doPostBack with its own name.
			ExchangeVerifyConnectionButton.OnClientClick =
				string.Format("this.value='{0}...';this.disabled = true;__doPostBack(this.name, '');",
					Utilities.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionButtonWait"));
			ltrUserEntityEditorHelp.Text = Utilities.GetLocalizedString("DataToolPart_UserEntityEditorHelp");
			ltExchangePublicFolderPath.Text = Utilities.GetLocalizedString("DataToolPart_ExchangePublicFolderPath");
			ExchangeMailboxLabel.Text = Utilities.GetLocalizedString("DataToolPart_ExchangeMailboxLabel");
			ReadOnlyCheckBox.Text = " " + Utilities.GetLocalizedString("DataToolPart_ReadOnlyCheckBox");
			cbDisableOpenDeleteFromTooltip.Text = " " + Utilities.GetLocalizedString("DataToolPart_DisableOpenDeleteFromTooltip");
			ExchangeVersionLabel.Text =
				Utilities.GetLocalizedString("DataToolPart_ExchangeVersionLabel");
			cbEnableAppointmentAccept.Text =
				Utilities.GetLocalizedString("DataToolPart_EnableAppointmentAccept");
			cbHideCancelledEvents.Text =
				Utilities.GetLocalizedString("DataToolPart_HideCancelledEvents");
			cbExchangeDisplayAttachmentUrls.Text =
				Utilities.GetLocalizedString("DataToolPart_DisplayExchangeAppointentAttachments");
			ltGoogleUserName.Text = Utilities.GetLocalizedString("DataToolPart_GoogleUserName");
			btnGoogleTestConnection.Text = Utilities.GetLocalizedString("DataToolPart_GoogleTestConnection");
			btnGetGoogleTokens.Text = Utilities.GetLocalizedString("DataToolPart_GetGoogleTokens");
			ltGoogleAvailableCalendars.Text = Utilities.GetLocalizedString("DataToolPart_GoogleAvailableCalendars");
			ltEDSExternalDatasource.Text = Utilities.GetLocalizedString("DataToolPart_ExternalContentTypeName");
			btnEDSTestConnection.Text = Utilities.GetLocalizedString("DataToolPart_GoogleTestConnection");
			this.ltEDSPrimaryKey.Text = Utilities.GetLocalizedString("DataToolPart_PrimaryKeyMessage");
			cbDisableTooltip.Text = Utilities.GetLocalizedString("DataToolPart_DisableTooltip");
			cbShowDEFormsInPopup.Text = Utilities.GetLocalizedString("DataToolPart_ShowDEFormsInPopup");
			cbHideEDLink.Text = Utilities.GetLocalizedString("DataToolPart_HideEDLink");
			// The external data source picker takes a single, required entry and allows typed-in
			// values; its validator is enabled.
			this.epEDSPicker.AllowEmpty = false;
			epEDSPicker.AllowTypeIn = true;
			epEDSPicker.MultiSelect = false;
			epEDSPicker.PlaceButtonsUnderEntityEditor = true;
			epEDSPicker.ValidatorEnabled = true;
			this.ltExProcessingPrivateEvents.Text = Utilities.GetLocalizedString("DataToolPart_PrivateEventsProcessing");
			ltrOrderByClause.Text = Utilities.GetLocalizedString("DataToolPart_OrderBy");
			ltSPWSSiteCollectionUrl.Text = Utilities.GetLocalizedString("DataToolPart_SPWSSiteUrl");
			btnSPWSTestConnection.Text = Utilities.GetLocalizedString("DataToolPart_SPWSTestConnection");
			cbSPWSAuthenticateAsCurrentUser.Text = Utilities.GetLocalizedString("DataToolPart_SPWSTrustedConnection");
			ltSPWSLogin.Text = Utilities.GetLocalizedString("DataToolPart_SPWSLogin");
			ltSPWSPassword.Text = Utilities.GetLocalizedString("DataToolPart_SPWSPassword");
			ltSPWSList.Text = Utilities.GetLocalizedString("DataToolPart_SPWSSelectList");
			// The caption depends on pnSelectSite.Visible: it reads site collection when the site
			// dropdown is shown, and site otherwise.
			if (pnSelectSite.Visible)
			{
				ltrSelectSiteCollection.Text = Utilities.GetLocalizedString("DataToolPart_SelectSiteCollection");
			}
			else
			{
				ltrSelectSiteCollection.Text = Utilities.GetLocalizedString("DataToolPart_SelectSite");
			}
			ltSPWSAuthenticationType.Text = Utilities.GetLocalizedString("DataToolPart_AuthenticationType");
			btnTestSiteCollection.Text = Utilities.GetLocalizedString("DataToolPart_GoogleTestConnection");
			ltGoogleAccessToken.Text = ltSalesForceAccessToken.Text = Utilities.GetLocalizedString("DataToolPart_AccessToken");
			ltGoogleRefreshToken.Text = ltSalesForceRefreshToken.Text = Utilities.GetLocalizedString("DataToolPart_RefreshToken");
			
			// SF
			ltSalesForceUserName.Text = Utilities.GetLocalizedString("DataToolPart_SalesForceUsername");		
			ltSalesForceInstanceUrl.Text = Utilities.GetLocalizedString("DataToolPart_SalesForceInstanceUrl");
			btGetSalesForceTokens.Text = Utilities.GetLocalizedString("DataToolPart_GetSalesForceTokens");
		}

		/// <summary>
		/// Returns null until a table has been stored in view state.
		/// </summary>
		private DataTable ExchangeFieldColors
		{
			get
			{
				if (ViewState["ExchangeFieldColors"] != null)
					return (DataTable) ViewState["ExchangeFieldColors"];
				return null;
			}
			set { ViewState["ExchangeFieldColors"] = value; }
		}

		/// <summary>
		/// Rebuilt from the grid table on every read, so it always reflects the current rows rather
		/// than a cached copy.
		/// </summary>
		public override IDictionary<string, object> Properties
		{
			get { return BuildProperties(); }
		}


		/// <summary>
		/// Every row's Settings string is deserialized, including rows with Visible false, in the
		/// table's row order rather than by Weight. Iterating over Copy() works on a snapshot of
		/// the table.
		/// </summary>
		private Dictionary<string, object> BuildProperties()
		{
			Dictionary<string, object> retVal = new Dictionary<string, object>();
			DataSourceConfig config = new DataSourceConfig();
			config.DataSources = new List<DataSourceSetting>();
			foreach (DataRow row in ((DataTable)ViewState["SourceGridTable"]).Copy().Rows)
				config.DataSources.Add(DataSourceSetting.Deserialize(row["Settings"].ToString()));

			retVal.Add("DataSourceConfig", config);
			return retVal;
		}

		/// <summary>
		/// Only stores the dictionary. The grid table is built from it later by BindSourceGrid, and
		/// only when view state has no table yet.
		/// </summary>
		public override void LoadProperties(System.Collections.Generic.IDictionary<string, object> props)
		{
			base.props = props;
		}
		
		/// <summary>
		/// Builds the table only on first use. After that, the table in view state carries the
		/// edits across postbacks.
		/// </summary>
		private void BindSourceGrid()
		{
			grdSources.Columns[0].HeaderText = "#";
			grdSources.Columns[1].HeaderText = Utilities.GetLocalizedString("DataToolPart_SourceName");
			lbCreateNewDS.Text = Utilities.GetLocalizedString("DataToolPart_CreateNew");

			if (this.ViewState["SourceGridTable"] == null)
				CreateSourceGridTable();
			
			// The view is taken from a copy, so filtering and sorting do not touch the stored
			// table. It shows rows with Visible true, sorted by Weight ascending; for example,
			// weights 2, 0 and 1 display in the order 0, 1, 2.
			DataView dv = ((DataTable)this.ViewState["SourceGridTable"]).Copy().DefaultView;
			dv.RowFilter = "Visible=true";
			dv.Sort = "Weight";
			
			grdSources.DataSource = dv;
			grdSources.DataBind();

			foreach (DataGridItem item in grdSources.Items)
			{
				LinkButton lb = (LinkButton)item.FindControl("lbEdit");
				if (lb != null)
				{
					lb.Text = String.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", Utilities.GetLocalizedString("DataToolPart_EditButton"), Utilities.GetImageUrl(this.Page, "edit.gif"));
				}
				LinkButton lbDel = (LinkButton)item.FindControl("lbDelete");
				if (lbDel != null)
				{
					lbDel.Text = String.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", Utilities.GetLocalizedString("DataToolPart_DeleteButton"), Utilities.GetImageUrl(this.Page, "delete.gif"));
					// The delete postback is cancelled unless the user confirms the localized
					// prompt.
					lbDel.Attributes.Add("onclick", "if(!confirm('" + Utilities.GetLocalizedString("DataToolPart_DeleteConfirm") + "')) return false;");
				}
				LinkButton lbDown = (LinkButton)item.FindControl("lbDown");
				if (lbDown != null)
				{
					lbDown.Text = String.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", Utilities.GetLocalizedString("DataToolPart_DownButton"), Utilities.GetImageUrl(this.Page, "arrowdown.png"));
					// The down arrow is hidden on the last row and the up arrow on the first.
					// Using visibility rather than removing the button keeps the columns aligned.
					if (item.ItemIndex == grdSources.Items.Count - 1)
						lbDown.Style.Add("visibility", "hidden");
				}
				LinkButton lbUp = (LinkButton)item.FindControl("lbUp");
				if (lbUp != null)
				{
					lbUp.Text = String.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", Utilities.GetLocalizedString("DataToolPart_UpButton"), Utilities.GetImageUrl(this.Page, "arrowup.png"));
					if (item.ItemIndex == 0)
						lbUp.Style.Add("visibility", "hidden");
				}
			}
			// Binding the grid also closes the settings panel.
			panDataSourceConfig.Visible = false;
		}
		
		/// <summary>
		/// Sources are skipped in three cases: SharePoint lists with no SPWebId, SQL sources under
		/// a standard license, and Exchange sources under a standard or pro license.
		/// </summary>
		private void CreateSourceGridTable()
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
			DataRow dr;
			DataSourceConfig config = GetDataSourceConfig();
			if (config.DataSources != null)
			{
				foreach (DataSourceSetting setting in config.DataSources)
				{
					if (setting.DataSourceType == DataSourceListType.SharePointList.ToString() &&
					    string.IsNullOrEmpty(GetDataSourceParam(setting, "SPWebId")))
					{
						continue;
					}
					if (setting.DataSourceType == DataSourceListType.SQLList.ToString() &&
						LicensingHelper.IsStandardLicense())
					{
						continue;
					}
					if ((setting.DataSourceType == DataSourceListType.Exchange.ToString() &&
						(LicensingHelper.IsStandardLicense() || LicensingHelper.IsProLicense())))
					{
						continue;
					}
					dr = dt.NewRow();
					dr["ID"] = setting.ID.ToString();
					dr["Name"] = setting.Name;
					dr["Weight"] = setting.Weight;
					dr["Type"] = setting.DataSourceType.ToString();
					// Parses the stored "Enabled" text, such as "True" or "False", into the
					// AllowShow column.
					dr["AllowShow"] = Convert.ToBoolean(GetDataSourceParam(setting, "Enabled"));
					dr["Settings"] = setting.Serialize();
					// SQL sources under a standard license were already skipped above, so every
					// row added here gets Visible true.
					dr["Visible"] = setting.DataSourceType == DataSourceListType.SQLList.ToString() && LicensingHelper.IsStandardLicense() ? false : true;
					// The stored calendar colour is parsed into an ARGB integer and saved as a hex
					// string for the grid.
					int argb = Utilities.ParseRgbToArgb(GetDataSourceParam(setting, "CalendarColor"));
					dr["ColorCode"] = Utilities.ColorToHex(argb);
					dt.Rows.Add(dr);
				}
			}
			ViewState["SourceGridTable"] = dt;
		}

		/// <summary>
		/// Returns an empty config when props has no entry. Its DataSources may then be null, which
		/// is why callers check it.
		/// </summary>
		private DataSourceConfig GetDataSourceConfig()
		{
			if (props.ContainsKey("DataSourceConfig"))
			{
				return (DataSourceConfig)props["DataSourceConfig"];
			}
			return new DataSourceConfig();
		}

		/// <summary>
		/// Returns an empty string when the parameters dictionary is null or the key is missing.
		/// </summary>
		private string GetDataSourceParam(DataSourceSetting setting, string key)
		{
			if (setting.DataSourceParams != null && setting.DataSourceParams.ContainsKey(key))
				return setting.DataSourceParams[key];

			return string.Empty;
		}

		/// <summary>
		/// Adds the key or overwrites its value. Unlike the getter, it needs DataSourceParams to be
		/// non-null.
		/// </summary>
		private void SetDataSourceParam(DataSourceSetting setting, string key, string value)
		{
			if (!setting.DataSourceParams.ContainsKey(key))
				setting.DataSourceParams.Add(key, value);
			else
				setting.DataSourceParams[key] = value;
		}
	}
}
