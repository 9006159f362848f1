/*
 * Emails users a reminder in up to three phases (first, second, daily) as their directory password
 * nears expiry. ProcessSiteNotifications reads the stored settings, builds one DirectorySearcher
 * and reads the maximum password age from it. It then calls NotifyUser for each user of each web,
 * expanding domain groups through CollectGroupMembers. The searcher is shared: NotifyUser
 * overwrites its Filter for every lookup, so the maximum age has to be read first. A notification
 * record per login name, read and written under elevated privileges, holds when the next reminder
 * is due and whether the last send failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Security.Principal;

namespace Prirador.SharePoint.PasswordExpiration
{
    internal static class PasswordNotifier
    {
        /// <summary>
        /// Bit masks tested against the account's userAccountControl value;
        /// GetDaysUntilPasswordExpiry returns -1 when either bit is set, which makes NotifyUser
        /// delete the account's record instead of sending.
        /// </summary>
        private const int DontExpirePasswordFlag = 0x10000;
        private const int AccountDisabledFlag = 0x2;

        #region Methods

        internal static DirectorySearcher CreateDirectorySearcher(string server, string login, string password)
        {
            DirectorySearcher searcher = null;
            DirectoryEntry entry = null;

            try
            {
                entry = new DirectoryEntry("LDAP://" + server, login, password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);

                return new DirectorySearcher(entry);
            }
            catch { }

            return searcher;
        }

        /// <summary>
        /// Same as CreateDirectorySearcher but with an initial filter that is used exactly as
        /// given, so any account name inside it must already be escaped the way
        /// EscapeLdapFilterValue does for the lookups below.
        /// </summary>
        internal static DirectorySearcher CreateDirectorySearcherWithFilter(string server, string login, string password, string filter)
        {
            DirectorySearcher searcher = null;
            DirectoryEntry entry = null;

            try
            {
                entry = new DirectoryEntry("LDAP://" + server, login, password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);

                return new DirectorySearcher(entry, filter);
            }
            catch { }

            return searcher;
        }

        internal static string ExtractAccountName(string loginName)
        {
            string accountName = null;

            if (!string.IsNullOrEmpty(loginName))
            {
                string[] parts;
                if (loginName.IndexOf('\\') > 0)
                {
                    parts = loginName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts != null && parts.Length > 1)
                        accountName = parts[1];
                }
                else if (loginName.IndexOf(':') > 0)
                {
                    parts = loginName.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts != null && parts.Length > 1)
                        accountName = parts[1];
                }
                else
                    accountName = loginName;
            }

            return accountName;
        }

        internal static string ExtractPipeSegment(string loginName)
        {
            string segment = null;

            if (!string.IsNullOrEmpty(loginName))
            {
                if (loginName.IndexOf('|') >= 0)
                    segment = loginName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)[1];
                else
                    segment = loginName;
            }

            return segment;
        }

        /// <summary>
        /// Reads maxPwdAge from the first result of the searcher's current filter, so it must run
        /// before NotifyUser or FindUserEntry replace that filter. The directory stores the value
        /// as a negative count of 100-nanosecond ticks, and Duration makes it positive:
        /// -36288000000000 becomes 42 days.
        /// </summary>
        internal static TimeSpan GetMaxPasswordAge(DirectorySearcher searcher)
        {
            // One negative tick marks the age as unknown; its Days is 0, so
            // GetDaysUntilPasswordExpiry can then only return 0 or -1, and NotifyUser deletes
            // records rather than sending.
            TimeSpan maxPasswordAge = new TimeSpan(-1);

            if (searcher != null)
            {
                SearchResult result = searcher.FindOne();
                if (result.Properties.Contains("maxPwdAge"))
                {
                    try
                    {
                        maxPasswordAge = TimeSpan.FromTicks(Convert.ToInt64(result.Properties["maxPwdAge"][0])).Duration();
                    }
                    catch { }
                }
            }

            return maxPasswordAge;
        }

        /// <summary>
        /// Searches by the account part of the login name (see ExtractAccountName) and returns the
        /// matching entry. When nothing matches, FindOne gives null, the call on it throws, and the
        /// catch leaves the result null. The searcher's Filter stays set to this lookup afterwards.
        /// </summary>
        internal static DirectoryEntry FindUserEntry(DirectorySearcher searcher, string loginName)
        {
            DirectoryEntry userEntry = null;

            if (searcher != null && !string.IsNullOrEmpty(loginName))
            {
                string accountName = PasswordNotifier.ExtractAccountName(loginName);

                searcher.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";

                try
                {
                    userEntry = searcher.FindOne().GetDirectoryEntry();
                }
                catch { }
            }

            return userEntry;
        }

        /// <summary>
        /// Compares the password's age in whole days with the maximum's whole days. An account
        /// flagged never-expire is not expired, and neither is one without pwdLastSet. With a
        /// 42-day maximum, an age of 42 days 23 hours truncates to 42 and is not expired, while 43
        /// days is.
        /// </summary>
        internal static bool IsPasswordExpired(DirectoryEntry userEntry, TimeSpan maxPasswordAge)
        {
            bool isExpired = false;

            if (userEntry != null)
            {
                if (userEntry.Properties.Contains("userAccountControl") && ((int)userEntry.Properties["userAccountControl"].Value & DontExpirePasswordFlag) > 0)
                    return false;

                if (userEntry.Properties.Contains("pwdLastSet"))
                {
                    long passwordLastSet = PasswordNotifier.ToInt64FromLargeInteger(userEntry.Properties["pwdLastSet"].Value);
                    // DateTime.FromFileTime turns pwdLastSet from file time into local time,
                    // matching DateTime.Now, so the tick difference is the password's age.
                    TimeSpan passwordAge = new TimeSpan(DateTime.Now.Ticks - DateTime.FromFileTime(passwordLastSet).Ticks);
                    isExpired = passwordAge.Days > maxPasswordAge.Days;
                }
            }

            return isExpired;
        }

        /// <summary>
        /// Returns -1 for an account flagged never-expire or disabled, or one without pwdLastSet; 0
        /// once the age reaches the maximum; otherwise the remaining whole days. NotifyUser sends
        /// only for results above 0 and deletes the record for the rest.
        /// </summary>
        internal static int GetDaysUntilPasswordExpiry(DirectoryEntry userEntry, TimeSpan maxPasswordAge)
        {
            int daysLeft = -1;

            if (userEntry != null)
            {
                if (userEntry.Properties.Contains("userAccountControl"))
                {
                    if (((int)userEntry.Properties["userAccountControl"].Value & DontExpirePasswordFlag) > 0)
                        return -1;
                    if (((int)userEntry.Properties["userAccountControl"].Value & AccountDisabledFlag) > 0)
                        return -1;
                }

                if (userEntry.Properties.Contains("pwdLastSet"))
                {
                    long passwordLastSet = PasswordNotifier.ToInt64FromLargeInteger(userEntry.Properties["pwdLastSet"][0]);
                    TimeSpan passwordAge = new TimeSpan(DateTime.Now.Ticks - DateTime.FromFileTime(passwordLastSet).Ticks);
                    // Both spans are cut to whole days first: with a 42-day maximum and a password
                    // set 30 days 18 hours ago, age.Days is 30 and 12 is returned. A zero
                    // pwdLastSet maps to the earliest file time, an age far beyond any maximum,
                    // and so gives 0.
                    daysLeft = passwordAge.Days < maxPasswordAge.Days ? maxPasswordAge.Days - passwordAge.Days : 0;
                }
            }

            return daysLeft;
        }

        /// <summary>
        /// Converts a directory large-integer value to a long: a string or long goes through
        /// Convert directly, and any other object is read through reflection for its HighPart and
        /// LowPart properties, as a COM large-integer wrapper exposes them.
        /// </summary>
        internal static long ToInt64FromLargeInteger(object largeInteger)
        {
            if (largeInteger is string || largeInteger is long)
                return Convert.ToInt64(largeInteger); // Mono's System.DirectoryServices gives the value as a string
            var type = largeInteger.GetType();
            var highPart = (int)type.InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            var lowPart = (int)type.InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            // LowPart is widened through uint so its sign bit does not spread over the high word:
            // HighPart 1 and LowPart -1 give 4294967296 | 4294967295 = 8589934591, whereas
            // widening -1 straight to long would set all 64 bits and give -1.
            return (long)highPart << 32 | (uint)lowPart;
        }

        /// <summary>
        /// Writes each special LDAP filter character as a backslash and two hex digits, so *, (, ),
        /// \ and NUL in an account name are matched literally instead of acting as filter syntax;
        /// "a*b" becomes "a\2ab". Work goes one input character at a time, so an escape already
        /// written is never escaped again. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Handles one login name: it skips excluded names and names without a domain part, finds
        /// the account in the directory and, while days remain before expiry, uses the stored
        /// notification record to decide whether a reminder is due, sends it and stores the next
        /// sending time. When no days remain, or the account has no mail address, the record is
        /// deleted. Any exception for this user is traced and swallowed so the caller's loop goes
        /// on.
        /// </summary>
        internal static void NotifyUser(string loginName, 
            DirectorySearcher searcher,
            string[] excludedUsers,
            TimeSpan maxPasswordAge,
            SPSite site,
            SPWeb web,
            int dailyNoticeDays,
            int sendingHour,
            int sendingMinute,
            int secondNoticeDays,
            int firstNoticeDays,
            string emailBody,
            bool useSharePointMail,
            string emailSubject,
            string[] copyEmails,
            string smtpServer,
            int smtpPort,
            string smtpLogin,
            string smtpPassword,
            string fromEmail,
            string fromName,
            int smtpSecureType,
           string dateFormat
            )
        {
            if (!string.IsNullOrEmpty(loginName)) // check for user name
            {
                if (excludedUsers != null)
                {
                    bool isExcluded = false;
                    foreach (string excludedUser in excludedUsers)
                    {
                        if (string.Compare(excludedUser, loginName, true) == 0)
                            isExcluded = true;
                    }

                    if (isExcluded)
                        return;
                }

                // Only names containing a backslash are looked up; any other name ends here with
                // no action and no change to its record.
                if (loginName.Contains("\\")) // check for domain account
                {
                    string accountName = PasswordNotifier.ExtractAccountName(loginName);
                    string pipeSegment = PasswordNotifier.ExtractPipeSegment(loginName);

                    if (searcher != null)
                    {
                        try
                        {
                            // Setting the filter on the shared searcher replaces whatever the
                            // previous user's lookup left on it.
                            searcher.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";
                            DirectoryEntry userEntry = null;
                            SearchResult searchResult = searcher.FindOne();
                            // A missing account is traced and ends processing for this name,
                            // leaving its record as it was.
                            if (searchResult != null)
                                userEntry = searchResult.GetDirectoryEntry();
                            else
                                TraceWriter.WriteDiagnosticTrace(string.Format("VPE user '{0}' is not found ", accountName));

                            if (userEntry != null)
                            {
                                int daysLeft = PasswordNotifier.GetDaysUntilPasswordExpiry(userEntry, maxPasswordAge);

                                // Value of an attribute the entry lacks is null, which takes the
                                // no-mail branch below.
                                string email = (string)userEntry.Properties["mail"].Value;
                                if (!string.IsNullOrEmpty(email)) // user has email
                                {
                                    bool isSent = false;
                                    string sendingError = string.Empty;
                                    Dictionary<string, object> noticeRecord = null;
                                    // A positive count means the password expires in the future
                                    // and the account is neither never-expiring nor disabled.
                                    if (daysLeft > 0) // check for password expiring days left
                                    {
                                        // The record is read through a new SPSite built from the
                                        // site ID inside RunWithElevatedPrivileges, because only
                                        // objects created inside the delegate run as the elevated
                                        // identity; the site passed in keeps the caller's context.
                                        SPSecurity.RunWithElevatedPrivileges(delegate()
                                        {
                                            using (SPSite elevatedSite = new SPSite(site.ID))
                                            {
                                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                {
                                                    noticeRecord = PassExpirationHelper.GetNotificationRecord(elevatedWeb, loginName);
                                                }
                                            }
                                        });

                                        // The greeting name falls back in order through cn,
                                        // displayName, then givenName followed by sn, and finally
                                        // the login name; each later step runs only while the name
                                        // still equals the login name.
                                        string displayName = loginName;
                                        if (userEntry.Properties["cn"] != null && !string.IsNullOrEmpty(userEntry.Properties["cn"].Value as string))
                                            displayName = userEntry.Properties["cn"].Value as string;
                                        if (displayName == loginName && userEntry.Properties["displayName"] != null && !string.IsNullOrEmpty(userEntry.Properties["displayName"].Value as string))
                                            displayName = userEntry.Properties["displayName"].Value as string;
                                        
                                        if (displayName == loginName)
                                        {
                                            if (userEntry.Properties["givenName"] != null && !string.IsNullOrEmpty(userEntry.Properties["givenName"].Value as string))
                                                displayName = userEntry.Properties["givenName"].Value as string;
                                            if (userEntry.Properties["sn"] != null && !string.IsNullOrEmpty(userEntry.Properties["sn"].Value as string))
                                                displayName = displayName + " " + userEntry.Properties["sn"].Value;
                                        }

                                        // Phases are checked daily, then second, then first, and
                                        // the first match sets nextSendingTime and its flag.
                                        // expiryDate is at midnight, so a phase begins at the
                                        // start of its day. Example: daysLeft 10 with first 14,
                                        // second 7 and daily 3: now is not past expiry-3 or
                                        // expiry-7 but is past expiry-14, so isFirstPeriod is set
                                        // and nextSendingTime is expiry-14 at the sending time,
                                        // four days ago and therefore already due.
                                        DateTime now = DateTime.Now;
                                        DateTime nextSendingTime = DateTime.MinValue;

                                        DateTime expiryDate = now.Date.AddDays(daysLeft);
                                        bool isDailyPeriod = false;
                                        bool isSecondPeriod = false;
                                        bool isFirstPeriod = false;
                                        // A dailyNoticeDays of 0 or less switches the daily phase
                                        // off.
                                        if (dailyNoticeDays > 0 && now >= expiryDate.AddDays(-dailyNoticeDays))
                                        {
                                            nextSendingTime = now.Date.AddHours(sendingHour).AddMinutes(sendingMinute);
                                            isDailyPeriod = true;
                                        }
                                        if (nextSendingTime == DateTime.MinValue && secondNoticeDays > 0 && now >= expiryDate.AddDays(-secondNoticeDays))
                                        {
                                            nextSendingTime = expiryDate.Date.AddDays(-secondNoticeDays).AddHours(sendingHour).AddMinutes(sendingMinute);
                                            isSecondPeriod = true;
                                        }
                                        // This check has no positive-value guard, but a
                                        // firstNoticeDays of 0 or -1 puts the threshold at or
                                        // after midnight of the expiry day, which now never
                                        // reaches while daysLeft is positive, so the phase stays
                                        // off.
                                        if (nextSendingTime == DateTime.MinValue && now >= expiryDate.AddDays(-firstNoticeDays))
                                        {
                                            nextSendingTime = expiryDate.Date.AddDays(-firstNoticeDays).AddHours(sendingHour).AddMinutes(sendingMinute);
                                            isFirstPeriod = true;
                                        }

                                        // With a record present, its stored next time decides
                                        // whether to send; the branches below then store the
                                        // outcome.
                                        if (noticeRecord != null) // check if a notification record exists
                                        {
                                            if (noticeRecord.ContainsKey("VNextSendingTime"))
                                            {
                                                if (noticeRecord["VNextSendingTime"] != null)
                                                {
                                                    // A next time on a later day ends processing with
                                                    // the record untouched. Every time computed after a
                                                    // successful send falls on a later day than today,
                                                    // so a user met again in another web during the same
                                                    // run stops here.
                                                    if (((DateTime)noticeRecord["VNextSendingTime"]).Date > DateTime.Now.Date)
                                                        return;

                                                    // Sending happens only when the stored time has
                                                    // passed and the record has no VSendingResult or
                                                    // holds "Failed"; any other stored result blocks the
                                                    // send.
                                                    if ((DateTime)noticeRecord["VNextSendingTime"] <= DateTime.Now)
                                                    {
                                                        if (!noticeRecord.ContainsKey("VSendingResult") ||
                                                            (noticeRecord.ContainsKey("VSendingResult") && (string)noticeRecord["VSendingResult"] == "Failed"))
                                                        {
                                                            // emailBody is this call's own parameter, so filling
                                                            // in the tokens here leaves the template that the
                                                            // caller passes for other users unchanged.
                                                            emailBody = EmailSender.ReplaceTemplateTokens(emailBody, pipeSegment, displayName, email, expiryDate, daysLeft, now, dateFormat);
                                                            // SMTP is used only when server, a positive port,
                                                            // login, password and from address are all set;
                                                            // otherwise nothing is sent and isSent stays false,
                                                            // which stores a failure below.
                                                            if (useSharePointMail)
                                                                isSent = EmailSender.SendEmail(web, email, emailSubject, emailBody, copyEmails, out sendingError);
                                                            else if (!string.IsNullOrEmpty(smtpServer) && smtpPort > 0 && !string.IsNullOrEmpty(smtpLogin) && !string.IsNullOrEmpty(smtpPassword) && !string.IsNullOrEmpty(fromEmail))
                                                                isSent = EmailSender.SendSmtpEmail(email, emailSubject, emailBody, copyEmails, smtpServer, smtpPort, smtpLogin, smtpPassword, smtpSecureType, fromName, fromEmail, out sendingError);
                                                        }
                                                    }
                                                }

                                                // After a send, the schedule moves one phase on:
                                                // daily goes to tomorrow at the sending time, second
                                                // goes to the start of the daily phase, and first
                                                // goes to the start of the second phase, or of the
                                                // daily phase when the second is off. With expiry in
                                                // 10 days, second 7 and daily 3, a first-phase send
                                                // schedules expiry-7 and a second-phase send
                                                // schedules expiry-3.
                                                if (isSent)
                                                {
                                                    nextSendingTime = DateTime.MinValue;
                                                    if (isDailyPeriod)
                                                    {
                                                        // The new time is tomorrow's date plus the preferred
                                                        // hour and minute, not now plus a day, so daily
                                                        // reminders stay at the preferred time.
                                                        nextSendingTime = now.AddDays(1).Date.AddHours(sendingHour).AddMinutes(sendingMinute);
                                                    }
                                                    if (nextSendingTime == DateTime.MinValue)
                                                    {
                                                        // This needs dailyNoticeDays above 0; without a
                                                        // daily phase, a second-phase send drops to the
                                                        // expiry-day fallback below.
                                                        if (isSecondPeriod && dailyNoticeDays > 0)
                                                            nextSendingTime = expiryDate.Date.AddDays(-dailyNoticeDays).AddHours(sendingHour).AddMinutes(sendingMinute);
                                                    }
                                                    if (nextSendingTime == DateTime.MinValue)
                                                    {
                                                        if (isFirstPeriod)
                                                        {
                                                            if (secondNoticeDays > 0)
                                                                nextSendingTime = expiryDate.Date.AddDays(-secondNoticeDays).AddHours(sendingHour).AddMinutes(sendingMinute);
                                                            if (dailyNoticeDays > 0 && nextSendingTime == DateTime.MinValue)
                                                                nextSendingTime = expiryDate.Date.AddDays(-dailyNoticeDays).AddHours(sendingHour).AddMinutes(sendingMinute);
                                                        }
                                                    }

                                                    // With no later phase to move to, the record is
                                                    // kept until the expiry date, when it is removed
                                                    // once no days remain.
                                                    if (nextSendingTime == DateTime.MinValue)
                                                        nextSendingTime = expiryDate.Date.AddHours(sendingHour).AddMinutes(sendingMinute);
                                                    if (nextSendingTime != DateTime.MinValue)
                                                    {
                                                        // The saved dictionary holds only Title,
                                                        // VLastSendingTime and VNextSendingTime; no
                                                        // VSendingResult is written on success.
                                                        noticeRecord = new Dictionary<string, object>();
                                                        noticeRecord.Add("Title", loginName);
                                                        noticeRecord.Add("VLastSendingTime", now);
                                                        noticeRecord.Add("VNextSendingTime", nextSendingTime);
                                                        SPSecurity.RunWithElevatedPrivileges(delegate()
                                                        {
                                                            using (SPSite elevatedSite = new SPSite(site.ID))
                                                            {
                                                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                                {
                                                                    PassExpirationHelper.SaveNotificationRecord(elevatedWeb, loginName, noticeRecord);
                                                                }
                                                            }
                                                        });
                                                    }
                                                    else
                                                    {
                                                        SPSecurity.RunWithElevatedPrivileges(delegate()
                                                        {
                                                            using (SPSite elevatedSite = new SPSite(site.ID))
                                                            {
                                                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                                {
                                                                    PassExpirationHelper.DeleteNotificationRecord(elevatedWeb, loginName);
                                                                }
                                                            }
                                                        });
                                                    }
                                                }
                                                else
                                                {
                                                    // Every path here without a send saves a record
                                                    // marked Failed with the attempt time and any error
                                                    // text. That covers a stored time later today that
                                                    // has not yet come, a null stored time, a stored
                                                    // result other than Failed, incomplete SMTP
                                                    // settings, and a send that failed.
                                                    noticeRecord = new Dictionary<string, object>();
                                                    noticeRecord.Add("Title", loginName);
                                                    noticeRecord.Add("VSendingResult", "Failed");
                                                    if (!string.IsNullOrEmpty(sendingError))
                                                        noticeRecord.Add("VSendingException", sendingError);
                                                    noticeRecord.Add("VLastSendingTime", now);
                                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                                    {
                                                        using (SPSite elevatedSite = new SPSite(site.ID))
                                                        {
                                                            using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                            {
                                                                PassExpirationHelper.SaveNotificationRecord(elevatedWeb, loginName, noticeRecord);
                                                            }
                                                        }
                                                    });
                                                }
                                            }
                                            else
                                            {
                                                // A record lacking the VNextSendingTime key gets the
                                                // computed time added to the record as read and is
                                                // saved back; when no phase applies, nothing is
                                                // written.
                                                if (nextSendingTime != DateTime.MinValue && noticeRecord != null)
                                                {
                                                    noticeRecord.Add("VNextSendingTime", nextSendingTime);
                                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                                    {
                                                        using (SPSite elevatedSite = new SPSite(site.ID))
                                                        {
                                                            using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                            {
                                                                PassExpirationHelper.SaveNotificationRecord(elevatedWeb, loginName, noticeRecord);
                                                            }
                                                        }
                                                    });
                                                }
                                            }
                                        }
                                        else // insert next sending time
                                        {
                                            // No record yet: when a phase applies, a record
                                            // holding only the computed next time is saved. The
                                            // reminder therefore goes out on a later run once that
                                            // time has passed, not on the run that first finds the
                                            // account inside a phase.
                                            if (nextSendingTime != DateTime.MinValue)
                                            {
                                                noticeRecord = new Dictionary<string, object>();
                                                noticeRecord.Add("Title", loginName);
                                                noticeRecord.Add("VNextSendingTime", nextSendingTime);
                                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                    {
                                                        using (SPSite elevatedSite = new SPSite(site.ID))
                                                        {
                                                            using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                            {
                                                                PassExpirationHelper.SaveNotificationRecord(elevatedWeb, loginName, noticeRecord);
                                                            }
                                                        }
                                                    });
                                            }
                                        }
                                    }
                                    else // remove item
                                    {
                                        // No days left (expired, never expiring, disabled or no
                                        // pwdLastSet), so the record is deleted; when days remain
                                        // again, the no-record path above schedules from scratch.
                                        SPSecurity.RunWithElevatedPrivileges(delegate()
                                        {
                                            using (SPSite elevatedSite = new SPSite(site.ID))
                                            {
                                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                {
                                                    PassExpirationHelper.DeleteNotificationRecord(elevatedWeb, loginName);
                                                }
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // The account cannot be reached without a mail address, so its
                                    // record is removed as well.
                                    TraceWriter.WriteDiagnosticTrace(string.Format("VPE user '{0}' mail is not provided in AD ", accountName));

                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                        {
                                            using (SPSite elevatedSite = new SPSite(site.ID))
                                            {
                                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                                                {
                                                    PassExpirationHelper.DeleteNotificationRecord(elevatedWeb, loginName);
                                                }
                                            }
                                        });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching here keeps one account's directory or SharePoint error from
                            // stopping the loop over the remaining users and webs.
                            TraceWriter.WriteDiagnosticTrace(ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole pass for one site collection: it reads settings once, prepares the
        /// searcher and maximum password age, then visits every user of every web. A site with no
        /// stored settings is skipped. A user present in several webs is handed to NotifyUser once
        /// per web.
        /// </summary>
        internal static void ProcessSiteNotifications(SPSite site)
        {
            if (site != null)
            {
                Dictionary<string, object> settings = PassExpirationHelper.LoadSettings(site.ID);

                if (settings != null)
                {
                    // ldap
                    string ldapServer = null;
                    string  ldapLogin = null;
                    string ldapPassword = null;

                    // email template
                    string emailSubject = string.Empty;
                    string emailBody = string.Empty;
                    string copyEmailsValue = string.Empty;
                    string[] copyEmails = null;

                    // smtp server
                    bool useSharePointMail = true;
                    string smtpServer = string.Empty;
                    int smtpPort = -1;
                    string smtpLogin = string.Empty;
                    string smtpPassword = string.Empty;
                    int smtpSecureType = 0;
                    string fromName = string.Empty;
                    string fromEmail = string.Empty;

                    // noitcation dates
                    string[] sendingTimeParts;
                    int sendingHour = 0;
                    int sendingMinute = 0;

                    string dateFormat = null;
                    

                    // The mail type and notice days are unboxed as double before conversion, so
                    // they must be stored as boxed doubles or the cast throws; the SMTP port and
                    // secure type go through Convert and accept any convertible value. A type of 0
                    // selects SharePoint mail, and any other value selects SMTP.
                    if (settings.ContainsKey("VSMTPType"))
                        useSharePointMail = Convert.ToInt32((double)settings["VSMTPType"]) == 0;
                    // ldap
                    if (settings.ContainsKey("VDServer"))
                        ldapServer = (string)settings["VDServer"];
                    if (settings.ContainsKey("VDLogin"))
                        ldapLogin = (string)settings["VDLogin"];
                    if (settings.ContainsKey("VDPass"))
                        ldapPassword = (string)settings["VDPass"];

                    // notification dates
                    int firstNoticeDays = -1;
                    // A missing phase setting keeps -1, which turns that phase off in NotifyUser.
                    int secondNoticeDays = -1;
                    int dailyNoticeDays = -1;
                    if (settings.ContainsKey("VFirstNoticationDays"))
                        firstNoticeDays = Convert.ToInt32((double)settings["VFirstNoticationDays"]);
                    if (settings.ContainsKey("VSecondNoticationDays"))
                        secondNoticeDays = Convert.ToInt32((double)settings["VSecondNoticationDays"]);
                    if (settings.ContainsKey("VDailyNoticationDays"))
                        dailyNoticeDays = Convert.ToInt32((double)settings["VDailyNoticationDays"]);

                    // email template
                    if (settings.ContainsKey("VEmailSubject"))
                        emailSubject = (string)settings["VEmailSubject"]; 
                    if (settings.ContainsKey("VEmailBody"))
                        emailBody = (string)settings["VEmailBody"];
                    if (settings.ContainsKey("VCopyEmails"))
                        copyEmailsValue = (string)settings["VCopyEmails"];

                    // smtp server
                    if (settings.ContainsKey("VSMTPServer"))
                        smtpServer = (string)settings["VSMTPServer"];
                    if (settings.ContainsKey("VSMTPPort"))
                        smtpPort = Convert.ToInt32(settings["VSMTPPort"]);
                    if (settings.ContainsKey("VSMTPLogin"))
                        smtpLogin = (string)settings["VSMTPLogin"];
                    if (settings.ContainsKey("VSMTPPass"))
                        smtpPassword = (string)settings["VSMTPPass"];
                    if (settings.ContainsKey("VSMTPSCType"))
                        smtpSecureType = Convert.ToInt32(settings["VSMTPSCType"]);
                    if (settings.ContainsKey("VSMTPFromName"))
                        fromName = (string)settings["VSMTPFromName"];
                    if (settings.ContainsKey("VSMTPFromEmail"))
                        fromEmail = (string)settings["VSMTPFromEmail"];

                    // exlude users
                    string[] excludedUsers;
                    // Excluded logins are separated by semicolons, so "DOMAIN\a;DOMAIN\b" gives
                    // two entries; empty entries from doubled or trailing semicolons are dropped.
                    if (settings.ContainsKey("VExcludeUsersGroups") && settings["VExcludeUsersGroups"] != null)
                        excludedUsers = settings["VExcludeUsersGroups"].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    else
                        excludedUsers = null;

                    // preffered time
                    if (settings.ContainsKey("VPreferableSendingTime") && !string.IsNullOrEmpty((string)settings["VPreferableSendingTime"]))
                    {
                        // The preferred time is hours and minutes split on a colon, so "08:30"
                        // gives hour 8 and minute 30; a value with fewer than two parts leaves
                        // 0:00. Both numbers are later added to a midnight date, so an hour past
                        // 23 or a minute past 59 rolls into the next day or hour.
                        sendingTimeParts = settings["VPreferableSendingTime"].ToString().Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (sendingTimeParts != null && sendingTimeParts.Length > 1)
                        {
                            sendingHour = int.Parse(sendingTimeParts[0]);
                            sendingMinute = int.Parse(sendingTimeParts[1]);
                        }
                    }

                    if (settings.ContainsKey("VMessageDateFormat"))
                        dateFormat = (string)settings["VMessageDateFormat"];

                    // Copy addresses may be separated by semicolons or commas, with empty entries
                    // dropped.
                    if (!string.IsNullOrEmpty(copyEmailsValue))
                        copyEmails = copyEmailsValue.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    DirectorySearcher searcher = null;
                    // The searcher is built only when server, login and password are all set;
                    // otherwise it stays null, GetMaxPasswordAge returns one negative tick and
                    // NotifyUser skips every lookup.
                    if (!string.IsNullOrEmpty(ldapServer) && !string.IsNullOrEmpty(ldapLogin) && !string.IsNullOrEmpty(ldapPassword))
                    {
                        searcher = CreateDirectorySearcher(ldapServer, ldapLogin, ldapPassword);
                    }

                    TimeSpan maxPasswordAge = PasswordNotifier.GetMaxPasswordAge(searcher);

                    SPWebCollection webs = site.AllWebs;

                    if (webs != null && webs.Count > 0)
                    {
                        for (int i = 0; webs.Count > i; i++)
                        {
                            // Webs taken from AllWebs by index are new objects that the caller has
                            // to dispose, hence the using block on each iteration.
                            using (SPWeb web = webs[i])
                            {
                                foreach (SPUser user in web.AllUsers)
                                {
                                    // Individual users go straight to NotifyUser; a domain group
                                    // is first flattened to member logins, and each member is
                                    // processed with the same settings.
                                    if (!user.IsDomainGroup)
                                        PasswordNotifier.NotifyUser(user.LoginName,
                                            searcher, excludedUsers, maxPasswordAge, site, web,
                                            dailyNoticeDays, sendingHour, sendingMinute, secondNoticeDays, firstNoticeDays, // noitcation dates
                                            emailBody, // email template
                                            useSharePointMail, emailSubject, copyEmails, // email template
                                            smtpServer, smtpPort, smtpLogin, smtpPassword, fromEmail, fromName, smtpSecureType, // smtp server
                                            dateFormat // message date format
                                            );
                                    else
                                    {
                                        // A new list for each group means duplicates are removed
                                        // only within one group's expansion, so a user reached
                                        // through two groups in a web is processed twice.
                                        List<string> groupMembers = new List<string>();
                                        PasswordNotifier.CollectGroupMembers(user.LoginName, web, groupMembers);
                                        if (groupMembers != null && groupMembers.Any())
                                        {
                                            foreach (string member in groupMembers)
                                            {
                                                PasswordNotifier.NotifyUser(member,
                                                    searcher, excludedUsers, maxPasswordAge, site, web,
                                                    dailyNoticeDays, sendingHour, sendingMinute, secondNoticeDays, firstNoticeDays, // noitcation dates
                                                    emailBody, // email template
                                                    useSharePointMail, emailSubject, copyEmails, // email template
                                                    smtpServer, smtpPort, smtpLogin, smtpPassword, fromEmail, fromName, smtpSecureType, // smtp server
                                                    dateFormat // message date format
                                                    );
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the login names of users in the group to members and recurses into nested security
        /// and SharePoint groups with the same list, so a user reached through several nested
        /// groups is added once; other principal types are ignored. An exception, including one
        /// from a nested group, is traced and ends only that group's expansion, keeping the names
        /// gathered so far.
        /// </summary>
        internal static void CollectGroupMembers(string groupName, SPWeb web, List<string> members)
        {
            if (members != null && !string.IsNullOrEmpty(groupName))
            {
                bool reachedMaxCount = false;

                try
                {
                    // A limit of int.MaxValue - 1 asks for every principal in the group.
                    SPPrincipalInfo[] principals = SPUtility.GetPrincipalsInGroup(web, groupName, int.MaxValue - 1, out reachedMaxCount);
                    if (principals != null)
                    {
                        foreach (SPPrincipalInfo principal in principals)
                        {
                            if (principal.PrincipalType == SPPrincipalType.User)
                            {
                                if (!members.Contains(principal.LoginName))
                                    members.Add(principal.LoginName);
                            }
                            else if (principal.PrincipalType == SPPrincipalType.SecurityGroup ||
                                principal.PrincipalType == SPPrincipalType.SharePointGroup)
                            {
                                PasswordNotifier.CollectGroupMembers(principal.LoginName, web, members);
                            }
                        }
                    }
                }
                catch (Exception ex) 
                {
                    TraceWriter.WriteDiagnosticTrace("VPE resolving users for group: '" + groupName + "'; ex: " + ex.ToString());
                }
            }
        }
        #endregion
    }
}
