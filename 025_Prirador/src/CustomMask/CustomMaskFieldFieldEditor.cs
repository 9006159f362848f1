/*
 * Edits the settings of a custom-mask SharePoint field. The settings are an ordered list of mask
 * parts plus separator, case, uniqueness scope and error message inputs, and each mask part is
 * edited in its own FieldEditorContainer user control. The list of MaskDescriptor objects is kept
 * in ViewState. OnLoad rebuilds one container per descriptor on every request, and on the first
 * load it seeds that list from the field's serialized CustomProperty. The add and refresh buttons
 * change the containers or the preview, OnPreRender writes the containers' descriptors back to
 * ViewState, and OnSaveChange serializes the current masks into the field. If the license check
 * fails, OnLoad hides the settings and stops.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Web.UI.WebControls;

    using System.Web.UI.HtmlControls;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;

    using Microsoft.SharePoint.Utilities;

    using ZaltaVex.Licensing.v3;
    using System.Security.Cryptography;
    using SPList = Microsoft.SharePoint.SPList;
    using SPSite = Microsoft.SharePoint.SPSite;
    using SPWeb = Microsoft.SharePoint.SPWeb;
    using SPQuery = Microsoft.SharePoint.SPQuery;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint.Administration;
    using Prirador.Licensing;
    using Prirador.Licensing.Helpers;


    /// <summary>
    /// Implements IFieldEditor so SharePoint can hand over the edited field and ask for the changes
    /// to be saved. OnLoad and OnPreRender branch on whatever InitializeWithField stored in field.
    /// </summary>
    public class CustomMaskFieldFieldEditor : LicenseFieldEditor, IFieldEditor 
    {
        #region Constants

        /// <summary>
        /// ViewState key for the List&lt;MaskDescriptor&gt;. OnLoad reads it, and OnPreRender and
        /// OnSaveChange overwrite it.
        /// </summary>
        private const string FILED_EDITOR = "fieldEditor";
        /// <summary>
        /// Loaded once per mask part and cast to FieldEditorContainer. Its ID comes from
        /// GetContainerControlId.
        /// </summary>
        private const string CONTROL_PATH = "~/_controltemplates/15/Prirador.CustomMask/FieldEditorContainer.ascx";
        /// <summary>
        /// Shown only on the first request, and only when InitializeWithField receives a null
        /// field.
        /// </summary>
        private const string DEFAULT_ERROR_MESSAGE = "You must specify a correct value for this field.";
        #endregion

        #region member variables

        /// <summary>
        /// Null when no field was supplied, or when the supplied field is not a CustomMaskField.
        /// Any non-null value switches the page to the view-mode layout.
        /// </summary>
        private CustomMaskField field;
        /// <summary>
        /// Backs EditorFieldCount. OnLoad sets it to the number of containers it rebuilt; adding a
        /// container through the button does not change it.
        /// </summary>
        private int fieldEditorCount;

        protected PlaceHolder phLicense;
        protected PlaceHolder phSettings;
        protected System.Web.UI.UpdatePanel UpdatePanel4;
        protected DropDownList ddlUniqueScope;
        protected System.Web.UI.UpdatePanel UpdatePanel5;
        protected DropDownList ddlCase;
        protected System.Web.UI.UpdatePanel UpdatePanel3;
        protected DropDownList ddlSeparator;
        protected TextBox tbxCustomErrorMessage;
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected PlaceHolder phPreviewPanel;
        protected Button btnRefreshPreview;
        protected System.Web.UI.UserControl ifcMask;
        protected System.Web.UI.UpdatePanel UpdatePanel2;
        protected DropDownList ddlMaskType;
        protected Button btnAddFieldEditor;
        protected System.Web.UI.UpdatePanel UpdatePanel6;
        protected PlaceHolder phMaskedFieldPanel;
        #endregion

        #region properties

        public int EditorFieldCount
        {
            set
            {
                this.fieldEditorCount = value;
            }
            get
            {
                return this.fieldEditorCount;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Called from OnInit, so both handlers are attached before ASP.NET raises postback click
        /// events.
        /// </summary>
        void AttachEvent()
        {
            this.btnAddFieldEditor.Click += new EventHandler(btnAddMaskedField_Click);
            this.btnRefreshPreview.Click += new EventHandler(btnRefreshPreview_Click);
        }

        protected override void OnInit(EventArgs e)
        {
            this.AttachEvent();
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // phLicense is passed to the license check. On failure the settings are hidden and
            // OnLoad returns before any container is rebuilt.
            if (!LicenseFieldEditor.CheckLicense(new FieldLicenseBaseControl(), this.phLicense, true))
            {
                this.phSettings.Visible = false;
                return;
            }

            // Dropdowns are preselected only on the first request. On postbacks they keep the
            // values the user posted.
            if (!this.Page.IsPostBack)
            {
                if (this.field != null && !string.IsNullOrEmpty(this.field.CustomProperty))
                {
                    // Case is matched by item text, while the separator below is matched by item
                    // value.
                    ListItem selectedItem = this.ddlCase.Items.FindByText(this.field.Case);
                    if (selectedItem != null)
                    {
                        this.ddlCase.ClearSelection();
                        selectedItem.Selected = true;
                    }

                    selectedItem = this.ddlSeparator.Items.FindByValue(this.field.Separator);
                    if (selectedItem != null)
                    {
                        this.ddlSeparator.ClearSelection();
                        selectedItem.Selected = true;
                    }

                    // Fields flagged as new have no entry in the storage list yet, so the scope
                    // lookup is skipped for them.
                    if (!this.field.IsNew)
                    {
                        Guid siteId = SPContext.Current.Site.ID;
                        SPListItemCollection items = null;
                        // The storage list is read under elevated privileges. A new SPSite is
                        // opened by ID inside the delegate because objects taken from the current
                        // context keep the caller's rights.
                        SPSecurity.RunWithElevatedPrivileges(
                        delegate()
                        {
                            using (SPSite elevatedSite = new SPSite(siteId))
                            {
                                using (SPWeb rootWeb = elevatedSite.RootWeb)
                                {
                                    SPList list = rootWeb.Lists["Prirador Custom Identifier Storage list"];

                                    // calling from FormView
                                    // get Scope from Custom Mask Storage list
                                    SPQuery query = new SPQuery();
                                    query.Query = @"   
    <Where>
      <And>
         <Eq>
            <FieldRef Name='ListId' />
            <Value Type='Text'>{0}</Value>
         </Eq>
         <Eq>
            <FieldRef Name='InternalName' />
            <Value Type='Text'>{1}</Value>
         </Eq>
      </And>
   </Where>";

                                    // The CAML contains no other braces, so string.Format fills
                                    // only {0} with the current list ID and {1} with the field's
                                    // internal name. Only the first matching item is used.
                                    query.Query = string.Format(query.Query, SPContext.Current.ListId.ToString(), this.field.InternalName);
                                    items = list.GetItems(query);
                                    if (items.Count > 0)
                            {
                                string uniqueScope = string.Empty;

                                // Maps the stored scope to dropdown text; for example "Web"
                                // selects "Current Site". Any other value leaves uniqueScope
                                // empty.
                                switch (items[0]["Scope"].ToString())
                                {
                                    case "List":
                                        uniqueScope = "Current List";
                                        break;
                                    case "Web":
                                        uniqueScope = "Current Site";
                                        break;
                                    case "Site":
                                        uniqueScope = "Current Site Collection";
                                        break;
                                }

                                selectedItem = this.ddlUniqueScope.Items.FindByText(uniqueScope);
                                if (selectedItem != null)
                                {
                                    this.ddlUniqueScope.ClearSelection();
                                    selectedItem.Selected = true;
                                }
                            }
                            }
                        }
                    });
                    }

                }

                // view only mode in FormView(DispForm.aspx or EditForm.aspx)
                if (this.field != null)
                {
                    this.ddlMaskType.Visible = false;
                    this.btnAddFieldEditor.Visible = false;
                }
            }

            // ViewState is seeded from CustomProperty only once. Later requests reuse the list
            // that OnPreRender saved.
            if (this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] == null && this.field != null && !string.IsNullOrEmpty(this.field.CustomProperty))
            {
                this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] = this.field.CustomProperty.SerializeFromString<List<MaskDescriptor>>();
            }

            if (this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] != null)
            {
                List<MaskDescriptor> maskItems = (List<MaskDescriptor>)this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR];

                // Containers are recreated on every request with IDs derived from each
                // descriptor's Uid. This lets posted values and button events map back to the same
                // controls.
                for (int i = 0; i < maskItems.Count; i++)
                {
                    FieldEditorContainer container = (FieldEditorContainer)this.LoadControl(CONTROL_PATH);
                    container.FieldMask = maskItems[i];

                    // LoadPropperty is true only on the first request, which is when the stored
                    // configuration should be loaded into the editors.
                    if (this.Page.IsPostBack)
                    {
                        container.FieldMask.LoadPropperty = false;
                    }
                    else
                    {
                        // load configured item
                        container.FieldMask.LoadPropperty = true;
                    }
                    container.ID = GetContainerControlId(maskItems[i]);
                    this.phMaskedFieldPanel.Controls.Add(container);
                }

                this.EditorFieldCount = maskItems.Count;
            }
        }

        void btnRefreshPreview_Click(object sender, EventArgs e)
        {
            // Render also runs in OnPreRender on every request.
            this.Render();
        }

        /// <summary>
        /// The new container exists only for this request. OnPreRender adds its descriptor to
        /// ViewState, and the next OnLoad recreates it from there.
        /// </summary>
        void btnAddMaskedField_Click(object sender, EventArgs e)
        {
            FieldEditorContainer container = (FieldEditorContainer)this.LoadControl(CONTROL_PATH);
            container.IsNew = true;
            // Enum.Parse throws ArgumentException if the selected value is not a
            // FieldEditorTypeEnum member name.
            FieldEditorTypeEnum type = (FieldEditorTypeEnum)Enum.Parse(typeof(FieldEditorTypeEnum), this.ddlMaskType.SelectedValue);
            MaskDescriptor maskItem = new MaskDescriptor(type);
            container.FieldMask = maskItem;
            container.FieldMask.LoadPropperty = false;
            container.ID = CustomMaskFieldFieldEditor.GetContainerControlId(maskItem);

            this.phMaskedFieldPanel.Controls.Add(container);
        }

        private static string GetContainerControlId(MaskDescriptor item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Format "N" gives 32 hex digits with no hyphens, so the ID is "cnt" followed by 32
            // characters.
            return "cnt" + item.Uid.ToString("N");
        }

        /// <summary>
        /// Builds the preview from the current, unsaved inputs. Controls in the panel that are not
        /// FieldEditorContainer are skipped.
        /// </summary>
        private void Render()
        {
            this.phPreviewPanel.Controls.Clear();
            List<MaskDescriptor> previewItems = new List<MaskDescriptor>();
            int maskItemsCount = this.phMaskedFieldPanel.Controls.Count;
            for (int i = 0; i < maskItemsCount; i++)
            {
                FieldEditorContainer container = this.phMaskedFieldPanel.Controls[i] as FieldEditorContainer;
                if (container != null)
                {
                    // GetEditorMask reads the container's current input rather than its stored
                    // FieldMask.
                    previewItems.Add(container.GetEditorMask());
                }
            }

            PreviewControl previewControl = new PreviewControl();
            previewControl.PreviewList = previewItems;
            previewControl.Separator = this.ddlSeparator.SelectedValue;
            previewControl.Case = this.ddlCase.SelectedValue;
            previewControl.Scope = this.ddlUniqueScope.SelectedValue;
            previewControl.Initialize();

            this.phPreviewPanel.Controls.Add(previewControl);
        }

        protected override void OnPreRender(EventArgs e)
        {
            List<MaskDescriptor> maskItems = new List<MaskDescriptor>();
            int maskItemsCount = this.phMaskedFieldPanel.Controls.Count;
            if (maskItemsCount > 0)
            {
                for (int i = 0; i < maskItemsCount; i++)
                {
                    // In edit mode with three containers, the first hides Up, the last hides Down,
                    // and the middle one shows both.
                    FieldEditorContainer container = (FieldEditorContainer)this.phMaskedFieldPanel.Controls[i];
                    if (this.field == null)
                    {
                        // edit mode
                        container.ShowBtnUp = !(i == 0);
                        container.ShowBtnDown = !(i == maskItemsCount - 1);
                    }
                    else
                    {
                        //view mode
                        container.hideButtons();
                    }

                    // Stores FieldMask, whereas Render and OnSaveChange call GetEditorMask.
                    maskItems.Add(container.FieldMask);
                }
            }

            if (this.field != null)
            {
                //view mode
                this.ifcMask.Visible = false;
            }
            this.Render();

            // Saved after Render, so the next OnLoad rebuilds exactly the containers present now.
            this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] = maskItems;
        }

        #endregion

        #region IFieldEditor Members

        /// <summary>
        /// Initializes the specified field editor control with a SPField object when the presentation page is in Edit or Display mode.
        /// </summary>
        /// <param name="field"></param>
        public void InitializeWithField(SPField field)
        {
            // The as cast gives null for any SPField that is not a CustomMaskField. On postbacks
            // the method returns early so the typed error message is not overwritten.
            this.field = field as CustomMaskField;
            if(this.Page.IsPostBack)
            {
                return;
            }
            if (field != null)
            {
                tbxCustomErrorMessage.Text = this.field.CustomErrorMessage;
            }
            else
            {
                tbxCustomErrorMessage.Text = CustomMaskFieldFieldEditor.DEFAULT_ERROR_MESSAGE;
            }
        }

        /// <summary>
        /// Called when a new or update operation is performed for the specified SPField object.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="bNewField"></param>
        public void OnSaveChange(SPField field, bool bNewField)
        {
            // The direct cast throws InvalidCastException for other field types.
            CustomMaskField customMaskField = (CustomMaskField)field;
            // DoNotr Remove
            customMaskField.IsNew = bNewField;

            List<MaskDescriptor> maskItems = new List<MaskDescriptor>();
            // Each container's current input is collected, in panel order, which is the order
            // shown to the user.
            int maskItemsCount = this.phMaskedFieldPanel.Controls.Count;
            if (maskItemsCount > 0)
            {
                for (int i = 0; i < maskItemsCount; i++)
                {
                    FieldEditorContainer container = (FieldEditorContainer)this.phMaskedFieldPanel.Controls[i];
                    maskItems.Add(container.GetEditorMask());
                }
            }

            this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] = maskItems;

            if (this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR] != null)
            {
                // Serialized in the same form that OnLoad deserializes with
                // SerializeFromString<List<MaskDescriptor>>.
                customMaskField.CustomProperty = this.ViewState[CustomMaskFieldFieldEditor.FILED_EDITOR].SerializeToString();
            }

            customMaskField.Separator = this.ddlSeparator.SelectedValue;
            // Stores the scope's SelectedValue, while OnLoad matches the scope dropdown by text.
            customMaskField.UniqueScope = this.ddlUniqueScope.SelectedValue;
            customMaskField.Case = this.ddlCase.SelectedValue;
            customMaskField.CustomErrorMessage = this.tbxCustomErrorMessage.Text;
        }

        /// <summary>
        /// Indicates whether to show the section heading for the field editor 
        /// </summary>
        public bool DisplayAsNewSection
        {
            get
            {
                // False means SharePoint shows no section heading for this editor.
                return false;
            }
        }

        #endregion
    }
}
