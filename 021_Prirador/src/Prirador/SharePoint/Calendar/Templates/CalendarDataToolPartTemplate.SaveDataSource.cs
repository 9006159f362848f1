/*
 * Turns the data-source form of a calendar tool part into a stored setting row in the
 * "SourceGridTable" DataTable kept in ViewState. ViewState["CurrentSettingUid"] picks the branch:
 * the string form of Guid.Empty creates a new DataSourceSetting and row, and any other value edits
 * the row whose ID matches. Each branch fills in the name and flags, then a set of string params
 * chosen by the data-source type radio list, then params shared by all types. It then serializes
 * the setting into the row's Settings column and derives ColorCode from CalendarColor. All changes
 * go into a copy of the table, which replaces the ViewState entry only at the end, followed by
 * clearing the current uid and rebinding the grid; the early returns leave both ViewState entries
 * as they were.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Data;
using System.Drawing;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Security.AccessControl;
using Microsoft.SharePoint.Utilities;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Calendar.v3;

using Microsoft.Exchange.WebServices.Data;
using System.Xml.Linq;
using System.Linq;
using System.Security.Principal;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.Calendar.Templates
{
	public partial class CalendarDataToolPartTemplate : CalendarToolPartTemplateBase
	{
        /// <summary>
        /// Handler for the save action; it takes no arguments and reads everything from controls
        /// and ViewState. It returns without saving when no setting is open, when page validation
        /// fails, or in the External branches on a missing primary key or an exception. Otherwise
        /// it ends by storing the table and calling BindSourceGrid.
        /// </summary>
        private void btnSaveDataSource_Click()
        {
            // Only the SharePointList edit branch uses this checker. It receives the site URL and
            // the popup checkbox value, CheckFormsPages runs elevated, and the HasNoFormsPages
            // value left afterwards becomes the stored ShowDEFormsInPopup.
            FormsPagesChecker formsPagesChecker = new FormsPagesChecker();
            formsPagesChecker.Template = this;
            // Shared serializer used by both Exchange branches to turn the value-to-color
            // dictionary into JSON.
            JavaScriptSerializer objSerializer = new JavaScriptSerializer();

            // A null uid means no data source is being edited or created, so the click is ignored
            // before any validation runs.
            if (ViewState["CurrentSettingUid"] == null)
                return;

			// Runs the page validators; if any fails, the method returns and the form stays open
			// with its current uid.
			Page.Validate();
            if (!Page.IsValid)
                return;

            // Works on a copy so the DataTable held in ViewState is not modified until the copy is
            // assigned back at the end; an early return therefore leaves the stored table
            // unchanged.
            DataTable dt = ((DataTable)ViewState["SourceGridTable"]).Copy();

            string currentSettingUid = ViewState["CurrentSettingUid"].ToString();

            // Guid.Empty's string form marks a new source; any other value is taken as the ID of
            // an existing row.
            if (currentSettingUid != Guid.Empty.ToString())
            {
                // Finds the row with a DataTable filter expression built from the uid. When no row
                // matches, nothing is edited, but the method still falls through to write the
                // unchanged copy back, clear the uid and rebind the grid.
                DataRow[] rows = dt.Select("ID='" + ViewState["CurrentSettingUid"] + "'");
                //edit setting
                if (rows.Length > 0)
                {
                    // Starts from the setting deserialized from the row's Settings column rather
                    // than a new object. ID and DataSourceParams are not assigned in this branch,
                    // so they are whatever that deserialization produced.
                    DataSourceSetting dataSourceSetting = DataSourceSetting.Deserialize(Convert.ToString(rows[0]["Settings"]));

                    // Name and the two flags below are taken from the form on every save;
                    // IsReadOnly may still be forced on further down for an Exchange public
                    // folder.
                    dataSourceSetting.Name = txtSourceName.Text;
                    // Weight is read back from the row's Weight column, so editing never changes a
                    // source's position; only the create branch assigns a new weight.
                    dataSourceSetting.Weight = Convert.ToInt32(rows[0]["Weight"]);
                    dataSourceSetting.IsReadOnly = ReadOnlyCheckBox.Checked;
                    dataSourceSetting.DiableOpenDeleteFromTooltip = cbDisableOpenDeleteFromTooltip.Checked;
                    // The icon URL key is written in both cases: the trimmed text, or an empty
                    // string when the box is blank or only whitespace.
                    if (!string.IsNullOrEmpty(tbDatasourceIconUrl.Text.Trim()))
                        SetDataSourceParam(dataSourceSetting, "DatasourceIconUrl", tbDatasourceIconUrl.Text.Trim());
                    else
                        SetDataSourceParam(dataSourceSetting, "DatasourceIconUrl", string.Empty);

                    // Enum.Parse accepts a member name or a numeric string and throws
                    // ArgumentException for anything else, which is not caught here. The same raw
                    // radio value is later stored in the row's Type column.
                    switch ((DataSourceListType) Enum.Parse(typeof(DataSourceListType), rbDataSourceType.SelectedValue))
                    {
                        case DataSourceListType.SharePointList:
                            dataSourceSetting.DataSourceType = DataSourceListType.SharePointList.ToString();

                            // When the site collection text box panel is hidden, the dropdown
                            // value is used; otherwise the trimmed typed text is used. This one
                            // value feeds the checker, the SPSiteCollectionId param and the web id
                            // lookup.
                            var targetSiteCollection = !pnSiteCollectionTextBox.Visible
                                                           ? ddlSelectSiteCollection.SelectedValue
                                                           : tbSiteCollection.Text.Trim();
                            // Set here, before the elevated forms-pages check further down.
                            formsPagesChecker.SiteUrl = targetSiteCollection;

                            SetDataSourceParam(dataSourceSetting, "SPSiteCollectionId", targetSiteCollection);
                            // When the site picker is hidden, the web id is looked up from the
                            // resolved site collection, which may come from the dropdown.
                            SetDataSourceParam(dataSourceSetting, "SPWebId",
                                                        pnSelectSite.Visible
                                                            ? ddSelectSite.SelectedValue
                                                            : GetWebId(targetSiteCollection));
                            // The list name comes from the selected item's text and the list id
                            // from its value, so both describe the same dropdown entry.
                            SetDataSourceParam(dataSourceSetting, "SPListName", ddSelectList.SelectedItem.Text);
                            SetDataSourceParam(dataSourceSetting, "SPListId", ddSelectList.SelectedValue);
                            // fBuilder.Save() runs before the filter params are set. The CAML
                            // stored a few lines down is read from fBuilder.Provider, cast to
                            // CamlFilterExpressionProvider.
                            fBuilder.Save();
                            // Filter type "1" with view value "0" is stored as "0". Example: radio
                            // "1" and view "0" give FilterType "0" and SPListViewId "0". Radio "1"
                            // with any other view value keeps FilterType "1" and stores that view
                            // value. Any other radio value is stored as is.
                            if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
                                SetDataSourceParam(dataSourceSetting, "FilterType", "0");
                            else
                                SetDataSourceParam(dataSourceSetting, "FilterType", rbFiltersType.SelectedValue);

                            // Reads back the value just stored rather than the radio, so the
                            // downgrade to "0" above also decides the view id.
                            if (GetDataSourceParam(dataSourceSetting, "FilterType") == "1")
                                SetDataSourceParam(dataSourceSetting, "SPListViewId", ddSelectView.SelectedValue);
                            else
                                SetDataSourceParam(dataSourceSetting, "SPListViewId", "0");

                            // Only FilterType "2" stores CAML; every other value writes an empty
                            // string. The cast requires the provider to be a
                            // CamlFilterExpressionProvider, otherwise InvalidCastException is
                            // thrown.
                            if (GetDataSourceParam(dataSourceSetting, "FilterType") == "2")
                                SetDataSourceParam(dataSourceSetting, "FilterCAML",
                                                            ((CamlFilterExpressionProvider) fBuilder.Provider).CamlSource);
                            else
                                SetDataSourceParam(dataSourceSetting, "FilterCAML", string.Empty);
                            SetDataSourceParam(dataSourceSetting, "EventColoringField", ddEventColoringField.SelectedValue);
                            string serializeString = string.Empty;
                            // The color mapping is built only when a coloring field is chosen;
                            // with no field, ChoiceColor is stored as an empty string.
                            if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
                            {
                                var eventColoringSetting = new EventColoringSetting();
                                eventColoringSetting.EventColoringParams = new Dictionary<string, string>();
                                // Adds one entry per repeater row, keyed by the row's hidden id
                                // and holding the picker's hex color. Rows missing either control
                                // are skipped, and two rows with the same hidden value make
                                // Dictionary.Add throw ArgumentException.
                                foreach (RepeaterItem it in repEventColoring.Items)
                                {
                                    HiddenField hfId = it.FindControl("hfId") as HiddenField;
                                    SmallColorPicker colorControl = it.FindControl("smallColor") as SmallColorPicker;
                                    if (hfId != null && colorControl != null)
                                    {
                                        eventColoringSetting.EventColoringParams.Add(hfId.Value, colorControl.HexValue);
                                    }
                                }
                                serializeString = eventColoringSetting.Serialize();
                            }
                            SetDataSourceParam(dataSourceSetting, "ChoiceColor", serializeString);

                            // The attachment and audience-targeting params are written only when
                            // the licence is not standard. Under the standard licence these four
                            // keys are left as they already were in dataSourceSetting.
                            if (!LicensingHelper.IsStandardLicense())
                            {
                                SetDataSourceParam(dataSourceSetting, "ShowAttachments",
                                                            cbShowAttachments.Checked.ToString());
                                SetDataSourceParam(dataSourceSetting, "ShowAttachmentsOnlyPictures",
                                                            cbShowOnlyPictures.Checked.ToString());
                                SetDataSourceParam(dataSourceSetting, "ShowAttachmentsAllowPreview",
                                                            cbShowPicturePreview.Checked.ToString());
                                SetDataSourceParam(dataSourceSetting, "AudienceTargeting",
                                                            cbAudienceTargeting.Checked.ToString());
                            }

                            // The column user filter is stored as the dropdown value, and the two
                            // flags as bool.ToString() text.
                            SetDataSourceParam(dataSourceSetting, "SPListColumnUserFilter", ddlListColumnUserFilter.SelectedValue);
                            SetDataSourceParam(dataSourceSetting, "DisableTooltip", cbDisableTooltip.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "HideEDLink", cbHideEDLink.Checked.ToString());
                            // The checkbox value is handed to the checker as the starting
                            // HasNoFormsPages. What the checker leaves there, not the checkbox
                            // itself, is stored as ShowDEFormsInPopup below.
                            formsPagesChecker.HasNoFormsPages = cbShowDEFormsInPopup.Checked;
                            // Saves SPSecurity.CatchAccessDeniedException and turns it off for the
                            // elevated call, so an access-denied error surfaces as an exception
                            // instead of through SharePoint's own handling. The saved value is put
                            // back right after the call.
                            var cae = SPSecurity.CatchAccessDeniedException;
                            SPSecurity.CatchAccessDeniedException = false;
                            // CheckFormsPages runs through SPSecurity.RunWithElevatedPrivileges
                            // under the application pool identity; the checker already carries the
                            // SiteUrl and Template set earlier in this method.
                            SPSecurity.RunWithElevatedPrivileges(formsPagesChecker.CheckFormsPages);

                            SPSecurity.CatchAccessDeniedException = cae;

                            SetDataSourceParam(dataSourceSetting, "ShowDEFormsInPopup", formsPagesChecker.HasNoFormsPages.ToString());
                            // The people editor's accounts are stored as one comma-separated
                            // string.
                            SetDataSourceParam(dataSourceSetting, "UsersGroupsReadOnly", peUsersGroupsReadOnly.CommaSeparatedAccounts);
                            break;

                        case DataSourceListType.SQLList:
                            // SQL settings are copied straight from the controls; the password
                            // comes from GetPassword, and only the ORDER BY text is trimmed.
                            dataSourceSetting.DataSourceType = DataSourceListType.SQLList.ToString();
                            SetDataSourceParam(dataSourceSetting, "SqlServerName", txtServerName.Text);
                            SetDataSourceParam(dataSourceSetting, "SqlWinAuth", cbUseTrustedConnection.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "SqlUserName", txtUserName.Text);
                            SetDataSourceParam(dataSourceSetting, "SqlUserPassword", GetPassword());
                            SetDataSourceParam(dataSourceSetting, "SqlDatabaseName", ddSqlDataBase.SelectedValue);
                            SetDataSourceParam(dataSourceSetting, "SqlTableName", ddSqlTable.SelectedValue);
                            SetDataSourceParam(dataSourceSetting, "SqlPKField", ddPrimaryKey.SelectedValue);
                            SetDataSourceParam(dataSourceSetting, "SqlOrderBy", tbOrderByClause.Text.Trim());
                            break;

                        case DataSourceListType.Exchange:
                            dataSourceSetting.DataSourceType = DataSourceListType.Exchange.ToString();
                            SetDataSourceParam(dataSourceSetting, "ExchangeServerUrl", ExchangeUrl.Text);
                            SetDataSourceParam(dataSourceSetting, "ExchangeWinAuth", ExchangeTrustedConnection.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "ExchangeUserName", ExchangeUserName.Text);
                            SetDataSourceParam(dataSourceSetting, "ExchangeMailbox", ExchangeUserMailbox.SelectedValue);
                            // On edit, the password key is written only when GetExchangePassword
                            // returns a non-empty value, so an empty result keeps whatever
                            // dataSourceSetting already held. The create branch writes it
                            // unconditionally.
                            string exchangePasswordValue = GetExchangePassword();

                            if (!string.IsNullOrEmpty(exchangePasswordValue))
                            {
                                SetDataSourceParam(dataSourceSetting, "ExchangeUserPassword", exchangePasswordValue);
                            }
                            // The remaining Exchange options are stored as selected values and
                            // "True"/"False" strings. The public folder path is trimmed before it
                            // is stored and before the read-only check.
                            SetDataSourceParam(dataSourceSetting, "ExchangeVersion", ExchangeVersionList.SelectedValue);
                            SetDataSourceParam(dataSourceSetting, "ExchangeAllowAccept", cbEnableAppointmentAccept.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "ExchangeHideCanceledEvents", cbHideCancelledEvents.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "ExchangeShowAttachmentUrls", cbExchangeDisplayAttachmentUrls.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "ExchangePrivateEventsProcessing", rblExProcessingPrivateEvents.SelectedValue.ToString());
                            SetDataSourceParam(dataSourceSetting, "ExchangePublicFolderPath", tbExchangePublicFolderPath.Text.Trim());

                            // A non-empty public folder path forces IsReadOnly to true, overriding
                            // the read-only checkbox applied earlier; this override is made only
                            // in the edit branch.
                            if (!string.IsNullOrEmpty(tbExchangePublicFolderPath.Text.Trim()))
                            {
                                dataSourceSetting.IsReadOnly = true;
                            }

                            SetDataSourceParam(dataSourceSetting, "ExchangeColorCodingField", ddExchangeColoringField.SelectedValue);
                            // Builds a FieldValue-to-color map from the visible rows of
                            // ExchangeFieldColors, keeping the first color seen for each value.
                            // Example: rows (A, red, visible), (A, blue, visible) and (B, green,
                            // hidden) serialize to {"A":"red"}. Visible must hold a boxed bool
                            // because of the cast. When ExchangeFieldColors is null, the
                            // ExchangeColorCodingValues key is not written at all.
                            Dictionary<string, string> valueColorDictionary = new Dictionary<string, string>();
                            if (ExchangeFieldColors != null)
                            {
                                foreach (DataRow row in ExchangeFieldColors.Rows)
                                {
                                    if ((bool)(row["Visible"]) && !valueColorDictionary.ContainsKey(row["FieldValue"].ToString()))
                                        valueColorDictionary.Add(row["FieldValue"].ToString(), row["ValueColor"].ToString());
                                }
                                SetDataSourceParam(dataSourceSetting, "ExchangeColorCodingValues", objSerializer.Serialize(valueColorDictionary));
                            }
                            SetDataSourceParam(dataSourceSetting, "ExUsersGroupsReadOnly",
                                                        peExReadOnlyForUsersGroups.CommaSeparatedAccounts);
                            break;

                        case DataSourceListType.Xml:
                            dataSourceSetting.DataSourceType = DataSourceListType.Xml.ToString();
                            SetDataSourceParam(dataSourceSetting, "XmlFilePath", tbXmlFilePath.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "XmlItemsPath", tbItemsPath.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "XmlTitlePath", tbTitlePath.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "XmlStartDatePath", tbStartDatePath.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "XmlEndDatePath", tbEndDatePath.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "XmlIsAllDayPath", tbIsAllDayPath.Text.Trim());
                            // The tooltip paths box holds one path per line. The whole text is
                            // trimmed, split on CRLF with empty lines dropped, and stored as a
                            // JSON array. Example: "a/b\r\n\r\nc" becomes ["a/b","c"].
                            string[] xmlTooltipsPath = tbTooltipsPath.Text.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                            var jsSerializer = new JavaScriptSerializer();
                            SetDataSourceParam(dataSourceSetting, "XmlTooltipsPath", jsSerializer.Serialize(xmlTooltipsPath));
                            // Lower-cased, so this key holds "true"/"false", while the other
                            // boolean params hold bool.ToString() output "True"/"False".
                            SetDataSourceParam(dataSourceSetting, "XmlShowTooltipFieldNames", cbShowTooltipsFieldName.Checked.ToString().ToLower());
                            SetDataSourceParam(dataSourceSetting, "XmlNamespaces", tbXmlNamespaces.Text.Trim());
                            break;

                        case DataSourceListType.Google:
                            dataSourceSetting.DataSourceType = DataSourceListType.Google.ToString();
                            SetDataSourceParam(dataSourceSetting, "GoogleUserName", tbGoogleUserName.Text.Trim());
                            // The dropdown value "-1" is stored as an empty string; any other
                            // value is stored unchanged.
                            SetDataSourceParam(dataSourceSetting, "GoogleSelectedCalendar",
                                                        ddlGoogleAvailableCalendars.SelectedValue != "-1"
                                                            ? ddlGoogleAvailableCalendars.SelectedValue
                                                            : "");
                            // Both tokens are stored as trimmed text from the form; nothing is
                            // requested or checked here.
                            SetDataSourceParam(dataSourceSetting, "GoogleAccessToken", tbGoogleAccessToken.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "GoogleRefreshToken", tbGoogleRefreshToken.Text.Trim());
                            break;

                        case DataSourceListType.SalesForce:
                            dataSourceSetting.DataSourceType = DataSourceListType.SalesForce.ToString();
                            // SalesForce settings are four trimmed text values; nothing is
                            // validated or fetched here.
                            SetDataSourceParam(dataSourceSetting, "SalesForceUserName", tbSalesForceUserName.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "SalesForceInstanceUrl", tbSalesForceInstanceUrl.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "SalesForceAccessToken", tbSalesForceAccessToken.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "SalesForceRefreshToken", tbSalesForceRefreshToken.Text.Trim());
                            break;

                        case DataSourceListType.External:
                            dataSourceSetting.DataSourceType = DataSourceListType.External.ToString();

                            try
                            {
                                // The entity picker is validated on its own. If it is invalid, no
                                // External params are written, but the break lets the save
                                // continue. If it is valid and no primary key is chosen, a red
                                // localized message is shown and the method returns without
                                // saving, keeping the form open.
                                epEDSPicker.Validate();
                                if (epEDSPicker.IsValid)
                                {
                                    if (string.IsNullOrEmpty(ddlEDSPrimaryKey.SelectedValue))
                                    {
                                        lbEDSTestMessage.ForeColor = Color.Red;
                                        lbEDSTestMessage.Visible = true;
                                        lbEDSTestMessage.Text = Utilities.GetLocalizedString("DataToolPart_PrimaryKeyNotSelected");
                                        return;
                                    }

                                    // Name and namespace of the picked entity come from the
                                    // picker's PickedValue.Second.
                                    SetDataSourceParam(dataSourceSetting, "ExternalName", epEDSPicker.PickedValue.Second.Name);
                                    SetDataSourceParam(dataSourceSetting, "ExternalNamespace", epEDSPicker.PickedValue.Second.Namespace);
                                    SetDataSourceParam(dataSourceSetting, "ExternalPrimaryKey", ddlEDSPrimaryKey.SelectedValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception in this block is logged and the method returns, so
                                // nothing is saved and the current uid stays set.
                                Logger.LogError(ex.ToString());
                                return;
                            }

                            break;

                        case DataSourceListType.SPWebService:
                            dataSourceSetting.DataSourceType = DataSourceListType.SPWebService.ToString();
                            // The web service source stores its own site URL, login and the
                            // password from GetSPWSPassword, with the list taken from ddlSPWSList
                            // rather than ddSelectList.
                            SetDataSourceParam(dataSourceSetting, "SPWSSiteUrl", tbSPWSSiteCollectionUrl.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "SPWSTrustedConnection", cbSPWSAuthenticateAsCurrentUser.Checked.ToString());
                            SetDataSourceParam(dataSourceSetting, "SPWSLogin", tbSPWSLogin.Text.Trim());
                            SetDataSourceParam(dataSourceSetting, "SPWSPassword", GetSPWSPassword());
                            SetDataSourceParam(dataSourceSetting, "SPListName", ddlSPWSList.SelectedItem.Text);
                            SetDataSourceParam(dataSourceSetting, "SPListId", ddlSPWSList.SelectedValue);


                            // Uses the same filter radio and view dropdown as the SharePointList
                            // branch, with the same downgrade of "1" to "0" when view "0" is
                            // selected; no CAML key is written for this type.
                            if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
                                SetDataSourceParam(dataSourceSetting, "FilterType", "0");
                            else
                                SetDataSourceParam(dataSourceSetting, "FilterType", rbFiltersType.SelectedValue);

                            if (GetDataSourceParam(dataSourceSetting, "FilterType") == "1")
                                SetDataSourceParam(dataSourceSetting, "SPListViewId", ddSelectView.SelectedValue);
                            else
                                SetDataSourceParam(dataSourceSetting, "SPListViewId", "0");
                            // Event coloring is built as for SharePointList, from the same
                            // dropdown and repeater.
                            SetDataSourceParam(dataSourceSetting, "EventColoringField", ddEventColoringField.SelectedValue);
                            string serializeStr = string.Empty;
                            if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
                            {
                                var eventColoringSetting = new EventColoringSetting();
                                eventColoringSetting.EventColoringParams = new Dictionary<string, string>();
                                foreach (RepeaterItem it in repEventColoring.Items)
                                {
                                    HiddenField hfId = it.FindControl("hfId") as HiddenField;
                                    SmallColorPicker colorControl = it.FindControl("smallColor") as SmallColorPicker;
                                    if (hfId != null && colorControl != null)
                                    {
                                        eventColoringSetting.EventColoringParams.Add(hfId.Value, colorControl.HexValue);
                                    }
                                }
                                serializeStr = eventColoringSetting.Serialize();
                            }
                            SetDataSourceParam(dataSourceSetting, "ChoiceColor", serializeStr);

                            // Tooltip disabling and popup forms are always stored as "False" for
                            // this type, whatever the checkboxes say.
                            SetDataSourceParam(dataSourceSetting, "DisableTooltip", false.ToString());
                            SetDataSourceParam(dataSourceSetting, "ShowDEFormsInPopup", false.ToString());
                            // The authentication type dropdown value is stored only for this type.
                            SetDataSourceParam(dataSourceSetting, "SPWSAuthenticationType", ddlSPWSAuthenticationType.SelectedValue);
                            break;
                    }

                    // From here on, the params are written for every data-source type, after the
                    // type-specific switch.
                    SetDataSourceParam(dataSourceSetting, "ListDisplayField", ddDisplayField.SelectedValue);
                    SetDataSourceParam(dataSourceSetting, "PercentField", ddPercent.SelectedValue);
                    // The percent bar height is stored as typed, untrimmed; its color is the
                    // picker's CSS value.
                    SetDataSourceParam(dataSourceSetting, "PercentFieldHeight", txtPercentHeight.Text);
                    SetDataSourceParam(dataSourceSetting, "PercentFieldColor", selectPercentColor.GetColorCssValue());
                    // Under the standard licence, one tooltip field comes from a dropdown.
                    // Otherwise every value in the mouse-over list is joined with ";". Example:
                    // values Title and Location give "Title;Location", and an empty list gives an
                    // empty string.
                    if (LicensingHelper.IsStandardLicense())
                    {
                        SetDataSourceParam(dataSourceSetting, "ListToolTipField", ddToolTipField.SelectedValue);
                    }
                    else
                    {
                        var mouseOverFields = new List<string>();
                        string mouseOverFieldsValue;
                        if (lstMouseOverSelectedField.Items.Count > 0)
                        {
                            for (int i = 0; i < lstMouseOverSelectedField.Items.Count; i++)
                            {
                                mouseOverFields.Add(lstMouseOverSelectedField.Items[i].Value);
                            }
                        }
                        mouseOverFieldsValue = string.Join(";", mouseOverFields.ToArray());

                        SetDataSourceParam(dataSourceSetting, "ListToolTipField", mouseOverFieldsValue);
                    }

                    // Collects the fields chosen for the new-item form, then drops the display,
                    // start and end fields. List.Remove removes only the first occurrence.
                    // Example: [Title, Start, Location, End], with those three set to Title, Start
                    // and End, stores "Location".
                    var newFormSelectedColumns = new List<string>();
                    if (lbNewFormSelectedColumns.Items.Count > 0)
                    {
                        for (int i = 0; i < lbNewFormSelectedColumns.Items.Count; i++)
                        {
                            newFormSelectedColumns.Add(lbNewFormSelectedColumns.Items[i].Value);
                        }

                        // exclude 'Display', 'StartDate' and 'EndDate' fields
                        if (newFormSelectedColumns.Contains(ddDisplayField.SelectedValue))
                            newFormSelectedColumns.Remove(ddDisplayField.SelectedValue);
                        if (newFormSelectedColumns.Contains(ddStartField.SelectedValue))
                            newFormSelectedColumns.Remove(ddStartField.SelectedValue);
                        if (newFormSelectedColumns.Contains(ddEndField.SelectedValue))
                            newFormSelectedColumns.Remove(ddEndField.SelectedValue);
                    }

                    // An empty selection, or one holding only the excluded fields, stores an empty
                    // string.
                    SetDataSourceParam(dataSourceSetting, "NewFormFields", String.Join(";", newFormSelectedColumns.ToArray()));

                    SetDataSourceParam(dataSourceSetting, "ListStartDateField", ddStartField.SelectedValue);
                    SetDataSourceParam(dataSourceSetting, "ListEndDateField", ddEndField.SelectedValue);
                    // CalendarColor holds the picker's CSS color value; ColorCode is derived from
                    // this stored param below.
                    SetDataSourceParam(dataSourceSetting, "CalendarColor", selectColorBackground.GetColorCssValue());
                    SetDataSourceParam(dataSourceSetting, "Enabled", cbShow.Checked.ToString());

                    // Only Name, Type, AllowShow, Settings and ColorCode are rewritten; ID, Weight
                    // and Visible keep their existing values. Type receives the raw radio value,
                    // not the enum name stored in DataSourceType.
                    rows[0]["Name"] = dataSourceSetting.Name;
                    rows[0]["Type"] = rbDataSourceType.SelectedValue;
                    rows[0]["AllowShow"] = cbShow.Checked;
                    rows[0]["Settings"] = dataSourceSetting.Serialize();
                    // The stored CSS color is parsed to an ARGB integer and then formatted by
                    // Utilities.ColorToHex for the grid's ColorCode column.
                    int calendarColor = Utilities.ParseRgbToArgb(GetDataSourceParam(dataSourceSetting, "CalendarColor"));
                    rows[0]["ColorCode"] = Utilities.ColorToHex(calendarColor);
                }
            }
            else
            {
                //create new settings
                DataSourceSetting dataSetting = new DataSourceSetting();
                // A new source gets a fresh Guid and a weight one above the current row count;
                // with three rows already in the table, the weight is 4.
                dataSetting.ID = Guid.NewGuid();
                dataSetting.Name = txtSourceName.Text;
                dataSetting.Weight = dt.Rows.Count + 1;
                dataSetting.IsReadOnly = ReadOnlyCheckBox.Checked;
                dataSetting.DiableOpenDeleteFromTooltip = cbDisableOpenDeleteFromTooltip.Checked;
                // Created before the first SetDataSourceParam call on this new object; in the edit
                // branch this dictionary comes from deserialization instead.
                dataSetting.DataSourceParams = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(tbDatasourceIconUrl.Text.Trim()))
                    SetDataSourceParam(dataSetting, "DatasourceIconUrl", tbDatasourceIconUrl.Text.Trim());
                else
                    SetDataSourceParam(dataSetting, "DatasourceIconUrl", string.Empty);

                // Same parsing as in the edit branch; the cases below follow it, with differences
                // noted at each.
                switch ((DataSourceListType) Enum.Parse(typeof (DataSourceListType), rbDataSourceType.SelectedValue))
                {
                    case DataSourceListType.SharePointList:
                        dataSetting.DataSourceType = DataSourceListType.SharePointList.ToString();

                        // Same site collection choice as on edit. ShowDEFormsInPopup is stored
                        // further down straight from its checkbox, without the elevated
                        // forms-pages check.
                        var targetSiteCollection = !pnSiteCollectionTextBox.Visible
                                                       ? ddlSelectSiteCollection.SelectedValue
                                                       : tbSiteCollection.Text.Trim();

                        SetDataSourceParam(dataSetting, "SPSiteCollectionId", targetSiteCollection);
                        // As on the edit path, the web id lookup uses the resolved site
                        // collection, which may come from the dropdown.
                        SetDataSourceParam(dataSetting, "SPWebId", pnSelectSite.Visible ? ddSelectSite.SelectedValue : GetWebId(targetSiteCollection));
                        SetDataSourceParam(dataSetting, "SPListName", ddSelectList.SelectedItem.Text);
                        SetDataSourceParam(dataSetting, "SPListId", ddSelectList.SelectedValue);

                        // Same FilterType rule as on edit: radio "1" with view "0" stores "0", and
                        // only a stored "1" keeps the selected view id.
                        if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
                            SetDataSourceParam(dataSetting, "FilterType", "0");
                        else
                            SetDataSourceParam(dataSetting, "FilterType", rbFiltersType.SelectedValue);

                        if (GetDataSourceParam(dataSetting, "FilterType") == "1")
                            SetDataSourceParam(dataSetting, "SPListViewId", ddSelectView.SelectedValue);
                        else
                            SetDataSourceParam(dataSetting, "SPListViewId", "0");
                        SetDataSourceParam(dataSetting, "EventColoringField", ddEventColoringField.SelectedValue);
                        string serializeString = string.Empty;
                        // The ChoiceColor mapping is built from the repeater as on edit, and an
                        // empty coloring field gives an empty string.
                        if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
                        {
                            var eventColoringSetting = new EventColoringSetting();
                            eventColoringSetting.EventColoringParams = new Dictionary<string, string>();
                            foreach (RepeaterItem it in repEventColoring.Items)
                            {
                                HiddenField hfId = it.FindControl("hfId") as HiddenField;
                                SmallColorPicker colorControl = it.FindControl("smallColor") as SmallColorPicker;
                                if (hfId != null && colorControl != null)
                                {
                                    eventColoringSetting.EventColoringParams.Add(hfId.Value, colorControl.HexValue);
                                }
                            }
                            serializeString = eventColoringSetting.Serialize();
                        }
                        // Same user filter key as on edit, written here before ChoiceColor.
                        SetDataSourceParam(dataSetting, "SPListColumnUserFilter", ddlListColumnUserFilter.SelectedValue);
                        SetDataSourceParam(dataSetting, "ChoiceColor", serializeString);

                        // Same licence gating as on edit; under the standard licence these four
                        // keys are simply not added to the new dictionary.
                        if (!LicensingHelper.IsStandardLicense())
                        {
                            SetDataSourceParam(dataSetting, "ShowAttachments", cbShowAttachments.Checked.ToString());
                            SetDataSourceParam(dataSetting, "ShowAttachmentsOnlyPictures", cbShowOnlyPictures.Checked.ToString());
                            SetDataSourceParam(dataSetting, "ShowAttachmentsAllowPreview", cbShowPicturePreview.Checked.ToString());
                            SetDataSourceParam(dataSetting, "AudienceTargeting", cbAudienceTargeting.Checked.ToString());
                        }

                        SetDataSourceParam(dataSetting, "DisableTooltip", cbDisableTooltip.Checked.ToString());
                        // Stored straight from the checkbox as "True" or "False".
                        SetDataSourceParam(dataSetting, "ShowDEFormsInPopup", cbShowDEFormsInPopup.Checked.ToString());
                        SetDataSourceParam(dataSetting, "HideEDLink", cbHideEDLink.Checked.ToString());
                        SetDataSourceParam(dataSetting, "UsersGroupsReadOnly", peUsersGroupsReadOnly.CommaSeparatedAccounts);
                        break;

                    case DataSourceListType.SQLList:
                        dataSetting.DataSourceType = DataSourceListType.SQLList.ToString();
                        SetDataSourceParam(dataSetting, "SqlServerName", txtServerName.Text);
                        SetDataSourceParam(dataSetting, "SqlWinAuth", cbUseTrustedConnection.Checked.ToString());
                        SetDataSourceParam(dataSetting, "SqlUserName", txtUserName.Text);
                        SetDataSourceParam(dataSetting, "SqlUserPassword", GetPassword());
                        SetDataSourceParam(dataSetting, "SqlDatabaseName", ddSqlDataBase.SelectedValue);
                        SetDataSourceParam(dataSetting, "SqlTableName", ddSqlTable.SelectedValue);
                        SetDataSourceParam(dataSetting, "SqlPKField", ddPrimaryKey.SelectedValue);
                        SetDataSourceParam(dataSetting, "SqlOrderBy", tbOrderByClause.Text.Trim());
                        break;

                    case DataSourceListType.Exchange:
                        dataSetting.DataSourceType = DataSourceListType.Exchange.ToString();
                        SetDataSourceParam(dataSetting, "ExchangeServerUrl", ExchangeUrl.Text);
                        SetDataSourceParam(dataSetting, "ExchangeWinAuth", ExchangeTrustedConnection.Checked.ToString());
                        SetDataSourceParam(dataSetting, "ExchangeUserName", ExchangeUserName.Text);
                        // The create branch writes the Exchange password even when
                        // GetExchangePassword returns an empty value, and the public folder path
                        // does not change IsReadOnly here.
                        SetDataSourceParam(dataSetting, "ExchangeUserPassword", GetExchangePassword());
                        SetDataSourceParam(dataSetting, "ExchangeVersion", ExchangeVersionList.SelectedValue);
                        SetDataSourceParam(dataSetting, "ExchangeMailbox", ExchangeUserMailbox.SelectedValue);
                        SetDataSourceParam(dataSetting, "ExchangeAllowAccept", cbEnableAppointmentAccept.Checked.ToString());
                        SetDataSourceParam(dataSetting, "ExchangeHideCanceledEvents", cbHideCancelledEvents.Checked.ToString());
                        SetDataSourceParam(dataSetting, "ExchangeShowAttachmentUrls", cbExchangeDisplayAttachmentUrls.Checked.ToString());
                        SetDataSourceParam(dataSetting, "ExchangePublicFolderPath", tbExchangePublicFolderPath.Text.Trim());
                        SetDataSourceParam(dataSetting, "ExchangeColorCodingField", ddExchangeColoringField.SelectedValue);
                        // Same first-visible-wins color map as on edit; nothing is written when
                        // ExchangeFieldColors is null.
                        Dictionary<string, string> valueColorDictionary = new Dictionary<string, string>();
                        if (ExchangeFieldColors != null)
                        {
                            foreach (DataRow row in ExchangeFieldColors.Rows)
                            {
                                if ((bool)(row["Visible"]) && !valueColorDictionary.ContainsKey(row["FieldValue"].ToString()))
                                    valueColorDictionary.Add(row["FieldValue"].ToString(), row["ValueColor"].ToString());
                            }
                            SetDataSourceParam(dataSetting, "ExchangeColorCodingValues", objSerializer.Serialize(valueColorDictionary));
                        }
                        SetDataSourceParam(dataSetting, "ExUsersGroupsReadOnly",
                                                  peExReadOnlyForUsersGroups.CommaSeparatedAccounts);
                        break;

                    case DataSourceListType.Xml:
                        dataSetting.DataSourceType = DataSourceListType.Xml.ToString();
                        SetDataSourceParam(dataSetting, "XmlFilePath", tbXmlFilePath.Text.Trim());
                        SetDataSourceParam(dataSetting, "XmlItemsPath", tbItemsPath.Text.Trim());
                        SetDataSourceParam(dataSetting, "XmlTitlePath", tbTitlePath.Text.Trim());
                        SetDataSourceParam(dataSetting, "XmlStartDatePath", tbStartDatePath.Text.Trim());
                        SetDataSourceParam(dataSetting, "XmlEndDatePath", tbEndDatePath.Text.Trim());
                        SetDataSourceParam(dataSetting, "XmlIsAllDayPath", tbIsAllDayPath.Text.Trim());
                        // Same CRLF split and JSON array as on edit.
                        string[] xmlTooltipsPath = tbTooltipsPath.Text.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        var jsSerializer = new JavaScriptSerializer();
                        SetDataSourceParam(dataSetting, "XmlTooltipsPath", jsSerializer.Serialize(xmlTooltipsPath));
                        SetDataSourceParam(dataSetting, "XmlShowTooltipFieldNames", cbShowTooltipsFieldName.Checked.ToString().ToLower());
                        SetDataSourceParam(dataSetting, "XmlNamespaces", tbXmlNamespaces.Text.Trim());
                        break;

                    case DataSourceListType.Google:
                        dataSetting.DataSourceType = DataSourceListType.Google.ToString();
                        SetDataSourceParam(dataSetting, "GoogleUserName", tbGoogleUserName.Text.Trim());
                        // As on edit, the value "-1" becomes an empty string.
                        SetDataSourceParam(dataSetting, "GoogleSelectedCalendar",
                                                  ddlGoogleAvailableCalendars.SelectedValue != "-1"
                                                      ? ddlGoogleAvailableCalendars.SelectedValue
                                                      : "");
                        SetDataSourceParam(dataSetting, "GoogleAccessToken", tbGoogleAccessToken.Text.Trim());
                        SetDataSourceParam(dataSetting, "GoogleRefreshToken", tbGoogleRefreshToken.Text.Trim());
                        break;

                    case DataSourceListType.SalesForce:
                        dataSetting.DataSourceType = DataSourceListType.SalesForce.ToString();
                        SetDataSourceParam(dataSetting, "SalesForceUserName", tbSalesForceUserName.Text.Trim());
                        SetDataSourceParam(dataSetting, "SalesForceInstanceUrl", tbSalesForceInstanceUrl.Text.Trim());
                        SetDataSourceParam(dataSetting, "SalesForceAccessToken", tbSalesForceAccessToken.Text.Trim());
                        SetDataSourceParam(dataSetting, "SalesForceRefreshToken", tbSalesForceRefreshToken.Text.Trim());
                        break;

                    case DataSourceListType.External:
                        dataSetting.DataSourceType = DataSourceListType.External.ToString();

                        try
                        {
                            // Same picker handling as on edit: an invalid picker saves without
                            // External params, a missing primary key shows the red message and
                            // returns, and an exception is logged and returns.
                            epEDSPicker.Validate();
                            if (epEDSPicker.IsValid)
                            {
                                if (string.IsNullOrEmpty(ddlEDSPrimaryKey.SelectedValue))
                                {
                                    lbEDSTestMessage.ForeColor = Color.Red;
                                    lbEDSTestMessage.Visible = true;
                                    lbEDSTestMessage.Text = Utilities.GetLocalizedString("DataToolPart_PrimaryKeyNotSelected");
                                    return;
                                }

                                SetDataSourceParam(dataSetting, "ExternalName", epEDSPicker.PickedValue.Second.Name);
                                SetDataSourceParam(dataSetting, "ExternalNamespace", epEDSPicker.PickedValue.Second.Namespace);
                                SetDataSourceParam(dataSetting, "ExternalPrimaryKey", ddlEDSPrimaryKey.SelectedValue);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.ToString());
                            return;
                        }
                        break;

                    case DataSourceListType.SPWebService:
                        dataSetting.DataSourceType = DataSourceListType.SPWebService.ToString();
                        SetDataSourceParam(dataSetting, "SPWSSiteUrl", tbSPWSSiteCollectionUrl.Text.Trim());
                        SetDataSourceParam(dataSetting, "SPWSTrustedConnection", cbSPWSAuthenticateAsCurrentUser.Checked.ToString());
                        SetDataSourceParam(dataSetting, "SPWSLogin", tbSPWSLogin.Text.Trim());
                        SetDataSourceParam(dataSetting, "SPWSPassword", GetSPWSPassword());
                        SetDataSourceParam(dataSetting, "SPListName", ddlSPWSList.SelectedItem.Text);
                        SetDataSourceParam(dataSetting, "SPListId", ddlSPWSList.SelectedValue);


                        // Same filter and view rule as the edit branch for this type.
                        if (rbFiltersType.SelectedValue == "1" && ddSelectView.SelectedValue == "0")
                            SetDataSourceParam(dataSetting, "FilterType", "0");
                        else
                            SetDataSourceParam(dataSetting, "FilterType", rbFiltersType.SelectedValue);

                        if (GetDataSourceParam(dataSetting, "FilterType") == "1")
                            SetDataSourceParam(dataSetting, "SPListViewId", ddSelectView.SelectedValue);
                        else
                            SetDataSourceParam(dataSetting, "SPListViewId", "0");
                        SetDataSourceParam(dataSetting, "EventColoringField", ddEventColoringField.SelectedValue);
                        string serializeStr = string.Empty;
                        if (!string.IsNullOrEmpty(ddEventColoringField.SelectedValue))
                        {
                            var eventColoringSetting = new EventColoringSetting();
                            eventColoringSetting.EventColoringParams = new Dictionary<string, string>();
                            foreach (RepeaterItem it in repEventColoring.Items)
                            {
                                HiddenField hfId = it.FindControl("hfId") as HiddenField;
                                SmallColorPicker colorControl = it.FindControl("smallColor") as SmallColorPicker;
                                if (hfId != null && colorControl != null)
                                {
                                    eventColoringSetting.EventColoringParams.Add(hfId.Value, colorControl.HexValue);
                                }
                            }
                            serializeStr = eventColoringSetting.Serialize();
                        }
                        SetDataSourceParam(dataSetting, "ChoiceColor", serializeStr);

                        // Forced to "False" for this type, as on edit.
                        SetDataSourceParam(dataSetting, "DisableTooltip", false.ToString());
                        SetDataSourceParam(dataSetting, "ShowDEFormsInPopup", false.ToString());
                        SetDataSourceParam(dataSetting, "SPWSAuthenticationType", ddlSPWSAuthenticationType.SelectedValue);
                        break;
                }

                // Params shared by every type, written after the switch as on edit.
                SetDataSourceParam(dataSetting, "ListDisplayField", ddDisplayField.SelectedValue);
                SetDataSourceParam(dataSetting, "PercentField", ddPercent.SelectedValue);
                SetDataSourceParam(dataSetting, "PercentFieldHeight", txtPercentHeight.Text);
                SetDataSourceParam(dataSetting, "PercentFieldColor", selectPercentColor.GetColorCssValue());

                // Same licence rule for tooltip fields as on edit.
                if (LicensingHelper.IsStandardLicense())
                {
                    SetDataSourceParam(dataSetting, "ListToolTipField", ddToolTipField.SelectedValue);
                }
                else
                {

                    var mouseOverFields = new List<string>();
                    string mouseOverFieldsValue;
                    if (lstMouseOverSelectedField.Items.Count > 0)
                    {
                        for (int i = 0; i < lstMouseOverSelectedField.Items.Count; i++)
                        {
                            mouseOverFields.Add(lstMouseOverSelectedField.Items[i].Value);
                        }
                    }
                    mouseOverFieldsValue = string.Join(";", mouseOverFields.ToArray());

                    SetDataSourceParam(dataSetting, "ListToolTipField", mouseOverFieldsValue);
                }

                // Same new-form field filtering as on edit, storing a ";"-joined list.
                var newFormSelectedColumns = new List<string>();
                if (lbNewFormSelectedColumns.Items.Count > 0)
                {
                    for (int i = 0; i < lbNewFormSelectedColumns.Items.Count; i++)
                    {
                        newFormSelectedColumns.Add(lbNewFormSelectedColumns.Items[i].Value);
                    }

                    // exclude 'Display', 'StartDate' and 'EndDate' fields
                    if (newFormSelectedColumns.Contains(ddDisplayField.SelectedValue))
                        newFormSelectedColumns.Remove(ddDisplayField.SelectedValue);
                    if (newFormSelectedColumns.Contains(ddStartField.SelectedValue))
                        newFormSelectedColumns.Remove(ddStartField.SelectedValue);
                    if (newFormSelectedColumns.Contains(ddEndField.SelectedValue))
                        newFormSelectedColumns.Remove(ddEndField.SelectedValue);
                }

                SetDataSourceParam(dataSetting, "NewFormFields", String.Join(";", newFormSelectedColumns.ToArray()));

                SetDataSourceParam(dataSetting, "ListStartDateField", ddStartField.SelectedValue);
                SetDataSourceParam(dataSetting, "ListEndDateField", ddEndField.SelectedValue);
                SetDataSourceParam(dataSetting, "CalendarColor", selectColorBackground.GetColorCssValue());
                SetDataSourceParam(dataSetting, "Enabled", cbShow.Checked.ToString());

                // The new row fills every column itself, including ID as a string, Weight, and
                // Visible set to true; edits never touch Visible.
                DataRow dataRow = dt.NewRow();
                dataRow["ID"] = dataSetting.ID.ToString();
                dataRow["Name"] = dataSetting.Name;
                dataRow["Type"] = rbDataSourceType.SelectedValue;
                dataRow["Weight"] = dataSetting.Weight;
                dataRow["AllowShow"] = cbShow.Checked;
                dataRow["Visible"] = true;
                dataRow["Settings"] = dataSetting.Serialize();
                // ColorCode is derived from the stored CalendarColor exactly as on edit.
                int calendarColor = Utilities.ParseRgbToArgb(GetDataSourceParam(dataSetting, "CalendarColor"));
                dataRow["ColorCode"] = Utilities.ColorToHex(calendarColor);

                // The row is added only to the copy; it reaches ViewState through the assignment
                // below.
                dt.Rows.Add(dataRow);
            }

            // Replacing the ViewState entry publishes the edited copy. Clearing the uid closes the
            // form, so a repeated click returns at the first check, and BindSourceGrid runs last,
            // after both entries are updated.
            ViewState["SourceGridTable"] = dt;
            ViewState["CurrentSettingUid"] = null;

            BindSourceGrid();
		}
	}
}
