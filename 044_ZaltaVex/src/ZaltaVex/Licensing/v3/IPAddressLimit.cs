/*
 * Allows use only when an IP address falls in one of the configured ranges. Outside a web request
 * this is any address resolved from the machine name; in a web request it is the server's
 * LOCAL_ADDR. Validate, Granted and Peek all go through IsIPValid, and only Peek suppresses error
 * reports. Ranges are stored as Range child elements with first and last attributes.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Diagnostics;
	using System.Net;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Web;
	using System.Web.UI;
	using System.Windows.Forms;
	using System.Web.UI.WebControls;
	using System.Xml;

	using SR = ZaltaVex.Licensing.v3.SR;
	using ErrorType = ZaltaVex.Licensing.v3.ErrorType;
	using ErrorSeverity = ZaltaVex.Licensing.v3.ErrorSeverity;
	using SerialNumberInfo = ZaltaVex.Licensing.v3.SerialNumberInfo;
	using LicenseValidationState = ZaltaVex.Licensing.v3.LicenseValidationState;
	using ErrorRecord = ZaltaVex.Licensing.v3.ErrorRecord;
	using ValidationRecord = ZaltaVex.Licensing.v3.ValidationRecord;
	using ValidationRecordCollection = ZaltaVex.Licensing.v3.ValidationRecordCollection;

	using Guid3 = ZaltaVex.Licensing.v3.Guid;


	/// <summary>
	/// Represents a License Property that permits any machine with an IP address within a given set of IP Address
	/// ranges to be used.
	/// </summary>
	/// <seealso cref="Limit"/>
	[Serializable]
	internal class IPAddressLimit : Limit
	{
		IPRangeCollection _ranges = new IPRangeCollection();


		/// <summary>
		/// Creates a new instance of <see cref="IPAddressLimit"/>.
		/// </summary>
		public IPAddressLimit()
		{
			_ranges.Changed += new CollectionEventHandler(_ranges_Changed);
		}


		private void _ranges_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "Ranges", e);
			
			// Besides the normal change notice, the owning license, when present, receives the
			// event through AttachChangeBubbler.
			if (License != null)
				License.AttachChangeBubbler(e);
		}

		

		/// <summary>
		/// Gets a <see cref="IPRangeCollection"/> specifying ranges of IP addresses on which usage is permitted.
		/// </summary>
		public IPRangeCollection Ranges 
		{
			get {return _ranges;}
		}


		/// <inheritdoc/>
		public override string Description
		{
			get {return SR.GetString("M_IPLimitDescription");}
		}


		/// <inheritdoc/>
		public override string Name
		{
			get {return "IP Address";}
		}


		internal protected override string GetLimitName()
		{
			return "IPAddress";
		}



		/// <inheritdoc/>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (IsIPValid(context, true) == false)
				return ValidationResult.Invalid;

			return base.Validate (context);
		}


		protected bool IsIPValid(SecureLicenseContext context, bool reportError)
		{
			try
			{
				HttpContext httpContext = context.GetHttpContext();
			
				// Get the local ip address of the current machine
				if (httpContext == null)
				{
					// The resolved host entry is cached in context.Items under LimitId.MachineIp,
					// so name resolution runs once per context.
					IPHostEntry localIP = context.Items[LimitId + ".MachineIp"] as IPHostEntry;
					if (localIP == null)
					{
						localIP = Dns.Resolve(Environment.MachineName);
						context.Items[LimitId + ".MachineIp"] = localIP;
					}
				
					// One address inside any one range is enough.
					foreach (IPAddress ip in localIP.AddressList)
					{
						IPAddress ipAddress = ip;

						foreach (IPRange range in Ranges)
						{
							if (range.Contains(ipAddress))
								return true;
						}
					}

					if (reportError)
						context.ReportError("E_InvalidMachineIP", this);
				}
				else // Web request
				{
					// LOCAL_ADDR is the server address the request arrived on, not the client's; a
					// missing or malformed value makes IPAddress.Parse throw, which the catch
					// reports.
					IPAddress requestIp = IPAddress.Parse(httpContext.Request.ServerVariables["LOCAL_ADDR"]);

					foreach (IPRange range in Ranges)
					{
						if (range.Contains(requestIp))
							return true;
					}

					if (reportError)
						context.ReportError("E_InvalidRequestIP", this, requestIp);
				}
			}
			catch (Exception ex)
			{
				// Any exception, including a resolution failure, yields false and, when reporting,
				// E_InvalidMachineIP with High severity.
				if (reportError)
					context.ReportError("E_InvalidMachineIP", this, ex, ErrorSeverity.High);
			}

			return false;
		}




		/// <summary>
		/// Compares the <see cref="IPAddress"/> object to another <see cref="IPAddress"/> object.
		/// </summary>
		/// <param name="ip1">The first <see cref="IPAddress"/> object to compare.</param>
		/// <param name="ip2">The second <see cref="IPAddress"/> object to compare.</param>
		public static int CompareIPAddresses(IPAddress ip1, IPAddress ip2)
		{
			if (ip1 == null && ip2 == null)
				return 0;

			if (ip1 == null)
				return -1;

			if (ip2 == null)
				return 1;

			if (ip1.AddressFamily != ip2.AddressFamily)
				return ip1.AddressFamily.CompareTo(ip2.AddressFamily);

			byte[] ip1Bytes = ip1.GetAddressBytes();
			byte[] ip2Bytes = ip2.GetAddressBytes();

			Debug.Assert(ip1Bytes.Length == ip2Bytes.Length);

			for (int i=0; i<ip1Bytes.Length; i++)
			{
				int result = ip1Bytes[i].CompareTo(ip2Bytes[i]);
				if (result != 0)
					return result;
			}

			return 0;
		}


		/// <inheritdoc/>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (IsIPValid(context, true) == false)
				return ValidationResult.Invalid;

			return base.Granted (context);
		}


		/// <inheritdoc/>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			if (IsIPValid(context, false) == false)
				return PeekResult.Invalid;

			return base.Peek (context);
		}



		protected override bool ReadFromXml(XmlReader reader)
		{
			// Ranges are replaced, not merged. A Range missing either bound fails the read, a
			// malformed address makes IPAddress.Parse throw, and Limit children are read as child
			// limits.
			_ranges.Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();

			while (reader.EOF == false)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Range":
							
							string first = reader.GetAttribute("first");
							string last = reader.GetAttribute("last");

							if (first == null || first.Length == 0)
								return false;

							if (last == null || last.Length == 0)
								return false;

							_ranges.Add(new IPRange(IPAddress.Parse(first), IPAddress.Parse(last)));
			
							reader.Read();					
							break;

						case "Limit":
							if (ReadChildLimit(reader) == false)
								return false;
							break;

						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}



		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
			foreach (IPRange range in _ranges)
			{
				// A range with a missing bound makes the write return false.
				if (range.First == null || range.Last == null)
					return false;

				writer.WriteStartElement("Range");
				writer.WriteAttributeString("first", range.First.ToString());
				writer.WriteAttributeString("last", range.Last.ToString());
				writer.WriteEndElement();
			}
			
			return true;
		}


	}
}
