/*
 * Edits a text mask field: a text value, a text color and, when editable, a pattern, a max length
 * and a box width. OnInit wires the editable check box. OnLoad copies the properties set by
 * LoadProperties into the controls when IsNew is set. GetMaskValue returns a Text descriptor in
 * which the pattern, max length and width are kept only while editable and otherwise become blank
 * or 0.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Web.UI.WebControls;

    public class FieldTextEditor : FieldEditorBase
    {
        /// <summary>
        /// A new editor shows "Text" unless LoadProperties supplies other text.
        /// </summary>
        private string _text = "Text";
        private string _pattern = string.Empty;
        private string _textColor = "#000000";
        private int _maxLength = 0;
        private bool _editable = false;
        private int _textBoxWidth;

        protected TextBox tbxText;
        protected CheckBox cbEditable;
        protected Panel pnlEditable;
        protected Label lblTextBoxWidth;
        protected TextBox tbxTextBoxWidth;
        protected Label lblPattern;
        protected TextBox tbxPattern;
        protected Label lblMaxLength;
        protected TextBox tbxMaxLength;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;

        public int TextBoxWidth { get { return _textBoxWidth; } set { _textBoxWidth = value; } }
        public string Text { get { return _text; } set { _text = value; } }
        public string Pattern { get { return _pattern; } set { _pattern = value; } }
        public string TextColor { get { return _textColor; } set { _textColor = value; } }
        public int MaxLength { get { return _maxLength; } set { _maxLength = value; } }
        public bool Editable { get { return _editable; } set { _editable = value; } }

        protected override void OnInit(EventArgs e)
        {
            // The base call raises Init for any handlers attached to this control before the check
            // box is wired.
            base.OnInit(e);
            this.cbEditable.CheckedChanged += checkBoxEditable_CheckedChanged;
        }

        protected override void OnLoad(EventArgs e)
        {
            if(base.IsNew)
            {
                tbxText.Text = Text;
                tbxPattern.Text = Pattern;
                tbxTextColor.Text = TextColor;
                tbxMaxLength.Text = MaxLength.ToString();
                cbEditable.Checked = Editable;
                // Called directly because setting Checked in code raises no change event.
                this.EditableCheckChanged(cbEditable.Checked);
                if (cbEditable.Checked)
                {
                    tbxTextBoxWidth.Text = TextBoxWidth.ToString();
                }
            }            
        }

        private void checkBoxEditable_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            this.EditableCheckChanged(checkBox.Checked);
        }

        private void EditableCheckChanged(bool isChecked)
        {
            // Every editable-only input, including the pnlEditable panel, shares this one
            // visibility switch.
            this.pnlEditable.Visible = isChecked;
            this.tbxPattern.Visible = isChecked;
            this.lblPattern.Visible = isChecked;
            this.tbxMaxLength.Visible = isChecked;
            this.lblMaxLength.Visible = isChecked;
            this.lblTextBoxWidth.Visible = isChecked;
            this.tbxTextBoxWidth.Visible = isChecked;
        }

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                this.Text = fieldMask.Text;
                this.Pattern = fieldMask.TextPattern;
                this.TextColor = fieldMask.TextColor;
                this.MaxLength = fieldMask.MaxLength;
                this.Editable = fieldMask.Editable;
                this.TextBoxWidth = fieldMask.TextBoxWidth;
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            var maskDescriptor = new MaskDescriptor(FieldEditorTypeEnum.Text);

            maskDescriptor.Text = tbxText.Text;
            // A field that is not editable saves an empty pattern, even if the hidden box still
            // has text.
            maskDescriptor.TextPattern = cbEditable.Checked ? tbxPattern.Text : "";
            maskDescriptor.TextColor = tbxTextColor.Text;
            // A blank or non-numeric max length is read as 0, in the same way as the width.
            int maxLength;
            int.TryParse(tbxMaxLength.Text, out maxLength);
            // With editable checked "25" gives 25; unchecked, the result is 0 whatever the box
            // holds.
            maskDescriptor.MaxLength = cbEditable.Checked ? maxLength : 0;
            maskDescriptor.Editable = cbEditable.Checked;
            if(cbEditable.Checked)
            {
                int tbWidth;
                int.TryParse(tbxTextBoxWidth.Text, out tbWidth);
                // With editable checked, "150" gives width 150 and a blank box gives 0.
                maskDescriptor.TextBoxWidth = tbWidth;
            }
            else
            {
                maskDescriptor.TextBoxWidth = 0;
            }
            

            return maskDescriptor;
        }
    }
}
