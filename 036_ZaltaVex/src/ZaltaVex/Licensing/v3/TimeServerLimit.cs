/*
 * Checks that the local clock agrees with a network time server. Validate calls MeasureClockSkew
 * and fails with E_ClockWrong when the skew in whole seconds exceeds AllowedDifference, which
 * defaults to 1200. MeasureClockSkew tries the configured Addresses in order, or the built-in list
 * when none are configured, and sends an NTP-style request over UDP port 123. It returns on the
 * first reply; if every server fails it returns int.MaxValue, which fails validation unless
 * AllowedDifference is int.MaxValue. PutDate and GetDate convert between DateTime and the
 * protocol's 64-bit timestamps of seconds plus a 32-bit fraction since 1900. The allowed
 * difference and the addresses are saved by WriteServerXml and loaded by ReadServerXml.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Xml;
namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class TimeServerLimit : Limit
	{
		/// <summary>
		/// 1200 seconds is the default. WriteServerXml omits the attribute at this value, and
		/// ReadServerXml restores 60 * 20 when the attribute is absent.
		/// </summary>
		private int allowedDifference = 1200;
		/// <summary>
		/// Used only when Addresses is empty, and tried in the listed order.
		/// </summary>
		private static readonly string[] GlobalAddresses = new string[]{"time-a.nist.gov", "time-b.nist.gov", "time-a.timefreq.bldrdoc.gov", "time-b.timefreq.bldrdoc.gov", "time-c.timefreq.bldrdoc.gov", "utcnist.colorado.edu", "time.nist.gov", "time-nw.nist.gov", "nist1.datum.com", "nist1.dc.glassey.com", "nist1.ny.glassey.com", "nist1.sj.glassey.com", "nist1.aol-ca.trutime.com", "nist1.aol-va.truetime.com"};
		private StringCollection addresses = new StringCollection();
		/// <summary>
		/// Initializes a new instance of the TimeServerLimit class.
		/// </summary>
		public TimeServerLimit() : base()
		{
		}
		/// <summary>
		/// Gets the limit description.
		/// </summary>
		public override string Description
		{
			get
			{
				return ErrorMessages.GetLocalizedString("M_TimeServerLimitDescription");
			}
		}
		/// <summary>
		/// Gets the limit name.
		/// </summary>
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
				return allowedDifference;
			}
			set
			{
				// Refused once the limit is activated, and checked by Guard.GuardLessThan against
				// 5 before storing. OnNotify fires only on an actual change.
				EnsureNotActivated();
				Guard.GuardLessThan(value, 5, "AllowedDifference");
				if (allowedDifference != value)
				{
					allowedDifference = value;
					OnNotify("AllowedDifference");
				}
			}
		}
		/// <summary>
		///    A collection of the servers to query. If none are listed, the built-in public time servers
		///    are used.
		/// </summary>
		public StringCollection Addresses
		{
			get
			{
				return addresses;
			}
		}
		/// <summary>
		///     Validates the limit.
		/// </summary>
		/// <param name="context">
		///     The current <see cref="ValidationContext">ValidationContext</see>.
		/// </param>
		public override ValidationResult Validate(ValidationContext context)
		{
			if (MeasureClockSkew(context) > this.allowedDifference)
				return context.AddValidationError("E_ClockWrong", this);
			return base.Validate(context);
		}
		/// <summary>
		/// Queries a server for the time.
		/// </summary>
		/// <returns>
		///     The number of seconds different from the server time.
		/// </returns>
		protected int MeasureClockSkew(ValidationContext context)
		{
			IEnumerable servers;
			if (addresses.Count == 0)
				servers = GlobalAddresses;
			else
				servers = addresses;
			// A 52-byte buffer, cleared and refilled before each server attempt.
			byte[] bytes = new byte[48 + 4];
			bytes[0] = 27;
			bool onlyFormatExceptions = false;
			foreach (string address in servers)
			{
				UdpClient client = new UdpClient();
				try
				{
					// Only the first DNS address is used. Any failure while resolving, connecting,
					// sending or receiving is caught below, and the next server is tried.
					var addr = System.Net.Dns.Resolve(address).AddressList[0];
					System.Net.IPEndPoint destination = new System.Net.IPEndPoint(addr, 123);
					client.Connect(destination);
					Array.Clear(bytes, 0, bytes.Length);
					//Set protocol version
					bytes[0] = 27;
					// The local send time is written at offset 40 as the transmit timestamp. The
					// server echoes it back as the originate timestamp.
					System.DateTime origTime = context.ValidationTimeUtc;
					// Send message to Server
					PutDate(bytes, 40, origTime);
					client.Send(bytes, bytes.Length);
					bytes = client.Receive(ref destination);
					client.Close();
					System.DateTime newTime = context.ValidationTimeUtc;
					// Reads reply offsets 40, 32 and 24, which in the NTP layout are the server
					// transmit time, the server receive time and the echoed originate time, all in
					// milliseconds.
					double recvTime = GetDate(bytes, 40);
					double authenTime = GetDate(bytes, 32);
					double reqTime = GetDate(bytes, 24);
					double ptpDelay = recvTime - reqTime;
					double localDelay = (newTime - origTime).TotalMilliseconds - (recvTime - authenTime); // Round trip minus the server's processing time.
					// Example: the server transmits 1060 ms after the echoed origin, the server
					// spent 10 ms between receive and transmit, and the local round trip took 120
					// ms. Then localDelay is 110 and diff = (1060 - 55) / 1000 = 1.005 seconds.
					double diff = (ptpDelay - localDelay / 2) / 1000;
					// Floored before taking the absolute value. For example, -0.3 becomes -1,
					// which is reported as 1 second.
					return (int)Math.Abs(Math.Floor(diff));
				}
				catch (Exception exc)
				{
					if (!onlyFormatExceptions && global::LicenseEnvironment.IsFormattingError(exc, context))
						onlyFormatExceptions = true;
				}
				finally
				{
					// Runs on every path, so the UDP client is closed even when an attempt throws.
					client.Close();
				}
			}
			return int.MaxValue;
		}
		/// <summary>
		///    Puts a date in binary form into a byte array.
		/// </summary>
		private static void PutDate(byte[] data, int index, System.DateTime time)
		{
			// Example: 1500 ms after 1900-01-01 gives whole seconds 1 and fraction 500 * 2^32 /
			// 1000 = 0x80000000. These are written big-endian as 00 00 00 01 80 00 00 00.
			double ms = (time - (new System.DateTime(1900, 1, 1))).TotalMilliseconds;
			ulong wholeSeconds = (ulong)(ms / 1000);
			ulong fracSeconds = (ulong)((ms % 1000) * 0x100000000L / 1000);
			data[index + 3] = (byte)(wholeSeconds & 0xff);
			data[index + 2] = (byte)((wholeSeconds >> 8) & 0xff);
			data[index + 1] = (byte)((wholeSeconds >> 16) & 0xff);
			data[index] = (byte)((wholeSeconds >> 24) & 0xff);
			data[index + 7] = (byte)(fracSeconds & 0xff);
			data[index + 6] = (byte)((fracSeconds >> 8) & 0xff);
			data[index + 5] = (byte)((fracSeconds >> 16) & 0xff);
			data[index + 4] = (byte)((fracSeconds >> 24) & 0xff);
		}
		/// <summary>
		///    Gets a date in binary format from a byte array.
		/// </summary>
		private static double GetDate(byte[] data, int index)
		{
			ulong lSeconds = (uint)(data[index + 0] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3]);
			ulong lFraction = (uint)(data[index + 4] << 24 | data[index + 5] << 16 | data[index + 6] << 8 | data[index + 7]);
			// Reverses PutDate in milliseconds. The example bytes give 1000 + 2,147,483,648 * 1000
			// / 2^32 = 1500.
			return ((lSeconds * 1000) + (lFraction * 1000 / 0x100000000L));
		}
		/// <inheritdoc />
		public override EvaluationResult GetServerState(ValidationContext context)
		{
			return EvaluationResult.NotApplicable;
		}
		protected override bool WriteServerXml(XmlWriter xwr, SerializationContext workspace)
		{
			// The default is omitted so that ReadServerXml falls back to it.
			if (allowedDifference != 1200)
				xwr.WriteAttributeString("allowedDifference", allowedDifference.ToString());
			foreach (string address in addresses)
			{
				xwr.WriteStartElement("Server");
				xwr.WriteAttributeString("address", global::LicenseEnvironment.AttributeEncode(address));
				xwr.WriteEndElement();
			}
			return true;
		}
		protected override bool ReadServerXml(XmlReader xre)
		{
			// Cleared first so that reading again replaces the address list instead of appending
			// to it.
			addresses.Clear();
			string ms = xre.GetAttribute("allowedDifference");
			if (ms != null)
				allowedDifference = global::LicenseEnvironment.ToInt(ms);
			else
				allowedDifference = (60 * 20);
			if (xre.IsEmptyElement)
			{
				xre.Read();
				return true;
			}
			xre.Read();
			// The same child loop as TimeLimit.ReadFromXml. Server elements without an address
			// fail the read, Limit elements go to ReadLimitFromXml, and the end tag stops the
			// loop.
			while (!xre.EOF)
			{
				if (xre.IsStartElement())
				{
					switch (xre.Name)
					{
						case "Server":
							ms = xre.GetAttribute("address");
							if (ms == null)
								return false;
							break;
						case "Limit":
							if (ReadLimitFromXml(xre))
								continue;
							return false;
						default:
							xre.Skip();
							continue;
					}
					addresses.Add(global::LicenseEnvironment.AttributeDecode(ms));
					xre.Read();
				}
				else
				{
					xre.Read();
					break;
				}
			}
			return true;
		}
	}
}
