/*
 * Models a license limit that passes only when one of its activation profiles verifies against the
 * current machine, and otherwise tries to activate by unlock code or through the configured
 * servers. Validate first calls TryMatchProfile; on failure it calls TryActivate, then decides
 * whether child limits still need validating. Server activation and deactivation run through
 * private Core methods that take an object[] argument, so the synchronous wrappers and the
 * RegisterOperation-based Begin methods share one implementation. WriteXml and ReadXml persist the
 * settings as attributes plus Profile, Server and Limit child elements. The profile collection's
 * Changed handler gives each added profile a reference id and a back reference to this limit.
 */
namespace ZaltaVex.Licensing.v3 {
  #region using directives
  using System;
  using System.Text;
  using System.Xml;
  using System.Xml.XPath;
  using System.Xml.Serialization;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Net.NetworkInformation;
  using System.ComponentModel;
  using System.Threading;
  #endregion

  /// <summary>
  /// Limit whose success depends on matching or unlocking one of its ActivationProfile entries; the
  /// profile list always holds at least one entry, because the constructor adds one and ReadXml
  /// adds one when the XML has none.
  /// </summary>
  [Serializable()]
  ///<summary>
  ///Limits a license to a particular machine.  Activation must be approved before the 
  ///limit validates successfully.
  ///</summary>
  internal class ActivationLimit : SuperFormLimit, IServerLimit {
    /// <summary>
    /// Set to true by TryMatchProfile when a profile matches and cleared by ResetActivationKeys.
    /// Validate checks it together with _dontValidateChildren to skip the child limits after an
    /// activation succeeds.
    /// </summary>
    private bool _isActivationValid = false;

    //form options
    private ShowFormOption _showFormOption = ShowFormOption.Always;

    //hardware type
    private ActivationProfileCollection _profiles = new ActivationProfileCollection();

    //retry options
    private int _serverRetries;

    /// <summary>
    /// When this list is empty, server activation and deactivation record E_NoServersDefined
    /// instead of calling out, and DeactivateCore skips the server step entirely.
    /// </summary>
    private UriCollection _urlList = new UriCollection();

    /// <summary>
    /// NotSet is reported by the CodeAlgorithm property as ActivationCode, and WriteXml writes
    /// neither of these two values.
    /// </summary>
    private CodeAlgorithm _algorithm;
    private string _codeMask;
    private bool _autoActivate;
    private string _logoResource;
    private int _continueDelay;
    private bool _hideExtendButton;
    private bool _hideManualButton;
    /// <summary>
    /// Defaults to true and is written to XML only when false; ReadXml treats a missing attribute
    /// as true. _dontValidateChildren below follows the same rule.
    /// </summary>
    private bool _canActivateByCode = true;
    private bool _canDeactivate;
    private bool _canDeactivateWithoutServer;
    private bool _dontValidateChildren = true;

    /// <summary>
    ///Initializes a new instance.
    /// </summary>
    public ActivationLimit() {
      // The handler is attached before the default profile is added, so that first profile also
      // gets a reference id and its back reference to this limit.
      _profiles.Changed += new CollectionEventHandler(OnProfilesChanged);
      _profiles.Add(new ActivationProfile());
      _urlList.Changed += new CollectionEventHandler(OnServersChanged);
    }

    private void OnServersChanged(object sender, CollectionEventArgs e) {
      OnChanged(sender, "Servers", e);
    }

    private void OnProfilesChanged(object sender, CollectionEventArgs e) {
      // Only additions are post-processed; every change, additions included, is still forwarded to
      // OnChanged and License.Dirty below.
      if (e.Action == CollectionChangeAction.Add) {
        ActivationProfile p = e.Element as ActivationProfile;
        // A zero id means the profile has none yet, so it gets one more than the largest id in the
        // collection. For example, existing ids 1 and 3 give the new profile 4. Ids already set,
        // such as those read from XML, are kept as they are.
        if (p._referenceId == 0) {
          int i = 0;
          foreach (ActivationProfile p2 in _profiles) {
            if (p2._referenceId >= i) {
              i = p2._referenceId + 1;
            }
          }
          p._referenceId = i;
        }
        p._limit = this;
      }
      OnChanged(sender, "Profiles", e);
      // License can be null while the limit is not yet attached to a license, so the dirty
      // notification is skipped in that case.
      if (License != null) {
        License.Dirty(e);
      }
    }

    public override string Description {
      get { return Messages.GetMessage("M_ActivationLimitDescription"); }
    }
    public override string Name {
      get { return "Activation"; }
    }
    ///<summary>
    ///Determines when to show the form.  AlwaysShow will always display the form, IfRequired will
    ///display the form only if there are no activation codes, and NeverShow will never display
    ///the form.
    ///</summary>
    ///<seealso cref="ZaltaVex.Licensing.v3.ShowFormOption">ActivationLimit.ShowFormOption Enum</seealso>
    public ShowFormOption ShouldShowForm {
      get { return _showFormOption; }
      // Like the other setters, this calls CheckSealed first and calls OnPropertyChanged only when
      // the value actually differs.
      set {
        CheckSealed();
        if (_showFormOption != value) {
          _showFormOption = value;
          OnPropertyChanged("ShouldShowForm");
        }
      }
    }

    ///<summary>
    ///Contains a collection of <see cref="ZaltaVex.Licensing.v3.ActivationProfile">Activation Profiles</see>.
    ///</summary>
    public ActivationProfileCollection Profiles {
      get { return _profiles; }
    }
    ///<summary>A list of URLs for the servers that this product can be activated at over HTTP.</summary>
    public UriCollection Servers {
      get { return _urlList; }
    }
    ///<summary>
    ///The number of times to retry a server, in case of a network error.</summary>
    public int ServerRetries {
      get { return _serverRetries; }
      set {
        CheckSealed();
        if (_serverRetries != value) {
          _serverRetries = value;
          OnPropertyChanged("ServerRetries");
        }
      }
    }

    public CodeAlgorithm CodeAlgorithm {
      // NotSet is reported as ActivationCode, so callers never see NotSet even though the field
      // may hold it.
      get { return _algorithm == CodeAlgorithm.NotSet ? CodeAlgorithm.ActivationCode : _algorithm; }
      set {
        CheckSealed();
        if (_algorithm != value) {
          _algorithm = value;
          OnPropertyChanged("CodeAlgorithm");
        }
      }
    }

    ///<summary>Contains a mask to apply to all activation codes (e.g. 1234-1234-1234-1234).</summary>
    public string CodeMask {
      get { return _codeMask; }
      set {
        CheckSealed();
        if (_codeMask != value) {
          _codeMask = value;
          OnPropertyChanged("CodeMask");
        }
      }
    }

    ///<summary>
    ///If true, LS will try to activate automatically via the internet.. this is better for web-delivered
    ///licenses, and not recommended for customer-deployed licenses.
    ///</summary>
    public bool AutoActivate {
      get { return _autoActivate; }
      set {
        CheckSealed();
        if (_autoActivate != value) {
          _autoActivate = value;
          OnPropertyChanged("AutoActivate");
        }
      }
    }

    ///<summary>Determines if any profile holds an activation.</summary>
    public bool HasActivated {
      get {
        foreach (ActivationProfile p in _profiles) {
          // A profile counts as activated as soon as it holds a Hash or UnlockHash, even if it
          // does not match this machine. Validate uses this to choose between E_MachineMismatch
          // and E_MachineNotActivated.
          if (p.Hash != null || p.UnlockHash != null) {
            return true;
          }
        }
        return false;
      }
    }

    public string LogoResource {
      get { return _logoResource; }
      set {
        CheckSealed();
        if (_logoResource != value) {
          // The image resource check runs before the assignment, so a value it rejects never
          // replaces the current one.
          StringValidator.RequireImageResource(value, true);
          _logoResource = value;
          OnPropertyChanged("LogoResource");
        }
      }
    }

    public int ContinueDelay {
      get { return _continueDelay; }
      set {
        CheckSealed();
        // The value is checked against a minimum of 0 by Guard.AtLeast before it is compared and
        // stored.
        Guard.AtLeast(value, 0, "ContinueDelay");
        if (_continueDelay != value) {
          _continueDelay = value;
          OnPropertyChanged("ContinueDelay");
        }
      }
    }
    public bool HideExtendButton {
      get { return _hideExtendButton; }
      set {
        CheckSealed();
        if (_hideExtendButton != value) {
          _hideExtendButton = value;
          OnPropertyChanged("HideExtendButton");
        }
      }
    }
    public bool HideManualButton {
      get { return _hideManualButton; }
      set {
        CheckSealed();
        if (_hideManualButton != value) {
          _hideManualButton = value;
          OnPropertyChanged("HideManualButton");
        }
      }
    }
    /// <summary>
    /// These four compact properties follow the same CheckSealed, compare-then-notify pattern as
    /// the longer setters above.
    /// </summary>
    public bool CanActivateByCode { get { return _canActivateByCode; } set { CheckSealed(); if (_canActivateByCode != value) { _canActivateByCode = value; OnPropertyChanged("CanActivateByCode"); } } }
    public bool CanDeactivate { get { return _canDeactivate; } set { CheckSealed(); if (_canDeactivate != value) { _canDeactivate = value; OnPropertyChanged("CanDeactivate"); } } }
    public bool CanDeactivateWithoutServer { get { return _canDeactivateWithoutServer; } set { CheckSealed(); if (_canDeactivateWithoutServer != value) { _canDeactivateWithoutServer = value; OnPropertyChanged("CanDeactivateWithoutServer"); } } }
    public bool DontValidateChildrenWhenActivated { get { return _dontValidateChildren; } set { CheckSealed(); if (_dontValidateChildren != value) { _dontValidateChildren = value; OnPropertyChanged("DontValidateChildrenWhenActivated"); } } }


    /// <summary>
    /// Only TryMatchProfile assigns this field; it holds the first profile that verified, and stays
    /// null until one does.
    /// </summary>
    private ActivationProfile _activeProfile;

    public ActivationProfile ActiveProfile { get { return _activeProfile; } }

    public DateTime LastActivated {
      get {
        // Takes the latest UnlockDate across all profiles, so the result is DateTime.MinValue when
        // no profile has a later date, for example when nothing has been unlocked yet.
        DateTime ret = DateTime.MinValue;
        foreach (ActivationProfile p in _profiles) {
          if (p.UnlockDate > ret) {
            ret = p.UnlockDate;
          }
        }
        return ret;
      }
    }

    #region IServerLimit Members
    ///<summary>Called internally by the license validation object.</summary>
    public override ValidationResult Validate(ProtectedLicenseContext context) {
      // A profile already matching the machine is valid at once. With _dontValidateChildren true,
      // the child limits are skipped; otherwise base.Validate checks them.
      if (TryMatchProfile(context)) {
        return _dontValidateChildren ? ValidationResult.Valid : base.Validate(context);
      }
      else {
        // No profile matched, so an activation attempt is made. Retry is returned unchanged so the
        // caller can run validation again.
        ValidationResult ret = TryActivate(context);
        if (ret == ValidationResult.Retry) {
          return ret;
        }
        else if (ret == ValidationResult.Valid) {
          // Child validation is skipped after activation only if a profile actually matched, which
          // sets _isActivationValid. An activation that returned Valid because of extendable child
          // limits still reaches base.Validate.
          if (_dontValidateChildren && _isActivationValid) {
            return ValidationResult.Valid;
          }
          // In the LC.IsLicenseStudio case, a context whose value bag has skipForm set returns
          // Valid without validating the child limits.
          if (LC.IsLicenseStudio && (bool)context.ValueBag["skipForm"]) {
            return ValidationResult.Valid;
          }
          return base.Validate(context);
        }
        else {
          // Failure wording depends on whether any profile has ever held an activation for some
          // machine.
          if (HasActivated) {
            return context.RecordNormalError("E_MachineMismatch", this);
          }
          else {
            return context.RecordNormalError("E_MachineNotActivated", this);
          }
        }
      }
    }
    #endregion

    ///<summary>Called internally by the license validation object.</summary>
    public override ValidationResult Granted(ProtectedLicenseContext context) {
      // Both overrides pass straight through to the base class and add no activation-specific
      // behaviour.
      return base.Granted(context);
    }

    ///<summary>Called internally by the license validation object.</summary>
    public override InitialStage GetLimitState(ProtectedLicenseContext context) {
      return base.GetLimitState(context);
    }

    ///<summary>Updates <see cref="ActivationLimit.ActiveProfile">ActiveProfile</see> with the first <see cref="ActivationProfile">ActivationProfile</see> that verifies on this computer.</summary>
    ///<returns>true if a match was found.</returns>
    protected bool TryMatchProfile(ProtectedLicenseContext context) {
      // Profiles are checked in collection order and the first one that verifies wins, so the
      // order of Profiles decides which becomes ActiveProfile.
      foreach (ActivationProfile p in _profiles) {
        if (p.Verify(context)) {
          _isActivationValid = true;
          _activeProfile = p;
          return true;
        }
      }
      return false;
    }

    ///<summary>Activates by automatically retrieving activation profiles, applying unlock codes, and
    ///performing server activation.</summary>
    public ValidationResult TryActivate(ProtectedLicenseContext context) {
      try {
        // Before any new activation, profiles that already hold a hash are verified again with the
        // extra true argument, so their state is refreshed first.
        foreach (ActivationProfile p in _profiles) {
          if (p.Hash != null || p.UnlockHash != null) {
            p.Verify(context, true); //force map on these profiles
          }
        }

        // The Activating marker stays in the value bag for the whole attempt, and the finally
        // block clears it again even when an exception escapes.
        context.ValueBag["Activating"] = "true";

        // Only a plain web request, not a service request and not a web service instance, attempts
        // activation here. Every other context falls through to Invalid.
        if (!context.IsServiceRequest && !context.IsWebServiceInstance && context.IsWebRequest) {
          context.ValueBag["skipForm"] = true;
          context.ValueBag[LimitId + ".AttachedToWeb"] = this;
          if (!String.IsNullOrEmpty(context.Options.UnlockCode)) {
            // The code from the options is tried on the first profile, and TryActivateWithCode
            // falls back to the other profiles. Success plus a machine match marks
            // SuccessActivation and sets FormShown.
            if (TryActivateWithCode(context, context.Options.UnlockCode, Profiles[0])) {
              if (TryMatchProfile(context)) {
                context.ValueBag["SuccessActivation"] = true;
                FormShown = true;
                return ValidationResult.Valid;
              }
              else {
                // The code unlocked a profile, but none matches this machine. The request still
                // passes when extendable child limits exist, leaving the decision to them.
                if (HasExtendableChildLimits(context)) {
                  return ValidationResult.Valid;
                }
              }
            }
          }
          else {
            if (context.Options.IsServerActivation) {
              // Without an unlock code, server activation starts from the first profile when the
              // options request it; otherwise the request passes only if extendable child limits
              // exist.
              return ActivateAtServer(context, true, Profiles[0]);
            }
            else if (HasExtendableChildLimits(context)) {
              return ValidationResult.Valid;
            }
          }
        }
      }
      finally {
        context.ValueBag["Activating"] = null;
      }
      return ValidationResult.Invalid;
    }

    protected virtual ValidationResult HandleActivationRequest(ProtectedLicenseContext context) {
      // Expects __activate to be either the LimitId alone, or LimitId, unlock code and profile
      // reference id separated by commas. For example, "L,ABCD,2" gives code ABCD and profile 2.
      // Because StartsWith is used, the first value is matched as a prefix.
      string qs = context.GetHttpContext().Request.QueryString["__activate"];
      if (qs != null && qs.StartsWith(LimitId)) {
        string[] args = qs.Split(new char[] { ',' });
        // A single value asks for server activation with no profile, so ActivateAtServerCore picks
        // one itself. Exactly two values are rejected, and values after the third are ignored.
        if (args.Length == 1) {
          return ActivateAtServer(context, true, null);
        }
        if (args.Length < 3) {
          return ValidationResult.Invalid;
        }
        string unlockCode = args[1];
        string profileId = args[2];
        ActivationProfile profile = null;
        try {
          // A profile id that is not a number makes int.Parse throw; the catch turns that into a
          // recorded error instead of an exception.
          int id = int.Parse(profileId);
          foreach (ActivationProfile p in _profiles) {
            if (p.ReferenceId == id) {
              profile = p;
              break;
            }
          }
        }
        catch (Exception x) {
          return context.RecordNormalError(ValidationRecord.GetMessage(x), this);
        }
        // A numeric id that no profile has returns Invalid without recording an error.
        if (profile == null) {
          return ValidationResult.Invalid;
        }
        if (TryActivateWithCode(context, unlockCode, profile)) {
          return ValidationResult.Valid;
        }
        return context.RecordNormalError("E_ActivationCodeInvalid", this);
      }
      return ValidationResult.Invalid;
    }

    ///<summary>Contacts the server, sends the registration info back and attempts to load the new license
    ///from a host at <see cref="ZaltaVex.Licensing.v3.ActivationLimit.Servers">Servers</see>.</summary>
    ///<seealso cref="ZaltaVex.Licensing.v3.ActivationLimit.Servers">ActivationLimit.Servers</seealso>
    public ValidationResult ActivateAtServer(ProtectedLicenseContext context, bool showErrors, ActivationProfile profile) {
      // The profile is wrapped in an object[] so the shared Core method can also be passed as a
      // ValidationHandler by BeginActivate.
      return ActivateAtServerCore(context, showErrors, new object[] { profile });
    }
    private ValidationResult ActivateAtServerCore(ProtectedLicenseContext context, bool showErrors, object[] args) {
      // This record gathers one sub-record per problem or failed server, and it reaches the
      // context only when showErrors is true.
      ValidationRecord errRecord = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);

      try {
        if (_urlList.Count == 0) {
          errRecord.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
        }
        else {
          // The profile comes from the argument first, then from ActiveProfile in the value bag,
          // and finally from SelectMatchingProfiles.
          ActivationProfile activate = args[0] as ActivationProfile;
          if (activate == null) {
            activate = context.ValueBag["ActiveProfile"] as ActivationProfile;
          }
          ActivationProfileCollection ctrlActivationProfiles = null;

          if (activate == null) {
            ctrlActivationProfiles = SelectMatchingProfiles();
            if (ctrlActivationProfiles.Count > 0 && context.ValueBag["ActiveProfile"] == null) {
              // With several candidates in a desktop context, the method returns Canceled instead
              // of guessing. In any other case, the first and therefore closest candidate is used.
              // If nothing matches, activate stays null and a null id is sent.
              if (ctrlActivationProfiles.Count == 1 || !context.IsDesktopContext) {
                activate = ctrlActivationProfiles[0];
              }
              else {
                return ValidationResult.Canceled;
              }
            }
          }

          LicenseValuesDictionary d = new LicenseValuesDictionary();
          d["ActiveProfile"] = activate == null ? null : activate.ReferenceId.ToString();

          // Servers are tried in list order. The first successful response ends the loop, and
          // failures only add sub-records before the next server is tried.
          foreach (string uri in _urlList) {
            ServerResult r = context.CallServer("ACTIVATE", uri, this, null, d, false);
            if (r.Success) {
              if (r.Retry) {
                return ValidationResult.Retry;
              }
              // From the returned license, the limit with this LimitId is taken, and its profile
              // with the latest UnlockDate is merged into the local profile that has the same
              // reference id. The signature is copied under LicenseLock.SyncRoot so both change
              // together.
              ActivationLimit limit = r.CopyLicense.Limits.Find(LimitId) as ActivationLimit;
              if (limit != null) {
                ActivationProfile newProfile = null;
                foreach (ActivationProfile p in limit.Profiles) {
                  if (newProfile == null || newProfile.UnlockDate < p.UnlockDate) {
                    newProfile = p;
                  }
                }
                ActivationProfile localProfile = null;
                foreach (ActivationProfile p in _profiles) {
                  if (p._referenceId == newProfile._referenceId) {
                    localProfile = p;
                  }
                }
                if (localProfile != null) {
                  lock (LicenseLock.SyncRoot) {
                    localProfile.MergeProfile(newProfile);
                    License.Signature = r.CopyLicense.Signature;
                  }
                  // The context is marked as activating again before re-matching, because the
                  // finally in TryActivate clears the marker only after this call returns.
                  context.ValueBag["Activating"] = "true";
                  if (!TryMatchProfile(context)) {
                    errRecord.SubRecords.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
                    if (showErrors) {
                      context.AddRecord(errRecord);
                    }
                    return ValidationResult.Invalid;
                  }
                  return ValidationResult.Valid;
                }
              }
              // If the response has no matching limit, or no local profile shares the new
              // profile's id, the whole returned license is applied through ApplyServerLicense
              // instead of merging.
              return context.ApplyServerLicense(r.CopyLicense.LicenseFile, r.CopyLicense.LicenseId);
            }
            SecureLicenseException x = r.Exception as SecureLicenseException;
            // Exceptions that are not SecureLicenseException, or any exception when DetailedErrors
            // is on, give a generic error with the exception attached. Otherwise only the
            // exception's ErrorId is recorded.
            if (x == null || context.Options.DetailedErrors) {
              errRecord.SubRecords.Add("E_UnexpectedErrorFromServer", this, r.Exception, ErrorSeverity.High, uri);
            }
            else {
              errRecord.SubRecords.Add(x.ErrorId, this, null, ErrorSeverity.High, uri);
            }
          }
        }
      }
      catch (ThreadAbortException x) {
        // A thread abort during the server calls is recorded as a low severity E_AbortedByUser
        // sub-record.
        errRecord.SubRecords.Add("E_AbortedByUser", this, x, ErrorSeverity.Low);
      }
      if (showErrors) {
        context.AddRecord(errRecord);
      }
      return ValidationResult.Invalid;
    }

    ///<summary>Contacts the server and activates this profile.</summary>
    public RegisterOperation BeginActivate(ProtectedLicenseContext context, bool showErrors, ActivationProfile profile, EventHandler changed) {
      // Runs the same ActivateAtServerCore through a RegisterOperation, and passes along the
      // changed callback supplied by the caller.
      return new RegisterOperation(new ValidationHandler(ActivateAtServerCore), context, showErrors, new object[] { profile }, changed);
    }

    ///<summary>Unlocks <paramref name="profile">profile</paramref> or another profile using the <paramref name="unlockCode">unlockCode</paramref> and returns true if the unlock was successful.</summary>
    public bool TryActivateWithCode(ProtectedLicenseContext context, string unlockCode, ActivationProfile profile) {
      // The given profile is tried first and returns true on success without re-matching, so
      // ActiveProfile is not updated on that path. Otherwise the first other profile that accepts
      // the code decides the result through TryMatchProfile, which returns whether any profile now
      // matches this machine.
      if (!profile.Unlock(context, unlockCode)) {
        foreach (ActivationProfile p in _profiles) {
          if (p != profile && p.Unlock(context, unlockCode)) {
            return TryMatchProfile(context);
          }
        }
        return false;
      }
      return true;
    }

    public bool HasExtendableChildLimits(ProtectedLicenseContext context) {
      // Returns true only when child limits exist, at least one of them is an IExtendableLimit,
      // and the base limit state is neither Proceed nor RetryLicense.
      if (!HasChildLimits) {
        return false;
      }
      Limit[] limits = Limits.FindAll(typeof(IExtendableLimit), true);
      if (limits == null || limits.Length == 0) {
        return false;
      }
      InitialStage ret = base.GetLimitState(context);
      if (ret == InitialStage.Proceed || ret == InitialStage.RetryLicense) {
        return false;
      }
      return true;
    }

    ///<summary>Contacts the server and tries to deactivate this computer.</summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public ValidationResult Deactivate(ProtectedLicenseContext context, bool showErrors, DeactivationPhase phase) {
      // The phase is wrapped in an object[] so DeactivateCore can also serve as a
      // ValidationHandler for BeginDeactivate.
      return DeactivateCore(context, showErrors, new object[] { phase });
    }
    private ValidationResult DeactivateCore(ProtectedLicenseContext context, bool showErrors, object[] args) {
      // Deactivation is refused outright when it is not allowed, and the error is recorded only if
      // showErrors is true.
      if (!_canDeactivate) {
        if (showErrors) {
          context.RecordError("E_CannotDeactivate", this, null, ErrorSeverity.High);
        }
        return ValidationResult.Invalid;
      }
      DeactivationPhase phase = (DeactivationPhase)args[0];
      // On Commit, local activation keys are reset before the server is contacted, so the local
      // reset happens even when the server call later fails.
      if (phase == DeactivationPhase.Commit) {
        ResetActivationKeys();
      }
      if (_urlList.Count > 0) {
        if (DeactivateAtServer(context, showErrors, phase) != ValidationResult.Valid) {
          // A server failure blocks only non-Commit phases, and only when
          // _canDeactivateWithoutServer is false. For example, a Commit with an unreachable server
          // still returns Valid.
          if (phase != DeactivationPhase.Commit && !_canDeactivateWithoutServer) {
            return ValidationResult.Invalid;
          }
        }
      }
      if (phase == DeactivationPhase.Commit) {
        // The post-seal deactivate handler runs only on Commit, after the local reset and any
        // server call.
        this.License.InvokePostSealDeactivateHandler();
      }
      return ValidationResult.Valid;
    }

    ///<summary>Contacts the server and deactivates this profile.</summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public RegisterOperation BeginDeactivate(ProtectedLicenseContext context, bool showErrors, DeactivationPhase phase, EventHandler changed) {
      return new RegisterOperation(new ValidationHandler(DeactivateCore), context, showErrors, new object[] { phase }, changed);
    }

    ///<summary>Contacts the server with a deactivation request.</summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public ValidationResult DeactivateAtServer(ProtectedLicenseContext context, bool showErrors, DeactivationPhase phase) {
      return DeactivateAtServerCore(context, showErrors, new object[] { phase });
    }
    private ValidationResult DeactivateAtServerCore(ProtectedLicenseContext context, bool showErrors, object[] args) {
      ValidationRecord errRecord = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);

      try {
        if (!_canDeactivate) {
          errRecord.SubRecords.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
        }
        else if (_urlList.Count == 0) {
          errRecord.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
        }
        else {
          LicenseValuesDictionary lvd = new LicenseValuesDictionary();
          // A confirmation code is built, stored on LicenseState and sent together with the phase
          // name. The first server that reports success ends the loop with Valid.
          LicenseState.ConfirmationCode = context.BuildActivationCode(this);
          lvd["ConfirmationCode"] = LicenseState.ConfirmationCode;
          lvd["DeactivationPhase"] = ((DeactivationPhase)args[0]).ToString();

          foreach (string uri in _urlList) {
            ServerResult r = context.CallServer("DEACTIVATE", uri, this, null, lvd, false);
            if (r.Success) {
              return ValidationResult.Valid;
            }
            SecureLicenseException x = r.Exception as SecureLicenseException;
            if (x == null || context.Options.DetailedErrors) {
              errRecord.SubRecords.Add("E_UnexpectedErrorFromServer", this, r.Exception, ErrorSeverity.High, uri);
            }
            else {
              // Unlike the activation path, the exception stays attached even when only its
              // ErrorId is recorded.
              errRecord.SubRecords.Add(x.ErrorId, this, r.Exception, ErrorSeverity.High, uri);
            }
          }
        }
      }
      catch (ThreadAbortException x) {
        errRecord.SubRecords.Add("E_AbortedByUser", this, x, ErrorSeverity.Low);
      }
      if (showErrors) {
        // With showErrors, the collected message goes to LicenseState.ThrowError instead of being
        // added to the context as activation does.
        LicenseState.ThrowError(errRecord.Message, context, true);
      }
      return ValidationResult.Invalid;
    }

    ///<summary>Contacts the server with a deactivation request.</summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public RegisterOperation BeginDeactivateAtServer(ProtectedLicenseContext context, bool showErrors, DeactivationPhase phase, EventHandler changed) {
      // Runs DeactivateAtServerCore through a RegisterOperation with the given phase and changed
      // callback.
      return new RegisterOperation(new ValidationHandler(DeactivateAtServerCore), context, showErrors, new object[] { phase }, changed);
    }

    internal string[] GetActivationKeys() {
      // Returns null when Guard.SuppressAllUI() is true. Otherwise it returns one entry per key,
      // the server id prefixed "SC." before the unlock code prefixed "UC.", and an empty array
      // when no profile has either.
      if (Guard.SuppressAllUI()) {
        return null;
      }
      ArrayList hashes = new ArrayList();
      foreach (ActivationProfile p in _profiles) {
        if (p.ServerActivationId != null) {
          hashes.Add("SC." + p.ServerActivationId);
        }
        if (p.UnlockCode != null) {
          hashes.Add("UC." + p.UnlockCode);
        }
      }
      return hashes.ToArray(typeof(string)) as string[];
    }

    ///<summary>Resets this limit to prepare it for deactivation.</summary>
    public void ResetActivationKeys() {
      // Clearing this flag means Validate can no longer skip child limits on the strength of an
      // earlier match.
      _isActivationValid = false;
      string[] hashes = null;
      StringCollection list = new StringCollection();
      if (hashes != null && hashes.Length > 0) {
        list.AddRange(hashes);
      }
      // Each profile's keys are read before its Reset call, so they are collected while they still
      // exist. Unlike GetActivationKeys, this collects the unlock code before the server id.
      foreach (ActivationProfile p in _profiles) {
        if (p.UnlockCode != null) {
          list.Add("UC." + p.UnlockCode);
        }
        if (p.ServerActivationId != null) {
          list.Add("SC." + p.ServerActivationId);
        }
        p.Reset();
      }
      if (list.Count > 0) {
        hashes = new string[list.Count];
        list.CopyTo(hashes, 0);
      }
    }

    internal void NotifyProfileChanged(ProtectedLicenseContext context, ActivationProfile profile) {
      if (Guard.SuppressAllUI()) {
        return;
      }
    }

    protected override bool WriteXml(System.Xml.XmlWriter w, RetryPolicy settings) {
      // Every profile must list the same number of hardware entries, with the same Type at each
      // position as the first profile. For example, a first profile with [A,B] and a second with
      // [A,C] throw at position 1, before anything is written.
      if (_profiles.Count > 1) {
        ActivationProfile p = _profiles[0];
        for (int i = 1; i < _profiles.Count; i++) {
          ActivationProfile p2 = _profiles[i];
          if (p2.Hardware.Count != p.Hardware.Count) {
            throw new SecureLicenseException("E_HardwareListInconsistent");
          }
          for (int j = 0; j < p.Hardware.Count; j++) {
            if (p.Hardware[j].Type != p2.Hardware[j].Type) {
              throw new SecureLicenseException("E_HardwareListInconsistent");
            }
          }
        }
      }
      // Each attribute is written only when it differs from the default that ReadXml assumes when
      // the attribute is missing, so the pairs must be changed together.
      if (!_canActivateByCode) {
        w.WriteAttributeString("canActivateByCode", "false");
      }
      if (_canDeactivate) {
        w.WriteAttributeString("canDeactivate", "true");
      }
      if (_canDeactivateWithoutServer) {
        w.WriteAttributeString("canDeactivateWithoutServer", "true");
      }

      if (_showFormOption != ShowFormOption.Always) {
        // Enum values are written as their integer value and cast back from the parsed integer in
        // ReadXml.
        w.WriteAttributeString("shouldShowForm", ((int)_showFormOption).ToString());
      }
      if (_hideExtendButton) {
        w.WriteAttributeString("hideExtendButton", "true");
      }
      if (_hideManualButton) {
        w.WriteAttributeString("hideManualButton", "true");
      }
      if (!_dontValidateChildren) {
        w.WriteAttributeString("dontValidateChildren", "false");
      }
      if (_autoActivate) {
        w.WriteAttributeString("autoActivate", "true");
      }
      if (_serverRetries > 0) {
        w.WriteAttributeString("serverRetries", _serverRetries.ToString());
      }
      if (_algorithm != CodeAlgorithm.ActivationCode && _algorithm != CodeAlgorithm.NotSet) {
        w.WriteAttributeString("algorithm", ((int)_algorithm).ToString());
      }
      if (_codeMask != null) {
        w.WriteAttributeString("codeMask", _codeMask);
      }
      if (_continueDelay != 0) {
        w.WriteAttributeString("continueDelay", _continueDelay.ToString());
      }
      if (_logoResource != null) {
        w.WriteAttributeString("logoResource", _logoResource.ToString());
      }
      // The base class writes its own content after these attributes. If it fails, false is
      // returned before any Profile or Server element is written.
      if (!base.WriteXml(w, settings)) {
        return false;
      }

      foreach (ActivationProfile p in _profiles) {
        p.Write(w, settings);
      }

      foreach (string uri in _urlList) {
        w.WriteStartElement("Server");
        // Server addresses are URL-encoded here and decoded again by ReadXml.
        w.WriteAttributeString("address", LC.URLEncode(uri));
        w.WriteEndElement();
      }

      return true;
    }
    protected override bool ReadXml(System.Xml.XmlReader r) {
      // Every attribute falls back to its default when missing, so reading replaces all earlier
      // settings rather than merging with them. Profiles and servers are also cleared.
      _canActivateByCode = r.GetAttribute("canActivateByCode") != "false";
      _canDeactivate = r.GetAttribute("canDeactivate") == "true";
      _canDeactivateWithoutServer = r.GetAttribute("canDeactivateWithoutServer") == "true";
      _hideExtendButton = r.GetAttribute("hideExtendButton") == "true";
      _hideManualButton = r.GetAttribute("hideManualButton") == "true";
      _dontValidateChildren = r.GetAttribute("dontValidateChildren") != "false";
      _codeMask = r.GetAttribute("codeMask");
      _profiles.Clear();
      _autoActivate = r.GetAttribute("autoActivate") == "true";
      _urlList.Clear();
      string s = r.GetAttribute("serverRetries");
      if (s != null) {
        _serverRetries = LC.ParseInt32(s);
      }
      else {
        _serverRetries = 0;
      }
      s = r.GetAttribute("algorithm");
      if (s != null) {
        _algorithm = (CodeAlgorithm)LC.ParseInt32(s);
      }
      else {
        _algorithm = CodeAlgorithm.NotSet;
      }
      s = r.GetAttribute("shouldShowForm");
      if (s != null) {
        _showFormOption = (ShowFormOption)LC.ParseInt32(s);
      }
      else {
        _showFormOption = ShowFormOption.Always;
      }
      s = r.GetAttribute("continueDelay");
      if (s != null) {
        _continueDelay = LC.ParseInt32(s);
      }
      else {
        _continueDelay = 0;
      }
      _logoResource = LC.URLDecode(r.GetAttribute("logoResource"));
      if (!base.ReadXml(r)) {
        return false;
      }
      // Child elements are read until an end element is reached. Profile elements are read by
      // ActivationProfile.Read and then added; Server elements need an address attribute; Limit
      // elements go to OnReadChildLimit; any other element is skipped.
      if (!r.IsEmptyElement) {
        r.Read();
        while (!r.EOF) {
          if (r.IsStartElement()) {
            ActivationProfile actProfile;
            switch (r.Name) {
              case "Profile":
                actProfile = new ActivationProfile();
                // No extra r.Read follows, so the reader is left for the next loop pass at the
                // position where ActivationProfile.Read stopped.
                if (!actProfile.Read(r)) {
                  return false;
                }
                // Profiles added here keep the reference ids read from XML, because the Changed
                // handler assigns an id only when it is 0.
                _profiles.Add(actProfile);
                continue;
              case "Server":
                s = r.GetAttribute("address");
                if (s == null) {
                  return false;
                }
                _urlList.Add(LC.URLDecode(s));
                r.Read();
                continue;
              case "Limit":
                if (OnReadChildLimit(r)) {
                  continue;
                }
                else {
                  return false;
                }
              default:
                r.Skip();
                continue;
            }
          }
          else {
            r.Read();
            break;
          }
        }
      }
      else {
        r.Read();
      }
      // Restores the at-least-one-profile rule, which TryActivate depends on when it uses
      // Profiles[0].
      if (_profiles.Count == 0) {
        _profiles.Add(new ActivationProfile());
      }
      return true;
    }

    protected internal override void ResetLimitState() {
      // Resetting passes on to the base state, the profiles and the server list.
      base.ResetLimitState();
      _profiles.ResetLimitState();
      _urlList.ResetLimitState();
    }

    public static string GetAboutText(ActivationLimit limit, ProtectedLicenseContext context) {
      string msg1 = null;
      if (limit != null) {
        // Contact wording depends on three things: whether manual codes are allowed and the button
        // shown, whether servers exist, and which of telephone and email are configured. If
        // neither contact is configured in the manual branches, msg1 stays null.
        if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0) {
          if (context.Settings.Telephone != null && context.Settings.Email != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationTelephoneEmailOnline");
          }
          else if (context.Settings.Email != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationEmailOnline");
          }
          else if (context.Settings.Telephone != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationTelephoneOnline");
          }
        }
        else if (limit.CanActivateByCode && !limit.HideManualButton) {
          if (context.Settings.Telephone != null && context.Settings.Email != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationTelephoneEmail");
          }
          else if (context.Settings.Email != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationEmail");
          }
          else if (context.Settings.Telephone != null) {
            msg1 = Messages.GetMessage("UI_AboutActivationTelephone");
          }
        }
        else if (limit.Servers.Count > 0) {
          msg1 = Messages.GetMessage("UI_AboutActivationOnline");
        }
      }
      StringBuilder sb = new StringBuilder();
      string extAct = null;

      // A null limit or one without extendable children says activation is needed immediately.
      // Otherwise the child descriptions are joined into a single list.
      if (limit == null || !limit.HasExtendableChildLimits(context)) {
        sb.Append(Messages.GetMessage("UI_AboutActivationImmediately", context.Settings.ProductName));
      }
      else {
        extAct = Messages.GetMessage("UI_AboutActivationToActivate", context.Settings.ProductName);
        // The joining word is M_Or when the license has no OrLimit and M_And when it has one. For
        // example, two extendable children D1 and D2 and no OrLimit give "D1 <M_Or> D2".
        string _and = limit.License.Limits.Find(typeof(OrLimit), true) == null ? Messages.GetMessage("M_Or") : Messages.GetMessage("M_And");
        foreach (object child in limit.Limits.FindAll()) {
          IExtendableLimit extendable = child as IExtendableLimit;
          if (extendable == null) {
            continue;
          }
          if (sb.Length > 0) {
            sb.Append(' ');
            sb.Append(_and);
            sb.Append(' ');
          }
          sb.Append(extendable.GetDescription(context));
        }
      }
      return Messages.GetMessage("UI_AboutActivationRequiredSummary", sb, extAct, msg1);
    }

    public ActivationProfileCollection SelectMatchingProfiles() {
      ActivationProfileCollection ret = new ActivationProfileCollection();
      ActivationProfile profile = null;
      int distance = Int32.MaxValue;

      //enumerate our profiles, saving ones that match our machine type,
      //then find the closest profile to this machine and make that one the first
      foreach (ActivationProfile p in Profiles) {
        // Only profiles for any machine type or for the current machine type are kept. The first
        // kept profile starts as the closest, with MaxValue as its distance when it is empty.
        if (p.MachineType == MachineType.AnyMachineType || p.MachineType == MachineIdentity.CurrentMachineType) {
          ret.Add(p);
          if (profile == null) {
            profile = p;
            if (!profile.IsEmpty) {
              distance = MachineIdentity.CompareHardware(p.Hash, p.GetHashCodes(), false);
            }
          }
          else if (!p.IsEmpty) {
            // Empty profiles are never compared. A later profile replaces the closest only with a
            // strictly smaller distance, so ties keep the earlier profile. For example, distances
            // MaxValue, 3 and 1 select the third profile.
            int d = MachineIdentity.CompareHardware(p.Hash, p.GetHashCodes(), false);
            if (d < distance) {
              distance = d;
              profile = p;
            }
          }
        }
      }
      if (profile != null) {
        // The closest profile is moved to the front, which is the entry ActivateAtServerCore takes
        // when it picks the first candidate.
        ret.Remove(profile);
        ret.Insert(0, profile);
      }
      return ret;
    }
  }
}
