/*
 * Checkbox editor for a yes/no field that reports its state through IPropertyControl as the
 * strings "1" and "0". The required marker is shown through the label's font weight and a sign
 * element, and the caller decides when to show or hide the warning.
 */
using System.Windows.Controls;
using System.Windows;
namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class BooleanPropertyControl : UserControl, IPropertyControl
    {
        public BooleanPropertyControl()
        {
            InitializeComponent();
        }

        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }

        public string[] ContentTypes { get; set; }

        public object FieldValue
        {
            get
            {
                // Only an explicit true yields "1"; unchecked and indeterminate (null) both yield
                // "0".
                if (fieldValue.IsChecked == true)
                {
                    if (fieldValue.IsChecked.Value)
                    {
                        return "1";
                    }
                }
                return "0";
            }
            set
            {
                // Only the exact string "1" checks the box, and null unchecks it; a non-string
                // value makes the cast throw.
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

        public bool Required
        {
            // The bold label is the only storage for Required, so changing its font weight
            // elsewhere changes what this getter reports.
            get { return fielName.FontWeight.Equals(FontWeights.Bold); }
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

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
