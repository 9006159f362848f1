using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.FileCopyMove.AdvancedFilter.Service;
using Prirador.SharePoint.FileCopyMove.UI.WebControls.WebParts;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.FileCopyMove.Tests
{
    /// <summary>
    /// The File Copy/Move jobs on the host's farm. Unlicensed the tree shows the notice only (see HostSiteTests);
    /// the copy and move are tried behind the check, through CopyManager as the tree's Copy and Move buttons call it.
    /// </summary>
    public class FileCopyMoveTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static SPWeb Start(string query = "")
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.SharePoint.FileCopyMove/CopyMove.aspx", query), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        private static T OnPage<T>(T page) where T : Page
        {
            page.EnableEventValidation = false;
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            return page;
        }

        private static object Static(Type type, string method, params object[] arguments)
        {
            return type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, arguments);
        }

        private static SPList Library(SPWeb web, string title)
        {
            var list = web.Lists[web.Lists.Add(title, "", SPListTemplateType.DocumentLibrary)];
            list.Fields.Add("Client", SPFieldType.Text, false);
            return list;
        }

        /// <summary>Documents/contract.txt (Client = Contoso) and an empty Archive library.</summary>
        private static CopyManager Manager(SPWeb web, OperationType operation, out SPListItem source, out SPList archive)
        {
            var documents = Library(web, "Contracts");
            archive = Library(web, "Archive");
            source = documents.RootFolder.Files.Add("contract.txt", new byte[] { 7, 8 }, true).Item;
            source["Client"] = "Contoso";
            source.Update();
            return new CopyManager
            {
                Source = { SiteUrl = web.Url, SourceId = documents.ID },
                Destination = { SiteUrl = web.Url, SourceId = archive.RootFolder.UniqueId },
                Operation = operation,
                Overwrite = true
            };
        }

        [Fact]
        public void CopyKeepsTheFileAndItsMetadata()
        {
            SPListItem source;
            SPList archive;
            var manager = Manager(Start(), OperationType.Copy, out source, out archive);
            manager.Run(new List<Guid> { source.UniqueId });

            var copy = archive.Items.Single();
            Assert.Equal("contract.txt", copy.File.Name);
            Assert.Equal(new byte[] { 7, 8 }, copy.File.OpenBinary());
            Assert.Equal("Contoso", copy["Client"]);
            Assert.True(source.ParentList.Items.Contains(source));
            Assert.True(string.IsNullOrEmpty(manager.Log.items.Single().error), manager.Log.items.Single().error);
        }

        [Fact]
        public void MoveDeletesTheSource()
        {
            SPListItem source;
            SPList archive;
            var manager = Manager(Start(), OperationType.Move, out source, out archive);
            manager.Run(new List<Guid> { source.UniqueId });
            Assert.Equal("contract.txt", archive.Items.Single().File.Name);
            Assert.Empty(source.ParentList.Items);

            // Moving it again fails, as the item is gone; the form digest check and the web's flag are back as they were.
            var unsafeUpdates = manager.Source.Web.AllowUnsafeUpdates;
            Assert.ThrowsAny<ArgumentException>(() => manager.Run(new List<Guid> { source.UniqueId }));
            Assert.True(manager.Source.Web.Site.WebApplication.FormDigestSettings.Enabled);
            Assert.Equal(unsafeUpdates, manager.Source.Web.AllowUnsafeUpdates);
        }

        [Fact]
        public void FeaturesRegisterTheProductAndTheRequestLimits()
        {
            Start();
            Assert.Contains(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Bulk File Copy and Move");
            // Registered anew, the product's licence check (VLicense.CheckLicense(), named by Products.xml) runs by reflection.
            var products = File.ReadAllText(Path.Combine(HostRoot, "14", "TEMPLATE", "FEATURES", "FileCopyMoveReg", "Products", "Products.xml"));
            new ProductRegistration().RemoveProducts(products);
            var log = new StringWriter();
            var host = SPDiagnosticsService.Log;
            SPDiagnosticsService.Log = log;
            try { new ProductRegistration().AddProducts(products); }
            finally { SPDiagnosticsService.Log = host; }
            Assert.DoesNotContain("RegisterTrialLicenses failed", log.ToString());
            // 052 Kanban's install replaces every modification of the owner both products name ("Kanban.Owner"):
            // activation writes them again.
            new Features.Feature1.Feature1EventReceiver().FeatureActivated(null);
            var limits = SPWebService.ContentService.WebConfigModifications.Where(m => m.Path == "configuration/system.web/httpRuntime").Select(m => m.Name + "=" + m.Value).ToList();
            Assert.Contains("maxRequestLength=1048576", limits);
            Assert.Contains("executionTimeout=7200", limits);
            Assert.DoesNotContain(HostRuntime.Errors, e => e.Contains("Copy/Move"));
        }

        [Fact]
        public void MenuItemOpensTheCopyMoveDialog()
        {
            var web = Start();
            var list = Library(web, "Contracts");
            var view = new XsltListViewWebPart { ListId = list.ID, ViewGuid = list.DefaultView.ID.ToString() };
            var menu = new CopyMoveFilesActionMenu();
            view.Controls.Add(menu);
            typeof(Control).GetMethod("CreateChildControls", Members).Invoke(menu, null);
            var item = (MenuItemTemplate)menu.Controls[0];
            Assert.Equal("Copy/Move", item.Text);
            // The list's menu shows the item as a link that opens the dialog.
            var link = new StringWriter();
            item.RenderControl(new HtmlTextWriter(link));
            Assert.Contains("_layouts/Prirador.SharePoint.FileCopyMove/CopyMove.aspx", HttpUtility.HtmlDecode(link.ToString()));
        }

        [Fact]
        public void SettingsAreKeptPerListInTheHiddenList()
        {
            var list = Library(Start(), "Contracts");
            var settings = (SettingsListItem)Static(typeof(SettingsListManager), "GetSettings", list);
            settings.IsEnableFastSearch = true;
            settings.LimitView = 50;
            Static(typeof(SettingsListManager), "SaveSettings", list, settings);

            var read = (SettingsListItem)Static(typeof(SettingsListManager), "GetSettings", list);
            Assert.True(read.IsEnableFastSearch);
            Assert.Equal(50, read.LimitView);
            Assert.True(HostRuntime.Site.RootWeb.Lists["Prirador.SharePoint.FileCopyMove.Settings"].Hidden);
        }

        /// <summary>The tree's item query over a list in library source mode with no view: only the items with attachments.</summary>
        [Fact]
        public void LibrarySourceModeListsTheItemsWithAttachments()
        {
            var web = Start();
            var list = web.Lists[web.Lists.Add("Claims", "", SPListTemplateType.GenericList)];
            foreach (var title in new[] { "Receipt", "Note" })
            {
                var item = list.AddItem();
                item["Title"] = title;
                item.Update();
                if (title == "Receipt") item.Attachments.Add("receipt.pdf", new byte[] { 1 });
            }
            var tree = new PriradorTreeControl { IsLibrarySourceMode = true };
            var query = (SPQuery)typeof(PriradorTreeControl).GetMethod("GetSPQueryFromView", Members).Invoke(tree, new object[] { list, null, list.RootFolder });
            Assert.Equal(new[] { "Receipt" }, list.GetItems(query).Cast<SPListItem>().Select(i => i.Title));
        }

        [Fact]
        public void FastSearchServiceAnswersTheMatchingItemsAsJson()
        {
            var web = Start();
            var list = web.Lists[web.Lists.Add("Sales", "", SPListTemplateType.GenericList)];
            foreach (var month in new[] { "January", "February" })
            {
                var item = list.AddItem();
                item["Title"] = month;
                item.Update();
            }
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.SharePoint.FileCopyMove/FastSearchService.aspx",
                "SiteUrl=" + HttpUtility.UrlEncode(web.Url) + "&ListId=" + list.ID + "&SearchQuery=Febr"), new HttpResponse(output));
            var page = OnPage(new FastSearchService());
            typeof(FastSearchService).GetMethod("OnLoad", Members).Invoke(page, new object[] { EventArgs.Empty });
            HttpContext.Current.Response.Flush();
            Assert.Contains("\"name\":\"February\"", output.ToString());
            Assert.DoesNotContain("January", output.ToString());
        }
    }
}
