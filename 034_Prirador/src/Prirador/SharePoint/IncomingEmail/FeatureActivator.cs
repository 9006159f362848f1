/*
 * Registers the email routing timer job when the feature is activated and removes it when it is
 * deactivated. Both handlers derive the web application from the feature's parent, which must be a
 * site collection or a web, and match jobs only by the shared job name. Activation deletes every
 * job of that name, creates one that runs each minute, saves it, and then calls EmailBoxList for
 * the owning site collection. Install and uninstall do nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.IncomingEmail;

namespace Prirador.SharePoint.IncomingEmail
{
    public class FeatureActivator : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            SPWebApplication webApplication = null;
            // The as-cast yields null rather than throwing for a web parent, which selects the
            // SPWeb branch below.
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
                // Any other parent, a web application included, ends activation here with no job
                // created or deleted.
                throw new ArgumentNullException("Parent is not Web, Site or WebApplication");
            }

            // Deleting every same-named job before creating one keeps repeated activation from
            // leaving several registrations that would all run.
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

            // The job exists for the timer service only after this save. From then on it starts
            // every minute, at any second from 0 to 59.
            emailRoutingJob.Update();
            // The check above guarantees the parent is an SPWeb whenever site is null, so the cast
            // holds. The call's result is not used.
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

            // Uses the same name match as activation, and undoes nothing else that activation did.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                // only delete existing JD
                if (job.Name == EmailRoutingJob.JobName)
                {
                    job.Delete();
                }
            }
        }



        /// <summary>
        /// Left empty, so only activation and deactivation affect the job.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
