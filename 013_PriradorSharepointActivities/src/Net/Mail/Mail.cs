// Written from their callers (the SendEmailWith* steps, ReceiveEmail, UploadAttachments, the SendFaxWith* steps):
// the message the mail steps fill, the SMTP sender set from the web application's outgoing mail server, the
// address resolution of step fields (addresses, logins, SharePoint groups), the Content-Disposition parsing
// for downloaded attachments, and a POP3 client. Sending goes through System.Net.Mail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities.Net.Mail
{
    internal class EmailMessage2
    {
        public MailAddress From { get; set; }
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public MailAddressCollection Cc { get; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; } = new MailAddressCollection();
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public MailAttachmentCollection Attachments { get; } = new MailAttachmentCollection();
        /// <summary>Why the message was not sent; null once it is.</summary>
        public string Error { get; set; }
    }

    internal static class SmtpSettingsProvider
    {
        /// <summary>The web application's outgoing mail server and port.</summary>
        internal static SmtpSender GetSmtpInfo(WorkflowContext context, BaseSharepointActivity activity)
        {
            var app = context.Site.WebApplication;
            // Without an outgoing mail server on the web application there is no host to send
            // through, so this throws instead of returning a sender.
            if (app.OutboundMailServiceInstance == null) throw new InvalidOperationException("The outgoing e-mail server is not configured.");
            return new SmtpSender { Host = app.OutboundMailServiceInstance.Server.Address, Port = app.OutboundMailPort };
        }
    }

    internal class SmtpSender
    {
        public string Host { get; set; }
        public int Port { get; set; }

        /// <summary>Sends each message; a failure is recorded on the message (Error), not thrown.</summary>
        public void Send(EmailMessage2[] messages)
        {
            // One SmtpClient is shared by every message in the batch and is disposed after the
            // last one.
            using (var client = new System.Net.Mail.SmtpClient(Host, Port))
                foreach (var message in messages)
                {
                    // Each message has its own try, so one bad address or failed send does not
                    // stop the rest.
                    try
                    {
                        // Disposing the MailMessage also disposes its attachments and their
                        // MemoryStreams.
                        using (var mail = new System.Net.Mail.MailMessage { From = Convert(message.From), Subject = message.Subject, Body = message.Body, IsBodyHtml = message.IsHtml })
                        {
                            foreach (var to in message.To) mail.To.Add(Convert(to));
                            foreach (var cc in message.Cc) mail.CC.Add(Convert(cc));
                            foreach (var bcc in message.Bcc) mail.Bcc.Add(Convert(bcc));
                            foreach (var attachment in message.Attachments)
                                mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment.GetContent()), attachment.FileName, attachment.ContentType));
                            client.Send(mail);
                        }
                        // Reset on success, so Error reflects only this attempt.
                        message.Error = null;
                    }
                    catch (Exception ex)
                    {
                        message.Error = ex.Message;
                    }
                }
        }

        private static System.Net.Mail.MailAddress Convert(MailAddress address)
        {
            // The display name is passed only when present.
            return string.IsNullOrEmpty(address.DisplayName) ? new System.Net.Mail.MailAddress(address.Address) : new System.Net.Mail.MailAddress(address.Address, address.DisplayName);
        }
    }

    internal static class AddressResolver
    {
        /// <summary>The sender from a step field: an address, a login (the user's e-mail), or empty for the web application's sender address.</summary>
        internal static MailAddress GetSender(WorkflowContext context, string value)
        {
            // An empty field falls back to the web application's configured sender address.
            if (string.IsNullOrEmpty(value))
                value = context.Site.WebApplication.OutboundMailSenderAddress;
            // Only the first resolved address is used, e.g. the first member with an e-mail when
            // the field names a group.
            return Resolve(context.Web, value).FirstOrDefault();
        }

        /// <summary>Adds the recipients of a step field: each entry may hold addresses, logins or SharePoint groups, separated by ';' or ','.</summary>
        internal static void AddAddresses(WorkflowContext context, ArrayList values, MailAddressCollection addresses)
        {
            // Null entries are skipped, and every resolved address is added, so one group entry
            // can add many recipients.
            foreach (var value in values.Cast<object>().Where(v => v != null))
                foreach (var address in Resolve(context.Web, value.ToString()))
                    addresses.Add(address);
        }

        internal static string Concat(MailAddressCollection addresses)
        {
            // Joins the addresses only, without display names, separated by ", ".
            return string.Join(", ", addresses.Select(a => a.Address));
        }

        private static IEnumerable<MailAddress> Resolve(SPWeb web, string value)
        {
            // The method is lazy, so group and user lookups run only as the caller enumerates.
            if (string.IsNullOrEmpty(value)) yield break;
            foreach (var entry in value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                // Anything containing @ is taken as an address without lookup. Otherwise a site
                // group of that name, compared case-insensitively, is tried before a site user
                // with that login.
                if (entry.Contains("@")) { yield return MailAddress.Parse(entry); continue; }
                var group = web.SiteGroups.FirstOrDefault(g => string.Equals(g.Name, entry, StringComparison.OrdinalIgnoreCase));
                var users = group != null ? group.Users : new List<SPUser> { web.SiteUsers[entry] };
                // Users without an e-mail are skipped, so a group adds only the members who have
                // one.
                foreach (var user in users.Where(u => u != null && !string.IsNullOrEmpty(u.Email)))
                    yield return new MailAddress(user.Email, user.Name);
            }
        }
    }

    internal static class ContentDispositionParser
    {
        /// <summary>"attachment; filename=\"a b.pdf\"" gives "attachment" and {filename: "a b.pdf"} (keys in lower case).</summary>
        internal static void ParseHeaderAttributes(string header, out string value, out Hashtable parameters)
        {
            // Parameter names are matched case-insensitively and stored in lower case; a repeated
            // name keeps its last value.
            parameters = new Hashtable(StringComparer.OrdinalIgnoreCase);
            var parts = header.Split(';');
            value = parts[0].Trim();
            foreach (var part in parts.Skip(1))
            {
                var equals = part.IndexOf('=');
                // A parameter without '=' is ignored.
                if (equals < 0) continue;
                // Whitespace is trimmed before the surrounding double quotes are removed.
                parameters[part.Substring(0, equals).Trim().ToLowerInvariant()] = part.Substring(equals + 1).Trim().Trim('"');
            }
        }
    }

    internal static class FileNameHelper
    {
        /// <summary>A file name as sent in a header: RFC 2047 encoded words and %-escapes decoded, path parts dropped.</summary>
        internal static string DecodeString(string fileName)
        {
            // Names starting with =? are decoded as encoded words through an attachment's Name,
            // and others are %-unescaped. For example, a%20b.pdf becomes a b.pdf, and dir%2Fx.pdf
            // ends as x.pdf.
            var decoded = fileName.StartsWith("=?") ? System.Net.Mail.Attachment.CreateAttachmentFromString("", fileName).Name : Uri.UnescapeDataString(fileName);
            return Path.GetFileName(decoded);
        }
    }

    internal class MailboxStatus
    {
        public int MessageCount { get; set; }
        public long Size { get; set; }
    }

    internal class MessageListEntry
    {
        public int MessageNumber { get; set; }
        public string UniqueId { get; set; }
    }

    internal class MessageList : List<MessageListEntry> { }

    /// <summary>A received message: its sender, recipients (as the To header), subject, body, and its text/plain part if it has one.</summary>
    internal class EmailMessage
    {
        public MailAddress From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string TextBody { get; set; }

        internal static EmailMessage Parse(string raw)
        {
            // The headers end at the first blank line; without one, the whole text is headers and
            // the body is empty.
            var split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var headers = Headers(split < 0 ? raw : raw.Substring(0, split));
            var body = split < 0 ? "" : raw.Substring(split + 4);
            // Body keeps the full raw body, MIME parts included.
            var message = new EmailMessage { From = MailAddress.Parse(Header(headers, "From") ?? ""), To = Header(headers, "To"), Subject = Header(headers, "Subject"), Body = body };
            // A missing Content-Type is treated as text/plain.
            var type = Header(headers, "Content-Type") ?? "text/plain";
            // For example, multipart/alternative; boundary="b1" yields b1 once the 9 characters of
            // boundary= and the quotes are dropped.
            var boundary = type.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
            if (boundary != null)
                foreach (var part in body.Split(new[] { "--" + boundary.Substring(9).Trim('"') }, StringSplitOptions.None))
                {
                    // The body is cut at each --boundary, and the first part whose own headers say
                    // text/plain becomes TextBody, trailing whitespace trimmed. A part with no
                    // blank line in it is passed over.
                    var partSplit = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (partSplit >= 0 && (Header(Headers(part.Substring(0, partSplit)), "Content-Type") ?? "").StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                        return Set(message, part.Substring(partSplit + 4).TrimEnd());
                }
            else if (type.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                message.TextBody = body.TrimEnd();
            // A multipart message without a text/plain part, or any non-text type, leaves TextBody
            // unset.
            return message;
        }

        private static EmailMessage Set(EmailMessage message, string text) { message.TextBody = text; return message; }

        private static List<KeyValuePair<string, string>> Headers(string block)
        {
            var headers = new List<KeyValuePair<string, string>>();
            // A line starting with a space or tab continues the previous header, joined with one
            // space. Other lines without a colon are dropped, and a header's name is everything
            // before its first colon.
            foreach (var line in block.Split(new[] { "\r\n" }, StringSplitOptions.None))
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                    headers[headers.Count - 1] = new KeyValuePair<string, string>(headers[headers.Count - 1].Key, headers[headers.Count - 1].Value + " " + line.Trim());
                else if (line.Contains(":"))
                    headers.Add(new KeyValuePair<string, string>(line.Substring(0, line.IndexOf(':')), line.Substring(line.IndexOf(':') + 1).Trim()));
            return headers;
        }

        private static string Header(List<KeyValuePair<string, string>> headers, string name)
        {
            // Returns the first header with that name, ignoring case, or null when none exists.
            return headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
        }
    }

    /// <summary>A POP3 client (RFC 1939): plain, SSL (pop3s) or STARTTLS (STLS).</summary>
    internal class Pop3Client
    {
        private TcpClient client;
        private Stream stream;
        private StreamReader reader;

        /// <summary>
        /// Implicit TLS: the handshake happens before the greeting, which is then read over the
        /// encrypted stream.
        /// </summary>
        public void Connect(string host, int port) { Open(host, port); Secure(host); ReadResponse(); }

        /// <summary>
        /// The greeting is read in clear; StartTLS can upgrade the connection afterwards.
        /// </summary>
        public void Connect_PlainText(string host, int port) { Open(host, port); ReadResponse(); }

        /// <summary>
        /// The server must answer STLS with +OK before the handshake starts, or Command throws.
        /// </summary>
        public void StartTLS(string host) { Command("STLS"); Secure(host); }

        /// <summary>
        /// USER and PASS are sent as given, and a rejected login throws from ReadResponse.
        /// </summary>
        public void User(string user) { Command("USER " + user); }
        public void Pass(string password) { Command("PASS " + password); }

        public MailboxStatus GetMailboxStats()
        {
            // For example, "+OK 2 320" gives 2 messages of 320 octets in total.
            var parts = Command("STAT").Split(' ');
            return new MailboxStatus { MessageCount = int.Parse(parts[1]), Size = long.Parse(parts[2]) };
        }

        public MessageList GetMessageUIDs()
        {
            Command("UIDL");
            var list = new MessageList();
            // Each listing line holds a message number and its unique id, e.g. "1 abc".
            foreach (var line in ReadMultiline())
            {
                var parts = line.Split(' ');
                list.Add(new MessageListEntry { MessageNumber = int.Parse(parts[0]), UniqueId = parts[1] });
            }
            return list;
        }

        public EmailMessage GetMessage(int number)
        {
            Command("RETR " + number);
            // The lines are rejoined with CRLF so Parse can find the blank line after the headers.
            return EmailMessage.Parse(string.Join("\r\n", ReadMultiline()));
        }

        /// <summary>
        /// DELE only marks the message; the server removes it when the session ends with QUIT.
        /// </summary>
        public void DeleteMessage(int number) { Command("DELE " + number); }

        public void Quit()
        {
            Command("QUIT");
            client.Close();
        }

        private void Open(string host, int port)
        {
            client = new TcpClient(host, port);
            stream = client.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
        }

        private void Secure(string host)
        {
            // The SslStream wraps the raw network stream and checks the server certificate against
            // host. A new reader is built on it so that later reads go through TLS.
            var ssl = new SslStream(client.GetStream());
            ssl.AuthenticateAsClient(host);
            stream = ssl;
            reader = new StreamReader(stream, Encoding.ASCII);
        }

        private string Command(string command)
        {
            // Commands go out as ASCII with CRLF, and each one returns the server's status line.
            var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            return ReadResponse();
        }

        private string ReadResponse()
        {
            var line = reader.ReadLine();
            // A -ERR reply or a closed connection raises an IOException carrying the server's
            // line.
            if (line == null || !line.StartsWith("+OK")) throw new IOException("POP3 server: " + line);
            return line;
        }

        private IEnumerable<string> ReadMultiline()
        {
            var lines = new List<string>();
            // A multi-line reply ends at a lone ".", and a leading ".." is turned back into "." as
            // byte-stuffing requires. Call this only after a command whose reply is multi-line.
            for (var line = reader.ReadLine(); line != null && line != "."; line = reader.ReadLine())
                lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
            return lines;
        }
    }
}
