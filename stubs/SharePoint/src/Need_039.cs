// Stand-in for SharePoint's WebPart.Height (a string in SharePoint's own web part) and ToolPart.ChromeState,
// as 039 (PivotView) reads and sets them.
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class WebPart
    {
        public new string Height { get; set; }
    }

    public abstract partial class ToolPart
    {
        public PartChromeState ChromeState { get; set; }
    }
}
