/*
 * Serves a minimal LDAP protocol over BER on a loopback TCP port, so directory code can be tested
 * without a real directory. The constructor starts accepting at once, and each connection is read
 * on its own task by Serve, one message at a time. Serve dispatches on the operation tag to
 * Search, Modify, AddEntry or the inline delete, and answers with the same message id. Tests seed
 * and inspect Entries through Add and Get. Entries is locked both by those calls and by every
 * request that reads or changes it, and the Found, Added and Deleted logs record what requests
 * touched. Next, Items, Tlv and Len do all the BER parsing and encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Prirador.Tests.Common
{
    /// <summary>
    /// A tiny LDAP server on a loopback port, holding a few AD-shaped entries (DN -> attribute -> values): every bind
    /// succeeds; searches honour base, scope, filter (and, or, not, equality, substrings, presence and AD's
    /// bitwise-and rule) and the attribute list; modify replaces, adds or deletes values; add and delete make and remove entries.
    /// </summary>
    public sealed class FakeDirectory : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port then reports.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>The connections, closed with the directory: each client's reader thread then ends on its own, and no
        /// finalizer has to abort one that still waits (Mono's runtime can crash making that abort).</summary>
        readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Both DNs and attribute names are compared case-insensitively, and values are kept as raw
        /// bytes, the form they take on the wire.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, List<byte[]>>> Entries = new Dictionary<string, Dictionary<string, List<byte[]>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The entries that searches returned, in order.</summary>
        public readonly List<string> Found = new List<string>();
        /// <summary>The entries that add and delete requests named, in order.</summary>
        public readonly List<string> Added = new List<string>(), Deleted = new List<string>();
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public FakeDirectory()
        {
            listener.Start();
            // The loop ends when Dispose stops the listener: AcceptTcpClient then throws, and the
            // empty catch ends the task.
            Task.Run(() => { try { while (true) { var c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); Task.Run(() => Serve(c)); } } catch { } });
        }

        /// <summary>
        /// The attributes are name/value pairs, and a repeated name adds a further value. For
        /// example, "objectClass","top","objectClass","user" gives objectClass = [top, user]. An
        /// existing entry with the same DN is replaced whole.
        /// </summary>
        public void Add(string dn, params string[] attributes)
        {
            var entry = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (!entry.ContainsKey(attributes[i])) entry[attributes[i]] = new List<byte[]>();
                entry[attributes[i]].Add(Encoding.UTF8.GetBytes(attributes[i + 1]));
            }
            lock (Entries) Entries[dn] = entry;
        }

        public string Get(string dn, string attribute)
        {
            // Returns the first value as UTF-8 text, or null when the attribute is absent or
            // empty; a DN that is not held throws KeyNotFoundException.
            lock (Entries) return Entries[dn].TryGetValue(attribute, out var v) && v.Count > 0 ? Encoding.UTF8.GetString(v[0]) : null;
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var s = client.GetStream())
                try
                {
                    while (true)
                    {
                        // Read returns the contents of the outer LDAPMessage SEQUENCE, or null
                        // once the client has closed, which ends the loop and disposes the
                        // connection.
                        var msg = Read(s);
                        if (msg == null) return;
                        int i = 0;
                        Next(msg, ref i, out var idBytes);
                        int opTag = Next(msg, ref i, out var op);
                        // The message id's content is re-wrapped as an INTEGER, so every response
                        // carries the request's own id.
                        var id = Tlv(0x02, idBytes);
                        // Every bind request gets a success BindResponse, whatever its name and
                        // credentials. Operation tags not listed here are ignored and get no
                        // response.
                        if (opTag == 0x60) Send(s, id, Tlv(0x61, Done()));
                        else if (opTag == 0x63) { lock (Entries) Search(s, id, op); }
                        else if (opTag == 0x66) { lock (Entries) Modify(op); Send(s, id, Tlv(0x67, Done())); }
                        else if (opTag == 0x68) { lock (Entries) AddEntry(op); Send(s, id, Tlv(0x69, Done())); }
                        else if (opTag == 0x4a) { lock (Entries) { Deleted.Add(Encoding.UTF8.GetString(op)); Entries.Remove(Encoding.UTF8.GetString(op)); } Send(s, id, Tlv(0x6b, Done())); }
                        else if (opTag == 0x42) return;
                    }
                }
                catch (IOException) { }
        }

        void Search(Stream s, byte[] id, byte[] op)
        {
            int i = 0;
            Next(op, ref i, out var baseDn);
            Next(op, ref i, out var scope);
            // Skips derefAliases, sizeLimit, timeLimit and typesOnly, so none of them limit the
            // results.
            Next(op, ref i, out _); Next(op, ref i, out _); Next(op, ref i, out _); Next(op, ref i, out _);
            int fi = i;
            Next(op, ref i, out _);
            // The filter is kept with its own tag and length bytes, because Match parses a
            // complete TLV.
            var filter = op.Skip(fi).Take(i - fi).ToArray();
            Next(op, ref i, out var attrList);
            var wanted = Items(attrList).Select(a => Encoding.UTF8.GetString(a.Value)).ToList();
            var root = Encoding.UTF8.GetString(baseDn);
            foreach (var entry in Entries.Where(e => InScope(e.Key, root, scope[0]) && Match(e.Value, filter)).ToList())
            {
                Found.Add(entry.Key);
                // An empty attribute list or "*" returns every attribute; otherwise only the named
                // ones are returned, matched case-insensitively.
                var attrs = entry.Value.Where(a => wanted.Count == 0 || wanted.Contains("*") || wanted.Any(w => string.Equals(w, a.Key, StringComparison.OrdinalIgnoreCase)))
                    .Select(a => Tlv(0x30, Concat(Str(0x04, a.Key), Tlv(0x31, Concat(a.Value.Select(v => Tlv(0x04, v)).ToArray()))))).ToArray();
                Send(s, id, Tlv(0x64, Concat(Str(0x04, entry.Key), Tlv(0x30, Concat(attrs)))));
            }
            // SearchResultDone is sent after all entries, and also when nothing matched.
            Send(s, id, Tlv(0x65, Done()));
        }

        static bool InScope(string dn, string root, int scope)
        {
            // Scope 0 is the base object alone, 1 is one level below it and 2 is the whole
            // subtree. The base itself matches only scope 0, since the other scopes need a ",root"
            // suffix.
            if (scope == 0) return string.Equals(dn, root, StringComparison.OrdinalIgnoreCase);
            if (root.Length == 0) return scope == 2 || dn.IndexOf(',') < 0;
            if (!dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase)) return false;
            // For root "dc=x" and dn "cn=a,ou=b,dc=x", the prefix "cn=a,ou=b" still holds a comma,
            // so only scope 2 includes it.
            return scope == 2 || dn.Substring(0, dn.Length - root.Length - 1).IndexOf(',') < 0;
        }

        static bool Match(Dictionary<string, List<byte[]>> entry, byte[] filter)
        {
            int i = 0;
            int tag = Next(filter, ref i, out var c);
            // Items strips each child's tag and length, so and/or children are re-wrapped with
            // them for the recursive Match. An empty and yields true; an empty or yields false.
            var items = tag >= 0xa0 && tag <= 0xa2 ? Items(c).Select(x => Concat(new[] { (byte)x.Key }, Len(x.Value.Length), x.Value)).ToList() : null;
            string Text(int k) { return Encoding.UTF8.GetString(Items(c).ElementAt(k).Value); }
            List<string> Values(string name) { return entry.TryGetValue(name, out var v) ? v.Select(b => Encoding.UTF8.GetString(b)).ToList() : new List<string>(); }
            switch (tag)
            {
                case 0xa0: return items.All(f => Match(entry, f));
                case 0xa1: return items.Any(f => Match(entry, f));
                // The not choice wraps one complete filter, so its content is passed straight to
                // Match.
                case 0xa2: return !Match(entry, c);
                case 0xa3: return Values(Text(0)).Any(v => string.Equals(v, Text(1), StringComparison.OrdinalIgnoreCase));
                case 0x87: return entry.ContainsKey(Encoding.UTF8.GetString(c));
                case 0xa4:
                    {
                        var parts = Items(c).ToList();
                        // The substrings are initial (0x80), any (0x81) and final (0x82), searched
                        // in order, each after the end of the previous match. For "Design Team",
                        // initial "des" is found at 0 and final "team" at 7, the value ends with
                        // it, and so the filter matches.
                        var subs = Items(parts[1].Value).ToList();
                        return Values(Encoding.UTF8.GetString(parts[0].Value)).Any(v =>
                        {
                            int at = 0;
                            foreach (var sub in subs)
                            {
                                var t = Encoding.UTF8.GetString(sub.Value);
                                int found = v.IndexOf(t, at, StringComparison.OrdinalIgnoreCase);
                                if (found < 0 || (sub.Key == 0x80 && found != 0) || (sub.Key == 0x82 && !v.EndsWith(t, StringComparison.OrdinalIgnoreCase))) return false;
                                at = found + t.Length;
                            }
                            return true;
                        });
                    }
                case 0xa9:
                    {
                        var parts = Items(c).ToDictionary(x => x.Key, x => Encoding.UTF8.GetString(x.Value));
                        // The matching rule is not read: any extensible match is treated as
                        // bitwise AND of the type's numeric value with matchValue. With bits 2, a
                        // value of 514 matches (514 & 2 = 2), and 512 does not.
                        var bits = long.Parse(parts[0x83]);
                        return Values(parts[0x82]).Any(v => (long.Parse(v) & bits) == bits);
                    }
                default: return false;
            }
        }

        void Modify(byte[] op)
        {
            int i = 0;
            Next(op, ref i, out var dnBytes);
            Next(op, ref i, out var changes);
            var entry = Entries[Encoding.UTF8.GetString(dnBytes)];
            foreach (var change in Items(changes))
            {
                var parts = Items(change.Value).ToList();
                // The operation is 0 for add, 1 for delete, and anything else replaces. A missing
                // attribute is created first, so an add to it works.
                int kind = parts[0].Value[0];
                var mod = Items(parts[1].Value).ToList();
                var name = Encoding.UTF8.GetString(mod[0].Value);
                var values = Items(mod[1].Value).Select(v => v.Value).ToList();
                if (!entry.ContainsKey(name)) entry[name] = new List<byte[]>();
                if (kind == 0) entry[name].AddRange(values);
                else if (kind == 1) { if (values.Count == 0) entry.Remove(name); else entry[name].RemoveAll(v => values.Any(x => x.SequenceEqual(v))); }
                else entry[name] = values;
            }
        }

        void AddEntry(byte[] op)
        {
            int i = 0;
            Next(op, ref i, out var dnBytes);
            Next(op, ref i, out var attributes);
            var entry = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in Items(attributes))
            {
                var parts = Items(attribute.Value).ToList();
                entry[Encoding.UTF8.GetString(parts[0].Value)] = Items(parts[1].Value).Select(v => v.Value).ToList();
            }
            Added.Add(Encoding.UTF8.GetString(dnBytes));
            // An add request for a DN that already exists replaces that entry.
            Entries[Encoding.UTF8.GetString(dnBytes)] = entry;
        }

        static IEnumerable<KeyValuePair<int, byte[]>> Items(byte[] content)
        {
            // Walks the sibling TLVs inside a constructed value lazily, yielding each one's tag
            // and content.
            for (int i = 0; i < content.Length;)
            {
                int tag = Next(content, ref i, out var c);
                yield return new KeyValuePair<int, byte[]>(tag, c);
            }
        }

        /// <summary>
        /// An LDAPResult with resultCode success and empty matchedDN and diagnosticMessage.
        /// </summary>
        static byte[] Done() { return Concat(new byte[] { 0x0a, 1, 0 }, new byte[] { 4, 0 }, new byte[] { 4, 0 }); }
        /// <summary>
        /// Wraps the id and the operation in an LDAPMessage SEQUENCE and flushes after each
        /// message.
        /// </summary>
        static void Send(Stream s, byte[] id, byte[] op) { var m = Tlv(0x30, Concat(id, op)); s.Write(m, 0, m.Length); s.Flush(); }
        static byte[] Str(byte tag, string v) { return Tlv(tag, Encoding.UTF8.GetBytes(v)); }
        static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
        static byte[] Tlv(byte tag, byte[] content) { return Concat(new[] { tag }, Len(content.Length), content); }

        static byte[] Len(int n)
        {
            // BER definite length: short form below 128, otherwise 0x81 to 0x83 followed by one to
            // three length bytes; for example, 300 is encoded as 0x82 0x01 0x2C.
            return n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n }
                : n < 0x10000 ? new byte[] { 0x82, (byte)(n >> 8), (byte)n } : new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        static int Next(byte[] b, ref int i, out byte[] content)
        {
            int tag = b[i++];
            int len = b[i++];
            // Long-form lengths take their byte count from the low seven bits. Tags are always
            // read as a single byte.
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | b[i++]; }
            content = new byte[len];
            Array.Copy(b, i, content, 0, len);
            // Leaves i just past the content, so the next call reads the following sibling.
            i += len;
            return tag;
        }

        static byte[] Read(Stream s)
        {
            int tag = s.ReadByte();
            if (tag < 0) return null;
            int len = s.ReadByte();
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | s.ReadByte(); }
            var buf = new byte[len];
            // Loops because Stream.Read may return fewer bytes than asked for; a stream that ends
            // partway returns null, like a close.
            for (int r = 0; r < len;) { int got = s.Read(buf, r, len - r); if (got <= 0) return null; r += got; }
            return buf;
        }

        /// <summary>
        /// Stopping the listener ends the accept loop.
        /// </summary>
        public void Dispose() { listener.Stop(); lock (clients) clients.ForEach(c => c.Close()); }
    }
}
