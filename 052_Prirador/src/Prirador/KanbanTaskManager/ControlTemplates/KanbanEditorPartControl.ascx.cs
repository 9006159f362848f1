/*
 * Edits the board's settings: the list, view and folder handling, the choice field that drives the
 * columns, the text, user and description fields used for card content, and two permission flags.
 * OnInit creates the data access object from the current web and wires the dropdown events. OnLoad
 * binds controls only while the list dropdown is still empty. Binding either restores a saved
 * SettingsItem or fills every dropdown for the first list. Any change of list or choice field
 * rebinds the nested ColumnCustomizer, and GetSetting reads everything back into a new
 * SettingsItem.
 */
using System;
using Microsoft.SharePoint;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class KanbanEditorPartControl : System.Web.UI.UserControl
    {
        #region Fields

        protected Label lblList;

        protected DropDownList ddlLists;

        protected Label lblView;

        protected DropDownList ddlViews;

        protected CheckBox cbIncludeFolders;

        protected Label Label1;

        protected DropDownList ddlFields;

        protected Label lblNoField;

        protected Label Label2;

        protected ColumnCustomizer ccFields;

        protected Label Label3;

        protected DropDownList ddlTitle;

        protected Label Label4;

        protected DropDownList ddlUsers;

        protected Label Label5;

        protected DropDownList ddlShortDescription;

        protected CheckBox cbAllowChangeView;

        protected CheckBox cbAllowCreateNewItem;

        #endregion Fields

        #region Properties

        #region Private Properties

        /// <summary>
        /// Created in OnInit from the current web; every dropdown source comes from it.
        /// </summary>
        private SPListDAL _dAL;

       

        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// Set by the owner before load to restore saved values; replaced by GetSetting only when
        /// it succeeds.
        /// </summary>
        public SettingsItem Setting { get; set; }

        /// <summary>
        /// Parses the selected value as a GUID, so reading it throws when nothing is selected.
        /// Every per-list bind depends on it.
        /// </summary>
        private Guid SelectedListId => new Guid(ddlLists.SelectedValue);

        private Guid SelectedFieldId => new Guid(ddlFields.SelectedValue);

      

        #endregion Public Properties

        #endregion Properties

        #region Protected Methods

        /// <summary>
        /// Handlers are wired during init so that the SelectedIndexChanged events raised later in
        /// the postback find them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            _dAL = new SPListDAL(SPContext.Current.Web);
            InitializeEvent();
            InitializeData();
        }

        protected override void OnLoad(EventArgs e)
        {
            // An empty list dropdown marks the first request. On later requests the items carry
            // over, and rebinding would discard the user's selections.
            if (ddlLists.Items.Count == 0)
            {
                BindData();
            }
        }

        #endregion Protected Methods

        #region Private Methods

        private void InitializeData()
        {
           
        }

        private void InitializeEvent()
        {
            this.ddlLists.SelectedIndexChanged += new System.EventHandler(this.DdlLists_SelectedIndexChanged);
            this.ddlFields.SelectedIndexChanged += new System.EventHandler(this.DdlFields_SelectedIndexChanged);
        }

        /// <summary>
        /// PopulateSetting(true) keeps the list dropdown and its selection but rebinds every
        /// list-dependent dropdown for the new list; the customizer then follows the new first
        /// choice field.
        /// </summary>
        private void DdlLists_SelectedIndexChanged(object sender, EventArgs e)
        {
            PopulateSetting(true);
            RefreshFields();
        }

        private void DdlFields_SelectedIndexChanged(object sender, EventArgs e)
        {
            RebindColumnCustomizer();
        }

        private void BindData()
        {
            if (this.Setting != null)
            {
                LoadSetting();
            }
            else
            {
                PopulateSetting(false);
            }

            // Runs after both paths. After LoadSetting the customizer still holds the saved XML,
            // so it keeps showing that layout.
            RefreshFields();
        }

        /// <summary>
        /// Restores a saved setting in dependency order. The list must be selected first, because
        /// the views and every field lookup read SelectedListId.
        /// </summary>
        private void LoadSetting()
        {
            IEnumerable listSource = _dAL.GetSPLists(true);

            BindListOntoControl(listSource, ddlLists);
            ddlLists.ClearSelection();
            ddlLists.SelectedValue = Setting.ListId;
          
            DropDownList ddlViewS = ddlViews;
            BindListOntoControl(this._dAL.GetSPViews(this.SelectedListId, true), ddlViewS);
            ddlViewS.ClearSelection();
            ddlViewS.SelectedValue = Setting.ViewId;

            lblNoField.Visible = false;
            ddlFields.Visible = true;
            DropDownList ddlFieldS = ddlFields;
            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.Choice, true), ddlFieldS);
            ddlFieldS.ClearSelection();
            ddlFieldS.SelectedValue = Setting.ChoiceFieldId;

            // The customizer receives the saved XML rather than a choice field, so its rows show
            // the stored order, visibility and limits.
            ccFields.ColumnSetting = Setting.ColumnConfig;
            ccFields.PopulatePage();

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.Text, true), ddlTitle);
            ddlTitle.ClearSelection();
            ddlTitle.SelectedValue = Setting.TitleFieldId;

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.User, true), ddlUsers);
            ddlUsers.ClearSelection();
            ddlUsers.SelectedValue = Setting.UserFieldId;

            List<SPFieldType> list = new List<SPFieldType>();
            list.Add(SPFieldType.Text);
            list.Add(SPFieldType.Note);

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, list, true), ddlShortDescription);

            // Inserted after binding, so it is the first item; its value is Guid.Empty.
            ddlShortDescription.Items.Insert(0, new ListItem("Not use", Guid.Empty.ToString()));
            ddlShortDescription.ClearSelection();
            ddlShortDescription.SelectedValue = Setting.ShortDescription;

            cbAllowChangeView.Checked = Setting.AllowChangeView;

            cbIncludeFolders.Checked = Setting.IncludeFolder;

            cbAllowCreateNewItem.Checked = Setting.AllowCreateNewItem;
        }

        /// <summary>
        /// Fills the dropdowns without restoring any selection, so each one shows its first item.
        /// With listChanged false, the lists themselves are rebound first, and the dependent binds
        /// then read the first list's ID. The checkboxes are left untouched.
        /// </summary>
        private void PopulateSetting(bool listChanged)
        {
            if (!listChanged)
            {
                IEnumerable listSource = _dAL.GetSPLists(true);

                BindListOntoControl(listSource, ddlLists);
            }

            BindListOntoControl(this._dAL.GetSPViews(this.SelectedListId, true), ddlViews);

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.Choice, true), ddlFields);

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.Text, true), ddlTitle);

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, SPFieldType.User, true), ddlUsers);

            List<SPFieldType> list = new List<SPFieldType>();
            list.Add(SPFieldType.Text);
            list.Add(SPFieldType.Note);

            BindListOntoControl(this._dAL.GetSPFields(this.SelectedListId, list, true), ddlShortDescription);

            ddlShortDescription.Items.Insert(0, new ListItem("Not use", Guid.Empty.ToString()));
        }

        /// <summary>
        /// Binds any sequence whose items expose ID and Title members; the old items are cleared
        /// first so repeated binds do not pile up.
        /// </summary>
        private void BindListOntoControl(IEnumerable datasource, DropDownList control)
        {
            control.Items.Clear();

            string dataValueField = "ID";
            string dataTextField = "Title";

            control.DataSource = datasource;
            control.DataTextField = dataTextField;
            control.DataValueField = dataValueField;
            control.DataBind();
        }

        /// <summary>
        /// With no choice fields, hides the dropdown, shows the notice and leaves the customizer
        /// unchanged; otherwise the customizer is rebuilt from the selected field.
        /// </summary>
        private void RefreshFields()
        {
            if (ddlFields.Items.Count <= 0)
            {
                lblNoField.Visible = true;
                ddlFields.Visible = false;
                return;
            }

            lblNoField.Visible = false;
            ddlFields.Visible = true;

            RebindColumnCustomizer();
        }

        private void RebindColumnCustomizer()
        {
            ccFields.ChoiceField = _dAL.GetSPChoiceField(SelectedListId, SelectedFieldId);
            ccFields.PopulatePage();
        }

        /// <summary>
        /// Builds a SettingsItem from the current selections and stores it in Setting only when the
        /// customizer produced its XML; on false, Setting keeps its earlier value.
        /// </summary>
        internal bool GetSetting()
        {
            SettingsItem item = new SettingsItem
            {
                ListId = ddlLists.SelectedValue,
                ViewId = ddlViews.SelectedValue,
                ChoiceFieldId = ddlFields.SelectedValue,
                TitleFieldId = ddlTitle.SelectedValue,
                UserFieldId = ddlUsers.SelectedValue,
                AllowChangeView = cbAllowChangeView.Checked,
                IncludeFolder = cbIncludeFolders.Checked,
                ShortDescription = ddlShortDescription.SelectedValue
            };

            // The customizer's rules apply here: rows must exist, at least one must be displayed,
            // and serialization must succeed.
            if (!ccFields.GetColumnSetting())
            {
                return false;
            }
            item.ColumnConfig = ccFields.ColumnSetting;

            item.AllowCreateNewItem = cbAllowCreateNewItem.Checked;

            Setting = item;

            return true;
        }

        #endregion Private Methods
    }
}
