using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint
{
    /// <summary>
    /// One tag of the tag cloud (in no folder; written from TagCloudWebPart): a link to the tag's page whose font size
    /// scales with its count between MinFont (at MinCount) and MaxFont (at MaxCount).
    /// </summary>
    public class WebPartTag : WebControl
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public string ListName { get; set; }
        public int MinFont { get; set; }
        public int MaxFont { get; set; }
        public int MinCount { get; set; }
        public int MaxCount { get; set; }

        /// <summary>The font size in pixels for this count.</summary>
        public int FontSize
        {
            get { return MaxCount == MinCount ? MaxFont : MinFont + (MaxFont - MinFont) * (Count - MinCount) / (MaxCount - MinCount); }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<a href='{0}/_layouts/TaggingFeature/TagsBrowser.aspx?tag={1}&amp;list={2}' style='font-size:{3}px;padding:0 4px' title='{4}'>{5}</a> ",
                SPContext.Current.Web.Url, HttpUtility.UrlEncode(Name), HttpUtility.UrlEncode(ListName), FontSize, Count, HttpUtility.HtmlEncode(Name));
        }
    }
}
