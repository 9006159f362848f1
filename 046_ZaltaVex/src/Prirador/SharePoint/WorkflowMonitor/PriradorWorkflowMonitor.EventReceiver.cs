/*
 * Manages a farm timer job for the web application that holds the feature. On activation it pushes
 * application content to the local server, finds the web application from the parent site or web,
 * deletes jobs named Prirador_WorkflowAutoTerminate_Job, and creates a WorkflowMonitorJob that
 * runs every minute. On deactivation it finds the web application the same way and deletes jobs
 * with that name. The install and uninstall handlers do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace Prirador.SharePoint.WorkflowMonitor
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("41863585-35cb-484b-80e1-181b77edaa71")]
    public class FeatureActivator : SPFeatureReceiver
    {
        /// <summary>
        /// Replaces any job named Prirador_WorkflowAutoTerminate_Job in the parent's web
        /// application with a new per-minute WorkflowMonitorJob. The parent must be a site or a
        /// web; any other parent throws.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebService service=SPFarm.Local.Services.GetValue<SPWebService>();
            // Copies application content, such as resource files from feature folders, into the
            // web applications on this server.
            service.ApplyApplicationContentToLocalServer();
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }
            
            SPWebApplication webApplication = null;
            // A site-scoped feature has an SPSite parent and a web-scoped one has an SPWeb. For a
            // web, the web application is reached through its site collection.
            SPSite site = properties.Feature.Parent as SPSite;
            
            if (site != null)
            {
                webApplication = site.WebApplication;
            }
            else
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web != null)
                {
                    webApplication = web.Site.WebApplication;
                }
            }

            if (webApplication == default(SPWebApplication))
            {
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                // String.Equals here is ordinal and case-sensitive, so only an exact name match is
                // deleted.
                if (job.Name.Equals("Prirador_WorkflowAutoTerminate_Job"))
                {
                    job.Delete();
                }
            }
            
            WorkflowMonitorJob workflowJob = new WorkflowMonitorJob(webApplication);
           
           SPMinuteSchedule minShedule = new SPMinuteSchedule();
           // A one-minute interval with a start window from second 0 to 59 lets the timer service
           // start the job at any second of each minute.
           minShedule.BeginSecond = 0;
           minShedule.EndSecond = 59;
           minShedule.Interval = 1;
           workflowJob.Schedule = minShedule;
           // Update saves the new job and its schedule to the farm configuration. Without this
           // call the job would not exist.
           workflowJob.Update();
        }


        /// <summary>
        /// Finds the web application exactly as FeatureActivated does, so the same parents are
        /// accepted and the same exception is thrown for others. It then deletes the matching jobs.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApplication = null;
            SPSite site = properties.Feature.Parent as SPSite;

            if (site != null)
            {
                webApplication = site.WebApplication;
            }
            else
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web != null)
                {
                    webApplication = web.Site.WebApplication;
                }
            }

            if (webApplication == default(SPWebApplication))
            {
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                if (job.Name.Equals("Prirador_WorkflowAutoTerminate_Job"))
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
