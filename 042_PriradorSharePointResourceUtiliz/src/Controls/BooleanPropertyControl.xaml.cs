/*
 * A checkbox editor for one boolean field. It exchanges its value as the strings "1" and "0", and
 * it marks a required field with a bold label and a visible sign.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class BooleanPropertyControl : UserControl, IPropertyControl
    {
        public BooleanPropertyControl()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        #region IPropertyControl Members

        /// <summary>
        /// The name is kept only in the label's text, with no separate field.
        /// </summary>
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

        /// <summary>
        /// It is only stored and returned; nothing in this control reads it.
        /// </summary>
        private string[] _ContentTypes;
        public string[] ContentTypes
        {
            get
            {
                return _ContentTypes;
            }
            set
            {
                _ContentTypes = value;
            }
        }




        /// <summary>
        /// Checked returns "1". Unchecked or indeterminate (IsChecked null) returns "0".
        /// </summary>
        public object FieldValue
        {
            get
            {
                if (fieldValue.IsChecked != null && true == fieldValue.IsChecked.Value)
                {
                    return "1";
                }
                else
                {
                    return "0";
                }
            }
            set
            {
                // The cast throws for any non-string value. A null value casts to null, is not
                // equal to "1", and so clears the checkbox.
                if ("1" == (string)value)
                {
                    fieldValue.IsChecked = true;
                }
                else
                {
                    fieldValue.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The label's font weight is the only stored state: the getter returns true only while the
        /// label is bold.
        /// </summary>
        public bool Required
        {
            get
            {
                return fielName.FontWeight == FontWeights.Bold;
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

        /// <summary>
        /// These methods only toggle the warning element; neither one checks the current value.
        /// </summary>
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
