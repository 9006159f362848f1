/*
 * Edits a rating field for a form, holding the value as an integer in an inner control and showing
 * it with a label, a required marker and a warning. Values come in as any object whose string form
 * is an integer. They go out as the inner control's value converted to a string. The required
 * state is kept only as the label's bold font weight.
 */
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Browser;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class RaitingPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		private string[] contentTypes;

		public RaitingPropertyControl()
		{
			InitializeComponent();
		}

		#region Implementation of IPropertyControl

		public string FieldName
		{
			get { return this.fielName.Text; }
			set { this.fielName.Text = value; }
		}

		public string[] ContentTypes
		{
			get { return this.contentTypes; }
			set { this.contentTypes = value; }
		}

		public object FieldValue
		{
			get
			{
				return fieldValue.Value.ToString();
			}
			set 
			{
				// Null, or text that int.TryParse rejects such as 4.5 or an empty string, is
				// stored as 0 rather than leaving the previous rating in place.
				if (value != null)
				{
					int intValue;

					if (int.TryParse(value.ToString(), out intValue))
					{
						fieldValue.Value = intValue;
					}
					else
					{
						fieldValue.Value = 0;
					}
				}
				else
				{
						fieldValue.Value = 0;
				}
			}
		}

		/// <summary>
		/// Required is derived from the font weight, so changing the label's weight elsewhere also
		/// changes what this getter reports.
		/// </summary>
		public bool Required
		{
			get { return this.fielName.FontWeight == System.Windows.FontWeights.Bold;}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Bold;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Normal;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		#endregion

		#region INotifyPropertyChanged region

		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Implementation of IPropertyControl

		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
		}

		#endregion
	}
}
