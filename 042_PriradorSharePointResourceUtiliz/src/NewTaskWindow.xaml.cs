/*
 * Builds a modal form for entering a new list item from an XML field schema. Show stores the
 * schema, any extra data sources and the starting values. GenerateFields then reads each
 * Fields/Field element and adds one property control per supported Type to FieldsContainer,
 * filling it from the schema Default and then from OriginalProperties. When extra data sources
 * exist, a selector at the top sets SelectedDataSource. That changes the schema, site URL and list
 * ID in use, and the form is rebuilt. A content-type field, if present, decides which controls are
 * visible and required; on OK the form validates them and rewrites OriginalProperties, keyed by
 * internal field name, for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.Xml.XPath;
using Prirador.SharePoint.ResourceUtilizationView.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView
{
	public partial class NewTaskWindow : ChildWindow
	{
		#region Public Properties

		/// <summary>
		/// Site URL used while no extra data source is selected; GetSiteUrl falls back to it.
		/// </summary>
		public string SiteUrl { get; set; }

		/// <summary>
		/// Starting values for the form and, after OK, the values the user entered, keyed by
		/// internal field name. Show puts a copy here, so the Clear in FillFormValuesProperties
		/// never touches the caller's dictionary.
		/// </summary>
		Dictionary<string, object> _originalProperties;
		/// <summary>
		/// Required flag each control had from its schema, recorded the first time ct_ValueChanged
		/// sees that control. A content type that forces Required on through "#Required" can then
		/// be undone when another type is picked. It is cleared on every rebuild because the
		/// controls are new.
		/// </summary>
		Dictionary<UserControl, bool> _requiredBySchema = new Dictionary<UserControl, bool>();
		internal Dictionary<string, object> OriginalProperties
		{
			get { return _originalProperties; }
			set { _originalProperties = value; }
		}

		/// <summary>
		/// When true, schema Default values are not applied and the content-type control does not
		/// preselect its first choice; original values are still applied.
		/// </summary>
		public bool HideDefaultValue { get; set; }

		/// <summary>
		/// Schema for the main list; GenerateFields uses SelectedDataSource.NewFormSchema instead
		/// when a source is selected.
		/// </summary>
		string _xmlSchema;
		string XmlSchema
		{
			get { return _xmlSchema; }
			set { _xmlSchema = value; }
		}

		public string ListId { get; set; }

		#endregion


		#region Properties

		string _rootFolder;
		public string RootFolder
		{
			get { return _rootFolder; }
			set { _rootFolder = value; }
		}

		/// <summary>
		/// Extra sources offered in the selector; combo index i above 0 maps to DataSources[i - 1],
		/// because index 0 is the main source.
		/// </summary>
		List<AdditionalDataSource> _dataSources;
		List<AdditionalDataSource> DataSources
		{
			get { return _dataSources; }
			set { _dataSources = value; }
		}

		/// <summary>
		/// Null means the main source. Show does not reset it, so a choice made earlier on the same
		/// window carries into the next Show.
		/// </summary>
		AdditionalDataSource _selectedDataSource;
		public AdditionalDataSource SelectedDataSource
		{
			get { return _selectedDataSource; }
			set { _selectedDataSource = value; }
		}

		/// <summary>
		/// Site URL for lookup and user fields: the selected source's URL, or SiteUrl when none is
		/// selected.
		/// </summary>
		string GetSiteUrl()
		{
			if (SelectedDataSource == null)
				return SiteUrl;
			return SelectedDataSource.SiteUrl;
		}

		/// <summary>
		/// Used to resolve a lookup List attribute of "Self" to the list of the currently selected
		/// source.
		/// </summary>
		string GetListId()
		{
			if (SelectedDataSource == null)
				return ListId;
			return SelectedDataSource.ListId;
		}

		#endregion


		ChildWindowResizeActivator _resizeActivator = new ChildWindowResizeActivator();
		/// <summary>
		/// Only wires the buttons and stores the main site and list; no fields exist until Show is
		/// called.
		/// </summary>
		public NewTaskWindow( string siteUrl, string listId)
		{
			InitializeComponent();

			this.CancelButton.Click += CloseButton_Click;
			this.OKButton.Click += OkButton_Click;
			// Resize support is attached once LayoutRoot has loaded.
			this.LayoutRoot.Loaded += (s, a) => _resizeActivator.Activate(this);

			SiteUrl = siteUrl;
			ListId = listId;
		}

		/// <summary>
		/// Copies the inputs into the window's state, builds every field and only then opens the
		/// window. A null schema throws ArgumentNullException, a null originalProperties throws in
		/// the Dictionary copy constructor, and a schema that is not well-formed XML throws in
		/// XDocument.Parse during GenerateFields.
		/// </summary>
		public void Show(string xmlSchema, List<AdditionalDataSource> addtionalDataSources, Dictionary<string, object> originalProperties, string rootFolder)
		{
			if (xmlSchema == null) throw new ArgumentNullException("xmlMetaFiles");
			RootFolder = rootFolder;
			// Copied so that the values written on OK land in this window's dictionary, not the
			// caller's.
			OriginalProperties = new Dictionary<string, object>(originalProperties);
			XmlSchema = xmlSchema;
			DataSources = addtionalDataSources;
			this.Title = TextResources.NewTaskString;
			GenerateFields();
			this.Show();
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			// Escape gives the same false result as Cancel and marks the key handled before the
			// base class sees it.
			if (e.Key == Key.Escape)
			{
				this.DialogResult = false;
				e.Handled = true;
			}

			base.OnKeyUp(e);
		}

		/// <summary>
		/// Rebuilds the whole form. It runs from Show and again on every data-source selection
		/// change, so every control, including the selector itself, is discarded and recreated.
		/// Values typed before switching are not kept, because OriginalProperties is rewritten only
		/// on OK.
		/// </summary>
		void GenerateFields()
		{
			FieldsContainer.Children.Clear();
			_requiredBySchema.Clear();

			// The selector is added only when at least one extra data source exists.
			if (DataSources != null && DataSources.Count > 0)
			{
				if (FieldsContainer.Children.Count == 0) AddSelectDataSourceControl();
				else while (FieldsContainer.Children.Count > 1) FieldsContainer.Children.RemoveAt(FieldsContainer.Children.Count - 1);
			}
			else
			{
				FieldsContainer.Children.Clear();
			}


			// The schema follows the selector: the main schema, or the selected source's new-form
			// schema.
			var xmlSchemaDoc = XmlSchema;
			if (SelectedDataSource != null)
				xmlSchemaDoc = SelectedDataSource.NewFormSchema;

			XDocument doc = XDocument.Parse(xmlSchemaDoc);

			ContentTypePropertyControl ct = null;

			// Only Field children of a root Fields element are read, in document order, which is
			// also the order the controls appear in.
			foreach (var xe in doc.XPathSelectElements("Fields/Field"))
			{
				var id = GetAttributeValue(xe, "ID");
				var type = GetAttributeValue(xe, "Type");
				var name = GetAttributeValue(xe, "Name");
				var displayName = GetAttributeValue(xe, "DisplayName");

				// A field with this exact ID, matched case-insensitively, gets the content-type
				// control instead of going through the type switch. Its control is kept in ct so
				// the filter can run after all the other controls exist.
				if (string.Equals(id, "{c042a256-787d-4a6f-8a8a-cf6ab767f12d}", StringComparison.OrdinalIgnoreCase))
				{
					ct = AddContentTypePropertyControl((string)type, (string)name, (string)displayName, xe);
				}
				else
				{
					AddPropertyControl((string)type, (string)name, (string)displayName, xe);
				}
			}

			// The filter walks FieldsContainer.Children, so it must run only after the loop has
			// added every control.
			if (ct != null)
			{
				ct_ValueChanged(ct, EventArgs.Empty); //Hide additional field till choice
			}

			// Both loaders are flushed once, after every control built in this pass has been
			// created.
			ResourceInfoLoader.ProcessPendingRequests();
			TermChildLoader.ProcessPendingTasks();
		}

		/// <summary>
		/// Entries are the main page's data source name at index 0, then one per extra source.
		/// Example: DataSources [A, B] with B selected gives the list [main, A, B] and
		/// SelectedIndex 2.
		/// </summary>
		void AddSelectDataSourceControl()
		{
			List<string> dataSourceList = new List<string>();
			// The main source's name comes from the application's root visual, which must
			// therefore be a MainPage.
			dataSourceList.Add(((MainPage)Application.Current.RootVisual).DataSourceConfig.Name);
			foreach (var ds in DataSources)
			{
				dataSourceList.Add(ds.Name);
			}

			SelectDataSourceControl sd = new SelectDataSourceControl();
			sd.dataSourceComboBox.ItemsSource = dataSourceList;
			if (SelectedDataSource == null)
				sd.dataSourceComboBox.SelectedIndex = 0;
			else
				sd.dataSourceComboBox.SelectedIndex = DataSources.IndexOf(SelectedDataSource) + 1;

			// Changing the selection rebuilds the form from inside this handler, and the selector
			// that raised the event is replaced by a new one.
			sd.dataSourceComboBox.SelectionChanged += (s1, e1) =>
			{
				if ((s1 as ComboBox).SelectedIndex == 0)
					SelectedDataSource = null;
				else
					SelectedDataSource = DataSources[(s1 as ComboBox).SelectedIndex - 1];
				GenerateFields();
			};

			FieldsContainer.Children.Add(sd);
		}

		/// <summary>
		/// Unknown types, and Computed, add nothing, so those fields are absent from the form and
		/// from the values saved on OK.
		/// </summary>
		void AddPropertyControl(string type, string name, string displayName, XElement fieldElement)
		{
			switch (type)
			{
				case "Text": AddTextControl(type, name, displayName, fieldElement); break;
				case "Note": AddNoteControl(type, name, displayName, fieldElement); break;
				case "Choice": AddChoiceControl(type, name, displayName, fieldElement); break;
				case "MultiChoice": AddMultiChoiceControl(type, name, displayName, fieldElement); break;
				case "Number": AddNumberControl(type, name, displayName, fieldElement); break;
				case "Currency": AddCurrencyControl(type, name, displayName, fieldElement); break;
				case "DateTime": AddDateTimeControl(type, name, displayName, fieldElement); break;
				case "Boolean": AddBooleanControl(type, name, displayName, fieldElement); break;
				case "Lookup": AddLookupControl(type, name, displayName, fieldElement); break;
				case "LookupMulti": AddMultiLookupControl(type, name, displayName, fieldElement); break;
				case "User": AddUserControl(type, name, displayName, fieldElement); break;
				case "UserMulti": AddMultiUserControl(type, name, displayName, fieldElement); break;
				case "URL": AddUrlControl(type, name, displayName, fieldElement); break;
				case "Computed":
					// not supported field type
					break;
				case "Tag": AddTagControl(type, name, displayName, fieldElement); break;
				case "PriradorLookupSelector": AddPriradorLookupControl(type, name, displayName, fieldElement); break;
				case "PriradorLookupSelectorMulti": AddPriradorMultiLookupControl(type, name, displayName, fieldElement); break;
				case "TaxonomyFieldType": AddTaxonomyControl(type, name, displayName, fieldElement); break;
				case "TaxonomyFieldTypeMulti": AddMultiTaxonomyControl(type, name, displayName, fieldElement); break;
				case "TaxonomyChoiceFieldType":

					// A missing or false Mult attribute gives the single-value control.
					var isMulti = fieldElement.GetAttributeValueChecked("Mult", false);
					if (isMulti == false)
					{
						AddTaxonomyChoiceControl(type, name, displayName, fieldElement);
					}
					else
					{
						AddMultiTaxonomyChoiceControl(type, name, displayName, fieldElement);
					}

					break;
				case "AverageRating":
					AddAverageRatingControl(type, name, displayName, fieldElement);
					break;
			}
		}

		/// <summary>
		/// Like most builders here, sets the value in three steps: empty string, then the schema
		/// Default unless HideDefaultValue is set, then any original value. The last one found
		/// wins. Example: Default 3 and an original value of 5 gives 5.
		/// </summary>
		void AddAverageRatingControl(string type, string name, string displayName, XElement fieldElement)
		{
			RaitingPropertyControl control = new RaitingPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// Term-store IDs come from the field's Customization property list, not from attributes; a
		/// missing one reads as an empty string.
		/// </summary>
		void AddTaxonomyChoiceControl(string type, string name, string displayName, XElement fieldElement)
		{
			TaxonomyChoicePropertyControl control = new TaxonomyChoicePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.SiteUrl = SiteUrl;
			control.SspId = GetPropertyValue(fieldElement, "SspId");
			control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
			control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			// CreateView runs after every property is set, so the view is built from the final
			// values.
			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		void AddMultiTaxonomyChoiceControl(string type, string name, string displayName, XElement fieldElement)
		{
			MultiTaxonomyChoicePropertyControl control = new MultiTaxonomyChoicePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.SiteUrl = SiteUrl;
			control.SspId = GetPropertyValue(fieldElement, "SspId");
			control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
			control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		void AddMultiTaxonomyControl(string type, string name, string displayName, XElement fieldElement)
		{
			MultiTaxonomyPropertyControl control = new MultiTaxonomyPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.SiteUrl = SiteUrl;
			control.SspId = GetPropertyValue(fieldElement, "SspId");
			control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
			control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
			// bool.Parse throws FormatException when UserCreated is missing (an empty string) or
			// not a boolean, whereas IsKeyword below falls back to false.
			control.UserCreated = bool.Parse(GetPropertyValue(fieldElement, "UserCreated"));
			bool tryBool;
			if (bool.TryParse(GetPropertyValue(fieldElement, "IsKeyword"), out tryBool) == false)
			{
				tryBool = false;
			}
			control.IsKeyword = tryBool;
			control.IsAddTerms = false;
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		void AddTaxonomyControl(string type, string name, string displayName, XElement fieldElement)
		{
			TaxonomyPropertyControl control = new TaxonomyPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.SiteUrl = SiteUrl;
			control.SspId = GetPropertyValue(fieldElement, "SspId");
			control.TermSetId = GetPropertyValue(fieldElement, "TermSetId");
			control.AnchorId = GetPropertyValue(fieldElement, "AnchorId");
			control.UserCreated = bool.Parse(GetPropertyValue(fieldElement, "UserCreated"));
			control.IsAddTerms = false;
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// The control is added only when its site URL, web ID and list ID are all non-empty;
		/// otherwise the field is left out of the form entirely and is never validated.
		/// </summary>
		void AddTagControl(string type, string name, string displayName, XElement fieldElement)
		{
			FennedexTagPropertyControl control = new FennedexTagPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.SiteUrl = GetSiteUrl();
			control.SiteUrl = fieldElement.GetPropertyValueChecked("_SiteUrl");
			control.WebId = fieldElement.GetPropertyValueChecked("_WebId");
			control.ListId = fieldElement.GetPropertyValueChecked("_ListId");
			control.SortView = fieldElement.GetPropertyValueChecked("_SortViewId");
			string allowInsertNewTags = fieldElement.GetPropertyValueChecked("AllowInsertNewTags");
			bool allowInserTags;
			// Anything that is not a parsable true or false, including a missing property, means
			// new tags cannot be inserted.
			if (bool.TryParse(allowInsertNewTags, out allowInserTags) == false)
			{
				allowInserTags = false;
			}
			control.AllowInsertNewTags = allowInserTags;
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			if (!string.IsNullOrEmpty(control.SiteUrl) && !string.IsNullOrEmpty(control.WebId) && !string.IsNullOrEmpty(control.ListId))
				FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// Lookup builders take no schema Default, only an original value. That value is cast to
		/// string, so a stored value of another type throws InvalidCastException.
		/// </summary>
		void AddPriradorMultiLookupControl(string type, string name, string displayName, XElement fieldElement)
		{
			PriradorMultiLookupPropertyControl control = new PriradorMultiLookupPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.WebId = GetAttributeValue(fieldElement, "WebId");
			control.ListId = GetAttributeValue(fieldElement, "List");
			// "Self" points the lookup at the list this form is for, which depends on the selected
			// data source.
			if (control.ListId == "Self")
				control.ListId = GetListId();

			control.ShowField = GetAttributeValue(fieldElement, "ShowField");
			control.SiteUrl = GetSiteUrl();
			control.FilterType = GetPropertyValue(fieldElement, "feType");
			control.FilterListView = GetPropertyValue(fieldElement, "feListView");
			control.FilterCaml = GetPropertyValue(fieldElement, "feCAML");
			// enableRelationship and rmvDplItems go through bool.Parse, so a field lacking either
			// property throws FormatException and stops the whole rebuild.
			control.EnableRelationship = bool.Parse(GetPropertyValue(fieldElement, "enableRelationship"));
			control.SourceListFilterColumn = GetPropertyValue(fieldElement, "filterColumn");
			control.CurrentListTriggerColumn = GetPropertyValue(fieldElement, "parentColumnTitle");
			control.RemoveDuplicated = bool.Parse(GetPropertyValue(fieldElement, "rmvDplItems"));

			// Without a target list and a column to show, the field is omitted silently and
			// CreateView is never called.
			if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
			{
				control.CreateView();
				FieldsContainer.Children.Add(control);
			}
		}

		void AddPriradorLookupControl(string type, string name, string displayName, XElement fieldElement)
		{
			PriradorLookupPropertyControl control = new PriradorLookupPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.WebId = GetAttributeValue(fieldElement, "WebId");
			control.ListId = GetAttributeValue(fieldElement, "List");
			if (control.ListId == "Self")
				control.ListId = GetListId();

			control.ShowField = GetAttributeValue(fieldElement, "ShowField");
			control.SiteUrl = GetSiteUrl();
			control.FilterType = GetPropertyValue(fieldElement, "feType");
			control.FilterListView = GetPropertyValue(fieldElement, "feListView");
			control.FilterCaml = GetPropertyValue(fieldElement, "feCAML");
			control.EnableRelationship = bool.Parse(GetPropertyValue(fieldElement, "enableRelationship"));
			control.SourceListFilterColumn = GetPropertyValue(fieldElement, "filterColumn");
			control.CurrentListTriggerColumn = GetPropertyValue(fieldElement, "parentColumnTitle");
			control.RemoveDuplicated = bool.Parse(GetPropertyValue(fieldElement, "rmvDplItems"));

			if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
			{
				control.CreateView();
				FieldsContainer.Children.Add(control);
			}
		}

		void AddUrlControl(string type, string name, string displayName, XElement fieldElement)
		{
			UrlPropertyControl control = new UrlPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// User fields take no schema Default; their site URL follows the selected data source.
		/// </summary>
		void AddMultiUserControl(string type, string name, string displayName, XElement fieldElement)
		{
			MultiUserPropertyControl control = new MultiUserPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.UserSelectionMode = GetAttributeValue(fieldElement, "UserSelectionMode");
			control.SiteUrl = GetSiteUrl();
			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		void AddUserControl(string type, string name, string displayName, XElement fieldElement)
		{
			UserPropertyControl control = new UserPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.UserSelectionMode = GetAttributeValue(fieldElement, "UserSelectionMode");
			control.SiteUrl = GetSiteUrl();
			control.SharePointGroup = GetAttributeValue(fieldElement, "_SharePointGroup");
			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		void AddLookupControl(string type, string name, string displayName, XElement fieldElement)
		{
			LookupPropertyControl control = new LookupPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.WebId = GetAttributeValue(fieldElement, "WebId");
			control.ListId = GetAttributeValue(fieldElement, "List");
			if (control.ListId == "Self")
				control.ListId = GetListId();
			control.ShowField = GetAttributeValue(fieldElement, "ShowField");
			control.SiteUrl = GetSiteUrl();
			if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
			{
				control.CreateView();
				FieldsContainer.Children.Add(control);
			}
		}

		void AddMultiLookupControl(string type, string name, string displayName, XElement fieldElement)
		{
			MultiLookupPropertyControl control = new MultiLookupPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;
			control.WebId = GetAttributeValue(fieldElement, "WebId");
			control.ListId = GetAttributeValue(fieldElement, "List");
			if (control.ListId == "Self")
				control.ListId = GetListId();
			control.ShowField = GetAttributeValue(fieldElement, "ShowField");
			control.SiteUrl = GetSiteUrl();
			if (!string.IsNullOrEmpty(control.ListId) && !string.IsNullOrEmpty(control.ShowField))
			{
				control.CreateView();
				FieldsContainer.Children.Add(control);
			}
		}

		/// <summary>
		/// Looks up the display name first, then the internal name. Values saved on OK are keyed by
		/// internal name (the control Tag), so a reopened form normally finds them on the second
		/// lookup. Example: name "PctDone" and display name "Percent Done": a key "Percent Done" is
		/// used ahead of "PctDone".
		/// </summary>
		bool TryGetOriginalFieldValue(string name, string displayName, out object value)
		{
			value = null;
			// Returns false, with value null, when no dictionary has been set.
			if (OriginalProperties == null)
				return false;

			if (OriginalProperties.TryGetValue(displayName, out value))
				return true;
			else if (OriginalProperties.TryGetValue(name, out value))
				return true;
			else
				return false;
		}



		void AddBooleanControl(string type, string name, string displayName, XElement fieldElement)
		{
			BooleanPropertyControl control = new BooleanPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(control);
		}

		void AddDateTimeControl(string type, string name, string displayName, XElement fieldElement)
		{
			DateTimePropertyControl control = new DateTimePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			var format = GetAttributeValue(fieldElement, "Format");
			// Only the exact text "DateOnly" hides the time part; any other or missing Format
			// means date and time.
			control.DateOnly = (format == "DateOnly");
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(control);
		}

		void AddCurrencyControl(string type, string name, string displayName, XElement fieldElement)
		{
			CurrencyPropertyControl control = new CurrencyPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			// An LCID that does not parse as an integer leaves CurrencyLocaleId at the control's
			// own value.
			var lcid = GetAttributeValue(fieldElement, "LCID");
			int lcidValue;
			if (int.TryParse(lcid, out lcidValue))
			{
				control.CurrencyLocaleId = lcidValue;
			}
			// The value is kept as a string here, unlike Text or Boolean, so a non-string original
			// value throws InvalidCastException at the cast.
			string fieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				fieldValue = defaultElement.Value;
			}
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;

			FieldsContainer.Children.Add(control);
		}

		void AddNumberControl(string type, string name, string displayName, XElement fieldElement)
		{
			NumberPropertyControl control = new NumberPropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				fieldValue = defaultElement.Value;
			}
			var percentage = GetAttributeValue(fieldElement, "Percentage");
			// Only the exact uppercase "TRUE" shows the value as a percentage.
			control.ShowAsPercentage = (percentage == "TRUE");

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}
			control.FieldValue = fieldValue;

			FieldsContainer.Children.Add(control);
		}

		void AddMultiChoiceControl(string type, string name, string displayName, XElement fieldElement)
		{
			// The raw attribute is read separately from Required: only the exact text "TRUE"
			// suppresses the leading empty choice. Example: with Required absent and choices A and
			// B the list is ["", A, B]; with Required="TRUE" it is [A, B].
			var reqAttr = GetAttributeValue(fieldElement, "Required");
			MultiChoicePropertyControl control = new MultiChoicePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				fieldValue = defaultElement.Value;
			}
			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}

			List<string> choices = new List<string>();
			if (reqAttr != "TRUE")
				choices.Add(string.Empty);
			foreach (var choicesElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
				choices.Add(choicesElement.Value);

			bool fillChoice = fieldElement.GetAttributeValueChecked("FillInChoice", false);
			control.FillInChoice = fillChoice;
			control.Choices = choices.ToArray();
			control.FieldValue = fieldValue;
			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// Unlike MultiChoice, no empty choice is prepended; Format is passed through for the
		/// control to interpret.
		/// </summary>
		void AddChoiceControl(string type, string name, string displayName, XElement fieldElement)
		{
			var format = GetAttributeValue(fieldElement, "Format");
			ChoicePropertyControl control = new ChoicePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			string fieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				fieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}

			control.Format = format;
			List<string> choices = new List<string>();

			foreach (var choicesElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
				choices.Add(choicesElement.Value);

			bool fillChoice = fieldElement.GetAttributeValueChecked("FillInChoice", false);
			control.FillInChoice = fillChoice;

			control.Choices = choices.ToArray();
			control.FieldValue = fieldValue;
			control.CreateView();
			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// Always Required, whatever the schema says. ValueChanged is wired before FieldValue is
		/// set; GenerateFields also runs the filter directly once all controls exist.
		/// </summary>
		ContentTypePropertyControl AddContentTypePropertyControl(string type, string name, string displayName, XElement fieldElement)
		{
			ContentTypePropertyControl control = new ContentTypePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = true;
			control.ValueChanged += new EventHandler<EventArgs>(ct_ValueChanged);
			string fieldValue = string.Empty;

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				fieldValue = (string)origFieldValue;
			}

			List<string> choices = new List<string>();
			foreach (var choicesElement in fieldElement.XPathSelectElements("CHOICES/CHOICE"))
				choices.Add(choicesElement.Value);

			control.Choices = choices.ToArray();
			// Example: choices [Task, Bug] with no original value gives Task; with
			// HideDefaultValue set the value stays empty.
			if (!HideDefaultValue && string.IsNullOrEmpty(fieldValue) && choices.Count > 0)
			{ //select first element if newform
				fieldValue = choices[0];
			}

			control.FieldValue = fieldValue;
			control.CreateView();
			FieldsContainer.Children.Add(control);
			return control;
		}

		/// <summary>
		/// Shows or hides each property control for the chosen content type. A ContentTypes entry
		/// of "&lt;name&gt;#Required" shows the field and also makes it required. For example, with
		/// content type "Bug", a field listing "Bug#Required" is shown with Required set to true.
		/// A plain entry gives the field back the Required value its schema set.
		/// </summary>
		void ct_ValueChanged(object sender, EventArgs e)
		{
			// A null value leaves every visibility and Required flag as it was.
			var value = ((IPropertyControl)sender).FieldValue;
			if (value == null)
				return;
			// Tracks Tags already shown while no content type is chosen, so only the first control
			// for each internal name is visible.
			var displayedProperties = new Dictionary<object, object>();
			string ctName = value.ToString();
			foreach (UserControl control in FieldsContainer.Children)
			{
				IPropertyControl ppc = control as IPropertyControl;
				if (ppc != null && ppc.ContentTypes != null)
				{
					// Captured once per control, before any content-type override, so the schema
					// value can be restored later.
					if (!_requiredBySchema.ContainsKey(control))
						_requiredBySchema[control] = ppc.Required;
					// With an empty content type there is no filtering by type, but duplicate
					// controls for the same Tag are collapsed.
					if (!string.IsNullOrEmpty(ctName))
					{
						// A plain match is checked first, so a list holding both "Bug" and
						// "Bug#Required" restores the schema Required value instead of forcing it
						// on.
						if (ppc.ContentTypes.Contains(ctName))
						{
							control.Visibility = Visibility.Visible;
							ppc.Required = _requiredBySchema[control];
						}
						else if (ppc.ContentTypes.Contains(ctName + "#Required"))
						{
							control.Visibility = Visibility.Visible;
							ppc.Required = true;
						}
						else
							control.Visibility = Visibility.Collapsed;
					}
					else
					{
						if (!displayedProperties.ContainsKey(control.Tag))
						{
							control.Visibility = Visibility.Visible;
							displayedProperties.Add(control.Tag, null);
						}
						else
							control.Visibility = Visibility.Collapsed;
					}

				}
				else
				{
					// Controls that are not property controls, or that have no content-type list,
					// are always shown.
					control.Visibility = Visibility.Visible;
					continue;
				}
			}
		}

		/// <summary>
		/// A missing attribute reads as an empty string, never null, so callers can compare it or
		/// test IsNullOrEmpty without a null check.
		/// </summary>
		static string GetAttributeValue(XElement fieldElement, string id)
		{
			if (fieldElement == null)
				throw new ArgumentNullException("fieldElement");
			if (id == null)
				throw new ArgumentNullException("id");
			var attr = fieldElement.Attribute(XName.Get(id));
			if (attr != null)
				return attr.Value;
			return string.Empty;
		}

		static string GetPropertyValue(XElement fieldElement, string propertyName)
		{
			if (fieldElement == null)
				throw new ArgumentNullException("fieldElement");
			if (propertyName == null)
				throw new ArgumentNullException("propertyName");
			// Takes the Value of the first Property whose Name child equals propertyName under
			// Customization/ArrayOfProperty, or an empty string if there is none.
			var arrayProperty = fieldElement.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='" + propertyName + "']/Value");
			if (arrayProperty != null)
				return arrayProperty.Value;
			return string.Empty;
		}

		void AddTextControl(string type, string name, string displayName, XElement fieldElement)
		{
			TextPropertyControl view = new TextPropertyControl();
			view.Tag = name;
			view.FieldName = displayName;
			view.Required = fieldElement.GetAttributeValueChecked("Required", false);
			view.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			// 255 is passed as the fallback for MaxLength when the schema gives none.
			view.MaxLength = fieldElement.GetAttributeValueChecked("MaxLength", 255);
			view.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				view.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				view.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(view);
		}

		void AddNoteControl(string type, string name, string displayName, XElement fieldElement)
		{
			NotePropertyControl control = new NotePropertyControl();
			control.Tag = name;
			control.FieldName = displayName;
			control.Required = fieldElement.GetAttributeValueChecked("Required", false);
			control.ContentTypes = fieldElement.GetArrayOfPropertyContentTypes();
			control.FieldValue = string.Empty;
			var defaultElement = fieldElement.XPathSelectElement("Default");
			if (defaultElement != null && !HideDefaultValue)
			{
				control.FieldValue = defaultElement.Value;
			}

			object origFieldValue;
			if (TryGetOriginalFieldValue(name, displayName, out origFieldValue))
			{
				control.FieldValue = origFieldValue;
			}

			FieldsContainer.Children.Add(control);
		}

		/// <summary>
		/// Checks only controls that are both visible and required, so fields hidden by content
		/// type never block OK. A value fails when it is null or an empty string; non-string values
		/// pass here. Each warning is cleared before the check, so a field the user has filled
		/// loses its warning.
		/// </summary>
		bool ValidateForm()
		{
			bool success = true;
			var children = this.FieldsContainer.Children.OfType<UserControl>();
			foreach (var control in children)
			{
				var propertyControl = control as IPropertyControl;
				if (propertyControl != null && propertyControl.Required && control.Visibility == Visibility.Visible)
				{
					propertyControl.HideWarning();
					if (propertyControl.FieldValue == null || (propertyControl.FieldValue is string && string.IsNullOrEmpty((string)propertyControl.FieldValue)))
					{
						propertyControl.ShowWarning();
						success = false;
					}
				}
			}

			return success;
		}

		void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Two passes. ValidateForm stops on any null or empty-string required value.
			// FillFormValuesProperties then catches required non-string values whose ToString is
			// empty and shows the message box. DialogResult is set only when both pass.
			if (!ValidateForm())
				return;

			var retValue = FillFormValuesProperties();
			if (!retValue)
			{
				MessageBox.Show(TextResources.RequiredFieldWarning, "Gantt View", MessageBoxButton.OK);
				return;
			}
			this.DialogResult = true;
		}

		bool FillFormValuesProperties()
		{
			var retValue = true;
			// Clearing first means the dictionary ends up with only visible, non-empty values;
			// hidden fields and empty optional ones are dropped even if the form opened with them.
			// On a failed required check the dictionary is left partly rewritten while the window
			// stays open.
			OriginalProperties.Clear();
			var children = this.FieldsContainer.Children.OfType<UserControl>();
			foreach (var control in children)
			{
				var propertyControl = control as IPropertyControl;
				if (control.Visibility == Visibility.Visible && propertyControl != null)
				{
					// Null values are skipped before the Required check below, so they never set
					// retValue to false here; ValidateForm has already stopped on null required
					// values.
					if (propertyControl.FieldValue == null)
						continue;
					var fieldName = control.Tag.ToString();

					propertyControl.HideWarning();

					var value = propertyControl.FieldValue;
					if (value != null && !string.IsNullOrEmpty(value.ToString()))
					{
						// Keyed by the control Tag, the internal field name, which
						// TryGetOriginalFieldValue tries after the display name.
						OriginalProperties[fieldName] = propertyControl.FieldValue;
					}
					else if (propertyControl.Required)
					{
						retValue = false;
						propertyControl.ShowWarning();
					}


				}
			}

			return retValue;
		}

		void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		protected void TextBox_Cut(object sender, RoutedEventArgs e)
		{
			// The menu item's DataContext is expected to be the target TextBox; any other
			// DataContext is ignored.
			TextBox tb = (sender as MenuItem).DataContext as TextBox;
			if (tb != null)
			{
				Clipboard.SetText(tb.SelectedText);
				tb.SelectedText = string.Empty;
				// The binding is updated by hand so the bound source gets the edited text at once.
				var be = tb.GetBindingExpression(TextBox.TextProperty);
				if (be != null)
					be.UpdateSource();
				tb.Focus();
			}
		}

		protected void TextBox_Copy(object sender, RoutedEventArgs e)
		{
			TextBox tb = (sender as MenuItem).DataContext as TextBox;
			if (tb != null)
			{
				// Copy leaves the text unchanged, so no binding update is needed.
				Clipboard.SetText(tb.SelectedText);
				tb.Focus();
			}
		}

		protected void TextBox_Paste(object sender, RoutedEventArgs e)
		{
			TextBox tb = (sender as MenuItem).DataContext as TextBox;
			if (tb != null)
			{
				// Replaces the current selection, or inserts at the caret when nothing is
				// selected.
				tb.SelectedText = Clipboard.GetText();
				var be = tb.GetBindingExpression(TextBox.TextProperty);
				if (be != null)
					be.UpdateSource();
				tb.Focus();
			}
		}
	}
}
