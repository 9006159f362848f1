/*
 * Edits the settings of one task data source for a SharePoint web part: a site URL, a list and
 * view in it, the list fields that supply task title, start, end, resource and percent complete,
 * grouping and display flags, an ordered set of grid columns, and a set of extra data sources.
 * LoadProperties hands in a property dictionary, CreateChildControls fills the controls from it on
 * the first request, and the Properties getter builds a fresh dictionary from the controls through
 * SaveProperties. Between requests the column grid is kept as a DataTable and the extra sources as
 * a list in view state, and the grid and list-view handlers edit those and rebind. Most SharePoint
 * lookups reopen the site from a URL text box and the list from a drop-down each time, and many
 * swallow their exceptions, leaving a drop-down empty.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Taxonomy;
using Prirador.ResourceUtilization.Controls;

namespace Prirador.ResourceUtilization.ControlTemplates
{
    /// <summary>
    /// LoadProperties must run before CreateChildControls, because the first-load path and
    /// ApplyDataSource read the saved configuration out of dar.
    /// </summary>
    public class DataSourceToolPartTemplate : ToolPartTemplateBase
    {
        /// <summary>
        /// Property bag received through LoadProperties. LoadProp reads the "SiteName" and "ListId"
        /// entries from it as text, and the "DataSourceConfig" entry is cast to DataSourceConfig
        /// wherever saved settings are needed. It is only read here; SaveProperties builds a new
        /// dictionary instead of writing back to it.
        /// </summary>
        IDictionary<string, Object> dar;

        /// <summary>
        /// As in any ASP.NET user control code-behind, each protected control field is bound to the
        /// control with the same ID in the markup, so these names, spellings included, must match
        /// the IDs there.
        /// </summary>
        protected Label lblDataSourceName;
        protected TextBox tbDataSourceName;
        protected Label lblSiteName;
        protected TextBox tbxSiteName;
        protected Button btnRefreshSite;
        protected Label lblLibraryName;
        protected DropDownList ddlLibrary;
        protected Label ldlViewName;
        protected DropDownList ddlView;
        protected CheckBox cbUserCanChangeView;
        protected Label lblTitleColumn;
        protected DropDownList ddlTitleColumn;
        protected Label lblStartDateColumn;
        protected DropDownList ddlStartDateColumn;
        protected Label ldlEndDateColumn;
        protected DropDownList ddlEndDateColumn;
        protected Label lblResourceColumn;
        protected DropDownList ddlResourceColumn;
        protected Label lblPercentCompletedColumn;
        protected DropDownList ddlPercentCompletedColumn;
        protected Label lblTaskColumns;
        protected UpdatePanel upColumns;
        protected DataGrid ViewsList;
        protected LinkButton lbCreateNewColumn;
        protected Label lblFozenColumnCount;
        protected TextBox txbFozenColumnCount;
        protected Label lblDefaultTaskDuration;
        protected TextBox tbxDefaultTaskDuration;
        protected Label lblDefaultTaskHours;
        protected Label lblTitleDisplayFormat;
        protected TextBox tbTitleDisplayFormat;
        protected Label lblTitleDisplayFormatInfo;
        protected CheckBox cbReadOnly;
        protected CheckBox cbShowAttachmentsIcon;
        protected CheckBox cbShowTitleAsLink;
        protected CheckBox cbSingleTaskIntervalAsLink;
        protected Label Label1;
        protected RadioButton rbGroupBy1Asc;
        protected RadioButton rbGroupBy1Desc;
        protected Label Label2;
        protected DropDownList ddlGroupBy2;
        protected RadioButton rbGroupBy2Asc;
        protected RadioButton rbGroupBy2Desc;
        protected Label lblNewFormMode;
        protected DropDownList ddlNewFormMode;
        protected CheckBox cbCreateTaskUsingMouse;
        protected Label Label3;
        protected TextBox txbDefaultValues;
        protected Label lblColor;
        protected UpdatePanel upColorCoding;
        protected ListView lvAdditinalDataSources;
        protected LinkButton lblAddAdditinalDataSource;
        protected Panel pnlAdditinalDataSource;
        protected Label lbAdditinalDataSourceName;
        protected TextBox tbAdditinalDataSourceName;
        protected Label lblColorCodingName;
        protected TextBox tbAdditinalDataSourceWebURL;
        protected Button bntAdditinalDataSourceRefresh;
        protected Label lblTaskFlag;
        protected DropDownList ddlAdditinalDataSourceList;
        protected Label Label5;
        protected DropDownList ddlAdditinalDataSourceListView;
        protected Label cbAdditinalDataSourceTaskColor;
        protected ColorPicker cpAdditinalDataSourceTaskColor;
        protected Button btnAdditinalDataSourceSave;
        protected Button btnAdditinalDataSourceCancel;

        /// <summary>
        /// Handlers are attached in OnInit so they are in place before postback events are raised
        /// later in the page cycle. ViewsList gets separate handlers for edit, update, cancel and
        /// delete, plus ItemCommand, which the DataGrid also raises for those commands;
        /// ViewsList_ItemCommand acts only on "Up" and "Down".
        /// </summary>
        protected override void OnInit(EventArgs e)
        {            
            btnRefreshSite.Click += new EventHandler(btnRefreshSite_Click);
            ddlLibrary.SelectedIndexChanged += new EventHandler(ddlLibrary_SelectedIndexChanged);

            ViewsList.EditCommand += new DataGridCommandEventHandler(ViewsList_EditCommand);
            ViewsList.UpdateCommand += new DataGridCommandEventHandler(ViewsList_UpdateCommand);
            ViewsList.CancelCommand += new DataGridCommandEventHandler(ViewsList_CancelCommand);        
            ViewsList.ItemCommand += new DataGridCommandEventHandler(ViewsList_ItemCommand);
            ViewsList.DeleteCommand += new DataGridCommandEventHandler(ViewList_OnDeleteCommand);

            lbCreateNewColumn.Click += new EventHandler(lbCreateNewColumn_Click);
            lblAddAdditinalDataSource.Click += new EventHandler(lblAddAdditinalDataSource_Click);
            btnAdditinalDataSourceSave.Click += new EventHandler(btnAdditinalDataSourceSave_Click);
            btnAdditinalDataSourceCancel.Click += new EventHandler(btnAdditinalDataSourceCancel_Click);
            bntAdditinalDataSourceRefresh.Click += new EventHandler(bntAdditinalDataSourceRefresh_Click);
            lvAdditinalDataSources.ItemCommand += new EventHandler<ListViewCommandEventArgs>(lvAdditinalDataSources_ItemCommand);
            ddlAdditinalDataSourceList.SelectedIndexChanged += new EventHandler(ddlAdditinalDataSourceList_SelectedIndexChanged);
        }

        private void ddlAdditinalDataSourceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Picking another extra list refills its view drop-down, passing an empty view ID so
            // the empty-valued "[All Items]" entry is the one asked for.
            LoadViewsOfAdditionalArray(tbAdditinalDataSourceWebURL.Text, this.ddlAdditinalDataSourceList.SelectedValue, string.Empty);
        }

        void lvAdditinalDataSources_ItemCommand(object sender, ListViewCommandEventArgs e)
        {
            // DataItemIndex is the clicked row's position in AdditionalDataSourcesArray, because
            // the list view is bound straight to that list in LoadAdditionalTaskArray. Editing
            // remembers the index in view state so btnAdditinalDataSourceSave_Click writes back to
            // the same entry.
            if (e.CommandName == "EditAdditinalDataSource")
            {
                EditAdditinalDataSource = ((ListViewDataItem)e.Item).DataItemIndex;
                LoadAdditinalDataSource(AdditionalDataSourcesArray[((ListViewDataItem)e.Item).DataItemIndex]);
            }
            // Deleting removes the entry by position, rebinds the list view and closes the panel.
            // The edit index is cleared too, since any stored index could now point at a shifted
            // or missing entry.
            if (e.CommandName == "DeleteAdditinalDataSource")
            {
                AdditionalDataSourcesArray.RemoveAt(((ListViewDataItem)e.Item).DataItemIndex);
                ApplyAdditinlaDataSource();

                EditAdditinalDataSource = null;
                pnlAdditinalDataSource.Visible = false;
            }
        }

        void bntAdditinalDataSourceRefresh_Click(object sender, EventArgs e)
        {
            // Refresh uses the web URL typed into the panel: the lists are reloaded with nothing
            // preselected, then the views of whichever list ends up selected.
            LoadListsOfAdditionalArray(this.tbAdditinalDataSourceWebURL.Text, string.Empty);
            LoadViewsOfAdditionalArray(tbAdditinalDataSourceWebURL.Text, this.ddlAdditinalDataSourceList.SelectedValue, string.Empty);
        }

        void btnAdditinalDataSourceCancel_Click(object sender, EventArgs e)
        {
            // Discards the panel's input; AdditionalDataSourcesArray is unchanged because only the
            // save handler writes to it.
            EditAdditinalDataSource = null;
            pnlAdditinalDataSource.Visible = false;
        }

        void btnAdditinalDataSourceSave_Click(object sender, EventArgs e)
        {
            // The generated name doubles as a check that the URL and list resolve: when
            // GetDataSourceName fails it returns empty, and the handler returns with the panel
            // still open and nothing stored.
            string dsName = GetDataSourceName(tbAdditinalDataSourceWebURL.Text, ddlAdditinalDataSourceList.SelectedValue);

            if (string.IsNullOrEmpty(dsName))
            {
                return;
            }

            // A name typed by the user takes the place of the generated "title [web path]" form.
            if (!string.IsNullOrEmpty(tbAdditinalDataSourceName.Text))
            {
                dsName = tbAdditinalDataSourceName.Text;
            }

            AdditionalDataSource dataSource;
            // A null edit index means the panel was opened through the add link, so a new entry is
            // appended; otherwise the entry at the remembered index is changed in place.
            if (EditAdditinalDataSource == null)
            {
                dataSource = new AdditionalDataSource();
                AdditionalDataSourcesArray.Add(dataSource);
            }
            else
            {
                dataSource = AdditionalDataSourcesArray[EditAdditinalDataSource.Value];
            }

            dataSource.Name = dsName;
            dataSource.SiteUrl = tbAdditinalDataSourceWebURL.Text;
            dataSource.ListId = ddlAdditinalDataSourceList.SelectedValue;
            dataSource.ViewId = ddlAdditinalDataSourceListView.SelectedValue;
            // The empty value belongs to the "[All Items]" entry, which is stored as an empty view
            // name.
            if (!string.IsNullOrEmpty(ddlAdditinalDataSourceListView.SelectedValue))
            {
                dataSource.ViewName = this.ddlAdditinalDataSourceListView.SelectedItem.Text;
            }
            else
            {
                dataSource.ViewName = string.Empty;
            }
            dataSource.TaskColor = cpAdditinalDataSourceTaskColor.GetSelectedColor();

            // The list view is rebound from the array and the panel closed; the next opening
            // starts in add mode unless an edit command sets the index again.
            ApplyAdditinlaDataSource();

            EditAdditinalDataSource = null;
            pnlAdditinalDataSource.Visible = false;
        }

        /// <summary>
        /// Builds "list title [web server-relative URL]": a list titled Tasks on a web at /sites/pm
        /// gives "Tasks [/sites/pm]". Any exception, such as a malformed URL, a list ID that is not
        /// a GUID or a list missing from the web, yields an empty string instead.
        /// </summary>
        static string GetDataSourceName(string siteURL, string listId)
        {
            try
            {
                using (SPSite site = new SPSite(siteURL))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList sList = web.Lists[new Guid(listId)];
                        return string.Format("{0} [{1}]", sList.Title, web.ServerRelativeUrl);
                    }
                }
            }
            catch (Exception)
            {

            }
            return string.Empty;
        }

        void lblAddAdditinalDataSource_Click(object sender, EventArgs e)
        {
            // Starts add mode: the edit index is cleared and the panel is filled from a blank
            // entry whose site URL is the current web, so the list drop-down starts with that
            // web's lists.
            EditAdditinalDataSource = null;
            AdditionalDataSource ds = new AdditionalDataSource();
            ds.SiteUrl = SPContext.Current.Web.Url;
            LoadAdditinalDataSource(ds);
        }

        private void LoadAdditinalDataSource(AdditionalDataSource additionalDataSource)
        {
            // Shared by add and edit. Views are loaded for the list the drop-down ended up
            // selecting after LoadListsOfAdditionalArray, not straight from ListId, so the offered
            // views always belong to the list shown.
            if (additionalDataSource == null)
            {
                throw new ArgumentNullException("additionalDataSource");
            }

            this.pnlAdditinalDataSource.Visible = true;

            this.tbAdditinalDataSourceName.Text = additionalDataSource.Name;
            this.tbAdditinalDataSourceWebURL.Text = additionalDataSource.SiteUrl;
            LoadListsOfAdditionalArray(additionalDataSource.SiteUrl, additionalDataSource.ListId);
            LoadViewsOfAdditionalArray(additionalDataSource.SiteUrl, this.ddlAdditinalDataSourceList.SelectedValue, additionalDataSource.ViewId);

            this.cpAdditinalDataSourceTaskColor.SelectColor(additionalDataSource.TaskColor);
        }

        private void LoadViewsOfAdditionalArray(string sPWebURL, string dataSourceListID, string viewId)
        {
            // Offers only views that are not hidden, need no client integration, are not read-only
            // and are not personal. Any failure, such as an unreachable URL or an empty or
            // non-GUID list ID, is swallowed and leaves just "[All Items]", which is inserted
            // after filling so it always sits first with an empty value.
            this.ddlAdditinalDataSourceListView.Items.Clear();
            List<System.Collections.Generic.KeyValuePair<string, string>> views = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            try
            {
                using (SPSite site = new SPSite(sPWebURL))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList viewsListDataSource = web.Lists[new Guid(dataSourceListID)];
                        foreach (SPView item in viewsListDataSource.Views)
                        {
                            {
                                if (!item.Hidden && !item.RequiresClientIntegration && !item.ReadOnlyView && !item.PersonalView)
                                {
                                    views.Add(new KeyValuePair<string, string>(SharePointHelper.ConvertToString(item.ID), item.Title));
                                }
                            }
                        }
                    }
                }
                DropDownHelper.PopulateDropDown(views, ddlAdditinalDataSourceListView);
            }
            catch (Exception)
            {

            }
            this.ddlAdditinalDataSourceListView.Items.Insert(0, new ListItem("[All Items]", string.Empty));
            DropDownHelper.SelectListItem(ddlAdditinalDataSourceListView, viewId, string.Empty);

        }

        private void LoadListsOfAdditionalArray(string sPWebURL, string selectListId)
        {
            // Offers only visible lists on the given web that carry the fields chosen for the main
            // configuration: the title and start date fields must exist, and the end date and
            // resource fields must exist when one is chosen.
            this.ddlAdditinalDataSourceList.Items.Clear();
            try
            {
                using (SPSite site = new SPSite(sPWebURL))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        List<System.Collections.Generic.KeyValuePair<string, string>> list = new List<System.Collections.Generic.KeyValuePair<string, string>>();
                        foreach (SPList item in web.Lists)
                        {
                            if (!item.Hidden)
                            {
                                // The per-list try skips a list whose field lookup or GUID parse
                                // throws; with no title or start date field selected the parse
                                // fails for every list, so none qualifies.
                                try
                                {
                                    if (item.Fields[new Guid(this.ddlTitleColumn.SelectedValue)] != null &&
                                        item.Fields[new Guid(this.ddlStartDateColumn.SelectedValue)] != null
                                        )
                                    {
                                        if ((string.IsNullOrEmpty(this.ddlEndDateColumn.SelectedValue) || item.Fields[new Guid(this.ddlEndDateColumn.SelectedValue)] != null)
                                            &&
                                            (string.IsNullOrEmpty(this.ddlResourceColumn.SelectedValue) || item.Fields[new Guid(this.ddlResourceColumn.SelectedValue)] != null))
                                        {
                                            list.Add(new KeyValuePair<string, string>(SharePointHelper.ConvertToString(item.ID), item.Title));
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        DropDownHelper.PopulateDropDown(list, this.ddlAdditinalDataSourceList);
                    }
                }
            }
            catch (Exception)
            {

            }
            // Selection runs outside the try, so it also happens on a drop-down left empty by a
            // failure.
            DropDownHelper.SelectListItem(this.ddlAdditinalDataSourceList, selectListId, string.Empty);
        }

        /// <summary>
        /// Grid columns as a DataTable with FieldID (field GUID text, or empty for a column not
        /// chosen yet), DisplayName, Width and Order, kept in view state. It stays null until
        /// ApplyDataSource first runs. Every path here keeps the Order values a run from 0 without
        /// gaps, which the up/down arrows and the edit-index arithmetic rely on.
        /// </summary>
        private DataTable selectedColumnsDataSet
        {
            get
            {
                return (DataTable)ViewState["selectedColumnsDataSet"];
            }
            set
            {
                ViewState["selectedColumnsDataSet"] = value;
            }
        }

        /// <summary>
        /// Extra data sources saved with the configuration. The getter creates and stores an empty
        /// list on first read, and a null assigned through the setter is likewise replaced on the
        /// next read, so callers never get null from it.
        /// </summary>
        private List<AdditionalDataSource> AdditionalDataSourcesArray
        {
            get
            {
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

        /// <summary>
        /// Index into AdditionalDataSourcesArray of the entry open in the edit panel, or null while
        /// the panel adds a new entry or is closed.
        /// </summary>
        private int? EditAdditinalDataSource
        {
            get
            {
                return (int?)ViewState["additionalDataSourcesIndex"];
            }
            set
            {
                ViewState["additionalDataSourcesIndex"] = value;
            }
        }

        void lbCreateNewColumn_Click(object sender, EventArgs e)
        {
            // Requires that ApplyDataSource has already created the table. The new row gets Order
            // equal to the current row count, so after sorting it is the last grid item and its
            // index equals that count: with rows ordered 0, 1, 2 it gets Order 3 and grid item 3
            // is put in edit mode.
            DataTable viewsTable = selectedColumnsDataSet;

            DataRow dataRow = viewsTable.NewRow();
            int rowCount = viewsTable.Rows.Count;

            dataRow["FieldID"] = string.Empty;
            dataRow["DisplayName"] = string.Empty;
            dataRow["Width"] = 0;
            dataRow["Order"] = rowCount;
            viewsTable.Rows.Add(dataRow);

            ViewsList.EditItemIndex = rowCount;
            ApplyDataSource();

            // The edit template's drop-down exists only after DataBind has rebuilt the items with
            // EditItemIndex set, so it is looked up and filled after ApplyDataSource. The duration
            // entry is added by hand because it is not a field of the list.
            DropDownList dropDownList = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");

            if (dropDownList != null)
            {
                LoadAllFields(dropDownList, FieldFilter.All);
                dropDownList.Items.Add(new ListItem { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
            }
        }

        private void ApplyDataSource()
        {
            // On the first call the table is created and stored in view state before it is filled,
            // because SetViewsTableWithDefaults works on selectedColumnsDataSet and does nothing
            // while it is null. Rows then come from the saved configuration when it lists columns,
            // otherwise from the list's ID and Title. Later calls reuse the stored table.
            DataTable viewsTable = new DataTable();
            if (selectedColumnsDataSet == null)
            {
                viewsTable.Columns.Add(new DataColumn("FieldID", typeof(string)));
                viewsTable.Columns.Add(new DataColumn("DisplayName", typeof(string)));
                viewsTable.Columns.Add(new DataColumn("Width", typeof(int)));
                viewsTable.Columns.Add(new DataColumn("Order", typeof(int)));

                selectedColumnsDataSet = viewsTable;

                // dar must have been set by LoadProperties before this first call.
                DataSourceConfig dataSourceConfig = (DataSourceConfig)dar["DataSourceConfig"];

                if (dataSourceConfig != null && dataSourceConfig.SelectedColumns != null && dataSourceConfig.SelectedColumns.Count > 0)
                {
                    CreateViewsTableFromConfig(viewsTable, dataSourceConfig);
                }
                else
                {
                    SetViewsTableWithDefaults();
                }
            }
            else
            {
                viewsTable = selectedColumnsDataSet;

            }

            // Sorting the default view by Order makes each grid item's index equal its row's
            // Order, which the edit and arrow logic depends on.
            DataView view = viewsTable.DefaultView;
            view.Sort = "Order";

            ViewsList.Columns[0].HeaderText = "Column";
            ViewsList.Columns[1].HeaderText = "Width (px)";

            ViewsList.DataSource = view;
            ViewsList.DataBind();

            // Icons are set after every bind because the items are recreated each time. The first
            // item's up arrow and the last item's down arrow are hidden with CSS visibility, which
            // keeps their space in the layout.
            foreach (DataGridItem item in ViewsList.Items)
            {
                LinkButton lbtnEdit = (LinkButton)item.FindControl("lbEdit");
                if (lbtnEdit != null)
                {
                    lbtnEdit.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Edit", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/edit.gif"));
                }

                LinkButton lbtnSave = (LinkButton)item.FindControl("lbSave");
                if (lbtnSave != null)
                {
                    lbtnSave.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Save", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/saveitem.gif"));
                }

                LinkButton lbtnCancel = (LinkButton)item.FindControl("lbCancel");
                if (lbtnCancel != null)
                {
                    lbtnCancel.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />", "Cancel", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/cancel.gif"));
                }

                LinkButton lbtnDown = (LinkButton)item.FindControl("lbDown");
                if (lbtnDown != null)
                {
                    lbtnDown.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Down", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/arrowdown.png"));

                    if (item.ItemIndex == ViewsList.Items.Count - 1)
                    {
                        lbtnDown.Style.Add("visibility", "hidden");
                    }
                }

                LinkButton lbtnUp = (LinkButton)item.FindControl("lbUp");
                if (lbtnUp != null)
                {
                    lbtnUp.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Up", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/arrowup.png"));

                    if (item.ItemIndex == 0)
                    {
                        lbtnUp.Style.Add("visibility", "hidden");
                    }
                }

                LinkButton lbtnDelete = (LinkButton)item.FindControl("lbDelete");
                if (lbtnDelete != null)
                {
                    lbtnDelete.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />", "Delete", ResolveClientUrl("~/_layouts/15/images/Prirador.ResourceUtilization/delete.gif"));
                }
            }
        }

        /// <summary>
        /// Rebuilds grid rows from the saved column list against the list now selected in
        /// ddlLibrary. A column whose field cannot be found is skipped without advancing
        /// itemCounter, so Orders have no gap: saved columns A, B, C with B missing give A at 0 and
        /// C at 1. If the site or list cannot be opened the table stays empty.
        /// </summary>
        private void CreateViewsTableFromConfig(DataTable viewsTable, DataSourceConfig dataSourceConfig)
        {
            try
            {
                using (SPSite site = new SPSite(tbxSiteName.Text))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList sList = web.Lists[new Guid(ddlLibrary.SelectedValue)];

                        DataRow viewsRow;

                        int itemCounter = 0;
                        SPField field;
                        foreach (TaskColumnInfo columnInfo in dataSourceConfig.SelectedColumns)
                        {
                            try
                            {
                                field = columnInfo.ID == PriradorTaskFields.DurationFieldId ? null : sList.Fields[columnInfo.ID];

                                viewsRow = viewsTable.NewRow();

                                // The duration column is not a list field, so it gets a fixed
                                // name. The field lookup above is skipped for it.
                                if (columnInfo.ID == PriradorTaskFields.DurationFieldId)
                                {
                                    viewsRow["FieldID"] = PriradorTaskFields.DurationFieldId.ToString();
                                    viewsRow["DisplayName"] = "Duration";
                                }
                                else
                                {
                                    viewsRow["FieldID"] = field.Id.ToString();
                                    viewsRow["DisplayName"] = field.Title;
                                }

                                viewsRow["Width"] = columnInfo.Width;
                                viewsRow["Order"] = itemCounter;

                                viewsTable.Rows.Add(viewsRow);
                                itemCounter++;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void ViewsList_CancelCommand(object sender, DataGridCommandEventArgs e)
        {
            // Only leaves edit mode; a row added through lbCreateNewColumn_Click stays in the
            // table with an empty FieldID, and SaveProperties drops it because that FieldID does
            // not parse as a GUID.
            ViewsList.EditItemIndex = -1;
            ApplyDataSource();
        }

        private void ViewsList_UpdateCommand(object sender, DataGridCommandEventArgs e)
        {
            if (selectedColumnsDataSet != null)
            {
                DataTable viewsTable = selectedColumnsDataSet;
                // The grid's data key for the item is matched against FieldID text, so a newly
                // added row matches on its empty key. With duplicate FieldIDs only the first match
                // changes, and the field itself changes only when the drop-down has a non-blank
                // selection.
                string itemId = ViewsList.DataKeys[e.Item.ItemIndex].ToString();
                DataRow[] dataRows = viewsTable.Select("FieldID='" + itemId + "'");
                if (dataRows.Length > 0)
                {
                    DataGridItem selectItem = e.Item;
                    DropDownList dropDownList = (DropDownList)selectItem.FindControl("ddlAvailabelFields");
                    if (dropDownList != null && !string.IsNullOrEmpty(dropDownList.SelectedValue.Trim()))
                    {
                        dataRows[0]["FieldID"] = dropDownList.SelectedItem.Value;
                        dataRows[0]["DisplayName"] = dropDownList.SelectedItem.Text;
                    }

                    TextBox txtWidth = (TextBox)selectItem.FindControl("txtWidth");
                    int width;
                    // Text that is not a number keeps the row's width, as the frozen column count does.
                    if (txtWidth != null && int.TryParse(txtWidth.Text.Trim(), out width))
                    {
                        dataRows[0]["Width"] = width;
                    }
                }
            }
            ViewsList.EditItemIndex = -1;
            ApplyDataSource();
        }

        private void ViewsList_EditCommand(object sender, DataGridCommandEventArgs e)
        {
            // EditItemIndex is set before rebinding so the bind renders that item with its edit
            // template.
            ViewsList.EditItemIndex = e.Item.ItemIndex;
            ApplyDataSource();

            // The lookup runs after rebinding, for the same reason as in lbCreateNewColumn_Click.
            // The current FieldID is pre-selected when the list holds it (a new column has none).
            DropDownList dropDownList = (DropDownList)ViewsList.Items[ViewsList.EditItemIndex].FindControl("ddlAvailabelFields");

            if (dropDownList != null)
            {
                LoadAllFields(dropDownList, FieldFilter.All);
                dropDownList.Items.Add(new ListItem { Text = "[Task.Duration]", Value = PriradorTaskFields.DurationFieldId.ToString() });
                string itemId = ViewsList.DataKeys[ViewsList.EditItemIndex].ToString();
                if (dropDownList.Items.FindByValue(itemId) != null)
                    dropDownList.SelectedValue = itemId;
            }
        }

        private void LoadAllFields(DropDownList dropDownList, FieldFilter fieldFilter)
        {
            // Always clears first, so with no library chosen the drop-down ends up empty. There is
            // no try block here: a bad site URL or list ID raises to the caller.
            dropDownList.Items.Clear();

            if (string.IsNullOrEmpty(this.ddlLibrary.SelectedValue))
            {
                return;
            }

            using (SPSite site = new SPSite(tbxSiteName.Text))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList sList = web.Lists[new Guid(this.ddlLibrary.SelectedValue)];
                    List<KeyValuePair<string, string>> collFields = SharePointHelper.GetListFieldsCollection(sList, fieldFilter);
                    DropDownHelper.PopulateDropDown(collFields, dropDownList);
                }
            }
        }

        private void ViewsList_ItemCommand(object sender, DataGridCommandEventArgs e)
        {
            DataTable table = null;
            int order;
            int rowOrder;
            // The command argument is parsed as the clicked row's Order. Up swaps that row with
            // the one before it; rowOrder is read before any write, so each row is tested against
            // its original value and changed at most once. Up on Order 2 turns the row at 1 into 2
            // and the row at 2 into 1.
            if (e.CommandName == "Up")
            {
                table = selectedColumnsDataSet;
                order = int.Parse((string)e.CommandArgument);
                foreach (DataRow row in table.Rows)
                {
                    rowOrder = (int)row["Order"];
                    if (rowOrder + 1 == order)
                    {
                        row["Order"] = order;
                    }

                    if (rowOrder == order)
                    {
                        row["Order"] = (order - 1);
                    }
                }
            }
            else if (e.CommandName == "Down")
            {
                // Down mirrors Up: for Order 1 the row at 2 becomes 1 and the row at 1 becomes 2.
                table = selectedColumnsDataSet;
                order = int.Parse((string)e.CommandArgument);

                foreach (DataRow row in table.Rows)
                {
                    rowOrder = (int)row["Order"];
                    if (rowOrder - 1 == order)
                    {
                        row["Order"] = (order);
                    }

                    if (rowOrder == order)
                    {
                        row["Order"] = (order + 1);
                    }
                }
            }
            // table stays null for every other command, including the edit, update, cancel and
            // delete commands the grid also routes here, so those items are not bound twice.
            if (table != null)
            {
                ApplyDataSource();
            }
        }

        void ViewList_OnDeleteCommand(object sender, DataGridCommandEventArgs e)
        {
            DataTable viewsTable = selectedColumnsDataSet;
            // Every Order at or above the deleted one drops by one, the deleted row included, and
            // then that row is removed: deleting Order 1 from 0, 1, 2, 3 leaves 0, 1, 2.
            DataRow[] dataRows = viewsTable.Select("FieldID='" + ViewsList.DataKeys[e.Item.ItemIndex].ToString() + "'");
            if (dataRows.Length > 0)
            {
                int deletedOrder = (int)dataRows[0]["Order"];
                foreach (DataRow row in viewsTable.Rows)
                {
                    if ((int)row["Order"] >= deletedOrder)
                    {
                        row["Order"] = (int)row["Order"] - 1;
                    }
                }
                viewsTable.Rows.Remove(dataRows[0]);

                ApplyDataSource();
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        private void ddlLibrary_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new list resets the grid to that list's ID and Title columns. Views, field
            // drop-downs and extra data sources are then reloaded with the configuration passed to
            // LoadProperties, so the saved values are offered for selection again and unsaved
            // edits to the extra sources are replaced by the saved ones.
            SetViewsTableWithDefaults();
            ApplyDataSource();

            DataSourceConfig dataSourceConfig = (DataSourceConfig)dar["DataSourceConfig"];
            LoadViews(dataSourceConfig);
            LoadFields(dataSourceConfig);
            LoadAdditionalTaskArray(dataSourceConfig);
        }

        private void ApplyAdditinlaDataSource()
        {
            // Passing null rebinds the list view from the current array without replacing it.
            LoadAdditionalTaskArray(null);
        }

        private void LoadAdditionalTaskArray(DataSourceConfig dataSourceConfig)
        {
            if (dataSourceConfig != null)
            {
                // A config replaces the array as a whole.
                AdditionalDataSourcesArray = dataSourceConfig.AdditionalTasks;
            }
            lvAdditinalDataSources.DataSource = AdditionalDataSourcesArray;
            lvAdditinalDataSources.DataBind();
        }

        private void SetViewsTableWithDefaults()
        {
            // Does nothing while the table is null. Rows are cleared before the site is opened, so
            // a failure leaves the grid empty rather than holding the old columns; otherwise the
            // list's ID and Title fields are added with Width 0 and Orders 0 and 1, named from the
            // list.
            try
            {
                if (selectedColumnsDataSet != null)
                {
                    DataTable viewsTable = selectedColumnsDataSet;
                    viewsTable.Rows.Clear();
                    using (SPSite site = new SPSite(tbxSiteName.Text))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPList sList = web.Lists[new Guid(ddlLibrary.SelectedValue)];

                            // ID
                            DataRow viewsRow1 = selectedColumnsDataSet.NewRow();

                            viewsRow1["FieldID"] = SPBuiltInFieldId.ID.ToString();
                            viewsRow1["DisplayName"] = sList.Fields[SPBuiltInFieldId.ID].Title;
                            viewsRow1["Width"] = 0;
                            viewsRow1["Order"] = viewsTable.Rows.Count;
                            viewsTable.Rows.Add(viewsRow1);

                            // Title
                            DataRow viewsRow2 = selectedColumnsDataSet.NewRow();
                            viewsRow2["FieldID"] = SPBuiltInFieldId.Title.ToString();
                            viewsRow2["DisplayName"] = sList.Fields[SPBuiltInFieldId.Title].Title;
                            viewsRow2["Width"] = 0;
                            viewsRow2["Order"] = viewsTable.Rows.Count;
                            viewsTable.Rows.Add(viewsRow2);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void LoadFields(DataSourceConfig dataSourceConfig)
        {
            // Each role drop-down is filled with fields of matching type and then given the saved
            // field ID, with a built-in field ID as the fallback argument. Optional roles get a
            // first entry with an empty value, which SaveProperties stores as-is. dataSourceConfig
            // must not be null here.
            LoadAllFields(ddlTitleColumn, FieldFilter.Text | FieldFilter.Note);
            DropDownHelper.SelectListItem(ddlTitleColumn, dataSourceConfig.TaskNameFieldName, SPBuiltInFieldId.Title.ToString());

            LoadAllFields(ddlStartDateColumn, FieldFilter.DateTime);
            DropDownHelper.SelectListItem(ddlStartDateColumn, dataSourceConfig.StartDateFieldName, SPBuiltInFieldId.StartDate.ToString());

            LoadAllFields(ddlEndDateColumn, FieldFilter.DateTime);
            this.ddlEndDateColumn.Items.Insert(0, new ListItem("[Not use]", string.Empty));
            DropDownHelper.SelectListItem(ddlEndDateColumn, dataSourceConfig.EndDateFieldName, SPBuiltInFieldId.TaskDueDate.ToString());

            LoadAllFields(ddlPercentCompletedColumn, FieldFilter.Number);
            this.ddlPercentCompletedColumn.Items.Insert(0, new ListItem("[Not use]", string.Empty));
            DropDownHelper.SelectListItem(ddlPercentCompletedColumn, dataSourceConfig.PercentCompletedFieldName, SPBuiltInFieldId.PercentComplete.ToString());

            LoadAllFields(ddlResourceColumn, FieldFilter.All);
            this.ddlResourceColumn.Items.Insert(0, new ListItem("[Data Source Name]", string.Empty));
            DropDownHelper.SelectListItem(ddlResourceColumn, dataSourceConfig.ResourceFieldName, SPBuiltInFieldId.AssignedTo.ToString());

            cbReadOnly.Checked = dataSourceConfig.IsReadOnly;
            cbUserCanChangeView.Checked = dataSourceConfig.UserCanChangeView;

            LoadAllFields(ddlGroupBy2, FieldFilter.All);
            this.ddlGroupBy2.Items.Insert(0, new ListItem("[Not use]", string.Empty));
            // GroupBy1 has no drop-down of its own: SaveProperties derives it from the resource
            // column, so only its direction is restored here.
            DropDownHelper.SelectListItem(ddlGroupBy2, dataSourceConfig.GroupBy2.ID.ToString(), string.Empty);

            rbGroupBy1Asc.Checked = dataSourceConfig.GroupBy1.Asc;
            rbGroupBy1Desc.Checked = !dataSourceConfig.GroupBy1.Asc;

            rbGroupBy2Asc.Checked = dataSourceConfig.GroupBy2.Asc;
            rbGroupBy2Desc.Checked = !dataSourceConfig.GroupBy2.Asc;

            // The box reflects whether an attachments field name was saved, not the list's current
            // attachment setting.
            cbShowAttachmentsIcon.Checked = !string.IsNullOrEmpty(dataSourceConfig.AttachmentsFieldName);

            // New form mode is stored as the drop-down's index, so the order of its markup items
            // defines the stored values.
            ddlNewFormMode.SelectedIndex = dataSourceConfig.NewFormMode;

            txbDefaultValues.Text = dataSourceConfig.DefaultValues;

            cbShowTitleAsLink.Checked = dataSourceConfig.TitleAsLink;
        }

        private void btnRefreshSite_Click(object sender, EventArgs e)
        {
            // Only the library drop-down is refilled for the typed URL; views, fields and grid
            // columns follow when the library selection changes.
            LoadLists(tbxSiteName.Text);
        }

        protected override void CreateChildControls()
        {
            // The view-state flag limits this to the first request; on postbacks the controls, the
            // column table and the extra source list keep what view state restored. The library
            // drop-down is filled first because ApplyDataSource, LoadViews and LoadFields all open
            // the list selected in it.
            if (ViewState["DataSourceToolPartTemplate_PostBack"] == null)
            {
                tbxSiteName.Text = LoadProp("SiteName");

                LoadLists(tbxSiteName.Text);

                ApplyDataSource();

                DataSourceConfig dataSourceConfig = (DataSourceConfig)dar["DataSourceConfig"];
                // The property bag must hold a non-null DataSourceConfig here.
                tbDataSourceName.Text = dataSourceConfig.Name;

                LoadViews(dataSourceConfig);
                LoadFields(dataSourceConfig);

                LoadAdditionalTaskArray(dataSourceConfig);

                txbFozenColumnCount.Text = dataSourceConfig.FrozenColumnCount.ToString();
                
                this.tbxDefaultTaskDuration.Text = dataSourceConfig.DefaultTaskDuration.ToString();
                this.cbCreateTaskUsingMouse.Checked = dataSourceConfig.CreateTaskUsingMouse;

                this.cbSingleTaskIntervalAsLink.Checked = dataSourceConfig.SingleTaskIntervalAsLink;

                this.tbTitleDisplayFormat.Text = dataSourceConfig.TitleDisplayFormat;

                ViewState["DataSourceToolPartTemplate_PostBack"] = true;

            }
        }

        private void LoadViews(DataSourceConfig dataSourceConfig)
        {
            // Same view filter as LoadViewsOfAdditionalArray, for the main list, but without a try
            // block, so failures to open the site or list propagate. With no library chosen only
            // "[All Items]" is offered.
            ddlView.Items.Clear();
            List<System.Collections.Generic.KeyValuePair<string, string>> views = new List<System.Collections.Generic.KeyValuePair<string, string>>();

            if (!string.IsNullOrEmpty(this.ddlLibrary.SelectedValue))
            {
                using (SPSite site = new SPSite(tbxSiteName.Text))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList viewsListDataSource = web.Lists[new Guid(this.ddlLibrary.SelectedValue)];
                        foreach (SPView item in viewsListDataSource.Views)
                        {
                            {
                                if (!item.Hidden && !item.RequiresClientIntegration && !item.ReadOnlyView && !item.PersonalView)
                                {
                                    views.Add(new KeyValuePair<string, string>(SharePointHelper.ConvertToString(item.ID), item.Title));
                                }
                            }
                        }
                    }
                }
            }

            DropDownHelper.PopulateDropDown(views, ddlView);

            this.ddlView.Items.Insert(0, new ListItem("[All Items]", string.Empty));
            DropDownHelper.SelectListItem(ddlView, dataSourceConfig.ViewId, string.Empty);

        }

        void LoadLists(string siteURL)
        {
            // Lists every visible list of the web and reselects the ListId from the property bag
            // rather than the current choice, so a refresh goes back to the saved list when the
            // web has it. Any failure leaves the drop-down empty. ClearSelection comes first
            // because a DropDownList cannot render with more than one item selected.
            this.ddlLibrary.Items.Clear();

            try
            {
                using (SPSite site = new SPSite(siteURL))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        List<System.Collections.Generic.KeyValuePair<string, string>> list = new List<System.Collections.Generic.KeyValuePair<string, string>>();
                        foreach (SPList item in web.Lists)
                        {
                            if (!item.Hidden)
                            {
                                list.Add(new KeyValuePair<string, string>(SharePointHelper.ConvertToString(item.ID), item.Title));
                            }
                        }
                        DropDownHelper.PopulateDropDown(list, this.ddlLibrary);
                        ListItem listItem = this.ddlLibrary.Items.FindByValue(LoadProp("ListId"));
                        if (listItem != null)
                        {
                            this.ddlLibrary.ClearSelection();
                            listItem.Selected = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Only keeps the reference; the controls are filled later in CreateChildControls.
            this.dar = props;
        }

        private string LoadProp(string p)
        {
            // A missing key gives an empty string; a present value is turned to text with
            // ToString.
            if (dar.ContainsKey(p))
            {
                return dar[p].ToString();
            }
            return string.Empty;
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                // Each read builds a new dictionary from the current control values.
                return SaveProperties();
            }

        }

        private Dictionary<string, Object> SaveProperties()
        {
            // Writes three keys: "SiteName", "ListId" (empty when no library is chosen) and
            // "DataSourceConfig", a new object filled from the controls rather than the one that
            // was loaded.
            Dictionary<string, object> props = new Dictionary<string, object>();
            props.Add("SiteName", tbxSiteName.Text);
            if (!string.IsNullOrEmpty(ddlLibrary.SelectedValue))
            {
                props.Add("ListId", ddlLibrary.SelectedValue);
            }
            else
            {
                props.Add("ListId", string.Empty);
            }
            DataSourceConfig dataSourceConfig = new DataSourceConfig();

            int res;

            // A frozen column count that is not a number leaves the DataSourceConfig default in
            // place.
            if (int.TryParse(txbFozenColumnCount.Text, out res))
            {
                dataSourceConfig.FrozenColumnCount = res;
            }

            dataSourceConfig.ViewId = ddlView.SelectedValue;
            dataSourceConfig.TaskNameFieldName = ddlTitleColumn.SelectedValue;
            dataSourceConfig.StartDateFieldName = ddlStartDateColumn.SelectedValue;
            dataSourceConfig.EndDateFieldName = ddlEndDateColumn.SelectedValue;
            dataSourceConfig.PercentCompletedFieldName = ddlPercentCompletedColumn.SelectedValue;
            dataSourceConfig.ResourceFieldName = ddlResourceColumn.SelectedValue;

            // The first grouping always follows the resource column; the "[Data Source Name]"
            // entry's empty value becomes Guid.Empty.
            if (string.IsNullOrEmpty(this.ddlResourceColumn.SelectedValue))
            {
                dataSourceConfig.GroupBy1.ID = Guid.Empty;
            }
            else
            {
                dataSourceConfig.GroupBy1.ID = new Guid(this.ddlResourceColumn.SelectedValue);
            }
            dataSourceConfig.GroupBy1.Asc = rbGroupBy1Asc.Checked;

            if (string.IsNullOrEmpty(this.ddlGroupBy2.SelectedValue))
            {
                dataSourceConfig.GroupBy2.ID = Guid.Empty;
            }
            else
            {
                dataSourceConfig.GroupBy2.ID = new Guid(this.ddlGroupBy2.SelectedValue);
            }
            dataSourceConfig.GroupBy2.Asc = rbGroupBy2Asc.Checked;

            dataSourceConfig.IsReadOnly = cbReadOnly.Checked;

            // The attachments field is stored only when the box is checked and the list has
            // attachments enabled; any failure while checking leaves it empty.
            dataSourceConfig.AttachmentsFieldName = string.Empty;
            if (cbShowAttachmentsIcon.Checked)
            {
                try
                {
                    using (SPSite site = new SPSite(tbxSiteName.Text))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPList viewsListDataSource = web.Lists[new Guid(this.ddlLibrary.SelectedValue)];
                            if (viewsListDataSource.EnableAttachments)
                            {
                                dataSourceConfig.AttachmentsFieldName = viewsListDataSource.Fields[SPBuiltInFieldId.Attachments].InternalName;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            dataSourceConfig.UserCanChangeView = cbUserCanChangeView.Checked;

            // Requires the column table to exist. Columns are saved in Order sequence with ID and
            // Width only; a row whose FieldID is not a GUID, such as a new column never updated,
            // is skipped by the catch.
            DataView view = selectedColumnsDataSet.DefaultView;
            view.Sort = "Order";

            for (int row = 0; row < view.Count; row++)
            {
                DataRowView dataRow = view[row];

                try
                {
                    dataSourceConfig.SelectedColumns.Add(new TaskColumnInfo
                    {
                        ID = new Guid((string)dataRow["FieldID"]),
                        Width = (int)dataRow["Width"],
                    });
                }
                catch (Exception)
                {
                }
            }

            dataSourceConfig.NewFormMode = this.ddlNewFormMode.SelectedIndex;
            dataSourceConfig.DefaultValues = txbDefaultValues.Text;

            dataSourceConfig.TitleAsLink = cbShowTitleAsLink.Checked;

            dataSourceConfig.AdditionalTasks = AdditionalDataSourcesArray;

            // Without a typed name the name is generated as for extra sources, and it is empty if
            // the site or list cannot be opened.
            if (!string.IsNullOrEmpty(this.tbDataSourceName.Text))
            {
                dataSourceConfig.Name = tbDataSourceName.Text;
            }
            else
            {
                dataSourceConfig.Name = GetDataSourceName(tbxSiteName.Text, ddlLibrary.SelectedValue);
            }

            // With "[All Items]" chosen, ViewName is left unset.
            if (!string.IsNullOrEmpty(ddlView.SelectedValue))
            {
                dataSourceConfig.ViewName = this.ddlView.SelectedItem.Text;
            }

            {
                int duration;
                // Non-numeric or negative text gives 72: "abc" and "-5" both store 72, while "0"
                // stores 0.
                if (int.TryParse(this.tbxDefaultTaskDuration.Text, out duration) && duration >= 0)
                {
                    dataSourceConfig.DefaultTaskDuration = duration;
                }
                else
                {
                    dataSourceConfig.DefaultTaskDuration = 72;
                }

                dataSourceConfig.CreateTaskUsingMouse = cbCreateTaskUsingMouse.Checked;

                dataSourceConfig.SingleTaskIntervalAsLink = cbSingleTaskIntervalAsLink.Checked;

                dataSourceConfig.TitleDisplayFormat = tbTitleDisplayFormat.Text;

                props.Add("DataSourceConfig", dataSourceConfig);

                return props;
            }
        }
    }
}
