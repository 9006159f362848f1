/*
 * Free-text segment of a mask. It shows the saved text or the descriptor's Text: in a text box
 * limited by MaxLength and width when Editable is true, otherwise in an HTML-encoded label.
 * Validate checks the value against TextPattern and MaxLength and collects a message for each
 * failure.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    class TextEditor : EditorBase
    {
        TextBox _txbText;
        Label _lblText;

        public TextEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;
            // Only null falls back to Mask.Text; an empty saved value stays empty.
            string text = p == null ? Mask.Text : p;
            text = text.SetFieldCase(fieldCase);

            if (Mask.Editable == true)
            {
                _txbText = new TextBox();
                if (Mask.MaxLength > 0) _txbText.MaxLength = Mask.MaxLength;
                if (Mask.TextBoxWidth > 0) _txbText.Width = Unit.Pixel(Mask.TextBoxWidth);
                _txbText.Text = text;
                control = _txbText;
            }
            else
            {
                _lblText = new Label();
                _lblText.Text = HttpUtility.HtmlEncode(text);
                control = _lblText;
            }
            control.ID = this.ID + "TextEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);

            this.Controls.Add(control);
        }

        public override string GetValue()
        {
            return Mask.Editable ? _txbText.Text : HttpUtility.HtmlDecode(_lblText.Text);
        }

        public override void Validate(string value)
        {
            this.ErrorMessage = string.Empty;
            this.IsValid = false;
            if (!string.IsNullOrEmpty(Mask.TextPattern))
            {
                var txtMathch = Regex.Match(value, Mask.TextPattern);
                // The first match must start at index 0 and cover the whole value. For example,
                // pattern "[A-Z]+" on "AB1" matches "AB", length 2 rather than 3, so the value is
                // rejected.
                if (txtMathch.Success) this.IsValid = txtMathch.Index == 0 && txtMathch.Value.Length == value.Length;
                if(!this.IsValid) this.ErrorMessage += "Text value and pattern is not match.";
            }
            if (Mask.MaxLength > 0)
            {
                // This overwrites IsValid from the pattern check, but the final result comes from
                // ErrorMessage, so a message from either check makes the value invalid. Example:
                // 12 characters with MaxLength 10 adds " Maximum text length: 10".
                this.IsValid = (value ?? string.Empty).Length <= Mask.MaxLength;
                if(!this.IsValid) this.ErrorMessage += " Maximum text length: " + Mask.MaxLength;
            }
            this.IsValid = string.IsNullOrEmpty(this.ErrorMessage);
        }
    }
}
