namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
    using System;
    using Microsoft.SharePoint;
    using Prirador.SharePoint.WorkflowScheduler.Helpers;
    using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;

    internal class RecursiveQueryJob : WorkflowJobBase
    {
        private bool isRecursive;

        internal bool IsRecursive
        {
            get
            {
                return this.isRecursive;
            }
            set
            {
                this.isRecursive = value;
            }
        }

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
                SPQuery query = new SPQuery();
                if (this.IsRecursive)
                {
                    // RecursiveAll returns folders as well as items in all subfolders; Recursive
                    // returns items of all subfolders without the folders.
                    query.ViewAttributes = "Scope=\"RecursiveAll\"";
                }
                else
                {
                    query.ViewAttributes = "Scope=\"Recursive\"";
                }
                SPListItemCollection items = base.List.GetItems(query);
                bool flag = false;
                // flag stays set once any item fails, so every item's outcome is recorded on the
                // schedule.
                foreach (SPListItem item in items)
                {
                    flag |= !this.TryProcessItem(item);
                }
                base.RunElevated(base.List.ParentWeb.Site, flag);
            }
        }
    }
}
