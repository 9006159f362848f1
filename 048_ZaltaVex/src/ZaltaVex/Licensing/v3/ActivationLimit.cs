/*
 * Implements an activation limit. Validation passes when the running machine matches one of the
 * limit's activation profiles; otherwise the limit tries to activate, either with an activation
 * code supplied on a web request or by sending ACTIVATE requests to each configured server in
 * turn. IsMachineValid records the matching profile in _activeProfile and sets _validMachine.
 * Validate, ValidateActivation and ActivateCore build on that result, and ActivateCore merges a
 * server-returned profile into the local profile with the same reference id before re-checking the
 * machine. Deactivation runs through DeactivateCore and DeactivateAtServersCore, and each core
 * also has a Begin form that wraps it in an AsyncLicenseOperation. Steps share state through
 * context.Values keys such as Activating, skipForm and ActiveProfile, while settings round-trip
 * through WriteToXml and ReadFromXml as non-default attributes plus Profile, Server and Limit
 * child elements.
 */
using System;
using System.Text;
using System.Xml;
using System.ComponentModel;
using System.Collections;
using System.Security.Principal;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Serializable limit that is also an IServerLimit; both the constructor and ReadFromXml make
	/// sure the profile collection starts with at least one ActivationProfile.
	/// </summary>
	[Serializable]
	class ActivationLimit : SuperFormLimit, IServerLimit
	{
		public ActivationLimit()
		{
			// The profiles handler is subscribed before the initial profile is handed to the
			// collection, so any change event raised by that call already reaches
			// OnProfilesChanged.
			this._profiles.Changed += new CollectionChangedHandler(this.OnProfilesChanged);
			this._profiles.ಀ(new ActivationProfile());
			// Server list changes are forwarded to listeners as a change of the Servers property.
			this._servers.Changed += new CollectionChangedHandler(this.OnServersChanged);
		}

		void OnServersChanged(object sender, CollectionChangeArgs c)
		{
			this.RaiseChanged(sender, "Servers", c);
		}

		void OnProfilesChanged(object sender, CollectionChangeArgs c)
		{
			// Only Add actions get extra work here; every action, including Add, is then forwarded
			// as a Profiles change.
			switch (c.bks)
			{
				case CollectionChangeAction.Add:
					ActivationProfile a = c.ಀ as ActivationProfile;
					// A reference id of 0 is treated as unassigned, and the new id is one more
					// than the largest id in the collection. Example: existing ids 2 and 5 plus
					// the new profile with 0: num1 goes 0 to 3, then to 6, and the 0 does not
					// raise it, so the new profile gets 6.
					if (a._referenceId == 0)
					{
						int num1 = 0;
						foreach (ActivationProfile ap in this._profiles)
						{
							if (ap._referenceId >= num1)
								num1 = ap._referenceId + 1;
						}

						a._referenceId = num1;
					}
					// Each added profile gets a back reference to this limit, whether or not its
					// id was reassigned.
					a._limit = this;
					break;
			}

			this.RaiseChanged(sender, "Profiles", c);

			// The owning license is told of the change only when the limit is already attached to
			// one.
			if (this.License != null)
				this.License.ಪ(c);
		}

		public override string Description
		{
			get { return ResourceStrings.ಀ("M_ActivationLimitDescription"); }
		}

		public override string Name
		{
			get { return "Activation"; }
		}

		/// <summary>
		/// LicenseTier.ಐ is the default: WriteToXml omits the attribute for it, and ReadFromXml
		/// restores it when the attribute is absent.
		/// </summary>
		private LicenseTier _shouldShowForm = LicenseTier.ಐ;
		public LicenseTier ShouldShowForm
		{
			get { return this._shouldShowForm; }
			set
			{
				// Every setter in this class calls BeginLicenseEdit before comparing, so even
				// assigning the current value starts an edit; a property change is raised only
				// when the value actually differs.
				this.BeginLicenseEdit();

				if (this._shouldShowForm == value)
					return;

				this._shouldShowForm = value;

				this.RaisePropertyChanged("ShouldShowForm");
			}
		}

		private ActivationProfileCollection _profiles = new ActivationProfileCollection();
		public ActivationProfileCollection Profiles
		{
			get { return this._profiles; }
		}

		private UriCollection _servers = new UriCollection();
		public UriCollection Servers
		{
			get { return this._servers; }
		}

		/// <summary>
		/// Zero is the default, and only values above zero are written to XML.
		/// </summary>
		private int _serverRetries = 0;
		public int ServerRetries
		{
			get { return this._serverRetries; }
			set
			{
				this.BeginLicenseEdit();

				if (this._serverRetries == value)
					return;

				this._serverRetries = value;

				this.RaisePropertyChanged("ServerRetries");
			}
		}


		CodeAlgorithm _codeAlgorithm;
		public CodeAlgorithm CodeAlgorithm
		{
			get
			{
				// NotSet reads back as ActivationCode, so callers never see NotSet even though the
				// field can hold it; WriteToXml writes the algorithm only when the field is
				// neither of the two.
				if (this._codeAlgorithm != CodeAlgorithm.NotSet)
					return this._codeAlgorithm;

				return CodeAlgorithm.ActivationCode;
			}
			set
			{
				this.BeginLicenseEdit();

				if (this._codeAlgorithm == value)
					return;

				this._codeAlgorithm = value;

				this.RaisePropertyChanged("CodeAlgorithm");
			}
		}

		private string _codeMask;
		public string CodeMask
		{
			get { return this._codeMask; }
			set
			{
				this.BeginLicenseEdit();

				if (this._codeMask == value)
					return;

				this._codeMask = value;

				this.RaisePropertyChanged("CodeMask");
			}
		}

		/// <summary>
		/// Set to true only inside IsMachineValid and cleared by UpdateCodeStore; Validate reads it
		/// after an activation attempt to decide whether child limits can be skipped.
		/// </summary>
		private bool _validMachine;

		private bool _autoActivate;
		public bool AutoActivate
		{
			get
			{
				return this._autoActivate;
			}
			set
			{
				this.BeginLicenseEdit();

				if (this._autoActivate == value)
					return;

				this._autoActivate = value;

				this.RaisePropertyChanged("AutoActivate");
			}
		}

		public bool HasActivationCode
		{
			get
			{
				// The first profile with a non-null dw_ or dx_ makes this true. Validate uses the
				// result to choose between E_MachineMismatch and E_MachineNotActivated.
				foreach (ActivationProfile ap in this._profiles)
				{
					if (ap.dw_ != null || ap.dx_ != null)
						return true;
				}

				return false;
			}
		}

		private string _logoResource;
		public string LogoResource
		{
			get { return this._logoResource; }
			set
			{
				this.BeginLicenseEdit();

				if (this._logoResource != value)
				{
					// Encoder.ಐ runs before the field is assigned, so if it throws, the old value
					// and the absence of a change notification are kept.
					Encoder.ಐ(value, true);
	
					this._logoResource = value;
	
					this.RaisePropertyChanged("LogoResource");
				}
			}
		}


		private int _continueDelay;
		public int ContinueDelay
		{
			get { return this._continueDelay; }
			set
			{
				this.BeginLicenseEdit();

				// The range check runs after the edit has begun but before the equality test, so
				// an invalid value is rejected even when it would not have changed anything.
				LicenseGuard.RequireAtLeast(value, 0, "ContinueDelay");

				if (this._continueDelay == value)
					return;

				this._continueDelay = value;

				this.RaisePropertyChanged("ContinueDelay");
			}
		}


		private bool _hideExtendButton;
		public bool HideExtendButton
		{
			get
			{
				return this._hideExtendButton;
			}
			set
			{
				this.BeginLicenseEdit();

				if (this._hideExtendButton == value)
					return;

				this._hideExtendButton = value;

				this.RaisePropertyChanged("HideExtendButton");
			}
		}


		private bool _hideManualButton;
		public bool HideManualButton
		{
			get
			{
				return this._hideManualButton;
			}
			set
			{
				this.BeginLicenseEdit();

				if (this._hideManualButton == value)
					return;

				this._hideManualButton = value;

				this.RaisePropertyChanged("HideManualButton");
			}
		}

		/// <summary>
		/// Defaults to true, so XML carries canActivateByCode only when it is false.
		/// </summary>
		private bool _canActivateByCode = true;
		public bool CanActivateByCode
		{
			get { return this._canActivateByCode; }
			set
			{
				this.BeginLicenseEdit();

				if (this._canActivateByCode == value)
					return;

				this._canActivateByCode = value;

				this.RaisePropertyChanged("CanActivateByCode");
			}
		}

		private bool _canDeactivate;
		public bool CanDeactivate
		{
			get { return this._canDeactivate; }
			set
			{
				this.BeginLicenseEdit();

				if (this._canDeactivate == value)
					return;

				this._canDeactivate = value;

				this.RaisePropertyChanged("CanDeactivate");
			}
		}

		private bool _canDeactivateWithoutServer;
		public bool CanDeactivateWithoutServer
		{
			get { return this._canDeactivateWithoutServer; }
			set
			{
				this.BeginLicenseEdit();

				if (this._canDeactivateWithoutServer == value)
					return;

				this._canDeactivateWithoutServer = value;

				this.RaisePropertyChanged("CanDeactivateWithoutServer");
			}
		}

		/// <summary>
		/// Defaults to true; it is serialized as dontValidateChildren and written only when false.
		/// </summary>
		private bool _dontValidateChildrenWhenActivated = true;
		public bool DontValidateChildrenWhenActivated
		{
			get { return this._dontValidateChildrenWhenActivated; }
			set
			{
				this.BeginLicenseEdit();

				if (this._dontValidateChildrenWhenActivated == value)
					return;

				this._dontValidateChildrenWhenActivated = value;

				this.RaisePropertyChanged("DontValidateChildrenWhenActivated");
			}
		}

		/// <summary>
		/// Only IsMachineValid assigns this field, so it holds the profile from the most recent
		/// successful match.
		/// </summary>
		private ActivationProfile _activeProfile;

		public ActivationProfile ActiveProfile
		{
			get { return this._activeProfile; }
		}

		public DateTime LatestActivationDate
		{
			get
			{
				// Returns the largest eb_ across profiles; with no profiles, or none later than
				// DateTime.MinValue, the result is DateTime.MinValue.
				DateTime expirationDate = DateTime.MinValue;
				foreach (ActivationProfile ap in this._profiles)
				{
					if (ap.eb_ > expirationDate)
						expirationDate = ap.eb_;
				}

				return expirationDate;
			}
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// A machine that already matches a profile skips activation. Child limits are checked
			// only when _dontValidateChildrenWhenActivated is false.
			if (this.IsMachineValid(context))
			{
				if (this._dontValidateChildrenWhenActivated)
					return ValidationResult.Valid;

				return base.Validate(context);
			}

			ValidationResult result = this.ValidateActivation(context);
			// Retry comes from a server asking for another attempt and is passed up unchanged,
			// before any other outcome is considered.
			if (result == ValidationResult.Retry)
				return result;

			if (result == ValidationResult.Valid)
			{
				// _validMachine is true here only if a profile matched while ValidateActivation
				// ran, for example after a successful code match or server activation.
				if (this._dontValidateChildrenWhenActivated && this._validMachine)
					return ValidationResult.Valid;

				if (ConfigValues.bki)
				{
					// The skipForm flag is set by ValidateActivation on web requests, so a web
					// activation can pass without checking children when ConfigValues.bki is set.
					if ((bool)context.Values["skipForm"])
						return ValidationResult.Valid;
				}

				return base.Validate(context);
			}

			// Falls through here on Invalid and on any result other than Retry or Valid.
			if (this.HasActivationCode)
				return context.ReportWarning("E_MachineMismatch", this);

			return context.ReportWarning("E_MachineNotActivated", this);
		}

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			return base.Granted(context);
		}

		public override UpdateLevel Peek(SecureLicenseContext context)
		{
			return base.Peek(context);
		}

		protected bool IsMachineValid(SecureLicenseContext context)
		{
			// Profiles are tried in collection order and the first match wins; on failure neither
			// _validMachine nor _activeProfile is changed.
			foreach(ActivationProfile ap in this._profiles)
			{
				if (ap.agc(context))
				{
					this._validMachine = true;
					this._activeProfile = ap;
					return true;
				}
			}

			return false;
		}


		public ValidationResult ValidateActivation(SecureLicenseContext context)
		{
			try
			{
				// Profiles whose dw_ and dx_ are both null are skipped; every other profile gets
				// aga(context, true) before any activation path is chosen.
				foreach (ActivationProfile ap in this._profiles)
				{
					if ((ap.dw_ == null && ap.dx_ == null))
						continue;
					ap.aga(context, true);
				}

				// The Activating marker stays set while the method runs, and the finally block
				// clears it even on an early return or an exception.
				context.Values["Activating"] = "true";

				// Only a web request that is not a service request can end Valid; service
				// requests, web services and other callers all reach the final Invalid.
				if (!context.IsServiceRequest)
				{
					if (context.IsWebService)
						return ValidationResult.Invalid;

					if (context.IsWebRequest)
					{
						// skipForm is later read by Validate; the limit itself is stored under its
						// Id plus .AttachedToWeb.
						context.Values["skipForm"] = true;
						context.Values[this.Id + ".AttachedToWeb"] = this;

						if (!string.IsNullOrEmpty(context.Options.ben))
						{
							// A code from the options is tried against the first profile, which
							// the constructor and ReadFromXml guarantee exists.
							// TryMatchActivationCode may also try the other profiles.
							if (this.TryMatchActivationCode(context, context.Options.ben, this.Profiles[0]))
							{
								if (this.IsMachineValid(context))
								{
									context.Values["SuccessActivation"] = true;
									this.bhk = true;
									return ValidationResult.Valid;
								}

								// A code that matched without the machine validating can still
								// pass when CheckExtendableLimits reports that extendable children
								// allow it.
								if (this.CheckExtendableLimits(context))
									return ValidationResult.Valid;
							}
						}
						else
						{
							// With no code supplied, the ಒ option requests a server activation
							// with the first profile, reporting errors.
							if (context.Options.ಒ)
								return this.ActivateWithProfile(context, true, this.Profiles[0]);
							
							if (this.CheckExtendableLimits(context))
								return ValidationResult.Valid;
						}
					}
				}
			}
			finally
			{
				context.Values["Activating"] = null;
			}

			return ValidationResult.Invalid;
		}


		protected virtual ValidationResult ValidateActivationRequest(SecureLicenseContext context)
		{
			// The query value must start with this limit's Id. Example: X,ABCD,2 splits into three
			// parts, uses ABCD as the code and looks for the profile whose ec_ is 2; the Id alone
			// activates at the servers; two parts return Invalid; parts after the third are
			// ignored.
			string s = context.GetHttpContext().Request.QueryString["__activate"];
			if (s != null && s.StartsWith(this.Id))
			{
				string[] parts = s.Split(',');

				if(parts.Length == 1)
					return this.ActivateWithProfile(context, true, null);

				if(parts.Length < 3)
					return ValidationResult.Invalid;

				string userCode = parts[1];
				string profileId = parts[2];

				ActivationProfile ap = null;

				try
				{
					// A profile id that is not an integer or is out of range makes int.Parse
					// throw, and the exception is turned into a warning record.
					int id = int.Parse(profileId);

					foreach(ActivationProfile prof in this._profiles)
					{
						if(prof.ec_ == id)
						{
							ap = prof;
							break;
						}
					}
				}
				catch (Exception ex)
				{
					return context.ReportWarning(ValidationRecord.yd(ex), this);
				}

				// An id that matches no profile returns Invalid without a warning.
				if (ap == null)
					return ValidationResult.Invalid;

				if(this.TryMatchActivationCode(context, userCode, ap))
					return ValidationResult.Valid;

				return context.ReportWarning("E_ActivationCodeInvalid", this);

			}

			return ValidationResult.Invalid;
		}

		public ValidationResult ActivateWithProfile(SecureLicenseContext context, bool reportErrors, ActivationProfile profile)
		{
			// The profile is packed into an object array so that the same core serves both this
			// call and the ValidationCallback used by BeginActivate.
			return this.ActivateCore(context, reportErrors, new object[] { profile });
		}

		private ValidationResult ActivateCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			// Failures are added as entries under this single record, which reaches the context
			// only when reportErrors is true.
			ValidationRecord record = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				int cnt = this._servers.Count;
				if (cnt == 0)
				{
					record.cj_.yh("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// Profile selection order: the explicit argument, then an ActiveProfile stored
					// in context.Values, then GetCandidateProfiles. Several candidates cancel the
					// operation when the context requires a license check; with none, the request
					// is sent with a null ActiveProfile.
					ActivationProfile filter = args[0] as ActivationProfile;
					ActivationProfile aps = filter;
					if (aps == null)
					{
						aps = context.Values["ActiveProfile"] as ActivationProfile;
						if (aps == null)
						{
							ActivationProfileCollection col = this.GetCandidateProfiles();
							if (col.Count > 0 && context.Values["ActiveProfile"] == null)
							{
								if (col.Count != 1 && context.RequiresLicenseCheck)
									return ValidationResult.Canceled;
								aps = col[0];
							}
						}
					}

					LicenseValuesDictionary d = new LicenseValuesDictionary();
					d["ActiveProfile"] = aps != null ? aps.ec_.ToString() : null;

					// Servers are tried in list order. The first successful response ends the
					// loop, and each failure adds an entry and moves on to the next address.
					foreach (string uri in this._servers)
					{
						ServerResult result = context.SendServerRequest("ACTIVATE", uri, this, null, d, false);
						if (result.ಀ)
						{
							if (result.beq)
								return ValidationResult.Retry;

							// The response is searched for a limit with this Id; if that is not an
							// ActivationLimit, or no local profile shares the returned reference
							// id, the returned license file is applied instead.
							ActivationLimit returnedLimit = (result.bep.ac_.ajg(this.Id)) as ActivationLimit;
							if (returnedLimit != null)
							{
								//find the most recently activated profile on the server
								ActivationProfile ap = null;
								// Picks the returned profile with the latest eb_; on equal values
								// the earlier profile is kept.
								foreach (ActivationProfile prof in returnedLimit.Profiles)
								{
									if (ap == null || ap.eb_ < prof.eb_)
										ap = prof;
								}

								ActivationProfile localProfile = null;
								// Matching is by _referenceId, and if several local profiles share
								// the id, the last one wins.
								foreach (ActivationProfile prof in this._profiles)
								{
									if (prof._referenceId == ap._referenceId)
										localProfile = prof;
								}

								if (localProfile != null)
								{
									// The profile merge and the copy of bdj are done under
									// SecureLicenseProvider.loadLock so they happen together.
									lock (SecureLicenseProvider.loadLock)
									{
										localProfile.agd(ap);
										this.License.bdj = result.bep.bdj;
									}

									context.Values["Activating"] = "true";

									// After merging, the machine must match a profile again;
									// otherwise the activation is reported as E_MachineMismatch.
									if (!this.IsMachineValid(context))
									{
										record.cj_.yh("E_MachineMismatch", this, null, ErrorSeverity.Normal);
										if (reportErrors)
											context.AddValidationRecord(record);

										return ValidationResult.Invalid;
									}

									return ValidationResult.Valid;
								}

							}

							return context.ApplyLicenseFile(result.bep.bdm, result.bep.ab_);
						}

						SecureLicenseException se = result.beo as SecureLicenseException;
						// Non-license exceptions, or any exception when the ಆ option is set, are
						// recorded as E_UnexpectedErrorFromServer with the exception; otherwise
						// the exception's cf_ is used as the message key.
						if (se == null || context.Options.ಆ)
							record.cj_.yh("E_UnexpectedErrorFromServer", this, result.beo, ErrorSeverity.High, uri);
						else
							record.cj_.yh(se.cf_, this, null, ErrorSeverity.High, uri);
					}
				}
			}
			catch (System.Threading.ThreadAbortException taex)
			{
				record.cj_.yh("E_AbortedByUser", this, taex, ErrorSeverity.Low);
			}

			if (reportErrors)
				context.AddValidationRecord(record);

			return ValidationResult.Invalid;
		}

		public AsyncLicenseOperation BeginActivate(SecureLicenseContext context, bool reportErrors, ActivationProfile profile, EventHandler callback)
		{
			return new AsyncLicenseOperation(new ValidationCallback(this.ActivateCore), context, reportErrors, new object[] { profile }, callback);
		}

		public bool TryMatchActivationCode(SecureLicenseContext context, string code, ActivationProfile profile)
		{
			// A match on the given profile succeeds at once; a match on another profile succeeds
			// only if the machine then validates against some profile. No match returns false.
			if (profile.ಈ(context, code))
				return true;

			foreach (ActivationProfile prof in this._profiles)
			{
				if (prof != profile && prof.ಈ(context, code))
					return this.IsMachineValid(context);
			}

			return false;
		}

		public bool CheckExtendableLimits(SecureLicenseContext context)
		{
			// True only when the limit has children, the array returned by Children.ಉ for
			// IExtendableLimit is non-empty, and base.Peek reports neither Positive nor Neutral.
			bool extendable = this.HasChildren;

			if (extendable)
			{
				Limit[] extenders = this.Children.ಉ(typeof(IExtendableLimit), true);
				if (extenders != null && extenders.Length > 0)
				{
					UpdateLevel s = base.Peek(context);
					if ((s == UpdateLevel.Positive) || (s == UpdateLevel.Neutral))
						return false;

					return true;
				}
				return false;
			}

			return false;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase)
		{
			return this.DeactivateCore(context, reportErrors, new object[] { phase });
		}

		private ValidationResult DeactivateCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			// Deactivation is refused outright when the limit does not allow it; the error is
			// reported only on request.
			if (!this._canDeactivate)
			{
				if (reportErrors)
					context.ReportError("E_CannotDeactivate", this, null, ErrorSeverity.High);

				return ValidationResult.Invalid;
			}

			try
			{
				DeactivationPhase dp = (DeactivationPhase)args[0];
				// On Commit, the code store is updated before any server is contacted.
				if (dp == DeactivationPhase.Commit)
					this.UpdateCodeStore();

				// A server failure changes the result only in the TestOnly phase without
				// _canDeactivateWithoutServer; in every other case the method returns Valid, and
				// Commit still finishes locally.
				if ((this._servers.Count > 0) && (DeactivateAtServers(context, reportErrors, dp) != ValidationResult.Valid))
				{
					//if server deactivation failed (for any reason other than not being defined)...
					if ((dp == DeactivationPhase.TestOnly) && (this._canDeactivateWithoutServer == false))
						return ValidationResult.Invalid; //If local test failed, nothing else matters
				}

				if (dp == DeactivationPhase.Commit)
					this.License.ಞ();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return ValidationResult.Valid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncLicenseOperation BeginDeactivate(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase, EventHandler callback)
		{
			return new AsyncLicenseOperation(new ValidationCallback(this.DeactivateCore), context, reportErrors, new object[] { phase }, callback);
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateAtServers(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase)
		{
			return this.DeactivateAtServersCore(context, reportErrors, new object[] { phase });
		}

		private ValidationResult DeactivateAtServersCore(SecureLicenseContext context, bool reportErrors, object[] args)
		{
			ValidationRecord record = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				// Disallowed deactivation and an empty server list each add a Low entry and end
				// Invalid without contacting anything.
				if (!this._canDeactivate)
				{
					record.cj_.yh("E_CannotDeactivate", this, null, ErrorSeverity.Low); 
				}
				else if (this._servers.Count == 0)
				{ 
					record.cj_.yh("E_NoServersDefined", this, null, ErrorSeverity.Low); 
				}
				else
				{
					LicenseValuesDictionary d = new LicenseValuesDictionary();
					// The confirmation code is kept in the static ConfirmationService.atk as well
					// as sent to the server, and the phase is sent as its enum name.
					ConfirmationService.atk = context.CreateActivationCode(this);
					d["ConfirmationCode"] = ConfirmationService.atk;

					d["DeactivationPhase"] = (args[0]).ToString();

					foreach (string uri in this._servers)
					{
						ServerResult result = context.SendServerRequest("DEACTIVATE", uri, this, null, d, false);
						// The first server that succeeds ends the call as Valid, and later servers
						// are not contacted.
						if (result.ಀ)
							return ValidationResult.Valid;

						SecureLicenseException se = result.beo as SecureLicenseException;
						if (se == null || context.Options.ಆ)
							record.cj_.yh("E_UnexpectedErrorFromServer", this, result.beo, ErrorSeverity.High, uri);
						else
							record.cj_.yh(se.cf_, this, result.beo, ErrorSeverity.High, uri);
					}
				}
			}
			catch (System.Threading.ThreadAbortException taex)
			{
				record.cj_.yh("E_AbortedByUser", this, taex, ErrorSeverity.Low);
			}

			// Failures are handed to ConfirmationService.ಅ with record.bfb instead of being added
			// to the context.
			if (reportErrors)
				ConfirmationService.ಅ(record.bfb, context, true);
			return ValidationResult.Invalid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncLicenseOperation BeginDeactivateAtServers(SecureLicenseContext context, bool reportErrors, DeactivationPhase phase, EventHandler callback)
		{
			return new AsyncLicenseOperation(new ValidationCallback(this.DeactivateAtServersCore), context, reportErrors, new object[] { phase }, callback);
		}

		internal string[] GetStoredCodes()
		{
			// Returns null when LicenseGuard.IsCallerFromCallingAssembly returns true.
			if (LicenseGuard.IsCallerFromCallingAssembly())
				return null;
			
			ArrayList ret = new ArrayList();
			// For each profile, the SC. entry from ea_ comes before the UC. entry from dz_.
			// Example: ea_ A and dz_ B yield SC.A then UC.B; null values add nothing.
			foreach (ActivationProfile ap in this._profiles)
			{
				if (ap.ea_ != null)
					ret.Add("SC." + ap.ea_);

				if (ap.dz_ != null)
					ret.Add("UC." + ap.dz_);
			}

			return ret.ToArray(typeof(string)) as string[];
		}

		public void UpdateCodeStore()
		{
			// Clearing _validMachine means Validate cannot skip children after an activation until
			// IsMachineValid matches again.
			this._validMachine = false;
			string[] super = null;

			StringCollection sc = new StringCollection();

			foreach (ActivationProfile ap in this._profiles)
			{
				if (ap.dz_ != null)
					sc.ಀ("UC." + ap.dz_);

				if (ap.ea_ != null)
					sc.ಀ("SC." + ap.ea_);

				// Each profile's codes are read before ap.ಎ() is called on that profile.
				ap.ಎ();
			}

			if (sc.Count == 0)
				return;

			super = new string[sc.Count];
			sc.ಅ(super, 0);
		}

		internal void OnProfileActivated(SecureLicenseContext context, ActivationProfile profile)
		{
			LicenseGuard.IsCallerFromCallingAssembly();
		}

		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			// All profiles must carry bgu lists of the same length with equal s_ values at each
			// index, compared against the first profile; otherwise writing throws
			// E_HardwareListInconsistent.
			if (this._profiles.Count > 1)
			{
				ActivationProfile ap = this._profiles[0];
				for (int i = 1; i < this._profiles.Count; i++)
				{
					ActivationProfile p = this._profiles[i];
					if (p.bgu.Count != ap.bgu.Count)
						throw new SecureLicenseException("E_HardwareListInconsistent");

					for (int s = 0; s < ap.bgu.Count; s++)
					{
						if (ap.bgu[s].s_ != p.bgu[s].s_)
							throw new SecureLicenseException("E_HardwareListInconsistent");
					}
				}
			}

			// Attributes are written before base.WriteToXml and the child elements, since
			// XmlWriter accepts attributes only before an element's content. Each one is written
			// only when it differs from the default that ReadFromXml assumes.
			if (!this._canActivateByCode)
				writer.WriteAttributeString("canActivateByCode", "false");

			if (this._canDeactivate)
				writer.WriteAttributeString("canDeactivate", "true");

			if (this._canDeactivateWithoutServer)
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");

			if(this._shouldShowForm != LicenseTier.ಐ)
				writer.WriteAttributeString("shouldShowForm", ((int)this._shouldShowForm).ToString());

			if (this._hideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");

			if (this._hideManualButton)
				writer.WriteAttributeString("hideManualButton", "true");

			if (!this._dontValidateChildrenWhenActivated)
				writer.WriteAttributeString("dontValidateChildren", "false");

			if (this._autoActivate)
				writer.WriteAttributeString("autoActivate", "true");

			if (this._serverRetries > 0)
				writer.WriteAttributeString("serverRetries", this._serverRetries.ToString());

			if (this._codeAlgorithm != CodeAlgorithm.ActivationCode && this._codeAlgorithm != CodeAlgorithm.NotSet)
				writer.WriteAttributeString("algorithm", ((int)this._codeAlgorithm).ToString());

			if (this._codeMask != null)
				writer.WriteAttributeString("codeMask", this._codeMask);

			if (this._continueDelay != 0)
				writer.WriteAttributeString("continueDelay", this._continueDelay.ToString());

			if (this._logoResource != null)
				writer.WriteAttributeString("logoResource", this._logoResource.ToString());

			// If the base write fails, no profiles or servers are written and false is returned.
			if (!base.WriteToXml(writer, signing))
				return false;

			foreach (ActivationProfile ap in this._profiles)
				ap.ಆ(writer, signing);

			foreach (string uri in this._servers)
			{
				writer.WriteStartElement("Server");
				// Addresses pass through ConfigValues.ಝ here and through ConfigValues.ಞ when read
				// back.
				writer.WriteAttributeString("address", ConfigValues.ಝ(uri));
				writer.WriteEndElement();
			}

			return true; 
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Booleans compare exact strings. Example: True for canActivateByCode is not false, so
			// it reads as true, while True for canDeactivate is not true, so it reads as false.
			this._canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
			this._canDeactivate = reader.GetAttribute("canDeactivate") == "true";
			this._canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
			this._hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			this._hideManualButton = reader.GetAttribute("hideManualButton") == "true";
			this._dontValidateChildrenWhenActivated = reader.GetAttribute("dontValidateChildren") != "false";

			this._codeMask = reader.GetAttribute("codeMask");

			// Profiles and servers are cleared first, so reading replaces earlier contents instead
			// of appending to them.
			this._profiles.Clear();
			this._autoActivate = reader.GetAttribute("autoActivate") == "true";
			this._servers.Clear();

			string s = reader.GetAttribute("serverRetries");
			if (s != null)
				this._serverRetries = ConfigValues.ಛ(s);
			else
				this._serverRetries = 0;

			s = reader.GetAttribute("algorithm");
			if (s != null)
				this._codeAlgorithm = (CodeAlgorithm)ConfigValues.ಛ(s);
			else
				this._codeAlgorithm = CodeAlgorithm.NotSet;

			s = reader.GetAttribute("shouldShowForm");
			if (s != null)
				this._shouldShowForm = (LicenseTier)ConfigValues.ಛ(s);
			else
				this._shouldShowForm = LicenseTier.ಐ;


			s = reader.GetAttribute("continueDelay");
			if (s != null)
				this._continueDelay = ConfigValues.ಛ(s);
			else
				this._continueDelay = 0;

			this._logoResource = ConfigValues.ಞ(reader.GetAttribute("logoResource"));

			// Attributes are taken from the current element before the base reader runs and before
			// the reader moves into the element's content.
			if (!base.ReadFromXml(reader))
				return false;

			if (!reader.IsEmptyElement)
			{
				reader.Read();
				// Profile, Server and Limit children are read; unknown elements are skipped, and
				// the first node that is not a start element (IsStartElement moves past
				// whitespace) is consumed and ends the loop.
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "Profile":
								ActivationProfile ap = new ActivationProfile();
								if (!ap.ಅ(reader))
									return false;
								this._profiles.ಀ(ap);
								break;

							case "Server":
								s = reader.GetAttribute("address");
								if (s == null)
									return false;
								this._servers.ಀ(ConfigValues.ಞ(s));
								// Moves past the Server element after its address has been taken.
								reader.Read();
								break;

							case "Limit":
								if (!this.ReadChild(reader))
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


			// Restores the constructor's guarantee of at least one profile, which
			// ValidateActivation relies on when it uses Profiles[0].
			if (this._profiles.Count == 0)
				this._profiles.ಀ(new ActivationProfile());

			return true;
		}

		protected internal override void MakeReadOnly()
		{
			// The base is frozen first, then both collections.
			base.MakeReadOnly();
			this._profiles.MakeReadOnly();
			this._servers.MakeReadOnly();
		}

		public static string BuildActivationSummary(ActivationLimit limit, SecureLicenseContext context)
		{
			string typeDescription = null;
			if (limit != null)
			{
				// Limits that can be activated by code with the manual button shown choose between
				// the Online variants when servers exist and the plain variants otherwise,
				// depending on which of beg and bef are set; if neither is set, no description is
				// produced. Server-only activation gives UI_AboutActivationOnline.
				if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0)
				{
					if (context.ServerSettings.beg != null && context.ServerSettings.bef != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationTelephoneEmailOnline");
					else if (context.ServerSettings.beg != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationEmailOnline");
					else if (context.ServerSettings.bef != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationTelephoneOnline");
				}
				else if (limit.CanActivateByCode && !limit.HideManualButton)
				{
					if (context.ServerSettings.bef != null && context.ServerSettings.beg != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationTelephoneEmail");
					else if (context.ServerSettings.beg != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationEmail");
					else if (context.ServerSettings.bef != null)
						typeDescription = ResourceStrings.ಀ("UI_AboutActivationTelephone");
				}
				else if (limit.Servers.Count > 0)
					typeDescription = ResourceStrings.ಀ("UI_AboutActivationOnline");
			}

			StringBuilder actSum = new StringBuilder();
			string storeContact = null;
			// Without a limit, or when CheckExtendableLimits is false, only the
			// immediate-activation text is used and storeContact stays null.
			if (limit == null || !limit.CheckExtendableLimits(context))
			{
				actSum.Append(ResourceStrings.ಀ("UI_AboutActivationImmediately", context.ServerSettings.ಇ));
			}
			else
			{
				storeContact = ResourceStrings.ಀ("UI_AboutActivationToActivate", context.ServerSettings.ಇ);
				// The separator is M_Or when License.ac_.ಋ for OrLimit returns null, and M_And
				// otherwise.
				string sep = (limit.License.ac_.ಋ(typeof(OrLimit), true) == null ? ResourceStrings.ಀ("M_Or") : ResourceStrings.ಀ("M_And"));
				Limit[] reqLimits = ((Limit)limit).Children.ಔ();

				for(int cx = 0; cx < reqLimits.Length;cx++)
				{
					IExtendableLimit reqLimit = reqLimits[cx] as IExtendableLimit;
					if (reqLimit == null)
						continue;
					// Only IExtendableLimit children contribute, joined by the separator with
					// spaces. Example: two such children give the first text, a space, the
					// separator, a space, then the second text.
					if (actSum.Length > 0)
					{
						actSum.Append(' ');
						actSum.Append(sep);
						actSum.Append(' ');
					}

					actSum.Append(reqLimit.__n637a01283b5b41825a064caf(context));
				}
			}

			return ResourceStrings.ಀ("UI_AboutActivationRequiredSummary", actSum, storeContact, typeDescription);
		}

		//Returns the candidate profiles with the best match first
		public ActivationProfileCollection GetCandidateProfiles()
		{
			ActivationProfileCollection ret = new ActivationProfileCollection();

			ActivationProfile bestInc = null;
			int bestIncCount = int.MaxValue;
			foreach (ActivationProfile ap in this.Profiles)
			{
				// Only profiles whose bgv is ActivationProfileMatch.NotMatching or
				// MachineIdentity.bcz are kept, in collection order.
				if (ap.bgv != ActivationProfileMatch.NotMatching && ap.bgv != MachineIdentity.bcz)
					continue;

				ret.ಀ(ap);
				if (bestInc == null)
				{
					// The first kept profile starts as best even when its ed_ is set; in that case
					// bestIncCount stays int.MaxValue, so the next kept profile without ed_
					// replaces it.
					bestInc = ap;
					if (bestInc.ed_)
						continue;

					bestIncCount = MachineIdentity.ಐ(ap.dw_, ap.ಇ(), false);
					continue;
				}

				if (ap.ed_)
					continue;

				// A lower value from MachineIdentity.ಐ wins, and ties keep the earlier profile.
				// Example: A at 3, B with ed_, C at 1: A starts as best, B is passed over, and C
				// replaces A because 1 is less than 3.
				int count = MachineIdentity.ಐ(ap.dw_, ap.ಇ(), false);
				if (count >= bestIncCount)
					continue;
				bestIncCount = count;
				bestInc = ap;
			}

			// With no kept profile the collection is returned empty, which leaves ActivateCore
			// without a candidate.
			if(bestInc != null)
			{
				ret.agh(bestInc);
				ret.agg(0, bestInc);
			}

			return ret;
		}
	}
}
