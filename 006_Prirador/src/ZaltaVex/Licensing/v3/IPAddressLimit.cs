/*
 * Restricts a license to machines whose IP address lies in one of a list of ranges, stored as
 * Range elements with first and last attributes. Validate, Granted and Peek all go through
 * IsCorrectMachine; the first two record an error on failure, while Peek stays silent. Changing
 * the ranges reports the modification and asks the owning license, if any, to invalidate its
 * tokens.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
  using System.Net;
  using System.Security.Permissions;
	using System.Drawing.Design;
  using System.Web;

#region IPAddressLimit

	[Serializable()]
	internal class IPAddressLimit : Limit
	{
		public IPAddressLimit()
		{
			_ranges.Changed += new CollectionChangedEventHandler(OnRangesChanged);
		}
		private void OnRangesChanged(object sender, CollectionChangedEventArgs e)
		{
			OnCollectionModified(sender, "Ranges", e);
			if (License != null)
				License.InvalidateTokens(e);
		}

		private IPRangeCollection _ranges = new IPRangeCollection();

		public IPRangeCollection Ranges
		{
			get
			{
				return _ranges;
			}
		}

		override public string Description
		{
			get
			{
            return Strings.L("M_IPLimitDescription");
			}
		}
		override public string Name
		{
			get
			{
				return "IP Address";
			}
		}

		protected internal override string GetLimitName()
		{
			return "IPAddress";
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if (IsCorrectMachine(context, true))
				return base.Validate (context);
			return ValidationResult.Invalid;
		}
		/// <summary>
		/// Outside a web request, the machine name is resolved through DNS once per validation
		/// context, with the host entry cached in context.Data under LimitCode + ".MachineIp". The
		/// check passes if any of those addresses lies in any range. Inside a web request, the
		/// request's LOCAL_ADDR server variable is checked instead. Any exception, such as a failed
		/// lookup or an unparseable address, counts as a failure with a high-severity error.
		/// </summary>
		protected bool IsCorrectMachine(ValidationContext context, bool addFailure)
		{
      System.Web.HttpContext httpContext;
			try
			{
        httpContext = context.GetWebContext();
        if (httpContext == null)
				{
					IPHostEntry machineIp = context.Data[LimitCode + ".MachineIp"] as IPHostEntry;
					if (machineIp == null)
					{
						machineIp = Dns.Resolve(Environment.MachineName);
						context.Data[LimitCode + ".MachineIp"] = machineIp;
					}
					foreach (IPAddress testAddress in machineIp.AddressList)
						foreach (IPRange range in Ranges)
							if (range.Contains(testAddress))
								return true;
					if (addFailure)
						context.AddError("E_InvalidMachineIP", this);
				}
				else
				{
					IPAddress remoteAddress = IPAddress.Parse(httpContext.Request.ServerVariables["LOCAL_ADDR"]);
					foreach (IPRange range in Ranges)
						if (range.Contains(remoteAddress))
							return true;
					if (addFailure)
						context.AddError("E_InvalidRequestIP", this, remoteAddress);
				}
			}
			catch (Exception e)
			{
				if (addFailure)
					context.AddError("E_InvalidMachineIP", this, e, ErrorSeverity.High);
			}
			return false;
		}

		public static int Compare(IPAddress a, IPAddress b)
		{
			// handle nulls, if there's a null then this is lower
			if (a == null && b == null)
				return 0;
			if (a == null)
				return -1;
			if (b == null)
				return 1;

			// first, sort by address family
			if (a.AddressFamily != b.AddressFamily)
				return a.AddressFamily.CompareTo(b.AddressFamily);

			// now that they're the same, compare the bytes
			byte[] aBytes = a.GetAddressBytes();
			byte[] bBytes = b.GetAddressBytes();

			// plain old byte-for-byte comparison
			for (int i = 0; i < aBytes.Length; i++)
			{
				int res = aBytes[i].CompareTo(bBytes[i]);
				if (res != 0)
					return res;
			}
			return 0; // if we got here, they're the same!
		}

    public override ValidationResult Granted(ValidationContext context)
    {
      if (IsCorrectMachine(context, true))
        return base.Granted(context);
      return ValidationResult.Invalid;
    }

    public override Confirmation Peek(ValidationContext context)
    {
      if (IsCorrectMachine(context, false))
        return base.Peek(context);
      return Confirmation.Invalid;
    }

		/// <summary>
		/// Each Range needs non-empty first and last attributes or reading fails, and
		/// IPAddress.Parse throws on malformed text. Nested Limit elements go to ReadChildLimit,
		/// other elements are skipped, and the first non-start node ends the loop.
		/// </summary>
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
					reader.Read();
					break;
				}
			}
			return true;
		}
		protected override bool WriteToXml(XmlWriter writer, Signature signing)
		{
			foreach (IPRange range in _ranges)
			{
				// A range missing either end stops writing and reports failure, even if earlier
				// ranges were already written.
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
#endregion

}
