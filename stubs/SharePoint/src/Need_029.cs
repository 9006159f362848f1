// Stand-in for the SharePoint members that part 030 (Bulk File Upload, server side) calls and the other
// stand-in files lack. In memory. Not SharePoint.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public partial class LayoutsPageBase
    {
        /// <summary>The rights a user needs on the web to open the page.</summary>
        protected virtual SPBasePermissions RightsRequired { get { return SPBasePermissions.Open; } }
        /// <summary>Whether the page also needs the default rights of an application page.</summary>
        protected virtual bool RequireDefaultLayoutsRights { get { return true; } }
    }

    /// <summary>Switches a page's rendering (SharePoint's minimal download mode); renders nothing here.</summary>
    public partial class PageRenderMode : Control
    {
        public string RenderModeType { get; set; }
    }
}
