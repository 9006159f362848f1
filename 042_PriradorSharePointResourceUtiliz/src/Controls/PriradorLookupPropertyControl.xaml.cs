using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
	public partial class PriradorLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Names already accepted by the filter in the current pass. With RemoveDuplicated set,
		/// later items with the same name are hidden. It is cleared before each refresh.
		/// </summary>
		private Dictionary<string, object> filteredItems = new Dictionary<string, object>();

		public PriradorLookupPropertyControl()
		{
			// Required to initialize variables
			InitializeComponent();
			// The handler is attached before any ItemsSource is set, so filling the list and
			// selecting a default both push a value to FieldValue.
			lookupComboBox.SelectionChanged += LookupComboBoxSelectionChanged;
            loadingText.Text = TextResources.Loading;
		}

        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        /// <value>The name of the field.</value>
        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }

		/// <summary>
		/// Gets or sets the content types.
		/// </summary>
        /// <value>The content types.</value>
        public string[] ContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the value of the field.
        /// </summary>
        /// <value>The value of the field.</value>        
        public object FieldValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PriradorLookupPropertyControl"/> is required.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if required; otherwise, <c>false</c>.
        /// </value>
        public bool Required
        {
            // Required is read back from the label's font weight, so setting that weight elsewhere
            // changes the answer.
            get { return fielName.FontWeight == FontWeights.Bold; }
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

		/// <summary>
		/// Gets or sets the List id value.
		/// </summary>
		/// <value>The List id value.</value>
		public string ListId { get; set; }

		/// <summary>
		/// Gets or sets the Web id value.
		/// </summary>
		/// <value>The Web id value.</value>
		public string WebId { get; set; }

		/// <summary>
		/// Gets or sets the Show Field value.
		/// </summary>
		/// <value>The Show Field value.</value>
		public string ShowField { get; set; }

		/// <summary>
		/// Gets or sets the SiteUrl value.
		/// </summary>
		/// <value>The SiteUrl value.</value>
		public string SiteUrl { get; set; }

		/// <summary>
		/// Gets or sets the FilterType values.
		/// </summary>
		/// <value>The FilterType valeus.</value>
		public string FilterType { get; set; }

		/// <summary>
		/// Gets or sets the Filter List View values.
		/// </summary>
		/// <value>The Filter List View values.</value>
		public string FilterListView { get; set; }

		/// <summary>
		/// Gets or sets the Filter CAML values.
		/// </summary>
		/// <value>The Filter CAML values.</value>
		public string FilterCaml { get; set; }


		/// <summary>
		/// Gets or sets a value indicating whether [enable relationship].
		/// </summary>
		/// <value>
		///   <c>true</c> if [enable relationship]; otherwise, <c>false</c>.
		/// </value>
		public bool EnableRelationship { get; set; }


		/// <summary>
		/// Gets or sets the source list filter column.
		/// </summary>
		/// <value>The source list filter column.</value>
		public string SourceListFilterColumn { get; set; }

		/// <summary>
		/// Gets or sets the current list trigger column.
		/// </summary>
		/// <value>The current list trigger column.</value>
		public string CurrentListTriggerColumn { get; set; }

		private IPropertyControl TriggerColumn { get; set; }

		public bool RemoveDuplicated { get; set; }

		/// <summary>
		/// Creates the view and fill the property control with the SharePoint choices.
		/// </summary>
		public void CreateView()
		{
            // Key parts five and six are mutually exclusive, chosen by FilterType. Any other
            // FilterType value sends no filter.
            var request = new ResourceKey
			{
				KeyPartOne = this.SiteUrl,
				KeyPartTwo = this.WebId,
				KeyPartThree = this.ListId,
				KeyPartFour = this.ShowField
			};
			if (this.FilterType == "ListView")
			{
				request.KeyPartFive = this.FilterListView;
			}
			else if (this.FilterType == "Advanced")
			{
				request.KeyPartSix = this.FilterCaml;
			}

			if (this.EnableRelationship)
			{
				request.KeyPartSeven = this.SourceListFilterColumn;
			}


            ResourceInfoLoader.Subscribe(request, GetLookupInfoCallback);		    
		}

        private void GetLookupInfoCallback(object sender, LoadCompletedEventArgs e)
        {
            loadingText.Visibility = Visibility.Collapsed;
            lookupComboBox.Visibility = Visibility.Visible;

            ResourceInfoCollection choices = e.Resources;
            if (this.EnableRelationship)
            {
                if (!this.Required)
                {
                    // The placeholder uses ID -1, which the filter always lets through and which
                    // selection maps to an empty FieldValue.
                    choices.Insert(0, new ResourceInfo { ID = -1, Name = TextResources.NotSetValue });
                }

                // The trigger control is found when the data arrives, not when the view is
                // created, so sibling controls must already be in the visual tree by then.
                TriggerColumn = GetCorrectPropertyIControl();
                PagedCollectionView itemsCollection = new PagedCollectionView(choices);
                itemsCollection.Filter = OnFilter;

                this.lookupComboBox.ItemsSource = itemsCollection;
            }
            else
            {
                // Duplicate removal happens here only without a relationship. With a relationship,
                // OnFilter removes duplicates per refresh instead.
                if (this.RemoveDuplicated)
                    ResourceInfoCollection.RemoveDuplicated(choices);
                if (!this.Required)
                {
                    choices.Insert(0, new ResourceInfo { ID = -1, Name = TextResources.NotSetValue });
                }

                this.lookupComboBox.ItemsSource = choices;
            }
            // Set the control value.            
            try
            {
                ResourceInfo value;
                if (ResourceInfo.TryParse(this.FieldValue as string, out value))
                {
                    this.lookupComboBox.SelectedItem = value;
                }
                else
                {
                    // Falls back to the first row, which is the not-set entry when the field is
                    // optional.
                    lookupComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception) { }            
        }

        private IPropertyControl GetCorrectPropertyIControl()
        {
            IPropertyControl result = null;
            // Looks for the trigger among the UserControls under the nearest parent StackPanel and
            // takes the first whose FieldName matches. Each call adds a new PropertyChanged
            // subscription.
            StackPanel mainStackPanel = VisualTreeHelpers.FindParentElement<StackPanel>(this);
            var userControlChildren = new List<UserControl>();
            VisualTreeHelpers.CollectDescendants<UserControl>(mainStackPanel, ref userControlChildren, false, true);
            foreach (var item in userControlChildren)
            {
                var propertyControl = item as IPropertyControl;
                if (propertyControl != null && propertyControl.FieldName == this.CurrentListTriggerColumn)
                {
                    INotifyPropertyChanged propertyChanged = propertyControl as INotifyPropertyChanged;
                    if(propertyChanged != null)
                        propertyChanged.PropertyChanged += new PropertyChangedEventHandler(TriggerColumn_PropertyChanged);
                    result = propertyControl;
                    break;
                }
            }
            
            return result;
        }

        void TriggerColumn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Clears the seen names before refreshing, so duplicate suppression starts fresh for
            // the new trigger value.
            this.filteredItems.Clear();
            ((PagedCollectionView)this.lookupComboBox.ItemsSource).Refresh();
            try
            {
                // Resets to the first visible row because the earlier selection may have been
                // filtered out.
                this.lookupComboBox.SelectedIndex = 0;
            }
            catch (Exception) { }
        }

        private bool OnFilter(object item)
        {
            ResourceInfo resourceInfo = (ResourceInfo)item;
            // Placeholder rows, rows without a Tag, and all rows when no trigger control was found
            // stay visible. Otherwise nothing shows until the trigger has a value.
            if (resourceInfo.ID == -1 || this.TriggerColumn == null  || resourceInfo.Tag == null)
                return true;
            if (this.TriggerColumn.FieldValue == null)
            {
                return false;
            }
             
            if (this.RemoveDuplicated && filteredItems.ContainsKey(resourceInfo.Name))
            {
                return false;
            }

            // An item matches when any of its tag names equals any trigger name, ignoring case
            // under the current culture.
            string[] resourceList = GetResourcesName((string)resourceInfo.Tag);
            string[] triggerColumnList = GetResourcesName(this.TriggerColumn.FieldValue.ToString());
            foreach (var trigger in triggerColumnList)
            {
                foreach (var resource in resourceList)
                {
                    if (String.Equals(trigger, resource, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (this.RemoveDuplicated)
                            filteredItems.Add(resourceInfo.Name, null);
                        return true;
                    }
                }
            }
            return false;            
        }

        private static string[] GetResourcesName(string tag)
        {
            if(string.IsNullOrEmpty(tag))
                return new string[0];
            string[] list = null;

            // A value containing the ";#" separator is treated as a multi-value lookup and reduced
            // to its names; anything else is one name.
            if (tag.Contains(";#"))
            {
                List<string> result = new List<string>();
                // Multiple value
                foreach (var item in ResourceInfoCollection.Parse(tag))
                {
                    result.Add(item.Name);
                }
                list = result.ToArray();
            }
            else
            {
                list = new string[] { tag };
            }

            return list;
        }

        private void LookupComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResourceInfo selectedItem = (ResourceInfo)this.lookupComboBox.SelectedValue;
            // SelectedValue is null when the selection is cleared, for example when a refresh
            // filters out the current item. It must be null-checked before ID is read.
            if (selectedItem == null || selectedItem.ID == -1)
            {
                this.FieldValue = string.Empty;
            }
            else
            {
                this.FieldValue = selectedItem.SharePointValue;
            }
            RaisePropertyChanged("FieldValue");
        }

        #region INotifyPropertyChanged implementation
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Validation
        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }


        #endregion
    }
}
