/*
 * Three license-support types are defined here. SerialNumberInfo holds the settings used to make
 * serial numbers: prefix, seed range and step, character set, algorithm and up to eight flag
 * names. Before each change it asks either the owning SecureLicense or its own read-only flag
 * whether edits are allowed, raises IChange.Changed after each real change, and round-trips
 * through a "SerialNumber" XML element. LicenseValuesDictionary is a StringDictionary that rejects
 * edits once made read-only, chains its change events, keeps undo snapshots, and serializes itself
 * as an XML string. ImpersonationGuard undoes a held Windows impersonation context on Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
namespace ZaltaVex.Licensing.v3
{
	#region SerialNumberInfo Class
	/// <summary>
	/// Holds information used to generate a serial number
	/// </summary>
	[Serializable]
	sealed class SerialNumberInfo: IChange
	{
		/// <summary>
		/// Backing delegate for the explicit IChange.Changed event; add and remove lock on this
		/// instance.
		/// </summary>
		private LicenseChangedHandler _changed;
		event LicenseChangedHandler IChange.Changed
		{
			add { lock(this) { _changed += value; } }
			remove { lock(this) { _changed -= value; } }
		}
		/// <summary>
		/// Builds event args naming the changed member, but only when a handler is attached.
		/// </summary>
		private void OnChanged(string member)
		{
			if(_changed != null) {
				ChangeEventArgs e = new ChangeEventArgs(member, this);
				_changed(this,e);
			}
		}
		private void OnChanged(ChangeEventArgs e)
		{
			if(_changed != null) _changed(this, e);
		}
        #region Member variables
        /// <summary>
        /// Set by IChange.MakeReadOnly, but Validate only consults it when there is no
        /// SecureLicense owner.
        /// </summary>
        private bool _isReadOnly;
        /// <summary>
        /// Upper bound for MaxSeed and its default; WriteXml omits "max" when MaxSeed equals this.
        /// </summary>
        public const int MaximumPossibleSeed = 16777215;
        private object _owner;
		private SecureLicense _license;
		private string _prefix;
		private string _serialNumber;
		private bool _serialExternal;
		/// <summary>
		/// Internal so other code can set it; this class only exposes it through the read-only Seed
		/// property.
		/// </summary>
		internal int _seed;
		private int _minSeed;
		private int _maxSeed = SerialNumberInfo.MaximumPossibleSeed;
		private int _step = 1;
		private string _characterSet;
		private CodeAlgorithm _algorithm = CodeAlgorithm.SerialNumber;
		private StringCollection _flagNames = new StringCollection();
        #endregion
        /// <summary>
        /// Creates a new instance of this class
        /// </summary>
        public SerialNumberInfo(object owner)
        {
            _owner = owner;
            // Null when the owner is not a SecureLicense, in which case Validate falls back to
            // _isReadOnly.
            _license = owner as SecureLicense;
            // Routes every flag-list change through the eight-flag limit and on to
            // IChange.Changed.
            _flagNames.Changed += new CollectionChangedHandler(_flagNames_Changed);
        }
        private void _flagNames_Changed(object sender, CollectionChangeArgs e) 
        {
            // Adding a ninth name throws here; ReadXml reads at most flag0 to flag7, so loading
            // stays within the limit.
            if(_flagNames.Count > 8) throw new SecureLicenseException("E_Only8FlagsAllowed");
            OnChanged(new ChangeEventArgs("FlagNames", this, e.Element, e.Action));
        }

        #region Properties
        public object Owner
        {
            get { return _owner; }
        }
        public ZaltaVex.Licensing.v3.SecureLicense License
        {
            get { return _license; }
        }
        public string Prefix 
		{
			get {return _prefix; }
			set {
				Validate();
				if(_prefix != value)  {
					_prefix = value;
					OnChanged("Prefix");
				}
			}
		}
		/// <summary>
		/// Two paths. At design time, or with no license, there is no Validate call, and the prefix
		/// is enforced. With prefix "AB-", setting "AB-", null or "" clears the value, "AB-17" is
		/// stored, and "XY-1" throws. At runtime, Validate runs and any value is stored as given.
		/// </summary>
		public string SerialNumber 
		{
			get { return _serialNumber;}
			set {
				if(_license == null || _license.IsDesignTimeLicense) {
					if(value != _serialNumber)  {
						if((value == _prefix) || (value == null) || (value.Length == 0))
							_serialNumber = null;
						else if(_prefix != null && !value.StartsWith(_prefix))
							throw new SecureLicenseException("E_SerialNumberMismatch", _prefix);
                        else
                            _serialNumber = value;
						OnChanged("SerialNumber");
						// Assigning a serial by hand marks it as not external; this raises no
						// separate SerialExternal event.
						_serialExternal = false;
					}
				} else {
					Validate();
					if(_serialNumber != value) {
						_serialNumber = value;
						OnChanged("SerialNumber");
					}
				}
			}
		}
		public bool SerialExternal 
		{
			get { return _serialExternal;}
			set {
				// Only a runtime license is validated; design-time edits pass without a check.
				if(_license != null && !_license.IsDesignTimeLicense) Validate();
				if(_serialExternal != value)  {
					_serialExternal = value;
					OnChanged("SerialExternal");
				}
			}
		}
		public int Seed 
		{
			get { return _seed;}
		}
		public int MinSeed 
		{
			get { return _minSeed; }
			set {
				Validate();
				if(_minSeed != value)  {
					_minSeed = value;
					OnChanged("MinSeed");
				}
			}
		}
		public int MaxSeed 
		{
			get { return _maxSeed; }
			set {
				Validate();
				LicenseGuard.RequireAtMost(value, SerialNumberInfo.MaximumPossibleSeed, "MaxSeed");
				if(_maxSeed != value)  {
					_maxSeed = value;
					OnChanged("MaxSeed");
				}
			}
		}
		public int Step 
		{
			get { return _step; }
			set {
				Validate();
				if(_step != value)  {
					_step = value;
					OnChanged("Step");
				}
			}
		}
		public ZaltaVex.Licensing.v3.CodeAlgorithm Algorithm 
		{
			get { 
				// ReadXml stores NotSet when the attribute is absent, so callers still see
				// SerialNumber.
				if(_algorithm == CodeAlgorithm.NotSet) return CodeAlgorithm.SerialNumber;
				return _algorithm; 
			}
			set {
				Validate();
				if(_algorithm != value)  {
					_algorithm = value;
					OnChanged("Algorithm");
				}
			}
		}
		public string CharacterSet 
		{
			get { 
                // A null field means the built-in default set is in use.
                if (_characterSet != null) return _characterSet;
                return "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
			}
			set {
				Validate();
				// Empty strings and the default set are both stored as null, so WriteXml writes no
				// characterSet attribute for them.
				if(value != null && value.Length == 0) value = null;
				if(_characterSet != value)  {
                    if ((value == "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5")) value = null;
                    // Each character must be a digit or an uppercase letter and must appear only
                    // once. "AB12" passes; "Ab12" throws for the lowercase letter, and "AAB1"
                    // throws for the repeat.
                    if(value != null) {
                        for(int i = 0; i < value.Length; i++) {
                            char c = value[i];
                            if(!Char.IsDigit(c) && !Char.IsLetter(c))
                                throw new SecureLicenseException("E_InvalidCharacterSet");
                            if(Char.IsLetter(c) && !Char.IsUpper(c))
                                throw new SecureLicenseException("E_InvalidCharacterSet");
                            for(int k = 0; k < value.Length; k++)
                                if(k != i && value[k] == c)
                                    throw new SecureLicenseException("E_InvalidCharacterSet");
                        }
                    }
                    _characterSet = value;
                    OnChanged("CharacterSet");
				}
			}
		}
		public StringCollection FlagNames 
		{
			get { return _flagNames; }
		}
        #endregion
        #region IChange Members

        void IChange.MakeReadOnly()
        {
            _isReadOnly = true;
        }

        #endregion
        /// <summary>
        /// With a license owner the decision is left entirely to SecureLicense.Validate, and
        /// _isReadOnly is ignored.
        /// </summary>
        private void Validate() {
			if(_license != null) {
				_license.Validate();
				return;
			}
			if(_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
		}
        #region Serialization
        /// <summary>
        /// Writes an attribute only for a value that differs from its default, so a default step of
        /// 1, min 0 and max at the limit add nothing. The serial value is left out only for a
        /// design-time license in SetupKit mode. The method returns true in every case.
        /// </summary>
        internal bool WriteXml(XmlWriter writer, SerializationMode mode) 
        {
            writer.WriteStartElement("SerialNumber");
			bool designTime = _license == null || _license.IsDesignTimeLicense;
			if(!designTime || mode != SerializationMode.SetupKit){
				if(_serialNumber != null && _serialNumber.Length > 0) {
					writer.WriteAttributeString("value", _serialNumber);
				}
			}
			if(mode == SerializationMode.SetupKit && _serialExternal) {
				writer.WriteAttributeString("serialExternal", "true");
			}
            if(_prefix != null && _prefix.Length > 0) {
                writer.WriteAttributeString("prefix", _prefix);
            }
            if(_characterSet != null) {
                writer.WriteAttributeString("characterSet", _characterSet);
            }
            if(_step != 1) {
                writer.WriteAttributeString("step", _step.ToString());
            }
            if(_minSeed != 0) {
                writer.WriteAttributeString("min", _minSeed.ToString());
            }
            if(_maxSeed != SerialNumberInfo.MaximumPossibleSeed) {
                writer.WriteAttributeString("max", _maxSeed.ToString());
            }
			// Written as the enum's integer value, and only when it is neither zero nor
			// SerialNumber.
			if(_algorithm != 0 && _algorithm != CodeAlgorithm.SerialNumber) {
				writer.WriteAttributeString("algorithm", ((int)_algorithm).ToString());
			}
            // Flags are written as flag0, flag1 and so on, in the order ReadXml expects.
            for(int i = 0; i < _flagNames.Count; i++) {
                writer.WriteAttributeString("flag" + i.ToString(), _flagNames[i]);
            }
            writer.WriteEndElement();
            return true;
        }
		/// <summary>
		/// Reset calls Validate first, so loading into a read-only instance throws. Attributes that
		/// are absent keep Reset's defaults, and serialExternal is true only for the exact text
		/// "true". It returns false when min is negative or max exceeds the limit, leaving any
		/// later attributes unread.
		/// </summary>
		internal bool ReadXml(XmlReader reader) 
		{
			Reset();
			_serialNumber = reader.GetAttribute("value");
			_serialExternal = (reader.GetAttribute("serialExternal") == "true"); 
			_prefix = reader.GetAttribute("prefix");
            _characterSet = reader.GetAttribute("characterSet");
            string s;
            // Stops at the first missing index. If only flag0 and flag2 are present, only flag0 is
            // loaded.
            for(int c = 0; c < 8; c++) {
                s = reader.GetAttribute("flag" + c.ToString());
                if(s == null) break;
                _flagNames.Add(s);
            }
            s = reader.GetAttribute("step");
            if(s != null) {
                _step = ConfigValues.ParseInt(s);
            }
            s = reader.GetAttribute("min");
            if(s != null) {
                _minSeed = ConfigValues.ParseInt(s);
            }
			if(_minSeed < 0) return false;
            s = reader.GetAttribute("max");
            if(s != null) {
                _maxSeed = ConfigValues.ParseInt(s);
            }
			if(_maxSeed > SerialNumberInfo.MaximumPossibleSeed) return false;
			s = reader.GetAttribute("algorithm");
			if(s != null) {
				_algorithm = (CodeAlgorithm)ConfigValues.ParseInt(s);
			} else _algorithm = CodeAlgorithm.NotSet;
            // Moves the reader past the whole SerialNumber element.
            reader.Skip();
			return true;
		}
        /// <summary>
        /// Leaves the character set, algorithm and serialExternal alone; ReadXml assigns those
        /// itself. Clearing the flags raises the FlagNames change event.
        /// </summary>
        internal void Reset()
        {
            Validate();
            _serialNumber = null;
            _prefix = null;
            _flagNames.Clear();
            _step = 1;
            _minSeed = 0;
            _maxSeed = SerialNumberInfo.MaximumPossibleSeed;
        }
		#endregion
	}
	#endregion
	#region LicenseValuesDictionary Class
    /// <summary>
    /// A specialized collection for license values
    /// </summary>
    [Serializable]
    sealed class LicenseValuesDictionary: StringDictionary, ISerializable, IDictionary, ICollection, IEnumerable, IChange
	{
		#region Events
		[field:NonSerialized]
        public event CollectionChangedHandler Added;
		/// <summary>
		/// OnAdded and OnRemoved each call OnChanged, which calls OnLicenseChanged. One addition
		/// therefore raises Added, then Changed, then IChange.Changed.
		/// </summary>
		private void OnAdded(CollectionChangeArgs e)
		{
            if (e.Element == null) return;
            if (Added != null) Added(this, e);
            OnChanged(e);
		}
        [field: NonSerialized]
        public event CollectionChangedHandler Removed;
        private void OnRemoved(CollectionChangeArgs e)
        {
            if (e.Element == null) return;
            if (Removed != null) Removed(this, e);
            OnChanged(e);
        }

        [field: NonSerialized]
        public event CollectionChangedHandler Changed;
        private void OnChanged(CollectionChangeArgs e)
        {
            if (e.Element == null) return;
            if (Changed != null) Changed(this, e);
            OnLicenseChanged(e);
        }
        #endregion
        #region IChange Members

        /// <summary>
        /// Like the undo stack, handlers are not serialized; serialization carries only the entries
        /// as XML.
        /// </summary>
        [NonSerialized]
        private LicenseChangedHandler _licenseChanged;
        event LicenseChangedHandler IChange.Changed
        {
            add { lock(this) { _licenseChanged += value; } }
            remove { lock(this) { _licenseChanged -= value; } }
        }
        private void OnLicenseChanged(CollectionChangeArgs e)
        {
            if (e.Element == null) return;
            if(_licenseChanged != null)
                _licenseChanged(this, new ChangeEventArgs(null, this, e.Element, e.Action));
        }
        #endregion
        #region Member variables
        private bool _isReadOnly;
		/// <summary>
		/// Created on the first PushSnapshot.
		/// </summary>
		[NonSerialized]
		private Stack _undoStack;
		#endregion
		#region Constructor
		public LicenseValuesDictionary()
		{
		}
		#endregion
		#region Properties
		/// <summary>
		/// Writing to an existing key raises Changed and IChange.Changed with a Refresh action but
		/// not Added. A new key raises all three with an Add action.
		/// </summary>
		public override string this[string key]
		{
			get { return base[key]; }
			set {
				if(_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
				bool exists = ContainsKey(key);
				base[key] = value;
				CollectionChangeArgs e = new CollectionChangeArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value));
				if(!exists) OnAdded(e);
                else {
                    e.Action = CollectionChangeAction.Refresh;
                    OnChanged(e);
                }
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// base.Add rejects a duplicate key before any event is raised. Notifications here are sent
		/// only when Added has a subscriber.
		/// </summary>
		public override void Add(string key, string value)
		{
			if(_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
			base.Add (key, value);
			if(Added != null) 
				OnAdded(new CollectionChangeArgs(CollectionChangeAction.Add, new DictionaryEntry(key, value)));
		}
		public override void Clear() 
		{
			if(_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
			if(Count == 0) return;
			// Entries are copied first so each removed pair can be reported after base.Clear has
			// emptied the dictionary.
			ArrayList removedItems = new ArrayList();
			foreach(DictionaryEntry pair in this)
				removedItems.Add(pair);
			base.Clear();
			if(Removed != null || Changed != null) 
				for(int i = 0; i < removedItems.Count; i++) {
					CollectionChangeArgs e = new CollectionChangeArgs(CollectionChangeAction.Remove, removedItems[i]);
					OnRemoved(e);
				}
		}
		/// <summary>
		/// Empties the dictionary without the read-only check or any events.
		/// </summary>
		internal void ClearEntries()
		{
			base.Clear();
		}
		public override void Remove(string key)
		{
			if(_isReadOnly) throw new SecureLicenseException("E_LicenseReadOnly");
			// Reads the value before removal so the notification can carry it; an absent key
			// yields a null value.
			string value = this[key];
			base.Remove(key);
			if(Removed != null || Changed != null)
				OnRemoved(new CollectionChangeArgs(CollectionChangeAction.Remove, new DictionaryEntry(key, value)));
		}
		/// <summary>
		/// Matching ignores case, so with prefix "ab", keys "ab.x" and "abc" are removed and "a" is
		/// kept. Keys are gathered first because removing while enumerating Keys would break the
		/// enumeration.
		/// </summary>
		public void RemoveByPrefix(string prefix)
		{
			LicenseGuard.RequireNotNull(prefix, "prefix");
			ArrayList removeKeys = new ArrayList();
			foreach(string key in Keys) {
				if(key.Length < prefix.Length) continue;
				if(string.Compare(prefix, 0, key, 0, prefix.Length, true) != 0)
					continue;
				removeKeys.Add(key);
			}
			foreach(string key in removeKeys) Remove(key);
		}
		#endregion
		#region IChange Members
		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
		}
		#endregion
		#region Serialization
		public void WriteXml(System.Xml.XmlWriter writer, string name)
		{
			LicenseGuard.RequireNotNull(writer, "writer");
			// An empty dictionary writes no element at all, not even an empty wrapper.
			if(Count == 0) return;
			LicenseGuard.RequireNotNull(writer, "writer");
			if(name == null) name = "Values";
			writer.WriteStartElement(name);
			string[] keys = new string[Keys.Count];
			Keys.CopyTo(keys, 0);
			// Sorting gives a stable order regardless of the hash order inside the dictionary.
			Array.Sort(keys);
			for(int i = 0; i < keys.Length; i++) {
				string val = keys[i];
				writer.WriteStartElement("Value");
				writer.WriteAttributeString("name", val);
				writer.WriteCData(this[val]);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// Clears existing entries first, which raises Remove notifications and throws when
		/// read-only. Each child takes its value from a "value" attribute or, failing that, from
		/// its text or CDATA, as WriteXml writes it. Reading ends after the end tag whose name
		/// matches the outer element.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			LicenseGuard.RequireNotNull(reader, "reader");
			if(this.Count > 0) this.Clear();
			reader.MoveToContent();
			string eltName = reader.Name;
			reader.Read();
			while(!reader.EOF) {
				if(reader.IsStartElement()) {
					string name = reader.GetAttribute("name");
					string value = reader.GetAttribute("value");
					if(name != null && name.Length > 0) {
						if(value == null) {
							reader.Read();
							value = reader.ReadString();
							reader.Read();
							// The reader has already moved past this child, so Skip is not called
							// for an empty value.
							if(value == null || value.Length == 0) continue;
						}
						this.Add(name, value);
					}
					reader.Skip();
				} else {
					if(reader.Name == eltName) {
						reader.Read();
						break;
					}
					reader.Read();
				}
			}
		}
		public string ToXmlString()
		{
			// Produces tab-indented UTF-8 without a byte-order mark; closing the writer before
			// ToArray ensures all output is in the stream.
			using(MemoryStream ms = new MemoryStream(512)) {
				XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding(false));
				xw.Formatting = System.Xml.Formatting.Indented;
				xw.Indentation = 1;
				xw.IndentChar = (char)9;
				xw.WriteStartDocument();
				WriteXml(xw, "Values");
				xw.Close();
				ms.Flush();
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}
		public void LoadXml(string s)
		{
			using(StringReader sr = new StringReader(s)) {
				XmlTextReader xr = new XmlTextReader(sr);
				// With no resolver, external entities and DTDs referenced by the text are not
				// fetched.
				xr.XmlResolver = null;
				ReadXml(xr);
				xr.Close();
			}
		}
		/// <summary>
		/// Copies the current entries onto the stack. PopSnapshot restores the latest copy through
		/// base methods, bypassing the read-only check and events. Popping with nothing pushed
		/// throws InvalidOperationException.
		/// </summary>
		internal void PushSnapshot()
		{
			if(_undoStack == null) _undoStack = new Stack();
			DictionaryEntry[] t = new DictionaryEntry[this.Count];
			CopyTo(t, 0);
			_undoStack.Push(t);
		}
		internal void PopSnapshot()
		{
			if(_undoStack == null) throw new InvalidOperationException();
			DictionaryEntry[] l = _undoStack.Pop() as DictionaryEntry[];
			if(l == null) throw new InvalidOperationException();
			base.Clear();
			foreach(DictionaryEntry pair in l) 
				base.Add(pair.Key as string, pair.Value as string);
		}
		#endregion
		#region IDictionary Members
		/// <summary>
		/// Non-string keys or values become null through the as casts.
		/// </summary>
		void System.Collections.IDictionary.Add(object key, object value)
		{
			Add(key as string, value as string);
		}
		void System.Collections.IDictionary.Clear()
		{
			this.Clear();
		}
		bool System.Collections.IDictionary.Contains(object key)
		{
			return this.ContainsKey(key as string);
		}
		IDictionaryEnumerator System.Collections.IDictionary.GetEnumerator()
		{
			return this.GetEnumerator() as IDictionaryEnumerator;
		}
		bool System.Collections.IDictionary.IsFixedSize
		{
			get { return false;}
		}
		bool System.Collections.IDictionary.IsReadOnly
		{
			get { return false;}
		}
		ICollection System.Collections.IDictionary.Keys
		{
			get { return Keys;}
		}
		void System.Collections.IDictionary.Remove(object key)
		{
			this.Remove(key as string);
		}
		ICollection System.Collections.IDictionary.Values
		{
			get { return Values; }
		}
		object System.Collections.IDictionary.this[object key]
		{
			get { return this[key as string]; }
			set { this[key as string] = value as string; }
		}
		#endregion
		#region ISerializable Members
		/// <summary>
		/// Marked obsolete as an error, so calls fail at compile time; it also throws if reached.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Declared only for serialization compatability, do not use.", true)]
		public void RejectLegacyCall(string key)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// The whole dictionary is stored as one XML string under "Collection", and the private
		/// constructor rebuilds it with LoadXml.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Collection", ToXmlString());
		}
		private LicenseValuesDictionary(SerializationInfo info, StreamingContext context)
		{
			LoadXml(info.GetString("Collection"));
		}
		#endregion
	}
	#endregion
    /// <summary>
    /// Used to determine whether the code is running with the priviledges
    /// of the logged in user patformed with Windows Identity Impersonation.
    /// </summary>
    sealed class ImpersonationGuard : IDisposable
    {
        /// <summary>
        /// A null context means no impersonation is active, which is what IsImpersonating reports.
        /// </summary>
        public WindowsImpersonationContext Impersonation;
        /// <summary>
        /// Reverts to the previous identity when a context is held.
        /// </summary>
        public void Dispose()
        {
            if (Impersonation != null) Impersonation.Undo();
            GC.SuppressFinalize(this);
        }
        public bool IsImpersonating { get { return (Impersonation != null); } }
    }
}
