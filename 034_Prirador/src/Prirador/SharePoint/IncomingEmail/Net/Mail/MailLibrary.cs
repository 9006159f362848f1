/*
 * Reads mail from POP3 and IMAP servers and parses messages into a tree of MIME parts. Pop3Message
 * copies its source stream and gives the bytes to MimeEntry, which splits headers from body,
 * unfolds and decodes the headers, then either recurses into multipart sections or decodes the
 * body by its transfer encoding; BodyText and BodyHtml search that tree. Pop3Client keeps one TCP
 * stream, optionally wrapped in SSL/TLS, and runs every command as "write a line, require +OK".
 * The IMAP classes send tagged commands through ImapClient via ImapCommands.Run, collecting
 * untagged lines until the tag returns; ImapLogin sets the client's state around LOGIN.
 * AttachmentInfo only carries a file's name, type and size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Written from the callers (EmailImporter, AttachmentParser, Core.Html): the part of the mail library that is in
// no folder -- the POP3 client, the IMAP commands over ImapClient, and the MIME message with its parts.
namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
    /// <summary>A MIME part: its headers (encoded words decoded), media type, disposition, decoded body and sub-parts.</summary>
    public class MimeEntry
    {
        /// <summary>
        /// A single-byte encoding, so each byte becomes one char and back again; raw message bytes
        /// can pass through string regexes without loss.
        /// </summary>
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public MimeEntry(byte[] raw)
        {
            var text = Latin1.GetString(raw);
            // Headers end at the first blank line, LF or CRLF; without one the whole text is
            // header and the body is empty.
            var split = Regex.Match(text, "\r?\n\r?\n");
            var head = split.Success ? text.Substring(0, split.Index) : text;
            var body = split.Success ? text.Substring(split.Index + split.Length) : "";
            // Folded continuation lines (starting with space or tab) are joined to the line
            // before. Lines with no colon, or one at position 0, are skipped; a repeated header
            // name is added again, and the collection returns its values comma-joined.
            foreach (var line in Regex.Split(Regex.Replace(head, "\r?\n[ \t]+", " "), "\r?\n"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) Headers.Add(line.Substring(0, colon).Trim(), DecodeWords(line.Substring(colon + 1).Trim()));
            }
            // A missing Content-Type counts as text/plain; ContentType keeps only the lowercased
            // media type, while Parameter reads charset and boundary from the full header.
            var type = Headers["Content-Type"] ?? "text/plain";
            ContentType = type.Split(';')[0].Trim().ToLowerInvariant();
            var disposition = (Headers["Content-Disposition"] ?? "").Trim().ToLowerInvariant();
            ContentDisposition = disposition.StartsWith("attachment") ? Disposition.Attachment : disposition.StartsWith("inline") ? Disposition.Inline : Disposition.Unknown;
            FileName = Parameter(Headers["Content-Disposition"], "filename");
            Charset = Parameter(type, "charset");
            var boundary = Parameter(type, "boundary");
            if (ContentType.StartsWith("multipart/") && boundary != null)
            {
                // Splits on the boundary delimiter lines; starting at 1 and stopping before the
                // last piece skips the preamble and the text after the closing "--" delimiter,
                // e.g. preamble, A, B, epilogue gives four pieces and parts 1 and 2. Multipart
                // entries get an empty Body.
                var parts = Regex.Split(body, "(?:^|\r?\n)--" + Regex.Escape(boundary) + "(?:--)?[ \t]*(?:\r?\n|$)");
                for (var i = 1; i < parts.Length - 1; i++) MimeEntries.Add(new MimeEntry(Latin1.GetBytes(parts[i])));
                Body = new byte[0];
                return;
            }
            var encoding = (Headers["Content-Transfer-Encoding"] ?? "").Trim().ToLowerInvariant();
            // For base64, every character outside the alphabet (line breaks included) is removed
            // before decoding; an absent or other encoding keeps the raw bytes.
            Body = encoding == "base64" ? Convert.FromBase64String(Regex.Replace(body, "[^A-Za-z0-9+/=]", ""))
                 : encoding == "quoted-printable" ? QuotedPrintable(body) : Latin1.GetBytes(body);
        }

        public NameValueCollection Headers { get; } = new NameValueCollection();
        public string ContentType { get; }
        public Disposition ContentDisposition { get; }
        public string FileName { get; }
        public string Charset { get; }
        public byte[] Body { get; }
        public MimeEntryCollection MimeEntries { get; } = new MimeEntryCollection();

        /// <summary>The body as text, in its charset.</summary>
        public string Text
        {
            get
            {
                // A missing charset counts as us-ascii; a charset name the runtime does not know
                // throws ArgumentException and falls back to Latin1.
                try { return Encoding.GetEncoding(Charset ?? "us-ascii").GetString(Body); }
                catch (ArgumentException) { return Latin1.GetString(Body); }
            }
        }

        /// <summary>The first part (this one or below) of the media type.</summary>
        internal MimeEntry Find(string contentType)
        {
            // Only leaf parts not marked as attachments qualify, so an attached .html file is not
            // taken as the body; the search is depth-first and the first match wins. ContentType
            // is lowercased, so the argument must be lowercase to match.
            if (ContentType == contentType && ContentDisposition != Disposition.Attachment && MimeEntries.Count == 0) return this;
            foreach (var entry in MimeEntries)
            {
                var found = entry.Find(contentType);
                if (found != null) return found;
            }
            return null;
        }

        private static string Parameter(string header, string name)
        {
            if (header == null) return null;
            // The ';' in front keeps the media type itself from matching; a quoted value lands in
            // group 1 and a bare one in group 2, so joining them yields whichever matched:
            // "text/plain; charset=\"utf-8\"" gives utf-8.
            var match = Regex.Match(header, ";\\s*" + name + "\\s*=\\s*(?:\"([^\"]*)\"|([^;\\s]*))", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : null;
        }

        private static byte[] QuotedPrintable(string text)
        {
            var bytes = new List<byte>();
            // Soft line breaks ('=' at line end) are removed before escapes are decoded.
            text = Regex.Replace(text, "=\r?\n", "");
            for (var i = 0; i < text.Length; i++)
            {
                // '=' followed by two hex digits becomes that byte ("=41" gives 0x41); any other
                // char is cast to a byte.
                if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    bytes.Add(byte.Parse(text.Substring(i + 1, 2), NumberStyles.HexNumber));
                    i += 2;
                }
                else bytes.Add((byte)text[i]);
            }
            return bytes.ToArray();
        }

        /// <summary>RFC 2047 encoded words (=?charset?B|Q?text?=) as text.</summary>
        internal static string DecodeWords(string value)
        {
            // Whitespace between two adjacent encoded words is dropped so their decoded text joins
            // without a gap.
            value = Regex.Replace(value, "(\\?=)\\s+(=\\?)", "$1$2");
            return Regex.Replace(value, "=\\?([^?]+)\\?([BbQq])\\?([^?]*)\\?=", m =>
            {
                try
                {
                    // In Q encoding '_' stands for a space; bad base64 or an unknown charset
                    // throws, and the encoded word is then left as it was.
                    var data = m.Groups[2].Value.ToUpperInvariant() == "B" ? Convert.FromBase64String(m.Groups[3].Value) : QuotedPrintable(m.Groups[3].Value.Replace('_', ' '));
                    return Encoding.GetEncoding(m.Groups[1].Value).GetString(data);
                }
                catch (Exception) { return m.Value; }
            });
        }
    }

    public class MimeEntryCollection : Collection<MimeEntry> { }

    /// <summary>A whole message read from a stream (kept in InputStream for the .eml copy).</summary>
    public class Pop3Message : MimeEntry
    {
        /// <summary>
        /// ReadAll rewinds the stream before and after copying, so the stream must be seekable and
        /// InputStream is left at position 0.
        /// </summary>
        public Pop3Message(Stream stream) : base(ReadAll(stream)) { InputStream = stream; }

        public Stream InputStream { get; }
        public string Subject { get { return Headers["Subject"] ?? string.Empty; } }
        public string BodyText { get { var part = Find("text/plain"); return part == null ? null : part.Text; } }
        public string BodyHtml { get { var part = Find("text/html"); return part == null ? null : part.Text; } }

        private static byte[] ReadAll(Stream stream)
        {
            var copy = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(copy);
            stream.Position = 0;
            return copy.ToArray();
        }
    }

    /// <summary>A POP3 session (RFC 1939; STLS from RFC 2595) over plain TCP or SSL.</summary>
    internal class Pop3Client
    {
        private TcpClient tcp;
        private Stream stream;

        public void Connect(string host, int port)
        {
            tcp = new TcpClient(host, port);
            stream = tcp.GetStream();
            // The server greeting must start with +OK, or Connect throws.
            Expect(ReadLine());
        }

        public void SSLConnect(string host, int port)
        {
            tcp = new TcpClient(host, port);
            // TLS is negotiated before the greeting is read, so the greeting arrives encrypted.
            stream = Secure(tcp.GetStream(), host);
            Expect(ReadLine());
        }

        public void StartTLS(string host)
        {
            Command("STLS");
            // The STLS answer is read in plain text, and only then is the same stream wrapped in
            // TLS.
            stream = Secure(stream, host);
        }

        public void SendUser(string user) { Command("USER " + user); }
        public void SendPassword(string password) { Command("PASS " + password); }

        public Pop3Stat GetMailboxStats()
        {
            // A STAT answer is "+OK count size", so parts 1 and 2 are the message count and the
            // total size.
            var parts = Command("STAT").Split(' ');
            return new Pop3Stat(int.Parse(parts[1]), int.Parse(parts[2]));
        }

        public Pop3UIDInfoList GetMessageUIDs()
        {
            Command("UIDL");
            var list = new Pop3UIDInfoList();
            foreach (var line in ReadLines())
            {
                var parts = line.Split(' ');
                // Each UIDL line is "number uid".
                list.AddUidInfo(new Pop3UIDInfo(int.Parse(parts[0]), parts[1]));
            }
            return list;
        }

        public Pop3Message GetMessage(int id)
        {
            Command("RETR " + id);
            var text = new StringBuilder();
            // Lines are rejoined with CRLF, whatever line ending the server sent.
            foreach (var line in ReadLines()) text.Append(line).Append("\r\n");
            return new Pop3Message(new MemoryStream(MimeEntry.Latin1.GetBytes(text.ToString())));
        }

        public void DeleteMessage(int id) { Command("DELE " + id); }

        public void Close()
        {
            // QUIT is attempted, and the socket is closed even if QUIT fails.
            try { Command("QUIT"); }
            finally { tcp.Close(); }
        }

        private static Stream Secure(Stream inner, string host)
        {
            // false means closing the SSL stream also closes the stream it wraps.
            var ssl = new SslStream(inner, false);
            ssl.AuthenticateAsClient(host);
            return ssl;
        }

        private string Command(string line)
        {
            var data = MimeEntry.Latin1.GetBytes(line + "\r\n");
            stream.Write(data, 0, data.Length);
            return Expect(ReadLine());
        }

        private static string Expect(string response)
        {
            // Only an answer starting with "+OK" passes; "-ERR" or a closed connection throws with
            // the server's text.
            if (response == null || !response.StartsWith("+OK")) throw new IOException("POP3 server: " + response);
            return response;
        }

        /// <summary>A multi-line answer up to ".", dot-stuffing removed.</summary>
        private IEnumerable<string> ReadLines()
        {
            var lines = new List<string>();
            // A lone "." ends the answer; a line starting with ".." loses its first dot.
            for (var line = ReadLine(); line != "."; line = ReadLine())
            {
                if (line == null) throw new IOException("POP3 server closed the connection.");
                lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
            }
            return lines;
        }

        private string ReadLine()
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n') bytes.WriteByte((byte)b);
            if (b == -1 && bytes.Length == 0) return null;
            return MimeEntry.Latin1.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }

    /// <summary>An IMAP folder; its full name is its text.</summary>
    internal class ImapFolder
    {
        public ImapFolder(string name) { Name = name; }
        public string Name { get; }
        public List<ImapFolder> SubFolders { get; } = new List<ImapFolder>();
        public override string ToString() { return Name; }
    }

    /// <summary>The server's folders (LIST), each a sub-folder of this root.</summary>
    internal class ImapFolderList : ImapFolder
    {
        public ImapFolderList() : base(string.Empty) { }
    }

    /// <summary>A selected folder.</summary>
    internal class ImapMailbox
    {
        public ImapMailbox(string name, int exists) { Name = name; Exists = exists; }
        public string Name { get; }
        public int Exists { get; }
    }

    /// <summary>LOGIN on a connected ImapClient.</summary>
    internal class ImapLogin
    {
        private readonly ImapClient client;
        private readonly string user, password;

        public ImapLogin(ImapClient client, string user, string password) { this.client = client; this.user = user; this.password = password; }

        public void Login()
        {
            // The state is Open only after a successful LOGIN; on failure it stays Authenticating
            // and ImapLoginException is thrown.
            client.State = ConnectionState.Authenticating;
            if (!ImapCommands.Run(client, "LOGIN " + ImapCommands.Quote(user) + " " + ImapCommands.Quote(password), null))
                throw new ImapLoginException("Login failed for " + user);
            client.State = ConnectionState.Open;
        }
    }

    /// <summary>The IMAP commands the importer uses (RFC 3501), sent through an ImapClient.</summary>
    internal class ImapCommands
    {
        private readonly ImapClient client;

        public ImapCommands(ImapClient client) { this.client = client; }

        public ImapFolderList ListMailboxes()
        {
            var lines = new List<string>();
            // All folders become direct sub-folders of one root; the hierarchy delimiter is not
            // used to nest them.
            if (!Run(client, "LIST \"\" \"*\"", lines)) throw new ImapCommandException("LIST failed");
            var root = new ImapFolderList();
            foreach (var line in lines)
            {
                // The name is either a quoted string, unescaped with Regex.Unescape, or a bare
                // atom; lines in other forms are skipped.
                var match = Regex.Match(line, "^\\* LIST \\([^)]*\\) (?:\"[^\"]*\"|NIL) (?:\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+))$");
                if (match.Success) root.SubFolders.Add(new ImapFolder(match.Groups[1].Success ? Regex.Unescape(match.Groups[1].Value) : match.Groups[2].Value));
            }
            return root;
        }

        public ImapMailbox SelectMailbox(string name)
        {
            var lines = new List<string>();
            // A failed SELECT returns null rather than throwing; Exists takes the last EXISTS
            // count seen, 0 if none.
            if (!Run(client, "SELECT " + Quote(name), lines)) return null;
            var exists = 0;
            foreach (var line in lines)
            {
                var match = Regex.Match(line, "^\\* (\\d+) EXISTS");
                if (match.Success) exists = int.Parse(match.Groups[1].Value);
            }
            return new ImapMailbox(name, exists);
        }

        public int[] SearchMail(string criteria)
        {
            var lines = new List<string>();
            if (!Run(client, "SEARCH " + criteria, lines)) throw new ImapCommandException("SEARCH failed");
            var ids = new List<int>();
            foreach (var line in lines)
                if (line.StartsWith("* SEARCH"))
                    foreach (var id in line.Substring(8).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) ids.Add(int.Parse(id));
            return ids.ToArray();
        }

        /// <summary>The message's text: the literal of "* n FETCH (BODY[] {size}" up to the closing parenthesis.</summary>
        public string GetMessage(int id)
        {
            var lines = new List<string>();
            // BODY.PEEK leaves the \Seen flag unchanged. The first untagged line (the FETCH
            // header) and the last (the closing parenthesis) are removed, and the lines between
            // are taken as the message.
            if (!Run(client, "FETCH " + id + " BODY.PEEK[]", lines) || lines.Count < 2) throw new ImapCommandException("FETCH failed for message " + id);
            lines.RemoveAt(0);
            lines.RemoveAt(lines.Count - 1);
            return string.Join("\r\n", lines.ToArray()) + "\r\n";
        }

        public void SetMessageFlags(int id, bool seen)
        {
            // "+FLAGS" adds \Seen and "-FLAGS" removes it; other flags stay.
            if (!Run(client, "STORE " + id + (seen ? " +" : " -") + "FLAGS (\\Seen)", null)) throw new ImapCommandException("STORE failed for message " + id);
        }

        /// <summary>Sends one tagged command; the lines before the tagged answer go to lines; true on OK.</summary>
        internal static bool Run(ImapClient client, string command, List<string> lines)
        {
            client.SendCommand(command + "\r\n");
            // CurrentTag is read after SendCommand and taken as the tag of the command just sent;
            // the first line starting with it ends the loop, and only "OK" after it counts as
            // success.
            var tag = client.CurrentTag;
            for (var line = client.ReadResponse(); ; line = client.ReadResponse())
            {
                if (line == null) throw new ImapConnectionException("The IMAP server closed the connection.");
                if (line.StartsWith(tag)) return line.Substring(tag.Length).StartsWith("OK");
                if (lines != null) lines.Add(line);
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the escapes added for quotes are not doubled.
        /// </summary>
        internal static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
}

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>A file found in a TNEF (winmail.dat) attachment.</summary>
    internal class AttachmentInfo
    {
        public AttachmentInfo(string fileName, string contentType, int size) { FileName = fileName; ContentType = contentType; Size = size; }
        public string FileName { get; }
        public string ContentType { get; }
        public int Size { get; }
    }
}
