/*
 * Holds one machine-bound activation for a license limit. It stores the hardware hash the
 * activation was issued for, an optional unlock code with its own hash, and a cumulative hash that
 * can follow gradual hardware drift, plus rules for tolerance, machine type and moved license
 * files. Most setters go through Check, which throws once IChange.Apply has frozen the object, and
 * raise Changed only when the value really differs. CheckActivation decides validity: it takes the
 * unlock-code path when an unlock code is present and the server-activation path otherwise. Both
 * paths reject banned instances, then compare the stored hardware against the stored hash within
 * the tolerance. LoadFromXml and SaveToXml round-trip the same attributes and nested Entry
 * elements, and unlock data is written only for the Tamper export context.
 */
using System;
using System.ComponentModel;
using System.Xml;



namespace ZaltaVex.Licensing.v3
{
  [Serializable()]
  internal sealed class ActivationProfile : IChange
  {
    public event ChangedHandler2 Changed;
    private void OnChange(PropertyChangeArgs e) { if (Changed != null) Changed(this, e); }
    
    private bool _isReadOnly = false;


    /// <summary>
    /// Set by ActivateWithCode and CopyFrom. In CheckActivation it cancels the moved-file state, so
    /// a profile activated in this session is not rejected because the license file changed
    /// location.
    /// </summary>
    private bool _activatedThisTime = false;

    private bool _allowCumulativeChanges = false;
    private MachineType _machineType = MachineType.Any;
    private bool _invalidOnFileMoved = false;



    private string _hash = null;
    private string _unlockHash = null;
    private string _cumulativeHash = null;
    private string _unlockCode = null;
    private string _serverActivationId;

    internal int _referenceId = 0;
    private string _name = null;
    /// <summary>
    /// The number of hardware differences allowed before a machine mismatch. LoadFromXml restores 3
    /// when the attribute is absent.
    /// </summary>
    private int _tolerance = 3;
    /// <summary>
    /// -1 means unset. CumulativeTolerance then falls back to Tolerance, and SaveToXml omits the
    /// attribute.
    /// </summary>
    private int _cumulativeTolerance = -1;
    /// <summary>
    /// Starts with the minimum GUID hardware set, so a new profile always has entries to
    /// fingerprint. LoadFromXml clears or replaces it.
    /// </summary>
    private MachineProfileEntryCollection _hardware = MachineFingerprint.GetMinimumGuidHardware().Hardware;
    

    /// <summary>
    /// The owning limit. CheckActivation returns false while this is null, and ActivateWithCode
    /// calls ResetStateLimit on it.
    /// </summary>
    internal ActivationLimit _limit = null;
    /// <summary>
    /// DateTime.MinValue stands for no unlock date, and SaveToXml skips the attribute in that case.
    /// </summary>
    private DateTime _unlockDate = DateTime.MinValue;

    public ActivationProfile()
    {
    }


    public int Tolerance
    {
      get { return _tolerance;}
      set 
      { 
        Check();
        if(_tolerance!=value) 
        { 
          _tolerance=value;
          OnChange(new PropertyChangeArgs("Tolerance", this));
        } 
      }
    }
    
    public int CumulativeTolerance
    {
      // Example: with _cumulativeTolerance at -1 and _tolerance at 3 this returns 3; after the
      // value is set to 5 it returns 5.
      get { return (_cumulativeTolerance==-1) ? _tolerance : _cumulativeTolerance;}
      set 
      { 
        Check();
        if(_cumulativeTolerance!=value) 
        { 
          _cumulativeTolerance=value;
          OnChange(new PropertyChangeArgs("CumulativeTolerance", this));
        } 
      }
    }
    
    public bool AllowCumulativeChanges
    {
      get { return _allowCumulativeChanges;}
      set 
      { 
        Check();
        if(_allowCumulativeChanges!=value) 
        { 
          _allowCumulativeChanges=value;
          OnChange(new PropertyChangeArgs("AllowCumulativeChanges", this));
        } 
      }
    }
    
    

    public MachineProfileEntryCollection Hardware
    {
      get { return _hardware; }
    }

    public MachineType MachineType
    {
      get { return _machineType;}
      set { _machineType=value;}
    }

    public bool InvalidateOnFileMoved
    {
      get { return _invalidOnFileMoved;}
      set 
      { 
        Check();
        if(_invalidOnFileMoved!=value) 
        { 
          _invalidOnFileMoved=value;
          OnChange(new PropertyChangeArgs("InvalidateOnFileMoved", this));
        } 
      }
    }
    
    public string Hash
    {
      // The unlock hash wins when present, so after an unlock-code activation every reader of Hash
      // sees the hash that code was issued for.
      get 
      {
        if(_unlockHash!=null)
          return _unlockHash;
        return _hash;
      }
      set 
      {
        Check();
        if(_hash!=value) 
        {
          // Whitespace-only input is stored as null, so IsEmpty and the null checks in
          // CheckActivation treat it as no hash.
          if(value!=null && value.Trim().Length==0)
            value = null;
          _hash=value;
          OnChange(new PropertyChangeArgs("Hash", this));
          // A new base hash drops the unlock hash, because the getter would otherwise keep
          // returning the old one. This raises a second Changed event if an unlock hash was set.
          UnlockHash = null;
        }
      }
    }
      
    public string UnlockHash
    {
      get { return _unlockHash;}
      set 
      {
        Check();
        if(_unlockHash!=value) 
        {
          if(value!=null && value.Trim().Length==0)
            value = null;
          _unlockHash=value;
          OnChange(new PropertyChangeArgs("UnlockHash", this));
        }
      }
    }

    public string CumulativeHash
    {
      get
      {
        // With no stored cumulative hash this falls back to Hash, and through it to the unlock
        // hash. The first cumulative comparison is therefore against the activation hash itself.
        if(_cumulativeHash!=null)
          return _cumulativeHash;
        return Hash;
      }
      set
      {
        Check();
        if(_cumulativeHash!=value) 
        { 
          _cumulativeHash=value;
          OnChange(new PropertyChangeArgs("CumulativeHash", this));
        }
      }

    }
    
    public string UnlockCode
    {
      get { return _unlockCode;}
      set 
      {
        Check();
        if(_unlockCode!=value) 
        {
          if(value!=null && value.Trim().Length==0)
            value = null;
          _unlockCode=value;
          OnChange(new PropertyChangeArgs("UnlockCode", this));
        }
      }
    }
    
    public string ServerActivationId
    {
      get { return _serverActivationId; }
      set
      {
        Check();
        if(_serverActivationId!=value)
        {
          _serverActivationId=value;
          OnChange(new PropertyChangeArgs("ServerActivationId", this));
        }
      }
    }
    
    public DateTime UnlockDate
    {
      get { return _unlockDate;}
      set 
      {
        Check();
        if(_unlockDate!=value) 
        {
          _unlockDate=value;
          OnChange(new PropertyChangeArgs("UnlockDate", this));
        }
      }
    }
    
    public int ReferenceId
    {
      get { return _referenceId; }
    }
    
    public string Name
    {
      get { return _name;}
      set 
      {
        Check();
        if(_name!=value) 
        {
          _name=value;
          OnChange(new PropertyChangeArgs("Name", this));
        }
      }
    }
    
    public ActivationLimit Limit
    {
      get { return _limit; }
    }

    public bool IsEmpty
    {
      // Reads the raw fields. A profile holding only a cumulative hash or a server activation id
      // still counts as empty.
      get { return _hash == null && _unlockHash == null;}
    }

    #region IChange Members

    /// <summary>
    /// Freezes the profile and its hardware list. After this, every setter that calls Check throws
    /// SecureLicenseException.
    /// </summary>
    void IChange.Apply()
    {
      _isReadOnly = true;
      _hardware.MakeReadOnly();
    }

    #endregion

    private void Check()
    {
      if(_isReadOnly)
        throw new SecureLicenseException("E_ReadOnlyObject", new object[] {"ActivationProfile"});
    }
    
    /// <summary>
    /// Returns false on the first failed rule. With reportErrors false nothing is reported, which
    /// is how IsValidFor calls it.
    /// </summary>
    public bool CheckActivation(ValidationObserver context, bool reportErrors)
    {
      if(_hash==null && _unlockHash==null)
        return false;
      if(_limit==null)
        return false;

      // A Desktop profile fails on a laptop and a Laptop profile fails on a desktop. Any skips the
      // test.
      if(_machineType != MachineType.Any) 
      {
        if(MachineFingerprint.IsLaptop && _machineType == MachineType.Desktop)
          return false;
        if(!MachineFingerprint.IsLaptop && _machineType == MachineType.Laptop)
          return false;
      }
      
      // Any location state other than Unaltered counts as moved. An activation in this session, or
      // a license already activated, clears the flag. isMoved is also passed to the hardware
      // comparisons below.
      bool isMoved = !(_limit.License.LicenseFile.LocationState == LocationState.Unaltered);
      
      if(isMoved)
      {
        if(_activatedThisTime || _limit.License.IsActivated)
          isMoved = false;
      }

      if(isMoved && _invalidOnFileMoved)
      {
        if (reportErrors)
          context.ReportError("E_FileMovedAndInvalidateOnMove", this, null, ErrorSeverity.Normal, new object[]{Name});
        return false;
      }

      // Banned entries use the prefix "UC." for unlock codes and "SC." for server activation ids.
      // The compare is case-insensitive and starts at offset 3 over the length of the profile's
      // value. Example: the entry "UC.abcd" and the code "ABCD" compare "abcd" with "ABCD", which
      // gives 0, so the profile counts as deactivated.
      string[] bannedInstances=null;
      if(_limit !=null)
        bannedInstances = _limit.GetBannedInstances();

      if(_unlockCode!=null)
      {
        if(bannedInstances != null)
        {
          foreach(String bannedInstance in bannedInstances )
          {
            if( bannedInstance.StartsWith("UC.") && String.Compare(bannedInstance, 3, _unlockCode, 0, _unlockCode.Length, true )==0 )
            {
              if(reportErrors )
                context.ReportError("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, new object[]{this.Name});
              return false;
            }
          }
        }

        // The stored unlock code must still validate against the limit. The date it yields is not
        // used here.
        DateTime unlockDate;
        if(!context.IsValidUnlockCode(_unlockCode, _limit, this, null, out unlockDate)) 
        {
          if (reportErrors)
            context.ReportErrorOnce("E_InvalidUnlockCodeForProfile", this, new object[] {null, this.Name});
          return false;
        }
        
        // Builds a fingerprint from the stored hardware entries. If cumulative drift is allowed
        // and passes, the stricter check against the unlock hash with _tolerance is skipped.
        MachineFingerprint onlyHardware = new MachineFingerprint(_hardware);
        if(!IncreaseCumulativeToleranceIfNeeded(isMoved, onlyHardware) )
        {
          if (MachineFingerprint.GetMachineHashDifferences(_unlockHash, onlyHardware, isMoved) > _tolerance)
          {
            if (reportErrors)
              context.ReportErrorOnce("E_MachineMismatchCheck", this, new object[] {null, this.Name});
            return false;
          }
        }
      }
      else
      {
        // Without an unlock code, only a server-activated profile can be valid.
        if (_serverActivationId == null)
          return false;
          
        
        if(bannedInstances != null)
        {
          string serverActivationId = _serverActivationId;
          foreach(String bannedInstance in bannedInstances )
          {
            if( bannedInstance.StartsWith("SC.") && String.Compare(bannedInstance, 3, serverActivationId, 0, serverActivationId.Length, true )==0 )
            {
              if(reportErrors )
                context.ReportError("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, new object[]{this.Name});
              return false;
            }
          }
        }

        MachineFingerprint onlyHardware = new MachineFingerprint(_hardware);
        if(!IncreaseCumulativeToleranceIfNeeded(isMoved, onlyHardware) )
        {
          if (MachineFingerprint.GetMachineHashDifferences(_hash, onlyHardware, isMoved) > _tolerance)
          {
            if (reportErrors)
              context.ReportErrorOnce("E_MachineMismatchCheck", this, new object[] {null, this.Name});
            return false;
          }
        }
      }
      
      return true;
    }
    
    /// <summary>
    /// Returns true only when cumulative changes are allowed and the hardware differs from
    /// CumulativeHash by no more than CumulativeTolerance. Example: with a tolerance of 3, a result
    /// of 2 differences passes and 4 fails.
    /// </summary>
    private bool IncreaseCumulativeToleranceIfNeeded(bool isMoved, MachineFingerprint onlyHardware)
    {
      if(_allowCumulativeChanges)
      {
        if(CumulativeHash == null || MachineFingerprint.GetMachineHashDifferences(CumulativeHash, onlyHardware, isMoved) > CumulativeTolerance)
          return false;
 
        // After a pass, the current hash becomes the new cumulative baseline, so later drift is
        // measured from today's hardware rather than from the original activation.
        string newHash = onlyHardware.GetHash(false, null);
        if(newHash != _cumulativeHash) // expand the signature now that we know that it passes
        {
          // The field is assigned directly rather than through the setter, so Check is not run
          // even on a frozen profile.
          _cumulativeHash = newHash;
          OnChange(new PropertyChangeArgs("CumulativeHash", this));
        }
      }
      else
        return false;
        
      return true;
    }

    public bool IsValidFor(ValidationObserver context)
    {
      return CheckActivation(context, false);
    }
    
    /// <summary>
    /// Returns false only when refid is missing. Each optional attribute that is absent resets to
    /// its default, so a reused instance keeps no earlier values.
    /// </summary>
    internal bool LoadFromXml(XmlReader reader)
    {
      SecurityGuard.ThrowIfNull(reader, "reader");
      
      
      _name = reader.GetAttribute("name");

      string s = reader.GetAttribute("refid");
      if (s == null)
        return false;
      _referenceId = ResourceLoader.ToInt32(s);

      s = reader.GetAttribute("tolerance");
      if (s != null)
        _tolerance = ResourceLoader.ToInt32(s);
      else
        _tolerance = 3;

      s = reader.GetAttribute("cumulativeTolerance");
      if (s != null)
        _cumulativeTolerance = ResourceLoader.ToInt32(s);
      else
        _cumulativeTolerance = -1;

      s = reader.GetAttribute("machineType");
      if (s != null)
        _machineType = (MachineType) ResourceLoader.ToInt32(s);
      else
        _machineType = MachineType.Any;

      s = reader.GetAttribute("invalidateOnFileMoved");
      if (s != null)
        _invalidOnFileMoved = (s == "true");
      else
        _invalidOnFileMoved = false;

      _hash = reader.GetAttribute("hash");
      _serverActivationId = reader.GetAttribute("serverActivationId");
      _unlockCode = reader.GetAttribute("unlockCode");
      _unlockHash = reader.GetAttribute("unlockHash");
      _cumulativeHash = reader.GetAttribute("cumulativeHash");

      _allowCumulativeChanges = reader.GetAttribute("allowCumulativeChanges") == "true";

      s = reader.GetAttribute("unlockDate");
      if (s != null)
        _unlockDate = ResourceLoader.FromLicenseDateString(s);
      else
        _unlockDate = DateTime.MinValue;
      
      
      


      // Hardware is rebuilt from the nested Entry elements. The loop stops at the first non-start
      // node and consumes it.
      _hardware.Clear();

      // Moves past the Profile start tag to its first child. If that child is not an Entry and the
      // list is empty, the minimum GUID hardware is restored.
      reader.Read();
      if (reader.IsStartElement() && reader.Name == "Entry")
      {
        while(!reader.EOF) 
        {
          if(reader.IsStartElement()) 
          {
            switch(reader.Name)
            {
              case "Entry":
                MachineProfileEntry mpe = new MachineProfileEntry();
                mpe.LoadState(reader);
                _hardware.Add(mpe);
                break;
              default:
                reader.Skip();
                break;
            }
          }
          else
          {
            reader.Read();
            break;
          }
        }
      }
      else if(_hardware.Count == 0) // old style
        _hardware = MachineFingerprint.GetMinimumGuidHardware().Hardware;


      return true;
    }

    /// <summary>
    /// Defaults are omitted (cumulativeTolerance -1, false flags, MachineType.Any), which matches
    /// the fallbacks in LoadFromXml.
    /// </summary>
    internal void SaveToXml(XmlWriter writer, ExportContext filterType)
    {
      SecurityGuard.ThrowIfNull(writer, "writer");
      writer.WriteStartElement("Profile");

      writer.WriteAttributeString("refid", _referenceId.ToString());
      writer.WriteAttributeString("tolerance", _tolerance.ToString());

      if (_cumulativeTolerance != -1)
        writer.WriteAttributeString("cumulativeTolerance", _cumulativeTolerance.ToString());
        
      if(_allowCumulativeChanges)
        writer.WriteAttributeString("allowCumulativeChanges", "true");


      if(_name!=null)
        writer.WriteAttributeString("name", _name);
        
      if(_machineType != MachineType.Any)
        writer.WriteAttributeString("machineType", ((int)_machineType).ToString());   
        

      if (_invalidOnFileMoved)
        writer.WriteAttributeString("invalidateOnFileMoved", "true");


      if (_hash != null)
        writer.WriteAttributeString("hash", _hash);
      if (_serverActivationId != null)
        writer.WriteAttributeString("serverActivationId", _serverActivationId);
      // Unlock hash, code, date and cumulative hash are written only for the Tamper export
      // context. Other exports carry just the base hash and the server id.
      if (filterType == ExportContext.Tamper)
      {
        if (_unlockHash != null)
          writer.WriteAttributeString("unlockHash", _unlockHash);
        if (_unlockCode != null)
          writer.WriteAttributeString("unlockCode", _unlockCode);
        if (_unlockDate != DateTime.MinValue)
          writer.WriteAttributeString("unlockDate", ResourceLoader.ToLicenseDateString(_unlockDate));
      }
      if (filterType == ExportContext.Tamper)
      {
        if (_cumulativeHash != null)
          writer.WriteAttributeString("cumulativeHash", _cumulativeHash);
      }      
        
        
      // Hardware entries are written only when IsEmptyHardware reports a non-empty set.
      if(!MachineFingerprint.IsEmptyHardware(_hardware))
      {
        foreach(MachineProfileEntry entry in _hardware)
          entry.SaveState(writer);
      }
        
      
      writer.WriteEndElement(); // Profile
    }
    
    
    public MachineFingerprint CreateFingerprint()
    {
      return new MachineFingerprint(_hardware);
    }



    public bool Activate(ValidationObserver context, string unlockCode)
    {
      return ActivateWithCode(context, unlockCode, null);
    }


    /// <summary>
    /// A banned code returns false without reporting anything. If no unlockHash is given, the hash
    /// of the stored hardware is used.
    /// </summary>
    internal bool ActivateWithCode(ValidationObserver context, string unlockCode, string unlockHash)
    {
      SecurityGuard.ThrowIfNull(unlockCode, "unlockCode");

      if(_limit != null)
      {

        String[] bannedInstances = _limit.GetBannedInstances();
        if (bannedInstances != null)
        {
          foreach (String bannedInstance in bannedInstances)
          {
            if (bannedInstance.StartsWith("UC.") && String.Compare(bannedInstance, 3, unlockCode, 0, unlockCode.Length, true) == 0)
            {
              return false;
            }
          }
        }
      }
      
      if (unlockHash == null)
        unlockHash = this.CreateFingerprint().GetHash(false, null);

      DateTime unlockDate;
      // An invalid code, or one whose date is before the context creation date, is passed to
      // ErrorReporter.TamperReaction.
      if (!context.IsValidUnlockCode(unlockCode, _limit, this, unlockHash, out unlockDate))
      {
        ErrorReporter.TamperReaction("VLM Error : Activate code is incorrect. ", context, true);
      }

      if (unlockDate < context.CreationDate)
        ErrorReporter.TamperReaction("VLM Error : Activate code is expired", context, true);

      // Activation replaces the unlock data as a set. The unlock date becomes the context creation
      // date, and the cumulative hash is cleared so drift is measured from the new hash.
      _unlockHash = unlockHash;
      _unlockCode = unlockCode;
      _unlockDate = context.CreationDate;
      _cumulativeHash = null;
      _activatedThisTime = true;
      
        
      this.Limit.ResetStateLimit(context, this);

      this.OnChange(new PropertyChangeArgs("SerialNumber", this));
      return true;
    }

    /// <summary>
    /// Refuses a hash that contradicts the machine type. Otherwise it drops all unlock data and
    /// takes the unlock date from licenseInfo, or from the current UTC time when licenseInfo is
    /// null.
    /// </summary>
    public bool ResetActivation(string hash, DeactivationInfo licenseInfo)
    {
      Check();

      if (!IsHardwareAllowed(hash))
        return false;

      _unlockCode = null;
      _unlockHash = null;
      _cumulativeHash = null;
      _unlockDate = licenseInfo == null ? DateTime.UtcNow : licenseInfo.ActivationDate;
      // Issues a fresh server activation id as 32 hex digits in GUID "N" format.
      _serverActivationId = Guid.NewGuid().ToString("N");
      
      // Going through the property normalizes a blank hash to null and raises Changed for Hash.
      Hash = hash; // set the hash in use

      return true;
    }
    
    public bool ResetWithHash(string hash)
    {
      return ResetActivation(hash, null);
    }
    

    /// <summary>
    /// Only Desktop and Laptop restrict hashes. Any other machine type accepts every hash.
    /// </summary>
    public bool IsHardwareAllowed(string hash)
    {
      switch(_machineType)
      {
        case MachineType.Desktop:
          if(MachineFingerprint.IsLaptopHash(hash))
            return false;
          break;
        case MachineType.Laptop:
          if(!MachineFingerprint.IsLaptopHash(hash))
            return false;
          break;
      }

      return true;
    }
    
    internal void CopyFrom(ActivationProfile thisOne)
    {
      // Reads the other profile's Hash property, which yields its unlock hash when it has one, and
      // stores it as this profile's base hash. The unlock data is dropped.
      _hash = thisOne.Hash;
      _unlockCode = null;
      _unlockHash = null;
      _cumulativeHash = null;
      _unlockDate = thisOne._unlockDate;
      _tolerance = thisOne._tolerance;
      _serverActivationId = thisOne._serverActivationId;
      // Marking the profile activated this session stops a moved license file from invalidating
      // it.
      _activatedThisTime = true;

      this.OnChange(new PropertyChangeArgs("Hash", this));
    }



    /// <summary>
    /// Example: Name "Main", refid 2 and a stored hash give "Main (2)*". Without a name, a
    /// localized string chosen by machine type is used.
    /// </summary>
    public override string ToString()
    {
      string n = null;
      if (Name != null)
        n = String.Format("{0} ({1})", Name, ReferenceId);
      else
        n = MessageResources.GetString("M_Profile" + _machineType.ToString(), ReferenceId);
        
      if (IsEmpty)
        return n;
      else
        return n + "*";
    }
    
    /// <summary>
    /// Clears fields directly, with no Check and no Changed event. The base hash and server
    /// activation id are kept.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public void ClearUnlockData()
    {
      _unlockCode = null;
      _unlockDate = DateTime.MinValue;
      _unlockHash = null;
      _cumulativeHash = null;
    }    
  }
}
