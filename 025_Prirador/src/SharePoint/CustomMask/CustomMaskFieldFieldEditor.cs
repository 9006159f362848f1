/*
 * Edits the settings of a custom mask field. The user builds an ordered list of mask parts, each
 * shown in a loaded FieldEditorContainer, and also picks a separator, a case, a uniqueness scope
 * and an error message. InitializeWithField stores the field being edited. OnLoad checks the
 * license, restores the dropdowns and rebuilds one container for each MaskDescriptor kept in
 * ViewState; the first time, it seeds that ViewState list from the field's serialized
 * CustomProperty. OnPreRender writes each container's FieldMask back to ViewState and redraws the
 * preview, and OnSaveChange serializes the containers' current values into the field.
 */
#region

using System;
using System.Collections.Generic;
using System.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador;
using Prirador.SharePoint.CustomMask;
using Prirador.SharePoint.CustomMask.FieldEditors;

#endregion

namespace Prirador.SharePoint.CustomMask
{
    public class CustomMaskFieldFieldEditor : Prirador.SharePoint.CustomMask.FieldTypeCode.LicenseFieldEditor, IFieldEditor
    {
        private const string FIELD_EDITOR = "fieldEditor";
        private const string FIELD_EDITOR_CONTAINER = "~/_controltemplates/Prirador.SharePoint.CustomMask/FieldEditorContainer.ascx";
        private const string ERRORMESSAGE = "You must specify a correct value for this field.";
        private const string STORAGE_LIST = "Prirador Custom Identifier Storage list";
        /// <summary>
        /// CAML Where clause that matches storage-list rows on both ListId and InternalName; {0}
        /// takes the current list's GUID and {1} the XML-escaped internal name.
        /// </summary>
        private const string SCOPE_QUERY = "   \r\n    <Where>\r\n      <And>\r\n         <Eq>\r\n            <FieldRef Name='ListId' />\r\n" +
                                           "            <Value Type='Text'>{0}</Value>\r\n         </Eq>\r\n         <Eq>\r\n" +
                                           "            <FieldRef Name='InternalName' />\r\n            <Value Type='Text'>{1}</Value>\r\n" +
                                           "         </Eq>\r\n      </And>\r\n   </Where>";

        /// <summary>
        /// Set by InitializeWithField, and null when it was not given a CustomMaskField; the code
        /// treats null as creating a new field.
        /// </summary>
        private CustomMaskField _iField;
        /// <summary>
        /// Set only in OnLoad, to the number of containers rebuilt from ViewState.
        /// </summary>
        private int _editorFieldCount;

        protected DropDownList ddlMaskType;
        protected DropDownList ddlUniqueScope;
        protected DropDownList ddlCase;
        protected Button btnAddFieldEditor;
        protected Button btnRefreshPreview;
        protected PlaceHolder phMaskedFieldPanel;
        protected PlaceHolder phPreviewPanel;
        protected PlaceHolder phLicense;
        protected PlaceHolder phSettings;
        protected DropDownList ddlSeparator;
        protected InputFormControl ifcMask;
        protected TextBox tbxCustomErrorMessage;

        public int EditorFieldCount
        {
            get { return _editorFieldCount; }
            set { _editorFieldCount = value; }
        }

        private void InitializeEvents()
        {
            btnAddFieldEditor.Click += AddFieldEditor_Click;
            btnRefreshPreview.Click += RefreshPreview_Click;
        }

        protected override void OnInit(EventArgs e)
        {
            this.InitializeEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // If the license check fails, the settings area is hidden and no containers are built,
            // so OnPreRender finds an empty panel.
            if (!Prirador.SharePoint.CustomMask.FieldTypeCode.LicenseFieldEditor.CheckLicense(new Prirador.SharePoint.CustomMask.FieldTypeCode.FieldLicenseBaseControl(), this.phLicense, true))
            {
                this.phSettings.Visible = false;
                return;
            }

            // The dropdowns are set from the stored field only on the first request; on postbacks
            // they keep what the user chose.
            if (!this.Page.IsPostBack)
            {
                if (_iField != null && !string.IsNullOrEmpty(_iField.CustomProperty))
                {
                    #region Set Dropdown values and Unique Scope Values

                    // Case is matched by item text but Separator by item value, so each stored
                    // value must agree with that part of its dropdown.
                    ListItem item = this.ddlCase.Items.FindByText(this._iField.Case);
                    if (item != null)
                    {
                        this.ddlCase.ClearSelection();
                        item.Selected = true;
                    }

                    item = this.ddlSeparator.Items.FindByValue(this._iField.Separator);
                    if (item != null)
                    {
                        this.ddlSeparator.ClearSelection();
                        item.Selected = true;
                    }

                    #endregion

                    #region Get Unique Scope from storage list and set dropdown if has saved value

                    // The saved scope is kept in the storage list on the root web rather than on
                    // the field, so it is read with elevated rights; only the first matching row
                    // is used.
                    if (!_iField.IsNew)
                    {
                        Guid siteId = SPContext.Current.Site.ID;
                        SPSecurity.RunWithElevatedPrivileges(delegate
                        {
                            using (var site = new SPSite(siteId))
                            {
                                using (SPWeb web = site.RootWeb)
                                {
                                    SPList storageList = web.Lists[STORAGE_LIST];
                                    var query = new SPQuery();
                                    query.Query = string.Format(SCOPE_QUERY,
                                                                SPContext.Current.ListId.ToString(),
                                                                SecurityElement.Escape(_iField.InternalName));
                                    SPListItemCollection storedItems = storageList.GetItems(query);
                                    if (storedItems.Count > 0)
                                    {
                                        string scopeText = string.Empty;
                                        // Stored scope codes map to dropdown text; for example,
                                        // 'Web' selects 'Current Site'. Any other code gives an
                                        // empty search text.
                                        switch (storedItems[0]["Scope"].ToString())
                                        {
                                            case "List":
                                                scopeText = "Current List";
                                                break;
                                            case "Web":
                                                scopeText = "Current Site";
                                                break;
                                            case "Site":
                                                scopeText = "Current Site Collection";
                                                break;
                                        }
                                        item = this.ddlUniqueScope.Items.FindByText(scopeText);
                                        if (item != null)
                                        {
                                            this.ddlUniqueScope.ClearSelection();
                                            item.Selected = true;
                                        }
                                    }
                                }
                            }
                        });
                    }

                    #endregion
                }
                // For an existing field, the mask type picker and the add button are hidden on the
                // first request.
                if (_iField != null)
                {
                    this.ddlMaskType.Visible = false;
                    this.btnAddFieldEditor.Visible = false;
                }
            }

            #region Iterate through the masked field controls and load new controls

            // ViewState is seeded from the field only while it is empty; after that, the list
            // saved by OnPreRender is used. Rebuilding the containers here on every request puts
            // them in place before click events are raised.
            if (this.ViewState[FIELD_EDITOR] == null && _iField != null && !string.IsNullOrEmpty(_iField.CustomProperty))
            {
                this.ViewState[FIELD_EDITOR] = _iField.CustomProperty.SerializeFromString<List<MaskDescriptor>>();
            }
            if (this.ViewState[FIELD_EDITOR] != null)
            {
                var maskDescriptorList = (List<MaskDescriptor>)this.ViewState[FIELD_EDITOR];

                for (int i = 0; i < maskDescriptorList.Count; ++i)
                {
                    var ctrl = (FieldEditorContainer)this.LoadControl(FIELD_EDITOR_CONTAINER);
                    ctrl.FieldMask = maskDescriptorList[i];
                    // LoadPropperty is true only on the first request, which tells the child
                    // editors to copy descriptor values into their inputs; on postbacks the posted
                    // input values are kept.
                    if (this.Page.IsPostBack)
                    {
                        ctrl.FieldMask.LoadPropperty = false;
                    }
                    else
                    {
                        ctrl.FieldMask.LoadPropperty = true;
                    }
                    // The id comes from the descriptor's Uid, so a rebuilt container gets the same
                    // id on each request and its posted values bind back to it.
                    ctrl.ID = GetControlId(maskDescriptorList[i]);
                    this.phMaskedFieldPanel.Controls.Add(ctrl);
                }
                this.EditorFieldCount = maskDescriptorList.Count;
            }

            #endregion
        }

        private void RefreshPreview_Click(object sender, EventArgs e)
        {
            this.RefreshPreview();
        }

        /// <summary>
        /// Adds one empty container for the mask type chosen in the dropdown. It is not in
        /// ViewState yet and is kept only because OnPreRender saves its FieldMask.
        /// </summary>
        private void AddFieldEditor_Click(object sender, EventArgs e)
        {
            #region Load Field Editor Control based on Masked Field Dropdown SelectedValue

            var ctrl = (FieldEditorContainer)this.LoadControl(FIELD_EDITOR_CONTAINER);
            ctrl.IsNew = true;

            // Enum.Parse throws if the dropdown value is not the name of a FieldEditorTypeEnum
            // member.
            var maskedType = (FieldEditorTypeEnum)Enum.Parse(typeof(FieldEditorTypeEnum), this.ddlMaskType.SelectedValue);
            var maskDescriptor = new MaskDescriptor(maskedType);
            ctrl.FieldMask = maskDescriptor;
            ctrl.FieldMask.LoadPropperty = false;
            ctrl.ID = GetControlId(maskDescriptor);
            this.phMaskedFieldPanel.Controls.Add(ctrl);

            #endregion
        }

        /// <summary>
        /// Returns 'cnt' followed by the Uid as 32 hex digits without dashes (the 'N' format).
        /// </summary>
        private static string GetControlId(MaskDescriptor item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            return "cnt" + item.Uid.ToString("N");
        }

        /// <summary>
        /// Builds the preview from the values now in the containers rather than from ViewState;
        /// controls in the panel that are not a FieldEditorContainer are skipped.
        /// </summary>
        private void RefreshPreview()
        {
            this.phPreviewPanel.Controls.Clear();

            #region Iterate through selected masked field controls and add to a MaskDescriptor List for previewing

            var maskksList = new List<MaskDescriptor>();
            for (int i = 0, n = this.phMaskedFieldPanel.Controls.Count; i < n; ++i)
            {
                var control = this.phMaskedFieldPanel.Controls[i] as FieldEditorContainer;
                if (control != null)
                {
                    maskksList.Add(control.GetFieldEditorValue());
                }
            }

            #endregion

            #region Create Preview Control and add to Preview place holder

            var previewCtrl = new PreviewControl();
            previewCtrl.PreviewList = maskksList;
            previewCtrl.Separator = this.ddlSeparator.SelectedValue;
            previewCtrl.Case = this.ddlCase.SelectedValue;
            previewCtrl.Scope = this.ddlUniqueScope.SelectedValue;
            previewCtrl.Initialize();

            this.phPreviewPanel.Controls.Add(previewCtrl);

            #endregion
        }

        /// <summary>
        /// Runs after the click handlers, so a container just added by AddFieldEditor_Click is
        /// included in both the preview and the saved list.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            var maskDescriptorList = new List<MaskDescriptor>();

            #region Iterate through the _maskedFieldPanel and enable\disable masked field creation controls and collect MaskDescriptor to store to ViewState

            int n = this.phMaskedFieldPanel.Controls.Count;
            if (n > 0)
            {
                for (int i = 0; i < n; ++i)
                {
                    // The panel is expected to hold only FieldEditorContainer controls; this
                    // direct cast throws for any other control.
                    var control = (FieldEditorContainer)this.phMaskedFieldPanel.Controls[i];
                    if (_iField == null)
                    {
                        // For a new field, the move buttons are hidden at the ends. With three
                        // parts, the first shows only Down, the last shows only Up, and the middle
                        // one shows both.
                        control.ShowBtnUp = (i != 0);
                        control.ShowBtnDown = (i != (n - 1));
                    }
                    else
                    {
                        control.LoadData();
                    }
                    // What is saved is the container's FieldMask, not a descriptor re-read from
                    // its inputs through GetFieldEditorValue.
                    maskDescriptorList.Add(control.FieldMask);
                }
            }

            #endregion

            #region If editing existing field, enable non-mask criteria, disable mask creation criteria

            if (_iField != null)
            {
                this.ifcMask.Visible = false;
            }

            #endregion

            #region Refresh Preview and ViewState

            this.RefreshPreview();
            // Saving the list here makes the next request's OnLoad rebuild the same containers
            // that are shown now.
            this.ViewState[FIELD_EDITOR] = maskDescriptorList;

            #endregion
        }

        #region IFieldEditor Members

        /// <summary>
        /// The error-message box is filled only on the first request; when the field is null, it
        /// gets the default text.
        /// </summary>
        public void InitializeWithField(SPField field)
        {
            _iField = field as CustomMaskField;
            if (this.Page.IsPostBack)
            {
                return;
            }
            if (field != null)
            {
                this.tbxCustomErrorMessage.Text = _iField.CustomErrorMessage;
            }
            else
            {
                this.tbxCustomErrorMessage.Text = ERRORMESSAGE;
            }
        }

        /// <summary>
        /// Reads each container's current input values, keeps them in ViewState and writes them,
        /// serialized, to CustomProperty. It then copies the separator, scope, case and error
        /// message. UniqueScope receives the dropdown value, while OnLoad restores the scope from
        /// the storage list by item text.
        /// </summary>
        public void OnSaveChange(SPField field, bool bNewField)
        {
            var customMask = (CustomMaskField)field;
            customMask.IsNew = bNewField;

            #region Serialize MaskDescriptorList to CustomProperty

            var maskDescriptorList = new List<MaskDescriptor>();
            for (int i = 0; i < this.phMaskedFieldPanel.Controls.Count; ++i)
            {
                var control = (FieldEditorContainer)this.phMaskedFieldPanel.Controls[i];
                maskDescriptorList.Add(control.GetFieldEditorValue());
            }
            this.ViewState[FIELD_EDITOR] = maskDescriptorList;

            if (this.ViewState[FIELD_EDITOR] != null)
            {
                customMask.CustomProperty = this.ViewState[FIELD_EDITOR].SerializeToString();
            }

            #endregion

            customMask.Separator = this.ddlSeparator.SelectedValue;
            customMask.UniqueScope = this.ddlUniqueScope.SelectedValue;
            customMask.Case = this.ddlCase.SelectedValue;
            customMask.CustomErrorMessage = this.tbxCustomErrorMessage.Text;
        }

        public bool DisplayAsNewSection
        {
            get { return false; }
        }

        #endregion
    }
}
