using System.IO;
using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.SharePoint.WorkflowMonitor.Tests
{
    /// <summary>
    /// WorkflowList on the host's web server, with SharePoint's ToolBar.ascx and ToolBarButton.ascx (the stand-ins). The licence
    /// check refuses here, so a page of the test's own runs what WorkflowList.OnLoad runs behind it; on its first request it
    /// starts a 2010 workflow "Approval" on an item of Tasks.
    /// </summary>
    public class WorkflowListTests
    {
        private const string Page = @"<%@ Page Language=""C#"" %><form id=""form1"" runat=""server""><asp:ScriptManager ID=""sm"" runat=""server"" /><asp:PlaceHolder ID=""ph"" runat=""server"" /></form>
<script runat=""server"">
Prirador.SharePoint.WorkflowMonitor.WorkflowList list;
protected override void OnInit(EventArgs e)
{
    base.OnInit(e);
    list = (Prirador.SharePoint.WorkflowMonitor.WorkflowList)LoadControl(""~/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowList.ascx"");
    list.ID = ""workflowList"";
    ph.Controls.Add(list);
}
protected override void OnLoad(EventArgs e)
{
    base.OnLoad(e);
    if (!IsPostBack)
    {
        var web = Microsoft.SharePoint.SPContext.Current.Web;
        var tasks = web.Lists.TryGetList(""Tasks"") ?? web.Lists[web.Lists.Add(""Tasks"", """", Microsoft.SharePoint.SPListTemplateType.GenericList)];
        var item = tasks.AddItem(); item[""Title""] = ""One""; item.Update();
        var association = new Microsoft.SharePoint.Workflow.SPWorkflowAssociation { Name = ""Approval"" };
        tasks.WorkflowAssociations.Add(association);
        tasks.Fields.Add(""Approval"", Microsoft.SharePoint.SPFieldType.WorkflowStatus, false); // the association's status column
        web.Site.WorkflowManager.StartWorkflow(item, association, """");
    }
    var members = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
    var type = typeof(Prirador.SharePoint.WorkflowMonitor.WorkflowList);
    new Prirador.SharePoint.WorkflowMonitor.GridViewHelper.DataWorker(list);
    type.GetMethod(""CreateToolbar"", members).Invoke(list, null);
    if (!IsPostBack) { type.GetField(""ShowWorkflows"", members).SetValue(list, false); type.GetField(""IsRebind"", members).SetValue(list, true); }
}
</script>";

        [Fact]
        public void ToolbarTerminatesTheCheckedWorkflow()
        {
            Assert.NotNull(HostSite.Url); // the host's server, started on bin/HostSite
            File.WriteAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "HostSite", "WorkflowList.aspx"), Page);
            var page = HostSite.Get("/WorkflowList.aspx");
            foreach (var button in new[] { "Restart", "Refresh", "Terminate", "Settings", "Start a New Workflow", "All Running" })
                Assert.Contains(button + "</", page);
            page = HostSite.Post("/WorkflowList.aspx", page, "$btnSearch", "$btnSearch", "Search");
            Assert.Contains(">Approval<", page);
            Assert.Contains(">In Progress<", page);
            page = HostSite.Post("/WorkflowList.aspx", page, "$toolbuttonTerminate", "$RowLevelCheckBox", "on");
            Assert.DoesNotContain(">Approval<", page);
        }

        /// <summary>The web part configured in its tool pane (a list's scope, page size 5), then viewed: unlicensed, the notice and no rows.</summary>
        [Fact]
        public void ConfiguredWebPartShowsTheLicenceNoticeAndNoRows()
        {
            const string Part = "/WebPartPage.aspx?type=Prirador.SharePoint.WorkflowMonitor.WorkflowMonitorWebPart,+Prirador.SharePoint.WorkflowMonitor";
            var edit = HostSite.Get(Part + "&edit=1");
            var list = Regex.Match(edit, "<option value=\"([^\"]+)\">").Groups[1].Value;
            var applied = HostSite.Post(Part + "&edit=1", edit, null, "$Scope", "rbtnList", "$ddlList", list, "$tbxPageSize", "5", "Apply", "Apply");
            Assert.Equal(Regex.Matches(edit, "<option ").Count, Regex.Matches(applied, "<option ").Count);
            Assert.Contains("selected=\"selected\" value=\"" + list + "\"", applied);
            // The configured part applied again (its settings changed once more) shows again too.
            applied = HostSite.Post(Part + "&edit=1", applied, null, "$tbxPageSize", "10", "Apply", "Apply");
            Assert.Contains("selected=\"selected\" value=\"" + list + "\"", applied);
            foreach (var page in new[] { HostSite.Get(Part), HostSite.Get(Part + "&edit=1") })
            {
                Assert.Contains("Your License of Prirador Workflow Monitor is expired.", page);
                Assert.DoesNotContain("RowLevelCheckBox", page);
            }
        }
    }
}
