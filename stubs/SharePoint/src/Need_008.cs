// Stand-in for the SharePoint members that part 008 (Media Player) calls: a web application's browser file
// handling (Strict, SharePoint's default, unless set), and SharePoint's web part's own editor parts (none). Not SharePoint.
namespace Microsoft.SharePoint
{
    public enum SPBrowserFileHandling { Strict = 0, Permissive = 1 }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        public SPBrowserFileHandling BrowserFileHandling { get; set; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class WebPart
    {
        /// <summary>Mono's WebPart has no CreateEditorParts: SharePoint's web part adds none of its own.</summary>
        public new virtual System.Web.UI.WebControls.WebParts.EditorPartCollection CreateEditorParts() { return new System.Web.UI.WebControls.WebParts.EditorPartCollection(); }
    }
}
