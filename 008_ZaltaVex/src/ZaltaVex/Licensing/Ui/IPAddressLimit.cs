using System;
using System.Net;
using System.Web;
using System.Xml;

namespace ZaltaVex.Licensing.Ui
{
	/// <summary>
	/// Limit that validates against a range of ip addresses
	/// </summary>
	[Serializable]
	internal class IPAddressLimit : Limit
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="IPAddressLimit"/> class.
		/// </summary>
		public IPAddressLimit()
		{
			// Range edits mark the license changed and invalidate its validation caches.
			_ranges.Changed += new CollectionChangedHandler(Ranges_Changed);
		}

		private void Ranges_Changed(object sender, CollectionChangedArgs e)
		{
			base.OnLicenseItemChanged(sender, "Ranges", e);
			if (License != null)
				License.AllValidationCachesAreDirty(e);
		}
		private IPRangeCollection _ranges = new IPRangeCollection();

		/// <summary>
		/// Gets the collection of <see cref="IPRange"/>s for this limit
		/// </summary>
		/// <value>The ranges.</value>
		public IPRangeCollection Ranges { get { return _ranges; } }

		public override string Description { get { return Localizer.GetString("M_IPLimitDescription"); } }
		public override string Name { get { return "IP Address"; } }

		/// <summary>
		/// Limit.GetLimitName implementation
		/// </summary>
		/// <returns>
		/// See base documentation
		/// </returns>
		protected internal override string GetLimitName()
		{
			return "IPAddress";
		}

		public override ValidationResult Validate(ActivationState context)
		{
			if (IsAddressAllowed(context, true))
				return base.Validate(context);
			else
				return ValidationResult.Invalid;
		}

		/// <summary>
		/// Checks to see if the IP address of the current machine is within the range of addresses entered
		/// </summary>
		/// <returns><c>True</c> if the IP address is valid</returns>
		protected bool IsAddressAllowed(ActivationState c, bool showMessage)
		{
			HttpContext serverContext;
			try
			{
				serverContext = c.GetHttpContext();
				if (serverContext == null)
				{
					// The resolved host entry is cached in the context under this LimitId, so DNS
					// is queried once per context.
					IPHostEntry machineIP = c.Items[this.LimitId + ".MachineIp"] as IPHostEntry;
					if (machineIP == null)
					{
						machineIP = Dns.Resolve(System.Environment.MachineName);
						c.Items[this.LimitId + ".MachineIp"] = machineIP;
					}
					// Any machine address inside any range passes. With no ranges, access is
					// always denied.
					foreach (IPAddress machineAddress in machineIP.AddressList)
					{
						foreach (IPRange range in Ranges)
						{
							if (range.IsValid(machineAddress))
								return true;
						}
					}
					if (showMessage)
						c.AddError("E_InvalidMachineIP", this);
					return false;
				}
				else
				{
					// LOCAL_ADDR is the server's address that received the request. A missing or
					// malformed value throws and is caught below.
					IPAddress requestIP = IPAddress.Parse(serverContext.Request.ServerVariables["LOCAL_ADDR"]);
					foreach (IPRange range in Ranges)
					{
						if (range.IsValid(requestIP))
							return true;
					}
					if (showMessage)
						c.AddError("E_InvalidRequestIP", this, requestIP);
					return false;
				}
			}
			catch (Exception e)
			{
				// Any failure denies access, and it is reported only when showMessage is set.
				if (showMessage)
					c.ReportError("E_InvalidMachineIP", this, e, ErrorSeverity.High);
			}
			return false;
		}

		/// <summary>
		/// Compares two IP Addresses.
		/// </summary>
		/// <param name="lhs">The first <see cref="IPAddress"/> to compare.</param>
		/// <param name="rhs">The second <see cref="IPAddress"/> to compare.</param>
		/// <returns>A positive value if lhs is greater than rhs, 0 if both are equal and a negative value otherwise.</returns>
		public static int CompareAddresses(IPAddress lhs, IPAddress rhs)
		{
			if (lhs == null && rhs == null)
				return 0;
			if (lhs == null)
				return -1;
			if (rhs == null)
				return 1;
			
			if (lhs.AddressFamily != rhs.AddressFamily)
				return lhs.AddressFamily.CompareTo(rhs.AddressFamily);
			byte[] bytesLhs = lhs.GetAddressBytes();
			byte[] bytesRhs = rhs.GetAddressBytes();
			for (int i = 0; i < bytesLhs.Length; i++)
			{
				int result = bytesLhs[i].CompareTo(bytesRhs[i]);
				if (result != 0)
					return result;
			}
			return 0;
		}

		public override ValidationResult Granted(ActivationState context)
		{
			if (IsAddressAllowed(context, true))
				return base.Granted(context);
			return ValidationResult.Invalid;
		}

		public override LicenseFlags Peek(ActivationState context)
		{
			// Peek adds no messages and returns Denied.
			if (IsAddressAllowed(context, false))
				return base.Peek(context);
			return LicenseFlags.Denied;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_ranges.Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (!reader.EOF)
			{
				if (!reader.IsStartElement())
				{
					reader.Read();
					break;
				}

				switch (reader.Name)
				{
					case "Range":
						string first = reader.GetAttribute("first");
						string last = reader.GetAttribute("last");
						// A missing or empty bound fails the whole read. IPAddress.Parse throws on
						// malformed text.
						if (first == null || first.Length == 0)
							return false;
						if (last == null || last.Length == 0)
							return false;
						_ranges.AddRangeInternal(new IPRange(IPAddress.Parse(first), IPAddress.Parse(last)));
						// Range is read from its attributes only, and Read moves past it.
						reader.Read();
						break;
					case "Limit":
						if (!ReadLimitFromXml(reader))
							return false;
						break;
					default:
						reader.Skip();
						break;
				}
			}

			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, SaveMode signing)
		{
			foreach (IPRange range in Ranges)
			{
				// A range with a null bound stops writing, and ranges before it are already
				// written.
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
