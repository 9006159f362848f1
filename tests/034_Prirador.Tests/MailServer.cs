/*
 * A single-user mail server for the tests, speaking POP3 or IMAP as chosen when it is built. The
 * constructor listens on a free loopback port and accepts clients on a background thread, serving
 * each client on its own thread. The handlers read commands line by line and answer through a say
 * action that adds CRLF. Messages and Seen are shared by every connection and read by the tests
 * afterwards. Mail and Tnef build the message text and winmail.dat payloads the tests put in the
 * mailbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Prirador.SharePoint.IncomingEmail.Tests
{
    /// <summary>A tiny POP3 or IMAP server on a loopback port, holding one user's mailbox (the test's stand-in for dovecot).</summary>
    internal sealed class MailServer
    {
        /// <summary>
        /// Both protocols compare the login against these.
        /// </summary>
        public const string User = "box@localhost", Password = "secret";
        /// <summary>
        /// Message number n is at index n-1, and POP3 removes messages from here at QUIT.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// The IMAP message numbers flagged by STORE, which SEARCH leaves out.
        /// </summary>
        public readonly HashSet<int> Seen = new HashSet<int>();
        public readonly bool Imap;
        public readonly int Port;

        /// <summary>
        /// The messages are added in the given order and become numbers 1, 2 and so on.
        /// </summary>
        public MailServer(bool imap, params string[] messages)
        {
            Imap = imap;
            Messages.AddRange(messages);
            // Port 0 lets the OS pick a free port, and the real one is read back after Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Both threads are background threads, so they do not keep the process alive. The
            // accept loop never ends, and the listener is never stopped.
            new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            // Disposing the client closes the connection when the handler returns: on QUIT, on
            // LOGOUT, or when the client closes and ReadLine gives null.
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Each reply goes straight to the stream with CRLF added.
                Action<string> say = text => { var data = Encoding.ASCII.GetBytes(text + "\r\n"); stream.Write(data, 0, data.Length); };
                if (Imap) ServeImap(reader, say); else ServePop3(reader, say);
            }
        }

        private void ServePop3(StreamReader reader, Action<string> say)
        {
            // DELE only marks numbers for this session, so a session that ends without QUIT
            // removes nothing.
            var deleted = new HashSet<int>();
            say("+OK ready");
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                // The argument is everything after the first space, so "RETR 2" gives "2".
                var arg = line.Contains(" ") ? line.Substring(line.IndexOf(' ') + 1) : "";
                switch (line.Split(' ')[0].ToUpperInvariant())
                {
                    case "USER": say(arg == User ? "+OK" : "-ERR unknown user"); break;
                    case "PASS": say(arg == Password ? "+OK logged in" : "-ERR wrong password"); break;
                    // The message count and the total length in characters.
                    case "STAT": say("+OK " + Messages.Count + " " + Messages.Sum(m => m.Length)); break;
                    case "UIDL": say("+OK"); for (var i = 0; i < Messages.Count; i++) say((i + 1) + " uid" + (i + 1)); say("."); break;
                    // The trailing CRLF is trimmed so no empty line comes before the terminator. A
                    // line starting with "." gets another dot, and a lone "." ends the message. A
                    // number outside 1 to Count throws.
                    case "RETR": say("+OK"); foreach (var l in Regex.Split(Messages[int.Parse(arg) - 1].TrimEnd('\r', '\n'), "\r\n")) say(l.StartsWith(".") ? "." + l : l); say("."); break;
                    case "DELE": deleted.Add(int.Parse(arg)); say("+OK"); break;
                    case "QUIT":
                        // Highest first, so removing one message does not shift the rest: with {1,
                        // 3} marked, index 2 goes, then index 0.
                        foreach (var id in deleted.OrderByDescending(i => i)) Messages.RemoveAt(id - 1);
                        say("+OK bye");
                        return;
                    default: say("-ERR"); break;
                }
            }
        }

        private void ServeImap(StreamReader reader, Action<string> say)
        {
            say("* OK ready");
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var parts = line.Split(' ');
                var tag = parts[0];
                // The tag comes first and the command second, and every reply repeats the tag.
                switch (parts[1].ToUpperInvariant())
                {
                    // The user and the password must both appear quoted, in that order.
                    case "LOGIN": say(line.Contains("\"" + User + "\" \"" + Password + "\"") ? tag + " OK logged in" : tag + " NO wrong password"); break;
                    case "LIST": say("* LIST (\\HasNoChildren) \".\" \"INBOX\""); say("* LIST (\\HasNoChildren) \".\" \"Archive\""); say(tag + " OK"); break;
                    // Any mailbox name selects the same messages.
                    case "SELECT": say("* " + Messages.Count + " EXISTS"); say(tag + " OK [READ-WRITE]"); break;
                    // Search criteria are ignored and the reply lists the unseen numbers, so with
                    // three messages and number 2 seen it reads "* SEARCH 1 3".
                    case "SEARCH": say("* SEARCH " + string.Join(" ", Enumerable.Range(1, Messages.Count).Where(i => !Seen.Contains(i)))); say(tag + " OK"); break;
                    case "FETCH":
                        var message = Messages[int.Parse(parts[2]) - 1];
                        // The literal's size is the untrimmed length. The message ends in CRLF,
                        // and say adds CRLF back to the trimmed text, so the bytes sent match the
                        // count.
                        say("* " + parts[2] + " FETCH (BODY[] {" + message.Length + "}");
                        say(message.TrimEnd('\r', '\n'));
                        say(")");
                        say(tag + " OK");
                        break;
                    // Any STORE marks the message seen, whatever flags it names.
                    case "STORE": Seen.Add(int.Parse(parts[2])); say(tag + " OK"); break;
                    case "LOGOUT": say("* BYE"); say(tag + " OK"); return;
                    default: say(tag + " BAD"); break;
                }
            }
        }

        /// <summary>A mail with a text body and one attached file (by default report.txt).</summary>
        public static string Mail(string subject, string name = "report.txt", string type = "text/plain", byte[] body = null)
        {
            // The name goes into both the name and the filename parameters, and the file body is
            // the base64 of the given bytes, or of "Report body" when none are given.
            return "From: Alice <alice@example.test>\r\nTo: box@localhost\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n" +
                   "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\nPlease find the report attached.\r\n" +
                   "--b1\r\nContent-Type: " + type + "; name=\"" + name + "\"\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                   Convert.ToBase64String(body ?? Encoding.ASCII.GetBytes("Report body")) + "\r\n--b1--\r\n";
        }

        /// <summary>A winmail.dat (TNEF) holding one file (or copies of it): signature, key, then attachment-level records (data, then title), each with a checksum.</summary>
        public static byte[] Tnef(string fileName, string content, int copies = 1)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            // BinaryWriter writes little-endian: the 32-bit signature, then the 16-bit key.
            writer.Write(0x223e9f78); writer.Write((short)0);
            // Each record is a level byte, the 32-bit attribute, the value's length, the value and
            // a 16-bit checksum field.
            Action<int, byte[]> record = (attribute, value) => { writer.Write((byte)2); writer.Write(attribute); writer.Write(value.Length); writer.Write(value); writer.Write((short)0); };
            for (var copy = 0; copy < copies; copy++)
            {
                // For each copy the content record comes first and the name record second. The
                // name is null-terminated, and every copy repeats it, so all copies are files of
                // the same name.
                record(0x0006800f, Encoding.ASCII.GetBytes(content));
                record(0x00018010, Encoding.ASCII.GetBytes(fileName + "\0"));
            }
            return data.ToArray();
        }
    }
}
