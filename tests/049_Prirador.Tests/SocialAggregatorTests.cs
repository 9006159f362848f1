using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.SocialAggregator.DataSources;
using Prirador.SocialAggregator.Dto;
using SharePointHost;
using Prirador.Tests.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SocialAggregator.Tests
{
    /// <summary>
    /// The Social Aggregator's jobs on the host's farm: an RSS feed served by the test on loopback, Twitter by the
    /// in-memory TweetSharp stand-in. The licence gates only the web part's stream; the service and tool parts are not gated.
    /// </summary>
    public class SocialAggregatorTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            // A worker request of the host's folder, so that Server.MapPath finds /_layouts there.
            HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("/Feeds.aspx", "", new StringWriter()));
            return web;
        }

        /// <summary>The web part on a page with one source; the client's view of its sources, as the page's script sends it.</summary>
        private static ClientFeedDataSources PartWith(SPWeb web, FeedDataSource source)
        {
            var part = new SocialAggregatorWebPart { DataSources = new FeedDataSources { DataSource = new List<FeedDataSource> { source } } };
            web.GetLimitedWebPartManager("/Feeds.aspx", PersonalizationScope.Shared).AddWebPart(part, "", 0);
            return new ClientFeedDataSources { WebId = web.ID.ToString(), AsmxPath = web.Url, PageUrl = "/Feeds.aspx", StorageId = part.StorageKey,
                DataSource = new List<ClientFeedDataSource> { new ClientFeedDataSource { ID = source.ID, Name = source.Name, DataSourceType = source.DataSourceType } } };
        }

        /// <summary>Serves the feed once on this machine; its URL.</summary>
        private static string ServeOnce(HttpListener listener, string contentType, string feed)
        {
            var port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                var context = listener.GetContext();
                var bytes = Encoding.UTF8.GetBytes(feed);
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            return "http://127.0.0.1:" + port + "/feed.xml";
        }

        [Fact]
        public void LoadFeedsReturnsTheRssItemsNewestFirst()
        {
            var web = Start();
            var listener = new HttpListener();
            var source = new FeedDataSource { Name = "News", DataSourceType = "RSS" };
            source.DataSourceParams["_url"] = ServeOnce(listener, "application/rss+xml", "<rss version='2.0'><channel><title>News</title><link>http://127.0.0.1/</link><description>d</description>"
                + "<item><title>Older</title><link>http://127.0.0.1/1</link><description>one</description><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>"
                + "<item><title>Newer</title><link>http://127.0.0.1/2</link><description>two</description><pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate></item></channel></rss>");
            source.DataSourceParams["DisplayMode"] = "Plain text";
            var feeds = new FeedWebService().LoadFeeds("2000.1.1.0.0.0", PartWith(web, source), false);
            listener.Stop();
            Assert.True(feeds.Items.Length == 2, string.Join(" | ", feeds.Items.Select(i => i.Html)));
            Assert.Contains("Newer", feeds.Items[0].Html);
            Assert.Contains("Older", feeds.Items[1].Html);
        }

        [Fact]
        public void LoadFeedsShowsAtomEntriesWithoutSummaryByTheirUpdatedDate()
        {
            var web = Start();
            var listener = new HttpListener();
            var source = new FeedDataSource { Name = "News", DataSourceType = "RSS" };
            source.DataSourceParams["_url"] = ServeOnce(listener, "application/atom+xml", "<feed xmlns='http://www.w3.org/2005/Atom'><title>News</title><id>urn:news</id><updated>2024-01-02T10:00:00Z</updated>"
                + "<entry><title>Older</title><id>urn:1</id><updated>2024-01-01T10:00:00Z</updated><content>one</content></entry>"
                + "<entry><title>Newer</title><id>urn:2</id><updated>2024-01-02T10:00:00Z</updated><content>two</content></entry></feed>");
            source.DataSourceParams["DisplayMode"] = "HTML";
            var feeds = new FeedWebService().LoadFeeds("2000.1.1.0.0.0", PartWith(web, source), false);
            listener.Stop();
            Assert.True(feeds.Items.Length == 2, string.Join(" | ", feeds.Items.Select(i => i.Html)));
            Assert.Contains("Newer", feeds.Items[0].Html);
        }

        [Fact]
        public void UpdateFeedPostsATweetAndDeleteFeedRemovesIt()
        {
            var web = Start();
            var source = new FeedDataSource { Name = "Tweets", DataSourceType = "Twitter" };
            source.DataSourceParams["_pin"] = "1234";
            source.DataSourceParams["_Token"] = "prirador";
            source.DataSourceParams["_TokenSecret"] = "secret";
            source.DataSourceParams["_screenname"] = "prirador";
            var sources = PartWith(web, source);
            var posted = new FeedWebService().UpdateFeed(sources, sources.DataSource[0], "Hello from the host");
            Assert.False(posted.IsError, posted.ErrorMessage);
            var feeds = new FeedWebService().LoadFeeds("2000.1.1.0.0.0", sources, false);
            Assert.True(feeds.Items.Count(i => i.Html.Contains("Hello from the host")) == 1, string.Join(" | ", feeds.Items.Select(i => i.Html)));
            var item = feeds.Items.Single(i => i.Html.Contains("Hello from the host"));
            Assert.False(new FeedWebService().DeleteFeed(sources, sources.DataSource[0], item.Id).IsError);
            Assert.DoesNotContain(new FeedWebService().LoadFeeds("2000.1.1.0.0.0", sources, false).Items, i => i.Html.Contains("Hello from the host"));
        }

        /// <summary>A feed cached while another request adds a key's lock: the cache waits for the lock registry, not reading it mid-write.</summary>
        [Fact]
        public void CacheInsertWaitsWhileTheLockRegistryIsWritten()
        {
            var registry = (System.Threading.ReaderWriterLockSlim)typeof(Caching.CacheHelper).Assembly.GetType("Prirador.SocialAggregator.Caching.LockedCache")
                .GetField("RWLock", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            var written = new System.Threading.ManualResetEventSlim();
            var done = new System.Threading.ManualResetEventSlim();
            new System.Threading.Thread(() => { registry.EnterWriteLock(); written.Set(); done.Wait(); registry.ExitWriteLock(); }).Start();
            written.Wait();
            var insert = Task.Run(() => Caching.CacheHelper.Insert("feed-news", "items", TimeSpan.FromMinutes(1)));
            Assert.False(insert.Wait(300));
            done.Set();
            Assert.True(insert.Wait(5000));
        }

        [Fact]
        public void FeatureAddsTheScriptResourceHandlerAndRegistersTheProduct()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            Assert.Contains(HostRuntime.Site.WebApplication.WebConfigModifications, m => m.Name == "add[@path='ScriptResource.axd']");
            Assert.Contains(new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Social Aggregator");
        }

        [Fact]
        public void SettingsToolPartApplyStoresTheMaxDisplayCountAndTheXsl()
        {
            const string edit = "/WebPartPage.aspx?type=Prirador.SocialAggregator.SocialAggregatorWebPart%2c+Prirador.SocialAggregator&edit=1";
            HostSite.Post(edit, HostSite.Get(edit), null, "MaxDisplayCount", "7", "DataSourceXslEditor$_EDITOR", "<xsl:stylesheet version=\"1.0\"/>", "Apply", "Apply");
            Assert.Contains("value=\"7\"", System.Text.RegularExpressions.Regex.Match(HostSite.Get(edit), "<input[^>]*MaxDisplayCount[^>]*>").Value);
            Assert.Contains("value=\"&lt;xsl:stylesheet version=&quot;1.0&quot;/>\"", HostSite.Get(edit));
            // A count left blank keeps the saved one; the rest is still applied.
            HostSite.Post(edit, HostSite.Get(edit), null, "MaxDisplayCount", "", "DataSourceXslEditor$_EDITOR", "<xsl:stylesheet version=\"2.0\"/>", "Apply", "Apply");
            Assert.Contains("value=\"7\"", System.Text.RegularExpressions.Regex.Match(HostSite.Get(edit), "<input[^>]*MaxDisplayCount[^>]*>").Value);
            Assert.Contains("value=\"&lt;xsl:stylesheet version=&quot;2.0&quot;/>\"", HostSite.Get(edit));
        }

        [Fact]
        public void DataToolPartSavesANewRssSource()
        {
            const string edit = "/WebPartPage.aspx?type=Prirador.SocialAggregator.SocialAggregatorWebPart%2c+Prirador.SocialAggregator&edit=1";
            var page = HostSite.Post(edit, HostSite.Get(edit), "$CreateNewDataSourceButton");
            page = HostSite.Post(edit, page, null, "DataSourceName", "Local news", "RSSUrlTextBox", "http://127.0.0.1:9/feed.xml", "MaxItemsTextBox", "5", "SaveButton", "Save");
            HostSite.Post(edit, page, null, "Apply", "Apply");
            Assert.Contains("Local news", HostSite.Get(edit));
        }

        [Fact]
        public void DataToolPartMovesASourceUp()
        {
            const string edit = "/WebPartPage.aspx?type=Prirador.SocialAggregator.SocialAggregatorWebPart%2c+Prirador.SocialAggregator&edit=1";
            var page = HostSite.Get(edit);
            foreach (var name in new[] { "First", "Second" })
            {
                page = HostSite.Post(edit, page, "$CreateNewDataSourceButton");
                page = HostSite.Post(edit, page, null, "DataSourceName", name, "RSSUrlTextBox", "http://127.0.0.1:9/" + name, "SaveButton", "Save");
            }
            var up = System.Text.RegularExpressions.Regex.Match(page, "Second</td>.*?__doPostBack\\(&#39;([^&]*SourceListUpLinkButton)&#39;", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            page = HostSite.Post(edit, page, up);
            Assert.True(page.IndexOf("Second</td>") < page.IndexOf("First</td>"));
        }

        [Fact]
        public void WebPartAsksForTheToolPaneOrShowsItsBannerAndShowsItsToolParts()
        {
            var page = HostSite.Get("/WebPartPage.aspx?type=Prirador.SocialAggregator.SocialAggregatorWebPart%2c+Prirador.SocialAggregator&edit=1");
            // The host keeps the part's settings per type: once a test saved a source, the stream's licence banner shows instead.
            Assert.True(page.Contains("open the tool pane") || page.Contains("spanPriradorLicense"));
            Assert.Contains("MaxDisplayCount", page);
            Assert.Contains("CreateNewDataSourceButton", page);
            // The data tool part draws its own title, read from the part's resources.
            Assert.Contains("&nbsp;&nbsp;Data sources</a>", page);
            // So do its own texts (the new source's link).
            Assert.Contains(">Create a new data source</a>", page);
        }
    }
}
