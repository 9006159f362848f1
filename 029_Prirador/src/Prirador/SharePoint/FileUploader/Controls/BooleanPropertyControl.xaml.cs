using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader.Controls
{
    /// <summary>
    /// Provides visual representation of boolean property in property set
    /// </summary>
    public partial class BooleanPropertyControl : UserControl, IPropertyControl
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public BooleanPropertyControl()
        {
            InitializeComponent();
        }

        #endregion // Constructors

        #region Interface IPropertyControl

        /// <summary>
        /// Gets or sets name of the property
        /// </summary>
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

        /// <summary>
        /// Gets or sets description of the property
        /// </summary>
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

        /// <summary>
        /// Content type names 
        /// </summary>
        public string[] ContentTypes { get; set; }

        /// <summary>
        /// Gets or sets value of the property
        /// </summary>
        public object FieldValue
        {
            get
            {
                // The value is handed out as the string "1" or "0", not as a bool. A null
                // (indeterminate) check state counts as "0".
                return this.fieldValue.IsChecked == true ? "1" : "0";
            }
            set
            {
                // Only the string "1" checks the box. The cast throws if the value is not a
                // string.
                if ("1" == (string)value)
                    this.fieldValue.IsChecked = true;
                else
                    this.fieldValue.IsChecked = false;
            }
        }

        /// <summary>
        /// Indicates that this property is required for upload by user
        /// </summary>
        public bool Required
        {
            get
            {
                // The required flag is not stored separately. The bold font weight of the name
                // label is what records it, so changing the styling elsewhere changes this value.
                return this.fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
                {
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shows warning if field has no value
        /// </summary>
        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides warning about lack of value in the field of required field
        /// </summary>
        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion // Interface IPropertyControl
    }
}
