/*
 * Read-only segment showing a site name: the saved value p, or the descriptor's SiteName when p is
 * null. The text is cased, HTML-encoded into a label and decoded back by GetValue. Validate always
 * accepts.
 */
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.CustomMask.MaskEditors
{
    class SiteNameEditor : EditorBase
    {
        Label _lblSiteName;

        public SiteNameEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;
            _lblSiteName = new Label();
            // Only null falls back to Mask.SiteName; an empty string is shown as empty.
            string siteName = p == null ? Mask.SiteName : p;
            _lblSiteName.Text = HttpUtility.HtmlEncode(siteName.SetFieldCase(fieldCase));
            control = _lblSiteName;

            control.ID = this.ID + "SiteNameEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);

            this.Controls.Add(control);
        }

        public override string GetValue()
        {
            return HttpUtility.HtmlDecode(_lblSiteName.Text);
        }

        public override void Validate(string value)
        {
            this.ErrorMessage = string.Empty;
            this.IsValid = true;
        }
    }
}
