/*
 * Manages an ordered list of data sources for a pivot view tool part. The list lives in ViewState
 * so that adds, edits, reorders and deletes accumulate across postbacks until GetProperties hands
 * it back. One settings control per source type sits on the page, and only the one matching the
 * selected type is shown. The Save button's CommandArgument carries the id of the source being
 * edited, or an empty string for a new one; btnSave_Command uses it to choose between replace and
 * add. Most actions that change the selection or the list first call
 * PartContext.ResetDependentControls with this control's type.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.PivotView.ToolParts
{
    using Helpers;
    using DataSources;

    public class DataSourceTPControl : UserControl
    {
        #region Members
        protected Panel pnlDataSources;
        protected Panel pnlNewDataSource;
        protected Panel pnlSourceSettings;
        protected LinkButton lbtnAddDataSource;
        protected Label lblDataSource;
        protected Label lblDataSourceSettings;
        protected DropDownList ddlSourceType;
        protected Button btnSave;
        protected Button btnCancel;
        protected ListView lvDataSources;
        protected SourceSettingsSPList ssSPList;
        protected SourceSettingsUserDirectory ssUDirectory;
        protected SourceSettingsSql ssSql;
        protected SourceSettingsAD ssAD;

        private PivotToolPart _partContext;
        /// <summary>
        /// ViewState key under which the data source list is stored.
        /// </summary>
        String _viewStateKey = "DataSourcesList";
        #endregion

        #region Properties
        internal PivotToolPart PartContext
        {
            get { return _partContext; }
            set { _partContext = value; }
        }
        /// <summary>
        /// The getter creates and stores an empty list on first access, so callers never receive
        /// null. Add, Remove and index assignment work on that stored instance directly, so the
        /// changes persist without assigning the list again.
        /// </summary>
        internal List<DataSourceBase> DataSources
        {
            get
            {
                if (ViewState[_viewStateKey] == null)
                {
                    ViewState[_viewStateKey] = new List<DataSourceBase>();
                }
                
                return (List<DataSourceBase>)ViewState[_viewStateKey];
            }
            set
            {
                ViewState[_viewStateKey] = value;
            }
        }
        /// <summary>
        /// Maps the dropdown's selected value to its settings control. It returns null when the
        /// dropdown has no items, when the value cannot be parsed as a SourceType, or when the
        /// parsed value matches none of the four cases.
        /// </summary>
        internal SourceSettingsBase CurrentSettings
        {
            get
            {
                SourceSettingsBase sourceControl = null;
                if (ddlSourceType.Items.Count > 0)
                {
                    try
                    {
                        switch ((SourceType)Enum.Parse(typeof(SourceType), ddlSourceType.SelectedValue))
                        {
                            case SourceType.SharePointList: sourceControl = ssSPList; break;
                            case SourceType.UserDirectory: sourceControl = ssUDirectory; break;
                            case SourceType.SQL: sourceControl = ssSql; break;
                            case SourceType.AD: sourceControl = ssAD; break;
                        }
                    }
                    catch (Exception)
                    {
                        sourceControl = null;
                    }
                }
                return sourceControl;
            }
        }
        #endregion

        #region Event methods
        #region Init
        /// <summary>
        /// Set control's events
        /// </summary>
        private void InitControlEvents()
        {
            lbtnAddDataSource.Click += new EventHandler(lbtnAddDataSource_Click);
            btnSave.Command += new CommandEventHandler(btnSave_Command);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            lvDataSources.ItemDataBound += new EventHandler<ListViewItemEventArgs>(lvDataSources_ItemDataBound);

            ddlSourceType.SelectedIndexChanged += new EventHandler(ddlSourceType_SelectedIndexChanged);
        }
        private void InitControlContent()
        {
            lblDataSource.Text = ResourceHelper.GetLocalizedString("tpDataSource_DataSourceLabel");
            lblDataSourceSettings.Text = ResourceHelper.GetLocalizedString("tpDataSource_DataSourceSettingsLabel");

            lbtnAddDataSource.Text = ResourceHelper.GetLocalizedString("tpDataSource_AddDataSourceButton");

            btnSave.Text = ResourceHelper.GetLocalizedString("SaveButton");
            btnCancel.Text = ResourceHelper.GetLocalizedString("CancelButton");
        }

        protected override void OnInit(EventArgs e)
        {
            InitControlContent();
            InitControlEvents();
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
        }

        /// <summary>
        /// Switching type shows the matching settings control and clears it with SetValues(null).
        /// It also empties the Save argument, so the next save adds a new source instead of
        /// replacing the one that was being edited.
        /// </summary>
        void ddlSourceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            SourceType sourceType = (SourceType)Enum.Parse(typeof(SourceType), ddlSourceType.SelectedValue);
            SourceSettingsBase sourceControl = InitSourceSettingsControl2(sourceType);
            sourceControl.EditorSettings = PartContext.GetFacetCategories();
            sourceControl.SetValues(null);
            btnSave.CommandArgument = "";
            PartContext.ResetDependentControls(typeof(DataSourceTPControl));
        }

        #region List items events
        /// <summary>
        /// Runs once per bound row. It sets tooltips and greys out the arrows that cannot move the
        /// row. The first row gets no up arrow and the last row gets no down arrow. The row's
        /// identity is read from each button's CommandArgument as a Guid.
        /// </summary>
        private void lvDataSources_ItemDataBound(object sender, ListViewItemEventArgs e)
        {
            ImageButton btnEdit = e.Item.FindControl("ibtnEdit") as ImageButton;
            if (btnEdit != null)
            {
                btnEdit.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnEdit");
            }
            bool upBtnDisabled = false;
            ImageButton btnUp = e.Item.FindControl("ibtnUp") as ImageButton;
            if (btnUp != null)
            {
                Guid sourceId = new Guid(btnUp.CommandArgument.ToString());
                // The comparison uses the current list, so it depends on the list being bound
                // right after any change, as BindItemsList does.
                if (sourceId.Equals(DataSources[0].ID))
                {
                    btnUp.Enabled = false;
                    btnUp.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.PivotView/blank16.png";
                    upBtnDisabled = true;
                }
                else
                {
                    btnUp.Enabled = true;
                    btnUp.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnUp");
                }
            }
            bool downBtnDisabled = false;
            ImageButton btnDown = e.Item.FindControl("ibtnDown") as ImageButton;
            if (btnDown != null)
            {
                Guid sourceId = new Guid(btnDown.CommandArgument.ToString());
                if (sourceId.Equals(DataSources[DataSources.Count - 1].ID))
                {
                    btnDown.Enabled = false;
                    btnDown.ImageUrl = "~/_layouts/15/images/Prirador.SharePoint.PivotView/blank16.png";
                    downBtnDisabled = true;
                }
                else
                {
                    btnDown.Enabled = true;
                    btnDown.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnDown");
                }
            }

            // Both arrows are disabled only when the row is both first and last, which means the
            // list has exactly one source. In that case the arrows are hidden instead of being
            // shown blank.
            if (downBtnDisabled && upBtnDisabled)
            {
                btnDown.Visible = false;
                btnUp.Visible = false;
            }

            // The btnEdit variable is reused here for the delete button.
            btnEdit = e.Item.FindControl("ibtnDelete") as ImageButton;
            if (btnEdit != null)
            {
                btnEdit.ToolTip = ResourceHelper.GetLocalizedString("tpFacetCategories_ToolTipBtnDelete");
            }
        }
        protected void ibtnEdit_Clicked(object sender, CommandEventArgs e)
        {
            Guid sourceId = new Guid(e.CommandArgument.ToString());
            EditDataSource(sourceId);
        }
        /// <summary>
        /// Loads an existing source into the editor. The dropdown is set to the source's type and
        /// then disabled, so the type cannot change during an edit. Storing the id in the Save
        /// argument makes the next save replace this entry. When the id is not found, only the
        /// reset and the panel display take place.
        /// </summary>
        internal void EditDataSource(Guid sourceId)
        {
            DataSourceBase dataSource = GetDataSourceById(sourceId);
            if (dataSource != null)
            {
                ListItem selectedItem = ddlSourceType.Items.FindByValue(dataSource.DataSourceType.ToString());
                if (selectedItem != null)
                {
                    ddlSourceType.ClearSelection();
                    selectedItem.Selected = true;
                    ddlSourceType.Enabled = false;
                }
                // CurrentSettings resolves from the dropdown selection made just above, so this
                // step must come after it.
                SourceSettingsBase sourceControl = CurrentSettings;
                sourceControl.Visible = true;
                sourceControl.EditorSettings = PartContext.GetFacetCategories();
                sourceControl.SetValues(dataSource);

                SourceType sourceType = (SourceType)Enum.Parse(typeof(SourceType), ddlSourceType.SelectedValue);
                // Called after SetValues so that only the selected type's control remains visible;
                // the return value is not needed here.
                InitSourceSettingsControl2(sourceType);

                btnSave.CommandArgument = sourceId.ToString();
            }
            PartContext.ResetDependentControls(typeof(DataSourceTPControl));

            pnlNewDataSource.Visible = true;
        }
        /// <summary>
        /// After the swap, the list is bound again so that the arrow states recalculate for the new
        /// first and last rows.
        /// </summary>
        protected void ibtnUp_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid sourceId = new Guid(e.CommandArgument.ToString());
                DataSourceBase item = GetDataSourceById(sourceId);
                MoveUpDataSource(item);
                BindItemsList();
            }
        }
        protected void ibtnDown_Clicked(object sender, CommandEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid sourceId = new Guid(e.CommandArgument.ToString());
                DataSourceBase item = GetDataSourceById(sourceId);
                MoveDownDataSource(item);
                BindItemsList();
            }
        }
        /// <summary>
        /// An empty argument skips both the removal and the rebinding. An id with no matching
        /// source still triggers a rebind.
        /// </summary>
        protected void ibtnDelete_Clicked(object sender, CommandEventArgs e)
        {
            PartContext.ResetDependentControls(typeof(DataSourceTPControl));
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                Guid sourceId = new Guid(e.CommandArgument.ToString());
                DataSourceBase item = GetDataSourceById(sourceId);
                if (item != null)
                {
                    DataSources.Remove(item);
                }
                BindItemsList();
            }
        }
        #endregion
        /// <summary>
        /// An empty argument becomes Guid.Empty, and GetDataSourceById treats that as not found, so
        /// the values from the form are appended as a new source. For an existing id, the new
        /// object takes over the old ID and the old list position. An id that is not in the list is
        /// therefore also appended.
        /// </summary>
        private void btnSave_Command(object sender, CommandEventArgs e)
        {
            Guid sourceId = Guid.Empty;
            if (!string.IsNullOrEmpty(e.CommandArgument.ToString()))
            {
                sourceId = new Guid(e.CommandArgument.ToString());
            }

            DataSourceBase newDataSource = CurrentSettings.GetValues();
            DataSourceBase oldDataSource = GetDataSourceById(sourceId);
            if (oldDataSource == null)
            {
                DataSources.Add(newDataSource);
            }
            else
            {
                int index = DataSources.IndexOf(oldDataSource);
                newDataSource.ID = sourceId;
                DataSources[index] = newDataSource;
            }
            BindItemsList();
            pnlNewDataSource.Visible = false;
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            pnlNewDataSource.Visible = false;
        }
        /// <summary>
        /// Adding re-enables the dropdown, which EditDataSource disabled. It opens the panel with
        /// the default or current type blanked, and clears the Save argument so that saving
        /// appends.
        /// </summary>
        private void lbtnAddDataSource_Click(object sender, EventArgs e)
        {
            ddlSourceType.Enabled = true;
            pnlNewDataSource.Visible = true;
            SourceType sourceType = (SourceType)Enum.Parse(typeof(SourceType), ddlSourceType.SelectedValue);
            SourceSettingsBase sourceControl = InitSourceSettingsControl2(sourceType);
            sourceControl.EditorSettings = PartContext.GetFacetCategories();
            sourceControl.SetValues(null);
            btnSave.CommandArgument = "";
            PartContext.ResetDependentControls(typeof(DataSourceTPControl));
        }
        #endregion

        #region Internal methods
        internal void HideNewDataSource()
        {
            pnlNewDataSource.Visible = false;
        }
        /// <summary>
        /// The dropdown is rebuilt with the default type before the list is replaced. A null
        /// properties value leaves both the dropdown and the list untouched.
        /// </summary>
        internal void ApplyProperties(ToolPartProperties.DataSourcesProperties properties)
        {
            if (properties == null)
                return;

            BindDataSourceTypeDropDownList(null);

            DataSources = properties.DataSources;

            BindItemsList();
        }
        /// <summary>
        /// The live ViewState list is returned, not a copy.
        /// </summary>
        internal ToolPartProperties.DataSourcesProperties GetProperties()
        {
            return new ToolPartProperties.DataSourcesProperties
            {
                DataSources = DataSources
            };
        }
        #endregion

        #region Methods
        /// <summary>
        /// Shows exactly one of the four settings controls and returns it. For a type outside the
        /// four cases, all four are hidden and null is returned.
        /// </summary>
        private SourceSettingsBase InitSourceSettingsControl2(SourceType sourceType)
        {
            ssSPList.Visible = sourceType == SourceType.SharePointList;
            ssUDirectory.Visible = sourceType == SourceType.UserDirectory;
            ssSql.Visible = sourceType == SourceType.SQL;
            ssAD.Visible = sourceType == SourceType.AD;

            switch (sourceType)
            {
                case SourceType.SharePointList: return ssSPList;
                case SourceType.UserDirectory: return ssUDirectory;
                case SourceType.SQL: return ssSql;
                case SourceType.AD: return ssAD;
                default: return null;
            }
        }
        /// <summary>
        /// Swaps the item with its predecessor. Index 0, or -1 when the item is absent, leaves the
        /// list unchanged. For example, with the list [A, B, C], moving up C gives [A, C, B].
        /// </summary>
        private void MoveUpDataSource(DataSourceBase item)
        {
            int index = DataSources.IndexOf(item);
            if (index > 0)
            {
                DataSourceBase temp = DataSources[index - 1];
                DataSources[index - 1] = item;
                DataSources[index] = temp;
            }
        }
        /// <summary>
        /// Swaps the item with its successor when it is not already last. For example, with the
        /// list [A, B, C], moving down A gives [B, A, C].
        /// </summary>
        private void MoveDownDataSource(DataSourceBase item)
        {
            int index = DataSources.IndexOf(item);
            if (index < DataSources.Count - 1)
            {
                DataSourceBase temp = DataSources[index + 1];
                DataSources[index + 1] = item;
                DataSources[index] = temp;
            }
        }
        /// <summary>
        /// Linear search by ID. Guid.Empty is never matched, which is what lets an empty Save
        /// argument mean a new source.
        /// </summary>
        private DataSourceBase GetDataSourceById(Guid sourceId)
        {
            Guid empty = Guid.Empty;
            if (!empty.Equals(sourceId))
            {
                foreach (DataSourceBase item in DataSources)
                {
                    if (item.ID.Equals(sourceId))
                    {
                        return item;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// SharePointList is always offered. The other three types appear only when the license
        /// check passes. The items are sorted, and then either the requested value or
        /// SharePointList is selected. An unknown requested value leaves the default selection made
        /// by the rebuilt list.
        /// </summary>
        private void BindDataSourceTypeDropDownList(String selectedSourceType)
        {
            ddlSourceType.Items.Clear();
            ddlSourceType.Items.Add(new ListItem(
                ResourceHelper.GetLocalizedString("SourceTypeName_SharePointList"),
                SourceType.SharePointList.ToString()));

            if (LicensePageBase.CheckLicense(new LicensePageBase(), null, false))
            {
                ddlSourceType.Items.Add(new ListItem(
                    ResourceHelper.GetLocalizedString("SourceTypeName_UserDirectory"),
                    SourceType.UserDirectory.ToString()));
                ddlSourceType.Items.Add(new ListItem(
                    ResourceHelper.GetLocalizedString("SourceTypeName_Sql"),
                    SourceType.SQL.ToString()));
                ddlSourceType.Items.Add(new ListItem(
                    ResourceHelper.GetLocalizedString("SourceTypeName_AD"),
                    SourceType.AD.ToString()));
            }

            WebHelper.SortDropDownList(ddlSourceType);
            if (!string.IsNullOrEmpty(selectedSourceType))
            {
                ListItem selectedItem = ddlSourceType.Items.FindByValue(selectedSourceType);
                if (selectedItem != null)
                {
                    ddlSourceType.ClearSelection();
                    selectedItem.Selected = true;
                }
            }
            else
            {
                WebHelper.SelectDropDownItem(ddlSourceType, SourceType.SharePointList.ToString(), TextValueEnum.Value);
            }
        }
        /// <summary>
        /// Rebinding recreates the rows and fires lvDataSources_ItemDataBound for each one, which
        /// refreshes the arrow states.
        /// </summary>
        private void BindItemsList()
        {
            lvDataSources.DataSource = this.DataSources;
            lvDataSources.DataBind();
        }
        #endregion
    }
}
