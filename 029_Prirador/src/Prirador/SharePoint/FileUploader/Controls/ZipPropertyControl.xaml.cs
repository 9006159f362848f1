/*
 * Edits archive unpacking options and exchanges them as an UnzipFieldValue. The enable and disable
 * buttons only switch control visibility through SetControlsVisibility. That visibility is the
 * sole record of whether unpacking is on: the FieldValue getter reads it back from the collapsed
 * enable button. The setter applies a given value, or a default one for anything else, by setting
 * the visibility first and then the check boxes and password. The field is never required and
 * shows no warnings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class ZipPropertyControl : UserControl, IPropertyControl
    {
        public const string FieldNameConst = "11111111-FFFF-425A-9537-58F052FE90E0";

        public string FieldDescription { get; set; }
        public ZipPropertyControl()
        {
            InitializeComponent();
            // Both buttons only call SetControlsVisibility, and FieldValue picks up the change the
            // next time it is read.
            btnEnableUnzip.Click += btnEnableUnzip_Click;
            btnDisableUnzip.Click += btnDisableUnzip_Click;
        }

        void btnDisableUnzip_Click(object sender, RoutedEventArgs e)
        {
            SetControlsVisibility(false);
        }

        void btnEnableUnzip_Click(object sender, RoutedEventArgs e)
        {
            SetControlsVisibility(true);
        }

        public string FieldName { get; set; }
        public object FieldValue
        {
            get
            {
                // A new value is built on each read, and the options and password are read even
                // when their controls are hidden.
                var fieldValue = new UnzipFieldValue()
                {
                    UnzipArchive = this.btnEnableUnzip.Visibility == Visibility.Collapsed,
                    UnzipOverwrite = this.OwerwriteCheckbox.IsChecked.Value,
                    UnzipDeleteArchive = this.DeleteArchiveCheckbox.IsChecked.Value,
                    UnzipKeepDateTime = this.KeepDateCheckbox.IsChecked.Value,
                    Password = this.ArchivePassword.Password
                };

                return fieldValue;
            }
            set
            {
                // Null or an object of another type becomes a default UnzipFieldValue.
                var fieldValue = value as UnzipFieldValue;
                if (fieldValue == null)
                {
                    fieldValue = new UnzipFieldValue();
                }

                SetCurrentFieldValue(fieldValue);
            }
        }

        private void SetCurrentFieldValue(UnzipFieldValue fieldValue)
        {
            var isUnzip = fieldValue.UnzipArchive;
            SetControlsVisibility(isUnzip);
            this.OwerwriteCheckbox.IsChecked = fieldValue.UnzipOverwrite;
            this.DeleteArchiveCheckbox.IsChecked = fieldValue.UnzipDeleteArchive;
            this.KeepDateCheckbox.IsChecked = fieldValue.UnzipKeepDateTime;
            // A null password leaves whatever is already in the password box, so earlier text
            // survives this assignment.
            if (fieldValue.Password != null)
            {
                this.ArchivePassword.Password = fieldValue.Password;
            }
        }
        
        private void SetControlsVisibility(bool unzipMode)
        {
            // true collapses the enable button and shows the disable button, the three option
            // check boxes, tbPassword and ArchivePassword; false does the reverse.
            if (unzipMode)
            {
                // active view
                this.btnEnableUnzip.Visibility = Visibility.Collapsed;

                // paramaeters view
                this.btnDisableUnzip.Visibility = Visibility.Visible;

                this.OwerwriteCheckbox.Visibility = Visibility.Visible;
                this.DeleteArchiveCheckbox.Visibility = Visibility.Visible;
                this.KeepDateCheckbox.Visibility = Visibility.Visible;
                this.tbPassword.Visibility = Visibility.Visible;
                this.ArchivePassword.Visibility = Visibility.Visible;
                
                // button view
                this.btnDisableUnzip.Visibility = Visibility.Visible;
            }
            else
            {
                // active view
                this.btnEnableUnzip.Visibility = Visibility.Visible;
                
                // parameters view
                this.btnDisableUnzip.Visibility = Visibility.Collapsed;
                this.OwerwriteCheckbox.Visibility = Visibility.Collapsed;
                this.DeleteArchiveCheckbox.Visibility = Visibility.Collapsed;
                this.KeepDateCheckbox.Visibility = Visibility.Collapsed;
                this.tbPassword.Visibility = Visibility.Collapsed;
                this.ArchivePassword.Visibility = Visibility.Collapsed;
               
                // button view
                this.btnDisableUnzip.Visibility = Visibility.Collapsed;
            }
        }

        public bool Required
        {
            // Required is fixed at false and its setter ignores the value.
            get { return false; }
            set { }
        }

        public string[] ContentTypes { get; set; }

        public void ShowWarning()
        {
        }

        public void HideWarning()
        {
        }
    }
}
