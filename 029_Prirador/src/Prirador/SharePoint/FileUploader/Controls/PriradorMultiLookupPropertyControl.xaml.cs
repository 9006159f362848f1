/*
 * Lets the user pick several lookup values by moving items between a source list of available
 * items (srcLookupValues over _outerLookupValues) and a destination list of chosen items
 * (destLookupValues over _innerLookupValues). The connection and filter properties must be set
 * before CreateView is called. CreateView passes them to ClientListHelper with GetLookupList as
 * the callback, which builds both sorted views. Every move writes the chosen collection's string
 * form to FieldValue and raises PropertyChanged. The source view is filtered by PredicateTest,
 * which can depend on the value of a sibling control, and duplicationFilterTable is cleared before
 * each explicit refresh so duplicate detection starts over.
 */
namespace Prirador.SharePoint.FileUploader.Controls {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using ListBox_DoubleClick.Evlatia;
    
    
    public partial class PriradorMultiLookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged {
        
        public string FieldDescription{ 
			get { 
				return descriptionField.Text; 
			} 
			set { 
				descriptionField.Text = value; 
			} 
		}

		/// <summary>
		/// Holds the names PredicateTest has already accepted in the current filtering pass, used
		/// only when RemoveDuplicated is true; if it is not cleared before a refresh, every name
		/// shown earlier would be rejected as a duplicate.
		/// </summary>
		private Dictionary<string, Object> duplicationFilterTable = new Dictionary<string, Object>();

		public PriradorMultiLookupPropertyControl() {
            this.InitializeComponent();
			
			this.btnSelect.Click += btnSelect_Click;
			this.btnUnselect.Click += btnUnselect_Click;
			filterTextBox.TextChanged += new TextChangedEventHandler(filterTextBox_TextChanged);
		}

		/// <summary>
		/// Refilters the source list on each keystroke, with the duplicate table emptied first.
		/// </summary>
		void filterTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			duplicationFilterTable.Clear();
			((PagedCollectionView)srcLookupValues.ItemsSource).Refresh();
		}

		/// <summary>
		/// Loaded handler that attaches GraphicsUtils double-click detection to the sender, routing
		/// double-clicks to SelectListItemDoubleClickHandler.
		/// </summary>
		protected void SelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.DoubleClickHandler selectListItemHandler = new GraphicsUtils.DoubleClickHandler(this.SelectListItemDoubleClickHandler);
			GraphicsUtils graphics = new GraphicsUtils();
			graphics.AttachDoubleClick(sender, selectListItemHandler);
		}

		/// <summary>
		/// Moves the single selected source item to the chosen list; does nothing if nothing is
		/// selected.
		/// </summary>
		private void SelectListItemDoubleClickHandler(object sender, MouseButtonEventArgs args)
		{
			if (srcLookupValues.SelectedItem != null) {
				ResourceInfo item = (ResourceInfo)srcLookupValues.SelectedItem;
				_outerLookupValues.Remove(item);
				_innerLookupValues.Add(item);
				// The chosen collection's string form becomes the field value, and the
				// notification lets listening controls refilter.
				FieldValue = _innerLookupValues.ToString();
				NotifyPropertyChanged("FieldValue");
			}
		}

		protected void UnSelectDummyRectForDoubleClick_Loaded(object sender, RoutedEventArgs e)
		{
			GraphicsUtils.DoubleClickHandler unSelectListItemHandler = new GraphicsUtils.DoubleClickHandler(this.UnSelectListItemDoubleClickHandler);
			GraphicsUtils graphics = new GraphicsUtils();
			graphics.AttachDoubleClick(sender, unSelectListItemHandler);
		}

		/// <summary>
		/// Reverse of the select handler; the source view is refreshed because the returned item
		/// has to pass PredicateTest again to be shown.
		/// </summary>
		private void UnSelectListItemDoubleClickHandler(object sender, MouseButtonEventArgs args)
		{
			if (destLookupValues.SelectedItem != null) {
				ResourceInfo item = (ResourceInfo)destLookupValues.SelectedItem;
				_innerLookupValues.Remove(item);
				_outerLookupValues.Add(item);
				duplicationFilterTable.Clear();
				((PagedCollectionView)srcLookupValues.ItemsSource).Refresh();
				FieldValue = _innerLookupValues.ToString();
				NotifyPropertyChanged("FieldValue");
			}
		}

		//设置字段的名称   
		public string FieldName {
			get { return fielName.Text; }
			set { fielName.Text = value; }
		}

		//设置字段应用的 Content Types   
		public string[] ContentTypes {
			get;
			set;
		}

		//设置或获取字段值   
		public object FieldValue {
			get;
			set;
		}

		//设置或获取字段是否必填字段   
		public bool Required {
			// Required is read back from the label's font weight, so it only reflects what the
			// setter applied to fielName.
			get {
				return fielName.FontWeight == FontWeights.Bold;
			}
			set {
				if (value) {
					this.fielName.FontWeight = FontWeights.Bold;
					this.fielReuquiredSign.Visibility = Visibility.Visible;
				} else {
					this.fielName.FontWeight = FontWeights.Normal;
					this.fielReuquiredSign.Visibility = Visibility.Collapsed;
				}
			}
		}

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
		/// Items still available for selection; replaced by each GetLookupList call and shown
		/// through the filtered source view.
		/// </summary>
		private ResourceInfoCollection _outerLookupValues {
			get;
			set;
		}
		/// <summary>
		/// Items chosen so far; their ToString result is what FieldValue holds.
		/// </summary>
		private ResourceInfoCollection _innerLookupValues {
			get;
			set;
		}
		public string FilterType {
			get;
			set;
		}

		//列表名称， 或者标题   
		public string FilterListView {
			get;
			set;
		}

		public string FilterCaml {
			get;
			set;
		}

		public bool EnableRelationship {
			get;
			set;
		}

		public string SourceListFilterColumn {
			get;
			set;
		}

		public string CurrentListTriggerColumn {
			get;
			set;
		}

		//目标列表值改变时，更新此控件的值   
		private IPropertyControl _sourceListControl {
			get;
			set;
		}

		//初始化列表数据   
		public void CreateView() {
			ClientListHelper.RetieveLookupList provider = new ClientListHelper.RetieveLookupList() {
				SiteUrl = this.SiteUrl,
				ListId = this.ListId,
				WebId = this.WebId,
				ShowField = this.ShowField
			};

			if (this.FilterType == "ListView") {
				provider.FilterListView = this.FilterListView;
			} else if (this.FilterType == "Advanced") {
				provider.FilterCaml = this.FilterCaml;
			}

			if (this.EnableRelationship) {
				provider.SourceListFilterColumn = this.SourceListFilterColumn;
			}

			// GetLookupList is passed as the callback that receives the loaded collection.
			ClientListHelper.GetLookupListCompleted(provider, GetLookupList);
		}

		/// <summary>
		/// Swaps the loading text for the grid. A string FieldValue is parsed into the chosen
		/// items, and matching entries are removed from the available items so no value sits in
		/// both lists. Otherwise the chosen list starts empty.
		/// </summary>
		void GetLookupList(object sender, ClientListHelper.GetLookupListEventArgs e) {
			ResourceInfoCollection items = e.Collection;
			this.loadingText.Visibility = Visibility.Collapsed;
			this.lookupGrid.Visibility = Visibility.Visible;

			_outerLookupValues = items;
			string value = this.FieldValue as string;
			if (value != null) {
				_innerLookupValues = ResourceInfoCollection.Parse(value);
				foreach (ResourceInfo item in _innerLookupValues) {
					items.Remove(item);
				}
			} else {
				_innerLookupValues = new ResourceInfoCollection();
			}

			if (this.EnableRelationship) {
				// The dependent control is looked up before the views are bound, so PredicateTest
				// can use it on the first filtering pass.
				this._sourceListControl = this.GetDependentControl();
			}

			#region bind data
			PagedCollectionView srcView = new PagedCollectionView(_outerLookupValues);
			// The filter is set and the duplicate table emptied before the view is handed to the
			// list box.
			srcView.Filter = this.PredicateTest;
			duplicationFilterTable.Clear();
			srcView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
			srcLookupValues.ItemsSource = srcView;

			PagedCollectionView dstView = new PagedCollectionView(_innerLookupValues);
			dstView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
			destLookupValues.ItemsSource = dstView;
			#endregion
		}

		/// <summary>
		/// Searches the UserControls under the nearest parent StackPanel for the first
		/// IPropertyControl whose FieldName equals CurrentListTriggerColumn. If that control also
		/// raises change notifications, this method subscribes to them. Returns null when no such
		/// control is found.
		/// </summary>
		private IPropertyControl GetDependentControl() {
			StackPanel parentCtrl = VisualTreeHelpers.FindParentElement<StackPanel>(this);
			List<UserControl> list = new List<UserControl>();
			VisualTreeHelpers.CollectDescendants(parentCtrl, ref list, false, true);
			foreach (UserControl ctrl in list) {
				IPropertyControl propCtrl = ctrl as IPropertyControl;
				if (propCtrl != null && propCtrl.FieldName == this.CurrentListTriggerColumn) {
					INotifyPropertyChanged baseObj = propCtrl as INotifyPropertyChanged;
					if (baseObj != null) {
						baseObj.PropertyChanged += new PropertyChangedEventHandler(this.SourceValueChanged);
					}
					return propCtrl;
				}
			}
			return null;
		}

		/// <summary>
		/// Any property change on the trigger control refilters the available items against its new
		/// value.
		/// </summary>
		void SourceValueChanged(object sender, PropertyChangedEventArgs e) {
			//清空内存缓存，以便重新过滤过滤条件   
			duplicationFilterTable.Clear();

			((PagedCollectionView)srcLookupValues.ItemsSource).Refresh();
		}

		/// <summary>
		/// Checks run in order: rows with ID -1 are always shown; names not containing the filter
		/// text are hidden, ignoring case; duplicate names are hidden. Without a relationship, the
		/// item is accepted. With one, an item with a Tag is shown only if one of its Tag values
		/// equals one of the trigger control's values, ignoring case. Items without a Tag, or with
		/// no trigger control, pass.
		/// </summary>
		private bool PredicateTest(object item) {
			ResourceInfo res = (ResourceInfo)item;

			//空白行，不用过滤   
			if (res.ID == -1) {
				return true;
			}

			//user inputs some words for filtering
			if (!String.IsNullOrEmpty(filterTextBox.Text)
				&& res.Name.IndexOf(filterTextBox.Text, StringComparison.CurrentCultureIgnoreCase) == -1) {
				return false;
			}

			//removed duplicated
			if (this.RemoveDuplicated
				&& duplicationFilterTable.ContainsKey(res.Name)) {
				return false;
			}

			//不需要联动过滤, 直接返回    
			if (!this.EnableRelationship) {
				if (this.RemoveDuplicated) {
					duplicationFilterTable.Add(res.Name, null);
				}
				return true;
			}

			//如果Lookup控件存在   
			if (this._sourceListControl != null &&
					res.Tag != null) {
				// While the trigger control has no value, every tagged item is hidden.
				if (this._sourceListControl.FieldValue == null) {
					return false;
				}

				String[] selectedValues = ConvertLookUpToStringArray((String)res.Tag);
				String[] checkedValues = ConvertLookUpToStringArray(this._sourceListControl.FieldValue.ToString());

				foreach (String checkedValue in checkedValues) {
					foreach (String selectedValue in selectedValues) {
						if (String.Equals(checkedValue, selectedValue, StringComparison.CurrentCultureIgnoreCase)) {
							//add item when filter it successfully   
							if (this.RemoveDuplicated) {
								duplicationFilterTable.Add(res.Name, null);
							}
							return true;
						}
					}
				}
				return false;
			} else {
				return true;
			}
		}

		/// <summary>
		/// A null or empty input gives an empty array, so it can match nothing. Input containing
		/// ";#" is parsed as a lookup collection and the item names are returned. Any other input
		/// is one value: "Tower" becomes {"Tower"}.
		/// </summary>
		private static string[] ConvertLookUpToStringArray(string str) {
			if (String.IsNullOrEmpty(str)) {
				return new string[0];
			}

			//SharePoint中Lookup支持的格式"3;#Tower Asset;#1;#Tower;#6;#Tower";   
			string[] values = null;
			if (str.Contains(";#")) {
				List<String> innerValues = new List<string>();
				foreach (ResourceInfo item in ResourceInfoCollection.Parse(str)) {
					innerValues.Add(item.Name);
				}
				values = innerValues.ToArray();
			} else {
				values = new string[] { str };
			}

			return values;
		}

		//remove from the left list control to the right list control   
		private void btnSelect_Click(object sender, RoutedEventArgs e) {
			// Walks from the end so that items dropping out of SelectedItems as they leave the
			// source list do not shift the indexes still to be read.
			for (int i = srcLookupValues.SelectedItems.Count - 1; i >= 0; i--) {
				ResourceInfo item = (ResourceInfo)srcLookupValues.SelectedItems[i];
				_outerLookupValues.Remove(item);
				_innerLookupValues.Add(item);
			}

			FieldValue = _innerLookupValues.ToString();
			NotifyPropertyChanged("FieldValue");
		}

		private void btnUnselect_Click(object sender, RoutedEventArgs e) {
			for (int i = destLookupValues.SelectedItems.Count - 1; i >= 0; i--) {
				ResourceInfo item = (ResourceInfo)destLookupValues.SelectedItems[i];
				_innerLookupValues.Remove(item);
				_outerLookupValues.Add(item);
			}

			// Returned items must pass the filter again, so the duplicate table is emptied before
			// refreshing.
			duplicationFilterTable.Clear();
			((PagedCollectionView)srcLookupValues.ItemsSource).Refresh();

			FieldValue = _innerLookupValues.ToString();
			NotifyPropertyChanged("FieldValue");
		}

		#region Implementation INotifyPropertyChanged
		//实现“属性改变”通知   
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the event only when a handler is attached.
		/// </summary>
		private void NotifyPropertyChanged(string info) {
			if (this.PropertyChanged != null) {
				this.PropertyChanged(this, new PropertyChangedEventArgs(info) );
			}
		}
		#endregion

		/// <summary>
		/// When true, the source list shows each Name at most once per filtering pass.
		/// </summary>
		public bool RemoveDuplicated{ get; set; }

		public void ShowWarning() {
			this.requiredFieldWarning.Visibility = Visibility.Visible;
		}

		public void HideWarning() {
			this.requiredFieldWarning.Visibility = Visibility.Collapsed;
		}
    }
}
