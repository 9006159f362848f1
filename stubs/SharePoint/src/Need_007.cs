// Stand-in for the SharePoint members that part 007 (Image Gallery) calls: the ribbon of a page, a formatted
// text control and an application page's cancel address. Not SharePoint.
using System.Collections.Generic;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The page's ribbon: a page holds one when it has put it in Page.Items; trimmed ids are kept.</summary>
    public partial class SPRibbon : Control
    {
        public HashSet<string> TrimmedIds { get; } = new HashSet<string>();
        public static SPRibbon GetCurrent(Page page) { return page.Items[typeof(SPRibbon)] as SPRibbon; }
        public void TrimById(string id) { TrimmedIds.Add(id); }
    }

    /// <summary>A text formatted with its child controls as arguments; the pages here only declare it.</summary>
    public partial class FormattedString : Control { }

    public partial class LayoutsPageBase
    {
        /// <summary>Where the page goes on Cancel: the web's settings page.</summary>
        public virtual string PageToRedirectOnCancel { get { return Web.Url + "/_layouts/15/settings.aspx"; } }
    }
}
