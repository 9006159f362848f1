/*
 * Read-only segment showing a column title. With no saved value it uses the Title of the current
 * list's field named by ExistingColumnName; otherwise it shows p. The text is cased, HTML-encoded
 * into a label and decoded again by GetValue. Validate always succeeds.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    class LabelEditor : EditorBase
    {
        Label _lblColumnValue;

        public LabelEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;

            _lblColumnValue = new Label();
            // When p is null, this needs SPContext.Current.List and a field with that internal
            // name in it.
            string columnValue = p == null ? SPContext.Current.List.Fields.GetFieldByInternalName(Mask.ExistingColumnName).Title : p;
            _lblColumnValue.Text = HttpUtility.HtmlEncode(columnValue.SetFieldCase(fieldCase));
            control = _lblColumnValue;
            control.ID = this.ID + "ColumnValueEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);

            this.Controls.Add(control);
        }

        public override string GetValue() { return HttpUtility.HtmlDecode(_lblColumnValue.Text); }

        public override void Validate(string value)
        {
            this.ErrorMessage = string.Empty;
            this.IsValid = true;
        }
    }
}
