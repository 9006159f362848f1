/*
 * Holds one machine-binding profile of an activation limit: the key hash it is bound to, an
 * optional unlock code and the fingerprint hash recorded when it was unlocked, tolerances, and
 * rules about machine type and moved files. ValidateProfile first checks that the profile carries
 * a binding. It then checks that its unlock code or server activation id is not on the limit's
 * deactivation list, and that the current hardware fingerprint differs from the stored hash by no
 * more than the tolerance. ActivateWithHash, RebindTo and CopyActivationFrom record new bindings,
 * while ReadXml and WriteXml persist the state as a Profile element. The _limit field is never
 * assigned in this class, and ValidateProfile fails while it is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Security.Cryptography;

using ZaltaVex.Licensing.v3;

#pragma warning disable 618

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class ActivationProfile : IChange
	{

		/// <summary>
		/// Set by IChange.MakeReadOnly; once true, CheckReadWrite makes the checked setters and
		/// RebindTo throw.
		/// </summary>
		private bool _isReadOnly;


		/// <summary>
		/// Largest hash difference accepted between the stored hash and the current fingerprint; 3
		/// is also the value ReadXml uses when the attribute is absent.
		/// </summary>
		private int _tolerance = 3;
		/// <summary>
		/// -1 means unset: CumulativeTolerance then falls back to Tolerance, and WriteXml omits the
		/// attribute.
		/// </summary>
		private int _cumulativeTolerance = -1;
		/// <summary>
		/// Starts as the current server's default profile; ReadXml clears and refills it, and
		/// WriteXml skips it while it is still the default.
		/// </summary>
		private MachineProfileEntryCollection _hardware = ServerLicenseInfo.GetCurrent().DefaultHardwareProfile;
		/// <summary>
		/// Set only by ActivateWithHash and CopyActivationFrom and never persisted; while true,
		/// ValidateProfile runs with admin off, which skips the moved-file rule.
		/// </summary>
		private bool _activatedThisTime;

		/// <summary>
		/// MinValue means no unlock date; WriteXml omits it and ClearUnlock resets to it.
		/// </summary>
		private DateTime _unlockDate = DateTime.MinValue;
		private bool _allowCumulativeChanges;
		private MachineType _machineType;
		private bool _invalidOnFileMoved;

		/// <summary>
		/// _hash is the key set by rebinding, _unlockHash the fingerprint hash stored by
		/// activation; the Hash getter prefers the unlock hash.
		/// </summary>
		private string _hash;
		private string _unlockHash;
		/// <summary>
		/// Refreshed by AllowCumulativeChange after each accepted cumulative check, so the
		/// cumulative comparison follows the last accepted machine.
		/// </summary>
		private string _cumulativeHash;
		private string _unlockCode;
		private string _serverActivationId;


		/// <summary>
		/// Filled from the refid attribute in ReadXml; the collection's string indexer looks
		/// profiles up by it.
		/// </summary>
		internal int _referenceId;
		private string _name;
		/// <summary>
		/// Owning limit, supplying the deactivation list, the license settings and AddDeactivation.
		/// </summary>
		internal ActivationLimit _limit;

		public event ChangeEventHandler Changed
		{
			add { this.EventHandlers = (ChangeEventHandler)System.Delegate.Combine(this.EventHandlers, value); }
			remove { this.EventHandlers = (ChangeEventHandler)System.Delegate.Remove(this.EventHandlers, value); }
		}
		/// <summary>
		/// Null until a handler is added, which is why OnChanged checks it before invoking.
		/// </summary>
		private ChangeEventHandler EventHandlers = null;
		private void OnChanged(ChangeEventArgs e)
		{
            if (EventHandlers != null)
            {
                EventHandlers(this, e);
            }
		}


		public ActivationProfile()
		{
		}




		public int Tolerance
		{
			get { return _tolerance; }
			set
			{
				CheckReadWrite();
				if (_tolerance != value)
				{
					_tolerance = value;
                    this.OnChanged(new ChangeEventArgs("Tolerance", this));
				}
			}
		}
		public int CumulativeTolerance
		{
			// Returns Tolerance while unset; for example tolerance 3 with cumulative -1 yields 3.
			get
			{
				if (_cumulativeTolerance != -1)
					return _cumulativeTolerance;
				return _tolerance;
			}
			set
			{
				CheckReadWrite();
				if (_cumulativeTolerance != value)
				{
					_cumulativeTolerance = value;
                    this.OnChanged(new ChangeEventArgs("CumulativeTolerance", this));
				}
			}
		}
		public bool AllowCumulativeChanges
		{
			get { return _allowCumulativeChanges; }
			set
			{
				CheckReadWrite();
				if (_allowCumulativeChanges != value)
				{
					_allowCumulativeChanges = value;
                    this.OnChanged(new ChangeEventArgs("AllowCumulativeChanges", this));
				}
			}
		}
		public MachineProfileEntryCollection Hardware { get { return _hardware; } }


		public MachineType MachineType
		{
			get { return _machineType; }
			set { _machineType = value; }
		}
		public bool InvalidateOnFileMoved
		{
			get { return _invalidOnFileMoved; }
			set
			{
				CheckReadWrite();
				if (_invalidOnFileMoved != value)
				{
					_invalidOnFileMoved = value;
                    this.OnChanged(new ChangeEventArgs("InvalidateOnFileMoved", this));
				}
			}
		}

		public string Hash
		{
			// Returns the unlock hash when one exists, otherwise the key hash, so callers see the
			// most recent binding.
			get
			{
				if (_unlockHash != null)
					return _unlockHash;
				return _hash;
			}
			set
			{
				CheckReadWrite();
				if (_hash != value)
				{
					// Whitespace-only input is stored as null, so IsUnactivated and WriteXml treat
					// it as absent.
					if (value != null && value.Trim().Length == 0)
						value = null;
					_hash = value;
                    this.OnChanged(new ChangeEventArgs("Hash", this));
					// A new key invalidates the old unlock binding; clearing through the property
					// raises a second Changed event, for UnlockHash.
					UnlockHash = null;
				}
			}
		}
		public string UnlockHash
		{
			get { return _unlockHash; }
			set
			{
				CheckReadWrite();
				if (_unlockHash != value)
				{
					if (value != null && value.Trim().Length == 0)
						value = null;
					_unlockHash = value;
                    this.OnChanged(new ChangeEventArgs("UnlockHash", this));
				}
			}
		}
		public string CumulativeHash
		{
			get
			{
				// Falls back to Hash, and therefore to the unlock hash first and then the key
				// hash.
				if (_cumulativeHash != null)
					return _cumulativeHash;
				return Hash;
			}
			set
			{
				CheckReadWrite();
				if (_cumulativeHash != value)
				{
					_cumulativeHash = value;
                    this.OnChanged(new ChangeEventArgs("CumulativeHash", this));
				}
			}
		}

		public string UnlockCode
		{
			get { return _unlockCode; }
			set
			{
				CheckReadWrite();
				if (_unlockCode != value)
				{
					if (value != null && value.Trim().Length == 0)
						value = null;
					_unlockCode = value;
                    this.OnChanged(new ChangeEventArgs("UnlockCode", this));
				}
			}
		}

		public string ServerActivationId
		{
			get { return _serverActivationId; }
			set
			{
				CheckReadWrite();
				if (_serverActivationId != value)
				{
					_serverActivationId = value;
                    this.OnChanged(new ChangeEventArgs("ServerActivationId", this));
				}
			}
		}
		public DateTime UnlockDate
		{
			get { return _unlockDate; }
			set
			{
				CheckReadWrite();
				if (_unlockDate != value)
				{
					_unlockDate = value;
                    this.OnChanged(new ChangeEventArgs("UnlockDate", this));
				}
			}
		}
		public int ReferenceId
		{
			get { return _referenceId; }
		}
		public string Name
		{
			get { return _name; }
			set
			{
				CheckReadWrite();
				if (_name != value)
				{
					_name = value;
                    this.OnChanged(new ChangeEventArgs("Name", this));
				}
			}
		}
		public ActivationLimit Limit { get { return _limit; } }
		/// <summary>
		/// Reads the raw fields rather than Hash; true only when neither a key hash nor an unlock
		/// hash is held.
		/// </summary>
		public bool IsUnactivated { get { return _hash == null && _unlockHash == null; } }

		void IChange.MakeReadOnly()
		{
			_isReadOnly = true;
			// The hardware entries are locked along with the profile so they cannot change
			// underneath it.
			_hardware.MakeReadOnly();
		}

		private void CheckReadWrite()
		{
			if (_isReadOnly) throw new SecureLicenseException("E_ReadOnlyObject", "ActivationProfile");
		}

		/// <summary>
		/// Returns true only when the profile is bound, its machine type fits, it is not
		/// deactivated and the current machine matches; errors controls whether failure reasons are
		/// added to context.
		/// </summary>
		public bool ValidateProfile(ValidationContext context, bool errors)
		{
			if (_hash == null && _unlockHash == null) return false;
			if (_limit == null) return false;
			// With strict server checks a Desktop profile fails, without them a Laptop profile
			// fails, and Any passes either way.
			if (MachineType != MachineType.Any)
			{
				if (ServerLicenseInfo.ApplyStrictServerChecks && MachineType == MachineType.Desktop)
					return false;
				else if (!ServerLicenseInfo.ApplyStrictServerChecks && MachineType == MachineType.Laptop)
					return false;
			}
			// admin is true only when the mode is not RequireCloud and neither this instance's
			// activation nor AdminModeEnabled applies; it gates the moved-file rule and is passed
			// on to HashDifference.
			bool admin = !(_limit.License.Settings.Mode == LicenseMode.RequireCloud);
			if (admin)
			{
				if (this._activatedThisTime ||
					_limit.License.AdminModeEnabled)
					admin = false;
			}
			if (admin && _invalidOnFileMoved)
			{
				// meaning the file CANNOT be moved
				if (errors) context.AddErrorFormat("E_FileMovedAndInvalidateOnMove", this, null, ErrorSeverity.Normal, this.Name);
				return false;
			}

            // Entries prefixed "UC." name cancelled unlock codes and "SC." cancelled server
            // activation ids; matching ignores case from offset 3.
            string[] deactivations = null;
			if (_limit != null)
			{
				deactivations = _limit.GetDeactivations();
			}
            DateTime expiration;

			if (_unlockCode != null)
			{
                bool cancelled = false;
                if (deactivations != null)
                {
                    foreach (string deactivation in deactivations)
                    {
                        // Compares at most unlockCode.Length characters after the prefix, so
                        // "UC.abc" matches the code "ABC".
                        if (deactivation.StartsWith("UC.") && String.Compare(deactivation, 3, this._unlockCode, 0, this._unlockCode.Length, true) == 0)
                        {
                            // It was cancelled
                            if (errors)
                                context.AddErrorFormat("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, this.Name);
                            cancelled = true;
                            break;
                        }
                    }
                }
                if (cancelled)
                    return false;
				if (!context.VerifyUnlockCode(_unlockCode, _limit, this, null, out expiration))
				{
					if (errors) context.AddError("E_InvalidUnlockCodeForProfile", this, null, this.Name);
					return false;
				}
				// The fingerprint comes from this profile's hardware entries. A mismatch is
				// reported only when the cumulative path rejects and the difference from the
				// unlock hash exceeds _tolerance.
				ServerLicenseInfo validated = new ServerLicenseInfo(_hardware);
				// AllowCumulativeChange runs first and may update _cumulativeHash; when it returns
				// true, HashDifference is skipped.
				if (!AllowCumulativeChange(admin, validated) && ServerLicenseInfo.HashDifference(_unlockHash, validated, admin) > _tolerance)
				{
					if (errors) context.AddError("E_MachineMismatchCheck", this, null, this.Name);
					return false;
				}
			}
			else
			{
				// Without an unlock code, the profile counts as bound only through a server
				// activation id.
				if (_serverActivationId == null)
					return false;
				if (deactivations != null)
				{
                    bool cancelled = false;
                    string actid = _serverActivationId;
                    foreach (string deactivation in deactivations)
                    {
                        if (deactivation.StartsWith("SC.") && String.Compare(deactivation, 3, actid, 0, actid.Length, true) == 0)
                        {
                            if (errors) context.AddErrorFormat("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, this.Name);
                            cancelled = true;
                            break;
                        }
                    }
					if (cancelled)
						return false;
				}

                ServerLicenseInfo validated = new ServerLicenseInfo(_hardware);
                // Compares against the raw key hash here, not the Hash property, since no unlock
                // applies on this path.
                if (!AllowCumulativeChange(admin, validated) && ServerLicenseInfo.HashDifference(_hash, validated, admin) > _tolerance)
				{
					if (errors) context.AddError("E_MachineMismatchCheck", this, null, this.Name);
					return false;
				}
			}
			return true;
        }
        /// <summary>
        /// Returns true only when cumulative changes are allowed and the fingerprint is within
        /// CumulativeTolerance of CumulativeHash. On success it stores the new fingerprint hash
        /// directly, so with tolerance 3 a machine drifting by 2 per check keeps passing.
        /// </summary>
        private bool AllowCumulativeChange(bool admin, ServerLicenseInfo validated)
        {
            if (this._allowCumulativeChanges)
            {
                if (this.CumulativeHash == null || ServerLicenseInfo.HashDifference(this.CumulativeHash, validated, admin) > this.CumulativeTolerance)
                {
                    return false;
                }
                string newHash = validated.GetHashString(false, null);
                if (newHash != this._cumulativeHash)
                {
                    this._cumulativeHash = newHash;
                    this.OnChanged(new ChangeEventArgs("CumulativeHash", this));
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        public bool CheckValidSilently(ValidationContext context)
		{
			return ValidateProfile(context, false);
		}


		/// <summary>
		/// Returns false as soon as refid is missing, after name is already set; every other absent
		/// attribute resets its field to the default.
		/// </summary>
		internal bool ReadXml(XmlReader reader)
		{
            Environment2.CheckNotNull(reader, "reader");

            this._name = reader.GetAttribute("name");

			string val = reader.GetAttribute("refid");

			if (val == null) return false;

			this._referenceId = Converter.ToInt32(val);
			val = reader.GetAttribute("tolerance");
			if (val != null)
				this._tolerance = Converter.ToInt32(val);
			else
				this._tolerance = 3;
			val = reader.GetAttribute("cumulativeTolerance");
			if (val != null)
				this._cumulativeTolerance = Converter.ToInt32(val);
			else
				this._cumulativeTolerance = -1;
			val = reader.GetAttribute("machineType");
			if (val != null)
				this._machineType = (MachineType)Converter.ToInt32(val);
			else
				this._machineType = MachineType.Any;
			val = reader.GetAttribute("invalidateOnFileMoved");
			if (val != null)
				this._invalidOnFileMoved = val == "true";
			else
				this._invalidOnFileMoved = false;
			this._hash = reader.GetAttribute("hash");
            this._serverActivationId = reader.GetAttribute("serverActivationId");
			this._unlockCode = reader.GetAttribute("unlockCode");
			this._unlockHash = reader.GetAttribute("unlockHash");
            this._cumulativeHash = reader.GetAttribute("cumulativeHash");
            this._allowCumulativeChanges = reader.GetAttribute("allowCumulativeChanges") == "true";
			val = reader.GetAttribute("unlockDate");
			if (val != null)
				this._unlockDate = Converter.ToDateTime(val);
			else
				this._unlockDate = DateTime.MinValue;
			// Child Entry elements are read until the closing tag is consumed, skipping other
			// elements; with no Entry child, an empty collection is replaced by the current
			// default profile.
			_hardware.Clear();
			reader.Read();
			if (reader.IsStartElement() && reader.Name == "Entry")
			{
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						if (reader.Name == "Entry")
						{
							MachineProfileEntry item = new MachineProfileEntry();
							item.ReadFromXml(reader);
							this._hardware.Add(item);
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
			else if (_hardware.Count == 0)
			{
				_hardware = ServerLicenseInfo.GetCurrent().DefaultHardwareProfile;
			}

			return true;
		}




		/// <summary>
		/// Unlock-related attributes are written only when signing is ActivationState.Normal; every
		/// other attribute is omitted at its default, matching ReadXml's fallbacks.
		/// </summary>
		internal void WriteXml(XmlWriter writer, ActivationState signing)
		{
			Environment2.CheckNotNull(writer, "writer");
			writer.WriteStartElement("Profile");

			writer.WriteAttributeString("refid", this._referenceId.ToString());
			writer.WriteAttributeString("tolerance", this._tolerance.ToString());

			if (_cumulativeTolerance != -1) writer.WriteAttributeString("cumulativeTolerance", _cumulativeTolerance.ToString());
			if (_allowCumulativeChanges) writer.WriteAttributeString("allowCumulativeChanges", "true");
			if (_name != null) writer.WriteAttributeString("name", _name);
			if (_machineType != MachineType.Any) writer.WriteAttributeString("machineType", ((int)this._machineType).ToString());
			if (_invalidOnFileMoved) writer.WriteAttributeString("invalidateOnFileMoved", "true");


			if (_hash != null) writer.WriteAttributeString("hash", _hash);
            if (_serverActivationId != null) writer.WriteAttributeString("serverActivationId", _serverActivationId);
			if (signing == ActivationState.Normal && _unlockHash != null) writer.WriteAttributeString("unlockHash", _unlockHash);
			if (signing == ActivationState.Normal && _unlockCode != null) writer.WriteAttributeString("unlockCode", _unlockCode);
			if (signing == ActivationState.Normal && _unlockDate != DateTime.MinValue) writer.WriteAttributeString("unlockDate", Converter.FromDateTime(_unlockDate));
            if (signing == ActivationState.Normal && _cumulativeHash != null) writer.WriteAttributeString("cumulativeHash", _cumulativeHash);

			// Hardware entries are written only when they differ from the default, which ReadXml
			// restores when none are present.
			if (!ServerLicenseInfo.IsDefaultHardwareProfile(this._hardware))
			{
				foreach (MachineProfileEntry item in this._hardware)
				{
					item.WriteXml(writer);
				}
			}
			writer.WriteEndElement();
		}


		public ServerLicenseInfo GetFingerprint()
		{
			// This fingerprint's hash string is what activation stores as the unlock hash.
			ServerLicenseInfo item = new ServerLicenseInfo(this._hardware);
			return item;
		}
		public bool Activate(ValidationContext src, string unlockCode)
		{
            return ActivateWithHash(src, unlockCode, null);
		}

        /// <summary>
        /// Returns false for a code on the "UC." deactivation list and sends an invalid or expired
        /// code to Activation.Throw; otherwise it records the unlock and registers the profile with
        /// its limit.
        /// </summary>
        internal bool ActivateWithHash(ValidationContext src, string unlockCode, string unlockHash)
        {
            Environment2.CheckNotNull(unlockCode, "unlockCode");
			string[] deactivations;

			if (_limit != null)
			{
				deactivations = _limit.GetDeactivations();
				if (deactivations != null)
				{
					foreach (string deactivation in deactivations)
                    {
                        if (deactivation.StartsWith("UC.") && String.Compare(deactivation, 3, unlockCode, 0, unlockCode.Length, true) == 0)
                            return false;
                    }
				}
			}
			// When no hash is supplied, the current fingerprint's hash is used, binding the unlock
			// to this machine.
			if (unlockHash == null) unlockHash = GetFingerprint().GetHashString(false, null);
			DateTime expiration;
			if (!src.VerifyUnlockCode(unlockCode, _limit, this, unlockHash, out expiration))
			{
				Activation.Throw("VLM Error : Activate code is incorrect. ", src, true);
			}
			// An expiration equal to CheckTime still passes; only an earlier one counts as
			// expired.
			if (expiration < src.CheckTime)
			{
				Activation.Throw("VLM Error : Activate code is expired", src, true);
			}
			this._unlockHash = unlockHash;
			this._unlockCode = unlockCode;
			this._unlockDate = src.CheckTime;
			// Clearing the cumulative hash makes CumulativeHash fall back to the new unlock hash.
			this._cumulativeHash = null;
			this._activatedThisTime = true;

            this.Limit.AddDeactivation(src, this);
            this.OnChanged(new ChangeEventArgs("SerialNumber", this));

			return true;
		}

		/// <summary>
		/// Enables the locking to a new key.
		/// </summary>
		/// <returns>True if the lock-to-key action was successful.</returns>
		public bool RebindTo(string key, ActivationOptions data)
		{
			CheckReadWrite();
			// The machine-type check comes before any change, so a rejected key leaves the profile
			// untouched.
			if (!IsMachineTypeAllowed(key))
				return false;
			_unlockCode = null;
			_unlockHash = null;
			_cumulativeHash = null;
            // Uses the supplied activation date when options are given, otherwise the current UTC
            // time.
            _unlockDate = (data == null)?DateTime.UtcNow: data.ActivationDate;
            // Each rebind gets a fresh id in "N" format: 32 hex digits without hyphens.
            _serverActivationId = Guid.NewGuid().ToString("N");
			// Set through the property so blanks become null and Changed is raised.
			Hash = key;
			return true;
        }

        public bool Rebind(string key)
        {
            return RebindTo(key, null);
        }

        public bool IsMachineTypeAllowed(string key)
		{
			// Laptop requires a mobile key, Desktop requires a non-mobile key, and any other type
			// accepts all keys.
			switch (_machineType)
			{
                case MachineType.Laptop:
					if (!ServerLicenseInfo.IsMobileMachine(key))
					{
						return false;
					}
					break;
				case MachineType.Desktop:
					if (ServerLicenseInfo.IsMobileMachine(key))
					{
						return false;
					}
					break;
			}
			return true;
		}

		internal void CopyActivationFrom(ActivationProfile item)
		{
			// item.Hash returns the source's unlock hash when it has one, so that value becomes
			// this profile's key hash while its own unlock data is dropped.
			this._hash = item.Hash;
			this._unlockCode = null;
			this._unlockHash = null;
			this._cumulativeHash = null;
			this._unlockDate = item._unlockDate;
			this._tolerance = item._tolerance;
            this._serverActivationId = item._serverActivationId;
            this._activatedThisTime = true;
            this.OnChanged(new ChangeEventArgs("Hash", this));
		}

		public override string ToString()
		{
			string text = null;

            // Yields for example "Main (4)" when named; otherwise a localized message chosen by
            // machine type.
            if (_name != null)
            {
                text = String.Format("{0} ({1})", _name, _referenceId);
            }
            else
            {
                text = Resources.GetMessage("M_Profile" + this._machineType.ToString(), this._referenceId);
            }
			if (IsUnactivated)
				return text;
			// A trailing '*' marks an activated profile.
			return text + '*';
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void ClearUnlock()
		{
			_unlockCode = null;
			_unlockDate = DateTime.MinValue;
			_unlockHash = null;
			_cumulativeHash = null;
		}
	}
}
