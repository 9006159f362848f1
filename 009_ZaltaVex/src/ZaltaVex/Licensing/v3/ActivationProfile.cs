/*
 * Holds one activation record for a license limit: the hardware profile, the hashes, unlock code
 * and server id that bind it to a machine, and tolerances for how far the current machine may
 * drift from them. Every setter except MachineType calls CheckIfCanChange, so edits throw once
 * IChange.SetReadOnly has run, and each real change raises Changed with the property's name.
 * CheckActivation is the main test. It needs a hash and an owning limit, then checks the machine
 * type, file moves, deactivated ids, the unlock code when one exists, and the hardware distance,
 * in that order. ReadXml and WriteXml move the state to and from a Profile element, and
 * ApplyUnlockCode or ActivateWithHash fill it in.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal sealed class ActivationProfile : IChange
	{
		/// <summary>
		/// Raised with the name of the changed property and this profile. CheckCumulative also
		/// raises it, during validation.
		/// </summary>
		public event ItemEventHandler Changed;
		
		private void OnChanged(CollectionChangeEventArgs e)
		{
			if (Changed != null)
			{
				Changed(this, e);
			}
		}
	
		bool _isReadOnly;
		/// <summary>
		/// Maximum hardware distance allowed by CheckActivation. ReadXml resets it to 3 when the
		/// attribute is missing, and WriteXml always writes it.
		/// </summary>
		int _tolerance = 3;
		/// <summary>
		/// -1 means unset. The CumulativeTolerance getter then falls back to _tolerance, and
		/// WriteXml omits the attribute.
		/// </summary>
		int _cumulativeTolerance = -1;
		/// <summary>
		/// Set by ApplyUnlockCode and CopyFrom, and never serialized. For the rest of this run it
		/// stops a moved license file from failing CheckActivation.
		/// </summary>
		bool _activatedThisTime;
		/// <summary>
		/// Starts as the current machine's hardware entries. ReadXml replaces it from the XML.
		/// </summary>
		MachineProfileEntryCollection _hardware = MachineFingerprint.GetProfileEntries().Hardware;
		bool _allowCumulativeChanges;
		MachineType _machineType;
		bool _invalidOnFileMoved;
		string _hash;
		string _unlockHash;
		string _cumulativeHash;
		string _unlockCode;
		string _serverActivationId;
		DateTime _unlockDate = DateTime.MinValue;
		/// <summary>
		/// Key used by ActivationProfileCollection's string indexer. ReadXml sets it from the
		/// required refid attribute.
		/// </summary>
		internal int _referenceId = 0;
		string _name;
		/// <summary>
		/// Owning limit. CheckActivation returns false while it is null.
		/// </summary>
		internal ActivationLimit _limit;
		
		public ActivationProfile()
		{

		}

		public int Tolerance
		{
			get
			{
				return _tolerance;
			}
			set
			{
				CheckIfCanChange();
				if (_tolerance != value)
				{
					_tolerance = value;
					OnChanged(new CollectionChangeEventArgs("Tolerance", this));
				}
			}
		}

		public int CumulativeTolerance
		{
			get
			{
				// For example, with _tolerance 3 and no cumulative value read or set, this returns
				// 3.
				if (_cumulativeTolerance != -1)
					return _cumulativeTolerance;
				else
					return _tolerance;
			}
			set
			{
				CheckIfCanChange();
				if (_cumulativeTolerance != value)
				{
					_cumulativeTolerance = value;
					OnChanged(new CollectionChangeEventArgs("CumulativeTolerance", this));
				}
			}
		}

		public bool AllowCumulativeChanges
		{
			get
			{
				return _allowCumulativeChanges;
			}
			set
			{
				CheckIfCanChange();
				if(_allowCumulativeChanges != value)
				{
					_allowCumulativeChanges = value;
					OnChanged(new CollectionChangeEventArgs("AllowCumulativeChanges", this));
				}
			}
		}

		public MachineProfileEntryCollection Hardware
		{
			get
			{
				return _hardware;
			}
		}
		
		public MachineType MachineType
		{
			get
			{
				return _machineType;
			}
			set
			{
				_machineType = value;
			}
		}
		
		public bool InvalidateOnFileMoved
		{
			get
			{
				return _invalidOnFileMoved;
			}
			set
			{
				CheckIfCanChange();
				if (_invalidOnFileMoved != value)
				{
					_invalidOnFileMoved = value;
					OnChanged(new CollectionChangeEventArgs("InvalidateOnFileMoved", this));
				}
			}
		}

		public string Hash
		{
			get
			{
				// Once an unlock hash exists it takes precedence. _hash is kept separately so
				// WriteXml can still write it.
				return _unlockHash ?? _hash;
			}
			set
			{
				CheckIfCanChange();
				if (_hash != value)
				{
					// The equality test runs before this normalisation, so setting "  " over null
					// still raises Changed although the stored value stays null.
					if (value != null && value.Trim().Length == 0)
						value = null;

					_hash = value;
					OnChanged(new CollectionChangeEventArgs("Hash", this));
					// A new base hash drops any unlock hash, so the getter returns the new value.
					UnlockHash = null;
				}
			}
		}

		public string UnlockHash
		{
			get
			{
				return _unlockHash;
			}
			set
			{
				CheckIfCanChange();
				if (_unlockHash != value)
				{
					if (value != null && value.Trim().Length == 0)
						value = null;

					_unlockHash = value;
					OnChanged(new CollectionChangeEventArgs("UnlockHash", this));
				}
			}
		}
		
		public string CumulativeHash
		{
			get
			{
				// Fallback chain: _cumulativeHash, then _unlockHash, then _hash.
				return _cumulativeHash ?? Hash;
			}
			set
			{
				CheckIfCanChange();
				if (_cumulativeHash != value)
				{
					_cumulativeHash = value;
					OnChanged(new CollectionChangeEventArgs("CumulativeHash", this));
				}
			}
		}
		
		public string UnlockCode
		{
			get
			{
				return _unlockCode;
			}
			set
			{
				CheckIfCanChange();
				if (_unlockCode != value)
				{
					if (value != null && value.Trim().Length == 0)
						value = null;
					
					_unlockCode = value;
					OnChanged(new CollectionChangeEventArgs("UnlockCode", this));
				}
			}
		}
		
		public string ServerActivationId
		{
			get
			{
				return _serverActivationId;
			}
			set
			{
				CheckIfCanChange();
				if (_serverActivationId != value)
				{
					_serverActivationId = value;
					OnChanged(new CollectionChangeEventArgs("ServerActivationId", this));
				}
			}
		}

		public DateTime UnlockDate
		{
			get
			{
				return _unlockDate;
			}
			set
			{
				CheckIfCanChange();
				if (_unlockDate != value)
				{
					_unlockDate = value;
					OnChanged(new CollectionChangeEventArgs("UnlockDate", this));
				}
			}
		}
		
		public int ReferenceId
		{
			get
			{
				return _referenceId;
			}
		}
		
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				CheckIfCanChange();
				if (_name != value)
				{
					_name = value;
					OnChanged(new CollectionChangeEventArgs("Name", this));
				}
			}
		}
		
		public ActivationLimit Limit
		{
			get
			{
				return _limit;
			}
		}
		
		public bool IsEmpty
		{
			get
			{
				// Hash already falls back through UnlockHash, so this is true only when both
				// fields are null.
				return Hash == null && UnlockHash == null;
			}
		}
		#region IChange Members

		/// <summary>
		/// Locks the hardware entries as well, so the fingerprint can't change under a read-only
		/// profile.
		/// </summary>
		void IChange.SetReadOnly()
		{
			_isReadOnly = true;
			_hardware.SetReadOnly();
		}
		
		#endregion
		
		void CheckIfCanChange()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", "ActivationProfile");
		}
		
		/// <summary>
		/// Returns false without reporting for these cases: no hash, no limit, wrong machine type,
		/// or no unlock code and no server id. The other failures add an error to context only when
		/// fireErrors is set.
		/// </summary>
		public bool CheckActivation(LicenseContext2 context, bool fireErrors)
		{
			if (Hash != null || UnlockHash != null)
			{
				var limit = _limit;
				if (limit != null)
				{
					if (_machineType != MachineType.Any)
					{
						if (MachineFingerprint.IsLaptop && _machineType == MachineType.Desktop)
							return false;
						else if (!MachineFingerprint.IsLaptop && _machineType == MachineType.Laptop)
							return false;
					}
					
					// The file counts as moved whenever its location state is anything other than
					// Unaltered.
					var checkFile = _limit.License.LicenseFile.LocationState != LocationState.Unaltered;
					if (checkFile)
					{
						// A profile activated during this run, or a license already activated,
						// tolerates a moved file.
						if(_activatedThisTime || _limit.License.IsActivated)
							checkFile = false;
					}
					
					if (checkFile && _invalidOnFileMoved)
					{
						if (fireErrors)
							context.AddException("E_FileMovedAndInvalidateOnMove", this, null, ErrorSeverity.Normal, Name);

						return false;
					}
					
					// Activation ids prefixed "UC." or "SC." list unlock codes and server ids that
					// must fail with E_ProfileWasDeactivated.
					string[] extraIdentities = null;
					if (_limit != null)
					{
						extraIdentities = _limit.GetActivationIds();
					}

					if (_unlockCode != null)
					{
						#region With Unlock Code
						
						if (extraIdentities != null)
						{
							var uc = _unlockCode;
							foreach (var id in extraIdentities)
							{
								// Compares, ignoring case, up to the code's length from just after
								// the prefix. For example, id "UC.ab12" matches code "AB12".
								if (id.StartsWith("UC.") && String.Compare(id, 3, uc, 0, uc.Length, true) == 0)
								{
									if (fireErrors)
										context.AddException("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);

									return false;
								}
							}
						}
						
						DateTime d;
						if (!context.CheckUnlockCode(_unlockCode, _limit, this, null, out d))
						{
							if (fireErrors)
								context.AddException("E_InvalidUnlockCodeForProfile", this, new object[] { null, Name });
							
							return false;
						}
						
						var machineProf = new MachineFingerprint(_hardware);
						// A passing cumulative check skips the strict comparison. Otherwise the
						// unlock hash must be within _tolerance, so with tolerance 3 a distance of
						// 4 fails.
						if (!CheckCumulative(checkFile, machineProf) && MachineFingerprint.CompareRange(_unlockHash, machineProf, checkFile) > _tolerance)
						{
							if (fireErrors)
								context.AddException("E_MachineMismatchCheck", this, new object[] { null, Name });
							
							return false;
						}
						
						#endregion
					}
					else
					{
						// With no unlock code, the profile is valid only through a server
						// activation.
						if (_serverActivationId == null)
							return false;

						if (extraIdentities != null)
						{
							#region With Extra Identities
							
							var scId = _serverActivationId;
							foreach (string id in extraIdentities)
							{
								if (id.StartsWith("SC.") && String.Compare(id, 3, scId, 0, scId.Length, true) == 0)
								{
									if (fireErrors)
										context.AddException("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);

									return false;
								}
							}
							#endregion
						}

						var machineProf = new MachineFingerprint(_hardware);
						// This branch measures against _hash rather than the unlock hash.
						if (!CheckCumulative(checkFile, machineProf) && MachineFingerprint.CompareRange(_hash, machineProf, checkFile) > _tolerance)
						{
							if (fireErrors)
								context.AddException("E_MachineMismatchCheck", this, new object[] { null, Name });
							
							return false;
						}
					}

					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Measures against the last passing machine rather than the original one, and on success
		/// stores the current machine's hash as the new baseline. For example, with tolerance 3,
		/// two parts changing pass and move the baseline; two more later are distance 2 from it and
		/// also pass, though 4 from the original.
		/// </summary>
		bool CheckCumulative(bool checkFile, MachineFingerprint machineProf)
		{
			if(_allowCumulativeChanges)
			{
				if(CumulativeHash != null)
				{
					if(MachineFingerprint.CompareRange(CumulativeHash, machineProf, checkFile) <= CumulativeTolerance)
					{
						var newHash = machineProf.GetHashString(false, null);
						// Raises Changed only when the baseline actually moves, so repeated checks
						// on an unchanged machine stay quiet.
						if(newHash != _cumulativeHash)
						{
							_cumulativeHash = newHash;
							OnChanged(new CollectionChangeEventArgs("CumulativeHash", this));
						}
						
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Runs the full check silently, adding no errors to context.
		/// </summary>
		public bool IsValid(LicenseContext2 context)
		{
			return CheckActivation(context, false);
		}

		/// <summary>
		/// Returns false when refid is missing; by then only _name has been overwritten. Every
		/// other missing attribute resets its field to the default, so reading into a used instance
		/// keeps no stale values.
		/// </summary>
		internal bool ReadXml(XmlReader reader)
		{
			Guard.ThrowIfNull(reader, "reader");

			_name = reader.GetAttribute("name");

			var tolerance = reader.GetAttribute("refid");
			if (tolerance == null)
				return false;

			_referenceId = XmlValueConverter.ToInt32(tolerance);
			
			tolerance = reader.GetAttribute("tolerance");
			if (tolerance != null)
				_tolerance = XmlValueConverter.ToInt32(tolerance);
			else
				_tolerance = 3;
			
			tolerance = reader.GetAttribute("cumulativeTolerance");
			if (tolerance != null)
				_cumulativeTolerance = XmlValueConverter.ToInt32(tolerance);
			else
				_cumulativeTolerance = -1;

			tolerance = reader.GetAttribute("machineType");
			if (tolerance != null)
				_machineType = (MachineType) XmlValueConverter.ToInt32(tolerance);
			else
				_machineType = MachineType.Any;
			
			tolerance = reader.GetAttribute("invalidateOnFileMoved");
			if(tolerance != null)
				_invalidOnFileMoved = (tolerance == "true");
			else
				_invalidOnFileMoved = false;

			_hash = reader.GetAttribute("hash");
			_serverActivationId = reader.GetAttribute("serverActivationId");
			_unlockCode = reader.GetAttribute("unlockCode");
			_unlockHash = reader.GetAttribute("unlockHash");
			_cumulativeHash = reader.GetAttribute("cumulativeHash");
			_allowCumulativeChanges = reader.GetAttribute("allowCumulativeChanges") == "true";

			tolerance = reader.GetAttribute("unlockDate");
			if (tolerance != null)
				_unlockDate = XmlValueConverter.ToDateTime(tolerance);
			else
				_unlockDate = DateTime.MinValue;

			// Moves past the Profile start tag and reads Entry children until the closing tag,
			// which is consumed. Other child elements are skipped.
			_hardware.Clear();
			reader.Read();
			if (reader.IsStartElement() && reader.Name == "Entry")
			{
				do
				{
					if (reader.IsStartElement())
					{
						if (reader.Name == "Entry")
						{
							var entry = new MachineProfileEntry();
							entry.ReadXml(reader);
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
				while (!reader.EOF);
			}
			else if (_hardware.Count == 0)
				_hardware = MachineFingerprint.GetProfileEntries().Hardware;
			
			return true;
		}
		
		/// <summary>
		/// Optional attributes are written only when they differ from the defaults that ReadXml
		/// restores. Any writeType other than SyncState.None leaves out the unlock hash, code, date
		/// and cumulative hash.
		/// </summary>
		internal void WriteXml(XmlWriter writer, SyncState writeType)
		{
			Guard.ThrowIfNull(writer, "writer");

			writer.WriteStartElement("Profile");
			writer.WriteAttributeString("refid", _referenceId.ToString());
			writer.WriteAttributeString("tolerance", _tolerance.ToString());
			if (_cumulativeTolerance != -1)
				writer.WriteAttributeString("cumulativeTolerance", _cumulativeTolerance.ToString());

			if (_allowCumulativeChanges)
				writer.WriteAttributeString("allowCumulativeChanges", "true");				
			
			if (_name != null)
				writer.WriteAttributeString("name", _name);
			
			if (_machineType != MachineType.Any)
				writer.WriteAttributeString("machineType", ((int) _machineType).ToString());
			
			if (_invalidOnFileMoved)
				writer.WriteAttributeString("invalidateOnFileMoved", "true");
			
			if (_hash != null)
				writer.WriteAttributeString("hash", _hash);
			
			if (_serverActivationId != null)
				writer.WriteAttributeString("serverActivationId", _serverActivationId);
			
			if (writeType == SyncState.None)
			{
				if (_unlockHash != null)
					writer.WriteAttributeString("unlockHash", _unlockHash);
	
				if (_unlockCode != null)
					writer.WriteAttributeString("unlockCode", _unlockCode);
	
				if (_unlockDate != DateTime.MinValue)
					writer.WriteAttributeString("unlockDate", XmlValueConverter.FormatDateTime(_unlockDate));
	
				if (_cumulativeHash != null)
					writer.WriteAttributeString("cumulativeHash", _cumulativeHash);
			}
			
			if (!MachineFingerprint.IsDefaultHardware(_hardware))
			{
				foreach (MachineProfileEntry entry in _hardware)
				{
					entry.WriteXml(writer);
				}
			}
			
			writer.WriteEndElement();
		}
		
		/// <summary>
		/// Builds a fresh fingerprint from the stored entries on each call.
		/// </summary>
		public MachineFingerprint GetMachineFingerprint()
		{
			return new MachineFingerprint(_hardware);
		}

		public bool Unlock(LicenseContext2 context, string unlockCode)
		{
			return ApplyUnlockCode(context, unlockCode, null);
		}

		/// <summary>
		/// Returns false silently when the code is listed as deactivated. When unlockHash is null,
		/// the hash is taken from this profile's hardware. A failed code check, or a returned date
		/// before context.DateTime, is passed to LicenseState.ReportValidationError.
		/// </summary>
		internal bool ApplyUnlockCode(LicenseContext2 context, string unlockCode, string unlockHash)
		{
			Guard.ThrowIfNull(unlockCode, "unlockCode");

			#region With Unlock Code

			if (_limit != null)
			{
				var extra = _limit.GetActivationIds();
				
				if (extra != null)
				{
					foreach (var id in extra)
					{
						if (id.StartsWith("UC.") && String.Compare(id, 3, unlockCode, 0, unlockCode.Length, true) == 0)
							return false;
					}
				}
			}

			if (unlockHash == null)
				unlockHash = GetMachineFingerprint().GetHashString(false, null);

			DateTime d;
			if (!context.CheckUnlockCode(unlockCode, _limit, this, unlockHash, out d))
				LicenseState.ReportValidationError("VLM Error : Activate code is incorrect. ", context, true);

			if (d < context.DateTime)
				LicenseState.ReportValidationError("VLM Error : Activate code is expired", context, true);
			
			_unlockHash = unlockHash;
			
			_unlockCode = unlockCode;
			_unlockDate = context.DateTime;
			// Clearing the cumulative baseline makes CumulativeHash fall back to the new unlock
			// hash.
			_cumulativeHash = null;
			#endregion

			_activatedThisTime = true;
			
			// Uses Limit without a null check, so the profile must already belong to a limit here.
			this.Limit.NotifyProfileActivated(context, this);
			// The fields above were written directly, so this single event stands in for all of
			// them.
			OnChanged(new CollectionChangeEventArgs("SerialNumber", this));

			return true;
		}
		
		/// <summary>
		/// Rejects a hash of the wrong machine kind, clears all unlock state, and issues a new
		/// 32-digit server id, so CheckActivation takes the server branch. The Hash setter raises
		/// Changed.
		/// </summary>
		public bool ActivateWithHash(string hash, ILicenseInfo info)
		{
			CheckIfCanChange();
			if (!MatchesMachineType(hash))
				return false;

			_unlockCode = null;
			_unlockHash = null;
			_cumulativeHash = null;
			
			// Without license info, the date is the current UTC time.
			_unlockDate = info == null ? DateTime.UtcNow : info.ExpiresOn;
			_serverActivationId = Guid.NewGuid().ToString("N");

			Hash = hash;
			return true;
		}

		public bool ActivateWithHashDefault(string hash)
		{
			return ActivateWithHash(hash, null);
		}

		/// <summary>
		/// MachineType.Any accepts every hash.
		/// </summary>
		public bool MatchesMachineType(string hash)
		{
			switch (_machineType)
			{
				case (MachineType.Desktop):
					if (MachineFingerprint.IsLaptopHash(hash))
						return false;
					break;
				case (MachineType.Laptop):
					if (MachineFingerprint.IsLaptopHash(hash) == false)
						return false;
					break;
			}

			return true;
		}

		/// <summary>
		/// profile.Hash may be the source's unlock hash, which becomes this profile's base hash,
		/// while its unlock code is dropped.
		/// </summary>
		internal void CopyFrom(ActivationProfile profile)
		{
			this._hash = profile.Hash;
			this._unlockCode = null;
			this._unlockHash = null;
			this._cumulativeHash = null;
			this._unlockDate = profile._unlockDate;
			this._tolerance = profile._tolerance;
			this._serverActivationId = profile._serverActivationId;
			this._activatedThisTime = true;

			OnChanged(new CollectionChangeEventArgs("Hash", this));
		}
		
		/// <summary>
		/// For example, a profile named "Main" with refid 2 and a hash gives "Main (2)*". The star
		/// marks a non-empty profile.
		/// </summary>
		public override string ToString()
		{
			string r = null;
			if (_name != null)
				r = String.Format("{0} ({1})", _name, _referenceId);
			else
				r = LicenseLog.Format("M_Profile" + _machineType.ToString(), _referenceId);

			if (IsEmpty)
				return r;
			else
				return r + "*";
		}
		
		/// <summary>
		/// Writes the fields directly, without the read-only check or Changed, after which Hash
		/// falls back to _hash.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void ClearUnlock()
		{
			_unlockHash = null;
			_unlockCode = null;
			_unlockDate = DateTime.MinValue;
			_cumulativeHash = null;
		}
	}
}
