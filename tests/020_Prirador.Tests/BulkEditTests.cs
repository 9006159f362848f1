using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkEdit;
using Prirador.SharePoint.BulkEdit.AdvancedFilter.Service;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.BulkEdit.Tests
{
    /// <summary>
    /// The jobs of Bulk Edit on the host's farm. The licence check refuses here, so the tests of the user control and the
    /// settings page begin behind it, with the child controls their markup declares (the .ascx/.aspx are not compiled here).
    /// </summary>
    public class BulkEditTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static SPWeb Start(string query = "", string referer = null)
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The application's virtual and physical root, which a Page reads its configuration by.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            Request(query, referer);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>The current request (to a Bulk Edit page, with this query), its response written to the writer.</summary>
        private static void Request(string query, string referer = null, TextWriter writer = null)
        {
            HttpContext.Current = referer != null ? new HttpContext(new Worker(query, referer))
                : new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.SharePoint.BulkEdit/BulkEdit.aspx", query), new HttpResponse(writer ?? new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
        }

        /// <summary>A page of this request (as ASP.NET would make it), with no event validation: the tests raise the buttons' clicks.</summary>
        private static T OnPage<T>(T page) where T : Page
        {
            page.AppRelativeVirtualPath = "~/_layouts/15/Prirador.SharePoint.BulkEdit/BulkEdit.aspx";
            page.EnableEventValidation = false;
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            return page;
        }

        /// <summary>Gives a control the child controls its markup declares: each unset field of a control type, by the field's name.</summary>
        private static T Declare<T>(T control) where T : Control
        {
            for (var type = control.GetType(); type.Assembly != typeof(Control).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly))
                    if (typeof(Control).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(control) == null)
                    {
                        var child = (Control)Activator.CreateInstance(field.FieldType);
                        child.ID = field.Name;
                        field.SetValue(control, child);
                        control.Controls.Add(child is UserControl ? Declare(child) : child);
                        if (child is FieldsListView) Rows((FieldsListView)child);
                    }
            return control;
        }

        private static T Get<T>(object control, string name)
        {
            var type = control.GetType();
            while (type.GetField(name, Members | BindingFlags.DeclaredOnly) == null) type = type.BaseType;
            return (T)type.GetField(name, Members | BindingFlags.DeclaredOnly).GetValue(control);
        }

        /// <summary>The settings of a list as the hidden settings list keeps them (one item per list).</summary>
        private static SPListItem Stored(SPWeb web, SPList list)
        {
            return web.Lists["Prirador.SharePoint.BulkEdit.Settings.List"].Items.Single(i => (string)i["ListId"] == list.ID.ToString());
        }

        private static object Call(object target, string method) { return target.GetType().GetMethod(method, Members, null, Type.EmptyTypes, null).Invoke(target, null); }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }

        /// <summary>The rows FieldsListView.ascx declares for each field: shown, ticked, its id and name.</summary>
        private static void Rows(FieldsListView view)
        {
            var list = (ListView)typeof(FieldsListView).GetField("lvFields", Members).GetValue(view);
            list.LayoutTemplate = new Template(c => c.Controls.Add(new PlaceHolder { ID = "itemPlaceholder" }));
            list.ItemTemplate = new Template(c =>
            {
                var shown = new CheckBox { ID = "cbVisible" };
                var ticked = new CheckBox { ID = "cbChecked" };
                var id = new HiddenField { ID = "hfId" };
                var name = new Label { ID = "lblField" };
                c.DataBinding += (s, e) =>
                {
                    var field = (Field)((ListViewDataItem)c).DataItem;
                    shown.Checked = field.Apply;
                    ticked.Checked = field.Checked;
                    id.Value = field.Id.ToString();
                    name.Text = field.DisplayName;
                };
                foreach (var control in new Control[] { shown, ticked, id, name }) c.Controls.Add(control);
            });
        }

        /// <summary>A request that came from a page (its Referer), as a button's post does.</summary>
        private class Worker : System.Web.Hosting.SimpleWorkerRequest
        {
            private readonly string referer;
            public Worker(string query, string referer) : base("/", Path.GetFullPath(HostRoot), "_layouts/15/Prirador.SharePoint.BulkEdit/BulkEdit.aspx", query, new StringWriter()) { this.referer = referer; }
            public override string GetKnownRequestHeader(int index) { return index == HeaderReferer ? referer : base.GetKnownRequestHeader(index); }
        }

        private class Template : ITemplate
        {
            private readonly Action<Control> build;
            public Template(Action<Control> build) { this.build = build; }
            public void InstantiateIn(Control container) { build(container); }
        }

        private class TestWebPart : BulkEditWebPart
        {
            public void Load() { OnLoad(EventArgs.Empty); }
        }

        private class TestUI : BulkEditUI
        {
            public void Init() { OnInit(EventArgs.Empty); }
        }

        private class TestSettings : BulkEditSettings
        {
            public void Init() { OnInit(EventArgs.Empty); }
        }

        private class TestSearch : FastSearchService
        {
            public void Load() { OnLoad(EventArgs.Empty); }
        }

        [Fact]
        public void WebPartWithoutAListAsksForTheToolPane()
        {
            Start();
            var part = new TestWebPart { ID = "wp" };
            OnPage(new Page()).Controls.Add(part);
            part.Load();
            Assert.Contains("open the tool pane", ((LiteralControl)part.Controls[0]).Text);
        }

        [Fact]
        public void AFolderQueryLooksTheListUpOnTheSourceSite()
        {
            Start("vbeFolder=A");
            var other = HostRuntime.Site.WebApplication.Sites.Add("http://127.0.0.1:8080/sites/other", "", "").RootWeb;
            var docs = other.Lists[other.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            docs.Items.Add(docs.RootFolder.Url, SPFileSystemObjectType.Folder, "A").Update();
            var part = new BulkEditWebPart { ID = "wp", SourceSiteUrl = other.Url, SourceListId = docs.ID.ToString(), SourceFolderUrl = docs.RootFolder.Url };
            OnPage(new Page()).Controls.Add(part);
            // Folder A is found in the source list, not looked for on the current site, which has no such list.
            Assert.Equal(docs.RootFolder.Url + "/A", part.VSourceFolder);
        }

        [Fact]
        public void EditorPartApplyKeepsListViewAndFields()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            var page = OnPage(new Page());
            var part = new BulkEditWebPart { ID = "wp", SourceListId = tasks.ID.ToString(), SourceViewId = tasks.DefaultView.ID.ToString(), SourceFolderUrl = tasks.RootFolder.Url };
            page.Controls.Add(part);
            // Mono's WebPart has no CreateEditorParts (nor IWebEditable): the part's own method is called, as the host does.
            var editor = ((EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null))[0];
            HostEditing.Bind(editor, part);
            // Mono's EditorPart keeps its web part in a field the web part manager would set; the host has no manager.
            typeof(EditorPart).GetField("webPartToEdit", Members)?.SetValue(editor, part);
            page.Controls.Add(Declare(editor));
            typeof(Control).GetProperty("ChildControlsCreated", Members).SetValue(editor, true);

            editor.SyncChanges();
            Assert.True(editor.ApplyChanges());

            Assert.Equal(tasks.ID.ToString(), part.SourceListId);
            Assert.Equal(tasks.DefaultView.ID.ToString(), part.SourceViewId);
            Assert.Contains("<DisplayName>Status</DisplayName>", part.FieldsSettings);
        }

        [Fact]
        public void OkSetsTheFieldOnTheTickedItemsOnly()
        {
            var web = Start("items=1", "http://127.0.0.1:8080/_layouts/15/Prirador.SharePoint.BulkEdit/BulkEdit.aspx?List=x");
            var tasks = web.Lists["Tasks"];
            var status = tasks.Fields.GetFieldByInternalName("Status");
            var ui = Declare(new TestUI());
            OnPage(new Page()).Controls.Add(ui);
            Get<Panel>(ui, "panelFastSearch").Controls.Add(Get<Control>(ui, "fastSearchControl"));
            ui.SourceSiteUrl = web.Url;
            ui.SourceListId = tasks.ID;
            ui.SelectedItems = new List<int> { 1 };
            ui.Settings = new SettingsListItem { ListViewId = Guid.Empty.ToString(), SelectedFields = new List<Field> { new Field { Id = status.Id, DisplayName = "Status", Apply = true, Checked = true } } };
            ui.Init();
            Call(ui, "InitializeControls");
            Call(Get<PriradorFormFieldList>(ui, "priradorFormFieldListView"), "RebuildFields");
            All(ui).OfType<BaseFieldControl>().Single(c => c.ID == "fldx_" + status.Id.ToString().Replace("-", "_")).Value = "Completed";

            ((IPostBackEventHandler)Get<Button>(ui, "btnOk")).RaisePostBackEvent("");

            Assert.Equal("Completed", tasks.GetItemById(1)["Status"]);
            Assert.Equal("Not Started", tasks.GetItemById(2)["Status"]);
            Assert.Matches(@"^http://127\.0\.0\.1:8080/_layouts/15/Prirador\.SharePoint\.BulkEdit/BulkEdit\.aspx\?List=x&vs-res=[0-9a-f-]{36}&selectedView=0$", HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void BulkEditPageTakesTheItemsFromTheQuery()
        {
            Start("items=3|x|7");
            Assert.Equal(new List<int> { 3, 7 }, Call(OnPage(new BulkEdit()), "GetSelectedListItems"));
        }

        [Fact]
        public void AServerRelativeSourceGivesItsListFilter()
        {
            Start("Source=" + HttpUtility.UrlEncode("/Lists/Tasks/AllItems.aspx?FilterField1=Status&FilterValue1=Open"));
            var ui = new TestUI();
            OnPage(new Page()).Controls.Add(ui);
            Assert.Single((System.Collections.IEnumerable)typeof(BulkEditUI).GetProperty("Filter", Members).GetValue(ui));
        }

        [Fact]
        public void SettingsOkKeepsTheSettingsInTheHiddenList()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            SPContext.Current.List = tasks;
            var page = Declare(OnPage(new TestSettings()));
            page.Init();
            Get<DropDownList>(page, "ddlField").Items.Add(new ListItem("Title", SPBuiltInFieldId.Title.ToString()));
            Get<TextBox>(page, "txbLimitView").Text = "25";
            Get<CheckBox>(page, "cbFastSearchEnable").Checked = false;

            ((IPostBackEventHandler)Get<Button>(page, "btnOK")).RaisePostBackEvent("");

            var stored = Stored(web, tasks);
            Assert.Equal(25, stored["limitView"]);
            Assert.Equal(false, stored["enableFastSearch"]);
            Assert.Contains(SPBuiltInFieldId.Title.ToString(), (string)stored["ViewField"]);
            Assert.True(stored.ParentList.Hidden);
        }

        [Fact]
        public void FastSearchAnswersTheMatchingItemsAsJson()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            var writer = new StringWriter();
            Request("SiteUrl=" + HttpUtility.UrlEncode(web.Url) + "&ListId=" + tasks.ID + "&SearchQuery=review", null, writer);

            OnPage(new TestSearch()).Load();

            Assert.Contains("\"name\":\"Review the plan\"", writer.ToString());
            Assert.DoesNotContain("Write the plan", writer.ToString());
        }

        [Fact]
        public void UnlicensedTheCheckFailsWithTheExpiredNotice()
        {
            Start();
            var placeHolder = new PlaceHolder();
            OnPage(new Page()).Controls.Add(placeHolder);
            Assert.False(new VLicense().CheckLicense(placeHolder));
            Assert.Contains("Your License of Prirador Bulk Edit is expired.", ((System.Web.UI.HtmlControls.HtmlGenericControl)placeHolder.Controls[0]).InnerHtml);
        }
    }
}
