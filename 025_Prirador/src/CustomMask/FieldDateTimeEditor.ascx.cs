/*
 * Edits the settings of a date-time mask field. LoadProperties copies a MaskDescriptor into the
 * control's properties. When the base IsNew flag is set, OnLoad pushes those properties into the
 * format list, color box, editable check box and width box. GetMaskValue reads the controls back
 * into a new DateTime descriptor. The custom-format box shows only while the selected format item
 * has the value "CustomPattern", and the width box and its label show only while the editable box
 * is checked; the two change handlers keep this visibility in step on postback.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Web.UI.WebControls;

    public class FieldDateTimeEditor : FieldEditorBase
    {
        private string _format = string.Empty;
        private string _customFormat = string.Empty;
        /// <summary>
        /// Black is the color used until LoadProperties overwrites it.
        /// </summary>
        private string _textColor = "#000000";
        private bool _editable = false;
        /// <summary>
        /// Stays 0 until LoadProperties copies a width from the descriptor.
        /// </summary>
        private int _textBoxWidth;

        protected Label lblFormat;
        protected DropDownList ddlFormat;
        protected TextBox tbxCustomFormat;
        protected CheckBox cbEditable;
        protected Label lblTextBoxWidth;
        protected TextBox tbxTextBoxWidth;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;

        public int TextBoxWidth { get { return _textBoxWidth; } set { _textBoxWidth = value; } }
        public string Format { get { return _format; } set { _format = value; } }
        public string CustomFormat { get { return _customFormat; } set { _customFormat = value; } }
        public string TextColor { get { return _textColor; } set { _textColor = value; } }
        public bool Editable { get { return _editable; } set { _editable = value; } }

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                Format = fieldMask.DateTimeFormat;
                CustomFormat = fieldMask.DateTimeCustomFormat;
                TextColor = fieldMask.TextColor;
                Editable = fieldMask.Editable;
                TextBoxWidth = fieldMask.TextBoxWidth;
                // IsNew takes the descriptor's LoadPropperty flag, so OnLoad fills the controls
                // only for a descriptor marked for loading; a null descriptor leaves every
                // property at its default and IsNew unchanged.
                base.IsNew = fieldMask.LoadPropperty;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // Both handlers only switch visibility; the values they expose are read later by
            // GetMaskValue.
            this.ddlFormat.SelectedIndexChanged += ddlFormat_SelectedIndexChanged;
            this.cbEditable.CheckedChanged += checkBoxEditable_CheckedChanged;
        }

        private void checkBoxEditable_CheckedChanged(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            this.EditableCheckChanged(checkBox.Checked);
        }

        /// <summary>
        /// Shared by the change handler and by OnLoad, so the initial state matches the loaded
        /// Editable flag.
        /// </summary>
        private void EditableCheckChanged(bool isChecked)
        {
            this.tbxTextBoxWidth.Visible = isChecked;
            this.lblTextBoxWidth.Visible = isChecked;
        }

        private void ddlFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            var dropDown = sender as DropDownList;
            // Compares the item value, not its text; any other choice hides the custom box, but
            // its text stays and GetMaskValue still saves it.
            tbxCustomFormat.Visible = dropDown.SelectedValue == "CustomPattern";
        }

        protected override void OnLoad(EventArgs e)
        {
            if (base.IsNew)
            {
                tbxTextColor.Text = TextColor;
                cbEditable.Checked = Editable;
                // Called directly because setting Checked in code does not raise CheckedChanged.
                this.EditableCheckChanged(cbEditable.Checked);
                if (cbEditable.Checked)
                {
                    tbxTextBoxWidth.Text = TextBoxWidth.ToString();
                }

                // Format was stored from SelectedItem.Text, so it is matched by text; if no item
                // has that text, the list keeps its default selection and the custom box keeps its
                // current visibility.
                ListItem item = ddlFormat.Items.FindByText(Format);

                if (item != null)
                {
                    // A DropDownList may have only one selected item, so the old selection is
                    // cleared before the new one is set.
                    ddlFormat.ClearSelection();
                    item.Selected = true;

                    tbxCustomFormat.Visible = item.Value == "CustomPattern";
                    if (tbxCustomFormat.Visible)
                    {
                        tbxCustomFormat.Text = CustomFormat;
                    }
                }
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            var maskDescriptor = new MaskDescriptor(FieldEditorTypeEnum.DateTime);

            maskDescriptor.DateTimeFormat = ddlFormat.SelectedItem.Text;
            // The custom format text is saved whatever format is selected.
            maskDescriptor.DateTimeCustomFormat = tbxCustomFormat.Text;
            maskDescriptor.TextColor = tbxTextColor.Text;
            maskDescriptor.Editable = cbEditable.Checked;
            if (cbEditable.Checked)
            {
                int tbWidth;
                // TryParse yields 0 on a blank or non-numeric entry, e.g. "abc" gives width 0 and
                // "120" gives 120.
                int.TryParse(tbxTextBoxWidth.Text, out tbWidth);
                maskDescriptor.TextBoxWidth = tbWidth;
            }
            else
            {
                // A field that is not editable always carries width 0.
                maskDescriptor.TextBoxWidth = 0;
            }

            return maskDescriptor;
        }
    }
}
