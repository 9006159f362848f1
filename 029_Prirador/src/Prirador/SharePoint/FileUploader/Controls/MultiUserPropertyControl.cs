/*
 * Lets the user pick several people or groups from two lists. CreateView asks ResourceInfoLoader
 * for resources for SiteUrl and SharePointGroup. The callback splits the result into available and
 * selected collections, taking the current selection from a string FieldValue. Buttons and
 * double-clicks move items across, sort both lists again and store the selected collection's
 * string form in FieldValue. This class does not implement INotifyPropertyChanged, so a host sees
 * a new selection only by reading FieldValue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Prirador.SharePoint.FileUploader.Controls;
using System.Windows.Controls.Primitives;
using ListBox_DoubleClick.Evlatia;

namespace Prirador.SharePoint.FileUploader.Controls {
    public partial class MultiUserPropertyControl : UserControl, IPropertyControl {
        #region IPropertyControl

        private string[] contentTypes;
        /// <summary>
        /// Set by the host before CreateView to preselect entries. After each move it is replaced
        /// by the string form of selectedItems.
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

        public MultiUserPropertyControl() {
            InitializeComponent();

            // Button clicks move all highlighted entries, while the double-click handlers move one
            // entry.
            this.btnSelect.Click += new RoutedEventHandler(btnSelect_Click);
            this.btnUnselect.Click += new RoutedEventHandler(btnUnselect_Click);
            
        }

        /// <summary>
        /// Attaches the select double-click handler to whichever element raised Loaded, using
        /// GraphicsUtils.AttachDoubleClick.
        /// </summary>
        protected void SelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e) {
            GraphicsUtils.DoubleClickHandler dblclkhdlr =
            new GraphicsUtils.DoubleClickHandler(SelectDummyRectForDoubleClickHandler);
            GraphicsUtils gu = new GraphicsUtils();
            gu.AttachDoubleClick(sender, dblclkhdlr);
        }

        /// <summary>
        /// Ignores double-clicks when nothing is highlighted in the source list. Otherwise it moves
        /// that one entry and refreshes FieldValue, without raising any change event.
        /// </summary>
        private void SelectDummyRectForDoubleClickHandler(object sender, MouseButtonEventArgs e) {
            if (this.srcLookupValues.SelectedItem != null) {
                ResourceInfo ri = (ResourceInfo)this.srcLookupValues.SelectedItem;
                this.availableItems.Remove(ri);
                this.selectedItems.Add(ri);

                SortItems();
                this.FieldValue = this.selectedItems.ToString();
            }
        }
        /// <summary>
        /// Mirror of the select wiring, used for the list of chosen entries.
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
        /// Derived from the name label's weight rather than stored: bold means required.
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

        /// <summary>
        /// Compared only against "PeopleOnly" in CreateView.
        /// </summary>
        public string UserSelectionMode {
            get;
            set;
        }
        public string SharePointGroup {
            get;
            set;
        }
        public string SiteUrl {
            get;
            set;
        }
       
        /// <summary>
        /// Null until the load callback runs, and every move handler and SortItems depend on them.
        /// </summary>
        ResourceInfoCollection availableItems;
        ResourceInfoCollection selectedItems;

        #endregion

        #region Lookup Methods

        public void CreateView() {
            // The second argument is true unless the mode is exactly "PeopleOnly". "PeopleOnly"
            // gives false, while null, an empty string or any other text gives true.
            ResourceInfoLoader.RequestResources(SiteUrl, UserSelectionMode != "PeopleOnly", SharePointGroup,
                new EventHandler<LoadCompletedEventArgs>(GetLookupListCompleted));
        }

        private void GetLookupListCompleted(object sender, LoadCompletedEventArgs e) {
            ResourceInfoCollection lvl = e.Resources;

            this.loadingText.Visibility = Visibility.Collapsed;
            this.lookupGrid.Visibility = Visibility.Visible;
            this.availableItems = lvl;

            // Non-string or null values start with nothing selected. A string is parsed, and each
            // parsed entry is removed from the loaded list so that it appears only on the selected
            // side.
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

            SortItems();
            // Binds the lists to the same collections that the move handlers change later.
            this.destLookupValues.ItemsSource = this.selectedItems;
            this.srcLookupValues.ItemsSource = this.availableItems;
        }

        private void SortItems() {
            this.availableItems.Sort();
            this.selectedItems.Sort();
        }

        private void btnUnselect_Click(object sender, RoutedEventArgs e) {
            // Iterates from the end so that indices not yet read stay valid if SelectedItems
            // shrinks as entries leave the bound collection.
            for (int i = this.destLookupValues.SelectedItems.Count - 1; i >= 0; i--) {
                //remove from selectedItem
                ResourceInfo lv = (ResourceInfo)this.destLookupValues.SelectedItems[i];
                this.selectedItems.Remove(lv);
                this.availableItems.Add(lv);
            }

            SortItems();
            // FieldValue is rewritten from the sorted selection after every batch move.
            this.FieldValue = this.selectedItems.ToString();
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
        }      
        #endregion
        #region IPropertyControl Members


        /// <summary>
        /// Only changes visibility. Deciding when the warning applies happens outside this class.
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
