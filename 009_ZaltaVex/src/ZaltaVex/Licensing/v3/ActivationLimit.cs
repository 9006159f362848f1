/*
 * Models the activation requirement of a license: a set of machine activation profiles, a list of
 * activation servers, and flags for the activation form and deactivation. Validate first tries to
 * match a stored profile against the current context. If none matches, ValidateLocally checks the
 * existing activations and, in some contexts, tries an activation code, a manual server activation
 * or extension through child limits. Server activation and deactivation post to each configured
 * server in turn until one succeeds, and collect per-server failures into one ValidationRecord.
 * WriteContent and ReadContent persist the settings as XML attributes, followed by Profile, Server
 * and child Limit elements. TryMatchProfile is the only place that sets the activated flag to true
 * and records the active profile.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using ZaltaVex.Licensing.v3;
using System.Collections;
using System.Collections.Specialized;

namespace ZaltaVex.Licensing.v3  {
	[Serializable()]
	internal class ActivationLimit : SuperFormLimit, IServerLimit {
		/// <summary>
		/// Always is the default. WriteContent omits the attribute for it, and ReadContent restores
		/// it when the attribute is absent.
		/// </summary>
		private ShowFormOption __shouldShowForm = ShowFormOption.Always;
		private ActivationProfileCollection __profiles = new ActivationProfileCollection();
		private UriCollection __servers = new UriCollection();
		/// <summary>
		/// Zero is the default, and WriteContent writes the value only when it is greater than
		/// zero.
		/// </summary>
		private int __serverRetries;
		/// <summary>
		/// NotSet means no algorithm was chosen, and the CodeAlgorithm getter reports it as
		/// ActivationCode.
		/// </summary>
		private CodeAlgorithm __codeAlgorithm;
		private string __codeMask;
		private bool __autoActivate;
		/// <summary>
		/// Set to true only by TryMatchProfile and reset to false by SaveActivationCodes. Validate
		/// reads it to decide whether child limits may be skipped.
		/// </summary>
		private bool __isActivated;
		private string __logoResource;
		private int __continueDelay;
		private bool __hideExtendButton;
		private bool __hideManualButton;
		/// <summary>
		/// Defaults to true. Only a false value is persisted, as canActivateByCode="false".
		/// </summary>
		private bool __canActivateByCode = true;
		private bool __canDeactivate;
		private bool __canDeactivateWithoutServer;
		/// <summary>
		/// Defaults to true, so that child limits are not validated once a profile matches. Only a
		/// false value is persisted.
		/// </summary>
		private bool __dontValidateChildren = true;
		/// <summary>
		/// The profile that last passed IsValid in TryMatchProfile, and null until one does.
		/// </summary>
		private ActivationProfile __activeProfile;

		/// <summary>
		/// The handler is attached before the first profile is added, so the default profile also
		/// gets a reference id and a back-reference to this limit. The profile collection therefore
		/// never starts empty.
		/// </summary>
		public ActivationLimit() {
			__profiles.Changed += new FeatureEventHandler(profiles_changed);
			__profiles.AddProfile(new ActivationProfile());
			__servers.Changed += new FeatureEventHandler(__servers_Changed);
		}
		

		private void __servers_Changed(object sender, CollectionChangeArgs e) {
			OnChanged(sender, "Servers", e);
		}

		/// <summary>
		/// Handles every change to the profile collection. Only Add gets extra work, and the change
		/// is always forwarded to listeners and, when the limit belongs to a license, to that
		/// license.
		/// </summary>
		private void profiles_changed(object sender, CollectionChangeArgs e) {
			switch (e.Action) {
				case CollectionChangeAction.Add:
					ActivationProfile profile = e.Element as ActivationProfile;
					// A reference id of 0 means no id has been assigned yet. The new id is one
					// more than the largest id in the collection. For example, with other profiles
					// at ids 2 and 5 the new profile gets 6.
					if (profile._referenceId == 0) {
						int nextId = 0; //Max + 1

						foreach (ActivationProfile p2 in __profiles) {
							if (p2._referenceId >= nextId)
								nextId = p2._referenceId + 1;
						}

						profile._referenceId = nextId;
					}
					// Profiles added from XML in ReadContent also pass through here, so each
					// profile always points back to its owning limit.
					profile._limit = this;
					break;
			}
			this.OnChanged(sender, "Profiles", e);
			if (License != null)
				License.RegisterLimitChanged(e);
		}

		public override string Description {
			get {
				return LicenseLog.Format("M_ActivationLimitDescription");
			}
		}

		public override string Name {
			get {
				return "Activation";
			}
		}

		public ShowFormOption ShouldShowForm {
			get {
				return __shouldShowForm;
			}
			set {
				// Every setter calls CheckHasInstance before changing state, and raises OnChanged
				// only when the value actually differs.
				CheckHasInstance();
				if (__shouldShowForm != value) {
					__shouldShowForm = value;
					OnChanged("ShouldShowForm");
				}
			}
		}


		public ActivationProfileCollection Profiles {
			get {
				return __profiles;
			}
		}


		public UriCollection Servers {
			get {
				return __servers;
			}
		}

		public int ServerRetries {
			get {
				return __serverRetries;
			}
			set {
				CheckHasInstance();
				if (__serverRetries != value) {
					__serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		public CodeAlgorithm CodeAlgorithm {
			get {
				// Because NotSet reads back as ActivationCode, and WriteContent omits both values,
				// either setting round-trips to the same effective algorithm.
				if (__codeAlgorithm != CodeAlgorithm.NotSet)
					return __codeAlgorithm;
				else
					return ZaltaVex.Licensing.v3.CodeAlgorithm.ActivationCode;
			}
			set {
				CheckHasInstance();
				if (__codeAlgorithm != value) {
					__codeAlgorithm = value;
					OnChanged("CodeAlgorithm");
				}
			}
		}

		public string CodeMask {
			get {
				return __codeMask;
			}
			set {
				CheckHasInstance();
				if (__codeMask != value) {
					__codeMask = value;
					OnChanged("CodeMask");
				}
			}
		}

		public bool AutoActivate {
			get {
				return __autoActivate;
			}
			set {
				CheckHasInstance();
				if (__autoActivate != value) {
					__autoActivate = value;
					OnChanged("AutoActivate");
				}
			}
		}


		/// <summary>
		/// A profile counts as activated when it holds either a machine Hash or an UnlockHash. The
		/// property is true as soon as one such profile is found.
		/// </summary>
		public bool HasActivated {
			get {
				foreach (ActivationProfile profile in __profiles) {
					if (profile.Hash == null && profile.UnlockHash == null)
						continue;

					return true;
				}
				return false;
			}

		}

		public string LogoResource {
			get {
				return __logoResource;
			}
			set {
				CheckHasInstance();
				if (__logoResource != value) {
					// The name is validated before it is stored, so a rejected name leaves the
					// previous value in place.
					Checksum.ValidateResourceName(value, true);
					__logoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		public int ContinueDelay {
			get {
				return __continueDelay;
			}
			set {
				CheckHasInstance();
				// Negative delays are rejected even when they equal the current value, because the
				// check runs before the comparison.
				Guard.ThrowIfLessThan(value, 0, "ContinueDelay");
				if (__continueDelay != value) {
					__continueDelay = value;
					OnChanged("ContinueDelay");
				}
			}
		}

		public bool HideExtendButton {
			get {
				return __hideExtendButton;
			}
			set {
				CheckHasInstance();
				if (__hideExtendButton != value) {
					__hideExtendButton = value;
					OnChanged("HideExtendButton");
				}
			}
		}

		public bool HideManualButton {
			get {
				return __hideManualButton;
			}
			set {
				CheckHasInstance();
				if (__hideManualButton != value) {
					__hideManualButton = value;
					OnChanged("HideManualButton");
				}
			}
		}

		public bool CanActivateByCode {
			get {
				return __canActivateByCode;
			}
			set {
				CheckHasInstance();
				if (__canActivateByCode != value) {
					__canActivateByCode = value;
					OnChanged("CanActivateByCode");
				}
			}
		}

		public bool CanDeactivate {
			get {
				return __canDeactivate;
			}
			set {
				CheckHasInstance();
				if (__canDeactivate != value) {
					__canDeactivate = value;
					OnChanged("CanDeactivate");
				}
			}
		}

		public bool CanDeactivateWithoutServer {
			get {
				return __canDeactivateWithoutServer;
			}
			set {
				CheckHasInstance();
				if (__canDeactivateWithoutServer != value) {
					__canDeactivateWithoutServer = value;
					OnChanged("CanDeactivateWithoutServer");
				}
			}
		}

		public bool DontValidateChildrenWhenActivated {
			get {
				return __dontValidateChildren;
			}
			set {
				CheckHasInstance();
				if (__dontValidateChildren != value) {
					__dontValidateChildren = value;
					OnChanged("DontValidateChildrenWhenActivated");
				}
			}
		}

		public ActivationProfile ActiveProfile {
			get {
				return __activeProfile;
			}
		}

		/// <summary>
		/// Returns the latest UnlockDate across all profiles, or DateTime.MinValue when no profile
		/// has a later date.
		/// </summary>
		public DateTime LastActivated {
			get {
				DateTime d = DateTime.MinValue;

				foreach (ActivationProfile profile in __profiles) {
					if (profile.UnlockDate > d)
						d = profile.UnlockDate;
				}

				return d;
			}
		}

		/// <summary>
		/// A stored profile that matches wins outright. Otherwise the result of ValidateLocally
		/// decides the outcome. Retry is passed straight through. Valid skips the child limits when
		/// DontValidateChildrenWhenActivated is on and a profile matched during ValidateLocally.
		/// Any other result becomes an error.
		/// </summary>
		public override ValidationResult Validate(LicenseContext2 context) {
			if (this.TryMatchProfile(context)) {
				if (__dontValidateChildren)
					return ValidationResult.Valid;
				return base.Validate(context);
			}

			ValidationResult dialogResult = ValidateLocally(context);
			switch (dialogResult) {
				case ValidationResult.Retry:
					return dialogResult;
				case ValidationResult.Valid:
					if (__dontValidateChildren && __isActivated) {
						return ValidationResult.Valid;
					}

					// Child limits are validated unless both the runtime-wide SkipFormValidation
					// setting and the per-context skipForm value are true.
					if (!RuntimeInfo.SkipFormValidation)
						return base.Validate(context);
					if (!((bool)context.ValidationValues["skipForm"]))
						return base.Validate(context);

					return ValidationResult.Valid;
			}


			// The error depends on whether any profile holds activation data. With such data, the
			// machine no longer matches. Without it, the machine was never activated.
			if (HasActivated)
				return context.AddError("E_MachineMismatch", this);
			else
				return context.AddError("E_MachineNotActivated", this);
		}

		public override ValidationResult Granted(LicenseContext2 context) {
			return base.Granted(context);
		}

		public override RetryPolicy AnalyzeContext(LicenseContext2 context) {
			return base.AnalyzeContext(context);
		}

		/// <summary>
		/// Profiles are checked in collection order, and the first one whose IsValid passes becomes
		/// the active profile.
		/// </summary>
		protected bool TryMatchProfile(LicenseContext2 context) {
			foreach (ActivationProfile p in __profiles) {
				if (p.IsValid(context)) {
					__isActivated = true;
					__activeProfile = p;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns Invalid unless the context is attended, has no form shown and is detached. The
		/// Activating value is set for the duration of the call, and the finally block clears it on
		/// every exit path, including exceptions.
		/// </summary>
		public ValidationResult ValidateLocally(LicenseContext2 context) {
			try {
				// Every profile that holds activation data is rechecked with CheckActivation,
				// passing true, before any new activation is attempted.
				foreach (ActivationProfile profile in __profiles) {
					if (profile.Hash != null || profile.UnlockHash != null) {
						profile.CheckActivation(context, true);
						continue;
					}
				}

				context.ValidationValues["Activating"] = "true";

				if (!context.IsUnattended) {
					if (!context.FormShown) {
						if (context.Detached) {
							// Marking skipForm here is what lets Validate skip child limits after
							// a successful detached activation, when the runtime also allows it.
							context.ValidationValues["skipForm"] = true;
							context.ValidationValues[LimitId + ".AttachedToWeb"] = this;
							if (!string.IsNullOrEmpty(context.Parameters.ActivationCode)) {
								//Process full activation code
								if (MatchesActivationCode(context, context.Parameters.ActivationCode, Profiles[0])) {
									if (TryMatchProfile(context)) {
										context.ValidationValues["SuccessActivation"] = true;
										FormShown = true;
										return ValidationResult.Valid;
									} else {
										// An accepted code that still matches no profile can still
										// yield Valid, when child limits allow extension.
										if (CanExtend(context))
											return ValidationResult.Valid;
									}
								}
							} else if (context.Parameters.Manual) {
								// A manual request goes straight to the servers with the first
								// profile as the client profile.
								return ActivateWithProfile(context, true, Profiles[0]);
							} else if (CanExtend(context))
								return ValidationResult.Valid;
						}
					}
				}
			} finally {
				context.ValidationValues["Activating"] = null;
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Expects a __activate query value of the form
		/// "&lt;LimitId&gt;,&lt;code&gt;,&lt;profileId&gt;". For example, a third field of "2"
		/// selects the profile whose ReferenceId is 2. A value without commas starts a server
		/// activation with no preselected profile, and a value with only two fields is Invalid.
		/// </summary>
		protected virtual ValidationResult ValidateFromQueryString(LicenseContext2 context) {
			string initCode = context.GetPageContext().Request.QueryString["__activate"];

			string activationCode = initCode;

			if (initCode == null)
				return ValidationResult.Invalid;

			if (!activationCode.StartsWith(LimitId))
				return ValidationResult.Invalid;

			string[] split = activationCode.Split(',');
			if (split.Length == 1)
				return ActivateWithProfile(context, true, null);

			if (split.Length < 3)
				return ValidationResult.Invalid;

			string actCode = split[1];
			string profileId = split[2];

			ActivationProfile actProfile = null;
			try {
				// A profile id that is not numeric is reported through the parse exception's
				// message instead of returning a plain Invalid.
				int id = Int32.Parse(profileId);
				foreach (ActivationProfile profile in __profiles) {
					if (profile.ReferenceId == id) {
						actProfile = profile;
						break;
					}
				}
			} catch (Exception ex) {
				return context.AddError(ValidationRecord.GetExceptionMessage(ex), this);
			}

			if (actProfile == null)
				return ValidationResult.Invalid;

			
			if (MatchesActivationCode(context, actCode, actProfile))
				return ValidationResult.Valid;

			return context.AddError("E_ActivationCodeInvalid", this);
		}

		public ValidationResult ActivateWithProfile(LicenseContext2 context, bool throwError, ActivationProfile clientProfile) {
			return ActivateAtServer(context, throwError, new object[] {clientProfile});
		}

		/// <summary>
		/// Chooses the client profile in this order: the explicit argument, then the context's
		/// ActiveProfile value, then SelectBestProfiles. When several profiles qualify and the
		/// context is interactive, it returns Canceled without contacting any server.
		/// </summary>
		private ValidationResult ActivateAtServer(LicenseContext2 context, bool throwError, object[] args) {
			ValidationRecord result = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);

			try {
				// With no servers configured, the only sub-record is E_NoServersDefined, and the
				// method falls through to Invalid.
				if (__servers.Count == 0) {
					result.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				} else {
					ActivationProfile clientProfile = args[0] as ActivationProfile;
					if (clientProfile == null)
						clientProfile = context.ValidationValues["ActiveProfile"] as ActivationProfile;
					if (clientProfile == null) {
						ActivationProfileCollection matches = SelectBestProfiles();
						if (matches.Count > 0 && context.ValidationValues["ActiveProfile"] == null) {
							if (matches.Count == 1 || !context.IsInteractive) {
								clientProfile = matches[0];
							} else {
								return ValidationResult.Canceled;
							}
						}
					}

					LicenseValuesDictionary d = new LicenseValuesDictionary();
					// Only the profile's ReferenceId goes to the server, as a string, or null when
					// no profile was chosen.
					d["ActiveProfile"] = clientProfile != null ? clientProfile.ReferenceId.ToString() : null;
					// Servers are tried in list order. The first response marked Success ends the
					// loop, and each failure adds one sub-record naming that server.
					foreach (string svr in __servers) {
						ServerResult resp = context.Post("ACTIVATE", svr, this, null, d, false);
						if (resp.Success) {
							if (resp.Retry)
								return ValidationResult.Retry;

							//Check if unlock
							ActivationLimit respLimit = resp.CopyLicense.Limits.Find(this.LimitId) as ActivationLimit;
							if (respLimit != null) {
								ActivationProfile found = null;

								// Takes the returned profile with the latest UnlockDate. Because
								// the comparison is strict, the earliest of several equal dates is
								// kept.
								foreach (ActivationProfile pp in respLimit.Profiles) {
									if (found == null || found.UnlockDate < pp.UnlockDate)
										found = pp;
								}

								ActivationProfile machineM = null;
								//Find out which profile was activated
								foreach (ActivationProfile match in __profiles) {
									// The returned profile is matched to a local profile by
									// reference id. If several local profiles share that id, the
									// last one wins.
									if (match._referenceId == found._referenceId)
										machineM = match;
								}

								//It was unlocked
								if (machineM != null) {
									// The profile copy and the signature update happen together
									// under the shared secondary lock, so other code that takes
									// this lock never sees one without the other.
									lock (LicenseValidator.secondarySyncRoot) {
										machineM.CopyFrom(found);
										
										License.Signature = resp.CopyLicense.Signature; //Preserve signature
									}

									context.ValidationValues["Activating"] = "true";
									// After the copy, the machine must still satisfy the profile.
									// Otherwise the activation is reported as a machine mismatch.
									if (!TryMatchProfile(context)) {
										result.SubRecords.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
										if (throwError)
											context.AddError(result);
										return ValidationResult.Invalid;
									} else {
										return ValidationResult.Valid;
									}
								}
							}

							// When the returned license has no such limit, or no local profile
							// matches its id, the whole returned license file is added to the
							// context.
							return context.AddFile(resp.CopyLicense.LicenseFile, resp.CopyLicense.LicenseId);
						}

						SecureLicenseException sle = resp.Exception as SecureLicenseException;
						// A server error of a type other than SecureLicenseException, or any error
						// while AttemptRepairs is set, is recorded as an unexpected error with the
						// exception attached.
						if (sle == null || context.Parameters.AttemptRepairs) {
							result.SubRecords.Add("E_UnexpectedErrorFromServer", this, resp.Exception, ErrorSeverity.High, new Object[] {svr});
						} else {
							result.SubRecords.Add(sle.ErrorId, this, null, ErrorSeverity.High, new Object[] {svr});
						}

					}
				}
			} catch (ThreadAbortException ex) {
				// A thread abort during activation is recorded as cancellation by the user, so a
				// Begin* call that is aborted ends with Invalid.
				result.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}

			// Errors go into the context only when throwError is true. Otherwise the caller sees
			// only the Invalid result.
			if (throwError) {
				context.AddError(result);
			}

			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Runs the same path as ActivateWithProfile through AsyncValidation, which calls the
		/// handler when it finishes.
		/// </summary>
		public AsyncValidation BeginActivate(LicenseContext2 context, bool throwError, ActivationProfile clientProfile, EventHandler handler) {
			return new AsyncValidation(new ValidationCallback(ActivateAtServer), context, throwError, new object[] {clientProfile}, handler);
		}

		/// <summary>
		/// If the given profile accepts the code, the result is true without re-matching. If
		/// another profile accepts it instead, the result is whether TryMatchProfile now finds a
		/// valid profile. If no profile accepts it, the result is false.
		/// </summary>
		public bool MatchesActivationCode(LicenseContext2 context, string code, ActivationProfile p) {
			if (p.Unlock(context, code) == false) {
				foreach (ActivationProfile pp in __profiles) {
					if (pp != p) {
						if (pp.Unlock(context, code)) {
							return TryMatchProfile(context);
						}
					}
				}

				return false;
			}
			return true;
		}

		/// <summary>
		/// Extension is possible only when there are child limits, at least one of them implements
		/// IExtendableLimit, and the base retry policy is neither DesignTime nor Exhausted.
		/// </summary>
		public bool CanExtend(LicenseContext2 context) {
			if (!HasChildLimits) {
				return false;
			}
			Limit[] limits = Limits.FindAll(typeof(IExtendableLimit), true);
			if (limits == null || limits.Length == 0) {
				return false;
			}
			RetryPolicy mode = base.AnalyzeContext(context);
			if (mode == RetryPolicy.DesignTime || mode == RetryPolicy.Exhausted) {
				return false;
			}
			return true;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(LicenseContext2 context, bool throwError, DeactivationPhase deactivationPhase) {
			return DeactivateCore(context, throwError, new object[] {deactivationPhase});
		}

		/// <summary>
		/// Refuses when CanDeactivate is off. In the Commit phase, local unlock data is cleared
		/// before the servers are contacted, and the license is invalidated afterwards.
		/// </summary>
		private ValidationResult DeactivateCore(LicenseContext2 context, bool throwError, object[] args) {
			if (!__canDeactivate) {
				if (throwError) {
					context.AddError("E_CannotDeactivate", this, null, ErrorSeverity.High);
				}
				return ValidationResult.Invalid;
			}

			try {
				DeactivationPhase phase = (DeactivationPhase)args[0];

				if (phase == DeactivationPhase.Commit)
					SaveActivationCodes();

				if (__servers.Count > 0) {
					// A server failure returns Invalid only in the TestOnly phase and only when
					// CanDeactivateWithoutServer is off. In any other phase the method continues
					// and returns Valid.
					if (DeactivateServers(context, throwError, phase) != ValidationResult.Valid) {
						if (phase == DeactivationPhase.TestOnly) {
							if (!this.__canDeactivateWithoutServer) {
								return ValidationResult.Invalid;
							}
						}
					}
				}

				if (phase == DeactivationPhase.Commit)
					License.Invalidate();
			} catch (Exception ex) {
				throw ex;
			}
			return ValidationResult.Valid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncValidation BeginDeactivate(LicenseContext2 context, bool throwError, DeactivationPhase deactivationPhase, EventHandler handler) {
			return new AsyncValidation(new ValidationCallback(DeactivateCore), context, throwError, new object[] { deactivationPhase }, handler);
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateServers(LicenseContext2 context, bool throwError, DeactivationPhase phase) {
			return DeactivateServersCore(context, throwError, new object[] {phase});
		}

		/// <summary>
		/// Posts DEACTIVATE with a confirmation code generated for this limit, which is also stored
		/// in LicenseState.ProductName, together with the phase name. The first successful server
		/// returns Valid.
		/// </summary>
		private ValidationResult DeactivateServersCore(LicenseContext2 context, bool throwError, object[] args) {
			ValidationRecord result = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);

			try {
				if (!__canDeactivate) {
					result.SubRecords.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
				} else if (__servers.Count == 0) {
					result.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				} else {
					LicenseValuesDictionary d = new LicenseValuesDictionary();
					LicenseState.ProductName = context.GenerateLicenseId(this);
					d["ConfirmationCode"] = LicenseState.ProductName;
					d["DeactivationPhase"] = ((DeactivationPhase)args[0]).ToString();
					foreach (string svr in __servers) {
						ServerResult resp = context.Post("DEACTIVATE", svr, this, null, d, false);
						if (resp.Success) {
							return ValidationResult.Valid;
						} else {
							SecureLicenseException sle = resp.Exception as SecureLicenseException;
							if (sle == null || context.Parameters.AttemptRepairs) {
								result.SubRecords.Add("E_UnexpectedErrorFromServer", this, resp.Exception, ErrorSeverity.High, new Object[] {svr});

							} else {
								result.SubRecords.Add(sle.ErrorId, this, resp.Exception, ErrorSeverity.High, new Object[] {svr});
							}
						}
					}
				}

			} catch (ThreadAbortException ex) {
				result.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}

			if (throwError) {
				// Unlike activation, failures are reported through
				// LicenseState.ReportValidationError instead of being added to the context.
				LicenseState.ReportValidationError(result.Message, context, true);
			}

			return ValidationResult.Invalid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncValidation BeginDeactivateServers(LicenseContext2 context, bool throwError, DeactivationPhase phase, EventHandler handler) {
			return new AsyncValidation(new ValidationCallback(DeactivateServersCore), context, throwError, new object[] { phase }, handler);
		}


		/// <summary>
		/// Builds identifiers per profile: "SC." plus the server activation id, and "UC." plus the
		/// unlock code. Null fields are skipped, so a profile can add zero, one or two entries.
		/// </summary>
		internal string[] GetActivationIds() {
			if (Guard.IsCallingAssembly())
				return null;
			ArrayList list = new ArrayList();
			foreach (ActivationProfile p in __profiles) {
				if (p.ServerActivationId != null)
					list.Add("SC." + p.ServerActivationId);
				if (p.UnlockCode != null)
					list.Add("UC." + p.UnlockCode);
			}
			return list.ToArray(typeof(string)) as string[];
		}

		/// <summary>
		/// Resets the activated flag, collects the same prefixed identifiers as GetActivationIds
		/// and clears the unlock data of every profile.
		/// </summary>
		public void SaveActivationCodes() {
			__isActivated = false;

			string[] exclusions = null;
			StringCollection strExclusions = new StringCollection();

			foreach (ActivationProfile profile in __profiles) {
				if (profile.UnlockCode != null)
					strExclusions.Add("UC." + profile.UnlockCode);

				if (profile.ServerActivationId != null)
					strExclusions.Add("SC." + profile.ServerActivationId);
				profile.ClearUnlock();
			}

			if (strExclusions.Count > 0) {
				exclusions = new string[strExclusions.Count];
				strExclusions.CopyTo(exclusions, 0);
			}
		}

		internal void NotifyProfileActivated(LicenseContext2 context, ActivationProfile p) {
			Guard.IsCallingAssembly();
		}


		/// <summary>
		/// Refuses to write profiles whose hardware lists differ in length or in type at any
		/// position. For example, a first profile with types [A,B] and another with [A,C] throws
		/// E_HardwareListInconsistent.
		/// </summary>
		protected override bool WriteContent(XmlWriter writer, SyncState values) {
			if (__profiles.Count > 1) {
				ActivationProfile first = __profiles[0];
				for (int i = 1; i < __profiles.Count; i++) {
					ActivationProfile other = __profiles[i];
					if (other.Hardware.Count != first.Hardware.Count)
						throw new SecureLicenseException("E_HardwareListInconsistent");
					for (int j = 0; j < first.Hardware.Count; j++) {
						if (first.Hardware[j].Type != other.Hardware[j].Type)
							throw new SecureLicenseException("E_HardwareListInconsistent");
					}
				}
			}

			// Attributes are written only when they differ from the defaults that ReadContent
			// assumes when an attribute is absent. They come before the base content and the child
			// elements, because an XmlWriter accepts attributes only before element content.
			if (!__canActivateByCode)
				writer.WriteAttributeString("canActivateByCode", "false");
			if (__canDeactivate)
				writer.WriteAttributeString("canDeactivate", "true");
			if (__canDeactivateWithoutServer)
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");
			if (__shouldShowForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int)__shouldShowForm).ToString());
			if (__hideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");
			if (__hideManualButton)
				writer.WriteAttributeString("hideManualButton", "true");
			if (!__dontValidateChildren)
				writer.WriteAttributeString("dontValidateChildren", "false");
			if (__autoActivate)
				writer.WriteAttributeString("autoActivate", "true");
			if (__serverRetries > 0)
				writer.WriteAttributeString("serverRetries", __serverRetries.ToString());
			if (__codeAlgorithm != CodeAlgorithm.ActivationCode && __codeAlgorithm != CodeAlgorithm.NotSet)
				writer.WriteAttributeString("algorithm", ((int)__codeAlgorithm).ToString());
			if (__codeMask != null)
				writer.WriteAttributeString("codeMask", __codeMask);
			if (__continueDelay != 0)
				writer.WriteAttributeString("continueDelay", __continueDelay.ToString());
			if (__logoResource != null)
				writer.WriteAttributeString("logoResource", __logoResource);

			if (!base.WriteContent(writer, values))
				return false;

			foreach (object profile in __profiles) {
				((ActivationProfile)profile).WriteXml(writer, values);
			}

			foreach (string svr in __servers) {
				writer.WriteStartElement("Server");
				// Addresses are URL-encoded here, and ReadContent decodes them.
				writer.WriteAttributeString("address", RuntimeInfo.UrlEncode(svr));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Every attribute that is absent falls back to its default: canActivateByCode and
		/// dontValidateChildren become true, the other flags false, numbers 0, the algorithm NotSet
		/// and the form option Always.
		/// </summary>
		protected override bool ReadContent(XmlReader reader) {
			__canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
			__canDeactivate = reader.GetAttribute("canDeactivate") == "true";
			__canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
			__hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			__hideManualButton = reader.GetAttribute("hideManualButton") == "true";
			__dontValidateChildren = reader.GetAttribute("dontValidateChildren") != "false";
			__codeMask = reader.GetAttribute("codeMask");
			__profiles.Clear();
			__autoActivate = reader.GetAttribute("autoActivate") == "true";
			__servers.Clear();
			string v = reader.GetAttribute("serverRetries");
			if (v != null) {
				__serverRetries = RuntimeInfo.ParseInt(v);
			} else
				__serverRetries = 0;

			v = reader.GetAttribute("algorithm");
			if (v != null) {
				__codeAlgorithm = (CodeAlgorithm)RuntimeInfo.ParseInt(v);
			} else
				__codeAlgorithm = CodeAlgorithm.NotSet;

			v = reader.GetAttribute("shouldShowForm");
			if (v != null) {
				__shouldShowForm = (ShowFormOption)RuntimeInfo.ParseInt(v);
			} else
				__shouldShowForm = ShowFormOption.Always;

			v = reader.GetAttribute("continueDelay");
			if (v != null) {
				__continueDelay = RuntimeInfo.ParseInt(v);
			} else
				__continueDelay = 0;

			__logoResource = RuntimeInfo.UrlDecode(reader.GetAttribute("logoResource"));

			if (!base.ReadContent(reader))
				return false;

			// Reads child elements until the closing tag. Profile and Server elements rebuild the
			// cleared collections, Limit elements become child limits, and unknown elements are
			// skipped.
			if (!reader.IsEmptyElement) {
				reader.Read();
				while (!reader.EOF) {
					// A non-start node here is the parent's end tag. It is consumed so that the
					// reader is left after this element.
					if (!reader.IsStartElement()) {
						reader.Read();
						break;
					} else if (reader.Name == "Profile") {
						ActivationProfile profile = new ActivationProfile();
						// A profile that fails to parse aborts the whole read with false.
						if (!profile.ReadXml(reader))
							return false;
						__profiles.AddProfile(profile);
					} else if (reader.Name == "Server") {
						v = reader.GetAttribute("address");
						if (v == null)
							return false;
						__servers.Add(RuntimeInfo.UrlDecode(v));
						reader.Read();
					} else if (reader.Name == "Limit") {
						if (!ReadChildLimit(reader))
							return false;
						// ReadChildLimit advances the reader itself, so the loop continues without
						// another Read.
						continue;
					} else
						reader.Skip();
				}
			} else
				reader.Read();

			// Ensures that at least one profile exists after loading, as the constructor does, so
			// Profiles[0] stays available.
			if (__profiles.Count == 0)
				__profiles.AddProfile(new ActivationProfile());

			return true;
		}

		
		/// <summary>
		/// Clears the base state first, then the contents of both collections.
		/// </summary>
		protected internal override void ClearAll() {
			base.ClearAll();
			__profiles.ClearAll();
			__servers.ClearAll();
		}


		/// <summary>
		/// Builds a summary text from three parts. The "other" part is chosen by whether manual
		/// codes are allowed and shown, whether servers exist, and which contact details are known,
		/// and stays null when none of these cases applies. The "what" part lists the requirements.
		/// The "verb" part is set only when extension is possible.
		/// </summary>
		public static string GetAboutText(ActivationLimit activateLimit, LicenseContext2 context) {
			string other = null;
			if (activateLimit.CanActivateByCode && !activateLimit.HideManualButton && activateLimit.Servers.Count > 0) {
				if (context.SupportInfo.ContactEmail != null && context.SupportInfo.ContactPhone != null) {
					other = LicenseLog.Format("UI_AboutActivationTelephoneEmailOnline");
				} else if (context.SupportInfo.ContactEmail != null) {
					other = LicenseLog.Format("UI_AboutActivationEmailOnline");
				} else if (context.SupportInfo.ContactPhone != null) {
					other = LicenseLog.Format("UI_AboutActivationTelephoneOnline");
				}
			} else if (activateLimit.CanActivateByCode && !activateLimit.HideManualButton) {
				if (context.SupportInfo.ContactPhone != null && context.SupportInfo.ContactEmail != null) {
					other = LicenseLog.Format("UI_AboutActivationTelephoneEmail");
				} else if (context.SupportInfo.ContactEmail != null) {
					other = LicenseLog.Format("UI_AboutActivationEmail");
				} else if (context.SupportInfo.ContactPhone != null) {
					other = LicenseLog.Format("UI_AboutActivationTelephone");
				}
			} else if (activateLimit.Servers.Count > 0) {
				other = LicenseLog.Format("UI_AboutActivationOnline");
			}

			StringBuilder what = new StringBuilder();

			string verb = null;
			if (!activateLimit.CanExtend(context)) {
				what.Append(LicenseLog.Format("UI_AboutActivationImmediately", context.SupportInfo.MachineProvider));
			} else {
				verb = LicenseLog.Format("UI_AboutActivationToActivate", context.SupportInfo.MachineProvider);
				// The joining word depends on whether an OrLimit is found anywhere in the license.
				string oar = activateLimit.License.Limits.FindType(typeof (OrLimit), true) == null ? LicenseLog.Format("M_Or") : LicenseLog.Format("M_And");
				Limit[] limits = activateLimit.Limits.GetLimits();
				for (int i = 0; i < limits.Length; i++) {
					// CanExtend checks only that at least one child limit implements
					// IExtendableLimit, so the others are skipped.
					IExtendableLimit limit = limits[i] as IExtendableLimit;
					if (limit == null) {
						continue;
					}
					// A separator is added only between entries, so a single extendable child
					// produces no joining word.
					if (what.Length > 0) {
						what.Append(' ');
						what.Append(oar);
						what.Append(' ');
					}
					what.Append(limit.AttainRequiredHtml(context));
				}
			}

			return LicenseLog.Format("UI_AboutActivationRequiredSummary", what, verb, other);
		}

		/// <summary>
		/// Keeps only profiles whose MachineType is 0 or the default machine type, in collection
		/// order, and then moves the closest one to the front. Closeness is the GetDistance between
		/// the stored Hash and the current fingerprint, and a smaller distance is better.
		/// </summary>
		public ActivationProfileCollection SelectBestProfiles() {
			ActivationProfileCollection matching = new ActivationProfileCollection();

			ActivationProfile best = null;
			int bestWeight = int.MaxValue;

			foreach (ActivationProfile p in Profiles) {
				if (p.MachineType != 0) {
					if (p.MachineType != MachineFingerprint.DefaultMachineType)
						continue;
				}

				matching.AddProfile(p);

				// The first kept profile becomes the initial best even when it is empty. In that
				// case bestWeight stays int.MaxValue, so any later non-empty profile replaces it.
				if (best == null) {
					best = p;
					if (best.IsEmpty)
						continue;
					bestWeight = MachineFingerprint.GetDistance(p.Hash, p.GetMachineFingerprint(), false);
					continue;
				}
				if (p.IsEmpty)
					continue;

				// For example, with distances 3 and then 1, the second profile becomes best. A
				// later profile with an equal distance does not replace it.
				int weight = MachineFingerprint.GetDistance(p.Hash, p.GetMachineFingerprint(), false);
				if (weight < bestWeight) {
					bestWeight = weight;
					best = p;
				}
			}

			if (best != null) {
				matching.RemoveProfile(best);
				matching.InsertAt(0, best);
			}

			return matching;
		}
	}
}
