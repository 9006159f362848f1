/*
 * Tests the pivot web parts, their collection handler, cache job and feature on the hosted farm.
 * Some tests run in-process and others through the host's web server. In-process tests call Start
 * to bring the farm up at a fixed URL, then Request to set a new HttpContext that keeps the site
 * context. Configured gives a part the Products list and two facets, and OnPage seats the part on
 * a page. SeedProducts creates the list and a page holding a saved part, which the collection
 * handler loads again from the webPartUrl and webPartId in its query. The Host tests drive pages
 * through HostSite's Get and Post and check the returned HTML.
 */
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
using Prirador.Tests.Common;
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
        /// <summary>
        /// Points at the host's stub tree, four folders above the test output directory.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Instance members of any visibility, for reaching the private fields and methods of Page
        /// and of the parts.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static SPWeb Start()
        {
            // Clearing the context first makes the serializer warm-up below run outside any
            // request.
            HttpContext.Current = null;
            // The serializers read their configuration once; outside a request it needs no web.config.
            WebHelper.Deserialize<DataSourcesProperties>(WebHelper.Serialize(new DataSourcesProperties()));
            WebHelper.Deserialize<FacetCategoriesProperties>(WebHelper.Serialize(new FacetCategoriesProperties()));
            WebHelper.Deserialize<CollectionProperties>(WebHelper.Serialize(new CollectionProperties()));
            // Serjson is called with an empty string under the same conditions as the three round
            // trips above.
            WebHelper.Serjson("");
            // The farm is served at a fixed loopback URL, which the expected URLs in the
            // assertions repeat.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A request on the site (the host's module sets SPContext for it).</summary>
        private static StringWriter Request(string path, string query)
        {
            var output = new StringWriter();
            var site = SPContext.Current;
            // The request goes to the farm's URL plus the given path and query. The response is
            // written into the returned writer for the test to read.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + path, query), new HttpResponse(output));
            // The site context saved above is put back after HttpContext is replaced, so parts and
            // handlers still see the hosted site.
            SPContext.Current = site;
            return output;
        }

        /// <summary>A web part configured on Products: two facet categories, one SharePoint list source.</summary>
        private static T Configured<T>(T part) where T : PivotBasePart
        {
            part.ID = "WebPart1";
            // The part stores its settings as serialized strings. The single data source names the
            // list Products.
            part.DataSourcesProps = WebHelper.Serialize(new DataSourcesProperties { DataSources = { new DataSourceBase { ListName = "Products" } } });
            // Color is a string facet shown in the facet pane, and Price is a number shown in the
            // info pane. Both names match the list's columns.
            part.FacetCategoriesProps = WebHelper.Serialize(new FacetCategoriesProperties { FacetCategories = {
                new FacetCategory { Name = "Color", FacetType = DataSources.FacetType.String, IsShowInFacetPane = true },
                new FacetCategory { Name = "Price", FacetType = DataSources.FacetType.Number, IsShowInInfoPane = true } } });
            return part;
        }

        private static T OnPage<T>(T part) where T : Control
        {
            var context = HttpContext.Current;
            // The Page is constructed with no current HttpContext. The context is then restored
            // and injected into the page's private _context and _request fields, because the page
            // never enters the request pipeline.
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
            // Only the children are rendered, so the part's own wrapper stays out of the HTML
            // being checked.
            foreach (Control child in control.Controls) child.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }

        [Fact]
        public void SilverlightPartEmitsItsHostAndCreateSLScript()
        {
            Start();
            Request("/Documents/Pivot.aspx", "");
            var part = OnPage(Configured(new PivotViewWebPart()));
            // Marking the child controls as created stops CreateChildControls from running again,
            // so the controls that BuildControls adds are the ones rendered.
            typeof(Control).GetProperty("ChildControlsCreated", Any).SetValue(part, true); // as CreateChildControls in browse mode:
            HttpContext.Current = null; // Mono's JavaScriptSerializer reads web.config under a request; the page keeps its request
            typeof(PivotViewWebPart).GetMethod("BuildControls", Any).Invoke(part, null);
            var html = Render(part);
            Assert.Contains("<div id=\"WebPart1_silverlightHost\"", html);
            // createSL receives the host div's id, a width of 100%, a height of 450 and the
            // package URL under the layouts folder.
            Assert.Contains("createSL('WebPart1_silverlightHost', '100%', '450', '/_layouts/15/Prirador.SharePoint.PivotView/Prirador.SharePoint.PivotView.xap?", html);
            // The init parameters are comma-separated name=value pairs: the page URL, the part's
            // ID and the collection handler's path.
            Assert.Contains("webPartUrl=http://127.0.0.1:8080/Documents/Pivot.aspx,webPartId=WebPart1,cxml=CxmlGenerator.cxml", html);
        }

        [Fact]
        public void Html5PartPointsItsViewerAtTheCollection()
        {
            Start();
            Request("/Documents/Pivot.aspx", "");
            var part = OnPage(Configured(new Html5Pivot.Html5Pivot()));
            // RenderHtml5Pivot is private and adds the viewer div to the part's controls.
            typeof(Html5Pivot.Html5Pivot).GetMethod("RenderHtml5Pivot", Any).Invoke(part, null);
            var viewer = part.Controls.OfType<HtmlGenericControl>().Single(c => c.Attributes["class"] == "pivot_ajax_viewer");
            Assert.Equal("http://127.0.0.1:8080/CxmlGenerator.cxml?webPartUrl=http%3a%2f%2f127.0.0.1%3a8080%2fDocuments%2fPivot.aspx&webPartId=WebPart1&WebPartReload=&webUrl=http%3a%2f%2f127.0.0.1%3a8080", viewer.Attributes["data-collection"]);
        }

        private static void SeedProducts(SPWeb web)
        {
            // Lists.Add returns the new list's ID, which is used to fetch the list.
            var list = web.Lists[web.Lists.Add("Products", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Color", SPFieldType.Text, false);
            list.Fields.Add("Price", SPFieldType.Number, false);
            // The two rows are Chair, Red, 40.5 and Desk, Oak, 120.0, added in that order, and the
            // item IDs in the collection follow this order.
            foreach (var row in new[] { new object[] { "Chair", "Red", 40.5 }, new object[] { "Desk", "Oak", 120.0 } })
            {
                var item = list.AddItem();
                item["Title"] = row[0];
                item["Color"] = row[1];
                item["Price"] = row[2];
                item.Update();
            }
            // A configured part is saved onto Documents/Pivot.aspx through the page's web part
            // manager. A handler given that URL and the ID WebPart1 can then load the part's
            // settings.
            web.Lists["Documents"].RootFolder.Files.Add("Pivot.aspx", new byte[0], true).GetLimitedWebPartManager(PersonalizationScope.Shared).SaveChanges(Configured(new PivotViewWebPart()));
        }

        [Fact]
        public void CollectionHandlerGivesTheSeededListsItems()
        {
            var web = Start();
            SeedProducts(web);
            // The query names the saved part by page URL and part ID. The URL is encoded so its
            // colon and slashes survive as a single value.
            var output = Request("/CxmlGenerator.cxml", "webPartUrl=" + HttpUtility.UrlEncode("http://127.0.0.1:8080/Documents/Pivot.aspx") + "&webPartId=WebPart1");
            new CxmlHandler().ProcessRequest(HttpContext.Current);
            var cxml = output.ToString();
            Assert.Contains("<FacetCategory Name=\"Color\" Type=\"String\"", cxml);
            // Item IDs start at 0 in list order, so Chair, added first, is item 0.
            Assert.Contains("<Item Id=\"0\" Name=\"Chair\"", cxml);
            // The Price 120.0 is written as 120.
            Assert.Contains("<Number Value=\"120\" />", cxml);
            Assert.Contains("<String Value=\"Red\" />", cxml);
        }

        /// <summary>Unlicensed, the collection is the freeware edition's that the tool pane states: the first data source, up to 300 items.</summary>
        [Fact]
        public void UnlicensedCollectionGivesTheFirstSourceUpTo300Items()
        {
            var web = Start();
            SeedProducts(web);
            var stock = web.Lists[web.Lists.Add("Stock", "", SPListTemplateType.GenericList)];
            // 301 items is one more than the limit, so any cut shows in the count.
            for (var i = 0; i < 301; i++)
            {
                var item = stock.AddItem();
                item["Title"] = "Part " + i;
                item.Update();
            }
            var part = Configured(new PivotViewWebPart());
            // Stock is the first source and Products the second.
            part.DataSourcesProps = WebHelper.Serialize(new DataSourcesProperties { DataSources = { new DataSourceBase { ListName = "Stock" }, new DataSourceBase { ListName = "Products" } } });
            part.FacetCategoriesProps = WebHelper.Serialize(new FacetCategoriesProperties());
            web.Lists["Documents"].RootFolder.Files.Add("Stock.aspx", new byte[0], true).GetLimitedWebPartManager(PersonalizationScope.Shared).SaveChanges(part);
            var output = Request("/CxmlGenerator.cxml", "webPartUrl=" + HttpUtility.UrlEncode("http://127.0.0.1:8080/Documents/Stock.aspx") + "&webPartId=WebPart1");
            new CxmlHandler().ProcessRequest(HttpContext.Current);
            var cxml = output.ToString();
            // The 301 Stock items yield exactly 300 Item elements.
            Assert.Equal(300, System.Text.RegularExpressions.Regex.Matches(cxml, "<Item ").Count);
            // None of Products' items appear, because only the first source is read.
            Assert.DoesNotContain("Name=\"Chair\"", cxml);
        }

        [Fact]
        public void CacheJobRebuildsTheCachesThatAreDue()
        {
            var web = Start();
            SeedProducts(web);
            const string url = "http://127.0.0.1:8080/Documents/Pivot.aspx";
            // The start is an hour ahead, so the schedule is not yet due on the first pass.
            var start = DateTime.Now.AddHours(1);
            CacheHelper.SaveSetings(web, "WebPart1", url, new TimerSettings { TimerType = TimerType.Daily, DailyRecur = 1, DailyStartTime = start }, true);
            // Exactly one job of this name must exist in the web application after the settings
            // are saved.
            var job = web.Site.WebApplication.JobDefinitions.Cast<SPJobDefinition>().Single(j => j.Name == "PriradorPivotCacheSettingsJobId");
            // Execute is called directly for a single pass instead of waiting for the timer.
            job.Execute(Guid.Empty);
            Assert.False(CacheHelper.CachedOutputExists(web, "WebPart1", url)); // due at its start only
            // The cache manager's Rebuild makes it due now (CacheSettingsManager.SetRebuild).
            var item = CacheHelper.GetCurrentListItems(CacheHelper.GetSPListCache(web), "WebPart1");
            // Setting NextRuntime to now in the cache list item makes the cache due on the next
            // pass.
            item["NextRuntime"] = DateTime.Now;
            item.Update();
            job.Execute(Guid.Empty);
            // The rebuilt output is stored as UTF-8 collection XML that holds the seeded Desk
            // item.
            Assert.Contains("Name=\"Desk\"", System.Text.Encoding.UTF8.GetString(CacheHelper.GetCachedOutput(web, "WebPart1", url)));
            var cache = CacheHelper.GetList(web).Single();
            // After the run, the next runtime is again the schedule's start, an hour ahead, and
            // LastRuntime has been set.
            Assert.Equal(start, cache.NextRuntime);
            Assert.NotEqual(DateTime.MinValue, cache.LastRuntime);
        }

        [Fact]
        public void DirectoryAndUserDirectorySourcesGiveTheirEntries()
        {
            var web = Start();
            var part = Configured(new PivotViewWebPart());
            using (var directory = new FakeDirectory())
            {
                // Each Add takes a DN followed by pairs of attribute names and values.
                directory.Add("CN=John Doe,CN=Users,DC=example,DC=test", "objectClass", "user", "cn", "John Doe", "mail", "jdoe@example.test", "department", "Sales");
                directory.Add("CN=Sales,CN=Users,DC=example,DC=test", "objectClass", "group", "cn", "Sales");
                // The AD source uses an LDAP URL on the fake directory's port, with a filter that
                // matches users only.
                part.DataSourcesProps = WebHelper.Serialize(new DataSourcesProperties { DataSources = { new DataSourceBase { DataSourceType = DataSources.SourceType.AD,
                    ConnectionString = "LDAP://127.0.0.1:" + directory.Port + "/DC=example,DC=test", Query = "(objectClass=user)" } } });
                // The assertions show that the facet E-mail is filled from the entry's mail
                // attribute. The department facet is read under its own name.
                part.FacetCategoriesProps = WebHelper.Serialize(new FacetCategoriesProperties { FacetCategories = {
                    new FacetCategory { Name = "E-mail", FacetType = DataSources.FacetType.String }, new FacetCategory { Name = "department", FacetType = DataSources.FacetType.String } } });
                var cxml = PivotHttpHandlers.GetCollection(web, part).ToString();
                // Each item is named from its cn and links to its LDAP path. The scheme is
                // lower-cased in the check so its case does not matter.
                Assert.Contains("Name=\"John Doe\" Href=\"ldap://127.0.0.1:" + directory.Port + "/CN=John Doe,CN=Users,DC=example,DC=test\"", cxml.Replace("LDAP://", "ldap://"));
                Assert.Contains("<String Value=\"jdoe@example.test\" />", cxml);
                Assert.Contains("<String Value=\"Sales\" />", cxml);
                // The Sales group fails the filter, so Sales appears only as John Doe's department
                // value.
                Assert.DoesNotContain("Name=\"Sales\"", cxml);
            }
            // A user added to the site's user information list feeds the UserDirectory source.
            var user = web.SiteUserInfoList.AddItem();
            user["Title"] = "Jane Roe";
            user["Name"] = "example\\jroe";
            user.Update();
            part.DataSourcesProps = WebHelper.Serialize(new DataSourcesProperties { DataSources = { new DataSourceBase { DataSourceType = DataSources.SourceType.UserDirectory } } });
            part.FacetCategoriesProps = WebHelper.Serialize(new FacetCategoriesProperties { FacetCategories = { new FacetCategory { Name = "Name", FacetType = DataSources.FacetType.String } } });
            var users = PivotHttpHandlers.GetCollection(web, part).ToString();
            Assert.Contains("Name=\"Jane Roe\"", users);
            // The Name facet carries the login name with its backslash intact.
            Assert.Contains("<String Value=\"example\\jroe\" />", users);
        }

        [Fact]
        public void FeatureRegistersTheHandlersAndTheProduct()
        {
            Start();
            var config = HostRuntime.Site.WebApplication.WebConfig;
            // The handler for .cxml is registered in both the classic and the integrated handler
            // sections of the web application's web.config.
            Assert.NotNull(config.SelectSingleNode("configuration/system.web/httpHandlers/add[@path='*.cxml']"));
            Assert.NotNull(config.SelectSingleNode("configuration/system.webServer/handlers/add[@name='PriradorPivot_DZC']"));
            // The feature records its package name in this farm property.
            Assert.Contains("Prirador.SharePoint.PivotView.wsp", SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"] as string);
        }

        /// <summary>The web part and its editor parts once through the host's own web server.</summary>
        [Fact]
        public void HostShowsThePartAndAppliesItsEditorParts()
        {
            // The page loads a part of the type given by its assembly-qualified name. While
            // unconfigured, the part asks the user to open the tool pane.
            var path = "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(PivotViewWebPart).AssemblyQualifiedName);
            Assert.Contains("open the tool pane", HostSite.Get(path));
            // With edit=1 the page shows edit mode, where the unlicensed notice appears.
            var edit = HostSite.Get(path + "&edit=1");
            Assert.Contains("Prirador PivotView WebPart in edit mode", edit);
            Assert.Contains("is expired", edit);
            // Apply: the collection, actions and facet/data source editors write their settings into the part, which then shows its viewer.
            HostSite.Post(path + "&edit=1", edit, null, "tbxName", "Products", "tbActionName", "Order", "$cbActionEnabled", "on", "Apply", "Apply");
            // In browse mode, actionName, actionDescr and actionInNewWindow appear among the init
            // parameters. The description is empty and the flag is False, because only the name
            // and the enabled box were posted.
            var browse = HostSite.Get(path);
            Assert.Contains("createSL('WebPart1_silverlightHost'", browse);
            Assert.Contains("actionName=Order,actionDescr=,actionInNewWindow=False", browse);
            // The cache manager page shows the unlicensed notice too.
            Assert.Contains("is expired", HostSite.Get("/_layouts/15/Prirador.SharePoint.PivotView/CacheSettingsManager.aspx"));
        }

        /// <summary>The tool parts' texts come from the part's resource file (Resources/Prirador.SharePoint.PivotView.resx, in the host's 14\Resources), not as their keys.</summary>
        [Fact]
        public void HostShowsTheToolPartsTextsFromTheResourceFile()
        {
            var edit = HostSite.Get("/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(PivotViewWebPart).AssemblyQualifiedName) + "&edit=1");
            Assert.Contains("Add a facet category", edit);
            // No unresolved $Resources: key may remain anywhere in the page.
            Assert.DoesNotContain("$Resources:", edit);
        }

        /// <summary>
        /// From the host end to end: the quick set-up (a list and its columns), Apply, and the viewer's collection (CxmlGenerator.cxml).
        /// Needs three host changes (report 20.s3): the feature's HTTP handlers mapped, the page's web part kept on the page, editors synced
        /// only when opened and after Apply. Tried on a copy of the host with them.
        /// </summary>
        [Fact]
        public void HostServesTheCollectionOfAQuickSetUpPart()
        {
            var path = "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(Html5Pivot.Html5Pivot).AssemblyQualifiedName);
            // Each Post submits the previous page's form with the named fields. This first post
            // opens the quick data-source set-up.
            var page = HostSite.Post(path + "&edit=1", HostSite.Get(path + "&edit=1"), "lbtnQuickDS");
            // The quick set-up names the Products list and its Color column, and Generate builds
            // the data source and facets from them.
            page = HostSite.Post(path + "&edit=1", page, null, "qsSPList$tbListName", "Products", "qsSPList$tbColumns", "Color", "btnGenerate", "Generate");
            // Apply saves the collection name My products.
            HostSite.Post(path + "&edit=1", page, null, "tbxName", "My products", "Apply", "Apply");
            // The browse page's data-collection attribute is HTML-encoded, so it is decoded before
            // being used as a URL.
            var collection = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(HostSite.Get(path), "data-collection=\"([^\"]*)\"").Groups[1].Value);
            // Only the path and query are requested, because HostSite addresses its own server.
            var cxml = HostSite.Get(new Uri(collection).PathAndQuery);
            Assert.Contains("<Collection Name=\"My products\"", cxml);
            // Desk, the second item, has ID 1.
            Assert.Contains("<Item Id=\"1\" Name=\"Desk\"", cxml);
            Assert.Contains("<String Value=\"Oak\" />", cxml);
        }

        /// <summary>The cache schedule page holds 047's TimeControl: the part's (daily) schedule, no hourly choice; OK saves it and registers the cache job.</summary>
        [Fact]
        public void CacheSettingsPageSchedulesThroughTheTimeControl()
        {
            // The page is addressed by the saved part's page path and part ID.
            const string path = "/_layouts/15/Prirador.SharePoint.PivotView/CacheSettings.aspx?webPartUrl=/Documents/Pivot.aspx&webPartId=WebPart1";
            var page = HostSite.Get(path);
            Assert.Contains("<option selected=\"selected\" value=\"Daily\">", page);
            Assert.DoesNotContain("value=\"Hourly\"", page);
            // The daily recurrence box shows 1.
            Assert.Matches("value=\"1\" name=\"[^\"]*tbxDailyRecur\"", page);
            HostSite.Post(path, page, null, "tbxDailyRecur", "2", "btnOK", "OK");
            // Saving redirects to the cache manager page, which HostSite.Location reports.
            Assert.Equal("/_layouts/15/Prirador.SharePoint.PivotView/CacheSettingsManager.aspx", HostSite.Location);
            Assert.Contains("Prirador PivotView cache", HostSite.Get("/JobsPage.aspx"));
        }
    }
}
