/*
 * Sends Kanban board notifications when SharePoint list items are added, updated or deleted. Each
 * event opens the site and web again under elevated privileges, picks an event-specific
 * notification provider and passes it to a shared ProcessEvent. ProcessEvent finds the web parts
 * registered for this receiver, loads each board configuration and keeps the boards whose sources
 * include the item's list. It then merges duplicate notifications and initializes each one.
 * Deletion uses two events: ItemDeleting caches the item in a static dictionary, and ItemDeleted
 * reads it back, because the item can no longer be loaded from the list.
 */
namespace Prirador.KanbanTaskManager.EventReceiver
{
    using Helpers;
    using Notifications;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Security;
    using Configuration.v3;

    /// <summary>
    /// List Item Events
    /// </summary>
    public class ItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Shared by every receiver instance in the process and keyed by list item ID only; every
        /// read and write locks on the dictionary itself.
        /// </summary>
        private static Dictionary<int, SPListItem> listItems = new Dictionary<int, SPListItem>();

        /// <summary>
        /// An item is being updated.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            // The handler runs before the base call and catches its own exceptions, so it never
            // stops the update.
            this.HandleUpdating(properties);
            base.ItemUpdating(properties);
        }

        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            this.HandleAdded(properties);
            base.ItemAdded(properties);
        }

        /// <summary>
        /// An item was deleted.
        /// </summary>
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            this.HandleDeleted(properties);
            base.ItemDeleted(properties);
        }

        /// <summary>
        /// An item is being deleted.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            this.HandleDeleting(properties);
            base.ItemDeleting(properties);
        }

        private void HandleUpdating(SPItemEventProperties properties)
        {
            // ReceiverId identifies this registered receiver; WebPartLocator uses it to find the
            // web parts that subscribed through it.
            this.ProcessUpdate(properties, properties.Context.ReceiverId);
        }

        private void HandleAdded(SPItemEventProperties properties)
        {
            this.ProcessEvent(properties, properties.Context.ReceiverId);
        }

        private void HandleDeleted(SPItemEventProperties properties)
        {
            this.ProcessDelete(properties, properties.Context.ReceiverId);
        } 

        private void HandleDeleting(SPItemEventProperties properties)
        {
            // No notifications are sent at this stage; the item is only stored for ItemDeleted.
            this.CacheListItem(properties);
        }

        private void ProcessEvent(SPItemEventProperties properties, Guid receiverId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                try
                {
                    // A new SPSite is created inside the elevated delegate so that the site, web
                    // and item carry the elevated identity rather than the caller's context; both
                    // are disposed by the using blocks.
                    using (var currentSite = new SPSite(properties.Site.ID))
                    using (var currentWeb = currentSite.OpenWeb(properties.Web.ID))
                    {
                        var currentList = currentWeb.Lists[properties.ListId];
                        var currentItem = currentList.GetItemById(properties.ListItemId);
                        INotificationProvider listItem = new NofificationsBuilderForItemAdded(currentWeb, properties);

                        this.ProcessEvent(listItem, currentWeb, properties, currentItem, receiverId);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are traced and swallowed, so a failure does not reach
                    // SharePoint's event pipeline.
                    TraceProvider.WriteTrace(e);
                }
            });
        }

        private void ProcessUpdate(SPItemEventProperties properties, Guid receiverId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                try
                {
                    using (var currentSite = new SPSite(properties.Site.ID))
                    using (var currentWeb = currentSite.OpenWeb(properties.Web.ID))
                    {
                        var currentList = currentWeb.Lists[properties.ListId];
                        var currentItem = currentList.GetItemById(properties.ListItemId);
                        // During ItemUpdating, GetItemById returns the stored values, which are
                        // still the pre-update ones, while the new values are in
                        // properties.AfterProperties, which the builder also receives.
                        INotificationProvider listItem = new NotificationBuilder(currentWeb, properties, currentItem);

                        this.ProcessEvent(listItem, currentWeb, properties, currentItem, receiverId);
                    }
                }
                catch (Exception e)
                {
                    TraceProvider.WriteTrace(e);
                }
            });
        }

        private void ProcessEvent(INotificationProvider listItem, SPWeb webSite, SPItemEventProperties properties, SPListItem currentItem, Guid receiversId)
        {
            try
            {
                // Resets the info log with a version header; each later call appends to it, and
                // the finally block writes the closing entry even after an exception.
                TraceProvider.LogInfoClear(addVersion: true);
                TraceProvider.WriteLogInfo("ProcessEvent fired", append: true);
                List<WebPartInfo> eventReceiverWebParts = WebPartLocator.GetWebPartInfos(webSite, receiversId);
                List<WebPartInfo> existingWebparts = new List<WebPartInfo>();
                List<Tuple<string, BoardConfig>> tupleList = new List<Tuple<string, BoardConfig>>();
                TraceProvider.WriteLogInfo("Subscriber", append: true);
                foreach (WebPartInfo webPartInfo in eventReceiverWebParts)
                {
                    try
                    {
                        TraceProvider.WriteLogInfo("PageURL=" + webPartInfo.PageURL, append: true);
                        string webPartConfig;
                        // The board may live in another web of the same site collection, so that
                        // web is opened by URL and disposed as soon as its config string is read.
                        using (var boardWeb = webSite.Site.OpenWeb(webPartInfo.WebURL))
                            webPartConfig = KanbanConfigAccessor.GetConfigString(boardWeb, webPartInfo.PageURL, webPartInfo.ID);
                        if (!string.IsNullOrEmpty(webPartConfig))
                        {
                            TraceProvider.WriteLogInfo("parse config", append: true);
                            var eventReceiverConfig = KanbanConfigLoader.LoadConfig(webSite.Site.Url, webPartConfig, webPartInfo.ID);
                            BoardConfig configuration = eventReceiverConfig.Configuration;
                            TraceProvider.WriteLogInfo("parse done", append: true);
                            // Matches the item's list GUID as a string against each configured
                            // source list, so ListID must be stored in the default Guid.ToString()
                            // form to match.
                            if (configuration.Source.Lists.Any(p => p.ListID == currentItem.ParentList.ID.ToString()))
                            {
                                TraceProvider.WriteLogInfo("into processing", append: true);
                                // The page URL and its config are kept together for
                                // BuildNotifications, and existingWebparts records which
                                // registrations are still valid.
                                tupleList.Add(new Tuple<string, BoardConfig>(webPartInfo.PageURL, configuration));
                                existingWebparts.Add(webPartInfo);
                            }

                            TraceProvider.WriteLogInfo("next subscriber", append: true);
                        }
                        else
                        {
                            TraceProvider.WriteLogInfo("webPartConfig empty", append: true);
                        }
                    }
                    catch (Exception e)
                    {
                        // A web part whose config fails to load or parse is not added to
                        // existingWebparts, so it is dropped from the registration below.
                        TraceProvider.WriteLogInfo("Exception!!!", append: true);
                        TraceProvider.WriteTrace(e);
                    }
                }
                TraceProvider.WriteLogInfo("existingWebparts.Count", append: true);
                // If any registered web part had an empty config, failed, or no longer references
                // this list, the stored list is rewritten to only the matching ones. For example,
                // with 3 registered and 2 matching, the third is removed, and later events skip
                // it.
                if (existingWebparts.Count < eventReceiverWebParts.Count)
                {
                    TraceProvider.WriteLogInfo("UpdateEventReceiverWebParts", append: true);
                    using (ListEventReceiverWriter currentConfigurationManager = new ListEventReceiverWriter(webSite, properties.ListId))
                        currentConfigurationManager.UpdateWebPartInfos(existingWebparts);
                }
                List<IBoardSettings> notifications = new List<IBoardSettings>();
                TraceProvider.WriteLogInfo("Get Notifications", append: true);
                foreach (Tuple<string, BoardConfig> tuple in tupleList)
                {
                    TraceProvider.WriteLogInfo("tuple", append: true);
                    try
                    {
                        // The provider decides which notifications an added, updated or deleted
                        // item yields for one board.
                        foreach (IBoardSettings notificationModel in listItem.BuildNotifications(tuple.Item1, tuple.Item2))
                        {
                            TraceProvider.WriteLogInfo("Prepair send (" + notificationModel.Notification + ")", append: true);
                            // For watcher and assignee emails, a notification counts as a
                            // duplicate when an earlier one has the same priority, the same first
                            // name and the same notification type. The board is then added to that
                            // earlier notification's Boards and no new entry is made, so one
                            // person watching the item on two boards gets a single notification
                            // listing both.
                            if ((notificationModel is WatcherNotificationEmail || notificationModel is AssigneeEmailNotification) && notifications.Any(nm2 => nm2.Priority == notificationModel.Priority && notificationModel.Names.FirstOrDefault() == nm2.Names.FirstOrDefault() && nm2.Notification.ToString() == notificationModel.Notification.ToString()))
                            {
                                notifications.FirstOrDefault(nm2 => nm2.Priority == notificationModel.Priority && notificationModel.Names.FirstOrDefault() == nm2.Names.FirstOrDefault() && nm2.Notification.ToString() == notificationModel.Notification.ToString()).Boards.Add(tuple.Item2);
                                continue;
                            }
                            if (notificationModel is RuleNotificationEmail && notificationModel.Notification == NotificationType.Comments && notifications.Any(nm2 => notificationModel.Names.FirstOrDefault() == nm2.Names.FirstOrDefault() && notificationModel.Notification == NotificationType.Comments))
                                continue;
                            notifications.Add(notificationModel);
                        }
                    }
                    catch (Exception e)
                    {
                        TraceProvider.WriteLogInfo("Exception!!!", append: true);
                        TraceProvider.WriteTrace(e);
                    }
                }
                TraceProvider.WriteLogInfo("Send Notifications", append: true);
                TraceProvider.WriteLogInfo(string.Format("notifications.Count = {0}", notifications.Count()), append: true);
                // Runs once for each notification left after merging, with the elevated web; the
                // log labels this step as sending.
                foreach (IBoardSettings notification in notifications)
                    notification.Initialize(webSite);
            }
            catch (Exception e)
            {
                TraceProvider.WriteLogInfo("Exception!!!", append: true);
                TraceProvider.WriteTrace(e);
            }
            finally
            {
                TraceProvider.WriteLogInfo("ProcessEvent finished", append: true, finish: true);
            }
        }

        private void ProcessDelete(SPItemEventProperties properties, Guid receiversId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                try
                {
                    using (var currentSite = new SPSite(properties.Site.ID))
                    using (var currentWeb = currentSite.OpenWeb(properties.Web.ID))
                    {
                        var currentList = currentWeb.Lists[properties.ListId];
                        SPListItem currentItem;
                        lock (listItems)
                            currentItem = listItems[properties.ListItemId];
                        // The builder receives the cached item because the deleted item can no
                        // longer be read from currentList.
                        INotificationProvider listItem = new DeletedItemNotificationBuilder(currentWeb, properties, currentItem);

                        this.ProcessEvent(listItem, currentWeb, properties, currentItem, receiversId);
                    }
                }
                catch (Exception e)
                {
                    TraceProvider.WriteTrace(e);
                }
            });
        }

        /// <summary>
        /// آیتم پیش از حذف در متد ItemDeleting ذخیره می‌شود تا در متد ItemDeleted از آن استفاده شود
        /// </summary>
        /// <param name="properties">ItemDeleting properties</param>
        private void CacheListItem(SPItemEventProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                try
                {
                    lock (listItems)
                    {
                        // Replacing an existing entry avoids the ArgumentException that Add would
                        // throw when the same ID is deleted again before the old entry is gone.
                        if (listItems.ContainsKey(properties.ListItem.ID))
                        {
                            // The ListItem object from the deleting event is stored as is and is
                            // not reloaded under the elevated identity.
                            listItems[properties.ListItem.ID] = properties.ListItem;
                        }
                        else
                        {
                            listItems.Add(properties.ListItem.ID, properties.ListItem);
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceProvider.WriteTrace(e);
                }
            });
        }
    }
}
