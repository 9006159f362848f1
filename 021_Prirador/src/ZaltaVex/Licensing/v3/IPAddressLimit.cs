/*
 * Restricts a license to machines whose IP address lies in one of a list of inclusive ranges.
 * Validation, granting and server preparation all go through IsAllowedAddress. In a web request it
 * checks the server's local address; otherwise it checks every resolved address of the machine
 * name. Changes to the range collection are raised as a "Ranges" change and passed on to the
 * license, and ranges are stored as Range child elements.
 */
using System;
using System.Net;
using System.Web;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class IPAddressLimit : Limit
	{
		private IPRangeCollection ranges = new IPRangeCollection();

		public IPAddressLimit()
		{
			ranges.Changed += this._cbChanged;
		}

		private void _cbChanged(object sender, CollectionChangeEventArgs e)
		{
			OnChanged(sender, "Ranges", e);
			// The license is notified only when this limit is attached to one.
			if (License != null)
				License.RaiseIPRangeChanged(e);
		}

		public IPRangeCollection Ranges { get { return ranges; } }

		public override string Description { get { return Messages.GetString("M_IPLimitDescription"); } }
		public override string Name { get { return "IP Address"; } }
		internal protected override string GetTypeName() { return "IPAddress"; }

		public override ValidationResult Validate(ProtectedLicenseContext context)
		{
			if (!IsAllowedAddress(context, true))
				return ValidationResult.Invalid;
			return base.Validate(context);
		}

		protected bool IsAllowedAddress(ProtectedLicenseContext context, bool showError)
		{
			try
			{
				HttpContext webContext = context.GetHttpContext();
				if (webContext == null)
				{
					// The DNS result is cached in the context's ValueBag under the limit id, so
					// the machine name is resolved once per context. Any address in any range
					// passes, and an empty range list always fails.
					IPHostEntry entry = context.ValueBag[LimitId + ".MachineIp"] as IPHostEntry;
					if (entry == null)
					{
						entry = Dns.Resolve(Environment.MachineName);
						context.ValueBag[LimitId + ".MachineIp"] = entry;
					}

					foreach (IPAddress address in entry.AddressList)
						foreach (IPRange range in Ranges)
							if (range.ContainsAddress(address))
								return true;

					if (showError)
						context.RecordNormalError("E_InvalidMachineIP", this);
				}
				else
				{
					// IPAddress.Parse throws when LOCAL_ADDR is missing or malformed, and the
					// catch below turns that into an error record.
					IPAddress address = IPAddress.Parse(webContext.Request.ServerVariables["LOCAL_ADDR"]);
					foreach (IPRange range in Ranges)
						if (range.ContainsAddress(address))
							return true;

					if (showError)
						context.RecordNormalError("E_InvalidRequestIP", this, address);
				}
			}
			catch (Exception ex)
			{
				// DNS or parse failures are recorded only when showError is set, and the method
				// returns false either way.
				if (showError)
					context.RecordError("E_InvalidMachineIP", this, ex, ErrorSeverity.High);
			}
			return false;
		}

		public static int CompareAddresses(IPAddress left, IPAddress right)
		{
			if (left == null && right == null)
				return 0;
			if (left == null)
				return -1;
			if (right == null)
				return 1;
			if (left.AddressFamily != right.AddressFamily)
				return left.AddressFamily.CompareTo(right.AddressFamily);
			byte[] leftBytes = left.GetAddressBytes();
			byte[] rightBytes = right.GetAddressBytes();
			for (int n = 0; n < leftBytes.Length; ++n)
			{
				int ret = leftBytes[n].CompareTo(rightBytes[n]);
				if (ret != 0)
					return ret;
			}
			return 0;
		}

		public override ValidationResult Granted(ProtectedLicenseContext context)
		{
			if (!IsAllowedAddress(context, true))
				return ValidationResult.Invalid;
			return base.Granted(context);
		}

		public override InitialStage PrepareForServer(ProtectedLicenseContext context)
		{
			// Checks the address silently and returns Restricted rather than recording an error.
			if (!IsAllowedAddress(context, false))
				return InitialStage.Restricted;
			return base.PrepareForServer(context);
		}

		protected override bool ReadXml(XmlReader reader)
		{
			// Clears any previous ranges before reading. An empty element is consumed and counts
			// as success.
			ranges.Clear();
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
						case "Range":
							{
								// Both endpoints are required, and a missing one fails the whole
								// read. IPAddress.Parse throws on malformed text.
								string firstString = reader.GetAttribute("first");
								string lastString = reader.GetAttribute("last");
								if (String.IsNullOrEmpty(firstString))
									return false;
								if (String.IsNullOrEmpty(lastString))
									return false;
								// The IPRange constructor orders the endpoints, so a reversed pair
								// in the file is stored in ascending order.
								ranges.Append(new IPRange(IPAddress.Parse(firstString), IPAddress.Parse(lastString)));
								reader.Read();
							}
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					// The first node that is not a start element, normally the closing tag, is
					// consumed and ends the loop.
					reader.Read();
					break;
				}
			}
			return true;
		}

		protected override bool WriteXml(XmlWriter writer, RetryPolicy workingLicenseCache)
		{
			foreach (IPRange range in ranges)
			{
				// A range with a null endpoint, which the parameterless constructor allows, stops
				// the write and returns false. Any earlier ranges have already been written by
				// then.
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
