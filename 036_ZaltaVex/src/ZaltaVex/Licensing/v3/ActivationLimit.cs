/*
 * Enforces product activation for a license by tying it to one of several machine profiles and a
 * list of activation servers. Validate first asks ProfileMatches whether any stored profile fits
 * the current machine. If none fits, it falls back to TryActivate, which for web requests takes an
 * unlock code or an activation request from the query string. ActivateAtServer and
 * DeactivateAtServer contact the servers in list order, stop at the first success, and gather
 * failures under one root record; the Begin* methods hand the same workers to
 * ActivationAsyncResult. ProfileMatches sets _hasActivated and _activeProfile, which Validate and
 * callers read afterwards, and the XML read/write pair persists the settings and child elements.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Text;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class ActivationLimit : SuperFormLimit, IServerLimit
	{
		/// <summary>
		/// Set to true by ProfileMatches when a profile validates, and reset by
		/// ClearActivationState; after a successful TryActivate, Validate uses it to skip base
		/// validation.
		/// </summary>
		bool _hasActivated;
		ShowFormOption _showForm;
		/// <summary>
		/// The constructor seeds one default profile and ReadXmlContent adds one when none were
		/// read, so Profiles[0], which TryActivate indexes directly, exists after either path.
		/// </summary>
		ActivationProfileCollection _profiles;
		UriCollection _servers;
		int _serverRetries;
		CodeAlgorithm _codeAlgorithm;
		string _codeMask;
		bool _autoActivate;
		string _logoRes;
		int _continueDelay;
		bool _hideExtendButton;
		bool _hideManButton;
		bool _canActByCode;
		bool _canDeactivate;
		bool _noServerDeact;
		bool _contValChildren;
		/// <summary>
		/// Holds the profile that last validated in ProfileMatches; ClearActivationState does not
		/// reset it.
		/// </summary>
		ActivationProfile _activeProfile;

		public ActivationLimit()
		{
			_showForm = ShowFormOption.Always;
			_profiles = new ActivationProfileCollection();
			_servers = new UriCollection();
			_canActByCode = true;
			_contValChildren = true;
			
			// The handler is attached before the default profile is added, so that profile also
			// gets a reference id and its _limit back-link.
			_profiles.CollectionChanged += new CollectionChangedHandler(_Collection_Changed);
			_profiles.Add(new ActivationProfile());
			_servers.CollectionChanged += new CollectionChangedHandler(_Servers_Changed);
		}
		
		void _Servers_Changed(object sender, CollectionChangedArgs e)
		{
			// Forwards server list changes to the base class under the "Servers" property name.
			OnCollectionChanged(sender, "Servers", e);
		}
		
		void _Collection_Changed(object sender, CollectionChangedArgs e)
		{
			// Only additions are adjusted; other actions are just forwarded. A reference id of
			// zero counts as unassigned.
			if (e.Action == CollectionChangeAction.Add)
			{
				ActivationProfile profile = e.Element as ActivationProfile;
				if (profile._referenceId == 0)
				{
					// Picks one more than the highest id present. Example: with profiles holding
					// ids 1 and 4, id ends at 5 whether or not the new zero-id profile is already
					// in the list.
					int id = 0;
					foreach (ActivationProfile p in _profiles)
					{
						if (p._referenceId >= id)
							id = p._referenceId + 1;
					}
					
					profile._referenceId = id;
				}

				profile._limit = this;
			}
			
			OnCollectionChanged(sender, "Profiles", e);

			// License can be null while the limit is not yet attached to a license, for example
			// during construction.
			if (License != null)
				License.OnCollectionChanged(e);
		}
		
		public override string Description
		{
			get { return LocalizedStrings.GetString("M_ActivationLimitDescription"); }
		}
				
		public override string Name
		{
			get { return "Activation"; }
		}
				
		public ShowFormOption ShouldShowForm
		{
			get { return _showForm; }
			set
			{
				// Each setter in this class calls CheckFrozen before changing anything and raises
				// OnChanged only when the value actually differs.
				CheckFrozen();
				if (_showForm != value)
				{
					_showForm = value;
					OnChanged("ShouldShowForm");
				}
			}
		}
		

		public ActivationProfileCollection Profiles
		{
			get { return _profiles; }
		}

		public UriCollection Servers
		{
			get { return _servers; }
		}
		
		public int ServerRetries
		{
			get { return _serverRetries; }
			set
			{
				CheckFrozen();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		public CodeAlgorithm CodeAlgorithm
		{
			get
			{
				// An unset value of zero reads as ActivationCode; WriteXmlContent omits the
				// attribute for both zero and ActivationCode.
				if (_codeAlgorithm == 0)
					return CodeAlgorithm.ActivationCode;
					
				return _codeAlgorithm;
			}
			set
			{
				CheckFrozen();
				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					OnChanged("CodeAlgorithm");
				}
			}
		}
		
		public string CodeMask
		{
			get { return _codeMask; }
			set
			{
				CheckFrozen();
				if (_codeMask != value)
				{
					_codeMask = value;
					OnChanged("CodeMask");
				}
			}
		}
		
		public bool AutoActivate
		{
			get { return _autoActivate; }
			set
			{
				CheckFrozen();
				if (_autoActivate != value)
				{
					_autoActivate = value;
					OnChanged("AutoActivate");
				}
			}
		}
		
		public bool HasActivated
		{
			get
			{
				// True as soon as any profile holds a Hash or UnlockHash. Validate uses this to
				// choose between the mismatch error and the not-activated error.
				foreach (ActivationProfile p in _profiles)
				{
					if (p.Hash != null || p.UnlockHash != null)
						return true;
				}

				return false;
			}
		}
		
		public string LogoResource
		{
			get { return _logoRes; }
			set
			{
				CheckFrozen();
				if (_logoRes != value)
				{
					// The resource is checked only when the value changes, and before it is
					// stored, so a rejected value leaves the old one in place.
					UrlHelper.VerifyResource(value, true);
					_logoRes = value;
					OnChanged("LogoResource");
				}
			}
		}

		public int ContinueDelay
		{
			get { return _continueDelay; }
			set
			{
				CheckFrozen();
				// Enforces the lower bound of zero before the frozen-state change goes through.
				LicenseEnvironment.RequireRange(value, 0, "ContinueDelay");
				if (_continueDelay != value)
				{
					_continueDelay = value;
					OnChanged("ContinueDelay");
				}
			}
		}
		
		public bool HideExtendButton
		{
			get { return _hideExtendButton; }
			set
			{
				CheckFrozen();
				if (_hideExtendButton != value)
				{
					_hideExtendButton = value;
					OnChanged("HideExtendButton");
				}
			}
		}
		
		public bool HideManualButton
		{
			get { return _hideManButton; }
			set
			{
				CheckFrozen();
				if (_hideManButton != value)
				{
					_hideManButton = value;
					OnChanged("HideManualButton");
				}
			}
		}
		
		public bool CanActivateByCode
		{
			get { return _canActByCode; }
			set
			{
				CheckFrozen();
				if (_canActByCode != value)
				{
					_canActByCode = value;
					OnChanged("CanActivateByCode");
				}
			}
		}
		
		public bool CanDeactivate
		{
			get { return _canDeactivate; }
			set
			{
				CheckFrozen();
				if (_canDeactivate != value)
				{
					_canDeactivate = value;
					OnChanged("CanDeactivate");
				}
			}
		}
		
		public bool CanDeactivateWithoutServer
		{
			get { return _noServerDeact; }
			set
			{
				CheckFrozen();
				if (_noServerDeact != value)
				{
					_noServerDeact = value;
					OnChanged("CanDeactivateWithoutServer");
				}
			}
		}
		
		public bool DontValidateChildrenWhenActivated
		{
			// Backed by _contValChildren, which defaults to true; when true, a matching profile
			// makes Validate return Valid without running the base (child-limit) validation.
			get { return _contValChildren; }
			set
			{
				CheckFrozen();
				if (_contValChildren != value)
				{
					_contValChildren = value;
					OnChanged("DontValidateChildrenWhenActivated");
				}
			}
		}

		public ActivationProfile ActiveProfile
		{
			get { return _activeProfile; }
		}
		
		public DateTime LastActivated
		{
			get
			{
				// Returns the latest UnlockDate among all profiles, or DateTime.MinValue when no
				// profile has a later date.
				DateTime oldest = DateTime.MinValue;
				foreach (ActivationProfile p in _profiles)
				{
					if (p.UnlockDate > oldest)
						oldest = p.UnlockDate;
				}
				
				return oldest;
			}
		}
		
		public override ValidationResult Validate(ValidationContext context)
		{
			// Fast path: a stored profile already fits this machine, so no activation is
			// attempted.
			if (ProfileMatches(context))
			{
				if (_contValChildren)
					return ValidationResult.Valid;
				
				return base.Validate (context);
			}
			else
			{
				ValidationResult result = TryActivate(context);
				
				// Retry comes from a server reply and is passed up so the caller can try again.
				if (result == ValidationResult.Retry)
					return result;
				else if (result == ValidationResult.Valid)
				{
					if (_contValChildren && _hasActivated)
						return ValidationResult.Valid;

					// skipForm is set by the web branch of TryActivate, which also marks the limit
					// as attached to the web request.
					if (VersionNumberParser.IsWebHosted && (bool)context.PrivateValues["skipForm"])
						return ValidationResult.Valid;

					return base.Validate (context);
				}
				else
				{
					// Any stored hash means the license was activated somewhere, so failure here
					// is reported as a machine mismatch rather than as not activated.
					if (this.HasActivated)
						return context.AddProblem("E_MachineMismatch", this);
					else
						return context.AddProblem("E_MachineNotActivated", this);
				}
			}
		}
		
		public override ValidationResult Granted(ValidationContext context)
		{
			return base.Granted (context);
		}
		
		public override EvaluationResult CheckApplicable(ValidationContext context)
		{
			return base.CheckApplicable (context);
		}
		
		/// <summary>
		/// Profiles are tried in list order and the first one that validates wins; it becomes
		/// _activeProfile and marks the limit as activated.
		/// </summary>
		protected bool ProfileMatches(ValidationContext context)
		{
			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.Validate(context))
				{
					_hasActivated = true;
					_activeProfile = profile;
					return true;
				}
			}
			
			return false;
		}

		public ValidationResult TryActivate(ValidationContext context)
		{
			try
			{
				foreach (ActivationProfile p in _profiles)
				{
					// Profiles that already carry activation data are re-checked first, before any
					// new activation is attempted.
					if (p.Hash != null || p.UnlockHash != null)
						p.Check(context, true);
				}
				
				// The Activating flag is visible to profile checks during this call; the finally
				// block clears it on every return path.
				context.PrivateValues["Activating"] = "true";
				if (!context.UpgradeHost && !context.SuppressActivation)
				{
					// Only web requests are handled here; other requests fall through to Invalid
					// at the end.
					if (context.IsWebRequest)
					{
						context.PrivateValues["skipForm"] = true;
						context.PrivateValues[LimitId + ".AttachedToWeb"] = this;
						
						string activeUnlockCode = context.QueryString.Value;
						if (!String.IsNullOrEmpty(activeUnlockCode))
						{
							// The code is tried against the first profile first; IsCodeValid then
							// falls back to the other profiles.
							if (IsCodeValid(context, activeUnlockCode, this.Profiles[0]))
							{
								if (ProfileMatches(context))
								{
									context.PrivateValues["SuccessActivation"] = true;
									FormShown = true;
									return ValidationResult.Valid;
								}
								else if (AllowsExtension(context))
									return ValidationResult.Valid;
							}
						}
						else if (context.QueryString.IsActivationRequest)
						{
							// An activation request without an unlock code goes to the servers
							// using the first profile.
							return ActivateProfile(context, true, this.Profiles[0]);
						}
						else if (AllowsExtension(context))
							return ValidationResult.Valid;
					}
				}
			}
			finally
			{
				context.PrivateValues["Activating"] = null;
			}
			
			return ValidationResult.Invalid;
		}
		
		protected virtual ValidationResult ActivateFromQuery(ValidationContext c)
		{
			// Expects "__activate" to begin with LimitId. A value with no commas triggers server
			// activation with no fixed profile. "id,CODE,3" checks CODE against the profile whose
			// ReferenceId is 3. A value with exactly two parts is Invalid.
			string activate = c.GetHttpContext().Request.QueryString["__activate"];
			if (activate != null &&
			    activate.StartsWith(LimitId))
			{
				string[] p = activate.Split(",".ToCharArray());
				if (p.Length == 1)
				{
					return ActivateProfile(c, true, null);
				}
				else if (p.Length < 3)
					return ValidationResult.Invalid;
				else
				{
					string code = p[1];
					string profileId = p[2];
					ActivationProfile ap = null;
					
					try
					{
						// A non-numeric profile id makes int.Parse throw; the exception text is
						// recorded as a problem instead of propagating.
						int pid = int.Parse(profileId);
						
						foreach (ActivationProfile prof in _profiles)
						{
							if (prof.ReferenceId == pid)
							{
								ap = prof;
								break;
							}
						}
					}
					catch (Exception x)
					{
						return c.AddProblem(ValidationRecord.FormatMessageDefault(x), this);
					}
					
					if (ap == null)
						return ValidationResult.Invalid;
					
					if (IsCodeValid(c, code, ap))
						return ValidationResult.Valid;
					
					return c.AddProblem("E_ActivationCodeInvalid", this);
				}
			}

			return ValidationResult.Invalid;
		}
		
		/// <summary>
		/// Activates the product with the server.
		/// </summary>
		/// <param name="context">
		/// A <see cref="ValidationContext"/>
		/// </param>
		/// <returns>
		/// A <see cref="ValidationResult"/>
		/// </returns>
		public ValidationResult ActivateProfile(ValidationContext context, bool throwOnError, ActivationProfile profile)
		{
			// The profile is wrapped in an object array so this method and BeginActivate can share
			// the ActivationCallback signature.
			return ActivateAtServer(context, throwOnError, new object[] {profile});
		}
		
		ValidationResult ActivateAtServer(ValidationContext context, bool throwOnError, object[] info)
		{
			// Every failure below is added as a sub-record of this root, which is reported only
			// when throwOnError is set.
			ValidationRecord root = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (_servers.Count == 0)
				{
					root.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// The profile is resolved in this order: the argument, then the context's
					// "ActiveProfile" value, then GetPreferredProfiles.
					ActivationProfile activeProfile = info[0] as ActivationProfile;

					if (activeProfile == null)
						activeProfile = context.PrivateValues["ActiveProfile"] as ActivationProfile;

					if (activeProfile == null)
					{
						ActivationProfileCollection suitable = this.GetPreferredProfiles();
						if (suitable.Count > 0 && context.PrivateValues["ActiveProfile"] == null)
						{
							// With several candidate profiles and interaction allowed, the choice
							// is left to the caller, so Canceled is returned instead of guessing.
							if (suitable.Count == 1 || !context.AllowInteraction)
								activeProfile = suitable[0];
							else
								return ValidationResult.Canceled;
						}
					}
					
					LicenseValuesDictionary serverValues = new LicenseValuesDictionary();
					// The server receives the chosen profile's reference id, or null when no
					// profile could be resolved.
					serverValues["ActiveProfile"] = (activeProfile != null ? activeProfile.ReferenceId.ToString() : null);
					
					foreach (string uri in _servers)
					{
						ServerResult output = context.TalkToServer("ACTIVATE",
						                    	uri, this, null, serverValues, false);
						                    
						if (output.Success)
						{
							if (output.Retry)
								return ValidationResult.Retry;
							// On success, the same limit is looked up in the license copy the
							// server returned, and the profile with the latest UnlockDate is taken
							// from it.
							ActivationLimit copyAct = output.CopyLicense.Limits.FindLimit(LimitId) as ActivationLimit;
							
							if (copyAct != null)
							{
								ActivationProfile newest = null;
								foreach (ActivationProfile copyProf in copyAct.Profiles)
								{
									if (newest == null || newest.UnlockDate < copyProf.UnlockDate)
										newest = copyProf;
								}
								
								ActivationProfile thisProf = null;
								foreach (ActivationProfile prof in this.Profiles)
								{
									// The server's profile is matched to the local one by
									// reference id, so the ids must agree on both sides.
									if (prof._referenceId == newest._referenceId)
										thisProf = prof;
								}
								
								if (thisProf != null)
								{
									// The profile data and the license signature are updated
									// together under the shared config lock, so the two do not get
									// out of step.
									lock (SecureLicenseProvider.configLock)
									{
										thisProf.CopyFrom(newest);
										License.Signature = output.CopyLicense.Signature;
									}

									context.PrivateValues["Activating"] = "true";
									// After copying, the local profile must still match this
									// machine; otherwise the activation counts as a machine
									// mismatch.
									if (!ProfileMatches(context))
									{
										root.SubRecords.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
										if (throwOnError)
											context.AddRecord(root);
										return ValidationResult.Invalid;
									}

									return ValidationResult.Valid;
								}
							}
							
							// When the returned copy has no matching limit or profile, the whole
							// returned license file is saved instead.
							return context.SaveActivatedLicense(output.CopyLicense.LicenseFile,
								    	output.CopyLicense.LicenseId);
						}
					
						SecureLicenseException sx = output.Exception as SecureLicenseException;
						// A known license error keeps its own error id unless strict mode is on;
						// anything else is recorded as an unexpected server error, together with
						// the server address.
						if (sx != null && !context.QueryString.Strict)
							root.SubRecords.Add(sx.ErrorId, this, null, ErrorSeverity.High, uri);
						else
							root.SubRecords.Add("E_UnexpectedErrorFromServer", this, output.Exception,
										ErrorSeverity.High,
							           	uri);
					}
				}
			}
			catch (System.Threading.ThreadAbortException tx)
			{
				// A thread abort is recorded as a low-severity user abort, and the method then
				// reports failure normally.
				root.SubRecords.Add("E_AbortedByUser", this, tx, ErrorSeverity.Low);
			}

			if (throwOnError)
				context.AddRecord(root);
				
			return ValidationResult.Invalid;
		}
		
		public ActivationAsyncResult BeginActivate(ValidationContext context, bool throwOnError,
                                       ActivationProfile profile, EventHandler callback)
		{
			// Passes ActivateAtServer itself, with the profile packed the same way as in
			// ActivateProfile.
			return new ActivationAsyncResult(new ActivationCallback(ActivateAtServer), context, throwOnError, new object[] {profile}, callback);
		}
		
		public bool IsCodeValid(ValidationContext context, string activeUnlockCode, ActivationProfile profile)
		{
			// A success on the given profile returns true at once. A success on any other profile
			// is accepted only if ProfileMatches then confirms a fit, which also updates
			// _activeProfile.
			if (!profile.Activate(context, activeUnlockCode))
			{
				foreach (ActivationProfile pagain in _profiles)
				{
					if (pagain == profile)
						continue;
					
					if (pagain.Activate(context, activeUnlockCode))
						return ProfileMatches(context);
				}
				
				return false;
			}
			
			return true;
		}

		public bool AllowsExtension(ValidationContext context)
		{
			// Extension is possible only when child limits implementing IExtendableLimit exist and
			// the base applicability check is neither Denied nor AlwaysRequired.
			if (!this.HasChildLimits)
				return false;
			
			Limit[] requires = Limits.GetLimits(typeof(IExtendableLimit), true);
			if (requires == null || requires.Length == 0)
				return false;
			
			EvaluationResult capp = base.CheckApplicable (context);
			if (capp == EvaluationResult.Denied || capp == EvaluationResult.AlwaysRequired)
				return false;
			
			return true;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(ValidationContext context, bool allowExceptions, DeactivationPhase phase)
		{
			return Deactivate(context, allowExceptions, new object[] {phase});
		}
		
		ValidationResult Deactivate(ValidationContext context, bool allowExceptions, object[] info)
		{
			// When deactivation is disabled, the result is always Invalid; a problem is recorded
			// only when allowExceptions is true.
			if (!_canDeactivate)
			{
				if (allowExceptions)
					context.RecordProblem("E_CannotDeactivate", this, null, ErrorSeverity.High);
				return ValidationResult.Invalid;
			}
			
			try
			{
				DeactivationPhase phase = (DeactivationPhase) info[0];
				
				// At Commit, local activation state is cleared before any server is contacted.
				if (phase == DeactivationPhase.Commit)
					ClearActivationState();
				
				if (_servers.Count > 0 &&
				    DeactivateServers(context, allowExceptions, phase) != ValidationResult.Valid)
				{
					// A server failure stops the process only when the phase has the underlying
					// value zero and deactivation without a server is not allowed; in every other
					// case it continues to Valid.
					if (phase == 0 && !_noServerDeact)
						return ValidationResult.Invalid;
				}

				// Referral limits are removed only when the Commit phase finishes.
				if (phase == DeactivationPhase.Commit)
					License.RemoveAllReferralLimits();
			}
			catch (Exception x)
			{
				throw x;
			}
			
			return ValidationResult.Valid;
		}
		
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ActivationAsyncResult BeginDeactivate(ValidationContext context, bool allowExceptions, DeactivationPhase phase, EventHandler callback)
		{
			return new ActivationAsyncResult(new ActivationCallback(Deactivate), context, allowExceptions, new object[] {phase}, callback);
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateServers(ValidationContext context, bool allowExceptions, DeactivationPhase phase)
		{
			return DeactivateAtServer(context, allowExceptions, new object[] {phase});
		}
		
		ValidationResult DeactivateAtServer(ValidationContext context, bool allowExceptions, object[] info)
		{
			ValidationRecord root = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (!_canDeactivate)
				{
					root.SubRecords.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
				}
				else if (_servers.Count == 0)
				{
					root.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{ 
					LicenseValuesDictionary serverValues = new LicenseValuesDictionary();
					
					// The confirmation code is stored in LicenseContext2.ProductKey and also sent
					// to the server, along with the phase name.
					LicenseContext2.ProductKey = context.GenerateConfirmationCode(this);

					serverValues["ConfirmationCode"] = LicenseContext2.ProductKey;
					serverValues["DeactivationPhase"] = ((DeactivationPhase) info[0]).ToString();
					
					foreach (string uri in _servers)
					{
						ServerResult output = context.TalkToServer("DEACTIVATE",
						                    	uri, this, null, serverValues, false);
						                    
						// The first server that succeeds ends the loop; later servers are not
						// contacted.
						if (output.Success)
							return ValidationResult.Valid;
						
						SecureLicenseException sx = output.Exception as SecureLicenseException;
						if (sx != null && !context.QueryString.Strict)
							root.SubRecords.Add(sx.ErrorId, this, output.Exception, ErrorSeverity.High, uri);
						else
							root.SubRecords.Add("E_UnexpectedErrorFromServer", this, output.Exception,
							                    	ErrorSeverity.High, uri
							                    	);
					}
				}
			}
			catch (System.Threading.ThreadAbortException tx)
			{
				root.SubRecords.Add("E_AbortedByUser", this, tx, ErrorSeverity.Low);
			}
			
			// When allowed, the collected root message goes to LogAndThrowValidation; otherwise
			// the caller gets only the Invalid result.
			if (allowExceptions)
				LicenseContext2.LogAndThrowValidation(root.Message, context, true);
				
			return ValidationResult.Invalid;
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ActivationAsyncResult BeginDeactivateServers(ValidationContext context, bool allowExceptions, DeactivationPhase phase, EventHandler callback)
		{
			return new ActivationAsyncResult(new ActivationCallback(DeactivateAtServer), context, allowExceptions, new object[] {phase}, callback);
		}
		
		internal string[] GetActivationKeys()
		{
			// A data-only environment yields null rather than an empty array.
			if (LicenseEnvironment.IsDataOnly())
				return null;
			
			ArrayList tmp = new ArrayList();
			// For each profile, a server activation id is added with an "SC." prefix and an unlock
			// code with a "UC." prefix, in profile order.
			foreach (ActivationProfile prof in _profiles)
			{
				if (prof.ServerActivationId != null)
				{
					tmp.Add("SC." + prof.ServerActivationId);
				}
				
				if (prof.UnlockCode != null)
				{
					tmp.Add("UC." + prof.UnlockCode);
				}
			}
			
			return tmp.ToArray(typeof(string)) as string[];
		}
		
		public void ClearActivationState()
		{
			// Resets the activated flag and calls Clear on every profile; Deactivate calls this at
			// the Commit phase.
			_hasActivated = false;
			string[] saveMask = null;
			StringCollection newMask = new StringCollection();
			
			if (saveMask != null && saveMask.Length > 0)
				newMask.AddRange(saveMask);

			foreach (ActivationProfile prof in _profiles)
			{
				if (prof.UnlockCode != null)
					newMask.Add("UC." + prof.UnlockCode);

				if (prof.ServerActivationId != null)
					newMask.Add("SC." + prof.ServerActivationId);

				prof.Clear();
			}
			
			if (newMask.Count > 0)
			{
				saveMask = new string[newMask.Count];
				newMask.CopyTo(saveMask, 0);
			}
		}
		
		internal void ResetProfileState(ValidationContext ctx, ActivationProfile prof)
		{
			LicenseEnvironment.IsDataOnly();
		}

		protected override bool WriteXmlContent(XmlWriter writer, SerializationContext writeMode)
		{
			ActivationProfile firstProfile;
			int pi;
			ActivationProfile prof;
			int j;
			
			// Every profile must list the same number of hardware entries, of the same types in
			// the same positions, as the first profile. Example: first [A,B] and second [A,C]
			// throws at j = 1.
			if (_profiles.Count > 1)
			{
				firstProfile = _profiles[0];
				for (pi = 1; pi < _profiles.Count; pi++)
				{
					prof = _profiles[pi];
					
					if (prof.Hardware.Count != firstProfile.Hardware.Count)
						throw new SecureLicenseException("E_HardwareListInconsistent");
					
					for (j = 0; j < firstProfile.Hardware.Count; j++)
					{
						if (firstProfile.Hardware[j].Type != prof.Hardware[j].Type)
							throw new SecureLicenseException("E_HardwareListInconsistent");
					}
				}
			}
			
			// Each attribute is written only when it differs from the default that ReadXmlContent
			// assumes when the attribute is missing.
			if (!_canActByCode)
				writer.WriteAttributeString("canActivateByCode", "false");
			if (_canDeactivate)
				writer.WriteAttributeString("canDeactivate", "true");
			if (_noServerDeact)
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");
			if (_showForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int) _showForm).ToString());
			if (_hideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");
			if (_hideManButton)
				writer.WriteAttributeString("hideManualButton", "true");
			if (!_contValChildren)
				writer.WriteAttributeString("dontValidateChildren", "false");
			if (_autoActivate)
				writer.WriteAttributeString("autoActivate", "true");
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			if (_codeAlgorithm != CodeAlgorithm.ActivationCode && _codeAlgorithm != 0)
				writer.WriteAttributeString("algorithm", ((int) _codeAlgorithm).ToString());
			if (_codeMask != null)
				writer.WriteAttributeString("codeMask", _codeMask);
			if (_continueDelay != 0)
				writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
			if (_logoRes != null)
				writer.WriteAttributeString("logoResource", _logoRes.ToString());
			
			// The attributes come before the base content because XmlWriter accepts attributes
			// only before an element's child content.
			if (!base.WriteXmlContent(writer, writeMode))
				return false;

			foreach (ActivationProfile p in _profiles)
			{
				p.WriteAttributes(writer, writeMode);
			}
			
			foreach (string s in _servers)
			{
				writer.WriteStartElement("Server");
				// Server addresses are written with EncodeBase64 and read back with DecodeString.
				writer.WriteAttributeString("address", VersionNumberParser.EncodeBase64(s));
				writer.WriteEndElement();
			}

			return true;
		}

		protected override bool ReadXmlContent(XmlReader reader)
		{
			// A missing attribute resets each setting to the same default the constructor uses, so
			// reading fully replaces the earlier state.
			_canActByCode = (reader.GetAttribute("canActivateByCode") != "false");
			_canDeactivate = (reader.GetAttribute("canDeactivate") == "true");
			_noServerDeact = (reader.GetAttribute("canDeactivateWithoutServer") == "true");
			_hideExtendButton = (reader.GetAttribute("hideExtendButton") == "true");
			_hideManButton = (reader.GetAttribute("hideManualButton") == "true");
			_contValChildren = (reader.GetAttribute("dontValidateChildren") != "false");
			_codeMask = reader.GetAttribute("codeMask");
			_profiles.Clear();
			_autoActivate = (reader.GetAttribute("autoActivate") == "true");
			_servers.Clear();

			string readAlgo = reader.GetAttribute("serverRetries");
			if (readAlgo != null)
				_serverRetries = VersionNumberParser.DecodeInt32(readAlgo);
			else
				_serverRetries = 0;

			readAlgo = reader.GetAttribute("algorithm");
			if (readAlgo != null)
				_codeAlgorithm = (CodeAlgorithm) VersionNumberParser.DecodeInt32(readAlgo);
			else
				_codeAlgorithm = CodeAlgorithm.NotSet;

			readAlgo = reader.GetAttribute("shouldShowForm");
			if (readAlgo != null)
				_showForm = (ShowFormOption) VersionNumberParser.DecodeInt32(readAlgo);
			else
				_showForm = ShowFormOption.Always;

			readAlgo = reader.GetAttribute("continueDelay");
			if (readAlgo != null)
				_continueDelay = VersionNumberParser.DecodeInt32(readAlgo);
			else
				_continueDelay = 0;

			_logoRes = VersionNumberParser.DecodeString(reader.GetAttribute("logoResource"));

			if (!base.ReadXmlContent(reader))
				return false;
			
			if (!reader.IsEmptyElement)
			{
				reader.Read();
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							// A profile continues without calling reader.Read, so ReadAttributes
							// must leave the reader past its element.
							case "Profile":
								ActivationProfile prof = new ActivationProfile();
								if (!prof.ReadAttributes(reader))
									return false;
								_profiles.Add(prof);
								continue;
							case "Server":
								string addr = reader.GetAttribute("address");
								if (addr == null)
									return false;
								_servers.Add(VersionNumberParser.DecodeString(addr));
								reader.Read();
								continue;
							// Nested limits are read by the base ReadNode; a failure aborts the
							// whole read.
							case "Limit":
								if (ReadNode(reader))
									continue;
								return false;
							default:
								reader.Skip();
								continue;
						}
					}
					
					// A non-start node here is the closing tag, which is consumed before the loop
					// exits.
					reader.Read();
					break;
				}
			}
			else
			{
				reader.Read();
			}
			
			// Restores the at-least-one-profile state that TryActivate depends on when it indexes
			// Profiles[0].
			if (_profiles.Count == 0)
				_profiles.Add(new ActivationProfile());
			
			return true;
		}
		
		protected internal override void ResetLimit()
		{
			base.ResetLimit ();
			// The collections are frozen together with the limit, so later changes to them go
			// through the frozen-state checks.
			_profiles.Freeze();
			_servers.Freeze();
		}

		public static string GetAboutText(ActivationLimit topAct, ValidationContext context)
		{
			string method = null;
			if (topAct != null)
			{
				// The method text depends on whether code activation is offered through a visible
				// manual button, whether servers exist, and which contact details the form
				// settings provide; method stays null when no case applies.
				if (topAct.CanActivateByCode && !topAct.HideManualButton && topAct.Servers.Count > 0)
				{
					if (context.FormSettings._email != null && context.FormSettings._telephone != null)
						method = LocalizedStrings.GetString("UI_AboutActivationTelephoneEmailOnline");
					else if (context.FormSettings._email != null)
						method = LocalizedStrings.GetString("UI_AboutActivationEmailOnline");
					else if (context.FormSettings._telephone != null)
						method = LocalizedStrings.GetString("UI_AboutActivationTelephoneOnline");
				}
				else if (topAct.CanActivateByCode && !topAct.HideManualButton)
				{
					if (context.FormSettings._telephone != null && context.FormSettings._email != null)
						method = LocalizedStrings.GetString("UI_AboutActivationTelephoneEmail");
					else if (context.FormSettings._email != null)
						method = LocalizedStrings.GetString("UI_AboutActivationEmail");
					else if (context.FormSettings._telephone != null)
						method = LocalizedStrings.GetString("UI_AboutActivationTelephone");
				}
				else if (topAct.Servers.Count > 0)
					method = LocalizedStrings.GetString("UI_AboutActivationOnline");
			}
			
			StringBuilder desc = new StringBuilder();
			string actProfString = null;
			// Without an extension option, the summary simply says activation is needed
			// immediately.
			if (topAct == null || !topAct.AllowsExtension(context))
				desc.Append(LocalizedStrings.GetString("UI_AboutActivationImmediately",
				                                       context.FormSettings._productName));
			else
			{
				actProfString = LocalizedStrings.GetString("UI_AboutActivationToActivate",
				                                       context.FormSettings._productName);
				
				string andor;
				// The joining word is "Or" when the license has no OrLimit, and "And" otherwise.
				if (topAct.License.Limits.GetLimit(typeof(OrLimit), true) == null)
					andor = LocalizedStrings.GetString("M_Or");
				else
					andor = LocalizedStrings.GetString("M_And");
				
				foreach (object child in topAct.Limits.GetAllLimits())
				{
					IExtendableLimit l = child as IExtendableLimit;
					if (l == null)
						continue;
					// The separator goes only between requirement descriptions, never before the
					// first one.
					if (desc.Length > 0)
					{
						desc.Append(' ');
						desc.Append(andor);
						desc.Append(' ');
					}

					desc.Append(l.DescribeRequirements(context));
				}
			}
			
			return LocalizedStrings.GetString("UI_AboutActivationRequiredSummary",
			                                      desc,
			                                      actProfString,
			                                      method);
		}

		public ActivationProfileCollection GetPreferredProfiles()
		{
			ActivationProfileCollection suitable = new ActivationProfileCollection();
			
			ActivationProfile first = null;
			int lastDiff = Int32.MaxValue;
			foreach (ActivationProfile prof in Profiles)
			{
				// A profile qualifies when its MachineType is zero or equals the current machine's
				// type.
				if (prof.MachineType == 0 || prof.MachineType == MachineKeyGenerator.MachineType)
				{
					suitable.Add(prof);
					if (first == null)
					{
						first = prof;
						
						// Among non-empty profiles, the one with the lowest Compare score becomes
						// preferred; ties keep the earlier profile. Example: P1 empty, P2 scoring
						// 3, P3 scoring 1 gives [P3, P1, P2].
						if (!first.IsEmpty)
							lastDiff = MachineKeyGenerator.Compare(prof.Hash, prof.GetHardware(), false);
					}
					else if (!prof.IsEmpty)
					{
						int newDiff = MachineKeyGenerator.Compare(prof.Hash, prof.GetHardware(), false);
						if (newDiff < lastDiff)
						{
							lastDiff = newDiff;
							first = prof;
						}
					}
				}
			}
			
			if (first != null)
			{
				// Only the preferred profile is moved to the front; the others keep their original
				// order.
				suitable.Remove(first);
				suitable.Insert(0, first);
			}
			
			return suitable;
		}
	}
}
