/*
 * Holds the ordered limits of a license or of a parent limit, and uses the change hook to keep
 * each added limit's parent collection and license in step with it. Validation and granting run
 * the direct limits in order and stop at the first result that is not Valid. The lookup methods
 * walk nested limit collections recursively. The license can only be set to the same instance as
 * an owning limit's license.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Collection of limits owned by a license or a parent limit.
	/// </summary>
	[Serializable]
	internal sealed class LimitCollection :
		WithEventsCollection
	{
		private SecureLicense _license;
		/// <summary>
		/// Not serialized, so a deserialized collection starts with a use count of zero; BeginUse
		/// raises it and EndUse lowers it.
		/// </summary>
		[NonSerialized]
		private int _useCount;
		private readonly object _owner;

		public LimitCollection ( SecureLicense license , object owner )
		{
			_license = license;
			_owner = owner;
		}

		/// <summary>
		/// Leaves license and owner null; with a null owner the License setter accepts any value.
		/// </summary>
		public LimitCollection ()
		{
		}

		/// <summary>
		/// Gets or sets the license the limits belong to.
		/// </summary>
		public SecureLicense License
		{
			get
			{
				return _license;
			}
			set
			{
				Limit ownerLimit = _owner as Limit;
				// When a limit owns the collection, the new license must be the very same instance
				// as that limit's license; any other reference throws.
				if ( ownerLimit != null && !ReferenceEquals ( value , ownerLimit.License ) )
					throw new SecureLicenseException ( "E_CannotChangeAssociatedLicense" );
				_license = value;
			}
		}

		/// <summary>
		/// Gets the object that owns the collection.
		/// </summary>
		public object Owner
		{
			get
			{
				return _owner;
			}
		}

		public Limit this[ int index ]
		{
			get
			{
				return Items[ index ] as Limit;
			}
			set
			{
				Items[ index ] = value;
			}
		}

		public Limit GetByType ( Type type )
		{
			return FindByType ( type , true );
		}

		public Limit GetByKey ( string limitId )
		{
			return FindByKey ( limitId );
		}

		public void AddLimit ( Limit limit )
		{
			Items.Add ( limit );
		}

		public void InsertLimit ( int index , Limit limit )
		{
			Items.Insert ( index , limit );
		}

		public void RemoveLimit ( Limit limit )
		{
			Items.Remove ( limit );
		}

		public void CopyLimitsTo ( Limit[] array , int index )
		{
			Items.CopyTo ( array , index );
		}

		public int IndexOfLimit ( Limit limit )
		{
			return Items.IndexOf ( limit );
		}

		public bool ContainsLimit ( Limit limit )
		{
			return Items.Contains ( limit );
		}

		protected override void OnChanged ( CollectionChangeArgs e )
		{
			Limit limit = e.Element as Limit;
			if ( e.Action == CollectionChangeAction.Add )
			{
				// An added limit is claimed only when it has no parent yet, and it is moved onto
				// this collection's license when one is set, so a limit added to a license's tree
				// takes that license.
				if ( limit.ParentCollection == null )
					limit.ParentCollection = this;
				if ( _license != null && !ReferenceEquals ( limit.License , _license ) )
					limit.License = _license;
			}
			else if ( e.Action == CollectionChangeAction.Remove )
			{
				// Only a limit this collection claimed is released, so a parent set by another
				// collection is left untouched.
				if ( limit.ParentCollection == this )
					limit.ParentCollection = null;
			}
			base.OnChanged ( e );
		}

		internal ValidationResult Validate ( SecureLicenseContext context )
		{
			// Returns the first result that is not Valid and skips the remaining limits; an empty
			// collection yields Valid.
			foreach ( Limit limit in this )
			{
				ValidationResult result = limit.Validate ( context );
				if ( result != ValidationResult.Valid )
					return result;
			}
			return ValidationResult.Valid;
		}

		internal ValidationResult Granted ( SecureLicenseContext context )
		{
			// Same first-failure rule as Validate, but calls Granted on each limit.
			foreach ( Limit limit in this )
			{
				ValidationResult result = limit.Granted ( context );
				if ( result != ValidationResult.Valid )
					return result;
			}
			return ValidationResult.Valid;
		}

		/// <summary>
		/// Returns the lowest peek result of the limits.
		/// </summary>
		internal PeekResult PeekAll ( SecureLicenseContext context )
		{
			// Starts at Unknown and keeps the lowest result seen; it returns Valid at once when a
			// limit peeks Valid below the current best, so later limits are not peeked.
			PeekResult best = PeekResult.Unknown;
			foreach ( Limit limit in this )
			{
				PeekResult op = limit.Peek ( context );
				if ( op < best )
				{
					best = op;
					if ( op == PeekResult.Valid )
						return op;
				}
			}
			return best;
		}

		internal void BeginUse ()
		{
			Interlocked.Increment ( ref _useCount );
		}

		internal bool EndUse ()
		{
			// Returns true once the count reaches zero or below, e.g. after two BeginUse calls
			// only the second EndUse returns true.
			_useCount--;
			return _useCount <= 0;
		}

		/// <summary>
		/// Finds all limits of the given type, including nested limits.
		/// </summary>
		public Limit[] FindAll ( Type type , bool allowDerived )
		{
			ArrayList found = new ArrayList ();
			CollectLimits ( found , this , type , allowDerived );
			return found.ToArray ( typeof ( Limit ) ) as Limit[];
		}

		private static void CollectLimits ( ArrayList found , LimitCollection limits , Type type , bool allowDerived )
		{
			// Adds matches among this collection's direct limits first and only then descends into
			// each limit's children, so for [A(B), C] with all matching the result is A, C, B.
			// With allowDerived, subclasses and implementers of the type match; otherwise only the
			// exact type does.
			foreach ( Limit limit in limits )
			{
				if ( allowDerived )
				{
					if ( type.IsAssignableFrom ( limit.GetType () ) )
						found.Add ( limit );
				}
				else if ( limit.GetType () == type )
					found.Add ( limit );
			}
			foreach ( Limit limit in limits )
			{
				if ( limit.HasLimits )
					CollectLimits ( found , limit.Limits , type , allowDerived );
			}
		}

		/// <summary>
		/// Finds the first limit of the given type, including nested limits.
		/// </summary>
		public Limit FindByType ( Type type , bool allowDerived )
		{
			return FindByType ( type , allowDerived , this );
		}

		private static Limit FindByType ( Type type , bool allowDerived , LimitCollection limits )
		{
			foreach ( Limit limit in limits )
			{
				if ( allowDerived )
				{
					if ( type.IsAssignableFrom ( limit.GetType () ) )
						return limit;
				}
				else if ( limit.GetType () == type )
					return limit;
			}
			// Nested collections are searched only when no direct limit matched, so a shallow
			// match wins over a deeper one that comes earlier.
			foreach ( Limit limit in limits )
			{
				if ( limit.HasLimits )
				{
					Limit found = FindByType ( type , allowDerived , limit.Limits );
					if ( found != null )
						return found;
				}
			}
			return null;
		}

		/// <summary>
		/// Finds a limit by its id, or by its name when the key starts with '#'.
		/// </summary>
		public Limit FindByKey ( string key )
		{
			if ( key != null && key.Length > 0 && key[ 0 ] == '#' )
			{
				// A '#' key names a limit kind: the prototype from Limit.FromName only supplies
				// its type, and the first limit of that type or a subtype is returned; an unknown
				// name gives null.
				Limit prototype = Limit.FromName ( key.Substring ( 1 ) );
				if ( prototype == null )
					return null;
				return FindByType ( prototype.GetType () , true );
			}
			return FindByKey ( key , this );
		}

		private static Limit FindByKey ( string key , LimitCollection limits )
		{
			foreach ( Limit limit in limits )
			{
				// Ids are compared case-insensitively, and direct limits are checked before any
				// nested collection, as in FindByType.
				if ( string.Compare ( key , limit.Id , true ) == 0 )
					return limit;
			}
			foreach ( Limit limit in limits )
			{
				if ( !limit.HasLimits )
					continue;
				Limit found = FindByKey ( key , limit.Limits );
				if ( found != null )
					return found;
			}
			return null;
		}

		/// <summary>
		/// Finds the limit at the given position, counting nested limits.
		/// </summary>
		public Limit FindByOrdinal ( int ordinal )
		{
			int counter = 0;
			return FindByOrdinal ( ordinal , this , ref counter );
		}

		private static Limit FindByOrdinal ( int ordinal , LimitCollection limits , ref int counter )
		{
			// Counts in depth-first pre-order: for [A(B, C), D] the ordinals are A=0, B=1, C=2,
			// D=3. The shared counter carries across recursion, and an ordinal past the end gives
			// null.
			foreach ( Limit limit in limits )
			{
				if ( counter == ordinal )
					return limit;
				counter++;
				if ( limit.HasLimits )
				{
					Limit found = FindByOrdinal ( ordinal , limit.Limits , ref counter );
					if ( found != null )
						return found;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the position of the limit, counting nested limits.
		/// </summary>
		public int IndexOfRecursive ( Limit limit )
		{
			ArgumentGuard.NotNull ( limit , "limit" );
			int counter = 0;
			return IndexOfRecursive ( limit , this , ref counter );
		}

		private static int IndexOfRecursive ( Limit limit , LimitCollection limits , ref int counter )
		{
			foreach ( Limit child in limits )
			{
				// Matches by reference and uses the same pre-order count as FindByOrdinal, so the
				// two agree on positions; a limit not in the tree gives -1.
				if ( ReferenceEquals ( child , limit ) )
					return counter;
				counter++;
				if ( child.HasLimits )
				{
					int index = IndexOfRecursive ( limit , child.Limits , ref counter );
					if ( index > -1 )
						return index;
				}
			}
			return -1;
		}

		/// <summary>
		/// Gets the extendable limits, optionally only those that can currently be extended.
		/// </summary>
		public Limit[] GetExtendableLimits ( bool onlyExtendable )
		{
			if ( Count == 0 )
				return new Limit[ 0 ];
			ArrayList found = new ArrayList ();
			CollectLimits ( found , this , typeof ( IExtendableLimit ) , true );
			if ( found.Count == 0 )
				return new Limit[ 0 ];
			if ( onlyExtendable )
			{
				int index = 0;
				while ( index < found.Count )
				{
					// Removes entries that cannot extend in place; the index advances only when an
					// entry is kept, so the element shifted into a removed slot is still checked.
					if ( !( (IExtendableLimit) found[ index ] ).CanExtend )
						found.RemoveAt ( index );
					else
						index++;
				}
			}
			return found.ToArray ( typeof ( Limit ) ) as Limit[];
		}

		public Limit[] GetAllExtendableLimits ()
		{
			return GetExtendableLimits ( false );
		}
	}
}
