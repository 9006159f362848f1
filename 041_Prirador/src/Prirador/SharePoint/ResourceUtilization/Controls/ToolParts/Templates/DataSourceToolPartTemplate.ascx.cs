/*
 * Edits the settings of a SharePoint task data source for a tool part: the site and list, the
 * field mapping for title, dates, percent and resource, the grid's displayed columns, the view and
 * grouping, and extra task sources. LoadProperties must supply the stored dictionary first.
 * CreateChildControls then fills the controls from it once, and sets a ViewState flag so that
 * later postbacks keep what the user edited. The grid rows live in a DataTable kept in ViewState,
 * and the extra sources live in a ViewState list; the DataGrid and ListView handlers change these
 * and rebind. Reading Properties builds a new dictionary with SiteName, ListId and a
 * DataSourceConfig taken from the current control values.
 */
namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Web.UI.WebControls;
	using Microsoft.SharePoint;
	using Prirador.SharePoint.ResourceUtilization;
	using Microsoft.SharePoint.Taxonomy;
	using System.Web.UI;

	/// <summary>
	/// Template for the data source tool part
	/// </summary>
	public class DataSourceToolPartTemplate : ToolPartTemplateBase
	{
		#region Controls

		protected Label lblSiteName;
		protected Label lblLibraryName;
		protected Button btnRefreshSite;
		protected TextBox tbxSiteName;
		protected DropDownList ddlLibrary;
		protected DropDownList ddlTitleColumn;
		protected DropDownList ddlStartDateColumn;
		protected DropDownList ddlEndDateColumn;
		protected DropDownList ddlPercentCompletedColumn;
		protected DropDownList ddlResourceColumn;
		protected CheckBox cbReadOnly;
		protected DataGrid ViewsList;
		protected LinkButton lbCreateNewColumn;
		/// <summary>
		/// Holds the frozen column count as text. GetProperties keeps the DataSourceConfig default
		/// when the text does not parse as an int.
		/// </summary>
		protected TextBox txbFozenColumnCount;
		protected Label ldlViewName;
		protected DropDownList ddlView;
		protected CheckBox cbUserCanChangeView;
		protected DropDownList ddlGroupBy2;
		protected RadioButton rbGroupBy1Asc;
		protected RadioButton rbGroupBy1Desc;
		protected RadioButton rbGroupBy2Asc;
		protected RadioButton rbGroupBy2Desc;
		protected CheckBox cbShowAttachmentsIcon;
		/// <summary>
		/// Read and written by SelectedIndex, not by value, so the order of its items must match
		/// the NewFormMode numbers stored in the config.
		/// </summary>
		protected DropDownList ddlNewFormMode;
		protected TextBox txbDefaultValues;
		protected CheckBox cbShowTitleAsLink;
		/// <summary>
		/// Bound to AdditionalDataSources. Its DataItemIndex values are used directly as positions
		/// in that list by the edit and delete commands.
		/// </summary>
		protected ListView lvAdditinalDataSources;
		protected LinkButton lblAddAdditinalDataSource;
		protected TextBox tbAdditinalDataSourceWebURL;
		protected Button bntAdditinalDataSourceRefresh;
		/// <summary>
		/// Editor panel for one extra source. SetAdditinalDataSource shows it, and it is hidden
		/// again after save, cancel or delete.
		/// </summary>
		protected Panel pnlAdditinalDataSource;
		protected DropDownList ddlAdditinalDataSourceList;
		protected DropDownList ddlAdditinalDataSourceListView;
		protected ColorPicker cpAdditinalDataSourceTaskColor;
		protected Button btnAdditinalDataSourceSave;
		protected Button btnAdditinalDataSourceCancel;
		protected TextBox tbAdditinalDataSourceName;
		protected TextBox tbDataSourceName;
		protected TextBox tbxDefaultTaskDuration;
		protected CheckBox cbCreateTaskUsingMouse;
		protected CheckBox cbSingleTaskIntervalAsLink;
		protected TextBox tbTitleDisplayFormat;

		#endregion

		#region Variables

		/// <summary>
		/// Set by LoadProperties and read for SiteName, ListId and DataSourceConfig. Several
		/// loaders index DataSourceConfig directly, so the dictionary must be set and hold that key
		/// before CreateChildControls or a library change runs.
		/// </summary>
		private IDictionary<string, object> properties;

		// -----------------------------------------------------------------

		#endregion

		#region Properties

		public override System.Collections.Generic.IDictionary<string, object> Properties
		{
			// Builds a new dictionary on every read, which may open the site again to resolve the
			// attachments field and the data source name.
			get { return GetProperties(); }
		}

		// -----------------------------------------------------------------

		private DataTable ColumnListDataSet
		{
			get
			{
				// Kept in ViewState so the grid rows and their Order values survive postbacks. It
				// is null until BindListData first creates the table with FieldID, DisplayName,
				// Width and Order columns.
				return (DataTable)ViewState["selectedColumnsDataSet"];
			}
			set
			{
				ViewState["selectedColumnsDataSet"] = value;
			}
		}

		// -----------------------------------------------------------------

		private List<AdditionalDataSource> AdditionalDataSources
		{
			get
			{
				// Created on first access and stored back in ViewState at once, so callers can add
				// to the list without a null check.
				if (ViewState["additionalDataSources"] == null)
				{
					ViewState["additionalDataSources"] = new List<AdditionalDataSource>();
				}
				return (List<AdditionalDataSource>)ViewState["additionalDataSources"];
			}
			set
			{
				ViewState["additionalDataSources"] = value;
			}
		}

		// -----------------------------------------------------------------

		private int? additionalDataSourcesEditIndex
		{
			get
			{
				// Null means the editor panel is adding a new source; a number is the position in
				// AdditionalDataSources being edited, which the save handler uses.
				return (int?)ViewState["additionalDataSourcesIndex"];
			}
			set { ViewState["additionalDataSourcesIndex"] = value; }
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Wires the site, library, grid and extra-source handlers on every request so that
		/// postback events reach them.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			// Register Event Handlers
			btnRefreshSite.Click += new EventHandler(btnRefreshSite_OnClick);
			ddlLibrary.SelectedIndexChanged += new EventHandler(ddlLibrary_SelectedIndexChanged);

			// -----------------------------------------------------------------

			ViewsList.EditCommand += new DataGridCommandEventHandler(ViewsList_OnEdit);
			ViewsList.UpdateCommand += new DataGridCommandEventHandler(ViewsList_OnUpdate);
			ViewsList.CancelCommand += new DataGridCommandEventHandler(ViewsList_OnCancel);
			ViewsList.ItemCommand += new DataGridCommandEventHandler(ViewsList_OnItemCommand);
			ViewsList.DeleteCommand += new DataGridCommandEventHandler(ViewsList_OnDelete);
			lbCreateNewColumn.Click += new EventHandler(lbCreateNewColumn_OnClick);

			// -----------------------------------------------------------------

			lblAddAdditinalDataSource.Click += new EventHandler(lblAddAdditinalDataSource_Click);
			btnAdditinalDataSourceSave.Click += new EventHandler(btnAdditinalDataSourceSave_Click);
			btnAdditinalDataSourceCancel.Click += new EventHandler(btnAdditinalDataSourceCancel_Click);
			bntAdditinalDataSourceRefresh.Click += new EventHandler(bntAdditinalDataSourceRefresh_Click);
			lvAdditinalDataSources.ItemCommand += new EventHandler<ListViewCommandEventArgs>(lvAdditinalDataSources_ItemCommand);
			ddlAdditinalDataSourceList.SelectedIndexChanged += new EventHandler(ddlAdditinalDataSourceList_SelectedIndexChanged);
		}

		// -----------------------------------------------------------------

		private void ddlAdditinalDataSourceList_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Reloads the view choices for the newly picked extra list. The empty current ID drops
			// any earlier view selection.
			LoadAdditinalDataSourceListViewDropDownList(tbAdditinalDataSourceWebURL.Text, ddlAdditinalDataSourceList.SelectedValue, string.Empty);
		}

		// -----------------------------------------------------------------

		private void lvAdditinalDataSources_ItemCommand(object sender, ListViewCommandEventArgs e)
		{
			// DataItemIndex serves as the list position because the ListView is bound straight to
			// AdditionalDataSources in its stored order.
			if (e.CommandName == "EditAdditinalDataSource")
			{
				additionalDataSourcesEditIndex = ((ListViewDataItem)e.Item).DataItemIndex;
				SetAdditinalDataSource((AdditionalDataSource)AdditionalDataSources[((ListViewDataItem)e.Item).DataItemIndex]);
				return;
			}

			if (e.CommandName == "DeleteAdditinalDataSource")
			{
				// Removing an item shifts later positions down by one, so the pending edit index
				// is cleared and the panel hidden rather than left pointing at another item.
				AdditionalDataSources.RemoveAt(((ListViewDataItem)e.Item).DataItemIndex);
				RefreshAdditinalDataSourceListView();
				additionalDataSourcesEditIndex = null;
				pnlAdditinalDataSource.Visible = false;
				return;
			}
		}

		// -----------------------------------------------------------------

		private void bntAdditinalDataSourceRefresh_Click(object sender, EventArgs e)
		{
			// Lists are reloaded first because the views are read for whatever list SelectItem
			// leaves selected. Both calls pass empty IDs, so earlier choices are not kept.
			LoadAdditinalDataSourceList(tbAdditinalDataSourceWebURL.Text, string.Empty);
			LoadAdditinalDataSourceListViewDropDownList(tbAdditinalDataSourceWebURL.Text, ddlAdditinalDataSourceList.SelectedValue, string.Empty);
		}

		// -----------------------------------------------------------------

		private void btnAdditinalDataSourceCancel_Click(object sender, EventArgs e)
		{
			// Nothing is written to AdditionalDataSources until save, so cancelling only resets
			// the edit state and hides the panel.
			additionalDataSourcesEditIndex = null;
			pnlAdditinalDataSource.Visible = false;
		}

		// -----------------------------------------------------------------

		private void btnAdditinalDataSourceSave_Click(object sender, EventArgs e)
		{
			// Resolving the name also checks the URL and list ID. If the site cannot be opened or
			// the list is not found, the name is empty and nothing is saved.
			string dataSourceName = GetDataSourceName(tbAdditinalDataSourceWebURL.Text, ddlAdditinalDataSourceList.SelectedValue);

			if (string.IsNullOrEmpty(dataSourceName))
			{
				// ERROR: Invalid data source list!!!
				return;
			}

			// A name typed by the user takes precedence over the derived 'Title [url]' name.
			if (!string.IsNullOrEmpty(tbAdditinalDataSourceName.Text))
			{
				dataSourceName = tbAdditinalDataSourceName.Text;
			}

			AdditionalDataSource dataSource;
			// With no edit index the new source is appended; otherwise the existing object is
			// changed in place and shows up on the next rebind.
			if (additionalDataSourcesEditIndex == null)
			{
				dataSource = new AdditionalDataSource();
				AdditionalDataSources.Add(dataSource);
			}
			else
			{
				dataSource = AdditionalDataSources[(int)additionalDataSourcesEditIndex];
			}

			dataSource.Name = dataSourceName;
			dataSource.SiteUrl = tbAdditinalDataSourceWebURL.Text;
			dataSource.ListId = ddlAdditinalDataSourceList.SelectedValue;
			dataSource.ViewId = ddlAdditinalDataSourceListView.SelectedValue;
			// The empty-valued '[All Items]' entry stores an empty view name instead of its
			// display text.
			if (!string.IsNullOrEmpty(ddlAdditinalDataSourceListView.SelectedValue))
			{
				dataSource.ViewName = ddlAdditinalDataSourceListView.SelectedItem.Text;
			}
			else
			{
				dataSource.ViewName = string.Empty;
			}

			// -----------------------------------------------------------------

			dataSource.TaskColor = cpAdditinalDataSourceTaskColor.GetSelectedColor();

			// Rebinding without a config leaves the ViewState list as it is. The edit state is
			// then reset and the panel closed.
			RefreshAdditinalDataSourceListView();
			additionalDataSourcesEditIndex = null;
			pnlAdditinalDataSource.Visible = false;
		}

		// -----------------------------------------------------------------

		private static string GetDataSourceName(string siteUrl, string dataSourceId)
		{
			// Try to get data source name
			try
			{
				// Opens the site for the URL and the web that OpenWeb returns, then finds the list
				// by GUID; the using blocks dispose both objects. Any failure, including a
				// malformed GUID, lands in the empty catch.
				using (SPSite site = new SPSite(siteUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Get current list
						SPList dataSourceList = web.Lists[new Guid(dataSourceId)];

						// For a list titled Tasks in a web at /team, this returns 'Tasks [/team]'.
						return string.Format("{0} [{1}]", dataSourceList.Title, web.ServerRelativeUrl);
					}
				}
			}
			catch
			{
			}

			// Unable to find data source name
			return string.Empty;
		}

		// -----------------------------------------------------------------

		private void lblAddAdditinalDataSource_Click(object sender, EventArgs e)
		{
			// Clearing the index makes the later save append a new source instead of overwriting
			// an existing one.
			additionalDataSourcesEditIndex = null;

			// Set default values
			AdditionalDataSource dataSource = new AdditionalDataSource();
			// A new source starts at the current web's URL, with no name, list, view or color set.
			dataSource.SiteUrl = SPContext.Current.Web.Url;

			SetAdditinalDataSource(dataSource);
		}

		// -----------------------------------------------------------------

		private void SetAdditinalDataSource(AdditionalDataSource dataSource)
		{
			// Rejects a null source before the panel is shown or any control is changed.
			if (dataSource == null)
			{
				throw new ArgumentNullException("additionalDataSource");
			}

			pnlAdditinalDataSource.Visible = true;

			tbAdditinalDataSourceName.Text = dataSource.Name;
			tbAdditinalDataSourceWebURL.Text = dataSource.SiteUrl;
			// The list dropdown must be filled and selected before the view dropdown, because
			// views are read from ddlAdditinalDataSourceList.SelectedValue rather than from
			// dataSource.ListId. If the stored list is no longer offered, the views come from
			// whatever list is selected there.
			LoadAdditinalDataSourceList(dataSource.SiteUrl, dataSource.ListId);
			LoadAdditinalDataSourceListViewDropDownList(dataSource.SiteUrl, ddlAdditinalDataSourceList.SelectedValue, dataSource.ViewId);

			// -----------------------------------------------------------------

			cpAdditinalDataSourceTaskColor.SelectColor(dataSource.TaskColor);
		}

		// -----------------------------------------------------------------

		private void LoadAdditinalDataSourceListViewDropDownList(string siteUrl, string dataSourceId, string currentItemId)
		{
			// Cleared first, so a failed lookup below leaves only the '[All Items]' entry.
			ddlAdditinalDataSourceListView.Items.Clear();

			List<KeyValuePair<string, string>> views = new List<KeyValuePair<string, string>>();
			try
			{
				using (SPSite site = new SPSite(siteUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Get current list
						SPList dataSourceList = web.Lists[new Guid(dataSourceId)];

						// Add list views
						foreach (SPView view in dataSourceList.Views)
						{
							// Only views a user can pick are offered: hidden, client-integration,
							// read-only and personal views are skipped. LoadView applies the same
							// test.
							if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView && !view.PersonalView)
							{
								views.Add(new KeyValuePair<string, string>(FieldHelper.ToBracedUpper(view.ID), view.Title));
							}
						}
					}
				}

				DropDownHelper.FillDropDown(views, ddlAdditinalDataSourceListView);
			}
			catch
			{
			}

			// Inserted after filling so the empty-valued entry is always first. An empty
			// currentItemId selects it.
			ddlAdditinalDataSourceListView.Items.Insert(0, new ListItem("[All Items]", string.Empty));
			DropDownHelper.SelectItem(ddlAdditinalDataSourceListView, currentItemId, string.Empty);
		}

		// -----------------------------------------------------------------

		private void LoadAdditinalDataSourceList(string webUrl, string dataSourceId)
		{
			// Cleared first, so if the site cannot be opened the dropdown stays empty and
			// SelectItem has nothing to match.
			ddlAdditinalDataSourceList.Items.Clear();

			// Retrieve all lists from site
			try
			{
				using (SPSite site = new SPSite(webUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						List<KeyValuePair<string, string>> lists = new List<KeyValuePair<string, string>>();
						foreach (SPList list in web.Lists)
						{
							if (!list.Hidden)
							{
								// A list qualifies only if it has the fields chosen in the main
								// title and start date dropdowns, plus the end date and resource
								// fields when those are set. An empty title or start date choice
								// makes the Guid constructor throw, and any failing lookup is
								// caught here, so that list is left out.
								try
								{
									if (list.Fields[new Guid(ddlTitleColumn.SelectedValue)] != null)
									{
										if (list.Fields[new Guid(ddlStartDateColumn.SelectedValue)] != null)
										{
											if (string.IsNullOrEmpty(ddlEndDateColumn.SelectedValue) || list.Fields[new Guid(ddlEndDateColumn.SelectedValue)] != null)
											{
												if (string.IsNullOrEmpty(ddlResourceColumn.SelectedValue) || list.Fields[new Guid(ddlResourceColumn.SelectedValue)] != null)
												{
													lists.Add(new KeyValuePair<string, string>(FieldHelper.ToBracedUpper(list.ID), list.Title));
												}
											}
										}
									}
								}
								catch (Exception)
								{
								}
							}
						}

						DropDownHelper.FillDropDown(lists, ddlAdditinalDataSourceList);
					}
				}
			}
			catch (Exception)
			{
			}

			DropDownHelper.SelectItem(ddlAdditinalDataSourceList, dataSourceId, string.Empty);
		}

		// -----------------------------------------------------------------

		private void lbCreateNewColumn_OnClick(object sender, EventArgs e)
		{
			// Create new column
			DataTable dt = ColumnListDataSet;
			// The new row's order equals the current row count, which is its position while orders
			// run 0..n-1. With rows at 0, 1 and 2 it gets order 3 and edit index 3.
			// ColumnListDataSet must already exist, which the first BindListData ensures.
			DataRow dr = dt.NewRow();
			int order = dt.Rows.Count;

			// An empty FieldID marks the unsaved row. ViewsList_OnUpdate finds the row by that
			// key, and GetProperties skips it because an empty string does not parse as a GUID.
			dr["FieldID"] = string.Empty;
			dr["DisplayName"] = string.Empty;
			dr["Width"] = 0;
			dr["Order"] = order;

			dt.Rows.Add(dr);

			ViewsList.EditItemIndex = order;

			// Binding must come before FindControl, because the edit template's dropdown exists
			// only once the row renders in edit mode.
			BindListData();

			DropDownList availabelFieldsDDL = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");
			if (availabelFieldsDDL != null)
			{
				LoadAvailableColumns(availabelFieldsDDL, FieldFilter.All);

				// Adds a duration entry that is not a list field. LoadServerViewColumns and
				// GetProperties carry it by PriradorTaskFields.DurationFieldId.
				availabelFieldsDDL.Items.Add(new ListItem() { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
			}
		}

		// -----------------------------------------------------------------

		private void BindListData()
		{
			// Create Column DataTable and populate it with the columns of EventList
			DataTable dt = new DataTable();
			// The first call builds the schema, stores the table in ViewState and fills it. It
			// uses the saved column selection when one exists, or the ID and Title fields
			// otherwise. Later calls reuse the stored table.
			if (ColumnListDataSet == null)
			{
				dt.Columns.Add(new DataColumn("FieldID", typeof(string)));
				dt.Columns.Add(new DataColumn("DisplayName", typeof(string)));
				dt.Columns.Add(new DataColumn("Width", typeof(int)));
				dt.Columns.Add(new DataColumn("Order", typeof(int)));
				ColumnListDataSet = dt;

				// Fill server view columns
				DataSourceConfig dataSourceConfig = (DataSourceConfig)properties["DataSourceConfig"];
				// Saved columns take precedence. The fallback RefreshColumnListDataSetColumns
				// works here only because ColumnListDataSet has just been set; it does nothing
				// while the table is null.
				if (dataSourceConfig != null && dataSourceConfig.SelectedColumns != null && dataSourceConfig.SelectedColumns.Count > 0)
				{
					LoadServerViewColumns(dt, dataSourceConfig);
				}
				else
				{
					RefreshColumnListDataSetColumns();
				}
			}
			else
			{
				dt = ColumnListDataSet;
			}

			// Sorting by Order makes a grid item's index equal its row's order while orders run
			// 0..n-1, which the Up, Down and edit handlers rely on.
			DataView myDataView = dt.DefaultView;
			myDataView.Sort = "Order";
			ViewsList.Columns[0].HeaderText = "Column";
			ViewsList.Columns[1].HeaderText = "Width (px)";
			ViewsList.DataSource = myDataView;
			ViewsList.DataBind();

			// Configure Column header buttons
			foreach (DataGridItem dgItem in ViewsList.Items)
			{
				// The command links show images. Their text is set after every bind because
				// DataBind recreates the items.
				LinkButton lbEdit = (LinkButton)dgItem.FindControl("lbEdit");
				if (lbEdit != null)
				{
					lbEdit.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Edit", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/edit.gif"));
				}

				LinkButton lbSave = (LinkButton)dgItem.FindControl("lbSave");
				if (lbSave != null)
				{
					lbSave.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Save", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/saveitem.gif"));
				}

				LinkButton lbCancel = (LinkButton)dgItem.FindControl("lbCancel");
				if (lbCancel != null)
				{
					lbCancel.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Cancel", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/cancel.gif"));
				}

				LinkButton lbDown = (LinkButton)dgItem.FindControl("lbDown");
				if (lbDown != null)
				{
					lbDown.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Down", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/arrowdown.png"));
					// The last row's down arrow is hidden, so no move past the end is offered.
					if (dgItem.ItemIndex == ViewsList.Items.Count - 1)
					{
						lbDown.Style.Add("visibility", "hidden");
					}
				}

				LinkButton lbUp = (LinkButton)dgItem.FindControl("lbUp");
				if (lbUp != null)
				{
					lbUp.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Up", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/arrowup.png"));
					// The first row's up arrow is hidden because there is no row above it to swap
					// with.
					if (dgItem.ItemIndex == 0)
					{
						lbUp.Style.Add("visibility", "hidden");
					}
				}

				LinkButton lbDelete = (LinkButton)dgItem.FindControl("lbDelete");
				if (lbDelete != null)
				{
					lbDelete.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Delete", ResolveClientUrl("~/_layouts/images/Prirador.ResourceUtilization/delete.gif"));
				}
			}
		}

		// -----------------------------------------------------------------

		private void LoadServerViewColumns(DataTable dt, DataSourceConfig dataSourceConfig)
		{
			// Try to fill with tool part columns
			try
			{
				// Uses the site and list from the current controls, not from the config, so the
				// library selected at this moment decides which saved fields resolve.
				using (SPSite site = new SPSite(tbxSiteName.Text))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Create new dataset
						// Get current list
						SPList list = web.Lists[new Guid(ddlLibrary.SelectedValue)];
						DataRow dr;

						int order = 0;
						SPField fld;
						foreach (TaskColumnInfo colInfo in dataSourceConfig.SelectedColumns)
						{
							try
							{
								// The duration entry has no list field, so no lookup is made for
								// it. Any other ID missing from the list throws, and the inner
								// catch skips that column.
								fld = colInfo.ID == PriradorTaskFields.DurationFieldId ? null : list.Fields[colInfo.ID];
								// Set field data
								dr = dt.NewRow();

								if (colInfo.ID == PriradorTaskFields.DurationFieldId)
								{
									dr["FieldID"] = PriradorTaskFields.DurationFieldId.ToString();
									dr["DisplayName"] = "Duration";
								}
								else
								{
									dr["FieldID"] = fld.Id.ToString();
									dr["DisplayName"] = fld.Title;
								}

								dr["Width"] = colInfo.Width;
								dr["Order"] = order;
								dt.Rows.Add(dr);
								// Order advances only for columns actually added, so the kept rows
								// are numbered 0..n-1 with no gaps.
								order++;
							}
							catch
							{
								// The current column cannot be found, move to the next
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		// -----------------------------------------------------------------

		private void ViewsList_OnCancel(object sender, DataGridCommandEventArgs e)
		{
			// Leaves edit mode without changing the table. A newly created row keeps its empty
			// FieldID when cancelled.
			ViewsList.EditItemIndex = -1;
			BindListData();
		}

		// -----------------------------------------------------------------

		private void ViewsList_OnUpdate(object sender, DataGridCommandEventArgs e)
		{
			if (ColumnListDataSet != null)
			{
				DataTable dt = ColumnListDataSet;
				// The data key is compared with FieldID. For a just-created row it is empty, so
				// the filter matches rows whose FieldID is ''. Only the first match is changed.
				string key = ViewsList.DataKeys[e.Item.ItemIndex].ToString();
				DataRow[] foundRows = dt.Select("FieldID='" + key + "'");

				if (foundRows.Length > 0)
				{
					// Edit existing row
					DataGridItem dgItem = e.Item;
					DropDownList availabelFieldsDDL = (DropDownList)dgItem.FindControl("ddlAvailabelFields");
					// A blank selection keeps the row's current field, so a new row saved blank
					// keeps its empty FieldID.
					if (availabelFieldsDDL != null && !string.IsNullOrEmpty(availabelFieldsDDL.SelectedValue.Trim()))
					{
						foundRows[0]["FieldID"] = availabelFieldsDDL.SelectedItem.Value;
						foundRows[0]["DisplayName"] = availabelFieldsDDL.SelectedItem.Text;
					}

					TextBox txtWidth = (TextBox)dgItem.FindControl("txtWidth");
					int width_;
					// Text that is not a number keeps the row's width, as the frozen column count does.
					if (txtWidth != null && int.TryParse(txtWidth.Text.Trim(), out width_))
					{
						foundRows[0]["Width"] = width_;
					}
				}
			}

			// Edit mode ends and the grid rebinds whether or not a matching row was found.
			ViewsList.EditItemIndex = -1;
			BindListData();
		}

		// -----------------------------------------------------------------

		private void ViewsList_OnEdit(object sender, DataGridCommandEventArgs e)
		{
			// Bind first so the row renders with its edit template, then fill that template's
			// dropdown.
			ViewsList.EditItemIndex = e.Item.ItemIndex;
			BindListData();

			DropDownList availabelFieldsDDL = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");
			if (availabelFieldsDDL != null)
			{
				LoadAvailableColumns(availabelFieldsDDL, FieldFilter.All);
				availabelFieldsDDL.Items.Add(new ListItem() { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
				// The row's current FieldID is selected only if it is among the list's fields or
				// the duration entry; otherwise the dropdown's own default stays selected.
				string key = ViewsList.DataKeys[ViewsList.EditItemIndex].ToString();
				if (availabelFieldsDDL.Items.FindByValue(key) != null)
				{
					availabelFieldsDDL.SelectedValue = key;
				}
			}
		}

		// -----------------------------------------------------------------

		private void LoadAvailableColumns(DropDownList control, FieldFilter filter)
		{
			// With no selected library the control stays empty. SharePoint errors here are not
			// caught and reach the caller.
			control.Items.Clear();

			if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue))
			{
				using (SPSite site = new SPSite(tbxSiteName.Text))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Get current list
						SPList list = web.Lists[new Guid(ddlLibrary.SelectedValue)];

						// FieldHelper.GetFilteredFields decides which fields pass the given
						// FieldFilter flags.
						List<KeyValuePair<string, string>> fields = FieldHelper.GetFilteredFields(list, filter);
						DropDownHelper.FillDropDown(fields, control);
					}
				}
			}
		}

		// -----------------------------------------------------------------

		private void ViewsList_OnItemCommand(object sender, DataGridCommandEventArgs e)
		{
			DataTable dt = null;
			int index;
			int itemOrder;

			// CommandArgument is compared with Order values. Up with index 2 on orders 0,1,2 turns
			// the row at 1 into 2 and the row at 2 into 1. Each row's old order is read before
			// that row changes, so the swap holds whichever row is visited first.
			if (e.CommandName == "Up")
			{
				dt = ColumnListDataSet;
				index = int.Parse((string)e.CommandArgument);
				foreach (DataRow row in dt.Rows)
				{
					itemOrder = (int)row["Order"];
					if (itemOrder + 1 == index)
					{
						row["Order"] = index;
					}

					if ((itemOrder) == index)
					{
						row["Order"] = index - 1;
					}
				}
			}
			else if (e.CommandName == "Down")
			{
				// Down mirrors Up: index 1 on orders 0,1,2 turns the row at 2 into 1 and the row
				// at 1 into 2.
				dt = ColumnListDataSet;
				index = int.Parse((string)e.CommandArgument);
				foreach (DataRow row in dt.Rows)
				{
					itemOrder = (int)row["Order"];
					if (itemOrder - 1 == index)
					{
						row["Order"] = index;
					}

					if ((itemOrder) == index)
					{
						row["Order"] = index + 1;
					}
				}
			}

			// Only Up and Down set dt, so any other command reaching this handler causes no
			// rebind.
			if (dt != null)
			{
				BindListData();
			}
		}

		// -----------------------------------------------------------------

		private void ViewsList_OnDelete(object sender, DataGridCommandEventArgs e)
		{
			DataTable dt = ColumnListDataSet;

			// Orders at or above the deleted one drop by one, the deleted row included, before
			// that row is removed. With orders 0,1,2,3 and order 1 deleted, the remaining rows
			// become 0,1,2.
			string key = ViewsList.DataKeys[e.Item.ItemIndex].ToString();
			DataRow[] foundRows = dt.Select("FieldID='" + key + "'");
			if (foundRows.Length > 0)
			{
				int deletedOrder = (int)foundRows[0]["Order"];
				foreach (DataRow row in dt.Rows)
				{
					if ((int)row["Order"] >= deletedOrder)
					{
						row["Order"] = (int)row["Order"] - 1;
					}
				}

				dt.Rows.Remove(foundRows[0]);

				BindListData();
			}
		}

		// ---------------------------------------------------------------------

		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);
		}

		// ---------------------------------------------------------------------

		private void ddlLibrary_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Resets the columns to ID and Title for the new list and rebinds. It then reloads
			// views, field mappings and extra sources from the stored config, so those are matched
			// against the new list's fields.
			RefreshColumnListDataSetColumns();

			BindListData();

			DataSourceConfig dataSourceConfig = (DataSourceConfig)properties["DataSourceConfig"];

			LoadView(dataSourceConfig);

			LoadFields(dataSourceConfig);

			LoadAdditinalDataSources(dataSourceConfig);
		}

		// -----------------------------------------------------------------

		private void RefreshAdditinalDataSourceListView()
		{
			// Passing null rebinds the ListView from the ViewState list without replacing that
			// list.
			LoadAdditinalDataSources(null);
		}

		// -----------------------------------------------------------------

		private void LoadAdditinalDataSources(DataSourceConfig dataSourceConfig)
		{
			// Given a config, the ViewState list is replaced by its AdditionalTasks before
			// binding.
			if (dataSourceConfig != null)
			{
				AdditionalDataSources = dataSourceConfig.AdditionalTasks;
			}

			lvAdditinalDataSources.DataSource = AdditionalDataSources;
			lvAdditinalDataSources.DataBind();
		}

		// -----------------------------------------------------------------

		private void RefreshColumnListDataSetColumns()
		{
			try
			{
				// Does nothing until BindListData has created the table. Rows are cleared before
				// the site is opened, so a failure leaves the grid empty.
				if (ColumnListDataSet != null)
				{
					DataTable dt;
					dt = ColumnListDataSet;
					dt.Rows.Clear();
					using (SPSite site = new SPSite(tbxSiteName.Text))
					{
						using (SPWeb web = site.OpenWeb())
						{
							// Get current list
							SPList list = web.Lists[new Guid(ddlLibrary.SelectedValue)];

							// Create new dataset
							DataRow dr = ColumnListDataSet.NewRow();

							// Adds ID, then Title, with orders taken from the running row count,
							// giving 0 and 1. Width starts at 0, as it does for new rows.
							dr["FieldID"] = SPBuiltInFieldId.ID.ToString();
							dr["DisplayName"] = list.Fields[SPBuiltInFieldId.ID].Title;
							dr["Width"] = 0;
							dr["Order"] = dt.Rows.Count;
							dt.Rows.Add(dr);

							dr = ColumnListDataSet.NewRow();
							dr["FieldID"] = SPBuiltInFieldId.Title.ToString();
							dr["DisplayName"] = list.Fields[SPBuiltInFieldId.Title].Title;
							dr["Width"] = 0;
							dr["Order"] = dt.Rows.Count;
							dt.Rows.Add(dr);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		// ---------------------------------------------------------------------

		private void LoadFields(DataSourceConfig dataSourceConfig)
		{
			// Each mapping dropdown is filled with fields of matching types, then SelectItem
			// receives the stored field ID and a built-in field ID.
			LoadAvailableColumns(ddlTitleColumn, FieldFilter.Text | FieldFilter.Note);
			DropDownHelper.SelectItem(ddlTitleColumn, dataSourceConfig.TaskNameFieldName, SPBuiltInFieldId.Title.ToString());

			LoadAvailableColumns(ddlStartDateColumn, FieldFilter.DateTime);
			DropDownHelper.SelectItem(ddlStartDateColumn, dataSourceConfig.StartDateFieldName, SPBuiltInFieldId.StartDate.ToString());

			LoadAvailableColumns(ddlEndDateColumn, FieldFilter.DateTime);
			// The empty-valued first entry makes the end date optional. An empty end date choice
			// also drops that requirement from the extra-source list filter.
			ddlEndDateColumn.Items.Insert(0, new ListItem{ Text = "[Not use]", Value = string.Empty });
			DropDownHelper.SelectItem(ddlEndDateColumn, dataSourceConfig.EndDateFieldName, SPBuiltInFieldId.TaskDueDate.ToString());

			LoadAvailableColumns(ddlPercentCompletedColumn, FieldFilter.Number);
			ddlPercentCompletedColumn.Items.Insert(0, new ListItem{ Text = "[Not use]", Value = string.Empty });
			DropDownHelper.SelectItem(ddlPercentCompletedColumn, dataSourceConfig.PercentCompletedFieldName, SPBuiltInFieldId.PercentComplete.ToString());

			LoadAvailableColumns(ddlResourceColumn, FieldFilter.All);
			// Choosing the empty resource entry also makes GetProperties set GroupBy1.ID to
			// Guid.Empty, because the first grouping follows the resource mapping.
			ddlResourceColumn.Items.Insert(0, new ListItem { Text = "[Data Source Name]", Value = string.Empty });
			DropDownHelper.SelectItem(ddlResourceColumn, dataSourceConfig.ResourceFieldName, SPBuiltInFieldId.AssignedTo.ToString());

			cbReadOnly.Checked = dataSourceConfig.IsReadOnly;

			cbUserCanChangeView.Checked = dataSourceConfig.UserCanChangeView;

			LoadAvailableColumns(ddlGroupBy2, FieldFilter.All);
			ddlGroupBy2.Items.Insert(0, new ListItem { Text = "[Not use]", Value = string.Empty });

			// GroupBy2 is matched by its GUID string. GetProperties maps the empty '[Not use]'
			// entry back to Guid.Empty.
			DropDownHelper.SelectItem(ddlGroupBy2, dataSourceConfig.GroupBy2.ID.ToString(), string.Empty);

			rbGroupBy1Asc.Checked = dataSourceConfig.GroupBy1.Asc;
			rbGroupBy1Desc.Checked = !dataSourceConfig.GroupBy1.Asc;
			rbGroupBy2Asc.Checked = dataSourceConfig.GroupBy2.Asc;
			rbGroupBy2Desc.Checked = !dataSourceConfig.GroupBy2.Asc;

			// Only a yes/no is shown. GetProperties resolves the actual attachments field name
			// again on save.
			cbShowAttachmentsIcon.Checked = !string.IsNullOrEmpty(dataSourceConfig.AttachmentsFieldName);

			// Assumes NewFormMode is a valid item index of ddlNewFormMode.
			ddlNewFormMode.SelectedIndex = dataSourceConfig.NewFormMode;

			txbDefaultValues.Text = dataSourceConfig.DefaultValues;

			cbShowTitleAsLink.Checked = dataSourceConfig.TitleAsLink;
		}

		// ---------------------------------------------------------------------

		private void btnRefreshSite_OnClick(Object sender, EventArgs e)
		{
			// Load available lists
			LoadLibraries(tbxSiteName.Text);
		}

		// ---------------------------------------------------------------------

		protected override void CreateChildControls()
		{
			// The flag is stored at the end of the first run, so later postbacks skip this block
			// and keep the control values and ViewState the user has changed.
			if (ViewState["DataSourceToolPartTemplate_PostBack"] == null)
			{
				tbxSiteName.Text = GetPropertyValue("SiteName");

				// Load available lists
				LoadLibraries(tbxSiteName.Text);

				// Must follow LoadLibraries, because the column lookups open the library selected
				// there.
				BindListData();

				DataSourceConfig dataSourceConfig = (DataSourceConfig)properties["DataSourceConfig"];

				// Data source results name
				tbDataSourceName.Text = dataSourceConfig.Name;

				// Views and field mappings read ddlLibrary's selection, so they come after
				// LoadLibraries.
				LoadView(dataSourceConfig);

				LoadFields(dataSourceConfig);

				LoadAdditinalDataSources(dataSourceConfig);

				// Numbers are shown as text and parsed back in GetProperties.
				txbFozenColumnCount.Text = dataSourceConfig.FrozenColumnCount.ToString();

				// Task creator
				tbxDefaultTaskDuration.Text = dataSourceConfig.DefaultTaskDuration.ToString();
				cbCreateTaskUsingMouse.Checked = dataSourceConfig.CreateTaskUsingMouse;
				cbSingleTaskIntervalAsLink.Checked = dataSourceConfig.SingleTaskIntervalAsLink;

				tbTitleDisplayFormat.Text = dataSourceConfig.TitleDisplayFormat;
				
				// Mark that CreateChildControls() has been executed 
				ViewState["DataSourceToolPartTemplate_PostBack"] = true;
			}
		}

		// ---------------------------------------------------------------------

		private void LoadView(DataSourceConfig dataSourceConfig)
		{
			// Uses the same view filter and '[All Items]' entry as the extra-source view dropdown,
			// but has no try block, so a site or list error propagates.
			ddlView.Items.Clear();

			List<KeyValuePair<string, string>> views = new List<KeyValuePair<string,string>>();
			if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue))
			{
				using (SPSite site = new SPSite(tbxSiteName.Text))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Get current list
						SPList list = web.Lists[new Guid(ddlLibrary.SelectedValue)];

						// Add list views
						foreach (SPView view in list.Views)
						{
							if (!view.Hidden && !view.RequiresClientIntegration && !view.ReadOnlyView && !view.PersonalView)
							{
								views.Add(new KeyValuePair<string, string>(FieldHelper.ToBracedUpper(view.ID), view.Title));
							}
						}
					}
				}
			}

			DropDownHelper.FillDropDown(views, ddlView);
			
			ddlView.Items.Insert(0, new ListItem("[All Items]", string.Empty)); 
			// An empty stored ViewId selects the '[All Items]' entry.
			DropDownHelper.SelectItem(ddlView, dataSourceConfig.ViewId, string.Empty); 
		}

		// ---------------------------------------------------------------------

		private void LoadLibraries(string siteName)
		{
			// Cleared first, so a failed site open leaves no libraries. The column, view and field
			// loaders then see no selection.
			ddlLibrary.Items.Clear();

			try
			{
				using (SPSite site = new SPSite(siteName))
				{
					using (SPWeb web = site.OpenWeb())
					{
						List<KeyValuePair<string, string>> lists = new List<KeyValuePair<string, string>>();
						foreach (SPList list in web.Lists)
						{
							if (!list.Hidden)
							{
								lists.Add(new KeyValuePair<string, string>(FieldHelper.ToBracedUpper(list.ID), list.Title));
							}
						}

						DropDownHelper.FillDropDown(lists, ddlLibrary);
						// Preselects the stored ListId. When that list is not among the visible
						// lists, the dropdown keeps its default selection.
						ListItem item = ddlLibrary.Items.FindByValue(GetPropertyValue("ListId"));
						if (item != null)
						{
							ddlLibrary.ClearSelection();
							item.Selected = true;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		// ---------------------------------------------------------------------

		public override void LoadProperties(System.Collections.Generic.IDictionary<string, object> props)
		{
			// Only stores the reference; CreateChildControls fills the controls from it later.
			properties = props;
		}

		// ---------------------------------------------------------------------

		private string GetPropertyValue(string key)
		{
			// A missing key reads as an empty string; a present value is converted with ToString.
			if (properties.ContainsKey(key))
			{
				return properties[key].ToString();
			}

			return string.Empty;
		}

		// ---------------------------------------------------------------------

		private System.Collections.Generic.Dictionary<string, object> GetProperties()
		{
			System.Collections.Generic.Dictionary<string, object> toolInformation = new System.Collections.Generic.Dictionary<string, object>();

			// SiteName is stored as typed, even if no libraries could be loaded from it.
			toolInformation.Add("SiteName", tbxSiteName.Text);

			if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue))
			{
				toolInformation.Add("ListId", ddlLibrary.SelectedValue);
			}
			else
			{
				toolInformation.Add("ListId", string.Empty);
			}

			// Starts from a new config, so any setting this method does not assign keeps the
			// type's default.
			DataSourceConfig dataSourceConfig = new DataSourceConfig();

			int frozenColumnCount_;
			// Frozen count text that does not parse keeps the new config's default.
			if (int.TryParse(txbFozenColumnCount.Text, out frozenColumnCount_))
			{
				dataSourceConfig.FrozenColumnCount = frozenColumnCount_;
			}

			dataSourceConfig.ViewId = ddlView.SelectedValue;

			dataSourceConfig.TaskNameFieldName = ddlTitleColumn.SelectedValue;

			dataSourceConfig.StartDateFieldName = ddlStartDateColumn.SelectedValue;

			dataSourceConfig.EndDateFieldName = ddlEndDateColumn.SelectedValue;

			dataSourceConfig.PercentCompletedFieldName = ddlPercentCompletedColumn.SelectedValue;

			dataSourceConfig.ResourceFieldName = ddlResourceColumn.SelectedValue;

			// Group by
			if (string.IsNullOrEmpty(ddlResourceColumn.SelectedValue))
			{
				// The resource mapping doubles as the first grouping. The empty entry gives
				// Guid.Empty; any other value must parse as a GUID.
				dataSourceConfig.GroupBy1.ID = Guid.Empty;
			}
			else
			{
				dataSourceConfig.GroupBy1.ID = new Guid(ddlResourceColumn.SelectedValue);
			}

			dataSourceConfig.GroupBy1.Asc = rbGroupBy1Asc.Checked;

			if (string.IsNullOrEmpty(ddlGroupBy2.SelectedValue))
			{
				dataSourceConfig.GroupBy2.ID = Guid.Empty;
			}
			else
			{
				dataSourceConfig.GroupBy2.ID = new Guid(ddlGroupBy2.SelectedValue);
			}

			dataSourceConfig.GroupBy2.Asc = rbGroupBy2Asc.Checked;

			dataSourceConfig.IsReadOnly = cbReadOnly.Checked;

			dataSourceConfig.AttachmentsFieldName = string.Empty;
			// The attachments field is recorded only if the box is ticked and the list has
			// attachments enabled. Any failure leaves the name empty.
			if (cbShowAttachmentsIcon.Checked)
			{
				try
				{
					using (SPSite site = new SPSite(tbxSiteName.Text))
					{
						using (SPWeb web = site.OpenWeb())
						{
							// Get current list
							SPList list = web.Lists[new Guid(ddlLibrary.SelectedValue)];

							if (list.EnableAttachments)
							{
								dataSourceConfig.AttachmentsFieldName = list.Fields[SPBuiltInFieldId.Attachments].InternalName;
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}

			dataSourceConfig.UserCanChangeView = cbUserCanChangeView.Checked;

			// ---

			DataView dv = ColumnListDataSet.DefaultView;
			// Rows are saved in Order sequence, which requires BindListData to have created
			// ColumnListDataSet. A row whose FieldID is not a GUID, such as an unsaved new row, is
			// skipped by the catch.
			dv.Sort = "Order";

			for (int i = 0; i < dv.Count; i++)
			{
				DataRowView dr = dv[i];

				try
				{
					dataSourceConfig.SelectedColumns.Add(new TaskColumnInfo()
					{
						ID = new Guid((string)dr["FieldID"]),
						Width = (int)dr["Width"]
					});
				}
				catch (Exception)
				{
				}
			}

			dataSourceConfig.NewFormMode = ddlNewFormMode.SelectedIndex;

			dataSourceConfig.DefaultValues = txbDefaultValues.Text;

			dataSourceConfig.TitleAsLink = cbShowTitleAsLink.Checked;

			// The ViewState list itself is assigned to the config.
			dataSourceConfig.AdditionalTasks = AdditionalDataSources;

			if (!string.IsNullOrEmpty(tbDataSourceName.Text))
			{
				dataSourceConfig.Name = tbDataSourceName.Text;
			}
			else
			{
				// Without a typed name, the 'Title [url]' form from GetDataSourceName is used, or
				// an empty string if the list cannot be read.
				dataSourceConfig.Name = GetDataSourceName(tbxSiteName.Text, ddlLibrary.SelectedValue);
			}

			if (!string.IsNullOrEmpty(ddlView.SelectedValue))
			{
				// The view name is set only when a view is chosen. For '[All Items]' the config's
				// default stays.
				dataSourceConfig.ViewName = ddlView.SelectedItem.Text;
			}

			// Task creator
			int defaultTaskDuration_;
			// Durations that are negative or non-numeric fall back to 72; zero is accepted.
			if (int.TryParse(tbxDefaultTaskDuration.Text, out defaultTaskDuration_) && defaultTaskDuration_ >= 0)
			{
				dataSourceConfig.DefaultTaskDuration = defaultTaskDuration_;
			}
			else
			{
				dataSourceConfig.DefaultTaskDuration = 72;
			}
			dataSourceConfig.CreateTaskUsingMouse = cbCreateTaskUsingMouse.Checked;
			dataSourceConfig.SingleTaskIntervalAsLink = cbSingleTaskIntervalAsLink.Checked;
			dataSourceConfig.TitleDisplayFormat = tbTitleDisplayFormat.Text;

			// The config is added under DataSourceConfig, the key that GetProperties' callers and
			// this class's own loaders read alongside SiteName and ListId.
			toolInformation.Add("DataSourceConfig", dataSourceConfig);

			return toolInformation;
		}

		#endregion
	}
}
