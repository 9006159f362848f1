/*
 * A property editor for plain text: a labelled text box whose value is exposed through FieldValue,
 * with PropertyChanged raised for FieldValue on every text change. The value read is capped at
 * MaxLength characters when MaxLength is positive, and Required is shown as a bold label with a
 * visible required sign.
 */
namespace Prirador.SharePoint.GanttView.Controls {
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    public partial class TextPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged {
        private string[] p_contentTypes;
        private int p_maxLength;

        public TextPropertyControl() {
            // Required to initialize variables
            InitializeComponent();
            fieldValue.TextChanged += new TextChangedEventHandler(p_valueChanged);
        }

        private void p_valueChanged(object sender, TextChangedEventArgs e) {
            OnPropertyChanged("FieldValue");
        }

        #region IFeatureProperty Members

        public string FieldName {
            get {
                return fielName.Text;
            }
            set { fielName.Text = value; }
        }

        public string[] ContentTypes {
            get {
                return p_contentTypes;
            }
            set {
                p_contentTypes = value;
            }
        }

        /// <summary>
        /// Truncation happens only when reading; the text box keeps the full text. Example:
        /// MaxLength 5 with text "Gantt chart" returns "Gantt"; a MaxLength of 0 or less returns
        /// the text unchanged. The setter casts to string, so a non-string value throws
        /// InvalidCastException.
        /// </summary>
        public object FieldValue {
            get {
                string returnValue = fieldValue.Text;
                if (MaxLength > 0) {
                    if (!string.IsNullOrEmpty(returnValue)) {
                        if (returnValue.Length > MaxLength) {
                            returnValue = returnValue.Substring(0, MaxLength);
                        }
                    }
                }
                return returnValue;
            }
            set { fieldValue.Text = (string)value; }
        }

        /// <summary>
        /// Required is read back from the label's bold weight rather than stored separately.
        /// </summary>
        public bool Required {
            get {
                return fielName.FontWeight == FontWeights.Bold;
            }
            set {
                if (value) {
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Zero, the default, means no limit; the text box itself is not restricted by this value,
        /// only what FieldValue returns.
        /// </summary>
        public int MaxLength {
            get {
                return this.p_maxLength;
            }
            set {
                this.p_maxLength = value;
            }
        }

        #endregion


        #region IPropertyControl Members

        public void ShowWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
