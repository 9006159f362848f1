/*
 * Edits a multi-value lookup field with two lists: available items on one side and chosen items on
 * the other. CreateView requests the lookup items through ResourceInfoLoader, and
 * GetResourcesInfoCompleted splits them into two collections, taking every item named in the
 * current FieldValue out of the available list. The buttons and double-clicks then move items
 * between the collections, re-sort both, store the chosen collection's SharePoint value in
 * FieldValue and raise PropertyChanged. The move handlers rely on both collections, which exist
 * only after the load callback has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ListBox_DoubleClick.Evlatia;
using Prirador.SharePoint.GanttView.Service;
using Prirador.WebPartLib;
using System.Xml.Linq;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class MultiLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public MultiLookupPropertyControl()
        {
            InitializeComponent();
            btnSelect.Click += BtnSelectClick;
            btnUnselect.Click += BtnUnselectClick;
        }
        #region "Events"

        /// <summary>
        /// Attaches double-click detection through GraphicsUtils to the element that raised Loaded;
        /// a double-click there moves the source list's selected item into the chosen list.
        /// </summary>
        protected void SelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.DoubleClickHandler DoubleClickHandlerSrc = new GraphicsUtils.DoubleClickHandler(DblClickHandlerSrcList);
            GraphicsUtils graphicsUtil = new GraphicsUtils();
            graphicsUtil.AttachDoubleClick(sender, DoubleClickHandlerSrc);
        }
        private void DblClickHandlerSrcList(object sender, MouseButtonEventArgs e)
        {
            // Only the single SelectedItem is moved, and with nothing selected the double-click
            // does nothing.
            if (srcLookupValues.SelectedItem != null)
            {
                var temp = (ResourceInfo)srcLookupValues.SelectedItem;
                allLookupValues.Remove(temp);
                selectedLookupValues.Add(temp);
                ResortListValues();
                FieldValue = selectedLookupValues.ToSharePointValue();
                OnPropertyChanged("FieldValue");
            }
        }
        /// <summary>
        /// Works like the source side, but a double-click moves the chosen list's selected item
        /// back to the available list.
        /// </summary>
        protected void UnSelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
        {
            GraphicsUtils.DoubleClickHandler DoubleClickHandlerDestList = new GraphicsUtils.DoubleClickHandler(DblClickHandlerDestList);
            GraphicsUtils graphicsUtil = new GraphicsUtils();
            graphicsUtil.AttachDoubleClick(sender, DoubleClickHandlerDestList);
        }
        private void DblClickHandlerDestList(object sender, MouseButtonEventArgs e)
        {
            if (destLookupValues.SelectedItem != null)
            {
                var temp = (ResourceInfo)destLookupValues.SelectedItem;
                selectedLookupValues.Remove(temp);
                allLookupValues.Add(temp);
                ResortListValues();
                FieldValue = selectedLookupValues.ToSharePointValue();
                OnPropertyChanged("FieldValue");
            }
        }
        #endregion
        #region Implement IPropertyControl
        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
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
        public string SiteUrl { get; set; }
        /// <summary>
        /// Holds the items the user can still choose and is bound to srcLookupValues; it is null
        /// until GetResourcesInfoCompleted runs.
        /// </summary>
        private ResourceInfoCollection allLookupValues { get; set; }
        /// <summary>
        /// Holds the chosen items and is bound to destLookupValues; its SharePoint value becomes
        /// FieldValue.
        /// </summary>
        private ResourceInfoCollection selectedLookupValues { get; set; }
        public void CreateView()
        {
            var param = new ResourceKey()
            {
                KeyPartOne = this.SiteUrl,
                KeyPartTwo = this.WebId,
                KeyPartThree = this.ListId,
                KeyPartFour = this.ShowField
            };
            ResourceInfoLoader.Subscribe(param, GetResourcesInfoCompleted);
        }
        private void GetResourcesInfoCompleted(object sender, LoadCompletedEventArgs e)
        {
            var rl = e.Resources;
            loadingText.Visibility = Visibility.Collapsed;
            lookupGrid.Visibility = Visibility.Visible;
            // rl and allLookupValues are the same collection, so the removals below take the
            // chosen items out of the available list.
            allLookupValues = rl;
            //Load FieldValue
            var stringValue = FieldValue as string;
            // A missing or non-string FieldValue starts with nothing chosen.
            if (stringValue != null)
            {
                selectedLookupValues = ResourceInfoCollection.Parse(stringValue);
                foreach (var item in selectedLookupValues)
                {
                    rl.Remove(item);
                }
            }
            else
            {
                selectedLookupValues = new ResourceInfoCollection();
            }
            ResortListValues();
            // Both collections are sorted before binding, so each list first appears in order.
            this.destLookupValues.ItemsSource = selectedLookupValues;
            this.srcLookupValues.ItemsSource = allLookupValues;
        }
        private void ResortListValues()
        {
            // Both lists are re-sorted after each move, so neither depends on the order in which
            // items were added.
            allLookupValues.Sort();
            selectedLookupValues.Sort();
        }
        private void BtnUnselectClick(object sender, RoutedEventArgs e)
        {
            // Walks SelectedItems from the end so the index stays valid if the selection shrinks
            // as items leave the bound collection; every selected item is moved, not just one.
            for (var i = destLookupValues.SelectedItems.Count - 1; i >= 0; i--)
            {
                var temp = (ResourceInfo)destLookupValues.SelectedItems[i];
                selectedLookupValues.Remove(temp);
                allLookupValues.Add(temp);
            }
            // Re-sorting after the loop puts the items moved back into their place in the
            // available list.
            ResortListValues();
            // FieldValue is rebuilt from the whole chosen collection, so it reflects every move
            // made so far.
            FieldValue = selectedLookupValues.ToSharePointValue();
            OnPropertyChanged("FieldValue");
        }
        private void BtnSelectClick(object sender, RoutedEventArgs e)
        {
            // Counts down as in BtnUnselectClick and moves every selected available item into the
            // chosen collection.
            for (var i = srcLookupValues.SelectedItems.Count - 1; i >= 0; i--)
            {
                var temp = (ResourceInfo)srcLookupValues.SelectedItems[i];
                allLookupValues.Remove(temp);
                selectedLookupValues.Add(temp);
            }
            ResortListValues();
            FieldValue = selectedLookupValues.ToSharePointValue();
            OnPropertyChanged("FieldValue");
        }
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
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
