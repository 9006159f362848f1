/*
 * Serves enough LDAP on a loopback TCP port for a password change: simple bind, search, and modify
 * of userPassword. Each accepted connection gets its own task. The task reads one BER-framed
 * message at a time, splits off the message id and operation with Next, and replies with messages
 * built from Tlv, Str and Concat. Passwords is shared by all connections: binds check it and
 * modifies change it. Requests records each bind and search for the tests to inspect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Prirador.SharePoint.PasswordChangeWebpart.Tests
{
    /// <summary>
    /// A tiny LDAP directory on a loopback port with seeded users (uid → password): a simple bind succeeds with the
    /// user's password (or anonymously), a search finds the user its filter names, and a modify of userPassword by the
    /// bound user sets the password.
    /// </summary>
    public sealed class FakeDirectory : IDisposable
    {
        public const string Base = "dc=example,dc=test";
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads the chosen one from the started
        /// listener.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>The connections, closed with the directory: each client's reader thread then ends on its own, and no
        /// finalizer has to abort one that still waits (Mono's runtime can crash making that abort).</summary>
        readonly List<TcpClient> clients = new List<TcpClient>();
        public readonly ConcurrentDictionary<string, string> Passwords = new ConcurrentDictionary<string, string>();
        /// <summary>What the clients asked, in order: "bind " + the name, "search " + the request's text.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        public string Server { get { return "127.0.0.1:" + Port + "/" + Base; } }
        public static string Dn(string uid) { return "uid=" + uid + "," + Base; }

        public FakeDirectory(string uid, string password)
        {
            Passwords[Dn(uid)] = password;
            listener.Start();
            // Accepting continues until the listener is stopped; AcceptTcpClient then throws and
            // the catch ends the task.
            Task.Run(() => { try { while (true) { var c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); Task.Run(() => Serve(c)); } } catch { } });
        }

        void Serve(TcpClient client)
        {
            // Name of the last successful bind on this connection, checked before a password
            // modify; a failed bind leaves it unchanged.
            string bound = "";
            using (client)
            using (var s = client.GetStream())
                try
                {
                    for (var msg = Read(s); msg != null; msg = Read(s))
                    {
                        int i = 0;
                        Next(msg, ref i, out var idBytes);
                        int op = Next(msg, ref i, out var body);
                        // The id is re-wrapped as an INTEGER, so every response carries the id of
                        // the request it answers.
                        var id = Tlv(0x02, idBytes);
                        int j = 0;
                        if (op == 0x60)
                        {
                            // A bind request holds the version, the name and the simple password
                            // in that order; the version is skipped.
                            Next(body, ref j, out _);
                            Next(body, ref j, out var name);
                            Next(body, ref j, out var password);
                            var dn = Encoding.UTF8.GetString(name);
                            Requests.Enqueue("bind " + dn);
                            string known;
                            // A bind with an empty name always succeeds; any other name must
                            // present its stored password. A failed bind gets result code 49.
                            var ok = dn == "" || Passwords.TryGetValue(dn, out known) && known == Encoding.UTF8.GetString(password);
                            if (ok) bound = dn;
                            Send(s, id, Tlv(0x61, Done(ok ? 0 : 49)));
                        }
                        else if (op == 0x63)
                        {
                            var request = Encoding.UTF8.GetString(body);
                            Requests.Enqueue("search " + request);
                            // A user matches if the request text contains either its full DN or
                            // its uid, the part between uid= and the first comma; for
                            // uid=jdoe,dc=example,dc=test the uid is jdoe. Each match is sent as
                            // an entry with one uid attribute, and a done message closes the
                            // search.
                            foreach (var dn in Passwords.Keys.Where(d => request.Contains(d) || request.Contains(d.Substring(4, d.IndexOf(',') - 4))))
                                Send(s, id, Tlv(0x64, Concat(Str(0x04, dn), Tlv(0x30, Tlv(0x30, Concat(Str(0x04, "uid"), Tlv(0x31, Str(0x04, dn.Substring(4, dn.IndexOf(',') - 4)))))))));
                            Send(s, id, Tlv(0x65, Done(0)));
                        }
                        else if (op == 0x66)
                        {
                            Next(body, ref j, out var name);
                            var dn = Encoding.UTF8.GetString(name);
                            var text = Encoding.UTF8.GetString(body);
                            // Finds the attribute name in the raw request and parses the value set
                            // that follows it; the first value in that set is the new password.
                            int k = text.IndexOf("userPassword", StringComparison.OrdinalIgnoreCase) + "userPassword".Length, m = 0;
                            Next(body, ref k, out var values);
                            Next(values, ref m, out var password);
                            var value = Encoding.UTF8.GetString(password);
                            // Only the bound user may change its own password; anyone else gets
                            // result code 50 and the stored password stays as it was.
                            if (bound != dn) { Send(s, id, Tlv(0x67, Done(50))); continue; }
                            Passwords[dn] = value;
                            Send(s, id, Tlv(0x67, Done(0)));
                        }
                        else if (op == 0x42) return;
                    }
                }
                catch (IOException) { }
        }

        static byte[] Done(int code) { return Concat(new byte[] { 0x0a, 1, (byte)code }, new byte[] { 4, 0 }, new byte[] { 4, 0 }); }
        static void Send(Stream s, byte[] id, byte[] op) { var m = Tlv(0x30, Concat(id, op)); s.Write(m, 0, m.Length); s.Flush(); }
        static byte[] Str(byte tag, string v) { return Tlv(tag, Encoding.UTF8.GetBytes(v)); }
        static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        static byte[] Tlv(byte tag, byte[] content)
        {
            // Short form below 128 bytes, otherwise 0x81 plus one length byte or 0x82 plus two.
            // For example, 200 bytes gives 0x81 0xC8 and 300 bytes gives 0x82 0x01 0x2C.
            var len = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length } : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return Concat(new[] { tag }, len, content);
        }

        static int Next(byte[] b, ref int i, out byte[] content)
        {
            int tag = b[i++];
            int len = b[i++];
            // In long form, the low seven bits give the number of big-endian length bytes that
            // follow.
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | b[i++]; }
            content = new byte[len];
            Array.Copy(b, i, content, 0, len);
            i += len;
            return tag;
        }

        static byte[] Read(Stream s)
        {
            // Drops the outer tag and returns only the message's contents. Null means the stream
            // ended before or during a message, which ends Serve.
            if (s.ReadByte() < 0) return null;
            int len = s.ReadByte();
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | s.ReadByte(); }
            var buf = new byte[len];
            for (int r = 0; r < len;) { int got = s.Read(buf, r, len - r); if (got <= 0) return null; r += got; }
            return buf;
        }

        /// <summary>
        /// Stopping the listener ends the accept loop; closing the clients ends each Serve through
        /// an IOException or a null read.
        /// </summary>
        public void Dispose() { listener.Stop(); lock (clients) clients.ForEach(c => c.Close()); }
    }
}
