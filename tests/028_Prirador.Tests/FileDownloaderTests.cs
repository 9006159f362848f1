using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using Prirador.SharePoint.FileDownloader.Api;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.FileDownloader.Tests
{
    /// <summary>Bulk File Download's archive API (Api/Download.ashx, which has no licence check) on the host's farm.</summary>
    public class FileDownloaderTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string SiteUrl = "http://127.0.0.1:8080";

        private static SPList Start()
        {
            HostRuntime.Start(HostRoot, SiteUrl);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            var library = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            library.RootFolder.Files.Add("a.txt", Encoding.UTF8.GetBytes("alpha"), true);
            library.RootFolder.Files.Add("b.txt", Encoding.UTF8.GetBytes("beta"), true);
            library.RootFolder.Files.Add("c.txt", Encoding.UTF8.GetBytes("gamma"), true);
            return library;
        }

        /// <summary>Calls Api/Download.ashx with this query; returns what it writes.</summary>
        private static string Call(string query)
        {
            var output = new StringWriter();
            var context = new HttpContext(new HttpRequest("", SiteUrl + "/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Download.ashx", query), new HttpResponse(output));
            HttpContext.Current = context;
            new Download().ProcessRequest(context);
            return output.ToString();
        }

        [Fact]
        public void ArchivePacksTheChosenFilesAndReportsCompletion()
        {
            var library = Start();
            var ids = string.Join(",", library.Items.Where(i => i.File != null && i.File.Name != "c.txt").Select(i => i.ID));
            var id = Call("action=archive&listID=" + library.ID + "&items=" + ids + "&archiveName=pack");
            Assert.Equal("true", Call("action=isCompleted&path=" + id));
            var zipPath = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "Prirador.FileDownloader"), id + "#*").Single();
            Assert.EndsWith(id + "#pack#.zip", zipPath);
            using (var zip = new ZipFile(zipPath))
                Assert.Equal(new[] { "a.txt", "b.txt" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void ArchiveWithoutItemsAnswersAFault()
        {
            var library = Start();
            var fault = Call("action=archive&listID=" + library.ID);
            Assert.StartsWith("{\"Message\":", fault);
            Assert.Contains("items", fault);
        }

        [Fact]
        public void HostShowsTheWebPartsLicenceNoticeAndTheArchiveApiAnswers()
        {
            var page = HostSite.Get("/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts.FileDownloaderWebPart,+Prirador.SharePoint.FileDownloader");
            Assert.Contains("open the tool pane", page);
            var fault = Assert.ThrowsAny<Exception>(() => HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Download.ashx?action=nothing"));
            Assert.Equal("{\"Message\":\"Unknow action: nothing\"}", fault.Message);
        }

        [Fact]
        public void SpfxLicenceCheckAnswersTheExpiredNotice()
        {
            var answer = HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Spfx.ashx?action=checklicense");
            // The host passes a flushed response's chunk framing into the body (ResponseJson flushes): hence Contains.
            Assert.Contains("{\"Status\":false,\"Message\":\"Your License of Prirador Bulk File Download is expired.", answer);
        }

        [Fact]
        public void UnlicensedDownloaderSendsToTheDialogWithItsNotice()
        {
            // Source: the site collection as the host's farm names it (web.config Host.Url).
            var query = "list=" + HostSite.ListId("Docs") + "&items=1&Source=http://127.0.0.1:8080";
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(HostSite.Url + "/_layouts/15/Prirador.SharePoint.FileDownloader/Downloader.aspx?" + query);
            request.AllowAutoRedirect = false;
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                Assert.Contains("/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?list=", response.Headers["Location"]);
            var page = HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?" + query);
            Assert.Contains("Your License of Prirador Bulk File Download Web Part is expired.", page);
        }

        [Fact]
        public void HostActivatesTheFeatures()
        {
            var home = HostSite.Get("/");
            Assert.Contains("Feature Prirador Bulk File Download web parts: activated", home);
            Assert.Contains("Feature Prirador Bulk File Download registration: activated", home);
        }
    }
}
