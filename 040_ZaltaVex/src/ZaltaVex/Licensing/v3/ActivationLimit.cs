using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Xml;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Identifies a licensed limit that specifies the requirements for activation.
	/// </summary>
	[Serializable()]
	public class ActivationLimit : SuperFormLimit, IServerLimit
	{
		private ShowFormOption _shouldShowForm = ShowFormOption.Always;
		private ActivationProfileCollection _profiles = new ActivationProfileCollection();
		private bool _validMachine = false;
		private UriCollection _servers = new UriCollection();
		private int _serverRetries;
		private CodeAlgorithm _codeAlgorithm;
		private bool _canActivateByCode = true;
		private string _codeMask;
		private bool _autoActivate;
		private bool _dontValidateChildrenWhenActivated = true;
		private string _logoResource;
		private int _continueDelay;
		private bool _hideExtendButton;
		private bool _hideManualButton;
		private bool _canDeactivate;
		private bool _canDeactivateWithoutServer;
		private ActivationProfile _activeProfile;

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivationLimit"/> class.
		/// </summary>
		public ActivationLimit()
		{
			_profiles.Changed += new CollectionEventHandler(_profiles_Changed);
			// The collection is never left empty, so Profiles[0] is always there for web
			// activation and new ids start from a known base.
			_profiles.Add(new ActivationProfile());
			_servers.Changed += new CollectionEventHandler(_servers_Changed);
		}

		private void _servers_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "Servers", e);
		}

		private void _profiles_Changed(object sender, CollectionEventArgs e)
		{
			if (e.Action == CollectionChangeAction.Add)
			{
				ActivationProfile profile = e.Element as ActivationProfile;
				// A profile that arrives with a reference id of zero gets one greater than the
				// highest id already in the collection, so ids stay unique. Profiles read from XML
				// that already carry an id keep it. For example, with existing ids 0, 1 and 4, the
				// new profile gets 5.
				if (profile._referenceId == 0)
				{
					int nextId = 0;
					foreach (ActivationProfile p in _profiles)
						if (p._referenceId >= nextId)
							nextId = p._referenceId + 1;
					profile._referenceId = nextId;
				}
				// Every added profile is pointed back at this limit, whether or not its id was
				// assigned here.
				profile._limit = this;
			}
			OnCollectionChanged(sender, "Profiles", e);
			// Change notifications are only passed up to the license once this limit belongs to
			// one; during construction and while reading, License may still be null.
			if (License != null)
				License.AttachChangeBubbler(e);
		}

		/// <summary>
		/// Gets the description of the license limit.
		/// </summary>
		public override string Description
		{
			get { return SR.GetString("M_ActivationLimitDescription"); }
		}

		/// <summary>
		/// Gets the name of the limit.
		/// </summary>
		public override string Name
		{
			get { return "Activation"; }
		}

		/// <summary>
		/// Gets or sets whether to show the license form.
		/// </summary>
		/// <value>A <see cref="ShowFormOption"/> enumeration indicating whether to suppress the form.</value>
		public ShowFormOption ShouldShowForm
		{
			get { return _shouldShowForm; }
			set
			{
				AssertNotReadOnly();
				if (_shouldShowForm != value)
				{
					_shouldShowForm = value;
					OnChanged("ShouldShowForm");
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="ActivationProfileCollection"/> for the license.
		/// </summary>
		public ActivationProfileCollection Profiles
		{
			get { return _profiles; }
		}

		/// <summary>
		/// Gets the <see cref="UriCollection"/> of URI addresses that can accept activation requests.
		/// </summary>
		public UriCollection Servers
		{
			get { return _servers; }
		}

		/// <summary>
		/// Gets or sets the number of times to retry a failed server call.
		/// </summary>
		public int ServerRetries
		{
			get { return _serverRetries; }
			set
			{
				AssertNotReadOnly();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					OnChanged("ServerRetries");
				}
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="ZaltaVex.Licensing.v3.CodeAlgorithm"/> to use for activation codes.
		/// </summary>
		/// <remarks>
		/// When not set, <see cref="ZaltaVex.Licensing.v3.CodeAlgorithm.ActivationCode"/> is returned.
		/// </remarks>
		public CodeAlgorithm CodeAlgorithm
		{
			get 
			{
				if (_codeAlgorithm == CodeAlgorithm.NotSet)
					return CodeAlgorithm.ActivationCode;
				else
					return _codeAlgorithm;
			}
			set
			{
				AssertNotReadOnly();
				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					OnChanged("CodeAlgorithm");
				}
			}
		}

		/// <summary>
		/// Gets or sets the custom code mask.
		/// </summary>
		public string CodeMask
		{
			get { return _codeMask; }
			set
			{
				AssertNotReadOnly();
				if (_codeMask != value)
				{
					_codeMask = value;
					OnChanged("CodeMask");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to automatically activate the software.
		/// </summary>
		/// <value>The default is <c>false</c>.</value>
		public bool AutoActivate
		{
			get { return _autoActivate; }
			set
			{
				AssertNotReadOnly();
				if (_autoActivate != value)
				{
					_autoActivate = value;
					OnChanged("AutoActivate");
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether one or more activations have occurred.
		/// </summary>
		/// <value><c>true</c> if a user has activated this license; otherwise, <c>false</c>.</value>
		public bool HasActivated
		{
			get
			{
				foreach (ActivationProfile profile in _profiles)
					if (profile.Hash != null || profile.UnlockHash != null)
						return true;
				return false;
			}
		}

		/// <summary>
		/// Gets or sets a string pointing to the logo on the license form.
		/// </summary>
		/// <value>The default is <c>null</c>, indicating that the default logo should be displayed.</value>
		public string LogoResource
		{
			get { return _logoResource; }
			set
			{
				AssertNotReadOnly();
				if (_logoResource != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					_logoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		/// <summary>
		/// Gets or sets the amount of time in seconds before the user can click on the continue button.
		/// </summary>
		public int ContinueDelay
		{
			get { return _continueDelay; }
			set
			{
				AssertNotReadOnly();
				Check.GreaterThanEqual(value, 0, "ContinueDelay");
				if (_continueDelay != value)
				{
					_continueDelay = value;
					OnChanged("ContinueDelay");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether to hide the button that can launch the LicenseForm for extendable limits.
		/// </summary>
		/// <value><c>true</c> if the extend button is hidden; otherwise, <c>false</c>.</value>
		public bool HideExtendButton
		{
			get { return _hideExtendButton; }
			set
			{
				AssertNotReadOnly();
				if (_hideExtendButton != value)
				{
					_hideExtendButton = value;
					OnChanged("HideExtendButton");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether to hide the button that can activate the license by code.
		/// </summary>
		/// <value><c>true</c> if the manual button is hidden; otherwise, <c>false</c>.</value>
		public bool HideManualButton
		{
			get { return _hideManualButton; }
			set
			{
				AssertNotReadOnly();
				if (_hideManualButton != value)
				{
					_hideManualButton = value;
					OnChanged("HideManualButton");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the license can be activated by code.
		/// </summary>
		/// <value>The default is <c>true</c>.</value>
		public bool CanActivateByCode
		{
			get { return _canActivateByCode; }
			set
			{
				AssertNotReadOnly();
				if (_canActivateByCode != value)
				{
					_canActivateByCode = value;
					OnChanged("CanActivateByCode");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the activation can be deactivated.
		/// </summary>
		/// <value>The default is <c>false</c>.</value>
		/// <remarks>
		/// The <see cref="Deactivate(SecureLicenseContext, bool, DeactivationPhase)"/> and <see cref="DeactivateAtServer(SecureLicenseContext, bool, DeactivationPhase)"/> 
		/// methods check this property to determine if deactivation is allowed.
		/// </remarks>
		public bool CanDeactivate
		{
			get { return _canDeactivate; }
			set
			{
				AssertNotReadOnly();
				if (_canDeactivate != value)
				{
					_canDeactivate = value;
					OnChanged("CanDeactivate");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether a licensed user can deactivate locally without a
		/// successful call to the server.
		/// </summary>
		/// <value>The default value is <c>false</c>.</value>
		/// <remarks>
		/// If <c>false</c> then the deactivation will fail if the call to the server fails. 
		/// </remarks>
		public bool CanDeactivateWithoutServer
		{
			get { return _canDeactivateWithoutServer; }
			set
			{
				AssertNotReadOnly();
				if (_canDeactivateWithoutServer != value)
				{
					_canDeactivateWithoutServer = value;
					OnChanged("CanDeactivateWithoutServer");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to skip validating the children limits when the license is activated.
		/// </summary>
		/// <value>The default value is <c>true</c>.</value>
		public bool DontValidateChildrenWhenActivated
		{
			get { return _dontValidateChildrenWhenActivated; }
			set
			{
				AssertNotReadOnly();
				if (_dontValidateChildrenWhenActivated != value)
				{
					_dontValidateChildrenWhenActivated = value;
					OnChanged("DontValidateChildrenWhenActivated");
				}
			}
		}

		/// <summary>
		/// Gets the active profile.
		/// </summary>
		public ActivationProfile ActiveProfile
		{
			get { return _activeProfile; }
		}

		/// <summary>
		/// Gets the last time the license was activated.
		/// </summary>
		public DateTime LastActivated
		{
			get
			{
				DateTime lastActivated = DateTime.MinValue;
				foreach (ActivationProfile profile in _profiles)
					if (profile.UnlockDate > lastActivated)
						lastActivated = profile.UnlockDate;
				return lastActivated;
			}
		}

		/// <summary>
		/// Checks the validity of the license.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/></param>
		/// <returns>
		/// A <see cref="ValidationResult"/> enumeration indicating success or failure.
		/// </returns>
		/// <remarks>
		/// If the machine is not activated, this method will attempt to activate it.
		/// </remarks>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// When a stored profile already matches this machine, the child limits are skipped
			// unless DontValidateChildrenWhenActivated is false.
			if (IsMachineValid(context))
				return _dontValidateChildrenWhenActivated ? ValidationResult.Valid : base.Validate(context);

			ValidationResult result = Activate(context);
			// Retry goes straight back to the caller, because the server asked for more
			// information and the context has to run the validation again.
			if (result == ValidationResult.Retry)
				return result;
			if (result == ValidationResult.Valid)
			{
				// _validMachine is set only by IsMachineValid, so this short path is taken only
				// when activation actually matched a profile, and not when it merely allowed a
				// delay.
				if (_dontValidateChildrenWhenActivated && _validMachine)
					return ValidationResult.Valid;
				// On a web request that Activate marked with skipForm, children are not validated
				// here; Activate sets this item before any web path can return Valid.
				if (Toolbox.IsWebRequest && (bool)context.Items["skipForm"])
					return ValidationResult.Valid;

				return base.Validate(context);
			}

			// If a profile has a stored hash but none matched, the license was activated on
			// another machine, which is reported differently from never having been activated.
			if (HasActivated)
				return context.ReportError("E_MachineMismatch", this);

			return context.ReportError("E_MachineNotActivated", this);
		}

		/// <summary>
		/// Checks the validity of the software to ensure that the license is still valid.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/></param>
		/// <returns>
		/// A <see cref="ValidationResult"/> enumeration indicating success or failure.
		/// </returns>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			return base.Granted(context);
		}

		/// <summary>
		/// Quietly returns <see cref="PeekResult"/> without causing any license events to fire.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/></param>
		/// <returns>A <see cref="PeekResult"/> indicating the validity of the license.</returns>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			return base.Peek(context);
		}

		protected bool IsMachineValid(SecureLicenseContext context)
		{
			// The first profile that matches wins. Its side effects, the valid flag and the active
			// profile, are what Validate and the server path rely on later.
			foreach (ActivationProfile profile in _profiles)
				if (profile.CheckProfile(context))
				{
					_validMachine = true;
					_activeProfile = profile;
					return true;
				}
			return false;
		}

		#region Activation
		// ======================================================================================
		/// <summary>
		/// Attempts to activate the license.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/></param>
		/// <returns>
		/// A <see cref="ValidationResult"/> enumeration indicating success or failure.
		/// </returns>
		/// <remarks>
		/// For web requests the activation code or online activation requested by the request is used.
		/// </remarks>
		public ValidationResult Activate(SecureLicenseContext context)
		{
			try
			{
				// Profiles that hold activation data are checked again with the extra flag before
				// a new activation is tried; a profile with no hash or unlock hash is skipped.
				foreach (ActivationProfile profile in _profiles)
					if (profile.Hash != null || profile.UnlockHash != null)
						profile.CheckProfile(context, true);

				// The "Activating" item is visible to code called during activation and is always
				// cleared in the finally block, even on an early return.
				context.Items["Activating"] = "true";
				// Service and web service requests cannot take part in activation here, so they
				// fail without any attempt.
				if (context.IsServiceRequest)
					return ValidationResult.Invalid;
				if (context.IsWebServiceRequest)
					return ValidationResult.Invalid;
				if (context.IsWebRequest)
				{
					// Later checks in Validate read skipForm from the items, so it must be set
					// before any web return.
					context.Items["skipForm"] = true;
					context.Items[LimitId + ".AttachedToWeb"] = this;
					if (!string.IsNullOrEmpty(context.RequestInfo.ActivateCode))
					{
						// Codes that come from the request are tried against the first profile.
						// ActivateByCode then falls back to the other profiles.
						if (ActivateByCode(context, context.RequestInfo.ActivateCode, Profiles[0]))
						{
							// An accepted code does not count as activation until a profile also
							// matches this machine. If none does, a delayed activation may still
							// let the request through.
							if (IsMachineValid(context))
							{
								context.Items["SuccessActivation"] = true;
								FormShown = true;
								return ValidationResult.Valid;
							}
							else if (CanDelayActivation(context))
								return ValidationResult.Valid;
						}
					}
					else
					{
						if (context.RequestInfo.ActivateOnline)
							return ActivateAtServer(context, true, Profiles[0]);
						else if (CanDelayActivation(context))
							return ValidationResult.Valid;
					}

					return ValidationResult.Invalid;
				}

				// Elsewhere the activation form (ActivationPanel) decides, when a form may be shown.
				if (_shouldShowForm != ShowFormOption.Never && context.CanShowWindowsForm)
				{
					FormResult answer = ShowForm(context, "DEFAULT");
					if (answer == FormResult.Success)
						return ValidationResult.Valid;
					if (answer == FormResult.Retry)
						return ValidationResult.Retry;
				}

				return ValidationResult.Invalid;
			}
			finally
			{
				context.Items["Activating"] = null;
			}
		}

		internal override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
		{
			if (CustomForm == null && pageId == "DEFAULT")
				return new ActivationPanel(this);
			return base.CreatePanel(pageId, context);
		}

		protected virtual ValidationResult HandleAspNetActivationRequest(SecureLicenseContext context)
		{
			// The query value has the form "<LimitId>" for online activation, or
			// "<LimitId>,<code>,<referenceId>" for a code. For example, "L1,ABCD,2" tries code
			// ABCD against the profile with reference id 2.
			string activateString = context.GetHttpContext().Request.QueryString["__activate"];
			if (activateString == null || !activateString.StartsWith(LimitId))
				return ValidationResult.Invalid;

			string[] parts = activateString.Split(',');
			// A bare limit id asks for server activation with no chosen profile, so the profile is
			// resolved in ActivateAtServerInternal.
			if (parts.Length == 1)
				return ActivateAtServer(context, true, null);
			else if (parts.Length < 3)
				return ValidationResult.Invalid;

			string code = parts[1];
			string refId = parts[2];
			ActivationProfile profile = null;
			try
			{
				// A reference id that is not a number throws here and is reported as an error
				// instead of being treated as an unknown profile.
				int lid = int.Parse(refId);
				foreach (ActivationProfile prof in _profiles)
					if (prof.ReferenceId == lid)
					{
						profile = prof;
						break;
					}
			}
			catch (Exception ex)
			{
				return context.ReportError(ValidationRecord.GetExceptionMessage(ex), this);
			}

			// An id that matches no profile is rejected without reporting an error.
			if (profile == null)
				return ValidationResult.Invalid;

			if (ActivateByCode(context, code, profile))
				return ValidationResult.Valid;

			return context.ReportError("E_ActivationCodeInvalid", this);
		}

		/// <summary>
		/// Synchronously calls the server to activate the license.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the <see cref="ValidationRecord"/> will automatically be reported.</param>
		/// <param name="profile">The profile to activate.</param>
		/// <returns>The result of the activation.</returns>
		/// <remarks>
		/// To successfully issue this call, the <see cref="Servers"/> property must indicate a valid server address.
		/// </remarks>
		public ValidationResult ActivateAtServer(SecureLicenseContext context, bool reportError, ActivationProfile profile)
		{
			// The single argument is boxed in an object array so the same internal method can
			// serve as an AsyncValidationMethod.
			return ActivateAtServerInternal(context, reportError, new object[] { profile });
		}

		private ValidationResult ActivateAtServerInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			ValidationRecord subs = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.NotSet);
			try
			{
				if (_servers.Count == 0)
				{
					subs.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// Profile selection order: the explicit argument, then the context's
					// "ActiveProfile" item, then the profiles that fit this machine.
					ActivationProfile profile = args[0] as ActivationProfile;
					if (profile == null)
						profile = context.Items["ActiveProfile"] as ActivationProfile;

					if (profile == null)
					{
						ActivationProfileCollection profiles = GetProfilesForThisMachine();
						if (profiles.Count > 0 && context.Items["ActiveProfile"] == null)
						{
							// A choice among several profiles is only made automatically when
							// there is one, or when no form can be shown. Otherwise the call is
							// canceled so the user can pick.
							if (profiles.Count == 1 || !context.CanShowWindowsForm)
								profile = profiles[0];
							else
								return ValidationResult.Canceled;
						}
					}

					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// A null profile is sent as a null value, which leaves the server to choose.
					values["ActiveProfile"] = profile == null ? null : profile.ReferenceId.ToString();
					// Servers are tried in order. A failed call adds a sub-record and moves on to
					// the next address; the first call that succeeds ends the loop with a return.
					foreach (string address in _servers)
					{
						ServerResult result = context.CallServer("ACTIVATE", address, this, (SecureLicense)null, values, false);
						// Failure
						if (result.Success == false)
						{
							var sle = result.Exception as SecureLicenseException;
							// In developer mode, or for errors that are not licensing errors, the
							// raw exception is kept so the full detail is reported.
							if (sle == null || context.RequestInfo.DeveloperMode)
								subs.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, new object[] { address });
							else
								subs.SubRecords.Add(sle.ErrorId, this, null, ErrorSeverity.High, new object[] { address });

							continue;
						}

						// Success, but need to retry because more information is needed
						if (result.Retry)
							return ValidationResult.Retry;

						var limit = result.CopyLicense.Limits.FindLimitById(LimitId) as ActivationLimit;
						if (limit != null)
						{
							// Find the most recently unlocked profile returned from the server
							ActivationProfile newProfile = null;
							// The server's copy may hold many profiles. The one with the latest
							// unlock date is treated as the one just activated.
							foreach (ActivationProfile activation in limit.Profiles)
								if (newProfile == null || newProfile.UnlockDate < activation.UnlockDate)
									newProfile = activation;

							ActivationProfile oldProfile = null;
							foreach (ActivationProfile existing in _profiles)
								if (existing._referenceId == newProfile._referenceId)
									oldProfile = existing;

							if (oldProfile != null)
							{
								// The profile and the license signature are updated together under
								// the shared async lock, so other threads never see the new
								// profile data paired with the old signature.
								lock (SecureLicenseManager.AsyncLock)
								{
									oldProfile.UpdateFromServer(newProfile);
									License.Signature = result.CopyLicense.Signature;
								}
								// "Activating" is set again because an async caller can reach this
								// point without going through Activate.
								context.Items["Activating"] = "true";
								if (!IsMachineValid(context))
								{
									subs.SubRecords.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);
									if (reportError)
										context.ReportError(subs);
									return ValidationResult.Invalid;
								}

								return ValidationResult.Valid;
							}
						}

						// No local profile, retry with new license
						return context.RetryWith(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
					}
				}
			}
			catch (System.Threading.ThreadAbortException ex)
			{
				// A thread abort, such as a user canceling an async call, is recorded as a
				// low-severity sub-record instead of failing outright. Other exceptions propagate.
				subs.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}

			if (reportError)
				context.ReportError(subs);

			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Asynchronously calls the server to activate the license.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the <see cref="ValidationRecord"/> will automatically be reported.</param>
		/// <param name="profile">The profile to activate.</param>
		/// <param name="completedHandler">The completed handler.</param>
		/// <returns></returns>
		/// <remarks>
		/// This method returns immediately after the call to the server has started. The <paramref name="completedHandler"/> is called when the
		/// activation has either successfully completed or failed.
		/// </remarks>
		/// <seealso cref="AsyncValidationRequest"/>
		public AsyncValidationRequest ActivateAtServerAsync(SecureLicenseContext context, bool reportError, ActivationProfile profile, EventHandler completedHandler)
		{
			return new AsyncValidationRequest(new AsyncValidationMethod(ActivateAtServerInternal), context, reportError, new object[] { profile }, completedHandler);
		}

		public bool ActivateByCode(SecureLicenseContext context, string code, ActivationProfile profile)
		{
			// The given profile is tried first. Any other profile that accepts the code only
			// counts if some profile then matches this machine.
			if (profile.UnlockByCode(context, code))
				return true;

			foreach (ActivationProfile existing in _profiles)
				if (existing != profile && existing.UnlockByCode(context, code))
					return IsMachineValid(context);

			return false;
		}

		/// <summary>
		/// Determines whether the application can continue without activating.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns><c>true</c> if the application can continue without activating</returns>
		public bool CanDelayActivation(SecureLicenseContext context)
		{
			// Delay is only possible when there are extendable child limits, such as trials, that
			// peek as usable without user input.
			if (!HasChildLimits)
				return false;

			Limit[] children = Limits.FindLimitsByType(typeof(IExtendableLimit), true);
			if (children == null || children.Length == 0)
				return false;

			// base.Peek is used so that only the child limits are peeked, not this limit's own
			// activation check.
			PeekResult result = base.Peek(context);
			if (result == PeekResult.Invalid || result == PeekResult.NeedsUser)
				return false;

			return true;
		}
		#endregion

		#region Deactivation

		/// <summary>
		/// Deactivates the activation in one or all phases.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the <see cref="ValidationRecord"/> will automatically be reported.</param>
		/// <param name="phase">The phase.</param>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult Deactivate(SecureLicenseContext context, bool reportError, DeactivationPhase phase)
		{
			return DeactivateInternal(context, reportError, new object[] { phase });
		}

		private ValidationResult DeactivateInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			// When deactivation is not allowed, every phase is refused before any state changes.
			if (!_canDeactivate)
			{
				if (reportError)
					context.ReportError("E_CannotDeactivate", this, null, ErrorSeverity.High);
				return ValidationResult.Invalid;
			}

			try
			{
		 		DeactivationPhase phase = (DeactivationPhase)args[0];
				// On Commit, the local activation is cleared before the server is told, so local
				// state is gone even if the server call fails.
				if (phase == DeactivationPhase.Commit)
					Invalidate();
				
				// A server failure only blocks deactivation in the Detection phase, and only when
				// local-only deactivation is not allowed. In other phases it is ignored.
				if (_servers.Count > 0 &&
					DeactivateAtServer(context, reportError, phase) != ValidationResult.Valid &&
					phase == DeactivationPhase.CheckPermission && !_canDeactivateWithoutServer)
					return ValidationResult.Invalid;

				// The license is only written back to storage on Commit, after profiles have been
				// cleared.
				if (phase == DeactivationPhase.Commit)
					License.Flush();
			}
			catch (Exception e)
			{
				throw e;
			}

			return ValidationResult.Valid;
		}

		/// <summary>
		/// Asynchronously calls the Deactivate method, which deactivates the activation in one or all phases.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the <see cref="ValidationRecord"/> will automatically be reported.</param>
		/// <param name="phase">The phase.</param>
		/// <param name="completedHandler">The completed handler.</param>
		/// <returns></returns>
		/// <remarks>This method returns immediately after the deactivation has started. The <paramref name="completedHandler"/> is called when the
		/// deactivation has either successfully completed or failed.</remarks>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncValidationRequest DeactivateAsync(SecureLicenseContext context, bool reportError, DeactivationPhase phase, EventHandler completedHandler)
		{
			return new AsyncValidationRequest(new AsyncValidationMethod(DeactivateInternal), context, reportError, new object[] { phase }, completedHandler);
		}

		/// <summary>
		/// Synchronously deactivates the license at the server.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the error will automatically be reported.</param>
		/// <param name="phase">The <see cref="DeactivationPhase"/>.</param>
		/// <returns>A <see cref="ValidationResult"/> indicating the result of the deactivation.</returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ValidationResult DeactivateAtServer(SecureLicenseContext context, bool reportError, DeactivationPhase phase)
		{
			return DeactivateAtServerInternal(context, reportError, new object[] { phase });
		}

		private ValidationResult DeactivateAtServerInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			ValidationRecord subs = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.NotSet);
			try
			{
				if (!_canDeactivate)
					subs.SubRecords.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
				else if (_servers.Count == 0)
					subs.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				else
				{
					LicenseValuesDictionary values = new LicenseValuesDictionary();
					// The confirmation code is both sent to the server and stored in
					// LicenseHelper.ConfirmCode, so other code can show or check it.
					values["ConfirmationCode"] = LicenseHelper.ConfirmCode = context.MakeDeactivationConfirmationCode(this);
					values["DeactivationPhase"] =  ((DeactivationPhase)args[0]).ToString();
					foreach (string address in _servers)
					{
						// Unlike activation, any successful server reply ends deactivation,
						// without reading a returned license.
						ServerResult result = context.CallServer("DEACTIVATE", address, this, (SecureLicense)null, values, false);
						// Success! Done.
						if (result.Success)
							return ValidationResult.Valid;

						// Failure
						var sle = result.Exception as SecureLicenseException;
						if (sle == null || context.RequestInfo.DeveloperMode)
							subs.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, new object[] { address });
						else
							subs.SubRecords.Add(sle.ErrorId, this, result.Exception, ErrorSeverity.High, new object[] { address });

						continue;
					}
				}
			}
			catch (System.Threading.ThreadAbortException ex)
			{
				subs.SubRecords.Add("E_AbortedByUser", this, ex as Exception, ErrorSeverity.Low);
			}

			// Errors here go through LicenseHelper.AddError as a message rather than through
			// context.ReportError.
			if (reportError)
				LicenseHelper.AddError(subs.Message, context, true);

			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Asynchronously calls the DeactivateAtServer method, which deactivates the license at the server.
		/// </summary>
		/// <param name="context">The <see cref="SecureLicenseContext"/>.</param>
		/// <param name="reportError">if set to <c>true</c> the error will automatically be reported.</param>
		/// <param name="phase">The phase.</param>
		/// <param name="completedHandler">The completed handler.</param>
		/// <returns></returns>
		/// <remarks>This method returns immediately after the deactivation has started. The <paramref name="completedHandler"/> is called when the
		/// deactivation has either successfully completed or failed.</remarks>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public AsyncValidationRequest DeactivateAtServerAsync(SecureLicenseContext context, bool reportError, DeactivationPhase phase, EventHandler completedHandler)
		{
			return new AsyncValidationRequest(new AsyncValidationMethod(DeactivateAtServerInternal), context, reportError, new object[] { phase }, completedHandler);
		}

		internal string[] GetDeactivated()
		{
			// This returns null whenever CheckCalledByThisAssembly reports true.
			if (Check.CheckCalledByThisAssembly()) return null;

			ArrayList codes = new ArrayList();
			
			foreach (ActivationProfile profile in _profiles)
			{
				// Entries are prefixed "SC." for server activation ids and "UC." for unlock codes,
				// to tell the two kinds apart.
				if (profile.ServerActivationId != null)
					codes.Add("SC." + profile.ServerActivationId);
				if (profile.UnlockCode != null)
					codes.Add("UC." + profile.UnlockCode);
			}

			return codes.ToArray(typeof(string)) as string[];
		}

		/// <summary>
		/// Invalidates the activation and clears all profiles within it.
		/// </summary>
		public void Invalidate()
		{
			// Clearing the flag first means Validate cannot take the activated shortcut while
			// profiles are being cleared.
			_validMachine = false;

			string[] deactivated = null;
			StringCollection codes = new StringCollection(); 
			if (deactivated != null && deactivated.Length > 0)
				codes.AddRange(deactivated);

			foreach (ActivationProfile profile in _profiles)
			{
				if (profile.UnlockCode != null)
					codes.Add("UC." + profile.UnlockCode);
				if (profile.ServerActivationId != null)
					codes.Add("SC." + profile.ServerActivationId);
				// Clear wipes each profile's activation data, but the profiles stay in the
				// collection, so reference ids and the hardware layout survive.
				profile.Clear();
			}

			if (codes.Count > 0)
			{
				deactivated = new string[codes.Count];
				codes.CopyTo(deactivated, 0);
			}
		}
		#endregion

		internal void NotifyUnlocked(SecureLicenseContext context, ActivationProfile profile)
		{
			if (Check.CheckCalledByThisAssembly()) return;
		}

		#region Protected/Internal Methods
		/// <summary>
		/// Writes the license to the specified <see cref="XmlWriter"/>.
		/// </summary>
		/// <param name="writer">The <see cref="XmlWriter"/>.</param>
		/// <param name="signing">Indicates what portions to write.</param>
		/// <returns></returns>
		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
			// All profiles must list the same hardware types in the same order. A mismatch throws
			// before anything is written, so a partial element is never produced.
			if (_profiles.Count > 1)
			{
				ActivationProfile first = _profiles[0];
				for (int i = 1; i < _profiles.Count; i++)
				{
					ActivationProfile second = _profiles[i];
					if (second.Hardware.Count != first.Hardware.Count)
						throw new SecureLicenseException("E_HardwareListInconsistent");
					for (int j = 0; j < first.Hardware.Count; j++)
						if (first.Hardware[j].Type != second.Hardware[j].Type)
							throw new SecureLicenseException("E_HardwareListInconsistent");
				}
			}

			// Attributes are written only when they differ from the defaults that ReadFromXml
			// assumes when they are absent. Both sides must keep the same defaults.
			if (!_canActivateByCode)
				writer.WriteAttributeString("canActivateByCode", "false");
			if (_canDeactivate)
				writer.WriteAttributeString("canDeactivate", "true");
			if (_canDeactivateWithoutServer)
				writer.WriteAttributeString("canDeactivateWithoutServer", "true");
			if (_shouldShowForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int)_shouldShowForm).ToString());
			if (_hideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");
			if (_hideManualButton)
				writer.WriteAttributeString("hideManualButton", "true");
			if (!_dontValidateChildrenWhenActivated)
				writer.WriteAttributeString("dontValidateChildren", "false");
			if (_autoActivate)
				writer.WriteAttributeString("autoActivate", "true");
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
			// Both ActivationCode and NotSet are left out; they read back as NotSet, which the
			// property reports as ActivationCode.
			if (_codeAlgorithm != CodeAlgorithm.ActivationCode && _codeAlgorithm != CodeAlgorithm.NotSet)
				writer.WriteAttributeString("algorithm", ((int)_codeAlgorithm).ToString());
			if (_codeMask != null)
				writer.WriteAttributeString("codeMask", _codeMask);
			if (_continueDelay != 0)
				writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", _logoResource.ToString());

			// Attributes must all be written before base.WriteToXml, since it may write child
			// content after which attributes are no longer allowed.
			if (!base.WriteToXml(writer, signing))
				return false;

			// Profiles are written before servers, and ReadFromXml accepts them in any order by
			// element name.
			foreach (object val in _profiles)
				((ActivationProfile)val).WriteToXml(writer, signing);
				
			foreach (string address in _servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Toolbox.XmlEncode(address));
				writer.WriteEndElement();
			}

			return true;
		}

		/// <summary>
		/// Reads the license from the specified <see cref="XmlReader"/>.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> to read from.</param>
		/// <returns></returns>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every field is reset from the attributes, including absent ones, so reading into an
			// existing instance leaves no old values behind.
			_canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
			_canDeactivate = reader.GetAttribute("canDeactivate") == "true";
			_canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
			_hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			_hideManualButton = reader.GetAttribute("hideManualButton") == "true";
			_dontValidateChildrenWhenActivated = reader.GetAttribute("dontValidateChildren") != "false";
			_codeMask = reader.GetAttribute("codeMask");

			// Clearing profiles here and re-adding them from XML keeps their stored reference ids;
			// only profiles with id zero get new ones.
			_profiles.Clear();
			_autoActivate = reader.GetAttribute("autoActivate") == "true";
			_servers.Clear();
			string attr = reader.GetAttribute("serverRetries");
			if (attr != null)
				_serverRetries = Toolbox.FastParseInt32(attr);
			else
				_serverRetries = 0;

			attr = reader.GetAttribute("algorithm");
			if (attr != null)
				_codeAlgorithm = (CodeAlgorithm)Toolbox.FastParseInt32(attr);
			else
				_codeAlgorithm = CodeAlgorithm.NotSet;

			attr = reader.GetAttribute("shouldShowForm");
			if (attr != null)
				_shouldShowForm = (ShowFormOption)Toolbox.FastParseInt32(attr);
			else
				_shouldShowForm = ShowFormOption.Always;

			attr = reader.GetAttribute("continueDelay");
			if (attr != null)
				_continueDelay = Toolbox.FastParseInt32(attr);
			else
				_continueDelay = 0;

			// Attributes must be read before base.ReadFromXml, which may move the reader past this
			// element's start tag.
			_logoResource = Toolbox.XmlDecode(reader.GetAttribute("logoResource"));
			if (!base.ReadFromXml(reader))
				return false;

			// An empty element has no children, and a single Read moves past it.
			if (!reader.IsEmptyElement)
			{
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
								attr = reader.GetAttribute("address");
								if (attr == null)
									return false;
								_servers.Add(Toolbox.XmlDecode(attr));
								// A Server element is assumed to be empty, so one Read steps over
								// it.
								reader.Read();
								break;
							case "Limit":
								if (!ReadChildLimit(reader))
									return false;
								break;
							default:
								reader.Skip();	// Skip unknown
								break;
						}
					}
					else
					{
						// The first non-start node is taken as this element's end tag, and reading
						// stops after consuming it.
						reader.Read();	// end element
						break;
					}
				}
			}
			else
				reader.Read();

			// A license with no Profile elements still gets one default profile, matching the
			// constructor.
			if (_profiles.Count == 0)
				_profiles.Add(new ActivationProfile());	// Always at least one, to keep Id labeling consistent

			return true;
		}

		/// <summary>
		/// Makes the component and all child components it has read only.
		/// </summary>
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_profiles.MakeReadOnly();
			_servers.MakeReadOnly();
		}
		#endregion

		/// <summary>
		/// Makes the text describing how the activation can be performed.
		/// </summary>
		/// <param name="limit">The limit.</param>
		/// <param name="context">The context.</param>
		public static string MakeRequiredText(ActivationLimit limit, SecureLicenseContext context)
		{
			string phrase = null;
			if (limit != null)
			{
				// The online wording is chosen only when both manual codes and servers are
				// available. Without a support email or phone, no phrase is set and the summary
				// gets null.
				if (limit.CanActivateByCode && !limit.HideManualButton &&
					limit.Servers.Count > 0)
				{
					if (context.SupportInfo.Email != null &&
						context.SupportInfo.Phone != null)
						phrase = SR.GetString("UI_AboutActivationTelephoneEmailOnline");
					else if (context.SupportInfo.Email != null)
						phrase = SR.GetString("UI_AboutActivationEmailOnline");
					else if (context.SupportInfo.Phone != null)
						phrase = SR.GetString("UI_AboutActivationTelephoneOnline");
				}
				else if (limit.CanActivateByCode && !limit.HideManualButton)
				{
					if (context.SupportInfo.Phone != null &&
						context.SupportInfo.Email != null)
						phrase = SR.GetString("UI_AboutActivationTelephoneEmail");
					else if (context.SupportInfo.Email != null)
						phrase = SR.GetString("UI_AboutActivationEmail");
					else if (context.SupportInfo.Phone != null)
						phrase = SR.GetString("UI_AboutActivationTelephone");
				}
				else if (limit.Servers.Count > 0)
					phrase = SR.GetString("UI_AboutActivationOnline");
			}

			StringBuilder extList = new StringBuilder();
			string activeText = null;
			if (limit == null || !limit.CanDelayActivation(context))
				extList.Append(SR.GetString("UI_AboutActivationImmediately", context.SupportInfo.Product));
			else
			{
				activeText = SR.GetString("UI_AboutActivationToActivate", context.SupportInfo.Product);

				// Extendable limits are joined with "or" unless the license contains an OrLimit,
				// in which case they are joined with "and".
				string and = limit.License.Limits.FindLimitByType(typeof(OrLimit), true) == null ? SR.GetString("M_Or") : SR.GetString("M_And");
				foreach (IExtendableLimit extendable in limit.Limits.FindExtendableLimits())
				{
					if (extList.Length > 0)
					{
						extList.Append(' ');
						extList.Append(and);
						extList.Append(' ');
					}
					extList.Append(extendable.GetUseDescription(context));
				}
				// give list of choices from all child limits that implement IExtendableLimit
			}

			// The summary combines how to extend, how to activate and the contact phrase. Any of
			// the last two may be null.
			return SR.GetString("UI_AboutActivationRequiredSummary", extList, activeText, phrase);
		}

		/// <summary>
		/// Gets the <see cref="ActivationProfileCollection"/> profiles for this machine.
		/// </summary>
		/// <returns>The profiles that match this machine, the closest match first.</returns>
		public ActivationProfileCollection GetProfilesForThisMachine()
		{
			ActivationProfileCollection all = new ActivationProfileCollection();
			ActivationProfile best = null;
			// Lower CompareHash results are treated as closer matches. The first matching profile
			// is the default best, with the worst score while it is empty.
			int bestCount = int.MaxValue;
			foreach (ActivationProfile profile in Profiles)
				if (profile.MachineType == MachineType.Any || profile.MachineType == MachineProfile.MachineType)
				{
					all.Add(profile);
					if (best == null)
					{
						best = profile;
						if (!best.IsEmpty)
							bestCount = MachineProfile.CompareHash(profile.Hash, profile.MakeMachineProfile(), false);
					}
					else if (!profile.IsEmpty)
					{
						int num = MachineProfile.CompareHash(profile.Hash, profile.MakeMachineProfile(), false);
						if (num < bestCount)
						{
							bestCount = num;
							best = profile;
						}
					}
				}
			
			if (best != null)
			{
				// The closest profile is moved to the front; the rest keep their collection order.
				all.Remove(best);
				all.Insert(0, best);             
			}
			return all;
		}
	}
}
