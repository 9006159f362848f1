// Stand-in for the SharePoint members that part 028 (Bulk File Download) calls and the other stand-in files lack.
// In memory. Not SharePoint.
namespace Microsoft.SharePoint.WebControls
{
    public partial class LayoutsPageBase
    {
        /// <summary>Whether anonymous users may open the page (the host lets everyone in).</summary>
        protected virtual bool AllowAnonymousAccess { get { return false; } }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFolder
    {
        /// <summary>The id of the library the folder is in.</summary>
        public System.Guid ContainingDocumentLibrary { get { return ParentList.ID; } }
    }
}
