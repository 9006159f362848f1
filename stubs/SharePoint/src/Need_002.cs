// Stand-in for SharePoint's SPWebPartManager (WebPart.WebPartManager) and its display mode, as 002 (jQuery Tabs) reads them.
using System.Web;

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class WebPart
    {
        /// <summary>Mono has no WebPartManager: the page's manager is the host's web part page, in Edit mode with edit=1, else Browse.</summary>
        public new SPWebPartManager WebPartManager
        {
            get { return new SPWebPartManager { DisplayMode = new SPWebPartDisplayMode { Name = HttpContext.Current != null && HttpContext.Current.Request.QueryString["edit"] == "1" ? "Edit" : "Browse" } }; }
        }
    }

    public partial class SPWebPartManager
    {
        public SPWebPartDisplayMode DisplayMode { get; internal set; }
    }

    public partial class SPWebPartDisplayMode
    {
        public string Name { get; internal set; }
    }
}
