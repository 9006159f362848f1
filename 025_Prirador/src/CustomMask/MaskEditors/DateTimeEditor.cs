/*
 * Date/time segment of a mask. It shows either the given text or the current time in the
 * descriptor's format, with the field's case applied. The text goes in a text box when Editable is
 * true, otherwise in an HTML-encoded label. GetValue reads back from whichever control was
 * created, and Validate accepts any value.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    class DateTimeEditor : EditorBase
    {
        TextBox _txbDateTimeText;
        Label _lblDateTimeText;

        public DateTimeEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;
            // "Custom" selects DateTimeCustomFormat; any other value is used directly as the
            // format string.
            string format = Mask.DateTimeFormat != "Custom" ? Mask.DateTimeFormat : Mask.DateTimeCustomFormat;
            // Only a null p falls back to the current local time; an empty string is kept as it
            // is.
            string dateTimeText = p != null ? p : DateTime.Now.ToString(format);
            dateTimeText = dateTimeText.SetFieldCase(fieldCase);

            if (Mask.Editable == true)
            {
                _txbDateTimeText = new TextBox();
                if (Mask.TextBoxWidth > 0) _txbDateTimeText.Width = Unit.Pixel(Mask.TextBoxWidth);
                _txbDateTimeText.Text = dateTimeText;
                control = _txbDateTimeText;
            }
            else
            {
                _lblDateTimeText = new Label();
                // The label text is HTML-encoded here and decoded in GetValue, so reading it back
                // returns the original text.
                _lblDateTimeText.Text = HttpUtility.HtmlEncode(dateTimeText);
                control = _lblDateTimeText;
            }
            control.ID = this.ID + "DateTimeEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);
            this.Controls.Add(control);
        }

        /// <summary>
        /// SetValues must run first, because the text box or label exists only after it.
        /// </summary>
        public override string GetValue()
        {
            return Mask.Editable ? _txbDateTimeText.Text : HttpUtility.HtmlDecode(_lblDateTimeText.Text);
        }

        public override void Validate(string value)
        {
            this.IsValid = true;
            this.ErrorMessage = string.Empty;
        }
    }
}
