/*
 * Checks that the validation clock agrees with network time. Validate asks QueryNtpOffset for the
 * offset in seconds and invalidates with E_ClockWrong when it exceeds AllowedDifference.
 * QueryNtpOffset tries the configured Addresses, or the built-in host list when none are
 * configured. It sends one NTP request per host over UDP port 123 and returns on the first reply.
 * SetDate and GetDate convert between DateTime and the big-endian NTP timestamp of seconds and
 * 2^32 fractions since 1900. WriteToXml and ReadFromXml round-trip the allowed difference and the
 * server list, storing addresses as Base64.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Xml;
using System.Net.Sockets;
using System.Net;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class TimeServerLimit : Limit
	{
		public override string Description
		{
			get	{ return LicenseMessages.GetString("M_TimeServerLimitDescription"); }
		}

		public override string Name
		{
			get	{ return "TimeServer"; }
		}

		/// <summary>
		/// Allowed clock offset in seconds, compared with QueryNtpOffset's result; the value passes
		/// ArgumentGuard.CheckIntRange first, and only an actual change raises RevocationChanged.
		/// </summary>
		public int AllowedDifference
		{
			get	{ return _allowedDifference; }
			set
			{
				CheckCanChange();
				ArgumentGuard.CheckIntRange(value, 5, "AllowedDifference");
				if (_allowedDifference != value)
				{
					_allowedDifference = value;
					RevocationChanged("AllowedDifference");
				}
			}
		}

		/// <summary>
		/// Caller-editable server list; while it is empty QueryNtpOffset falls back to _ntpServers.
		/// </summary>
		public StringCollection Addresses
		{
			get	{ return _addresses; }
		}
	
		public override ValidationResult Validate(LicenseValidator context)
		{
			// When no host answers, QueryNtpOffset returns int.MaxValue, which is greater than any
			// int allowed difference, so validation fails.
			if (QueryNtpOffset(context) > _allowedDifference)
				return context.Invalidate("E_ClockWrong", this);

			return base.Validate (context);
		}

		protected int QueryNtpOffset(LicenseValidator context)
		{
			IEnumerable sources;
			if (_addresses.Count == 0)
				sources = _ntpServers;
			else
				sources = _addresses;

			// Room for the 48-byte NTP message plus four extra bytes, all of which are sent.
			byte[] ntpData = new byte[48 + 4];
			ntpData[0] = 27;

			// Set once LicenseConverter.IsException accepts an exception, after which later
			// failures are no longer passed to it; every failure still moves on to the next host.
			bool getExceptions = false;
			foreach (string ntpserver in sources)
			{
				UdpClient socket = new UdpClient();
				try
				{
					// Only the first resolved address of each host is tried.
					IPAddress host = Dns.Resolve(ntpserver).AddressList[0];

					IPEndPoint endPoint = new IPEndPoint(host, 123);
					socket.Connect(endPoint);

					// The buffer is reset on each attempt so only the header byte and the transmit
					// timestamp are set.
					Array.Clear(ntpData, 0, ntpData.Length);
					ntpData[0] = 0x1B;
					DateTime localTime = context.clock;
					// The local send time goes into the transmit field at offset 40; the server
					// echoes it into the originate field at offset 24, which is read back below.
					SetDate(ntpData, 40, localTime);

					socket.Send(ntpData, ntpData.Length);

					ntpData = socket.Receive(ref endPoint);
					socket.Close();
					DateTime afterTime = context.clock;

					double serverTimestamp = GetDate(ntpData, 40);
					double serverReceivedTimestamp = GetDate(ntpData, 32);
					double originalTime = GetDate(ntpData, 24);
					// Offset in milliseconds: the server transmit time minus the echoed send time,
					// less half of the round trip after the server's processing time (transmit
					// minus receive) is removed.
					double timeDifference = serverTimestamp - originalTime - ((afterTime - localTime).TotalMilliseconds - (serverTimestamp - serverReceivedTimestamp)) / 2;
					
					// Floors to whole seconds and then takes the absolute value, e.g. -2500 ms
					// floors to -3 and yields 3, so a clock that is ahead and one that is behind
					// are treated alike.
					return (int)Math.Abs(Math.Floor(timeDifference / 1000.0));

				} 
				catch (Exception e)
				{
					if (!getExceptions)
					{
						if (LicenseConverter.IsException(e, context))
							getExceptions = true;
					}
				}
				finally
				{
					socket.Close();
				}
			}

			return int.MaxValue;
		}

		/// <summary>
		/// Writes src as milliseconds since 1900-01-01: time1 holds the whole seconds and time2
		/// holds the remainder in 2^32 parts, both big-endian; e.g. a 250 ms remainder gives
		/// 0x40000000.
		/// </summary>
		private static void SetDate(byte[] dest, int offset, DateTime src)
		{
			double ms = (src - new DateTime(1900, 1, 1)).TotalMilliseconds;
			ulong time1 = (ulong)(ms / 1000d);
			ulong time2 = (ulong) (((ms % 1000.0) * (1L << 32)) / 1000.0);

			dest[offset+3] = (byte)(time1 & 0xFFUL);
			dest[offset+2] = (byte)((time1 >> 8) & 0xFFUL);
			dest[offset+1] = (byte)((time1 >> 16) & 0xFFUL);
			dest[offset+0] = (byte)((time1 >> 24) & 0xFFUL);
					
			dest[offset+7] = (byte)(time2 & 0xFFUL);
			dest[offset+6] = (byte)((time2 >> 8) & 0xFFUL);
			dest[offset+5] = (byte)((time2 >> 16) & 0xFFUL);
			dest[offset+4] = (byte)((time2 >> 24) & 0xFFUL);
		}

		/// <summary>
		/// Reads a big-endian NTP timestamp as milliseconds since 1900 using integer math, so the
		/// fraction is truncated; e.g. fraction 0x80000000 adds 500.
		/// </summary>
		private static double GetDate(byte[] src, int offset)
		{	
			ulong intpart = (uint)(src[offset + 0] << 24 | src[offset + 1] << 16 | src[offset + 2] << 8 | src[offset + 3]);
			ulong fractpart = (uint)(src[offset + 4] << 24 | src[offset + 5] << 16 | src[offset + 6] << 8 | src[offset + 7]);
			return intpart * 1000 + (fractpart * 1000) / 0x100000000UL;
		}

		public override LicenseFlags Peek(LicenseValidator context)
		{
			return LicenseFlags.Permanent;
		}
	
		protected override bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			// The default of 1200 is omitted, and ReadFromXml restores it when the attribute is
			// absent.
			if (_allowedDifference != 1200)
				writer.WriteAttributeString("allowedDifference", _allowedDifference.ToString()); 
			foreach (string address in _addresses)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseConverter.ToBase64String(address)); 
				writer.WriteEndElement();
			}

			return true;
		}
	
		protected override bool ReadFromXml(XmlReader reader)
		{
			_addresses.Clear();
			string conver; 
			
			conver = reader.GetAttribute ("allowedDifference");
			if (conver != null)
				_allowedDifference = LicenseConverter.ToInt32(conver);
			else
				_allowedDifference = 1200; 

			// A self-closed element has no Server children; Read moves past it.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();

			// Server children add their decoded address and Limit children go to
			// ReadChildAdditionalData, which moves the reader itself. Other elements are skipped,
			// and the first non-start node (the closing tag) is consumed and ends the loop. A
			// Server element without an address fails the whole read.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							conver = reader.GetAttribute ("address");
							if (conver == null)
								return false;
							break;

						case "Limit":
							if (ReadChildAdditionalData(reader))
								continue;
							else
								return false;

						default:
							reader.Skip();
							continue;
					}

					_addresses.Add(LicenseConverter.FromBase64String(conver));
					reader.Read();
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}

		private int _allowedDifference = 1200;
		private StringCollection _addresses = new StringCollection();

		private static readonly string[] _ntpServers = new string[] {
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
			"nist1.aol-va.truetime.com"
		};
	}
}
