/*
 * Sends notification mail either through SharePoint's own outgoing mail for a web or through a
 * given SMTP server, and fills message templates with per-user values. Both send methods mail the
 * main recipient first and then send a separate copy with the same subject and body to each
 * address in copyTo. They never throw: failures come back as false, with the exception text in
 * err. ReplaceTemplateTokens is independent of sending and turns the placeholder constants below
 * into user-specific text.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;

namespace Prirador.SharePoint.PasswordExpiration
{
    internal static class EmailSender
    {
        #region Message Tags
        /// <summary>
        /// Placeholders are matched literally and case-sensitively by string.Replace, braces
        /// included.
        /// </summary>
        internal const string UserNameToken = "{UserName}";
        internal const string UserDisplayNameToken = "{UserDisplayName}";
        internal const string ExpirationDateToken = "{ExpirationDate}";
        internal const string DaysLeftToken = "{DaysLeft}";
        internal const string TodayToken = "{Today}";
        internal const string UserEmailToken = "{UserEmail}";
        #endregion

        /// <summary>
        /// The result reflects only the first message to 'to'; the return values of the copies are
        /// ignored. An exception from any send reaches the catch and makes the result false, but
        /// copies sent before it have already gone out.
        /// </summary>
        internal static bool SendEmail(SPWeb web, string to, string subject, string body, string[] copyTo, out string err)
        {
            err = string.Empty;
            bool isSent = true;
            try
            {
                // The two false arguments leave the body as given: no HTML wrapper is added and
                // nothing is HTML-encoded.
                isSent = SPUtility.SendEmail(web, false, false, to, subject, body);
                if (copyTo != null && copyTo.Length > 0)
                {
                    foreach (string email in copyTo)
                    {
                        SPUtility.SendEmail(web, false, false, email, subject, body);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceWriter.WriteDiagnosticTrace(ex.ToString());
                err = ex.ToString();
                isSent = false;
            }
            return isSent;
        }

        /// <summary>
        /// securitytype 0 sends without encryption and 1 enables SSL on the connection. 2 also
        /// enables SSL and forces the process-wide protocol to TLS for the length of the call. The
        /// body is always sent as UTF-8 HTML.
        /// </summary>
        internal static bool SendSmtpEmail(string to, string subject, string body, string[] copyTo, string serverName, int port, string login, string password, int securitytype, string fromName, string fromEmail, out string err)
        {
            err = string.Empty;
            bool isSent = true;
            // ServicePointManager.SecurityProtocol is static and shared by the whole process, so
            // the current value is saved here to be put back afterwards; other connections opened
            // in the meantime see the changed value.
            SecurityProtocolType protocol = ServicePointManager.SecurityProtocol;
            try
            {
                SmtpClient smtpClient = new SmtpClient(serverName, port);
                if (securitytype == 1 || securitytype == 2)
                {
                    smtpClient.EnableSsl = true;
                }
                smtpClient.UseDefaultCredentials = false;
                if (securitytype == 2)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                }
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.Credentials = new NetworkCredential(login, password);
                // A malformed 'to' or fromEmail address throws here, before anything is sent, and
                // the method returns false.
                MailAddress mailTo = new MailAddress(to);
                MailAddress mailFrom = new MailAddress(fromEmail, fromName, Encoding.UTF8);
                MailMessage message = new MailMessage(mailFrom, mailTo);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = true;
                message.SubjectEncoding = message.BodyEncoding = Encoding.UTF8;
                smtpClient.Send(message);
                if (copyTo != null && copyTo.Length > 0)
                {
                    foreach (string email in copyTo)
                    {
                        // Each copy has its own try, so a bad address or a failed send skips just
                        // that copy; such failures are not logged and do not change the result.
                        try
                        {
                            mailTo = new MailAddress(email);
                            message = new MailMessage(mailFrom, mailTo);
                            message.Subject = subject;
                            message.Body = body;
                            message.IsBodyHtml = true;
                            message.SubjectEncoding = message.BodyEncoding = Encoding.UTF8;
                            smtpClient.Send(message);
                        }
                        catch { }
                    }
                }
                if (securitytype == 2)
                {
                    ServicePointManager.SecurityProtocol = protocol;
                }
            }
            catch (Exception ex)
            {
                TraceWriter.WriteDiagnosticTrace(ex.ToString());
                err = ex.ToString();
                isSent = false;

            }
            finally
            {
                // This runs on every path, so the saved protocol is restored even when a send
                // throws.
                if (securitytype == 2)
                {
                    ServicePointManager.SecurityProtocol = protocol;
                }
            }
            return isSent;
        }

        /// <summary>
        /// Returns an empty string for a null or empty template. A token whose value is missing
        /// stays in the text verbatim: an empty name or address, a date equal to DateTime.MinValue,
        /// or daysleft of 0 or less all skip their Replace. For example, daysleft 5 turns
        /// "{DaysLeft} days" into "5 days", while daysleft 0 leaves "{DaysLeft} days" unchanged.
        /// </summary>
        internal static string ReplaceTemplateTokens(string message, string login, string userdisplayname, string useremail, DateTime expiredate, int daysleft, DateTime today, string dateformat)
        {
            string res = string.Empty;
            if (!string.IsNullOrEmpty(message))
            {
                res = message;
                if (!string.IsNullOrEmpty(login))
                {
                    res = res.Replace(EmailSender.UserNameToken, login);
                }
                if (!string.IsNullOrEmpty(userdisplayname))
                {
                    res = res.Replace(EmailSender.UserDisplayNameToken, userdisplayname);
                }
                if (!string.IsNullOrEmpty(useremail))
                {
                    res = res.Replace(EmailSender.UserEmailToken, useremail);
                }
                if (expiredate != DateTime.MinValue)
                {
                    if (!string.IsNullOrEmpty(dateformat))
                    {
                        // An invalid custom format string makes ToString throw FormatException,
                        // and the catch falls back to the culture's short date form. Both dates
                        // use the same dateformat.
                        try
                        {
                            res = res.Replace(EmailSender.ExpirationDateToken, expiredate.ToString(dateformat));
                        }
                        catch
                        {
                            res = res.Replace(EmailSender.ExpirationDateToken, expiredate.ToShortDateString());
                        }
                    }
                    else
                    {
                        res = res.Replace(EmailSender.ExpirationDateToken, expiredate.ToShortDateString());
                    }
                }
                if (daysleft > 0)
                {
                    res = res.Replace(EmailSender.DaysLeftToken, daysleft.ToString());
                }
                if (today != DateTime.MinValue)
                {
                    if (!string.IsNullOrEmpty(dateformat))
                    {
                        try
                        {
                            res = res.Replace(EmailSender.TodayToken, today.ToString(dateformat));
                        }
                        catch
                        {
                            res = res.Replace(EmailSender.TodayToken, today.ToShortDateString());
                        }
                    }
                    else
                    {
                        res = res.Replace(EmailSender.TodayToken, today.ToShortDateString());
                    }
                }
            }
            return res;
        }
    }
}
