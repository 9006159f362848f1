// Stand-in for SharePoint's SPWebPartManager.GetCurrentWebPartManager and BrowseDisplayMode (inherited from
// WebPartManager, which Mono lacks), as 009 (Resource Manager) reads them: the host's page is in edit mode with edit=1.
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class SPWebPartManager
    {
        public static readonly SPWebPartDisplayMode BrowseDisplayMode = new SPWebPartDisplayMode { Name = "Browse" };
        private static readonly SPWebPartDisplayMode EditDisplayMode = new SPWebPartDisplayMode { Name = "Edit" };

        public static SPWebPartManager GetCurrentWebPartManager(Page page)
        {
            var edit = HttpContext.Current != null && HttpContext.Current.Request.QueryString["edit"] == "1";
            return new SPWebPartManager { DisplayMode = edit ? EditDisplayMode : BrowseDisplayMode };
        }
    }
}
