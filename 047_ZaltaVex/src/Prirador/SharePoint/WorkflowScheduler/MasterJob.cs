/*
 * Timer job that goes through every site collection in its web application. For each site where
 * HasSchedulerFeature returns true, it loads the stored schedules and asks each one's job to run
 * if it is due, logging any failure per site.
 */
namespace Prirador.SharePoint.WorkflowScheduler
{
	using System;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Prirador.SharePoint.WorkflowScheduler.Helpers;

	public class MasterJob : SPJobDefinition
	{
		public MasterJob()
		{
			base.Name = SettingKeys.MasterJobSettingsIdKey;
		}

		public MasterJob( string name,  SPService service,  SPServer server,  SPJobLockType targetType) : base(name, service, server, targetType) { }

		public MasterJob( string name,  SPWebApplication webApp) : base(name, webApp, null, SPJobLockType.Job) { }

		/// <summary>
		/// Each SPSite from the enumeration is disposed in finally. Exceptions are logged per site,
		/// so one failing site collection does not stop the rest.
		/// </summary>
		public override void Execute( Guid targetInstanceId)
		{
			var sites = this.WebApplication.Sites;
			foreach (SPSite site in sites)
			{
				try
				{
					if (SharePointExtensions.HasSchedulerFeature(site))
					{
						var manager = new ScheduleRepository(site);
						var schedules = manager.GetSchedules();

						foreach (var schedule in schedules)
						{
							schedule.CreateSchedule().RunIfDue(site.ID);
						}
					}
				}
				catch (Exception ex)
				{
					LogHelper.WriteToLog(ex.ToString());
				}
				finally
				{
					site.Dispose();
				}
			}
		}
	}
}
