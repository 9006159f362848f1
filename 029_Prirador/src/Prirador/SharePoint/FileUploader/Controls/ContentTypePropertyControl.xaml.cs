/*
 * Shows a content-type picker: CreateView puts Choices into a single combo box preselected to
 * FieldValue, and each selection change stores the new value in FieldValue and raises
 * ValueChanged. The name, description, required marker and warning setters only change text,
 * weight or visibility on the named XAML elements.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class ContentTypePropertyControl : UserControl, IPropertyControl
    {
        public event EventHandler<EventArgs> ValueChanged;
        public ContentTypePropertyControl()
        {
            InitializeComponent();
        }
        #region IPropertyControl Members

        public string[] Choices { get; set; }

        public string FieldName
        {
            get
            {
                return fielName.Text;
            }
            set
            {
                fielName.Text = value;
            }
        }

        public string FieldDescription
        {
            get
            {
                return descriptionField.Text;
            }
            set
            {
                descriptionField.Text = value;
            }
        }

        public string[] ContentTypes { get; set; }

        public object FieldValue { get; set; }

        public bool Required
        {
            get
            {
                // Required is read back from the bold weight that the setter applies, because no
                // separate field stores it.
                return (fielName.FontWeight == FontWeights.Bold);
            }
            set
            {
                if (value == true)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        public void CreateView()
        {
            // Clearing first means a repeated CreateView call replaces the combo box instead of
            // adding a second one.
            valueStackPanel.Children.Clear();
            ComboBox comboBox = new ComboBox();
            comboBox.ItemsSource = Choices;
            // The selection is assigned before the handler is attached, so building the view does
            // not raise ValueChanged.
            comboBox.SelectedValue = FieldValue;
            comboBox.SelectionChanged += new SelectionChangedEventHandler(comboBox_SelectionChanged);
            valueStackPanel.Children.Add(comboBox);
        }

        void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldValue = ((ComboBox)sender).SelectedValue;
            // ValueChanged fires after FieldValue has been updated, so handlers that read
            // FieldValue see the new selection.
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
        }
        public void HideWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
        }
        #endregion
    }
}
