/*
 * Checks that this computer's clock is close to a network time server's clock, and fails
 * validation when the gap is too large. Validate calls GetClockOffset, which sends a UDP request
 * to port 123 of each configured host in turn, or of the built-in host list when none are
 * configured. It returns at the first reply that can be decoded. SetHighOrder and GetHighOrder
 * convert between DateTime values and the 8-byte big-endian timestamps in the packet.
 * WriteLimitXml and ReadLimitXml round-trip the allowed difference and the encrypted server
 * addresses.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{

    /// <summary>
    /// Ensures that the computer clock is correct
    /// </summary>
    /// <remarks>The Validate method attempts to contact each server in <see cref="Addresses"/> until it gets a response or the list is empty.
    /// If there is a response, the clock difference between this computer and the time server is compared to <see cref="AllowedDifference"/> and
    /// Validation fails if the difference is greater than this value.</remarks>
    [Serializable]
    internal class TimeServerLimit : Limit
    {
        /// <summary>
        /// Host names used only when Addresses is empty; GetClockOffset tries them in this order
        /// and stops at the first one that answers.
        /// </summary>
        static readonly string[] DefaultServers = new string[] {
				"time-a.nist.gov", 
				"time-b.nist.gov", 
				"time-a.timefreq.bldrdoc.gov",
				"time-b.timefreq.bldrdoc.gov",
				"time-c.timefreq.bldrdoc.gov",
				"utcnist.colorado.edu",
				"time.nist.gov",
				"time-nw.nist.gov",
				"nist1.datum.com",
				"nist1.dc.glassey.com",
				"nist1.ny.glassey.com",
				"nist1.sj.glassey.com",
				"nist1.aol-ca.trutime.com",
				"nist1.aol-va.truetime.com",
			};



        /// <summary>
        /// Default of 1200 seconds; WriteLimitXml omits the attribute at this value and
        /// ReadLimitXml falls back to it when the attribute is absent, so all three places must
        /// agree.
        /// </summary>
        int allowedDifference = 1200;
        /// <summary>
        /// Gets or sets max allowable difference in seconds between this computer and a time server
        /// </summary>
        public int AllowedDifference
        {
            get { return allowedDifference; }
            set
            {
                AssertNotReadOnly();
                Guard.ThrowIfLessThan(value, 5, "AllowedDifference");
                // Assigning the current value again raises no PropertyChanged notification.
                if (allowedDifference != value)
                {
                    allowedDifference = value;
                    OnPropertyChanged("AllowedDifference");
                }
            }
        }
        /// <summary>
        /// Created once and exposed without a setter, so callers edit the list in place;
        /// ReadLimitXml clears it before refilling it from XML.
        /// </summary>
        StringCollection addresses = new StringCollection();
        /// <summary>
        /// Gets list of time server IP addresses or host names to contact
        /// </summary>
        public StringCollection Addresses
        {
            get { return addresses; }
        }



        public override string Description
        {
            get { return LicenseLog.Format("M_TimeServerLimitDescription", new object[0]); }
        }
        public override string Name
        {
            get { return "TimeServer"; }
        }
        public override ValidationResult Validate(LicenseContext2 context)
        {
            // The test is strictly greater-than, so an offset equal to AllowedDifference passes;
            // when no server answers, GetClockOffset returns int.MaxValue, which exceeds any
            // allowed value and so fails.
            if (GetClockOffset(context) > allowedDifference) return context.Invalid("E_ClockWrong", this, new object[0]);
            return base.Validate(context);
        }

        protected int GetClockOffset(LicenseContext2 context)
        {
            // A non-empty Addresses list replaces the built-in hosts entirely rather than adding
            // to them.
            var servers = addresses.Count == 0 ? DefaultServers : (IEnumerable)addresses;

            byte[] buffer = new byte[52];
            buffer[0] = 0x1B;
            bool flag = false;
            foreach (string host in servers)
            {
                var sock = new UdpClient();
                try
                {
                    // Only the first address from DNS is used; a lookup, send or receive failure
                    // for this host is caught below, and the loop moves on to the next host.
                    var end = new IPEndPoint(Dns.Resolve(host).AddressList[0], 123);

                    sock.Connect(end);
                    // Each attempt starts from a zeroed request with the same first byte, then
                    // stamps the local send time into the eight bytes at offset 40.
                    System.Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 0x1B;
                    var tbegin = context.Now;
                    SetHighOrder(buffer, 40, tbegin);
                    //send the buffer
                    sock.Send(buffer, buffer.Length);
                    //receive response
                    buffer = sock.Receive(ref end);
                    sock.Close();
                    // The span from tbegin to tend is the local round-trip time of the request, in
                    // the same millisecond units the formula below uses.
                    var tend = context.Now;

                    // Each value is milliseconds since 1900, read from the reply at offsets 40, 32
                    // and 24.
                    var ts = (double)GetHighOrder(buffer, 40);
                    var tr = (double)GetHighOrder(buffer, 32);
                    var td = (double)GetHighOrder(buffer, 24);
                    // The result is whole seconds, floored before the absolute value is taken.
                    // With ts - td = 5000, a round trip of 200 and ts - tr = 20, the value is 5000
                    // - (200 - 20) / 2 = 4910 ms, giving 4. The mirror case of -4910 ms gives 5.
                    var result = (int)Math.Abs(Math.Floor((ts - td - ((tend - tbegin).TotalMilliseconds - (ts - tr)) / 2) / 1000));
                    return result;
                }
                catch (Exception e)
                {
                    // Exceptions are swallowed so that one unreachable host or unusable reply does
                    // not stop the search.
                    if (!flag && XmlValueConverter.IsFatal(e, context)) flag = true;
                }
                finally
                {
                    sock.Close();
                }
            }
            // Reached only when every host failed.
            return int.MaxValue;
        }

        /// <summary>
        /// Writes whole seconds since 1900 into the first four bytes and the leftover fraction,
        /// scaled to 2^32, into the next four, both big-endian. For example, 1.5 s gives 1 and
        /// 0x80000000.
        /// </summary>
        static void SetHighOrder(byte[] buffer, int offset, DateTime dt)
        {
            var baseDate = new DateTime(1900, 1, 1);
            var ts = dt - baseDate;
            var msOfHighOrder = (ulong)(ts.TotalMilliseconds / 1000);
            var msOfLowOrder = (ulong)((ts.TotalMilliseconds % 1000 * (UInt32.MaxValue + 1.0)) / 1000);
            buffer[offset] = (byte)((msOfHighOrder >> 24) & 0xff);
            buffer[offset + 1] = (byte)((msOfHighOrder >> 16) & 0xff);
            buffer[offset + 2] = (byte)((msOfHighOrder >> 8) & 0xff);
            buffer[offset + 3] = (byte)(msOfHighOrder & 0xff);

            buffer[offset + 4] = (byte)((msOfLowOrder >> 24) & 0xff);
            buffer[offset + 5] = (byte)((msOfLowOrder >> 16) & 0xff);
            buffer[offset + 6] = (byte)((msOfLowOrder >> 8) & 0xff);
            buffer[offset + 7] = (byte)(msOfLowOrder & 0xff);
        }

        /// <summary>
        /// Rebuilds the same two 32-bit halves and returns milliseconds: high * 1000 plus low *
        /// 1000 / 2^32, with integer division dropping sub-millisecond parts. For example, low
        /// 0x80000000 adds 500.
        /// </summary>
        static double GetHighOrder(byte[] buffer, int start)
        {
            var highOrder = (UInt32)(((UInt32)buffer[start]) << 24 |
                ((UInt32)buffer[start + 1]) << 16 |
            ((UInt32)buffer[start + 2]) << 8 |
            ((UInt32)buffer[start + 3]));
            UInt32 lowOrder = (((uint)((uint)buffer[start + 4]) << 24) |
                ((uint)((uint)buffer[start + 5]) << 16) |
                ((uint)((uint)buffer[start + 6]) << 8) |
                ((uint)((uint)buffer[start + 7])));
            return highOrder * 1000UL + lowOrder * 1000UL / ((ulong)UInt32.MaxValue + 1);
        }



        /// <summary>
        /// Reports RetryPolicy.None whatever the context.
        /// </summary>
        public override RetryPolicy GetStatus(LicenseContext2 context)
        {
            return RetryPolicy.None;
        }

        /// <summary>
        /// Attributes are written before any Server child element, because XmlWriter accepts
        /// attributes only before element content.
        /// </summary>
        protected override bool WriteLimitXml(XmlWriter xml, SyncState data)
        {
            if (allowedDifference != 1200) xml.WriteAttributeString("allowedDifference", allowedDifference.ToString());
            foreach (string addr in addresses)
            {
                xml.WriteStartElement("Server");
                xml.WriteAttributeString("address", XmlValueConverter.Encrypt(addr));
                xml.WriteEndElement();
            }
            return true;
        }
        protected override bool ReadLimitXml(XmlReader xml)
        {
            // Clearing first keeps a second read from appending to addresses left by an earlier
            // one.
            addresses.Clear();
            string val = xml.GetAttribute("allowedDifference");
            // Assigned to the field directly, so the setter's minimum check and OnPropertyChanged
            // do not run on load.
            if (val != null) allowedDifference = XmlValueConverter.ParseInt(val);
            else allowedDifference = 1200;
            // A self-closing element has no Server children; it is consumed and the read succeeds.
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
                            val = xml.GetAttribute("address");
                            // A Server element without an address attribute makes the whole read
                            // fail.
                            if (val == null) return false;
                            addresses.Add(XmlValueConverter.Decrypt(val));
                            xml.Read();
                            break;
                        case "Limit":
                            // Nested Limit elements go to ReadChildLimit, and its failure fails
                            // this read.
                            if (ReadChildLimit(xml)) break;
                            return false;
                        default:
                            // Unknown elements are skipped together with their content.
                            xml.Skip();
                            break;
                    }
                }
                else
                {
                    // The first non-start node, normally this limit's end tag, is consumed and
                    // ends the loop.
                    xml.Read();
                    break;
                }
            }
            return true;
        }
    }
}
