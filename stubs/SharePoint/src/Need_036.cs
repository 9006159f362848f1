// Stand-in for SharePoint's ToolPart.WebPartManager and its Personalization.Scope (WebPartManager, which Mono lacks),
// as 036 (Password Change) reads them: the host's web part page edits the shared settings.
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract partial class ToolPart
    {
        public SPWebPartManager WebPartManager { get { return SPWebPartManager.GetCurrentWebPartManager(Page); } }
    }

    public partial class SPWebPartManager
    {
        public SPWebPartPersonalization Personalization { get; } = new SPWebPartPersonalization();
    }

    public partial class SPWebPartPersonalization
    {
        public PersonalizationScope Scope { get; internal set; } = PersonalizationScope.Shared;
    }
}
