/*
 * Renders an image slideshow of a library's files, as markup plus a jQuery start call for one of
 * four engines. Its settings are the Personalizable properties, which GetSettings and
 * ApplySettings move by reflection, keyed by property name, to and from the four template-based
 * editor parts. CreateChildControls passes a placeholder to the licence check and only then adds
 * RenderSlider's output. RenderSlider opens the chosen web, GetItems picks the library's files and
 * ImageTag builds each image and optional link. Field settings hold either a field GUID string or
 * a bracketed marker, which Used and Value tell apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.SharePoint.ImageSlider.EnginesProperties.CarouselStyle;
using Prirador.SharePoint.ImageSlider.EnginesProperties.NivoSlider;
using Prirador.SharePoint.ImageSlider.EnginesProperties.YahooStyle;
using Prirador.SharePoint.ImageSlider.Helpers;
using Prirador.SharePoint.ImageSlider.HoverSlideEffect;

namespace Prirador.SharePoint.ImageSlider
{
    /// <summary>
    /// The Image Slider web part: past the licence check, the images of a library (view, folder, name mask,
    /// filter field) in the chosen engine's markup. Its settings are the keys its tool-part templates read and write.
    /// </summary>
    public class ImageSliderWebPart : LicensePartBase
    {
        /// <summary>
        /// Base for the script and style-sheet paths in the generated markup.
        /// </summary>
        internal const string LayoutsUrl = "/_layouts/15/Prirador.SharePoint.ImageSlider/";
        /// <summary>
        /// Starts with '[', so Used treats it as no field and no view.
        /// </summary>
        private const string NotUsed = "[Not use]";

        [Personalizable, WebBrowsable(false)] public string SiteName { get; set; }
        [Personalizable, WebBrowsable(false)] public string LibrarySource { get; set; }
        /// <summary>
        /// The marker default means every item is read rather than a view's.
        /// </summary>
        [Personalizable, WebBrowsable(false)] public string ListView { get; set; } = NotUsed;
        [Personalizable, WebBrowsable(false)] public string LibFolder { get; set; } = "";
        [Personalizable, WebBrowsable(false)] public bool IncludeFolders { get; set; }
        /// <summary>
        /// "*" matches every file name.
        /// </summary>
        [Personalizable, WebBrowsable(false)] public string ItemsMask { get; set; } = "*";
        [Personalizable, WebBrowsable(false)] public string UrlField { get; set; } = NotUsed;
        [Personalizable, WebBrowsable(false)] public string LinkForAllImage { get; set; } = "";
        [Personalizable, WebBrowsable(false)] public bool OpenInNewWindow { get; set; }
        [Personalizable, WebBrowsable(false)] public string AltField { get; set; } = NotUsed;
        [Personalizable, WebBrowsable(false)] public string DescriptionField { get; set; } = NotUsed;
        [Personalizable, WebBrowsable(false)] public string FilterField { get; set; } = NotUsed;
        /// <summary>
        /// Until this is true, RenderSlider shows only a prompt.
        /// </summary>
        [Personalizable, WebBrowsable(false)] public bool IsValuesSet { get; set; }
        [Personalizable, WebBrowsable(false)] public EngineTypeEnum EngineName { get; set; }
        [Personalizable, WebBrowsable(false)] public string EngineProperties { get; set; } = "";
        [Personalizable, WebBrowsable(false)] public bool UseJQuery { get; set; } = true;
        [Personalizable, WebBrowsable(false)] public string ImageWidth { get; set; } = "600";
        [Personalizable, WebBrowsable(false)] public string ImageHeight { get; set; } = "300";
        [Personalizable, WebBrowsable(false)] public ReSizeEnum ReSize { get; set; }
        /// <summary>
        /// In the colour-picker form, written straight into the CSS background-color.
        /// </summary>
        [Personalizable, WebBrowsable(false)] public string BgColor { get; set; } = "rgb(255,255,255)";

        private static IEnumerable<PropertyInfo> Settings()
        {
            // Every public Personalizable property counts as a setting, so a new one flows through
            // GetSettings and ApplySettings with no other change.
            return typeof(ImageSliderWebPart).GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), false));
        }

        /// <summary>The settings as the templates read them; the engine by its display name, as the engine editors compare it.</summary>
        internal IDictionary<string, object> GetSettings()
        {
            // Null values become empty strings, so templates never receive null.
            var props = Settings().ToDictionary(p => p.Name, p => p.GetValue(this) ?? string.Empty);
            // Replaces the raw enum value put in by the previous line.
            props["EngineName"] = EnumUtils.stringValueOf(EngineName);
            // Editors see the current web's URL when no site is set, while the stored property
            // stays empty.
            if (string.IsNullOrEmpty(SiteName)) props["SiteName"] = SPContext.Current.Web.ServerRelativeUrl;
            return props;
        }

        /// <summary>Stores what a template gives back.</summary>
        internal void ApplySettings(IDictionary<string, object> props)
        {
            // Keys that are absent leave their property unchanged. Values go through
            // Convert.ChangeType, e.g. "false" becomes a bool. A conversion that throws stops the
            // loop, leaving the earlier properties already set.
            foreach (var p in Settings())
                if (props.ContainsKey(p.Name)) p.SetValue(this, Convert.ChangeType(props[p.Name], p.PropertyType));
        }

        public override EditorPartCollection CreateEditorParts()
        {
            var parts = new List<EditorPart>();
            // One editor part per template, in this order. Prefixing with the part's ID keeps the
            // IDs apart when several slider parts share a page.
            foreach (var template in new[] { "DataSourceToolPartTemplate", "EnginesToolPartTemplate", "ImageSizeToolPartTemplate", "AboutToolPartTemplate" })
                parts.Add(new ImageSliderEditorPart(template) { ID = ID + template });
            return new EditorPartCollection(parts);
        }

        protected override void CreateChildControls()
        {
            var ph = new PlaceHolder();
            // The placeholder goes into Controls first, so the licence check has somewhere to
            // write.
            Controls.Add(ph);
            // When the check returns false, the slider is not rendered.
            if (!CheckLicense(this, ph, true)) return;
            ph.Controls.Add(new LiteralControl(RenderSlider()));
        }

        /// <summary>The slider's markup and start script (the code after the licence check).</summary>
        private string RenderSlider()
        {
            if (!IsValuesSet) return "<div>Open the tool pane and choose a picture library.</div>";
            // Built from ClientID, so several sliders on one page get different element ids.
            var id = ClientID + "_slider";
            var html = new StringBuilder();
            // With UseJQuery off the page must supply jQuery itself, because the start script
            // still calls jQuery.
            if (UseJQuery) html.AppendFormat("<script type='text/javascript' src='{0}Scripts/jquery.min.js'></script>", LayoutsUrl);
            string script;
            // Opens a fresh SPSite by the current site's ID, then the web at SiteName (a
            // server-relative URL) or the current web. Both are disposed once the markup is built.
            using (var site = new SPSite(SPContext.Current.Site.ID))
            using (var web = site.OpenWeb(string.IsNullOrEmpty(SiteName) ? SPContext.Current.Web.ServerRelativeUrl : SiteName))
            {
                // Items are loaded before any engine markup, because the carousel's start index
                // needs their count.
                var items = GetItems(web);
                html.AppendFormat("<div style='background-color:{0}'>", HttpUtility.HtmlAttributeEncode(BgColor));
                switch (EngineName)
                {
                    case EngineTypeEnum.YahooStyle:
                        var yahoo = EnginesProperties.EngineProperties.PropFromString<YahooStyleProperty>(EngineProperties);
                        html.AppendFormat("<script type='text/javascript' src='{0}Scripts/jquery.yahooslider.js'></script><div id='{1}' class='yahoo-slider'><ul>", LayoutsUrl, id);
                        foreach (var item in items) html.AppendFormat("<li>{0}<span>{1}</span></li>", ImageTag(item, ""), HttpUtility.HtmlEncode(Value(item, DescriptionField)));
                        html.Append("</ul></div>");
                        // Doubled braces are literal braces in string.Format.
                        script = string.Format("jQuery('#{0}').yahooSlider({{interval:{1}}});", id, yahoo.Interval);
                        break;
                    case EngineTypeEnum.CarouselStyle:
                        var carousel = EnginesProperties.EngineProperties.PropFromString<CarouselStyleProperty>(EngineProperties);
                        // CarouselDirectionImageType names the wrapper class, and the prev/next
                        // selectors in the start script reuse that class.
                        html.AppendFormat("<script type='text/javascript' src='{0}Scripts/jcarousellite.min.js'></script><div class='carousel-{2}'><a class='prev'></a><div id='{1}' class='carousel'><ul>", LayoutsUrl, id, carousel.CarouselDirectionImageType);
                        foreach (var item in items) html.AppendFormat("<li>{0}</li>", ImageTag(item, ""));
                        html.Append("</ul></div><a class='next'></a></div>");
                        // auto is 800 or null. With StartFromLastItem, 5 items start at index 4,
                        // and Math.Max keeps the start at 0 when there are no items.
                        script = string.Format("jQuery('#{0}').jCarouselLite({{btnPrev:'.carousel-{1} .prev',btnNext:'.carousel-{1} .next',mouseWheel:{2},auto:{3},speed:{4},vertical:{5},circular:{6},visible:{7},scroll:{8},start:{9}}});",
                            id, carousel.CarouselDirectionImageType, Js(carousel.CarouselMouseWheel), carousel.CarouselAutoScroll ? "800" : "null", carousel.CarouselSpeed,
                            Js(carousel.CarouselIsVertical), Js(carousel.CarouselIsCircular), carousel.CarouselItemsVisibleNumb, carousel.CarouselItemsScrollNumb, carousel.StartFromLastItem ? Math.Max(items.Count - 1, 0) : 0);
                        break;
                    case EngineTypeEnum.HoverSlideEffectStyle:
                        var hover = EnginesProperties.EngineProperties.PropFromString<HoverSlideEffectProperty>(EngineProperties);
                        // Table layout uses rows times columns, e.g. 2×3 gives 6 zones; otherwise
                        // the custom zone count applies.
                        var zones = hover.UseTableCss ? hover.HoverSlideRows * hover.HoverSlideCols : hover.CustomCssZoneNumber;
                        html.AppendFormat("<script type='text/javascript' src='{0}Scripts/jquery.hoverslide.js'></script>", LayoutsUrl);
                        if (!hover.UseTableCss) html.AppendFormat("<style type='text/css'>{0}</style>", hover.CustomCss);
                        html.AppendFormat("<div id='{0}' class='hs_container'>", id);
                        // At least one zone is always written, even for a count of 0 or less. This
                        // also keeps the inner loop's step from being zero.
                        for (var zone = 0; zone < Math.Max(zones, 1); zone++)
                        {
                            html.AppendFormat("<div class='hs_area hs_area{0}'>", zone + 1);
                            // Deals images out round-robin: with 7 items and 3 zones, zone 1 gets
                            // items 0, 3 and 6, zone 2 gets 1 and 4, and zone 3 gets 2 and 5. The
                            // first image of each zone gets FirstItemClassName.
                            for (var i = zone; i < items.Count; i += Math.Max(zones, 1))
                                html.Append(ImageTag(items[i], i == zone ? HoverSlideEffectProperty.FirstItemClassName : ""));
                            html.Append("</div>");
                        }
                        html.Append("</div>");
                        script = string.Format("jQuery('#{0}').hoverSlide({{transition:'{1}',speed:{2},interval:{3},slideAll:{4},cols:{5}}});",
                            id, hover.TransitionType, hover.AnimationSpeed, hover.SlideInterval, Js(hover.SlideAllImage), hover.HoverSlideCols);
                        break;
                    default:
                        // Every engine value not matched above gets the Nivo slider.
                        var nivo = EnginesProperties.EngineProperties.PropFromString<NivoSliderProperty>(EngineProperties);
                        html.AppendFormat("<link rel='stylesheet' type='text/css' href='{0}Styles/nivo-slider.css'/><link rel='stylesheet' type='text/css' href='{0}Styles/{1}'/>", LayoutsUrl, nivo.DirectionImagePath);
                        html.AppendFormat("<script type='text/javascript' src='{0}Scripts/jquery.nivo.slider.pack.js'></script><div class='slider-wrapper'><div id='{1}' class='nivoSlider'>", LayoutsUrl, id);
                        foreach (var item in items) html.Append(ImageTag(item, ""));
                        html.Append("</div></div>");
                        // CaptionOpacity is formatted with the invariant culture, so JavaScript
                        // receives "0.8" and not "0,8" under cultures with a decimal comma.
                        script = string.Format("jQuery('#{0}').nivoSlider({{effect:'{1}',slices:{2},animSpeed:{3},pauseTime:{4},directionNav:{5},directionNavHide:{6},controlNav:{7},keyboardNav:{8},pauseOnHover:{9},captionOpacity:{10},randomStart:{11}}});",
                            id, nivo.TransitionType, nivo.Slices, nivo.AnimSpeed, nivo.Interval, Js(nivo.ShowDirectionNav), Js(nivo.ShowDirectionNavHide), Js(nivo.ShowBullets),
                            Js(nivo.KeyboardNav), Js(nivo.PauseOnHover), nivo.CaptionOpacity.ToString(CultureInfo.InvariantCulture), Js(nivo.RandomImageSequence));
                        break;
                }
                html.Append("</div>");
            }
            // Every branch of the switch assigns script. The start call waits for window load,
            // which fires after the images have loaded.
            html.AppendFormat("<script type='text/javascript'>jQuery(window).load(function(){{ {0} }});</script>", script);
            return html.ToString();
        }

        /// <summary>The library's files the settings pick: the view, the folder (and below it with IncludeFolders), the name mask, the yes/no filter field.</summary>
        internal List<SPListItem> GetItems(SPWeb web)
        {
            // LibrarySource must be a list GUID string; an empty value makes new Guid throw.
            var list = web.Lists[new Guid(LibrarySource)];
            // With a view, that view's query applies, including its filter, sort and row limit;
            // otherwise every item of the list is read.
            var items = Used(ListView) ? list.GetItems(list.Views[new Guid(ListView)]).Cast<SPListItem>() : list.Items.Cast<SPListItem>();
            // Example: root folder "Images" and LibFolder "Trip" give "Images/Trip/", and an empty
            // LibFolder gives "Images/".
            var folder = list.RootFolder.Url + "/" + (string.IsNullOrEmpty(LibFolder) ? "" : LibFolder + "/");
            // Folders have no File and are dropped, and the prefix is compared case-insensitively.
            // Without IncludeFolders, any '/' after the prefix means a subfolder:
            // "Images/Trip/a.jpg" is kept and "Images/Trip/Day1/b.jpg" is not. A used filter field
            // keeps items whose value is "1" or "True" in any case.
            return items.Where(i => i.File != null && i.File.Url.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                                    && (IncludeFolders || i.File.Url.IndexOf('/', folder.Length) < 0)
                                    && WildcardUtil.PatternMatch(i.File.Name, string.IsNullOrEmpty(ItemsMask) ? "*" : ItemsMask)
                                    && (!Used(FilterField) || Value(i, FilterField) == "1" || Value(i, FilterField).Equals("True", StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private string ImageTag(SPListItem item, string extra)
        {
            var src = item.File.ServerRelativeUrl;
            // Fit sets maximum bounds and keeps the aspect ratio. Crop fills an exact box with
            // object-fit cover, and any other setting stretches the image to exactly ImageWidth by
            // ImageHeight pixels, e.g. 600 by 300.
            var size = ReSize == ReSizeEnum.Fit ? "max-width:{0}px;max-height:{1}px" : ReSize == ReSizeEnum.Crop ? "width:{0}px;height:{1}px;object-fit:cover" : "width:{0}px;height:{1}px";
            var img = string.Format("<img src='{0}' alt='{1}' title='{2}' style='{3}' {4}/>", HttpUtility.HtmlAttributeEncode(src), HttpUtility.HtmlAttributeEncode(Value(item, AltField)),
                HttpUtility.HtmlAttributeEncode(Value(item, DescriptionField)), string.Format(size, ImageWidth, ImageHeight), extra);
            // "[File URL]" links each image to its own file and "[Custom link]" uses
            // LinkForAllImage for all of them. A field id takes the text before the first comma,
            // which is the URL part of a SharePoint hyperlink value such as "url, description".
            // Anything else gives no link.
            var link = UrlField == "[File URL]" ? src : UrlField == "[Custom link]" ? LinkForAllImage : Used(UrlField) ? Value(item, UrlField).Split(',')[0] : null;
            // An empty link leaves a bare image.
            return string.IsNullOrEmpty(link) ? img : string.Format("<a href='{0}'{1}>{2}</a>", HttpUtility.HtmlAttributeEncode(link), OpenInNewWindow ? " target='_blank'" : "", img);
        }

        /// <summary>A field id (not "[Not use]", "[File URL]" or "[Custom link]").</summary>
        private static bool Used(string field) { return !string.IsNullOrEmpty(field) && field[0] != '['; }

        /// <summary>
        /// The field must be a GUID string. A null field value becomes an empty string through
        /// Convert.ToString.
        /// </summary>
        private static string Value(SPListItem item, string field) { return Used(field) ? Convert.ToString(item[new Guid(field)]) : string.Empty; }

        /// <summary>
        /// Gives JavaScript's lowercase literals, where bool.ToString would give "True".
        /// </summary>
        private static string Js(bool value) { return value ? "true" : "false"; }
    }
}
