/*
 * Builds alert message text from SharePoint list item snapshots and sends it through the channel
 * set up for an alert: SMTP mail, SMS gateways or XMPP. GetHtmlTemplate and GetPlainTextTemplate
 * pass an alert's subject, header, body and footer through TemplateReplacer. TemplateReplacer
 * swaps placeholder tokens for field values, links and titles read from the old and new item XML.
 * SendHtmlMail reads the communication settings item linked from a configuration item and collects
 * recipients with GetEmailsFromItem. It then sends each AlertMessage through the matching provider
 * and counts the outcomes in a SendResult. SPConnectionString must be set before the license
 * checks run, because both checks build their license object from it.
 */
namespace Prirador.SharePoint.AlertSendJob
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Administration;
    using Prirador.SharePoint.Alert;
    using Prirador.SharePoint.Alert.Templates;
    using Prirador.SharePoint.AlertSendJob.Net.Clickatell;
    using Prirador.SharePoint.AlertSendJob.Net.Oms;
    using Prirador.SharePoint.AlertWebPart;
    using Prirador.SharePoint.AlertWebPart.Services;
    using Prirador.SharePoint.AlertsReceivers;

    internal partial class AlertSender
    {
        /// <summary>
        /// Connection string passed to VLicense by IsTrialLicense and CheckLicense, so it has to be
        /// assigned before either of them is called.
        /// </summary>
        public static string SPConnectionString { get; set; }

        public static string StyleSheet { get; set; }

        public const string DefaultSPS14AppDomainName = "Microsoft SharePoint Foundation Web Application";

        /// <summary>
        /// Put in place of the "All fields values" tag when the template uses the plain
        /// double-brace token form. That form cannot carry the HTML list the tag produces.
        /// </summary>
        private static string NotSupported = "not supported";

        /// <summary>
        /// The array contains the name of fields we should not show on email if "Table view fields chages" is selected
        /// </summary>
        private static string[] searchHideFields = new string[] { "FileSystemObjectType", "TimesInUTC", "Order", "LinkTitle", "LinkTitleNoMenu", "_UIVersionString", "Modified" };

        /// <summary>
        /// Return whether license is trial.
        /// </summary>
        /// <returns> true if license is trial, false if non trial license. </returns>
        public static bool IsTrialLicense()
        {
            // A failed CheckLicense counts as trial, so AppendEvaluationMessage adds its notice
            // whenever the license cannot be confirmed. Only a passing check defers to IsTrial.
            VLicense objVLicense = new VLicense(SPConnectionString);

            if (!objVLicense.CheckLicense(null))
            {
                return true;
            }

            return objVLicense.IsTrial;
        }

        /// <summary>
        /// Check license state.
        /// </summary>
        /// <returns> true if license is enabled, false if license is disabled. </returns>
        public static bool CheckLicense()
        {
            VLicense vLicense = new VLicense(SPConnectionString);
            // Passing needs both the local CheckLicense and Client.Validate. A failed local check
            // returns false without calling Validate.
            if (!vLicense.CheckLicense(null))
            {
                return false;
            }

            return Client.Validate(vLicense);
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Any SSL policy error is traced and makes the callback return false, which rejects
            // the connection. A certificate with no policy errors is accepted.
            if (policyErrors != SslPolicyErrors.None)
            {
                System.Diagnostics.Trace.WriteLine("Warning, certificate validation failed: " + policyErrors);
            }

            return policyErrors == SslPolicyErrors.None;
        }

        static AlertSender()
        {
            // Runs once per AppDomain before AlertSender is first used. The += adds this check to
            // the global ServicePointManager callback, so it applies to every connection in the
            // process that consults that callback, including the SmtpClient sends below.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
        }

        public AlertSender()
        {
        }

        /// <summary>
        /// Produces the plain-text subject line of an alert: MessageAlertSubject with its tokens
        /// replaced.
        /// </summary>
        internal static string GetPlainTextTemplate(PriradorAlertType type, AlertConfig alert, string oldItemXml, string newItemXml, SPList list)
        {
            // A missing CommunicationType defaults to SMTP. A non-empty value must match a
            // CommunicationType member name, or Enum.Parse throws to the caller.
            CommunicationType communicationType = CommunicationType.SMTP;
            if (!string.IsNullOrEmpty(alert.CommunicationType))
            {
                communicationType = (CommunicationType)Enum.Parse(typeof(CommunicationType), alert.CommunicationType);
            }

            string listItemUrl = string.Empty;

            // Only the subject is expanded here, with no external host path and no custom query
            // lines. Passing true makes Item Title decode HTML entities and leaves list and site
            // titles unencoded, as a plain-text subject needs.
            string template = TemplateReplacer(alert.MessageAlertSubject, oldItemXml, newItemXml, list, listItemUrl, string.Empty, communicationType, type, new List<string>(), true);
            return template;
        }

        /// <summary>
        /// Produces the message body. For SMTP it is an HTML string of header, body and footer
        /// joined by line breaks; for any other channel it is the expanded body alone.
        /// </summary>
        internal static string GetHtmlTemplate(PriradorAlertType type, AlertConfig alert, string oldItemXml, string newItemXml, SPList list, string readedGroups)
        {
            string subject = string.Empty;
            string header = string.Empty;
            string footer = string.Empty;

            subject = alert.MessageAlertBody;
            header = alert.MessageAlertHeader;
            footer = alert.MessageAlertFooter;

            CommunicationType communicationType = CommunicationType.SMTP;
            if (!string.IsNullOrEmpty(alert.CommunicationType))
            {
                communicationType = (CommunicationType)Enum.Parse(typeof(CommunicationType), alert.CommunicationType);
            }

            // Line breaks in the stored body become HTML line breaks for mail and stay as they are
            // for XMPP. For the remaining channels, such as SMS, which take a single line of text,
            // they become single spaces.
            if (communicationType == CommunicationType.SMTP)
            {
                subject = subject.Replace("\r\n", "<br />");
            }

            else if (communicationType != CommunicationType.XMPP)
            {
                subject = subject.Replace("\r\n", " ");
            }

            string listItemUrl = string.Empty;
            // When set, ExternalHostPath replaces the site-derived URL prefix in every link that
            // TemplateReplacer builds.
            if (alert.UseExternalHostPath)
            {
                listItemUrl = alert.ExternalHostPath;
            }

            List<string> customQueryLines = new List<string>();
            // Query type 5 stores its conditions as lines separated by "!~", each made of parts
            // separated by "~>". The third part of each line is kept, and the condition
            // change-table tag compares it with field ids. A line with fewer than three parts
            // throws IndexOutOfRangeException here.
            if (alert.QueryType == 5)
            {
                List<string> arr = alert.CustomQuery.Split(new string[] { "!~" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(new string[] { "~>" }, StringSplitOptions.None)[2]).ToList();
                customQueryLines.AddRange(arr);
            }

            // Subject, header and footer are expanded separately with the same inputs, so any
            // token works in any of the three parts.
            subject = TemplateReplacer(subject, oldItemXml, newItemXml, list, listItemUrl, readedGroups, communicationType, type, customQueryLines);
            header = TemplateReplacer(header, oldItemXml, newItemXml, list, listItemUrl, readedGroups, communicationType, type, customQueryLines);
            footer = TemplateReplacer(footer, oldItemXml, newItemXml, list, listItemUrl, readedGroups, communicationType, type, customQueryLines);

            if (communicationType == CommunicationType.SMTP)
            {
                return header + "<br/>" + subject + "<br/>" + footer;
            }
            else
            {
                return subject;
            }
        }

        /// <summary>
        /// Appends evaluation version notification on message body
        /// </summary>
        internal static string AppendEvaluationMessage(string body)
        {
            // Puts a styled notice block in front of the HTML body when the license is trial or
            // cannot be confirmed; otherwise the body is returned unchanged. SendMailSMTP calls
            // this once for each individual mail and once for the combined mail, so every sent
            // message carries one notice.
            if (IsTrialLicense())
            {
                string evalMessage = "You are using the Evaluation version of Prirador Alerts and Reminders." +
                     "<br /> The evaluation version provided so that you can fully try Prirador Alerts and Reminders and see for yourself just how this product can meet your real business requirements. The Evaluation version cannot be used for commercial or business purposes other than for evaluating the software." +
                     "<br />Please visit <a href='https://www.vendor.example' target='_blank' style='color:red;font-weight:bold;'>https://www.vendor.example</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='https://www.vendor.example/getsupport' target='_blank' style='color:red;font-weight:bold;'>https://www.vendor.example/getsupport</a>." +
                     "<br />For the latest news and updates please go to <a href='https://blog.vendor.example' target='_blank' style='color:red;font-weight:bold;'>https://blog.vendor.example</a>";

                // string.Format puts evalMessage into slot {0}. The single-quoted HTML attributes
                // need no escaping inside the verbatim string.
                body = string.Format(
                    @"
                        <div class='ms-MessageBar' style='display:inline-block; padding:5px; margin-bottom:3px; vertical-align:middle; width:100%; background-color: #f4f4f4;'>
                            <div class='ms-MessageBar-content'>
                                <div class='ms-MessageBar-icon'>
                                    <i class='ms-Icon ms-Icon--infoCircle'></i>
                                </div>
                                <div class='ms-MessageBar-text ng-binding' style='vertical-align: middle;'>{0}</div>
                            </div>
                        </div>", evalMessage) + body;
            }

            return body;
        }

        /// <summary>
        /// Replaces every placeholder in title and returns the result. Two token forms exist. Rich
        /// tokens are a span with contenteditable whose tag attribute names the placeholder; plain
        /// tokens are the name between double braces. Field values come from the old or new item
        /// XML through GetTemplateFieldValue. messageType and IsEmailPlainTemplate choose between
        /// HTML anchors with encoded text and bare text.
        /// </summary>
        private static string TemplateReplacer(string title, string oldItemXml, string newItemXml, SPList list, string listItemUrl, string readedGroups, CommunicationType messageType, PriradorAlertType alertType, List<string> customQueryLines, bool IsEmailPlainTemplate = false)
        {
            // laststep names the stage reached, so the catch block can report where replacement
            // stopped.
            string laststep = "Start  TemplateReplace";

            try
            {
                // URL prefix for all links. An explicit listItemUrl wins; otherwise the site URL
                // is cut back to scheme and host. For a site whose URL ends in the server-relative
                // path "/sites/a", LastIndexOf finds that path and Substring keeps only what comes
                // before it. A root site collection, whose path is "/", keeps its URL as it is.
                string UrlPath = list.ParentWeb.Site.Url;

                if (!string.IsNullOrEmpty(listItemUrl))
                {
                    UrlPath = listItemUrl;
                }
                else if (list.ParentWeb.Site.ServerRelativeUrl != "/")
                {
                    int index = UrlPath.LastIndexOf(list.ParentWeb.Site.ServerRelativeUrl);
                    UrlPath = UrlPath.Substring(0, index);
                }

                // The trailing slash is dropped because every link below appends a server-relative
                // path, or "/" plus the root folder URL, which would otherwise produce a double
                // slash.
                if (UrlPath.EndsWith("/"))
                {
                    UrlPath = UrlPath.Substring(0, UrlPath.Length - 1);
                }

                laststep = "GetTemplateFieldValue";
                string itemLinkText = string.Empty;

                // Link text for item links is the file name in document libraries and the Title
                // field in other lists, both read from the new item XML.
                if (list.BaseType == SPBaseType.DocumentLibrary)
                {
                    itemLinkText = GetTemplateFieldValue(newItemXml, list, "LinkFilename", UrlPath);
                }
                else
                {
                    itemLinkText = GetTemplateFieldValue(newItemXml, list, "Title", UrlPath);
                }

                // Loops until no token is left. Each pass finds the first token, works out its
                // name and splices the replacement over the whole token, so the string changes
                // length and all indices are recomputed on every pass. When both forms are
                // present, rich tokens are handled first.
                while (title.Contains(@"<span contenteditable") || (title.Contains("{{") && title.Contains("}}")))
                {
                    bool isRich = title.IndexOf(@"<span contenteditable") > -1;
                    string replacement = string.Empty;

                    int start = title.IndexOf(isRich ? @"<span contenteditable" : "{{");
                    // Worked example for the plain form with title "Hi {{Item Title}}!": start is
                    // 3, and "}}" lies 12 characters after it, so end is 3+12+2 = 17.
                    // startTagIndex is 3+0+2 = 5 and endTagIndex is 5+10 = 15, which gives tagName
                    // "Item Title". For rich tokens, 7 is the length of the closing span tag and 5
                    // the length of tag=".
                    int end = start + title.Substring(start).IndexOf(isRich ? "</span>" : "}}") + (isRich ? 7 : 2);

                    int startTagIndex = start + title.Substring(start).IndexOf(isRich ? @"tag=""" : "{{") + (isRich ? 5 : 2);
                    int endTagIndex = startTagIndex + (title.Substring(startTagIndex).IndexOf(isRich ? "\"" : "}}"));

                    string tagName = title.Substring(startTagIndex, endTagIndex - startTagIndex);
                    laststep = "tagName = " + tagName;
                    // Defaulting to the tag name means a tag nobody recognises is replaced by its
                    // own bare name. That removes the delimiters, so the loop still moves forward.
                    replacement = tagName;

                    switch (tagName)
                    {
                        // Rich templates get every visible field as a bold HTML-encoded title
                        // followed by its value, one per HTML line break, and Distinct drops
                        // repeated lines. Plain tokens get the NotSupported text.
                        case "All fields values":
                            replacement = isRich ?
                                string.Join("<br/>", list.Fields.Cast<SPField>().Where((s) => s.Hidden == false).Select(s => "<b>" + System.Net.WebUtility.HtmlEncode(s.Title) + "</b>: " + GetTemplateFieldValue(newItemXml, list, s.InternalName, UrlPath)).Distinct().ToList()) :
                                NotSupported;
                            break;

                        case "Table view fields changes":
                        case "Table view condition fields changes":
                            // The change table is built only for Modified alerts in rich
                            // templates; otherwise the replacement stays the tag name. A visible
                            // field not listed in searchHideFields gets a row when its formatted
                            // old and new values differ. The condition variant also limits rows to
                            // field ids in customQueryLines, unless that list is empty, in which
                            // case every changed field appears.
                            if (alertType == PriradorAlertType.Modified && isRich)
                            {
                                bool useCustomQueryForFields = tagName == "Table view condition fields changes";
                                string table = "<table border='1'><tr><th>Field Name</th><th>Old Value</th><th>New Value</th></tr>";
                                foreach (SPField field in list.Fields.Cast<SPField>().Where((f) => f.Hidden == false))
                                {
                                    if (!searchHideFields.Any(n => n == field.InternalName))
                                    {
                                        string oldValue = GetTemplateFieldValue(oldItemXml, list, field.InternalName, UrlPath);
                                        string newValue = GetTemplateFieldValue(newItemXml, list, field.InternalName, UrlPath);
                                        if (oldValue != newValue && (!useCustomQueryForFields || (customQueryLines.Count == 0 || customQueryLines.Contains(field.Id.ToString()))))
                                        {
                                            // Field titles are HTML-encoded here; the old and new
                                            // values go in as GetTemplateFieldValue returns them.
                                            table += "<tr><td>" + System.Net.WebUtility.HtmlEncode(field.Title) + "</td><td>" + oldValue + "</td><td>" + newValue + "</td></tr>";
                                        }
                                    }
                                }

                                replacement = table + "</table>";
                            }

                            break;

                        case "Change Type":
                            // Gives the enum member name of the alert type, for example Modified
                            // or Reminding.
                            replacement = alertType.ToString();
                            break;

                        case "Edit Item Link":

                            // Rich SMTP templates get an anchor to the list's edit form with the
                            // item link text. Every other case gets a bare form URL instead.
                            // GetListItemID supplies the ID, including any recurrence suffix for
                            // calendar events.
                            if (messageType == CommunicationType.SMTP && isRich)
                            {
                                replacement = $"<a href='{UrlPath}{list.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl}?ID={GetListItemID(newItemXml)}'>{itemLinkText}</a>";
                            }
                            else
                            {
                                replacement = $"{UrlPath}{list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl}?ID={GetListItemID(newItemXml)}";
                            }

                            break;
                        case "Item Link":

                            // Rich SMTP templates get an anchor to the display form with the item
                            // link text; other cases get the same URL without markup.
                            if (messageType == CommunicationType.SMTP && isRich)
                            {
                                replacement = $"<a href='{UrlPath}{list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl}?ID={GetListItemID(newItemXml)}'>{itemLinkText}</a>";
                            }
                            else
                            {
                                replacement = $"{UrlPath}{list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl}?ID={GetListItemID(newItemXml)}";
                            }

                            break;
                        case "Item Title":
                            // For plain-text subjects the link text is HTML-decoded; all other
                            // templates take it unchanged.
                            replacement = IsEmailPlainTemplate ? System.Net.WebUtility.HtmlDecode(itemLinkText) : itemLinkText;
                            break;

                        case "List Link":
                            // Links to the list's root folder. In rich mail the anchor text is the
                            // HTML-encoded list title; otherwise the bare URL is used.
                            if (messageType == CommunicationType.SMTP && isRich)
                            {
                                replacement = string.Format("<a href='{0}/{1}'>{3}</a>", UrlPath, list.RootFolder.Url, GetListItemID(newItemXml), System.Net.WebUtility.HtmlEncode(list.Title));
                            }
                            else
                            {
                                replacement = $"{UrlPath}/{list.RootFolder.Url}";
                            }

                            break;

                        case "List Title":
                            // The title is HTML-encoded only for HTML mail bodies. Plain subjects
                            // and non-SMTP channels get the raw text, and Site Title follows the
                            // same rule.
                            replacement = (messageType == CommunicationType.SMTP && !IsEmailPlainTemplate) ? System.Net.WebUtility.HtmlEncode(list.Title) : list.Title;
                            break;

                        case "Site Title":
                            replacement = (messageType == CommunicationType.SMTP && !IsEmailPlainTemplate) ? System.Net.WebUtility.HtmlEncode(list.ParentWeb.Title) : list.ParentWeb.Title;
                            break;

                        default:
                            // Any other tag names a field. An optional prefix before the first
                            // colon picks the snapshot. "old:Status" reads oldItemXml, while no
                            // prefix, "1" or "new" reads newItemXml. Reminding alerts always read
                            // the new snapshot. A colon at position 0 is not taken as a prefix,
                            // and Split keeps only the text up to a second colon as the field
                            // name.
                            string fieldVersion = "1";
                            string fieldName = tagName;

                            if (tagName.IndexOf(':') > 0)
                            {
                                fieldVersion = tagName.Split(':')[0].ToLower();
                                fieldName = tagName.Split(':')[1].Trim();
                            }

                            // Rich tokens identify fields by GUID, so a rich tag name that is not
                            // a valid GUID throws and ends in the catch block. Plain tokens match
                            // the field title case-insensitively, ignoring surrounding spaces.
                            // With no match, the replacement stays the tag name.
                            SPField field1 = list.Fields.Cast<SPField>().ToList().FirstOrDefault((f) => isRich ? f.Id == new Guid(fieldName) : f.Title.ToLower().Trim() == fieldName.ToLower().Trim());

                            if (field1 != null)
                            {
                                string fieldInternalName = field1.InternalName;
                                replacement = GetTemplateFieldValue((fieldVersion == "1" || fieldVersion == "new" || alertType == PriradorAlertType.Reminding) ? newItemXml : oldItemXml, list, fieldInternalName, UrlPath);

                            }

                            break;
                    }

                    // Splices the text before the token, the replacement, and the text after the
                    // token's closing delimiter.
                    title = title.Substring(0, start) + replacement + title.Substring(end);
                }
            }
            catch (Exception err)
            {
                title += @"<br/>" + err.Message + "<br/>" + err.StackTrace + "<br/>" + laststep;
            }

            return title;
        }

        /// <summary>
        /// Sends a batch of AlertMessages using the communication settings referenced by the
        /// configuration item. The settings item's ProviderType picks the branch. Each branch
        /// checks its required settings and sends nothing when they are missing, returning an empty
        /// SendResult. forAll matters only for SMTP, where it adds one combined mail.
        /// </summary>
        internal static SendResult SendHtmlMail(SPListItem item, List<AlertMessage> messList, bool forAll = true)
        {
            SendResult sendResult = new SendResult();

            // When the configuration list has no communication id column yet, the communication
            // list is created with elevated rights on a fresh SPSite and SPWeb. A default SMTP
            // entry on port 25 is added only when SharePoint has an outgoing mail server set.
            if (!item.Fields.Cast<SPField>().Any(fl => fl.Id == ConfigList.CommunicationIdColumnId))
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    using (SPSite site = new SPSite(item.ParentList.ParentWeb.Url))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            Guid communicationListId;
                            if (!RecHelper.IsCommListExists(web, out communicationListId))
                            {
                                CommunicationList.CreateCommunicationList(web);
                                if (SPUtility.IsEmailServerSet(web))
                                {
                                    CommunicationList.AddCommunicationSettings(web.Url, "Default Smtp", true, CommunicationType.SMTP.ToString(), true, string.Empty, 25, false, string.Empty, string.Empty, false, string.Empty, string.Empty, string.Empty);
                                }
                            }
                        }
                    }
                });
            }

            SPListItem communicationItem = null;
            try
            {
                // A missing or non-numeric id leaves communicationId at 0. Any failure reading the
                // settings item records every message as failed and returns before sending.
                Int32.TryParse((item[ConfigList.CommunicationIdColumnId] ?? "").ToString(), out int communicationId);
                communicationItem = CommunicationList.GetList(item.ParentList.ParentWeb).GetItemById(communicationId);
            }
            catch (Exception err)
            {
                PriradorTraceProvider.WriteException(err);
                sendResult.AddError(messList.Count, err);
                return sendResult;
            }

            // ProviderType is compared with the enum member names, one branch per channel. A null
            // ProviderType throws here, and nothing in this method catches it.
            if (communicationItem["ProviderType"].ToString() == CommunicationType.SMTP.ToString())
            {
                // Builds separate To, CC and BCC lists. Each call also fills the matching
                // RecipientsEmailsFromField slot of every message from its user fields.
                List<string> toEmails = GetEmailsFromItem(item, messList);
                List<string> ccEmails = GetEmailsFromItem(item, messList, "CC");
                List<string> bccEmails = GetEmailsFromItem(item, messList, "BCC");

                string senderFromEMail = (string)item[ConfigList.SenderFromEMailColumnId] ?? "";
                string senderFromTitle = (string)item[ConfigList.SenderFromTitleColumnId] ?? "";
                string replyToEMail = (string)item[ConfigList.ReplyToEMailColumnId] ?? "";
                string replyToTitle = (string)item[ConfigList.ReplyToTitleColumnId] ?? "";

                // Default outgoing uses the web application's SharePoint mail server on port 25,
                // without SSL and with default credentials. An empty sender or reply-to falls back
                // to the web application's own addresses. A web application with no outbound mail
                // service throws.
                if (communicationItem["UseDefaultOutgoing"] != null && (bool)communicationItem["UseDefaultOutgoing"])
                {
                    if (item.ParentList.ParentWeb.Site.WebApplication.OutboundMailServiceInstance == null)
                    {
                        throw new Exception("SharePoint SMTP Mail Service is not configured");
                    }

                    sendResult = SendMailSMTP(
                                item.ParentList.ParentWeb.Site.WebApplication.OutboundMailServiceInstance.Server.Address,
                    25,
                string.IsNullOrWhiteSpace(senderFromEMail) ? item.ParentList.ParentWeb.Site.WebApplication.OutboundMailSenderAddress : senderFromEMail,
                                       senderFromTitle,
                string.IsNullOrWhiteSpace(replyToEMail) ? item.ParentList.ParentWeb.Site.WebApplication.OutboundMailReplyToAddress : replyToEMail,
                                               replyToTitle,
                    false,
                    true,
                                    string.Empty,
                                     string.Empty,
                                     messList,
                                     toEmails,
                                     ccEmails,
                                     bccEmails,
                                     forAll);
                }
                else if ((communicationItem["ServerHost"] != null)
                      && (communicationItem["ServerPort"] != null)
                      && !string.IsNullOrEmpty((communicationItem["ServerHost"]).ToString()))
                {
                    // Custom server: host and port come from the settings item. The sender falls
                    // back to FromContact, but reply-to has no fallback. UseSecurity turns on SSL.
                    // The disableImpersonation argument is true when UseCredentials is missing or
                    // false, so default credentials are used; only UseCredentials true sends
                    // UserLogin and UserPassword. Without a host or port, nothing is sent.
                    sendResult = SendMailSMTP(
                        (communicationItem["ServerHost"]).ToString(),
                        int.Parse((communicationItem["ServerPort"]).ToString()),
                        string.IsNullOrWhiteSpace(senderFromEMail) ? ((communicationItem["FromContact"] ?? "").ToString()) : senderFromEMail,
                                           senderFromTitle,
                                           replyToEMail,
                                           replyToTitle,
                        communicationItem["UseSecurity"] != null && bool.Parse(communicationItem["UseSecurity"].ToString()),
                        communicationItem["UseCredentials"] == null || !bool.Parse(communicationItem["UseCredentials"].ToString()),
                        communicationItem["UserLogin"] == null ? string.Empty : communicationItem["UserLogin"].ToString(),
                        communicationItem["UserPassword"] == null ? string.Empty : communicationItem["UserPassword"].ToString(),
                                            messList,
                                         toEmails,
                                         ccEmails,
                                         bccEmails,
                                         forAll);
                }
            }
            else if (communicationItem["ProviderType"].ToString() == CommunicationType.SMS.ToString())
            {
                List<string> addresses = GetEmailsFromItem(item);

                // All six SMS settings must be present, and all but the port non-empty, before the
                // Lib client is configured. Otherwise no message goes out.
                if ((communicationItem["FromContact"] != null) && (communicationItem["ServerHost"] != null) && (communicationItem["ServerPort"] != null) && (communicationItem["AddressRange"] != null) && (communicationItem["UserLogin"] != null) && (communicationItem["UserPassword"] != null) && !string.IsNullOrEmpty((communicationItem["FromContact"]).ToString()) && !string.IsNullOrEmpty((communicationItem["ServerHost"]).ToString()) && !string.IsNullOrEmpty((communicationItem["AddressRange"]).ToString()) && !string.IsNullOrEmpty((communicationItem["UserLogin"]).ToString()) && !string.IsNullOrEmpty((communicationItem["UserPassword"]).ToString()))
                {
                    Lib om = new Lib();
                    om.Hostname = (communicationItem["ServerHost"]).ToString();
                    om.PortNumber = int.Parse((communicationItem["ServerPort"]).ToString());
                    om.AddressRange = (communicationItem["AddressRange"]).ToString();
                    om.Username = (communicationItem["UserLogin"]).ToString();
                    om.Password = (communicationItem["UserPassword"]).ToString();
                    om.From = (communicationItem["FromContact"]).ToString();
                    om.Recipients = addresses;
                    // Recipients are rebuilt for each message. The shared address list is replaced
                    // by the message's To-field addresses when it has any, then the message's
                    // explicit RecipientsEMails and the configured To recipients are added. There
                    // is one SendSms call per message, counted as one success or one failure.
                    foreach (AlertMessage item1 in messList)
                    {
                        om.Recipients = new List<string>(addresses);
                        if (item1.RecipientsEmailsFromField[0].Count > 0)
                        {
                            om.Recipients = new List<string>(item1.RecipientsEmailsFromField[0]);
                        }

                        if (item1.RecipientsEMails.Count > 0)
                        {
                            om.Recipients.AddRange(item1.RecipientsEMails);
                        }

                        List<string> toListItemFieldList = GetEmailsFromItem(item, messList);

                        if (toListItemFieldList.Count > 0)
                        {
                            om.Recipients.AddRange(toListItemFieldList);
                        }

                        om.Message = item1.MessageBody;
                        try
                        {
                            om.SendSms();
                            sendResult.ObjectsSucceed++;
                        }
                        catch (Exception err)
                        {
                            PriradorTraceProvider.WriteException(err);
                            sendResult.AddError(1, err);
                        }

                        // ObjectsSucceed and ObjectsFailed are totals for the whole batch, not for
                        // this message. Once any send has succeeded, every later item link is
                        // logged, and while nothing has been counted yet the link is logged too.
                        if (sendResult.ObjectsSucceed > 0 || (sendResult.ObjectsSucceed == 0 && sendResult.ObjectsFailed == 0))
                        {
                            sendResult.AppendToLog(item1.ItemLink);
                        }
                    }
                }
            }
            else if (communicationItem["ProviderType"].ToString() == CommunicationType.Clickatell.ToString())
            {
                GetEmailsFromItem(item);
                // Clickatell needs only a non-empty password. The other settings default to empty
                // strings, and ServerHost is passed as the API id.
                if (communicationItem["UserPassword"] != null && !string.IsNullOrEmpty((communicationItem["UserPassword"]).ToString()))
                {
                    string username = ((communicationItem["UserLogin"] ?? string.Empty)).ToString();
                    string password = ((communicationItem["UserPassword"] ?? string.Empty)).ToString();
                    string apiId = ((communicationItem["ServerHost"] ?? string.Empty)).ToString();
                    string from = communicationItem["FromContact"] == null ? string.Empty : (communicationItem["FromContact"]).ToString();

                    foreach (AlertMessage message in messList)
                    {
                        List<string> recipients = new List<string>();
                        if (message.RecipientsEmailsFromField[0].Count > 0)
                        {
                            recipients.AddRange(message.RecipientsEmailsFromField[0]);
                        }
                        if (message.RecipientsEMails.Count > 0)
                        {
                            recipients.AddRange(message.RecipientsEMails);
                        }

                        List<string> toListItemFieldList = GetEmailsFromItem(item, messList);

                        if (toListItemFieldList.Count > 0)
                        {
                            recipients.AddRange(toListItemFieldList);
                        }

                        // Each number is sent separately and counted on its own, so one message to
                        // three numbers can add three successes or three failures.
                        foreach (string phonenumber in recipients)
                        {
                            try
                            {
                                ClickatellHttp.SendSms(username, password, apiId, from, phonenumber, message.MessageBody);
                                sendResult.ObjectsSucceed++;
                            }
                            catch (Exception err)
                            {
                                PriradorTraceProvider.WriteException(err);
                                sendResult.AddError(1, err);
                            }
                        }

                        if (sendResult.ObjectsSucceed > 0 || (sendResult.ObjectsSucceed == 0 && sendResult.ObjectsFailed == 0))
                        {
                            sendResult.AppendToLog(message.ItemLink);
                        }
                    }
                }
            }
            else if ((communicationItem["ProviderType"]).ToString() == CommunicationType.OMS.ToString())
            {
                List<string> addresses = GetEmailsFromItem(item);
                // OMS needs a host, login and password; the host is passed as the API id.
                if ((communicationItem["ServerHost"] != null) && (communicationItem["UserLogin"] != null) && (communicationItem["UserPassword"] != null) && !string.IsNullOrEmpty((communicationItem["ServerHost"] ?? "").ToString()) && !string.IsNullOrEmpty((communicationItem["UserLogin"] ?? "").ToString()) && !string.IsNullOrEmpty((communicationItem["UserPassword"] ?? "").ToString()))
                {
                    string username = (communicationItem["UserLogin"]).ToString();
                    string password = (communicationItem["UserPassword"]).ToString();
                    string apiId = (communicationItem["ServerHost"]).ToString();

                    foreach (AlertMessage message in messList)
                    {
                        List<string> recipients = new List<string>();
                        if (message.RecipientsEmailsFromField[0].Count > 0)
                        {
                            recipients.AddRange(message.RecipientsEmailsFromField[0]);
                        }
                        else
                        {
                            recipients.AddRange(addresses);
                        }

                        // Each message goes out in one SendMessage call with all its recipients.
                        // The bool result counts as one success, or one failure with no exception
                        // attached. Recipients are the message's To-field addresses, or the shared
                        // list when it has none.
                        if (Oms.SendMessage(username, password, recipients.ToArray(), message.MessageBody, apiId))
                        {
                            sendResult.ObjectsSucceed++;
                        }
                        else
                        {
                            sendResult.AddError(1, null);
                        }

                        if (sendResult.ObjectsSucceed > 0 || (sendResult.ObjectsSucceed == 0 && sendResult.ObjectsFailed == 0))
                        {
                            sendResult.AppendToLog(message.ItemLink);
                        }
                    }
                }
            }
            else if ((communicationItem["ProviderType"]).ToString() == CommunicationType.XMPP.ToString())
            {
                List<string> addresses = GetEmailsFromItem(item);
                // XMPP needs a host, login and password to be set.
                if ((communicationItem["ServerHost"] != null) && (communicationItem["UserLogin"] != null) && (communicationItem["UserPassword"] != null) && !string.IsNullOrEmpty((communicationItem["ServerHost"] ?? "").ToString()) && !string.IsNullOrEmpty((communicationItem["UserLogin"] ?? "").ToString()) && !string.IsNullOrEmpty((communicationItem["UserPassword"] ?? "").ToString()))
                {
                    string username = (communicationItem["UserLogin"] ?? "").ToString();
                    string password = (communicationItem["UserPassword"] ?? "").ToString();
                    string apiId = (communicationItem["ServerHost"] ?? "").ToString();
                    string portStr = (communicationItem["ServerPort"] ?? "").ToString();

                    Xmpp xmpp = new Xmpp();
                    xmpp.Username = username;
                    xmpp.XmppServer = apiId;
                    xmpp.Password = password;

                    int portNmbr = 5222;
                    // The port is assigned only when ServerPort parses as an integer; otherwise
                    // the Xmpp object keeps its own value.
                    if (int.TryParse(portStr, out portNmbr))
                    {
                        xmpp.Port = portNmbr;
                    }

                    // One Xmpp instance is reused: Message is set per message and To per
                    // recipient, and each recipient is a separate send. Any exception is swallowed
                    // and counted as a failure without an exception object.
                    foreach (AlertMessage message in messList)
                    {
                        List<string> recipients = new List<string>();
                        if (message.RecipientsEmailsFromField[0].Count > 0)
                        {
                            recipients.AddRange(message.RecipientsEmailsFromField[0]);
                        }
                        else
                        {
                            recipients.AddRange(addresses);
                        }

                        xmpp.Message = message.MessageBody;
                        foreach (string recipient in recipients)
                        {
                            xmpp.To = recipient;
                            bool sendResultXmpp = false;
                            try
                            {
                                xmpp.SendMessageXmpp();
                                sendResultXmpp = true;
                            }
                            catch
                            {
                            }

                            if (sendResultXmpp)
                            {
                                sendResult.ObjectsSucceed++;
                            }
                            else
                            {
                                sendResult.AddError(1, null);
                            }
                        }

                        if (sendResult.ObjectsSucceed > 0 || (sendResult.ObjectsSucceed == 0 && sendResult.ObjectsFailed == 0))
                        {
                            sendResult.AppendToLog(message.ItemLink);
                        }
                    }
                }
            }

            return sendResult;
        }

        /// <summary>
        /// Sends each non-null message as its own HTML mail through one SmtpClient. When forAll is
        /// true it also builds one combined mail whose body joins every message. Exceptions from
        /// the individual sends are caught and recorded, but the combined send at the end is not
        /// wrapped and can throw to the caller. A null messList throws ArgumentNullException.
        /// </summary>
        private static SendResult SendMailSMTP(string sendingHost, int sendingPort, string fromMail, string fromTitle, string replyToMail, string replyToTitle, bool useSSL, bool disableImpersonation, string smtpUsername, string smtpPass, List<AlertMessage> messList, List<string> toEmails, List<string> ccEmails, List<string> bccEmails, bool forAll)
        {
            if (messList == null)
            {
                throw new ArgumentNullException("messList");
            }

            SendResult result = new SendResult();

            SmtpClient client = new SmtpClient();
            client.Host = sendingHost;
            client.Port = sendingPort;
            client.EnableSsl = useSSL;
            // UseDefaultCredentials true sends the process identity. Explicit credentials are
            // attached only when disableImpersonation is false.
            client.UseDefaultCredentials = disableImpersonation;
            if (!disableImpersonation)
            {
                NetworkCredential creds = new NetworkCredential();
                creds.UserName = smtpUsername;
                creds.Password = smtpPass;
                client.Credentials = creds;
            }

            // commonMessage collects the combined mail across the loop; its From and reply-to
            // match those of the individual mails.
            MailMessage commonMessage = new MailMessage();
            if (!string.IsNullOrWhiteSpace(fromMail))
            {
                // The display name falls back to the address itself when no title is given. A
                // malformed address throws FormatException out of this method.
                commonMessage.From = new MailAddress(fromMail, string.IsNullOrWhiteSpace(fromTitle) ? fromMail : fromTitle);
            }

            if (!string.IsNullOrWhiteSpace(replyToMail))
            {
                commonMessage.ReplyToList.Add(new MailAddress(replyToMail, string.IsNullOrWhiteSpace(replyToTitle) ? replyToMail : replyToTitle));
            }

            commonMessage.IsBodyHtml = true;
            commonMessage.Priority = MailPriority.Normal;
            commonMessage.Body = string.Empty;
            foreach (AlertMessage c in messList)
            {
                if (c != null)
                {
                    MailMessage message = new MailMessage();
                    if (!string.IsNullOrWhiteSpace(fromMail))
                    {
                        message.From = new MailAddress(fromMail, string.IsNullOrWhiteSpace(fromTitle) ? fromMail : fromTitle);
                    }

                    if (!string.IsNullOrWhiteSpace(replyToMail))
                    {
                        message.ReplyToList.Add(new MailAddress(replyToMail, string.IsNullOrWhiteSpace(replyToTitle) ? replyToMail : replyToTitle));
                    }

                    message.IsBodyHtml = true;
                    // Subject and body use Unicode so non-ASCII text survives. The combined mail
                    // uses UTF-8 for its body and headers instead.
                    message.SubjectEncoding = Encoding.Unicode;
                    message.BodyEncoding = Encoding.Unicode;
                    message.Priority = MailPriority.Normal;
                    message.Subject = c.MessageSubject;
                    message.Body = AppendEvaluationMessage(c.MessageBody);
                    // Attachments are name-to-bytes pairs. Null contents are skipped, and an
                    // attachment that fails to build is traced and left out without failing the
                    // mail.
                    if (c.Attachments != null && c.Attachments.Count > 0)
                    {
                        foreach (KeyValuePair<string, byte[]> att in c.Attachments)
                        {
                            if (att.Value == null) continue;
                            try
                            {
                                System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(att.Value), att.Key);
                                message.Attachments.Add(attachment);
                            }
                            catch (Exception err)
                            {
                                PriradorTraceProvider.WriteException(err);
                            }
                        }
                    }

                    try
                    {
                        message.To.Clear();
                        message.CC.Clear();
                        message.Bcc.Clear();

                        // The configured To, CC and BCC lists and the message's explicit
                        // RecipientsEMails go on each individual mail only when forAll is false;
                        // in forAll mode they get the combined mail instead. List entries may hold
                        // several addresses joined by ';', which are split, with blanks skipped.
                        // RecipientsEMails entries are added without splitting.
                        if (!forAll)
                        {
                            toEmails.Distinct().ToList().ForEach((s) =>
                            {
                                if (!string.IsNullOrWhiteSpace(s))
                                {
                                    s.Split(';').ToList().ForEach((sp) =>
                                    {
                                        if (!string.IsNullOrWhiteSpace(sp))
                                        {
                                            message.To.Add(sp);
                                        }
                                    });
                                }
                            });
                            c.RecipientsEMails.Distinct().ToList().ForEach((s) =>
                            {
                                if (!string.IsNullOrWhiteSpace(s))
                                {
                                    message.To.Add(s);
                                }
                            });
                            ccEmails.Distinct().ToList().ForEach((s) =>
                            {
                                if (!string.IsNullOrWhiteSpace(s))
                                {
                                    s.Split(';').ToList().ForEach((sp) =>
                                    {
                                        if (!string.IsNullOrWhiteSpace(sp))
                                        {
                                            message.CC.Add(sp);
                                        }
                                    });
                                }
                            });
                            bccEmails.Distinct().ToList().ForEach((s) =>
                            {
                                if (!string.IsNullOrWhiteSpace(s))
                                {
                                    s.Split(';').ToList().ForEach((sp) =>
                                    {
                                        if (!string.IsNullOrWhiteSpace(sp))
                                        {
                                            message.Bcc.Add(sp);
                                        }
                                    });
                                }
                            });
                        }
                        // Recipients taken from the item's user fields are always added per
                        // message. Slot 0 goes to To, 1 to CC and 2 to BCC, matching the index
                        // GetEmailsFromItem writes for "", "CC" and "BCC".
                        c.RecipientsEmailsFromField[0].Distinct().ToList().ForEach((s) =>
                        {
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                s.Split(';').ToList().ForEach((sp) =>
                                {
                                    if (!string.IsNullOrWhiteSpace(sp))
                                    {
                                        message.To.Add(sp);
                                    }
                                });
                            }
                        });
                        c.RecipientsEmailsFromField[1].Distinct().ToList().ForEach((s) =>
                        {
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                s.Split(';').ToList().ForEach((sp) =>
                                {
                                    if (!string.IsNullOrWhiteSpace(sp))
                                    {
                                        message.CC.Add(sp);
                                    }
                                });
                            }
                        });
                        c.RecipientsEmailsFromField[2].Distinct().ToList().ForEach((s) =>
                        {
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                s.Split(';').ToList().ForEach((sp) =>
                                {
                                    if (!string.IsNullOrWhiteSpace(sp))
                                    {
                                        message.Bcc.Add(sp);
                                    }
                                });
                            }
                        });

                        // A mail with no recipients is skipped without counting a success or a
                        // failure. After each send the thread pauses 200 ms, spacing out
                        // consecutive sends to the server.
                        if (message.To.Count() > 0 || message.CC.Count() > 0 || message.Bcc.Count() > 0)
                        {
                            client.Send(message);
                            result.ObjectsSucceed++;
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception err)
                    {
                        result.AddError(1, err);
                        PriradorTraceProvider.WriteException(err);
                    }

                    // Uses the same batch-wide log condition as the SMS and messenger branches of
                    // SendHtmlMail.
                    if (result.ObjectsSucceed > 0 || (result.ObjectsSucceed == 0 && result.ObjectsFailed == 0))
                    {
                        result.AppendToLog(c.ItemLink);
                    }

                    // For the combined mail, the subject ends up as the last message's subject.
                    // The body gains a bold subject line followed by the raw message body for
                    // every message. Each attachment is named in the body and attached when it has
                    // content. The evaluation notice is added only once, after the loop.
                    if (forAll)
                    {
                        commonMessage.SubjectEncoding = Encoding.Unicode;
                        commonMessage.BodyEncoding = Encoding.UTF8;
                        commonMessage.HeadersEncoding = Encoding.UTF8;
                        commonMessage.Subject = c.MessageSubject;
                        commonMessage.Body += string.Format("<b>{0}</b><br />", c.MessageSubject);
                        commonMessage.Body += c.MessageBody;
                        if (c.Attachments != null && c.Attachments.Count > 0)
                        {
                            commonMessage.Body += "<br />";
                            foreach (KeyValuePair<string, byte[]> att in c.Attachments)
                            {
                                commonMessage.Body += string.Format("Attachment: {0} <br />", att.Key);
                                if (att.Value == null) continue;
                                try
                                {
                                    System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(new System.IO.MemoryStream(att.Value), att.Key);
                                    commonMessage.Attachments.Add(attachment);
                                }
                                catch (Exception err)
                                {
                                    PriradorTraceProvider.WriteException(err);
                                }
                            }
                        }
                    }
                }
            }

            // The combined mail goes to the configured To, CC and BCC lists plus the first
            // message's explicit RecipientsEMails. Unlike the individual mails, these entries are
            // added without splitting on ';'. It is sent only when it has at least one recipient,
            // and then counts as one more success.
            if (forAll && messList.Count > 0)
            {
                commonMessage.Body = AppendEvaluationMessage(commonMessage.Body);

                toEmails.Distinct().ToList().ForEach((s) =>
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        commonMessage.To.Add(s);
                    }
                });
                messList.FirstOrDefault().RecipientsEMails.Distinct().ToList().ForEach((s) =>
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        commonMessage.To.Add(s);
                    }
                });
                ccEmails.Distinct().ToList().ForEach((s) =>
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        commonMessage.CC.Add(s);
                    }
                });
                bccEmails.Distinct().ToList().ForEach((s) =>
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        commonMessage.Bcc.Add(s);
                    }
                });
                if (commonMessage.To.Count() > 0 || commonMessage.CC.Count() > 0 || commonMessage.Bcc.Count() > 0)
                {
                    client.Send(commonMessage);
                    result.ObjectsSucceed++;
                }
            }

            return result;
        }

        /// <summary>
        /// Return computed profile property by member property name from MOSS Profile store
        /// </summary>
        /// <param name="user">user with property need retrived</param>
        /// <param name="li">listitem with web context for prop retreve</param>
        /// <param name="propName">Profile property name compatible with UserProfileProperties.PropertyName</param>
        internal static string GetUserProfileMemberProperty(SPUser user, SPListItem li, string propName)
        {
            string retValue = string.Empty;
            if (RecHelper.IsMOSS(li.ParentList.ParentWeb.Site))
            {
                string regPath = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0";
                string pathToCA = string.Empty;
                try
                {
                    Microsoft.Win32.RegistryKey hklmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (hklmKey != null)
                    {
                        pathToCA = hklmKey.GetValue("Location").ToString();
                    }
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(pathToCA))
                {
                    // A trailing backslash is added so the ISAPI path joins correctly whether or
                    // not the registry value ends with one.
                    if (!pathToCA.EndsWith("\\"))
                    {
                        pathToCA += "\\";
                    }

                    retValue = RecHelper.GetUserProfileValue(pathToCA + "ISAPI\\Microsoft.Office.Server.dll", li.ParentList.ParentWeb.Site.Url, user.LoginName, propName);
                }
            }
            else
            {
                SPList userList = li.ParentList.ParentWeb.Site.RootWeb.SiteUserInfoList;
                SPQuery query = new SPQuery();
                // The login name is XML-escaped before it goes into the CAML text, so characters
                // such as an ampersand in a login cannot break the query.
                query.Query = "<Where><Eq><FieldRef Name='Name' /><Value Type='Text' >" + SecurityElement.Escape(user.LoginName) + "</Value></Eq></Where>";
                SPListItemCollection foundUsers = userList.GetItems(query);
                // Only the first matching user is read, and an empty formatted value leaves the
                // result as the empty string.
                if (foundUsers.Count > 0 && !string.IsNullOrEmpty(foundUsers[0].GetFormattedValue(propName)))
                {
                    retValue = foundUsers[0].GetFormattedValue(propName);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Resolves one recipient kind of a configuration item: recipType "" reads the To columns,
        /// and "CC" and "BCC" read their own columns. Users and groups become email addresses for
        /// SMTP, or the CellPhone profile value for other channels. Explicit address columns are
        /// copied as typed. Field-based recipients are not returned; they are written into
        /// RecipientsEmailsFromField of every message at index 0, 1 or 2, by recipType.
        /// </summary>
        private static List<string> GetEmailsFromItem(SPListItem li, List<AlertMessage> messList, string recipType = "")
        {
            SPUser author = null;

            try
            {
                // The author stands in for the "Me" entry. It may arrive as a user value or in
                // string form, which is parsed through the Author field. A failure is traced and
                // leaves author null, so a later "Me" entry fails and is skipped.
                object autorObject = li[SPBuiltInFieldId.Author];
                if (autorObject is SPFieldUserValue)
                {
                    author = ((SPFieldUserValue)autorObject).User;
                }
                else if (autorObject is string)
                {
                    author = ((SPFieldUserValue)li.Fields[SPBuiltInFieldId.Author].GetFieldValue((string)autorObject)).User;
                }
            }
            catch (Exception error)
            {
                PriradorTraceProvider.WriteException(error);
            }

            List<string> result = new List<string>();
            // isSmtp chooses between email addresses and phone numbers, based on the configuration
            // item's communication type compared by enum name.
            bool isSmtp = ((li[ConfigList.CommunicationTypeColumnId] ?? "").ToString()) == CommunicationType.SMTP.ToString();
            using (SPSite site = new SPSite(li.ParentList.ParentWeb.Site.Url))
            {
                // The web is opened by the id stored on the configuration item and disposed in the
                // finally block. The SPSite is disposed by the using statement.
                SPWeb web = site.OpenWeb(new Guid((li[ConfigList.AlertListWebIDColumnId]).ToString()));

                try
                {
                    (li[(recipType == "CC" ? ConfigList.RecipientsCCUsersColumnId : recipType == "BCC" ? ConfigList.RecipientsBCCUsersColumnId : ConfigList.RecipientsUsersColumnId)] ?? "").ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach((s) =>
                    {
                        try
                        {
                            // "Me" means the item's author. Every other entry is a login resolved
                            // through EnsureUser. Failures are traced per entry and skipped, so
                            // one bad user does not drop the others.
                            if (s == "Me")
                            {
                                result.Add(isSmtp ? author.Email : GetUserProfileMemberProperty(author, li, "CellPhone"));
                            }
                            else
                            {
                                result.Add(isSmtp ? web.EnsureUser(s).Email : GetUserProfileMemberProperty(web.EnsureUser(s), li, "CellPhone"));
                            }
                        }
                        catch (Exception error)
                        {
                            PriradorTraceProvider.WriteException(error);
                        }
                    });
                    (li[(recipType == "CC" ? ConfigList.RecipientsCCGroupsColumnId : recipType == "BCC" ? ConfigList.RecipientsBCCGroupsColumnId : ConfigList.RecipientsGroupsColumnId)] ?? "").ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach((s) =>
                    {
                        try
                        {
                            // Group entries are numeric site group ids, and every member is
                            // expanded. A non-numeric or unknown id is traced and skipped.
                            foreach (SPUser user in web.SiteGroups.GetByID(Convert.ToInt32(s)).Users)
                            {
                                result.Add(isSmtp ? user.Email : GetUserProfileMemberProperty(user, li, "CellPhone"));
                            }
                        }
                        catch (Exception error)
                        {
                            PriradorTraceProvider.WriteException(error);
                        }
                    });

                    // Field entries are field ids. A message's RecipientsUsers pair is kept when
                    // the string form of its key equals one of them, and its value is added to
                    // that message's slot. Calling this for To, CC and BCC fills slots 0, 1 and 2.
                    var fieldIds = (li[(recipType == "CC" ? ConfigList.RecipientsCCFieldColumnId : recipType == "BCC" ? ConfigList.RecipientsBCCFieldColumnId : ConfigList.RecipientsFieldColumnId)] ?? "").ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (AlertMessage alertMessage in messList)
                    {
                        foreach (var field in alertMessage.RecipientsUsers)
                        {
                            if (fieldIds.Any((f) => f == field.Key.ToString()))
                            {
                                alertMessage.RecipientsEmailsFromField[recipType == "CC" ? 1 : recipType == "BCC" ? 2 : 0].Add(field.Value);
                            }
                        }
                    }

                    (li[(recipType == "CC" ? ConfigList.RecipientsCCEMailsColumnId : recipType == "BCC" ? ConfigList.RecipientsBCCEMailsColumnId : ConfigList.RecipientsEMailsColumnId)] ?? "").ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach((s) =>
                    {
                        try
                        {
                            // Explicit address entries are added exactly as typed, with no user
                            // resolution.
                            result.Add(s);
                        }
                        catch (Exception error)
                        {
                            PriradorTraceProvider.WriteException(error);
                        }
                    });
                }
                finally
                {
                    if (web != null)
                    {
                        web.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Turns one custom query line into a CAML comparison element, named by line.Operation, on
        /// the field line.FieldId. Booleans become 1 or 0. Users become their site user ID, which
        /// LookupId='True' compares against. Dates become an ISO 8601 value of the date only, so
        /// with IncludeTimeValue='False' whole days are compared. A date that Convert cannot parse
        /// throws to the caller.
        /// </summary>
        public static string GetCamlCondition(CustomQueryLine line, SPWeb web)
        {
            object filedValue = line.Value;

            string[] values;
            string valueHTML;
            switch (line.FieldType)
            {
                case "Boolean":
                    filedValue = line.Value.ToString().ToLower() == "true" ? 1 : 0;
                    break;

                case "User":
                    filedValue = web.EnsureUser(line.Value.ToString()).ID;
                    break;

                case "DateTime":
                    DateTime dt = Convert.ToDateTime(line.Value.ToString());
                    filedValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(dt.Date);
                    break;

                case "MultiChoice":
                    // A MultiChoice value with several '|'-separated choices becomes nested Or
                    // elements of Contains tests and ignores line.Operation. "A|B|C" gives an Or
                    // wrapping an Or of the tests for A and B, plus the test for C. A single
                    // choice falls through to the generic element.
                    values = filedValue.ToString().Split('|');
                    if (values.Length > 1)
                    {
                        valueHTML = "<Contains><FieldRef Name='" + line.FieldId + "' /><Value Type='MultiChoice'>" + SecurityElement.Escape(values[0].Trim()) + "</Value></Contains>";
                        for (int i = 1; i < values.Length; i++)
                        {
                            valueHTML = "<Or>" + valueHTML + "<Contains><FieldRef Name='" + line.FieldId + "' /><Value Type='MultiChoice'>" + SecurityElement.Escape(values[i].Trim()) + "</Value></Contains></Or>";
                        }

                        return valueHTML;
                    }

                    break;
            }

            // The value is XML-escaped, so an ampersand becomes its entity. The same operation
            // name opens and closes the element, for example Eq on a Text field.
            return string.Format("<{0}><FieldRef Name='{1}' LookupId='True' IncludeTimeValue='False' /><Value Type='{2}'>{3}</Value></{4}>", line.Operation, line.FieldId, line.FieldType, SecurityElement.Escape(Convert.ToString(filedValue)), line.Operation);
        }

        /// <summary>
        /// Get the id of the list item from its xml, with the recurrence suffix for recurring events
        /// </summary>
        /// <param name="itemXml">alert list item xml</param>
        private static string GetListItemID(string itemXml)
        {
            // Returns the ID used in form URLs. Items without an ows_fRecurrence attribute get
            // ows_ID unchanged, and a missing ows_ID attribute throws.
            System.Xml.XmlDocument ndoc = new System.Xml.XmlDocument();
            // A null resolver stops LoadXml from fetching any external DTD or entity referenced by
            // the item XML.
            ndoc.XmlResolver = null;

            ndoc.LoadXml(itemXml);
            System.Xml.XmlElement xElem = ndoc.DocumentElement;
            string ListItemID = xElem.Attributes["ows_ID"].Value;

            if (xElem.Attributes["ows_fRecurrence"] != null)
            {
                // The ";#" separators become dots, giving shapes such as "7.1.3" or "7.2.3" that
                // the checks below recognise. An ID already in one of those shapes is returned as
                // it is.
                ListItemID = ListItemID.Replace(";#", ".");

                bool isRegularItem = IsRegularItem(ListItemID);
                bool isInstanceRecurrence = false;
                bool isSPServerRecurrence = false;

                if (!isRegularItem)
                {
                    isInstanceRecurrence = IsInstanceRecurrence(ListItemID);
                    isSPServerRecurrence = IsSPServerRecurrence(ListItemID);
                }

                // Only an ID that matches none of the shapes gets a suffix built from
                // ows_EventType and ows_MasterSeriesItemID. ID "7" with fRecurrence "1", EventType
                // 4 and series 3 gives "7.1.3", while EventType 3 with series 3 gives "7.2.3".
                // Missing or non-numeric attributes are swallowed and leave the ID unchanged.
                if (!isRegularItem && !isInstanceRecurrence && !isSPServerRecurrence && !string.IsNullOrEmpty(ListItemID))
                {
                    try
                    {
                        int eventType = int.Parse(xElem.Attributes["ows_EventType"].Value);
                        int seriesItemId = int.Parse(xElem.Attributes["ows_MasterSeriesItemID"].Value);
                        if (
                             (xElem.Attributes["ows_fRecurrence"].Value == "1") && (eventType > 1) && (seriesItemId > 0)
                           )
                        {
                            ListItemID = String.Format(CultureInfo.InvariantCulture, eventType == 3 ? "{0}.2.{1}" : "{0}.1.{1}", ListItemID, seriesItemId);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ListItemID;
        }

        internal static bool IsInstanceRecurrence(string str)
        {
            // A purely numeric ID is rejected before the pattern runs; "7.1.3" matches.
            if (IsNumeric(str)) 
                return false;
            return IsMatch(@"^\d+.1.\d+$", str);
        }

        private static List<string> GetEmailsFromItem(SPListItem li)
        {
            try
            {
                object autorObject = li[SPBuiltInFieldId.Author];
                SPUser auorUser = null;
                if (autorObject is SPFieldUserValue)
                {
                    auorUser = ((SPFieldUserValue)autorObject).User;
                }
                else if (autorObject is string)
                {
                    auorUser = ((SPFieldUserValue)li.Fields[SPBuiltInFieldId.Author].GetFieldValue((string)autorObject)).User;
                }
            }
            catch (Exception error)
            {
                PriradorTraceProvider.WriteException(error);
            }

            List<string> result = new List<string>();
            return result;
        }

        internal static bool IsSPServerRecurrence(string str)
        {
            // A purely numeric ID is rejected first; "7.2.3" matches.
            if (IsNumeric(str)) 
                return false;
            return IsMatch(@"^\d+.2.\d+$", str);
        }

        internal static bool IsNumeric(string str)
        {
            // True only for a non-empty string whose every character passes Char.IsNumber; null or
            // empty gives false.
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            for (int i = 0; i < str.Length; i++)
            {
                if (!Char.IsNumber(str[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// if string is ListID like n.0.[date]
        /// </summary>
        /// <param name="str"> string </param>
        /// <returns> result of match </returns>
        internal static bool IsRegularItem(string str)
        {
            // Numeric IDs are excluded before the date-stamped pattern is tried, which expects the
            // ID, a 0 and a UTC timestamp ending in Z.
            if (IsNumeric(str)) 
                return false;
            return IsMatch(
                @"^\d+.0.\d\d\d\d-\d\d-\d\dT\d\d:\d\d:\d\dZ$",
                str);
        }

        /// <summary>
        /// Get string match result
        /// </summary>
        /// <param name="pattern">pattern for match</param>
        /// <param name="s">source string</param>
        /// <returns>operation results</returns>
        public static bool IsMatch(string pattern, string s)
        {
            // Null or empty input returns false without matching. The pattern is compiled again on
            // every call.
            Regex regex = new Regex(pattern);
            return !String.IsNullOrEmpty(s) && regex.IsMatch(s);
        }
    }
}
