/*
 * Drives the Workflow Scheduler through the SharePointHost farm. Each test builds a fresh Tasks
 * list with an "Approval" association and fills the schedule form's controls by reflection. It
 * then calls the form's validation and save, and checks the hidden settings list, the scheduler
 * page or the master timer job's run. Start must come first: it sets the ASP.NET app paths,
 * HttpContext.Current and SPContext.Current that the page helpers and the product code read.
 * Filled and OnPage take the place of markup parsing and page processing. Field and Call reach
 * members by name, so renaming a member in the product breaks these tests at run time, not at
 * compile time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.WorkflowScheduler;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;
using NewScheduleControl = Prirador.SharePoint.WorkflowScheduler.ControlTemplates.Prirador.SharePoint.WorkflowScheduler.NewScheduleControl;

namespace Prirador.SharePoint.WorkflowScheduler.Tests
{
    public class WorkflowSchedulerTests
    {
        /// <summary>
        /// Resolved from the test binaries' folder by climbing four parent folders, so it depends
        /// on the build output keeping that depth.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Both visibilities are needed, since the tests read the controls' non-public fields and
        /// call their non-public methods.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// The name the master timer job is registered under in the web application; the tests find
        /// the job by this name, not by its type.
        /// </summary>
        private const string JobName = "PriradorMasterJobSettingsId";

        /// <summary>The host's farm (its features activated) with a Tasks list of two items and a 2010 workflow "Approval" on it.</summary>
        private static SPList Start()
        {
            // Starts the host farm on the same loopback URL that the request built below uses.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // These AppDomain keys give ASP.NET code running outside IIS its virtual root and
            // physical folder; the trailing separator keeps the physical path a folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            // A web holds one list of a title: the seed's is replaced by this test's own.
            web.Lists.TryGetList("Tasks")?.Delete();
            // Add returns the new list's id, which the indexer turns back into the SPList.
            var list = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
            // Two items, so the master job test can check that the workflow started on each item
            // and not only on the first.
            foreach (var title in new[] { "One", "Two" }) { var item = list.AddItem(); item["Title"] = title; item.Update(); }
            // Only the association's name is set; the schedule form's dropdown and the assertions
            // match the workflow by this name.
            list.WorkflowAssociations.Add(new SPWorkflowAssociation { Name = "Approval" });
            // The request targets the NewSchedule page with an empty query, and its response
            // writes into a StringWriter that nothing reads.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.SharePoint.WorkflowScheduler/NewSchedule.aspx", ""), new HttpResponse(new StringWriter()));
            // Set after the list exists, so the product code reached through SPContext sees the
            // same web that holds it.
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            return list;
        }

        /// <summary>A control or page holding a fresh control in each control field its markup declares.</summary>
        private static T Filled<T>(T owner) where T : Control
        {
            // Only concrete Control fields declared by types from the product assembly (the one
            // holding VLicense) are filled; fields from System.Web base classes stay as they are.
            // A field declared as plain UserControl gets a TimeControl, so that SaveSchedule can
            // cast vTimeControl to TimeControl.
            foreach (var field in owner.GetType().GetFields(Members).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && f.DeclaringType.Assembly == typeof(VLicense).Assembly))
                field.SetValue(owner, Activator.CreateInstance(field.FieldType == typeof(UserControl) ? typeof(TimeControl) : field.FieldType));
            return owner;
        }

        /// <summary>A page of the current request holding the control.</summary>
        private static T OnPage<T>(T control) where T : Control
        {
            // The app-relative path makes the page resolve relative URLs as if it were the
            // NewSchedule page.
            var page = new Page { AppRelativeVirtualPath = "~/_layouts/15/Prirador.SharePoint.WorkflowScheduler/NewSchedule.aspx" };
            // A page never run through ProcessRequest has no request of its own; setting _context
            // and _request makes its Context and Request return the test's.
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            // Adding the control gives it a Page, which the control's code reaches through
            // Control.Page.
            page.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Looks the field up on the runtime type only; for a private field of a base class
        /// GetField returns null, and the call then throws NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name) { return owner.GetType().GetField(name, Members).GetValue(owner); }
        /// <summary>
        /// Calls a parameterless method by name; Type.EmptyTypes picks the overload that takes no
        /// arguments.
        /// </summary>
        private static object Call(object owner, string name) { return owner.GetType().GetMethod(name, Members, null, Type.EmptyTypes, null).Invoke(owner, null); }

        /// <summary>NewScheduleControl's OK (behind its licence check): a daily schedule of "Approval" on all items of the list.</summary>
        private static void SaveSchedule(SPList list, string name, string siteWorkflow = null)
        {
            // Filled does not recurse, so the time control nested inside the form is filled
            // separately on the next line.
            var control = OnPage(Filled(new NewScheduleControl()));
            var time = Filled((TimeControl)Field(control, "vTimeControl"));
            ((DropDownList)Field(time, "ddlTimeTriggerType")).Items.Add(new ListItem("Daily") { Selected = true });
            ((TextBox)Field(time, "tbxDailyRecur")).Text = "1";
            ((TextBox)Field(control, "tbxJobName")).Text = name;
            ((CheckBox)Field(control, "cbJobEnable")).Checked = true;
            ((TextBox)Field(control, "tbxEventData")).Text = "<Data />";
            ((RadioButton)Field(control, "rbtnWorfklowTypeList")).Checked = true;
            ((RadioButton)Field(control, "rbtnAll")).Checked = true;
            ((DropDownList)Field(control, "ddlList")).Items.Add(new ListItem(list.Title, list.ParentWeb.ID + "#" + list.ID) { Selected = true });
            ((DropDownList)Field(control, "ddlWorkflows")).Items.Add(new ListItem("Approval") { Selected = true });
            if (siteWorkflow != null)
            {
                // A 2013 site workflow: the site entry ("webId#" + empty list id) and the subscription ("id!;").
                ((RadioButton)Field(control, "rbtnWorfklowTypeList")).Checked = false;
                ((RadioButton)Field(control, "rbtnWorfklowTypeSite")).Checked = true;
                ((DropDownList)Field(control, "ddlSite")).Items.Add(new ListItem("Site", list.ParentWeb.ID + "#" + Guid.Empty) { Selected = true });
                ((DropDownList)Field(control, "ddlWorkflows")).Items[0].Value = siteWorkflow + "!;";
            }
            // Asserted so that a value the validator rejects fails here, rather than surfacing
            // later as a missing settings item.
            Assert.True((bool)Call(control, "ValidateInput"));
            // Writes the schedule, which the tests then read back from the
            // PriradorWorkflowSchedulerSettings list.
            Call(control, "SaveSchedule");
        }

        /// <summary>
        /// Looked up by title on every read, so it reflects what SaveSchedule wrote; the title
        /// indexer fails if no schedule has created the list yet.
        /// </summary>
        private static SPList Settings { get { return HostRuntime.Site.RootWeb.Lists["PriradorWorkflowSchedulerSettings"]; } }

        [Fact]
        public void NewScheduleSavesTheScheduleInTheHiddenList()
        {
            var list = Start();
            SaveSchedule(list, "Nightly approval");
            // Single: after one SaveSchedule call, exactly one settings item is expected.
            var item = Settings.Items.Cast<SPListItem>().Single();
            Assert.True(Settings.Hidden);
            Assert.Equal("Nightly approval", item["Name"]);
            Assert.Equal("Approval", item["WorkflowName"]);
            // TimerSettings holds the time control's settings as text; only the "Daily" trigger
            // chosen in SaveSchedule is checked.
            Assert.Contains("Daily", Convert.ToString(item["TimerSettings"]));
        }

        [Fact]
        public void SchedulerPageListsTheSchedulesAndDisablesTheCheckedOnes()
        {
            var list = Start();
            SaveSchedule(list, "Nightly approval");
            // The scheduler page is filled but never put on a page; BindSchedules builds its table
            // from the settings list.
            var page = Filled(new WorkflowScheduler());
            Call(page, "BindSchedules");
            // The panel's first control is the table. Skip(1) passes the header row, and the
            // schedule's name link sits in the second cell of the one data row.
            var link = ((Panel)Field(page, "pnlSchedule")).Controls[0].Controls.OfType<TableRow>().Skip(1).Single().Cells[1].Controls.OfType<HyperLink>().Single();
            Assert.Equal("Nightly approval", link.Text);
            // Id=1 is the id of the settings item, the first item the list holds.
            Assert.EndsWith("NewSchedule.aspx?Id=1", link.NavigateUrl);
            var boxes = (System.Collections.Generic.List<CheckBox>)Field(page, "checkboxs");
            // With one schedule saved, the box at index 1 is the one the disable click acts on.
            boxes[1].Checked = true;
            // Invoked directly with a null sender; the panel is read again afterwards, so the
            // handler must rebuild the rows for the status to change.
            typeof(WorkflowScheduler).GetMethod("DisableButton_Click", Members).Invoke(page, new object[] { null, EventArgs.Empty });
            // The sixth cell shows the schedule's status, rendered inside markup around the word.
            Assert.Contains(">Disabled<", ((Panel)Field(page, "pnlSchedule")).Controls[0].Controls.OfType<TableRow>().Skip(1).Single().Cells[5].Text);
        }

        [Fact]
        public void MasterJobStartsTheWorkflowOfADueScheduleOnEveryItem()
        {
            var list = Start();
            SaveSchedule(list, "Nightly approval");
            var schedule = Settings.Items.Cast<SPListItem>().Single();
            // A NextRuntime a minute in the past makes the schedule due when the job runs.
            schedule["NextRuntime"] = DateTime.Now.AddMinutes(-1);
            schedule.Update();
            var job = HostRuntime.Site.WebApplication.JobDefinitions.Single(j => j.Name == JobName);
            // The assertion follows at once, so RunNow must have started the workflows by the time
            // it returns.
            job.RunNow();
            // Each of the two items must hold exactly one workflow, and it must belong to the
            // "Approval" association.
            Assert.All(list.Items.Cast<SPListItem>(), item => Assert.Equal("Approval", item.Workflows.Cast<SPWorkflow>().Single().ParentAssociation.Name));
        }

        [Fact]
        public void MasterJobStartsA2013SiteWorkflow()
        {
            var list = Start();
            // The web's 2013 workflow service manager; the site schedule refers to a subscription
            // published through it by the subscription's id.
            var services = new Microsoft.SharePoint.WorkflowServices.WorkflowServicesManager(list.ParentWeb);
            var subscription = new Microsoft.SharePoint.WorkflowServices.WorkflowSubscription { Name = "Cleanup", EventSourceId = list.ParentWeb.ID };
            services.GetWorkflowSubscriptionService().PublishSubscription(subscription);
            // The subscription id is passed as text, and SaveSchedule appends "!;" to form the
            // dropdown value.
            SaveSchedule(list, "Weekly cleanup", subscription.Id.ToString());
            var schedule = Settings.Items.Cast<SPListItem>().Single();
            // A schedule saved for a site subscription this way records "v4" as its workflow
            // version.
            Assert.Equal("v4", schedule["ScheduledWorkflowVersion"]);
            schedule["NextRuntime"] = DateTime.Now.AddMinutes(-1);
            schedule.Update();
            HostRuntime.Site.WebApplication.JobDefinitions.Single(j => j.Name == JobName).RunNow();
            // Exactly one site workflow instance must exist, and it must belong to this
            // subscription.
            Assert.Equal(subscription.Id, services.GetWorkflowInstanceService().EnumerateInstancesForSite().Single().WorkflowSubscriptionId);
        }

        [Fact]
        public void FeatureActivationCreatesMasterJobAndDeactivationDeletesIt()
        {
            Start();
            var app = HostRuntime.Site.WebApplication;
            // Start must have recorded no errors, so the features' activation ran through.
            Assert.Empty(HostRuntime.Errors);
            // Checked by type as well, so a job of another type under the same name fails the
            // test.
            Assert.IsType<MasterJob>(app.JobDefinitions.Single(j => j.Name == JobName));
            // Removing this feature from the site must also delete the master job.
            HostRuntime.Site.Features.Remove(new Guid("3d102be2-f679-4317-b62c-62ee56eaa2e5"));
            Assert.DoesNotContain(app.JobDefinitions, j => j.Name == JobName);
        }

        [Fact]
        public void DeactivatingTheSchedulerFeatureOnItsOnlySiteDeletesTheMasterJob()
        {
            Start();
            var app = HostRuntime.Site.WebApplication;
            // The deactivation rule depends on this site being the web application's only site.
            Assert.Single(app.Sites);
            HostRuntime.Site.Features.Remove(new Guid("d13e233b-5a60-42a6-81d5-ffb9a9ab9e88"));
            Assert.DoesNotContain(app.JobDefinitions, j => j.Name == JobName);
        }

        [Fact]
        public void HostServesBothPagesWithTheBannerWhileUnlicensed()
        {
            // Requested through HostSite, the pages run their own load, licence check included, so
            // no Start call or hand-built controls are needed.
            var list = HostSite.Get("/_layouts/15/Prirador.SharePoint.WorkflowScheduler/WorkflowScheduler.aspx");
            Assert.Contains("Your License of Prirador Workflow Scheduler is expired", list);
            var form = HostSite.Get("/_layouts/15/Prirador.SharePoint.WorkflowScheduler/NewSchedule.aspx");
            Assert.Contains("Your License of Prirador Workflow Scheduler is expired", form);
            // The form's fields are not rendered while the banner shows.
            Assert.DoesNotContain("tbxJobName", form);
        }

        [Fact]
        public void UnlicensedPageShowsTheBannerInsteadOfTheGrid()
        {
            Start();
            var ph = OnPage(new PlaceHolder());
            // CheckLicense returns false and adds the banner to the placeholder as its first
            // child.
            Assert.False(new VLicense().CheckLicense(ph));
            Assert.Contains("is expired", ((System.Web.UI.HtmlControls.HtmlGenericControl)ph.Controls[0]).InnerHtml);
        }
    }
}
