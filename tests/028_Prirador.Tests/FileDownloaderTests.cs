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

        /// <summary>Calls Api/Download.ashx (or another handler) with this query; returns what it writes.</summary>
        private static string Call(string query, IHttpHandler handler = null)
        {
            var output = new StringWriter();
            var context = new HttpContext(new HttpRequest("", SiteUrl + "/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Download.ashx", query), new HttpResponse(output));
            HttpContext.Current = context;
            (handler ?? new Download()).ProcessRequest(context);
            return output.ToString();
        }

        [Fact]
        public void SpfxAnswersTheListsVisibleFieldsAndViews()
        {
            var library = Start();
            var fields = Call("action=getfields&listID=" + library.ID, new Spfx());
            Assert.Contains("\"FieldInternalName\":\"Title\"", fields);
            Assert.DoesNotContain(library.Fields.Cast<SPField>().Where(f => f.Hidden), f => fields.Contains("\"FieldInternalName\":\"" + f.InternalName + "\""));
            Assert.Contains("\"ID\":\"" + library.DefaultView.ID, Call("action=getviews&listID=" + library.ID, new Spfx()));
        }

        [Fact]
        public void RegistrationCopiesTheSpfxScriptIntoTheSetupFolderWithoutErrors()
        {
            Start();
            Assert.DoesNotContain(HostRuntime.Errors, e => e.Contains("Bulk File Download"));
            Assert.True(HostRuntime.Features.Where(f => f.DisplayName.Contains("Bulk File Download")).All(HostRuntime.IsActivated));
            Assert.True(File.Exists(Microsoft.SharePoint.Utilities.SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS\Next\odspnext\@microsoft\sp-core-library.js")));
        }

        [Fact]
        public void AttachmentsAnswersTheAttachmentsFullAddressOrAFault()
        {
            Start();
            var web = HostRuntime.Site.RootWeb;
            var list = web.Lists[web.Lists.Add("Notes", "", SPListTemplateType.GenericList)];
            var item = list.AddItem();
            item["Title"] = "note";
            item.Update();
            item.Attachments.Add("x.txt", Encoding.UTF8.GetBytes("x"));
            var query = "listID=" + list.ID + "&id=" + item.ID + "&name=";
            var answer = Call(query + "X.TXT", new Attachments());
            Assert.StartsWith("{\"Url\":\"" + SiteUrl + "/", answer);
            Assert.Contains("/Attachments/" + item.ID + "/X.TXT\"", answer);
            Assert.EndsWith("\"Size\":1}", answer);
            Assert.Equal("{\"Message\":\"attachment not found\"}", Call(query + "y.txt", new Attachments()));
        }

        [Fact]
        public void ActionMenuOpensTheDialogWithTheSelectedItems()
        {
            var library = Start();
            Call("");
            var view = new Microsoft.SharePoint.WebPartPages.XsltListViewWebPart { ListId = library.ID, ViewGuid = library.DefaultView.ID.ToString("B") };
            var menu = new DownloadFilesActionMenu();
            view.Controls.Add(menu);
            var item = (Microsoft.SharePoint.WebControls.MenuItemTemplate)menu.FindControl("FileDownloader");
            Assert.Contains("_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?items=' + myItems + '&list=' +  listId", item.ClientOnClickScript);
            Assert.Contains("var listId = '" + library.ID + "'", item.ClientOnClickScript);
            Assert.Contains("Download files", HostSite.Get("/ListPage.aspx?list=Docs"));
        }

        [Fact]
        public void UnlicensedClientPageAndWebPartShowTheExpiredNotice()
        {
            Assert.Contains("Your License of Prirador Bulk File Download is expired.", HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Pages/FileDownload.aspx?List=" + HostSite.ListId("Docs")));
            Assert.Contains("Your License of Prirador Bulk File Download is expired.", HostSite.Get("/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.FileDownloadWebPart,+Prirador.SharePoint.FileDownloader"));
        }

        [Fact]
        public void ClientPagePastItsCheckHandsTheControlTheListsSettings()
        {
            var id = HostSite.ListId("Docs");
            var page = HostSite.Get("/FileDownloadBehindTheCheck.aspx?List={" + id + "}&items=1,x,3");
            var settings = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(page, "hfWebPartProperties\" value=\"([^\"]*)\"").Groups[1].Value);
            Assert.Contains("\"ListId\":\"" + id + "\"", settings);
            Assert.Contains("\"SelectedItems\":[1,3]", settings);
        }

        [Fact]
        public void WebPartsEditorPartAppliesItsSettings()
        {
            var path = "/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.FileDownloadWebPart,+Prirador.SharePoint.FileDownloader&edit=1";
            var page = HostSite.Get(path);
            Assert.Contains(">Docs</option>", page);
            HostSite.Post(path, page, "Apply", "txbFileSize", "5", "txbItemCount", "7");
            page = HostSite.Get(path);
            Assert.Equal("5", HostSite.InputValue(page, "txbFileSize"));
            Assert.Equal("7", HostSite.InputValue(page, "txbItemCount"));
        }

        [Fact]
        public void DownloaderWebPartOnAListsRootFolderGoesPastItsChecks()
        {
            var path = "/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts.FileDownloaderWebPart,+Prirador.SharePoint.FileDownloader";
            HostSite.Post(path + "&edit=1", HostSite.Get(path + "&edit=1"), "Apply", "ddlList", HostSite.ListId("Docs"));
            var page = HostSite.Get(path);
            Assert.DoesNotContain("open the tool pane", page);
            Assert.Contains("Your License of Prirador Bulk File Download Web Part is expired.", page);
        }

        [Fact]
        public void WebPartsEditorPartKeepsNoLimitsWhenAppliedAgain()
        {
            var path = "/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.FileDownloadWebPart,+Prirador.SharePoint.FileDownloader&edit=1";
            HostSite.Post(path, HostSite.Get(path), "Apply", "txbFileSize", "", "txbItemCount", "");
            HostSite.Post(path, HostSite.Get(path), "Apply");
            var page = HostSite.Get(path);
            Assert.True(string.IsNullOrEmpty(HostSite.InputValue(page, "txbFileSize")));
            Assert.True(string.IsNullOrEmpty(HostSite.InputValue(page, "txbItemCount")));
        }

        [Fact]
        public void FarmSettingsPageSavesTheFarmsSettingsAndListSettingsAreLicensed()
        {
            const string Pages = "/_layouts/15/Prirador.SharePoint.FileDownloader/Pages/";
            var path = Pages + "FileDownloadSettings.aspx?scope=0";
            var page = HostSite.Get(path);
            // Save then sends to the web's address as the farm names it (port 8080), which this test's host does not serve.
            try { HostSite.Post(path, page, "btnSave", "txbFileSizeLimit", "42", "txbItemCount", "9"); } catch (Exception) { }
            page = HostSite.Get(path);
            Assert.Equal("42", HostSite.InputValue(page, "txbFileSizeLimit"));
            Assert.Equal("9", HostSite.InputValue(page, "txbItemCount"));
            Assert.Contains("Your License of Prirador Bulk File Download is expired.", HostSite.Get(Pages + "FileDownloadSettings.aspx?listId=" + HostSite.ListId("Docs")));
            Assert.Contains("Archive name", HostSite.Get(Pages + "ArchiveConfig.aspx"));
        }

        [Fact]
        public void RequestTimeoutPageSetsTheWebApplicationsTimeoutPastItsCheck()
        {
            Assert.Contains("Your License of Prirador Bulk File Download is expired.", HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Pages/FileDownloadRequestTimeout.aspx"));
            var page = HostSite.Get("/RequestTimeoutBehindTheCheck.aspx");
            Assert.Equal("100", HostSite.InputValue(page, "txbRequestTimeout"));
            page = HostSite.Post("/RequestTimeoutBehindTheCheck.aspx", page, "btnOk", "txbRequestTimeout", "90.5");
            Assert.Equal("90.5", HostSite.InputValue(page, "txbRequestTimeout"));
        }

        [Fact]
        public void CamlBuilderControlShowsTheFilterBuilder()
        {
            var control = HostSite.Get("/ControlPage.aspx?path=/CamlBuilderSetUpByItsOwner.ascx");
            Assert.Contains("function hideShow(idSender)", control);
            Assert.Contains("attachEventToMainContainer", control);
            Assert.Contains("btnCamlQuery", control);
        }

        [Fact]
        public void DialogsControlPastItsCheckZipsTheCheckedFiles()
        {
            var client = new System.Net.WebClient();
            var zip = client.DownloadData(HostSite.Url + "/ControlPage.aspx?path=/BulkDownloaderBehindTheCheck.ascx");
            Assert.Equal("attachment; filename=\"Docs.zip\";", client.ResponseHeaders["Content-Disposition"]);
            using (var archive = new ZipFile(new MemoryStream(zip)))
                Assert.Equal("a.txt", archive.Cast<ZipEntry>().Single().Name);
        }

        [Fact]
        public void DownloaderPastItsCheckZipsTheChosenFiles()
        {
            var query = "list=" + HostSite.ListId("Docs") + "&items=2&Source=http://127.0.0.1:8080";
            var client = new System.Net.WebClient();
            var zip = client.DownloadData(HostSite.Url + "/DownloaderBehindTheCheck.aspx?" + query);
            Assert.Equal("attachment; filename=\"Docs.zip\";", client.ResponseHeaders["Content-Disposition"]);
            using (var archive = new ZipFile(new MemoryStream(zip)))
                Assert.Equal("a.txt", archive.Cast<ZipEntry>().Single().Name);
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
        public void HostsArchiveApiAnswersAnUnknownActionsFault()
        {
            var fault = Assert.ThrowsAny<Exception>(() => HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Download.ashx?action=nothing"));
            Assert.Equal("{\"Message\":\"Unknow action: nothing\"}", fault.Message);
        }

        [Fact]
        public void WebPartsEditorPartLinksTheChosenList()
        {
            var path = "/WebPartPage.aspx?type=Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts.FileDownloaderWebPart,+Prirador.SharePoint.FileDownloader";
            Assert.Contains("open the tool pane", HostSite.Get(path));
            var page = HostSite.Get(path + "&edit=1");
            Assert.Contains(">Docs</option>", page);
            HostSite.Post(path + "&edit=1", page, "Apply", "ddlList", HostSite.ListId("Docs"));
            page = HostSite.Get(path);
            Assert.DoesNotContain("open the tool pane", page);
            Assert.Contains("Your License of Prirador Bulk File Download Web Part is expired.", page);
        }

        [Fact]
        public void SpfxLicenceCheckAnswersTheExpiredNotice()
        {
            var answer = HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/Api/Spfx.ashx?action=checklicense");
            // The handler flushes its answer (ResponseJson): the body is the JSON alone, with no chunk framing in it.
            Assert.StartsWith("{\"Status\":false,\"Message\":\"Your License of Prirador Bulk File Download is expired.", answer);
            Assert.EndsWith("}", answer);
        }

        [Fact]
        public void UnlicensedDownloaderSendsToTheDialogWithItsNotice()
        {
            // Source: the site collection as the host's farm names it (web.config Host.Url).
            var query = "list=" + HostSite.ListId("Docs") + "&items=1&Source=http://127.0.0.1:8080";
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(HostSite.Url + "/_layouts/15/Prirador.SharePoint.FileDownloader/Downloader.aspx?" + query);
            request.AllowAutoRedirect = false;
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                Assert.StartsWith("/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?list=", response.Headers["Location"]);
            var page = HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?" + query);
            Assert.Contains("Your License of Prirador Bulk File Download Web Part is expired.", page);
        }

        [Fact]
        public void FastSearchServiceAnswersTheLibrarysMatchingItems()
        {
            // SiteUrl: the site collection as the host's farm names it.
            var answer = HostSite.Get("/_layouts/15/Prirador.SharePoint.FileDownloader/FastSearchService.aspx?SiteUrl=http://127.0.0.1:8080&ListId=" + HostSite.ListId("Plans") + "&SearchQuery=review");
            Assert.StartsWith("{\"priradorResponse\":{\"query\":\"review\",\"type\":\"library\",\"items\":[{\"name\":\"review.txt\",\"urlItem\":", answer);
            Assert.DoesNotContain("write.txt", answer);
            Assert.EndsWith("}],\"count\":\"1\"}}", answer);
        }

        [Fact]
        public void HostActivatesTheFeatures()
        {
            var home = HostSite.Get("/");
            Assert.Contains("Feature Prirador Bulk File Download web parts: activated", home);
            Assert.Contains("Feature Prirador Bulk File Download registration: activated", home);
        }
    }

    /// <summary>The dialog's BulkDownloaderControl past its licence check: bound to Docs with its file a.txt checked (as FileDownloader.aspx
    /// hands it the items), then its Download button's work.</summary>
    public class BulkDownloaderBehindTheCheck : BulkDownloaderControl
    {
        protected override void OnLoad(EventArgs e)
        {
            var docs = SPContext.Current.Web.Lists["Docs"];
            if (docs.RootFolder.Files.Count == 0) docs.RootFolder.Files.Add("a.txt", Encoding.UTF8.GetBytes("alpha"), true);
            SourceSiteUrl = SPContext.Current.Site.Url;
            SourceListId = docs.ID;
            SourceFolderId = docs.RootFolder.UniqueId;
            SelectedItems = docs.Items.Cast<SPListItem>().Where(i => i.File != null && i.File.Name == "a.txt").Select(i => i.UniqueId).ToList();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(BulkDownloaderControl).GetMethod("BindControlWithValues", flags).Invoke(this, null);
            typeof(BulkDownloaderControl).GetMethod("DownloadSelected", flags).Invoke(this, null);
        }
    }

    /// <summary>CamlBuilderControl as its owner (Settings.aspx.cs, left out) sets it up: the site and list, then Refresh.</summary>
    public class CamlBuilderSetUpByItsOwner : Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl).GetProperty("SiteId", flags).SetValue(this, SPContext.Current.Site.Url);
            typeof(Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl).GetProperty("ListId", flags).SetValue(this, SPContext.Current.Web.Lists["Docs"].ID.ToString());
            typeof(Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl).GetMethod("Refresh", flags).Invoke(this, null);
        }
    }

    /// <summary>Pages/FileDownloadRequestTimeout.aspx past its licence check: what its OnInit runs when licensed.</summary>
    public class RequestTimeoutBehindTheCheck : Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages.FileDownloadRequestTimeout
    {
        protected override void OnInit(EventArgs e)
        {
            var page = typeof(Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages.FileDownloadRequestTimeout);
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            page.GetMethod("AttachEventHandlers", flags).Invoke(this, null);
            page.GetMethod("ConfigureTextControls", flags).Invoke(this, null);
            page.GetField("hasLicense", flags).SetValue(this, true);
        }
    }

    /// <summary>Pages/FileDownload.aspx past its licence check: what its OnInit runs when licensed.</summary>
    public class FileDownloadBehindTheCheck : Prirador.SharePoint.FileDownloader.Pages.FileDownload
    {
        protected override void OnInit(EventArgs e)
        {
            typeof(Prirador.SharePoint.FileDownloader.Pages.FileDownload).GetField("licensed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(this, true);
            typeof(Prirador.SharePoint.FileDownloader.Pages.FileDownload).GetMethod("Page_Title_Ini", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this, null);
        }
    }

    /// <summary>Downloader.aspx past its licence check: what its OnLoad runs when licensed (Docs gets a file a.txt, item 2, first).</summary>
    public class DownloaderBehindTheCheck : Downloader
    {
        protected override void OnLoad(EventArgs e)
        {
            var docs = SPContext.Current.Web.Lists["Docs"];
            if (docs.RootFolder.Files.Count == 0) docs.RootFolder.Files.Add("a.txt", Encoding.UTF8.GetBytes("alpha"), true);
            typeof(Downloader).GetMethod("ExportFilesForSelectedItems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(this, null);
        }
    }
}
