/*
 * Timer job that passes its web application to AutoTerminateManager.Execute on each run; the Job
 * lock type runs it on one server, and the empty constructor is used for deserialization.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class WorkflowMonitorJob : SPJobDefinition
    {
		public const string JobName = "Prirador_WorkflowAutoTerminate_Job";

		public WorkflowMonitorJob()
            : base()
        { }

		public WorkflowMonitorJob(SPWebApplication webApp)
			: base(JobName, webApp, null, SPJobLockType.Job)
        { }

		public override void Execute(Guid targetInstanceId)
		{
			AutoTerminateManager.Execute(this.WebApplication);
		}
	}
}
