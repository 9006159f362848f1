/*
 * Runs as a SharePoint timer job that, for each site collection of its web application, delivers
 * pending alerts and then removes them. In each web that has both the subscription list and the
 * pending list, it first passes every subscription whose Alert Event is "4" to
 * Master.SendMessages. It then groups the pending items by AlertID, which is looked up as a
 * subscription item ID. Each group that passes its subscription's schedule and frequency checks is
 * turned into SendPackage objects by Master.GetSendPackage and sent either as one summary message
 * or one message at a time. The returned AlertProcessingInfo decides which pending items count as
 * processed and what UpdateLastRunInfo writes back, and processed items are deleted together after
 * every group of the site is handled.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Prirador.SharePoint.AlertsReceivers;
using System.Text;
using System.Globalization;

namespace Prirador.SharePoint.AlertSendJob {
    public class SendEmailJob : SPJobDefinition {
        public const string JOB_NAME = "Prirador_Alerts_Customizer_Job";

        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild the persisted job definition;
        /// this one leaves the name and web application unset.
        /// </summary>
        public SendEmailJob() { }

        /// <summary>
        /// Registers under JOB_NAME for the given web application with no server; SPJobLockType.Job
        /// lets only one server run each scheduled execution.
        /// </summary>
        public SendEmailJob(SPWebApplication webApplication) : base(JOB_NAME, webApplication, null, SPJobLockType.Job) {
            Title = JOB_NAME;
        }

        public override void Execute(Guid targetInstanceId) {
            foreach (SPSite site in WebApplication.Sites) {
                // Each SPSite yielded by WebApplication.Sites is disposed at the end of its
                // iteration, together with the web opened from it.
                using (site)
                using (var web = site.OpenWeb()) {
                    // Sites that lack either list are skipped without any change.
                    if (RecHelper.IsConfigListExists(web) && RecHelper.IsPendingListExists(web)) {
                        var pendingList = web.Lists["Prirador Alert Pending List"];
                        var configList = web.Lists["Prirador Alert Subscription List"];
                        // processedAlerts gathers the pending items to delete at the end of this
                        // site; itemToSubscriptionList maps a subscription item ID to its pending
                        // items.
                        List<SPListItem> processedAlerts = new List<SPListItem>();
                        Dictionary<int, List<SPListItem>> itemToSubscriptionList = new Dictionary<int, List<SPListItem>>();
                        // One timestamp is shared by every call in the loop below, so they all see
                        // the same run time.
                        DateTime d = DateTime.UtcNow;
                        foreach (SPListItem item in configList.Items) {//Add unchanged status processor
                            // These subscriptions are sent here on every run, whether or not they
                            // have pending items, and further down their pending items are only
                            // deleted. A missing Alert Event value throws out of Execute, because
                            // this loop has no catch.
                            if (item["Alert Event"].ToString() == "4")
                                Master.SendMessages(item, d);
                        }
                        if (pendingList.Items.Count > 0) {
                            foreach (SPListItem item in pendingList.Items) {
                                // AlertID is unboxed as a double and floored, e.g. 12.0 becomes
                                // key 12; a missing value throws out of Execute.
                                var alertID = (int)(Math.Floor((double)item["AlertID"]));
                                if (itemToSubscriptionList.ContainsKey(alertID)) {
                                    itemToSubscriptionList[alertID].Add(item);
                                }
                                else {
                                    itemToSubscriptionList.Add(alertID, new List<SPListItem>(new SPListItem[] { item }));
                                }
                            }
                            // Each group runs inside its own try, so a failure traced at the
                            // bottom leaves that group's pending items in place and moves on to
                            // the next subscription.
                            foreach (var key in itemToSubscriptionList.Keys) {
                                try {
                                    SPListItem subscriptionListItem = null;
                                    // When no subscription has this ID, GetItemById throws; the
                                    // group's pending items are then marked processed so they are
                                    // deleted instead of piling up.
                                    try {
                                        subscriptionListItem = configList.GetItemById(key);
                                    }
                                    catch {
                                        processedAlerts.AddRange(itemToSubscriptionList[key]);
                                        continue;
                                    }
                                    // These subscriptions were already sent by the first loop, so
                                    // only their pending items are cleared.
                                    if (subscriptionListItem["Alert Event"].ToString() == "4") {
                                        foreach (var item in itemToSubscriptionList[key]) {
                                            processedAlerts.Add(item);
                                        }
                                        continue;//Skip any other processing
                                    }
                                    // The custom schedule applies only when the flag is true and
                                    // both times are set; otherwise the group is not limited by
                                    // weekday or time.
                                    if (subscriptionListItem["Admin Use Custom Schedule"] != null && subscriptionListItem["Admin Daily Start Time"] != null &&
                                        subscriptionListItem["Admin Daily End Time"] != null && (bool)subscriptionListItem["Admin Use Custom Schedule"]) {
                                        DateTime now = DateTime.UtcNow;
                                        // Days holds DayOfWeek numbers joined by underscores, with
                                        // 0 for Sunday. For example, "1_3_5" lets the group
                                        // through only on Monday, Wednesday and Friday, judged in
                                        // UTC. An empty value allows every day. A skipped group
                                        // keeps its pending items for a later run.
                                        if (subscriptionListItem["SchedulingWeekDays"] != null) {//Check scheduling Week days
                                            string Days = subscriptionListItem["SchedulingWeekDays"].ToString();
                                            if (String.IsNullOrEmpty(Days)) Days = "0_1_2_3_4_5_6";
                                            string[] daysArray = Days.Split(new String[] { "_" }, System.StringSplitOptions.RemoveEmptyEntries);
                                            List<string> days = new List<string>(daysArray);
                                            string t = ((int)now.DayOfWeek).ToString(); ;
                                            if (!days.Contains(t))
                                                continue;
                                        }
                                        // Only the TimeOfDay of these parsed values is used below;
                                        // a value the invariant culture cannot parse throws into
                                        // the group's catch.
                                        var start = DateTime.Parse(subscriptionListItem["Admin Daily Start Time"].ToString(), CultureInfo.InvariantCulture);
                                        var end = DateTime.Parse(subscriptionListItem["Admin Daily End Time"].ToString(), CultureInfo.InvariantCulture);
                                        // Only the dates' time of day is compared, in UTC. Equal
                                        // start and end disables the check. Entries are skipped
                                        // when now lies outside the window, e.g. start 22:00, end
                                        // 06:00 blocks 06:00–22:00, and start 08:00, end 17:00
                                        // blocks the hours before 08:00 and after 17:00.
                                        if (start.TimeOfDay != end.TimeOfDay && (start.TimeOfDay < end.TimeOfDay ? now.TimeOfDay > end.TimeOfDay || now.TimeOfDay < start.TimeOfDay : now.TimeOfDay > end.TimeOfDay && now.TimeOfDay < start.TimeOfDay))
                                            continue;
                                    }
                                    // Frequency throttles by the time since Alert Last Run: "1"
                                    // sends on every run, "2" waits more than one hour, "3" one
                                    // day and "4" seven days. For example, a last run at 10:00
                                    // with "2" skips the group until after 11:00. With no Alert
                                    // Last Run the group is sent now. Any other value skips the
                                    // group and leaves its items pending, and a missing value
                                    // throws into the group's catch.
                                    switch (subscriptionListItem["Email Frequency"].ToString()) {
                                        case "1":
                                            break;
                                        case "2":
                                            if (subscriptionListItem["Alert Last Run"] != null) {
                                                var t = (DateTime)subscriptionListItem["Alert Last Run"];
                                                if (t.AddHours(1) >= DateTime.UtcNow)
                                                    continue;
                                            }
                                            break;
                                        case "3":
                                            if (subscriptionListItem["Alert Last Run"] != null) {
                                                var t = (DateTime)subscriptionListItem["Alert Last Run"];
                                                if (t.AddDays(1) >= DateTime.UtcNow)
                                                    continue;
                                            }
                                            break;
                                        case "4":
                                            if (subscriptionListItem["Alert Last Run"] != null) {
                                                var t = (DateTime)subscriptionListItem["Alert Last Run"];
                                                if (t.AddDays(7) >= DateTime.UtcNow)
                                                    continue;
                                            }
                                            break;
                                        default:
                                            continue;
                                    }
                                    // One SendPackage is built per pending item. When
                                    // GetSendPackage returns null, the item is marked processed
                                    // without sending; when it throws, the exception is only
                                    // traced and the item stays pending.
                                    List<SendPackage> alerts = new List<SendPackage>();
                                    foreach (var pendingItem in itemToSubscriptionList[key]) {
                                        // Each item opens its own SPSite on the subscription's
                                        // Alert List Site Path with elevated rights, so the list
                                        // is read as the application pool account.
                                        SPSecurity.RunWithElevatedPrivileges(delegate() {
                                            using (SPSite alertSite = new SPSite(subscriptionListItem["Alert List Site Path"].ToString())) {
                                                using (SPWeb alertWeb = alertSite.OpenWeb()) {
                                                    try {
                                                        // ItemID is floored the same way as AlertID and
                                                        // passed to GetSendPackage as the alert ID, together
                                                        // with the pending item's own ID.
                                                        var alertID = (int)(Math.Floor((double)pendingItem["ItemID"]));
                                                        // A missing list is only traced here; the indexer on
                                                        // the next line then throws, the catch below traces
                                                        // that as well, and the item stays pending.
                                                        if (alertWeb.Lists.TryGetList(subscriptionListItem["Alert List"].ToString()) == null)
                                                            PriradorTraceProvider.WriteTrace(string.Format("VAlert: site '{0}' does not contain list with name '{1}'.", alertWeb.Url, subscriptionListItem["Alert List"].ToString()));
                                                        SPList alertList = alertWeb.Lists[subscriptionListItem["Alert List"].ToString()];
                                                        // Alert Type must hold a member name or number of
                                                        // the alert type enum; any other value throws into
                                                        // the catch below.
                                                        PriradorAlertType alertType = (PriradorAlertType)Enum.Parse(typeof(PriradorAlertType), pendingItem["Alert Type"].ToString());
                                                        var alert = Master.GetSendPackage(subscriptionListItem, pendingItem, pendingItem.ID, alertList,
                                                                            alertType, alertID);
                                                        if (alert != null) {
                                                            alerts.Add(alert);
                                                        }
                                                        else {
                                                            processedAlerts.Add(pendingItem);
                                                        }
                                                    }
                                                    catch (Exception ex) {
                                                        PriradorTraceProvider.WriteException(ex);
                                                    }
                                                }
                                            }
                                        });
                                    }
                                    // When Summary Notification is true, all built packages are
                                    // merged into one message; a null field means one message per
                                    // package.
                                    bool isSummary = false;
                                    if (subscriptionListItem["Summary Notification"] != null)
                                        isSummary = (bool)subscriptionListItem["Summary Notification"];
                                    AlertProcessingInfo alertProcessingInfo = new AlertProcessingInfo();
                                    // sendShort is true when CommunicationType is unset or SMTP.
                                    // It adds a subject, header and footer; other types get an
                                    // empty subject and a line break after each message.
                                    bool sendShort = false;
                                    if (subscriptionListItem["CommunicationType"] == null || subscriptionListItem["CommunicationType"].ToString() == CommunicationType.SMTP.ToString())
                                        sendShort = true;
                                    if (isSummary && alerts.Count > 0) {
                                        #region Concatenate summary alert
                                        SendPackage summaryAlert = new SendPackage();
                                        summaryAlert.attaches = new List<SPFile>();
                                        List<int> successIndices = new List<int>();
                                        if (sendShort) {
                                            // The subject joins the subscription Title and Summary
                                            // Text with " - "; a null Summary Text throws into the
                                            // group's catch.
                                            summaryAlert.subject = string.Format("{0} - {1}", subscriptionListItem[SPBuiltInFieldId.Title].ToString(), subscriptionListItem["Summary Text"].ToString());
                                        }
                                        else {
                                            summaryAlert.subject = string.Empty;
                                        }
                                        StringBuilder sb = new StringBuilder();
                                        try {
                                            // Header and footer go through AppendFormat with no
                                            // arguments, so literal braces must be doubled. A
                                            // placeholder such as {0}, or a field value that is
                                            // not a string, throws, and the empty catch then
                                            // leaves the header or footer out.
                                            if (!string.IsNullOrEmpty((string)subscriptionListItem["Message Alert Header"])) {
                                                if (sendShort) {
                                                    sb.AppendFormat(subscriptionListItem["Message Alert Header"].ToString(), new object[] { });
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                        // Attachments and item IDs of all packages are pooled, so
                                        // the summary succeeds or fails as a single message for
                                        // every item in it.
                                        foreach (SendPackage individualAlert in alerts) {
                                            sb.Append(individualAlert.mess);
                                            if (!sendShort) {
                                                sb.Append("\r\n");
                                            }
                                            if (individualAlert.attaches != null && individualAlert.attaches.Count > 0)
                                                summaryAlert.attaches.AddRange(individualAlert.attaches);
                                            successIndices.AddRange(individualAlert.ids);
                                        }
                                        try {
                                            if (!string.IsNullOrEmpty((string)subscriptionListItem["Message Alert Footer"])) {
                                                if (sendShort) {
                                                    sb.AppendFormat(subscriptionListItem["Message Alert Footer"].ToString(), new object[] { });
                                                }
                                            }
                                        }
                                        catch (Exception) { }
                                        summaryAlert.mess = sb.ToString();
                                        summaryAlert.ids = successIndices;
                                        try {
                                            // If sending throws, the fresh AlertProcessingInfo
                                            // created above records one error with the exception
                                            // text and no successes, so none of these items are
                                            // deleted.
                                            alertProcessingInfo = Master.SendMessages(subscriptionListItem, new List<SendPackage>(new SendPackage[] { summaryAlert }));
                                        }
                                        catch (Exception ex) {
                                            alertProcessingInfo.AddErrors(1, ex);
                                        }
                                        #endregion
                                    }
                                    else {
                                        // With no packages nothing is sent, but the empty
                                        // AlertProcessingInfo still reaches UpdateLastRunInfo
                                        // below.
                                        if (alerts.Count > 0) {
                                            try {
                                                alertProcessingInfo = Master.SendMessages(subscriptionListItem, alerts);
                                            }
                                            catch (Exception ex) {
                                                alertProcessingInfo.AddErrors(1, ex);
                                            }
                                        }
                                    }
                                    if (alertProcessingInfo != null) {
                                        // SuccessItems are looked up as pending list item IDs;
                                        // only these, plus the items marked earlier, are deleted
                                        // at the end.
                                        foreach (var index in alertProcessingInfo.SuccessItems)
                                            processedAlerts.Add(pendingList.GetItemById(index));//May throw exception if item doesn't exist any more
                                        // Last run data is written for each group that got this
                                        // far, whether or not anything was sent.
                                        SPSecurity.RunWithElevatedPrivileges(delegate() {
                                            UpdateLastRunInfo(web, subscriptionListItem, alertProcessingInfo);
                                        });
                                    }
                                }
                                catch (Exception ex) {
                                    PriradorTraceProvider.WriteException(ex);
                                }
                            }
                            // Deletion happens once per site, after all groups, with elevated
                            // rights.
                            if (processedAlerts.Count > 0) {//Delete all processed alerts items
                                SPSecurity.RunWithElevatedPrivileges(delegate() {
                                    DeleteProcessedAlertPendingList(web, pendingList, processedAlerts);
                                });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Deletes each collected item by its ID from the pending list, and allows unsafe updates
        /// on the web only while writing.
        /// </summary>
        void DeleteProcessedAlertPendingList(SPWeb web, SPList pendingList, List<SPListItem> processedAlerts) {
            web.AllowUnsafeUpdates = true;
            foreach (var alert in processedAlerts) {
                pendingList.Items.DeleteItemById(alert.ID);
            }
            pendingList.Update();
            web.AllowUnsafeUpdates = false;
        }
        /// <summary>
        /// Writes the run result to the subscription item. Last Run Date is set every time, but
        /// Alert Last Run only when something succeeded, so the frequency check counts from the
        /// last successful send and a failed group is tried again on the next run.
        /// </summary>
        void UpdateLastRunInfo(SPWeb web, SPListItem subscriptionListItem, AlertProcessingInfo alertProcessingInfo) {
            web.AllowUnsafeUpdates = true;
            var runDate = DateTime.UtcNow;
            subscriptionListItem["Last Run Date"] = runDate;
            if (alertProcessingInfo.SuccessCount > 0)
                subscriptionListItem["Alert Last Run"] = runDate;
            // Zero successes with errors gives the failed text with the exception text; successes
            // with no errors gives the success text. Any other mix gives the text with both
            // counts, including 0 and 0 after a group with nothing to send.
            if (alertProcessingInfo.SuccessCount == 0 && alertProcessingInfo.ErrorCount > 0)
                subscriptionListItem["Last Run Status"] = "Failed. Errors: " + alertProcessingInfo.ErrorDescription;
            else if (alertProcessingInfo.SuccessCount > 0 && alertProcessingInfo.ErrorCount == 0)
                subscriptionListItem["Last Run Status"] = "Succeded";
            else
                subscriptionListItem["Last Run Status"] = string.Format("Succeded: {0} items.\r\nFailed: {1} items. Errors: {2}.", alertProcessingInfo.SuccessCount, alertProcessingInfo.ErrorCount, alertProcessingInfo.ErrorDescription);
            subscriptionListItem.Update();

            web.AllowUnsafeUpdates = false;
        }
    }
}
