/*
 * Handles postback events of the calendar data tool part's settings form, showing and filling only
 * the controls that match the chosen data source. OnDataSourceTypeChanged first hides or resets
 * the source-specific panels and then turns on the ones for the selected DataSourceListType,
 * loading drop-downs in dependency order: site collection, site, list, view, fields. The site and
 * SQL handlers reload the downstream drop-downs, and the site handlers also clear the
 * event-coloring repeater so no stale values remain. SQL connection values are carried across
 * postbacks in ViewState, Exchange settings are gathered into a DataSourceSetting for a connection
 * check, and the remaining handlers move items between paired list boxes or reorder them.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.Exchange;

namespace Prirador.SharePoint.Calendar.Templates
{
    public partial class CalendarDataToolPartTemplate :CalendarToolPartTemplateBase
    {
		/// <summary>
		/// Runs whenever the data source radio list changes. The panels are first returned to their
		/// default state, so nothing from the previously chosen source stays visible, and the
		/// switch then only needs to turn on what its source uses. Audience targeting is also
		/// unchecked on each change.
		/// </summary>
		private void OnDataSourceTypeChanged(object sender, EventArgs e)
		{
			//SP List
			panSPListDataSource.Visible = false;
			//SQLList
			panSQLListDataSource.Visible = false;
            // SPWebService
            pnSPWSPanel.Visible = false;
			//Exchange
			ExchangeDataSourcePanel.Visible = false;

			//Attachments
			divAttachments.Visible = false;

			//AudienceTargeting
			divAudienceTargeting.Visible = false;
			cbAudienceTargeting.Checked = false;

			//Coloring
			divEventColoring.Visible = false;

            divExchangeColoring.Visible = false;

			divTaskPercent.Visible = false;

			panFilters.Visible = false;

            //columns
            pnListColumnUserFilter.Visible = false;
            DisplayFieldsPanel.Visible = true;

			//Tooltips
			ltrCollapseTooltip.Visible = toolTipDiv.Visible = true;

			ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = true;


			XmlDataSourcePanel.Visible = false;

			//GoogleCalendar
			GoogleDataSourcePanel.Visible = false;

            // External Data Source
            pnExternalDataSource.Visible = false;

            ReadOnlyCheckBox.Enabled = true;

			divDisableTooltip.Visible = false;

            rbFiltersType.Items[2].Enabled = true;

            //SalesForceData Source
            pnSalesForce.Visible = false;

            pnNewFormFields.Visible = false;

			// Enum.Parse reads the radio item's value as a DataSourceListType member name or
			// number and throws if it matches none; a type with no case below keeps only the
			// defaults set above.
			DataSourceListType dsType = (DataSourceListType)Enum.Parse(typeof(DataSourceListType), rbDataSourceType.SelectedValue);
			switch(dsType)
			{

				// Binding runs in dependency order: site collections, then sites in the chosen
				// collection, then lists, views and fields of the chosen site, since each
				// drop-down is filled from the selection of the one before it.
				case DataSourceListType.SharePointList:
					panSPListDataSource.Visible = true;

					panFilters.Visible = true;
	                rbFiltersType.Items[2].Enabled = true;

                    //attachments
					divAttachments.Visible = true;

					//Coloring
					divEventColoring.Visible = true;

					divTaskPercent.Visible = true;

					//SP Lists
					pnSiteCollectionTextBox.Visible = false;

                    //filtering
                    pnListColumnUserFilter.Visible = true;
					pnSelectSite.Visible = true;

					//columns section
					pnNewFormFields.Visible = true;

					// fill data site collections
					BindSiteCollectionDropDown();

					// The site collection comes from the drop-down unless the text box panel is
					// shown, in which case the trimmed typed URL is used. If the site picker is
					// hidden after binding, the text box is set to the current web's URL.
					if (!pnSiteCollectionTextBox.Visible)
					{
						BindSiteDropDown(ddlSelectSiteCollection.SelectedValue);
						if (!pnSelectSite.Visible)
						{
							tbSiteCollection.Text = SPContext.Current.Web.Url;
						}
					}
					else
					{
						BindSiteDropDown(tbSiteCollection.Text.Trim());
						if (!pnSelectSite.Visible)
						{
							tbSiteCollection.Text = SPContext.Current.Web.Url;
						}
					}

					string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();

					// Preselects the root web of the current site collection when it can be read
					// at the chosen collection URL, and otherwise falls back to the current web.
					if (pnSelectSite.Visible)
					{
						if (Utilities.HasWebReadAccessByUrl(
								siteCollectionUrl, 
								SPContext.Current.Site.RootWeb.ID))
						{
							Utilities.SelectDropDownItem(ddSelectSite, SPContext.Current.Site.RootWeb.ID.ToString());
						}
						else
						{
							Utilities.SelectDropDownItem(ddSelectSite, SPContext.Current.Web.ID.ToString());
						}
					}

					LoadListDropDowns();

					LoadViewDropDown();
					LoadFieldDropDowns();

					// Attachment options start cleared, and the two dependent boxes stay disabled
					// until cbShowAttachments is checked (see cbShowAttachments_OnCheckedChanged).
					cbShowAttachments.Checked = cbShowOnlyPictures.Checked = cbShowPicturePreview.Checked = false;
					cbShowOnlyPictures.Enabled = cbShowPicturePreview.Enabled = false;

					// The web id comes from the site picker when it is shown; otherwise it is
					// looked up from the typed site collection URL.
					string webId = pnSelectSite.Visible ? ddSelectSite.SelectedValue : GetWebId(tbSiteCollection.Text.Trim());

					// Audience targeting is offered only outside the standard license, and then
					// only when the selected list has it enabled; both tests must pass for the
					// section to show.
					divAudienceTargeting.Visible = !LicensingHelper.IsStandardLicense();

					if (divAudienceTargeting.Visible)
					{
						divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(siteCollectionUrl, webId, ddSelectList.SelectedValue);
					}

					divDisableTooltip.Visible = true;
					break;

				// Databases are loaded before tables, and tables before fields, since each load
				// reads the selection made by the one before.
				case DataSourceListType.SQLList:
					panSQLListDataSource.Visible = true;

					LoadSqlDatabases();
					LoadSqlTables();
					LoadFieldDropDowns();
					break;

				// Exchange uses its own coloring section instead of the display fields panel; the
				// value-color table schema is created before the coloring fields are populated.
				case DataSourceListType.Exchange:
					divExchangeColoring.Visible = true;

					ExchangeDataSourcePanel.Visible = true;
					DisplayFieldsPanel.Visible = false;

					CreateValueColorTableSchema();
					LoadFieldDropDowns();
					PopulateExchangeColoringFields();
					break;
                
				// XML sources are forced read-only: the box is checked and disabled so the user
				// can't clear it, and filters, tooltips and advanced options are hidden.
				case DataSourceListType.Xml:
					DisplayFieldsPanel.Visible = false;

					//Tooltips
					ltrCollapseTooltip.Visible = toolTipDiv.Visible = false;

					panFilters.Visible = false;

					ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;


					XmlDataSourcePanel.Visible = true;

					ReadOnlyCheckBox.Enabled = false;
					ReadOnlyCheckBox.Checked = true;
					break;

				case DataSourceListType.Google:
					DisplayFieldsPanel.Visible = false;
					panFilters.Visible = false;

					ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;

					GoogleDataSourcePanel.Visible = true;

					// Hides any result left from an earlier Google connection test.
					lbGoogleConnectionTestResult.Visible = false;

					LoadFieldDropDowns();
					break;

				case DataSourceListType.SalesForce:
					DisplayFieldsPanel.Visible = false;
					panFilters.Visible = false;

					ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;
					//Tooltips
					ltrCollapseTooltip.Visible = toolTipDiv.Visible = false;

					pnSalesForce.Visible = true;

					LoadFieldDropDowns();
					break;

                case DataSourceListType.External:
                    panFilters.Visible = false;

                    ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;

                    pnExternalDataSource.Visible = true;

                    // Marks the external data source picker invalid and hides the old test
                    // message, so a fresh selection and test are needed.
                    epEDSPicker.IsValid = false;
                    lbEDSTestMessage.Visible = false;
                    LoadFieldDropDowns();
                    break;

                // Filters stay available here, but the third filter type option is disabled; the
                // source is read-only, and authentication defaults to the current user with the
                // credentials panel hidden.
                case DataSourceListType.SPWebService:
                    panFilters.Visible = true;
                    rbFiltersType.Items[2].Enabled = false;

					ltrAdvancedOptions.Visible = divAdvancedOptions.Visible = false;

                    pnExternalDataSource.Visible = false;

                    pnSPWSPanel.Visible = true;
                    ReadOnlyCheckBox.Enabled = false;
                    ReadOnlyCheckBox.Checked = true;

                    cbSPWSAuthenticateAsCurrentUser.Checked = true;
                    pnSPWSCredentials.Visible = false;

                    LoadListDropDowns();
                    LoadViewDropDown();
                    LoadFieldDropDowns();
                    break;

					
			}
		}

		/// <summary>
		/// Rebinds the sites for the newly chosen collection, then reloads lists, views and fields
		/// in that order. The coloring repeater is emptied because its rows belong to the previous
		/// list. Audience targeting is rechecked only while shown, so once hidden it stays hidden
		/// until the data source type is changed again.
		/// </summary>
		private void OnSiteCollectionChanged(object sender, EventArgs e)
		{
			BindSiteDropDown(ddlSelectSiteCollection.SelectedValue);
			LoadListDropDowns();

			LoadViewDropDown();
			LoadFieldDropDowns();

			repEventColoring.DataSource = null;
			repEventColoring.DataBind();

			if (divAudienceTargeting.Visible)
			{
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(ddlSelectSiteCollection.SelectedValue, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
			}
		}

		/// <summary>
		/// Used when the site collection is typed rather than picked: the site drop-down is not
		/// rebound here, and the web id is looked up from the URL when the site picker is hidden.
		/// </summary>
		private void OnSiteCollectionInputChanged(object sender, EventArgs e)
		{
			LoadListDropDowns();

			LoadViewDropDown();
			LoadFieldDropDowns();

			repEventColoring.DataSource = null;
			repEventColoring.DataBind();

			string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
			string webId = pnSelectSite.Visible ? ddSelectSite.SelectedValue : GetWebId(siteCollectionUrl);
			if (divAudienceTargeting.Visible)
			{
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(siteCollectionUrl, webId, ddSelectList.SelectedValue);
			}

		}

		/// <summary>
		/// A new site keeps the site collection, so this handler refreshes only views, fields, the
		/// coloring repeater and the audience targeting check.
		/// </summary>
		private void OnSiteSelectionChanged(object sender, EventArgs e)
		{
			LoadViewDropDown();
			LoadFieldDropDowns();

			repEventColoring.DataSource = null;
			repEventColoring.DataBind();

			string siteCollectionUrl = !pnSiteCollectionTextBox.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
			if (divAudienceTargeting.Visible)
			{
				divAudienceTargeting.Visible = ListDataSourceHelper.IsAudienceTargetingEnabled(siteCollectionUrl, ddSelectSite.SelectedValue, ddSelectList.SelectedValue);
			}
		}

		private void OnSqlCredentialsChanged(object sender, EventArgs e)
		{
			// ViewState keeps the connection values across postbacks, so the database and table
			// loads can reuse them. This includes the password, which SaveViewState holds on the
			// server rather than in the page. The password box comes back empty after a postback: left
			// empty, it keeps the password held for the same server and user.
			bool keepPassword = string.IsNullOrEmpty(txtSqlPassword.Text) && (string)ViewState["__SqlServer"] == txtServerName.Text
				&& (string)ViewState["__SqlUser"] == txtUserName.Text;
			// Server and user are always stored; the password slot is overwritten whenever
			// keepPassword is false, so an empty password box with a new user name stores an empty
			// password.
			ViewState["__SqlServer"] = txtServerName.Text;
			ViewState["__SqlUser"] = txtUserName.Text;
			if (!keepPassword)
				ViewState["__SqlPassword"] = txtSqlPassword.Text;

			LoadSqlDatabases();
			LoadSqlTables();
			LoadFieldDropDowns();
		}

		/// <summary>
		/// With a trusted connection only the server name is stored, and any user and password
		/// already in ViewState are left as they were; otherwise all three are refreshed from the
		/// text boxes.
		/// </summary>
		private void OnSqlServerChanged(object sender, EventArgs e)
		{
			ViewState["__SqlServer"] = txtServerName.Text;
			if (!cbUseTrustedConnection.Checked)
			{
				ViewState["__SqlUser"] = txtUserName.Text;
				ViewState["__SqlPassword"] = txtSqlPassword.Text;
			}

			LoadSqlDatabases();
			LoadSqlTables();
			LoadFieldDropDowns();

		}

		private void OnSqlListChanged(object sender, EventArgs e)
		{
			LoadSqlTables();
			LoadFieldDropDowns();
		}      

		private void OnListChanged(object sender, EventArgs e)
		{
			LoadFieldDropDowns();
		}

		/// <summary>
		/// The user name and password panel is shown only when Windows authentication is off.
		/// </summary>
		private void OnExchangeTrustedConnectionChanged(object sender, EventArgs e)
		{
			ExchangeUserPanel.Visible = !ExchangeTrustedConnection.Checked;
		}

		/// <summary>
		/// Checks the Exchange settings by resolving a name through ExchangeHelper, counting any
		/// exception as failure. On success the mailbox picker is enabled and given the settings
		/// for browsing.
		/// </summary>
		private void OnVerifyExchangeConnection(object sender, EventArgs e)
		{
			ExchangeHelper eh = new ExchangeHelper(GetExchangeDataSourceSetting());

			try
			{
				eh.ResolveName("a");
				ExchangeUserMailbox.EnableBrowse = true;
				ExchangeUserMailbox.Enabled = true;
				ExchangeUserMailbox.SelectedValue = string.Empty;
				// SelectedValue is cleared first, so the setting built here for the picker carries
				// an empty mailbox.
				ExchangeUserMailbox.DataSource = GetExchangeDataSourceSetting();
			}
			catch (Exception ex)
			{
				// On failure the exception message is shown, the mailbox picker is disabled and
				// cleared, and the full exception with any inner exception is logged before
				// returning.
				ExchangeVerifyConnectionMessageLabel.Visible = true;
				ExchangeVerifyConnectionMessageLabel.Text = ex.Message;
				ExchangeUserMailbox.EnableBrowse = false;
				ExchangeUserMailbox.Enabled = false;
				ExchangeUserMailbox.SelectedValue = string.Empty;
				Logger.LogError(String.Format("VACExConn: {0}{1}", ex.ToString(), ex.InnerException != null ? " InnerEx: " + ex.InnerException.ToString() : ""));
				return;
			}

			ExchangeVerifyConnectionMessageLabel.Text = Utilities.GetLocalizedString("DataToolPart_ExchangeVerifyConnectionMessageLabel");
		}

		/// <summary>
		/// Builds a new DataSourceSetting from the current Exchange controls on each call; boolean
		/// options are stored in their string form, "True" or "False".
		/// </summary>
		private DataSourceSetting GetExchangeDataSourceSetting()
		{
			return new DataSourceSetting
			{
				DataSourceParams =
				{
					{ "ExchangeServerUrl", ExchangeUrl.Text },
					{ "ExchangeWinAuth", ExchangeTrustedConnection.Checked.ToString() },
					{ "ExchangeVersion", ExchangeVersionList.SelectedValue },
					{ "ExchangeUserName", ExchangeUserName.Text },
					{ "ExchangeUserPassword", ExchangePassword.Text },
					{ "ExchangeMailbox", ExchangeUserMailbox.SelectedValue },
					{ "ExchangeAllowAccept", cbEnableAppointmentAccept.Checked.ToString() },
					{ "ExchangeHideCanceledEvents", cbHideCancelledEvents.Checked.ToString() },
					{ "ExchangeShowAttachmentUrls", cbExchangeDisplayAttachmentUrls.Checked.ToString() },
					{ "ExchangePublicFolderPath", tbExchangePublicFolderPath.Text },
				}
			};
		}
		
		/// <summary>
		/// Swaps the Text and Value of the selected item with the next one rather than moving
		/// ListItem objects. The guard exits with no selection (-1) or when the last item is
		/// selected: with 3 items, index 2 fails because 2 &gt;= 2. Selection is then cleared,
		/// since the Selected flag stays with the position, not with the swapped content.
		/// </summary>
		private void MoveNewFormColumnDown(object sender, EventArgs e)
		{
			int index = lbNewFormSelectedColumns.SelectedIndex;
			if (index < 0 || index >= (lbNewFormSelectedColumns.Items.Count - 1))
				return;

			ListItem itemTop = lbNewFormSelectedColumns.Items[index];
			ListItem itemDown = lbNewFormSelectedColumns.Items[index + 1];

			string iText = itemTop.Text;
			string iValue = itemTop.Value;

			itemTop.Text = itemDown.Text;
			itemTop.Value = itemDown.Value;

			itemDown.Text = iText;
			itemDown.Value = iValue;

			lbNewFormSelectedColumns.ClearSelection();
		}

		/// <summary>
		/// Mirror of MoveNewFormColumnDown: no selection or index 0 returns, so with 3 items only
		/// indexes 1 and 2 swap with the item above.
		/// </summary>
		private void MoveNewFormColumnUp(object sender, EventArgs e)
		{
			int index = lbNewFormSelectedColumns.SelectedIndex;
			if (index <= 0 || index > (lbNewFormSelectedColumns.Items.Count - 1))
				return;

			ListItem itemDown = lbNewFormSelectedColumns.Items[index];
			ListItem itemTop = lbNewFormSelectedColumns.Items[index - 1];

			string iText = itemDown.Text;
			string iValue = itemDown.Value;

			itemDown.Text = itemTop.Text;
			itemDown.Value = itemTop.Value;

			itemTop.Text = iText;
			itemTop.Value = iValue;

			lbNewFormSelectedColumns.ClearSelection();
		}

		/// <summary>
		/// Copies every selected column back to the end of the available list and collects the
		/// originals to remove afterwards, since removing inside the foreach would change the
		/// collection being enumerated.
		/// </summary>
		private void RemoveAllNewFormColumns(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lbNewFormSelectedColumns.Items;
			foreach (ListItem item in items)
			{
				lbNewFormAvailableColumns.Items.Add(new ListItem(item.Text, item.Value));
				itemsToRemove.Add(item);
			}

			foreach (var item in itemsToRemove)
			{
				lbNewFormSelectedColumns.Items.Remove(item);
			}

		}

		/// <summary>
		/// Only items marked Selected move; the copies are new ListItem objects, so they arrive
		/// unselected in the available list.
		/// </summary>
		private void RemoveSelectedNewFormColumns(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lbNewFormSelectedColumns.Items;

			foreach (ListItem item in items)
			{
				if (item.Selected)
				{
					lbNewFormAvailableColumns.Items.Add(new ListItem(item.Text, item.Value));
					itemsToRemove.Add(item);
				}
			}

			foreach (var item in itemsToRemove)
			{
				lbNewFormSelectedColumns.Items.Remove(item);
			}
		}

		/// <summary>
		/// Same two-pass move in the other direction, from available to selected columns; added
		/// items go to the end, after any already selected.
		/// </summary>
		private void AddAllNewFormColumns(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lbNewFormAvailableColumns.Items;
			foreach (ListItem item in items)
			{
				lbNewFormSelectedColumns.Items.Add(new ListItem(item.Text, item.Value));
				itemsToRemove.Add(item);
			}

			foreach (var item in itemsToRemove)
			{
				lbNewFormAvailableColumns.Items.Remove(item);
			}

		}

		private void AddSelectedNewFormColumns(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lbNewFormAvailableColumns.Items;

			foreach (ListItem item in items)
			{
				if (item.Selected)
				{
					lbNewFormSelectedColumns.Items.Add(new ListItem(item.Text, item.Value));
					itemsToRemove.Add(item);
				}
			}

			foreach (var item in itemsToRemove)
			{
				lbNewFormAvailableColumns.Items.Remove(item);
			}
		}

		/// <summary>
		/// Same Text/Value swap as MoveNewFormColumnDown, applied to the mouse-over field list.
		/// </summary>
		private void MoveMouseOverFieldDown(object sender, EventArgs e)
		{
			int index = lstMouseOverSelectedField.SelectedIndex;
			if (index < 0 || index >= (lstMouseOverSelectedField.Items.Count - 1))
				return;

			var itemTop = lstMouseOverSelectedField.Items[index];
			var itemDown = lstMouseOverSelectedField.Items[index + 1];

			string iText = itemTop.Text;
			string iValue = itemTop.Value;

			itemTop.Text = itemDown.Text;
			itemTop.Value = itemDown.Value;

			itemDown.Text = iText;
			itemDown.Value = iValue;

			lstMouseOverSelectedField.ClearSelection();
		}

		/// <summary>
		/// Same bounds as MoveNewFormColumnUp: the first item and an empty selection leave the list
		/// unchanged.
		/// </summary>
		private void MoveMouseOverFieldUp(object sender, EventArgs e)
		{
			int index = lstMouseOverSelectedField.SelectedIndex;
			if (index <= 0 || index > (lstMouseOverSelectedField.Items.Count - 1))
				return;

			var itemDown = lstMouseOverSelectedField.Items[index];
			var itemTop = lstMouseOverSelectedField.Items[index - 1];

			string iText = itemDown.Text;
			string iValue = itemDown.Value;

			itemDown.Text = itemTop.Text;
			itemDown.Value = itemTop.Value;

			itemTop.Text = iText;
			itemTop.Value = iValue;

			lstMouseOverSelectedField.ClearSelection();
		}

		/// <summary>
		/// Two-pass move of the selected mouse-over fields, as in AddSelectedNewFormColumns.
		/// </summary>
		private void AddSelectedMouseOverFields(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lstMouseOverField.Items;

			foreach (ListItem item in items)
			{
				if (item.Selected)
				{
					lstMouseOverSelectedField.Items.Add(new ListItem(item.Text, item.Value));
					itemsToRemove.Add(item);
				}
			}

			foreach (var item in itemsToRemove)
			{
				lstMouseOverField.Items.Remove(item);
			}
		}

		private void RemoveSelectedMouseOverFields(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lstMouseOverSelectedField.Items;

			foreach (ListItem item in items)
			{
				if (item.Selected)
				{
					lstMouseOverField.Items.Add(new ListItem(item.Text, item.Value));
					itemsToRemove.Add(item);
				}
			}

			foreach (var item in itemsToRemove)
			{
				lstMouseOverSelectedField.Items.Remove(item);
			}
		}

		/// <summary>
		/// Moves every available mouse-over field into the selected list, appending after any
		/// already there.
		/// </summary>
		private void AddAllMouseOverFields(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lstMouseOverField.Items;
			foreach (ListItem item in items)
			{
				lstMouseOverSelectedField.Items.Add(new ListItem(item.Text, item.Value));
				itemsToRemove.Add(item);
			}

			foreach (var item in itemsToRemove)
			{
				lstMouseOverField.Items.Remove(item);
			}
		}

		/// <summary>
		/// Moves every mouse-over field back to the available list, the counterpart of
		/// AddAllMouseOverFields.
		/// </summary>
		private void btSelectedRemoveAll_Click(object sender, EventArgs e)
		{
			var itemsToRemove = new List<ListItem>();

			var items = lstMouseOverSelectedField.Items;
			foreach (ListItem item in items)
			{
				lstMouseOverField.Items.Add(new ListItem(item.Text, item.Value));
				itemsToRemove.Add(item);
			}

			foreach (var item in itemsToRemove)
			{
				lstMouseOverSelectedField.Items.Remove(item);
			}
		}

		/// <summary>
		/// Keeps the picture-only and preview options usable only while attachments are shown.
		/// </summary>
		private void cbShowAttachments_OnCheckedChanged(object sender, EventArgs e)
		{
			cbShowOnlyPictures.Enabled = cbShowAttachments.Checked;
			cbShowPicturePreview.Enabled = cbShowAttachments.Checked;
		}

		private void repEventColoring_ItemCreated(object sender, RepeaterItemEventArgs e)
		{

		}

		private void btnLoadEventColoringList_Click(object sender, EventArgs e)
		{
			LoadEventColoringValues(String.Empty);
		}

		private void btnSwitchBetweenAdvancedAndCollapseTooltips_Click(object sender, EventArgs e)
		{
			SwitchBetweenAdvancedAndColapseTooltips();
		}
    }
}
