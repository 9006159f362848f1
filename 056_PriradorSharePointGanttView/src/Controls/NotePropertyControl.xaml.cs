/*
 * Shows one editable text field for a form: a label, a text box whose text is the field's value, a
 * required marker and a warning. Every change to the text box's text, whether typed or set through
 * FieldValue, raises PropertyChanged for FieldValue, so a listener sees each keystroke. The
 * required state is kept only as the label's font weight. The caller shows and hides the warning
 * through ShowWarning and HideWarning.
 */
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Browser;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class NotePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		private string[] contentTypes;

		public NotePropertyControl()
		{
			InitializeComponent();
			// Hooked after InitializeComponent, because the text box exists only once the XAML has
			// been loaded.
			this.fieldValue.TextChanged += FieldValue_TextChanged;
		}

		void FieldValue_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.NotifyPropertyChanged("FieldValue");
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
			get { return this.fieldValue.Text; }	
			// The value is cast directly, so passing a non-string object throws
			// InvalidCastException.
			set { this.fieldValue.Text = (string)value; }
		}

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
