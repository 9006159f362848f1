/*
 * Lets the user pick one item from a lookup list that ClientListHelper loads asynchronously.
 * CreateView sends SiteUrl, WebId, ListId and ShowField and names ListCompleted as the callback.
 * That callback swaps the loading text for the combo box, fills it and selects the item parsed
 * from FieldValue. FieldValue is only a stored value: the combo box reads it once in
 * ListCompleted, and each later selection writes the chosen item's SharePointValue back and raises
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace Prirador.SharePoint.FileUploader.Controls
{
	public partial class LookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		#region Events
		public new event PropertyChangedEventHandler PropertyChanged;
		#endregion
		#region Properties
		public string FieldDescription
		{
			get
			{
				return this.descriptionField.Text;
			}
			set
			{
				this.descriptionField.Text = value;
			}
		}
		#endregion
		#region Constructor

		public LookupPropertyControl()
		{
			InitializeComponent();
			this.lookupComboBox.SelectionChanged += new SelectionChangedEventHandler(lookupComboBox_SelectionChanged);
			this.loadingText.Text = FileUploader.Resources.Loading;
		}
		#endregion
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
		private string[] _contentTypes;
		public string[] ContentTypes
		{
			get { return this._contentTypes; }
			set
			{
				this._contentTypes = value;
			}
		}

		/// <summary>
		/// Gets the current value of the field. In this case the value is always a string 
		/// </summary>
		/// <returns>A string</returns>
		public object FieldValue
		{
			get
			{
				return _fieldValue;
			}
			set
			{
				_fieldValue = value;
			}
		}

		private object _fieldValue;
		public bool Required
		{
			get
			{
				return fielName.FontWeight == FontWeights.Bold;
			}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = FontWeights.Bold;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.fielName.FontWeight = FontWeights.Normal;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		private string _listId;
		public string ListId
		{
			get { return this._listId; }
			set { this._listId = value; }
		}

		private string _fieldId;
		public string WebId
		{
			get { return this._fieldId; }
			set { this._fieldId = value; }
		}

		private string _showField;
		public string ShowField
		{
			get { return this._showField; }
			set { this._showField = value; }
		}

		private string _siteUrl;
		public string SiteUrl
		{
			get { return this._siteUrl; }
			set { this._siteUrl = value; }
		}

		public void CreateView()
		{
			// FieldValue and Required should be set before this call, because the callback reads
			// both when the list arrives.
			var delegateParams = new ClientListHelper.RetieveLookupList
			{
				SiteUrl = this.SiteUrl,
				WebId = this.WebId,
				ListId = this.ListId,
				ShowField = this.ShowField
			};
			ClientListHelper.GetLookupListCompleted(delegateParams, ListCompleted);
		}

		private void ListCompleted(object sender, ClientListHelper.GetLookupListEventArgs e)
		{
			this.loadingText.Visibility = Visibility.Collapsed;
			this.lookupComboBox.Visibility = Visibility.Visible;
			ResourceInfoCollection items = e.Collection;
			// An optional field gets a placeholder with ID -1 at index 0; SelectionChanged maps
			// that ID to an empty value.
			if (!Required)
			{
				items.Insert(0, new ResourceInfo() { ID = -1, Name = FileUploader.Resources.ComboBoxNotSet });
			}
			this.lookupComboBox.ItemsSource = items;
			// Any exception while selecting is dropped, which leaves the list loaded with no
			// selection.
			try
			{
				ResourceInfo currentValue;
				// A non-string FieldValue reaches TryParse as null through the as cast.
				if (ResourceInfo.TryParse(this.FieldValue as string, out currentValue))
				{
					this.lookupComboBox.SelectedItem = currentValue;
				}
				else if(!Required)
				{
					// Choosing index 0 fires SelectionChanged on the placeholder, which sets
					// FieldValue to an empty string and raises PropertyChanged.
					this.lookupComboBox.SelectedIndex = 0;
				}
			}
			catch (Exception)
			{ }

		}
		void lookupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A cleared selection gives null here, e.g. while ItemsSource is replaced; the value
			// is kept, and ListCompleted selects it again.
			ResourceInfo selectedItem = (ResourceInfo)this.lookupComboBox.SelectedValue;
			if (selectedItem == null)
			{
				return;
			}
			// ID -1 is the placeholder inserted by ListCompleted; any other item stores its
			// SharePointValue.
			if (selectedItem.ID == -1)
			{
				this.FieldValue = string.Empty;
			}
			else
			{
				this.FieldValue = selectedItem.SharePointValue;
			}
			OnPropertyChanged("FieldValue");
		}
		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
		}
	}
}
