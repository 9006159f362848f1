/*
 * Represents an inclusive range of IP addresses of one family, owned by at most one
 * IPRangeCollection through the _collection reference. Setters check both this object's read-only
 * flag and the owning collection's read-only state, and fire Changed only on a real change.
 */
using System;
using System.Net;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class IPRange : IChange
	{
		/// <summary>
		/// IPRangeCollection sets this on add and clears it on remove.
		/// </summary>
		internal IPRangeCollection _collection;

		public event FieldChangedHandler Changed;
		private void fireChanged(FieldChangedEventArgs e)
		{
			if (Changed != null)
				Changed(this, e);
		}

		public IPRange()
		{ }

		public IPRange(IPAddress first, IPAddress last)
		{
			Guard.NotNull(first, "first");
			Guard.NotNull(last, "last");
			if (first.AddressFamily != last.AddressFamily)
				throw new SecureLicenseException("E_IPMustBeSameFamily");
			if (first == IPAddress.None || first == IPAddress.IPv6None || last == IPAddress.None || last == IPAddress.IPv6None)
				throw new SecureLicenseException("E_InvalidIPRange");
			if (IPAddressLimit.CompareAddresses(first, last) > 0)
			{
				this.first = last;
				this.last = first;
			}
			else
			{
				this.first = first;
				this.last = last;
			}
		}

		private bool isReadOnly;

		private IPAddress first;
		public IPAddress First
		{
			get { return first; }
			set
			{
				okEdit();
				// Unlike the constructor, the setters neither reorder the ends nor compare
				// families with the other end.
				if (_collection != null && _collection.IsReadOnly)
					throw new SecureLicenseException("E_LicenseReadOnly");
				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");
				if (first != value)
				{
					first = value;
					fireChanged(new FieldChangedEventArgs("First", this));
				}
			}
		}

		private IPAddress last;
		public IPAddress Last
		{
			get { return last; }
			set
			{
				okEdit();
				if (_collection != null && _collection.IsReadOnly)
					throw new SecureLicenseException("E_LicenseReadOnly");
				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");
				if (last != value)
				{
					last = value;
					fireChanged(new FieldChangedEventArgs("Last", this));
				}
			}
		}

		public bool ContainsAddress(IPAddress address)
		{
			if (IPAddressLimit.CompareAddresses(address, first) >= 0 && IPAddressLimit.CompareAddresses(address, last) <= 0)
				return true;
			return false;
		}

		public override string ToString()
		{
			if (first != null && last != null)
				return first.ToString() + " - " + last.ToString();
			return base.ToString();
		}

		/// <summary>
		/// Once this is set, okEdit makes both setters throw.
		/// </summary>
		void IChange.MakeReadOnly() { isReadOnly = true; }

		private void okEdit()
		{
			if (isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", typeof(IPRange).Name);
		}
	}
}
