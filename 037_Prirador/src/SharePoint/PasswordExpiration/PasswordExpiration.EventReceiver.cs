/*
 * Manages a timer job for the web application that owns the feature's site collection. Activation
 * deletes any job with the fixed name and registers a new PEJob on a 30-minute schedule;
 * deactivation deletes jobs with that name. Install and uninstall do nothing.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.PasswordExpiration
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    [CLSCompliant(false)]
    public class FeatureActivator : SPFeatureReceiver
    {
        /// <summary>
        /// Jobs are matched by this name alone, so any job of the web application carrying it is
        /// replaced or removed.
        /// </summary>
        public const string JobName = "Prirador Password Expiration Job";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            foreach (SPJobDefinition webAppJob in site.WebApplication.JobDefinitions)
            {
                if (webAppJob.Name == JobName)
                {
                    webAppJob.Delete();
                }
            }

            PEJob peJob = new PEJob(site.WebApplication);

            SPMinuteSchedule schedule = new SPMinuteSchedule();
            // The job runs every 30 minutes; seconds 0 to 59 let it start at any second of its
            // starting minute.
            schedule.Interval = 30;
            schedule.BeginSecond = 0;
            schedule.EndSecond = 59;
            // Name and title share the constant, which activation and deactivation both search by.
            peJob.Title = peJob.Name = JobName;
            peJob.Schedule = schedule;
            peJob.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // The job belongs to the web application, so deactivating in one site collection
            // removes it for every site collection of that web application.
            SPSite site = properties.Feature.Parent as SPSite;
            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                if (job.Name == JobName)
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
