/*
 * Ties the email routing timer job to this feature's activation state. Activation finds the web
 * application behind the feature's parent, which must be a site collection or a web. It then
 * deletes every job registered under the shared job name, registers a fresh one that runs each
 * minute, and calls EmailBoxList for the owning site collection. Deactivation finds the web
 * application the same way and deletes the job by name. A job is recognised only by that name
 * constant.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Navigation;

using Prirador.SharePoint.IncomingEmail;


namespace IncomingEmail.Features.Feature1
{
    [Guid("28c97fec-2bbb-4329-b934-987abb86efbc")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {

            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApplication = null;
            // A site-scoped feature yields an SPSite here. For a web-scoped feature the as-cast
            // gives null instead of throwing, and control moves to the SPWeb branch.
            SPSite site = properties.Feature.Parent as SPSite;

            if (site == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;

                if (web != null)
                {
                    webApplication = web.Site.WebApplication;
                }
            }
            else
            {
                webApplication = site.WebApplication;
            }

            if (webApplication == null)
            {
                // Reached when the parent is neither an SPSite nor an SPWeb, so activation stops
                // before any job is touched.
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            // Clearing every job of this name first means a repeated activation ends with one
            // registration rather than several copies that would all run.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                // only delete existing JD
                if (job.Name == EmailRoutingJob.JobName)
                {
                    job.Delete();
                }
            }

            // install JD
            var emailRoutingJob = new EmailRoutingJob(webApplication)
            {
                Schedule = new SPMinuteSchedule
                {
                    BeginSecond = 0,
                    EndSecond = 59,
                    Interval = 1
                },
                Title = EmailRoutingJob.JobName,
                Name = EmailRoutingJob.JobName
            };

            // Update saves the definition so the timer service starts running it. Its schedule
            // repeats every minute and lets the start fall anywhere from second 0 to 59.
            emailRoutingJob.Update();
            // Site is null only when the parent was an SPWeb, which the check above already
            // proved, so this cast cannot fail. The return value of the call is dropped.
            EmailBoxList.GetBoxListBySiteId((site ?? ((SPWeb)properties.Feature.Parent).Site).ID);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApplication = null;
            SPSite site = properties.Feature.Parent as SPSite;

            if (site == null)
            {
                SPWeb web = properties.Feature.Parent as SPWeb;

                if (web != null)
                {
                    webApplication = web.Site.WebApplication;
                }
            }
            else
            {
                webApplication = site.WebApplication;
            }

            if (webApplication == null)
            {
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            // Deactivation only deletes the job. Nothing done by the EmailBoxList call during
            // activation is undone here.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                // only delete existing JD
                if (job.Name == EmailRoutingJob.JobName)
                {
                    job.Delete();
                }
            }
        }

    }
}
