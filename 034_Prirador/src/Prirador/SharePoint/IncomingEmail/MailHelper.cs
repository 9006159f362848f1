/*
 * Turns a received mail message into content for a list item. It picks the body: HTML with
 * scripts, active tags and event or script attributes removed, or else HTML-encoded plain text
 * with line breaks as <br />. It also pulls one or several addresses out of header text, copies
 * the raw message bytes, and rebuilds a message from a list item's first attachment. SanitizeHtml
 * hands each remaining tag to SanitizeTag, which hands each name/value pair to SanitizeAttribute.
 * The methods share no state.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Prirador.SharePoint.IncomingEmail
{
  internal static class MailHelper
    {
        public static string GetMessageBody(Prirador.SharePoint.IncomingEmail.Net.Mail.Pop3Message message)
        {
            //тело сообщения выбираем в таком порядке - в первую очередь Html(с зачисткой), если нету то Text
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            string messageBody = message.BodyHtml;

            if (messageBody != null)
            {
                messageBody = SanitizeHtml(messageBody);
            }
            else if (message.BodyText != null)
            {
                // Plain text is HTML-encoded first so its characters cannot form tags, and only
                // then are its line breaks turned into <br /> markup.
                messageBody = ConvertNewlinesToBr(HttpUtility.HtmlEncode(message.BodyText));
            }
            else
            {
                messageBody = string.Empty;
            }

            return messageBody;
        }

        public static string ConvertNewlinesToBr(string text)
        {
            // "\r\n" must be replaced before "\n"; the other order would turn a CRLF into "\r<br
            // />" and leave a stray carriage return.
            text = text.Replace("\r\n", "<br />");
            text = text.Replace("\n", "<br />");

            return text;
        }


        public static string SanitizeHtml(string html)
        {
            // Only the content of the body element is kept, up to the first </body>; input without
            // a body tag passes on whole.
            Match match = Regex.Match(html, @"<body[^>]*>(?<HtmlBody>[\s\S]*?)</body>", RegexOptions.Compiled
                | RegexOptions.IgnoreCase | RegexOptions.Multiline);

            if (match.Success)
            {
                html = match.Groups["HtmlBody"].Value;
            }

            string previous;
            // Passes repeat until nothing changes, because removing a tag can join its neighbours
            // into a new one: "<scr<script>ipt>" becomes "<script>" after the first pass and ""
            // after the second.
            do
            {
                previous = html;
                html = Regex.Replace(html, @"<script[^>]*>[\s\S]*?</script>", string.Empty, RegexOptions.Compiled |
                     RegexOptions.IgnoreCase | RegexOptions.Multiline);
                html = Regex.Replace(html, @"</?(form|input|button|textarea|object|script|iframe|frame|frameset|embed|applet|meta|link|base)[^>]*>", string.Empty, RegexOptions.Compiled
                    | RegexOptions.IgnoreCase | RegexOptions.Multiline);
            }
            while (html != previous);

            // Each remaining tag, including ones whose quoted attribute values contain '>', is
            // rewritten by SanitizeTag.
            html = Regex.Replace(html, @"<(?:""[^""]*""|'[^']*'|[^'"">])*>", SanitizeTag);

            return html;
        }

        private static string SanitizeTag(Match tag)
        {
            // Every name (the tag name too) with its optional value goes to SanitizeAttribute; sep
            // captures the leading whitespace or slash so a dropped attribute still leaves its
            // separator.
            return Regex.Replace(tag.Value, @"(?<sep>[\s/]*)(?<name>[^\s/=>]+)(?:\s*=\s*(?<value>""[^""]*""|'[^']*'|[^\s>]*))?", SanitizeAttribute);
        }

        private static string SanitizeAttribute(Match attribute)
        {
            // Quotes are trimmed, entities decoded and whitespace and control characters removed
            // before the check, so "java&#9;script:" and "java script:" both reduce to
            // "javascript:".
            string value = HttpUtility.HtmlDecode(attribute.Groups["value"].Value.Trim('"', '\''));
            value = Regex.Replace(value, @"[\s\x00-\x1f]+", string.Empty);
            // Any name starting with "on" is dropped whatever its value, as is any value starting
            // with a listed scheme or containing a listed style construct; returning only sep
            // deletes both name and value.
            if (attribute.Groups["name"].Value.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(value, @"^((java|vb|live)script:|data:text/html)|expression\(|behavior:|-moz-binding", RegexOptions.IgnoreCase))
            {
                return attribute.Groups["sep"].Value;
            }
            return attribute.Value;
        }

        public static string ExtractEmailAddress(string strEmail)
        {
            if (string.IsNullOrEmpty(strEmail))
            {
                return string.Empty;
            }

            Match match = Regex.Match(strEmail, @"((?<phrase>[^:]+):)?(?<mailbox>(((?<show_name>[^<]*)<)?(?<email>(?<localpart>[^@]+)@(?<domain>[^>]+))(>)?));?", RegexOptions.Singleline |
                 RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

            if (match.Success && match.Groups["email"] != null && match.Groups["email"].Captures.Count > 0)
            {
                return match.Groups["email"].Captures[0].Value;
            }

            // Text without an '@' does not match and is returned unchanged.
            return strEmail;
        }

        public static string ExtractEmailAddresses(string strEmail)
        {
            if (string.IsNullOrEmpty(strEmail))
            {
                return string.Empty;
            }

            StringBuilder buffer = new StringBuilder();
            string email;            

            // Address-shaped tokens are collected in their order of appearance and joined with ",
            // ".
            foreach (Match match in Regex.Matches(strEmail, @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*", RegexOptions.Singleline
                | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace))
            {
                email = match.Value;
                if (!string.IsNullOrEmpty(email))
                {
                    // The result is kept within 255 characters, counting the two-character
                    // separator even for the first address; once one address does not fit, it and
                    // all later ones are dropped, e.g. a 250-character buffer and a 10-character
                    // address give 262 and stop.
                    if (buffer.Length + 2 + email.Length > 255)
                    {
                        break;
                    }
                    if (buffer.Length > 0)
                    {
                        buffer.Append(", ");
                    }
                    buffer.Append(email);
                }
            }
            if (buffer.Length > 0)
            {
                return buffer.ToString();                
            }
            // With no address found, the raw text is returned, cut to 255 characters.
            if (strEmail.Length > 255)
            {
                return strEmail.Substring(0, 255);
            }
            return strEmail;
        }

        public static byte[] GetMessageBytes(Prirador.SharePoint.IncomingEmail.Net.Mail.Pop3Message message)
        {
            using (MemoryStream writer = new MemoryStream())
            {
                byte[] data = new byte[1024 * 64];
                int bytesRead = 0;

                // Rewinds the stream so the copy always starts at the first byte, even if the
                // stream was read before.
                message.InputStream.Position = 0;

                while ((bytesRead = message.InputStream.Read(data, 0, data.Length)) != 0)
                {
                    writer.Write(data, 0, bytesRead);
                }
                writer.Flush();
                // Trimming Capacity to Length makes GetBuffer return an array exactly as long as
                // the message, with no spare bytes.
                writer.Capacity = (int)writer.Length;

                return writer.GetBuffer();
            }
        }

        public static Prirador.SharePoint.IncomingEmail.Net.Mail.Pop3Message LoadMessageFromItem(Microsoft.SharePoint.SPListItem listItem)
        {
            if (listItem == null)
            {
                throw new ArgumentNullException("listItem");
            }

            // Only the first attachment is read and taken as the whole message; an item with none
            // gives null.
            if (listItem.Attachments.Count == 0)
            {
                return null;
            }

            var file = listItem.Web.GetFile(listItem.Attachments.UrlPrefix + listItem.Attachments[0]);
            MemoryStream memoryStream = new MemoryStream();
            byte[] bytes = file.OpenBinary();

            memoryStream.Write(bytes, 0, bytes.Length);
            memoryStream.Position = 0;

            // The message is parsed from the stream at once and keeps it as InputStream, which
            // GetMessageBytes later rewinds.
            var message = new Prirador.SharePoint.IncomingEmail.Net.Mail.Pop3Message(memoryStream);

            return message;
        }
    }
}
