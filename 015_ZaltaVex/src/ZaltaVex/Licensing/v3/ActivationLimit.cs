/*
 * Implements an activation limit. Validation first looks for a stored activation profile that
 * matches the current context. When none does, it tries to activate: from a code passed in the
 * validation flags, or by sending an ACTIVATE query to each configured server in turn and copying
 * the newest returned profile into the local profile with the same reference id. Deactivation runs
 * by phase: it can clear stored codes, send a DEACTIVATE query to the servers and force a license
 * update. Settings persist through WriteToXml/ReadFromXml. The _validMachine and _activeProfile
 * fields are set by MatchActiveProfile and read across Validate, TryActivate and InternalActivate.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Text;
	using System.Threading;
        using System.Web;
	using System.Xml;
	#pragma warning disable 1591
	
	/// <summary>
	/// A serializable SuperFormLimit that also implements IServerLimit. The constructor and
	/// ReadFromXml both leave at least one profile in _profiles, and TryActivate relies on that
	/// when it indexes _profiles[0].
	/// </summary>
	[Serializable]
internal class ActivationLimit : SuperFormLimit, IServerLimit {

	/// <summary>
	/// Set to true by MatchActiveProfile when a profile validates, and set back to false only by
	/// ResetActivationCodes. Validate reads it to decide whether a fresh activation may skip child
	/// validation.
	/// </summary>
	private bool _validMachine;

	public ActivationLimit() 
	{
		// _profiles and _servers already exist here because field initializers run before the
		// constructor body. The handler is attached before the default profile is added so that
		// this add also goes through _profiles_Changed, which gives the profile its reference id
		// and its back-link.
		_profiles.Changed += new CollectionEventHandler(_profiles_Changed);
		_profiles.Add( new ActivationProfile() );
		_servers.Changed += new CollectionEventHandler(_servers_Changed);
	}
	
	private void _servers_Changed(object sender, CollectionEventArgs e)
	{
		RaiseValuesChanged(sender, "Servers", e);
	}
	
	/// <summary>
	/// On an Add, a profile whose reference id is still 0 gets one more than the highest id in the
	/// collection. For example, with ids 3 and 1 the loop ends at maxId 4, so the new profile gets
	/// 4. Every added profile is linked back to this limit. Every change of any kind is relayed as
	/// a Profiles value change and invalidates the owning license's cache when there is one.
	/// </summary>
	private void _profiles_Changed(object sender, CollectionEventArgs e)
	{
		if (e.Action == System.ComponentModel.CollectionChangeAction.Add) {
			ActivationProfile profile = e.Element as ActivationProfile;
			if (profile._referenceId == 0) {
				int maxId = 0;
				foreach (ActivationProfile p in _profiles) {
					if (p._referenceId >= maxId) maxId = p._referenceId + 1;
				}
				profile._referenceId = maxId;
			}
			profile._limit = this;
		}
		RaiseValuesChanged(sender, "Profiles", e);
		if (License != null) License.InvalidateCache(e);
	}
	
	public override string Description
	{
		get { return ResourceStrings.GetString("M_ActivationLimitDescription"); }
	}
	
	public override string Name
	{
		get { return "Activation"; }
	}
	
	/// <summary>
	/// FormOnlyIfNeeded is the default, and WriteToXml writes the shouldShowForm attribute only for
	/// other values.
	/// </summary>
	private FormDisplayMode _shouldShowForm = FormDisplayMode.FormOnlyIfNeeded;
	public FormDisplayMode ShouldShowForm
	{
		get { return _shouldShowForm; }
		set {
			// As in every setter below, ReturnValuesAreReadOnly runs before the comparison.
			// RaiseValuesChanged fires only when the stored value really differs, so assigning the
			// same value raises no notification.
			ReturnValuesAreReadOnly();
			if (_shouldShowForm != value) {
				_shouldShowForm = value;
				RaiseValuesChanged("ShouldShowForm");
			}
		}
	}
	
	private ActivationProfileCollection _profiles = new ActivationProfileCollection();
	public ActivationProfileCollection Profiles { get { return _profiles; } }
	
	private UriCollection _servers = new UriCollection();
	public UriCollection Servers { get { return _servers; } }
	
	/// <summary>
	/// Persisted only when greater than 0; ReadFromXml turns a missing attribute back into 0.
	/// </summary>
	private int _serverRetries;
	public int ServerRetries
	{
		get { return _serverRetries; }
		set {
			ReturnValuesAreReadOnly();
			if (_serverRetries != value) 
			{
				_serverRetries = value;
				RaiseValuesChanged("ServerRetries");
			}
		}
	}

	private CodeAlgorithm _codeAlgorithm;
	public CodeAlgorithm CodeAlgorithm
	{
		// NotSet is reported as ActivationCode. WriteToXml omits both values, so either one reads
		// back as NotSet and still reports ActivationCode here.
		get { return _codeAlgorithm != CodeAlgorithm.NotSet ? _codeAlgorithm : CodeAlgorithm.ActivationCode; }
		set {
			ReturnValuesAreReadOnly();
			if (_codeAlgorithm != value) 
			{
				_codeAlgorithm = value;
				RaiseValuesChanged("CodeAlgorithm");
			}
		}
	}
	
	/// <summary>
	/// Null means no mask, and then no codeMask attribute is written.
	/// </summary>
	private string _codeMask;
	public string CodeMask
	{
		get { return _codeMask; }
		set {
			ReturnValuesAreReadOnly();
			if (_codeMask != value) 
			{
				_codeMask = value;
				RaiseValuesChanged("CodeMask");
			}
		}
	}	

	private bool _autoActivate;
	public bool AutoActivate
	{
		get { return _autoActivate; }
		set {
			ReturnValuesAreReadOnly();
			if (_autoActivate != value) {
				_autoActivate = value;
				RaiseValuesChanged("AutoActivate");
			}
		}
	}
	
	#region Advanced Properties
	
	/// <summary>
	/// True as soon as any profile carries a client id or a server code. Validate uses it to choose
	/// between E_MachineMismatch and E_MachineNotActivated, and TryActivate re-validates exactly
	/// those profiles.
	/// </summary>
	public bool HasSecondaryCodes { get { foreach (ActivationProfile profile in _profiles) if (profile.ClientId != null || profile.ServerCode != null) return true; return false; } }
	
	private string _logoResource;
	public string LogoResource
	{
		get { return _logoResource; }
		set {
			ReturnValuesAreReadOnly();
			if (_logoResource != value) 
			{
				// ImagePathValidator.ValidateResource runs only when the value differs, and before
				// the field is assigned.
				ImagePathValidator.ValidateResource(value, true);
				_logoResource = value;
				RaiseValuesChanged("LogoResource");
			}
		}
	}
	
	private int _continueDelay;
	public int ContinueDelay
	{
		get { return _continueDelay; }
		set {
			ReturnValuesAreReadOnly();
			// Unlike the other setters, SecurityGuard.ResourceUriBase is called with the value, 0
			// and the property name even when the value is unchanged.
			SecurityGuard.ResourceUriBase(value, 0, "ContinueDelay");
			if (_continueDelay != value) {
				_continueDelay = value;
				RaiseValuesChanged("ContinueDelay");
			}
		}
	}
	
	private bool _hideExtendButton;
	public bool HideExtendButton
	{
		get { return _hideExtendButton; }
		set {
			ReturnValuesAreReadOnly();
			if (_hideExtendButton != value) {
				_hideExtendButton = value;
				RaiseValuesChanged("HideExtendButton");
			}
		}
	}
	
	private bool _hideManualButton;
	public bool HideManualButton
	{
		get { return _hideManualButton; }
		set {
			ReturnValuesAreReadOnly();
			if (_hideManualButton != value) {
				_hideManualButton = value;
				RaiseValuesChanged("HideManualButton");
			}
		}
	}
	
	/// <summary>
	/// Defaults to true, so WriteToXml only ever writes canActivateByCode="false".
	/// </summary>
	private bool _canActivateByCode = true;
	public bool CanActivateByCode
	{
		get { return _canActivateByCode; }
		set {
			ReturnValuesAreReadOnly();
			if (_canActivateByCode != value) {
				_canActivateByCode = value;
				RaiseValuesChanged("CanActivateByCode");
			}
		}
	}
	
	/// <summary>
	/// Checked by both InternalDeactivate and InternalConfirmDeactivation; when false, neither
	/// sends anything to a server.
	/// </summary>
	private bool _canDeactivate;
	public bool CanDeactivate
	{
		get { return _canDeactivate; }
		set {
			ReturnValuesAreReadOnly();
			if (_canDeactivate != value) {
				_canDeactivate = value;
				RaiseValuesChanged("CanDeactivate");
			}
		}
	}
	
	/// <summary>
	/// Lets the Prepare phase of InternalDeactivate succeed even when DeactivateAtServers does not
	/// return Valid.
	/// </summary>
	private bool _canDeactivateWithoutServer;
	public bool CanDeactivateWithoutServer
	{
		get { return _canDeactivateWithoutServer; }
		set {
			ReturnValuesAreReadOnly();
			if (_canDeactivateWithoutServer != value) {
				_canDeactivateWithoutServer = value;
				RaiseValuesChanged("CanDeactivateWithoutServer");
			}
		}
	}
	
	/// <summary>
	/// Defaults to true: once a profile matches, Validate returns Valid without calling base
	/// validation. ReadFromXml keeps it true unless the attribute is exactly "false".
	/// </summary>
	private bool _dontValidateChildrenWhenActivated = true;
	public bool DontValidateChildrenWhenActivated
	{
		get { return _dontValidateChildrenWhenActivated; }
		set {
			ReturnValuesAreReadOnly();
			if (_dontValidateChildrenWhenActivated != value) {
				_dontValidateChildrenWhenActivated = value;
				RaiseValuesChanged("DontValidateChildrenWhenActivated");
			}
		}
	}
	
	/// <summary>
	/// Only MatchActiveProfile assigns this field, always to the first profile in collection order
	/// whose InternalValidate succeeds.
	/// </summary>
	private ActivationProfile _activeProfile;
	public ActivationProfile ActiveProfile
	{
		get { return _activeProfile; }
	}
	
	/// <summary>
	/// Returns the latest SampleDate across all profiles, or DateTime.MinValue when there are no
	/// profiles or none is later than MinValue.
	/// </summary>
	public DateTime LastActivationTime
	{
		get
		{
			DateTime dt = DateTime.MinValue;
			foreach (ActivationProfile profile in _profiles) if (profile.SampleDate > dt) dt = profile.SampleDate;			
			return dt;
		}
	}
	#endregion
	
	#region Validate
	/// <summary>
	/// A matched profile returns Valid or defers to base validation, depending on
	/// DontValidateChildrenWhenActivated. Otherwise activation is attempted. Retry passes straight
	/// through. Valid skips base validation when children need no check and a profile matched
	/// during activation, or when this is a web application and skipForm was set by TryActivate.
	/// Any other result is reported as a machine mismatch if some profile has secondary codes, and
	/// as not activated otherwise.
	/// </summary>
	public override ValidationResult Validate(ValidationContext context)
	{
		if (MatchActiveProfile(context)) {
			return _dontValidateChildrenWhenActivated ? ValidationResult.Valid : base.Validate(context);
		}
		else {
			ValidationResult valRes = TryActivate(context);
			if (valRes == ValidationResult.Retry) return valRes;
			else if (valRes == ValidationResult.Valid) {
				if (_dontValidateChildrenWhenActivated && _validMachine) {
					return ValidationResult.Valid;
				}
				if (XmlHelper.IsWebApplication && (bool)context.Arguments["skipForm"]) {
					return ValidationResult.Valid;
				}
				return base.Validate(context);
			}
			else {
				if (HasSecondaryCodes) return context.ReportInvalid("E_MachineMismatch", this);
				else return context.ReportInvalid("E_MachineNotActivated", this);
			}
		}

	}
	#endregion
	
	#region Granted(ValidationContext context)
	public override ValidationResult Granted(ValidationContext context)
	{	
		return base.Granted(context);
	}
	#endregion
	
	#region Peek(ValidationContext context)
	public override LicenseState Peek(ValidationContext context)
	{
		return base.Peek(context);
	}
	#endregion
	
	#region Activation
		
	/// <summary>
	/// Profiles are tried in collection order and the first success wins. When none matches,
	/// _validMachine and _activeProfile keep whatever values they already had.
	/// </summary>
	protected bool MatchActiveProfile(ValidationContext context)
	{
		foreach (ActivationProfile profile in _profiles) {
			if (profile.InternalValidate(context)) {
				_validMachine = true;
				_activeProfile = profile;
				return true;
			}
		}
		return false;
	}

	#region TryActivate()
	/// <summary>
	/// The Activating argument is present for the whole attempt, and the finally block clears it on
	/// every exit path, including the early returns. An activation is attempted only for a memory
	/// context that is neither checking children nor validating limits; every other case ends as
	/// Invalid.
	/// </summary>
	public ValidationResult TryActivate(ValidationContext context)
	{
		try {
			foreach (ActivationProfile profile in _profiles) {
				// InternalValidate's result is ignored here. The call runs, with the extra true
				// argument, only for profiles that carry a client id or a server code.
				if (profile.ClientId != null || profile.ServerCode != null) profile.InternalValidate(context, true);
			}
			context.Arguments["Activating"] = "true";
			
			if (!context.IsCheckingChildren && !context.IsValidatingLimits && context.IsMemoryContext) {
							
				// skipForm is stored as a boxed bool because Validate casts it back to bool. The
				// AttachedToWeb entry is keyed by this limit's LimitKey.
				context.Arguments["skipForm"] = true;
				context.Arguments[LimitKey + ".AttachedToWeb"] = this;

				// A code in ActivateTo is tried against the first profile and then against the
				// others. If the code is accepted and a profile now matches, activation is
				// recorded as successful. If the code is accepted but nothing matches, the
				// extension check decides. Otherwise the code falls through to Invalid.
				if (! String.IsNullOrEmpty(context.ValidationFlags.ActivateTo)) {
					if (CanActivateWithCode(context, context.ValidationFlags.ActivateTo, _profiles[0])) {
						if (MatchActiveProfile(context)) {
							context.Arguments["SuccessActivation"] = true;
							base.HasBeenActivated = true;
							return ValidationResult.Valid;
						}
						if (CanExtendActivation(context)) return ValidationResult.Valid;
					}
				}
				else if (context.ValidationFlags.CanUseServer) {
					// Without an ActivateTo code, the server path is used when the flags allow it;
					// otherwise the extension check decides.
					return ActivateWithProfile(context, true, _profiles[0]);
				}
				else if (CanExtendActivation(context)) return ValidationResult.Valid;
			}
			return ValidationResult.Invalid;
		}
		finally {
			context.Arguments["Activating"] = null;
		}
	}
	#endregion

	/// <summary>
	/// Expects __activate in the form LimitKey,code,profileId; only the prefix is compared against
	/// LimitKey. A value with no comma starts server activation with no chosen profile. Two parts
	/// give Invalid. For "Key,ABCD,2" the code "ABCD" is tried against the profile whose
	/// ReferenceId is 2. A profile id that is not a number is reported through the exception's
	/// resource id, while an unknown id returns Invalid without a report.
	/// </summary>
	protected virtual ValidationResult ValidateFromQueryString(ValidationContext context)
	{
		HttpContext httpContext = context.GetHttpContext();
		string activate = httpContext.Request.QueryString["__activate"];
		
		if (activate != null && activate.StartsWith(LimitKey)) {
			string[] parts = activate.Split(new char[] {','});
			if (parts.Length == 1) return ActivateWithProfile(context, true, null);
			if (parts.Length < 3) return ValidationResult.Invalid;

			string encoded = parts[1];
			string profileId = parts[2];
			
			ActivationProfile profile = null;
			try {
				int profileNumId = int.Parse(profileId);
				foreach (ActivationProfile p in _profiles) {
					if (p.ReferenceId == profileNumId) {
						profile = p;
						break;
					}
				}
			}
			catch(Exception ex) {
				return context.ReportInvalid(ValidationRecord.GetMainResourceId(ex), this);
			}
			if (profile == null) return ValidationResult.Invalid;
						
			if (CanActivateWithCode(context, encoded, profile)) return ValidationResult.Valid;
			return context.ReportInvalid("E_ActivationCodeInvalid", this);
		}
		else return ValidationResult.Invalid;
		
	}
	
	/// <summary>
	/// The profile is wrapped in an object array so that InternalActivate keeps the
	/// ValidationDelegate shape that BeginActivate also uses.
	/// </summary>
	public ValidationResult ActivateWithProfile(ValidationContext context, bool canRepromptForPassword, ActivationProfile profile) 
	{
		return InternalActivate(context, canRepromptForPassword, new object[] {profile});
	}
	
	/// <summary>
	/// All failures gather under one E_CouldNotActivateAtServer record. The profile comes first
	/// from the argument, then from the context's ActiveProfile argument, then from
	/// SelectPreferredProfiles. Its first entry is used when it is the only one or no UI may be
	/// shown; with several entries and UI allowed, the result is Canceled.
	/// </summary>
	private ValidationResult InternalActivate(ValidationContext context, bool canRepromptForPassword, object[] arguments)
	{
		ValidationRecord errorRecord = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);
		try
		{
			if (_servers.Count == 0) {
				errorRecord.Records.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
			}
			else {
				ActivationProfile profile = arguments[0] as ActivationProfile;
				if (profile == null) profile = context.Arguments["ActiveProfile"] as ActivationProfile;
				if (profile == null) {
					ActivationProfileCollection profiles = SelectPreferredProfiles();
					if (profiles.Count > 0 && context.Arguments["ActiveProfile"] == null) {
						if (profiles.Count == 1 || !context.CanShowUI) profile = profiles[0];
						else return ValidationResult.Canceled;
					}
				}
				LicenseValuesDictionary arguments2 = new LicenseValuesDictionary();
				// The profile's reference id travels as a string, or as null when no profile could
				// be chosen.
				arguments2["ActiveProfile"] = profile == null ? null : profile.ReferenceId.ToString();

				// Servers are queried in order. The first successful reply ends the loop, and each
				// failed server adds its own record before the next one is tried.
				foreach (string serverUri in _servers) {				
					ServerResult serverResult = context.SendQuery("ACTIVATE", serverUri, this, null, arguments2, false); 
					if (serverResult.Result) {
						if (serverResult.RetryRequested) return ValidationResult.Retry;
						// The reply's license is searched for a limit with the same LimitKey. The
						// newest of its profiles is copied into the local profile that has the
						// same reference id. If there is no such limit or no local counterpart,
						// the reply's license data is passed to AdaptLicense instead.
						ActivationLimit limit = serverResult.License.Limits.GetKeyedLimit(LimitKey) as ActivationLimit;
						if (limit != null) {
							ActivationProfile secureProfile = null;
							foreach (ActivationProfile newProfile in limit.Profiles) {
								// Uses a strict less-than, so of two profiles with equal
								// SampleDate the one listed first is kept.
								if (secureProfile == null || secureProfile.SampleDate < newProfile.SampleDate) secureProfile = newProfile;
							}

							ActivationProfile writableProfile = null;
							foreach (ActivationProfile lProfile in _profiles) {
								// The loop does not break, so if several local profiles share the
								// reference id, the last one receives the update.
								if (lProfile._referenceId == secureProfile._referenceId) writableProfile = lProfile;
							}
							if (writableProfile != null)
							{
							
								// The profile update and the copy of CreatedOn happen together
								// under LicenseLocks.SyncRoot.
								lock(LicenseLocks.SyncRoot) {
									writableProfile.UpdateInformation(secureProfile);
									License.CreatedOn = serverResult.License.CreatedOn;
								}
								
								// Re-matching happens right after the update. If the updated
								// profile still does not validate here, the result is
								// E_MachineMismatch.
								context.Arguments["Activating"] = "true";
								if (!MatchActiveProfile(context)) {
									errorRecord.Records.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
									if (canRepromptForPassword) context.AddToErrorQueue(errorRecord);
									return ValidationResult.Invalid;
								}
								else return ValidationResult.Valid;
							}
						}	
									
						return context.AdaptLicense(serverResult.License.Data, serverResult.License.ExpirationVersion);						
					}
					
					// A SecureLicenseException contributes its own resource key when dialogs are
					// allowed. Anything else, including a missing exception, is recorded as
					// E_UnexpectedErrorFromServer together with the exception.
					SecureLicenseException sle = serverResult.Exception as SecureLicenseException;
					if (sle == null || context.ValidationFlags.NoDialogs) {
						errorRecord.Records.Add("E_UnexpectedErrorFromServer", this, serverResult.Exception, ErrorSeverity.Error, serverUri);
						
					}
					else errorRecord.Records.Add(sle.ResourceKey, this, null, ErrorSeverity.Error, serverUri);
					
				}
			}
		}
		catch (ThreadAbortException ex) { errorRecord.Records.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low); }
		// Reached when no servers are defined, when every server failed, or after a
		// ThreadAbortException was recorded. Errors are queued only when re-prompting is allowed.
		if (canRepromptForPassword) context.AddToErrorQueue(errorRecord);
		return ValidationResult.Invalid;
	}

	/// <summary>
	/// Runs the same InternalActivate path as ActivateWithProfile through AsyncCall, which also
	/// takes the callback.
	/// </summary>
	public AsyncCall BeginActivate(ValidationContext context, bool canRepromptForPassword, ActivationProfile profile, EventHandler callback)
	{
		return new AsyncCall(new ValidationDelegate(InternalActivate), context, canRepromptForPassword, new object[] {profile}, callback);
	}	

	/// <summary>
	/// When the given profile accepts the code, the method returns true without re-matching.
	/// Otherwise each other profile (compared by reference) is tried, and the first one that
	/// accepts returns the result of MatchActiveProfile. False means no profile accepted the code.
	/// </summary>
	public bool CanActivateWithCode(ValidationContext context, string encoded, ActivationProfile profile)
	{
		if (!profile.ProcessActivationUri(context, encoded)) {
			foreach (ActivationProfile p in _profiles) {
				if ((object)p != (object)profile && p.ProcessActivationUri(context, encoded)) return MatchActiveProfile(context);
			}
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// True only when this limit is required, it holds at least one IExtendableLimit child, and
	/// base Peek reports neither Valid nor MachineMismatch.
	/// </summary>
	public bool CanExtendActivation(ValidationContext context)
	{
		if (!AreRequired) return false;
		
		Limit[] limits = _limitCollection.GetLimitsType(typeof(IExtendableLimit), true); 
		if (limits == null || limits.Length == 0) return false;
		
		LicenseState status = base.Peek(context);
		if (status == LicenseState.Valid || status == LicenseState.MachineMismatch) return false;
		return true;
	}	
	#endregion
	
	#region Deactivation
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public ValidationResult Deactivate(ValidationContext context, bool canRepromptForPassword, DeactivationPhase step)
	{
		return InternalDeactivate(context, canRepromptForPassword, new object[] {step});
	}
	
	/// <summary>
	/// In the Commit phase the stored codes are cleared first, then the servers are notified, then
	/// License.ForceUpdate runs. Failing servers stop only the Prepare phase: for example, Prepare
	/// with an unreachable server returns Invalid unless CanDeactivateWithoutServer is set, while
	/// Commit ignores server failure. With no servers, the server step is skipped.
	/// </summary>
	private ValidationResult InternalDeactivate(ValidationContext context, bool canRepromptForPassword, object[] arguments)
	{
		if (!_canDeactivate) {
			if (canRepromptForPassword) context.ReportError("E_CannotDeactivate", this, null, ErrorSeverity.High);
			return ValidationResult.Invalid;
		}
		try {
			DeactivationPhase step = (DeactivationPhase)arguments[0];
			if (step == DeactivationPhase.Commit) ResetActivationCodes();
			if (_servers.Count > 0 && DeactivateAtServers(context, canRepromptForPassword, step) != ValidationResult.Valid) {
				if (step == DeactivationPhase.Prepare && !_canDeactivateWithoutServer) return ValidationResult.Invalid;
			}
			if (step == DeactivationPhase.Commit) {
				License.ForceUpdate();
			}
		}
		catch (Exception ex) {
			throw ex;
		}
		return ValidationResult.Valid;
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public AsyncCall BeginDeactivate(ValidationContext context, bool canRepromptForPassword, DeactivationPhase step, EventHandler callback)
	{
		return new AsyncCall(new ValidationDelegate(InternalDeactivate), context, canRepromptForPassword, new object[] {step}, callback);
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public ValidationResult DeactivateAtServers(ValidationContext context, bool canRepromptForPassword, DeactivationPhase step)
	{
		return InternalConfirmDeactivation(context, canRepromptForPassword, new object[] {step});
	}
	
	/// <summary>
	/// A confirmation code is taken from the context, stored on
	/// ConfirmationHelper.ConfirmationCode, and sent together with the phase name. The first server
	/// that reports success makes the result Valid. Collected errors go to
	/// ConfirmationHelper.AddPendingErrors instead of the error queue used on activation.
	/// </summary>
	private ValidationResult InternalConfirmDeactivation(ValidationContext context, bool canRepromptForPassword, object[] arguments)
	{
		ValidationRecord errorRecord = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);
		try
		{
			if (!_canDeactivate) {
				errorRecord.Records.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
			}
			else if (_servers.Count == 0) {
				errorRecord.Records.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
			}
			else {
				LicenseValuesDictionary arguments2 = new LicenseValuesDictionary();
				ConfirmationHelper.ConfirmationCode = context.GetConfirmationCode(this);
				arguments2["ConfirmationCode"] = ConfirmationHelper.ConfirmationCode;
				arguments2["DeactivationPhase"] = ((DeactivationPhase)arguments[0]).ToString();

				foreach (string serverUri in _servers) 
				{				
					ServerResult serverResult = context.SendQuery("DEACTIVATE", serverUri, this, null, arguments2, false); 
					if (serverResult.Result) {
						return ValidationResult.Valid;
					}
					
					SecureLicenseException sle = serverResult.Exception as SecureLicenseException;
					if (sle == null || context.ValidationFlags.NoDialogs) {
						errorRecord.Records.Add("E_UnexpectedErrorFromServer", this, serverResult.Exception, ErrorSeverity.Error, serverUri);
					}
					else errorRecord.Records.Add(sle.ResourceKey, this, serverResult.Exception, ErrorSeverity.Error, serverUri);
				}
			}
		}
		catch (ThreadAbortException ex) { errorRecord.Records.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low); }
		if (canRepromptForPassword) ConfirmationHelper.AddPendingErrors(errorRecord.InnerRecords, context, true);
		return ValidationResult.Invalid;
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public AsyncCall BeginDeactivateAtServers(ValidationContext context, bool canRepromptForPassword, DeactivationPhase step, EventHandler callback)
	{
		return new AsyncCall(new ValidationDelegate(InternalConfirmDeactivation), context, canRepromptForPassword, new object[] {step}, callback);
	}
	
	#endregion
	
	/// <summary>
	/// Returns null whenever SecurityGuard.IsCalledFromCallingAssembly is true. Otherwise it lists,
	/// profile by profile, "SC." plus the machine id and then "UC." plus the user id, skipping any
	/// id that is null.
	/// </summary>
	internal string[] GetCodeEntries()
	{
		if (SecurityGuard.IsCalledFromCallingAssembly()) return null;
		ArrayList mask = new ArrayList();
		foreach (ActivationProfile profile in _profiles) {
			if (profile.MachineSecureId != null) mask.Add("SC." + profile.MachineSecureId);
			if (profile.UserSecureId != null) mask.Add("UC." + profile.UserSecureId);
		}

		return mask.ToArray(typeof(string)) as string[]; 
	}
	
	/// <summary>
	/// Sets _validMachine back to false and calls Clear on every profile; deactivation's Commit
	/// phase runs this before contacting the servers.
	/// </summary>
	public void ResetActivationCodes()
	{
		_validMachine = false;
		string[] codes = null;
		
		StringCollection list = new StringCollection();

		foreach (ActivationProfile profile in _profiles) {
			if (profile.UserSecureId != null) list.Add("UC." + profile.UserSecureId);
			if (profile.MachineSecureId != null) list.Add("SC." + profile.MachineSecureId);
			profile.Clear();					
		}			
		if (list.Count > 0) {
			codes = new string[list.Count];
			list.CopyTo(codes, 0);
		}		
	}	
	
	internal void VerifyProfile(ValidationContext context, ActivationProfile profile)
	{
		SecurityGuard.IsCalledFromCallingAssembly();
	}
	
	#region XML
	/// <summary>
	/// Before anything is written, every profile must list the same number of hardware entries,
	/// with the same types in the same order, as the first profile. For example, [A,B] against
	/// [A,C] throws at index 1. Attributes are written only when they differ from ReadFromXml's
	/// defaults, and they come before base.WriteToXml and the child elements because XmlWriter
	/// accepts attributes only before an element's content.
	/// </summary>
	protected override bool WriteToXml(XmlWriter writer, SigningKey signing)
	{
		if (_profiles.Count > 1) {
			//Check if they are all consistent
			ActivationProfile firstProfile = _profiles[0];
			for (int x = 1; x < _profiles.Count; x++) {
				ActivationProfile profile = _profiles[x];
				if (profile.Hardware.Count != firstProfile.Hardware.Count) throw new SecureLicenseException("E_HardwareListInconsistent");
				for (int i = 0; i < firstProfile.Hardware.Count; i++) {
					if (firstProfile.Hardware[i].HardwareType != profile.Hardware[i].HardwareType) throw new SecureLicenseException("E_HardwareListInconsistent");
				}
			}
		
		}
		if (!_canActivateByCode) writer.WriteAttributeString("canActivateByCode", "false");
		if (_canDeactivate) writer.WriteAttributeString("canDeactivate", "true");
		if (_canDeactivateWithoutServer) writer.WriteAttributeString("canDeactivateWithoutServer", "true");
		if (_shouldShowForm != FormDisplayMode.FormOnlyIfNeeded) writer.WriteAttributeString("shouldShowForm", ((int)_shouldShowForm).ToString());
		if (_hideExtendButton) writer.WriteAttributeString("hideExtendButton", "true");
		if (_hideManualButton) writer.WriteAttributeString("hideManualButton", "true");
		if (!_dontValidateChildrenWhenActivated) writer.WriteAttributeString("dontValidateChildren", "false");
		if (_autoActivate) writer.WriteAttributeString("autoActivate", "true");
		if (_serverRetries > 0) writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
		// ActivationCode and NotSet are both left out, and both read back as NotSet.
		if (_codeAlgorithm != CodeAlgorithm.ActivationCode && _codeAlgorithm != CodeAlgorithm.NotSet) writer.WriteAttributeString("algorithm", ((int)_codeAlgorithm).ToString());
		if (_codeMask != null) writer.WriteAttributeString("codeMask", _codeMask);
		if (_continueDelay != 0) writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
		if (_logoResource != null) writer.WriteAttributeString("logoResource", _logoResource.ToString());
		if (!base.WriteToXml(writer, signing)) return false;
		foreach (ActivationProfile profile in _profiles) profile.WriteToXml(writer, signing);
		foreach (string serverUri in _servers) {
			writer.WriteStartElement("Server");
			// Encoded here and decoded by XmlHelper.DecodeString in ReadFromXml.
			writer.WriteAttributeString("address", XmlHelper.EncodeString(serverUri));
			writer.WriteEndElement();
		}
		
		return true;
	}
	
	/// <summary>
	/// Every attribute-backed field is reset, either from its attribute or to the default that
	/// WriteToXml omits. canActivateByCode and dontValidateChildren stay true unless the attribute
	/// says "false"; the other flags are true only for "true".
	/// </summary>
	protected override bool ReadFromXml(XmlReader reader)
	{
		_canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
		_canDeactivate = reader.GetAttribute("canDeactivate") == "true";
		_canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
		_hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
		_hideManualButton = reader.GetAttribute("hideManualButton") == "true";
		_dontValidateChildrenWhenActivated = reader.GetAttribute("dontValidateChildren") != "false";
		_codeMask = reader.GetAttribute("codeMask");
		// Profiles added later pass through _profiles_Changed, so each one is linked to this
		// limit, and one whose id is still 0 after reading gets a fresh id.
		_profiles.Clear();
		_autoActivate = reader.GetAttribute("autoActivate") == "true";
		_servers.Clear();
		string value = reader.GetAttribute("serverRetries");
		if (value != null) _serverRetries = XmlHelper.ParseInt(value);
		else _serverRetries = 0;
		
		
		value = reader.GetAttribute("algorithm");
		if (value != null) _codeAlgorithm = (CodeAlgorithm)XmlHelper.ParseInt(value);
		else _codeAlgorithm = CodeAlgorithm.NotSet;
		
		value = reader.GetAttribute("shouldShowForm");
		if (value != null) _shouldShowForm = (FormDisplayMode)XmlHelper.ParseInt(value);
		else _shouldShowForm = FormDisplayMode.FormOnlyIfNeeded;

		value = reader.GetAttribute("continueDelay");
		if (value != null) _continueDelay = XmlHelper.ParseInt(value);
		else _continueDelay = 0;

		_logoResource = XmlHelper.DecodeString(reader.GetAttribute("logoResource"));
		
		if (!base.ReadFromXml(reader)) return false;
		// Child elements are read until the first node that is not a start element, which is
		// consumed and ends the loop. A Server element needs an address attribute. Unknown
		// elements are skipped, and any failed child read makes the whole read fail.
		if (!reader.IsEmptyElement) {
			reader.Read();		
			while (!reader.EOF) {
				if (reader.IsStartElement()) {
					switch (reader.Name) {
						case "Profile":
							ActivationProfile profile = new ActivationProfile();
							if (!profile.ReadFromXml(reader)) return false;
							_profiles.Add(profile);
							break;
						case "Server":
							value = reader.GetAttribute("address");
							if (value == null) return false;
							_servers.Add(XmlHelper.DecodeString(value));
							reader.Read();
							break;
						case "Limit":
							if (!ReadKeyedLimit(reader)) return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else {
					reader.Read();
					break;
				}
			}							
		}
		else {
			reader.Read();
		}
		// Restores the one-profile minimum that TryActivate's _profiles[0] relies on.
		if (_profiles.Count == 0) _profiles.Add(new ActivationProfile());

		return true;		
	}
	
	/// <summary>
	/// Also freezes both collections, so neither profiles nor servers can change after the limit
	/// becomes read-only.
	/// </summary>
	internal protected override void MakeReadOnly()
	{
		base.MakeReadOnly();
		_profiles.MakeReadOnly();
		_servers.MakeReadOnly();
	}
	
	#endregion
	#region Generate Description

	/// <summary>
	/// The contact text depends on the ways activation is possible. With manual code entry visible
	/// and servers defined, it uses the online variants; with manual entry only, the plain phone
	/// and email variants; with servers only, the online text. When neither phone nor email is
	/// known, the key stays null. The summary then either asks for immediate activation or lists
	/// the extension descriptions.
	/// </summary>
	public static string GetAboutText(ActivationLimit limit, ValidationContext context)
	{
		string key = null;
		if (limit != null) {
			if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0) {
				if (context.SupportInfo.ActivationPhone != null && context.SupportInfo.ActivationEmail != null) key = ResourceStrings.GetString("UI_AboutActivationTelephoneEmailOnline");
				else if (context.SupportInfo.ActivationEmail != null) key = ResourceStrings.GetString("UI_AboutActivationEmailOnline");
				else if (context.SupportInfo.ActivationPhone != null) key = ResourceStrings.GetString("UI_AboutActivationTelephoneOnline");
			}
			else if (limit.CanActivateByCode && !limit.HideManualButton) {
				if (context.SupportInfo.ActivationPhone != null && context.SupportInfo.ActivationEmail != null) key = ResourceStrings.GetString("UI_AboutActivationTelephoneEmail");
				else if (context.SupportInfo.ActivationEmail != null) key = ResourceStrings.GetString("UI_AboutActivationEmail");
				else if (context.SupportInfo.ActivationPhone != null) key = ResourceStrings.GetString("UI_AboutActivationTelephone");			
			}
			else if (limit.Servers.Count > 0) key = ResourceStrings.GetString("UI_AboutActivationOnline");
		}
		
		StringBuilder sb = new StringBuilder();
		string activationNeeded = null;
		if (limit == null || !limit.CanExtendActivation(context)) sb.Append(ResourceStrings.GetString("UI_AboutActivationImmediately", context.SupportInfo.ApplicationName));
		else {
			activationNeeded = ResourceStrings.GetString("UI_AboutActivationToActivate", context.SupportInfo.ApplicationName);
			// M_Or joins the descriptions when no OrLimit is found in the license, and M_And
			// otherwise. For example, two extendable limits X and Y with no OrLimit give "X",
			// M_Or, "Y", separated by spaces.
			String sep = limit.License.Limits.FindLimit(typeof(OrLimit), true) == null ? ResourceStrings.GetString("M_Or") : ResourceStrings.GetString("M_And");
			foreach (Limit item in limit._limitCollection.ToKeyArray()) {
				IExtendableLimit extendable = item as IExtendableLimit;
				if (extendable == null) continue;
				if (sb.Length > 0) {
					sb.Append(' ');
					sb.Append(sep);
					sb.Append(' ');							
				}
				sb.Append(extendable.DescribeExtension(context));				
				
			}
		}
		return ResourceStrings.GetString("UI_AboutActivationRequiredSummary", sb, activationNeeded, key);
	}
	#endregion
    
	/// <summary>
	/// Keeps, in order, the profiles whose purpose is Primary or ProfileScorer.PreferredPurpose,
	/// then moves the one with the lowest score to the front. A PreferringWhileBuilding profile is
	/// never scored: it never replaces the current pick, and as the first pick it keeps
	/// int.MaxValue, so any later scored profile replaces it. For example, A scoring 50, B scoring
	/// 20 and C building give B, A, C.
	/// </summary>
	public ActivationProfileCollection SelectPreferredProfiles()
	{
		ActivationProfileCollection profiles = new ActivationProfileCollection();
		ActivationProfile comparer = null;
		int comparerHash = int.MaxValue;
		
		foreach (ActivationProfile item in Profiles) {
			if (item.Purpose == ActivationPurpose.Primary || item.Purpose == ProfileScorer.PreferredPurpose) {
				profiles.Add(item);
				if (comparer == null) 
				{
					comparer = item;
					if (!comparer.PreferringWhileBuilding) comparerHash = ProfileScorer.ComputeScore(item.ClientId, item.GetSetupId(), false);
				}
				else if (!item.PreferringWhileBuilding) {
					int itemHash = ProfileScorer.ComputeScore(item.ClientId, item.GetSetupId(), false);
					if (itemHash < comparerHash) {
						comparerHash = itemHash;
						comparer = item;
					}
				}
			}
		}
		if (comparer != null) {
			profiles.Remove(comparer);
			profiles.Insert(0, comparer);
		}

		return profiles;
	}
}}
