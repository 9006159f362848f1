using System;
using System.Text;

using System.Xml;
using System.Xml.Serialization;

using System.Net;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A Limit restricting use to computers whose IP addresses are inside certain IP ranges.
	/// </summary>
	[Serializable]
	internal class IPAddressLimit : Limit
	{
		IPRangeCollection _ranges = new IPRangeCollection();

		/// <summary>
		/// Creates an IPAddressLimit
		/// </summary>
		public IPAddressLimit()
		{
			this._ranges.Changed += new CollectionChangedHandler(_Changed);
		}

		private void _Changed(object sender, CollectionChangeArgs e)
		{
			this.OnPropertyNotification(sender, "Ranges", e);
			// A limit not yet attached to a license only raises its own notification.
			if(this.License != null)
				this.License.SubscribeChildChanges(e);
		}

		/// <summary>
		/// Gets a collection of IPRanges that the addresses must be inside
		/// </summary>
		/// <value></value>
		public IPRangeCollection Ranges
		{
			get {	return this._ranges;	}
		}
		#region Limit Members

		/// <summary>
		/// Gets a description of this limit
		/// </summary>
		public override string Description
		{
			get { return ResourceStrings.GetString("M_IPLimitDescription"); }
		}

		/// <summary>
		/// Gets the name of this limit type
		/// </summary>
		public override string Name
		{
			get { return "IP Address"; }
		}

		protected internal override string GetLimitName()
		{
			return "IPAddress";
		}

		/// <summary>
		/// Test whether the local IP Addresses of the running program are inside the IP ranges for this 
		/// limit.  In an Asp.Net context, the local address of the request is checked.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if(this.IsAllowedAddress(context, true))
				return base.Validate (context);
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Checks whether an address of the computer is inside the ranges
		/// </summary>
		/// <param name="context"></param>
		/// <param name="invoke">True to report a failure to the context</param>
		/// <returns></returns>
		protected bool IsAllowedAddress(SecureLicenseContext context, bool invoke)
		{
			try
			{
				// In a web request only the request's LOCAL_ADDR is tested. A missing or malformed
				// value makes IPAddress.Parse throw, which is reported below as
				// E_InvalidMachineIP.
				System.Web.HttpContext webContext = context.GetHttpContext();
				if(webContext != null)
				{
					// Local address of the request
					System.Net.IPAddress address = System.Net.IPAddress.Parse(webContext.Request.ServerVariables["LOCAL_ADDR"]);
					foreach(IPRange range in this._ranges)
						if(range.Contains(address))
							return true;

					if(invoke)
						context.ReportWarning("E_InvalidRequestIP", this, address);
				}
				else
				{
					// Address of the running computer
					System.Net.IPHostEntry local = context.Metadata[Name + ".MachineIp"] as System.Net.IPHostEntry;
					if(local == null)
					{
						local = System.Net.Dns.Resolve(Environment.MachineName);
						context.Metadata[Name + ".MachineIp"] = local;
					}
					// One machine address inside any one range is enough. An empty range
					// collection always fails.
					foreach(System.Net.IPAddress address in local.AddressList)
						foreach(IPRange range in this._ranges)
							if(range.Contains(address))
								return true;

					if(invoke)
						context.ReportWarning("E_InvalidMachineIP", this);
				}
			}
			catch(Exception ex)
			{
				if(invoke)
					context.ReportError("E_InvalidMachineIP", this, ex, ErrorSeverity.High);
			}

			return false;
		}

		/// <summary>
		/// Compares two IPAddress instances.
		/// </summary>
		/// <param name="a1"></param>
		/// <param name="a2"></param>
		/// <returns></returns>
		public static int CompareAddresses(IPAddress a1, IPAddress a2)
		{
			// Null sorts first. Different families are ordered by the AddressFamily value, which
			// also ensures both byte arrays have the same length for the loop.
			if(ReferenceEquals(a1, a2)) return 0;
			if(ReferenceEquals(a1, null)) return -1;
			if(ReferenceEquals(a2, null)) return 1;
			if(a1.AddressFamily != a2.AddressFamily)
				return a1.AddressFamily.CompareTo(a2.AddressFamily);
			
			byte[] bytes1 = a1.GetAddressBytes();
			byte[] bytes2 = a2.GetAddressBytes();
			
			for(int i = 0; i < bytes1.Length; i++)
			{
				int cmp = bytes1[i].CompareTo(bytes2[i]);
				if(cmp != 0)
					return cmp;
			}

			return 0;      
		}

		/// <summary>
		/// After performing the base Granted check, check the ip range
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if(this.IsAllowedAddress(context, true))
				return base.Granted(context);
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Checks the ip range and gets the limit status
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			// Peek passes false, so a failed address check reports nothing to the context.
			if(this.IsAllowedAddress(context, false))
				return base.Peek(context);
			return PeekResult.Denied;
		}
			#endregion

		#region XML Serialization
		/// <summary>
		/// Reads this limit from the provided XML <i>reader</i>
		/// </summary>
		/// <param name="reader"></param>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Cleared first so that reading replaces the ranges. An empty element leaves the
			// collection empty.
			this._ranges.Clear();
			bool isEmpty = reader.IsEmptyElement;
			reader.Read();
			if(isEmpty)
				return true;

			while(!reader.EOF)
			{
				if(reader.IsStartElement())
				{
					switch(reader.Name)
					{
						case "Range":
							string first = reader.GetAttribute("first");
							string last = reader.GetAttribute("last");

							// A range without both ends stops the read with false. Ranges already
							// read stay in the collection, and IPAddress.Parse exceptions
							// propagate.
							if(first == null || first.Length == 0) // Range needs to have first
								return false;
							if(last == null || last.Length == 0) // Range needs to have last
								return false;

							this._ranges.Add(new IPRange(IPAddress.Parse(first), IPAddress.Parse(last)));

							reader.Read(); // Move past the range start tag

							break;
						case "Limit":
							if(!this.ReadLimitXml(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					// The limit's end tag is consumed and reading stops.
					reader.Read();
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes this limit to the provided XML <i>writer</i>
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="signing"></param>
		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			foreach(IPRange range in this._ranges)
			{
				// A range without both ends stops writing with false after the earlier ranges were
				// already written.
				if(range.First == null || range.Last == null)
					return false;
				writer.WriteStartElement("Range");
				writer.WriteAttributeString("first", range.First.ToString());
				writer.WriteAttributeString("last", range.Last.ToString());
				writer.WriteEndElement();
			}

			return true;
		}
		#endregion
	}
}
