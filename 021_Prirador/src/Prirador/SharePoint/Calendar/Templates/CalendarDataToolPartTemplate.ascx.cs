/*
 * Loads a saved calendar data-source setting into the tool part's editing form, and fills the type
 * choices and site-collection list that form uses. LoadDataSourceSettings finds the setting row by
 * ID in the grid table kept in view state and deserializes it. It hides every type-specific panel,
 * then shows and fills the panel for the setting's type. Last, it applies the field, tooltip,
 * colour and form-field choices shared by all types. BindDataSourceTypes builds the type radio
 * list whose item positions the licence checks depend on, and BindSiteCollectionDropDown binds the
 * table SiteCollections returns, choosing between drop-down and text box from its out flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Xml.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Security.Principal;
using System.Web;
using System.ServiceModel.Channels;
using System.Drawing.Design;
using System.Xml;
using System.Linq;
using System.Xml.XPath;
using System.Globalization;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using System.Web.Services;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.WebControls;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.SharePoint.BusinessData.SharedService;
using Prirador.SharePoint.FilterExpression;
using Color = System.Drawing.Color;

namespace Prirador.SharePoint.Calendar.Templates
{
    public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
    {
        #region Data source configuration
        /// <summary>
        /// Populates the form for the setting whose ID equals uid. When no row matches, the form
        /// stays hidden and CurrentSettingUid is left as it was. Later steps depend on earlier
        /// ones: sites are bound before lists, lists before views, and views before the filter
        /// builder.
        /// </summary>
        private void LoadDataSourceSettings(string uid)
        {
            // Used only to read the JSON map of Exchange colour values further down.
            var js = new JavaScriptSerializer();

            // Hidden first, so it becomes visible again only when a matching row is found below.
            panDataSourceConfig.Visible = false;

            // The view-state entry must hold a DataTable with ID and Settings columns; without it,
            // the Copy call below fails on null.
            var tblSrcCollection = (DataTable)ViewState["SourceGridTable"];

            // Doubling single quotes keeps a uid that contains a quote inside the filter's string
            // literal, e.g. a'b becomes 'a''b'. A null uid becomes empty and matches only rows
            // whose ID is empty.
            var rows = tblSrcCollection.Copy().Select("ID='" + (uid ?? string.Empty).Replace("'", "''") + "'");

            // On a match, every type-specific panel and option is reset to hidden or off first, so
            // nothing shown for a previously loaded source type stays visible; each branch below
            // shows only its own parts.
            if (rows.Length > 0)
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
                divExchangeColoring.Visible = false;
                divTaskPercent.Visible = false;
                DisplayFieldsPanel.Visible = true;
                ltrCollapseTooltip.Visible = toolTipDiv.Visible = true;
                ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = true;
                XmlDataSourcePanel.Visible = false;
                GoogleDataSourcePanel.Visible = false;
                pnExternalDataSource.Visible = false;
                pnSPWSPanel.Visible = false;
                lbSPWSConnectionResult.Visible = false;
                divDisableTooltip.Visible = false;
                pnListColumnUserFilter.Visible = false;
                pnSalesForce.Visible = false;
                pnNewFormFields.Visible = false;
                panDataSourceConfig.Visible = true;
                // The type selector and audience targeting start visible only for non-standard
                // licences; the branches below may hide audience targeting again.
                panDataSourceType.Visible = divAudienceTargeting.Visible = !LicensingHelper.IsStandardLicense();

                // The Settings column holds the serialized DataSourceSetting; only the first
                // matching row is used.
                DataSourceSetting setting = DataSourceSetting.Deserialize(rows[0]["Settings"].ToString());

                // Stored connection credentials are kept in view state between postbacks.
                Page.RegisterRequiresViewStateEncryption();

                txtSourceName.Text = setting.Name;
                // Boolean.Parse throws unless the stored Enabled value is "true" or "false" in any
                // letter case, so every saved setting needs this key.
                cbShow.Checked = Boolean.Parse(GetDataSourceParam(setting, "Enabled"));
                ReadOnlyCheckBox.Checked = setting.IsReadOnly;
                ReadOnlyCheckBox.Enabled = true;
                cbDisableOpenDeleteFromTooltip.Checked = setting.DiableOpenDeleteFromTooltip;

                // Starts hidden; BindSiteCollectionDropDown in the SharePoint branch decides its
                // final visibility.
                pnSiteCollectionTextBox.Visible = false;

                // The read-only people pickers are emptied so accounts from the previously loaded
                // setting are not kept; only the SharePoint and Exchange branches refill them.
                peUsersGroupsReadOnly.Entities.Clear();
                peExReadOnlyForUsersGroups.Entities.Clear();

                Utilities.SelectRadioItem(rbFiltersType, GetDataSourceParam(setting, "FilterType"));

                var DatasourceIconUrl = GetDataSourceParam(setting, "DatasourceIconUrl");

                // An empty value clears the box so a previous setting's icon URL is not carried
                // over.
                if (!String.IsNullOrEmpty(DatasourceIconUrl))
                {
                    tbDatasourceIconUrl.Text = DatasourceIconUrl;
                }
                else
                {
                    tbDatasourceIconUrl.Text = string.Empty;
                }

                // Branches are chosen by comparing the stored type string with the enum names, so
                // the stored text must match a name exactly, such as "SharePointList".
                if (setting.DataSourceType == DataSourceListType.SharePointList.ToString())
                {
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.SharePointList.ToString());
                    panSPListDataSource.Visible = true;
                    panFilters.Visible = true;
                    // Only SharePoint list sources enable the third filter-type option; the
                    // web-service branch disables it.
                    rbFiltersType.Items[2].Enabled = true;
                    pnListColumnUserFilter.Visible = true;

                    pnSiteCollectionTextBox.Visible = false;
                    pnNewFormFields.Visible = true;
                    
                    // Rebinding can switch the text box back on, so the check just below must come
                    // after this call. SiteCollections always reports true for its flag, so with
                    // this code the drop-down path is taken.
                    BindSiteCollectionDropDown();

                    if (!pnSiteCollectionTextBox.Visible)
                    {
                        Utilities.SelectDropDownItem(ddlSelectSiteCollection, GetDataSourceParam(setting, "SPSiteCollectionId"));
                    }
                    else
                    {
                        tbSiteCollection.Text = GetDataSourceParam(setting, "SPSiteCollectionId");
                        if (string.IsNullOrEmpty(tbSiteCollection.Text))
                        {
                            // When no site collection was stored, the text box falls back to the
                            // current site collection's URL.
                            tbSiteCollection.Text = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                        }
                    }

                    // The root URL comes from the drop-down, whose values are site-collection
                    // URLs, or from the trimmed text box, matching whichever control is visible.
                    var urlRoot = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
                    BindSiteDropDown(urlRoot);
                    if (pnSelectSite.Visible)
                    {
                        Utilities.SelectDropDownItem(ddSelectSite, GetDataSourceParam(setting, "SPWebId"));
                    }
                    else
                    {
                        // Without a visible site drop-down, the stored web ID is turned into a URL
                        // relative to the root and written into the site-collection text box.
                        tbSiteCollection.Text = GetWebUrl(urlRoot, GetDataSourceParam(setting, "SPWebId"));
                    }

                    if (!pnSelectSite.Visible)
                    {
                        GetWebId(urlRoot);
                    }
                    else
                    {
                        var web = ddSelectSite.SelectedValue;
                    }

                    // Lists are loaded only after the site is chosen, and views only after the
                    // list is chosen, because each selection narrows the next drop-down.
                    LoadListDropDowns();
                    Utilities.SelectDropDownItem(ddSelectList, GetDataSourceParam(setting, "SPListId"));
                    LoadViewDropDown();
                    Utilities.SelectDropDownItem(ddSelectView, GetDataSourceParam(setting, "SPListViewId"));
                    InitializeFilterBuilder();

                    // Only a non-empty stored CAML replaces the provider's source; when it is
                    // empty, the builder keeps what InitializeFilterBuilder set up.
                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "FilterCAML")))
                    {
                        ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = GetDataSourceParam(setting, "FilterCAML");
                        fBuilder.ClearNodeCollection();
                    }


                    //Attachments
                    divAttachments.Visible = true;
                    // Each attachment flag defaults to false. TryParse leaves it false for missing
                    // or unreadable text, so these keys never throw.
                    bool showattach = false;
                    bool picOnly = false;
                    bool prevAllow = false;

                    var attach = GetDataSourceParam(setting, "ShowAttachments");
                    if (!string.IsNullOrEmpty(attach))
                    {
                        bool.TryParse(attach, out showattach);
                    }
                    cbShowAttachments.Checked = showattach;

                    attach = GetDataSourceParam(setting, "ShowAttachmentsOnlyPictures");
                    if (!string.IsNullOrEmpty(attach))
                    {
                        bool.TryParse(attach, out picOnly);
                    }
                    cbShowOnlyPictures.Checked = picOnly;

                    attach = GetDataSourceParam(setting, "ShowAttachmentsAllowPreview");
                    if (!string.IsNullOrEmpty(attach))
                    {
                        bool.TryParse(attach, out prevAllow);
                    }
                    cbShowPicturePreview.Checked = prevAllow;

                    // The picture-only and preview options depend on attachments being shown, so
                    // they are disabled when attachments are off.
                    if (cbShowAttachments.Checked == false)
                    {
                        cbShowOnlyPictures.Enabled = false;
                        cbShowPicturePreview.Enabled = false;
                    }

                    //TargetedAudience
                    bool aud = false;

                    // Missing or unreadable text leaves audience targeting unchecked.
                    var at = GetDataSourceParam(setting, "AudienceTargeting");
                    if (!string.IsNullOrEmpty(at))
                    {
                        bool.TryParse(at, out aud);
                    }
                    cbAudienceTargeting.Checked = aud;

                    // Audience targeting stays visible only when the licence allowed it above and
                    // the chosen site and list report targeting as enabled.
                    if (divAudienceTargeting.Visible)
                        divAudienceTargeting.Visible =
                            ListDataSourceHelper.IsAudienceTargetingEnabled(urlRoot, this.ddSelectSite.SelectedValue, this.ddSelectList.SelectedValue);

                    divEventColoring.Visible = true;
                    divTaskPercent.Visible = true;
                    divDisableTooltip.Visible = true;

                    // These are reset before reading, so a missing key means unchecked. Unlike the
                    // attachment flags, a non-empty value other than true or false makes
                    // Boolean.Parse throw.
                    cbDisableTooltip.Checked = false;
                    cbShowDEFormsInPopup.Checked = false;
                    cbHideEDLink.Checked = false;

                    var showDisableTooltip = GetDataSourceParam(setting, "DisableTooltip");
                    if (!string.IsNullOrEmpty(showDisableTooltip))
                    {
                        cbDisableTooltip.Checked = Boolean.Parse(showDisableTooltip);
                    }

                    var showDEForms = GetDataSourceParam(setting, "ShowDEFormsInPopup");
                    if (!string.IsNullOrEmpty(showDEForms))
                    {
                        cbShowDEFormsInPopup.Checked = Boolean.Parse(showDEForms);
                    }

                    var hideEDlink = GetDataSourceParam(setting, "HideEDLink");
                    if (!string.IsNullOrEmpty(hideEDlink))
                    {
                        cbHideEDLink.Checked = Boolean.Parse(hideEDlink);
                    }

                    // The people editor takes the stored comma-separated account list as is.
                    peUsersGroupsReadOnly.CommaSeparatedAccounts = GetDataSourceParam(setting, "UsersGroupsReadOnly");
                }
                else if (setting.DataSourceType == DataSourceListType.SQLList.ToString())
                {
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.SQLList.ToString());
                    panSQLListDataSource.Visible = true;

                    txtServerName.Text = GetDataSourceParam(setting, "SqlServerName");
                    // SqlWinAuth must be a valid boolean string, or Boolean.Parse throws.
                    cbUseTrustedConnection.Checked = Boolean.Parse(GetDataSourceParam(setting, "SqlWinAuth"));
                    // Server, user and password are also kept in view state (SaveViewState holds the
                    // password on the server), so database and table lookups on later postbacks can
                    // reconnect. The encryption request above covers the server and user.
                    ViewState["__SqlServer"] = GetDataSourceParam(setting, "SqlServerName");
                    txtUserName.Text = GetDataSourceParam(setting, "SqlUserName");
                    ViewState["__SqlUser"] = GetDataSourceParam(setting, "SqlUserName");
                    txtSqlPassword.Text = GetDataSourceParam(setting, "SqlUserPassword");
                    ViewState["__SqlPassword"] = GetDataSourceParam(setting, "SqlUserPassword");

                    // Credentials are placed first, then databases are listed, and tables are
                    // listed only after the saved database is selected, because each list comes
                    // from the previous choice.
                    LoadSqlDatabases();
                    Utilities.SelectDropDownItem(ddSqlDataBase, GetDataSourceParam(setting, "SqlDatabaseName"));
                    LoadSqlTables();
                    Utilities.SelectDropDownItem(ddSqlTable, GetDataSourceParam(setting, "SqlTableName"));

                    tbOrderByClause.Text = GetDataSourceParam(setting, "SqlOrderBy");

                    // SQL sources never offer audience targeting, whatever the licence allowed.
                    divAudienceTargeting.Visible = false;
                }
                else if (setting.DataSourceType == DataSourceListType.Exchange.ToString())
                {
                    // Sets up the value-colour table schema before the coloring fields and saved
                    // colours are filled into it.
                    CreateValueColorTableSchema();
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.Exchange.ToString());
                    Utilities.SelectDropDownItem(ExchangeVersionList, GetDataSourceParam(setting, "ExchangeVersion"));
                    PopulateExchangeColoringFields();
                    divExchangeColoring.Visible = true;
                    ExchangeDataSourcePanel.Visible = true;

                    DisplayFieldsPanel.Visible = false;
                    ExchangeUrl.Text = GetDataSourceParam(setting, "ExchangeServerUrl");
                    // ExchangeWinAuth must be a valid boolean string. When it is true, the user
                    // name and password panel is hidden.
                    ExchangeTrustedConnection.Checked = Boolean.Parse(GetDataSourceParam(setting, "ExchangeWinAuth"));

                    ExchangeUserPanel.Visible = true;
                    if (ExchangeTrustedConnection.Checked)
                    {
                        ExchangeUserPanel.Visible = false;
                    }
                    ViewState["__ExchangeServer"] = GetDataSourceParam(setting, "ExchangeServerUrl");
                    ExchangeUserName.Text = GetDataSourceParam(setting, "ExchangeUserName");
                    ViewState["__ExchangeUser"] = GetDataSourceParam(setting, "ExchangeUserName");
                    ExchangePassword.Text = GetDataSourceParam(setting, "ExchangeUserPassword");
                    ViewState["__ExchangePassword"] = GetDataSourceParam(setting, "ExchangeUserPassword");

                    // The mailbox picker gets its data source before the saved mailbox is
                    // selected, so the value can be matched against it.
                    ExchangeUserMailbox.EnableBrowse = true;
                    ExchangeUserMailbox.Enabled = true;
                    ExchangeUserMailbox.DataSource = GetExchangeDataSourceSetting();
                    ExchangeUserMailbox.SelectedValue = GetDataSourceParam(setting, "ExchangeMailbox");

                    tbExchangePublicFolderPath.Text = GetDataSourceParam(setting, "ExchangePublicFolderPath");

                    // Each optional Exchange flag is applied only when present; a present value
                    // that is not true or false throws.
                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "ExchangeAllowAccept")))
                        cbEnableAppointmentAccept.Checked
                            = Boolean.Parse(GetDataSourceParam(setting, "ExchangeAllowAccept"));

                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "ExchangeHideCanceledEvents")))
                        cbHideCancelledEvents.Checked = Boolean.Parse(GetDataSourceParam(setting, "ExchangeHideCanceledEvents"));

                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "ExchangeShowAttachmentUrls")))
                        cbExchangeDisplayAttachmentUrls.Checked = Boolean.Parse(GetDataSourceParam(setting, "ExchangeShowAttachmentUrls"));

                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "ExchangePrivateEventsProcessing")))
                        rblExProcessingPrivateEvents.SelectedValue = GetDataSourceParam(setting, "ExchangePrivateEventsProcessing");


                    // SelectedValue throws when the stored field is not among the drop-down items;
                    // the exception is swallowed so the rest of the setting still loads.
                    try
                    {
                        this.ddExchangeColoringField.SelectedValue = GetDataSourceParam(setting, "ExchangeColorCodingField");
                    }
                    catch (Exception ex)
                    {
                    }

                    // The stored value is a JSON object that maps each field value to a colour.
                    // For {"Busy":"Red"}, one row is added with a new GUID ID, FieldValue Busy,
                    // ValueColor Red and Visible true.
                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "ExchangeColorCodingValues")))
                    {
                        var param = js.Deserialize<Dictionary<string, string>>(GetDataSourceParam(setting, "ExchangeColorCodingValues"));
                        // Existing rows are cleared before refilling. If ExchangeFieldColors is
                        // null, the saved values are skipped and the list is not rebound.
                        if (ExchangeFieldColors != null)
                        {
                            ExchangeFieldColors.Rows.Clear();
                            foreach (var key in param.Keys)
                            {
                                DataRow row = ExchangeFieldColors.NewRow();
                                row["ID"] = Guid.NewGuid().ToString();
                                row["FieldValue"] = key;
                                row["ValueColor"] = param[key];
                                row["Visible"] = true;
                                ExchangeFieldColors.Rows.Add(row);
                                ExchangeFieldColors.AcceptChanges();
                            }

                            dlExchangeFieldColors.DataSource = ExchangeFieldColors;
                            dlExchangeFieldColors.DataBind();
                        }

                    }
                    divAudienceTargeting.Visible = false;
                    peExReadOnlyForUsersGroups.CommaSeparatedAccounts = GetDataSourceParam(setting, "ExUsersGroupsReadOnly");
                }
                else if (setting.DataSourceType == DataSourceListType.Xml.ToString())
                {
                    // XML sources are always read-only, so the box is forced on and locked.
                    ReadOnlyCheckBox.Enabled = false;
                    ReadOnlyCheckBox.Checked = true;

                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.Xml.ToString());
                    DisplayFieldsPanel.Visible = false;
                    // XML sources hide display fields, tooltips, filters and advanced options;
                    // only their path settings are edited.
                    ltrCollapseTooltip.Visible = toolTipDiv.Visible = false;
                    panFilters.Visible = false;
                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
                    XmlDataSourcePanel.Visible = true;
                    tbXmlFilePath.Text = GetDataSourceParam(setting, "XmlFilePath");
                    tbItemsPath.Text = GetDataSourceParam(setting, "XmlItemsPath");
                    tbTitlePath.Text = GetDataSourceParam(setting, "XmlTitlePath");
                    tbStartDatePath.Text = GetDataSourceParam(setting, "XmlStartDatePath");
                    tbEndDatePath.Text = GetDataSourceParam(setting, "XmlEndDatePath");
                    tbIsAllDayPath.Text = GetDataSourceParam(setting, "XmlIsAllDayPath");
                    var serializer = new JavaScriptSerializer();
                    // Tooltip paths are stored as a JSON string array and shown one per line, e.g.
                    // ["a","b"] becomes two lines.
                    var path = serializer.Deserialize<string[]>(GetDataSourceParam(setting, "XmlTooltipsPath"));
                    tbTooltipsPath.Text = string.Join("\r\n", path);
                    // When the key is absent, field names in tooltips default to shown.
                    cbShowTooltipsFieldName.Checked = setting.DataSourceParams.ContainsKey("XmlShowTooltipFieldNames") ? Boolean.Parse(GetDataSourceParam(setting, "XmlShowTooltipFieldNames")) : true;
                    tbXmlNamespaces.Text = GetDataSourceParam(setting, "XmlNamespaces");

                }
                else if (setting.DataSourceType == DataSourceListType.Google.ToString())
                {
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.Google.ToString());
                    DisplayFieldsPanel.Visible = false;
                    panFilters.Visible = false;
                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
                    GoogleDataSourcePanel.Visible = true;
                    // Token fields are filled before the connection test runs with this user name.
                    tbGoogleUserName.Text = GetDataSourceParam(setting, "GoogleUserName");
                    tbGoogleAccessToken.Text = GetDataSourceParam(setting, "GoogleAccessToken");
                    tbGoogleRefreshToken.Text = GetDataSourceParam(setting, "GoogleRefreshToken");
                    // The stored user and password are kept in view state for later postbacks.
                    ViewState["__GoogleUser"] = GetDataSourceParam(setting, "GoogleUserName");
                    ViewState["__GooglePassword"] = GetDataSourceParam(setting, "GooglePassword");

                    TestGoogleConnection(tbGoogleUserName.Text, false);

                    // The saved calendar is selected after the connection test, from the items the
                    // drop-down holds at that point.
                    Utilities.SelectDropDownItem(ddlGoogleAvailableCalendars, GetDataSourceParam(setting, "GoogleSelectedCalendar"));

                    divAudienceTargeting.Visible = false;
                }
                else if (setting.DataSourceType == DataSourceListType.SalesForce.ToString())
                {
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.SalesForce.ToString());
                    DisplayFieldsPanel.Visible = false;
                    panFilters.Visible = false;
                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
                    pnSalesForce.Visible = true;
                    // Only user name, instance URL and tokens are restored; display fields,
                    // filters and advanced options stay hidden for this type.
                    tbSalesForceUserName.Text = GetDataSourceParam(setting, "SalesForceUserName");
                    tbSalesForceInstanceUrl.Text = GetDataSourceParam(setting, "SalesForceInstanceUrl");
                    tbSalesForceAccessToken.Text = GetDataSourceParam(setting, "SalesForceAccessToken");
                    tbSalesForceRefreshToken.Text = GetDataSourceParam(setting, "SalesForceRefreshToken");

                    // Called with the user name just loaded and false as its second argument, as
                    // the Google branch does with its own test.
                    HandleGoogleTestResult(tbSalesForceUserName.Text, false);

                    divAudienceTargeting.Visible = false;
                }
                else if (setting.DataSourceType == DataSourceListType.External.ToString())
                {
                    Utilities.SelectRadioItem(rbDataSourceType, DataSourceListType.External.ToString());
                    panFilters.Visible = false;
                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
                    pnExternalDataSource.Visible = true;

                    // Any failure while reading the external entity is logged and loading
                    // continues. The external panel stays visible with whatever items the field
                    // drop-downs already held.
                    try
                    {
                        var entityName = GetDataSourceParam(setting, "ExternalName");
                        var urlRoot = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                        var lobSystemName = GetDataSourceParam(setting, "ExternalNamespace");

                        using (var s = new SPSite(urlRoot))
                        {
                            // The Business Data Connectivity catalog is read inside a service
                            // context scope for the current site collection, which
                            // GetDatabaseBackedMetadataCatalog then uses through
                            // SPServiceContext.Current.
                            using (new SPServiceContextScope((SPServiceContext.GetContext(s))))
                            {
                                var catalog = (IMetadataCatalog)SPFarm.Local.Services.GetValue<BdcService>(String.Empty).GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);

                                var entity = catalog.GetEntity(lobSystemName, entityName);

                                // The picker is given the first instance of the entity's LOB
                                // system; a system with no instances makes this indexing throw,
                                // and that exception is logged below.
                                var lobSystemInstance = ((Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>)entity.GetLobSystem().GetLobSystemInstances())[0].Value;

                                // Fields come from the finder view named "Read List"; these fill
                                // the key, display and date drop-downs.
                                var entityFields = entity.GetFinderView("Read List").Fields;

                                epEDSPicker.PickedValue =
                                    new Microsoft.BusinessData.Infrastructure.Pair<ILobSystemInstance, IEntity>(lobSystemInstance, entity);

                                if (epEDSPicker.IsValid)
                                {
                                    // Drop-downs are rebuilt from scratch. Start gets a "select
                                    // field" placeholder, and End gets a "no end date" placeholder
                                    // whose empty value leaves the end date unset.
                                    ddlEDSPrimaryKey.Items.Clear();
                                    ddDisplayField.Items.Clear();
                                    ddStartField.Items.Clear();
                                    ddEndField.Items.Clear();

                                    ddStartField.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_DataSourceSelectField"), string.Empty));
                                    ddEndField.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_DataSourceNoEndDateField"), string.Empty));

                                    foreach (IField item in entityFields)
                                    {
                                        // A field carrying an identifier can be the primary key.
                                        // Every field can be the display field.
                                        if (item.TypeDescriptor.ContainsIdentifier)
                                            ddlEDSPrimaryKey.Items.Add(new ListItem(item.Name, item.Name));
                                        ddDisplayField.Items.Add(new ListItem(item.Name, item.Name));

                                        // Plain System.DateTime fields can serve as start or end.
                                        if (item.TypeDescriptor.TypeName == "System.DateTime")
                                        {
                                            ddStartField.Items.Add(new ListItem(item.Name, item.Name));
                                            ddEndField.Items.Add(new ListItem(item.Name, item.Name));
                                        }
                                        // Nullable dates can serve only as end. IndexOf > 0
                                        // requires both names to appear after the first character,
                                        // as in "System.Nullable`1[[System.DateTime, ...]]". The
                                        // FindByValue check prevents a second entry for the same
                                        // field.
                                        if (item.TypeDescriptor.TypeName.IndexOf("Nullable") > 0 &&
                                            item.TypeDescriptor.TypeName.IndexOf("System.DateTime") > 0)
                                        {
                                            if (ddEndField.Items.FindByValue(item.Name) == null)
                                                ddEndField.Items.Add(new ListItem(item.Name, item.Name));
                                        }
                                    }//fields enum
                                    // Saved choices are applied only after the drop-downs are
                                    // rebuilt, so their values can be found.
                                    Utilities.SelectDropDownItem(ddlEDSPrimaryKey, GetDataSourceParam(setting, "ExternalPrimaryKey"));
                                    Utilities.SelectDropDownItem(ddStartField, GetDataSourceParam(setting, "ListStartDateField"));
                                    Utilities.SelectDropDownItem(ddEndField, GetDataSourceParam(setting, "ListEndDateField"));
                                    Utilities.SelectDropDownItem(ddDisplayField, GetDataSourceParam(setting, "ListDisplayField"));
                                }//if is valid
                            }//using
                        }//using
                    }//try
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.ToString());
                    }//catch
                    divAudienceTargeting.Visible = false;
                }
                else if (setting.DataSourceType == DataSourceListType.SPWebService.ToString())
                {
                    pnSPWSPanel.Visible = true;

                    // The radio value is set directly here, whereas the other branches use
                    // Utilities.SelectRadioItem.
                    rbDataSourceType.SelectedValue = DataSourceListType.SPWebService.ToString();
                    panFilters.Visible = true;
                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
                    rbFiltersType.Items[2].Enabled = false;
                    divAudienceTargeting.Visible = false;

                    // Web-service sources are always read-only.
                    ReadOnlyCheckBox.Checked = true;
                    ReadOnlyCheckBox.Enabled = false;
                    tbSPWSSiteCollectionUrl.Text = GetDataSourceParam(setting, "SPWSSiteUrl");
                    if (!string.IsNullOrEmpty(GetDataSourceParam(setting, "SPWSTrustedConnection")))
                    {
                        cbSPWSAuthenticateAsCurrentUser.Checked = Boolean.Parse(GetDataSourceParam(setting, "SPWSTrustedConnection"));
                    }
                    // With current-user authentication the credential panel is hidden and the
                    // stored login and password are not loaded. Otherwise both are shown and also
                    // kept in view state for later postbacks.
                    if (cbSPWSAuthenticateAsCurrentUser.Checked)
                    {
                        pnSPWSCredentials.Visible = false;
                    }
                    else
                    {
                        pnSPWSCredentials.Visible = true;
                        tbSPWSLogin.Text = GetDataSourceParam(setting, "SPWSLogin");
                        tbSPWSPassword.Text = GetDataSourceParam(setting, "SPWSPassword");
                        ViewState["__SPWSLogin"] = tbSPWSLogin.Text;
                        ViewState["__SPWSPassword"] = tbSPWSPassword.Text;
                    }
                    // The list is selected in the web-service list drop-down before views are
                    // loaded, so the view drop-down reflects that list.
                    LoadListDropDowns();

                    Utilities.SelectDropDownItem(ddlSPWSList, GetDataSourceParam(setting, "SPListId"));
                    LoadViewDropDown();
                    Utilities.SelectDropDownItem(ddSelectView, GetDataSourceParam(setting, "SPListViewId"));
                    Utilities.SelectDropDownItem(ddlSPWSAuthenticationType, GetDataSourceParam(setting, "SPWSAuthenticationType"));
                }
                // The steps from here run for every source type, after the type branch has set up
                // its list or table.
                LoadFieldDropDowns();
                // Selects the saved user-filter column; its panel is shown only for SharePoint
                // lists.
                Utilities.SelectDropDownItem(ddlListColumnUserFilter, GetDataSourceParam(setting, "SPListColumnUserFilter"));

                // Binding a null source empties the coloring repeater before the saved choice
                // colours are loaded.
                repEventColoring.DataSource = null;
                repEventColoring.DataBind();

                Utilities.SelectDropDownItem(ddPrimaryKey, GetDataSourceParam(setting, "SqlPKField"));
                Utilities.SelectDropDownItem(ddDisplayField, GetDataSourceParam(setting, "ListDisplayField"));
                Utilities.SelectDropDownItem(ddPercent, GetDataSourceParam(setting, "PercentField"));
                txtPercentHeight.Text = GetDataSourceParam(setting, "PercentFieldHeight");
                Utilities.SelectDropDownItem(ddEventColoringField, GetDataSourceParam(setting, "EventColoringField"));
                LoadEventColoringValues(GetDataSourceParam(setting, "ChoiceColor"));

                // Tooltip fields are stored separated by semicolons. The first one goes to the
                // single-field tooltip drop-down, and each one is moved from the available list to
                // the selected list in stored order. For "Title;Location", the drop-down selects
                // Title and the selected list gets Title then Location.
                var toolTipFields = GetDataSourceParam(setting, "ListToolTipField").Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                var selected = false;

                foreach (var t in toolTipFields)
                {
                    if (!selected)
                    {
                        Utilities.SelectDropDownItem(ddToolTipField, t);
                        selected = true;
                    }

                    // Names not in the available list are skipped. A repeated name is skipped
                    // because its first occurrence already removed it.
                    var item = lstMouseOverField.Items.FindByValue(t);
                    if (item != null)
                    {
                        lstMouseOverSelectedField.Items.Add(new ListItem(item.Text, item.Value));
                        lstMouseOverField.Items.Remove(item);
                    }
                }
                // Visible only for SharePoint lists, because the panel is reset to hidden above
                // and only that branch shows it. Saved new-form columns move from the available
                // list to the selected list, and unknown or repeated names are skipped.
                if (pnNewFormFields.Visible)
                {
                    var newFormFields = GetDataSourceParam(setting, "NewFormFields").Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var t in newFormFields)
                    {
                        var item = lbNewFormAvailableColumns.Items.FindByValue(t);
                        if (item != null)
                        {
                            lbNewFormSelectedColumns.Items.Add(new ListItem(item.Text, item.Value));
                            lbNewFormAvailableColumns.Items.Remove(item);
                        }
                    }
                }

                // The standard licence gets the standard tooltip section and all others the pro
                // section; exactly one of the two is shown.
                if (LicensingHelper.IsStandardLicense())
                {
                    divTooltipStd.Visible = true;
                    divTooltipPro.Visible = false;
                }
                else
                {
                    divTooltipStd.Visible = false;
                    divTooltipPro.Visible = true;
                }

                // Start and end fields are selected again after the field drop-downs are loaded
                // above, so the saved choices are matched against the final items.
                Utilities.SelectDropDownItem(ddStartField, GetDataSourceParam(setting, "ListStartDateField"));
                Utilities.SelectDropDownItem(ddEndField, GetDataSourceParam(setting, "ListEndDateField"));

                // Stored colours are converted by ParseRgbToArgb before the colour pickers are
                // set.
                var background = Utilities.ParseRgbToArgb(GetDataSourceParam(setting, "CalendarColor"));
                selectColorBackground.SetColor(background);
                var percentColor = Utilities.ParseRgbToArgb(GetDataSourceParam(setting, "PercentFieldColor"));
                selectPercentColor.SetColor(percentColor);

                // The external primary key is selected again after the shared loading steps above.
                Utilities.SelectDropDownItem(ddlEDSPrimaryKey, GetDataSourceParam(setting, "ExternalPrimaryKey"));

                // Records which grid row's setting is now in the form. This is reached only when a
                // row matched.
                ViewState["CurrentSettingUid"] = uid;
            }
        }
        /// <summary>
        /// Item positions matter, because the licence checks below disable choices by index: 0
        /// SharePointList, 1 SQLList, 2 Xml, 3 Google, 4 External, 5 SPWebService, 6 Exchange, 7
        /// SalesForce. Adding or reordering items shifts which choice each index disables.
        /// </summary>
        private void BindDataSourceTypes()
        {
            rbDataSourceType.Items.Clear();
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_SPList"), "SharePointList"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_SQLList"), "SQLList"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_Xml"), "Xml"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_Google"), "Google"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_External"), "External"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_SPWS"), "SPWebService"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_Exchange"), "Exchange"));
            rbDataSourceType.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_SalesForceCalendar"), "SalesForce"));

            // The private-event option list must already hold at least three items; only their
            // texts are localized here.
            rblExProcessingPrivateEvents.Items[0].Text = Utilities.GetLocalizedString("DataToolPart_DoNotShowPrivateEvents");
            rblExProcessingPrivateEvents.Items[1].Text = Utilities.GetLocalizedString("DataToolPart_ShowPrivateEventsAsEmptyRectangles");
            rblExProcessingPrivateEvents.Items[2].Text = Utilities.GetLocalizedString("DataToolPart_ShowPrivateEvents");

            // Under a standard licence every type except the SharePoint list and Exchange is
            // disabled, and the next check then disables Exchange too. A standard licence is left
            // with SharePoint lists only.
            if (LicensingHelper.IsStandardLicense())
            {
                rbDataSourceType.Items[1].Enabled = false;
                rbDataSourceType.Items[2].Enabled = false;
                rbDataSourceType.Items[3].Enabled = false;
                rbDataSourceType.Items[4].Enabled = false;
                rbDataSourceType.Items[5].Enabled = false;
                rbDataSourceType.Items[7].Enabled = false;
            }

            // Exchange is disabled for both standard and pro licences, so a pro licence gets every
            // type except Exchange.
            if (LicensingHelper.IsStandardLicense() || LicensingHelper.IsProLicense())
            {
                rbDataSourceType.Items[6].Enabled = false;
            }
        }

        /// <summary>
        /// SiteCollections builds a fresh table on each call, and only the table from the third
        /// call is bound. Its out flag decides which control is shown: drop-down when true,
        /// free-text box when false.
        /// </summary>
        private void BindSiteCollectionDropDown()
        {
            var showRootCollection = true;
            if (SiteCollections(out showRootCollection) == null)
            {
                Logger.LogError("VACC BindSiteCollections table is null.");
            }
            if (SiteCollections(out showRootCollection).DefaultView == null)
            {
                Logger.LogError("VACC BindSiteCollections table default view is null.");
            }
            ddlSelectSiteCollection.DataSource = SiteCollections(out showRootCollection).DefaultView;
            ddlSelectSiteCollection.DataBind();

            if (!showRootCollection)
            {
                ddlSelectSiteCollection.Visible = false;
                pnSiteCollectionTextBox.Visible = true;
            }
            else
            {
                ddlSelectSiteCollection.Visible = true;
                pnSiteCollectionTextBox.Visible = false;
            }
        }

        /// <summary>
        /// Returns a two-column table (ID, Name) holding one row: the current site collection's URL
        /// as ID, with the localized "current" label as Name. The out flag is always set to true.
        /// </summary>
        public DataTable SiteCollections(out bool forDropDown)
        {
            bool _forDropDown = true;
            var rootTable = new DataTable();
            rootTable.Columns.Add(new DataColumn("ID", typeof(string)));
            rootTable.Columns.Add(new DataColumn("Name", typeof(string)));

            _forDropDown = forDropDown = true;

            // Access-denied handling is switched off for the lookups and the previous value is
            // restored before returning.
            bool oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            var _mainUrl = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
            try
            {
                // A failure while adding the current-site row is logged, and the table is returned
                // without that row.
                var row = rootTable.NewRow();

                row["ID"] = _mainUrl;
                row["Name"] = Utilities.GetLocalizedString("DataToolPart_Current");

                rootTable.Rows.Add(row);

                rootTable.AcceptChanges();

            }
            catch (Exception ex)
            {

                Logger.LogError("VACC Site collections current: " + ex.ToString());

            }

            try
            {

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                });

            }
            catch (Exception ex)
            {

                // Failures in the elevated block are logged together with the assembly file
                // version.
                Logger.LogError(string.Format("VACC Site collections {0}: {1}", Utilities.GetAssemblyFileVersion(), ex.ToString()));

            }
            SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;

            // The out parameter is assigned again from the local copy, which was set only to true.
            forDropDown = _forDropDown;
            return rootTable;
        }
        #endregion
    }
}
