// Written from their callers (CxmlHandler, PivotViewReceiver's web.config entries): the collection of a PivotView web
// part as CXML, from its data sources (DataSourceBase.GetRows; unlicensed, the freeware edition's first source and 300 items) and facet categories, and the Deep Zoom
// files the viewer asks for next. Item images are not drawn: the collection names none.
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.PivotView.DataSources;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView
{
    public static class PivotHttpHandlers
    {
        private static readonly XNamespace Cxml = "http://schemas.microsoft.com/collection/metadata/2009";
        private const int FreewareItems = 300;

        /// <summary>?webPartUrl=&amp;webPartId=: the web part on that page; its collection is written and kept in the cache when enabled.</summary>
        public static void ServeCxml(HttpContext context)
        {
            var web = SPContext.Current.Web;
            var url = context.Request["webPartUrl"];
            var id = context.Request["webPartId"];
            var part = web.GetLimitedWebPartManager(new Uri(new Uri(web.Url), url).AbsolutePath, PersonalizationScope.Shared).WebParts[id] as PivotBasePart;
            if (part == null) { context.Response.StatusCode = 404; return; }
            var output = GetCollection(web, part).ToString();
            if (CacheHelper.IsCacheEnabled(web, id, url)) CacheHelper.SaveOutput(web, id, url, System.Text.Encoding.UTF8.GetBytes(output));
            context.Response.ContentType = "text/xml";
            context.Response.Write(output);
        }

        public static XDocument GetCollection(SPWeb web, PivotBasePart part)
        {
            var facets = WebHelper.Deserialize<FacetCategoriesProperties>(part.FacetCategoriesProps).FacetCategories;
            var sources = WebHelper.Deserialize<DataSourcesProperties>(part.DataSourcesProps).DataSources;
            var name = WebHelper.Deserialize<CollectionProperties>(part.CollectionProps).Name ?? part.Title;
            var items = new XElement(Cxml + "Items", new XAttribute("ImgBase", "CxmlGenerator.dzc"));
            // Unlicensed, the freeware edition that the tool pane states: only 1 data source and up to 300 items.
            var licensed = new VLicense().CheckLicense();
            var rows = sources.Take(licensed ? sources.Count : 1).SelectMany(source => source.GetRows(web));
            foreach (var item in licensed ? rows : rows.Take(FreewareItems))
                items.Add(new XElement(Cxml + "Item", new XAttribute("Id", items.Elements().Count()), new XAttribute("Name", item.Name ?? ""),
                    new XAttribute("Href", item.Href),
                    new XElement(Cxml + "Facets", facets.Where(f => item.Value(f.Name) != null).Select(f =>
                        new XElement(Cxml + "Facet", new XAttribute("Name", f.Name), new XElement(Cxml + Type(f.FacetType), new XAttribute("Value", Value(item.Value(f.Name), f.FacetType))))))));
            return new XDocument(new XElement(Cxml + "Collection", new XAttribute("Name", name ?? ""), new XAttribute("SchemaVersion", "1.0"),
                new XElement(Cxml + "FacetCategories", facets.Select(f => new XElement(Cxml + "FacetCategory", new XAttribute("Name", f.Name), new XAttribute("Type", Type(f.FacetType)),
                    new XAttribute("Format", f.DisplayFormat ?? ""), new XAttribute("IsFilterVisible", f.IsShowInFacetPane), new XAttribute("IsMetaDataVisible", f.IsShowInInfoPane),
                    new XAttribute("IsWordWheelVisible", f.IsTextFilter)))),
                items));
        }

        private static string Type(FacetType type)
        {
            return type == FacetType.Number ? "Number" : type == FacetType.DateTime ? "DateTime" : type == FacetType.Link ? "Link" : type == FacetType.LongString ? "LongString" : "String";
        }

        private static string Value(object value, FacetType type)
        {
            return type == FacetType.DateTime && value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>An empty Deep Zoom collection or image description (the collection names no images).</summary>
        internal static void ServeDeepZoom(HttpContext context, string xml)
        {
            context.Response.ContentType = "text/xml";
            context.Response.Write(xml);
        }
    }

    public class DzcHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }
        public void ProcessRequest(HttpContext context)
        {
            PivotHttpHandlers.ServeDeepZoom(context, "<Collection MaxLevel=\"8\" TileSize=\"256\" Format=\"jpg\" xmlns=\"http://schemas.microsoft.com/deepzoom/2008\"><Items /></Collection>");
        }
    }

    public class DziHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }
        public void ProcessRequest(HttpContext context)
        {
            PivotHttpHandlers.ServeDeepZoom(context, "<Image TileSize=\"256\" Overlap=\"0\" Format=\"jpg\" xmlns=\"http://schemas.microsoft.com/deepzoom/2008\"><Size Width=\"1\" Height=\"1\" /></Image>");
        }
    }

    /// <summary>A tile of an item image: a blank placeholder (1x1 JPEG).</summary>
    public class DeepZoomImageHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }
        public void ProcessRequest(HttpContext context)
        {
            using (var bitmap = new System.Drawing.Bitmap(1, 1))
            {
                context.Response.ContentType = "image/jpeg";
                bitmap.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }

    public class ImageTileHandler : DeepZoomImageHandler { }
}
