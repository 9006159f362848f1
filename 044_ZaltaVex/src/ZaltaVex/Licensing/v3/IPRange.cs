/*
 * Models an inclusive range of IP addresses for licensing, and a typed collection of such ranges.
 * The constructor rejects bounds from different address families and the None addresses. It also
 * swaps the bounds so that the lower one, as ranked by CompareIPAddresses, is stored first. The
 * setters raise Changed when the stored value changes. The collection records itself in each added
 * range's _collection and clears it on removal, so a range can belong to at most one collection.
 */
using System;
using System.Net;

namespace ZaltaVex.Licensing.v3
{
	#region IPRange

	[Serializable]
	internal sealed class IPRange: IChange
	{
	
		#region Events
		public event ChangeEventHandler Changed;
		private void OnChanged(ChangeEventArgs e)
		{
			if (Changed != null)
				Changed(this, e);
		}
		#endregion

		#region Constructors
		public IPRange()
		{}
		
		public IPRange(IPAddress first, IPAddress last)
		{
			Check.NotNull(first, nameof(first));
			Check.NotNull(last, nameof(last));

			if (first.AddressFamily != last.AddressFamily)
				throw new SecureLicenseException("E_IPMustBeSameFamily");

			if (first == IPAddress.None 
				|| first == IPAddress.IPv6None 
				|| last == IPAddress.None 
				|| last == IPAddress.IPv6None)
				throw new SecureLicenseException("E_InvalidIPRange");

			// When first ranks above last, the bounds are swapped, so new IPRange(b, a) stores the
			// same First and Last as new IPRange(a, b).
			if (IPAddressLimit.CompareIPAddresses(first, last) > 0)
			{
				_first = last;
				_last = first;
			}
			else
			{
				_first = first;
				_last = last;
			}
		}
		#endregion
	
		#region "Properties"
		internal IPRangeCollection _collection;
		private bool _isReadOnly;

        public IPAddress First
        {
			get {return _first;}
			set
			{
				AssertNotReadOnly();
				// Besides the range's own read-only flag, edits are refused while the owning
				// collection is read-only. IPRangeCollection.OnChanged sets _collection.
				if (_collection != null && _collection.IsReadOnly)
					throw new SecureLicenseException("E_LicenseReadOnly");

				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");

				// Changed fires, with the property name, only when the assigned value differs from
				// the stored one.
				if (_first != value)
				{
					_first = value;
					OnChanged(new ChangeEventArgs("First", this));
				}
			}
		}

		private IPAddress _first;
		public IPAddress Last
		{
			get {return _last;}
			set
			{
				AssertNotReadOnly();
				
				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");

				if (_last != value)
				{
					_last = value;
					OnChanged(new ChangeEventArgs("Last", this));
				}
			}
		}

		private IPAddress _last;
		#endregion

		#region "Methods"
		/// <summary>
		/// Both bounds are inclusive, so an address equal to First or Last counts as inside the
		/// range.
		/// </summary>
		public bool Contains(IPAddress address)
		{
			if (IPAddressLimit.CompareIPAddresses(address, _first) >= 0
				&& IPAddressLimit.CompareIPAddresses(address, _last) <= 0)
				return true;
			else
				return false;
		}

        public override string ToString()
        {
			// A range built with the parameterless constructor has no bounds, so it falls back to
			// Object.ToString, which returns the type name.
			if (_first != null && _last != null)
				return _first.ToString() + " - " + _last.ToString();
			else
				return base.ToString();
        }


		#endregion
		#region IChange implementation
		/// <summary>
		/// After this call, every First or Last assignment throws through AssertNotReadOnly.
		/// </summary>
		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}
		private void AssertNotReadOnly()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", "IPRange");
		}
		#endregion

	}

	#endregion

	#region IPRange collection

	[Serializable]
	internal sealed class IPRangeCollection: WithEventsCollection
	{

		#region constructors
		public IPRangeCollection()
		{}

		#endregion

		#region Indexers
		
		public IPRange this[int index] 
		{
			get { return List[index] as IPRange;}
			set { List[index] = value;}
		}

		#endregion
		#region overrides
		/// <summary>
		/// On Add, a range that already has an owner is refused with NotSupportedException. On
		/// Remove, the link is cleared. base.OnChanged runs only after this bookkeeping.
		/// </summary>
		protected override void OnChanged(CollectionEventArgs e)
		{
			IPRange range = e.Element as IPRange;

			if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
			{
				if (range._collection != null)
					throw new NotSupportedException();
				range._collection = this;
			}
			else if  (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
				range._collection = null;

			base.OnChanged(e);
		}
		#endregion


		public void Add(IPRange range)
		{
			List.Add(range);
		}
		public void Insert(int index, IPRange range)
		{
			List.Insert(index, range);
		}
		public void Remove(IPRange range)
		{
			List.Remove(range);
		}
		public void CopyTo(IPRange[] array, int index)
		{
			List.CopyTo(array, index);
		}
		public int IndexOf(IPRange range)
		{
			return List.IndexOf(range);
		}
		public bool Contains(IPRange range)
		{
			return List.Contains(range);
		}
	}

	#endregion

}
