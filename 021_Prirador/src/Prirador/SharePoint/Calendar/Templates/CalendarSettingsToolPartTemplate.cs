/*
 * Edits the general settings of the calendar web part: default view, drill-down, localization,
 * legend, event formats, widths, theme, allowed users and groups, and the order, visibility and
 * titles of the view tabs. A host passes saved settings through LoadProperties.
 * CreateChildControls then fills the choice lists and, only if settings were passed, copies them
 * into the controls and builds the tab table. The tab table lives in ViewState under "_ourTable"
 * and is the state the grid handlers share: they save posted checkboxes and titles into it,
 * reorder it and rebind the grid. Reading Properties turns the current control values back into a
 * new dictionary.
 */
namespace Prirador.SharePoint.Calendar.Templates
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using System.Collections;

    /// <summary>
    /// Implements a UI for General settings of Calendar Web Part.
    /// </summary>
    [CLSCompliant(false)]
    public class CalendarSettingsToolPartTemplate : CalendarToolPartTemplateBase
    {
        protected DropDownList ViewType;

        protected DropDownList DrillDown;
        protected DropDownList ddLocalization;
        protected DataGrid ViewsList;

        protected Literal ltrDefaultView;
        protected Literal ltrWarning;
        protected Literal ltrDrillDown;
        protected Literal ltrViewOrder;
        protected Literal ltrSelectLocalization;

        protected Literal ltLegendItemWidth;
        protected TextBox tbLegendItemWidth;
        protected CheckBox cbShowLegend;

        protected TextBox tbETF;
        protected Literal ltrETF;

        protected TextBox tbEDF;
        protected Literal ltrEDF;

        protected Literal ltTooltopWidth;
        protected TextBox tbTooltipWidth;

        protected Literal ltrSelectTheme;
        protected DropDownList ddWpTheme;
        protected CheckBox cbSaveLastTab;
        protected CheckBox cbShowUserDataSourceFilter;

        protected Literal ltSelectAllowedUsers;
        protected RadioButtonList rblAllowedUsers;
        protected CheckBoxList cblAllowedGroups;
        protected PeopleEditor peAllowedUsers;
        protected Literal ltAllowedGroups;
        protected Literal ltAllowedUsers;
        
        /// <summary>
        /// Saved settings handed in by LoadProperties. This is null until that call, and is read by
        /// GetParameter and by the first build of the tab table.
        /// </summary>
        private IDictionary<string, object> calToolMangerProps;
        /// <summary>
        /// Set to true only by LoadProperties. It decides whether CreateChildControls loads saved
        /// values and builds the tab table.
        /// </summary>
        private bool parentIsManagerPanel;

        protected override void OnInit(EventArgs e)
        {
            // Event wiring is not kept across postbacks, so the grid's command handlers are
            // attached on every request.
            InitializeControl();
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            // cut out ViewState between async postbacks
            if (!ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack && this.ViewState["_ourTable"] != null)
            {
                // On a full postback, posted checkbox and title edits from the grid are written
                // into the tab table before any handler rebinds the grid.
                SaveTabsSettingsForm(true);
            }

            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Labels are set on every request just before rendering.
            LocalizeGeneralSettings();
            base.OnPreRender(e);
        }      
        
        private void InitializeControl()
        {
            ViewsList.EditCommand += new DataGridCommandEventHandler(ViewsList_Edit);
            ViewsList.UpdateCommand += new DataGridCommandEventHandler(ViewsList_Update);
            ViewsList.CancelCommand += new DataGridCommandEventHandler(ViewsList_Cancel);
            ViewsList.ItemCommand += new DataGridCommandEventHandler(ViewsList_ItemCommand);
        }

        private void LocalizeGeneralSettings()
        {
            ltrDefaultView.Text = Utilities.GetLocalizedString("GeneralToolPart_DefaultView");
            ltrWarning.Text = Utilities.GetLocalizedString("GeneralToolPart_Warning");
            ltrDrillDown.Text = Utilities.GetLocalizedString("GeneralToolPart_DrillDown");
            ltrViewOrder.Text = Utilities.GetLocalizedString("GeneralToolPart_ViewOrder");
            ltrSelectLocalization.Text = Utilities.GetLocalizedString("GeneralToolPart_SelectLocalization");
            // The leading space puts a gap between the box and its text. The same is done for the
            // other checkbox and radio texts.
            cbShowLegend.Text = " " + Utilities.GetLocalizedString("GeneralToolPart_ShowLegend");
            ltrETF.Text = Utilities.GetLocalizedString("GeneralToolPart_EventTimeFormat");
            ltrEDF.Text = Utilities.GetLocalizedString("GeneralToolPart_EventDateFormat");
            ltrSelectTheme.Text = Utilities.GetLocalizedString("GeneralToolPart_SelectTheme");
            cbSaveLastTab.Text = " " + Utilities.GetLocalizedString("GeneralToolPart_SaveLastTab");
            cbShowUserDataSourceFilter.Text = " " + Utilities.GetLocalizedString("DataSourceFilter_ShowUserDataSourceFilter");
            ltLegendItemWidth.Text = " " + Utilities.GetLocalizedString("GeneralToolPart_LegendItemWidth");
            ltTooltopWidth.Text = Utilities.GetLocalizedString("GeneralToolPart_TooltipWidth");
            ltSelectAllowedUsers.Text = Utilities.GetLocalizedString("GeneralToolPart_SelectAllowedUsers");
            ltAllowedUsers.Text = Utilities.GetLocalizedString("GeneralToolPart_AllowedUsers");
            ltAllowedGroups.Text = Utilities.GetLocalizedString("GeneralToolPart_AllowedGroups");
            // Requires the radio list to hold at least two items.
            rblAllowedUsers.Items[0].Text = " " + Utilities.GetLocalizedString("GeneralToolPart_AllDefaultUsers");
            rblAllowedUsers.Items[1].Text = " " + Utilities.GetLocalizedString("GeneralToolPart_OnlySelectedUsers");

            // The picker accepts only users, allows names to be typed in and may be left empty.
            // Validation of typed entries stays on.
            peAllowedUsers.AllowEmpty = peAllowedUsers.AllowTypeIn = true;
            peAllowedUsers.SelectionSet = "User";
            peAllowedUsers.ValidatorEnabled = true;
        }

        protected override void CreateChildControls()
        {
            // Lists are filled first so that LoadCalendarParameters can find saved values with
            // FindByValue. A saved value that is not in a list is ignored.
            InitializeCalendarParameters();
            base.CreateChildControls();

            // Without LoadProperties there are no saved settings, so the controls keep their
            // defaults and no tab table is built here.
            if (parentIsManagerPanel)
            {
                InitializeTabsSettings();
                LoadCalendarParameters();
            }
        }

        internal override void Reset()
        {

            // Dropping the table makes the next InitializeTabsSettings rebuild it from the saved
            // ShowTabsParameters, which discards unsaved grid edits.
            if (this.ViewState["_ourTable"] != null)
            {
                this.ViewState["_ourTable"] = null;
            }                 

            base.Reset();
        }


        public override IDictionary<string, object> Properties
        {
            // Built fresh from the controls on each read, so it reflects edits made in the current
            // request.
            get { return GetCalendarParameters(); }
        }

        private IDictionary<string, object> GetCalendarParameters()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("DefaultCalendarView", ViewType.SelectedValue);
            parameters.Add("DrillDownEnabled", DrillDown.SelectedValue);
            // Tab settings come from the ViewState table, not from the grid controls. Grid edits
            // count only once SaveTabsSettingsForm has stored them.
            parameters.Add("ShowTabsParameters", GetShowTabsParametersFromViewState());
            parameters.Add("Localization", ddLocalization.SelectedValue);
            // Booleans are stored in lower case, so True becomes "true". bool.Parse reads either
            // form back.
            parameters.Add("ShowLegend", cbShowLegend.Checked.ToString().ToLower());
            parameters.Add("ETF", tbETF.Text.Trim());
            parameters.Add("EDF", tbEDF.Text.Trim());

            int tmp = -1;
            // TryParse overwrites tmp, so blank or non-numeric text is stored as "0", not "-1".
            // For example, "120" is stored as "120" and "abc" as "0".
            int.TryParse(tbLegendItemWidth.Text.Trim(), out tmp);
            parameters.Add("LegendItemWidth", tmp.ToString());

            tmp = -1;
            int.TryParse(tbTooltipWidth.Text.Trim(), out tmp);
            parameters.Add("TooltipWidth", tmp.ToString());

            parameters.Add("SaveLastView", cbSaveLastTab.Checked.ToString().ToLower());
            parameters.Add("WPTheme", ddWpTheme.SelectedValue);
            parameters.Add("ShowUserDataSourceFilter", cbShowUserDataSourceFilter.Checked.ToString().ToLower());

            // Only the value "1" limits access. Any other choice stores both lists as empty
            // strings, which LoadCalendarParameters reads as no restriction.
            if (rblAllowedUsers.SelectedValue == "1")
            {
                List<string> selectedGroups = new List<string>();
                foreach (ListItem item in cblAllowedGroups.Items)
                {
                    if (item.Selected)
                    {
                        selectedGroups.Add(item.Value);
                    }
                }

                if (selectedGroups.Count > 0)
                {
                    // Names are joined with the "^#~#^" separator, so groups A and B give
                    // "A^#~#^B". LoadCalendarParameters splits on the same separator.
                    parameters.Add("AllowedGroups", string.Join("^#~#^", selectedGroups.ToArray()));
                }
                else 
                {
                    parameters.Add("AllowedGroups", string.Empty);
                }

                // The list is reused for user keys, and only entities the picker resolved are
                // kept.
                selectedGroups = new List<string>();
                foreach (PickerEntity entity in peAllowedUsers.ResolvedEntities)
                {
                    if (entity.IsResolved)
                    {
                        selectedGroups.Add(entity.Key);
                    }
                }

                if (selectedGroups.Count > 0)
                {
                    parameters.Add("AllowedUsers", string.Join("^#~#^", selectedGroups.ToArray()));
                }
                else
                {
                    parameters.Add("AllowedUsers", string.Empty);
                }
            }
            else
            {
                parameters.Add("AllowedUsers", string.Empty);
                parameters.Add("AllowedGroups", string.Empty);
            }

            return parameters;
        }

        private ShowTabsParameters GetShowTabsParametersFromViewState() 
        {
            if (this.ViewState["_ourTable"] != null) 
            {
                // The table is copied, and rows are read in storage order, not sorted by Order.
                // Each row's TitleValue, the raw string rather than the localized Title, becomes
                // the tab title.
                DataTable tabsTable = ((DataTable)this.ViewState["_ourTable"]).Copy();
                ShowTabsParameters result = new ShowTabsParameters();
                result.TabSettings = new List<ShowTabSetting>();
                foreach (DataRow item in tabsTable.Rows)
                {
                    ShowTabSetting setting = new ShowTabSetting();
                    setting.TabId = item["Id"].ToString();
                    setting.TabTitle = item["TitleValue"].ToString();
                    setting.TabOrder = (int)item["Order"];
                    setting.TabShowing = (bool)item["AllowShow"];
                    result.TabSettings.Add(setting);                    
                }

                return result;
            }

            // With no table yet, an empty ShowTabsParameters is returned.
            return new ShowTabsParameters();
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            // Only stores the settings; CreateChildControls applies them. For them to be loaded,
            // this call has to come before child controls are created.
            calToolMangerProps = props;
            parentIsManagerPanel = true;
        }

        private string GetParameter(string parameterName)
        {
            // A missing key gives an empty string, which each load step treats as keeping the
            // control's current value.
            if (calToolMangerProps.ContainsKey(parameterName))
            {
                return (string)calToolMangerProps[parameterName];
            }
            else
            {
                return string.Empty;
            }
        }

        private void LoadCalendarParameters()
        {
            // A dropdown value is applied only when the saved value exists in the list; otherwise
            // the current selection stays.
            if (!String.IsNullOrEmpty(GetParameter("DefaultCalendarView")))
            {
                ListItem item = ViewType.Items.FindByValue(GetParameter("DefaultCalendarView"));
                if (item != null)
                {
                    ViewType.ClearSelection();
                    item.Selected = true;
                }
            }

            if (!String.IsNullOrEmpty(GetParameter("DrillDownEnabled")))
            {
                ListItem item = DrillDown.Items.FindByValue(GetParameter("DrillDownEnabled"));
                if (item != null)
                {
                    DrillDown.ClearSelection();
                    item.Selected = true;
                }
            }

            if (!String.IsNullOrEmpty(GetParameter("Localization")))
            {
                ListItem item = ddLocalization.Items.FindByValue(GetParameter("Localization"));
                if (item != null)
                {
                    ddLocalization.ClearSelection();
                    item.Selected = true;
                }
            }

            if (!String.IsNullOrEmpty(GetParameter("ShowLegend")))
            {
                // bool.Parse accepts "true" or "True" in any casing but throws on any other
                // non-empty text.
                bool showLegend = bool.Parse(GetParameter("ShowLegend"));
                cbShowLegend.Checked = showLegend;
            }

            if (!string.IsNullOrEmpty(GetParameter("ETF")))
            {
                tbETF.Text = GetParameter("ETF");
            }

            if (!string.IsNullOrEmpty(GetParameter("EDF")))
            {
                tbEDF.Text = GetParameter("EDF");
            }

            if (!string.IsNullOrEmpty(GetParameter("LegendItemWidth")))
            {
                // Only a positive width is shown. 0, a negative number or non-numeric text leaves
                // the box empty, so a saved "0" gives "".
                int tmp = -1;
                int.TryParse(GetParameter("LegendItemWidth"), out tmp);
                if (tmp > 0)
                {
                    tbLegendItemWidth.Text = tmp.ToString();
                }
                else
                {
                    tbLegendItemWidth.Text = "";
                }
            }

            if (!string.IsNullOrEmpty(GetParameter("TooltipWidth")))
            {
                int tmp = -1;
                int.TryParse(GetParameter("TooltipWidth"), out tmp);
                // Widths below 300 are raised to 300. A saved "250", or non-numeric text parsed as
                // 0, shows as "300".
                if (tmp >= 300)
                {
                    tbTooltipWidth.Text = tmp.ToString();
                }
                else
                {
                    tbTooltipWidth.Text = "300";
                }
            }

            if (!string.IsNullOrEmpty(GetParameter("SaveLastView")))
            {
                cbSaveLastTab.Checked = bool.Parse(GetParameter("SaveLastView"));
            }

            if (!string.IsNullOrEmpty(GetParameter("WPTheme")))
            {
                ListItem item = ddWpTheme.Items.FindByValue(GetParameter("WPTheme"));
                if (item != null)
                {
                    ddWpTheme.ClearSelection();
                    item.Selected = true;
                }
            }

            if (!string.IsNullOrEmpty(GetParameter("ShowUserDataSourceFilter")))
            {
                cbShowUserDataSourceFilter.Checked = bool.Parse(GetParameter("ShowUserDataSourceFilter"));
            }

            // Starts at "0" (no restriction). A non-empty saved group list or user list switches
            // it to "1".
            rblAllowedUsers.SelectedValue = "0";
            if (!string.IsNullOrEmpty(GetParameter("AllowedGroups")))
            {
                rblAllowedUsers.SelectedValue = "1";
                cblAllowedGroups.Enabled = peAllowedUsers.Enabled = true;
                // Saved group names are split on the separator, dropping empty pieces. Only groups
                // still present as checkbox items can be ticked, so names of groups no longer in
                // the site are skipped.
                List<string> savedGroups = new List<string>(GetParameter("AllowedGroups").Split(new string[] { "^#~#^" }, StringSplitOptions.RemoveEmptyEntries));

                foreach (ListItem item in cblAllowedGroups.Items)
                {
                    if (savedGroups.Contains(item.Value))
                    {
                        item.Selected = true;
                    }
                }

            }

            if (!string.IsNullOrEmpty(GetParameter("AllowedUsers")))
            {
                rblAllowedUsers.SelectedValue = "1";
                string[] savedUsers = GetParameter("AllowedUsers").Split(new string[] { "^#~#^" }, StringSplitOptions.RemoveEmptyEntries);

                if (savedUsers != null && savedUsers.Length > 0)
                {
                    ArrayList pickerEntities = new ArrayList();
                    // Each saved key is wrapped in a PickerEntity and run through ValidateEntity.
                    // UpdateEntities then loads the whole list into the picker at once.
                    foreach (string userKey in savedUsers)
                    {
                        PickerEntity entity = new PickerEntity();
                        entity.Key = userKey;
                        entity = peAllowedUsers.ValidateEntity(entity);
                        pickerEntities.Add(entity);
                    }

                    if (pickerEntities.Count > 0) { peAllowedUsers.UpdateEntities(pickerEntities); }
                }
            }
        }

        private void InitializeCalendarParameters()
        {
            // Lists are cleared before filling because CreateChildControls runs on every request
            // and would otherwise add duplicate items.
            ViewType.Items.Clear();
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_DayView"), "Day"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_WeekView"), "Week"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_MonthView"), "Month"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_YearView"), "Year"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_WorkWeekView"), "WorkWeek"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_TaskDaysView"), "TaskDays"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_TaskHoursView"), "TaskHours"));
            ViewType.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_MultiSource"), "MultiSource"));

            DrillDown.Items.Clear();
            DrillDown.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_DrillDownEnabled"), "true"));
            DrillDown.Items.Add(new ListItem(Utilities.GetLocalizedString("GeneralToolPart_DrillDownDisabled"), "false"));

            ddLocalization.DataSource = Utilities.GetLocaleNames();
            ddLocalization.DataBind();

            ddWpTheme.Items.Clear();
            // Theme choices are the .css files in the Prirador.Calendar Styles folder under
            // _layouts/15. The file name without its extension serves as both text and value.
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/15/Prirador.Calendar/Styles/"));
            System.IO.FileInfo[] files = dir.GetFiles("*.css");
            foreach (System.IO.FileInfo item in files)
            {
                // Removes the four characters of the extension at its last occurrence, so
                // "Blue.css" gives "Blue".
                string fName = item.Name.Remove(item.Name.LastIndexOf(item.Extension), 4);
                ddWpTheme.Items.Add(new ListItem(fName, fName));
            }

            cblAllowedGroups.Items.Clear();
            // Every group of the current site is offered by name, and that name is also what
            // GetCalendarParameters saves.
            foreach (SPGroup group in SPContext.Current.Web.Groups)
            {
                cblAllowedGroups.Items.Add(new ListItem(group.Name, group.Name));
            }
        }
        
        /// <summary>
        /// Builds the tab table only when ViewState has none, and rebinds the grid sorted by Order
        /// on every call. Callers that change the table must store it in ViewState first, because
        /// binding uses the stored copy.
        /// </summary>
        private void InitializeTabsSettings()
        {
            DataTable ourTable = new DataTable();
            if (this.ViewState["_ourTable"] == null)
            {
                #region Create our table

                ourTable.Columns.Add(new DataColumn("Id", typeof(string)));
                ourTable.Columns.Add(new DataColumn("Title", typeof(string)));
                ourTable.Columns.Add(new DataColumn("TitleValue", typeof(string)));
                ourTable.Columns.Add(new DataColumn("Order", typeof(int)));
                ourTable.Columns.Add(new DataColumn("AllowShow", typeof(bool)));

                #endregion

                #region Fill out our table from settings

                // On the first build, the table is filled from the saved ShowTabsParameters;
                // without them the grid stays empty.
                if (calToolMangerProps.ContainsKey("ShowTabsParameters"))
                {
                    ShowTabsParameters showTabsParameters = (ShowTabsParameters)calToolMangerProps["ShowTabsParameters"];

                    if (showTabsParameters != null && showTabsParameters.TabSettings != null)
                    {
                        foreach (ShowTabSetting setting in showTabsParameters.TabSettings)
                        {
                            DataRow tabRow = ourTable.NewRow();
                            tabRow["Id"] = setting.TabId;
                            // Title holds the localized text shown in the grid, while TitleValue
                            // keeps the raw string that is saved back.
                            tabRow["Title"] = Utilities.GetLocalizedString(setting.TabTitle);
                            tabRow["TitleValue"] = setting.TabTitle;
                            tabRow["Order"] = setting.TabOrder;
                            tabRow["AllowShow"] = setting.TabShowing;
                            ourTable.Rows.Add(tabRow);
                        }
                    }
                }

                #endregion                

                this.ViewState["_ourTable"] = ourTable;
            }
            else
            {
                ourTable = ((DataTable)this.ViewState["_ourTable"]).Copy();
            }

            DataView dv = ourTable.DefaultView;
            // The view is sorted rather than the rows, so the table keeps its row order while the
            // grid shows tabs by their Order value.
            dv.Sort = "Order";
            ViewsList.Columns[1].HeaderText = Utilities.GetLocalizedString("GeneralToolPart_ViewOrderHeaderTitle");
            ViewsList.DataSource = dv;
            ViewsList.DataBind();

            // Button texts are set after binding, because binding creates the rows. Each text
            // becomes an img tag with a localized tooltip.
            foreach (DataGridItem item in ViewsList.Items)
            {
                var editbutton = (LinkButton)item.FindControl("lbEdit");
                if (editbutton != null)
                    editbutton.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        Utilities.GetLocalizedString("GeneralToolPart_ViewOrderEditButton"),
                        Utilities.GetImageUrl(this.Page, "edit.gif"));

                var savebutton = (LinkButton)item.FindControl("lbSave");
                if (savebutton != null)
                    savebutton.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        Utilities.GetLocalizedString("GeneralToolPart_ViewOrderSaveButton"),
                        Utilities.GetImageUrl(this.Page, "saveitem.gif"));

                var cancelbutton = (LinkButton)item.FindControl("lbCancel");
                if (cancelbutton != null)
                    cancelbutton.Text = string.Format("<img alt='' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        Utilities.GetLocalizedString("GeneralToolPart_ViewOrderCancelButton"),
                        Utilities.GetImageUrl(this.Page, "cancel.gif"));

                var buttonDown = (LinkButton)item.FindControl("lbDown");
                if (buttonDown != null)
                {
                    buttonDown.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        Utilities.GetLocalizedString("DataToolPart_DownButton"),
                        Utilities.GetImageUrl(this.Page, "arrowdown.png"));
                    // The last row hides its Down button and the first row hides its Up button.
                    // visibility hidden keeps the button's space in the layout.
                    if (item.ItemIndex == ViewsList.Items.Count - 1)
                    {
                        buttonDown.Style.Add("visibility", "hidden");
                    }
                }

                var buttonUp = (LinkButton)item.FindControl("lbUp");
                if (buttonUp != null)
                {
                    buttonUp.Text = string.Format("<img alt='' width='16px' align='absmiddle' title='{0}' src='{1}' border='0' />",
                        Utilities.GetLocalizedString("DataToolPart_UpButton"),
                        Utilities.GetImageUrl(this.Page, "arrowup.png"));
                    if (item.ItemIndex == 0)
                    {
                        buttonUp.Style.Add("visibility", "hidden");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps checkbox changes but drops title edits (saveTitle is false), then leaves edit mode
        /// and rebinds.
        /// </summary>
        private void ViewsList_Cancel(object source, DataGridCommandEventArgs e)
        {
            SaveTabsSettingsForm(false);
            ViewsList.EditItemIndex = -1;            
            InitializeTabsSettings();
        }

        private void ViewsList_Update(object source, DataGridCommandEventArgs e)
        {
            // Stores checkbox and title edits before leaving edit mode and rebinding.
            SaveTabsSettingsForm(true);
            ViewsList.EditItemIndex = -1;
            InitializeTabsSettings();
        }

        private void ViewsList_Edit(object source, DataGridCommandEventArgs e)
        {
            // Checkbox states are stored before the clicked row enters edit mode, because
            // rebinding recreates the row controls from the table.
            SaveTabsSettingsForm(false);
            ViewsList.EditItemIndex = e.Item.ItemIndex;
            InitializeTabsSettings();
        }

        /// <summary>
        /// Handles Up and Down, which swap Order values between the clicked row and its neighbour.
        /// Other command names leave modified false and change nothing here.
        /// </summary>
        private void ViewsList_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            bool modified = false;
            DataTable ourTable = new DataTable();

            if (e.CommandName == "Up")
            {
                SaveTabsSettingsForm(false);
                ourTable = ((DataTable)this.ViewState["_ourTable"]).Copy();

                // CommandArgument is compared with each row's Order, so it is treated as the
                // clicked row's Order value.
                int upIndex = Int32.Parse((string)e.CommandArgument);

                // rowOrder is read before any change, so a row moved by the first test is not
                // caught by the second. With upIndex 3, the row at 2 becomes 3 and the row at 3
                // becomes 2.
                foreach (DataRow row in ourTable.Rows)
                {
                    int rowOrder = (int)row["Order"];
                    if (rowOrder + 1 == upIndex) { row["Order"] = upIndex; }
                    if (rowOrder == upIndex) { row["Order"] = upIndex - 1; }
                }

                modified = true;
            }

            if (e.CommandName == "Down")
            {
                SaveTabsSettingsForm(false);
                ourTable = ((DataTable)this.ViewState["_ourTable"]).Copy();

                // This mirrors Up: with downIndex 3, the row at 4 becomes 3 and the row at 3
                // becomes 4.
                int downIndex = Int32.Parse((string)e.CommandArgument);

                foreach (DataRow row in ourTable.Rows)
                {
                    int rowOrder = (int)row["Order"];
                    if (rowOrder - 1 == downIndex) { row["Order"] = downIndex; }
                    if (rowOrder == downIndex) { row["Order"] = downIndex + 1; }
                }

                modified = true;
            }

            if (modified)
            {
                // The edited copy replaces the stored table before rebinding, because
                // InitializeTabsSettings binds from ViewState.
                this.ViewState["_ourTable"] = ourTable;
                InitializeTabsSettings();
            }
        }

        /// <summary>
        /// Copies the posted state of the current grid rows into the stored tab table, matching
        /// rows by their DataKeys Id. It reads the existing row controls, so it has to run before
        /// the grid is rebound.
        /// </summary>
        private void SaveTabsSettingsForm(bool saveTitle)
        {
            DataTable ourTable = new DataTable();
            // Without a stored table there is nothing to update, and the call does nothing.
            if (this.ViewState["_ourTable"] != null)
            {
                ourTable = ((DataTable)this.ViewState["_ourTable"]).Copy();
                foreach (DataGridItem item in ViewsList.Items)
                {
                    string itemId = ViewsList.DataKeys[item.ItemIndex].ToString();
                    DataRow[] row = ourTable.Select("Id='" + itemId + "'");
                    System.Web.UI.WebControls.CheckBox cb = (System.Web.UI.WebControls.CheckBox)item.FindControl("cbShow");
                    // Rows with no matching Id or no cbShow checkbox are skipped.
                    if (row.Length > 0 && cb != null)
                    {
                        row[0]["AllowShow"] = cb.Checked;

                        if (saveTitle)
                        {
                            TextBox tb = (TextBox)item.FindControl("txtTitle");
                            // A missing or blank title box keeps the previous title. Otherwise the
                            // typed text becomes TitleValue, and its localized lookup becomes
                            // Title.
                            if (tb != null && !String.IsNullOrEmpty(tb.Text.Trim()))
                            {
                                row[0]["Title"] = Utilities.GetLocalizedString(tb.Text);
                                row[0]["TitleValue"] = tb.Text;
                            }
                        }

                    }
                }
                this.ViewState["_ourTable"] = ourTable;
            }
        }

    }
}
