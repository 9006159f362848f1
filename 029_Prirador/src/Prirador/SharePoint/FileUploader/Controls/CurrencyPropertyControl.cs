/*
 * Shows one currency field as a text box with a label, a description, a required marker and a
 * warning, and exposes them through IPropertyControl. The typed text is the value as is, with no
 * parsing or formatting. Each text edit raises PropertyChanged for FieldValue, so listeners see
 * every keystroke.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.FileUploader.Controls
{
	public partial class CurrencyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		#region Events
		/// <summary>
		/// Declared with new, so listeners must subscribe through this type to get the FieldValue
		/// notices raised by OnPropertyChanged.
		/// </summary>
		public new event PropertyChangedEventHandler PropertyChanged;
		#endregion
		#region Constructor

		public CurrencyPropertyControl()
		{
			InitializeComponent();
			// Hooked after InitializeComponent, because fieldValue exists only once the markup is
			// loaded; assigning FieldValue in code also fires this handler.
			this.fieldValue.TextChanged += fieldValue_TextChanged;
		}

		void fieldValue_TextChanged(object sender, TextChangedEventArgs e)
		{
			OnPropertyChanged("FieldValue");
		}
		#endregion

		#region Properties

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
				string data = (string)this.fieldValue.Text;
				return data;
			}
			set
			{
				// ToString is called on the value, so null cannot be assigned; a number is stored
				// as its ToString text.
				this.fieldValue.Text = value.ToString();
			}
		}

		public bool Required
		{
			get
			{
				// Required has no field of its own: it is read back from the label's font weight,
				// which only the setter below changes.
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

		/// <summary>
		/// Only stored; nothing in this control uses it when reading or writing the text.
		/// </summary>
		private int _currencyLocaleId;
		/// <summary>
		/// Gets or sets the Currency Locale Id
		/// </summary>
		public int CurrencyLocaleId
		{
			get
			{
				return _currencyLocaleId;
			}
			set
			{
				_currencyLocaleId = value;
			}
		}



		#endregion

		#region Protected Methods

		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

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
