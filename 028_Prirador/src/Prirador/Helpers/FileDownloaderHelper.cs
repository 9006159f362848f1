using System;
using Microsoft.SharePoint;

namespace Prirador.Helpers
{
    /// <summary>The web part's existence checks (defined nowhere; written from FileDownloaderWebPart, as 019's WebHelper).</summary>
    internal static class FileDownloaderHelper
    {
        /// <summary>The site has a list of this id.</summary>
        internal static bool IsListExists(string siteUrl, string listId)
        {
            try
            {
                if (string.IsNullOrEmpty(siteUrl) || string.IsNullOrEmpty(listId)) return false;
                using (var site = new SPSite(siteUrl))
                using (var web = site.OpenWeb())
                    return web.Lists[new Guid(listId)] != null;
            }
            catch { return false; }
        }

        /// <summary>No folder is chosen (the list's root), or the site has the folder of this id.</summary>
        internal static bool IsListItemExists(string siteUrl, string folderId)
        {
            if (string.IsNullOrEmpty(folderId) || folderId == Guid.Empty.ToString()) return true;
            try
            {
                using (var site = new SPSite(siteUrl))
                using (var web = site.OpenWeb())
                    return web.GetFolder(new Guid(folderId)).Exists;
            }
            catch { return false; }
        }
    }
}
