/*
 * Holds the Limit objects of a license or of a parent limit, and OnChanged keeps each added
 * limit's parent collection and license in step. Validate and Granted run the limits in order and
 * stop at the first non-Valid result, while Peek keeps the lowest PeekResult. The type and id
 * searches check one level fully before descending into child limits. The ordinal methods instead
 * number limits depth-first, with each parent before its children. AddRef and ReleaseRef keep a
 * reference count.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Security;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public sealed class LimitCollection : WithEventsCollection
	{
		private SecureLicense _license;
		/// <summary>
		/// Not serialized, so the count is zero after deserialization.
		/// </summary>
		[NonSerialized]
		private int _refCount;
		/// <summary>
		/// When the owner is a Limit, the License setter accepts only that limit's license.
		/// </summary>
		private readonly object _owner;

		public LimitCollection (SecureLicense license, object owner) : base ()
		{
			_license = license;
			_owner = owner;
		}

		public LimitCollection()
		{}

		public SecureLicense License
		{
			get
			{
				return _license;
			}
			set
			{
				Limit ownerLimit = _owner as Limit;
				// Throws if a limit-owned collection is given a license other than its owner's.
				if (ownerLimit != null && value != ownerLimit.License)
					throw new SecureLicenseException("E_CannotChangeAssociatedLicense");
				_license = value;
			}
		}

		public object Owner 
		{
			get
			{
				return _owner;
			}
		}

		public Limit this[int index]
		{
			get
			{
				// Returns null for an item that is not a Limit.
				return List[index] as Limit;
			}
			set
			{
				List[index] = value;
			}
		}

		public Limit this[System.Type type]
		{
			get
			{
				return FindLimitByType (type, true);
			}
		}

		public Limit this[string limitId]
		{
			get
			{
				return FindLimitById (limitId);
			}
		}

		public void Add (Limit limit)
		{
			List.Add (limit);
		}

		public void Insert (int index, Limit limit)
		{
			List.Insert (index, limit);
		}

		public void Remove (Limit limit)
		{
			List.Remove (limit);
		}

		public void CopyTo (Limit[] array, int index)
		{
			List.CopyTo (array, index);
		}

		public int IndexOf (Limit limit)
		{
			return List.IndexOf (limit);
		}

		public bool Contains (Limit limit)
		{
			return List.Contains (limit);
		}

		protected override void OnChanged(CollectionEventArgs e)
		{
			Limit limit = e.Element as Limit;
			if (e.Action == CollectionChangeAction.Add)
			{
				// A limit that already has a parent collection keeps it.
				if (limit._parentCollection == null)
					limit._parentCollection = this;
				// Pushes this collection's license onto the added limit when one is set.
				if (_license != null && limit.License != _license)
					limit.License = _license;
			}
			else if (e.Action == CollectionChangeAction.Remove)
			{
				// Intentional ref comparison: We want to make sure that we are the ones who
				// added this limit in the first place
				if (limit._parentCollection == this)
					limit._parentCollection = null;
			}

			// The base event is raised after the limit has been updated.
			base.OnChanged (e);
		}
		
		internal ValidationResult Validate(SecureLicenseContext context)
		{
			ValidationResult vr;
			foreach (Limit limit in this)
			{
				vr = limit.Validate(context);
				// Later limits do not run once one is not Valid. An empty collection yields Valid.
				if (vr != ValidationResult.Valid)
					return vr;
			}

			return ValidationResult.Valid;
		}

		internal ValidationResult Granted(SecureLicenseContext context)
		{
			ValidationResult vr;
			foreach (Limit limit in this)
			{
				vr = limit.Granted(context);
				if (vr != ValidationResult.Valid)
					return vr;
			}

			return ValidationResult.Valid;
		}

		internal PeekResult Peek (SecureLicenseContext context)
		{
			PeekResult result = PeekResult.Valid;
			PeekResult tempResult;
			foreach (Limit limit in this)
			{
				tempResult = limit.Peek (context);
				// Lower PeekResult values are worse, so the minimum is kept. An empty collection
				// yields Valid.
				if (tempResult < result)
				{
					result = tempResult;
					// Since no limit can return a result less than Unknown, we know
					// that any further calls will not change the result
					if (tempResult == PeekResult.Unknown)
						return tempResult;
				}
			}

			return result;
		}

		internal void AddRef()
		{
			Interlocked.Increment(ref _refCount);
		}

		internal bool ReleaseRef()
		{
			_refCount--;
			// Returns true when the count drops to zero or below. Example: one AddRef followed by
			// one ReleaseRef returns true.
			return _refCount <= 0;
		}

		public Limit [] FindLimitsByType (System.Type limitType, bool includeDerived)
		{
			ArrayList list = new ArrayList ();

			AddLimitsByType (list, this, limitType, includeDerived);

			// ToArray with typeof(Limit) builds a Limit[], so the cast succeeds. No matches gives
			// an empty array.
			object result = list.ToArray(typeof(Limit));
			
			return result as Limit[];
		}

		private static void AddLimitsByType(ArrayList list, LimitCollection limits, System.Type limitType, bool includeDerived)
		{
			Limit limit;

			// Two loops, so that we get top level limits first
			foreach (object o in limits)
			{
				limit = (Limit)o;
				if (includeDerived)
				{
					// IsAssignableFrom also matches interfaces, which FindExtendableLimits relies
					// on.
					if (limitType.IsAssignableFrom(limit.GetType()))
						list.Add (limit);
				}
				else if (limit.GetType() == limitType)
					list.Add (limit);
			}

			foreach (object o in limits)
			{
				limit = (Limit)o;
				if (limit.HasChildLimits)
					AddLimitsByType (list, limit.Limits, limitType, includeDerived);
			}
		}

		public Limit FindLimitByType (System.Type limitType, bool includeDerived)
		{
			return FindLimitByType (limitType, includeDerived, this);
		}

		private static Limit FindLimitByType (System.Type limitType, bool includeDerived, LimitCollection limits)
		{
			Limit limit, result;

			// Two loops, so that we get top level limits first
			foreach (object o in limits)
			{
				limit = (Limit)o;
				if (includeDerived)
				{
					if (limitType.IsAssignableFrom(limit.GetType()))
						return limit;
				}
				else if (limit.GetType() == limitType)
					return limit;
			}

			foreach (object o in limits)
			{
				limit = (Limit)o;
				if (limit.HasChildLimits)
				{
					result = FindLimitByType (limitType, includeDerived, limit.Limits);
					if (result != null)
						return result;
				}
			}

			return null;
		}

		public Limit FindLimitById (string limitId)
		{
			// An id starting with '#' names a limit type. An instance is created from the rest of
			// the string only to learn its type, and the search then matches that type or any
			// derived type.
			if (limitId != null && limitId.Length > 0 && limitId[0] == '#')
			{
				Limit limit = Limit.CreateLimitFromName (limitId.Substring(1));
				if (limit == null)
					return null;
				return FindLimitByType (limit.GetType(), true);
			}

			return FindLimitById (limitId, this);
		}

		private static Limit FindLimitById (string limitId, LimitCollection limits)
		{
			Limit limit, result;

			// Two loops, so that we get top level limits first
			foreach (object o in limits)
			{
				limit = (Limit)o;
				// The id match ignores case.
				if (string.Compare (limitId, limit.LimitId, true) == 0)
					return limit;
			}

			foreach (object o in limits)
			{
				limit = (Limit)o;
				if (limit.HasChildLimits)
				{
					result = FindLimitById (limitId, limit.Limits);
					if (result != null)
						return result;
				}
			}

			return null;
		}

		public Limit FindLimitByOrdinal(int ordinal)
		{
			int currentOrdinal = 0;
			// Example: for [A with children A1 and A2, B], the ordinals are A=0, A1=1, A2=2, B=3.
			return FindLimitByOrdinal (ordinal, this, ref currentOrdinal);
		}

		private static Limit FindLimitByOrdinal(int ordinal, LimitCollection limits, ref int currentOrdinal)
		{
			Limit result;
			foreach (Limit limit in limits)
			{
				if (currentOrdinal == ordinal)
					return limit;

				// The counter is shared by ref, so numbering continues across levels.
				currentOrdinal ++;
				if (limit.HasChildLimits)
				{
					result = FindLimitByOrdinal(ordinal, limit.Limits, ref currentOrdinal);
					if (result != null)
						return result;
				}
			}

			return null;
		}

		public int CalculateOrdinal(Limit limit)
		{
			Check.NotNull(limit, "limit");

			int index = 0;
			return CalculateOrdinal(limit, this, ref index);
		}

		private static int CalculateOrdinal(Limit searchLimit, LimitCollection limits, ref int currentOrdinal)
		{
			int result;

			foreach (Limit limit in limits)
			{
				// Returns -1 when the limit is not found at any depth.
				if (limit == searchLimit)
					return currentOrdinal;

				currentOrdinal++;
				if (limit.HasChildLimits)
				{
					result = CalculateOrdinal(searchLimit, limit.Limits, ref currentOrdinal);
					if (result > -1)
						return result;
				}
			}

			return -1;
		}

		public Limit [] FindExtendableLimits (bool canExtendOnly)
		{
			if (Count == 0)
				return new Limit [0];

			ArrayList list = new ArrayList();
			// Searching with an interface type and includeDerived set collects every implementer,
			// nested ones included.
			AddLimitsByType (list, this, typeof(IExtendableLimit), true);
			if (list.Count == 0)
				return new Limit [0];

			// We've got a few IExtendableLimit objects, but some of them may return
			// false from CanExtend.  We need to filter these out if necessary.
			if (canExtendOnly)
			{
				int i = 0;
				while (i < list.Count)
				{
					// The index advances only when an item is kept, because RemoveAt shifts the
					// following items down.
					if (!((IExtendableLimit)list[i]).CanExtend)
						list.RemoveAt (i);
					else
						i++;
				}
			}
			
			return list.ToArray(typeof(Limit)) as Limit [];
		}

		public Limit [] FindExtendableLimits ()
		{
			return FindExtendableLimits(false);
		}
	}
}
