namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
    using System;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;
    using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;

    internal class SingleItemJob : WorkflowJobBase
    {
        private Guid itemUniqueId;

        internal Guid ItemUniqueId
        {
            get
            {
                return this.itemUniqueId;
            }
            set
            {
                this.itemUniqueId = value;
            }
        }

        /// <summary>
        /// Runs the workflow on one item found by its unique id. No IsDue check is made here.
        /// </summary>
        protected override void Execute(Guid siteID)
        {
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");
            base.Execute(siteID);
            // The site and web that base.Execute opened are disposed by now: they are opened again for the
            // query and the result, and List is taken from them.
            using (SPSite site = base.Run(siteID))
            using (SPWeb web = site.OpenWeb(base.WebId))
            {
                base.List = web.Lists[base.ListId];
                SPListItem oItem = base.List.GetItemByUniqueId(this.ItemUniqueId);
                // The result is ignored and success is always recorded, so a failed item never
                // disables the schedule.
                this.TryProcessItem(oItem);
                base.RunElevated(base.List.ParentWeb.Site, false);
            }
        }
    }
}
