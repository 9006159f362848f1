/*
 * Shows a two-list picker for a multi-value lookup field. CreateView sends the site, web, list and
 * show-field settings to ClientListHelper. Its callback fills an available collection and a
 * selected collection, taking out of the available one the items parsed from the current
 * FieldValue. Buttons and double-clicks then move items between the two collections, sort both
 * again, store the selected collection's string form in FieldValue and raise PropertyChanged for
 * it. The lookup properties and any starting FieldValue must be set before CreateView, because the
 * callback reads them, and every move handler works on the collections that callback creates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Linq;
using Prirador.SharePoint.FileUploader.Controls;
using ListBox_DoubleClick.Evlatia;

namespace Prirador.SharePoint.FileUploader.Controls {
    public partial class MultiLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged {
        #region IPropertyControl

        private string[] contentTypes;
        /// <summary>
        /// Holds whatever the host assigns before loading. After any move it holds the string form
        /// of selectedItems, which GetLookupListCompleted parses back when the view is built again.
        /// </summary>
        private object fieldValue;

        public string FieldDescription {
            get {
                return this.descriptionField.Text;
            }
            set {
                this.descriptionField.Text = value;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public MultiLookupPropertyControl() {
            InitializeComponent();

            // The buttons move every highlighted item at once, while the double-click handlers
            // below move only the single SelectedItem.
            this.btnSelect.Click += new RoutedEventHandler(btnSelect_Click);
            this.btnUnselect.Click += new RoutedEventHandler(btnUnselect_Click);
        }

        /// <summary>
        /// Runs on the sender's Loaded event and passes the sender to
        /// GraphicsUtils.AttachDoubleClick, so that a double-click on that element moves the
        /// highlighted available item.
        /// </summary>
        protected void SelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e) {
            GraphicsUtils.DoubleClickHandler dblclkhdlr =
            new GraphicsUtils.DoubleClickHandler(SelectDummyRectForDoubleClickHandler);
            GraphicsUtils gu = new GraphicsUtils();
            gu.AttachDoubleClick(sender, dblclkhdlr);
        }

        /// <summary>
        /// Does nothing when no source item is highlighted. The cast assumes each entry of the
        /// source list is a ResourceInfo, which holds because its ItemsSource is availableItems.
        /// </summary>
        private void SelectDummyRectForDoubleClickHandler(object sender, MouseButtonEventArgs e) {
            if (this.srcLookupValues.SelectedItem != null) {
                ResourceInfo ri = (ResourceInfo)this.srcLookupValues.SelectedItem;
                this.availableItems.Remove(ri);
                this.selectedItems.Add(ri);

                SortItems();
                // Serializing the sorted selection and notifying listeners keeps FieldValue in
                // step with the visible lists after every move.
                this.FieldValue = this.selectedItems.ToString();
                RaisePropertyChanged("FieldValue");
            }
        }
        /// <summary>
        /// Same wiring as the select side, but the handler sends the highlighted selected item back
        /// to the available list.
        /// </summary>
        protected void UnSelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e) {
            GraphicsUtils.DoubleClickHandler dblclkhdlr =
            new GraphicsUtils.DoubleClickHandler(UnSelectDummyRectForDoubleClickHandler);
            GraphicsUtils gu = new GraphicsUtils();
            gu.AttachDoubleClick(sender, dblclkhdlr);
        }

        private void UnSelectDummyRectForDoubleClickHandler(object sender, MouseButtonEventArgs e) {
            if (this.destLookupValues.SelectedItem != null) {
                ResourceInfo ri = (ResourceInfo)this.destLookupValues.SelectedItem;
                this.selectedItems.Remove(ri);
                this.availableItems.Add(ri);

                SortItems();
                this.FieldValue = this.selectedItems.ToString();
                RaisePropertyChanged("FieldValue");
            }
        }


        public string FieldName {
            get {
                return this.fielName.Text;
            }
            set {
                this.fielName.Text = value;
            }
        }

        public string[] ContentTypes {
            get {
                return this.contentTypes;
            }
            set {
                this.contentTypes = value;
            }
        }

        public object FieldValue {
            get {
                return this.fieldValue;
            }
            set {
                this.fieldValue = value;
            }
        }

        /// <summary>
        /// Has no backing field: it reports true exactly when the name label is bold, so any other
        /// code that changes that label's FontWeight also changes Required.
        /// </summary>
        public bool Required {
            get {
                return
                    this.fielName.FontWeight == FontWeights.Bold;
            }
            set {
                if (value) {
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }
        #endregion

        #region Lookup Propertys

        public string WebId {
            get;
            set;
        }
        public string ListId {
            get;
            set;
        }
        public string ShowField {
            get;
            set;
        }
        public string SiteUrl {
            get;
            set;
        }

        /// <summary>
        /// Both stay null until GetLookupListCompleted assigns them. availableItems is the very
        /// collection from the load result, minus the parsed selection.
        /// </summary>
        ResourceInfoCollection availableItems;
        ResourceInfoCollection selectedItems;

        #endregion

        #region Lookup Methods

        /// <summary>
        /// Only builds the request and registers the callback. The callback is what hides the
        /// loading text and shows the grid.
        /// </summary>
        public void CreateView() {
            ClientListHelper.RetieveLookupList retList = new ClientListHelper.RetieveLookupList();
            retList.SiteUrl = SiteUrl;
            retList.WebId = WebId;
            retList.ListId = ListId;
            retList.ShowField = ShowField;

            ClientListHelper.GetLookupListCompleted(retList, new EventHandler<ClientListHelper.GetLookupListEventArgs>(GetLookupListCompleted));
        }

        private void GetLookupListCompleted(object sender, ClientListHelper.GetLookupListEventArgs e) {
            ResourceInfoCollection lvl = e.Collection;

            this.loadingText.Visibility = Visibility.Collapsed;
            this.lookupGrid.Visibility = Visibility.Visible;
            this.availableItems = lvl;

            // A null or non-string FieldValue gives an empty selection. A string is parsed, and
            // each parsed item is passed to Remove on the loaded list, so a preselected item is
            // not offered twice as long as Remove matches it.
            var currentItems = this.FieldValue as string;
            if (currentItems != null) {
                this.selectedItems = ResourceInfoCollection.Parse(currentItems);
                foreach (var lvi in this.selectedItems) {
                    lvl.Remove(lvi);
                }
            }
            else {
                this.selectedItems = new ResourceInfoCollection();
            }

            // Sorting happens before binding, so both lists first appear in sorted order.
            SortItems();

            // The handlers later change these same collection objects rather than assigning new
            // ItemsSource values.
            this.destLookupValues.ItemsSource = this.selectedItems;
            this.srcLookupValues.ItemsSource = this.availableItems;
        }

        private void SortItems() {
            this.availableItems.Sort();
            this.selectedItems.Sort();
        }

        private void btnUnselect_Click(object sender, RoutedEventArgs e) {
            // Walks from the last index down. If removing an item from the bound collection also
            // drops it from SelectedItems, the lower indices still to be visited stay valid. For
            // example, with three highlighted items, indices 2, 1 and 0 are read in that order.
            for (int i = this.destLookupValues.SelectedItems.Count - 1; i >= 0; i--) {
                //remove from selectedItem
                ResourceInfo lv = (ResourceInfo)this.destLookupValues.SelectedItems[i];
                this.selectedItems.Remove(lv);
                this.availableItems.Add(lv);
            }

            SortItems();
            this.FieldValue = this.selectedItems.ToString();
            RaisePropertyChanged("FieldValue");
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e) {
            for (int i = this.srcLookupValues.SelectedItems.Count - 1; i >= 0; i--) {
                //remove from availableItem
                ResourceInfo lv = (ResourceInfo)this.srcLookupValues.SelectedItems[i];
                this.availableItems.Remove(lv);
                this.selectedItems.Add(lv);
            }

            SortItems();
            this.FieldValue = this.selectedItems.ToString();
            RaisePropertyChanged("FieldValue");
        }

        /// <summary>
        /// Checks for subscribers first, because invoking an event that has no handlers would
        /// throw.
        /// </summary>
        private void RaisePropertyChanged(string strName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(strName));
            }
        }
        #endregion
        #region IPropertyControl Members


        /// <summary>
        /// Only toggles the warning text. This control does not itself test whether a required
        /// value is empty.
        /// </summary>
        public void ShowWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
