/*
 * Edits a multi-line text field. FieldValue reads and writes the text of the fieldValue text box
 * directly, with no separate stored copy. Every text change, typed or set in code, raises
 * PropertyChanged for FieldValue. Name, description and required state are shown on labels in the
 * same way as in the other property controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Prirador.SharePoint.FileUploader.Controls {
    public partial class NotePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged {
        #region IPropertyControl

        private string[] contentTypes;

        public string FieldDescription {
            get {
                return this.descriptionField.Text;
            }
            set {
                this.descriptionField.Text = value;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public NotePropertyControl() {
            InitializeComponent();

            // Text changes are the only source of change notifications, so setting FieldValue in
            // code notifies listeners as well.
            fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);
        }

        private void fieldValue_TextChanged(object sender, TextChangedEventArgs e) {
            RaisePropertyChanged("FieldValue");
        }


        public string FieldName {
            get {
                return this.fielName.Text;
            }
            set {
                this.fielName.Text = value;
            }
        }

        public string[] ContentTypes {
            get {
                return this.contentTypes;
            }
            set {
                this.contentTypes = value;
            }
        }

        /// <summary>
        /// Returns the live text box content, so reading it always reflects what the user has typed
        /// so far.
        /// </summary>
        public object FieldValue {
            get {
                return this.fieldValue.Text;
            }
            set {
                // The cast accepts a string or null. Any other type throws InvalidCastException.
                this.fieldValue.Text = (string)value;
            }
        }

        /// <summary>
        /// True exactly when the name label is bold. Setting it also shows or collapses the
        /// required sign.
        /// </summary>
        public bool Required {
            get {
                return
                    this.fielName.FontWeight == FontWeights.Bold;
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
        /// <summary>
        /// Checks for subscribers first, because invoking an event with no handlers would throw.
        /// </summary>
        private void RaisePropertyChanged(string strName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(strName));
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
