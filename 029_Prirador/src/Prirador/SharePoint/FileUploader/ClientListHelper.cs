using System;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// The property controls' list loads (written from their calls): a lookup list's items and the site's users or a
    /// group's, through ResourceLoader's queue, which PropertyWindow flushes once all its controls exist.
    /// </summary>
    internal static class ClientListHelper
    {
        /// <summary>A lookup list: its site, web, list and the column shown, with an optional view or CAML filter.</summary>
        public class RetieveLookupList
        {
            public string SiteUrl { get; set; }
            public string WebId { get; set; }
            public string ListId { get; set; }
            public string ShowField { get; set; }
            public string FilterListView { get; set; }
            public string FilterCaml { get; set; }
            public string SourceListFilterColumn { get; set; }
        }

        public class GetLookupListEventArgs : EventArgs
        {
            public GetLookupListEventArgs(ResourceInfoCollection collection)
            {
                Collection = collection;
            }

            public ResourceInfoCollection Collection { get; private set; }
        }

        /// <summary>Queues the load of the list's items; the handler gets them as id;#value entries.</summary>
        public static void GetLookupListCompleted(RetieveLookupList list, EventHandler<GetLookupListEventArgs> handler)
        {
            var request = new LoadRequest
            {
                SiteUrl = list.SiteUrl,
                DocumentListGuid = list.ListId,
                ViewGuid = list.FilterListView,
                ColumnName = list.ShowField,
                TagColumnName = list.SourceListFilterColumn,
                FilterQuery = list.FilterCaml
            };
            ResourceLoader.RegisterLoad(request, (sender, e) => handler(sender, new GetLookupListEventArgs(e.Resources)));
        }

        /// <summary>Queues the load of the site's users (and groups when asked), or of one group's users.</summary>
        public static void RequestResources(string siteUrl, bool showGroups, string groupName, EventHandler<LoadCompletedEventArgs> handler)
        {
            ResourceLoader.QueueLoad(siteUrl, showGroups, groupName, handler);
        }
    }
}
