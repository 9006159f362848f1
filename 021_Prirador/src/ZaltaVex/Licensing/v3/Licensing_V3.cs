/*
 * Checks a license against network time and loads embedded resources by URI. TimeServerLimit fails
 * validation when the context's EffectiveDate differs from an NTP server's clock by more than an
 * allowed number of seconds. Validate calls MeasureClockSkew, which sends one request per server
 * in turn and returns the skew from the first server that answers. SetBytesTime and GetBytesTime
 * convert between times and the 64-bit NTP timestamp layout, and the limit's settings round-trip
 * through WriteXmlContent and ReadXmlContent. AssemblyResourceHandler maps an asmres URI to a
 * manifest resource stream.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Limit whose settings are the allowed skew in seconds and an optional server list; an empty
    /// list means the built-in server names are tried instead.
    /// </summary>
    [Serializable]
    class TimeServerLimit : Limit
    {
        /// <summary>
        /// Allowed skew in seconds, compared with MeasureClockSkew's result; 1200 is also the
        /// default that WriteXmlContent omits and ReadXmlContent restores.
        /// </summary>
        int allowed = 1200;
        StringCollection addresses = new StringCollection();

        public override string Description
        {
            get { return Messages.GetString("M_TimeServerLimitDescription"); }
        }

        public override string Name
        {
            get { return "TimeServer"; }
        }

        public int AllowedDifference
        {
            get { return allowed; }
            set
            {
                LimitIsSealed();
                Guard.Check(value, 5, "AllowedDifference");
                // OnChange is raised only on an actual change, so assigning the current value is
                // silent.
                if (allowed != value)
                {
                    allowed = value;
                    OnChange("AllowedDifference");
                }
            }
        }

        /// <summary>
        /// There is no setter, so callers edit this list in place; ReadXmlContent clears and
        /// refills this same instance.
        /// </summary>
        public StringCollection Addresses
        {
            get { return addresses; }
        }
        
        public override ValidationResult Validate(ProtectedLicenseContext context)
        {
            // When no server answers, the skew is int.MaxValue, so an unreachable network fails
            // this check rather than passing it.
            if (MeasureClockSkew(context) > allowed)
                return context.RecordNormalError("E_ClockWrong", this);
            return base.Validate(context);
        }

        /// <summary>
        /// Tried in order, and only when Addresses is empty.
        /// </summary>
        static string[] CommonServers = {"time-a.nist.gov", "time-b.nist.gov", "time-a.timefreq.bldrdoc.gov", "time-b.timefreq.bldrdoc.gov", "time-c.timefreq.bldrdoc.gov", "utcnist.colorado.edu", "time.nist.gov", "time-nw.nist.gov", "nist1.datum.com", "nist1.dc.glassey.com", "nist1.ny.glassey.com", "nist1.sj.glassey.com", "nist1.aol-ca.trutime.com", "nist1.aol-va.truetime.com"};
        protected int MeasureClockSkew(ProtectedLicenseContext a)
        {
            IEnumerable servers;
            byte[] ntpData;
            bool exception;

            if (addresses.Count > 0)
                servers = addresses;
            else
                servers = CommonServers;
            // 48 bytes is the NTP packet; the four extra zero bytes are sent with it.
            ntpData = new byte[48 + 4];

            ntpData[0] = 0x1B;
            exception = false;

            foreach (string address in servers)
            {
                UdpClient s = new UdpClient();

                try
                {
                    // Uses the first resolved address on UDP port 123; any failure here or later
                    // moves on to the next server.
                    IPEndPoint ep = new IPEndPoint(Dns.Resolve(address).AddressList[0], 123);
                    s.Connect(ep);

                    Array.Clear(ntpData, 0, ntpData.Length);
                    ntpData[0] = 0x1B; // client, no leap second adjust

                    DateTime clientTime=a.EffectiveDate;

                    // Client time goes into bytes 40 to 47, the transmit timestamp slot, which the
                    // server echoes back at offset 24.
                    SetBytesTime(ntpData, 40, clientTime);

                    s.Send(ntpData, ntpData.Length);

                    ntpData = s.Receive(ref ep);

                    s.Close();

                    // Second reading of EffectiveDate; its distance from clientTime is the round
                    // trip.
                    DateTime clientTime2 = a.EffectiveDate;
                    double serverReceiveTime = GetBytesTime(ntpData, 40);

                    double serverTransmitTime = GetBytesTime(ntpData, 32);
                    double originateTime = GetBytesTime(ntpData, 24);

                    double offset = serverReceiveTime - originateTime;

                    TimeSpan delay = clientTime2 - clientTime;

                    // Result is in whole seconds. Example: offset 24 = 1,000,000 ms, 32 =
                    // 1,005,000, 40 = 1,005,010, round trip 100 ms: offset is 5010, (100 − 10) / 2
                    // = 45, 5010 − 45 = 4965 ms, and the floor of 4.965 is 4.
                    return (int)Math.Abs(Math.Floor((offset - ((delay.TotalMilliseconds - (serverReceiveTime - serverTransmitTime)) / 2)) / 1000));
                }
                catch (Exception e)
                {
                    if (!exception && Util.IsConnectionOfflineException(e, a))
                        exception = true;
                    // Failed servers are skipped; the loop ends by returning at the first usable
                    // reply.
                    continue;
                }
                finally
                {
                    s.Close();
                }
            }
            // Reached only when every server failed.
            return int.MaxValue;
        }

        static void SetBytesTime(byte[] data, int pos, DateTime date)
        {
            // Milliseconds since the NTP era start, 1900-01-01.
            double l = (date - new DateTime(1900, 01, 01)).TotalMilliseconds;

            ulong intpart = (ulong)(l / 1000.0);
            // The fraction of a second is scaled to 32 bits; for example, a 500 ms remainder gives
            // 2^31, or 0x80000000.
            ulong fractpart = (ulong)((l % 1000) * 0x100000000L / 1000.0);

            // Both halves are written big-endian, with seconds in bytes pos to pos+3 and the
            // fraction in pos+4 to pos+7.
            data[pos + 3] = (byte)(intpart & 0xFF);
            data[pos + 2] = (byte)((intpart >> 8) & 0xFF);
            data[pos + 1] = (byte)((intpart >> 16) & 0xFF);
            data[pos + 0] = (byte)((intpart >> 24) & 0xFF);

            data[pos + 7] = (byte)(fractpart & 0xFF);
            data[pos + 6] = (byte)((fractpart >> 8) & 0xFF);
            data[pos + 5] = (byte)((fractpart >> 16) & 0xFF);
            data[pos + 4] = (byte)((fractpart >> 24) & 0xFF);
        }

        static double GetBytesTime(byte[] data, int pos)
        {
            ulong intpart = (uint)((data[pos + 0] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | (data[pos + 3]));
            ulong fractpart = (uint)((data[pos + 4] << 24) | (data[pos + 5] << 16) | (data[pos + 6] << 8) | (data[pos + 7]));

            // Inverse of SetBytesTime, in milliseconds. The fraction is truncated by integer
            // division, so 0x80000000 yields exactly 500 and sub-millisecond parts are dropped.
            return intpart * 1000 + fractpart * 1000 / 0x100000000L;
        }

        public override InitialStage GetCategory(ProtectedLicenseContext context)
        {
            // Always returns the default InitialStage.
            return default(InitialStage);
        }

        protected override bool WriteXmlContent(XmlWriter xml, RetryPolicy mode)
        {
            if (allowed != 1200)
                xml.WriteAttributeString("allowedDifference", allowed.ToString());

            foreach (string server in addresses)
            {
                xml.WriteStartElement("Server");
                xml.WriteAttributeString("address", Util.Encode(server));
                xml.WriteEndElement();
            }
            return true;
        }

        protected override bool ReadXmlContent(XmlReader xml)
        {
            // Clearing first makes a reload replace the list rather than append to it; a missing
            // attribute resets allowed to 1200.
            addresses.Clear();
            string temp = xml.GetAttribute("allowedDifference");
            if (temp != null)
                allowed = Util.ParseSmallInt(temp);
            else
                allowed = 1200;

            // An empty element has no children, so the reader just moves past it.
            if (xml.IsEmptyElement)
            {
                xml.Read();
                return true;
            }

            xml.Read();
            while (!xml.EOF)
            {
                if (xml.IsStartElement())
                {
                    switch (xml.Name)
                    {
                        case "Server":
                            temp = xml.GetAttribute("address");
                            // A Server element without an address makes the whole read fail,
                            // leaving addresses only partly filled.
                            if (temp == null)
                                return false;
                            break;
                        case "Limit":
                            // Limit children go to the shared reader, and the loop continues
                            // without an extra Read here.
                            if (!ReadLimitShared(xml))
                                return false;
                            continue;
                        default:
                            // Unknown elements are skipped along with their subtrees.
                            xml.Skip();
                            continue;
                    }
                    addresses.Add(Util.Decode(temp));
                    xml.Read();
                    continue;
                }
                // Any non-start node, such as the closing tag, is consumed and ends the loop.
                xml.Read();
                break;
            }

            return true;
        }
    }

    /// <summary>
    /// Resolves asmres URIs, where the host names the assembly and the path names the resource.
    /// </summary>
    sealed class AssemblyResourceHandler : ResourceHandlerBase
    {
        public AssemblyResourceHandler()
        {
        }

        public string Scheme
        {
            get { return "asmres"; }
        }

        public bool Navigate
        {
            get { return true; }
        }

        public bool CanNavigateTo(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            return true;
        }

        public Stream GetResourceStream(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            Assembly asm = null;
            try
            {
                // If Assembly.Load on the host throws, the fallback compares the host
                // case-insensitively with the simple names of assemblies already loaded in the
                // current AppDomain.
                asm = Assembly.Load(uri.Host);
                if (asm == null)
                    return null;
            }
            catch
            {
                try
                {
                    // also try with the Name, which is the real name
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (string.Compare(uri.Host, a.GetName().Name, true) == 0)
                        {
                            asm = a;
                            break;
                        }
                    }
                    if (asm == null)
                        return null;
                }
                catch
                {
                    return null;
                }
            }
            
            // Leading slashes and backslashes are skipped, and the remaining separators become
            // dots to match manifest resource naming, so /images/logo.png becomes images.logo.png.
            // PathAndQuery also carries any query text.
            int i = 0;
            while (uri.PathAndQuery.Length > i && (uri.PathAndQuery[i] == '/' || uri.PathAndQuery[i] == '\\'))
                i++;

            string path = uri.PathAndQuery.Substring(i);
            path = path.Replace('/', '.');
            path = path.Replace('\\', '.');
            Stream rss = asm.GetManifestResourceStream(path);
            if (rss != null)
                return rss;

            // can't find the exact one, try EndsWith
            foreach (string str in asm.GetManifestResourceNames())
            {
                // The fallback takes the first resource whose name ends with the path, ignoring
                // case, so images.logo.png matches Demo.images.logo.png. With several matches, the
                // order of GetManifestResourceNames decides.
                if (str.Length >= path.Length && string.Compare(str, str.Length - path.Length, path, 0, path.Length, true) == 0)
                    return asm.GetManifestResourceStream(str);
            }

            return null;
        }
    }
}
