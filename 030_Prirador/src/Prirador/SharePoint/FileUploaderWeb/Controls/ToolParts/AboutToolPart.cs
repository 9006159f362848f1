using System.Reflection;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileUploaderWeb.Controls.ToolParts
{
    /// <summary>The product, its version and its licence state (written from FileUploaderWebPart's editor parts).</summary>
    internal class AboutToolPart : EditorPart
    {
        /// <summary>Whether the tool pane shows the part open or collapsed (the web part sets it).</summary>
        public PartChromeState CollapseState { get; set; }

        public AboutToolPart(string id, string title)
        {
            ID = id;
            Title = title;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var name = Assembly.GetExecutingAssembly().GetName();
            Controls.Add(new Literal
            {
                Text = string.Format("<div style='padding:7px;text-align:center;'>Prirador Bulk File Upload<br/>{0}<br/>Version={1}<br/>{2}</div>",
                    name.Name, name.Version, new VLicense().CheckLicense() ? "Licensed" : "No valid licence")
            });
        }

        public override bool ApplyChanges()
        {
            return true;
        }

        public override void SyncChanges()
        {
        }
    }
}
