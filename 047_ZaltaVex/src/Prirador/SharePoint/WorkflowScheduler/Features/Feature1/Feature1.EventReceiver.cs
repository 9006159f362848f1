using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.WorkflowScheduler.Helpers;


namespace Prirador.SharePoint.WorkflowScheduler.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("2ca5fbe9-a3cb-4153-aad5-b59e29beb828")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var site = (SPSite) properties.Feature.Parent;
            var webApp = site.WebApplication;

            RemoveJobs(webApp);

            // Always replaces the job instead of adding one: RemoveJobs first deletes any job with
            // the same name, so activating the feature again leaves only one job in the web
            // application.
            var job = new MasterJob(SettingKeys.MasterJobSettingsIdKey, webApp);

            // Runs every 10 minutes, starting within the first second of the minute (BeginSecond 0
            // to EndSecond 1).
            var schedule = new SPMinuteSchedule();
            schedule.BeginSecond = 0;
            schedule.EndSecond = 1;
            schedule.Interval = 10;
            job.Schedule = schedule;
            // The schedule only reaches the farm once Update persists the job definition.
            job.Update();          
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var site = properties.Feature.Parent as SPSite;
            var webApp = site.WebApplication;


            //Check whether the feature is activated in any other site of the web application.
            //If not activated, remove the job from given web application.

            var includeFeature = false;

            // The job is shared by every site in the web application, so it is deleted only when
            // no other site collection still has the scheduler feature.
            foreach (SPSite sSite in webApp.Sites)
            {
                if (sSite.ID != site.ID && sSite.HasSchedulerFeature())
                {
                    includeFeature = true;
                    break;
                }

                // Sites that match are not disposed, because the loop breaks out before this line
                // is reached.
                if (sSite != null) sSite.Dispose();
            }

            if (!includeFeature)
            {
                RemoveJobs(webApp);
            }
        }
       
        //Remove the jobs from the web application
        private void RemoveJobs(SPWebApplication webApplication)
        {
            ArgumentChecks.ThrowIfNull(webApplication, "SPWebApplication");

            // Compares by name, so a job created under any other name is never deleted here.
            foreach (SPJobDefinition jobDefinition in webApplication.JobDefinitions)
            {
                if (jobDefinition.Name == SettingKeys.MasterJobSettingsIdKey)
                {
                    jobDefinition.Delete();
                }
            }
        }
    }
}
