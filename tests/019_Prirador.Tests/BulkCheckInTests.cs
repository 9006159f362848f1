using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.BulkCheckIn.AdvancedFilter;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.BulkCheckIn.Tests
{
    /// <summary>
    /// The jobs of Bulk Check-In / Bulk Approve on the host's farm. The licence check refuses here, so the tests of the
    /// user controls begin behind it (where the web parts load them), with the child controls their markup declares.
    /// </summary>
    public class BulkCheckInTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static SPWeb Start(string query = "")
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            Request(query);
            return HostRuntime.Site.RootWeb;
        }

        private static void Request(string query, TextWriter writer = null)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.aspx", query), new HttpResponse(writer ?? new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
        }

        private static T OnPage<T>(T page) where T : Page
        {
            page.AppRelativeVirtualPath = "~/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.aspx";
            page.EnableEventValidation = false;
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            return page;
        }

        /// <summary>Gives a control the child controls its markup declares (each unset field of a control type), with the markup's radio items.</summary>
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
                        var radios = child as RadioButtonList;
                        if (radios != null)
                            foreach (var value in field.Name == "rblKeepCheckedOut" ? new[] { "1", "0" } : new[] { "0", "1", "2" })
                                radios.Items.Add(new ListItem(value, value) { Selected = value == "0" });
                    }
            return control;
        }

        private static T Get<T>(object control, string name)
        {
            var type = control.GetType();
            while (type.GetField(name, Members | BindingFlags.DeclaredOnly) == null) type = type.BaseType;
            return (T)type.GetField(name, Members | BindingFlags.DeclaredOnly).GetValue(control);
        }

        private static void Call(object target, string method, params object[] arguments)
        {
            target.GetType().GetMethod(method, Members).Invoke(target, arguments);
        }

        private static void Click(object control, string button) { ((IPostBackEventHandler)Get<Button>(control, button)).RaisePostBackEvent(""); }

        /// <summary>Two files in the Documents library, both checked out.</summary>
        private static SPList CheckedOutDocuments(SPWeb web)
        {
            var documents = web.Lists["Documents"];
            foreach (var name in new[] { "a.txt", "b.txt" })
                documents.RootFolder.Files.Add(name, new byte[] { 1 }, true).CheckOut();
            return documents;
        }

        /// <summary>The control as the web part loads it (the code after its licence check), bound on its first load.</summary>
        private static T Loaded<T>(T control, SPList list, params SPListItem[] selected) where T : UserControl
        {
            Declare(control);
            OnPage(new Page()).Controls.Add(control);
            var type = control.GetType();
            type.GetProperty("SourceSiteUrl").SetValue(control, list.ParentWeb.Url);
            type.GetProperty("SourceListId").SetValue(control, list.ID);
            type.GetProperty("SourceFolderId").SetValue(control, list.RootFolder.UniqueId);
            type.GetProperty("SelectedItems").SetValue(control, selected.Select(i => i.UniqueId).ToList());
            Call(control, "OnInit", EventArgs.Empty);
            Call(control, "OnLoad", EventArgs.Empty);
            return control;
        }


        [Fact]
        public void UnlicensedTheWebPartsShowTheExpiredNoticeOnly()
        {
            Start();
            foreach (var part in new BulkBaseWebPart[] { new BulkCheckInWebPart { ID = "c" }, new BulkApproveWebPart { ID = "a" } })
            {
                OnPage(new Page()).Controls.Add(part);
                Call(part, "OnLoad", EventArgs.Empty);
                var notice = (HtmlGenericControl)part.FindControl("phLicense").Controls[0];
                Assert.Contains("Your License of Prirador Bulk Check In is expired.", notice.InnerHtml);
                Assert.Null(part.FindControl("pnlVTC"));
            }
        }

        [Fact]
        public void CheckInChecksInTheTickedFilesOnly()
        {
            var documents = CheckedOutDocuments(Start());
            var a = documents.Items.Single(i => i.File.Name == "a.txt");
            var control = Loaded(new BulkCheckInControl(), documents, a);
            Get<TextBox>(Get<PriradorCheckInControl>(control, "priradorCheckInControl"), "tbxCheckinDescription").Text = "done";

            Click(control, "btnCheckIn");

            Assert.Equal(SPFile.SPCheckOutType.None, a.File.CheckOutType);
            Assert.Equal(SPFile.SPCheckOutType.Online, documents.Items.Single(i => i.File.Name == "b.txt").File.CheckOutType);
            Assert.Equal("http://127.0.0.1:8080/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.aspx", HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void DiscardUndoesTheCheckOutOfTheTickedFiles()
        {
            var documents = CheckedOutDocuments(Start());
            var b = documents.Items.Single(i => i.File.Name == "b.txt");
            var control = Loaded(new BulkCheckInControl(), documents, b);

            Click(control, "btnDiscard");

            Assert.Equal(SPFile.SPCheckOutType.None, b.File.CheckOutType);
            Assert.Equal(SPFile.SPCheckOutType.Online, documents.Items.Single(i => i.File.Name == "a.txt").File.CheckOutType);
        }

        [Fact]
        public void TheTreeListsTheCheckedOutFilesAndTicksTheSelectedOne()
        {
            var documents = CheckedOutDocuments(Start());
            documents.RootFolder.Files.Add("c.txt", new byte[] { 1 }, true);
            var ids = documents.Items.Select(i => i.UniqueId.ToString()).ToList();
            var control = Loaded(new BulkCheckInControl(), documents, documents.Items.First());
            var tree = Get<TreeView>(Get<PriradorTree>(control, "priradorTree"), "treeViewSource");

            Assert.Equal(ids.Take(2), tree.Nodes[0].ChildNodes.Cast<TreeNode>().Select(n => n.Value));
            Assert.Equal(ids.Take(1), tree.CheckedNodes.Cast<TreeNode>().Select(n => n.Value));
        }

        [Fact]
        public void ApproveSetsTheStatusOfTheTickedItemsAndStopsTheirApprovalWorkflow()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            tasks.EnableModeration = true;
            var first = tasks.GetItemById(1);
            var approval = new SPWorkflowAssociation();
            tasks.DefaultContentApprovalWorkflowId = approval.Id;
            first.Workflows.Add(new SPWorkflow(first, approval));
            var control = Loaded(new BulkApproveControl(), tasks, first);
            Get<TextBox>(Get<PriradorApproveControl>(control, "priradorApproveControl"), "tbxComment").Text = "fine";

            Click(control, "btnOk");

            Assert.Equal(SPModerationStatusType.Approved, first.ModerationInformation.Status);
            Assert.Equal("fine", first.ModerationInformation.Comment);
            Assert.Empty(first.Workflows);
            Assert.Equal(SPModerationStatusType.Pending, tasks.GetItemById(2).ModerationInformation.Status);
        }

        [Fact]
        public void EditorPartApplyKeepsTheLibraryViewAndFolder()
        {
            var web = Start();
            var documents = web.Lists["Documents"];
            var page = OnPage(new Page());
            var part = new BulkCheckInWebPart { ID = "wp", SourceSiteUrl = web.Url };
            page.Controls.Add(part);
            var editor = ((EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null))[0];
            HostEditing.Bind(editor, part);
            typeof(EditorPart).GetField("webPartToEdit", Members)?.SetValue(editor, part);
            page.Controls.Add(editor);
            Call(editor, "EnsureChildControls");

            editor.SyncChanges();
            var lists = (DropDownList)editor.FindControl("ddlList");
            Assert.Equal(new[] { "Documents", "Pictures" }, lists.Items.Cast<ListItem>().Select(i => i.Text));
            ((DropDownList)editor.FindControl("ddlView")).SelectedValue = documents.DefaultView.ID.ToString();
            Assert.True(editor.ApplyChanges());

            Assert.Equal(documents.ID.ToString(), part.SourceListId);
            Assert.Equal(documents.DefaultView.ID.ToString(), part.SourceViewId);
            Assert.Equal(documents.RootFolder.UniqueId.ToString(), part.SourceFolderId);
        }

        [Fact]
        public void UnlicensedThePageHidesTheControlAndShowsTheFolderBreadcrumb()
        {
            var web = Start();
            var documents = web.Lists["Documents"];
            Request("List=" + documents.ID + "&Source=" + HttpUtility.UrlEncode(web.Url + "/Documents/Forms/AllItems.aspx") + "&items=1");
            var page = Declare(OnPage(new BulkCheckIn()));
            Call(page, "OnLoad", EventArgs.Empty);
            // The hidden control still loads after the page (as ASP.NET does), and binds nothing.
            Call(Get<BulkCheckInControl>(page, "bulkCheckInControl"), "OnLoad", EventArgs.Empty);

            Assert.False(Get<BulkCheckInControl>(page, "bulkCheckInControl").Visible);
            Assert.Contains("expired", ((HtmlGenericControl)Get<PlaceHolder>(page, "phLicense").Controls[0]).InnerHtml);
            var breadcrumb = page.GetFolderBreadcrumbsHtml();
            Assert.Contains(">Home</a>", breadcrumb);
            Assert.Contains("href=\"http://127.0.0.1:8080/Documents\">Documents</a>", breadcrumb);
        }

        [Fact]
        public void SettingsSaveKeepsTheListsSettingsAndReturnsToListSettings()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            Request("listId=" + tasks.ID);
            var page = Declare(OnPage(new BulkCheckInConfigPage()));
            Call(page, "OnInit", EventArgs.Empty);
            Get<CheckBox>(page, "cbFastSearchEnable").Checked = false;
            Get<TextBox>(page, "txbLimitView").Text = "25";
            // The field picker's selection, as its Add button leaves it.
            Get<ListBox>(Get<FieldsPicker>(page, "fieldsPicker"), "lbSelected").Items.Add(new ListItem("Title", "Title"));

            Click(page, "btnSave");

            var stored = (string)web.AllProperties["Prirador.SharePoint.BulkCheckIn.Config." + tasks.ID];
            Assert.Contains("<IsEnableFastSearch>false</IsEnableFastSearch>", stored);
            Assert.Contains("<LimitView>25</LimitView>", stored);
            Assert.Contains("<FastSearchSelectedFields>Title</FastSearchSelectedFields>", stored);
            Assert.Equal("http://127.0.0.1:8080/_layouts/15/listedit.aspx?List=" + tasks.ID, HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void FastSearchAnswersTheMatchingItemsAsJson()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            // A list's hits are its items with attachments.
            foreach (var item in tasks.Items) { item.Attachments.Add("plan.txt", new byte[] { 1 }); item.Update(); }
            var writer = new StringWriter();
            Request("SiteUrl=" + HttpUtility.UrlEncode(web.Url) + "&ListId=" + tasks.ID + "&SearchQuery=review&IsCheckIn=true", writer);

            Call(OnPage(new FastSearchService()), "OnLoad", EventArgs.Empty);

            Assert.Contains("\"name\":\"Review the plan\"", writer.ToString());
            Assert.DoesNotContain("Write the plan", writer.ToString());
        }

        [Fact]
        public void FastSearchControlCallsTheServiceAndReadsTheTickedHits()
        {
            var web = Start();
            var control = Declare(new FastSearchControl { ID = "fs" });
            OnPage(new Page()).Controls.Add(control);
            Call(control, "OnInit", EventArgs.Empty);
            var id = Guid.NewGuid();
            Get<HiddenField>(control, "hfSelectedItems").Value = id.ToString();

            Assert.Equal(new List<Guid> { id }, control.GetType().GetMethod("GetSelectedContentTypes", Members).Invoke(control, null));
            Assert.Contains("controlfs.GetJsonFromFastSearchService(\"" + web.Url + "\"", (string)control.GetType().GetMethod("GetInitCallToFastSearchService", Members).Invoke(control, new object[] { web.Url, Guid.Empty, true }));
        }

        [Fact]
        public void CamlBuilderControlBindsTheBuilderToTheList()
        {
            var web = Start();
            var control = Declare(new CamlBuilderControl());
            OnPage(new Page()).Controls.Add(control);
            control.GetType().GetProperty("Url", Members).SetValue(control, web.Url);
            control.GetType().GetProperty("List", Members).SetValue(control, web.Lists["Tasks"].ID.ToString());

            Call(control, "ResetBuilder");

            Assert.Contains("Tasks", Get<Prirador.SharePoint.FilterExpression.FilterExpressionBuilder>(control, "fBuilder").expressionPlace);
            Assert.Equal("<Where></Where>", control.GetType().GetMethod("GetCamlString", Members).Invoke(control, null));
        }

        [Fact]
        public void ActionMenusLinkTheListViewToThePages()
        {
            var tasks = Start().Lists["Tasks"];
            string Menu(WebControl menu)
            {
                var listView = new ListViewWebPart { ListName = tasks.ID.ToString(), ViewGuid = tasks.DefaultView.ID.ToString() };
                listView.Controls.Add(menu);
                OnPage(new Page()).Controls.Add(listView);
                Call(menu, "OnLoad", EventArgs.Empty);
                var writer = new StringWriter();
                menu.RenderControl(new HtmlTextWriter(writer));
                return writer.ToString();
            }

            Assert.Contains("href='http://127.0.0.1:8080/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.aspx?List=" + tasks.ID + "&amp;Source=http%3a%2f%2f127.0.0.1%3a8080", Menu(new BulkCheckInActionMenu()));
            Assert.DoesNotContain("BulkApprove.aspx", Menu(new BulkApproveActionMenu()));
            tasks.EnableModeration = true;
            Assert.Contains("/BulkApprove.aspx?List=" + tasks.ID, Menu(new BulkApproveActionMenu()));
            Assert.Contains("/BulkApprove.aspx?List=" + tasks.ID, Menu(new BulkCheckInApproveActionMenu()));
        }

        [Fact]
        public void TheFeaturesAreInstalledAndTheProductRegistered()
        {
            Start();
            Assert.DoesNotContain(HostRuntime.Errors, e => e.Contains("Bulk Check In"));
            Assert.Contains(HostRuntime.Features, f => f.ReceiverType == typeof(EventHandlers.Features.BulkCheckInReceiver) && HostRuntime.IsActivated(f));
            Assert.Contains("Prirador.SharePoint.BulkCheckIn.wsp", (string)SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"]);
        }
    }
}
