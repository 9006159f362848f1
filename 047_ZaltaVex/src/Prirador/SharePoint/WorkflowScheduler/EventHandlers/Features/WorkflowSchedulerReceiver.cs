using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.WorkflowScheduler.Helpers;

namespace Prirador.SharePoint.WorkflowScheduler.EventHandlers.Features
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("3d102be2-f679-4317-b62c-62ee56eaa2e5")]
	public class WorkflowSchedulerReceiver : SPFeatureReceiver
	{
		/// <summary>
		/// Replaces any existing master job before creating a new one, so that repeated activation
		/// leaves exactly one job with this name on the web application.
		/// </summary>
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			var site = (SPSite)properties.Feature.Parent;

			var webApp = site.WebApplication;

			// The job is matched by name only, and every match is deleted, including duplicates.
			foreach (SPJobDefinition job in webApp.JobDefinitions)
			{
				if (job.Name == Constants.MasterJobSettingsId)
				{
					job.Delete();
				}
			}

			{
				// The settings id doubles as the job name, so it must stay equal to the name that
				// deactivation searches for.
				var job = new MasterJob(Constants.MasterJobSettingsId, webApp)
				{
					Schedule = new SPMinuteSchedule
					{
						BeginSecond = 0,
						EndSecond = 59,
						Interval = 5
					},
				};
				// The job is not persisted or scheduled until Update is called.
				job.Update();

			}
		}


		/// <summary>
		/// Deletes every job with the master name from the web application, even though the feature
		/// is scoped to a site.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			var site = properties.Feature.Parent as SPSite;

			foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
			{
				if (job.Name == Constants.MasterJobSettingsId)
				{
					job.Delete();
				}
			}
		}


		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}


		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}
}
