/*
 * Site-level job step: it checks the site ID, runs the base step, then opens the web given by
 * WebId. Processor prepares and then processes that web, and whether ProcessWeb threw is passed on
 * to RunElevated.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Base
{
	using System;
	using Microsoft.SharePoint;
	using Prirador.SharePoint.WorkflowScheduler.Helpers;


	internal class SiteScheduleJob : SiteJobBase
	{
		protected override void Execute( Guid siteID)
		{
			string Reason = "SiteID";
			ArgumentChecks.ThrowIfEmptyGuid(siteID, Reason);

			base.Execute(siteID);
			SPSite site = Run(siteID);
			try
			{
				using (SPWeb web = site.AllWebs[WebId])
				{
					Processor.ProcessList(web);
					bool hasError = false;

					// An exception from ProcessWeb is logged and recorded instead of rethrown, so
					// RunElevated still runs; one from ProcessList propagates, though the site is
					// still disposed.
					try
					{
						Processor.ProcessWeb(web);
					}
					catch (Exception ex)
					{
						LogHelper.WriteToLog(ex.ToString());
						hasError = true;	
					}
					RunElevated(site, hasError);
				}
			}
			finally
			{
				if (site != null)
				{
					site.Dispose();
				}
			}
		}

	}
}
