using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.FileDeleter.EventHandlers.Features;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.FileDeleter.Tests
{
    /// <summary>
    /// Bulk File Delete's jobs on the host's farm. The licence check refuses here, so the tree is tested behind it,
    /// by calling the code that runs after the check in the tree control's OnLoad.
    /// </summary>
    public class FileDeleterTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.FileDeleter.UI.WebControls.WebParts.FileDeleterWebPart,+Prirador.SharePoint.FileDeleter";
        private const string Layouts = "/_layouts/15/Prirador.SharePoint.FileDeleter/";

        private static SPList StartWithLibrary()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/Docs/Forms/AllItems.aspx", ""), new HttpResponse(new StringWriter()));
            var list = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            foreach (var name in new[] { "plan.docx", "budget.xlsx", "notes.txt" })
                list.RootFolder.Files.Add(name, Encoding.UTF8.GetBytes(name), true).Item["Title"] = name;
            return list;
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null);
        }

        /// <summary>The tree control with its markup's controls, set up as the web part sets it, and its tree built.</summary>
        private static PriradorTreeControl Tree(SPList list, string caml = null)
        {
            var tree = new PriradorTreeControl();
            foreach (var field in typeof(PriradorTreeControl).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(tree, Activator.CreateInstance(field.FieldType));
            Field<Panel>(tree, "panelFastSearch").Visible = false;
            Set(tree, "CurrentFolder", list.ParentWeb.GetFolder(list.RootFolder.UniqueId));
            Set(tree, "CurrentList", list);
            Set(tree, "ListId", list.ID);
            Set(tree, "SiteUrl", list.ParentWeb.Url);
            Set(tree, "Settings", new SettingsListItem());
            Set(tree, "CamlQuery", caml);
            Call(tree, "BuildTree");
            return tree;
        }

        private static TreeNode[] FileNodes(PriradorTreeControl tree)
        {
            return Field<TreeView>(tree, "treeView").Nodes[0].ChildNodes.Cast<TreeNode>().ToArray();
        }

        [Fact]
        public void TreeListsTheLibrarysFiles()
        {
            var list = StartWithLibrary();
            var nodes = FileNodes(Tree(list));
            Assert.Equal(list.Items.Cast<SPListItem>().Select(i => i.UniqueId.ToString()).OrderBy(v => v), nodes.Select(n => n.Value).OrderBy(v => v));
            Assert.Contains(nodes, n => n.Text == "plan.docx");
        }

        [Fact]
        public void DeleteRemovesTheCheckedFiles()
        {
            var list = StartWithLibrary();
            var tree = Tree(list);
            var treeView = Field<TreeView>(tree, "treeView");
            treeView.Nodes[0].Checked = false;
            foreach (var node in FileNodes(tree)) node.Checked = node.Text != "notes.txt";
            Call(tree, "DeleteFiles");
            Assert.Equal(new[] { "notes.txt" }, list.Items.Cast<SPListItem>().Select(i => i.File.Name));
        }

        [Fact]
        public void CamlFilterNarrowsTheTree()
        {
            var list = StartWithLibrary();
            var nodes = FileNodes(Tree(list, "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>budget.xlsx</Value></Eq></Where>"));
            Assert.Equal(new[] { "budget.xlsx" }, nodes.Select(n => n.Text));
        }

        /// <summary>Items preselected in the dialog while the default filter shows no tree (CAML builder, fast search, taxonomy).</summary>
        [Fact]
        public void PreselectedItemsWithoutATreeAreLeftAlone()
        {
            var list = StartWithLibrary();
            var tree = new PriradorTreeControl();
            foreach (var field in typeof(PriradorTreeControl).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(tree, Activator.CreateInstance(field.FieldType));
            Set(tree, "CurrentList", list);
            Set(tree, "CheckedItemIds", new System.Collections.Generic.List<int> { 1 });
            Call(tree, "CheckNodes");
            Assert.Empty(Field<TreeView>(tree, "treeView").Nodes);
        }

        /// <summary>The editor's Apply when the library list is empty (its loading failed): the part keeps no folder.</summary>
        [Fact]
        public void ApplyWithNoLibraryKeepsNoFolder()
        {
            var web = StartWithLibrary().ParentWeb;
            var editor = (EditorPart)Activator.CreateInstance(typeof(PriradorTreeControl).Assembly.GetType("Prirador.SharePoint.FileDeleter.FileDeleterEditorPart"), "ep", "Data source");
            foreach (var field in editor.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(editor, Activator.CreateInstance(field.FieldType));
            Field<TextBox>(editor, "siteUrlTextBox").Text = web.Url;
            var part = new UI.WebControls.WebParts.FileDeleterWebPart();
            HostEditing.Bind(editor, part);
            Assert.True(editor.ApplyChanges());
            Assert.Equal(web.Url, part.SiteName);
            Assert.Equal("", part.LibFolder);
        }

        [Fact]
        public void LibraryMenuEntryOpensTheDeleterDialog()
        {
            var list = StartWithLibrary();
            var view = new XsltListViewWebPart { ListId = list.ID, ViewGuid = list.DefaultView.ID.ToString() };
            var menu = new DeleterFilesActionMenu();
            view.Controls.Add(menu);
            Call(menu, "CreateChildControls");
            var item = menu.Controls.OfType<MenuItemTemplate>().Single();
            Assert.Equal("Bulk Delete", item.Text);
            Assert.Contains("Deleter.aspx?items=' + myItems + '&list=' + listId", item.ClientOnClickScript);
            Assert.Contains("var listId = '" + list.ID + "'", item.ClientOnClickScript);
        }

        [Fact]
        public void DeactivatingRemovesTheWebPartFromTheGallery()
        {
            StartWithLibrary();
            var gallery = HostRuntime.Site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
            gallery.RootFolder.Files.Add("FileDeleterWebPart.webpart", new byte[1], true);
            gallery.RootFolder.Files.Add("Other.webpart", new byte[1], true);
            var definition = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FileDeleterReceiver));
            new FileDeleterReceiver().FeatureDeactivating(new SPFeatureReceiverProperties(definition, HostRuntime.Site.Features[definition.Id]));
            Assert.Equal(new[] { "Other.webpart" }, gallery.Items.Cast<SPListItem>().Select(i => i.File.Name));
        }

        [Fact]
        public void RegistrationFeatureRegistersTheProduct()
        {
            StartWithLibrary();
            Assert.Equal("Prirador Bulk File Delete", new ProductRegistration().GetProduct("Prirador.SharePoint.FileDeleter.wsp").Name);
        }

        [Fact]
        public void WebPartAndDeleterDialogShowTheLicenceNoticeOnTheHost()
        {
            const string Edit = WebPartPage + "&edit=1";
            var page = HostSite.Get(Edit);
            Assert.Contains("open the tool pane", page);
            var listId = HostSite.Option(page, "ddlList", "Sales");
            page = HostSite.Post(Edit, page, "ddlList", "ddlList", listId);
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            Assert.Contains("Your License of Prirador Bulk File Delete is expired.", HostSite.Get(WebPartPage));

            page = HostSite.Get(Layouts + "Deleter.aspx?list=" + listId + "&items=1|2&Source=/Default.aspx");
            Assert.Contains("Your License of Prirador Bulk File Delete is expired.", page);
        }

        [Fact]
        public void SettingsPageShowsOnTheHost()
        {
            var listId = HostSite.Option(HostSite.Get(WebPartPage + "&edit=1"), "ddlList", "Sales");
            var page = HostSite.Get(Layouts + "FileDeleterSettings.aspx?listId=" + listId);
            Assert.Contains("Enable the filter", page);
            Assert.Contains("txbLimitView", page);
            // The field picker's Add moves Title to the fields fast search looks in; Save keeps it.
            page = HostSite.Post(Layouts + "FileDeleterSettings.aspx?listId=" + listId, page, null, "ddlSource", "Title", "btnAdd", "Add");
            // Save returns to SharePoint's list settings page of the list.
            var saved = HostSite.Post(Layouts + "FileDeleterSettings.aspx?listId=" + listId, page, null, "txbLimitView", "7", "btnSave", "Save");
            var location = new Uri(Regex.Match(saved, "Object moved to <a href=\"([^\"]+)\"").Groups[1].Value);
            Assert.Equal("/_layouts/15/listedit.aspx", location.AbsolutePath);
            Assert.Contains("<h1>List settings: Sales</h1>", HostSite.Get(location.PathAndQuery));
            Assert.Contains(">Title</option>", Regex.Match(HostSite.Get(Layouts + "FileDeleterSettings.aspx?listId=" + listId), "<select[^>]*lbSelected[^>]*>.*?</select>", RegexOptions.Singleline).Value);
        }

        [Fact]
        public void SettingsSaveKeepsTheListsSettings()
        {
            var list = StartWithLibrary();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + Layouts + "FileDeleterSettings.aspx", "listId=" + list.ID), new HttpResponse(new StringWriter()));
            var page = new FileDeleterSettings();
            foreach (var name in new[] { "_context", "_request", "_response" })
                typeof(Page).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, name == "_context" ? (object)HttpContext.Current : name == "_request" ? (object)HttpContext.Current.Request : HttpContext.Current.Response);
            foreach (var field in typeof(FileDeleterSettings).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(page, Activator.CreateInstance(field.FieldType));
            var picker = Field<Prirador.SharePoint.FileDeleter.AdvancedFilter.Settings.FieldsPicker>(page, "fieldsPicker");
            picker.GetType().GetField("lbSelected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(picker, new ListBox { Items = { new ListItem("Title") } });
            Field<TextBox>(page, "txbLimitView").Text = "25";
            Field<CheckBox>(page, "cbCamlFilterEnable").Checked = true;
            Call(page, "SettingsToListItem");
            var settings = (SettingsListItem)typeof(FileDeleterSettings).Assembly.GetType("Prirador.SharePoint.FileDeleter.Helpers.SettingsListHelper")
                .GetMethod("GetSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { list });
            Assert.Equal(25, settings.LimitView);
            Assert.Equal("Title", settings.FastSearchSelectedFields);
            Assert.True(settings.IsEnableCamlFilter);
            Assert.False(settings.IsEnableFastSearch);
        }

        [Fact]
        public void FastSearchServiceAnswersTheMatchingItemsAsJson()
        {
            var web = StartWithLibrary().ParentWeb;
            var notes = web.Lists[web.Lists.Add("Notes", "", SPListTemplateType.GenericList)];
            foreach (var title in new[] { "Review the plan", "Write the plan" })
            {
                var item = notes.AddItem();
                item["Title"] = title;
                item.Update();
            }
            var writer = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + Layouts + "FastSearchService.aspx",
                "SiteUrl=" + HttpUtility.UrlEncode(web.Url) + "&ListId=" + notes.ID + "&SearchQuery=review"), new HttpResponse(writer));
            var page = new Prirador.SharePoint.FileDeleter.AdvancedFilter.Service.FastSearchService();
            foreach (var name in new[] { "_context", "_request", "_response" })
                typeof(Page).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, name == "_context" ? (object)HttpContext.Current : name == "_request" ? (object)HttpContext.Current.Request : HttpContext.Current.Response);
            page.GetType().GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { EventArgs.Empty });
            Assert.StartsWith("{\"priradorResponse\":{\"query\":\"review\",\"type\":\"list\",\"items\":[", writer.ToString());
            Assert.Contains("\"name\":\"Review the plan\"", writer.ToString());
            Assert.DoesNotContain("Write the plan", writer.ToString());
        }
    }
}
