// Stand-in for CKEditor for ASP.NET (CKEditor.NET.CKEditorControl): a multi-line text box that loads
// ckeditor.js from BasePath and turns itself into an editor when that script is there. Not CKEditor.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CKEditor.NET
{
    public class CKEditorControl : TextBox
    {
        public CKEditorControl() { TextMode = TextBoxMode.MultiLine; }
        public string BasePath { get; set; }
        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);
            if (!string.IsNullOrEmpty(BasePath))
                Page.ClientScript.RegisterClientScriptInclude(typeof(CKEditorControl), "ckeditor", BasePath + "ckeditor.js");
            Page.ClientScript.RegisterStartupScript(typeof(CKEditorControl), ClientID,
                "if (window.CKEDITOR) CKEDITOR.replace('" + ClientID + "');", true);
        }
    }
}
