namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
    using System;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;
    using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;

    /// <summary>
    /// Job scanning for items matching with a custom query
    /// </summary>
    internal class ListQueryJob : WorkflowJobBase
    {
        private string camlQuery;

        internal string CamlQuery
        {
            get
            {
                return this.camlQuery;
            }
            set
            {
                this.camlQuery = value;
            }
        }

        /// <summary>
        /// Unlike the other jobs, this checks IsDue itself, so even a direct Run does nothing when
        /// the job is not due or is disabled.
        /// </summary>
        protected override void Execute(Guid siteID)
        {
            bool flag = base.IsDue();
            if (!flag)
            {
                return;
            }
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");
            base.Execute(siteID);
            // The site and web that base.Execute opened are disposed by now: they are opened again for the
            // query and the result, and List is taken from them.
            using (SPSite site = base.Run(siteID))
            using (SPWeb web = site.OpenWeb(base.WebId))
            {
                base.List = web.Lists[base.ListId];
                SPQuery query = new SPQuery();
                query.Query = this.CamlQuery;
                // uint.MaxValue removes the row limit, so every matching item comes back in one
                // collection.
                query.RowLimit = uint.MaxValue;
                SPListItemCollection items = base.List.GetItems(query);
                bool hasError = false;
                // hasError stays set once any item fails, so every item's result reaches the
                // schedule. An empty result counts as success.
                foreach (SPListItem item in items)
                {
                    hasError |= !base.TryProcessItem(item);
                }
                base.RunElevated(base.List.ParentWeb.Site, hasError);
            }
        }
    }
}
