/*
 * Builds a dialog that edits metadata either for one file or for all files at once. A Show
 * overload keeps the caller's dictionaries, makes working copies of them and calls AddFields.
 * AddFields parses the field schema XML and adds one property control per supported field to
 * FieldsContainer, each pre-filled from the schema default and from stored values. When the schema
 * offers more than one content type, a selector decides through ContentTypeControl_ValueChanged
 * which controls are visible and which are required. On OK the visible controls are validated,
 * their values written into the working copy, and that copy is pushed into the caller's
 * dictionary; Cancel and Escape leave the caller's dictionaries unchanged, and Reset rebuilds the
 * controls from a cleared working copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.XPath;
using Prirador.SharePoint.FileUploader.Controls;
using Prirador.SharePoint.FileUploader.Taxonomy;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// The file upload property window.
    /// </summary>
    public partial class PropertyWindow : ChildWindow
    {
        #region Fields

        /// <summary>
        /// The id of the content type field.
        /// </summary>
        private const string ContentTypeFieldId = "{C042A256-787D-4A6F-8A8A-CF6AB767F12D}";

        /// <summary>
        /// The id of the unzip control.
        /// </summary>
        private const string UnzipControlId = "11111111-FFFF-425A-9537-58F052FE90E0";

        /// <summary>
        /// The id of the resize image control.
        /// </summary>
        private const string ResizeImageControlId = "11111111-EEEE-425A-9537-CD6E5E00256F";

        /// <summary>
        /// The name of the title property.
        /// </summary>
        private const string TitlePropertyName = "vti_title";

        /// <summary>
        /// The name of the content types attribute.
        /// </summary>
        private const string ContentTypesPropertyName = "_VContantTypes";

        /// <summary>
        /// The name of the filters attribute.
        /// </summary>
        private const string FiltersPropertyName = "_Filters";

        /// <summary>
        /// The name of the SharePoint group attribute.
        /// </summary>
        private const string SharePointGroupPropertyName = "_SharePointGroup";

        /// <summary>
        /// The activator of logic for resizing the window.
        /// </summary>
        private readonly ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();

        /// <summary>
        /// The required flag each control had from the schema, before any content type changed it.
        /// </summary>
        private readonly Dictionary<IPropertyControl, bool> schemaRequired = new Dictionary<IPropertyControl, bool>();

        #endregion

        /// <summary>
        /// Wires the three buttons and the Loaded handler and stores the site URL that later goes
        /// to controls which query the site. No fields are built here, so one of the Show overloads
        /// must be called to fill the window.
        /// </summary>
        public PropertyWindow(string siteUrl)
        {
            InitializeComponent();
            
            this.ResetButton.Click += ResetButton_Click;
            this.CancelButton.Click += CancelButton_Clicked;
            this.OKButton.Click += OKButton_Clicked;
            this.SiteUrl = siteUrl;
            // Resize handling is attached only once the layout root has loaded; see
            // LayoutRoot_Loaded.
            this.LayoutRoot.Loaded += LayoutRoot_Loaded;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the site url.
        /// </summary>
        /// <value>The site url.</value>
        public string SiteUrl { get; set; }

        /// <summary>
        /// Gets the file element.
        /// </summary>
        public FileElement FileElement { get; private set; }

        /// <summary>
        /// Gets or sets the meta information.
        /// </summary>
        /// <value>The meta information.</value>
        private Dictionary<string, object> FileMetaInformation { get; set; }

        /// <summary>
        /// Gets or sets the global meta information.
        /// </summary>
        /// <value>The meta information.</value>
        private Dictionary<string, object> MetaInformation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide the field default value.
        /// </summary>
        /// <value>
        ///   <c>true</c> not set field default value; otherwise, <c>false</c>.
        /// </value>
        public bool HideDefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the xml meta files.
        /// </summary>
        /// <value>The xml meta files.</value>
        private string XmlMetaFiles { get; set; }

        /// <summary>
        /// Gets or sets the fields override.
        /// </summary>
        /// <value>The fields override.</value>
        private Dictionary<string, object> FileFieldsOverride { get; set; }

        /// <summary>
        /// Gets or sets the global meta information.
        /// </summary>
        /// <value>The fields override.</value>
        private Dictionary<string, object> GlobalFieldsOverride { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [check required fields].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [check required fields]; otherwise, <c>false</c>.
        /// </value>
        public bool CheckRequiredFields { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display the resize image control.
        /// </summary>
        /// <value><c>true</c> if it is necessary to display control; otherwise; <c>false</c>.</value>
        public bool DisplayResizeImageControl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display the unzip control.
        /// </summary>
        /// <value><c>true</c> if it is necessary to display control; otherwise; <c>false</c>.</value>
        public bool DisplayUnzipControl { get; set; }

        #endregion


        #region Public Methods

        /// <summary>
        /// Shows the specified xml meta files. Method for show property window in metadata edit 
        /// in multi upload mode
        /// </summary>
        /// <param name="xmlMetaFiles">The xml meta files.</param>
        /// <param name="globalMetaInformation">The global meta information.</param>
        /// <exception cref="System.ArgumentNullException">
        ///   When <b>xmlMetaFiles</b> or <b>globalMetaInformation</b> is <b>null</b>.
        /// </exception>
        public void Show(string xmlMetaFiles, Dictionary<string, object> globalMetaInformation)
        {
            // Global mode: FileElement and FileMetaInformation are not set here, so on a fresh
            // window FileMetaInformation stays null and every lookup and write-back uses
            // MetaInformation.
            if (xmlMetaFiles == null)
            {
                throw new System.ArgumentNullException("xmlMetaFiles");
            }

            if (globalMetaInformation == null)
            {
                throw new System.ArgumentNullException("metaInformation");
            }

            // The title resource is filled with the all-files text instead of a file name.
            this.Title = string.Format(CultureInfo.CurrentCulture, FileUploader.Resources.PropertyWindow_Title, FileUploader.Resources.PropertyWindow_AllFiles);

            this.XmlMetaFiles = xmlMetaFiles;
            // The caller's dictionary itself is kept; it is only touched on OK, when
            // UpdateGlobalMetaInfo clears and refills it.
            this.GlobalFieldsOverride = globalMetaInformation;
            // Edits happen on this copy, so Cancel, Escape or Reset never alter the caller's
            // dictionary.
            this.MetaInformation = new Dictionary<string, object>(globalMetaInformation);
            // Fields are built before the window is shown, from the XmlMetaFiles and
            // MetaInformation values set just above.
            this.AddFields();
            // Shows the window itself; the field controls are already in place.
            this.Show();
        }


        /// <summary>
        /// Shows the specified xml meta files. Method for show property window in metadata edit
        /// in single uplaod mode.
        /// </summary>
        /// <param name="xmlMetaFiles">The xml meta files.</param>
        /// <param name="fileElement">The file element.</param>
        /// <param name="globalMetaInformation">The global meta information.</param>
        /// <exception cref="System.ArgumentNullException">
        ///   When <b>xmlMetaFiles</b> or <b>fileElement</b> is <b>null</b>.
        /// </exception>
        public void Show(string xmlMetaFiles, FileElement fileElement, Dictionary<string, object> globalMetaInformation)
        {
            if (xmlMetaFiles == null)
            {
                throw new System.ArgumentNullException("xmlMetaFiles");
            }

            if (fileElement == null)
            {
                throw new System.ArgumentNullException("fileElement");
            }

            // Single-file mode: the file's own dictionary is kept by reference and receives the
            // result on OK, while the copy made on the next line is what the dialog edits.
            FileElement = fileElement;
            this.FileFieldsOverride = fileElement.MetaInformation;
            this.FileMetaInformation = new Dictionary<string, object>(fileElement.MetaInformation);
            this.GlobalFieldsOverride = globalMetaInformation;
            // The global values stay available as a fallback, because GetMetaInfoValue checks the
            // file copy first and this copy of the global values second.
            this.MetaInformation = new Dictionary<string, object>(globalMetaInformation);
            this.XmlMetaFiles = xmlMetaFiles;
            this.Title = string.Format(CultureInfo.CurrentCulture, FileUploader.Resources.PropertyWindow_Title, FileElement.Name);

            // Seeds a title from the file name when neither the file copy nor the global copy
            // holds a non-empty vti_title. For example a file named report.final.docx gets the
            // title report.final, since only the last extension is removed. The seed goes into the
            // working copy only, so it reaches the file's dictionary just when OK is pressed.
            object titleValue;
            if (!this.GetMetaInfoValue("vti_title", string.Empty, out titleValue)
                || string.IsNullOrEmpty(titleValue as string))
            {
                this.FileMetaInformation["vti_title"] = Path.GetFileNameWithoutExtension(fileElement.Name);
            }

            // The seeded title is in place before the fields are built, so the Title field shows
            // it.
            this.AddFields();
            this.Show();
        }

        /// <summary>
        /// Called before an unhandled key-up event occurs.
        /// </summary>
        /// <param name="e">Information about the event.</param>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Escape closes like the Cancel button; marking the event handled stops further
            // processing of the key, and the base handler still runs.
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                e.Handled = true;
            }

            base.OnKeyUp(e);
        }
        #endregion

        #region Methods

        private void AddFields()
        {
            // Without schema XML no controls are built, not even the resize and unzip controls,
            // and no content type pass runs.
            if (string.IsNullOrEmpty(this.XmlMetaFiles))
            {
                return;
            }

            // Parse throws on malformed XML. The XPath below is relative to the document, so the
            // root element must be Fields with Field children.
            XDocument xmlFields = XDocument.Parse(this.XmlMetaFiles);
            // Holds the last content type field that produced a selector; it drives visibility
            // once every control exists.
            ContentTypePropertyControl contentTypeControl = null;
            foreach (var fieldElement in xmlFields.XPathSelectElements("Fields/Field"))
            {
                // IDs are upper-cased so that control tags and the keys written back share one
                // casing; a missing ID attribute gives an empty string.
                string id = GetAttributeValue(fieldElement, "ID").ToUpperInvariant();
                string type = GetAttributeValue(fieldElement, "Type");
                string title = GetAttributeValue(fieldElement, "DisplayName");

                // is content type field
                if (string.Equals(id, ContentTypeFieldId, StringComparison.OrdinalIgnoreCase))
                {
                    // A selector is created only when CHOICES has more than one child node. With a
                    // single content type no selector is added and no control is hidden by content
                    // type.
                    if (fieldElement.Element("CHOICES").Nodes().Count() > 1)
                    {
                        contentTypeControl = AddContentTypeControl(type, id, title, fieldElement);
                    }
                }
                else
                {
                    // Every other field, including types that have no builder, goes through the
                    // type dispatch.
                    AddField(type, id, title, fieldElement);
                }

            }

            // The resize and unzip controls are appended after all schema fields, the resize
            // control first.
            if (DisplayResizeImageControl)
            {
                AddResizeImageControl();
            }

            if (DisplayUnzipControl)
            {
                AddUnzipControl();
            }

            // The first visibility pass runs here, after every control has been added, because the
            // handler walks the children of FieldsContainer; later selections arrive through the
            // ValueChanged subscription made in AddContentTypeControl.
            if (contentTypeControl != null)
            {
                ContentTypeControl_ValueChanged(contentTypeControl, System.EventArgs.Empty);
            }

            // These two calls come last, after every control above has been created and, where it
            // has one, had CreateView called.
            ResourceLoader.FlushPending();
            TermChildLoader.ProcessPendingTasks();
        }



        private void AddField(string type, string id, string title, XElement fieldElement)
        {
            // Dispatch is on the exact, case-sensitive Type attribute. Computed fields and any
            // type not listed produce no control, so such fields are neither shown nor written
            // back on OK.
            switch (type)
            {
                case "Text":
                    {
                        this.AddTextFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Note":
                    {
                        this.AddNoteFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Choice":
                    {
                        this.AddChoiceFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "MultiChoice":
                    {
                        this.AddMultiChoiceFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Number":
                    {
                        this.AddNumberFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Currency":
                    {
                        this.AddCurrencyFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "DateTime":
                    {
                        this.AddDateTimeFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Boolean":
                    {
                        this.AddBooleanFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "Lookup":
                    {
                        this.AddLookupFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "LookupMulti":
                    {
                        this.AddLookupMultiFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "User":
                    {
                        this.AddUserFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "UserMulti":
                    {
                        this.AddMultiUserFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "URL":
                    {
                        this.AddUrlFieldControl(type, id, title, fieldElement);
                        break;
                    }

                // isn't supported now
                case "Computed":
                    {
                        break;
                    }

                case "Tag":
                    {
                        this.AddFennedexTagFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "PriradorLookupSelector":
                    {
                        this.AddPriradorLookupFieldControl(type, id, title, fieldElement);
                        break;
                    }

                case "PriradorLookupSelectorMulti":
                    {
                        this.AddPriradorMultiLookupFieldControl(type, id, title, fieldElement);
                        break;
                    }
                case "TaxonomyFieldType":
                    {
                        this.AddTaxonomyFieldControl(type, id, title, fieldElement);
                        break;
                    }
                case "TaxonomyFieldTypeMulti":
                    {
                        this.AddMultiTaxonomyFieldControl(type, id, title, fieldElement);
                        break;
                    }
                case "TaxonomyChoiceFieldType":
                    {

                        // One schema type maps to two controls: the Mult flag, false when absent,
                        // selects the multi-value control.
                        bool multiValue = XmlUtils.GetBool(fieldElement, "Mult", false);
                        if (!multiValue)
                        {
                            this.AddTaxonomyChoiceFieldControl(type, id, title, fieldElement);
                        }
                        else
                        {
                            this.AddMultiTaxonomyChoiceFieldControl(type, id, title, fieldElement);
                        }

                        break;
                    }
                case "AverageRating":
                    {
                        AddAverageRatingControl(type, id, title, fieldElement);
                        break;
                    }

                case "BusinessData":
                    {
                        this.AddBusinessDataFieldControl(type, id, title, fieldElement);
                        break;
                    }
            }
        }

        private void AddUnzipControl()
        {
            // Tagged with a fixed id instead of a schema ID, so its value is looked up in the
            // metadata under that id when the fields are built.
            var control = new ZipPropertyControl();
            control.Tag = UnzipControlId;
            object tmpValue;
            // The id is passed as both key and name; the lookup uses only the key.
            if (this.GetMetaInfoValue(UnzipControlId, UnzipControlId, out tmpValue))
            {
                control.FieldValue = tmpValue;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }


        private void AddResizeImageControl()
        {
            // Built the same way as the unzip control, under its own fixed id.
            var control = new ResizeImagePropertyControl();
            control.Tag = ResizeImageControlId;
            object tmpValue;
            if (this.GetMetaInfoValue(ResizeImageControlId, ResizeImageControlId, out tmpValue))
            {
                control.FieldValue = tmpValue;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddBusinessDataFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new BusinessDataPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            // Required comes from the schema here; ContentTypeControl_ValueChanged can force it to
            // true for one content type and restores the schema value on each pass.
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            // ContentTypes lists the content type names this field belongs to, optionally with a
            // #Required suffix, and the visibility pass matches the current selection against it.
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = SiteUrl;
            control.EntityNamespace = XmlUtils.GetString(fieldElement, "EntityNamespace");
            control.EntityName = XmlUtils.GetString(fieldElement, "EntityName");
            control.BdcField = XmlUtils.GetString(fieldElement, "BdcField");
            List<string> secondBdcFields = new List<string>();
            control.SecondaryFieldBdcNames = secondBdcFields.ToArray();
            control.Filters = XmlUtils.GetArray(fieldElement, FiltersPropertyName);
            // Value precedence used by most builders: an empty string, then the schema Default
            // element unless HideDefaultValue is set, then any stored value from GetMetaInfoValue.
            // The stored value wins whenever its key exists, even if it is null or empty.
            control.FieldValue = string.Empty;
            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddAverageRatingControl(string type, string id, string title, XElement fieldElement)
        {
            // Rating fields follow the same precedence: empty, then Default, then the stored
            // value.
            var control = new RaitingControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddFennedexTagFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new FennedexTagPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = this.SiteUrl;
            control.SiteUrl = XmlUtils.GetString(fieldElement, "_SiteUrl");
            control.WebId = XmlUtils.GetString(fieldElement, "_WebId");
            control.ListId = XmlUtils.GetString(fieldElement, "_ListId");
            control.SortView = XmlUtils.GetString(fieldElement, "_SortViewId");
            // Any text that bool.TryParse rejects, including a missing attribute, leaves inserting
            // new tags turned off; TryParse accepts true or false in any letter case.
            string tmpString = XmlUtils.GetString(fieldElement, "AllowInsertNewTags");
            bool allowInsert;
            if (!bool.TryParse(tmpString, out allowInsert))
            {
                allowInsert = false;
            }

            control.AllowInsertNewTags = allowInsert;
            // Same value precedence as the other simple fields.
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            // The control is only added when the _SiteUrl, _WebId and _ListId values read above
            // are all non-empty; otherwise the field is left out of the window and nothing is
            // written back for it.
            if (!string.IsNullOrEmpty(control.SiteUrl) && !string.IsNullOrEmpty(control.WebId)
                && !string.IsNullOrEmpty(control.ListId))
            {
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }

        private void AddTaxonomyChoiceFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new TaxonomyChoicePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = this.SiteUrl;
            // SspId, TermSetId and AnchorId come from the Customization property bag through
            // GetPropertyValue and are empty strings when absent.
            control.SspId = GetPropertyValue(fieldElement, "SspId");
            control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
            control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            // CreateView runs after FieldValue is set, so the view is built with the final value,
            // and the control is added to the panel only afterwards.
            control.CreateView();

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddMultiTaxonomyChoiceFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new MultiTaxonomyChoicePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = this.SiteUrl;
            // Same term store settings as the single-value choice control; only the control class
            // differs.
            control.SspId = GetPropertyValue(fieldElement, "SspId");
            control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
            control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddMultiTaxonomyFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new MultiTaxonomyPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = this.SiteUrl;
            control.SspId = GetPropertyValue(fieldElement, "SspId");
            control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
            control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");

            string userCreatedStr = GetPropertyValue(fieldElement, "UserCreated");
            // bool.Parse needs UserCreated to be present and to read true or false; an empty value
            // throws FormatException, which leaves AddFields and the Show call that started it.
            control.UserCreated = bool.Parse(userCreatedStr);

            bool isKeyword;
            // IsKeyword, Open and CreateValuesInEditForm each fall back to false when missing or
            // unparsable.
            if (!bool.TryParse(GetPropertyValue(fieldElement, "IsKeyword"), out isKeyword))
            {
                isKeyword = false;
            }

            bool isOpen;
            if (!bool.TryParse(GetPropertyValue(fieldElement, "Open"), out isOpen))
            {
                isOpen = false;
            }

            bool createValuesInEditForm;
            if (!bool.TryParse(GetPropertyValue(fieldElement, "CreateValuesInEditForm"), out createValuesInEditForm))
            {
                createValuesInEditForm = false;
            }

            control.IsKeyword = isKeyword;
            // Adding terms requires Open. An open keyword field allows it, and any other open
            // field only when CreateValuesInEditForm is true. For example Open=true,
            // IsKeyword=false, CreateValuesInEditForm=false gives false, and Open=false gives
            // false whatever the other two say.
            control.IsAddTerms = isOpen ? (isKeyword ? true : createValuesInEditForm) : false;

            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddTaxonomyFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new TaxonomyPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            control.SiteUrl = this.SiteUrl;
            control.SspId = GetPropertyValue(fieldElement, "SspId");
            control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
            control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
            string userCreatedStr = GetPropertyValue(fieldElement, "UserCreated");
            // UserCreated is parsed strictly here too, so a missing value throws.
            control.UserCreated = bool.Parse(userCreatedStr);

            bool isOpen;
            if (!bool.TryParse(GetPropertyValue(fieldElement, "Open"), out isOpen))
            {
                isOpen = false;
            }

            // For single-value taxonomy fields Open alone decides; IsKeyword and
            // CreateValuesInEditForm are not read.
            control.IsAddTerms = isOpen;

            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddPriradorMultiLookupFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new PriradorMultiLookupPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);

            // Lookup-style fields take no schema Default: the value is the stored one or empty.
            // The cast requires a stored value to be a string or null, otherwise it throws
            // InvalidCastException.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;

            // WebId, List and ShowField are attributes of the Field element, while the filter
            // settings below come from the Customization property bag.
            control.WebId = GetAttributeValue(fieldElement, "WebId");
            control.ListId = GetAttributeValue(fieldElement, "List");
            control.ShowField = GetAttributeValue(fieldElement, "ShowField");
            control.SiteUrl = SiteUrl;
            control.FilterType = GetPropertyValue(fieldElement, "feType");
            control.FilterListView = GetPropertyValue(fieldElement, "feListView");
            control.FilterCaml = GetPropertyValue(fieldElement, "feCAML");
            // enableRelationship and rmvDplItems go through bool.Parse, so each must be present as
            // true or false or building the fields throws.
            control.EnableRelationship = bool.Parse(GetPropertyValue(fieldElement, "enableRelationship"));
            control.SourceListFilterColumn = GetPropertyValue(fieldElement, "filterColumn");
            control.CurrentListTriggerColumn = GetPropertyValue(fieldElement, "parentColumnTitle");
            control.RemoveDuplicated = bool.Parse(GetPropertyValue(fieldElement, "rmvDplItems"));
            // Without a list id and a display field the control gets no view and is not added, so
            // its value is not written back.
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }


        private void AddPriradorLookupFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new PriradorLookupPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);

            // Same setup as the multi-value variant: stored value or empty, with no schema
            // Default.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;

            control.WebId = GetAttributeValue(fieldElement, "WebId");
            control.ListId = GetAttributeValue(fieldElement, "List");
            control.ShowField = GetAttributeValue(fieldElement, "ShowField");
            control.SiteUrl = SiteUrl;
            control.FilterType = GetPropertyValue(fieldElement, "feType");
            control.FilterListView = GetPropertyValue(fieldElement, "feListView");
            control.FilterCaml = GetPropertyValue(fieldElement, "feCAML");
            // The same strict parsing of enableRelationship and rmvDplItems applies here.
            control.EnableRelationship = bool.Parse(GetPropertyValue(fieldElement, "enableRelationship"));
            control.SourceListFilterColumn = GetPropertyValue(fieldElement, "filterColumn");
            control.CurrentListTriggerColumn = GetPropertyValue(fieldElement, "parentColumnTitle");
            control.RemoveDuplicated = bool.Parse(GetPropertyValue(fieldElement, "rmvDplItems"));
            // Same add condition as the multi-value variant.
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }

        private void AddUrlFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new UrlPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Same value precedence as the other simple fields; the URL itself is checked on OK by
            // ValidateURL.
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddUserFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new UserPropertyControl2();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // User fields take no schema Default; a stored value, if any, must be a string.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            // UserSelectionMode and the _SharePointGroup attribute are passed on unchanged, each
            // an empty string when the attribute is absent.
            control.UserSelectionMode = GetAttributeValue(fieldElement, "UserSelectionMode");
            control.SiteUrl = this.SiteUrl;
            control.SharePointGroup = GetAttributeValue(fieldElement, SharePointGroupPropertyName);
            // The view is created only after value, site URL and group are set.
            control.CreateView();
            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddMultiUserFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new MultiUserPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Same setup as the single user field, with the multi-user control.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.UserSelectionMode = GetAttributeValue(fieldElement, "UserSelectionMode");
            control.SiteUrl = this.SiteUrl;

            control.SharePointGroup = GetAttributeValue(fieldElement, SharePointGroupPropertyName);
            control.CreateView();
            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddLookupFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new LookupPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Plain lookups take their value only from stored metadata, then read the WebId, List
            // and ShowField attributes.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.WebId = GetAttributeValue(fieldElement, "WebId");
            control.ListId = GetAttributeValue(fieldElement, "List");
            control.ShowField = GetAttributeValue(fieldElement, "ShowField");
            control.SiteUrl = this.SiteUrl;
            // Like the other lookups, the control is dropped when List or ShowField is empty.
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }

        private void AddLookupMultiFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new MultiLookupPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Same as the single lookup, with the multi-value control.
            string fieldValue = string.Empty;
            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.WebId = GetAttributeValue(fieldElement, "WebId");
            control.ListId = GetAttributeValue(fieldElement, "List");
            control.ShowField = GetAttributeValue(fieldElement, "ShowField");
            control.SiteUrl = this.SiteUrl;
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }


        /// <summary>
        /// Gets the meta info value.
        /// </summary>
        /// <param name="id">The field id.</param>
        /// <param name="inteName">The field display name.</param>
        /// <param name="value">The value of the field.</param>
        /// <returns><c>true</c>, if a value was found; otherwise, <c>false</c>.</returns>
        private bool GetMetaInfoValue(string id, string inteName, out object value)
        {
            // The second parameter does not take part in the lookup; only the id is used as a key.
            value = null;

            Guid idGuid;
            // override Title
            if (Guid.TryParse(id, out idGuid) && idGuid == SpecialFieldIds.Title)
            {
                id = TitlePropertyName;
            }

            // File values win over global ones; FileMetaInformation is null in global mode. A key
            // that exists with a null value still counts as found and yields null.
            if (this.FileMetaInformation != null && this.FileMetaInformation.TryGetValue(id, out value))
            {
                return true;
            }

            // Both Show overloads set MetaInformation before they call AddFields.
            if (this.MetaInformation.TryGetValue(id, out value))
            {
                return true;
            }

            return false;
        }

        private void AddBooleanFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new BooleanPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Same value precedence as the other simple fields.
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddDateTimeFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new DateTimePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            string format = GetAttributeValue(fieldElement, "Format");
            // DateOnly is set only when Format is exactly DateOnly; any other or missing format
            // leaves it false.
            control.DateOnly = format == "DateOnly";
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddCurrencyFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new CurrencyPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            string lcid = GetAttributeValue(fieldElement, "LCID");
            int lcidValue;
            // An LCID that does not parse as an integer, including a missing one, leaves
            // CurrencyLocaleId at the control's own value.
            if (int.TryParse(lcid, out lcidValue))
            {
                control.CurrencyLocaleId = lcidValue;
            }

            string num = string.Empty;
            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                num = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                // A stored value replaces the default and must be a string.
                num = (string)value;
            }

            control.FieldValue = num;
            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddNumberFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new NumberPropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);

            string num = string.Empty;
            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                num = defaultValue.Value;
            }

            string percentage = GetAttributeValue(fieldElement, "Percentage");
            // Only the exact upper-case text TRUE turns on percentage display; true or True do
            // not.
            control.ShowAsPercentage = percentage == "TRUE";

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                // A stored value replaces the default and must be a string.
                num = (string)value;
            }

            control.FieldValue = num;
            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddMultiChoiceFieldControl(string type, string id, string title, XElement fieldElement)
        {
            // The raw Required attribute decides the blank choice below, apart from the Required
            // flag set through XmlUtils.
            string required = GetAttributeValue(fieldElement, "Required");
            var control = new MultiChoicePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            string value = string.Empty;
            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                value = defaultValue.Value;
            }

            object tmpValue;
            if (this.GetMetaInfoValue(id, title, out tmpValue))
            {
                value = (string)tmpValue;
            }

            var list = new List<string>();
            // Unless Required is exactly TRUE, an empty entry is put first as a selectable blank.
            // For example CHOICES A and B with Required=FALSE give the list empty, A, B; with
            // Required=TRUE the list is just A, B.
            if (required != "TRUE")
            {
                list.Add(string.Empty);
            }

            foreach (XElement thoiceElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
            {
                list.Add(thoiceElement.Value);
            }

            {
                // FillInChoice defaults to false; Choices and FieldValue are both set before
                // CreateView so the view is built with them.
                bool fillChoice = XmlUtils.GetBool(fieldElement, "FillInChoice", false);
                control.FillInChoice = fillChoice;
                control.Choices = list.ToArray();
                control.FieldValue = value;
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }
        private void AddChoiceFieldControl(string type, string id, string title, XElement fieldElement)
        {
            // Format is passed to the control unchanged.
            string format = GetAttributeValue(fieldElement, "Format");
            var control = new ChoicePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            string value = string.Empty;
            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                value = defaultValue.Value;
            }

            object tmpValue;
            if (this.GetMetaInfoValue(id, title, out tmpValue))
            {
                value = (string)tmpValue;
            }

            control.Format = format;
            // Unlike the multi-choice builder, no blank entry is added; the list holds exactly the
            // CHOICE values in schema order.
            var list = new List<string>();

            foreach (XElement thoiceElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
            {
                list.Add(thoiceElement.Value);
            }

            {
                bool fillChoice = XmlUtils.GetBool(fieldElement, "FillInChoice", false);
                control.FillInChoice = fillChoice;
                control.Choices = list.ToArray();
                control.FieldValue = value;
                control.CreateView();
                ((Panel)this.FieldsContainer).Children.Add(control);
            }
        }


        private ContentTypePropertyControl AddContentTypeControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new ContentTypePropertyControl();
            control.Tag = id;
            control.FieldName = title;
            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            // The selector is required whatever the schema says.
            control.Required = true;
            // Each later selection re-runs the visibility pass; the first pass is triggered by
            // AddFields.
            control.ValueChanged += this.ContentTypeControl_ValueChanged;
            string value = string.Empty;
            object tmpValue;
            if (this.GetMetaInfoValue(id, title, out tmpValue))
            {
                value = (string)tmpValue;
            }

            var list = new List<string>();

            foreach (XElement thoiceElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
            {
                list.Add(thoiceElement.Value);
            }

            control.Choices = list.ToArray();

            // With no stored value the first choice is preselected unless HideDefaultValue is set.
            // For example choices Document and Picture with nothing stored select Document, so the
            // first pass in AddFields already filters by it.
            if (!this.HideDefaultValue && string.IsNullOrEmpty(value) && list.Count > 0)
            {
                value = list[0];
            }

            control.FieldValue = value;
            control.CreateView();
            ((Panel)this.FieldsContainer).Children.Add(control);

            // Returned so AddFields can run the first visibility pass against it.
            return control;
        }


        private void ContentTypeControl_ValueChanged(object sender, EventArgs e)
        {
            // sender must implement IPropertyControl; AddFields passes the selector itself.
            object val = ((IPropertyControl)sender).FieldValue;

            // A null selection leaves every visibility and required flag as it is.
            if (val == null)
            {
                return;
            }

            // Records tags already shown; it is used only when the selection is empty.
            var shown = new Dictionary<object, object>();

            string contentType = val.ToString();
            // Each child of FieldsContainer must be a UserControl or the foreach cast throws
            // InvalidCastException; the loops on the OK path make the same cast.
            foreach (UserControl iControl in ((Panel)this.FieldsContainer).Children)
            {
                var pControl = iControl as IPropertyControl;
                if (pControl != null && pControl.ContentTypes != null)
                {
                    // The first pass records each control's schema Required flag, and every pass
                    // restores it before applying the selection, so a flag forced true by one
                    // content type does not remain after switching to another. The dictionary is
                    // keyed by control instance, so controls rebuilt by Reset record their own
                    // flags.
                    if (!this.schemaRequired.ContainsKey(pControl))
                    {
                        this.schemaRequired[pControl] = pControl.Required;
                    }

                    pControl.Required = this.schemaRequired[pControl];

                    // Matching is an exact string match against the ContentTypes entries. For
                    // example with entries Document and Picture#Required, selecting Picture shows
                    // the control and makes it required, selecting Document shows it with its
                    // schema flag, and selecting Video collapses it.
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        if (pControl.ContentTypes.Contains(contentType))
                        {
                            iControl.Visibility = Visibility.Visible;
                        }
                        else if (pControl.ContentTypes.Contains(contentType + "#Required"))
                        {
                            iControl.Visibility = Visibility.Visible;
                            pControl.Required = true;
                        }
                        else
                        {
                            iControl.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // With an empty selection each tag is shown once: the first control in
                        // panel order with a given tag is visible and any later control with the
                        // same tag is collapsed.
                        if (!shown.ContainsKey(iControl.Tag))
                        {
                            iControl.Visibility = Visibility.Visible;
                            shown.Add(iControl.Tag, null);
                        }
                        else
                        {
                            iControl.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                else
                {
                    // Controls that are not property controls, or that have no ContentTypes, are
                    // shown whatever the selection.
                    iControl.Visibility = Visibility.Visible;
                }
            }
        }

        private static string GetAttributeValue(XElement fieldElement, string fieldId)
        {
            if (fieldElement == null)
            {
                throw new System.ArgumentNullException("fieldElement");
            }

            if (fieldId == null)
            {
                throw new System.ArgumentNullException("fieldId");
            }

            // A missing attribute yields an empty string, never null, which the callers'
            // ToUpperInvariant and IsNullOrEmpty calls rely on.
            XAttribute attr = fieldElement.Attribute(XName.Get(fieldId));
            if (attr != null)
            {
                return attr.Value;
            }

            return string.Empty;
        }

        private static string GetPropertyValue(XElement fieldElement, string propertyName)
        {
            if (fieldElement == null)
            {
                throw new System.ArgumentNullException("fieldElement");
            }

            if (propertyName == null)
            {
                throw new System.ArgumentNullException("propertyName");
            }

            // Takes the Value of the first Property under Customization/ArrayOfProperty whose Name
            // child equals propertyName; the name is placed in the XPath between single quotes. No
            // match gives an empty string.
            XElement node = fieldElement.XPathSelectElement(
                    "Customization/ArrayOfProperty/Property[Name='" + propertyName + "']/Value");
            if (node != null)
            {
                return node.Value;
            }

            return string.Empty;
        }

        private void AddTextFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new TextPropertyControl();
            control.Tag = id;
            control.FieldName = title;

            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Same value precedence as the other simple fields: empty, then Default unless hidden,
            // then the stored value.
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        private void AddNoteFieldControl(string type, string id, string title, XElement fieldElement)
        {
            var control = new NotePropertyControl();
            control.Tag = id;
            control.FieldName = title;

            control.FieldDescription = XmlUtils.GetString(fieldElement, "Description");
            control.Required = XmlUtils.GetBool(fieldElement, "Required", false);
            control.ContentTypes = XmlUtils.GetArray(fieldElement, ContentTypesPropertyName);
            // Multi-line notes use the same value precedence as text fields.
            control.FieldValue = string.Empty;

            XElement defaultValue = fieldElement.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (this.GetMetaInfoValue(id, title, out value))
            {
                control.FieldValue = value;
            }

            ((Panel)this.FieldsContainer).Children.Add(control);
        }

        /// <summary>
        /// Handles the Click event of the OKButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void OKButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Warnings from an earlier attempt are cleared first so that only current problems are
            // shown.
            this.HideWarnings();
            // Both checks run in full before the result is tested, so every invalid field shows
            // its warning at once; the required check is skipped unless CheckRequiredFields is
            // set.
            bool valid = this.ValidateURL();
            bool required = true;
            if (this.CheckRequiredFields)
            {
                required = this.ValidateRequired();
            }

            // On any failure the window stays open and nothing is written.
            if (!valid || !required)
            {
                return;
            }

            // Values go into the working copy first and only then into the caller's dictionary;
            // the reverse order would publish the values from before this edit.
            this.UpdateFieldValues();

            this.UpdateGlobalMetaInfo();

            // Setting DialogResult closes the window with a true result.
            this.DialogResult = true;
        }

        /// <summary>
        /// Hides the warnings.
        /// </summary>
        private void HideWarnings()
        {
            foreach (UserControl uiControl in ((Panel)this.FieldsContainer).Children)
            {
                var control = uiControl as IPropertyControl;
                // Only visible controls have their warnings reset.
                if (control != null && uiControl.Visibility == Visibility.Visible)
                {
                    control.HideWarning();
                }
            }
        }

        /// <summary>
        /// Validates the user and URL controls.
        /// </summary>
        /// <returns><c>true</c>, if all fields are valid; otherwise, <c>false</c>.</returns>
        private bool ValidateURL()
        {
            bool valid = true;
            foreach (UserControl uiControl in ((Panel)this.FieldsContainer).Children)
            {
                var control = uiControl as IPropertyControl;
                if (control != null && uiControl.Visibility == Visibility.Visible)
                {
                    // A user value passes only when it is empty or contains ;#. For example 7;#abc
                    // passes, while plain abc gets the not-found warning.
                    if (control is UserPropertyControl2)
                    {
                        if (control.FieldValue != null && control.FieldValue is string && !string.IsNullOrEmpty((string)control.FieldValue) && !((string)control.FieldValue).Contains(";#"))
                        {
                            ((UserPropertyControl2)control).ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                            valid = false;
                        }
                    }
                    else if (control is UrlPropertyControl)
                    {
                        // Non-empty URL strings go to the control's ValidateURL, and any exception
                        // it throws marks the field invalid with the invalid-URL warning. Empty
                        // and non-string values are left to the required check.
                        if (control.FieldValue != null && control.FieldValue is string && !string.IsNullOrEmpty((string)control.FieldValue))
                        {
                            try
                            {
                                ((UrlPropertyControl)control).ValidateURL(control.FieldValue);
                            }
                            catch (Exception)
                            {
                                ((UrlPropertyControl)control).ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_InvalidURL);
                                valid = false;
                            }
                        }
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Validates the required controls.
        /// </summary>
        /// <returns><c>true</c>, if all fields are valid; otherwise, <c>false</c>.</returns>
        private bool ValidateRequired()
        {
            bool valid = true;
            foreach (UserControl uiControl in ((Panel)this.FieldsContainer).Children)
            {
                var control = uiControl as IPropertyControl;
                // Only visible required controls count, so fields collapsed by the content type
                // selection are not checked. A null value or an empty string fails; any other
                // non-null value passes.
                if (control != null && control.Required && uiControl.Visibility == Visibility.Visible)
                {
                    if (control.FieldValue == null || (control.FieldValue is string && string.IsNullOrEmpty((string)control.FieldValue)))
                    {
                        control.ShowWarning();
                        valid = false;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Updates the global meta information.
        /// </summary>
        private void UpdateGlobalMetaInfo()
        {
            // In file mode the result goes to the file's own dictionary, otherwise to the caller's
            // global dictionary. The target is cleared and refilled in place rather than replaced,
            // because the caller holds that reference; clearing also drops keys that Reset
            // removed. As the target was just cleared and the source keys are unique, Add cannot
            // meet a duplicate.
            if (this.FileMetaInformation != null)
            {
                FileFieldsOverride.Clear();
                foreach (string key in this.FileMetaInformation.Keys)
                {
                    FileFieldsOverride.Add(key, this.FileMetaInformation[key]);
                }
            }
            else
            {
                GlobalFieldsOverride.Clear();
                foreach (string key in this.MetaInformation.Keys)
                {
                    GlobalFieldsOverride.Add(key, this.MetaInformation[key]);
                }
            }
        }

        /// <summary>
        /// Updates the field values.
        /// </summary>
        private void UpdateFieldValues()
        {
            foreach (UserControl uiControl in ((Panel)this.FieldsContainer).Children)
            {
                var control = uiControl as IPropertyControl;
                // Collapsed controls and null values are skipped, so a field hidden by the content
                // type keeps whatever entry the working copy already had.
                if (uiControl.Visibility == Visibility.Visible && control != null && control.FieldValue != null)
                {
                    // The tag holds the upper-cased schema ID or one of the fixed control ids and
                    // serves as the key.
                    string tag = uiControl.Tag.ToString();

                    Guid tagGuid;
                    // override Title
                    if (Guid.TryParse(tag, out tagGuid) && tagGuid == SpecialFieldIds.Title)
                    {
                        // Title is stored under vti_title, matching the mapping in
                        // GetMetaInfoValue.
                        tag = TitlePropertyName;
                    }

                    // File mode writes to the file copy, global mode to the global copy.
                    if (this.FileMetaInformation != null)
                    {
                        this.FileMetaInformation[tag] = control.FieldValue;
                    }
                    else
                    {
                        this.MetaInformation[tag] = control.FieldValue;
                    }
                }
            }
        }


        /// <summary>
        /// Handles the Clicked event of the CancelButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void CancelButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Closes with a false result; only the working copies were changed, so the caller's
            // dictionaries keep their values.
            this.DialogResult = false;
        }

        /// <summary>
        /// Handles the Click event of the ResetButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // clear customized metadata, and show the metadata from sharepoint site. 
            if (this.FileMetaInformation != null)
            {
                // Only the working copy is cleared, so nothing reaches the caller until OK. In
                // file mode the rebuilt fields fall back to the global values and schema defaults;
                // the title seeded from the file name in Show is gone, so the Title field shows
                // the global vti_title or its default.
                this.FileMetaInformation.Clear();
            }
            else
            {
                // In global mode the rebuilt fields show only schema defaults, or nothing when
                // HideDefaultValue is set.
                this.MetaInformation.Clear();
            }

            ((Panel)this.FieldsContainer).Children.Clear();
            // The whole build runs again after the panel is emptied, including the first content
            // type pass.
            this.AddFields();
        }

        /// <summary>
        /// Handles the Loaded event of the LayoutRoot control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Attaches the resize logic to this window once its layout root is loaded.
            this.resizeActivator.Activate(this);
        }
        #endregion

    }
}
