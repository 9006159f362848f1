/*
 * Turns queued pending alert entries into outgoing messages and records the outcome.
 * RunSendMessages reads each pending SPListItem's source item ID and alert type. Under elevated
 * privileges, CheckAlert then uses the configured send frequency to skip the entry, queue it for
 * deletion, or build a message through CreateAlertMessage. The collected messages go to kr.efr in
 * one batch, which returns a SendResult. Its sent item IDs decide which pending entries join
 * itemsToDelete, and its counts pick the status text written through lc.ejv. Settings pass through
 * static state on lc (fyl, eii, fyp, fyq), and most caught errors set lc.eiq instead of stopping
 * the run.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob {
    /// <summary>
    /// One outgoing alert built from a pending entry: address and subject, the pending item IDs it
    /// covers, recipients taken from user fields and from a contact-list view, and optional
    /// attachments keyed by file name.
    /// </summary>
    internal class AlertMessage {
        internal string To {
            get {
                return this.to;
            }
            set {
                this.to = value;
            }
        }

        internal string Subject {
            get {
                return this.subject;
            }
            set {
                this.subject = value;
            }
        }

        internal List<int> ItemIds {
            get {
                return this.itemIds;
            }
            set {
                this.itemIds = value;
            }
        }

        internal Dictionary<Guid, string> FieldRecipients {
            get {
                return this.fieldRecipients;
            }
            set {
                this.fieldRecipients = value;
            }
        }

        internal List<string> ContactRecipients {
            get {
                return this.contactRecipients;
            }
            set {
                this.contactRecipients = value;
            }
        }

        /// <summary>
        /// The five-argument constructor fills this with three empty lists; the parameterless
        /// constructor leaves it null.
        /// </summary>
        internal List<string>[] RecipientLists {
            get {
                return this.recipientLists;
            }
            set {
                this.recipientLists = value;
            }
        }

        /// <summary>
        /// Stays null unless CreateAlertMessage finds attachments enabled in the configuration
        /// item; a file name already present makes Dictionary.Add throw.
        /// </summary>
        internal Dictionary<string, byte[]> Attachments {
            get {
                return this.attachments;
            }
            set {
                this.attachments = value;
            }
        }

        /// <summary>
        /// Copied from lc.eii.NeedDeletePending in CheckAlert. If any message with this false lists
        /// an item ID, RunSendMessages keeps that pending entry after a successful send.
        /// </summary>
        internal bool DeletePendingAfterSend {
            get {
                return this.deletePendingAfterSend;
            }
            set {
                this.deletePendingAfterSend = value;
            }
        }

        /// <summary>
        /// Leaves every reference property null, including ItemIds and RecipientLists, so code that
        /// reads them must set them first.
        /// </summary>
        internal AlertMessage() {
        }

        internal AlertMessage(string to, string subject, List<int> itemIds, Dictionary<Guid, string> fieldRecipients, List<string> contactRecipients) {
            this.To = to;
            this.Subject = subject;
            this.ItemIds = itemIds;
            this.FieldRecipients = fieldRecipients;
            this.ContactRecipients = contactRecipients;
            this.RecipientLists = new List<string>[]
            {
                new List<string>(),
                new List<string>(),
                new List<string>()
            };
        }

        private string to;

        private string subject;

        private List<int> itemIds;

        private Dictionary<Guid, string> fieldRecipients;

        private List<string> contactRecipients;

        private List<string>[] recipientLists;

        private Dictionary<string, byte[]> attachments;

        private bool deletePendingAfterSend;
    }
}
namespace Prirador.SharePoint.AlertSendJob {
    /// <summary>
    /// Tally of one batch send: success and failure counts, IDs of pending entries that were sent,
    /// accumulated exception text and an SMTP flag.
    /// </summary>
    internal class SendResult {
        internal int Succeeded {
            get {
                return this.succeeded;
            }
            set {
                this.succeeded = value;
            }
        }

        /// <summary>
        /// The setter is private, so outside code can change the count only through the constructor
        /// or AddFailure.
        /// </summary>
        internal int Failed {
            get {
                return this.failed;
            }
            private set {
                this.failed = value;
            }
        }

        internal List<int> SentItemIds {
            get {
                return this.sentItemIds;
            }
            private set {
                this.sentItemIds = value;
            }
        }

        internal string Errors {
            get {
                return this.errors;
            }
            set {
                this.errors = value;
            }
        }

        internal bool SmtpProblem {
            get {
                return this.smtpProblem;
            }
            set {
                this.smtpProblem = value;
            }
        }

        /// <summary>
        /// Succeeded and Failed keep their default of 0, so a fresh result reads as "no actions" in
        /// RunSendMessages.
        /// </summary>
        internal SendResult() {
            this.Errors = string.Empty;
            this.SentItemIds = new List<int>();
            this.SmtpProblem = false;
        }

        /// <summary>
        /// SmtpProblem is not set here and stays at its default of false.
        /// </summary>
        internal SendResult(int succeeded, int failed) {
            this.SentItemIds = new List<int>();
            this.Errors = string.Empty;
            this.Succeeded = succeeded;
            this.Failed = failed;
        }

        internal void AddSentItems(List<int> itemIds) {
            this.SentItemIds.AddRange(itemIds);
        }

        /// <summary>
        /// Adds count to Failed and appends the exception text plus a newline when one is given.
        /// For example, Failed 2 and AddFailure(1, null) gives Failed 3 with Errors unchanged.
        /// </summary>
        internal void AddFailure(int count, Exception exception) {
            this.Failed += count;
            if (exception != null) {
                this.Errors = this.Errors + exception.ToString() + Environment.NewLine;
            }
        }

        private int succeeded;

        private int failed;

        private List<int> sentItemIds;

        private string errors;

        private bool smtpProblem;
    }
}
namespace Prirador.SharePoint.AlertSendJob {
    internal class AlertSender : lc {
        /// <summary>
        /// Returns null when either lc check at the start stops the run; in that case it adds
        /// nothing to itemsToDelete and writes no status. Otherwise it returns the batch result,
        /// and itemsToDelete gains the pending entries that should be removed.
        /// </summary>
        internal static SendResult RunSendMessages(SPListItem configItem, List<SPListItem> pendingItems, List<SPListItem> itemsToDelete, DateTime startTime) {
            lc.fyl = configItem;
            if (lc.fza) {
                lc.eju("STEP2 - AlertStatusDisable", true, false);
                return null;
            }
            if (lc.fze) {
                lc.eju("Reminder", true, false);
                return null;
            }
            // Logged before any filtering, so the count includes entries that later fail to parse
            // or are skipped.
            lc.ejv(AlertLogType.Runs, DateTime.Now.ToString() + string.Format(" items count = {0}", pendingItems.Count));
            SendResult result = new SendResult();
            List<AlertMessage> messages = new List<AlertMessage>();
            lc.eju("Create messages", true, false);
            lc.eju(string.Format("STEP2 - Loop pendingItems count={0}", new object[] { pendingItems.Count }), true, false);
            foreach (SPListItem current in pendingItems) {
                SPListItem pendingItem = current;
                int sourceItemId;
                // The "Alert Type" text must match a PriradorAlertType member name exactly, or
                // Enum.Parse throws; such an entry is logged and skipped, and the loop goes on.
                Prirador.SharePoint.AlertsReceivers.PriradorAlertType alertType;
                try {
                    // ItemID is unboxed as a double and floored, so 12.0 becomes 12. A value
                    // stored as another type throws, and the catch below skips the entry.
                    sourceItemId = (int)Math.Floor((double)pendingItem["ItemID"]);
                    alertType = (Prirador.SharePoint.AlertsReceivers.PriradorAlertType)Enum.Parse(typeof(Prirador.SharePoint.AlertsReceivers.PriradorAlertType), pendingItem["Alert Type"].ToString());
                } catch (Exception e) {
                    lc.ejt("RunSendMessages. Pending entry read error: " + e.Message, e.StackTrace, true, false);
                    lc.eiq = true;
                    continue;
                }
                // CheckAlert appends to the shared messages and itemsToDelete lists, so their
                // order follows pendingItems.
                SPSecurity.RunWithElevatedPrivileges(delegate {
                    CheckAlert(configItem, pendingItem, alertType, sourceItemId, itemsToDelete, messages);
                });
            }
            lc.eju(string.Format("mess.Count={0}", messages.Count), true, false);
            if (messages.Count > 0) {
                try {
                    // The property is read as a bool and negated before it is passed to kr.efr.
                    bool itemProp = Prirador.SharePoint.AlertWebPart.Helpers.GetItemProp<bool>(lc.fyl, "UseSeparateEmailsPropName");
                    result = kr.efr(lc.eii.ConfigItem, messages, !itemProp);
                    lc.eju(string.Format("mess.Errors={0},mess.Succeded={1},mess.SMTPProblem={2}", new object[]
                    {
                        result.Errors,
                        result.Succeeded,
                        result.SmtpProblem
                    }), true, false);
                } catch (Exception e) {
                    // Records one failure with the exception. The red LastResult written here is
                    // followed by the status writes below, because result is still non-null.
                    AlertsReceivers.PriradorTraceProvider.WriteException(e);
                    result.AddFailure(1, e);
                    lc.ejv(AlertLogType.LastError, "RunSendMessages error (" + DateTime.Now.ToString() + "): " + e.Message);
                    lc.ejv(AlertLogType.LastResult, "<span style='color:red;' title='{0}'>Failed</span>");
                }
            }
            if (result != null) {
                lc.ejv(AlertLogType.LastResult, string.Format("{0}, {1}", result.Succeeded, result.Failed));
                // A sent pending entry is queued for deletion unless some message with
                // DeletePendingAfterSend false lists its ID. For example, if sent IDs are [5, 7]
                // and only a keep-message lists 7, then only entry 5 is queued.
                foreach (int sentItemId in result.SentItemIds) {
                    int itemId = sentItemId;
                    if (!messages.Where((AlertMessage m) => !m.DeletePendingAfterSend).Any((AlertMessage m) => m.ItemIds.Contains(itemId))) {
                        itemsToDelete.Add(pendingItems.FirstOrDefault((SPListItem i) => i.ID == itemId));
                    }
                }
                SPSecurity.RunWithElevatedPrivileges(delegate {
                    // Picks the status from the two counts: all failed is red with the error text,
                    // all succeeded is green, neither is gray, and any mix is red with both
                    // counts.
                    if (result.Succeeded == 0 && result.Failed > 0) {
                        lc.ejv(AlertLogType.LastResult, "<span style='color:red;' title='" + startTime.ToString() + "-" + DateTime.Now.ToString() + " " + result.Errors + " {0}'>Failed</span>");
                        return;
                    }
                    if (result.Succeeded > 0 && result.Failed == 0) {
                        lc.ejv(AlertLogType.LastResult, "<span style='color:green;' title='" + startTime.ToString() + "-" + DateTime.Now.ToString() + " Succeded  {0}'>Success</span>");
                        return;
                    }
                    if (result.Succeeded == 0 && result.Failed == 0) {
                        lc.ejv(AlertLogType.LastResult, "<span style='color:gray;' title='" + startTime.ToString() + "-" + DateTime.Now.ToString() + " No actions  {0}'>Success</span>");
                        return;
                    }
                    // The doubled braces leave a literal "{0}" in the output, matching the other
                    // three status strings.
                    lc.ejv(AlertLogType.LastResult, string.Format("<span style='color:red;' title='{0}-{1} {2}  {{0}}'>Succeded: {3} items, Failed: {4} items </span>", new object[]
                    {
                        startTime.ToString(),
                        DateTime.Now.ToString(),
                        result.Errors,
                        result.Succeeded,
                        result.Failed
                    }));
                });
            } else {
                lc.ejv(AlertLogType.LastResult, "<span style='color:gray;' title='" + startTime.ToString() + "-" + DateTime.Now.ToString() + " No actions  {0}'>Success</span>");
            }
            return result;
        }

        private static void CheckAlert(SPListItem configItem, SPListItem pendingItem, Prirador.SharePoint.AlertsReceivers.PriradorAlertType alertType, int sourceItemId, List<SPListItem> itemsToDelete, List<AlertMessage> messages) {
            // Opens the site by the configuration item's site ID and the web from lc.fyp for each
            // pending entry. The using blocks dispose both objects even when an error is caught.
            using (SPSite spsite = new SPSite(configItem.Web.Site.ID)) {
                using (SPWeb spweb = spsite.OpenWeb(lc.fyp)) {
                    string text = string.Format("AlertListTitle='{0} ({1})'", lc.fyr, lc.fyq);
                    bool flag;
                    SPList splist;
                    XmlDocument xmlDocument;
                    DateTime sendTime;
                    try {
                        flag = false;
                        text = "Get aList";
                        splist = spweb.Lists.GetList(lc.fyq, false);
                        xmlDocument = new XmlDocument();
                        xmlDocument.XmlResolver = null;
                        text = "LoadXml";
                        // Loads the entry's "New Values" XML with XmlResolver set to null, so no
                        // external resources are fetched. An empty or malformed value throws into
                        // the catch below.
                        xmlDocument.LoadXml(pendingItem["New Values"].ToString());
                        // These lc.eii values are overwritten for every pending entry, so they
                        // describe only the entry currently being checked.
                        lc.eii.ElementNew = xmlDocument.DocumentElement;
                        lc.eii.ListFields = splist.Fields.Cast<SPField>().ToList<SPField>();
                        lc.eii.TimeZone = splist.ParentWeb.RegionalSettings.TimeZone;
                        text = "Check necessity send message";
                        sendTime = lc.eii.SendTime;
                        string frequencySentMessage = lc.eii.FrequencySentMessage;
                        // "0" sends every time and marks the entry for deletion after sending. "1"
                        // to "3" ask lc.eii whether to skip under the daily, weekly or date-field
                        // rule. Any other value leaves flag false and sends.
                        switch (frequencySentMessage) {
                            case "0":
                                lc.eii.NeedDeletePending = true;
                                break;
                            case "1":
                                flag = lc.eii.SkipDaily;
                                break;
                            case "2":
                                flag = lc.eii.SkipWeekly;
                                break;
                            case "3":
                                flag = lc.eii.SkipDateDependingField;
                                break;
                        }
                        text = "Check needSkipPending";
                        // A skipped entry is removed only when NeedDeletePending is set. Otherwise
                        // it stays pending and is checked again on a later run.
                        if (flag && lc.eii.NeedDeletePending) {
                            itemsToDelete.Add(pendingItem);
                        }
                        text = "!needSkipPending";
                        if (!flag) {
                            text = "CreateAlertMessage";
                            // A pending entry with ID 0 takes its ID from the "IdDBPropName"
                            // property; this ID later ties the sent result back to the entry.
                            AlertMessage c = CreateAlertMessage(lc.eii, pendingItem, (pendingItem.ID != 0) ? pendingItem.ID : Convert.ToInt32(pendingItem.Properties["IdDBPropName"]), splist, alertType, sourceItemId);
                            text = "After CreateAlertMessage";
                            if (c != null) {
                                text = "DeletePendingItemAfterSend";
                                c.DeletePendingAfterSend = lc.eii.NeedDeletePending;
                                text = "mess.Add";
                                messages.Add(c);
                            } else {
                                // A null message, such as one for an unconfirmed entry, gets no
                                // retry: its pending entry is queued for deletion.
                                itemsToDelete.Add(pendingItem);
                            }
                        }
                    } catch (Exception e) {
                        lc.ejt(string.Concat(new object[] { "CheckAlert error (", DateTime.Now.ToString(), "): ", text, "  ", e.Message }), e.StackTrace, true, false);
                        lc.eiq = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one AlertMessage for a pending entry, or returns null when the item or list is
        /// missing or the entry is marked unconfirmed. Its ItemIds holds only pendingItemId.
        /// </summary>
        internal static AlertMessage CreateAlertMessage(AlertConfig config, SPListItem pendingItem, int pendingItemId, SPList alertList, Prirador.SharePoint.AlertsReceivers.PriradorAlertType alertType, int sourceItemId) {
            if (pendingItem == null || alertList == null) {
                return null;
            }
            string text = (pendingItem["Old Values"] ?? "").ToString();
            string text2 = (pendingItem["New Values"] ?? "").ToString();
            try {
                // Only an existing "Confirmed" field set to false blocks the message. An error
                // while reading it is logged, and the method goes on building the message.
                if (pendingItem.Fields.ContainsField("Confirmed") && !(bool)pendingItem["Confirmed"]) {
                    return null;
                }
            } catch (Exception e2) {
                AlertsReceivers.PriradorTraceProvider.WriteException(e2);
                lc.eiq = true;
            }
            // The SMTP check decides two things: whether a To address is built at all, and whether
            // recipients are e-mails or kr.eft values for "CellPhone".
            bool isSmtp = config.CommunicationType == "SMTP";
            string to = (!isSmtp) ? "" : kr.efm(alertType, config, text, text2, alertList);
            string subject = kr.efn(alertType, config, text, text2, alertList, to);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(text2);
            XmlElement newValues = xmlDocument.DocumentElement;
            Dictionary<Guid, string> fieldRecipients = new Dictionary<Guid, string>();
            // Only user fields whose "ows_" attribute is present on the root element of the new
            // values count as recipients. Each matching field adds one dictionary entry keyed by
            // its field ID.
            alertList.Fields.Cast<SPField>().Where((SPField field) => field.Type == SPFieldType.User).ToList<SPField>().ForEach(delegate(SPField field) {
                if (newValues.Attributes["ows_" + field.InternalName] != null) {
                    lc.eju("CreateAlertMessage. EmailsFromFields. Value='" + newValues.Attributes["ows_" + field.InternalName].Value + "'", true, false);
                    SPFieldUser spfieldUser = alertList.Fields.GetFieldByInternalName(field.InternalName) as SPFieldUser;
                    if (spfieldUser.AllowMultipleValues) {
                        SPFieldUserValueCollection spfieldUserValueCollection = (SPFieldUserValueCollection)spfieldUser.GetFieldValue(newValues.Attributes["ows_" + field.InternalName].Value);
                        if (spfieldUserValueCollection != null) {
                            string value = string.Join(";", spfieldUserValueCollection.Where((SPFieldUserValue u) => u.User != null).Select((SPFieldUserValue u) => u.User.Email).ToArray<string>());
                            // For SMTP, users without an account are dropped and the remaining
                            // e-mails are joined with ";". For example, two users give "a;b".
                            fieldRecipients.Add(field.Id, isSmtp ? value : string.Join(";", spfieldUserValueCollection.Select((SPFieldUserValue u) => kr.eft(u.User, config.ConfigItem, "CellPhone")).ToArray<string>()));
                            return;
                        }
                    } else {
                        SPFieldUserValue spfieldUserValue = (SPFieldUserValue)spfieldUser.GetFieldValue(newValues.Attributes["ows_" + field.InternalName].Value);
                        if (spfieldUserValue != null && spfieldUserValue.User != null) {
                            fieldRecipients.Add(field.Id, isSmtp ? spfieldUserValue.User.Email : kr.eft(spfieldUserValue.User, config.ConfigItem, "CellPhone"));
                        }
                    }
                }
            });
            List<string> list = new List<string>();
            // The contact list is read only when its web, list and view IDs are all non-blank. A
            // blank ID leaves the contact recipients empty.
            if (!string.IsNullOrWhiteSpace(config.ContactListWebId) && !string.IsNullOrWhiteSpace(config.ContactListId) && !string.IsNullOrWhiteSpace(config.ContactListViewId)) {
                using (SPSite spsite = new SPSite(config.ConfigItem.ParentList.ParentWeb.Site.Url)) {
                    using (SPWeb spweb = spsite.OpenWeb(new Guid(config.ContactListWebId))) {
                        SPList list2 = spweb.Lists[new Guid(config.ContactListId)];
                        SPView view = list2.Views[new Guid(config.ContactListViewId)];
                        foreach (SPListItem spListItem in list2.GetItems(view)) {
                            // A contact is included only if it has an e-mail for SMTP, or a
                            // mobile phone for text messages.
                            string contact = isSmtp ? ((string)spListItem[SPBuiltInFieldId.EMail]) : ((string)spListItem[SPBuiltInFieldId.MobilePhone]);
                            if (!string.IsNullOrWhiteSpace(contact)) {
                                list.Add(contact);
                            }
                        }
                    }
                }
            }
            // The message always covers exactly one pending item ID; kr.efr receives these
            // single-item messages.
            AlertMessage c2 = new AlertMessage(to, subject, new List<int>
            {
                pendingItemId
            }, fieldRecipients, list);
            try {
                if (Prirador.SharePoint.AlertWebPart.Helpers.GetItemProp<bool>(config.ConfigItem, "IncludeAttachmentsToEmail")) {
                    c2.Attachments = new Dictionary<string, byte[]>();
                    // Files come from the list's Attachments folder, in the subfolder named after
                    // the source item ID, not the pending item ID.
                    foreach (SPFile spfile in alertList.RootFolder.SubFolders["Attachments"].SubFolders[sourceItemId.ToString()].Files) {
                        MemoryStream memoryStream = new MemoryStream();
                        using (Stream stream = spfile.OpenBinaryStream()) {
                            stream.CopyTo(memoryStream);
                        }
                        c2.Attachments.Add(spfile.Name, memoryStream.ToArray());
                    }
                }
            } catch (Exception e3) {
                lc.ejt("CreateAlertMessage. Attachments error: " + e3.Message, e3.StackTrace, true, false);
                lc.eiq = true;
            }
            return c2;
        }
    }
}
