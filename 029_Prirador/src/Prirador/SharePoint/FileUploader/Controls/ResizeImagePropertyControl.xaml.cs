/*
 * Edits image resize options and exchanges them as a ResizeImageFieldValue. The getter builds a
 * new value from the radio buttons, text boxes, check box and combo box each time it is read. The
 * setter pushes a value, or a default one when given anything else, back into those controls.
 * FieldName always returns a fixed identifier, and the field is never required and shows no
 * warnings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class ResizeImagePropertyControl : UserControl, IPropertyControl
    {
        /// <summary>
        /// Identifier returned by FieldName; assignments to FieldName are ignored.
        /// </summary>
        public const string FieldNameConst = "11111111-EEEE-425A-9537-CD6E5E00256F";

        public string FieldDescription { get; set; }

        public ResizeImagePropertyControl()
        {
            InitializeComponent();
        }


        public string FieldName
        {
            get
            {
                return FieldNameConst;
            }
            set { }
        }

        public object FieldValue
        {
            get
            {
                ResizeImageFieldValue fieldValue = new ResizeImageFieldValue();

                fieldValue.ResizeEnable = !this.DontResizeRadioButton.IsChecked.Value;
                // The first checked mode button in the order 0, 1, 2 wins. When none is checked,
                // as when the no-resize button is selected, the mode is 0.
                fieldValue.ResizeMode = this.ResizeMode0RadioButton.IsChecked.Value ? 0 : this.ResizeMode1RadioButton.IsChecked.Value ? 1 : this.ResizeMode2RadioButton.IsChecked.Value ? 2 : 0;
                // Empty, non-numeric or out-of-range text keeps the default of the new value, and
                // every box is parsed even when its mode is not selected.
                fieldValue.ResizeMode0NewWidth = ParseOrDefault(this.ResizeMode0_NewWidthTextBox.Text, fieldValue.ResizeMode0NewWidth);
                fieldValue.ResizeMode0NewHeight = ParseOrDefault(this.ResizeMode0_NewHeightTextBox.Text, fieldValue.ResizeMode0NewHeight);
                fieldValue.ResizeMode0SmartCroppingEnable = this.ResizeMode0_SmartCroppingCheckBox.IsChecked.Value;
                fieldValue.ResizeMode1Percent = ParseOrDefault(this.ResizeMode1_PercentageTextBox.Text, fieldValue.ResizeMode1Percent);
                // SelectedIndex is stored as is, so an empty selection gives -1.
                fieldValue.ResizeMode2SideType = this.ResizeMode2_SideTypeComboBox.SelectedIndex;
                fieldValue.ResizeMode2Pixels = ParseOrDefault(this.ResizeMode2_PixelsTextBox.Text, fieldValue.ResizeMode2Pixels);
                
                return fieldValue;
            }
            set
            {
                var fieldValue = value as ResizeImageFieldValue;
                // Null or a value of another type is replaced by a fresh default, so assigning
                // null resets the form.
                if (fieldValue == null)
                {
                    fieldValue = new ResizeImageFieldValue();
                }
                
                this.SetCurrentFieldValue(fieldValue);
            }
        }

        private static int ParseOrDefault(string text, int defaultValue)
        {
            int result;
            // For example "120" yields 120, while "" or "12px" yields defaultValue.
            return Int32.TryParse(text, out result) ? result : defaultValue;
        }

        private void SetCurrentFieldValue(ResizeImageFieldValue fieldValue)
        {
            if (fieldValue.ResizeEnable)
            {
                // The mode buttons are set from ResizeMode, and a mode outside 0 to 2 leaves every
                // resize button unchecked.
                this.DontResizeRadioButton.IsChecked = false;
                this.ResizeMode2RadioButton.IsChecked = fieldValue.ResizeMode == 2;
                this.ResizeMode1RadioButton.IsChecked = fieldValue.ResizeMode == 1;
                this.ResizeMode0RadioButton.IsChecked = fieldValue.ResizeMode == 0;
            }
            else
            {
                // The mode buttons are cleared before the no-resize button is checked.
                this.ResizeMode2RadioButton.IsChecked = false;
                this.ResizeMode1RadioButton.IsChecked = false;
                this.ResizeMode0RadioButton.IsChecked = false;
                this.DontResizeRadioButton.IsChecked = true;
            }
            // Sizes and options are written even when resizing is off, so they reappear if the
            // user turns resizing back on.
            this.ResizeMode0_NewWidthTextBox.Text = fieldValue.ResizeMode0NewWidth.ToString();
            this.ResizeMode0_NewHeightTextBox.Text = fieldValue.ResizeMode0NewHeight.ToString();
            this.ResizeMode0_SmartCroppingCheckBox.IsChecked = fieldValue.ResizeMode0SmartCroppingEnable;
            this.ResizeMode1_PercentageTextBox.Text = fieldValue.ResizeMode1Percent.ToString();
            this.ResizeMode2_SideTypeComboBox.SelectedIndex = fieldValue.ResizeMode2SideType;
            this.ResizeMode2_PixelsTextBox.Text = fieldValue.ResizeMode2Pixels.ToString();
        }

        public bool Required
        {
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
