/*
 * A labelled text input for a property form. The label shows FieldName, Required makes the label
 * bold and shows a required sign, and each edit raises PropertyChanged for FieldValue. FieldValue
 * returns the text cut to MaxLength when MaxLength is positive.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
	public partial class TextPropertyControl : UserControl, IPropertyControl, System.ComponentModel.INotifyPropertyChanged
	{
		public TextPropertyControl()
		{
			InitializeComponent();
			// Each keystroke-level text change notifies listeners that FieldValue changed.
			fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);
		}

		void fieldValue_TextChanged(object sender, TextChangedEventArgs e)
		{
			OnPropertyChanged("FieldValue");
		}

		public string FieldName
		{
			get { return fielName.Text; }
			set { fielName.Text = value; }
		}

		private string[] _contentTypes;
		public string[] ContentTypes
		{
			get { return _contentTypes; }
			set { _contentTypes = value; }
		}

		public object FieldValue
		{
			get
			{
				string fieldVal = fieldValue.Text;
				// Only the returned value is shortened, and the text box keeps the full text; with
				// MaxLength 5, "abcdefg" is returned as "abcde". A MaxLength of zero or less means
				// no limit.
				if (MaxLength > 0 && !String.IsNullOrEmpty(fieldVal) && fieldVal.Length > MaxLength)
				{
					fieldVal = fieldVal.Substring(0, MaxLength);
				}
				return fieldVal;
			}
			// Null clears the box; a value that is not a string makes the cast throw.
			set { fieldValue.Text = (string)value; }
		}

		public bool Required
		{
			// The required state is read back from the label's font weight, which the setter keeps
			// in step with the sign's visibility.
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

		#region INotifyPropertyChanged Members

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion


		public void ShowWarning()
		{
			requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;	    
		}

		int _maxLength = 0;
		public int MaxLength
		{
			get { return _maxLength; }
			set { _maxLength = value; }
		}

	}
}
