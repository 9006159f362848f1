/*
 * Static helpers that resolve SharePoint list collections by web id or by URL, and that pick out
 * the views a user can work with.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Prirador.SharePoint.FileCopyMove.Helpers
{
	internal static class WebHelper
	{
		internal static SPListCollection GetWebListsById(Guid webId)
		{
			// An empty id is rejected with a NullReferenceException carrying the method name. A
			// non-empty id is looked up among the webs of the current request's site collection.
			if (webId.Equals(Guid.Empty))
			{
				throw new NullReferenceException("WebHelper.WebLists(Guid webId)");
			}
			return SPContext.Current.Site.AllWebs[webId].Lists;
		}

		internal static SPListCollection GetWebListsByUrl(string siteCollectionUrl, string webUrl)
		{
			if (string.IsNullOrEmpty(siteCollectionUrl) || string.IsNullOrEmpty(webUrl))
			{
				throw new NullReferenceException("WebHelper.WebList(string siteCollectionUrl, string webUrl)");
			}
			try
			{
				// OpenWeb with no arguments opens the web addressed by siteCollectionUrl. Failures
				// are written to the trace log and rethrown unchanged.
				SPSite sPSite = new SPSite(siteCollectionUrl);
				{
					SPWeb sPWeb = sPSite.OpenWeb();
					{
						// The web and site are not disposed here so the returned lists stay
						// usable; callers only get the list collection.
						return sPWeb.Lists;
					}
				}
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.TraceMessage(ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Keeps only views that are not hidden, need no client integration and are not read-only,
		/// in the list's own order.
		/// </summary>
		internal static List<SPView> GetVisibleViews(SPList list)
		{
			List<SPView> views = new List<SPView>();
			foreach (SPView item in list.Views)
			{
				if (!item.Hidden && !item.RequiresClientIntegration && !item.ReadOnlyView)
				{
					views.Add(item);
				}
			}
			return views;
		}
	}
}
