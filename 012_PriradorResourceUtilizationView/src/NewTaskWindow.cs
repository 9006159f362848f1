/*
 * Builds and runs a modal form for creating or editing an item. Show parses an XML field schema,
 * turns each Fields/Field element into a typed property control inside FieldsContainer, and then
 * opens the child window. Each control starts from the field's Default element unless
 * HideDefaultValue is set, and any entry in OriginalProperties found under the field's display
 * name or name overrides that. When additional data sources are supplied, a selector heads the
 * form, and choosing a source rebuilds every control from that source's own schema, site and list.
 * A content type control, if present, decides which controls are visible and which are required.
 * On OK, OriginalProperties is cleared and refilled with the non-empty visible values, keyed by
 * each control's Tag.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Linq;
using System.Xml.Linq;
using Prirador.ResourceUtilization.View.Controls;
using System.Xml.XPath;

namespace Prirador.ResourceUtilization.View
{
    public partial class NewTaskWindow : ChildWindow
    {
        /// <summary>
        /// Enables resizing of this child window. It is handed this window only when LayoutRoot
        /// raises Loaded (see ActivateResizeOnLoad), not during construction.
        /// </summary>
        private ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();

        /// <summary>
        ///  URL of the site
        /// </summary>
        public string SiteUrl
        {
            get;
            set;
        }

        /// <summary>
        /// List used when a lookup field names its list as "Self" while the main data source is
        /// selected. When an additional source is selected, that source's own ListId is used
        /// instead (see GetSelectedListId).
        /// </summary>
        public string ListId
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the existing item values on input and the collected form values on output. Show
        /// fills it with a copy of the caller's dictionary, and the Create*PropertyControl methods
        /// read it by display name or name. GetEditingProperties clears it and refills it keyed by
        /// each visible control's Tag, so callers read the results here once DialogResult is true.
        /// </summary>
        internal Dictionary<string, object> OriginalProperties { get; set; }

        /// <summary>
        /// Hide Default Value
        /// </summary>
        public Boolean HideDefaultValue
        {
            // When true, a field's Default element is never used as a starting value, and the
            // content type control does not fall back to its first choice. Only values found in
            // OriginalProperties prefill the controls.
            get;
            set;
        }

        /// <summary>
        /// Backing store for the schema text passed to Show. CreateCustomFields parses it whenever
        /// the main data source is selected.
        /// </summary>
        private string xmlMetaFilesField;

        /// <summary>
        /// XML Meta
        /// </summary>
        private string xmlMetaFiles
        {
            get
            {
                return this.xmlMetaFilesField;
            }
            set
            {
                this.xmlMetaFilesField = value;
            }
        }



        /// <summary>
        /// Wires the button handlers and the deferred resize activation. The SiteUrl and ListId set
        /// here are the fallbacks that GetSelectedDataSourceSiteUrl and GetSelectedListId return
        /// while no additional data source is selected. No field controls exist until Show is
        /// called.
        /// </summary>
        public NewTaskWindow(string siteUrl, string listId)
        {
            InitializeComponent();
            this.CancelButton.Click += CancelButton_Click;
            this.OKButton.Click += OKButton_Click;
            this.LayoutRoot.Loaded += new System.Windows.RoutedEventHandler(this.ActivateResizeOnLoad);

            SiteUrl = siteUrl;
            ListId = listId;
        }

        /// <summary>
        /// Runs on LayoutRoot's Loaded event, so the resize behaviour is attached only after the
        /// layout root has loaded.
        /// </summary>
        private void ActivateResizeOnLoad(object sender, System.Windows.RoutedEventArgs e)
        {
            this.resizeActivator.Activate(this);
        }

        public String RootFolder { get; set; }

        /// <summary>
        /// Null means the main data source, which is selector index 0. Otherwise it is one of the
        /// additional sources, whose NewFormSchema, SiteUrl and ListId replace the window's own
        /// schema, SiteUrl and ListId when controls are built. The value survives rebuilds, so
        /// CreateSelectDataSourceControl can restore the matching combo index.
        /// </summary>
        public AdditionalDataSource SelectedDataSource { get; set; }

        /// <summary>
        /// Additional sources passed to Show; null or empty means no data-source selector is shown.
        /// Their order fixes the selector layout: entry i appears at combo index i + 1.
        /// </summary>
        private List<AdditionalDataSource> m_addtionalDataSources;

        /// <summary>
        /// Remembers the Required value each control had when it was created from the schema,
        /// recorded the first time contentTypeControl_ValueChanged sees that control. A "#Required"
        /// content-type match can force Required to true, and this snapshot lets a later switch to
        /// a plain match restore the schema value. It is cleared on every rebuild because the
        /// controls are recreated.
        /// </summary>
        private Dictionary<UserControl, bool> m_requiredBySchema = new Dictionary<UserControl, bool>();

        /// <summary>
        /// Stores the schema and sources, builds every control, and only then shows the window, so
        /// the controls exist before it appears. The caller's dictionary is copied, so clearing and
        /// refilling OriginalProperties later never alters the caller's instance. A null
        /// originalProperties makes the Dictionary copy constructor throw, and a null xmlSchema
        /// throws before any state is changed.
        /// </summary>
        public void Show(string xmlSchema, List<AdditionalDataSource> addtionalDataSources, Dictionary<string, object> originalProperties, string rootFolder)
        {
            if (xmlSchema == null)
            {
                throw new ArgumentNullException("xmlMetaFiles");
            }

            RootFolder = rootFolder;
            OriginalProperties = new Dictionary<string, object>(originalProperties);
            this.xmlMetaFiles = xmlSchema;
            this.m_addtionalDataSources = addtionalDataSources;
            this.Title = TextResources.NewTaskString;
            CreateCustomFields();
            this.Show();
        }

        /// <summary>
        /// Rebuilds the whole form from the active schema; it is called from Show and again on
        /// every data-source selection change. Every child, including any earlier selector, is
        /// discarded first, together with the m_requiredBySchema snapshot, so the new controls
        /// start from their schema requirements.
        /// </summary>
        private void CreateCustomFields()
        {
            this.FieldsContainer.Children.Clear();
            this.m_requiredBySchema.Clear();

            // With additional sources, the container is empty at this point, so a fresh selector
            // is added as the first child. The loop then leaves that selector as the only child,
            // and the field controls are appended after it.
            if (this.m_addtionalDataSources != null && this.m_addtionalDataSources.Count > 0)
            {
                if (this.FieldsContainer.Children.Count == 0)
                {
                    CreateSelectDataSourceControl();
                }
                while (this.FieldsContainer.Children.Count > 1)
                {
                    this.FieldsContainer.Children.RemoveAt(this.FieldsContainer.Children.Count - 1);
                }
            }
            else
            {
                this.FieldsContainer.Children.Clear();
            }

            // The active schema is the text passed to Show for the main source, or the selected
            // additional source's NewFormSchema. XDocument.Parse throws on null or malformed text,
            // which aborts the rebuild.
            string xmlMetaFilesLocal = xmlMetaFiles;
            if (SelectedDataSource != null)
            {
                xmlMetaFilesLocal = SelectedDataSource.NewFormSchema;
            }

            XDocument xmlDoc = XDocument.Parse(xmlMetaFilesLocal);
            Prirador.ResourceUtilization.View.Controls.ContentTypePropertyControl contentTypeControl = null;
            // Selects only Field elements directly under a root element named Fields, in document
            // order. That order is the order in which the controls appear in the container.
            var fieldComp = xmlDoc.XPathSelectElements("Fields/Field");
            foreach (XElement field in fieldComp)
            {
                // Name and DisplayName are passed on as the fieldID and fieldName parameters of
                // the Create* methods. Each control's Tag therefore holds the schema Name, and its
                // FieldName holds the DisplayName.
                string fieldId = GetElementAttribute(field, "ID");
                string fieldType = GetElementAttribute(field, "Type");
                string fieldName = GetElementAttribute(field, "Name");
                string fieldDisplayName = GetElementAttribute(field, "DisplayName");
                // The field with this fixed ID, compared case-insensitively, becomes the content
                // type selector rather than an ordinary property control. It is kept so that its
                // initial value can be applied after the loop.
                if (string.Equals(fieldId, "{c042a256-787d-4a6f-8a8a-cf6ab767f12d}", StringComparison.OrdinalIgnoreCase))
                {
                    contentTypeControl = CreateContentTypeControl(fieldType, fieldName, fieldDisplayName, field);
                }
                else
                {
                    CreatePropertyControl(fieldType, fieldName, fieldDisplayName, field);
                }
            }

            // Visibility filtering runs after the loop because the handler walks every child of
            // FieldsContainer and must see all of them. Calling it directly applies the initial
            // content type without waiting for the user to change it.
            if (contentTypeControl != null)
            {
                contentTypeControl_ValueChanged(contentTypeControl, EventArgs.Empty);
            }

            // Called once per rebuild, after every control for the schema has been created.
            ResourceLoader.FlushPending();
        }

        /// <summary>
        /// Builds the data-source combo. Index 0 is the main source's name, taken from the
        /// application's MainPage, followed by the additional sources in list order. For example,
        /// with additional sources A and B the items are [main, A, B]. If SelectedDataSource is B,
        /// IndexOf returns 1 and index 2 is selected. A SelectedDataSource that is not in the list
        /// gives IndexOf -1, which selects index 0.
        /// </summary>
        private void CreateSelectDataSourceControl()
        {
            List<string> items = new List<string>();
            items.Add(((MainPage)Application.Current.RootVisual).DataSourceConfig.Name);
            foreach (var additionalDataSource in this.m_addtionalDataSources)
            {
                items.Add(additionalDataSource.Name);
            }

            SelectDataSourceControl control = new SelectDataSourceControl();
            control.dataSourceComboBox.ItemsSource = items;
            if (SelectedDataSource == null)
            {
                control.dataSourceComboBox.SelectedIndex = 0;
            }
            else
            {
                control.dataSourceComboBox.SelectedIndex = this.m_addtionalDataSources.IndexOf(SelectedDataSource) + 1;
            }
            // The handler is subscribed only after SelectedIndex is set. Restoring the selection
            // during a rebuild therefore does not raise it and start another rebuild.
            control.dataSourceComboBox.SelectionChanged += dataSourceComboBox_SelectionChanged;
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Maps the combo index back to a source: 0 becomes null and n becomes
        /// m_addtionalDataSources[n - 1]. It then rebuilds the form from that source's schema.
        /// Values typed into the discarded controls are not carried over; prefilled values come
        /// again from OriginalProperties.
        /// </summary>
        void dataSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex == 0)
            {
                SelectedDataSource = null;
            }
            else
            {
                SelectedDataSource = this.m_addtionalDataSources[((ComboBox)sender).SelectedIndex - 1];
            }
            this.CreateCustomFields();
        }

        /// <summary>
        /// Dispatches on the schema Type attribute. Computed fields, and any type without a case,
        /// produce no control, so they never appear on the form or in the collected values.
        /// </summary>
        private void CreatePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            switch (fieldType)
            {
                case "Text":
                    CreateTextPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Note":
                    CreateNotePropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Choice":
                    CreateChoicePropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "MultiChoice":
                    CreateMultiChoicePropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Number":
                    CreateNumberPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Currency":
                    CreateCurrencyPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "DateTime":
                    CreateDateTimePropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Boolean":
                    CreateBooleanPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Lookup":
                    CreateLookupPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "LookupMulti":
                    CreateMultiLookupPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "User":
                    CreateUserPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "UserMulti":
                    CreateMultiUserPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "URL":
                    CreateUrlPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "Computed":
                    break;
                case "Tag":
                    CreateTagPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "PriradorLookupSelector":
                    CreatePriradorLookupPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "PriradorLookupSelectorMulti":
                    CreatePriradorMultiLookupPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "TaxonomyFieldType":
                    CreateTaxonomyPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                case "TaxonomyFieldTypeMulti":
                    CreateMultiTaxonomyPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
                // This type is split by the Mult attribute, read as a boolean with false as the
                // fallback. Single-value fields get the single taxonomy choice control; all others
                // get the multi-value one.
                case "TaxonomyChoiceFieldType":
                    bool isMulti = FieldSchemaHelper.GetElementAttributeValue(field, "Mult", false);
                    if (!isMulti)
                    {
                        CreateTaxonomyChoicePropertyControl(fieldType, fieldID, fieldName, field);
                    }
                    else
                    {
                        CreateMultiTaxonomyChoicePropertyControl(fieldType, fieldID, fieldName, field);
                    }
                    break;
                case "AverageRating":
                    CreateAverageRatingPropertyControl(fieldType, fieldID, fieldName, field);
                    break;
            }
        }

        /// <summary>
        /// As in the other simple builders, the starting value is resolved in a fixed order. It
        /// begins as an empty string, then takes the Default element unless HideDefaultValue is
        /// set, then any stored value from OriginalProperties. A stored value therefore always wins
        /// over the default.
        /// </summary>
        private void CreateAverageRatingPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            RaitingPropertyControl control = new RaitingPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            // _VContantTypes lists the content types the field belongs to.
            // contentTypeControl_ValueChanged uses it to show or collapse the control, and a
            // control whose list is null stays visible.
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Builds the single-value taxonomy choice control. The term store settings SspId,
        /// TermSetId and AnchorId come from the field's Customization property bag and are empty
        /// strings when missing. CreateView is called only after FieldValue has been settled.
        /// </summary>
        private void CreateTaxonomyChoicePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            //Taxonomy Dropdown
            TaxonomyChoicePropertyControl control = new TaxonomyChoicePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.SiteUrl = this.SiteUrl;
            control.SspId = GetFieldPropertyValue(field, "SspId");
            control.TermSetId = GetFieldPropertyValue(field, "TermSetId");
            control.AnchorId = GetFieldPropertyValue(field, "AnchorId");
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Same setup as the single-value version, but with the multi-value control. Both builders
        /// read their term store settings through GetFieldPropertyValue and call CreateView before
        /// the control is added.
        /// </summary>
        private void CreateMultiTaxonomyChoicePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            //Taxonomy Dropdown
            MultiTaxonomyChoicePropertyControl control = new MultiTaxonomyChoicePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.SiteUrl = this.SiteUrl;
            control.SspId = GetFieldPropertyValue(field, "SspId");
            control.TermSetId = GetFieldPropertyValue(field, "TermSetId");
            control.AnchorId = GetFieldPropertyValue(field, "AnchorId");
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Multi-value managed metadata control. UserCreated goes through bool.Parse, so the
        /// Customization bag must hold a UserCreated value of True or False. The empty string
        /// returned for a missing property throws FormatException and aborts the rebuild.
        /// IsKeyword, Open and CreateValuesInEditForm use TryParse and fall back to false.
        /// </summary>
        private void CreateMultiTaxonomyPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            //Taxonomy Managed MultiValues Tags
            MultiTaxonomyPropertyControl control = new MultiTaxonomyPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.SiteUrl = this.SiteUrl;
            control.SspId = GetFieldPropertyValue(field, "SspId");
            control.TermSetId = GetFieldPropertyValue(field, "TermSetId");
            control.AnchorId = GetFieldPropertyValue(field, "AnchorId");
            control.UserCreated = bool.Parse(GetFieldPropertyValue(field, "UserCreated"));
            bool isKeyWord = false;
            if (!bool.TryParse(GetFieldPropertyValue(field, "IsKeyword"), out isKeyWord))
            {
                isKeyWord = false;
            }
            bool isOpen = false;
            if (!bool.TryParse(GetFieldPropertyValue(field, "Open"), out isOpen))
            {
                isOpen = false;
            }
            bool isCreateValuesInEditForm = false;
            if (!bool.TryParse(GetFieldPropertyValue(field, "CreateValuesInEditForm"), out isCreateValuesInEditForm))
            {
                isCreateValuesInEditForm = false;
            }
            control.IsKeyword = isKeyWord;
            control.IsAddTerms = false;
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Single-value managed metadata control. Like the multi-value builder, it needs a
        /// parseable UserCreated property, because bool.Parse throws on the empty string returned
        /// when the property is missing.
        /// </summary>
        private void CreateTaxonomyPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            //Taxonomy Managed Tags
            TaxonomyPropertyControl control = new TaxonomyPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.SiteUrl = this.SiteUrl;
            control.SspId = GetFieldPropertyValue(field, "SspId");
            control.TermSetId = GetFieldPropertyValue(field, "TermSetId");
            control.AnchorId = GetFieldPropertyValue(field, "AnchorId");
            control.UserCreated = bool.Parse(GetFieldPropertyValue(field, "UserCreated"));
            bool isOpen = false;
            if (!bool.TryParse(GetFieldPropertyValue(field, "Open"), out isOpen))
            {
                isOpen = false;
            }
            control.IsAddTerms = false;
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }

            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Builds the tag control, which takes its location from the field's own _SiteUrl, _WebId,
        /// _ListId and _SortViewId attributes rather than from the window. It takes the usual
        /// default-then-stored starting value.
        /// </summary>
        private void CreateTagPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            FennedexTagPropertyControl control = new FennedexTagPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            control.SiteUrl = FieldSchemaHelper.GetElementAttributeValue(field, "_SiteUrl");
            control.WebId = FieldSchemaHelper.GetElementAttributeValue(field, "_WebId");
            control.ListId = FieldSchemaHelper.GetElementAttributeValue(field, "_ListId");
            control.SortView = FieldSchemaHelper.GetElementAttributeValue(field, "_SortViewId");

            // AllowInsertNewTags is read as raw text and parsed leniently. Anything TryParse
            // rejects, including a missing attribute, means false, while "true" and "True" both
            // parse as true.
            string strAllowInsertNewTags = FieldSchemaHelper.GetElementAttributeValue(field, "AllowInsertNewTags");
            bool boolAllowInsertNewTags = false;
            if (!bool.TryParse(strAllowInsertNewTags, out boolAllowInsertNewTags))
            {
                boolAllowInsertNewTags = false;
            }

            control.AllowInsertNewTags = boolAllowInsertNewTags;

            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                control.FieldValue = value;
            }

            // The control is added only when the site, web and list are all known. Otherwise it is
            // built but never added, so the field neither shows nor contributes a value.
            if (!string.IsNullOrEmpty(control.SiteUrl) && !string.IsNullOrEmpty(control.WebId) && !string.IsNullOrEmpty(control.ListId))
            {
                this.FieldsContainer.Children.Add(control);
            }
        }

        /// <summary>
        /// Lookup builders take no schema default, only a stored value, which is cast to string; a
        /// non-string stored value throws InvalidCastException. A List of "Self" resolves to the
        /// active source's list. The filter and relationship settings come from the Customization
        /// bag, and enableRelationship and rmvDplItems go through bool.Parse, so they must be
        /// present.
        /// </summary>
        private void CreatePriradorMultiLookupPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            PriradorMultiLookupPropertyControl control = new PriradorMultiLookupPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;

            control.WebId = GetElementAttribute(field, "WebId");
            control.ListId = GetElementAttribute(field, "List");
            if (control.ListId == "Self")
            {
                control.ListId = GetSelectedListId();
            }
            control.ShowField = GetElementAttribute(field, "ShowField");
            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            control.FilterType = GetFieldPropertyValue(field, "feType");
            control.FilterListView = GetFieldPropertyValue(field, "feListView");
            control.FilterCaml = GetFieldPropertyValue(field, "feCAML");
            control.EnableRelationship = bool.Parse(GetFieldPropertyValue(field, "enableRelationship"));
            control.SourceListFilterColumn = GetFieldPropertyValue(field, "filterColumn");
            control.CurrentListTriggerColumn = GetFieldPropertyValue(field, "parentColumnTitle");
            control.RemoveDuplicated = bool.Parse(GetFieldPropertyValue(field, "rmvDplItems"));

            // A lookup missing its List or ShowField is left out of the form entirely, and
            // CreateView is not called for it.
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                this.FieldsContainer.Children.Add(control);
            }
        }

        /// <summary>
        /// Single-value counterpart of CreatePriradorMultiLookupPropertyControl with the same
        /// configuration. The same bool.Parse requirement applies to enableRelationship and
        /// rmvDplItems.
        /// </summary>
        private void CreatePriradorLookupPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            PriradorLookupPropertyControl control = new PriradorLookupPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;

            control.WebId = GetElementAttribute(field, "WebId");
            control.ListId = GetElementAttribute(field, "List");
            if (control.ListId == "Self")
            {
                control.ListId = GetSelectedListId();
            }
            control.ShowField = GetElementAttribute(field, "ShowField");
            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            control.FilterType = GetFieldPropertyValue(field, "feType");
            control.FilterListView = GetFieldPropertyValue(field, "feListView");
            control.FilterCaml = GetFieldPropertyValue(field, "feCAML");
            control.EnableRelationship = bool.Parse(GetFieldPropertyValue(field, "enableRelationship"));
            control.SourceListFilterColumn = GetFieldPropertyValue(field, "filterColumn");
            control.CurrentListTriggerColumn = GetFieldPropertyValue(field, "parentColumnTitle");
            control.RemoveDuplicated = bool.Parse(GetFieldPropertyValue(field, "rmvDplItems"));

            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                this.FieldsContainer.Children.Add(control);
            }
        }

        /// <summary>
        /// Multi-line text builder. It follows the default-then-stored order, adds the control
        /// unconditionally and needs no CreateView call.
        /// </summary>
        private void CreateNotePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            NotePropertyControl control = new NotePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// URL builder with the same default-then-stored order. The stored value is handed over as
        /// an object without any cast.
        /// </summary>
        private void CreateUrlPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            UrlPropertyControl control = new UrlPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;

            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);

            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// People pickers take no schema default. UserSelectionMode is passed as the raw attribute
        /// text, which is empty when the attribute is absent, and the site comes from the active
        /// data source.
        /// </summary>
        private void CreateMultiUserPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            MultiUserPropertyControl control = new MultiUserPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.UserSelectionMode = GetElementAttribute(field, "UserSelectionMode");

            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Single user picker. Besides the settings the multi-user picker gets, it also receives
        /// _SharePointGroup, which is empty when the attribute is missing.
        /// </summary>
        private void CreateUserPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            UserPropertyControl control = new UserPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.UserSelectionMode = GetElementAttribute(field, "UserSelectionMode");

            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            control.SharePointGroup = GetElementAttribute(field, "_SharePointGroup");
            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Standard multi-value lookup. A List of "Self" maps to the active source's list through
        /// GetSelectedListId, and the control is added only when List and ShowField are both
        /// non-empty.
        /// </summary>
        private void CreateMultiLookupPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            MultiLookupPropertyControl control = new MultiLookupPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.WebId = GetElementAttribute(field, "WebId");
            control.ListId = GetElementAttribute(field, "List");
            if (control.ListId == "Self")
            {
                control.ListId = GetSelectedListId();
            }
            control.ShowField = GetElementAttribute(field, "ShowField");
            control.SiteUrl = GetSelectedDataSourceSiteUrl();
            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                this.FieldsContainer.Children.Add(control);
            }
        }

        /// <summary>
        /// Looks up a stored value for a field, trying the display name first and the internal name
        /// second. For example, with OriginalProperties holding {"Title": "X"} and a field whose
        /// DisplayName is "Task Name" and whose Name is "Title", the first lookup misses and the
        /// second returns "X". A null OriginalProperties yields false with value null. A key stored
        /// with a null value still counts as found.
        /// </summary>
        private bool TryGetEditingPropertyValue(string fieldId, string fieldName, out object value)
        {
            value = null;
            if (this.OriginalProperties == null)
            {
                return false;
            }

            if (this.OriginalProperties.TryGetValue(fieldName, out value))
            {
                return true;
            }

            if (this.OriginalProperties.TryGetValue(fieldId, out value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same flow as CreateMultiLookupPropertyControl, but with the single-value
        /// LookupPropertyControl.
        /// </summary>
        private void CreateLookupPropertyControl(string fieldType, string fieldId, string fieldName, XElement field)
        {
            LookupPropertyControl control = new LookupPropertyControl();
            control.Tag = fieldId;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldId, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            control.WebId = GetElementAttribute(field, "WebId");
            control.ListId = GetElementAttribute(field, "List");
            if (control.ListId == "Self")
            {
                control.ListId = GetSelectedListId();
            }
            control.ShowField = GetElementAttribute(field, "ShowField");
            control.SiteUrl = GetSelectedDataSourceSiteUrl();

            if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
            {
                control.CreateView();
                this.FieldsContainer.Children.Add(control);
            }
        }

        /// <summary>
        /// The Default element's text is handed to the control unconverted; interpreting it is left
        /// to BooleanPropertyControl.
        /// </summary>
        private void CreateBooleanPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            BooleanPropertyControl control = new BooleanPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }

            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// DateOnly is set only when Format is exactly "DateOnly" (case-sensitive); any other
        /// value, or a missing Format, leaves it false.
        /// </summary>
        private void CreateDateTimePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            DateTimePropertyControl control = new DateTimePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string strFormat = GetElementAttribute(field, "Format");
            control.DateOnly = strFormat == "DateOnly";
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// The LCID is applied only when it parses as an integer; otherwise CurrencyLocaleId keeps
        /// the control's own initial value. The value is assembled in a local string, so a stored
        /// value must be a string or the cast throws.
        /// </summary>
        private void CreateCurrencyPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            CurrencyPropertyControl control = new CurrencyPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string strLCID = GetElementAttribute(field, "LCID");
            int nLCID = 0;
            if (int.TryParse(strLCID, out nLCID))
            {
                control.CurrencyLocaleId = nLCID;
            }

            string fieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                fieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// ShowAsPercentage is set only when Percentage is exactly "TRUE"; "true" or a missing
        /// attribute leaves it false. The default and stored values resolve in the usual order into
        /// one string, and FieldValue is then set once.
        /// </summary>
        private void CreateNumberPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            NumberPropertyControl control = new NumberPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                fieldValue = defaultValue.Value;
            }

            string strPercentage = GetElementAttribute(field, "Percentage");
            control.ShowAsPercentage = strPercentage == "TRUE";

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.FieldValue = fieldValue;
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Choices come from CHOICES/CHOICE in order. When the raw Required attribute is not
        /// exactly "TRUE", an empty first entry is added. For example, an optional field with
        /// choices A and B gets the list ["", "A", "B"]. FillInChoice falls back to false when
        /// absent.
        /// </summary>
        private void CreateMultiChoicePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            string requiredValue = GetElementAttribute(field, "Required");
            MultiChoicePropertyControl control = new MultiChoicePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                fieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            List<string> items = new List<string>();
            if (requiredValue != "TRUE")
            {
                items.Add(string.Empty);
            }

            var choiceItems = field.XPathSelectElements("CHOICES/CHOICE");
            foreach (var item in choiceItems)
            {
                items.Add(item.Value);
            }

            bool fillInChoice = FieldSchemaHelper.GetElementAttributeValue(field, "FillInChoice", false);
            control.FillInChoice = fillInChoice;
            control.Choices = items.ToArray();
            control.FieldValue = fieldValue;
            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Single-choice builder. Format is passed through unchanged, and unlike the multi-choice
        /// builder no empty entry is prepended, so the choices match CHOICES/CHOICE exactly.
        /// </summary>
        private void CreateChoicePropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            string valueType = GetElementAttribute(field, "Format");
            ChoicePropertyControl control = new ChoicePropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");

            string fieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                fieldValue = defaultValue.Value;
            }
            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                fieldValue = (string)value;
            }

            control.Format = valueType;

            List<string> items = new List<string>();
            var choiceItems = field.XPathSelectElements("CHOICES/CHOICE");
            foreach (var item in choiceItems)
            {
                items.Add(item.Value);
            }

            bool fillInChoice = FieldSchemaHelper.GetElementAttributeValue(field, "FillInChoice", false);
            control.FillInChoice = fillInChoice;
            control.Choices = items.ToArray();
            control.FieldValue = fieldValue;
            control.CreateView();
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Builds the content type selector, which is always required. Tag holds the schema Name
        /// and FieldName the DisplayName. Its ValueChanged event drives
        /// contentTypeControl_ValueChanged, so visibility follows each new selection. The starting
        /// value is the stored one, or the first choice when nothing is stored and defaults are not
        /// hidden. For example, with choices [Task, Issue] and no stored value, the form opens on
        /// Task.
        /// </summary>
        private ContentTypePropertyControl CreateContentTypeControl(string fieldType, string fieldName, string fieldDisplayName, XElement field)
        {
            Prirador.ResourceUtilization.View.Controls.ContentTypePropertyControl control = new Prirador.ResourceUtilization.View.Controls.ContentTypePropertyControl();
            control.Tag = fieldName;
            control.FieldName = fieldDisplayName;
            control.Required = true;
            control.ValueChanged += new EventHandler<EventArgs>(contentTypeControl_ValueChanged);


            string fieldValue = string.Empty;
            object value;
            if (TryGetEditingPropertyValue(fieldName, fieldDisplayName, out value))
            {
                fieldValue = (string)value;
            }

            List<string> items = new List<string>();
            var choiceItems = field.XPathSelectElements("CHOICES/CHOICE");
            foreach (var item in choiceItems)
            {
                items.Add(item.Value);
            }

            control.Choices = items.ToArray();

            if (!this.HideDefaultValue && string.IsNullOrEmpty(fieldValue) && items.Count > 0)
            {
                fieldValue = items[0];
            }

            control.FieldValue = fieldValue;
            control.CreateView();

            this.FieldsContainer.Children.Add(control);
            return control;
        }

        /// <summary>
        /// Shows or collapses each control for the selected content type, and may raise or restore
        /// its Required flag. CheckRequired and GetEditingProperties look only at visible controls,
        /// so this pass decides which fields are validated and saved.
        /// </summary>
        void contentTypeControl_ValueChanged(object sender, EventArgs e)
        {
            // A null value leaves every control's visibility and requirement as they were.
            object fieldValue = ((Prirador.ResourceUtilization.View.Controls.IPropertyControl)sender).FieldValue;
            if (fieldValue == null)
            {
                return;
            }

            // Tags already shown in this pass while no content type is selected, so that only one
            // control per Tag becomes visible.
            Dictionary<object, object> processed = new Dictionary<object, object>();

            string currentContentType = fieldValue.ToString();
            foreach (UserControl control in this.FieldsContainer.Children)
            {
                Prirador.ResourceUtilization.View.Controls.IPropertyControl propControl = control as Prirador.ResourceUtilization.View.Controls.IPropertyControl;
                if (propControl != null && propControl.ContentTypes != null)
                {
                    // The first visit records the schema requirement before any "#Required"
                    // override can change it; later visits keep that original snapshot.
                    if (!this.m_requiredBySchema.ContainsKey(control))
                    {
                        this.m_requiredBySchema[control] = propControl.Required;
                    }
                    if (!string.IsNullOrEmpty(currentContentType))
                    {
                        // Plain entries and "#Required" entries are matched separately, and a
                        // plain match is checked first. Under content type Task, a list ["Task"]
                        // keeps the schema requirement and ["Task#Required"] forces Required to
                        // true. A list of ["Issue"] collapses the control.
                        if (propControl.ContentTypes.Contains(currentContentType))
                        {
                            control.Visibility = Visibility.Visible;
                            propControl.Required = this.m_requiredBySchema[control];
                        }
                        else if (propControl.ContentTypes.Contains(currentContentType + "#Required"))
                        {
                            control.Visibility = Visibility.Visible;
                            propControl.Required = true;
                        }
                        else
                        {
                            control.Visibility = Visibility.Collapsed;
                        }
                    }
                    else if (!processed.ContainsKey(control.Tag))
                    {
                        // No content type is chosen, so the first control carrying a given Tag is
                        // shown, and any later control with the same Tag falls to the collapse
                        // branch.
                        control.Visibility = Visibility.Visible;
                        processed.Add(control.Tag, null);
                    }
                    else
                    {
                        control.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // Children that are not property controls, such as the data-source selector,
                    // and controls with no content type list are always shown.
                    control.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Returns an attribute's raw text, or an empty string when the attribute is absent.
        /// Callers can therefore compare against literals such as "Self" or "DateOnly" without null
        /// checks. Null arguments throw.
        /// </summary>
        private static string GetElementAttribute(XElement fieldElement, string id)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(id));
            if (attr != null)
            {
                return attr.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a named value from the field's Customization property bag. For propertyName
        /// "TermSetId", it selects Customization/ArrayOfProperty/Property[Name='TermSetId']/Value
        /// and returns that element's text. The first match wins, and a missing property yields an
        /// empty string, which the bool.Parse callers reject.
        /// </summary>
        private static string GetFieldPropertyValue(XElement fieldElement, string propertyName)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            XElement xe = fieldElement.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='" + propertyName + "']/Value");

            if (xe != null)
            {
                return xe.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Text builder. MaxLength comes from the schema, with 255 passed to the helper as the
        /// fallback. The value resolves as empty, then the Default element unless hidden, then the
        /// stored value.
        /// </summary>
        private void CreateTextPropertyControl(string fieldType, string fieldID, string fieldName, XElement field)
        {
            TextPropertyControl control = new TextPropertyControl();
            control.Tag = fieldID;
            control.FieldName = fieldName;
            control.Required = FieldSchemaHelper.GetElementAttributeValue(field, "Required", false);
            control.ContentTypes = FieldSchemaHelper.GetElementArrayAttributeValue(field, "_VContantTypes");
            control.MaxLength = FieldSchemaHelper.GetElementAttributeValueInt(field, "MaxLength", 255);
            control.FieldValue = string.Empty;
            XElement defaultValue = field.XPathSelectElement("Default");
            if (defaultValue != null && !this.HideDefaultValue)
            {
                control.FieldValue = defaultValue.Value;
            }

            object value;
            if (TryGetEditingPropertyValue(fieldID, fieldName, out value))
            {
                control.FieldValue = value;
            }
            this.FieldsContainer.Children.Add(control);
        }

        /// <summary>
        /// Validates only controls that are both required and visible, so fields collapsed by the
        /// content type never block saving. Each checked control's warning is hidden first and
        /// shown again only if its value is null or an empty string; a non-string value counts as
        /// filled. The loop does not stop at the first failure, so every missing field is flagged
        /// at once.
        /// </summary>
        private bool CheckRequired()
        {
            bool result = true;
            foreach (UserControl userControl in this.FieldsContainer.Children)
            {
                var control = userControl as Prirador.ResourceUtilization.View.Controls.IPropertyControl;
                if (control != null && control.Required && userControl.Visibility == Visibility.Visible)
                {
                    string fieldID = userControl.Tag.ToString();
                    var fieldName = control.FieldName;
                    control.HideWarning();
                    if (control.FieldValue == null || ((control.FieldValue is string) && string.IsNullOrEmpty((string)control.FieldValue)))
                    {
                        control.ShowWarning();
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// OK runs in two stages. CheckRequired flags empty required fields without a message box.
        /// GetEditingProperties then collects the values and can still fail for a required value
        /// whose text is empty. DialogResult becomes true, closing the window with a positive
        /// result, only when both stages pass.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckRequired())
            {
                return;
            }

            bool isValid = GetEditingProperties();
            if (!isValid)
            {
                // Shown only for a second-stage failure; first-stage failures rely on the
                // per-field warnings alone.
                MessageBox.Show(TextResources.RequiredFieldWarning, "Gantt View", MessageBoxButton.OK);
                return;
            }

            this.DialogResult = true;
        }

        /// <summary>
        /// Clears OriginalProperties and refills it from visible property controls whose value is
        /// non-null with non-empty text, keyed by Tag.ToString(). Collapsed controls and empty
        /// values are left out, so a field the user cleared is absent rather than stored as empty.
        /// Because the clear comes first, a failed call leaves only the values collected in this
        /// pass. Indexer assignment lets a later control with the same Tag overwrite an earlier one
        /// instead of throwing.
        /// </summary>
        private bool GetEditingProperties()
        {
            bool result = true;
            this.OriginalProperties.Clear();
            foreach (UserControl userControl in this.FieldsContainer.Children)
            {
                var control = userControl as Prirador.ResourceUtilization.View.Controls.IPropertyControl;
                // Null values are skipped here without a warning; CheckRequired has already
                // flagged the required ones.
                if (userControl.Visibility == Visibility.Visible && control != null && control.FieldValue != null)
                {
                    string fieldID = userControl.Tag.ToString();
                    var fieldName = control.FieldName;
                    control.HideWarning();
                    var fieldValue = control.FieldValue;
                    if (fieldValue != null && !String.IsNullOrEmpty(fieldValue.ToString()))
                    {
                        OriginalProperties[fieldID] = control.FieldValue;
                    }
                    else if (control.Required)
                    {
                        // A required control whose value is non-null but renders as empty text
                        // fails here even though CheckRequired accepted it as a non-string.
                        result = false;
                        control.ShowWarning();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Closes the window with a false result without collecting any values from the controls.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Occurs when the input queue receives notification that a physical key has been released.
        /// </summary>
        /// <param name="e">The event data</param>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Escape closes the window like Cancel and marks the event handled. The base call
            // still runs for every key.
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                e.Handled = true;
            }

            // Call the base class to preserve normal processing
            base.OnKeyUp(e);
        }

        #region Custom UI Implementation

        /// <summary>
        /// Context-menu handlers expect the MenuItem's DataContext to be the target TextBox; any
        /// other DataContext makes them do nothing. Copy places the selection on the clipboard and
        /// returns focus to the box.
        /// </summary>
        protected void TextBox_Copy(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox txtbox = ((MenuItem)sender).DataContext as TextBox;
            if (txtbox != null)
            {
                Clipboard.SetText(txtbox.SelectedText);
                txtbox.Focus();
            }
        }

        /// <summary>
        /// Cut copies the selection and then deletes it. UpdateSource pushes the edited Text to the
        /// bound source immediately, without waiting for the binding's own update trigger, when a
        /// binding exists.
        /// </summary>
        protected void TextBox_Cut(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox txtbox = ((MenuItem)sender).DataContext as TextBox;
            if (txtbox != null)
            {
                Clipboard.SetText(txtbox.SelectedText);
                txtbox.SelectedText = string.Empty;

                BindingExpression be = txtbox.GetBindingExpression(TextBox.TextProperty);
                if (be != null)
                {
                    be.UpdateSource();
                }
                txtbox.Focus();
            }
        }


        /// <summary>
        /// Paste replaces the selection with the clipboard text, or inserts it at the caret when
        /// nothing is selected. It then pushes Text to any binding the same way Cut does.
        /// </summary>
        protected void TextBox_Paste(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox txtbox = ((MenuItem)sender).DataContext as TextBox;
            if (txtbox != null)
            {
                txtbox.SelectedText = Clipboard.GetText();

                BindingExpression be = txtbox.GetBindingExpression(TextBox.TextProperty);
                if (be != null)
                {
                    be.UpdateSource();
                }
                txtbox.Focus();
            }
        }
        #endregion

        /// <summary>
        /// Site used by controls that query data: the window's SiteUrl for the main source, or the
        /// selected additional source's SiteUrl otherwise.
        /// </summary>
        private string GetSelectedDataSourceSiteUrl()
        {
            if (SelectedDataSource == null)
            {
                return this.SiteUrl;
            }

            return this.SelectedDataSource.SiteUrl;
        }

        /// <summary>
        /// Target for lookups whose List attribute is "Self": the window's ListId for the main
        /// source, or the selected source's ListId otherwise.
        /// </summary>
        private string GetSelectedListId()
        {
            if (this.SelectedDataSource == null)
            {
                return this.ListId;
            }

            return this.SelectedDataSource.ListId;
        }
    }
}
