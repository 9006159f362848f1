/*
 * Turns a board's enabled system rules for deleted items into one e-mail notification per distinct
 * recipient address. BuildNotifications collects addresses from each rule's configured users and
 * fields, and optionally the item's assigned users. It wraps each address in a
 * RuleNotificationEmail. The web, event properties and item are fixed at construction and shared
 * by every call.
 */
using Microsoft.SharePoint;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Notifications;

/// <summary>
/// Notifications builder for ItemDelete
/// </summary>
internal class DeletedItemNotificationBuilder : INotificationProvider
{
    SPWeb _SPWeb;
    SPItemEventProperties _itemEventProperties;
    SPListItem _item;

    /// <summary>
    /// Only the web and event properties are checked; the item is stored as given and indexed later
    /// for assigned-user lookups.
    /// </summary>
    internal DeletedItemNotificationBuilder(SPWeb SPWeb, SPItemEventProperties eventProperties, SPListItem item)
    {
        Guard.ThrowIfNull(SPWeb, "SPWeb");
        Guard.ThrowIfNull(eventProperties, "ItemEventProperties");
        _itemEventProperties = eventProperties;
        _SPWeb = SPWeb;
        _item = item;
    }
    /// <summary>
    ///     Builds notification objects for specified board configuration
    /// </summary>
    /// <param name="baseUrl">Base URL needed for building links</param>
    /// <param name="board">Board configuration</param>
    public System.Collections.Generic.IEnumerable<IBoardSettings> BuildNotifications(string baseUrl, BoardConfig board)
    {
        Guard.ThrowIfNull(board, "BoardConfig");
        System.Collections.Generic.List<IBoardSettings> notifications = new System.Collections.Generic.List<IBoardSettings>();
        if (board.NotificationsDefinition != null)
        {
            TraceProvider.WriteLogInfo("NotificationsDefinition-Deleted");
            if (board.NotificationsDefinition.Rules != null)
            {
                // Only rules that are both system rules and of type ItemWasDeteted are considered;
                // every other rule on the board is ignored by this builder.
                foreach (NotificationRule rule in board.NotificationsDefinition.Rules.Where(r => r.IsSystem && r.NotificationType == NotificationRuleType.ItemWasDeteted))
                {
                    // Each rule has its own try block, so an exception in one rule is traced and
                    // the remaining rules are still processed.
                    try
                    {
                        if (rule.IsDisabled) { continue; }
                        //Getting recipient emails
                        TraceProvider.WriteLogInfo("Rule Recipient Users/Fields");
                        var emailList = BoardExtensions.ExpandToEmails(rule.Users, _SPWeb, this._itemEventProperties.AfterProperties, _item);
                        //If we should notify assigned user
                        TraceProvider.WriteLogInfo("Rule UseAssignedUser");
                        if (rule.UseAssignedUser)
                        {
                            // The assignee is read from the stored item, not from AfterProperties.
                            // The field definition comes from the event's list; if that field is
                            // not a user field, the SPFieldUser cast throws inside the try.
                            if (_item[board.UserField] != null)
                            {
                                SPFieldUser userField = (SPFieldUser)this._itemEventProperties.List.Fields.GetFieldByInternalName(board.UserField);
                                string val = (_item[board.UserField] ?? "").ToString();
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    emailList.AddRange(FieldHelper.GetUsersEmailcollectionFromUserfield(userField, val));
                                }
                            }
                        }
                        TraceProvider.WriteLogInfo("Users=[" + string.Join("; ", rule.Users.Select(x => x.fullLogin + "," + x.email)) + "]");
                        // Distinct uses default string equality, so addresses differing only in
                        // letter case each get their own notification.
                        foreach (var email in emailList.Distinct())
                        {
                            notifications.Add(new RuleNotificationEmail(board, this._itemEventProperties, _item, rule, email, baseUrl, NotificationType.General));
                        }
                    }
                    catch (System.Exception exc)
                    {
                        TraceProvider.WriteTrace(exc);
                    }
                }
            }
        }
        // The list is empty when the board has no notification definition, no rules, or no enabled
        // matching rule.
        return notifications;
    }
}
