/*
 * Answers LDAP binds and searches on a loopback port from one fixed entry. Each connection is
 * served on its own task, which reads one BER message at a time, splits off the message id and
 * operation tag, and replies with messages built from Tlv, Str and Concat. All connections share
 * the entry dictionary and only read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Prirador.SharePoint.PasswordExpiration.Tests
{
    /// <summary>
    /// A tiny LDAP listener on a loopback port: every bind succeeds and every search returns the one entry,
    /// with attribute values as strings (as Mono's System.DirectoryServices reads them).
    /// </summary>
    public sealed class FakeDirectory : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>The connections, closed with the directory: each client's reader thread then ends on its own, and no
        /// finalizer has to abort one that still waits (Mono's runtime can crash making that abort).</summary>
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly Dictionary<string, string> entry;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public FakeDirectory(Dictionary<string, string> entry)
        {
            this.entry = entry;
            listener.Start();
            // Accepting continues until Dispose stops the listener; AcceptTcpClient then throws
            // and the catch ends the task.
            Task.Run(() => { try { while (true) { var c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); Task.Run(() => Serve(c)); } } catch { } });
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var s = client.GetStream())
                try
                {
                    while (true)
                    {
                        var msg = Read(s, out _);
                        if (msg == null) return;
                        int i = 0;
                        Next(msg, ref i, out var idBytes);
                        int opTag = Next(msg, ref i, out _);
                        var id = Tlv(0x02, idBytes);
                        // Every bind is accepted with result 0, whatever name or password it
                        // carries.
                        if (opTag == 0x60) Send(s, id, Tlv(0x61, Done()));
                        else if (opTag == 0x63)
                        {
                            // The whole message is decoded as text, so a plain substring test can
                            // inspect the filter.
                            var request = Encoding.UTF8.GetString(msg);
                            // A search that names sAMAccountName but not the entry's value gets
                            // only the done message. Any other search, including one without that
                            // attribute, returns the entry.
                            if (request.Contains("sAMAccountName") && !request.Contains(entry["sAMAccountName"])) { Send(s, id, Tlv(0x65, Done())); continue; }
                            var attrs = entry.Select(a => Tlv(0x30, Concat(Str(0x04, a.Key), Tlv(0x31, Str(0x04, a.Value))))).ToArray();
                            // The entry goes out under a fixed DN, with each dictionary pair as
                            // one attribute holding a single string value, followed by a done
                            // message with result 0.
                            Send(s, id, Tlv(0x64, Concat(Str(0x04, "CN=jdoe,DC=example,DC=test"), Tlv(0x30, Concat(attrs)))));
                            Send(s, id, Tlv(0x65, Done()));
                        }
                        else if (opTag == 0x42) return;
                    }
                }
                catch (IOException) { }
        }

        static byte[] Done() { return Concat(new byte[] { 0x0a, 1, 0 }, new byte[] { 4, 0 }, new byte[] { 4, 0 }); }
        static void Send(Stream s, byte[] id, byte[] op) { var m = Tlv(0x30, Concat(id, op)); s.Write(m, 0, m.Length); s.Flush(); }
        static byte[] Str(byte tag, string v) { return Tlv(tag, Encoding.UTF8.GetBytes(v)); }
        static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        static byte[] Tlv(byte tag, byte[] content)
        {
            var len = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length } : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return Concat(new[] { tag }, len, content);
        }

        static int Next(byte[] b, ref int i, out byte[] content)
        {
            int tag = b[i++];
            int len = b[i++];
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | b[i++]; }
            content = new byte[len];
            Array.Copy(b, i, content, 0, len);
            i += len;
            return tag;
        }

        static byte[] Read(Stream s, out int tag)
        {
            // The outer tag is returned through tag; null means the stream ended before or during
            // a message.
            tag = s.ReadByte();
            if (tag < 0) return null;
            int len = s.ReadByte();
            if (len >= 0x80) { int n = len & 0x7f; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | s.ReadByte(); }
            var buf = new byte[len];
            for (int r = 0; r < len;) { int got = s.Read(buf, r, len - r); if (got <= 0) return null; r += got; }
            return buf;
        }

        public void Dispose() { listener.Stop(); lock (clients) clients.ForEach(c => c.Close()); }
    }
}
