/*
 * ActivationProfile records one machine-bound activation of a license limit. It stores a machine
 * hash together with either an unlock code or a server activation id, plus tolerances that set how
 * far the current hardware may differ. The setters refuse changes once IChange.MakeReadOnly has
 * run, and they raise Changed only when a value really differs. CheckProfile tests the stored
 * activation against the current machine and the owning limit's deactivation list, while
 * UnlockByCode, Unlock and UpdateFromServer write new activation state. ReadFromXml and WriteToXml
 * round-trip a "Profile" element with optional "Entry" hardware children, and
 * ActivationProfileCollection is a typed list that can also be searched by reference id.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ZaltaVex.Licensing.v3
{
  [Serializable]
  public sealed class ActivationProfile : IChange
  {
    // Properties
    private bool _isReadOnly;
    /// <summary>
    /// Default of 3 differences, restored by ReadFromXml when the attribute is absent; CheckProfile
    /// fails when CompareHash returns more than this.
    /// </summary>
    private int _tolerance = 3;
    /// <summary>
    /// Set by UnlockByCode and UpdateFromServer so that CheckProfile ignores a moved license file
    /// for an activation made in this run; it is never written to XML.
    /// </summary>
    private bool _activatedThisTime;

    // Hash properties
    private MachineProfileEntryCollection _hardware = MachineProfile.GetDefaultProfile().HardwareList;
    private MachineType _machineType = MachineType.Any;
    private bool _allowCumulativeChanges = false;
    private bool _invalidOnFileMoved = false;
    private string _hash;
    private string _unlockHash = null;
    /// <summary>
    /// -1 means unset: CumulativeTolerance then falls back to _tolerance and WriteToXml leaves the
    /// attribute out.
    /// </summary>
    private int _cumulativeTolerance = -1;
    /// <summary>
    /// Baseline for cumulative hardware drift; null makes CumulativeHash fall back to Hash.
    /// </summary>
    private string _cumulativeHash = null;

    private string _unlockCode;
    private DateTime _unlockDate = DateTime.MinValue;

    private string _serverActivationId;

    // Serialization
    internal int _referenceId;
    private String _name;

    // Members
    internal ActivationLimit _limit;

    //IChange implement
    public event ChangeEventHandler Changed;

    private void OnChanged(ChangeEventArgs e)
    {
      // Copying nothing and checking for null avoids invoking the event when no handler is
      // attached.
      if (Changed != null)
        Changed(this, e);
    }

    // Constructor
    public ActivationProfile()
    { }

    // Public properties
    public int Tolerance
    {
      get { return _tolerance; }
      set
      {
        AssertNotReadOnly();
        if (_tolerance != value)
        {
          _tolerance = value;
          OnChanged(new ChangeEventArgs("Tolerance", this));
        }
      }
    }
    public int CumulativeTolerance {
      // Example: with _cumulativeTolerance at -1 and _tolerance at 3 this returns 3; once set to 5
      // it returns 5 whatever Tolerance is.
      get { return _cumulativeTolerance == -1 ? _tolerance : _cumulativeTolerance; }
      set {
        AssertNotReadOnly();
        if (_cumulativeTolerance != value) {
          _cumulativeTolerance = value;
          OnChanged(new ChangeEventArgs("CumulativeTolerance", this));
        }
      }
    }

    public bool AllowCumulativeChanges {
      get { return this._allowCumulativeChanges; }
      set {
        AssertNotReadOnly();
        if (_allowCumulativeChanges != value) {
          _allowCumulativeChanges = value;
          OnChanged(new ChangeEventArgs("AllowCumulativeChanges", this));
        }
      }
    }

    public MachineProfileEntryCollection Hardware
    {
      get { return _hardware; }
    }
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
        AssertNotReadOnly();
        if (_invalidOnFileMoved != value)
        {
          _invalidOnFileMoved = value;
          OnChanged(new ChangeEventArgs("InvalidateOnFileMoved", this));
        }
      }
    }

    // Machine hash of this activation profile
    public string Hash
    {
      // A hash stored by an unlock code takes precedence over the server hash, so after
      // UnlockByCode this returns the unlock hash.
      get { return _unlockHash != null ? _unlockHash : _hash; }
      set
      {
        AssertNotReadOnly();
        if (_hash != value)
        {
          // Whitespace-only input is stored as null so that IsEmpty and CheckProfile treat it as
          // no hash at all.
          if (value != null && value.Trim().Length == 0)
            value = null;

          _hash = value;
          OnChanged(new ChangeEventArgs("Hash", this));
          // A new server hash clears any unlock hash through its setter, so the getter above then
          // returns the new value; this can raise a second Changed event, for "UnlockHash".
          UnlockHash = null;
        }
      }
    }
    public string UnlockHash {
      get { return _unlockHash; }
      set {
        AssertNotReadOnly();
        if (_unlockHash != value) {
          if (value != null && value.Trim().Length == 0)
            value = null;

          _unlockHash = value;
          OnChanged(new ChangeEventArgs("UnlockHash", this));
        }
      }
    }
    public string CumulativeHash {
      // Falls back to Hash, which in turn prefers the unlock hash.
      get { return _cumulativeHash == null ? this.Hash : _cumulativeHash; }
      set {
        AssertNotReadOnly();
        if (_cumulativeHash != value) {
          _cumulativeHash = value;
          OnChanged(new ChangeEventArgs("CumulativeHash", this));
        }
      }
    }

    // Unlock code of this activation profile
    public string UnlockCode
    {
      get { return _unlockCode; }
      set
      {
        AssertNotReadOnly();
        if (_unlockCode != value)
        {
          if (value != null && value.Trim().Length == 0)
            value = null;

          _unlockCode = value;
          OnChanged(new ChangeEventArgs("UnlockCode", this));
        }
      }
    }
    public string ServerActivationId
    {
      get { return _serverActivationId; }
      set
      {
        AssertNotReadOnly();
        if (_serverActivationId != value)
        {
          _serverActivationId = value;
          OnChanged(new ChangeEventArgs("ServerActivationId", this));
        }
      }
    }

    // Unlock date of this activation profile
    public DateTime UnlockDate
    {
      get { return _unlockDate; }
      set
      {
        AssertNotReadOnly();
        if (_unlockDate != value)
        {
          _unlockDate = value;
          OnChanged(new ChangeEventArgs("UnlockDate", this));
        }
      }
    }

    // Serialization property
    public int ReferenceId
    {
      get { return _referenceId; }
    }
    public string Name
    {
      get { return _name; }
      set
      {
        AssertNotReadOnly();
        if(_name != value)
        {
          _name = value;
          OnChanged(new ChangeEventArgs("Name", this));
        }
      }
    }
    public ActivationLimit Limit
    {
      get { return _limit; }
    }
    // If "true", the profile is not usable's directly
    public bool IsEmpty
    {
      // Looks at the raw fields; ToString appends '*' only when this is false.
      get { return _hash == null && _unlockHash == null; }
    }

    // IChange interface implementation
    void IChange.MakeReadOnly()
    {
      _isReadOnly = true;
      // Freezing the hardware list as well keeps entries reached through the Hardware getter from
      // being changed.
      _hardware.MakeReadOnly();
    }

    // Methods
    private void AssertNotReadOnly()
    {
      if (_isReadOnly)
        throw new SecureLicenseException("E_ReadOnlyObject", "ActivationProfile");
    }

    /// <summary>
    /// Fails when there is no hash, no owning limit, a laptop/desktop mismatch, a moved file with
    /// InvalidateOnFileMoved set, a deactivated code or id, a rejected unlock code, or hardware
    /// beyond tolerance; errors go to the context only when reportErrors is true.
    /// </summary>
    public bool CheckProfile(SecureLicenseContext context, bool reportErrors)
    {
      if (_hash == null && _unlockHash == null)
        return false;

      if (_limit == null)
        return false;

      // MachineType.Any accepts both kinds of machine; otherwise the current machine's laptop
      // status must match the required type.
      if (this._machineType != MachineType.Any) {
        if (MachineProfile.IsLaptop && this._machineType == MachineType.Desktop)
          return false;
        else if (!MachineProfile.IsLaptop && this._machineType == MachineType.Laptop)
          return false;
      }

      // Determine if the license file has been moved and if so report the invalid combination
      var fileMoved = (_limit.License.LicenseFile.LocationState != LocationState.Unaltered);
      // A profile activated during this run is accepted even though the file's location changed.
      if (fileMoved && _activatedThisTime)
        fileMoved = false;

      if (fileMoved && _invalidOnFileMoved) {
        if (reportErrors)
          context.ReportError("E_FileMovedAndInvalidateOnMove", this, null, ErrorSeverity.Normal, Name);
        return false;
      }

      string[] deactivated = null;
      if (_limit != null)
        deactivated = _limit.GetDeactivated();

      string s;
      MachineProfile profile;
      if (_unlockCode != null) {  // Activation based on an unlock code
        // See if this code was disabled
        if (deactivated != null) {
          foreach (String s1 in deactivated) {
            // Deactivation entries carry a three-character prefix, "UC." for unlock codes and
            // "SC." for server ids; the compare starts after it, spans the code's length and
            // ignores case, so "UC.abc123" matches unlock code "ABC123".
            if (s1.StartsWith("UC.") && string.Compare(s1, 3, _unlockCode, 0, _unlockCode.Length, true) == 0) {
              if (reportErrors)
                context.ReportError("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);
              return false;
            }
          }
        }

        // Validate the unlock code
        DateTime dt;
        if (!context.CheckActivationCode(_unlockCode, _limit, this, null, out dt)) {
          if(reportErrors)
            context.ReportError("E_InvalidUnlockCodeForProfile", this, null, Name);
          return false;
        }

        // Check that the machine profile matches
        profile = new MachineProfile(_hardware);
        // The cumulative check is tried first; only when it fails must the unlock hash be within
        // _tolerance, so a CompareHash result of 4 against a tolerance of 3 is rejected.
        if (!CheckCumulativeProfile(fileMoved, profile) && MachineProfile.CompareHash(_unlockHash, profile, fileMoved) > _tolerance) {
          if(reportErrors)
            context.ReportError("E_MachineMismatchCheck", this, null, Name);
          return false;
        }
      } else {  // Activation based on a server
        // Without an unlock code, a server activation id is required.
        if (_serverActivationId == null)
          return false;

        if (deactivated != null) {
          s = _serverActivationId;
          foreach (String s1 in deactivated) {
            if (s1.StartsWith("SC.") && string.Compare(s1, 3, s, 0, s.Length, true) == 0) {
              if (reportErrors)
                context.ReportError("E_ProfileWasDeactivated", this, null, ErrorSeverity.Low, Name);
              return false;
            }
          }
        }

        // Check that the machine profile matches
        profile = new MachineProfile(_hardware);
        // Compares against the raw server hash _hash, not the Hash property.
        if (!CheckCumulativeProfile(fileMoved, profile) && MachineProfile.CompareHash(_hash, profile, fileMoved) > _tolerance) {
          if(reportErrors)
            context.ReportError("E_MachineMismatchCheck", this, null, Name);
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Lets hardware drift step by step: the current machine is compared with the last accepted
    /// baseline using CumulativeTolerance, and on success its comparable hash becomes the new
    /// baseline and Changed is raised. Returns false at once when cumulative changes are not
    /// allowed.
    /// </summary>
    private bool CheckCumulativeProfile(bool fileMoved, MachineProfile profile) {
      if (!this._allowCumulativeChanges)
        return false;

      if (this.CumulativeHash == null || MachineProfile.CompareHash(this.CumulativeHash, profile, fileMoved) > this.CumulativeTolerance)
        return false;

      string chash = profile.GetComparableHash(false);
      if (chash != this._cumulativeHash) {
        this._cumulativeHash = chash;
        this.OnChanged(new ChangeEventArgs("CumulativeHash", this));
      }
      return true;
    }

    public bool CheckProfile(SecureLicenseContext context)
    {
      return CheckProfile(context, false);
    }

    internal bool ReadFromXml(XmlReader reader)
    {
      // Returns false only when refid is missing; every other attribute falls back to its default
      // when absent, so a read overwrites all earlier state.
      Check.NotNull(reader, "reader");

      // Read attributes
      _name = reader.GetAttribute("name");
      string s = reader.GetAttribute("refid");
      if (s == null)
        return false;
      _referenceId = Toolbox.FastParseInt32(s);

      s = reader.GetAttribute("tolerance");
      if (s != null)
        _tolerance = Toolbox.FastParseInt32(s);
      else
        _tolerance = 3;

      s = reader.GetAttribute("cumulativeTolerance");
      if (s != null)
        _cumulativeTolerance = Toolbox.FastParseInt32(s);
      else
        _cumulativeTolerance = -1;

      s = reader.GetAttribute("machineType");
      if (s != null)
        _machineType = (MachineType)Toolbox.FastParseInt32(s);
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
      // Any value other than exactly "true", including an absent attribute, reads as false.
      _allowCumulativeChanges = (reader.GetAttribute("allowCumulativeChanges") == "true");

      s = reader.GetAttribute("unlockDate");
      if (s != null)
        _unlockDate = Toolbox.FastParseSortableDate(s);
      else
        _unlockDate = DateTime.MinValue;

      // Read hardware info
      _hardware.Clear();
      // Moves past the Profile start tag; hardware is read only when the first child is an Entry
      // element.
      reader.Read();
      if (reader.IsStartElement() && reader.Name == "Entry")
      {
        // Reads Entry elements and skips other elements, stopping after the first node that is not
        // a start element, which it consumes.
        while (!reader.EOF)
        {
          if (reader.IsStartElement())
          {
            switch (reader.Name)
            {
              case "Entry":
                {
                  MachineProfileEntry entry = new MachineProfileEntry();
                  entry.ReadFromXml(reader);
                  _hardware.Add(entry);
                }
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
      else
      {
        // With no Entry children, the cleared list is replaced by the default hardware list,
        // matching WriteToXml, which omits a default list.
        if (this._hardware.Count == 0)
          this._hardware = MachineProfile.GetDefaultProfile().HardwareList;
      }

      return true;
    }

    /// <summary>
    /// Attributes at default values are omitted, so ReadFromXml restores the same defaults. The
    /// unlock hash, code and date and the cumulative hash are written only for
    /// LicenseSaveType.Normal.
    /// </summary>
    internal void WriteToXml(XmlWriter writer, LicenseSaveType signing)
    {
      Check.NotNull(writer, "writer");

      writer.WriteStartElement("Profile");

      // Write attributes
      writer.WriteAttributeString("refid", _referenceId.ToString());
      writer.WriteAttributeString("tolerance", _tolerance.ToString());
      if (_cumulativeTolerance != -1)
        writer.WriteAttributeString("cumulativeTolerance", _cumulativeTolerance.ToString());
      if (_allowCumulativeChanges)
        writer.WriteAttributeString("allowCumulativeChanges", "true");
      if (_name != null)
        writer.WriteAttributeString("name", _name);
      if (_machineType != MachineType.Any)
        writer.WriteAttributeString("machineType", ((int)_machineType).ToString());
      if (_invalidOnFileMoved)
        writer.WriteAttributeString("invalidateOnFileMoved", "true");

      if (_hash != null)
        writer.WriteAttributeString("hash", _hash);
      if (_serverActivationId != null)
        writer.WriteAttributeString("serverActivationId", _serverActivationId);
      if (signing == LicenseSaveType.Normal && _unlockHash != null)
        writer.WriteAttributeString("unlockHash", _unlockHash);
      if (signing == LicenseSaveType.Normal && _unlockCode != null)
        writer.WriteAttributeString("unlockCode", _unlockCode);
      if (signing == LicenseSaveType.Normal && _unlockDate != DateTime.MinValue)
        writer.WriteAttributeString("unlockDate", Toolbox.FormatSortableDate(_unlockDate));
      if (signing == LicenseSaveType.Normal && _cumulativeHash != null)
        writer.WriteAttributeString("cumulativeHash", _cumulativeHash);

      // Write hardware info
      if (!MachineProfile.CheckIsDefault(_hardware))
        foreach (MachineProfileEntry entry in _hardware)
          entry.WriteToXml(writer);

      writer.WriteEndElement();
    }

    /// <summary>
    /// UnlockByCode uses this to compute the current machine's comparable hash from this profile's
    /// hardware list.
    /// </summary>
    public MachineProfile MakeMachineProfile()
    {
      MachineProfile profile = new MachineProfile(_hardware);
      return profile;
    }

    /// <summary>
    /// Unlock the profile using the current machines profile
    /// </summary>
    public bool UnlockByCode(SecureLicenseContext context, string unlockCode)
    {
      return UnlockByCode(context, unlockCode, null);
    }

    /// <summary>
    /// Unlock the profile using a specific machine profile
    /// </summary>
    internal bool UnlockByCode(SecureLicenseContext context, string unlockCode, string hash)
    {
      Check.NotNull(unlockCode, "unlockCode");

      string[] deactivated;
      if (_limit != null) {
        deactivated = _limit.GetDeactivated();
        if (deactivated != null) {
          // Check if the profile has been set to invalid by the AutomationInterfaces
          foreach (String s in deactivated) {
            if (s.StartsWith("UC.") && string.Compare(s, 3, unlockCode, 0, unlockCode.Length, true) == 0)
              return false;
          }
        }
      }

      if (hash == null)
        hash = MakeMachineProfile().GetComparableHash(false);

      DateTime validTo;
      if (!context.CheckActivationCode(unlockCode, _limit, this, hash, out validTo))
        return false;

      if (validTo < context.CurrentDateAndTime)
        return false;

      _unlockHash = hash;
      _unlockCode = unlockCode;
      _unlockDate = context.CurrentDateAndTime;
      this._cumulativeHash = null;

      _activatedThisTime = true;
      this.Limit.NotifyUnlocked(context, this);
      OnChanged(new ChangeEventArgs("SerialNumber", this));
      return true;
    }

    /// <summary>
    /// Unlock the profile using a machine hash
    /// </summary>
    public bool Unlock(String hash, IServerRequestContext context) {
      AssertNotReadOnly();

      if (!CanUnlock(hash))
        return false;

      _unlockCode = null;
      _unlockHash = null;
      _cumulativeHash = null;
      _unlockDate = context == null ? DateTime.UtcNow : context.CurrentDateAndTime;
      _serverActivationId = Guid.NewGuid().ToString("N"); // Used to identify this specific server, so  we don't don't have o depend on the unlock code's DB id
      Hash = hash;
      return true;
    }
    public bool Unlock(String hash) {
      return Unlock(hash, null);
    }

    /// <summary>
    /// MachineType.Any accepts any hash; Laptop requires IsLaptopHash to be true and Desktop
    /// requires it to be false.
    /// </summary>
    public bool CanUnlock(string hash) {
      switch (this._machineType) {
        case MachineType.Laptop:
          if (!MachineProfile.IsLaptopHash(hash))
            return false;
          break;
        case MachineType.Desktop:
          if (MachineProfile.IsLaptopHash(hash))
            return false;
          break;
      }

      return true;
    }

    /// <summary>
    /// Takes copy.Hash, which yields the copy's unlock hash if it has one, but clears local unlock
    /// state; marking the profile as activated this time keeps a moved file from invalidating it.
    /// Raises a single Changed event, for "Hash".
    /// </summary>
    internal void UpdateFromServer(ActivationProfile copy)
    {
      _hash = copy.Hash;
      _unlockCode = null;
      _unlockHash = null;
      _cumulativeHash = null;
      _unlockDate = copy._unlockDate;
      _tolerance = copy._tolerance;
      _serverActivationId = copy._serverActivationId;
      _activatedThisTime = true;

      OnChanged(new ChangeEventArgs("Hash", this));
    }

    /// <summary>
    /// Example: name "Office" with refid 2 gives "Office (2)", or "Office (2)*" once activated; an
    /// unnamed profile uses a resource keyed by "M_Profile" plus the machine type.
    /// </summary>
    public override string ToString()
    {
      string s = null;
      if (_name != null)
        s = String.Format("{0} ({1})", _name, _referenceId);
      else
        s = SR.GetString("M_Profile" + _machineType.ToString(), _referenceId);

      if (IsEmpty)
        return s;

      return s + '*';
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public void Clear()
    {
      _unlockCode = null;
      _unlockDate = DateTime.MinValue;
      _unlockHash = null;
      _cumulativeHash = null;
    }
  }

  [Serializable]
  public sealed class ActivationProfileCollection : WithEventsCollection
  {
    // Constructor
    public ActivationProfileCollection() { }

    // Indexers
    public ActivationProfile this[int index]
    {
      get { return List[index] as ActivationProfile; }
      set { List[index] = value; }
    }
    public ActivationProfile this[string referenceId]
    {
      get {
        // The key is parsed as an integer and the list is searched in order; the first match is
        // returned, or null when none matches.
        int pId = Toolbox.FastParseInt32(referenceId);
        foreach (ActivationProfile profile in this) {
          if (profile.ReferenceId == pId)
            return profile;
        }
        return null;
      }
    }

    // Methods
    public int Add(ActivationProfile profile)
    {
      return List.Add(profile);
    }
    public void AddRange(ActivationProfile[] profiles)
    {
      // A null argument is ignored; each profile goes through Add one by one.
      if (profiles == null)
        return;
      foreach (ActivationProfile profile in profiles)
        this.Add(profile);
    }
    public void AddRange(ActivationProfileCollection profiles)
    {
      if (profiles == null)
        return;
      foreach (ActivationProfile profile in profiles)
        this.Add(profile);
    }
    public void Insert(int index, ActivationProfile profile)
    {
      List.Insert(index, profile);
    }
    public void Remove(ActivationProfile profile)
    {
      List.Remove(profile);
    }
    public void CopyTo(ActivationProfile[] array, int index)
    {
      List.CopyTo(array, index);
    }
    public int IndexOf(ActivationProfile profile)
    {
      return List.IndexOf(profile);
    }
    public bool Contains(ActivationProfile profile)
    {
      return List.Contains(profile);
    }
  }
}
