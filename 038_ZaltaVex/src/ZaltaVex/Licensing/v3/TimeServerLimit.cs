/*
 * A limit that compares the license context's clock with network time servers over a UDP
 * time-protocol exchange, and fails validation with E_ClockWrong when the offset is more than
 * AllowedDifference seconds. Validate calls QueryTimeOffset, which tries each address in turn and
 * returns the offset from the first server that answers. When none answers it returns
 * int.MaxValue, so unreachable servers also fail validation. WriteTimestamp and ReadTimestamp
 * convert between DateTime and the 64-bit big-endian timestamp counted from 1900. WriteToXml and
 * ReadFromXml persist the allowed difference and the address list as Server child elements.
 */
using SecureLicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
namespace ZaltaVex.Licensing.v3
{
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices.ActiveDirectory;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.Web.Management;
    using System.Web.Security;
    using System.Windows.Forms;
    using System.Xml;

    [Serializable]
    public class TimeServerLimit : Limit
    {
        /// <summary>
        /// Seconds of clock offset tolerated. 1200 is the default, and WriteToXml omits the
        /// attribute when the value equals it.
        /// </summary>
        private int allowedDifference = 0x4b0;
        private StringCollection addresses = new StringCollection();
        [NonSerialized, SuppressMessage("Microsoft.Security", "CA2105:ArrayFieldsShouldNotBeReadOnly")]
        private static readonly string[] DefaultTimeServers = new string[] { "time-a.nist.gov", "time-b.nist.gov", "time-a.timefreq.bldrdoc.gov", "time-b.timefreq.bldrdoc.gov", "time-c.timefreq.bldrdoc.gov", "utcnist.colorado.edu", "time.nist.gov", "time-nw.nist.gov", "nist1.datum.com", "nist1.dc.glassey.com", "nist1.ny.glassey.com", "nist1.sj.glassey.com", "nist1.aol-ca.trutime.com", "nist1.aol-va.truetime.com" };

        public override string Description
        {
            get
            {
                return SR.GetString("M_TimeServerLimitDescription", new object[0]);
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
                this.AssertNotReadOnly();
                // Checked against a minimum of 5 seconds; OnChanged fires only when the value
                // actually changes.
                Check.GreaterThanEqual(value, 5, "AllowedDifference");
                if (this.allowedDifference != value)
                {
                    this.allowedDifference = value;
                    this.OnChanged("AllowedDifference");
                }
            }
        }

        /// <summary>
        /// The collection is returned directly, so callers edit it in place without
        /// AssertNotReadOnly or OnChanged.
        /// </summary>
        public StringCollection Addresses
        {
            get
            {
                return this.addresses;
            }
        }

        public override ValidationResult Validate(SecureLicenseContext context)
        {
            // The comparison is strictly greater, so an offset equal to AllowedDifference passes
            // on to the base validation.
            if (this.QueryTimeOffset(context) > this.allowedDifference)
            {
                return context.ReportError("E_ClockWrong", this, new object[0]);
            }
            return base.Validate(context);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected int QueryTimeOffset(SecureLicenseContext context)
        {
            IEnumerable servers;
            // Explicit addresses take priority. Otherwise the comma-separated app setting is used,
            // or the local host when the setting is absent. Entries aren't trimmed, so a space
            // after a comma stays part of the host name.
            if (this.addresses.Count != 0)
            {
                servers = this.addresses;
            }
            else
            {
                servers = (System.Configuration.ConfigurationManager.AppSettings["Prirador.TimeServer"] ?? "127.0.0.1").Split(',');
            }
            byte[] array = new byte[0x34];
            array[0] = 0x1b;
            bool flag = false;
            foreach (string str in servers)
            {
                UdpClient client = new UdpClient();
                try
                {
                    client.Client.ReceiveTimeout = 5000;
                    IPHostEntry entry = Dns.Resolve(str);
                    // Uses the first resolved address and UDP port 123, the NTP port. The 5-second
                    // receive timeout bounds each attempt.
                    IPEndPoint remoteEP = new IPEndPoint(entry.AddressList[0], 0x7b);
                    client.Connect(remoteEP);
                    // The buffer is cleared and its first byte set again on every pass, because
                    // Receive replaces the array with the server's reply.
                    Array.Clear(array, 0, array.Length);
                    array[0] = 0x1b;
                    // t0 is read from the license context's clock, not the system clock directly.
                    // It is sent at offset 40 and the server echoes it back at offset 24.
                    DateTime t0 = context.CurrentDateAndTime;
                    WriteTimestamp(array, 40, t0);
                    client.Send(array, array.Length);
                    array = client.Receive(ref remoteEP);
                    client.Close();
                    DateTime t3 = context.CurrentDateAndTime;
                    double num = ReadTimestamp(array, 40);
                    double num2 = ReadTimestamp(array, 0x20);
                    double num3 = ReadTimestamp(array, 0x18);
                    // All values are in milliseconds. The offset is server transmit time minus the
                    // echoed send time, less half the round trip after removing the server's
                    // processing time. E.g. t0=0, server receive 10000, server transmit 10002,
                    // t3=40: round trip 40-2=38, offset 10002-0-19=9983 ms.
                    double num5 = (num - num3) - (((t3 - t0).TotalMilliseconds - (num - num2)) / 2.0);
                    // Floor is applied before Abs, so negative offsets round away from zero: 9983
                    // ms gives 9 s, but -500 ms gives 1 s.
                    return (int) Math.Abs(Math.Floor((double) (num5 / 1000.0)));
                }
                catch (Exception exception)
                {
                    // Only the first exception that ReportException accepts is reported. Later
                    // failures are swallowed and the next address is tried.
                    if (!flag && Toolbox.ReportException(exception, context))
                    {
                        flag = true;
                    }
                }
                finally
                {
                    client.Close();
                }
            }
            // Reached when no server answered; int.MaxValue exceeds any allowed difference, so
            // Validate fails.
            return 0x7fffffff;
        }

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            // Milliseconds since 1900-01-01 are split into whole seconds and a fraction scaled to
            // 2^32, both written big-endian. E.g. a 500 ms fraction becomes 0x80000000. Any
            // seconds above 32 bits are cut off by the masks.
            double totalMilliseconds = (time - new DateTime(0x76c, 1, 1)).TotalMilliseconds;
            ulong num2 = (ulong) (totalMilliseconds / 1000.0);
            ulong num3 = (ulong) (((totalMilliseconds % 1000.0) * 4.294967296E+09) / 1000.0);
            buffer[offset + 3] = (byte) (num2 & ((ulong) 0xff));
            buffer[offset + 2] = (byte) ((num2 >> 8) & ((ulong) 0xff));
            buffer[offset + 1] = (byte) ((num2 >> 0x10) & ((ulong) 0xff));
            buffer[offset] = (byte) ((num2 >> 0x18) & ((ulong) 0xff));
            buffer[offset + 7] = (byte) (num3 & ((ulong) 0xff));
            buffer[offset + 6] = (byte) ((num3 >> 8) & ((ulong) 0xff));
            buffer[offset + 5] = (byte) ((num3 >> 0x10) & ((ulong) 0xff));
            buffer[offset + 4] = (byte) ((num3 >> 0x18) & ((ulong) 0xff));
        }

        private static double ReadTimestamp(byte[] buffer, int offset)
        {
            // Reverses WriteTimestamp and returns milliseconds: seconds times 1000, plus the
            // fraction times 1000 divided by 2^32. Integer division drops the part below a
            // millisecond before the conversion to double.
            ulong num = (uint) ((((buffer[offset] << 0x18) | (buffer[offset + 1] << 0x10)) | (buffer[offset + 2] << 8)) | buffer[offset + 3]);
            ulong num2 = (uint) ((((buffer[offset + 4] << 0x18) | (buffer[offset + 5] << 0x10)) | (buffer[offset + 6] << 8)) | buffer[offset + 7]);
            return ((double) ((num * ((ulong) 0x3e8)) + ((num2 * ((ulong) 0x3e8)) / 0x100000000L)));
        }

        public override PeekResult Peek(SecureLicenseContext context)
        {
            // No server is queried here; the result is always Unknown.
            return PeekResult.Unknown;
        }

        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType state)
        {
            if (this.allowedDifference != 0x4b0)
            {
                writer.WriteAttributeString("allowedDifference", this.allowedDifference.ToString());
            }
            foreach (string str in this.addresses)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", Toolbox.XmlEncode(str));
                writer.WriteEndElement();
            }
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ReadFromXml(XmlReader reader)
        {
            // State is reset first, so a document without the attribute or Server elements doesn't
            // keep earlier values. The field is assigned directly, which skips the setter's
            // minimum check and OnChanged.
            this.addresses.Clear();
            string attribute = reader.GetAttribute("allowedDifference");
            if (attribute != null)
            {
                this.allowedDifference = Toolbox.FastParseInt32(attribute);
            }
            else
            {
                this.allowedDifference = 0x4b0;
            }
            // A self-closing element has no children; the reader moves past it and the read
            // succeeds.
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
                    string name = reader.Name;
                    if (name != null)
                    {
                        if (!(name == "Server"))
                        {
                            // Limit children go to ReadChildLimit. On success the loop goes on
                            // from wherever that call left the reader; on failure the whole read
                            // fails.
                            if (name == "Limit")
                            {
                                if (this.ReadChildLimit(reader))
                                {
                                    continue;
                                }
                                return false;
                            }
                        }
                        else
                        {
                            attribute = reader.GetAttribute("address");
                            if (attribute == null)
                            {
                                // A Server element without an address fails the whole read.
                                return false;
                            }
                            this.addresses.Add(Toolbox.XmlDecode(attribute));
                            reader.Read();
                            continue;
                        }
                    }
                    // Unrecognised elements are skipped along with their content.
                    reader.Skip();
                    continue;
                }
                // The first node that isn't a start element, normally the closing tag, is consumed
                // and ends the loop.
                reader.Read();
                break;
            }
            return true;
        }
    }
}
