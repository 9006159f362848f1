/*
 * Base for the board's notification e-mails. A subclass fills Subject, Body and Names in
 * BuildMessage or SetTestMessage, and Initialize or BuildEmail then sends them with
 * SPUtility.SendEmail as a single message whose recipients are joined with ';'. The value helpers
 * read the event's AfterProperties first and fall back to the stored CardItem, so a value being
 * saved wins over the saved one. SetSubject parses one tag span out of a template and records its
 * bounds in start and end, which the caller then uses to splice in a replacement, so both must act
 * on the same string. Board and card links are built from the global alternate URL, or the site's
 * authority, followed by Title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Notifications;
using System.Collections;
using System.Web;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.UserProfiles;
using System.Security.Cryptography;

namespace Prirador.KanbanTaskManager.Helpers
{
    internal abstract partial class ESPSendEmailHelper : IBoardSettings
    {
        #region Protected Fields

        /// <summary>
        /// Gets or sets the kanban board configuration.
        /// </summary>
        /// <value>
        /// The kanban board configuration.
        /// </value>
        protected BoardConfig BoardConfig { get; private set; }
        /// <summary>
        /// Gets or sets the event item properties.
        /// </summary>
        /// <value>
        /// The event item properties.
        /// </value>
        protected SPItemEventProperties ItemEventProperties { get; private set; }
        /// <summary>
        /// Gets or sets the task item.
        /// </summary>
        /// <value>
        /// The task item.
        /// </value>
        protected SPListItem CardItem { get; private set; }

        /// <summary>
        /// Title is appended directly after a base URL in GetBoardForCurrentSite and
        /// GetUnsubscribeLink, so it serves as the path part of board links.
        /// </summary>
        string title;
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        /// <summary>
        /// BuildMessage may set this to true, and Initialize then sends nothing. BuildEmail does
        /// not consult it.
        /// </summary>
        bool canceled;
        /// <summary>
        /// Gets or sets a value indicating whether sending the e-mail is cancelled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the e-mail is not sent; otherwise, <c>false</c>.
        /// </value>
        public bool CancelSend
        {
            get
            {
                return canceled;
            }
            set
            {
                canceled = value;
            }
        }
        bool useuserlanguage;
        public bool UseUserLanguage
        {
            get
            {
                return this.useuserlanguage;
            }
            set
            {
                useuserlanguage = value;
            }
        }

        string subject;
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                subject = value;
            }
        }
        /// <summary>
        /// Joined with ';' into the single To value. A null value makes String.Join throw, which
        /// Initialize catches and logs.
        /// </summary>
        IEnumerable<string> email;
        /// <summary>
        /// Gets or sets the recipient e-mail addresses.
        /// </summary>
        /// <value>
        /// The recipient e-mail addresses.
        /// </value>
        public IEnumerable<string> Names
        {
            get
            {
                return email;
            }
            set
            {
                email = value;
            }
        }
        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        /// <value>
        /// The body.
        /// </value>
        public string Body { get; set; }
        /// <summary>
        /// Gets the current item id.
        /// </summary>
        /// <value>
        /// The item identifier.
        /// </value>
        public int Priority
        {
            // Returns the card item's ID. Any failure, such as CardItem being null, yields 0.
            get
            {
                try
                {
                    return CardItem.ID;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The first constructor starts this as an empty list. The second leaves it null.
        /// </summary>
        public List<BoardConfig> Boards { get; set; }

        /// <summary>
        /// Set by SetSubject. start is the index of the tag span and end is the index just past its
        /// "&lt;/span&gt;", so Substring(0, start) + value + Substring(end) replaces exactly that
        /// span.
        /// </summary>
        protected int start;
        protected int end;
        /// <summary>
        /// Quote characters accepted around the tag attribute value. The single quote is tried
        /// before the double quote.
        /// </summary>
        private char[] separators = new char[] { '\'', '"' };

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPSendEmailHelper"/> class.
        /// </summary>
        /// <param name="boardConfig">The kanban board configuration.</param>
        /// <param name="properties">The event item properties.</param>
        /// <param name="cardItem">The task item.</param>
        /// <param name="title">The title.</param>
        /// <param name="notificationType">The notification type.</param>
        protected ESPSendEmailHelper(BoardConfig boardConfig, SPItemEventProperties properties, SPListItem cardItem, string title, NotificationType notificationType)
        {
            // Only boardConfig is checked. properties may be null, and the helpers then treat the
            // item as having no pending values.
            Guard.ThrowIfNull(boardConfig, nameof(BoardConfig));

            BoardConfig = boardConfig;
            ItemEventProperties = properties;
            CardItem = cardItem;

            Title = title;
            CancelSend = false;
            Boards = new List<BoardConfig>();
            Notification = notificationType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPSendEmailHelper"/> class.
        /// </summary>
        /// <param name="boardConfig">The kanban board configuration.</param>
        /// <param name="cardItem">The task item.</param>
        /// <param name="notificationType">The notification type.</param>
        protected ESPSendEmailHelper(BoardConfig boardConfig, SPListItem cardItem, NotificationType notificationType)
        {
            // Lighter constructor that leaves ItemEventProperties, Title and Boards null and
            // CancelSend false. Value helpers therefore read only the stored CardItem.
            CardItem = cardItem;
            Notification = notificationType;
            BoardConfig = boardConfig;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Builds the message.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        protected abstract void BuildMessage(SPWeb web);

        /// <summary>
        /// Sets the test message.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        protected abstract void SetTestMessage(SPWeb web);

        protected string SetSubject(string value)
        {
            // Example: for "<span contenteditable tag='TaskLink'>Task</span>", start is the span's
            // index. bgn skips the five characters of tag=' and endTag is the next matching quote,
            // so "TaskLink" is returned.
            start = value.IndexOf("<span contenteditable");
            // With no tag span, an empty string is returned and end keeps its previous value.
            if (start < 0)
            {
                return "";
            }
            // 7 is the length of "</span>", so end points just past the closing tag.
            end = start + value.Substring(start).IndexOf("</span>") + 7;

            int bgn;
            int endTag;

            // The search runs from start, so a tag attribute in text before this span is never
            // matched.
            int indexSingleQuota = value.Substring(start).IndexOf($"tag={separators[0]}");
            if (indexSingleQuota > -1)
            {
                bgn = start + indexSingleQuota + 5;
                endTag = bgn + value.Substring(bgn).IndexOf(separators[0]);
            }
            else
            {
                int indexDobleQuota = value.Substring(start).IndexOf($"tag={separators[1]}");
                if (indexDobleQuota > -1)
                {
                    bgn = start + indexDobleQuota + 5;
                    endTag = bgn + value.Substring(bgn).IndexOf(separators[1]);
                }
                else
                {
                    // If neither quote style is found, the empty result tells callers to stop.
                    // start and end have already been updated.
                    return "";
                }
            }

            return value.Substring(bgn, endTag - bgn);
        }

        /// <summary>
        /// Builds and sends the email.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        public void Initialize(SPWeb web)
        {
            Guard.ThrowIfNull(web, "CurrentWeb");

            // Any failure while building or sending is logged through TraceProvider.WriteTrace and
            // not rethrown. Only the web check above can reach the caller.
            try
            {
                TraceProvider.WriteLogInfo("BuildEmail", true, false);
                BuildMessage(web);
                TraceProvider.WriteLogInfo($"CancedlSend = {CancelSend}", true, false);
                // BuildMessage may have cancelled the send, for instance when nothing worth
                // reporting was found.
                if (CancelSend == false)
                {
                    TraceProvider.WriteLogInfo("SPUtility.SendEmail", true, false);
                    TraceProvider.WriteLogInfo($"To=" + String.Join(";", Names), true, false);
                    TraceProvider.WriteLogInfo($"Subject=" + Subject, true, false);
                    TraceProvider.WriteLogInfo($"Body=" + Body, true, false);
                    // true adds the HTML wrapper and false leaves Body unencoded, so the markup
                    // the subclasses build is sent as HTML.
                    SPUtility.SendEmail(web, true, false, String.Join(";", Names), Subject, Body);
                }
            }
            catch (Exception e)
            {
                TraceProvider.WriteTrace(e);
            }
        }

        /// <summary>
        /// Builds and sends the test email.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        public void BuildEmail(SPWeb web)
        {
            // Test path: unlike Initialize, it ignores CancelSend and catches nothing, so failures
            // reach the caller.
            TraceProvider.WriteLogInfo("BuildTestEmail", true, false);
            SetTestMessage(web);
            SPUtility.SendEmail(web, true, false, String.Join(";", Names), Subject, Body);
        }

        /// <summary>
        /// Gets the simple title item value.
        /// </summary>
        /// <returns></returns>
        protected string GetSimpleTitleItemValue()
        {
            // "No title" remains when neither source holds a value. Only the first configured
            // title field name is consulted.
            string valueString = "No title";
            string titleFieldName = this.BoardConfig.TitleFieldName[0];
            // AfterProperties holds the value being saved, so it takes precedence over the stored
            // item value.
            if ((ItemEventProperties != null) && (ItemEventProperties.AfterProperties[titleFieldName] != null))
            {
                valueString = ItemEventProperties.AfterProperties[titleFieldName].ToString();
            }
            else if (CardItem[titleFieldName] != null)
            {
                valueString = CardItem[titleFieldName].ToString();
            }
            return valueString;
        }

        /// <summary>
        /// Gets the recipient name.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        /// <param name="userEmail">The user email.</param>
        /// <returns></returns>
        protected string GetRecipientName(SPWeb web, string userEmail)
        {
            Guard.ThrowIfNull(web, "SPWeb");
            Guard.ThrowIfNullOrEmpty(userEmail, "UserEmail");

            var userName = string.Empty;
            try
            {
                // EnsureUser resolves the address, adding the user to the web if needed. If it
                // throws, the site users are searched by e-mail instead. Both errors are logged
                // only when both lookups fail, and an empty name is then returned.
                userName = web.EnsureUser(userEmail).Name;
            }
            catch (Exception ex1)
            {
                try
                {
                    userName = web.SiteUsers.GetByEmail(userEmail).Name;
                }
                catch (Exception ex2)
                {
                    TraceProvider.WriteTrace(ex1);
                    TraceProvider.WriteTrace(ex2);
                }
            }
            return userName;
        }

        /// <summary>
        /// Gets the kanban board link.
        /// </summary>
        /// <param name="web">The SharePoint web.</param>
        /// <param name="boardName">Name of the kanban board.</param>
        /// <returns></returns>
        protected string GetKanbanBoardLink(SPWeb web, string boardName)
        {
            // Anchor that opens the board URL from GetBoardForCurrentSite in a new window.
            return string.Format("<a href='{0}' target='_blank'>{1}</a>",
                GetBoardForCurrentSite(web),
                boardName);
        }

        protected string GetBoardForCurrentSite(SPWeb web)
        {
            Guard.ThrowIfNull(web, "SPWeb");

            // The global configuration is read again on each call.
            var globalConfiguration = new GlobalConfigProvider(web).GetGlobalConfig();
            // Without AlternateUrls, only the scheme, host and port of the site URL are kept. The
            // site's own path is dropped and Title supplies the rest.
            var baseUrl = string.IsNullOrWhiteSpace(globalConfiguration.AlternateUrls) ? new Uri(web.Site.Url).GetLeftPart(UriPartial.Authority) : globalConfiguration.AlternateUrls;

            // No separator is added between the base and Title.
            return $"{baseUrl}{Title}";
        }

        /// <summary>
        /// Gets the task link.
        /// </summary>
        /// <returns></returns>
        protected string GetTaskLink()
        {
            // When the board uses its own form, the link opens the board page with item query
            // parameters instead of the SharePoint display form.
            if (!BoardConfig.FormDefinition.UseSPForm)
            {
                return GetCustomizeLink();
            }

            // The item title is HTML-encoded before going into the link text.
            return string.Format("<a href='{0}' target='_blank'>{1}</a>", ListItemExtensions.GetItemUrl(CardItem, PAGETYPE.PAGE_DISPLAYFORM),
                HttpUtility.HtmlEncode(GetSimpleTitleItemValue()));
        }

        protected string GetCustomizeLink()
        {
            // The web comes from the card item itself, not from a caller, so this works where no
            // SPWeb is passed.
            var web = CardItem.Web;

            // Parameters carry the item ID, the parent list ID and the web's server-relative URL.
            return string.Format("<a href='{1}?itemId={2}&listId={3}&siteURL={4}' target='_blank'>{0}</a>",
                HttpUtility.HtmlEncode(GetSimpleTitleItemValue()),
                GetBoardForCurrentSite(web),
                CardItem.ID,
                CardItem.ParentList.ID,
                web.ServerRelativeUrl);
        }

        /// <summary>
        /// Gets the comment.
        /// </summary>
        /// <returns></returns>
        protected string GetComment(string Comment = "")
        {
            // A non-blank argument is returned as is. Otherwise the pending comment is used, then
            // the stored one, and if neither exists the blank input comes back.
            if (string.IsNullOrWhiteSpace(Comment))
            {
                var commentsFieldName = this.BoardConfig.CommentsFieldName;
                if ((ItemEventProperties != null) && (ItemEventProperties.AfterProperties[commentsFieldName] != null))
                {
                    Comment = ItemEventProperties.AfterProperties[commentsFieldName].ToString();
                }
                else if (CardItem[commentsFieldName] != null)
                {
                    Comment = CardItem[commentsFieldName].ToString();
                }
            }
            return Comment;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Escapes the HTML characters.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        /// <remarks>Used for data transfer, not for display.</remarks>
        public static string EscapeHtmlCharacters(string str)
        {
            // After HTML encoding, every UTF-16 unit above 127 becomes a decimal character
            // reference, so the result is pure ASCII. Example: 'Ж' (1046) becomes "&#1046;".
            var encodedString = HttpUtility.HtmlEncode(str).ToCharArray();
            var sb = new StringBuilder();

            foreach (var c in encodedString)
            {
                if (c > 127)
                {
                    sb.Append("&#" + ((int)c) + ";");
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        public NotificationType Notification { get; set; }
        #endregion

        /// <summary>
        /// Returns (internal name, old value, new value) for each pending value whose simplified
        /// text from GetFieldSimpleValue_v2 differs from the stored one. Blank values are shown as
        /// "None". Without event properties the list is empty.
        /// </summary>
        protected List<Tuple<string, string, string>> GetChangedValues()
        {
            var changedValues = new List<Tuple<string, string, string>>();
            if (ItemEventProperties != null)
            {
                foreach (DictionaryEntry dictionaryEntry in ItemEventProperties.AfterProperties.Cast<DictionaryEntry>())
                {
                    // Any failure for one entry, such as a missing list item, drops only that
                    // entry.
                    try
                    {
                        var fieldInternalName = dictionaryEntry.Key.ToString();

                        if (!ExcludedFields.Contains(fieldInternalName))
                        {

                            // The new value is simplified with the list's field definition and the
                            // old value with the item's. Both are looked up by internal name.
                            var fieldAfter = ItemEventProperties.List.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);
                            var valueAfter = GetFieldSimpleValue_v2(fieldAfter, (dictionaryEntry.Value ?? "").ToString());

                            var fieldBefore = ItemEventProperties.ListItem.Fields.Cast<SPField>().FirstOrDefault(a => a.InternalName == fieldInternalName);
                            var valueBefore = GetFieldSimpleValue_v2(fieldBefore, (ItemEventProperties.ListItem[fieldInternalName] ?? "").ToString());

                            // Ordinal string comparison of the simplified texts, so
                            // formatting-only differences count as changes.
                            if (valueBefore != valueAfter)
                            {
                                changedValues.Add(new Tuple<string, string, string>(fieldInternalName, string.IsNullOrWhiteSpace(valueBefore) ? "None" : valueBefore,
                                   string.IsNullOrWhiteSpace(valueAfter) ? "None" : valueAfter));
                            }
                        }
                    }
                    catch { }
                }
            }
            return changedValues;
        }

        /// <summary>
        /// Internal names that GetChangedValues never reports.
        /// </summary>
        private string[] ExcludedFields = new string[] {"FileSystemObjectType", "TimesInUTC", "Order" };
    }
}
