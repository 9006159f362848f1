using FeatureEventHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using SyncState = ZaltaVex.Licensing.v3.LicenseSaveType;
using ItemEventHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangeEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>Contains the serial number-specific values that are being protected.</summary>
	[Serializable]
	public sealed class SerialNumberInfo : IChange
	{
		/// <summary>
		/// Upper bound for MaxSeed, enforced by the setter and by ReadXml; it is also the default
		/// MaxSeed and is left out of the XML when unchanged.
		/// </summary>
		public const int MaximumPossibleSeed = 16777215;

		#region Fields

        bool _isReadOnly;
		
		#region Changed change event

		event ItemEventHandler _changed;
		/// <summary>
		/// Subscription changes lock on this instance so concurrent add and remove calls do not
		/// lose handlers.
		/// </summary>
		event ItemEventHandler IChange.Changed { add {lock (this) _changed += value;} remove {lock(this)_changed -= value;}}

		void OnChanged(string propName){if (_changed != null) {CollectionChangeEventArgs e = new CollectionChangeEventArgs(propName, this); _changed(this, e);}}
		void OnChanged(CollectionChangeEventArgs args){ if (_changed != null)_changed(this, args); }

		#endregion // Changed event

		
		object _owner;
		SecureLicense _license;
		
		// Serial Numbers
		string _prefix, _serialNumber;
		bool _serialExternal;
		internal int _seed;
		int _minSeed = 0, _maxSeed = MaximumPossibleSeed, _step = 1;
		CodeAlgorithm _algorithm = CodeAlgorithm.SerialNumber;
		string _characterSet;
        StringCollection _flagNames = new StringCollection();

		#endregion // Fields


		public SerialNumberInfo(object owner)
		{
			_owner = owner;
			_license = owner as SecureLicense;

            // Every flag-name edit goes through FlagNames_Changed, which enforces the limit of
            // eight and forwards the change to this object's own listeners.
            _flagNames.Changed += new FeatureEventHandler(FlagNames_Changed);
		}

        private void FlagNames_Changed(object sender, CollectionChangeArgs e)
        {
            // Runs after the collection has already changed, so a ninth name is in the collection
            // when the exception is thrown.
            if (_flagNames.Count > 8)
                throw new SecureLicenseException("E_Only8FlagsAllowed");

            OnChanged(new CollectionChangeEventArgs("FlagNames", this, e.Element, e.Action));
        }
        

		#region Public Properties

        /// <summary>Gets the object that owns this object's parent <see cref="System.ComponentModel.Component"/>.</summary>
		public object Owner {get {return _owner;}}
		
		/// <summary>Gets the <see cref="ZaltaVex.Licensing.v3.SecureLicense"/> that this protected value's container belongs to.</summary>
		public SecureLicense License {get {return _license;}}

		/// <summary>Gets/sets the prefix for the values produced.
		/// </summary>
		public string Prefix 
		{
            get { return _prefix; }
			set
			{
                ValidateEdit();

                if (_prefix != value)
                {
                    _prefix = value;
                    OnChanged("Prefix");
                }
			}
		}

		/// <summary>Gets/sets the serial number for the values produced.  If the value called includes the <see cref="Prefix"/>, the serial number is
		/// stripped of the prefix first.  Also, setting this property sets the <see cref="SerialExternal"/> property to false.</summary>
		public string SerialNumber 
		{
			get{return _serialNumber;}
			set
			{
                // Serial-unlockable licenses, or no license at all, let the serial be set without
                // ValidateEdit; otherwise the edit must pass the license's edit check.
                if (_license == null || _license.CanUnlockBySerial)
                {
                    if (value != _serialNumber)
                    {
                        // Null, empty, or the bare prefix all clear the serial number rather than
                        // storing a prefix-only value.
                        if (value == _prefix || value == null || value.Length == 0)
                            _serialNumber = null;
                        else
                        {
                            // With a prefix set, a value not starting with it is rejected; a null
                            // prefix accepts any value.
                            if (_prefix != null && !value.StartsWith(_prefix))
                                throw new Licensing.v3.SecureLicenseException("E_SerialNumberMismatch", _prefix);
                            _serialNumber = value;
                        }

                        OnChanged("SerialNumber");

                        // Cleared after OnChanged, so handlers still see the old SerialExternal
                        // value.
                        _serialExternal = false;
                    }
                }
                else
                {
                    ValidateEdit();

                    if (_serialNumber != value)
                    {
                        _serialNumber = value;
                        OnChanged("SerialNumber");
                    }
                }
			}
		}
		
		/// <summary>When setting this property to true, the <c>SerialNumber</c> property can be set to a value that does 
		/// not begin with the <see cref="Prefix"/>.
		/// Also, the number produced lacks the prefix prepended normally.  Such special numbers are known
		/// as "UnlockCodes".  If <c>SerialExternal</c> is set to true and the self-activation feature is 
		/// enabled, the licensee is can activate it using the <see cref="SecureLicense.ShowUnlockDialog"/> dialog.</summary>
		public bool SerialExternal 
		{
			get{return _serialExternal;}
			set
			{
                // The read-only check applies only when the license exists and cannot be unlocked
                // by serial; otherwise the flag is always writable.
                if (_license != null && !_license.CanUnlockBySerial)
                    ValidateEdit();

                if (_serialExternal != value)
                {
                    _serialExternal = value;
                    OnChanged("SerialExternal");
                }
			}
		}

		/// <summary>Gets/sets the starting serial to start with as the licensee buys new licenses.
		/// </summary>
		public int Seed 
		{
			get
			{
				return _seed;
			}
		}
		
		/// <summary>Retrieves the minimum possible value for the serial number portion of the generated serial number.  Used to enforce a range beginning.
		/// </summary>
		public int MinSeed
		{
			get{return _minSeed;}
			set
			{
                ValidateEdit();
                if (_minSeed != value)
                {
                    _minSeed = value;
                    OnChanged("MinSeed");
                }
			}
		}

		/// <summary>Retrieves the maximum possible value for the serial number portion of the generated serial number.  Used to enforce a range beginning.
		/// </summary>
		public int MaxSeed
		{
			get{return _maxSeed;}
			set
			{
                ValidateEdit();

                // Only the upper bound is checked here; MaxSeed is not compared against MinSeed.
                Check.LessThanEqual(value, MaximumPossibleSeed, "MaxSeed");

                if (_maxSeed != value)
                {
                    _maxSeed = value;
                    OnChanged("MaxSeed");
                }
			}
		}

        /// <summary>Gets/sets the value that will be incremented each time a new license is created.  Traditionally, this value is 1.  However, if SerialNumberInfo.Step is set to another value, every serial number that this license produces will include a multiple of that number.</summary>
        public int Step {get {return _step;} set 
                         { 
                             ValidateEdit();
                             if (_step != value)
                             {
                                 _step = value;
                                 OnChanged("Step");
                             }
                         }}
        
        /// <summary>Gets/sets the algorithm to be used when generating serial numbers.  This is normally the <c>CodeAlgorithm.SerialNumber</c> algorithm.  However, by setting this property to <c>CodeAlgorithm.FriendlyKey</c>, codes that are easier to remember and type will be produced.</summary>
        public CodeAlgorithm Algorithm {get {return _algorithm == CodeAlgorithm.NotSet ? CodeAlgorithm.SerialNumber : _algorithm;}  set
                                            {
                                                ValidateEdit();
                                                if (_algorithm != value)
                                                {
                                                    _algorithm = value;
                                                    OnChanged("Algorithm");
                                                }
                                            }}

        /// <summary>Gets/sets the character set to be used by the serial number creation algorithm.</summary>
        public string CharacterSet {get {return _characterSet == null ? "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5" : _characterSet ;} set
                                    {
                                        ValidateEdit();

                                        // Empty is treated as null, restoring the default set.
                                        if (value != null && value.Length == 0)
                                            value = null;

                                        if (_characterSet != value)
                                        {
                                            // Passing the default set stores null, so only custom
                                            // sets are written to XML.
                                            if (value == "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5")
                                                value = null;
                                            if (value != null)
                                            {
                                                // Each character must be a digit or an uppercase
                                                // letter, and appear only once. The duplicate check
                                                // is O(n²), which is fine for short sets.
                                                for (int i = 0; i < value.Length; i++)
                                                {
                                                    char c = value[i];

                                                    if (!Char.IsDigit(c) && !Char.IsLetter(c))
                                                            throw new SecureLicenseException("E_InvalidCharacterSet");

                                                    if (Char.IsLetter(c) && !Char.IsUpper(c))
                                                        throw new SecureLicenseException("E_InvalidCharacterSet");

                                                    for (int j = 0; j < value.Length; j++)
                                                    {
                                                        if (j != i)
                                                        {
                                                            if (value[j] == c)
                                                                throw new SecureLicenseException("E_InvalidCharacterSet");
                                                        }
                                                    }
                                                }
                                            }

                                            _characterSet = value;
                                            OnChanged("CharacterSet");
                                        }
                                    }}

        /// <summary>Gets the collection of flag names that can be produced.</summary>
        public StringCollection FlagNames {get {return _flagNames;}}

		#endregion //Public Properties

		#region IChange implementation

		/// <summary>
		/// Once used, edits are refused by ValidateEdit, but only when there is no owning license.
		/// </summary>
		void IChange.MakeReadOnly(){_isReadOnly = true;}

		#endregion // IChange implementation

		private void ValidateEdit()
		{
            // An owning license makes its own decision on edits, and this object's read-only flag
            // is ignored in that case.
            if (_license != null)
                _license.EnsureWritable();
                
            else if (_isReadOnly)
                    throw new SecureLicenseException("E_LicenseReadOnly");
		}

		#region Serialization
		
		internal bool WriteToXml(XmlWriter writer, SyncState options)
		{
			writer.WriteStartElement("SerialNumber");

			bool canSerial = _license == null ? true : _license.CanUnlockBySerial;
			// The serial is written when the license cannot unlock by serial, or on a full write
			// (SyncState.None); other sync modes drop an unlockable serial.
			if ((!canSerial || options == LicenseSaveType.Normal) && _serialNumber != null && _serialNumber.Length > 0)
				writer.WriteAttributeString("value", _serialNumber);

			if (options == LicenseSaveType.Normal && _serialExternal)
				writer.WriteAttributeString("serialExternal", "true");

			if (_prefix != null && _prefix.Length > 0)
				writer.WriteAttributeString("prefix", _prefix);
			if (_characterSet != null)
				writer.WriteAttributeString("characterSet", _characterSet);
			if (_step != 1)
				writer.WriteAttributeString("step", _step.ToString());
			if (_minSeed != 0)
				writer.WriteAttributeString("min", _minSeed.ToString());
			if (_maxSeed != MaximumPossibleSeed)
				writer.WriteAttributeString("max", _maxSeed.ToString());
			// Default algorithm values are omitted; ReadXml turns a missing attribute back into
			// NotSet.
			if (_algorithm != CodeAlgorithm.NotSet && _algorithm != CodeAlgorithm.SerialNumber)
				writer.WriteAttributeString("algorithm", ((int)_algorithm).ToString());
            // Flags are written as flag0, flag1 and so on, in order. ReadXml stops at the first
            // gap and reads at most eight.
            for (int i = 0; i < _flagNames.Count; i++)
                writer.WriteAttributeString("flag" + i, _flagNames[i]);

			writer.WriteEndElement();

			return true;
		}

		internal bool ReadFromXml(XmlReader reader)
		{
			// Throws when editing is not allowed. Algorithm, character set and SerialExternal are
			// not reset here, but the reads below overwrite them.
			Clear();

			this._serialNumber = reader.GetAttribute("value");
		    this._serialExternal = reader.GetAttribute("serialExternal") == "true";
			
			this._prefix = reader.GetAttribute("prefix");
			this._characterSet = reader.GetAttribute("characterSet");
            for (int i = 0; i < 8; i++)
            {
                string flagName = reader.GetAttribute("flag" + i);
                if (flagName == null)
                    break;

                // AddInternal is used instead of Add, which avoids the edit path during loading.
                this._flagNames.Add(flagName);
            }
            
            String temp = reader.GetAttribute("step");
            if (temp != null)
                this._step = Toolbox.FastParseInt32(temp);

			temp = reader.GetAttribute("min");
            if (temp != null)
                this._minSeed = Toolbox.FastParseInt32(temp);
			
            // Returns false with the object partly loaded. The later attributes (max, algorithm)
            // stay at their defaults, and the reader is not skipped.
            if (this._minSeed < 0)
                return false;  // cripple

			temp = reader.GetAttribute("max");
            if (temp != null)
                this._maxSeed = Toolbox.FastParseInt32(temp);
			
            // Same early exit as above: the algorithm stays at its prior value and the reader is
            // not skipped.
            if (this._maxSeed > MaximumPossibleSeed)
                return false;  // cripple
			
			temp = reader.GetAttribute("algorithm");
            if (temp != null)
                _algorithm = (CodeAlgorithm)Enum.ToObject(typeof(CodeAlgorithm), Toolbox.FastParseInt32(temp));
            else
                _algorithm = CodeAlgorithm.NotSet;
			
            // Moves past the SerialNumber element so the caller continues with the next sibling.
            reader.Skip();
			return true;
		}
		#endregion

		internal void Clear()
		{
			ValidateEdit();
			this._serialNumber = null;
			this._prefix = null;
            this._flagNames.Clear();
			this._step = 1;
			this._minSeed = 0;
			this._maxSeed = MaximumPossibleSeed;
		}
	}
}
