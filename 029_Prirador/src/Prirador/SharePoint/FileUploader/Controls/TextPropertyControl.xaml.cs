/*
 * Edits a plain text field through a single text box and exposes its content as FieldValue. Each
 * text change raises PropertyChanged for FieldValue, so anything bound to it sees typing as it
 * happens. Required is shown by a bold name and a visible marker, and ShowWarning and HideWarning
 * toggle the warning element.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader.Controls
{
    /// <summary>
    /// Property control for text fields.
    /// </summary>
    public partial class TextPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public TextPropertyControl()
        {
            InitializeComponent();
            // The handler is attached after InitializeComponent, once the named text box exists;
            // text assigned through FieldValue reaches listeners through the same event.
            fieldValue.TextChanged += fieldValue_TextChanged;
        }

        void fieldValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("FieldValue");
        }

        #region IPropertyControl Members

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
            get { return descriptionField.Text; }
            set
            {
                this.descriptionField.Text = value;

            }
        }

        private string[] _contentTypes;

        public string[] ContentTypes
        {
            get
            {
               return _contentTypes;
            }
            set
            {
                _contentTypes = value;
            }
        }

        public object FieldValue
        {
            get
            {
                return fieldValue.Text;
            }
            set
            {
                // The value is cast, not converted, so a non-string object throws
                // InvalidCastException.
                fieldValue.Text = (string) value;
            }
        }

        public bool Required
        {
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
            get
            {
                // Required reads back the bold weight that its setter applies, not a stored flag.
                return fielName.FontWeight == FontWeights.Bold;
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
