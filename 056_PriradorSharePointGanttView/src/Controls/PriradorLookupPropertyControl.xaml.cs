/*
 * Edits a lookup field. CreateView builds a LookupDataPromise from the configured list, filter and
 * parent column, and LookupDataLogic.LoadAsync calls back into LoadAsyncComplete, which fills the
 * combo box and selects the item parsed from FieldValue. With EnableRelationship set, the items
 * are wrapped in a PagedCollectionView and filtered against the FieldValue of a sibling
 * IPropertyControl whose FieldName equals CurrentListTriggerColumn. That sibling's PropertyChanged
 * events refresh the filter. Choosing an item writes its SharePointValue to FieldValue and raises
 * PropertyChanged, so other controls can chain off this one. All configuration properties must be
 * set before CreateView runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Prirador.SharePoint.GanttView.Service;
using Prirador.SharePoint.GanttView.BusinessLogic;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class PriradorLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Names already accepted by LookupReferenceFilter during the current filter pass, used
        /// only when RemoveDuplicated is set. Only the keys matter; the values are always null. It
        /// is cleared before each refresh triggered by the target control.
        /// </summary>
        private Dictionary<string, object> valueList = new Dictionary<string, object>();
        public PriradorLookupPropertyControl()
        {
            InitializeComponent();
            // Subscribed once here, so every selection change, including ones made in code,
            // updates FieldValue.
            lookupComboBox.SelectionChanged += new SelectionChangedEventHandler(LookupComboBox_SelectionChanged);
            loadingText.Text = TextResources.Loading;
        }

        #region IPropertyControl Members

        public string FieldName
        {
            get
            {
                return this.fielName.Text;
            }
            set
            {
                this.fielName.Text = value;
            }
        }

        public string[] ContentTypes
        {
            get;
            set;
        }

        public object FieldValue 
        {
            get;
            set;
        }

        /// <summary>
        /// Required is kept only as the label's font weight, and the getter reads it back from
        /// there. LoadAsyncComplete checks it to decide whether to add the "not set" row, so it
        /// must be set before loading finishes.
        /// </summary>
        public bool Required 
        {
            get
            {
                return this.fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
                {
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        public string ListId
        {
            get;
            set;
        }

        public string WebId
        {
            get;
            set;
        }

        public string ShowField
        {
            get;
            set;
        }

        public string SiteUrl
        {
            get;
            set;
        }

        public string FilterType
        {
            get;
            set;
        }

        public string FilterListView
        {
            get;
            set;
        }

        public string FilterCaml
        {
            get;
            set;
        }


        public bool EnableRelationship
        {
            get;
            set;
        }

        public string SourceListFilterColumn
        {
            get;
            set;
        }

        public string CurrentListTriggerColumn
        {
            get;
            set;
        }

        /// <summary>
        /// Set in LoadAsyncComplete by FindTarget. When it is null, LookupReferenceFilter lets
        /// every item through.
        /// </summary>
        private IPropertyControl TargetControl
        {
            get;
            set;
        }

        public bool RemoveDuplicated
        {
            get;
            set;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
     
        public void CreateView()
        {
            var promise = new LookupDataPromise() 
            {
                SiteUrl = this.SiteUrl,
                WebId = this.WebId,
                ListId = this.ListId,
                ShowField = this.ShowField
            };
            // The string comparisons are exact and case-sensitive. Any other FilterType sends the
            // promise with neither a view nor a CAML filter.
            if (this.FilterType == "ListView")
            {
                promise.ListViewId= this.FilterListView;
            }
            else if (this.FilterType == "Advanced")
            {
                promise.Filter = this.FilterCaml;
            }
            if (this.EnableRelationship)
            {
                promise.ParentListColumnId = this.SourceListFilterColumn;
            }
            // LoadAsyncComplete runs when the data arrives; until then the loading text stays
            // visible.
            LookupDataLogic.LoadAsync(promise, LoadAsyncComplete);            
        }

        private void LoadAsyncComplete(object sender, LookupDataPromiseEventArgs eventArgs)
        {
            loadingText.Visibility = Visibility.Collapsed;
            lookupComboBox.Visibility = Visibility.Visible;

            var resourceInfoCollection = eventArgs.Result;
            if (this.EnableRelationship)
            {                
                // In this branch, duplicates are removed inside LookupReferenceFilter on each pass
                // rather than by ResourceInfoCollection.RemoveDuplicated.
                if (!this.Required)
                {
                    // The ID -1 row stands for "not set". The filter always keeps it, and
                    // selecting it stores an empty string.
                    resourceInfoCollection.Insert(0, new ResourceInfo() { ID = -1, Name = TextResources.NotSetValue });
                }
                
                // FindTarget also subscribes to the target's PropertyChanged. It runs on every
                // load completion, so calling CreateView again adds another handler.
                this.TargetControl = FindTarget();

                System.Windows.Data.PagedCollectionView pagedCollectionView = new System.Windows.Data.PagedCollectionView(resourceInfoCollection);
                // The predicate runs for each item when the view is created and again on every
                // Refresh.
                pagedCollectionView.Filter = new Predicate<object>(this.LookupReferenceFilter);
                this.lookupComboBox.ItemsSource = pagedCollectionView;
            }
            else
            {
                if (RemoveDuplicated)
                {
                    ResourceInfoCollection.RemoveDuplicated(resourceInfoCollection);
                }

                if (!this.Required)
                {
                    resourceInfoCollection.Insert(0, new ResourceInfo() { ID = -1, Name = TextResources.NotSetValue });
                }

                this.lookupComboBox.ItemsSource = resourceInfoCollection;
            }
            try
            {
                ResourceInfo value;
                // When FieldValue parses, the parsed ResourceInfo is assigned as SelectedItem.
                // Otherwise the first row is chosen, which is the "not set" row when the field is
                // not required. Any exception from either assignment is swallowed, and the
                // selection is left as it was.
                if (ResourceInfo.TryParse(this.FieldValue as string, out value))
                {
                    this.lookupComboBox.SelectedItem = value;
                }
                else
                {
                    this.lookupComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Searches the UserControl descendants of the nearest StackPanel ancestor. The first
        /// IPropertyControl whose FieldName equals CurrentListTriggerColumn wins, and it is
        /// subscribed to only if it implements INotifyPropertyChanged. Returns null when nothing
        /// matches.
        /// </summary>
        private IPropertyControl FindTarget()
        {
            DependencyObject parent = LayoutHelper.FindParentObject<StackPanel>(this);
            List<UserControl> list = new List<UserControl>();
            LayoutHelper.FindChildrenObjects<UserControl>(parent, ref list, false, true);

            foreach (UserControl item in list)
            {
                IPropertyControl filterableControl = item as IPropertyControl;
                if (filterableControl != null)
                {
                    if (filterableControl.FieldName == this.CurrentListTriggerColumn)
                    {
                        INotifyPropertyChanged npc = filterableControl as INotifyPropertyChanged;
                        if (npc != null)
                        {
                            npc.PropertyChanged += new PropertyChangedEventHandler(this.TargetControl_FieldValueChanged);
                        }
                        return filterableControl;
                    }
                }
            }
            return null;
        }

        private void TargetControl_FieldValueChanged(object sender, PropertyChangedEventArgs e)
        {
            // The duplicate tracking must be emptied before Refresh, otherwise names accepted
            // under the previous target value would stay hidden.
            this.valueList.Clear();
            ((System.Windows.Data.PagedCollectionView)this.lookupComboBox.ItemsSource).Refresh();
            try
            {
                // Selecting the first row raises SelectionChanged, which resets this control's
                // FieldValue and passes the change on to controls that depend on this one.
                this.lookupComboBox.SelectedIndex = 0;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Rules in order: the "not set" row, a missing target, or an item with no Tag always pass.
        /// A target with a null value hides all tagged items. Otherwise an item passes when any
        /// value in its Tag equals any value in the target's FieldValue, ignoring case under the
        /// current culture. For example, a Tag of "Build" with a target value of "build" passes.
        /// </summary>
        private bool LookupReferenceFilter(object obj)
        {
            ResourceInfo resource = (ResourceInfo)obj;
            if (resource.ID == -1 || TargetControl == null || resource.Tag==null)
            {
                return true;
            }
            if (TargetControl.FieldValue == null)
            {
                return false;
            }
            // With RemoveDuplicated set, only the first matching item with a given Name passes in
            // a pass, and later ones are hidden. The ContainsKey check here keeps the Add below
            // from meeting an existing key.
            if (RemoveDuplicated && this.valueList.ContainsKey(resource.Name))
            {
                return false;
            }
            var filterValues = ParseFilterValue((string)resource.Tag);
            var dataValues = ParseFilterValue(TargetControl.FieldValue.ToString());
            foreach (var dataValue in dataValues)
            {
                foreach (var filterValue in filterValues)
                {
                    if (string.Equals(dataValue, filterValue, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (RemoveDuplicated)
                        {
                            this.valueList.Add(resource.Name, null);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Null or empty input gives an empty array, so nothing can match. Input containing ";#" is
        /// split into item names by ResourceInfoCollection.Parse. Any other input is treated as a
        /// single value.
        /// </summary>
        private static string[] ParseFilterValue(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return new string[] { };
            }
            string[] values = null;
            if (source.Contains(";#"))
            {
                var list = new List<string>();
                foreach (var item in ResourceInfoCollection.Parse(source))
                {
                    list.Add(item.Name);
                }
                values = list.ToArray();
            }
            else
            {
                values = new string[] { source };
            }
            return values;
        }

        private void LookupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when a selection change leaves nothing selected.
            var resource = (ResourceInfo)lookupComboBox.SelectedValue;
            // An empty selection and the "not set" row both store an empty string rather than
            // null, so LookupReferenceFilter in dependent controls hides their tagged items only
            // when the value is null.
            if (resource == null || resource.ID == -1)
            {
                this.FieldValue = string.Empty;
            }
            else
            {
                this.FieldValue = resource.SharePointValue;
            }
            // Raised on every selection change, even when the stored value is unchanged, so
            // dependent lookups refresh each time.
            this.OnPropertyChanged("FieldValue");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Only shows the required-field warning; deciding when a value is missing is left to the
        /// caller.
        /// </summary>
        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
