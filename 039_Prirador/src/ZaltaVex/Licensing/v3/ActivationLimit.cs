/*
 * Decides whether a license passes its activation check by matching the current machine against
 * stored activation profiles, and activates when none match. Activation can come from an unlock
 * code in the request, from a request to the listed activation servers, or from child limits that
 * still need it. TryMatchProfile is the one place that records the matched profile and sets the
 * success flag, so each activation path re-runs it after changing profile data. A server reply is
 * applied by copying its newest profile into the local profile with the same reference id and
 * adopting the returned signature. Settings are saved as XML attributes only when they differ from
 * their defaults, and reading restores those same defaults when an attribute is missing.
 */
using System;
using System.Xml;
using System.Web;
using System.ComponentModel;
using System.Threading;
using System.Text;
using System.Collections;
using System.Collections.Specialized;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class ActivationLimit : SuperFormLimit, IServerLimit
	{
		// instance
		private bool _success;
		private int _serverRetries;
		/// <summary>
		/// NotSet is kept in the field so WriteToXml can omit it; the CodeAlgorithm getter reports
		/// it as ActivationCode.
		/// </summary>
		private CodeAlgorithm _algorithm;
		private string _mask;
		private bool _autoActivate;
		private string _logo;
		private int _continue;
		private bool _hideExtend;
		private bool _hideManual;
		/// <summary>
		/// Defaults to true, so WriteToXml writes canActivateByCode only when this is false, and
		/// ReadFromXml treats anything but "false" as true.
		/// </summary>
		private bool _canActivate = true;
		private bool _canDeactivate;
		private bool _canDeactOnline;
		/// <summary>
		/// Defaults to true: once a profile matches, Validate returns Valid without running the
		/// child limits.
		/// </summary>
		private bool _noSubchecks = true;
		/// <summary>
		/// The profile found by the last successful TryMatchProfile; ClearActivations does not
		/// reset it.
		/// </summary>
		private ActivationProfile _profile;
		
		private ShowFormOption _showForm = ShowFormOption.Always;
		private ActivationProfileCollection _profiles = new ActivationProfileCollection();
		private UriCollection _servers = new UriCollection();
		
		public ActivationLimit()
		{
			// The handler is attached before the first profile is added, so that profile also gets
			// a reference id and its back-pointer to this limit.
			_profiles.Changed += new LicenseChangedEventHandler(Profiles_Changed);
			_profiles.Add(new ActivationProfile());
			_servers.Changed += new LicenseChangedEventHandler(Servers_Changed);
		}
		
		void Servers_Changed(object sender, ValidationEventArgs e)
		{
			DoChanged(sender, "Servers", e);
		}
		
		/// <summary>
		/// Gives each newly added profile whose reference id is 0 an id one above the highest id in
		/// the collection. Example: with ids 2 and 5 present, max goes 0 to 3 to 6, so the new
		/// profile gets 6; a stored id of 0 never raises max above 1.
		/// </summary>
		void Profiles_Changed(object sender, ValidationEventArgs e)
		{
			if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
			{
				ActivationProfile profile = e.Element as ActivationProfile;
				if (profile._referenceId == 0)
				{
					int max = 0;
					foreach (ActivationProfile prof in _profiles)
					{
						if (prof._referenceId >= max)
							max = prof._referenceId + 1;
					}
					profile._referenceId = max;
				}
				profile._limit = this;
			}
			DoChanged(sender, "Profiles", e);
			// License can still be null here, for example while the constructor adds the default
			// profile.
			if (License != null) License.OnChanged(e);
		}
		
		public override string Description
		{
			get
			{
				return ResourceStrings.JustGetString("M_ActivationLimitDescription");
			}
		}
		
		public override string Name
		{
			get
			{
				return "Activation";
			}
		}
		
		public ShowFormOption ShouldShowForm
		{
			get	{ 
				return _showForm; 
			}
			set	{ 
				// BeforeChange runs even when the value is unchanged; only a real change raises
				// OnFormatChanged. All settable properties below follow this order.
				BeforeChange();
				if (_showForm == value) return; 
				_showForm = value;
				OnFormatChanged("ShouldShowForm");
			}
		}
		
		public ActivationProfileCollection Profiles
		{
			get	{ 
				return _profiles; 
			}
		}
		
		public UriCollection Servers
		{
			get	{ 
				return _servers; 
			}
		}
		
		public int ServerRetries
		{
			get	{ 
				return _serverRetries; 
			}
			set	{ 
				BeforeChange();
				if (_serverRetries == value) return; 
				_serverRetries = value;
				OnFormatChanged("ServerRetries");
			}
		}
		
		public CodeAlgorithm CodeAlgorithm
		{
			get	{ 
				// Maps NotSet to ActivationCode, so callers never see NotSet even though the field
				// may hold it.
				if (_algorithm != ZaltaVex.Licensing.v3.CodeAlgorithm.NotSet) return _algorithm;
				return ZaltaVex.Licensing.v3.CodeAlgorithm.ActivationCode;
			}
			set	{ 
				BeforeChange();
				if (_algorithm == value) return; 
				_algorithm = value;
				OnFormatChanged("CodeAlgorithm");
			}
		}
		
		public string CodeMask
		{
			get	{ 
				return _mask; 
			}
			set	{ 
				BeforeChange();
				if (_mask == value) return; 
				_mask = value;
				OnFormatChanged("CodeMask");
			}
		}
		
		public bool AutoActivate
		{
			get	{ 
				return _autoActivate; 
			}
			set	{ 
				BeforeChange();
				if (_autoActivate == value) return; 
				_autoActivate = value;
				OnFormatChanged("AutoActivate");
			}
		}
		
		/// <summary>
		/// True when any profile holds activation data, even if none matches this machine; Validate
		/// uses this to report a mismatch rather than a missing activation.
		/// </summary>
		public bool HasActivated
		{
			get
			{
				foreach (ActivationProfile profile in _profiles)
				{
					if (profile.Hash != null || profile.UnlockHash != null)
						return true;
				}
				return false;
			}
		}
		
		public string LogoResource
		{
			get	{ 
				return _logo; 
			}
			set	{ 
				BeforeChange();
				if (_logo == value) return; 
				// The resource is checked before the field is assigned, so if the check throws,
				// the old value is kept.
				ResourceChecker.ResolveResource(value, true);
				_logo = value;
				OnFormatChanged("LogoResource");
			}
		}
		
		public int ContinueDelay
		{
			get	{ 
				return _continue; 
			}
			set	{ 
				BeforeChange();
				// The value is checked against zero before the equality test; 0 is the default and
				// is not written to XML.
				ArgumentChecker.GreaterThanOrEqual(value, 0, "ContinueDelay");
				if (_continue == value) return; 
				_continue = value;
				OnFormatChanged("ContinueDelay");
			}
		}
		
		public bool HideExtendButton
		{
			get	{ 
				return _hideExtend; 
			}
			set	{ 
				BeforeChange();
				if (_hideExtend == value) return; 
				_hideExtend = value;
				OnFormatChanged("HideExtendButton");
			}
		}
		
		public bool HideManualButton
		{
			get	{ 
				return _hideManual; 
			}
			set	{ 
				BeforeChange();
				if (_hideManual == value) return; 
				_hideManual = value;
				OnFormatChanged("HideManualButton");
			}
		}
		
		public bool CanActivateByCode
		{
			get	{ 
				return _canActivate; 
			}
			set	{ 
				BeforeChange();
				if (_canActivate == value) return; 
				_canActivate = value;
				OnFormatChanged("CanActivateByCode");
			}
		}
		
		public bool CanDeactivate
		{
			get	{ 
				return _canDeactivate; 
			}
			set	{ 
				BeforeChange();
				if (_canDeactivate == value) return; 
				_canDeactivate = value;
				OnFormatChanged("CanDeactivate");
			}
		}
		
		public bool CanDeactivateWithoutServer
		{
			get	{ 
				return _canDeactOnline; 
			}
			set	{ 
				BeforeChange();
				if (_canDeactOnline == value) return; 
				_canDeactOnline = value;
				OnFormatChanged("CanDeactivateWithoutServer");
			}
		}
		
		public bool DontValidateChildrenWhenActivated
		{
			get	{ 
				return _noSubchecks; 
			}
			set	{ 
				BeforeChange();
				if (_noSubchecks == value) return; 
				_noSubchecks = value;
				OnFormatChanged("DontValidateChildrenWhenActivated");
			}
		}
		
		public ActivationProfile ActiveProfile
		{
			get	{ 
				return _profile; 
			}
		}
		
		/// <summary>
		/// Returns the newest UnlockDate across all profiles, or DateTime.MinValue when the
		/// collection is empty or no date is later than that.
		/// </summary>
		public DateTime LastActivated
		{
			get
			{
				DateTime max = DateTime.MinValue;
				foreach (ActivationProfile profile in _profiles)
				{
					if (profile.UnlockDate > max)
						max = profile.UnlockDate;
				}
				return max;
			}
		}

		public override ValidationResult Validate(LicenseContext context)
		{
			// A stored profile that already matches makes the limit pass, and child limits run
			// only when DontValidateChildrenWhenActivated is false.
			if (TryMatchProfile(context))
			{
				if (_noSubchecks)
					return ValidationResult.Valid;
				else
					return base.Validate(context);
			}
			else
			{
				ValidationResult res = TryActivateFromContext(context);
				// Retry from a server is passed straight up so the caller can repeat the
				// validation.
				if (res == ValidationResult.Retry) return res;
				if (res == ValidationResult.Valid)
				{
					// _success is true only if a profile really matched during activation; when
					// Valid came from RequiresChildActivation, the child limits still run through
					// base.Validate.
					if (_noSubchecks && _success)
						return ValidationResult.Valid;
					else if (LicenseXmlHelper.IsNetCF && (bool)context.GlobalValues["skipForm"])
						return ValidationResult.Valid;
					else
						return base.Validate(context);
				}
				else if (HasActivated)
				{
					// Activation data exists but fits no profile for this machine, so the error is
					// a mismatch, not a missing activation.
					return context.AddRecord("E_MachineMismatch", this);
				}
				else
					return context.AddRecord("E_MachineNotActivated", this);
			}
		}

		public override ValidationResult Granted(LicenseContext context)
		{
			return base.Granted (context);
		}

		public override ConnectionMode Peek(LicenseContext context)
		{
			return base.Peek (context);
		}

		/// <summary>
		/// Profiles are tried in collection order and the first match wins; on no match _success
		/// and _profile keep their earlier values.
		/// </summary>
		protected bool TryMatchProfile(LicenseContext context)
		{
			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.Matches(context))
				{
					_success = true;
					_profile = profile;
					return true;
				}
			}
			return false;
		}

		public ValidationResult TryActivateFromContext(LicenseContext context)
		{
			try
			{
				foreach (ActivationProfile profile in _profiles)
				{
					if (profile.Hash != null || profile.UnlockHash != null)
						profile.HasActivated(context, true);
				}
				// The flag lives only for the duration of the attempt; the finally block clears it
				// on every return and on exceptions.
				context.GlobalValues["Activating"] = "true";
				// Only web contexts that are neither internal nor AllowNothing try to activate
				// here; all other contexts fall through to Invalid.
				if (!context.AllowNothing && !context.Internal && context.Web)
				{
					context.GlobalValues["skipForm"] = true;
					// The key is prefixed with LimitId so several activation limits in one license
					// do not overwrite each other's entry.
					context.GlobalValues[LimitId + ".AttachedToWeb"] = this;
					if (!string.IsNullOrEmpty(context.RequestParams.UnlockCode))
					{
						// The code is tried against the first profile and then against the others,
						// so a code for any stored profile is accepted.
						if (MatchesActivationCode(context, context.RequestParams.UnlockCode, Profiles[0]))
						{
							if (TryMatchProfile(context))
							{
								context.GlobalValues["SuccessActivation"] = true;
								FormShown = true;
								return ValidationResult.Valid;
							}
							else if (RequiresChildActivation(context))
							{
								return ValidationResult.Valid;
							}
						}
					}
					else if (context.RequestParams.HasActivationCode)
					{
						// A request that says it has an activation code goes to the activation
						// servers, starting from the first profile.
						return ActivateWithProfile(context, true, Profiles[0]);
					}
					else if (RequiresChildActivation(context))
					{
						return ValidationResult.Valid;
					}
				}
			}
			finally
			{
				context.GlobalValues["Activating"] = null;
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Reads "__activate" from the query string and acts only when it starts with LimitId. One
		/// comma-separated part starts server activation with no preset profile. Three or more
		/// parts pass parts[1] as the unlock code and parse parts[2] as a profile reference id. Any
		/// other count gives Invalid.
		/// </summary>
		protected virtual ValidationResult HandleAspNetActivationRequest(LicenseContext context)
		{
			string act_id = context.GetHttpContext().Request.QueryString["__activate"];
			if (act_id != null && act_id.StartsWith(LimitId))
			{
				string[] parts = act_id.Split(new char[] {','});
				if (parts.Length == 1)
					return ActivateWithProfile(context, true, null);
				else if (parts.Length >= 3)
				{
					string id = parts[1];
					string code = parts[2];
					ActivationProfile profile = null;
					try
					{
						// A non-numeric or out-of-range value makes Int32.Parse throw, and the
						// exception becomes a validation record.
						int refId = Int32.Parse(code);
						foreach (ActivationProfile prof in _profiles)
						{
							if (prof.ReferenceId == refId)
							{
								profile = prof;
								break;
							}
						}
					}
					catch (Exception ex)
					{
						return context.AddRecord(ValidationRecord.ForException(ex), this);
					}
					// A reference id that no profile has gives Invalid without adding a record.
					if (profile == null)
						return ValidationResult.Invalid;
					if (MatchesActivationCode(context, id, profile))
						return ValidationResult.Valid;
					return context.AddRecord("E_ActivationCodeInvalid", this);
				}
				return ValidationResult.Invalid;
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Wraps the profile in an object array so the same private overload can also serve as the
		/// ExtensionValidationDelegate in BeginActivate.
		/// </summary>
		public ValidationResult ActivateWithProfile(LicenseContext context, bool show, ActivationProfile profile)
		{
			return ActivateWithProfile(context, show, new object[] { profile });
		}

		private ValidationResult ActivateWithProfile(LicenseContext context, bool show, object[] parameters)
		{
			// All server failures gather as sub-records under this one record, which is logged
			// only when show is true.
			ValidationRecord record = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (_servers.Count == 0)
				{
					record.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// The profile is taken from the argument, then from the context's
					// ActiveProfile, then from the candidates.
					ActivationProfile profile = parameters[0] as ActivationProfile;
					if (profile == null)
						profile = context.GlobalValues["ActiveProfile"] as ActivationProfile;
					if (profile == null)
					{
						ActivationProfileCollection grid = GetCandidateProfiles();
						if (grid.Count > 0 && context.GlobalValues["ActiveProfile"] == null)
						{
							// Several candidates with UI allowed give Canceled, leaving the choice
							// to the UI; no candidates leave the profile null.
							if (grid.Count == 1 || !context.AllowUI)
								profile = grid[0];
							else
								return ValidationResult.Canceled;
						}
					}
					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// The server receives the reference id as text, or null when no profile was
					// chosen.
					values["ActiveProfile"] = profile != null ? profile.ReferenceId.ToString() : null;
					// Servers are tried in listed order; the first success ends the loop, and each
					// failure adds a sub-record tagged with its address.
					foreach (string uri in _servers)
					{
						ServerResult res = context.SendRequestToServer("ACTIVATE", uri, this, null, values, false);
						if (res.Success)
						{
							if (res.Retry)
								return ValidationResult.Retry;

							// The server returns a license copy; this limit's counterpart in it is
							// found by LimitId.
							ActivationLimit arlimit = res.CopyLicense.Limits.FindById(LimitId) as ActivationLimit;
							if (arlimit != null)
							{
								ActivationProfile latest = null;
								foreach (ActivationProfile p in arlimit.Profiles)
								{
									// The returned profile with the latest UnlockDate is chosen;
									// on equal dates the earlier one is kept.
									if (latest == null || latest.UnlockDate < p.UnlockDate)
										latest = p;
								}
								ActivationProfile current = null;
								foreach (ActivationProfile prof in _profiles)
								{
									// The local profile is paired with the returned one by
									// reference id; if several share that id, the last one wins.
									if (prof._referenceId == latest._referenceId)
										current = prof;
								}
								if (current != null)
								{
									// The profile data and the license signature are both replaced
									// inside the shared lock.
									lock (LicenseLocks.SyncRoot)
									{
										current.CopyPropertiesFrom(latest);
										License.Signature = res.CopyLicense.Signature;
									}
									context.GlobalValues["Activating"] = "true";
									// The copied data must now match this machine; otherwise a
									// mismatch sub-record is added and the attempt fails.
									if (!TryMatchProfile(context))
									{
										record.SubRecords.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
										if (show) context.Log(record);
										return ValidationResult.Invalid;
									}
									return ValidationResult.Valid;
								}
							}
							// When the returned license has no such limit or no local profile with
							// that id, the whole returned license is merged in.
							return context.MergeLicense(res.CopyLicense.LicenseFile, res.CopyLicense.LicenseId);
						}
						else
						{
							SecureLicenseException ex = res.Exception as SecureLicenseException;
							// A SecureLicenseException is shown by its ErrorId unless full errors
							// are requested; any other failure is shown as an unexpected error
							// with the exception attached.
							if (ex == null || context.RequestParams.ShowFullErrors)
								record.SubRecords.Add("E_UnexpectedErrorFromServer", this, res.Exception, ErrorSeverity.High, uri);
							else
								record.SubRecords.Add(ex.ErrorId, this, null, ErrorSeverity.High, uri);
						}
					}
				}
			}
			catch (ThreadAbortException ex)
			{
				// An abort of the worker thread is recorded with low severity.
				record.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			if (show) context.Log(record);
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Runs server activation through an ExtensionOperation, which receives the callback.
		/// </summary>
		public ExtensionOperation BeginActivate(LicenseContext context, bool show, ActivationProfile profile, EventHandler callback)
		{
			return new ExtensionOperation(new ExtensionValidationDelegate(ActivateWithProfile), context, show, new object[] { profile }, callback);
		}

		/// <summary>
		/// Returns true at once if the given profile accepts the code. If another profile accepts
		/// it instead, the result depends on whether any profile then matches this machine. If none
		/// accepts it, the result is false.
		/// </summary>
		public bool MatchesActivationCode(LicenseContext context, string unlockCode, ActivationProfile profile)
		{
			if (!profile.Activate(context, unlockCode))
			{
				foreach (ActivationProfile prof in _profiles)
				{
					if (prof != profile && prof.Activate(context, unlockCode))
					{
						return TryMatchProfile(context);
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Child activation is needed only when this limit has child limits, at least one of them
		/// is an IExtendableLimit, and base.Peek reports neither Online nor Offline.
		/// </summary>
		public bool RequiresChildActivation(LicenseContext context)
		{
			if (!HasChildLimits)
				return false;
			Limit[] limits = Limits.Find(typeof(IExtendableLimit), true);
			if (limits == null || limits.Length == 0)
				return false;
			ConnectionMode res = base.Peek(context);
			if (res == ConnectionMode.Online || res == ConnectionMode.Offline)
				return false;
			return true;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(LicenseContext context, bool show, DeactivationPhase phase)
		{
			return Deactivate(context, show, new object[] { phase });
		}

		private ValidationResult Deactivate(LicenseContext context, bool show, object[] parameters)
		{
			// With deactivation turned off, the call fails, and the error record is added only
			// when show is true.
			if (!_canDeactivate)
			{
				if (show) context.AddRecord("E_CannotDeactivate", this, null, ErrorSeverity.High);
				return ValidationResult.Invalid;
			}
			try
			{
				DeactivationPhase phase = (DeactivationPhase)parameters[0];
				if (phase == DeactivationPhase.Commit) ClearActivations();
				// A failure at the servers blocks only a Precheck, and only when
				// CanDeactivateWithoutServer is false; in Commit the local data is cleared and
				// saved either way. With no servers, the server step is skipped.
				if (_servers.Count > 0 && DeactivateAtServers(context, show, phase) != ValidationResult.Valid && phase == DeactivationPhase.Precheck && !_canDeactOnline)
					return ValidationResult.Invalid;
				if (phase == DeactivationPhase.Commit)
					License.Save();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return ValidationResult.Valid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ExtensionOperation BeginDeactivate(LicenseContext context, bool show, DeactivationPhase phase, EventHandler callback)
		{
			return new ExtensionOperation(new ExtensionValidationDelegate(Deactivate), context, show, new object[] { phase }, callback);
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateAtServers(LicenseContext context, bool show, DeactivationPhase phase)
		{
			return DeactivateAtServers(context, show, new object[] { phase });
		}

		private ValidationResult DeactivateAtServers(LicenseContext context, bool show, object[] parameters)
		{
			// Failures gather as sub-records; when show is true, only the record's message is
			// displayed.
			ValidationRecord record = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (!_canDeactivate)
				{
					record.SubRecords.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
				}
				else if (_servers.Count == 0)
				{
					record.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// The confirmation code is computed once, kept in
					// DeactivationService.LastConfirmationCode, and sent unchanged to every server
					// along with the phase name.
					DeactivationService.LastConfirmationCode = context.CalculateConfirmationCode(this);
					values["ConfirmationCode"] = DeactivationService.LastConfirmationCode;
					values["DeactivationPhase"] = ((DeactivationPhase)parameters[0]).ToString();
					foreach (string uri in _servers)
					{
						ServerResult res = context.SendRequestToServer("DEACTIVATE", uri, this, null, values, false);
						if (res.Success)
						{
							// The first server that succeeds ends the loop; the other servers are
							// not contacted.
							return ValidationResult.Valid;
						}
						else
						{
							SecureLicenseException ex = res.Exception as SecureLicenseException;
							if (ex == null || context.RequestParams.ShowFullErrors)
								record.SubRecords.Add("E_UnexpectedErrorFromServer", this, res.Exception, ErrorSeverity.High, uri);
							else
								record.SubRecords.Add(ex.ErrorId, this, res.Exception, ErrorSeverity.High, uri);
						}
					}
				}
			}
			catch (ThreadAbortException ex)
			{
				record.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			if (show) DeactivationService.ShowExceptionInformation(record.Message, context, true);
			return ValidationResult.Invalid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ExtensionOperation BeginDeactivateAtServers(LicenseContext context, bool show, DeactivationPhase phase, EventHandler callback)
		{
			return new ExtensionOperation(new ExtensionValidationDelegate(DeactivateAtServers), context, show, new object[] { phase }, callback);
		}

		/// <summary>
		/// Returns null when IsRedistributable is true. Otherwise each profile adds up to two
		/// entries: its server activation id with an "SC." prefix and its unlock code with a "UC."
		/// prefix. Profiles with neither add nothing.
		/// </summary>
		internal string[] GetActivationIds()
		{
			if (ArgumentChecker.IsRedistributable())
				return null;
			ArrayList list = new ArrayList();
			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.ServerActivationId != null)
					list.Add("SC." + profile.ServerActivationId);
				if (profile.UnlockCode != null)
					list.Add("UC." + profile.UnlockCode);
			}
			return list.ToArray(typeof(string)) as string[];
		}
		
		/// <summary>
		/// Resets the match flag and has every profile drop its unlock data, so the next Validate
		/// cannot match until the machine is activated again.
		/// </summary>
		public void ClearActivations()
		{
			_success = false;
			string[] scopes = null;
			StringCollection stored = new StringCollection();
			if (scopes != null && scopes.Length > 0)
				stored.AddRange(scopes);
			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.UnlockCode != null)
					stored.Remove("UC." + profile.UnlockCode);
				if (profile.ServerActivationId != null)
					stored.Remove("SC." + profile.ServerActivationId);
				profile.ClearUnlockData();
			}
			if (stored.Count > 0)
			{
				scopes = new string[stored.Count];
				stored.CopyTo(scopes, 0);
			}
		}

		internal void NotifyProfileChanged(LicenseContext context, ActivationProfile profile)
		{
			ArgumentChecker.IsRedistributable();
		}

		protected override bool WriteToXml(XmlWriter writer, SourceMode signing)
		{
			// With more than one profile, every profile must list the same number of hardware
			// entries as the first, with the same types in the same order; otherwise an exception
			// is thrown before anything is written.
			if (_profiles.Count > 1)
			{
				ActivationProfile p1 = _profiles[0] as ActivationProfile;
				for (int i = 1; i < _profiles.Count; i++)
				{
					ActivationProfile p2 = _profiles[i] as ActivationProfile;
					if (p2.Hardware.Count != p1.Hardware.Count)
						throw new SecureLicenseException("E_HardwareListInconsistent");
					for (int j = 0; j < p1.Hardware.Count; j++)
					{
						if (p1.Hardware[j].Type != p2.Hardware[j].Type)
							throw new SecureLicenseException("E_HardwareListInconsistent");
					}
				}
			}
			// All of this limit's attributes are written before base.WriteToXml and the Profile
			// and Server elements, because XmlWriter cannot add attributes once element content
			// has been written.
			if (!_canActivate)
				writer.WriteAttributeString("canActivateByCode", "false");
			if (_canDeactivate)
				writer.WriteAttributeString("canDeactivate", "true");
			if (_canDeactOnline)
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");
			if (_showForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int)_showForm).ToString());
			if (_hideExtend)
				writer.WriteAttributeString("hideExtendButton", "true");
			if (_hideManual)
				writer.WriteAttributeString("hideManualButton", "true");
			if (!_noSubchecks)
				writer.WriteAttributeString("dontValidateChildren", "false");
			if (_autoActivate)
				writer.WriteAttributeString("autoActivate", "true");
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			// Both ActivationCode and NotSet are left out. Reading the XML back then yields
			// NotSet, which the getter still reports as ActivationCode.
			if (_algorithm != ZaltaVex.Licensing.v3.CodeAlgorithm.ActivationCode && _algorithm != ZaltaVex.Licensing.v3.CodeAlgorithm.NotSet)
				writer.WriteAttributeString("algorithm", ((int)_algorithm).ToString());
			if (_mask != null)
				writer.WriteAttributeString("codeMask", _mask);
			if (_continue != 0)
				writer.WriteAttributeString("continueDelay", _continue.ToString());
			if (_logo != null)
				writer.WriteAttributeString("logoResource", _logo.ToString());
			if (!base.WriteToXml(writer, signing))
				return false;
			// Profiles are written before servers; ReadFromXml accepts the two element kinds in
			// any order.
			foreach (ActivationProfile profile in _profiles)
				profile.WriteToXml(writer, signing);
			foreach (string server in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseXmlHelper.FormatText(server));
				writer.WriteEndElement();
			}
			return true;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every attribute falls back to the same default as the field initializer, so writing
			// an object and reading it back restores the same settings.
			_canActivate = reader.GetAttribute("canActivateByCode") != "false";
			_canDeactivate = reader.GetAttribute("canDeactivate") == "true";
			_canDeactOnline = reader.GetAttribute("canDeactivateWithoutServer") == "true";
			_hideExtend = reader.GetAttribute("hideExtendButton") == "true";
			_hideManual = reader.GetAttribute("hideManualButton") == "true";
			_noSubchecks = reader.GetAttribute("dontValidateChildren") != "false";
			_mask = reader.GetAttribute("codeMask");
			// Both collections are emptied before the child elements are read, so a second read
			// replaces the contents instead of adding to them.
			_profiles.Clear();
			_autoActivate = reader.GetAttribute("autoActivate") == "true";
			_servers.Clear();
			string val = reader.GetAttribute("serverRetries");
			if (val != null)
				_serverRetries = LicenseXmlHelper.ConvertTextToInt32(val);
			else
				_serverRetries = 0;
			val = reader.GetAttribute("algorithm");
			if (val != null)
				_algorithm = (CodeAlgorithm)LicenseXmlHelper.ConvertTextToInt32(val);
			else
				_algorithm = ZaltaVex.Licensing.v3.CodeAlgorithm.NotSet;
			val = reader.GetAttribute("shouldShowForm");
			if (val != null)
				_showForm = (ShowFormOption)LicenseXmlHelper.ConvertTextToInt32(val);
			else
				_showForm = ShowFormOption.Always;
			val = reader.GetAttribute("continueDelay");
			if (val != null)
				_continue = LicenseXmlHelper.ConvertTextToInt32(val);
			else
				_continue = 0;
			_logo = LicenseXmlHelper.DoubleText(reader.GetAttribute("logoResource"));
			// Attributes are read while the reader still sits on this element, before
			// base.ReadFromXml and the loop below move it.
			if (!base.ReadFromXml(reader))
				return false;
			if (!reader.IsEmptyElement)
			{
				reader.Read();
				// Handles Profile, Server and nested Limit elements and skips unknown ones. The
				// first node that is not a start element, normally the closing tag, is consumed
				// and ends the loop.
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						string tagName = reader.Name;
						switch (tagName)
						{
							case "Profile":
								ActivationProfile profile = new ActivationProfile();
								if (!profile.ReadFromXml(reader)) return false;
								_profiles.Add(profile);
								break;
							case "Server":
								val = reader.GetAttribute("address");
								// A Server element without an address makes the whole read fail.
								if (val == null)
									return false;
								_servers.Add(LicenseXmlHelper.DoubleText(val));
								// Moves past the Server element, which holds only its address
								// attribute.
								reader.Read();
								break;
							case "Limit":
								if (!ReadSubLimit(reader))
									return false;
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
				reader.Read();
			// Keeps at least one profile, as the constructor does, so code that uses Profiles[0]
			// always finds one.
			if (_profiles.Count == 0)
				_profiles.Add(new ActivationProfile());
			return true;
		}

		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			// The profile and server collections are frozen together with the limit itself.
			_profiles.MakeReadOnly();
			_servers.MakeReadOnly();
		}
		
		/// <summary>
		/// Builds the activation help text from three parts: how to get help, what activation
		/// unlocks, and whether child limits must be met. The help part depends on whether manual
		/// code entry is shown and servers exist, picking text for email, telephone or both from
		/// the configuration. A null limit gives no contact text and the immediate-activation text.
		/// </summary>
		public static string GetAboutText(ActivationLimit limit, LicenseContext context)
		{
			string contact = null;
			if (limit != null)
			{
				if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0)
				{
					if (context.ConfigurationSource.ContactEmail != null && context.ConfigurationSource.ContactTelephone != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationTelephoneEmailOnline");
					else if (context.ConfigurationSource.ContactEmail != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationEmailOnline");
					else if (context.ConfigurationSource.ContactTelephone != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationTelephoneOnline");
				}
				else if (limit.CanActivateByCode && !limit.HideManualButton)
				{
					if (context.ConfigurationSource.ContactTelephone != null && context.ConfigurationSource.ContactEmail != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationTelephoneEmail");
					else if (context.ConfigurationSource.ContactEmail != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationEmail");
					else if (context.ConfigurationSource.ContactTelephone != null)
						contact = ResourceStrings.JustGetString("UI_AboutActivationTelephone");
				}
				else if (limit.Servers.Count > 0)
					contact = ResourceStrings.JustGetString("UI_AboutActivationOnline");
			}
			StringBuilder props = new StringBuilder();
			string requiredMsg = null;
			// A null limit or one that needs no child activation gives the immediate-activation
			// text; otherwise each top-level child IExtendableLimit adds its description.
			if (limit == null || !limit.RequiresChildActivation(context))
				props.Append(ResourceStrings.JustGetString("UI_AboutActivationImmediately", context.ConfigurationSource.ProductName));
			else
			{
				requiredMsg = ResourceStrings.JustGetString("UI_AboutActivationToActivate", context.ConfigurationSource.ProductName);
				string connstr = limit.License.Limits.FindFirst(typeof(OrLimit), true) == null ? ResourceStrings.JustGetString("M_Or") : ResourceStrings.JustGetString("M_And");
				
				foreach (object child in limit.Limits.GetTopLevel())
				{
					IExtendableLimit extendable = child as IExtendableLimit;
					if (extendable == null)
						continue;
					// Descriptions are joined by a connector word with spaces around it; for
					// children A and B the text reads "A <connector> B".
					if (props.Length > 0)
					{
						props.Append(' ');
						props.Append(connstr);
						props.Append(' ');
					}
					props.Append(extendable.GetUseDescription(context));
				}
			}
			return ResourceStrings.JustGetString("UI_AboutActivationRequiredSummary", props, requiredMsg, contact);
		}
		
		/// <summary>
		/// Keeps profiles whose MachineType is Any or equals this machine's type. The head starts
		/// as the first such profile. A later non-empty profile with strictly fewer hardware
		/// differences replaces it, and the head is moved to index 0. Example: P1 empty, P2 with 3
		/// differences, P3 with 1 gives P3, P1, P2.
		/// </summary>
		public ActivationProfileCollection GetCandidateProfiles()
		{
			ActivationProfileCollection col = new ActivationProfileCollection();
			ActivationProfile empty = null;
			int diff = int.MaxValue;
			foreach (ActivationProfile profile in Profiles)
			{
				if (profile.MachineType == MachineType.Any || profile.MachineType == MachineIdentity.MachineType)
				{
					col.Add(profile);
					if (empty == null)
					{
						empty = profile;
						if (!empty.IsEmpty)
							diff = MachineIdentity.CalculateDifferences(profile.Hash, profile.GetList(), false);
					}
					else if (!profile.IsEmpty)
					{
						int d = MachineIdentity.CalculateDifferences(profile.Hash, profile.GetList(), false);
						if (d < diff)
						{
							diff = d;
							empty = profile;
						}
					}
				}
			}
			if (empty != null)
			{
				col.Remove(empty);
				col.Insert(0, empty);
			}
			return col;
		}
	}
}
