/*
 * Holds the settings of a licensing limit that requires this machine to be activated, and
 * validates it by matching the current machine against stored activation profiles. Validate first
 * tries AttachProfiles. If no profile matches, CheckActivationOnServer either computes activation
 * codes from a license hash or, during trial validation, goes through ActivateAtServer, which
 * imports the profile a server returns and attaches again. DeactivateLocal and DeactivateAtServer
 * undo activation, and the Create...Request methods wrap these flows with their arguments in an
 * object array. Settings, profiles and server addresses round-trip through WriteToXml and
 * ReadFromXml, and MakeReadOnly freezes both collections.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
  /// <summary>
  /// A SuperFormLimit that also implements IServerLimit. Its profiles and server list raise change
  /// notices that the constructor wires to TriggerChange.
  /// </summary>
  [Serializable]
  class ActivationLimit : SuperFormLimit, IServerLimit
  {
    /// <summary>
    /// Set only by AttachProfiles on a match and cleared only by RemoveActivationHashCode. Validate
    /// reads it to decide whether children still need validating after a server activation.
    /// </summary>
    private bool _validMachine;
    private int _serverRetries;
    /// <summary>
    /// Zero means unset: the getter reports it as ActivationCode, and WriteToXml omits it.
    /// </summary>
    private CodeAlgorithm _codeAlgorithm;
    private string _codeMask;
    private bool _autoActivate;
    private string _logoResource;
    private int _continueDelay;
    private bool _hideExtendButton;
    private bool _hideManualButton;
    private bool _canDeactivate;
    private bool _canDeactivateWithoutServer;
    /// <summary>
    /// These three defaults are the values WriteToXml leaves out and ReadFromXml restores when the
    /// attribute is absent, so changing one changes how existing XML reads back.
    /// </summary>
    private bool _canActivateByCode = true;
    private bool _dontValidateChildrenWhenActivated = true;
    private ShowFormOption _shouldShowForm = ShowFormOption.IfNotValid;
    /// <summary>
    /// Null until AttachProfiles finds a profile that is valid for this machine.
    /// </summary>
    private ActivationProfile _activeProfile;
    private ActivationProfileCollection _profiles = new ActivationProfileCollection();
    private UriCollection _servers = new UriCollection();

    public ActivationLimit()
    {
      // Every added profile gets a back reference to this limit. One whose _referenceId is still 0
      // gets one past the highest id in the collection. Example: existing ids 1 and 3 give maxId 2
      // after the first and 4 after the second, so the new profile gets 4 whatever the order.
      _profiles.Changed += new CollectionChangeEventHandler(delegate(object sender, CollectionChangeEventArgs e)
      {
        if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
        {
          ActivationProfile profile = e.Element as ActivationProfile;
          if (profile._referenceId == 0)
          {
            int maxId = 0;
            foreach (ActivationProfile prof in _profiles)
            {
              if (prof._referenceId >= maxId)
                maxId = prof._referenceId + 1;
            }
            profile._referenceId = maxId;
          }
          profile._limit = this;
        }
        // Runs for every collection action, not only Add, and marks the owning license dirty when
        // the limit belongs to one.
        TriggerChange(sender, "Profiles", e);
        if (License != null)
          License.SetDirty(e);
      });
      // Starts with one default profile. ReadFromXml re-adds one if the XML holds none, so
      // Profiles[0], which CheckActivationOnServer uses, exists after construction or a successful
      // read.
      _profiles.Add(new ActivationProfile());
      _servers.Changed += new CollectionChangeEventHandler(delegate(object sender, CollectionChangeEventArgs e)
      {
        TriggerChange(sender, "Servers", e);
      });
    }

    public override string Description
    {
      get
      {
        return Str.Get("M_ActivationLimitDescription");
      }
    }

    public override string Name
    {
      get
      {
        return "Activation";
      }
    }

    /// <summary>
    /// Like every setter here, it goes through DemandWriteable first and raises a property change
    /// only when the value actually differs.
    /// </summary>
    public ShowFormOption ShouldShowForm
    {
      get
      {
        return _shouldShowForm;
      }
      set
      {
        DemandWriteable();
        if (_shouldShowForm != value)
        {
          _shouldShowForm = value;
          OnPropertyChanged("ShouldShowForm");
        }
      }
    }

    /// <summary>
    /// Gets the <see cref="ActivationProfileCollection"/> object that contains the activation profiles in this limit.
    /// </summary>
    public ActivationProfileCollection Profiles
    {
      get
      {
        return _profiles;
      }
    }

    public UriCollection Servers
    {
      get
      {
        return _servers;
      }
    }

    public int ServerRetries
    {
      get
      {
        return _serverRetries;
      }
      set
      {
        DemandWriteable();
        if (_serverRetries != value)
        {
          _serverRetries = value;
          OnPropertyChanged("ServerRetries");
        }
      }
    }

    /// <summary>
    /// Reading an unset (0) algorithm yields ActivationCode, while the field keeps 0 so
    /// serialization can leave the attribute out.
    /// </summary>
    public CodeAlgorithm CodeAlgorithm
    {
      get
      {
        return (_codeAlgorithm == 0) ? CodeAlgorithm.ActivationCode : _codeAlgorithm;
      }
      set
      {
        DemandWriteable();
        if (_codeAlgorithm != value)
        {
          _codeAlgorithm = value;
          OnPropertyChanged("CodeAlgorithm");
        }
      }
    }

    public string CodeMask
    {
      get
      {
        return _codeMask;
      }
      set
      {
        DemandWriteable();
        if (_codeMask != value)
        {
          _codeMask = value;
          OnPropertyChanged("CodeMask");
        }
      }
    }

    public bool AutoActivate
    {
      get
      {
        return _autoActivate;
      }
      set
      {
        DemandWriteable();
        if (_autoActivate != value)
        {
          _autoActivate = value;
          OnPropertyChanged("AutoActivate");
        }
      }
    }

    /// <summary>
    /// True when any profile has expiration options or dynamic hardware values. Validate then
    /// reports E_MachineMismatch instead of E_MachineNotActivated, and CheckActivationOnServer
    /// recalculates hash codes only for such profiles.
    /// </summary>
    public bool HasAlternateLimits
    {
      get
      {
        foreach (ActivationProfile profile in _profiles)
        {
          if (profile.ExpirationOptions != null || profile.DynamicHardwareValues != null)
            return true;
        }
        return false;
      }
    }

    public string LogoResource
    {
      get
      {
        return _logoResource;
      }
      set
      {
        DemandWriteable();
        if (_logoResource != value)
        {
          // The resource is checked before it is stored, so a value that fails the assertion
          // leaves the old one in place.
          ResourceUtility.AssertResource(value, true);
          _logoResource = value;
          OnPropertyChanged("LogoResource");
        }
      }
    }

    public int ContinueDelay
    {
      get
      {
        return _continueDelay;
      }
      set
      {
        DemandWriteable();
        // The range check runs before the equality test, so even an unchanged value is checked.
        MathUtility.AssertValueInRange(value, 0, "ContinueDelay");
        if (_continueDelay != value)
        {
          _continueDelay = value;
          OnPropertyChanged("ContinueDelay");
        }
      }
    }

    public bool HideExtendButton
    {
      get
      {
        return _hideExtendButton;
      }
      set
      {
        DemandWriteable();
        if (_hideExtendButton != value)
        {
          _hideExtendButton = value;
          OnPropertyChanged("HideExtendButton");
        }
      }
    }

    public bool HideManualButton
    {
      get
      {
        return _hideManualButton;
      }
      set
      {
        DemandWriteable();
        if (_hideManualButton != value)
        {
          _hideManualButton = value;
          OnPropertyChanged("HideManualButton");
        }
      }
    }

    public bool CanActivateByCode
    {
      get
      {
        return _canActivateByCode;
      }
      set
      {
        DemandWriteable();
        if (_canActivateByCode != value)
        {
          _canActivateByCode = value;
          OnPropertyChanged("CanActivateByCode");
        }
      }
    }

    public bool CanDeactivate
    {
      get
      {
        return _canDeactivate;
      }
      set
      {
        DemandWriteable();
        if (_canDeactivate != value)
        {
          _canDeactivate = value;
          OnPropertyChanged("CanDeactivate");
        }
      }
    }

    public bool CanDeactivateWithoutServer
    {
      get
      {
        return _canDeactivateWithoutServer;
      }
      set
      {
        DemandWriteable();
        if (_canDeactivateWithoutServer != value)
        {
          _canDeactivateWithoutServer = value;
          OnPropertyChanged("CanDeactivateWithoutServer");
        }
      }
    }

    public bool DontValidateChildrenWhenActivated
    {
      get
      {
        return _dontValidateChildrenWhenActivated;
      }
      set
      {
        DemandWriteable();
        if (_dontValidateChildrenWhenActivated != value)
        {
          _dontValidateChildrenWhenActivated = value;
          OnPropertyChanged("DontValidateChildrenWhenActivated");
        }
      }
    }

    public ActivationProfile ActiveProfile
    {
      get
      {
        return _activeProfile;
      }
    }

    /// <summary>
    /// Returns DateTime.MinValue when no profile has a later activation date, including a profile
    /// set with no activation at all.
    /// </summary>
    public DateTime LatestActivationDate
    {
      get
      {
        DateTime max = DateTime.MinValue;
        foreach (ActivationProfile profile in _profiles)
        {
          if (profile.ActivationDate > max)
            max = profile.ActivationDate;
        }
        return max;
      }
    }

    public override ValidationResult Validate(ILocalizable context)
    {
      // A stored profile already matches this machine, so activation is done. Children are
      // validated only when DontValidateChildrenWhenActivated is false.
      if (AttachProfiles(context))
        return (DontValidateChildrenWhenActivated ? ValidationResult.Valid : base.Validate(context));

      // No match yet, so try to activate from codes or servers. Retry passes straight up so the
      // caller can repeat the call.
      ValidationResult result = CheckActivationOnServer(context);
      if (result == ValidationResult.Retry)
        return result;

      if (result == ValidationResult.Valid)
      {
        // CheckActivationOnServer can return Valid through ShouldShow without attaching any
        // profile. In that case _validMachine stays false and children are still validated below.
        if (DontValidateChildrenWhenActivated && _validMachine)
          return ValidationResult.Valid;
        // Support for the new activation code
        // where form might not be loaded, but validation should be valid
        if (Utility.MachineValidationInProcess && (bool)context.ValidationValues["skipForm"])
          return ValidationResult.Valid;

        return base.Validate(context);
      }
      // The failure message is chosen by whether any profile carries expiration or dynamic
      // hardware settings.
      if (HasAlternateLimits)
        return context.AddMessage("E_MachineMismatch", this);
      return context.AddMessage("E_MachineNotActivated", this);
    }

    public override ValidationResult Granted(ILocalizable context)
    {
      return base.Granted(context);
    }

    public override FormState Peek(ILocalizable context)
    {
      return base.Peek(context);
    }

    /// <summary>
    /// The first matching profile in collection order wins. With no match, _validMachine and
    /// _activeProfile keep whatever an earlier match set.
    /// </summary>
    protected Boolean AttachProfiles(ILocalizable c)
    {
      foreach (ActivationProfile profile in _profiles)
      {
        if (profile.IsValidMachine(c))
        {
          _validMachine = true;
          _activeProfile = profile;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Does its work only when there is no form, no machine validation is in progress and the
    /// entire license is being validated. Otherwise, and whenever no branch succeeds, it returns
    /// Invalid.
    /// </summary>
    public ValidationResult CheckActivationOnServer(ILocalizable c)
    {
      try
      {
        // Hash codes are refreshed for profiles with alternate limits before any code or server
        // check compares against them.
        foreach (ActivationProfile profile in _profiles)
        {
          if (profile.ExpirationOptions != null || profile.DynamicHardwareValues != null)
            profile.CalculateActivationHashCodes(c, true);
        }
        // The Activating marker is visible to everything called from here. The finally block
        // clears it on every exit, including a thrown exception.
        c.ValidationValues["Activating"] = "true";
        if (!c.HasForm && !c.MachineValidationInProcess && c.IsValidatingEntireLicense)
        {
          // skipForm is what Validate tests to accept a Valid result without a form, and the
          // Guid-keyed entry records this limit for later lookups.
          c.ValidationValues["skipForm"] = true;
          c.ValidationValues[Guid + ".AttachedToWeb"] = this;
          if (!string.IsNullOrEmpty(c.Context.LicenseHashCode))
          {
            // With a license hash code, codes are computed starting from the first profile.
            // ComputeActivationCodes can return true without attaching, so attachment is checked
            // again here.
            if (ComputeActivationCodes(c, c.Context.LicenseHashCode, Profiles[0]))
            {
              if (AttachProfiles(c))
              {
                c.ValidationValues["SuccessActivation"] = true;
                HasBeenShown = true;
                return ValidationResult.Valid;
              }
              else
              {
                // Computed codes matched but no profile is valid for the machine: accept only when
                // an unlocked extendable limit may still be used.
                if (ShouldShow(c))
                  return ValidationResult.Valid;
              }
            }
          }
          else if (c.Context.IsTrialValidation)
          {
            // Trial validation contacts the servers with the first profile and throws on failure.
            return CheckActivationOnServer(c, true, Profiles[0]);
          }
          else
          {
            // With no hash code and no trial, validation passes only when ShouldShow allows
            // continuing through extendable limits.
            if (ShouldShow(c))
              return ValidationResult.Valid;
          }
        }
      }
      finally
      {
        c.ValidationValues["Activating"] = null;
      }
      return ValidationResult.Invalid;
    }

    protected virtual ValidationResult OnValidateMachineKey(ILocalizable c)
    {
      // Reads the activation request from the HTTP query string value __activate. It must start
      // with this limit's Guid, and commas split it into Guid, hash and profile reference id.
      System.Web.HttpContext httpContext = c.GetHttpContext();
      string code = httpContext.Request.QueryString["__activate"];
      if (code != null && code.StartsWith(Guid))
      {
        string[] components = code.Split(new char[] { ',' });

        // Example: the Guid alone triggers a server activation with no profile chosen, Guid plus
        // one field is rejected, and Guid,hash,2 uses the profile whose ReferenceID is 2.
        if (components.Length == 1)
          return CheckActivationOnServer(c, true, null);
        else if (components.Length < 3)
          return ValidationResult.Invalid;

        string hash = components[1];
        string refIDString = components[2];
        ActivationProfile activateWith = null;
        try
        {
          // A reference id that does not parse is turned into a validation message instead of
          // escaping as an exception.
          int refID = int.Parse(refIDString);
          foreach (ActivationProfile p in _profiles)
          {
            if (p.ReferenceID == refID)
            {
              activateWith = p;
              break;
            }
          }
        }
        catch (Exception ex)
        {
          return c.AddMessage(ValidationRecord.GetDescription(ex), this);
        }
        // No profile has the requested reference id, so the request fails without computing codes.
        if (activateWith == null)
          return ValidationResult.Invalid;
        if (ComputeActivationCodes(c, hash, activateWith))
          return ValidationResult.Valid;
        return c.AddMessage("E_ActivationCodeInvalid", this);
      }
      return ValidationResult.Invalid;
    }

    /// <summary>
    /// Activates with the server
    /// </summary>
    public ValidationResult CheckActivationOnServer(ILocalizable c, bool throwOnError, ActivationProfile profile)
    {
      // Wraps the profile in an object array so that one ActivateAtServer serves both direct calls
      // and ServerCommandRequest. A null profile lets ActivateAtServer choose one.
      return ActivateAtServer(c, throwOnError, new object[] { profile });
    }

    private ValidationResult ActivateAtServer(ILocalizable c, bool throwOnError, object[] values)
    {
      // One record gathers a sub-message for each failed server. It is thrown only when
      // throwOnError is set; otherwise Invalid is returned and the record is dropped.
      ValidationRecord message = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);

      try
      {
        if (_servers.Count == 0)
        {
          message.Messages.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
        }
        else
        {
          // The profile is taken from the argument, then from the ActiveProfile entry in
          // ValidationValues, then from GetActivatable's preferred first entry.
          ActivationProfile activateWith = values[0] as ActivationProfile;
          if (activateWith == null)
            activateWith = c.ValidationValues["ActiveProfile"] as ActivationProfile;
          if (activateWith == null)
          {
            ActivationProfileCollection set = GetActivatable();
            if (set.Count > 0 && c.ValidationValues["ActiveProfile"] == null)
            {
              // With several candidates and user interaction allowed, the call returns Canceled so
              // the caller can let the user pick. With no candidates, the request goes out without
              // a profile id.
              if (set.Count == 1 || !c.AllowUserInteraction)
                activateWith = set[0];
              else
                return ValidationResult.Canceled;
            }
          }

          LicenseValuesDictionary extra = new LicenseValuesDictionary();
          extra["ActiveProfile"] = (activateWith == null ? null : activateWith.ReferenceID.ToString());
          // Servers are tried in list order. The first successful response ends the call, and each
          // failure adds a message before the next server is tried.
          foreach (String url in _servers)
          {
            ServerResult result = c.SendRequestToServerInternal("ACTIVATE", url, this, null, extra, false);
            if (result.Success)
            {
              if (result.RetryNeeded)
              {
                return ValidationResult.Retry;
              }
              // In the received license's matching limit, the profile with the latest
              // ActivationDate is chosen. Its reference id selects the local profile to update.
              ActivationLimit limit = result.ReceivedLicense.Limits.FindMatchingLimit(this.Guid) as ActivationLimit;
              if (limit != null)
              {
                ActivationProfile latest = null;
                foreach (ActivationProfile profile in limit.Profiles)
                {
                  if ((latest == null) || (latest.ActivationDate < profile.ActivationDate))
                    latest = profile;
                }
                ActivationProfile mine = null;
                foreach (ActivationProfile profile in _profiles)
                {
                  if (profile._referenceId == latest._referenceId)
                    mine = profile;
                }
                if (mine != null)
                {
                  // The import and the certificate hash update happen under the shared license
                  // lock, so other code taking that lock never sees one without the other.
                  lock (SharedLocks.LicenseLock)
                  {
                    mine.Import(latest);
                    License.CertificateHashCode = result.ReceivedLicense.CertificateHashCode;
                  }
                  c.ValidationValues["Activating"] = "true";
                  // The imported profile still does not fit this machine, so activation is
                  // reported as a mismatch.
                  if (!AttachProfiles(c))
                  {
                    message.Messages.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
                    if (throwOnError)
                      c.ThrowValidationResults(message);
                    return ValidationResult.Invalid;
                  }
                  return ValidationResult.Valid;
                }
              }
              // With no matching limit or local profile, the context computes activation codes
              // from the received license's hash codes instead.
              return c.ComputeActivationCodes(result.ReceivedLicense.LicenseHashCode, result.ReceivedLicense.ActivationHashCode);
            }
            else
            {
              SecureLicenseException sle = result.Exception as SecureLicenseException;
              // A server's own license exception code is reported only when it is a
              // SecureLicenseException and server exceptions are not being ignored. Anything else
              // becomes a generic error that names the URL.
              if ((sle == null) || c.Context.IgnoreServerExceptions)
              {
                message.Messages.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, (object)url);
              }
              else
              {
                message.Messages.Add(sle.ExceptionCode, this, null, ErrorSeverity.High, (object)url);
              }
            }
          }
        }
      }
      catch (System.Threading.ThreadAbortException ex)
      {
        // A thread abort is recorded as a low-severity message in the same record.
        message.Messages.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
      }
      if (throwOnError)
        c.ThrowValidationResults(message);
      return ValidationResult.Invalid;
    }

    /// <summary>
    /// Creates a request that issues an ACTIVATE command to a server
    /// </summary>
    public ServerCommandRequest CreateActivateRequest(ILocalizable c, bool throwOnError, ActivationProfile profile, EventHandler callback)
    {
      // Packages ActivateAtServer and its arguments for ServerCommandRequest, which receives the
      // callback.
      return new ServerCommandRequest(new ServerCommandHandler(ActivateAtServer), c, throwOnError, new object[] { profile }, callback);
    }

    /// <summary>
    /// Ensures that one of the activation profiles is valid for the current machine
    /// </summary>
    public bool ComputeActivationCodes(ILocalizable c, string code, ActivationProfile activateWith)
    {
      // Tries the given profile first, then every other profile. Success on the given profile
      // returns true without attaching. Success on another returns whether AttachProfiles then
      // finds a machine match. The given profile must not be null.
      if (activateWith.ComputeActivationCodes(c, code))
        return true;
      foreach (ActivationProfile profile in _profiles)
      {
        if (profile == activateWith)
          continue;
        if (profile.ComputeActivationCodes(c, code))
        {
          return AttachProfiles(c);
        }
      }
      return false;
    }

    public bool ShouldShow(ILocalizable c)
    {
      // True only when the limit is unlocked, it unlocks at least one IExtendableLimit, and the
      // base form state is neither AlreadyExtended nor AlreadyEvaluated.
      if (!IsUnlocked)
        return false;

      Limit[] limits = this.Unlocks.FindAll(typeof(IExtendableLimit), true);
      if (limits == null || limits.Length == 0)
        return false;

      FormState s = base.Peek(c);
      if (s == FormState.AlreadyExtended || s == FormState.AlreadyEvaluated)
        return false;

      return true;
    }

    /// <summary>
    /// Deactivates at the server, and removes locally cached hardware
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public ValidationResult DeactivateLocal(ILocalizable c, bool throwOnError, DeactivationPhase phase)
    {
      return DeactivateLocal(c, throwOnError, new object[] { phase });
    }

    private ValidationResult DeactivateLocal(ILocalizable c, bool throwOnError, object[] values)
    {
      // With deactivation disabled, throwOnError sets a last result on the context instead of
      // throwing.
      if (!_canDeactivate)
      {
        if (throwOnError)
          c.SetLastResult("E_CannotDeactivate", this, null, ErrorSeverity.High);
        return ValidationResult.Invalid;
      }

      try
      {
        DeactivationPhase phase = (DeactivationPhase)values[0];
        // The Commit phase removes local hash codes before contacting servers, so a failed server
        // call below does not restore them.
        if (phase == DeactivationPhase.Commit)
          RemoveActivationHashCode();
        // With no servers the server step is skipped. A server failure stops with Invalid only for
        // the phase whose numeric value is 0 and only when deactivation without a server is not
        // allowed.
        if (_servers.Count > 0 && DeactivateAtServer(c, throwOnError, phase) != ValidationResult.Valid)
        {
          if (phase == 0 && !_canDeactivateWithoutServer)
            return ValidationResult.Invalid;
        }
        // Commit marks the license dirty so the removed hash codes get persisted.
        if (phase == DeactivationPhase.Commit)
          License.MarkDirty();
      }
      catch (Exception ex)
      {
        throw ex;
      }

      return ValidationResult.Valid;
    }

    /// <summary>
    /// Creates a request that deactivates at the server, and removes locally cached hardware
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public ServerCommandRequest CreateDeactivateLocalRequest(ILocalizable c, bool throwOnError, DeactivationPhase phase, EventHandler callback)
    {
      // Packages the private DeactivateLocal overload with the phase for ServerCommandRequest.
      return new ServerCommandRequest(new ServerCommandHandler(DeactivateLocal), c, throwOnError, new object[] { phase }, callback);
    }

    /// <summary>
    /// Issues a DEACTIVATE command to a server
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public ValidationResult DeactivateAtServer(ILocalizable c, bool throwOnError, DeactivationPhase phase)
    {
      return DeactivateAtServer(c, throwOnError, new object[] { phase });
    }

    private ValidationResult DeactivateAtServer(ILocalizable c, bool throwOnError, object[] values)
    {
      // Mirrors ActivateAtServer: failures pile into one record, and the first successful server
      // returns Valid.
      ValidationRecord message = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);

      try
      {
        if (!_canDeactivate)
        {
          message.Messages.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
        }
        else if (_servers.Count == 0)
        {
          message.Messages.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
        }
        else
        {
          LicenseValuesDictionary extra = new LicenseValuesDictionary();
          // The confirmation code is stored on DeactivationState before any request is sent, so it
          // is kept even when every server fails.
          DeactivationState.LastConfirmationCode = c.GetConfirmationCodeParameter(this);
          extra["ConfirmationCode"] = DeactivationState.LastConfirmationCode;
          // The phase is sent by its enum member name, so renaming a member changes the request.
          extra["DeactivationPhase"] = ((DeactivationPhase)values[0]).ToString();
          foreach (string url in _servers)
          {
            ServerResult result = c.SendRequestToServerInternal("DEACTIVATE", url, this, null, extra, false);
            if (result.Success)
            {
              return ValidationResult.Valid;
            }
            else
            {
              SecureLicenseException sle = result.Exception as SecureLicenseException;
              if ((sle == null) || c.Context.IgnoreServerExceptions)
              {
                message.Messages.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, (object)url);
              }
              else
              {
                message.Messages.Add(sle.ExceptionCode, this, result.Exception, ErrorSeverity.High, (object)url);
              }
            }
          }
        }
      }
      catch (System.Threading.ThreadAbortException ex)
      {
        message.Messages.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
      }

      // On failure with throwOnError, results are reported through DeactivationState instead of
      // being thrown by the context.
      if (throwOnError)
        DeactivationState.ReportResults(message.Message, c, true);
      return ValidationResult.Invalid;
    }

    /// <summary>
    /// Creates a request that issues a DEACTIVATE command to a server
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public ServerCommandRequest CreateDeactivateAtServerRequest(ILocalizable c, bool throwOnError, DeactivationPhase phase, EventHandler callback)
    {
      // Packages the private DeactivateAtServer overload with the phase for ServerCommandRequest.
      return new ServerCommandRequest(new ServerCommandHandler(DeactivateAtServer), c, throwOnError, new object[] { phase }, callback);
    }

    internal string[] GetOptimisticLockAnchors()
    {
      // Returns null when IsExtendedLicense is true. Otherwise each profile adds SC.<static key>
      // and UC.<dynamic key>, skipping null keys. Example: one profile with both keys gives two
      // anchors, SC first.
      if (MathUtility.IsExtendedLicense())
        return null;
      ArrayList anchors = new ArrayList();
      foreach (ActivationProfile p in Profiles)
      {
        if (p.StaticHashKey != null)
          anchors.Add("SC." + p.StaticHashKey);
        if (p.DynamicHashKey != null)
          anchors.Add("UC." + p.DynamicHashKey);
      }
      return anchors.ToArray(typeof(string)) as string[];
    }

    public void RemoveActivationHashCode()
    {
      // Clearing the flag lets Validate stop treating the machine as activated, and each profile
      // drops its own hash code.
      _validMachine = false;
      string[] anchors = null;
      StringCollection removeAnchors = new StringCollection();

      foreach (ActivationProfile p in Profiles)
      {
        if (p.DynamicHashKey != null)
          removeAnchors.Add("UC." + p.DynamicHashKey);
        if (p.StaticHashKey != null)
          removeAnchors.Add("SC." + p.StaticHashKey);
        p.RemoveActivationHashCode();
      }

      if (removeAnchors.Count > 0)
      {
        anchors = new String[removeAnchors.Count];
        removeAnchors.CopyTo(anchors, 0);
      }
    }

    internal void RemoveConfirmationCode(ILocalizable c, ActivationProfile p)
    {
      MathUtility.IsExtendedLicense();
    }

    protected override bool WriteToXml(XmlWriter writer, Sign signing)
    {
      // All profiles must list the same hardware keys in the same order, and the first difference
      // throws. Example: keys [A, B] and [B, A] fail at index 0.
      if (_profiles.Count > 1)
      {
        var p = _profiles[0];
        for (int i = 1; i < _profiles.Count; i++)
        {
          var next = _profiles[i];
          // Make sure all of the hardware lists are the same length
          if (next.HardwareKeys.Count != p.HardwareKeys.Count)
            throw new SecureLicenseException("E_HardwareListInconsistent");
          // Make sure the actual hardware fields are the same
          for (int j = 0; j < p.HardwareKeys.Count; j++)
          {
            if (p.HardwareKeys[j].Key != next.HardwareKeys[j].Key)
              throw new SecureLicenseException("E_HardwareListInconsistent");
          }
        }
      }

      // Attributes are written only where they differ from the defaults ReadFromXml assumes. They
      // must come before base.WriteToXml and the child elements, because XmlWriter accepts
      // attributes only before element content.
      if (_canActivateByCode == false)
        writer.WriteAttributeString("canActivateByCode", "false");
      if (_canDeactivate == true)
        writer.WriteAttributeString("canDeactivate", "true");
      if (_canDeactivateWithoutServer == true)
        writer.WriteAttributeString("canDeactivateWithoutServer", "true");
      if (_shouldShowForm != ShowFormOption.IfNotValid)
        writer.WriteAttributeString("shouldShowForm", ((int)_shouldShowForm).ToString());
      if (_hideExtendButton == true)
        writer.WriteAttributeString("hideExtendButton", "true");
      if (_hideManualButton == true)
        writer.WriteAttributeString("hideManualButton", "true");
      if (_dontValidateChildrenWhenActivated == false)
        writer.WriteAttributeString("dontValidateChildren", "false");

      if (_autoActivate)
        writer.WriteAttributeString("autoActivate", "true");
      if (_serverRetries > 0)
        writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
      // Both 0 and ActivationCode are left out; an absent attribute reads back as
      // CodeAlgorithm.NotSet.
      if (_codeAlgorithm != CodeAlgorithm.ActivationCode && _codeAlgorithm != 0)
        writer.WriteAttributeString("algorithm", ((int)_codeAlgorithm).ToString());
      if (_codeMask != null)
        writer.WriteAttributeString("codeMask", _codeMask);
      if (_continueDelay != 0)
        writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
      if (_logoResource != null)
        writer.WriteAttributeString("logoResource", _logoResource.ToString());

      // A false result from the base writer stops the method before any profile or server element
      // is written.
      if (!base.WriteToXml(writer, signing))
        return false;
      foreach (ActivationProfile profile in _profiles)
        profile.WriteToXml(writer, signing);
      foreach (string uri in _servers)
      {
        writer.WriteStartElement("Server");
        // Addresses are XML-encoded here and decoded by ReadFromXml.
        writer.WriteAttributeString("address", Utility.XMLEncode(uri.ToString()));
        writer.WriteEndElement();
      }

      return true;
    }

    protected override bool ReadFromXml(XmlReader reader)
    {
      // Each setting is assigned straight to its field, from the attribute or its default. This
      // bypasses DemandWriteable and change notices and leaves no value from before the read.
      _canActivateByCode = (reader.GetAttribute("canActivateByCode") != "false");
      _canDeactivate = ((string)reader.GetAttribute("canDeactivate") == "true");
      _canDeactivateWithoutServer = ((string)reader.GetAttribute("canDeactivateWithoutServer") == "true");
      _hideExtendButton = ((string)reader.GetAttribute("hideExtendButton") == "true");
      _hideManualButton = ((string)reader.GetAttribute("hideManualButton") == "true");
      _dontValidateChildrenWhenActivated = (reader.GetAttribute("dontValidateChildren") != "false");

      _codeMask = reader.GetAttribute("codeMask");
      // Profiles and servers are emptied so the child elements below fully replace them.
      _profiles.Clear();

      _autoActivate = ((string)reader.GetAttribute("autoActivate") == "true");
      _servers.Clear();
      string val = reader.GetAttribute("serverRetries");
      if (val != null)
        _serverRetries = (int)Utility.ParseInt(val);
      else
        _serverRetries = 0;
      val = reader.GetAttribute("algorithm");
      if (val != null)
        _codeAlgorithm = (CodeAlgorithm)Utility.ParseInt(val);
      else
        _codeAlgorithm = CodeAlgorithm.NotSet;
      val = reader.GetAttribute("shouldShowForm");
      if (val != null)
        _shouldShowForm = (ShowFormOption)Utility.ParseInt(val);
      else
        _shouldShowForm = ShowFormOption.IfNotValid;
      val = reader.GetAttribute("continueDelay");
      if (val != null)
        _continueDelay = (int)Utility.ParseInt(val);
      else
        _continueDelay = 0;
      _logoResource = Utility.XMLDecode(reader.GetAttribute("logoResource"));

      if (!base.ReadFromXml(reader))
        return false;
      if (!reader.IsEmptyElement)
      {
        // Moves from this element's start tag to its first child.
        reader.Read();
        while (!reader.EOF)
        {
          if (reader.IsStartElement())
          {
            switch (reader.Name)
            {
              case "Profile":
                ActivationProfile profile = new ActivationProfile();
                if (!profile.ReadFromXml(reader))
                  return false;
                _profiles.Add(profile);
                break;

              case "Server":
                val = reader.GetAttribute("address");
                if (val == null)
                  return false;
                _servers.Add(Utility.XMLDecode(val));
                // A Server element carries only its attribute, so one Read moves past it.
                reader.Read();
                break;

              case "Limit":
                // Nested Limit elements go to OnReadLimitXml, and a false result aborts the read
                // with whatever was loaded so far.
                if (!OnReadLimitXml(reader))
                  return false;
                break;

              default:
                reader.Skip();
                break;
            }
          }
          else
          {
            // The first non-start node ends this element: consume it and stop, leaving the reader
            // after this limit.
            reader.Read();
            break;
          }
        }
      }
      else
        reader.Read();

      // Ensures at least one profile, matching the state the constructor sets up.
      if (_profiles.Count == 0)
        _profiles.Add(new ActivationProfile());

      return true;
    }

    protected internal override void MakeReadOnly()
    {
      base.MakeReadOnly();
      // Freezes the collections returned by Profiles and Servers along with the scalar settings.
      _profiles.MakeReadOnly();
      _servers.MakeReadOnly();
    }

    /// <summary>
    /// Returns the activation summary used in the about text
    /// </summary>
    public static string GetAboutPrefix(ActivationLimit limit, ILocalizable c)
    {
      // Contact text depends on available routes. Manual code entry shown with servers picks the
      // online variants, manual entry alone picks the offline ones, and servers alone pick the
      // online-only text. It stays null when no contact detail fits.
      string prov = null;
      if (limit != null)
      {
        if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0)
        {
          if (c.LocalizationValues.AssistEmail != null && c.LocalizationValues.AssistTelephone != null)
            prov = Str.Get("UI_AboutActivationTelephoneEmailOnline");
          else if (c.LocalizationValues.AssistEmail != null)
            prov = Str.Get("UI_AboutActivationEmailOnline");
          else if (c.LocalizationValues.AssistTelephone != null)
            prov = Str.Get("UI_AboutActivationTelephoneOnline");
        }
        else if (limit.CanActivateByCode && !limit.HideManualButton)
        {
          if (c.LocalizationValues.AssistTelephone != null && c.LocalizationValues.AssistEmail != null)
            prov = Str.Get("UI_AboutActivationTelephoneEmail");
          else if (c.LocalizationValues.AssistEmail != null)
            prov = Str.Get("UI_AboutActivationEmail");
          else if (c.LocalizationValues.AssistTelephone != null)
            prov = Str.Get("UI_AboutActivationTelephone");
        }
        else if (limit.Servers.Count > 0)
        {
          prov = Str.Get("UI_AboutActivationOnline");
        }
      }

      StringBuilder req = new StringBuilder();
      string prefix = null;
      // A null limit, which the code above tolerates, needs no activation first.
      if (limit == null || !limit.ShouldShow(c))
      {
        // No activation step is needed, so the summary says the product can be used at once and
        // prefix stays null.
        req.Append(Str.Get("UI_AboutActivationImmediately", c.LocalizationValues.ProductName));
      }
      else
      {
        prefix = Str.Get("UI_AboutActivationToActivate", c.LocalizationValues.ProductName);
        // The joiner is M_Or when the license holds no OrLimit and M_And when it does. Example:
        // two extendable limits A and B without an OrLimit give "A <M_Or> B".
        string and = (limit.License.Limits.FindLimitByType(typeof(OrLimit), true) == null ? Str.Get("M_Or") : Str.Get("M_And"));
        foreach (Limit aLimit in limit.Unlocks.GetAll())
        {
          // Unlocked limits that do not implement IExtendableLimit are skipped.
          IExtendableLimit ext = aLimit as IExtendableLimit;
          if (ext == null)
          {
            continue;
          }

          // Separators go only between descriptions, so one extendable limit yields its
          // description alone.
          if (req.Length > 0)
          {
            req.Append(' ');
            req.Append(and);
            req.Append(' ');
          }

          req.Append(ext.GetUnlockDescription(c));
        }
      }
      return Str.Get("UI_AboutActivationRequiredSummary", req, prefix, prov);
    }

    /// <summary>
    /// Returns the profiles that can be activated, the preferred one first
    /// </summary>
    public ActivationProfileCollection GetActivatable()
    {
      // Only profiles with type 0 or DefaultXmlVersion qualify. This new collection is not
      // _profiles, so adding to it does not run the constructor's handler or change reference ids.
      ActivationProfileCollection set = new ActivationProfileCollection();
      ActivationProfile prime = null;
      int dist = int.MaxValue;
      foreach (ActivationProfile profile in this.Profiles)
      {
        if ((profile.ProfileType == 0) || (profile.ProfileType == LimitUtility.DefaultXmlVersion))
        {
          set.Add(profile);
          // The first candidate is preferred by default. While it is expired its distance stays
          // int.MaxValue, so any later unexpired profile replaces it.
          if (prime == null)
          {
            prime = profile;
            if (!prime.IsExpired)
              dist = LimitUtility.GetExpirationDistance(profile.ExpirationOptions, profile.GetExpirationTimeSpan(), false);
          }
          else if (!profile.IsExpired)
          {
            // A later unexpired profile wins only with a strictly smaller expiration distance.
            // Example: first at 10 and later at 30 keeps the first; first expired and later at 30
            // picks the later.
            int i = LimitUtility.GetExpirationDistance(profile.ExpirationOptions, profile.GetExpirationTimeSpan(), false);
            if (i < dist)
            {
              dist = i;
              prime = profile;
            }
          }
        }
      }
      if (prime != null)
      {
        // Removing and re-inserting moves the preferred profile to index 0 without duplicating it.
        // ActivateAtServer relies on that when it takes set[0].
        set.Remove(prime);
        set.Insert(0, prime);
      }
      return set;
    }
  }
}
