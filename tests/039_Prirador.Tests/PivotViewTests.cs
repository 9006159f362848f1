using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Chart.Tests;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;
using Prirador.SharePoint.PivotView.UI.WebControls.WebParts;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.PivotView.Tests
{
    /// <summary>The PivotView web parts, their collection handler and feature, on the host's farm.</summary>
    public class PivotViewTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static SPWeb Start()
        {
            HttpContext.Current = null;
            // The serializers read their configuration once; outside a request it needs no web.config.
            WebHelper.Deserialize<DataSourcesProperties>(WebHelper.Serialize(new DataSourcesProperties()));
            WebHelper.Deserialize<FacetCategoriesProperties>(WebHelper.Serialize(new FacetCategoriesProperties()));
            WebHelper.Deserialize<CollectionProperties>(WebHelper.Serialize(new CollectionProperties()));
            WebHelper.Serjson("");
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A request on the site (the host's module sets SPContext for it).</summary>
        private static StringWriter Request(string path, string query)
        {
            var output = new StringWriter();
            var site = SPContext.Current;
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + path, query), new HttpResponse(output));
            SPContext.Current = site;
            return output;
        }

        /// <summary>A web part configured on Products: two facet categories, one SharePoint list source.</summary>
        private static T Configured<T>(T part) where T : PivotBasePart
        {
            part.ID = "WebPart1";
            part.DataSourcesProps = WebHelper.Serialize(new DataSourcesProperties { DataSources = { new DataSourceBase { ListName = "Products" } } });
            part.FacetCategoriesProps = WebHelper.Serialize(new FacetCategoriesProperties { FacetCategories = {
                new FacetCategory { Name = "Color", FacetType = DataSources.FacetType.String, IsShowInFacetPane = true },
                new FacetCategory { Name = "Price", FacetType = DataSources.FacetType.Number, IsShowInInfoPane = true } } });
            return part;
        }

        private static T OnPage<T>(T part) where T : Control
        {
            var context = HttpContext.Current;
            HttpContext.Current = null; // a page reads its configuration outside the request here
            var page = new Page();
            HttpContext.Current = context;
            typeof(Page).GetField("_context", Any).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Any).SetValue(page, HttpContext.Current.Request);
            page.Controls.Add(part);
            return part;
        }

        private static string Render(Control control)
        {
            var writer = new StringWriter();
            foreach (Control child in control.Controls) child.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }

        [Fact]
        public void SilverlightPartEmitsItsHostAndCreateSLScript()
        {
            Start();
            Request("/Documents/Pivot.aspx", "");
            var part = OnPage(Configured(new PivotViewWebPart()));
            typeof(Control).GetProperty("ChildControlsCreated", Any).SetValue(part, true); // as CreateChildControls in browse mode:
            HttpContext.Current = null; // Mono's JavaScriptSerializer reads web.config under a request; the page keeps its request
            typeof(PivotViewWebPart).GetMethod("BuildControls", Any).Invoke(part, null);
            var html = Render(part);
            Assert.Contains("<div id=\"WebPart1_silverlightHost\"", html);
            Assert.Contains("createSL('WebPart1_silverlightHost', '100%', '450', '/_layouts/15/Prirador.SharePoint.PivotView/Prirador.SharePoint.PivotView.xap?", html);
            Assert.Contains("webPartUrl=http://127.0.0.1:8080/Documents/Pivot.aspx,webPartId=WebPart1,cxml=CxmlGenerator.cxml", html);
        }

        [Fact]
        public void Html5PartPointsItsViewerAtTheCollection()
        {
            Start();
            Request("/Documents/Pivot.aspx", "");
            var part = OnPage(Configured(new Html5Pivot.Html5Pivot()));
            typeof(Html5Pivot.Html5Pivot).GetMethod("RenderHtml5Pivot", Any).Invoke(part, null);
            var viewer = part.Controls.OfType<HtmlGenericControl>().Single(c => c.Attributes["class"] == "pivot_ajax_viewer");
            Assert.Equal("http://127.0.0.1:8080/CxmlGenerator.cxml?webPartUrl=http%3a%2f%2f127.0.0.1%3a8080%2fDocuments%2fPivot.aspx&webPartId=WebPart1&WebPartReload=&webUrl=http%3a%2f%2f127.0.0.1%3a8080", viewer.Attributes["data-collection"]);
        }

        private static void SeedProducts(SPWeb web)
        {
            var list = web.Lists[web.Lists.Add("Products", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Color", SPFieldType.Text, false);
            list.Fields.Add("Price", SPFieldType.Number, false);
            foreach (var row in new[] { new object[] { "Chair", "Red", 40.5 }, new object[] { "Desk", "Oak", 120.0 } })
            {
                var item = list.AddItem();
                item["Title"] = row[0];
                item["Color"] = row[1];
                item["Price"] = row[2];
                item.Update();
            }
            web.Lists["Documents"].RootFolder.Files.Add("Pivot.aspx", new byte[0], true).GetLimitedWebPartManager(PersonalizationScope.Shared).SaveChanges(Configured(new PivotViewWebPart()));
        }

        [Fact]
        public void CollectionHandlerGivesTheSeededListsItems()
        {
            var web = Start();
            SeedProducts(web);
            var output = Request("/CxmlGenerator.cxml", "webPartUrl=" + HttpUtility.UrlEncode("http://127.0.0.1:8080/Documents/Pivot.aspx") + "&webPartId=WebPart1");
            new CxmlHandler().ProcessRequest(HttpContext.Current);
            var cxml = output.ToString();
            Assert.Contains("<FacetCategory Name=\"Color\" Type=\"String\"", cxml);
            Assert.Contains("<Item Id=\"0\" Name=\"Chair\"", cxml);
            Assert.Contains("<Number Value=\"120\" />", cxml);
            Assert.Contains("<String Value=\"Red\" />", cxml);
        }

        [Fact]
        public void CacheJobRebuildsTheEnabledCachesWhichTheHandlerThenServes()
        {
            var web = Start();
            SeedProducts(web);
            const string url = "http://127.0.0.1:8080/Documents/Pivot.aspx";
            CacheHelper.SaveSetings(web, "WebPart1", url, CacheHelper.GetSettingsFromSPSite(), true);
            var job = web.Site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().Single(j => j.Name == "PriradorPivotCacheSettingsJobId");
            job.Execute(Guid.Empty);
            Assert.True(CacheHelper.CachedOutputExists(web, "WebPart1", url));
            Assert.Contains("Name=\"Desk\"", System.Text.Encoding.UTF8.GetString(CacheHelper.GetCachedOutput(web, "WebPart1", url)));
        }

        [Fact]
        public void FeatureRegistersTheHandlersAndTheProduct()
        {
            Start();
            var config = HostRuntime.Site.WebApplication.WebConfig;
            Assert.NotNull(config.SelectSingleNode("configuration/system.web/httpHandlers/add[@path='*.cxml']"));
            Assert.NotNull(config.SelectSingleNode("configuration/system.webServer/handlers/add[@name='PriradorPivot_DZC']"));
            Assert.Contains("Prirador.SharePoint.PivotView.wsp", SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"] as string);
        }

        /// <summary>The web part and its editor parts once through the host's own web server.</summary>
        [Fact]
        public void HostShowsThePartAndItsEditorPartsInEditMode()
        {
            var path = "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(PivotViewWebPart).AssemblyQualifiedName);
            Assert.Contains("open the tool pane", HostSite.Get(path));
            var edit = HostSite.Get(path + "&edit=1");
            Assert.Contains("Prirador PivotView WebPart in edit mode", edit);
            Assert.Contains("is expired", edit);
            // The cache pages (the host's /_layouts is a link into 14\ in its own folder).
            var pages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite", "_layouts", "15", "Prirador.SharePoint.PivotView");
            Directory.CreateDirectory(pages);
            foreach (var file in Directory.GetFiles(Path.Combine(HostRoot, "14", "TEMPLATE", "LAYOUTS", "15", "Prirador.SharePoint.PivotView"), "*.aspx"))
                File.Copy(file, Path.Combine(pages, Path.GetFileName(file)), true);
            Assert.Contains("is expired", HostSite.Get("/_layouts/15/Prirador.SharePoint.PivotView/CacheSettingsManager.aspx"));
            Assert.Contains("TimerSettings", HostSite.Get("/_layouts/15/Prirador.SharePoint.PivotView/CacheSettings.aspx?webPartUrl=/Documents/Pivot.aspx&webPartId=WebPart1"));
        }
    }
}
