/*
 * Edits a number mask field: a start number, a format text, an auto-increment flag, an editable
 * flag with a box width, and a text color. Turning on auto-increment hides and clears the number,
 * the editable box and the width box. Turning on editable shows the width box. LoadProperties
 * fills the properties, and OnLoad copies them into the controls when IsNew is set. GetMaskValue
 * reads everything back into a Number descriptor; with auto-increment on, it forces Number 0 and
 * Editable false.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Web.UI.WebControls;

    public class FieldNumberEditor : FieldEditorBase
    {
        private string _textColor = "#000000";
        private string _format = string.Empty;
        private bool _editable = false;
        private bool _autoIncrement = false;
        private int _textBoxWidth;
        private int _number;

        protected TextBox tbxNumber;
        protected Label lblLeadNull;
        protected TextBox tbxLeadNull;
        protected CheckBox cbAutoIncrement;
        protected CheckBox cbEditable;
        protected Label lblTextBoxWidth;
        protected TextBox tbxTextBoxWidth;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;

        public int TextBoxWidth { get { return _textBoxWidth; } set { _textBoxWidth = value; } }
        public string TextColor { get { return _textColor; } set { _textColor = value; } }
        public string Format { get { return _format; } set { _format = value; } }
        public bool Editable { get { return _editable; } set { _editable = value; } }
        public bool AutoIncrement { get { return _autoIncrement; } set { _autoIncrement = value; } }
        public int Number { get { return _number; } set { _number = value; } }

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                TextColor = fieldMask.TextColor;
                Editable = fieldMask.Editable;
                Format = fieldMask.Format;
                AutoIncrement = fieldMask.AutoIncrement;
                TextBoxWidth = fieldMask.TextBoxWidth;
                Number = fieldMask.Number;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            this.cbEditable.CheckedChanged += checkBoxEditable_CheckedChanged;
            this.cbAutoIncrement.CheckedChanged += checkBoxAutoIncrement_CheckedChanged;
        }

        private void checkBoxAutoIncrement_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            // Checking auto-increment also unchecks editable and empties the width, so turning
            // auto-increment off again shows an unchecked editable box.
            this.cbEditable.Visible = !checkBox.Checked;
            this.tbxNumber.Visible = !checkBox.Checked;
            this.tbxTextBoxWidth.Visible = !checkBox.Checked;
            if (checkBox.Checked)
            {
                this.cbEditable.Checked = false;
                this.tbxTextBoxWidth.Text = string.Empty;
            }

            // With auto-increment on, cbEditable was just set to false, so this hides the width
            // label as well.
            this.EditableCheckChanged(cbEditable.Checked);

            // A hidden number box is emptied so that an old number does not linger.
            if (!tbxNumber.Visible)
            {
                tbxNumber.Text = string.Empty;
            }
        }

        private void checkBoxEditable_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            this.EditableCheckChanged(checkBox.Checked);
            // Unchecking clears the width text, so checking again starts with an empty width.
            if (!checkBox.Checked)
            {
                this.tbxTextBoxWidth.Text = string.Empty;
            }
        }

        private void EditableCheckChanged(bool isChecked)
        {
            this.tbxTextBoxWidth.Visible = isChecked;
            this.lblTextBoxWidth.Visible = isChecked;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (base.IsNew)
            {
                tbxTextColor.Text = TextColor;
                tbxLeadNull.Text = Format;
                cbAutoIncrement.Checked = AutoIncrement;

                cbEditable.Checked = Editable;
                // Visibility follows the Checked value just assigned, because assigning Checked in
                // code raises no change event.
                cbEditable.Visible = !cbAutoIncrement.Checked;
                tbxNumber.Visible = !cbAutoIncrement.Checked;
                if (tbxNumber.Visible)
                {
                    tbxNumber.Text = Number.ToString();
                }

                // The width controls are adjusted only while the editable box is shown; with
                // auto-increment on, they keep their current visibility.
                if (cbEditable.Visible)
                {
                    this.EditableCheckChanged(cbEditable.Checked);
                    if (cbEditable.Checked)
                    {
                        tbxTextBoxWidth.Text = TextBoxWidth.ToString();
                    }
                }
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            var maskDescriptor = new MaskDescriptor(FieldEditorTypeEnum.Number);

            maskDescriptor.TextColor = tbxTextColor.Text;
            maskDescriptor.Format = tbxLeadNull.Text;
            maskDescriptor.AutoIncrement = cbAutoIncrement.Checked;
            // These defaults cover the auto-increment case; TextBoxWidth is not set on that path.
            maskDescriptor.Editable = false;
            maskDescriptor.Number = 0;            

            if (!cbAutoIncrement.Checked)
            {
                int number;
                // A blank or non-numeric number becomes 0, and "007" parses to 7.
                int.TryParse(tbxNumber.Text, out number);
                maskDescriptor.Number = number;
                maskDescriptor.Editable = cbEditable.Checked;

                if (cbEditable.Checked)
                {
                    int tbWidth;
                    // With editable checked, "80" gives width 80 and a blank box gives 0.
                    int.TryParse(tbxTextBoxWidth.Text, out tbWidth);
                    maskDescriptor.TextBoxWidth = tbWidth;
                }
                else
                {
                    maskDescriptor.TextBoxWidth = 0;
                }
            }

            return maskDescriptor;
        }
    }
}
