using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Prirador.SharePoint.WorkflowScheduler.Helpers;

namespace Prirador.SharePoint.WorkflowScheduler.Schedules
{
	/// <summary>
	/// Runs the job against the items returned by one list view.
	/// </summary>
	internal class SiteItemQueryJob : Base.WorkflowJobBase
	{
		private Guid _siteID;
		private bool _shouldRestart;

		/// <summary>
		/// The view ID is kept in the field named for the site ID.
		/// </summary>
		internal Guid ViewId
		{
			get { return _siteID; }
			set { _siteID = value; }
		}

		/// <summary>
		/// The row-limit flag is kept in the field named for restart.
		/// </summary>
		public bool ApplyViewRowLimit
		{
			get { return _shouldRestart; }
			set { _shouldRestart = value; }
		}

		protected override void Execute(Guid siteID)
		{
            ArgumentChecks.ThrowIfEmptyGuid(siteID, "SiteID");

			base.Execute(siteID);

			// The site and web that base.Execute opened are disposed by now: they are opened again for the
			// query and the result, and List is taken from them.
			using (SPSite site = Run(siteID))
			using (SPWeb web = site.OpenWeb(WebId))
			{
				List = web.Lists[ListId];
				SPView view = List.Views[ViewId];
				// When the view's row limit is not applied, -1 cast to uint gives uint.MaxValue, so
				// every matching item is returned.
				var query = new SPQuery(view) {RowLimit = (uint) ((ApplyViewRowLimit) ? (int) view.RowLimit : -1)};
				SPListItemCollection items = List.GetItems(query);
				bool allCancelled = false;

				foreach (SPListItem item in items)
				{
					// The flag stays set once any item fails, so every item's result reaches it.
					allCancelled |= !TryProcessItem(item);
				}

				RunElevated(List.ParentWeb.Site, allCancelled);
			}
		}
	}
}
