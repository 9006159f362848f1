/*
 * Holds address ranges, the server-validation limit, and the event-raising collections behind
 * limits and URI lists. IPRange keeps an ordered pair of addresses and reports edits through
 * Changed, and IPRangeCollection ties each range to a single owning collection. LicenseServerLimit
 * either trusts an unexpired cached validation for this machine or asks each listed server in
 * turn, then copies the returned cache fields back. It stores its settings as XML attributes and
 * Server child elements. LimitCollection gives added limits its license and searches the limit
 * tree by type, id or flattened index. UriCollection checks elements through
 * SecureLicense.CheckUri and joins or splits entries on '|'.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Web;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;
using System.Net;


namespace ZaltaVex.Licensing.v3
{
	#region Properties
	/// <summary>
	/// Inclusive range of same-family addresses; only the two-argument constructor puts the ends in
	/// order, and after IChange.MakeReadOnly both setters throw E_ReadOnlyObject.
	/// </summary>
	[Serializable()]
	internal sealed class IPRange : IChange
	{
		/// <summary>
		/// Set by IPRangeCollection.OnChanged when the range is added and cleared when it is
		/// removed; a non-null value stops the range from being added to a second collection.
		/// </summary>
		internal IPRangeCollection _collection;
		
		private bool _isReadOnly;

		public event DelegateChangeWithArgsHandler Changed;

		private void Change(ChangeArgs ca)
		{
			if (Changed != null)
				Changed(this, ca);
		}
		public IPRange()
		{}

		public IPRange(IPAddress first, IPAddress last)
		{
			ArgValidator.Check(first, "first");
			ArgValidator.Check(last, "last");

			if (first.AddressFamily != last.AddressFamily)
				throw new SecureLicenseException("E_IPMustBeSameFamily");

			// The IPAddress.None and IPv6None instances may not be used as either end.
			if (first == IPAddress.None || first == IPAddress.IPv6None
				|| last == IPAddress.None || last == IPAddress.IPv6None)
				throw new SecureLicenseException("E_InvalidIPRange");

			// A positive comparison means first sorts after last, so the ends are swapped and
			// First always holds the lower-sorting address; for example, a result of 1 stores the
			// last argument as First.
			int r = IPAddressLimit.CompareAddresses(first, last);
			if (r > 0)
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
		

		public IPAddress First
		{
			get{return _first;}
			set
			{
				CheckReadOnly();
				// A range held by a read-only collection cannot have First changed, even if the
				// range itself was never made read-only.
				if (_collection != null && _collection.IsReadOnly)
					throw new SecureLicenseException("E_LicenseReadOnly");

				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");

				// Changed is raised with the property name only when the stored value is replaced
				// by a different one.
				if (_first != value)
				{
					_first = value;
					Change(new ChangeArgs("First", this));
				}
			}
		}
		private IPAddress _first;


		public IPAddress Last
		{
			get{return _last;}
			set
			{
				CheckReadOnly();
				if (value == IPAddress.None || value == IPAddress.IPv6None)
					throw new SecureLicenseException("E_InvalidIPRange");

				if (_last != value)
				{
					_last = value;
					Change(new ChangeArgs("Last", this));
				}
			}
		}
		private IPAddress _last;

		/// <summary>
		/// Both ends are inclusive, so an address equal to First or Last is in range. The test
		/// assumes First does not sort after Last.
		/// </summary>
		public bool IsIPInRange(IPAddress ip)
		{
			if (IPAddressLimit.CompareAddresses(ip, _first) >= 0
				&& IPAddressLimit.CompareAddresses(ip, _last) <= 0)
				return true;

			return false;
		}
				

		/// <summary>
		/// While either end is unset, as after the parameterless constructor, this falls back to
		/// the object's default text.
		/// </summary>
		public override string ToString()
		{
			if (this._first != null && _last != null)
				return _first.ToString() + " - " + _last.ToString();
			else
				return base.ToString ();
		}

		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}

		private void CheckReadOnly()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", "IPRange");
		}
	}
	#endregion
	
	#region implementing Collections and Limit
	#region IPRange
	/// <summary>
	/// Typed wrapper over the inner dex list; OnChanged keeps each range's back-reference to its
	/// collection in step with adds and removes.
	/// </summary>
	[Serializable()]
	internal sealed class IPRangeCollection : WithEventsCollection
	{
		public IPRangeCollection()
		{}

		public IPRange this[int index]
		{
			get{return dex[index] as IPRange;}
			set{dex[index] = value;}
		}

		protected override void OnChanged(CollectionChangeArgs e)
		{
			IPRange ipr = e.Element as IPRange;
			if (e.Action == CollectionChangeAction.Add)
			{
				// A range can belong to only one collection at a time, so adding a range that
				// another collection already owns throws NotSupportedException.
				if (ipr._collection != null)
					throw new NotSupportedException();

				ipr._collection = this;
			}
			else if (e.Action == CollectionChangeAction.Remove)
				ipr._collection = null;
			
			base.OnChanged (e);
		}

		public void Add(IPRange value)
		{
			dex.Add(value);
		}

		public void Insert(int index, IPRange value)
		{
			dex.Insert(index, value);
		}
		
		public void Remove(IPRange value)
		{
			dex.Remove(value);
		}

		public void CopyTo(IPRange[] array, int index)
		{
			dex.CopyTo(array, index);
		}

		public int IndexOf(IPRange value)
		{
			return dex.IndexOf(value);
		}

		public bool Contains(IPRange value)
		{
			return dex.Contains(value);
		}
	}
	#endregion



	#region LicenseServerLimit
	/// <summary>
	/// Limit that passes when a license server accepts the license or, in periodic mode, when an
	/// unexpired cached validation exists for this machine.
	/// </summary>
	[Serializable()]
	internal class LicenseServerLimit : DelayedLimit, IServerLimit
	{
		private UriCollection _servers;
		private int _serverRetries;		
		private int _allowedFailures;		
		private bool _isPeriodic;			
		/// <summary>
		/// Hours a periodic validation stays cached; 24 is the default that ReadFromXml restores
		/// and WriteToXml leaves out.
		/// </summary>
		private int _cachePeriodLength = 24;
		/// <summary>
		/// MinValue means no cached validation, and WriteToXml does not write it.
		/// </summary>
		private DateTime _cachePeriodExpires = DateTime.MinValue;
		/// <summary>
		/// Machine the cache was recorded for; DelayValidate trusts the cache only when this
		/// matches String3.MachineName.
		/// </summary>
		private string _validatedMachine;

		public LicenseServerLimit()
		{
			_servers = new UriCollection();
			// Edits to the server list are forwarded as a "Servers" change of this limit.
			_servers.Changed += new DelegateCollectionChangeHandler(_servers_Changed);			
		}

		private void _servers_Changed(object sender, CollectionChangeArgs e)
		{
			OnChanged(sender, "Servers", e);
		}

		public UriCollection Servers
		{
			get{return _servers;}
		}

		public int ServerRetries
		{
			get{return _serverRetries;}
			set
			{
				CheckReadOnly();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					RaiseChanged("ServerRetries");
				}
			}
		}

		public int AllowedFailures
		{
			get{return _allowedFailures;}
			set
			{
				CheckReadOnly();
				if (_allowedFailures != value)
				{
					_allowedFailures = value;
					RaiseChanged("AllowedFailures");
				}
			}
		}

		public bool IsPeriodic
		{
			get{return _isPeriodic;}
			set
			{
				CheckReadOnly();
				if (_isPeriodic != value)
				{
					_isPeriodic = value;
					RaiseChanged("IsPeriodic");
				}
			}
		}

		public int CachePeriodLength
		{
			get{return _cachePeriodLength;}
			set
			{
				CheckReadOnly();
				if (_cachePeriodLength != value)
				{
					_cachePeriodLength = value;
					RaiseChanged("CachePeriodLength");
				}
			}
		}

		public DateTime CachePeriodExpires
		{
			get{return _cachePeriodExpires;}
			set
			{
				CheckReadOnly();
				if (_cachePeriodExpires != value)
				{
					_cachePeriodExpires = value;
					RaiseChanged("CachePeriodExpires");
				}
			}
		}

		public string ValidatedMachine
		{
			get{return _validatedMachine;}
			set
			{
				CheckReadOnly();
				if (_validatedMachine != value)
				{
					_validatedMachine = value;
					RaiseChanged("ValidatedMachine");
				}
			}
		}

		#region implement Limit
		
		public override string Description
		{
			get{return FormatMessage("M_LicenseServerLimitDescription");}
		}

		public override string Name
		{
			get{return "License Server";}
		}

		protected internal override string GetLimitName()
		{
			return "LicenseServer";
		}

		/// <summary>
		/// Makes the server list read-only along with the limit.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly ();
			_servers.MakeReadOnly ();
		}

		protected internal override ValidationResult DelayValidate(ValidationContext context)
		{
			bool doServerValidation = true;
			bool isValid = false;

			// A cache whose expiry is later than context.Now and whose machine matches skips the
			// server round trip and sets <PropertyName>PeriodValid in context.Properties. For
			// example, a 24-hour period cached 10 hours earlier still passes locally.
			if (_isPeriodic)
			{
				if (_validatedMachine != null && _cachePeriodExpires > context.Now
					&& String3.Compare(_validatedMachine, String3.MachineName, false) == 0)
				{
					doServerValidation = false;
					isValid = true;
					context.Properties[this.PropertyName + "PeriodValid"] = true;
				}

				if (doServerValidation)
				{
					ValidationResult sr = DoServerValidation(context, !isValid);

					// A Retry from a server is passed straight up so the caller can repeat the
					// check.
					if (sr == ValidationResult.Retry)
						return sr;

					isValid |= sr == ValidationResult.Valid;
				}

				// A periodic limit fails only when neither the cache nor any server accepted it.
				if (!isValid)
					return ValidationResult.Invalid;
				else
					return ValidationResult.Valid;
			}
			else
				return DoServerValidation(context, true);
		}

		public override ValidationResult Granted(ValidationContext context)
		{
			return base.Granted (context);
		}
		#endregion

		#region Server handling

		public ValidationResult DoServerValidation(ValidationContext context, bool raiseErrors)
		{
			return DoServerValidation(context, raiseErrors, null);
		}

		/// <summary>
		/// Tries servers in list order and stops at the first one whose reply succeeds. Failures
		/// before that point are gathered as children of one E_CannotValidateAtServer record. That
		/// record is added to the context only when raiseErrors is set and the loop ran through
		/// without success.
		/// </summary>
		private ValidationResult DoServerValidation(ValidationContext context, bool raiseErrors, object[] args)
		{
			ValidationRecord result = new ValidationRecord("E_CannotValidateAtServer",
				this, null, ErrorSeverity.Normal);
		
			// With no servers the result is Invalid at once, before any request is made.
			if (_servers.Count == 0)
			{
				result.Children.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}

			try
			{
				foreach(string server in _servers)
				{
					ServerResult sr = context.CreateServerRequest("VALIDATE", server, this, null, null, false);

					if (sr.Success)
					{
						// A successful reply can ask for a retry, and that is returned before any
						// license it carries is examined.
						if (sr.Retry)
							return ValidationResult.Retry;
						// A reply with no license counts as acceptance of the current one.
						if (sr.License == null)
							return ValidationResult.Valid;

						// If the returned license holds a LicenseServerLimit with this
						// PropertyName, its cache expiry and machine are copied here under
						// Monitors.Licensing together with ClientID, so the next periodic check
						// can pass without a server. Otherwise the returned license is validated
						// as a whole with its signature.
						LicenseServerLimit lsl = sr.License.Limits.FindLimit(this.PropertyName) as LicenseServerLimit;
						if (lsl != null)
						{
							lock(Monitors.Licensing)
							{
								_cachePeriodExpires = lsl._cachePeriodExpires;
								_validatedMachine = lsl._validatedMachine;

								License.ClientID = sr.License.ClientID;
							}
							return ValidationResult.Valid;
						}
						else
							return context.Validate(sr.License.Root, sr.License.Signature);
					}
					else if (raiseErrors)
					{
						// A SecureLicenseException keeps its own resource id unless
						// Settings.ThrowInnerExceptions is set; any other exception is wrapped as
						// E_UnexpectedErrorFromServer. Each child record carries the server
						// address.
						SecureLicenseException ex = sr.Exception as SecureLicenseException;
						if (ex == null || context.Settings.ThrowInnerExceptions)
							result.Children.Add("E_UnexpectedErrorFromServer", this, sr.Exception, ErrorSeverity.Normal, server);
						else
							result.Children.Add(ex.ResourceId, this, null, ErrorSeverity.Normal, server);
					}
				}

				if (raiseErrors)
					context.AddResult(result);
			}
			catch(ThreadAbortException tex)
			{
				// A thread abort during the requests ends in Invalid; the runtime rethrows
				// ThreadAbortException at the end of this catch block.
				result.Children.Add("E_AbortedByUser", this, tex, ErrorSeverity.Low);
			}
			
			return ValidationResult.Invalid;
		}

		public AsyncValidation ValidateServerAsync(ValidationContext context, bool raiseErrors, EventHandler callback)
		{
			// Wraps the three-argument DoServerValidation in a ResultValidator so AsyncValidation
			// can run it with this context and raiseErrors and report back through callback.
			return new AsyncValidation(new ResultValidator(DoServerValidation), context, raiseErrors, null, callback);
		}
		#endregion

		#region implement zLimits
		/// <summary>
		/// Reads attributes first and then child elements up to the closing tag. Server elements
		/// add decoded addresses, Limit elements become nested limits, and other elements are
		/// skipped. Missing attributes reset allowedFailures and serverRetries to 0 and, in
		/// periodic mode, the period length to 24 and the expiry to MinValue, so no stale values
		/// remain.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml (reader))
				return false;

			_servers.Clear ();

			string s = reader.GetAttribute("allowedFailures");
			if (s != null)
				_allowedFailures = StrConvert.ToInt32(s);
			else
				_allowedFailures = 0;

			s = reader.GetAttribute("serverRetries");
			if (s != null)
				_serverRetries = StrConvert.ToInt32(s);
			else
				_serverRetries = 0;

			// Only the exact text "true" turns periodic mode on, and the cache attributes are read
			// only in that mode.
			_isPeriodic = reader.GetAttribute("isPeriodic") == "true";
			if (_isPeriodic)
			{
				s = reader.GetAttribute("cachePeriodLength");
				if (s != null)
					_cachePeriodLength = StrConvert.ToInt32(s);
				else
					_cachePeriodLength = 24;

				s = reader.GetAttribute("cachePeriodExpires");
				if (s != null)
					_cachePeriodExpires = StrConvert.ToDateTime(s);
				else
					_cachePeriodExpires = DateTime.MinValue;

				_validatedMachine = reader.GetAttribute("validatedMachine");
			}

			// An empty element has no children, so the reader steps past it and the read succeeds.
			if (reader.IsEmptyElement)
			{
				reader.Read ();
				return true;
			}
			reader.Read ();

			while (!reader.EOF)
			{
				if (reader.IsStartElement ())
				{
					switch (reader.Name)
					{
						case "Server":
							s = reader.GetAttribute("address");
							// A Server element without an address makes the whole read fail.
							if (s == null)
								return false;
							_servers.Add(StrConvert.DecodeString(s));
							// Read steps past the element; the Server elements that WriteToXml
							// writes have no content.
							reader.Read();
							continue;
						case "Limit":
							if (!ReadLimitFromXml(reader))
								return false;
							// Continue skips the loop's own Read; ReadLimitFromXml is left to
							// position the reader.
							continue;
						default:
							reader.Skip ();
							break;
					}
				}
				else
				{
					// The first non-start node is treated as this limit's end tag; reading past it
					// hands the reader back to the parent.
					reader.Read ();
					break;
				}
			}
			
			return true;
		}

		/// <summary>
		/// Writes only non-default values, matching the defaults that ReadFromXml restores, and
		/// encodes server addresses with StrConvert.EncodeString.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, zSigning signing)
		{
			base.WriteToXml (writer, signing);

			if (_allowedFailures != 0)
				writer.WriteAttributeString("allowedFailures", _allowedFailures.ToString());

			if (_isPeriodic)
			{
				writer.WriteAttributeString("isPeriodic", "true");

				if (_cachePeriodLength != 24)
					writer.WriteAttributeString("cachePeriodLength", _cachePeriodLength.ToString());

				if (_validatedMachine != null)
					writer.WriteAttributeString("validatedMachine", _validatedMachine);

				if (_cachePeriodExpires != DateTime.MinValue)
					writer.WriteAttributeString("cachePeriodExpires", StrConvert.ToString(_cachePeriodExpires));
			}

			// Only positive retry counts are written, while any non-zero allowedFailures value is.
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());

			foreach(String s in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", StrConvert.EncodeString(s));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Records a new cache for machine that expires _cachePeriodLength hours after
		/// settings.Now, or after DateTime.UtcNow when there are no settings; with a length of 24
		/// the expiry is one day later. Returns false and changes nothing when the limit is not
		/// periodic or machine is null.
		/// </summary>
		public bool CacheLicense(string machine, Settings settings)
		{
			CheckReadOnly();

			if (!_isPeriodic || machine == null)
				return false;

			DateTime now = settings == null ? DateTime.UtcNow : settings.Now;

			this.CachePeriodExpires = now.AddHours(_cachePeriodLength);
			this.ValidatedMachine = machine;

			return true;
		}
		
		public bool CacheLicense(string machine)
		{
			return CacheLicense (machine, (Settings)null);
		}

		#endregion
	}
	#endregion

	#region LimitCollection
	/// <summary>
	/// Ordered list of limits that belong to a license and, for nested lists, to an owning limit.
	/// Adding a limit gives it this collection and this collection's license. The Find methods
	/// search the tree formed by each limit's own Limits.
	/// </summary>
	[Serializable()]
	internal sealed class LimitCollection : WithEventsCollection
	{
		private SecureLicense _license;
		/// <summary>
		/// Nesting counter for Lock and Unlock; it is not serialized.
		/// </summary>
		[NonSerialized()]
		private int _stackDepth;

		readonly object _owner;

		public LimitCollection(SecureLicense license, object owner)
		{
			_license = license;
			_owner = owner;
		}

		public LimitCollection()
		{}

		public SecureLicense License
		{
			get{return _license;}
			set
			{
				// A collection owned by a limit must keep that limit's license, and any other
				// value throws.
				Limit l = _owner as Limit;
				if (l != null && value != l.License)
					throw new SecureLicenseException("E_CannotChangeAssociatedLicense");

				_license = value;
			}
		}

		public object Owner
		{
			get{return _owner;}
		}

		public Limit this[int index]
		{
			get{return dex[index] as Limit;}
			set{dex[index] = value;}
		}

		/// <summary>
		/// Lookup by type also matches subclasses and searches nested limits.
		/// </summary>
		public Limit this[Type type]
		{
			get{return FindLimit(type, true);}
		}

		public Limit this[string limitId]
		{
			get{return FindLimit(limitId);}
		}

		public void Add(Limit value)
		{
			dex.Add(value);
		}

		public void Insert(int index, Limit value)
		{
			dex.Insert(index, value);
		}
		
		public void Remove(Limit value)
		{
			dex.Remove(value);
		}

		public void CopyTo(Limit[] array, int index)
		{
			dex.CopyTo(array, index);
		}

		public int IndexOf(Limit value)
		{
			return dex.IndexOf(value);
		}

		public bool Contains(Limit value)
		{
			return dex.Contains(value);
		}

		protected override void OnChanged(CollectionChangeArgs e)
		{
			Limit l = e.Element as Limit;
			if (e.Action == CollectionChangeAction.Add)
			{
				// An added limit keeps a Collection it already has, but its license is replaced
				// whenever this collection has one that differs.
				if (l.Collection == null)
					l.Collection = this;

				if (_license != null && l.License != _license)
					l.License = _license;
			}
			else if (e.Action == CollectionChangeAction.Remove)
			{
				// Removal clears the back-reference only if it points to this collection.
				if (l.Collection == this)
					l.Collection = null;
			}

			base.OnChanged (e);
		}

		/// <summary>
		/// Validate and Granted run the limits in list order and return the first result that is
		/// not Valid; an empty collection is Valid.
		/// </summary>
		internal ValidationResult Validate(ValidationContext context)
		{
			foreach (Limit limit in this)
			{
				ValidationResult r = limit.Validate(context);
				if (r != ValidationResult.Valid)
					return r;
			}

			return ValidationResult.Valid;
		}

		internal ValidationResult Granted(ValidationContext context)
		{
			foreach (Limit limit in this)
			{
				ValidationResult r = limit.Granted(context);
				if (r != ValidationResult.Valid)
					return r;
			}

			return ValidationResult.Valid;
		}

		internal LimitStatus Peek(ValidationContext context)
		{
			// Keeps the lowest status seen, starting from Granted and stopping early at Denied; an
			// empty collection gives Granted.
			LimitStatus result = LimitStatus.Granted;
			foreach (Limit limit in this)
			{
				LimitStatus r = limit.Peek(context);
				if (r < result)
				{
					result = r;
					if (r == LimitStatus.Denied)
						break;
				}
			}

			return result;
		}

		#region extra thread pre-emption prevention
		
		/// <summary>
		/// Lock and Unlock count nested entries; Unlock returns true once the count drops back to
		/// zero or below, meaning the outermost caller is leaving.
		/// </summary>
		internal void Lock()
		{
			Interlocked.Increment (ref _stackDepth);
		}

		internal bool Unlock()
		{
			_stackDepth--;
			return _stackDepth <= 0;
		}

		#endregion

		#region locator methods
		public Limit[] FindLimits(Type type, bool matchDerived)
		{
			ArrayList l = new ArrayList();
			FindLimits(l, this, type, matchDerived);

			Array array = l.ToArray(typeof(Limit));

			return array as Limit[];
		}

		/// <summary>
		/// Adds the matches at this level before searching any nested level, then searches nested
		/// lists in list order. With matchDerived, IsAssignableFrom also accepts subclasses and
		/// interface implementers; without it, the runtime type must be exact.
		/// </summary>
		static private void FindLimits(ArrayList l, LimitCollection collection, Type type, bool matchDerived)
		{
			foreach(Limit sl in collection)
			{
				if (matchDerived)
				{
					if (type.IsAssignableFrom(sl.GetType()))
						l.Add(sl);
				}
				else
				{
					if (sl.GetType() == type)
						l.Add(sl);
				}
			}

			foreach(Limit limit in collection)
			{
				if (limit.HasLimits)
					FindLimits(l, limit.Limits, type, matchDerived);
			}
		}

		public Limit FindLimit(Type type, bool matchDerived)
		{
			return FindLimit(type, matchDerived, this);
		}

		/// <summary>
		/// Follows the same order as FindLimits and returns the first hit, so a direct child wins
		/// over a deeper match even when the deeper one comes earlier in the list.
		/// </summary>
		static private Limit FindLimit(Type type, bool matchDerived, LimitCollection c)
		{
			foreach(Limit limit in c)
			{
				if (matchDerived)
				{
					if (type.IsAssignableFrom(limit.GetType()))
						return limit;
				}
				else
				{
					if (limit.GetType() == type)
						return limit;
				}
			}

			foreach(Limit limit in c)
			{
				if (limit.HasLimits)
				{
					Limit r = FindLimit(type, matchDerived, limit.Limits);
					if (r != null)
						return r;
				}
			}

			return null;
		}

		public Limit FindLimit(string id)
		{
			// An id starting with '#' names a kind of limit. Limit.GetLimit resolves the rest of
			// the id, and the first limit in the tree of that type or a subclass is returned. Any
			// other id is compared case-insensitively with each limit's PropertyName.
			if (id != null && id.Length > 0 && id[0] == '#')
			{
				Limit limit = Limit.GetLimit(id.Substring(1));
				if (limit == null)
					return null;
				return FindLimit(limit.GetType(), true);
			}

			return FindLimit(id, this);
		}

		static private Limit FindLimit(string id, LimitCollection c)
		{
			foreach(Limit limit in c)
			{
				if (String.Compare(id, limit.PropertyName, true) == 0)
					return limit;
			}

			foreach(Limit limit in c)
			{
				if (limit.HasLimits)
				{
					Limit r = FindLimit(id, limit.Limits);
					if (r != null)
						return r;
				}
			}

			return null;
		}
	
		public Limit FindLimit(int index)
		{
			int c = 0;
			return FindLimit(index, this, ref c);
		}

		/// <summary>
		/// Numbers limits in pre-order, passing curIndex by reference through the recursion. For
		/// [A(B, C), D] the numbers are A 0, B 1, C 2 and D 3, so an index of 3 returns D and an
		/// index of 4 returns null.
		/// </summary>
		static private Limit FindLimit(int index, LimitCollection c, ref int curIndex)
		{
			foreach(Limit limit in c)
			{
				if (curIndex == index)
					return limit;
				curIndex ++;
				if (limit.HasLimits)
				{
					Limit r = FindLimit(index, limit.Limits, ref curIndex);
					if (r != null)
						return r;
				}
			}

			return null;
		}

		public int FindIndex(Limit limit)
		{
			ArgValidator.Check(limit, "limit");

			int c = 0;
			return FindIndex(limit, this, ref c);
		}

		/// <summary>
		/// Uses the same pre-order numbering as FindLimit(int) and matches by reference; returns -1
		/// when the limit is not in the tree.
		/// </summary>
		static private int FindIndex(Limit limit, LimitCollection c, ref int curIndex)
		{
			foreach(Limit sl in c)
			{
				if (sl == limit)
					return curIndex;
				curIndex ++;
				if (sl.HasLimits)
				{
					int r = FindIndex(limit, sl.Limits, ref curIndex);
					if (r > -1)
						return r;
				}
			}
			return -1;
		}

		/// <summary>
		/// Collects every limit in the tree that implements IExtendableLimit and, if asked, keeps
		/// only those whose IsExtended is true.
		/// </summary>
		public Limit[] FindExtendableLimits(bool onlyExtended)
		{
			if (Count == 0)
				return new Limit[0];

			ArrayList l = new ArrayList();
			FindLimits(l, this, typeof(IExtendableLimit), true);
			if (l.Count == 0)
				return new Limit[0];

			if (onlyExtended)
			{
				// i advances only when nothing was removed, so the element that shifts into slot i
				// is also checked.
				for(int i = 0; i < l.Count; )
					if (!((IExtendableLimit)l[i]).IsExtended)
						l.RemoveAt(i);
					else
						i++;
			}

			return (Limit[])l.ToArray(typeof(Limit));
		}

		public Limit[] 
			FindExtendableLimits()
		{
			return FindExtendableLimits(false);
		}
		#endregion
	}
	#endregion

	#region UriCollection
	[Serializable()]
	internal sealed class UriCollection : WithEventsCollection
	{
		public static readonly string[] UrlSchemes = new string[] {"http", "https", "file", "ftp"};
		public static readonly string[] ResourceSchemes = new string[] {"http", "asmres", "licres", "https", "file", "ftp"};

		public UriCollection()
		{}

		public string this[int index]
		{
			get{return dex[index] as string;}
			set{dex[index] = value;}
		}

		/// <summary>
		/// Each element being added or set is passed to SecureLicense.CheckUri before the base
		/// handler runs.
		/// </summary>
		protected override void OnChanging(CollectionChangeArgs e)
		{
			string v = e.Element as string;
			SecureLicense.CheckUri(v, true);
			base.OnChanging (e);
		}

		public int Add(string value)
		{
			return dex.Add(value);
		}

		public void Add(string[] values)
		{
			if (values == null)
				return;

			foreach(string s in values)
				Add(s);
		}

		public void AddDelimited(string values)
		{
			if (values == null || values.Length == 0)
				return;

			// Adds each non-blank piece without trimming it; for example, "a | |b" adds "a " and
			// "b".
			string[] l = values.Split('|');
			foreach(string v in l)
			{
				if (v.Trim().Length > 0)
					Add(v);
			}
		}

		public void Add(UriCollection values)
		{
			if (values == null)
				return;

			foreach(string s in values)
				Add(s);
		}

		public void Insert(int index, string value)
		{
			dex.Insert(index, value);
		}
		
		public void Remove(string value)
		{
			dex.Remove(value);
		}

		public void CopyTo(string[] array, int index)
		{
			dex.CopyTo(array, index);
		}

		public int IndexOf(string value)
		{
			return dex.IndexOf(value);
		}

		public bool Contains(string value)
		{
			return dex.Contains(value);
		}

		/// <summary>
		/// Joins entries with '|' in the form that AddDelimited and FromString split; an empty
		/// collection gives null rather than an empty string.
		/// </summary>
		public string AsString()
		{
			if (Count == 0)
				return null;

			StringBuilder sb = new StringBuilder();

			foreach(string s in this)
			{
				if (sb.Length > 0)
					sb.Append('|');

				sb.Append(s);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Trims each piece, checks it with CheckUri and keeps the non-empty ones. Returns null for
		/// null or empty input, or when no entry is left.
		/// </summary>
		public static UriCollection FromString(string s)
		{
			if (s == null || s.Length == 0)
				return null;

			string[] list = s.Split('|');

			UriCollection r = new UriCollection();

			foreach(string s2 in list)
			{
				string v = s2.Trim();
				SecureLicense.CheckUri(v, true);
				if (v.Length > 0)
					r.Add(v);
			}

			if (r.Count == 0)
				return null;

			return r;
		}
		
		public override string ToString()
		{
			return AsString ();
		}
	}
	#endregion
	#endregion
}
