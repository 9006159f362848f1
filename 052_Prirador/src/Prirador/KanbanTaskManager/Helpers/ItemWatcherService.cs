/*
 * Keeps a per-site record of who watches which task: a hidden generic list in the root web with
 * one item per task. Each item is keyed by web URL, list ID and item ID as text and holds the
 * users as JSON. Construction creates the list when it is missing. Reads filter all of the store's
 * items in memory, and UpdateItemWatchers overwrites or adds the task's row. The URL constructor
 * opens its own SPSite, which Dispose closes; a site passed in is left open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Model.Notifications;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>
    /// The watcher store: a hidden list in the site's root web holding, per task, the users who watch it
    /// (web URL, list ID, item ID and the users as JSON).
    /// </summary>
    internal class ItemWatcherService : IDisposable
    {
        private const string ListUrl = "PriradorKanbanWatchersList";
        private readonly SPSite site;
        private readonly bool ownSite;

        internal ItemWatcherService(string siteUrl) : this(new SPSite(siteUrl)) { ownSite = true; }

        internal ItemWatcherService(SPSite site)
        {
            this.site = site;
            var web = site.RootWeb;
            // The list is created only when no list has the store's URL name, so repeated
            // construction reuses one list.
            if (GetList() != null) return;
            SPWebExtensions.RunWithUnsafeUpdates(web, () =>
            {
                // Lists.Add returns the new list's ID, which is then used to fetch the list for
                // setup.
                var list = web.Lists[web.Lists.Add(ListUrl, string.Empty, SPListTemplateType.GenericList)];
                list.Title = "Prirador Kanban Watchers List";
                list.Hidden = true;
                foreach (var name in new[] { "WebURL", "ListID", "ItemID" })
                    list.Fields.AddFieldAsXml("<Field Type='Text' Name='" + name + "' DisplayName='" + name + "' />");
                // A Note field is used because the JSON can exceed a single-line text field's 255
                // characters.
                list.Fields.AddFieldAsXml("<Field Type='Note' Name='Watchers' DisplayName='Watchers' />");
                list.Update();
            });
        }

        private SPList GetList()
        {
            // The list is found by its root folder name, the URL segment, not by its title.
            return site.RootWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.RootFolder.Name == ListUrl);
        }

        private IEnumerable<SPListItem> Items(string webUrl, Guid listId)
        {
            var list = GetList();
            // All items are read and filtered in memory; with no store, the result is empty rather
            // than an error.
            return list == null ? Enumerable.Empty<SPListItem>() : list.Items.Cast<SPListItem>()
                .Where(i => (string)i["WebURL"] == webUrl && (string)i["ListID"] == listId.ToString());
        }

        /// <summary>The watchers of each task of a list, by item ID.</summary>
        internal Dictionary<int, List<UserData>> GetListWatchers(string webUrl, Guid listId)
        {
            // ToDictionary throws ArgumentException if two rows share an item ID, and int.Parse
            // throws on a non-numeric ID.
            return Items(webUrl, listId).ToDictionary(i => int.Parse((string)i["ItemID"]), i => new ItemWatchers(0, (string)i["Watchers"]).Users);
        }

        internal List<UserData> GetWatchersInfo(string webUrl, Guid listId, int itemId)
        {
            List<UserData> users;
            // A task without a row gives a new empty list, never null.
            return GetListWatchers(webUrl, listId).TryGetValue(itemId, out users) ? users : new List<UserData>();
        }

        internal List<UserData> GetWatchers(SPListItem item)
        {
            // Rows are keyed by the server-relative web URL here, so writers must pass the URL in
            // the same form.
            return GetWatchersInfo(item.ParentList.ParentWeb.ServerRelativeUrl, item.ParentList.ID, item.ID);
        }

        internal void UpdateItemWatchers(string webUrl, Guid listId, ItemWatchers watchers)
        {
            // The row for this item ID is overwritten if it exists; otherwise a new row is added.
            var item = Items(webUrl, listId).FirstOrDefault(i => (string)i["ItemID"] == watchers.ItemID.ToString()) ?? GetList().AddItem();
            item["WebURL"] = webUrl;
            item["ListID"] = listId.ToString();
            item["ItemID"] = watchers.ItemID.ToString();
            item["Watchers"] = watchers.ToJson();
            // Only the save runs with unsafe updates allowed; the values were set beforehand.
            SPWebExtensions.RunWithUnsafeUpdates(site.RootWeb, item.Update);
        }

        internal void UpdateItemWatchersByList(string webUrl, Guid listId, ItemWatchers watchers)
        {
            UpdateItemWatchers(webUrl, listId, watchers);
        }

        /// <summary>Stops the service: the store is removed.</summary>
        internal void KillTimerJob()
        {
            var list = GetList();
            // Deletes the whole list, so every task's watchers are dropped and later reads return
            // empty.
            if (list != null) SPWebExtensions.RunWithUnsafeUpdates(site.RootWeb, list.Delete);
        }

        public void Dispose()
        {
            if (ownSite) site.Dispose();
        }
    }
}
