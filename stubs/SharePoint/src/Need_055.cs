// Stand-in for the SharePoint members the Form Extender (055) calls: the list form web part, a page's zone and part
// removal, parts by position, the content service's remote-administration switch, the example date pattern.
using System.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The web part that shows a list item's form on the list's form pages.</summary>
    public partial class ListFormWebPart : WebPart { }

    public partial class SPLimitedWebPartManager
    {
        /// <summary>The zone that holds the part: the stand-in's pages have one zone, "Main".</summary>
        public string GetZoneID(System.Web.UI.WebControls.WebParts.WebPart webPart) { return "Main"; }

        public void DeleteWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            lock (WebParts.Parts)
            {
                var part = webPart as WebPart;
                if (part != null) WebParts.Parts.Remove(part);
                WebParts.Others.Remove(webPart);
            }
        }
    }

    public partial class SPLimitedWebPartCollection
    {
        public System.Web.UI.WebControls.WebParts.WebPart this[int index] { get { lock (Parts) return Parts[index]; } }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebService
    {
        public bool RemoteAdministratorAccessDenied { get; set; } = true;
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The web's date order with the given year, month and day parts (month/day/year in the host's English locale).</summary>
        public static string GetExampleDateFormat(SPWeb web, string yearLabel, string monthLabel, string dayLabel)
        {
            return monthLabel + "/" + dayLabel + "/" + yearLabel;
        }
    }
}
