/*
 * Shows a field label with a drop-down of string choices and reports the picked value through
 * FieldValue and ValueChanged. Callers set Choices, FieldValue and Required first, then call
 * CreateView; later selections update FieldValue before the event fires.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Controls
{
	/// <summary>
	/// Property control that lets the user pick the field value from a list of choices.
	/// </summary>
	public partial class ContentTypePropertyControl : UserControl, IPropertyControl
	{
		public event EventHandler<EventArgs> ValueChanged;

		public ContentTypePropertyControl() {
			InitializeComponent();
		}

		public string[] Choices {
			get;
			set;
		}

		public string FieldName {
			get { return fielName.Text; }
			set { fielName.Text = value; }
		}

		public string[] ContentTypes {
			get;
			set;
		}

		public object FieldValue {
			get;
			set;
		}

		/// <summary>
		/// Required has no backing field; it is read back from the label's font weight, which the
		/// setter changes together with the required sign's visibility.
		/// </summary>
		public bool Required {
			get {
				return fielName.FontWeight == FontWeights.Bold;
			}
			set {
				if (value) {
					fielName.FontWeight = FontWeights.Bold;
					fielReuquiredSign.Visibility = Visibility.Visible;
				} else {
					fielName.FontWeight = FontWeights.Normal;
					fielReuquiredSign.Visibility = Visibility.Collapsed;
				}
			}
		}

		public void CreateView() {
			valueStackPanel.Children.Clear();
			ComboBox combo = new ComboBox();
			combo.ItemsSource = Choices;

			// The stored value is applied before the handler is attached, so building the view
			// neither rewrites FieldValue nor raises ValueChanged; calling CreateView again clears
			// the panel and replaces the combo box.
			combo.SelectedValue = FieldValue;
			combo.SelectionChanged += new SelectionChangedEventHandler(OnSelectionChanged);
			valueStackPanel.Children.Add(combo);
		}
		
		void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			FieldValue = ((ComboBox)sender).SelectedValue;
			if (ValueChanged != null) {
				ValueChanged(this, EventArgs.Empty);
			}
		}

		public void ShowWarning() {
			requiredFieldWarning.Visibility = Visibility.Visible;
		}

		public void HideWarning() {
			requiredFieldWarning.Visibility = Visibility.Collapsed;
		}
	}
}
