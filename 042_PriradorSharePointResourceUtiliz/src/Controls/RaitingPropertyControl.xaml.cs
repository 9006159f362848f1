/*
 * Shows an integer rating field through the fieldValue element and hands its value back as a
 * string. Setting FieldValue parses the given object's text as an int and falls back to 0 when the
 * value is null or not a whole number. Required bolds the name and shows the required sign. The
 * warning methods show or hide the required-field message.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class RaitingPropertyControl : UserControl, IPropertyControl, System.ComponentModel.INotifyPropertyChanged
    {
        public RaitingPropertyControl()
        {
            InitializeComponent();
        }

        #region IPropertyControl Members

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

        public string[] ContentTypes
        {
            get;
            set;
        }

        public object FieldValue
        {
            get
            {
                // The value always comes back as text, whatever type was set; setting the number 5
                // reads back as "5".
                return fieldValue.Value.ToString();
            }
            set
            {
                if (value != null)
                {
                    int val;
                    // The object is parsed through its text. So 7 and "7" both give 7, while "7.5"
                    // and "abc" fail the integer parse and give 0.
                    if (int.TryParse(value.ToString(), out val))
                    {
                        fieldValue.Value = val;
                    }
                    else
                    {
                        fieldValue.Value = 0;
                    }
                }
                else
                {
                    // A null value also becomes 0, so an empty field and unreadable text end up
                    // looking the same.
                    fieldValue.Value = 0;
                }
            }
        }
        #endregion 

        #region INotifyPropertyChanged Members

        public bool Required
        {
            get
            {
                // Required is read back from the font weight, which is its only storage.
                return fielName.FontWeight == FontWeights.Bold;
            }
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

        private void RaisePropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion
        
        #region IPropertyControl Members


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
