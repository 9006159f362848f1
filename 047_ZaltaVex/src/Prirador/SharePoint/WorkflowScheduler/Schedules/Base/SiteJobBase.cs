/*
 * Adds to the timer job the target web, the list or web name, the folder and the workflow version,
 * and turns them into an ItemProcessor and a site to run under. Execute must run before Processor
 * is used: it picks a ListProcessor for v3 or a WebProcessor for v4 and copies AbortOnError and
 * NotifyUsers onto it. Run returns a new SPSite, opened as RunAsUser when that is set, which the
 * caller then owns and must dispose.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Base
{
    using System;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;
    using Prirador.SharePoint.WorkflowScheduler.Schedules.Enums;

    internal abstract class SiteJobBase : TimerJobBase
    {
        private Guid webId;
        private string listName;
        private string webName;
        private string folderPath;
        private WorkflowVersion version;
        private bool notifyUsers;
        private bool abortOnError;
        /// <summary>
        /// Null until Execute runs; derived jobs read it through Processor after calling
        /// base.Execute.
        /// </summary>
        private ItemProcessor processor;

        internal Guid WebId
        {
            get
            {
                return this.webId;
            }
            set
            {
                this.webId = value;
            }
        }

        internal string ListName
        {
            get
            {
                return this.listName;
            }
            set
            {
                this.listName = value;
            }
        }

        internal string WebName
        {
            get
            {
                return this.webName;
            }
            set
            {
                this.webName = value;
            }
        }

        internal string FolderPath
        {
            get
            {
                return this.folderPath;
            }
            set
            {
                this.folderPath = value;
            }
        }

        internal WorkflowVersion Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
            }
        }

        internal bool NotifyUsers
        {
            get
            {
                return this.notifyUsers;
            }
            set
            {
                this.notifyUsers = value;
            }
        }

        internal bool AbortOnError
        {
            get
            {
                return this.abortOnError;
            }
            set
            {
                this.abortOnError = value;
            }
        }

        protected ItemProcessor Processor
        {
            get
            {
                return this.processor;
            }
            set
            {
                this.processor = value;
            }
        }

        /// <summary>
        /// Hides TimerJobBase.Run, so a call through a TimerJobBase reference still reaches the
        /// base version that runs Execute. The temporary site and web used to find the user are
        /// disposed before returning; only the returned site stays open.
        /// </summary>
        protected new SPSite Run(Guid siteID)
        {
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");
            SPSite result = null;
            using (SPSite site = new SPSite(siteID))
            {
                using (SPWeb web = site.OpenWeb(this.WebId))
                {
                    if (!string.IsNullOrEmpty(base.RunAsUser))
                    {
                        // AllUsers is read from the web at WebId, so RunAsUser is looked up there.
                        // That user's token then opens a second site that acts as that user.
                        SPUser user = web.AllUsers[base.RunAsUser];
                        result = new SPSite(siteID, user.UserToken);
                    }
                    else
                    {
                        // With no RunAsUser the site is opened without a user token, under the
                        // caller's own context.
                        result = new SPSite(siteID);
                    }
                }
            }
            return result;
        }

        protected override void Execute(Guid siteID)
        {
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");
            // Only v3 and v4 are handled; for any other Version, Processor keeps whatever it held
            // before.
            if (this.Version == WorkflowVersion.v3)
            {
                this.Processor = new ListProcessor(this.ListName, this.FolderPath);
            }
            else if (this.Version == WorkflowVersion.v4)
            {
                this.Processor = new WebProcessor(this.WebName, this.FolderPath);
            }
            this.Processor.StopOnError = this.AbortOnError;
            this.Processor.NotifyEnabled = this.NotifyUsers;
        }
    }
}
