using System;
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
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.WorkflowMonitor;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.WorkflowMonitor.Tests
{
    /// <summary>
    /// The Workflow Monitor's jobs on the host's farm. The licence check refuses here, so the settings' test begins behind
    /// it (its OK click), on the controls its markup declares. The timer job is not gated.
    /// </summary>
    public class WorkflowMonitorTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static Page Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.WorkflowMonitor/Settings.aspx", ""), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            var page = new Page { AppRelativeVirtualPath = "~/_layouts/15/Prirador.WorkflowMonitor/Settings.aspx", EnableEventValidation = false };
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, HttpContext.Current.Response);
            return page;
        }

        /// <summary>Gives a control the child controls its markup declares: each control field, by the field's name.</summary>
        private static T Declare<T>(T control) where T : Control
        {
            for (var type = control.GetType(); type.Assembly != typeof(Control).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract))
                {
                    var child = (Control)Activator.CreateInstance(field.FieldType);
                    child.ID = field.Name;
                    field.SetValue(control, child);
                    control.Controls.Add(child);
                }
            return control;
        }

        /// <summary>A 2010 workflow on the first task, in progress since ten minutes ago.</summary>
        private static SPWorkflow Running(SPWeb web)
        {
            var tasks = web.Lists["Tasks"];
            var item = tasks.Items.Cast<SPListItem>().FirstOrDefault() ?? tasks.AddItem();
            item.Update();
            var association = new SPWorkflowAssociation { Name = "Approval" };
            tasks.WorkflowAssociations.Add(association);
            var workflow = web.Site.WorkflowManager.StartWorkflow(item, association, "");
            workflow.Created = DateTime.Now.AddMinutes(-10);
            return workflow;
        }

        [Fact]
        public void FeatureActivationCreatesTheMinuteJob()
        {
            Start();
            Assert.Contains(HostRuntime.Site.WebApplication.JobDefinitions, j => j is WorkflowMonitorJob);
        }

        [Fact]
        public void JobTerminatesHungWorkflowsByRuleAndReportsTheCounts()
        {
            Start();
            var web = HostRuntime.Site.RootWeb;
            var workflow = Running(web);
            var rule = new AutoTerminateWebSettings(web.Site.ServerRelativeUrl, web.ID, SPWorkflowStatus.InProgress, IntervalTypeEnum.Minutes, 5, false) { LastStart = DateTime.UtcNow.AddMinutes(-6) };
            WebSettingsManager.AddSettings(web, AutoTerminateWebSettings.KeyInProgress, rule.ToString());
            WebSettingsManager.AddSettings(web, "ReportIntervalKey", new ReportSettings(web.Site.ServerRelativeUrl, web.ID, IntervalTypeEnum.Minutes, 1, 7).ToString());
            HostRuntime.Site.WebApplication.JobDefinitions.OfType<WorkflowMonitorJob>().Single().Execute(Guid.Empty);
            Assert.DoesNotContain(workflow, workflow.ParentItem.Workflows);
            var report = web.Lists.Cast<SPList>().Single(l => l.Fields.ContainsField("InProgress")).Items.Cast<SPListItem>().Single();
            Assert.Equal("1", Convert.ToString(report["InProgress"]));
        }

        [Fact]
        public void JobLeavesWorkflowsAloneWithoutARule()
        {
            Start();
            var web = HostRuntime.Site.RootWeb;
            var workflow = Running(web);
            HostRuntime.Site.WebApplication.JobDefinitions.OfType<WorkflowMonitorJob>().Single().Execute(Guid.Empty);
            Assert.Contains(workflow, workflow.ParentItem.Workflows);
        }

        private class Settings : SettingsControl
        {
            public void Init() { OnInit(EventArgs.Empty); }
            public void Ok(string minutes)
            {
                foreach (var list in new[] { ddlInProgress, ddlErrorOccurred, ddlInterval })
                    foreach (var value in Enum.GetNames(typeof(IntervalTypeEnum))) list.Items.Add(value);
                cbInProgress.Checked = true;
                txbInProgress.Text = minutes;
                txbLimit.Text = "500";
                typeof(SettingsControl).GetMethod("BtnOkClick", Members).Invoke(this, new object[] { this, EventArgs.Empty });
            }
        }

        [Fact]
        public void SettingsOkKeepsTheInProgressRuleInTheWebsPropertyBag()
        {
            var page = Start();
            var settings = Declare(new Settings());
            page.Controls.Add(settings);
            settings.Init();
            settings.Ok("30");
            var web = HostRuntime.Site.RootWeb;
            var rule = AutoTerminateWebSettings.CreateFromString(web.Properties[AutoTerminateWebSettings.KeyInProgress]);
            Assert.Equal(30, rule.Interval);
            Assert.Equal(IntervalTypeEnum.Minutes, rule.IntervalType);
            Assert.Equal("500", web.Properties["PriradorMonitorLimitWorkflow"]);
        }

        [Fact]
        public void WebPartWithoutConfigurationAsksForTheToolPanel()
        {
            var page = Start();
            var part = new WorkflowMonitorWebPart { ID = "WebPart1" };
            page.Controls.Add(part);
            typeof(WorkflowMonitorWebPart).GetMethod("OnLoad", Members).Invoke(part, new object[] { EventArgs.Empty });
            Assert.Contains("open the tool panel", string.Concat(part.Controls.OfType<LiteralControl>().Select(l => l.Text)));
        }

        [Fact]
        public void EditorApplyStoresTheScopeAndPageSize()
        {
            var page = Start();
            var part = new WorkflowMonitorWebPart { ID = "WebPart1" };
            page.Controls.Add(part);
            var editor = part.CreateEditorParts().Cast<EditorPart>().Single();
            HostEditing.Bind(editor, part);
            // The editor part loads ToolPartTemplate.ascx with Page.LoadControl; here it is handed in as loaded.
            var template = Declare(new ToolPartTemplate());
            page.Controls.Add(template);
            editor.GetType().GetField("tpTemplate", Members).SetValue(editor, template);
            typeof(Control).GetProperty("ChildControlsCreated", Members).SetValue(editor, true);
            ((RadioButton)template.FindControl("rbtnSite")).Checked = true;
            ((TextBox)template.FindControl("tbxPageSize")).Text = "20";
            editor.ApplyChanges();
            Assert.Contains("<PageSize>20</PageSize>", part.WPConfigProperty);
            Assert.Contains("<SourceType>Site</SourceType>", part.WPConfigProperty);
        }

        private class Source : WorkflowsSourceControl
        {
            public string[] ListsOf(Guid webId)
            {
                typeof(WorkflowsSourceControl).GetMethod("BindListsDropDown", Members).Invoke(this, new object[] { webId });
                return ddlLists.Items.Cast<ListItem>().Select(i => i.Text).ToArray();
            }
        }

        /// <summary>Choosing a web offers its lists with workflows that the user may view, and not a list closed to them.</summary>
        [Fact]
        public void SourceOffersOnlyTheListsTheUserMayView()
        {
            var page = Start();
            var web = HostRuntime.Site.RootWeb;
            foreach (var title in new[] { "Open", "Closed" })
                web.Lists[web.Lists.Add(title, "", SPListTemplateType.GenericList)].WorkflowAssociations.Add(new SPWorkflowAssociation { Name = "Approval" });
            web.Lists["Closed"].BreakRoleInheritance(false);
            web.CurrentUser = web.EnsureUser("CONTOSO\\bob");
            var source = Declare(new Source());
            page.Controls.Add(source);
            var lists = source.ListsOf(web.ID);
            Assert.Contains("Open", lists);
            Assert.DoesNotContain("Closed", lists);
        }

        private class Starter : WorkflowStarterControl
        {
            public void Start(SPList list, SPWorkflowAssociation association)
            {
                ddlLists.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                ddlWorkflows.Items.Add(new ListItem(association.Name, association.Id.ToString()));
                rbtnAll.Checked = true;
                typeof(WorkflowStarterControl).GetMethod("btnOK_Click", Members).Invoke(this, new object[] { this, EventArgs.Empty });
            }
        }

        [Fact]
        public void StarterRunsTheWorkflowOnAllItemsOfTheList()
        {
            var page = Start();
            var tasks = HostRuntime.Site.RootWeb.Lists["Tasks"];
            foreach (var title in new[] { "one", "two" }) { var item = tasks.AddItem(); item["Title"] = title; item.Update(); }
            var association = new SPWorkflowAssociation { Name = "Approval" };
            tasks.WorkflowAssociations.Add(association);
            var starter = Declare(new Starter());
            page.Controls.Add(starter);
            starter.Start(tasks, association);
            Assert.All(tasks.Items.Cast<SPListItem>(), i => Assert.Contains(i.Workflows, w => w.ParentAssociation == association));
        }

        /// <summary>Two requests, each with a monitor on its own list: the first request's grid keeps its own list's cache key.</summary>
        [Fact]
        public void EachRequestKeepsItsOwnMonitorList()
        {
            Start();
            var first = HttpContext.Current;
            var mine = new WorkflowList { Config = new WPConfig { ListId = Guid.NewGuid() } };
            new GridViewHelper.DataWorker(mine);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/Monitor.aspx", ""), new HttpResponse(new StringWriter()));
            new GridViewHelper.DataWorker(new WorkflowList { Config = new WPConfig { ListId = Guid.NewGuid() } });
            HttpContext.Current = first;
            var key = typeof(GridViewHelper.DataWorker).GetMethod("GenerateCacheKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Assert.Equal("WorkflowMonitor" + mine.Config.ListId + HostRuntime.Site.RootWeb.ID, key);
        }

        private class SettingsPage : Prirador.SharePoint.WorkflowMonitor.Settings
        {
            public void Load() { OnLoad(EventArgs.Empty); }
        }

        [Fact]
        public void UnlicensedSettingsPageShowsTheExpiredBanner()
        {
            var page = Start();
            var settings = Declare(new SettingsPage());
            typeof(Page).GetField("_context", Members).SetValue(settings, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(settings, HttpContext.Current.Request);
            settings.AppRelativeVirtualPath = page.AppRelativeVirtualPath;
            settings.Load();
            Assert.Contains("Your License of Prirador Workflow Monitor is expired.", ((HtmlGenericControl)settings.FindControl("divLicense")).InnerHtml);
        }
    }
}
