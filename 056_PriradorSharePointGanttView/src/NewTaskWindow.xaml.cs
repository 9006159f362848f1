using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Prirador.SharePoint.GanttView
{
    public partial class NewTaskWindow : ChildWindow
    {
        private string contentTypeColumnName;
        private Dictionary<string, string> ctypes = new Dictionary<string, string>();

        private string _SiteUrl;
        private Dictionary<string, object> _Properties;
        private bool _HideDefaultValue;
        private string _XmlMetaFields;
        private string _ListId;

        ChildWindowResizeActivator activator = new ChildWindowResizeActivator();

        public NewTaskWindow(string siteUrl, string listId)
        {
            InitializeComponent();

            //**
            // Add event handlers here.
            //**
            CancelButton.Click += new RoutedEventHandler(CancelButton_Click);
            OKButton.Click += new RoutedEventHandler(OKButton_Click);
            LayoutRoot.Loaded += new RoutedEventHandler(LayoutRoot_Loaded);

            this.SiteUrl = siteUrl;
            this.ListId = listId;

            // Styling is applied after the properties are set and before the window is shown.
            StyleManager.PreInitChildWindow(this);

        }//_ctor(siteUrl,listId)

        /// <summary>
        /// Gets the selected content type id.
        /// </summary>
        /// <returns></returns>
        public string GetSelectedContentTypeId()
        {
            try
            {
                // Reads the content type display name from Properties, which FillProperties
                // rebuilds on OK, and maps it to its ID through ctypes. If there is no content
                // type column (contentTypeColumnName is null), or the key is missing, or the name
                // is unknown, the exception is swallowed and an empty string is returned.
                return ctypes[this.Properties[contentTypeColumnName].ToString()];
            }
            catch (Exception)
            {
            }//try

            return string.Empty;
        }//GetSelectedContentTypeId()



        void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // The resize helper is attached once the layout root has loaded.
            activator.Activate(this);
        }

        public void Show(
            string xmlSchema
            , System.Collections.Generic.Dictionary<string, object> originalProperties, string rootFolder)
        {
            if (xmlSchema == null)
            {
                // The parameter name passed here does not match the argument name.
                throw new ArgumentNullException("xmlMetaFiles");
            }//if

            this.RootFolder = rootFolder;
            // Properties is a copy of the caller's dictionary, so clearing and refilling it on OK
            // leaves originalProperties unchanged. A null originalProperties throws here.
            this.Properties = new Dictionary<string, object>(originalProperties);
            this._XmlMetaFields = xmlSchema;
            this.Title = TextResources.NewTaskString;

            // Initialize must run before base.Show() so the fields are built and filtered by
            // content type before the window appears. Calling Show twice adds the fields again and
            // throws on duplicate content type names in ctypes.
            Initialize();
            base.Show();
        }//Show(xml,dic)

        /// <summary>
        /// Raises the <see cref="E:System.Windows.FrameworkElement.KeyUp"/> event.
        /// </summary>
        /// <param name="e">Event data for the event.</param>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                //With the current implementation of ChildWindow pressing ESC 
                //calls OnClose() instead of the Cancel button being activated.
                //The around implemented here is a potential issue if in any template the DialogResult takes a different value that false
                this.DialogResult = false;
                e.Handled = true;
            }//if

            base.OnKeyUp(e);
        }//OnKeyUp(e)

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            // The schema must have a root element whose direct children are Field elements. Only
            // "Fields/Field" is read. A malformed string makes XDocument.Parse throw before any
            // control is added.
            var metaFieldsXml = XDocument.Parse(_XmlMetaFields);

            Controls.ContentTypePropertyControl contentTypeChanger = null;
            //--load fields
            foreach (var fieldXml in metaFieldsXml.XPathSelectElements("Fields/Field"))
            {
                string fieldId = GetAttribute(fieldXml, "ID");
                string fieldType = GetAttribute(fieldXml, "Type");
                string fieldName = GetAttribute(fieldXml, "Name");
                string fieldDisplayName = GetAttribute(fieldXml, "DisplayName");

                // This ID marks the content type column. It gets its own control and is never
                // passed to AddField. Only the last such field in the schema is kept as
                // contentTypeChanger.
                if (string.Equals(fieldId, "{c042a256-787d-4a6f-8a8a-cf6ab767f12d}", StringComparison.OrdinalIgnoreCase))
                {
                    contentTypeChanger = AddContentTypeControl(fieldType, fieldName, fieldDisplayName, fieldXml);
                }//if
                else
                {
                    AddField(fieldType, fieldName, fieldDisplayName, fieldXml);
                }//if

            }//for

            // The visibility pass runs once here, after every control exists. Running it earlier
            // would leave later fields visible whatever the content type. If no content type
            // column exists, every field stays visible.
            if (contentTypeChanger != null)
            {
                ContentTypeControl_ValueChanged(contentTypeChanger, EventArgs.Empty);
            }//if

            // Invalid users are reset after the user controls have been built, so each new form
            // starts without stale entries.
            UserResolver.ResetInvalidUsers();
        }//Intitialize()

        /// <summary>
        /// Adds the field.
        /// </summary>
        /// <param name="definedType">Type of the field.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">Display name of the field.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            // The switch matches the schema Type attribute case-sensitively. Computed and any
            // unlisted type get no control, so no value is collected for them.
            switch (definedType)
            {
                case "Text":
                    AddTextField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Note":
                    AddNoteField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Choice":
                    AddChoiceField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "MultiChoice":
                    AddMultiChoiceField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Number":
                    AddNumberField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Currency":
                    AddCurrencyField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "DateTime":
                    AddDateField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Boolean":
                    AddBooleanField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Lookup":
                    AddLookupField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "LookupMulti":
                    AddMultiLookupField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "User":
                    AddUserField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "UserMulti":
                    AddMultiUserField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "URL":
                    AddUrlField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "Computed":
                    break;
                case "Tag":
                    AddFennedexTagField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "PriradorLookupSelector":
                    AddPriradorLookupControl(definedType, fieldName, displayName, fieldXml);
                    break;
                case "PriradorLookupSelectorMulti":
                    AddPriradorMultiLookupControl(definedType, fieldName, displayName, fieldXml);
                    break;
                case "TaxonomyFieldType":
                    AddTaxonomyField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "TaxonomyFieldTypeMulti":
                    AddMultiTaxonomyField(definedType, fieldName, displayName, fieldXml);
                    break;
                case "TaxonomyChoiceFieldType":
                    // Mult is read as a boolean, defaulting to false, and picks the single or
                    // multi taxonomy choice control.
                    var isMult = fieldXml.GetBoolAttributeValue("Mult", false);
                    if (!isMult)
                    {
                        AddTaxonomyChoiceField(definedType, fieldName, displayName, fieldXml);
                    }
                    else
                    {
                        AddMultiTaxonomyChoiceField(definedType, fieldName, displayName, fieldXml);
                    }//if
                    break;
                case "AverageRating":
                    AddRaitingField(definedType, fieldName, displayName, fieldXml);
                    break;
                default:
                    break;
            }//switch
        }//AddField()

        /// <summary>
        /// Adds the raiting field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddRaitingField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.RaitingPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                FieldValue = string.Empty
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            // Schema defaults are skipped when HideDefaultValue is set, so the field starts empty
            // unless a saved value exists.
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            // Saved item values override the schema default, which was applied just above. This
            // order is the same in every Add*Field method.
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddRaitingField()

        /// <summary>
        /// Creates the TaxonomyChoiceControl control.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddTaxonomyChoiceField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.TaxonomyChoicePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                SiteUrl = this.SiteUrl,
                SspId = GetCustomizationProperty(fieldXml, "SspId"),
                TermSetId = GetCustomizationProperty(fieldXml, "TermSetId"),
                AnchorId = GetCustomizationProperty(fieldXml, "AnchorId"),
                FieldValue = string.Empty
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            control.CreateView();
            FieldsContainer.Children.Add(control);
        }//AddTaxonomyChoiceField()

        /// <summary>
        /// Adds the multi taxonomy choice field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddMultiTaxonomyChoiceField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.MultiTaxonomyChoicePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                SiteUrl = this.SiteUrl,
                SspId = GetCustomizationProperty(fieldXml, "SspId"),
                TermSetId = GetCustomizationProperty(fieldXml, "TermSetId"),
                AnchorId = GetCustomizationProperty(fieldXml, "AnchorId"),
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            control.CreateView();

            FieldsContainer.Children.Add(control);
        }//AddMultiTaxonomyChoiceField()

        /// <summary>
        /// Adds the multi taxonomy field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddMultiTaxonomyField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.MultiTaxonomyPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                SiteUrl = this.SiteUrl,
                SspId = GetCustomizationProperty(fieldXml, "SspId"),
                TermSetId = GetCustomizationProperty(fieldXml, "TermSetId"),
                AnchorId = GetCustomizationProperty(fieldXml, "AnchorId"),
                UserCreated = bool.Parse(GetCustomizationProperty(fieldXml, "UserCreated")),
                IsKeyword = bool.TryParse(GetCustomizationProperty(fieldXml, "IsKeyword"), out bool valIsKeyword) ? valIsKeyword : false,
                IsAddTerms = false,
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            control.CreateView();
            FieldsContainer.Children.Add(control);
        }//AddMultiTaxonomyField()

        /// <summary>
        /// Adds the taxonomy field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddTaxonomyField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.TaxonomyPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                SiteUrl = this.SiteUrl,
                SspId = GetCustomizationProperty(fieldXml, "SspId"),
                TermSetId = GetCustomizationProperty(fieldXml, "TermSetId"),
                AnchorId = GetCustomizationProperty(fieldXml, "AnchorId"),
                UserCreated = bool.Parse(GetCustomizationProperty(fieldXml, "UserCreated")),
                IsAddTerms = false,
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            control.CreateView();

            FieldsContainer.Children.Add(control);
        }//AddTaxonomyField()

        /// <summary>
        /// Adds the fennedex tag field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddFennedexTagField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.FennedexTagPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                SiteUrl = fieldXml.GetStrAttributeValue("_SiteUrl"),
                WebId = fieldXml.GetStrAttributeValue("_WebId"),
                ListId = fieldXml.GetStrAttributeValue("_ListId"),
                SortView = fieldXml.GetStrAttributeValue("_SortViewId"),
                AllowInsertNewTags = bool.TryParse(fieldXml.GetStrAttributeValue("AllowInsertNewTags"), out bool valAllowInsertNewTags) ? valAllowInsertNewTags : false,
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            // The tag control is added only when site, web and list IDs are all present. Otherwise
            // the field is silently left out of the form and never validated or collected.
            if (!string.IsNullOrEmpty(control.SiteUrl) && !string.IsNullOrEmpty(control.WebId) && !string.IsNullOrEmpty(control.ListId))
            {
                FieldsContainer.Children.Add(control);
            }
        }//AddFennedexTagField()

        /// <summary>
        /// Adds the prirador multi lookup field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddPriradorMultiLookupControl(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.PriradorMultiLookupPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                WebId = GetAttribute(fieldXml, "WebId"),
                ListId = GetAttribute(fieldXml, "List"),
                ShowField = GetAttribute(fieldXml, "ShowField"),
                SiteUrl = this.SiteUrl,
                FilterType = GetCustomizationProperty(fieldXml, "feType"),
                FilterListView = GetCustomizationProperty(fieldXml, "feListView"),
                FilterCaml = GetCustomizationProperty(fieldXml, "feCAML"),
                EnableRelationship = bool.Parse(GetCustomizationProperty(fieldXml, "enableRelationship")),
                SourceListFilterColumn = GetCustomizationProperty(fieldXml, "filterColumn"),
                CurrentListTriggerColumn = GetCustomizationProperty(fieldXml, "parentColumnTitle"),
                RemoveDuplicated = bool.Parse(GetCustomizationProperty(fieldXml, "rmvDplItems"))
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                // The direct cast assumes the saved value is a string or null. Any other type
                // throws InvalidCastException.
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            //--if List is self
            if (control.ListId == "Self")
            {
                control.ListId = this.ListId;
            }//if


            // Without a list or show field the control is neither created nor added, so that field
            // is absent from the form.
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                FieldsContainer.Children.Add(control);
            }
        }//AddPriradorMultiLookupControl()

        /// <summary>
        /// Adds the prirador lookup control.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddPriradorLookupControl(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.PriradorLookupPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                WebId = GetAttribute(fieldXml, "WebId"),
                ListId = GetAttribute(fieldXml, "List"),
                ShowField = GetAttribute(fieldXml, "ShowField"),
                SiteUrl = this.SiteUrl,
                FilterType = GetCustomizationProperty(fieldXml, "feType"),
                FilterListView = GetCustomizationProperty(fieldXml, "feListView"),
                FilterCaml = GetCustomizationProperty(fieldXml, "feCAML"),
                EnableRelationship = bool.Parse(GetCustomizationProperty(fieldXml, "enableRelationship")),
                SourceListFilterColumn = GetCustomizationProperty(fieldXml, "filterColumn"),
                CurrentListTriggerColumn = GetCustomizationProperty(fieldXml, "parentColumnTitle"),
                RemoveDuplicated = bool.Parse(GetCustomizationProperty(fieldXml, "rmvDplItems"))
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            //--if List is self
            if (control.ListId == "Self")
            {
                control.ListId = this.ListId;
            }//if


            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                FieldsContainer.Children.Add(control);
            }
        }//AddPriradorLookupControl()

        /// <summary>
        /// Adds the URL field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddUrlField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.UrlPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                FieldValue = string.Empty,
            };//declaration
            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddUrlField()

        /// <summary>
        /// Adds the multi user field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddMultiUserField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.MultiUserPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                UserSelectionMode = GetAttribute(fieldXml, "UserSelectionMode"),
                SiteUrl = this.SiteUrl,
                SharePointGroup = GetAttribute(fieldXml, "_SharePointGroup"),
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            control.CreateView();
            FieldsContainer.Children.Add(control);
        }//AddMultiUserField()

        /// <summary>
        /// Adds the user field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddUserField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.UserPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                UserSelectionMode = GetAttribute(fieldXml, "UserSelectionMode"),
                SiteUrl = this.SiteUrl,
                SharePointGroup = GetAttribute(fieldXml, "_SharePointGroup"),
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            control.CreateView();
            FieldsContainer.Children.Add(control);
        }//AddUserField()

        /// <summary>
        /// Adds the multi lookup field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddMultiLookupField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.MultiLookupPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                WebId = GetAttribute(fieldXml, "WebId"),
                ListId = GetAttribute(fieldXml, "List"),
                ShowField = GetAttribute(fieldXml, "ShowField"),
                SiteUrl = this.SiteUrl,
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            //--if List is self
            if (control.ListId == "Self")
            {
                control.ListId = this.ListId;
            }//if


            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                FieldsContainer.Children.Add(control);
            }
        }//AddMultiLookupField()

        /// <summary>
        /// Adds the lookup field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddLookupField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.LookupPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                WebId = GetAttribute(fieldXml, "WebId"),
                ListId = GetAttribute(fieldXml, "List"),
                ShowField = GetAttribute(fieldXml, "ShowField"),
                SiteUrl = this.SiteUrl,
            };//declaration

            //--get item value
            object value;
            string propertyValue = string.Empty;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                propertyValue = (string)value;
            }//if

            control.FieldValue = propertyValue;

            //--if List is self
            if (control.ListId == "Self")
            {
                control.ListId = this.ListId;
            }//if


            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                FieldsContainer.Children.Add(control);
            }
        }//AddLookupField()

        /// <summary>
        /// Tries to get property value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private bool TryGetPropertyValue(string fieldName, string displayName, out object value)
        {
            value = null;

            // A null Properties means no saved values. Every field then keeps its schema default,
            // or an empty value.
            if (this.Properties == null)
            {
                return false;
            }//if

            //try by display name
            if (this.Properties.TryGetValue(displayName, out value))
            {
                return true;
            }//if

            //try get by name
            if (this.Properties.TryGetValue(fieldName, out value))
            {
                return true;
            }//if

            return false;
        }//TryGetPropertyValue()

        /// <summary>
        /// Adds the boolean field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddBooleanField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.BooleanPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddBooleanField()

        /// <summary>
        /// Adds the date field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddDateField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.DateTimePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                FieldValue = string.Empty,
            };//declaration

            var strFormat = GetAttribute(fieldXml, "Format");
            control.DateOnly = strFormat == "DateOnly";

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddDateField()

        /// <summary>
        /// Adds the currency field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddCurrencyField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.CurrencyPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes")
            };//declaration

            var strLCID = GetAttribute(fieldXml, "LCID");
            // If LCID is missing or not an integer, CurrencyLocaleId keeps the control's own
            // default.
            if (int.TryParse(strLCID, out int lcid))
            {
                control.CurrencyLocaleId = lcid;
            }//if

            string defValue = string.Empty;
            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                defValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                // A saved value must be a string. The currency and number controls receive a
                // string, never a boxed number.
                defValue = (string)value;
            }//if

            control.FieldValue = defValue;

            FieldsContainer.Children.Add(control);
        }//AddCurrencyField()

        /// <summary>
        /// Adds the number field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddNumberField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var control = new Controls.NumberPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
            };//declaration


            //--get from xml
            string defValue = string.Empty;
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                defValue = defaultValue.Value;
            }//if

            var strPercentage = GetAttribute(fieldXml, "Percentage");
            // The field shows as a percentage only when the Percentage attribute is exactly "TRUE"
            // in upper case.
            control.ShowAsPercentage = strPercentage == "TRUE";


            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                defValue = (string)value;
            }//if

            control.FieldValue = defValue;

            FieldsContainer.Children.Add(control);
        }//AddNumberField()

        /// <summary>
        /// Adds the multi choice field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddMultiChoiceField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var strRequired = GetAttribute(fieldXml, "Required");

            var control = new Controls.MultiChoicePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
            };//declaration

            //--get from xml
            string defValue = string.Empty;
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                defValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                defValue = (string)value;
            }//if

            //--get the choices
            List<string> lstChoices = new List<string>();
            // A field that is not required gets a leading empty choice so the user can clear it.
            // This compares the raw attribute with "TRUE", while Required uses
            // GetBoolAttributeValue.
            if (strRequired != "TRUE")
            {   
                    lstChoices.Add(string.Empty);
            }//if

            foreach (var choice in fieldXml.XPathSelectElements("CHOICES/CHOICE"))
            {
                lstChoices.Add(choice.Value);
            }//

            bool bFill = fieldXml.GetBoolAttributeValue("FillInChoice", false);
            
            control.FillInChoice = bFill;
            control.Choices = lstChoices.ToArray();
            control.FieldValue = defValue;
            control.CreateView();

            FieldsContainer.Children.Add(control);
        }//AddMultiChoiceField()

        /// <summary>
        /// Adds the drop down field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddChoiceField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            var strFormat = GetAttribute(fieldXml, "Format");
            var strRequired = GetAttribute(fieldXml, "Required");

            var control = new Controls.ChoicePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
            };//declaration

            //--get from xml
            string defValue = string.Empty;
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                defValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                defValue = (string)value;
            }//if

            control.Format = strFormat;


            //--get the choices
            List<string> lstChoices = new List<string>();

            foreach (var choice in fieldXml.XPathSelectElements("CHOICES/CHOICE"))
            {
                lstChoices.Add(choice.Value);
            }//

            //--get if unknown values are allowed
            bool bFill = fieldXml.GetBoolAttributeValue("FillInChoice", false);
            //--populate and initialize
            control.FillInChoice = bFill;
            control.Choices = lstChoices.ToArray();
            control.FieldValue = defValue;
            control.CreateView();

            FieldsContainer.Children.Add(control);
        }//AddChoiceField(name,displayName,choices)

        /// <summary>
        /// Adds the content type control.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        /// <returns></returns>
        private Controls.ContentTypePropertyControl AddContentTypeControl(string definedType, string fieldName, string displayName, XElement fieldXml)
        {
            // The field name is remembered so GetSelectedContentTypeId can find the chosen value
            // in Properties.
            contentTypeColumnName = fieldName;

            var strRequired = GetAttribute(fieldXml, "Required");

            var control = new Controls.ContentTypePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                //--FORCE!!!
                Required = true,
            };//declaration

            //--hook
            control.ValueChanged += new EventHandler<EventArgs>(ContentTypeControl_ValueChanged);

            string defValue = string.Empty;

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                defValue = (string)value;
            }//if

            //--get the choices
            List<string> lstChoices = new List<string>();

            foreach (var choice in fieldXml.XPathSelectElements("CHOICES/CHOICE"))
            {
                lstChoices.Add(choice.Value);
                //--save the id
                ctypes.Add(choice.Value, choice.Attribute("Id").Value);
            }//

            //--populate and initialize
            control.Choices = lstChoices.ToArray();

            //--select first - used forCT
            if (!this.HideDefaultValue && string.IsNullOrEmpty(defValue) && lstChoices.Count > 0)
            {
                defValue = lstChoices[0];
            }//if

            control.FieldValue = defValue;
            control.CreateView();

            FieldsContainer.Children.Add((control));

            return control;
        }//AddContentTypeControl()

        /// <summary>
        /// Handles the ValueChanged event of the ContentTypeControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void ContentTypeControl_ValueChanged(object sender, EventArgs e)
        {
            var ctypeControl = ((Controls.IPropertyControl)sender).FieldValue;
            if (ctypeControl == null)
            {
                return;
            }//if

            string selcetctedContentType = ctypeControl.ToString();

            //--toggle visibility
            foreach (UserControl child in FieldsContainer.Children)
            {
                var ctrl = child as Controls.IPropertyControl;

                // Controls without a ContentTypes list are always shown. The same is true for
                // every control when no content type is selected.
                if (ctrl != null && ctrl.ContentTypes != null && !string.IsNullOrEmpty(selcetctedContentType))
                {
                    if (!_requiredBySchema.ContainsKey(child))
                        _requiredBySchema[child] = ctrl.Required;
                    // Membership is an exact string match on the content type name. For example,
                    // the list ["Task", "Issue#Required"] shows the field for "Task", and shows
                    // and requires it for "Issue".
                    if (ctrl.ContentTypes.Contains(selcetctedContentType))
                    {
                        child.Visibility = Visibility.Visible;
                        ctrl.Required = _requiredBySchema[child];
                    }
                    //--check if the type with suffix Required is part of listing, and if so, 
                    //--mark the field as required and show
                    else if (ctrl.ContentTypes.Contains(selcetctedContentType + "#Required"))
                    {
                        child.Visibility = Visibility.Visible;
                        // A plain entry for another content type gives back the schema's
                        // Required value.
                        ctrl.Required = true;
                    }//if
                    else
                    {
                        child.Visibility = Visibility.Collapsed;
                    }//if

                }
                else
                {
                    child.Visibility = Visibility.Visible;
                }//if
            }//for
        }//ContentTypeControl_ValueChanged()

        // Required value each control had from the schema before any content type changed it.
        Dictionary<UserControl, bool> _requiredBySchema = new Dictionary<UserControl, bool>();

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        private static string GetAttribute(XElement fieldElement, string id)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (id == null)
                throw new ArgumentNullException("id");
            var xa = fieldElement.Attribute(XName.Get(id));
            if (xa != null)
                return xa.Value;
            return string.Empty;

        }//GetAttribute()

        /// <summary>
        /// Gets the customization property.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        private static string GetCustomizationProperty(XElement fieldElement, string propertyName)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (propertyName == null)
                throw new ArgumentNullException("propertyName");
            // propertyName is inserted into the XPath without escaping, so it must not contain a
            // single quote. The first matching Value is returned, or an empty string if none is
            // found.
            var xa = fieldElement.XPathSelectElement(string.Format("Customization/ArrayOfProperty/Property[Name='{0}']/Value", propertyName));
            if (xa != null)
                return xa.Value;
            return string.Empty;

        }//GetCustomizationProperty()

        /// <summary>
        /// Adds the text field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddTextField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {

            var control = new Prirador.SharePoint.GanttView.Controls.TextPropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                MaxLength = fieldXml.GetIntAttributeValue("MaxLength", 255),
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddTextField()

        /// <summary>
        /// Adds the note field.
        /// </summary>
        /// <param name="definedType">Type of the defined.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="fieldXml">The field XML.</param>
        private void AddNoteField(string definedType, string fieldName, string displayName, XElement fieldXml)
        {

            var control = new Controls.NotePropertyControl
            {
                Tag = fieldName,
                FieldName = displayName,
                Required = fieldXml.GetBoolAttributeValue("Required", false),
                ContentTypes = fieldXml.GetArrayAttributeValue("_VContantTypes"),
                FieldValue = string.Empty,
            };//declaration

            //--get from xml
            var defaultValue = fieldXml.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }//if

            //--get from saved items
            object value;
            if (TryGetPropertyValue(fieldName, displayName, out value))
            {
                control.FieldValue = value;
            }//if

            FieldsContainer.Children.Add(control);
        }//AddNoteField()

        /// <summary>
        /// Determines whether ok.
        /// </summary>
        /// <returns></returns>
        private bool IsOk()
        {
            bool requiredFields = true;

            //--check required
            foreach (UserControl child in FieldsContainer.Children)
            {

                var childProperty = child as Controls.IPropertyControl;

                //--this goes only for required fields
                if (childProperty != null && childProperty.Required && child.Visibility == Visibility.Visible)
                {
                    //--uniquify
                    var tag = (child.Tag).ToString();
                    var fieldName = childProperty.FieldName;

                    childProperty.HideWarning();

                    //--if the FieldValue is null or empty, we hav a problem
                    if (childProperty.FieldValue == null ||
                        (childProperty.FieldValue is string && string.IsNullOrEmpty((string)childProperty.FieldValue)))
                    {
                        childProperty.ShowWarning();

                        requiredFields = false;
                    }//if

                }//if

            }//for

            return requiredFields;
        }//IsOk()

        /// <summary>
        /// Handles the Click event of the OKButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before FillProperties, because FillProperties clears Properties. A
            // failure here leaves the previous values intact.
            if (!IsOk())
            {
                return;
            }//if

            //--gather the info
            bool bOk = FillProperties();

            if (!bOk)
            {
                return;
            }//if

            //--close
            this.DialogResult = true;
        }//OKButton_Click()

        /// <summary>
        /// Fills the properties.
        /// </summary>
        /// <returns></returns>
        private bool FillProperties()
        {
            bool bResult = true;
            // Properties is rebuilt from scratch. Values for hidden or empty fields are dropped
            // rather than kept from the original item.
            this.Properties.Clear();

            foreach (var child in FieldsContainer.Children)
            {
                UserControl uc = child as UserControl;
                if (uc == null)
                {
                    continue;
                }//if

                var childProperty = child as Controls.IPropertyControl;

                if (uc.Visibility == Visibility.Visible && childProperty != null)
                {
                    if (childProperty.FieldValue == null)
                    {
                        continue;
                    }//if

                    //--uniquify
                    var tag = (uc.Tag).ToString();
                    var fieldName = childProperty.FieldName;

                    childProperty.HideWarning();

                    object val = childProperty.FieldValue;
                    // This is a second required check that uses ToString(). It catches values that
                    // IsOk accepted but that render empty.
                    if (val == null || string.IsNullOrEmpty(val.ToString()))
                    {
                        if (childProperty.Required == true)
                        {
                            bResult = false;
                            childProperty.ShowWarning();
                        }//if

                        continue;
                    }//if

                    //--fill out
                    this.Properties[tag] = childProperty.FieldValue;
                }//if

            }//for

            return bResult;
        }//FillProperties()

        /// <summary>
        /// Handles the Click event of the CancelButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }//CancelButton_Click(a,a)


        #region properties

        public string SiteUrl
        {
            get
            {
                return _SiteUrl;
            }
            set
            {
                _SiteUrl = value;
            }
        }//SiteUrl

        public string RootFolder { get; set; }

        internal System.Collections.Generic.Dictionary<string, object> Properties
        {
            get { return _Properties; }
            set { _Properties = value; }
        }//Properties

        public bool HideDefaultValue
        {
            get { return _HideDefaultValue; }
            set { _HideDefaultValue = value; }
        }//HideDefaultValue



        private string XmlMetaFields
        {
            get { return _XmlMetaFields; }
            set { _XmlMetaFields = value; }
        }//XmlMetaFields

        public string ListId
        {
            get { return _ListId; }
            set { _ListId = value; }
        }//ListId

        #endregion properties

        #region Textbox clipboard support

        /// <summary>
        /// Handles the Cut event of the TextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        protected void TextBox_Cut(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext must be the TextBox it acts on. The cast throws if the
            // sender is not a MenuItem.
            TextBox txtbx = ((MenuItem)sender).DataContext as TextBox;
            if (txtbx != null)
            {
                Clipboard.SetText(txtbx.SelectedText);
                txtbx.SelectedText = string.Empty;
                // Changing SelectedText in code does not refresh the binding on its own, so the
                // source is updated explicitly.
                BindingExpression expression = txtbx.GetBindingExpression(TextBox.TextProperty);
                if (expression != null)
                {
                    expression.UpdateSource();
                }

                txtbx.Focus();
            }
        }

        /// <summary>
        /// Handles the Copy event of the TextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        protected void TextBox_Copy(object sender, RoutedEventArgs e)
        {
            TextBox txtbx = ((MenuItem)sender).DataContext as TextBox;
            if (txtbx != null)
            {
                Clipboard.SetText(txtbx.SelectedText);
                txtbx.Focus();
            }
        }//TextBox_Copy()

        /// <summary>
        /// Handles the Paste event of the TextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        protected void TextBox_Paste(object sender, RoutedEventArgs e)
        {
            TextBox txtbx = ((MenuItem)sender).DataContext as TextBox;
            if (txtbx != null)
            {
                // Replaces the current selection, or inserts at the caret, with the clipboard
                // text.
                txtbx.SelectedText = Clipboard.GetText();
                BindingExpression expression = txtbx.GetBindingExpression(TextBox.TextProperty);
                if (expression != null)
                {
                    expression.UpdateSource();
                }
                txtbx.Focus();
            }
        }//TextBox_Paste(a,args)

        #endregion Textbox clipboard support
    }//class
}//ns
