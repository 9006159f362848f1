using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Ionic.Zip;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.ZipUtility;
using Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.ZipUtility.Tests
{
    /// <summary>
    /// The Zip Utility's jobs on the host's farm, on the seed's Documents library. The licence check refuses here, so the
    /// unzip page's tests begin behind it (its Extract click), on the controls its markup declares.
    /// </summary>
    public class ZipUtilityTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static SPList Documents()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            return HostRuntime.Site.RootWeb.Lists["Documents"];
        }

        /// <summary>A request to the page with this query and the page on it holding the controls its code-behind declares.</summary>
        private static T PageAt<T>(T page, string path, string query) where T : Page
        {
            HttpContext.Current = new HttpContext(new HostRequest(path.TrimStart('/'), query));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            page.AppRelativeVirtualPath = "~" + path;
            page.EnableEventValidation = false;
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            for (var type = page.GetType(); type != typeof(Page); type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                {
                    var control = (Control)Activator.CreateInstance(field.FieldType);
                    control.ID = field.Name;
                    field.SetValue(page, control);
                    page.Controls.Add(control);
                }
            return page;
        }

        /// <summary>A request on the host's folder, which maps the page's virtual paths (its texts' file in _layouts) there.</summary>
        private class HostRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            public HostRequest(string page, string query) : base("/", Path.GetFullPath(HostRoot), page, query, new StringWriter()) { }
            public override string MapPath(string path) { return Path.Combine(GetAppPathTranslated(), path.TrimStart('/')); }
        }

        private class UnzipPage : PriradorUnzipPage
        {
            public void Init() { OnInit(EventArgs.Empty); }
            public void Load() { OnLoad(EventArgs.Empty); }
            public void Extract(string password, bool remove = false)
            {
                tbPassword.Text = password;
                if (remove) cbRemoveArchiveAfterExtracting.Checked = true;
                ((IPostBackEventHandler)btnExtract).RaisePostBackEvent("");
            }
            public bool OptionsShown { get { return pnOptions.Visible; } }
        }

        /// <summary>A zip of a.txt and dir/b.txt (with the password, if one is given) in Documents; its item id.</summary>
        private static int Archive(SPList list, string password)
        {
            using (var zip = new ZipFile())
            using (var data = new MemoryStream())
            {
                zip.Password = password;
                zip.AddEntry("a.txt", "first");
                zip.AddEntry("dir/b.txt", "second");
                zip.Save(data);
                return list.RootFolder.Files.Add("archive.zip", data.ToArray(), true).Item.ID;
            }
        }

        private static string Unzip(SPList list, int itemId, string password, bool remove = false, Guid? listId = null)
        {
            var page = PageAt(new UnzipPage(), "/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx", "listId=" + (listId ?? list.ID) + "&itemId=" + itemId + "&Source=%2FDocuments");
            page.Init();
            // As OnLoad does before its licence check: the page's texts in English.
            HttpContext.Current.Items["__CurrentZipUtilityLocalization"] = "1033.English";
            page.Extract(password, remove);
            return HttpContext.Current.Response.RedirectLocation;
        }

        private static string Result(SPWeb web, string redirect)
        {
            var id = int.Parse(HttpUtility.ParseQueryString(redirect.Split('?')[1])["ResId"]);
            return (string)web.Lists[ListStoreResults].GetItemById(id)["VUnpackingResults"];
        }

        private const string ListStoreResults = "PriradorZipUtilityUnpackingResults";

        [Fact]
        public void ExtractWritesTheEntriesAndFoldersIntoTheLibrary()
        {
            var list = Documents();
            var redirect = Unzip(list, Archive(list, null), "");
            var names = list.Items.Where(i => i.File != null).Select(i => i.File.Name).ToList();
            Assert.Contains("a.txt", names);
            Assert.Contains("b.txt", names);
            Assert.Contains(list.Items, i => i.Folder != null && i.DisplayName == "dir");
            Assert.Contains("/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx?ResId=", redirect);
            Assert.Contains("\"Success\":true", Result(list.ParentWeb, redirect));
            // A list that is not there: the stored result tells its error.
            Assert.Contains("Errors: List does not exist.", Result(list.ParentWeb, Unzip(list, 1, "", false, Guid.NewGuid())));
        }

        [Fact]
        public void PasswordArchiveExtractsWithItsPasswordOnly()
        {
            var list = Documents();
            var wrong = Unzip(list, Archive(list, "secret"), "other");
            Assert.DoesNotContain(list.Items, i => i.File != null && i.File.Name == "a.txt");
            Assert.Contains("The archive was unpacked partly", Result(list.ParentWeb, wrong));
            Unzip(list, list.Items.Single(i => i.File != null && i.File.Name == "archive.zip").ID, "secret");
            Assert.Contains(list.Items, i => i.File != null && i.File.Name == "a.txt");
        }

        /// <summary>A library's own receiver that refuses a new item titled "refused".</summary>
        public class RefuseItem : SPItemEventReceiver
        {
            public override void ItemAdding(SPItemEventProperties properties) { properties.Cancel = "refused".Equals(properties.AfterProperties["Title"]); }
        }

        [Fact]
        public void ArchiveIsKeptWhenAnEntrysFolderCannotBeMade()
        {
            var list = Documents();
            list.EventReceivers.Add(SPEventReceiverType.ItemAdding, typeof(RefuseItem).Assembly.FullName, typeof(RefuseItem).FullName);
            try
            {
                using (var zip = new ZipFile())
                using (var data = new MemoryStream())
                {
                    zip.AddEntry("refused/c.txt", "third");
                    zip.Save(data);
                    var id = list.RootFolder.Files.Add("kept.zip", data.ToArray(), true).Item.ID;
                    Unzip(list, id, "", true);
                    Assert.Contains(list.Items, i => i.ID == id);
                }
            }
            finally { list.EventReceivers.RemoveAll(d => d.Class == typeof(RefuseItem).FullName); }
        }

        [Fact]
        public void UnlicensedUnzipPageHidesItsPanelsAndShowsTheBanner()
        {
            var list = Documents();
            var page = PageAt(new UnzipPage(), "/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx", "listId=" + list.ID + "&itemId=1");
            page.Init();
            page.Load();
            Assert.False(page.OptionsShown);
            Assert.Contains("Your License of Prirador SharePoint Zip Utility is expired.", ((HtmlGenericControl)page.FindControl("divLicense")).InnerHtml);
        }

        private class SettingsPage : UnzipSettings
        {
            public void Init() { OnInit(EventArgs.Empty); }
            public void Load() { OnLoad(EventArgs.Empty); }
            public CheckBox Overwrite { get { return cbOverwriteFiles; } }
            public CheckBox Remove { get { return cbRemoveArchiveAfterExtracting; } }
            public void Save() { ((IPostBackEventHandler)btnSave).RaisePostBackEvent(""); }
        }

        [Fact]
        public void SettingsSaveKeepsTheListDefaultsForTheUnzipPage()
        {
            var list = Documents();
            var query = "ListId=" + list.ID;
            var page = PageAt(new SettingsPage(), "/_layouts/PriradorZipUtility/UnzipSettings.aspx", query);
            page.Init();
            page.Load();
            page.Overwrite.Checked = true;
            page.Save();
            Assert.EndsWith("/_layouts/listedit.aspx?List=" + list.ID, HttpContext.Current.Response.RedirectLocation);
            var again = PageAt(new SettingsPage(), "/_layouts/PriradorZipUtility/UnzipSettings.aspx", query);
            again.Init();
            again.Load();
            Assert.True(again.Overwrite.Checked);
            Assert.False(again.Remove.Checked);
        }

        [Fact]
        public void MenuItemIsRegisteredForZipItemsInTheListView()
        {
            var list = Documents();
            var page = PageAt(new Page(), "/ListPage.aspx", "list=Documents");
            var view = new XsltListViewWebPart { ListName = list.ID.ToString("B") };
            page.Controls.Add(view);
            var menu = new ActionUnzipContextMenu();
            view.Controls.Add(menu);
            typeof(ActionUnzipContextMenu).GetMethod("OnInit", Members).Invoke(menu, new object[] { EventArgs.Empty });
            typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(menu, null);
            var form = new HtmlForm();
            page.Controls.Add(form);
            var writer = new StringWriter();
            form.RenderControl(new HtmlTextWriter(writer));
            var script = writer.ToString();
            Assert.Contains("function Custom_AddDocLibMenuItems(m, ctx)", script);
            Assert.Contains("if(_curExt!=\"ZIP\") return;", script);
            Assert.Contains("/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx?listId=", script);
        }
    }
}
