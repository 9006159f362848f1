/*
 * Shows a lookup field as a combo box in the uploader's property form, optionally filtered by the
 * value of a sibling property control. CreateView builds a lookup request from the configured
 * site, web, list, display field and filter settings, and OnGetRelatedListCompleted fills the
 * combo box when the results arrive. When EnableRelationship is set, the completion handler finds
 * the sibling whose FieldName equals CurrentListTriggerColumn and subscribes to its
 * PropertyChanged. The list is then wrapped in a PagedCollectionView whose filter compares each
 * item's Tag with that sibling's FieldValue. Each selection writes FieldValue and raises
 * PropertyChanged, so other lookup controls can depend on this one in turn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.ComponentModel;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class PriradorLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set { descriptionField.Text = value; }
        }

        /// <summary>
        /// Names already accepted during the current filter pass when RemoveDuplicated is on; the
        /// values are unused nulls. It is cleared before each refresh so every pass starts empty.
        /// </summary>
        private Dictionary<string, Object> CachedValues = new Dictionary<string, object>();

        public PriradorLookupPropertyControl()
            : base()
        {
            InitializeComponent();
            // Subscribed here so selections made in code, such as the initial one after loading,
            // also update FieldValue and notify listeners.
            lookupComboBox.SelectionChanged += new SelectionChangedEventHandler(lookupComboBox_SelectionChanged);
            loadingText.Text = Prirador.SharePoint.FileUploader.Resources.Loading;
        }

        public String FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }

        public string[] ContentTypes { get; set; }

        public Object FieldValue { get; set; }

        public bool Required
        {

            // Required is read back from the label's font weight, so the setter below is what
            // keeps the two in step.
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

        public string ListId { get; set; }

        public string WebId { get; set; }

        public string ShowField { get; set; }

        public string SiteUrl { get; set; }

        public string FilterType { get; set; }

        public string FilterListView { get; set; }

        public string FilterCaml { get; set; }

        public bool EnableRelationship { get; set; }

        public string SourceListFilterColumn { get; set; }

        public string CurrentListTriggerColumn { get; set; }

        private IPropertyControl FieldToFilter { get; set; }

        public bool RemoveDuplicated { get; set; }

        /// <summary>
        /// Reads the configured properties at call time, so set them before calling. A FilterType
        /// other than "ListView" or "Advanced" sends no filter.
        /// </summary>
        public void CreateView()
        {
            ClientListHelper.RetieveLookupList request = new ClientListHelper.RetieveLookupList()
            {
                SiteUrl = this.SiteUrl,
                WebId = this.WebId,
                ListId = this.ListId,
                ShowField = this.ShowField
            };

            if (FilterType == "ListView")
            {
                request.FilterListView = FilterListView;
            }
            else if(FilterType == "Advanced")
            {
                request.FilterCaml = FilterCaml;
            }

            if (EnableRelationship)
            {
                request.SourceListFilterColumn = SourceListFilterColumn;
            }

            // The response arrives in OnGetRelatedListCompleted, which swaps the loading text for
            // the combo box.
            ClientListHelper.GetLookupListCompleted(request, this.OnGetRelatedListCompleted);
        }

        private void OnGetRelatedListCompleted(object sender, ClientListHelper.GetLookupListEventArgs args)
        {
            loadingText.Visibility = System.Windows.Visibility.Collapsed;
            lookupComboBox.Visibility = System.Windows.Visibility.Visible;

            var values = args.Collection;

            if (EnableRelationship)
            {
                // Optional fields get a placeholder with ID -1 at index 0. The filter always lets
                // it through, and selecting it stores an empty FieldValue.
                if (!Required)
                    values.Insert(0, new ResourceInfo { ID = -1, Name = Prirador.SharePoint.FileUploader.Resources.ComboBoxNotSet });

                //Hook to changed event of field to make relationship
                //Search relationship
                FieldToFilter = GetFieldToFilter();

                // FieldToFilter is assigned before the view is built so the filter can see it. In
                // this branch duplicates are removed by name inside the filter, not by
                // ResourceInfoCollection.RemoveDuplicated.
                var pagedCollectionView = new PagedCollectionView(values);
                pagedCollectionView.Filter = FieldToFilterValueContainsSelectedValue;
                lookupComboBox.ItemsSource = pagedCollectionView;

            }
            else
            {
                if (RemoveDuplicated)
                    ResourceInfoCollection.RemoveDuplicated(values);
                
                if (!Required)
                    values.Insert(0, new ResourceInfo { ID = -1, Name = Prirador.SharePoint.FileUploader.Resources.ComboBoxNotSet });

                lookupComboBox.ItemsSource = values;
            }

            try
            {
                // If FieldValue does not parse, optional fields fall back to the placeholder at
                // index 0, while required fields stay unselected. Any exception from selecting is
                // swallowed.
                if (ResourceInfo.TryParse(FieldValue as string, out ResourceInfo value))
                    lookupComboBox.SelectedItem = value;
                else if (!Required)
                    lookupComboBox.SelectedIndex = 0;
            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// Walks up to the nearest StackPanel ancestor, collects its UserControl descendants and
        /// returns the first IPropertyControl whose FieldName matches CurrentListTriggerColumn.
        /// Returns null when none matches, in which case the filter shows every item.
        /// </summary>
        private IPropertyControl GetFieldToFilter()
        {
            StackPanel parent = this.FindParentElement<StackPanel>();
            List<UserControl> controls = new List<UserControl>();
            VisualTreeHelpers.CollectDescendants(parent, ref controls, false, true);

            foreach (UserControl child in controls)
            {
                IPropertyControl control = child as IPropertyControl;
                if (control != null && control.FieldName == CurrentListTriggerColumn)
                {
                    INotifyPropertyChanged notifyControl = control as INotifyPropertyChanged;
                    if (notifyControl != null)
                    {
                       notifyControl.PropertyChanged += this.FieldToFilterPropertyChanged;
                    }
                    return control;
                }
            }

            return null;
        }

        /// <summary>
        /// The cache is cleared before the refresh, otherwise names accepted under the previous
        /// trigger value would hide items now. Selection then resets to index 0, which is the
        /// placeholder for optional fields.
        /// </summary>
        private void FieldToFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            CachedValues.Clear();
            ((PagedCollectionView)lookupComboBox.ItemsSource).Refresh();
            try
            {
                lookupComboBox.SelectedIndex = 0;
            }
            catch (Exception)
            { }
        }

        private bool FieldToFilterValueContainsSelectedValue(object o)
        {

            ResourceInfo info = (ResourceInfo)o;

            // The placeholder, items without a Tag and the case with no trigger control all pass
            // unconditionally.
            if (info.ID == -1 || FieldToFilter == null || info.Tag == null)
                return true;

            // A trigger control with no value hides every tagged item.
            if (FieldToFilter.FieldValue == null)
                return false;

            //Remove Dulicateds
            if (RemoveDuplicated && this.CachedValues.ContainsKey(info.Name))
                return false;

            // Both sides are split into value lists and compared ordinally, ignoring case. For
            // example, a trigger value "Sales" matches an item whose Tag is "sales".
            string[] childValues = GetValues((string)info.Tag);
            
            string[] parentValues = GetValues(FieldToFilter.FieldValue.ToString());

            foreach (string parentValue in parentValues)
            {
                foreach (string childValue in childValues)
                {
                    if (string.Equals(parentValue, childValue, StringComparison.OrdinalIgnoreCase))
                    {
                        // The name is recorded only on a match, so a later item with the same name
                        // is rejected during this pass.
                        if (RemoveDuplicated)
                            this.CachedValues.Add(info.Name, null);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Null or empty input yields an empty array, which matches nothing. Input containing ";#"
        /// is parsed by ResourceInfoCollection.Parse and reduced to the parsed Names. Any other
        /// string is treated as a single value.
        /// </summary>
        static private string[] GetValues(string values)
        {
            if (string.IsNullOrEmpty(values))
                return new String[] { };

            string[] parentValues = null;
            if (values.Contains(";#"))
            {
                var parentValuesList = new List<string>();
                foreach(var rInfo in ResourceInfoCollection.Parse(values))
                {
                    parentValuesList.Add(rInfo.Name);
                }
                parentValues = parentValuesList.ToArray();
            }
            else
            {
                parentValues = new String[]{ values };
            }
            return parentValues;
        }

        /// <summary>
        /// No selection or the placeholder stores an empty string; otherwise the item's
        /// SharePointValue is stored. The notification lets dependent controls refilter.
        /// </summary>
        void lookupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResourceInfo item = (ResourceInfo)lookupComboBox.SelectedValue;
            this.FieldValue = (item == null || item.ID == -1) ? string.Empty : item.SharePointValue;
            OnPropertyChanged("FieldValue");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The control never validates itself; callers decide when to show or hide the
        /// required-field warning.
        /// </summary>
        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

    }
}
