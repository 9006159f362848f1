/*
 * Builds the notifications raised when an item is added to a board's list. Each actionable rule
 * matching the new item yields rule-based e-mails, and assignee e-mails follow if the board
 * enables assignment notification. The constructor loads the added item from the web by the
 * event's list and item IDs. BuildNotifications then uses that item with the event's
 * AfterProperties for every rule. Rule e-mails are deduplicated within each rule; assignee e-mails
 * are created once per non-blank address resolved from the user field value.
 */
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Notifications;

/// <summary>
/// Notifications builder for ItemAdded
/// </summary>
internal class NofificationsBuilderForItemAdded : INotificationProvider
{
    SPWeb _SPWeb;
    SPItemEventProperties _itemEventProperties;
    SPListItem _item;

    internal NofificationsBuilderForItemAdded(SPWeb SPWeb, SPItemEventProperties eventProperties)
    {
        Guard.ThrowIfNull(SPWeb, "SPWeb");
        Guard.ThrowIfNull(eventProperties, "ItemEventProperties");
        _itemEventProperties = eventProperties;
        _SPWeb = SPWeb;
        // The item is fetched here rather than passed in, so a list or item ID that cannot be
        // found throws from the SharePoint lookup at construction.
        _item = SPWeb.Lists[_itemEventProperties.ListId].GetItemById(_itemEventProperties.ListItemId);
    }
    /// <summary>
    ///     Builds notification objects for specified board configuration
    /// </summary>
    /// <param name="baseUrl">Base URL needed for building links</param>
    /// <param name="board">Board configuration</param>
    public IEnumerable<IBoardSettings> BuildNotifications(string baseUrl, BoardConfig board)
    {
        Guard.ThrowIfNull(board, "BoardConfig");
        List<IBoardSettings> notifications = new List<IBoardSettings>();
        if (board.NotificationsDefinition != null)
        {
            TraceProvider.WriteLogInfo("NotificationsDefinition-Add");
            if (board.NotificationsDefinition.Rules != null)
            {
                foreach (NotificationRule rule in board.NotificationsDefinition.Rules)
                {
                    // Each rule has its own try block, so an exception in one rule is traced and
                    // the loop continues with the next rule.
                    try
                    {
                        // A rule contributes only when it is actionable and valid for this event.
                        // IsValidFor is given null as its second argument.
                        if (rule.IsActionable && rule.IsValidFor(this._itemEventProperties, null, _SPWeb))
                        {
                            //Getting recipient emails
                            TraceProvider.WriteLogInfo("Rule Recipient Users/Fields");
                            var emailList = BoardExtensions.ExpandToEmails(rule.Users, _SPWeb, this._itemEventProperties.AfterProperties, _item);
                            //If we should notify assigned user
                            TraceProvider.WriteLogInfo("Rule UseAssignedUser");
                            if (rule.UseAssignedUser)
                            {
                                // Here the assignee is read from the loaded item, whereas the
                                // assignment block below reads the raw AfterProperties value.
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
                            TraceProvider.WriteLogInfo("Emails=[" + string.Join("; ", emailList.ToArray()) + "]");


                            // Deduplication is per rule: an address produced by two rules gets two
                            // notifications, and addresses differing only in case are kept apart.
                            foreach (var email in emailList.Distinct())
                            {
                                notifications.Add(new RuleNotificationEmail(board, this._itemEventProperties, _item, rule, email, baseUrl, NotificationType.General));
                            }
                        }
                    }
                    catch (System.Exception exc)
                    {
                        TraceProvider.WriteTrace(exc);
                    }
                }
            }

            TraceProvider.WriteLogInfo("AssignNotify-Add");
            // This block runs independently of the rules. An assignee who is also a rule recipient
            // can therefore get both a RuleNotificationEmail and an AssigneeEmailNotification.
            if (board.NotificationsDefinition.AssignNotify)
            {
                try
                {
                    string newAssignee = null;
                    TraceProvider.WriteLogInfo("board.UserField=" + board.UserField);
                    TraceProvider.WriteLogInfo("Check new assignee");
                    // The assignee comes from the raw value being saved for the board's user
                    // field, taken from AfterProperties.
                    if (this._itemEventProperties.AfterProperties[board.UserField] != null)
                    {
                        TraceProvider.WriteLogInfo("New assignee=" + this._itemEventProperties.AfterProperties[board.UserField]?.ToString());
                        newAssignee = this._itemEventProperties.AfterProperties[board.UserField] != null ?
                            this._itemEventProperties.AfterProperties[board.UserField].ToString() : string.Empty;
                    }
                    else
                    {
                        TraceProvider.WriteLogInfo("New assignee=is empty");
                    }

                    // A null or empty raw value skips the lookup, and no assignee notification is
                    // added.
                    if (!string.IsNullOrEmpty(newAssignee))
                    {
                        List<string> emails = new List<string>();
                        SPFieldUser userField = (SPFieldUser)this._itemEventProperties.List.Fields.GetFieldByInternalName(board.UserField);
                        emails.AddRange(FieldHelper.GetUsersEmailcollectionFromUserfield(userField, newAssignee));

                        TraceProvider.WriteLogInfo("emails=[" + string.Join("; ", emails) + "]");

                        if (emails.Count() > 0)
                        {
                            // Blank addresses are filtered out but duplicates are not, so an
                            // address resolved twice yields two notifications.
                            foreach (var email in emails.Where(em => !string.IsNullOrWhiteSpace(em)))
                            {
                                TraceProvider.WriteLogInfo("notifications.Add " + email);
                                // The value true is passed as notSend, which the
                                // AssigneeEmailNotification constructor stores in CancelSend.
                                notifications.Add(new AssigneeEmailNotification(board, this._itemEventProperties, _item, email, baseUrl, true));
                                TraceProvider.WriteLogInfo("notifications.Add done");
                            }
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    // A failure here is traced, and the rule notifications already collected are
                    // still returned.
                    TraceProvider.WriteTrace(exc);
                }
            }
        }
        return notifications;
    }

}
