/*
 * Notifies a card's watcher of a new comment or of changed field values. BuildMessage starts with
 * CancelSend true and clears it only for a comment, or when at least one listed field differs
 * between the stored card and the pending values, so Initialize sends nothing for an update with
 * no reportable change. The body uses localized texts for the web's language, with links to the
 * card and the board, the editor's name and an unsubscribe link keyed by the card's unique ID.
 * Event properties are required, since the editor and the pending values come from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Notifications;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>
    /// E-mail notification about changes in the task the current user is watching.
    /// </summary>
    /// <seealso cref="ESPSendEmailHelper" />
    internal class WatcherNotificationEmail : ESPSendEmailHelper
    {
        BoardConfig _BoardConfig;
        SPItemEventProperties _ItemEventProperties;
        SPListItem _CardItem;

        /// <summary>
        /// Initializes a new instance of the <see cref="WatcherNotificationEmail"/> class.
        /// </summary>
        /// <param name="boardConfig">Kanban board configuration.</param>
        /// <param name="properties">Event item properties.</param>
        /// <param name="cardItem">The task item.</param>
        /// <param name="userEmail">The recepient email.</param>
        /// <param name="title">The title.</param>
        /// <param name="notificationType">The notification type.</param>
        internal WatcherNotificationEmail(BoardConfig boardConfig, SPItemEventProperties properties, SPListItem cardItem, string userEmail, string title, NotificationType notificationType)
            : base(boardConfig, properties, cardItem, title, notificationType)
        {
            Guard.ThrowIfNullOrEmpty(userEmail, "toEmail");

            Names = new[] { userEmail };

            _BoardConfig = boardConfig;
            _ItemEventProperties = properties;
            _CardItem = cardItem;
            Boards = new List<BoardConfig>();
            Notification = notificationType;
        }

        protected override void SetTestMessage(SPWeb web)
        {
            Body = "Test body";
            Subject = "Test subjct";
        }

        /// <summary>
        /// Builds the email.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        /// <exception cref="ArgumentNullException">
        /// web
        /// </exception>
        protected override void BuildMessage(SPWeb web)
        {
            // Cancelled until a reason to send is found below.
            CancelSend = true;

            Guard.ThrowIfNull(web, "ClientContext");

            var fieldValue = GetSimpleTitleItemValue();
            // The card title is escaped to ASCII-only HTML before being formatted into the
            // localized subject.
            Subject = string.Format(KanbanCulture.Localize("WatcherNotification_Subject", web.Language), EscapeHtmlCharacters(fieldValue));

            var recipientName = GetRecipientName(web, this.Names.First());

            // The editor is the pending Editor value if present, otherwise the stored one. It is
            // parsed as a user value to obtain the display name.
            var resetpassArgs = new SPFieldUserValue(_ItemEventProperties.ListItem.Web, (_ItemEventProperties.AfterProperties["Editor"] ?? _ItemEventProperties.ListItem["Editor"]) as string);

            StringBuilder builder = new StringBuilder();

            builder.Append(string.Format(KanbanCulture.Localize("WatcherNotification_Body_Hello", web.Language), recipientName));

            // Comment notifications are always sent.
            if(Notification == NotificationType.Comments)
            {
                builder.Append(string.Format(KanbanCulture.Localize("WatcherNotification_Comment_Body_Text", web.Language), GetTaskLink(), resetpassArgs.User.Name, GetKanbanBoardLink(web, _BoardConfig.Name)));
                builder.Append("<br/>");
                builder.Append("<br/>");

                builder.Append("___________________________");
                builder.Append(string.Format("<p>{0}</p>", GetUnsubscribeLink(web)));

                CancelSend = false;
            }
            else
            {
                builder.Append(string.Format(KanbanCulture.Localize("WatcherNotification_Body_Text", web.Language), GetTaskLink(), resetpassArgs.User.Name, GetKanbanBoardLink(web, _BoardConfig.Name)));

                builder.Append(string.Format("<table border='1' cellpadding='5'>"));
                builder.Append(string.Format($"<tr><th>{KanbanCulture.Localize("ConfigPage_board_section_customizeColumn_total_field_Text", web.Language)}</th><th>{KanbanCulture.Localize("OldValue", web.Language)}</th><th>{KanbanCulture.Localize("NewValue", web.Language)}</th></tr>"));

                // Snapshot of the keys being saved, used below to report only fields that are part
                // of this update.
                var itemProperties = _ItemEventProperties.AfterProperties.Cast<DictionaryEntry>().ToList();

                // send changed fields
                foreach (var cardItemField in _CardItem.Fields.Cast<SPField>().Where(a => NameV3Converter(a)))
                {
                    var valueAfter = GetFieldSimpleValue_v2(cardItemField, (_ItemEventProperties.AfterProperties[cardItemField.InternalName] ?? "").ToString());
                    var valueBefore = GetFieldSimpleValue_v2(cardItemField, (_CardItem[cardItemField.InternalName] ?? "").ToString());

                    // send information about changed field
                    if (valueBefore != valueAfter && itemProperties != null && itemProperties.Any(a => a.Key.ToString() == cardItemField.InternalName))
                    {
                        builder.Append(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>",
                            EscapeHtmlCharacters(cardItemField.Title),
                            valueBefore,
                            valueAfter));

                        CancelSend = false;
                    }
                }
                builder.Append(string.Format("</table>"));

                builder.Append("<br/>");
                builder.Append("<br/>");

                builder.Append("___________________________");
                builder.Append(string.Format("<p>{0}</p>", GetUnsubscribeLink(web)));
            }

            Body = builder.ToString();
        }

        private string GetUnsubscribeLink(SPWeb web)
        {
            Guard.ThrowIfNull(web, "SPWeb");

            var url = web.Url;
            // For a web whose server-relative URL is /sites/a, that segment is removed from the
            // absolute URL, leaving the scheme and host. For the root web ("/"), only the trailing
            // slash is trimmed.
            url = (web.ServerRelativeUrl == "/") ? url.TrimEnd('/') : url.Replace(web.ServerRelativeUrl, "");

            // The unsubscribe target is the board path from Title plus the card's unique ID.
            var unsubscribeLink = $"{url}{Title.TrimEnd('/')}?unsubscribeID={CardItem.UniqueId}";
            return string.Format(KanbanCulture.Localize("WatcherNotification_Stop", web.Language), unsubscribeLink);
        }

        private bool NameV3Converter(SPField a)
        {
            // Filter for fields shown in the change table: not hidden, not read-only, not in
            // Constants.ExcludedFields and not the board's comments field.
            return !a.Hidden && !a.ReadOnlyField && !Constants.ExcludedFields.Contains(a.InternalName) && a.InternalName != _BoardConfig.CommentsFieldName;
        }
    }
}
