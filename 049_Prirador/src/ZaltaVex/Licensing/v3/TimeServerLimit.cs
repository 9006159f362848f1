/*
 * Passes validation only when the local clock, read from the context's TestDate, is within
 * AllowedDifference seconds of a time server queried over NTP on UDP port 123. QueryTimeOffset
 * tries the configured Addresses, or the built-in host list when none are set, and returns the
 * first offset it obtains. If every server fails it returns int.MaxValue, so Validate reports
 * E_ClockWrong. The tolerance and the encrypted server list round-trip through XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Net.Sockets;
using ZaltaVex.Licensing.v3;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Net;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	class TimeServerLimit : Limit {
		/// <summary>
		/// Tolerance in seconds; 1200 matches Default_allowedDifference, and the setter checks new
		/// values against a minimum of 5.
		/// </summary>
		int _allowedDifference = 1200;
		StringCollection _addresses = new StringCollection();

		static string[] _ntpServers = new[]
		{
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

		public override string Description {
			get { return ResourceStrings.ExtractString("M_TimeServerLimitDescription", new object[0]); }
		}

		public override string Name {
			get { return "TimeServer"; }
		}

		public int AllowedDifference {
			get { return _allowedDifference; }
			set {
				CheckNotReadOnly();
				ArgumentGuard.CheckMinimum(value, 5, "AllowedDifference");

				if (_allowedDifference == value) return;
				_allowedDifference = value;
				OnLimitChanged("AllowedDifference");
			}
		}

		public StringCollection Addresses { get { return _addresses; } }

		public override ValidationResult Validate(SecureLicenseContext context) {
			if (QueryTimeOffset(context) > _allowedDifference)
				return context.ReportWarning("E_ClockWrong", this, new object[0]);
			else
				return base.Validate(context);
		}

		protected int QueryTimeOffset(SecureLicenseContext c) {
			bool shownEx = false;

			// Configured addresses replace the built-in list rather than being tried before it.
			IEnumerable servers = _addresses.Count > 0 ? (IEnumerable)_addresses : _ntpServers;

			byte[] ntpData = new byte[48 + 4];
			ntpData[0] = 0x1b;

			foreach (string server in servers) {
				UdpClient client = new UdpClient();
				try {
					IPHostEntry addresses = Dns.Resolve(server);
					IPEndPoint ipe = new IPEndPoint(addresses.AddressList[0], 123);
					client.Connect(ipe);
					// The buffer is cleared and re-seeded for every server because Receive
					// replaced it with the previous reply.
					Array.Clear(ntpData, 0, ntpData.Length);
					ntpData[0] = 0x1b;
					DateTime sentTime = c.TestDate;
					SetDate(ntpData, 40, sentTime);

					client.Send(ntpData, ntpData.Length);

					ntpData = client.Receive(ref ipe);
					client.Close();
					DateTime receivedTime = c.TestDate;

					double xmitStamp = GetDate(ntpData, 40);
					double refStamp = GetDate(ntpData, 32);
					double orgStamp = GetDate(ntpData, 24);

					// All values are in milliseconds. Example: org 0, xmit 5000, ref 4990 and a 40
					// ms round trip give 5000 - 0 - (40 - 10) / 2 = 4985, which the next line
					// floors to 4 seconds.
					double diff = xmitStamp - orgStamp - ((receivedTime - sentTime).TotalMilliseconds - (xmitStamp - refStamp)) / 2;

					int seconds = (int)Math.Abs(Math.Floor(diff / 1000));

					return seconds;
				} catch (Exception ex) {
					// A failure moves on to the next server. Exceptions go to
					// ShowReportableExceptions until one call returns true; after that no more are
					// passed.
					if (!shownEx && ConfigValueParser.ShowReportableExceptions(ex, c)) shownEx = true;
				} finally {
					client.Close();
				}
			}

			return int.MaxValue;
		}

		static void SetDate(byte[] ntpData, int index, DateTime date) {
			// Writes seconds since 1900 as a big-endian 32-bit integer part at index..index+3, and
			// the sub-second remainder scaled to 2^32 units at index+4..index+7.
			TimeSpan ts = date - new DateTime(1900, 1, 1);
			double value = ts.TotalMilliseconds;
			ulong intpart = (ulong)(value / 1000.0);
			ulong fraction = (ulong)((value % 1000.0) * 4.294967296E9 / 1000.0);
			ntpData[index + 3] = (byte)(intpart & 0xFF);
			ntpData[index + 2] = (byte)((intpart >> 8) & 0xFF);
			ntpData[index + 1] = (byte)((intpart >> 16) & 0xFF);
			ntpData[index] = (byte)((intpart >> 24) & 0xFF);
			ntpData[index + 7] = (byte)(fraction & 0xFF);
			ntpData[index + 6] = (byte)((fraction >> 8) & 0xFF);
			ntpData[index + 5] = (byte)((fraction >> 16) & 0xFF);
			ntpData[index + 4] = (byte)((fraction >> 24) & 0xFF);
		}

		static double GetDate(byte[] ntpData, int index) {
			// Reads the same big-endian layout back and returns whole milliseconds since 1900. For
			// example, integer 2 with fraction 0x80000000 gives 2000 + 500 = 2500.
			ulong intpart = unchecked((uint)(ntpData[index] << 24 | ntpData[index + 1] << 16 | ntpData[index + 2] << 8 | ntpData[index + 3]));
			ulong fraction = unchecked((uint)(ntpData[index + 4] << 24 | ntpData[index + 5] << 16 | ntpData[index + 6] << 8 | ntpData[index + 7]));
			ulong milliseconds = (intpart * 1000 + (fraction * 1000) / 0x100000000L);
			return milliseconds;
		}

		public override PeekResult Peek(SecureLicenseContext context) {
			return PeekResult.Valid;
		}

		const int Default_allowedDifference = 1200;

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing) {
			// The default is omitted so that ReadFromXml's null branch restores it.
			if (_allowedDifference != Default_allowedDifference)
				writer.WriteAttributeString("allowedDifference", _allowedDifference.ToString());
			foreach (string server in _addresses) {
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", ConfigValueParser.SingleEncrypt(server));
				writer.WriteEndElement();
			}

			return true;
		}

		protected override bool ReadFromXml(System.Xml.XmlReader reader) {
			_addresses.Clear();
			string str = reader.GetAttribute("allowedDifference");
			if (str == null)
				_allowedDifference = Default_allowedDifference;
			else
				_allowedDifference = ConfigValueParser.StringToInt32(str);

			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}


			reader.Read();
			// Reads Server and Limit children until an end tag or other non-start node, which is
			// consumed before leaving the loop; unknown elements are skipped whole.
			while (!reader.EOF) {
				if (reader.IsStartElement())
					switch (reader.Name) {
						case "Server":
							str = reader.GetAttribute("address");
							if (str == null) return false;
							_addresses.Add(ConfigValueParser.SingleDecrypt(str));
							reader.Read();
							break;
						case "Limit":
							if (!ReadFromBase64(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				else {
					reader.Read();
					break;
				}
			}
			return true;
		}
	}
}
