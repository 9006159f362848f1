/*
 * Checks the local clock against network time servers. It sends one NTP-format UDP request to each
 * configured address in turn, or to a built-in host list when none are set. The first reply gives
 * the clock offset in whole seconds, and Validate fails with E_ClockWrong when that offset exceeds
 * AllowedDifference (1200 seconds by default). The server list and any non-default tolerance are
 * stored as XML by ɥ and restored by ɦ.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml;

    [Serializable]
    internal class TimeServerLimit : Limit
    {
        // Fields
        private int allowedDifference = 0x4b0;
        private static readonly string[] DefaultServers = new string[] { "time-a.nist.gov", "time-b.nist.gov", "time-a.timefreq.bldrdoc.gov", "time-b.timefreq.bldrdoc.gov", "time-c.timefreq.bldrdoc.gov", "utcnist.colorado.edu", "time.nist.gov", "time-nw.nist.gov", "nist1.datum.com", "nist1.dc.glassey.com", "nist1.ny.glassey.com", "nist1.sj.glassey.com", "nist1.aol-ca.trutime.com", "nist1.aol-va.truetime.com" };
        private StringCollection addresses = new StringCollection();

        // Methods
        public TimeServerLimit()
        {
        }

        // Properties
        public override string Description
        {
            get
            {
                return ʊ.ɐ("M_TimeServerLimitDescription");
            }
        }

        public override string Name
        {
            get
            {
                return "TimeServer";
            }
        }

        public int AllowedDifference
        {
            get
            {
                return this.allowedDifference;
            }
            set
            {
                base.ɝ();
                ɽ.ɕ(value, 5, "AllowedDifference");
                if (this.allowedDifference != value)
                {
                    this.allowedDifference = value;
                    base.ɑ("AllowedDifference");
                }
            }
        }

        public StringCollection Addresses
        {
            get
            {
                return this.addresses;
            }
        }

        // Methods
        public override ValidationResult Validate(ɚ context)
        {
            if (this.ɐ(context) > this.allowedDifference)
            {
                return context.ɢ("E_ClockWrong", this);
            }

            return base.Validate(context);
        }

        // Internal Methods
        protected int ɐ(ɚ context)
        {
            System.Collections.IEnumerable enumerable2;
            // Any configured address replaces the whole built-in list rather than adding to it.
            if (this.addresses.Count != 0)
                enumerable2 = this.addresses;
            else
                enumerable2 = DefaultServers;

            // A 48-byte NTP packet is sent to UDP port 123. Its first byte marks it as a client
            // request, and the local send time goes in the transmit field at offset 40.
            byte[] data = new byte[0x34];
            data[0] = 0x1b;
            bool network = false;
            foreach (string str in enumerable2)
            {
                UdpClient client = new UdpClient();
                try
                {
                    IPEndPoint remoteEP = new IPEndPoint(Dns.Resolve(str).AddressList[0], 0x7b);
                    client.Connect(remoteEP);

                    global::System.Array.Clear(data, 0, data.Length);
                    data[0] = 0x1b;

                    // context.af_ is read just before sending (T1) and again after the reply (T4).
                    // The reply's originate (24), receive (32) and transmit (40) fields are read
                    // as milliseconds, where originate echoes T1.
                    DateTime time = context.af_;
                    WriteTimestamp(data, 40, time);

                    client.Send(data, data.Length);
                    data = client.Receive(ref remoteEP);
                    client.Close();

                    DateTime time2 = context.af_;
                    double num5 = ReadTimestamp(data, 40);
                    double num2 = ReadTimestamp(data, 0x20);
                    double num3 = ReadTimestamp(data, 0x18);
                    double exDstTime = num5 - num3;
                    TimeSpan span = (TimeSpan)(time2 - time);

                    // The offset is (transmit − originate) minus half of the network delay, where
                    // the delay is the round trip less the server's hold time. For example, with
                    // T1 = 0, receive = 5050, transmit = 5060 and T4 = 110, the delay is 100,
                    // giving 5060 − 50 = 5010 ms, or 5 seconds.
                    return (int)Math.Abs(Math.Floor((double)(((double)((exDstTime - ((span.TotalMilliseconds - (num5 - num2)) / 2.0)))) / 1000.0)));
                }
                catch (Exception exception)
                {
                    // A failing server just moves the loop on to the next one. The network flag
                    // only makes sure ʍ.ɲ accepts at most one exception.
                    if (!network && ʍ.ɲ(exception, context))
                        network = true;
                }
                finally
                {
                    client.Close();
                }
            }
            // With no server answering, int.MaxValue exceeds any tolerance, so Validate fails.
            return 0x7fffffff;
        }

        /// <summary>
        /// Writes a 64-bit big-endian NTP timestamp: whole seconds since 1900 in four bytes, then
        /// the millisecond remainder scaled to a 2^32 fraction. For example, 1500 ms gives seconds
        /// 1 and fraction 0x80000000.
        /// </summary>
        private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            double num = (double)(time - new DateTime(1900, 1, 1)).TotalMilliseconds;
            ulong num2 = (ulong)(num / 1000.0);
            ulong num3 = (ulong)(((num % 1000.0) * 4.294967296E+09) / 1000.0);
            buffer[offset + 3] = (byte)(num2 & 0xffL);
            buffer[offset + 2] = (byte)((num2 >> 8) & 0xffL);
            buffer[offset + 1] = (byte)((num2 >> 0x10) & 0xffL);
            buffer[offset] = (byte)((num2 >> 0x18) & 0xffL);
            buffer[offset + 7] = (byte)(num3 & 0xffL);
            buffer[offset + 6] = (byte)((num3 >> 8) & 0xffL);
            buffer[offset + 5] = (byte)((num3 >> 0x10) & 0xffL);
            buffer[offset + 4] = (byte)((num3 >> 0x18) & 0xffL);
        }

        /// <summary>
        /// This is the inverse of WriteTimestamp, returning milliseconds. The integer division
        /// drops anything below one millisecond.
        /// </summary>
        private static double ReadTimestamp(byte[] buffer, int offset)
        {
            ulong num2 = (uint)(((buffer[offset] << 0x18) | (buffer[offset + 1] << 0x10)) | (buffer[offset + 2] << 8)) | ((uint)buffer[offset + 3]);
            ulong num = (uint)(((buffer[offset + 4] << 0x18) | (buffer[offset + 5] << 0x10)) | (buffer[offset + 6] << 8)) | ((uint)buffer[offset + 7]);
            return (double)((num2 * 1000ul) + ((num * 1000ul) / ((ulong)0x100000000L)));
        }

        public override ɶ ɧ(ɚ context)
        {
            return ɶ.ɐ;
        }

        protected override bool ɥ(XmlWriter writer, ɘ args)
        {
            if (this.allowedDifference != 0x4b0)
                writer.WriteAttributeString("allowedDifference", this.allowedDifference.ToString());

            foreach (string str in this.addresses)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", ʍ.ɭ(str));
                writer.WriteEndElement();
            }

            return true;
        }

        protected override bool ɦ(XmlReader reader)
        {
            // The list is cleared first so that re-reading a limit does not add duplicate servers.
            this.addresses.Clear();

            string str = reader.GetAttribute("allowedDifference");
            if (str != null)
                this.allowedDifference = ʍ.ɫ(str);
            else
                this.allowedDifference = 0x4b0;
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Server":
                            str = reader.GetAttribute("address");
                            if (str == null)
                                return false;

                            this.addresses.ɐ(ʍ.ɮ(str));
                            reader.Read();
                            continue;

                        case "Limit":
                            if (this.ɚ(reader))
                                continue;
                            return false;
                    }

                    reader.Skip();
                    continue;
                }

                reader.Read();
                break;
            }

            return true;
        }
    }
}
