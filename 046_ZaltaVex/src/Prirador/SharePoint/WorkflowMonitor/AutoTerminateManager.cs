using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.Helpers;
using Prirador.SharePoint.WorkflowMonitor.GridViewHelper;
using Prirador.SharePoint.WorkflowMonitor.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
    /// <summary>
    /// Written (declared nowhere; WorkflowMonitorJob calls it): the job's work on every web of the web application.
    /// A rule kept by the Settings page (in progress, error occurred) is due when its interval has passed since its
    /// LastStart: then workflows of that status older than the interval are terminated (and restarted when the rule says
    /// so), 2010 ones through DataWorker, 2013 ones through WorkflowFourUtility. With report settings, the status counts
    /// go to the report list (WebHelper.AddReport) when its interval has passed since the last report.
    /// </summary>
    internal static class AutoTerminateManager
    {
        internal static void Execute(SPWebApplication webApplication)
        {
            foreach (SPSite site in webApplication.Sites)
                foreach (SPWeb web in site.AllWebs)
                    Execute(site, web);
        }

        private static void Execute(SPSite site, SPWeb web)
        {
            var inProgress = DueRule(web, AutoTerminateWebSettings.KeyInProgress);
            var errorOccurred = DueRule(web, AutoTerminateWebSettings.KeyErrorOccurred);
            var report = web.Properties["ReportIntervalKey"] == null ? null : ReportSettings.CreateFromString(web.Properties["ReportIntervalKey"]);
            var counter = new ReportStatusCounter();
            var notRespond = Minutes(inProgress);
            var error = Minutes(errorOccurred);
            foreach (SPList list in web.Lists.Cast<SPList>().ToList())
            {
                foreach (SPWorkflow workflow in new SPWorkflowCollection(list).ToList())
                    Apply(site, web, workflow, counter, inProgress, errorOccurred);
                if (WorkflowFourUtility.CheckExistenceWorkflows(list))
                    WorkflowFourUtility.ExecuteAutoterminate(list, counter, notRespond, error);
            }
            foreach (SPWorkflow workflow in new SPWorkflowCollection(web).ToList())
                Apply(site, web, workflow, counter, inProgress, errorOccurred);
            if (WorkflowFourUtility.CheckExistenceWorkflows(web))
                WorkflowFourUtility.ExecuteAutoterminate(web, counter, notRespond, error);
            foreach (var rule in new[] { inProgress, errorOccurred }.Where(r => r != null))
            {
                rule.LastStart = DateTime.Now.ToUniversalTime();
                WebSettingsManager.AddSettings(web, rule.WfStatus.ToString(), rule.ToString());
            }
            if (report == null) return;
            var reportList = WebHelper.GetReportList(web);
            var last = reportList.Items.Cast<SPListItem>().Select(i => (DateTime?)Convert.ToDateTime(i["Created"])).Max();
            if (last == null || DateTime.Now.Subtract(last.Value).TotalMinutes >= report.IntervalInMinutes)
                WebHelper.AddReport(reportList, counter);
        }

        /// <summary>The web's rule for this status, when its interval has passed since its LastStart; else null.</summary>
        private static AutoTerminateWebSettings DueRule(SPWeb web, string key)
        {
            if (web.Properties[key] == null) return null;
            var rule = AutoTerminateWebSettings.CreateFromString(web.Properties[key]);
            return DateTime.Now.ToUniversalTime().Subtract(rule.LastStart).TotalMinutes >= Minutes(rule) ? rule : null;
        }

        /// <summary>The rule's interval in minutes; -1 without a rule (WorkflowFourUtility then leaves that status alone).</summary>
        private static double Minutes(AutoTerminateWebSettings rule)
        {
            if (rule == null) return -1;
            return rule.IntervalType == IntervalTypeEnum.Days ? TimeSpan.FromDays(rule.Interval).TotalMinutes
                : rule.IntervalType == IntervalTypeEnum.Hours ? TimeSpan.FromHours(rule.Interval).TotalMinutes : rule.Interval;
        }

        private static void Apply(SPSite site, SPWeb web, SPWorkflow workflow, ReportStatusCounter counter, AutoTerminateWebSettings inProgress, AutoTerminateWebSettings errorOccurred)
        {
            counter.UpdateCounters(workflow.StatusValue);
            var rule = workflow.StatusValue == (int)SPWorkflowStatus.InProgress ? inProgress
                : workflow.StatusValue == (int)SPWorkflowStatus.ErrorOccurred ? errorOccurred : null;
            if (rule == null || DateTime.Now.Subtract(workflow.Created).TotalMinutes < Minutes(rule)) return;
            DataWorker.TerminateWorkflow(site, web.ID, workflow.InstanceId);
            if (rule.AutoRestartTerminatedWorkflows)
                DataWorker.RestartWorkflows(site, web.ID, workflow.InstanceId);
        }
    }
}
