/*
 * Narrows the site job to one list and a named workflow association. Execute chains the base
 * steps: SiteJobBase.Execute builds the Processor, and Run opens the site as the configured user.
 * The list at ListId is then handed to the processor, with WorkflowName as its association name.
 * TryProcessItem lets derived jobs run items one at a time and learn of a failure without the
 * exception escaping.
 */
namespace Prirador.SharePoint.WorkflowScheduler.Schedules.Base
{
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;

    internal abstract class WorkflowJobBase : SiteJobBase
    {
        private Guid listId;
        private string workflowName;
        private SPWorkflowAssociation association;
        private SPList list;

        internal Guid ListId
        {
            get
            {
                return this.listId;
            }
            set
            {
                this.listId = value;
            }
        }

        internal string WorkflowName
        {
            get
            {
                return this.workflowName;
            }
            set
            {
                this.workflowName = value;
            }
        }

        protected SPWorkflowAssociation Association
        {
            get
            {
                return this.association;
            }
            set
            {
                this.association = value;
            }
        }

        protected SPList List
        {
            get
            {
                return this.list;
            }
            set
            {
                this.list = value;
            }
        }

        /// <summary>
        /// A null item still throws from the argument check. Any exception from ProcessListItem is
        /// written to the log and turned into a false result, so a caller can keep going over the
        /// remaining items.
        /// </summary>
        protected bool TryProcessItem(SPListItem item)
        {
            ArgumentChecks.ThrowIfNull(item, "SPListItem");
            bool flag = true;
            try
            {
                base.Processor.ProcessListItem(item);
            }
            catch (Exception exception)
            {
                LogHelper.WriteToLog(exception.ToString());
                flag = false;
            }
            return flag;
        }

        protected override void Execute(Guid siteID)
        {
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");
            // Must come first, because Processor is created there and the lines below use it.
            base.Execute(siteID);
            // Run returns a site that this method owns, hence the try/finally below.
            SPSite site = base.Run(siteID);
            try
            {
                using (SPWeb web = site.OpenWeb(base.WebId))
                {
                    // List is set here; subclasses set it again from a site and web of their own
                    // after base.Execute returns.
                    this.List = web.Lists[this.ListId];
                    base.Processor.AssociationName = this.WorkflowName;
                    base.Processor.ProcessList(this.List);
                }
            }
            finally
            {
                // The site returned by Run is disposed here, so subclasses open their own to use
                // List and its ParentWeb after this returns.
                if (site != null)
                {
                    site.Dispose();
                }
            }
        }
    }
}
