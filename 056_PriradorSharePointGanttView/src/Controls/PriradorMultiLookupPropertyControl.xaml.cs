/*
 * Lets the user pick several lookup values by moving items between an available list,
 * srcLookupValues, and a selected list, destLookupValues, and keeps FieldValue as the SharePoint
 * text form of the selected collection. CreateView builds a ResourceKey from the list settings and
 * subscribes to ResourceInfoLoader, and the callback fills both lists. The available list is a
 * sorted PagedCollectionView filtered by CompareRelationship, which applies the text filter, name
 * de-duplication and, when EnableRelationship is set, a match against another property control's
 * value. Every move rewrites FieldValue and raises PropertyChanged so that dependent controls can
 * refilter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.SharePoint.Client;
using ListBox_DoubleClick.Evlatia;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Browser;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class PriradorMultiLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the names that CompareRelationship has accepted during the current pass over the
        /// available list, and is used only when RemoveDuplicated is set, so that a later item with
        /// the same Name is hidden. The filter adds to it as a side effect, so callers clear it
        /// right before each Refresh; stale names would hide items that should show.
        /// </summary>
        private Dictionary<string, object> existsLookupData = new Dictionary<string, object>();

        public PriradorMultiLookupPropertyControl()
        {
            this.InitializeComponent();

            // Both buttons move every selected item at once, while the double-click handlers below
            // move only the single SelectedItem.
            this.btnSelect.Click += new RoutedEventHandler(btnSelect_Click);
            this.btnUnselect.Click += new RoutedEventHandler(btnUnselect_Click);

            this.filterTextBox.TextChanged += new TextChangedEventHandler(filterTextBox_TextChanged);
        }

        void filterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke reruns CompareRelationship over all available items, and the name
            // record is cleared first so that de-duplication starts fresh.
            existsLookupData.Clear();
            (this.srcLookupValues.ItemsSource as PagedCollectionView).Refresh();
        }

        protected void SelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
        {
            // Wired to the Loaded event of the element behind the available list, and
            // GraphicsUtils attaches the double-click delegate to that sender.
            GraphicsUtils.DoubleClickHandler myDelegate = new GraphicsUtils.DoubleClickHandler(SelectDummyRectForDoubleClick_DoubleClick);
            GraphicsUtils gu = new GraphicsUtils();
            gu.AttachDoubleClick(sender, myDelegate);

        }

        void SelectDummyRectForDoubleClick_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no item is selected, and only SelectedItem moves, even if several
            // items are selected.
            if (srcLookupValues.SelectedItem != null)
            {
                ResourceInfo selectedItem = (ResourceInfo)srcLookupValues.SelectedItem;

                this.srcLookupData.Remove(selectedItem);
                this.destLookupData.Add(selectedItem);

                // Rewrites FieldValue from the whole selected collection, then notifies listeners,
                // such as any control whose CheckRequired subscribed to this one as its trigger.
                this.FieldValue = this.destLookupData.ToSharePointValue();
                OnPropertyChanged("FieldValue");
            }
        }

        protected void UnSelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.DoubleClickHandler myDelegate = new GraphicsUtils.DoubleClickHandler(UnSelectDummyRectForDoubleClick_DoubleClick);
            GraphicsUtils gu = new GraphicsUtils();
            gu.AttachDoubleClick(sender, myDelegate);
        }

        void UnSelectDummyRectForDoubleClick_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (destLookupValues.SelectedItem != null)
            {
                ResourceInfo selectedItem = (ResourceInfo)destLookupValues.SelectedItem;
                this.destLookupData.Remove(selectedItem);
                this.srcLookupData.Add(selectedItem);
                // Clearing and refreshing sends the returned item through CompareRelationship, so
                // it reappears only if it passes the current text filter and trigger match.
                existsLookupData.Clear();
                (this.srcLookupValues.ItemsSource as PagedCollectionView).Refresh();

                this.FieldValue = this.destLookupData.ToSharePointValue();
                OnPropertyChanged("FieldValue");
            }
        }


        #region IPropertyControl Members

        public string FieldName
        {
            // Backed directly by the fielName text block, so the label shown is the name that
            // CheckRequired compares with CurrentListTriggerColumn.
            get { return fielName.Text; }
            set { this.fielName.Text = value; }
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
        public bool Required
        {
            // Required state is held in the label's font weight, with bold meaning required, so
            // the getter reads it back from there rather than from a field.
            get { return this.fielName.FontWeight == FontWeights.Bold; }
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

        public string WebId
        {
            get;
            set;
        }

        public string ListId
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

        /// <summary>
        /// Available items, set in the load callback to the same collection the loader returned and
        /// wrapped by the filtered view bound to srcLookupValues.
        /// </summary>
        private ResourceInfoCollection srcLookupData
        {
            get;
            set;
        }

        /// <summary>
        /// Selected items, parsed from FieldValue on load, or empty when FieldValue is not a
        /// string.
        /// </summary>
        private ResourceInfoCollection destLookupData
        {
            get;
            set;
        }

        /// <summary>
        /// Only "ListView" and "Advanced" affect CreateView, and any other value adds neither
        /// filter part to the query key.
        /// </summary>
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
        /// Set by CheckRequired when EnableRelationship is on. If it is still null,
        /// CompareRelationship lets through every item that passes the text and duplicate checks.
        /// </summary>
        private IPropertyControl CurrentListTriggerControl
        {
            get;
            set;
        }

        public void CreateView()
        {
            // Parts five to seven are filled only for the matching filter settings, so the key
            // differs for a list-view filter, a CAML filter or a relationship column.
            ResourceKey queryParams = new ResourceKey
            {
                KeyPartOne = this.SiteUrl,
                KeyPartTwo = this.WebId,
                KeyPartThree = this.ListId,
                KeyPartFour = this.ShowField
            };

            if (this.FilterType == "ListView")
            {
                queryParams.KeyPartFive = this.FilterListView;
            }
            else if (this.FilterType == "Advanced")
            {
                queryParams.KeyPartSix = this.FilterCaml;
            }

            if (EnableRelationship)
            {
                queryParams.KeyPartSeven = SourceListFilterColumn;
            }

            // The lambda runs when loading completes, so CreateView returns before either list has
            // data, and the loading text stays visible until then.
            ResourceInfoLoader.Subscribe(queryParams, (object sender, LoadCompletedEventArgs e) =>
            {
                ResourceInfoCollection LookupData = e.Resources;
                this.loadingText.Visibility = Visibility.Collapsed;
                this.lookupGrid.Visibility = Visibility.Visible;

                this.srcLookupData = LookupData;
                string fieldValueString = this.FieldValue as string;
                // A saved string value is parsed into the selected list, and each of its items is
                // removed from LookupData, which is the same object as srcLookupData, so a saved
                // item is not offered twice. The removal depends on ResourceInfo equality matching
                // the loaded items.
                if (fieldValueString != null)
                {
                    this.destLookupData = ResourceInfoCollection.Parse(fieldValueString);
                    foreach (ResourceInfo item in this.destLookupData)
                    {
                        LookupData.Remove(item);
                    }
                }
                else
                {
                    this.destLookupData = new ResourceInfoCollection();
                }

                if (EnableRelationship)
                {
                    // Looked up after loading, and the found control is subscribed, so its later
                    // changes refilter this list.
                    CurrentListTriggerControl = CheckRequired();
                }

                var viewLayout = new PagedCollectionView(this.srcLookupData);
                viewLayout.Filter = new Predicate<object>(CompareRelationship);
                // Cleared so that names recorded during any earlier filter pass do not hide items
                // when this new view is populated.
                existsLookupData.Clear();
                viewLayout.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                this.srcLookupValues.ItemsSource = viewLayout;

                var destLayout = new PagedCollectionView(this.destLookupData);
                destLayout.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                this.destLookupValues.ItemsSource = destLayout;
            });
        }

        private IPropertyControl CheckRequired()
        {
            // Searches the UserControls under the nearest ancestor StackPanel for the first
            // IPropertyControl whose FieldName equals CurrentListTriggerColumn, and returns null
            // if none matches. A match that also implements INotifyPropertyChanged gets a handler
            // that refilters this list.
            StackPanel parent = VisualTreeHelpers.FindParentOfType<StackPanel>(this);
            List<UserControl> control = new List<UserControl>();
            VisualTreeHelpers.CollectDescendants(parent, ref control, false, true);

            foreach (UserControl item in control)
            {
                IPropertyControl tmpControl = item as IPropertyControl;
                if (tmpControl != null && tmpControl.FieldName == CurrentListTriggerColumn)
                {
                    INotifyPropertyChanged notifyControl = tmpControl as INotifyPropertyChanged;
                    if (notifyControl != null)
                    {
                        notifyControl.PropertyChanged += new PropertyChangedEventHandler(PriradorOdataLookupPropertyControl_PropertyChanged);
                    }
                    return tmpControl;
                }
            }

            return null;
        }

        private void PriradorOdataLookupPropertyControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change raised by the trigger control, not only FieldValue, clears the
            // name record and reruns the filter.
            existsLookupData.Clear();
            (this.srcLookupValues.ItemsSource as PagedCollectionView).Refresh();
        }

        private bool CompareRelationship(object item)
        {
            // Filter predicate run for each item on every Refresh. It checks, in order, the
            // default item, the text filter, the duplicate name and the relationship, and records
            // a Name only when it accepts the item through the no-relationship branch or a value
            // match.
            ResourceInfo tmpItem = (ResourceInfo)item;

            //if the item is default value,must show
            if (tmpItem.ID == -1)
            {
                return true;
            }

            //if filter control don't contain current items value and filter value is not null or empty,filter current item
            if (!string.IsNullOrEmpty(filterTextBox.Text)
                && tmpItem.Name.IndexOf(filterTextBox.Text, StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                return false;
            }

            if (this.RemoveDuplicated && existsLookupData.ContainsKey(tmpItem.Name))
            {
                return false;
            }

            if (!EnableRelationship)
            {
                if (this.RemoveDuplicated)
                {
                    existsLookupData.Add(tmpItem.Name, null);
                }
                return true;
            }

            // Items with no trigger control or no Tag are shown, but their Name is not recorded,
            // so later items with the same Name are not treated as duplicates.
            if (CurrentListTriggerControl == null || tmpItem.Tag == null)
            {
                return true;
            }

            // A trigger control with no value hides every tagged item.
            if (CurrentListTriggerControl.FieldValue == null)
            {
                return false;
            }

            //get items stored value,it may be a single one,or may be a multi value data
            //(eg.no value:"",single value:"XXX",multi value:ID;#XXX;#ID;#XXX)
            string[] fieldValue1 = GetCompareValue((string)tmpItem.Tag);

            //get current control's value who configured current lookup's trigger
            string[] fieldValue2 = GetCompareValue(CurrentListTriggerControl.FieldValue.ToString());

            // Shows the item if any trigger value equals any of its Tag values, ignoring case. For
            // example, Tag "Beta" and trigger "beta" give ["Beta"] and ["beta"], which match. An
            // empty string on either side gives an empty array, so nothing matches and the item is
            // hidden.
            foreach (var item1 in fieldValue2)
            {
                foreach (var item2 in fieldValue1)
                {
                    if (string.Equals(item1, item2, StringComparison.CurrentCultureIgnoreCase))
                    {
                        //record display items,in order to remove duplicated field value in same time
                        if (this.RemoveDuplicated)
                        {
                            existsLookupData.Add(tmpItem.Name, null);
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        private static string[] GetCompareValue(string value)
        {
            // Splits a stored lookup value into comparable names. A value containing ";#" is
            // parsed as a ResourceInfoCollection and each entry's Name is taken; any other value
            // is kept as a single name.
            if (string.IsNullOrEmpty(value))
                return new string[] { };
            string[] result = null;
            if (value.Contains(";#"))
            {
                List<string> tmpValue = new List<string>();
                foreach (var item in ResourceInfoCollection.Parse(value))
                {
                    tmpValue.Add(item.Name);
                }
                result = tmpValue.ToArray();
            }
            else
            {
                result = new string[] { value };
            }

            return result;
        }

        private void btnUnselect_Click(object sender, RoutedEventArgs e)
        {
            // Walks SelectedItems from the end, so that if moved items drop out of the selection,
            // the remaining indexes still point at items not yet visited.
            for (int i = destLookupValues.SelectedItems.Count - 1; i >= 0; i--)
            {
                ResourceInfo selectedItem = (ResourceInfo)destLookupValues.SelectedItems[i];
                this.destLookupData.Remove(selectedItem);
                this.srcLookupData.Add(selectedItem);
            }

            // Refiltering checks the returned items against the text filter, the duplicate rule
            // and the trigger value before they show again.
            existsLookupData.Clear();
            (this.srcLookupValues.ItemsSource as PagedCollectionView).Refresh();

            this.FieldValue = this.destLookupData.ToSharePointValue();
            OnPropertyChanged("FieldValue");
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Same backward walk as in btnUnselect_Click, here moving items from the available
            // list to the selected one.
            for (int i = srcLookupValues.SelectedItems.Count - 1; i >= 0; i--)
            {
                ResourceInfo selectedItem = (ResourceInfo)srcLookupValues.SelectedItems[i];
                this.srcLookupData.Remove(selectedItem);
                this.destLookupData.Add(selectedItem);
            }

            // No refilter happens here; FieldValue is still rebuilt from the full selected
            // collection and announced.
            this.FieldValue = this.destLookupData.ToSharePointValue();
            OnPropertyChanged("FieldValue");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion





        #region IPropertyControl Members


        /// <summary>
        /// When set, CompareRelationship shows only the first accepted item of each Name during a
        /// pass.
        /// </summary>
        public bool RemoveDuplicated
        {
            get;
            set;
        }

        #endregion

        #region IPropertyControl Members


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
