/*
 * Represents one machine activation record for a license limit. It holds a bound hardware hash or
 * an unlock hash, a tolerance for hardware drift, an unlock code or a server activation id, and
 * the hardware entries used to build fingerprints of the current machine. Setters refuse changes
 * after Commit and raise ProfileChanged only when a value actually changes. IsValid checks
 * revocation grants on the owning limit, verifies the unlock code through the context, and
 * compares fingerprints by difference score, optionally letting drift accumulate through
 * LocalValidate. Activate redeems an unlock code, ReadXml and WriteXml persist a Profile element
 * with Entry children, and ActivationProfileCollection is a typed list searchable by reference id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	sealed class ActivationProfile : IChange
	{
		private bool _isReadOnly = false;
		/// <summary>
		/// Set only by Activate and CopyFrom; in IsValid it stops a moved license file from being
		/// treated as a fresh activation during the same session.
		/// </summary>
		private bool _activatedThisTime = false;

		public event StatusHandler ProfileChanged;

		void OnChanged(global::ChangeEventArgs e)
		{
			if (ProfileChanged != null)
				ProfileChanged(this, e);
		}

		/// <summary>
		/// Defaults: tolerance 3, cumulative tolerance -1 (meaning "use Tolerance"), hardware
		/// entries from the default fingerprint profiles, and no unlock date.
		/// </summary>
		public ActivationProfile()
		{
			_tolerance = 3;
            _cumulativeTolerance = -1;
			_hardware = MachineFingerprint.DefaultProfiles().Hardware;
			_unlockDate = DateTime.MinValue;
		}

		int _tolerance;
		public int Tolerance
		{
			get { return _tolerance; }
			set 
			{
				CheckIsReadOnly();
				if (_tolerance != value)
				{
					_tolerance = value;
					OnChanged(new global::ChangeEventArgs("Tolerance", this));
				}
			}
		}

		/// <summary>
		/// -1 is a sentinel rather than a real tolerance: the getter then returns _tolerance, so
		/// with Tolerance 3 and this field -1 CumulativeTolerance reads 3, and WriteXml omits the
		/// attribute.
		/// </summary>
		int _cumulativeTolerance;
		public int CumulativeTolerance
		{
			get 
            { 
                if(_cumulativeTolerance != -1)
                    return _cumulativeTolerance; 
                else
                    return _tolerance; 
            }
			set 
			{
				CheckIsReadOnly();
				if (_cumulativeTolerance != value)
				{
					_cumulativeTolerance = value;
					OnChanged(new global::ChangeEventArgs("CumulativeTolerance", this));
				}
			}
		}

		bool _allowCumulativeChanges;
		public bool AllowCumulativeChanges
		{
			get { return _allowCumulativeChanges; }
			set
			{
				CheckIsReadOnly();
                if (_allowCumulativeChanges != value)
				{
                    _allowCumulativeChanges = value;
					OnChanged(new global::ChangeEventArgs("AllowCumulativeChanges", this));
				}
			}
		}

		MachineProfileEntryCollection _hardware;
		public MachineProfileEntryCollection Hardware
		{
			get { return _hardware; }
		}

		/// <summary>
		/// Read by IsValid against the current machine and by IsMachineTypeAllowed against a given
		/// hash; Any disables both checks.
		/// </summary>
		MachineType _machineType;
		public MachineType MachineType
		{
			get { return _machineType; }
			set { _machineType = value; }
		}

		bool _invalidOnFileMoved;
		public bool InvalidateOnFileMoved
		{
			get { return _invalidOnFileMoved; }
			set
			{
				CheckIsReadOnly();
				if(_invalidOnFileMoved != value)
				{
					_invalidOnFileMoved = value;
					OnChanged(new global::ChangeEventArgs("InvalidateOnFileMoved", this));
				}
			}
		}

        string _hash;
        public string Hash
        {
            // Once an unlock code has been redeemed, the unlock hash takes precedence, so Hash
            // reports the machine that redeemed the code rather than the originally bound one.
            get 
            { 
                if(_unlockHash != null)
                    return _unlockHash;
                return _hash; 
            }
            set
            {
                CheckIsReadOnly();
                if (_hash != value)
                {
					// Blank or whitespace-only input is stored as null, so IsEmpty and the XML
					// writer treat it as absent.
					if(value != null && value.Trim().Length == 0)
						value = null;
                    _hash = value;
                    OnChanged(new global::ChangeEventArgs("Hash", this));
                    // Clears the unlock hash through its setter so the getter above returns the
                    // newly assigned hash; this raises a second change event when an unlock hash
                    // was present.
                    UnlockHash = null;
                }
            }
        }

        string _unlockHash;
        public string UnlockHash
        {
            get { return _unlockHash; }
            set
            {
                CheckIsReadOnly();
                if (_unlockHash != value)
                {
					if(value != null && value.Trim().Length == 0)
						value = null;
                    _unlockHash = value;
                    OnChanged(new global::ChangeEventArgs("UnlockHash", this));
                }
            }
        }

        string _cumulativeHash;
        public string CumulativeHash
        {
            get 
            {
                // Falls back to Hash, which may itself be the unlock hash, so a profile that has
                // never stored a cumulative hash starts drift tracking from its bound or unlocked
                // fingerprint.
                if (_cumulativeHash != null)
                    return _cumulativeHash;
                return Hash;
            }
            set 
            {
                CheckIsReadOnly();
                if (_cumulativeHash != value)
                {
                    _cumulativeHash = value;
                    OnChanged(new global::ChangeEventArgs("CumulativeHash", this));
                }
            }
        }

        string _unlockCode;
		public string UnlockCode
		{
			get { return _unlockCode; }
			set
			{
				CheckIsReadOnly();
				if(_unlockCode != value)
				{
					if(value != null && value.Trim().Length == 0)
						value = null;
					_unlockCode = value;
					OnChanged(new global::ChangeEventArgs("UnlockCode", this));
				}
			}
		}

		string _serverActivationId;
		public string ServerActivationId
		{
			get { return _serverActivationId; }
			set
			{
				CheckIsReadOnly();
				if(_serverActivationId != value)
				{
					_serverActivationId = value;
					OnChanged(new global::ChangeEventArgs("ServerActivationId", this));
				}
			}
		}

		DateTime _unlockDate = DateTime.MinValue;
		public DateTime UnlockDate
		{
			get { return _unlockDate; }
			set
			{
				CheckIsReadOnly();
				if(_unlockDate != value)
				{
					_unlockDate = value;
					OnChanged(new global::ChangeEventArgs("UnlockDate", this));
				}
			}
		}

		internal int _referenceId;
		public int ReferenceId
		{
			get { return _referenceId; }
		}

		string _name;
		public string Name
		{
			get { return _name; }
			set
			{
				CheckIsReadOnly();
				if (_name != value)
				{
					_name = value;
					OnChanged(new global::ChangeEventArgs("Name", this));
				}
			}
		}

		internal ActivationLimit _limit;
		public ActivationLimit Limit
		{
			get { return _limit; }
		}

		/// <summary>
		/// Looks only at the two stored hashes; a profile with neither is unbound, and ToString
		/// marks bound profiles with "*".
		/// </summary>
		public bool IsEmpty
		{
			get { return _hash == null && _unlockHash == null; }
		}

		/// <summary>
		/// Locks the setters and the hardware entries. Activate, CopyFrom, ResetUnlock and
		/// LocalValidate write fields directly and are not stopped by this flag.
		/// </summary>
		void IChange.Commit()
		{
			_isReadOnly = true;
			_hardware.OnReadOnly();
		}

		void CheckIsReadOnly()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "ActivationProfile" });
		}

        /// <summary>
        /// Returns false with no report when there is no hash, no owning limit, a wrong machine
        /// type, or (without an unlock code) no server activation id; the other failures are
        /// reported through context.Inconclusive only when throwOnInvalid is true.
        /// </summary>
        public bool IsValid(ValidationContext context, bool throwOnInvalid)
		{
			if (_hash == null && _unlockHash == null)
				return false;
			if (_limit == null)
				return false;
			if (_machineType != MachineType.Any)
			{
				// A Desktop profile fails on a mobile machine and a Laptop profile fails on a
				// non-mobile one.
				if (MachineFingerprint.IsMobileMachine && _machineType == MachineType.Desktop)
					return false;
				if (!MachineFingerprint.IsMobileMachine && _machineType == MachineType.Laptop)
					return false;
			}
			// Any LocationState other than Unaltered marks the license file as moved, but this
			// does not count if this profile was activated in this session or the license is
			// already activated.
			bool becameActivated = !(_limit.License.LicenseFile.LocationState == LocationState.Unaltered);
			if (becameActivated)
			{
				if (_activatedThisTime || _limit.License.IsActivated)
					becameActivated = false;
			}

			if (becameActivated && _invalidOnFileMoved)
			{
				if (throwOnInvalid)
					context.Inconclusive("E_FileMovedAndInvalidateOnMove", this, null, ErrorSeverity.Normal, Name);
				return false;
			}
			string[] grants = null;
			if (_limit != null)
				grants = _limit.GetGrants();

			if (_unlockCode != null)
			{
				if (grants != null)
				{
					foreach(string grant in grants)
					{
						// A grant "UC." followed by this unlock code, compared case-insensitively
						// from the fourth character, means the code was revoked; for example, the
						// grant "UC.ab12" rejects the code "AB12".
						if (grant.StartsWith("UC.") && String.Compare(grant, 3, _unlockCode, 0, _unlockCode.Length, true) == 0)
						{
							if (throwOnInvalid)
								context.Inconclusive("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);
							return false;
						}
					}
				}

                DateTime expires;
				if (!context.VerifyCode(_unlockCode, _limit, this, null, out expires))
				{
					if (throwOnInvalid)
						context.Inconclusive("E_InvalidUnlockCodeForProfile", this, null, Name);
					return false;
				}

				MachineFingerprint mp = new MachineFingerprint(_hardware);
				// Passes when cumulative drift is accepted, or when the difference score against
				// the unlock hash is within Tolerance. With a tolerance of 3, a score of 4 is a
				// mismatch unless LocalValidate succeeds.
				if (!LocalValidate(becameActivated, mp) && MachineFingerprint.GetDifferenceScore(_unlockHash, mp, becameActivated) > _tolerance)
				{
					if (throwOnInvalid)
                        context.Inconclusive("E_MachineMismatchCheck", this, null, Name);
					return false;
				}
			}
			else
			{
				// Without an unlock code, the profile depends on a server activation id; "SC."
				// grants revoke that id in the same way that "UC." grants revoke unlock codes, and
				// the fingerprint is then compared against _hash instead.
				if (_serverActivationId == null)
					return false;
				if (grants != null)
				{
                    string id = _serverActivationId;
					foreach (string grant in grants)
					{
                        if (grant.StartsWith("SC.") && String.Compare(grant, 3, id, 0, id.Length, true) == 0)
						{
							if (throwOnInvalid)
								context.Inconclusive("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);
							return false;
						}
					}
				}

				MachineFingerprint mp = new MachineFingerprint(_hardware);
				if (!LocalValidate(becameActivated, mp) && MachineFingerprint.GetDifferenceScore(_hash, mp, becameActivated) > _tolerance)
				{
					if (throwOnInvalid)
                        context.Inconclusive("E_MachineMismatchCheck", this, null, Name);
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Returns false when cumulative changes are disabled, so the caller falls back to the
        /// plain score test. Otherwise the current fingerprint must be within CumulativeTolerance
        /// of the last accepted hash, and that hash is then replaced by the current one. Each
        /// successful check therefore moves the reference point, letting small changes add up over
        /// time.
        /// </summary>
        bool LocalValidate(bool becameActivated, MachineFingerprint mp)
        {
            if (_allowCumulativeChanges)
            {
                if (CumulativeHash == null || MachineFingerprint.GetDifferenceScore(CumulativeHash, mp, becameActivated) > CumulativeTolerance)
                {
                    return false;
                }

                string mphash = mp.GetHash(false, null);
                if (mphash != _cumulativeHash)
                {
                    _cumulativeHash = mphash;
                    OnChanged(new global::ChangeEventArgs("CumulativeHash", this));
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public bool IsValid(ValidationContext context)
        {
            return IsValid(context, false);
        }

		/// <summary>
		/// Every missing attribute resets its field to the constructor default, so reading fully
		/// replaces earlier state. The method returns false only when refid is absent, and
		/// Int32.Parse throws on non-numeric values.
		/// </summary>
		internal bool ReadXml(XmlReader reader)
		{
			ArgumentValidator.ThrowIfNull(reader, "reader");

			_name = reader.GetAttribute("name");
			string val = reader.GetAttribute("refid");
			if(val == null)
				return false;
			_referenceId = Int32.Parse(val);
			val = reader.GetAttribute("tolerance");
            if (val != null)
                _tolerance = Int32.Parse(val);
            else
                _tolerance = 3;
            val = reader.GetAttribute("cumulativeTolerance");
            if(val != null)
                _cumulativeTolerance = Int32.Parse(val);
            else
                _cumulativeTolerance = -1;
            val = reader.GetAttribute("machineType");
            if (val != null)
                _machineType = (MachineType)Int32.Parse(val);
            else
                _machineType = MachineType.Any;
            val = reader.GetAttribute("invalidateOnFileMoved");
			if(val != null)
				_invalidOnFileMoved = val == "true";
			else
				_invalidOnFileMoved = false;
			_hash = reader.GetAttribute("hash");
			_serverActivationId = reader.GetAttribute("serverActivationId");
            _unlockCode = reader.GetAttribute("unlockCode");
            _unlockHash = reader.GetAttribute("unlockHash");
            _cumulativeHash = reader.GetAttribute("cumulativeHash");
            _allowCumulativeChanges = reader.GetAttribute("allowCumulativeChanges") == "true";
            val = reader.GetAttribute("unlockDate");
			if(val != null)
				_unlockDate = ValueConverter.ToDateTimeM(val);
			else
				_unlockDate = DateTime.MinValue;

            // After moving past the Profile start tag, consecutive Entry elements are read into
            // the hardware list and other elements are skipped; the first non-start node ends the
            // loop and is consumed. If the first child is not an Entry, the default profile
            // hardware is used instead.
            _hardware.Clear();			
			reader.Read();
			if(reader.IsStartElement() && reader.Name == "Entry")
			{
				while(!reader.EOF)
				{
					if(reader.IsStartElement())
					{
						if(reader.Name == "Entry")
						{
							MachineProfileEntry entry = new MachineProfileEntry();
							entry.ReadFromXml(reader);
							_hardware.Add(entry);
						}
						else
							reader.Skip();
					}
					else
					{
						reader.Read();
						break;
					}
				}
			}
			else if(_hardware.Count == 0)
				_hardware = MachineFingerprint.DefaultProfiles().Hardware;

			return true;
		}

		/// <summary>
		/// Attributes that hold default values are omitted. Unless saveMode is Full, the unlock
		/// hash, unlock code, unlock date and cumulative hash are not written, so ReadXml brings
		/// them back as null.
		/// </summary>
		internal void WriteXml(XmlWriter writer, SaveMode saveMode)
		{
			ArgumentValidator.ThrowIfNull(writer, "writer");

			writer.WriteStartElement("Profile");
			writer.WriteAttributeString("refid", _referenceId.ToString());
			writer.WriteAttributeString("tolerance", _tolerance.ToString());
			if(_cumulativeTolerance != -1)
				writer.WriteAttributeString("cumulativeTolerance", _cumulativeTolerance.ToString());
			if(_allowCumulativeChanges)
				writer.WriteAttributeString("allowCumulativeChanges", "true");
			if(_name != null)
				writer.WriteAttributeString("name", _name);
			if(_machineType != MachineType.Any)
				writer.WriteAttributeString("machineType", ((int)_machineType).ToString());
			if(_invalidOnFileMoved)
				writer.WriteAttributeString("invalidateOnFileMoved", "true");
			if(_hash != null)
				writer.WriteAttributeString("hash", _hash);
			if(_serverActivationId != null)
				writer.WriteAttributeString("serverActivationId", _serverActivationId);
			if(saveMode == SaveMode.Full)
			{
				if(_unlockHash != null)
					writer.WriteAttributeString("unlockHash", _unlockHash);
				if(_unlockCode != null)
					writer.WriteAttributeString("unlockCode", _unlockCode);
				if(_unlockDate != DateTime.MinValue)
					writer.WriteAttributeString("unlockDate", ValueConverter.FromDateTimeM(_unlockDate));
				if(_cumulativeHash != null)
					writer.WriteAttributeString("cumulativeHash", _cumulativeHash);
			}
			
			if(!MachineFingerprint.IsNullOrEmpty(_hardware))
			{
				foreach(MachineProfileEntry entry in _hardware)
					entry.WriteToXml(writer);
			}
			writer.WriteEndElement();
		}

        public MachineFingerprint GetFingerprint()
        {
            // Builds a new fingerprint from the current hardware entries on each call.
            return new MachineFingerprint(_hardware);
        }

		public bool Activate(ValidationContext context, string unlockCode)
		{
            return Activate(context, unlockCode, null);
        }

        /// <summary>
        /// Refuses an unlock code already listed as a "UC." grant, then verifies the code against
        /// the supplied profile hash, or the current machine's hash when none is given. A code
        /// whose expiry is earlier than the validation date is rejected. On success it stores the
        /// unlock hash, code and date, clears the cumulative hash so drift tracking restarts from
        /// the new unlock hash, and resets the limit's activation identifier.
        /// </summary>
        internal bool Activate(ValidationContext context, string unlockCode, string profileHash)
		{
			ArgumentValidator.ThrowIfNull(unlockCode, "unlockCode");
			if (_limit != null)
			{
				string[] grants = _limit.GetGrants();
				if (grants != null)
				{
					foreach (string grant in grants)
					{
						if (grant.StartsWith("UC.") && String.Compare(grant, 3, unlockCode, 0, unlockCode.Length, true) == 0)
							return false; // cannot redeem the same unlock code multiple times
					}
				}
			}
            if (profileHash == null)
                profileHash = GetFingerprint().GetHash(false, null); 
            DateTime expires;
			if (!context.VerifyCode(unlockCode, _limit, this, profileHash, out expires))
			{
				LicenseState.RecordValidation("VLM Error : Activate code is incorrect. ", context, true);
				return false;
			}
            if( expires < context.ValidationDate)
			{
				LicenseState.RecordValidation( "VLM Error : Activate code is expired", context, true );
				return false;
			}


			_unlockHash = profileHash;
			_unlockCode = unlockCode;
			_unlockDate = context.ValidationDate;
			_cumulativeHash = null;
			_activatedThisTime = true;
            Limit.ResetActivationIdentifier(context, this);
			// The single change notification for the activation uses the name "SerialNumber".
			this.OnChanged(new global::ChangeEventArgs("SerialNumber", this));
			return true;
		}

        /// <summary>
        /// Refuses a hash whose mobile flag conflicts with MachineType. Otherwise it discards
        /// unlock data, sets the unlock date to the current UTC time or the license expiry date,
        /// issues a new server activation id as 32 hex digits, and binds the hash through the
        /// setter so that blank input becomes null and an event is raised.
        /// </summary>
        public bool RebindToHash(string hash, ILicenseInfo licenseInfo)
        {
            CheckIsReadOnly();
            if (!IsMachineTypeAllowed(hash))
            {
                return false;
            }
            _unlockCode = null;
            _unlockHash = null;
            _cumulativeHash = null;
            _unlockDate = licenseInfo == null ? DateTime.UtcNow : licenseInfo.ExpiryDate;
            _serverActivationId = Guid.NewGuid().ToString("N");
            this.Hash = hash;
            return true;
        }

        public bool RebindToHash(string hash)
        {
            return RebindToHash(hash, null);
        }

        /// <summary>
        /// Judges the supplied hash, not the running machine; profiles of type Any accept every
        /// hash.
        /// </summary>
        public bool IsMachineTypeAllowed(string hash)
        {
            switch (_machineType)
            {
                case MachineType.Desktop:
                    if (MachineFingerprint.IsMobile(hash))
                        return false;
                    break;
                case MachineType.Laptop:
                    if (!MachineFingerprint.IsMobile(hash))
                        return false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Takes the other profile's Hash, which is its unlock hash if it has one, as this
        /// profile's plain hash, drops all unlock data, and marks the profile as activated this
        /// session.
        /// </summary>
        internal void CopyFrom(ActivationProfile cumulativeProfile)
        {
            _hash = cumulativeProfile.Hash;
            _unlockCode = null;
            _unlockHash = null;
            _cumulativeHash = null;
            _unlockDate = cumulativeProfile._unlockDate;
            _tolerance = cumulativeProfile._tolerance;
            _serverActivationId = cumulativeProfile._serverActivationId;
            _activatedThisTime = true;
            this.OnChanged(new global::ChangeEventArgs("Hash", this));
        }


        /// <summary>
        /// Produces "Name (refid)", or a resource text chosen by machine type when there is no
        /// name; a "*" suffix marks a bound profile.
        /// </summary>
        public override string ToString()
		{
            string text = null;
            if(_name != null)
                text = String.Format("{0} ({1})", _name, _referenceId);
            else 
                text = ResourceStrings.Format("M_Profile" + _machineType.ToString(), _referenceId);
			if(this.IsEmpty)
				return text;
			else
				return text + "*";
		}

        /// <summary>
        /// Clears unlock data without a read-only check or change event, after which Hash reports
        /// the stored bound hash again.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void ResetUnlock()
        {
            _unlockCode = null;
            _unlockDate = DateTime.MinValue;
            _unlockHash = null;
            _cumulativeHash = null;
        }
    }

	[Serializable]
	sealed class ActivationProfileCollection : WithEventsCollection
	{
		public ActivationProfileCollection()
		{
		}

		new public ActivationProfile this[int index]
		{
			get { return this.InnerList[index] as ActivationProfile; }
			set { this.InnerList[index] = value; }
		}

		/// <summary>
		/// Parses the key as an integer, which throws on non-numeric text, and returns the first
		/// profile with that reference id, or null when none matches.
		/// </summary>
		public ActivationProfile this[string referenceId]
		{
			get
			{
				int refId = Int32.Parse(referenceId);
				foreach (ActivationProfile profile in this)
				{
					if (profile.ReferenceId == refId)
						return profile;
				}
				return null;
			}
		}

		public int Add(ActivationProfile value)
		{
			return this.InnerList.Add(value);
		}

		public void AddRange(ActivationProfile[] value)
		{
			// A null argument adds nothing.
			if (value == null)
				return;
			foreach(ActivationProfile v in value)
				this.Add(v);
		}

		public void AddRange(ActivationProfileCollection values)
		{
			if (values == null)
				return;
			foreach (ActivationProfile value in values)
				this.Add(value);
		}

		public void Insert(int index, ActivationProfile value)
		{
			this.InnerList.Insert(index, value);
		}

		public void Remove(ActivationProfile value)
		{
			this.InnerList.Remove(value);
		}
	
		public void CopyTo(ActivationProfile[] array, int index)
		{
			this.InnerList.CopyTo(array, index);
		}

		public int IndexOf(ActivationProfile value)
		{
			return this.InnerList.IndexOf(value);
		}

		public bool Contains(ActivationProfile value)
		{
			return this.InnerList.Contains(value);
		}
	}
}
