/*
 * Edits a multi-choice field as a column of check boxes, one per non-blank entry of Choices, plus
 * an optional fill-in box for free text. The value is one string in which each checked entry is
 * wrapped by the ";#" separator, such as ";#A;#B;#". CreateView builds the boxes from Choices and
 * the current FieldValue, so Choices, FillInChoice and FieldValue must be set before it runs. Each
 * click or fill-in edit rebuilds the whole string from the boxes and raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.FileUploader.Controls
{
	public partial class MultiChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		#region Events
		public new event PropertyChangedEventHandler PropertyChanged;

		public const string MultiSeparator = @";#";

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

		public MultiChoicePropertyControl()
		{
			InitializeComponent();
		}

		private string[] _choices;
		public string[] Choices
		{
			get { return this._choices; }
			set { this._choices = value; }
		}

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

		public void CreateView()
		{
			// Clearing first lets CreateView run again without duplicating boxes. Choices must not
			// be null, or the loop throws.
			this.valueStackPanel.Children.Clear();
			string[] currentData = GetCurrentData();

			foreach (string choice in this.Choices)
			{
				if (!string.IsNullOrWhiteSpace(choice))
				{
					CheckBox chk = new CheckBox();
					chk.Content = choice;
					// Matching is exact and case-sensitive, using the default string comparison on
					// the split array.
					if (currentData.Contains(choice))
					{
						chk.IsChecked = true;
					}
					chk.Click += new RoutedEventHandler(chk_Click);
					this.valueStackPanel.Children.Add(chk);
				}
			}
			if (FillInChoice)
			{
				CheckBox chk = new CheckBox();
				// UpdateValue treats any checked box whose Content is not a string as this fill-in
				// box and reads its first TextBox.
				chk.Style = (Style)Resources["FillInChoiceContent"];
				this.valueStackPanel.Children.Add(chk);
			}
		}

		/// <summary>
		/// Wires the fill-in box when its TextBox loads, and the TextBox must sit inside a
		/// CheckBox. Entries that match no choice are leftovers: with Choices A and B, the value
		/// ";#A;#Custom;#" leaves "Custom", which checks the box and fills the text. Only the first
		/// leftover is shown.
		/// </summary>
		protected void FillInCustomValue_Loaded(object sender, RoutedEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			CheckBox chk = tb.FindParentElement<CheckBox>();
			List<string> curretData = new List<string>(GetCurrentData());
			foreach (string choice in this.Choices)
			{
				if (curretData.Contains(choice))
				{
					curretData.Remove(choice);
				}
			}
			if (curretData.Count > 0)
			{
				chk.IsChecked = true;
				tb.Text = curretData[0];
			}
			chk.Click += new RoutedEventHandler(chk_Click);
			tb.TextChanged += new TextChangedEventHandler(tb_TextChanged);
			tb.Focus();
		}

		void tb_TextChanged(object sender, TextChangedEventArgs e)
		{
			UpdateValue();
		}

		private string[] GetCurrentData()
		{
			string[] currentData;
			if (this.FieldValue is string)
			{
				// RemoveEmptyEntries drops the empty pieces from the leading and trailing
				// separators, so ";#A;#B;#" splits to A and B.
				currentData = ((string)this.FieldValue).Split(new string[] { MultiSeparator }, StringSplitOptions.RemoveEmptyEntries);
			}
			else
			{
				currentData = new string[0];
			}
			return currentData;
		}

		void chk_Click(object sender, RoutedEventArgs e)
		{
			UpdateValue();
		}
		private void UpdateValue()
		{
			List<string> currentData = new List<string>();
			// The foreach casts every child to CheckBox, which holds because CreateView adds
			// nothing else. Boxes are read in panel order, so choices come in Choices order and
			// the fill-in text comes last. A null IsChecked counts as unchecked.
			foreach (CheckBox chk in this.valueStackPanel.Children)
			{
				if (chk.IsChecked.HasValue && chk.IsChecked.Value)
				{
					if (chk.Content is string)
					{
						string strChoice = (string)chk.Content;
						currentData.Add(strChoice);
					}
					else
					{
						TextBox txt = VisualTreeHelpers.FindFirstDescendant<TextBox>(chk, false);
						currentData.Add(txt.Text);
					}
				}
			}
			DoUpdateValue(currentData.ToArray());
		}

		private void DoUpdateValue(string[] value)
		{
			// For example, A and B join to "A;#B" and become ";#A;#B;#". With nothing checked, the
			// value is an empty string, not a bare separator.
			string strValue = string.Join(MultiSeparator, value);
			if (strValue.Length > 0)
			{
				strValue = MultiSeparator + strValue + MultiSeparator;
			}
			FieldValue = strValue;
			OnPropertyChanged("FieldValue");
		}
		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private bool _fillInChoice;
		public bool FillInChoice
		{
			get { return this._fillInChoice; }
			set { this._fillInChoice = value; }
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
