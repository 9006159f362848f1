/*
 * Sends the notification defined by a NotificationRule to one recipient. The subject is the rule
 * name with [tag:Title] replaced by the card title. The body is the rule's message template, in
 * which each tag span is replaced from left to right by a computed value: the base SetSubject
 * locates the next span, and BuildMessage splices the value in at the start and end it recorded.
 * Tags name either a fixed value (recipient, links, comment, changed-values table) or a field
 * value with an "old" or other prefix. SetTestMessage reuses the same build and marks the result
 * as a test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Notifications;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>
    /// Custom e-mail notification.
    /// </summary>
    /// <seealso cref="ESPSendEmailHelper" />
    internal class RuleNotificationEmail : ESPSendEmailHelper
    {
        NotificationRule NotificationRule { get; set; }
        /// <summary>
        /// Private copies used for tag resolution. The second constructor sets only _BoardConfig
        /// and _Title, so _ItemEventProperties and _CardItem stay null on that path.
        /// </summary>
        BoardConfig _BoardConfig;
        SPItemEventProperties _ItemEventProperties;
        SPListItem _CardItem;
        string _Title;

        /// <summary>
        /// Initializes a new instance of the <see cref="RuleNotificationEmail"/> class.
        /// </summary>
        internal RuleNotificationEmail(BoardConfig boardConfig, SPItemEventProperties properties, SPListItem cardItem, NotificationRule notificationRule, string userEmail, string title,  NotificationType notificationType)
            : base(boardConfig, properties, cardItem, title, notificationType)
        {
            Guard.ThrowIfNullOrEmpty(userEmail, "toEmail");
            Guard.ThrowIfNull(notificationRule, nameof(NotificationRule));

            // Single recipient. The RecipientName tag resolves against this address.
            Names = new[] { userEmail };
            NotificationRule = notificationRule;

            _BoardConfig = boardConfig;
            _ItemEventProperties = properties;
            _CardItem = cardItem;

            Boards = new List<BoardConfig>();
            Notification = notificationType;
        }

        /// <summary>
        /// Constructor without event properties. userEmail is not checked here, and the title goes
        /// to _Title, which SetTestMessage shows, not to the base Title.
        /// </summary>
        internal RuleNotificationEmail(BoardConfig boardConfig, SPListItem cardItem, NotificationType notificationType, NotificationRule notificationRule, string userEmail, string Title) : base(boardConfig, cardItem, notificationType)
        {
            Names = new[] { userEmail };
            this.NotificationRule = notificationRule;

            _BoardConfig = boardConfig;
            _Title = Title;
        }

        protected override void SetTestMessage(SPWeb web)
        {
            BuildMessage(web);

            // Runs after the full build, so the test message carries the same resolved content
            // plus a marker.
            Subject = "Debug: " + Subject;
            Body = "<b>This is test email message.</b><br/><br/>" + _Title+ "<br/><br/>" +  Body;
        }

        /// <summary>
        /// Hides the base SetSubject, which is why BuildMessage calls base.SetSubject explicitly
        /// for tag parsing. Both branches produce the prefix followed by the rule name with the
        /// card title inserted.
        /// </summary>
        protected new void SetSubject(string title = "")
        {
            if(Notification == NotificationType.Comments)
            {
                Subject = $"{title}{NotificationRule.Name.Replace("[tag:Title]", GetSimpleTitleItemValue())}";
            }
            else
            {
                Subject = $"{title}{NotificationRule.Name.Replace("[tag:Title]", GetSimpleTitleItemValue())}";
            }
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
            Guard.ThrowIfNull(web, "SPWeb");

            SetSubject("");

            Body = NotificationRule.Message;

            // Ends when no span remains or a tag cannot be read.
            while (Body.IndexOf("<span contenteditable") > -1)
            {
                // Returns the tag text and records the span's bounds in start and end.
                var valueString = base.SetSubject(Body);

                switch (valueString)
                {
                    case "":
                        // An unreadable tag stops building and leaves the rest of the template
                        // unchanged. Continuing would never remove that span, so the loop would
                        // not end.
                        return;
                    case "RecipientName":
                        {
                            // Display name of the single recipient, or empty if both lookups fail.
                            valueString = GetRecipientName(web, this.Names.First());
                            break;
                        }
                    case "BoardLink":
                        {
                            valueString = GetKanbanBoardLink(web, _BoardConfig.Name);
                            break;
                        }
                    case "TaskLink":
                        {
                            valueString = GetTaskLink();
                            break;
                        }
                    case "CommentValue":
                        {
                            valueString = GetComment();
                            break;
                        }
                    case "AllChangedValues":
                        {
                            // Header row. One row per entry from GetChangedValues follows, with
                            // values inserted as returned.
                            var tmpVal = "<table border='1'>" +
                                            "<tr>" +
                                            "<th style='padding:5px;'>Field Name</th>" +
                                            "<th style='padding:5px;'>Old Value</th>" +
                                            "<th style='padding:5px;'>New Value</th>" +
                                            "</tr>";

                            var changedValues = this.GetChangedValues();


                            foreach (var changedValue in changedValues)
                            {
                                tmpVal += $"<tr><td style='padding:5px;'>{changedValue.Item1}</td><td style='padding:5px;'>{changedValue.Item2}</td><td style='padding:5px;'>{changedValue.Item3}</td></tr>";
                            }
                            valueString = tmpVal + "</table>";
                            break;
                        }
                    default:
                        {
                            // The colon must not be the first character. Example: "old:Status"
                            // gives prefix "old" and field "Status", which reads the stored card
                            // value. Any other prefix reads the pending value.
                            if (valueString.IndexOf(":") > 0)
                            {
                                try
                                {
                                    string defaultFieldValue = valueString.Split(':')[0];
                                    var fieldInternalName = valueString.Split(':')[1].Trim();

                                    // The prefix must match "old" exactly, since only the field
                                    // name is trimmed.
                                    if (defaultFieldValue == "old")
                                    {
                                        if (_CardItem != null && _CardItem.Fields.Cast<SPField>().Any(a => a.InternalName == fieldInternalName))
                                        {
                                            var field = _CardItem.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);

                                            valueString = GetFieldSimpleValue_v2(field, (_CardItem[fieldInternalName] ?? "").ToString());
                                        }
                                        else
                                        {
                                            // "Empty" when the card item is unavailable or lacks
                                            // the field.
                                            valueString = "Empty";
                                        }
                                    }
                                    else if (_ItemEventProperties != null && _ItemEventProperties.AfterProperties[fieldInternalName] != null)
                                    {
                                        var field = _ItemEventProperties.List.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);

                                        valueString = GetFieldSimpleValue_v2(field, (_ItemEventProperties.AfterProperties[fieldInternalName] ?? "").ToString());
                                    }
                                    else if (fieldInternalName == "Editor" && _ItemEventProperties != null)
                                    {
                                        var field = _ItemEventProperties.List.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);

                                        valueString = GetFieldSimpleValue_v2(field, (_ItemEventProperties.CurrentUserId).ToString());
                                    }
                                    else if (fieldInternalName == "Author" && _CardItem != null)
                                    {
                                        var field = _CardItem.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);

                                        valueString = GetFieldSimpleValue_v2(field, (_CardItem[fieldInternalName] ?? "").ToString());
                                    }
                                    else
                                    {
                                        valueString = "";
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The exception message is written into the body in place of
                                    // the tag.
                                    valueString = e.Message;
                                }
                            }
                            else
                            {
                                // Tags without a colon that match none of the names above are
                                // removed.
                                valueString = "";
                            }
                            break;
                        }
                }

                // Replaces the span between start and end, so the next pass finds the following
                // span.
                Body = Body.Substring(0, start) + valueString + Body.Substring(end);
            }
        }

        /// <summary>
        /// Collects the title attribute of each anchor starting with "&lt;a tabindex=", in order.
        /// Example: '&lt;a tabindex="0" title="Status"&gt;…&lt;/a&gt;' yields "Status". Each pass
        /// drops the text up to and including that anchor's "&lt;/a&gt;".
        /// </summary>
        public static List<string> ExtractLinkTitles(string body)
        {
            var result = new List<string>();
            while (body.IndexOf("<a tabindex=") > -1)
            {
                int startA = body.IndexOf("<a tabindex=");
                int endA = startA + body.Substring(startA).IndexOf("</a>") + 4;

                int bgnAttr = startA + body.Substring(startA).IndexOf("title=\"") + 7;
                int endAtt = bgnAttr + body.Substring(bgnAttr).IndexOf("\"");

                var value = body.Substring(bgnAttr, endAtt - bgnAttr);

                result.Add(value);

                body = body.Substring(endA);
            }

            return result;
        }

    }
}
