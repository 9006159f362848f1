using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDeleter.Helpers
{
    /// <summary>
    /// Looks up lists and views of webs in the current context.
    /// </summary>
    internal static class WebHelper
    {
        internal static SPListCollection GetWebLists(Guid webId) {
            // Guid.Empty is rejected up front instead of failing inside AllWebs.
            if (webId.Equals(Guid.Empty))
                throw new NullReferenceException("WebHelper.WebLists(Guid webId)");
            SPSite currentSite = SPContext.Current.Site;
            // The web opened here stays open so the returned collection remains usable; callers
            // dispose it (a list's ParentWeb) when done.
            return currentSite.AllWebs[webId].Lists;
        }
        internal static SPListCollection GetWebListsByUrl(string siteCollectionUrl, string webUrl) {
            if (string.IsNullOrEmpty(siteCollectionUrl) || string.IsNullOrEmpty(webUrl))
                throw new NullReferenceException("WebHelper.WebList(string siteCollectionUrl, string webUrl)"); 
            try {
                SPSite siteCollection = new SPSite(siteCollectionUrl);
                SPWeb web = siteCollection.OpenWeb();
                // The site and web stay open so the returned collection remains usable;
                // callers own their disposal.
                return web.Lists;
            } catch(Exception ex) {
                PriradorTraceProvider.LogToSharepointPortalDiagnostics(ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// Leaves out hidden, read-only and client-integration views, which cannot be offered as a
        /// filter choice here.
        /// </summary>
        internal static List<SPView> GetVisibleViews(SPList list) {
            List<SPView> views = new List<SPView>();
            foreach(SPView view in list.Views) {
                if(view.Hidden || view.RequiresClientIntegration || view.ReadOnlyView)
                    continue;
                views.Add(view);
            }
            return views;
        }
    }
}
