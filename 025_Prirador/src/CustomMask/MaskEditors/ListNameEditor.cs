/*
 * Read-only segment showing a list name: the saved value p, or the descriptor's ListName when p is
 * null. The text is cased, HTML-encoded into a label and decoded back by GetValue. Validate always
 * accepts.
 */
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    class ListNameEditor : EditorBase
    {
        Label _lblListName;

        public ListNameEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;
            _lblListName = new Label();
            // Only null falls back to Mask.ListName; an empty string is shown as empty.
            string listName = p == null ? Mask.ListName : p;
            _lblListName.Text = HttpUtility.HtmlEncode(listName.SetFieldCase(fieldCase));
            control = _lblListName;

            control.ID = this.ID + "ListNameEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);

            this.Controls.Add(control);
        }

        public override string GetValue()
        {
            return HttpUtility.HtmlDecode(_lblListName.Text);
        }

        public override void Validate(string value)
        {
            this.ErrorMessage = string.Empty;
            this.IsValid = true;
        }
    }
}
