/*
 * Implements a license limit that passes when the current machine matches one of its activation
 * profiles, and otherwise tries to activate it by code, by query string or through the configured
 * activation servers. Validate first calls MatchActiveProfile. If no profile matches, Activate
 * runs; for web requests it goes on to ActivateWithCode or ActivateCore, which tries each server
 * in turn and copies the returned profile data into the local profile with the same reference id.
 * MatchActiveProfile records the winning profile in _validMachine and _activeProfile, and other
 * calls read those fields; the context Metadata keys "Activating", "skipForm" and "ActiveProfile"
 * carry state between the steps. Deactivation runs as a CanDeactivate phase and then a Commit
 * phase, and each operation also has a ValidationWorker wrapper. Settings are saved as XML
 * attributes only when they differ from the defaults the reader assumes, and the profile list
 * holds at least one entry after construction and after reading.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Xml;

#pragma warning disable 1591

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Holds the activation settings, the profiles and the server list. MatchActiveProfile and
    /// ActivateCore change the matched-profile state on the instance while a license is being
    /// validated.
    /// </summary>
    [Serializable()]
    class ActivationLimit : SuperFormLimit, IServerLimit
    {
        /// <summary>
        /// Set to true only by MatchActiveProfile and set back to false only by RefreshKeyList, so
        /// it keeps an earlier match across calls until the key list is refreshed.
        /// </summary>
        bool _validMachine;
        /// <summary>
        /// Default2 is also the value ReadFromXml uses when the shouldShowForm attribute is
        /// missing, and WriteToXml omits the attribute for it, so a round trip keeps the default.
        /// </summary>
        FormVisibility _shouldShowForm = FormVisibility.Default2;
        /// <summary>
        /// Never empty in use: the constructor adds one profile and ReadFromXml adds one when none
        /// were read. Activate relies on this when it reads Profiles[0].
        /// </summary>
        ActivationProfileCollection _profiles = new ActivationProfileCollection();
		UriCollection _servers = new UriCollection();
        int _serverRetries;
        CodeAlgorithm _codeAlgorithm;
        string _codeMask;
        /// <summary>
        /// This field and _dontValidateChildrenWhenActivated default to true, so their XML
        /// attributes are written only when they are false and are read as true unless the text is
        /// exactly "false".
        /// </summary>
        bool _canActivateByCode = true;
        bool _autoActivate;
        string _logoResource;
        int _continueDelay;
        bool _hideExtendButton, _hideManualButton;
        bool _canDeactivate;
        bool _canDeactivateWithoutServer;
        bool _dontValidateChildrenWhenActivated = true;
        /// <summary>
        /// Set by MatchActiveProfile to the first profile that accepts the machine. Nothing in this
        /// class sets it back to null.
        /// </summary>
        ActivationProfile _activeProfile = null;

        public ActivationLimit() : base()
        {
            // The handler is attached before the default profile is added, so that profile goes
            // through _profiles_Changed and gets its reference id and its back-reference like any
            // other profile.
            _profiles.Changed += new CollectionChangedHandler(_profiles_Changed);
            _profiles.Add(new ActivationProfile());
            _servers.Changed += new CollectionChangedHandler(_servers_Changed);
        }

        /// <summary>
        /// Forwards server list changes under the property name "Servers", so edits made through
        /// the collection are reported the same way as edits made through the property setters.
        /// </summary>
        void _servers_Changed(object sender, CollectionChangeArgs e)
        {
            OnChanged(sender, "Servers", e);
        }
        
        void _profiles_Changed(object sender, CollectionChangeArgs e)
        {
            // Only additions get extra handling. Removals and other actions are just forwarded
            // through OnChanged and License.Change.
            if (e.Action == CollectionChangeAction.Add)
            {
                ActivationProfile p = e.Element as ActivationProfile;
                // A profile that already has a nonzero reference id, such as one read from XML,
                // keeps it. Only a profile still at 0 is numbered.
                if (p._referenceId == 0)
                {
                    // The loop ends with a value larger than every id it sees, whatever the order.
                    // For ids 0, 1 and 3: 0 gives 1, 1 gives 2, and 3 gives 4, so the new profile
                    // gets 4.
                    int highest = 0;
                    foreach(ActivationProfile h in _profiles)
                        if (h._referenceId >= highest)
                            highest = h._referenceId + 1;
                    p._referenceId = highest;
                }
                // The back-reference lets the profile reach its owning limit. It is set for every
                // added profile, including ones that already had an id.
                p._limit = this;
            }
            
            OnChanged(sender, "Profiles", e);

            // A limit that is not yet attached to a license has no License, so the change is then
            // only reported through OnChanged.
            if (License != null)
                License.Change(e);
        }

        public override string Description
        {
            get
            {
                return ResourceStrings.GetString("M_ActivationLimitDescription");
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
        /// Gets or sets a value that determines whether to automatically open the License Required form before 
        /// certain other limits are validated to determine the users status, and whether the License Required dialog 
        /// should be automatically hidden at all after a user has been licensed.
        /// </summary>
        public FormVisibility ShouldShowForm
        {
            get { return _shouldShowForm; }
            // Each setter in this class calls AssertNotReadOnly first and returns early when the
            // value is unchanged, so OnPropertyChanged runs only for a real change.
            set { AssertNotReadOnly(); if (_shouldShowForm == value) return; _shouldShowForm = value; OnPropertyChanged("ShouldShowForm"); }
        }

        /// <summary>
        /// Gets the collection of <see cref="ActivationProfile"/>s that determine all possible ways this application can be activated.
        /// </summary>
        public ActivationProfileCollection Profiles
        {
            get { return _profiles; }
        }

        /// <summary>
        /// Gets the collection of Urls for Activation Servers that can be used to Activate via code, Auotmatically and when Extending the Trial.
        /// </summary>
        public UriCollection Servers
        {
            get { return _servers; }
        }

        /// <summary>
        /// Gets or sets the amount of failures allowed for a Web Activation before asking the user to retry.
        /// </summary>
        public int ServerRetries
        {
            get { return _serverRetries; }
            set { AssertNotReadOnly(); if (_serverRetries == value) return; _serverRetries = value; OnPropertyChanged("ServerRetries"); }
        }

        /// <summary>
        /// Gets or sets the Code Algorithm to be used when Activating via Activation Code.
        /// </summary>
        public CodeAlgorithm CodeAlgorithm
        {
            // An unset algorithm reads as ActivationCode. WriteToXml omits both of these values
            // and ReadFromXml restores NotSet, so callers never see NotSet through this property.
            get { return _codeAlgorithm == CodeAlgorithm.NotSet ? CodeAlgorithm.ActivationCode : _codeAlgorithm; }
            set { AssertNotReadOnly(); if (_codeAlgorithm == value) return; _codeAlgorithm = value; OnPropertyChanged("CodeAlgorithm"); }
        }

        /// <summary>
        /// Gets or sets the Code Mask to be shown when <see cref="CodeAlgorithm"/> is set to <see cref="ZaltaVex.Licensing.v3.CodeAlgorithm.ActivationCode"/>.
        /// </summary>
        public string CodeMask
        {
            get { return _codeMask; }
            set { AssertNotReadOnly(); if (_codeMask == value) return; _codeMask = value; OnPropertyChanged("CodeMask"); }
        }

        /// <summary>
        /// Gets or sets whether Automatic Activation should be tried prior to showing the Activation Form.
        /// </summary>
        public bool AutoActivate
        {
            get { return _autoActivate; }
            set { AssertNotReadOnly(); if (_autoActivate == value) return; _autoActivate = value; OnPropertyChanged("AutoActivate"); }
        }

        /// <summary>
        /// Determines whether any profile carries an activation code or an activation file.
        /// </summary>
        public bool HasActivationCodes
        {
            get
            {
                // Returns false for an empty collection. Validate uses this to choose between the
                // mismatch warning and the not-activated warning.
                foreach (ActivationProfile p in _profiles)
                    if (p.ActivationCode != null || p.ActivationFileName != null)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// The filename or web url for the logo to be shown at the top of the Activation Form.  The image must be 32 or 64 pixels tall and 200 pixels wide, and the logo will be fit into that space.  The image can also include alpha channel transparency.
        /// </summary>
        public string LogoResource
        {
            get { return _logoResource; }
            set
            {
                AssertNotReadOnly();
                if (_logoResource != value)
                {
                    // CodeCodec.LocalizeResource runs on the new value before the field is
                    // assigned, so if that call throws, the old logo resource stays in place.
                    CodeCodec.LocalizeResource(value, true);
                    _logoResource = value;
                    OnPropertyChanged("LogoResource");
                }
            }
        }

        /// <summary>
        /// Gets or sets the amount of time in milliseconds before the Continue button will be enabled.
        /// </summary>
        public int ContinueDelay
        {
            get { return _continueDelay; }
            set
            {
                AssertNotReadOnly();

                // Negative delays are checked before the equality test, so a rejected value is
                // never compared or stored.
                ArgumentGuard.AtLeast(value, 0, "ContinueDelay"); 

                if (_continueDelay == value) return;

                _continueDelay = value; OnPropertyChanged("ContinueDelay");
            }
        }

        /// <summary>
        /// Gets or sets whether to hide the "Extend Trial" button on the License Required form.
        /// </summary>
        public bool HideExtendButton
        {
            get { return _hideExtendButton; }
            set { AssertNotReadOnly(); if (_hideExtendButton == value) return; _hideExtendButton = value; OnPropertyChanged("HideExtendButton"); }
        }

        /// <summary>
        /// Gets or sets whether to hide the "Manual" button on the License Required form.
        /// </summary>
        public bool HideManualButton
        {
            get { return _hideManualButton; }
            set { AssertNotReadOnly(); if (_hideManualButton == value) return; _hideManualButton = value; OnPropertyChanged("HideManualButton"); }
        }

        /// <summary>
        /// Whether it can be activated with an activation code.
        /// </summary>
        public bool CanActivateByCode
        {
            get { return _canActivateByCode; }
            set { AssertNotReadOnly(); if (_canActivateByCode == value) return; _canActivateByCode = value; OnPropertyChanged("CanActivateByCode"); }
        }

        /// <summary>
        /// Whether it can be deactivated
        /// </summary>
        public bool CanDeactivate
        {
            get { return _canDeactivate; }
            set { AssertNotReadOnly(); if (_canDeactivate == value) return; _canDeactivate = value; OnPropertyChanged("CanDeactivate"); }
        }

        /// <summary>
        /// Whether it can be deactivated without a successful connection to the server
        /// </summary>
        public bool CanDeactivateWithoutServer
        {
            get { return _canDeactivateWithoutServer; }
            set { AssertNotReadOnly(); if (_canDeactivateWithoutServer == value) return; _canDeactivateWithoutServer = value; OnPropertyChanged("CanDeactivateWithoutServer"); }
        }

        /// <summary>
        /// Whether the Activation Limit should skip validating its child limits when it is Activated.
        /// </summary>
        public bool DontValidateChildrenWhenActivated
        {
            get { return _dontValidateChildrenWhenActivated; }
            set { AssertNotReadOnly(); if (_dontValidateChildrenWhenActivated == value) return; _dontValidateChildrenWhenActivated = value; OnPropertyChanged("DontValidateChildrenWhenActivated"); }
        }

        /// <summary>
        /// Gets the ActivationProfile that was used during activation.
        /// </summary>
        public ActivationProfile ActiveProfile
        {
            get { return _activeProfile; }
        }

        /// <summary>
        /// Gets the latest expiration date among the Activation Profiles in this Limit.
        /// </summary>
        public DateTime LastActivationDate
        {
            get
            {
                // Starts at DateTime.MinValue, which is also the result when the collection is
                // empty or no profile has a later ExpirationDate.
                DateTime expire = DateTime.MinValue;
                foreach (ActivationProfile a in _profiles)
                    if (a.ExpirationDate > expire)
                        expire = a.ExpirationDate;
                return expire;
            }
        }

        /// <inheritdoc/>
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            // When the machine already matches a profile, no activation is attempted, and child
            // limits are checked only if DontValidateChildrenWhenActivated is false.
            if (MatchActiveProfile(context))
            {
                if (_dontValidateChildrenWhenActivated)
                    return ValidationResult.Valid;
                
                return base.Validate(context);
            }

            // Otherwise activation is tried. Retry is passed straight back to the caller. Any
            // result other than Valid or Retry becomes a warning: E_MachineMismatch when some
            // profile carries a code or file, and E_MachineNotActivated when none does.
            ValidationResult res = Activate(context);
            if (res == ValidationResult.Retry)
                return res;
            else if (res == ValidationResult.Valid) 
            {
                // _validMachine is true here only if MatchActiveProfile succeeded during this
                // activation or an earlier one. Valid results from the automatic or
                // RequiresActivation paths without a match go on to the child limits.
                if (_dontValidateChildrenWhenActivated && _validMachine)
                    return ValidationResult.Valid;

                // "skipForm" is set to true only in Activate's web branch.
                if (ConfigValueParser.IsExecuting && (bool)context.Metadata["skipForm"])
                    return ValidationResult.Valid;

                return  base.Validate(context);
            }
            else
                if (HasActivationCodes)
                    return context.ReportWarning("E_MachineMismatch", this);
                else
                    return context.ReportWarning("E_MachineNotActivated", this);
        }

        /// <inheritdoc/>
        public override ValidationResult Granted(SecureLicenseContext context)
        {
            return base.Granted(context);
        }

        /// <inheritdoc/>
        public override PeekResult Peek(SecureLicenseContext context)
        {
            return base.Peek(context);
        }

        protected bool MatchActiveProfile(SecureLicenseContext c)
        {
            // Profiles are checked in collection order and the first that accepts the machine
            // wins. On failure the previous _validMachine and _activeProfile values are left as
            // they were.
            foreach (ActivationProfile p in _profiles)
            {
                if (p.IsValidMachine(c))
                {
                    _validMachine = true;
                    _activeProfile = p;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs the pending activation tasks of the profiles and tries to activate.
        /// </summary>
        public ValidationResult Activate(SecureLicenseContext c)
        {
            try
            {
                // Pending tasks run only for profiles that carry an activation code or file name.
                // Other profiles are not touched.
                foreach (ActivationProfile p in _profiles)
                    if (p.ActivationCode != null || p.ActivationFileName != null)
                        p.PerformActivationTask(c, true);

                // The "Activating" flag is visible to everything called below until the finally
                // block clears it, including on an early return or an exception.
                c.Metadata["Activating"] = "true";

                // Only plain web requests, not service requests and not requests hosted by a web
                // service, get past here. Every other caller gets Invalid.
                if (!c.IsServiceRequest && !c.HostedByWebService && c.IsWebRequest)
                {
                    c.Metadata["skipForm"] = true;
                    c.Metadata[Id + ".AttachedToWeb"] = this; 
                    
                    // A code supplied in the context options takes priority over automatic
                    // activation. A code that is rejected falls through to Invalid without trying
                    // the other branches.
                    if (! string.IsNullOrEmpty(c.Options.ActivatingCode))
                    {
                        // Profiles[0] is only the first candidate: ActivateWithCode also tries the
                        // other profiles. An accepted code counts as success only if the machine
                        // then matches, or if the limit still RequiresActivation.
                        if (ActivateWithCode(c, c.Options.ActivatingCode, Profiles[0]))
                        {
                            if (MatchActiveProfile(c))
                            {
                                c.Metadata["SuccessActivation"] = true;
                                Dirty = true;
                                return ValidationResult.Valid;
                            }
                            else if (RequiresActivation(c))
                                return ValidationResult.Valid;
                        }
                    }
                    else if (c.Options.ShouldActivateAutomatically)
                        return ActivateWithProfile(c, true, Profiles[0]);
                    else if (RequiresActivation(c))
                        return ValidationResult.Valid;
                }
                
                // Reached for non-web callers, for a rejected code, and when a code is accepted
                // but neither the match nor RequiresActivation succeeds.
                return ValidationResult.Invalid;
            }
            finally
            {
                // Clears the flag set above and the one ActivateCore may set again, so
                // "Activating" is never left behind after Activate returns.
                c.Metadata["Activating"] = null;
            }
        }

        /// <summary>
        /// A subclass can override this to handle activation requests passed on the query string.
        /// </summary>
        protected virtual ValidationResult ValidateQueryActivation(SecureLicenseContext c)
        {
            // The request is read from the "__activate" query string value, which has the form:
            // limit Id, then optionally a code and a profile reference id, separated by commas.
            HttpContext ctx = c.GetHttpContext();

            string qs = ctx.Request.QueryString["__activate"];
            string q = qs;

            // Only values that start with this limit's Id are handled here. Anything else returns
            // Invalid.
            if (q != null && q.StartsWith(Id))
            {
                string[] parts = q.Split(new char[] { ',' });
                // With no comma the request asks for server activation with no profile, so
                // ActivateCore picks one. A single comma, which gives two parts, is rejected.
                // Parts after the third are ignored.
                if (parts.Length == 1)
                    return ActivateWithProfile(c, true, null);
                else if (parts.Length < 3)
                    return ValidationResult.Invalid;

                // For example, Id + ",ABCD,2" gives code "ABCD" and looks up the profile whose
                // ReferenceId is 2.
                string code = parts[1];
                string idString = parts[2];
                ActivationProfile p = null;

                try
                {
                    // A profile id that is not a number makes int.Parse throw, and that is
                    // reported as a warning built from the exception instead of being thrown to
                    // the caller.
                    int id = int.Parse(idString);
                    foreach (ActivationProfile pro in _profiles)
                        if (pro.ReferenceId == id)
                        {
                            p = pro;
                            break;
                        }
                }
                catch (Exception ex)
                {
                    return c.ReportWarning(ValidationRecord.FromException(ex), this);
                }
                // An id that no profile carries gives Invalid without a warning. A known profile
                // whose code check fails gives E_ActivationCodeInvalid.
                if (p == null) return ValidationResult.Invalid;

                if (ActivateWithCode(c, code, p))
                    return ValidationResult.Valid;

                return c.ReportWarning("E_ActivationCodeInvalid", this);
            }

            return ValidationResult.Invalid;
        }
        
        /// <summary>
        /// Activates the application by contacting the activation server.
        /// </summary>
        /// <exception cref="System.Threading.ThreadAbortException"/>
        public ValidationResult ActivateWithProfile(SecureLicenseContext c, bool propogateErrors, ActivationProfile p)
        {
            // The profile is wrapped in an object array so ActivateCore keeps the signature that
            // BeginActivate passes to OperationDelegate.
            return ActivateCore(c, propogateErrors, new object[] { p });
        }

        /// <summary>
        /// Activates the application by contacting the activation server.
        /// </summary>
        /// <exception cref="System.Threading.ThreadAbortException"/>
        ValidationResult ActivateCore(SecureLicenseContext c, bool propogateErrors, object[] p)
        {
            // A single record collects the errors from every server tried. It is added to the
            // context only when propogateErrors is true, and only when the result is Invalid.
            ValidationRecord valRec = new ValidationRecord("E_CouldNotActivateAtServer", this, null, ErrorSeverity.Normal);
            
            try
            {
                // With no servers nothing is sent: the result is Invalid, with a low-severity
                // E_NoServersDefined entry.
                if (_servers.Count == 0)
                {
                    valRec.Errors.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
                    if (propogateErrors)
                        c.AddValidationRecord(valRec);
                    return ValidationResult.Invalid;
                }

                // The profile is chosen in this order: the one passed in, then the context's
                // "ActiveProfile" metadata, then the best entry from GetAvailableProfiles.
                ActivationProfile profile = p[0] as ActivationProfile;

                if (profile == null)
                    profile = c.Metadata["ActiveProfile"] as ActivationProfile;

                if (profile == null)
                {
                    ActivationProfileCollection validProfiles = GetAvailableProfiles();

                    // GetAvailableProfiles puts the lowest-scoring profile first, so taking index
                    // 0 picks the best candidate. With several candidates and the license check
                    // skipped, the operation returns Canceled instead of choosing one.
                    if (validProfiles.Count > 0 && c.Metadata["ActiveProfile"] == null)
                    {
                        if (validProfiles.Count == 1)
                            profile = validProfiles[0];
                        else if (c.IsLicenseCheckSkipped)
                            return ValidationResult.Canceled;
                        else
                            profile = validProfiles[0];
                    }
                }

                LicenseValuesDictionary parms = new LicenseValuesDictionary();
                // When no profile could be chosen, the request is still sent, with a null
                // ActiveProfile value.
                parms["ActiveProfile"] = profile == null ? null : profile.ReferenceId.ToString();

                // Servers are tried in list order. The first response that succeeds ends the loop,
                // and failures only add an error entry that names the server.
                foreach (string s in _servers)
                {
                    ServerResult res = null;
                    
                    res = c.SendRequest("ACTIVATE", s, this, null, parms, false);

                    if (res.Succeeded)
                    {
                        // A successful response that allows a retry returns Retry at once, without
                        // applying anything from it.
                        if (res.CanRetry)
                            return ValidationResult.Retry;
                        
                        // The returned license is searched for a limit with this limit's Id. If it
                        // has none, the whole returned license file is applied instead.
                        ActivationLimit actLi = res.License.FlattenedGrants.FindLimit(Id) as ActivationLimit;
                        
                        if (actLi != null)
                        {
                            // Picks the returned profile with the latest ExpirationDate. Because
                            // the test uses a strict comparison, the first of several equal dates
                            // is kept.
                            ActivationProfile expire = null;
                            foreach (ActivationProfile p2 in actLi.Profiles)
                                if (expire == null || expire.ExpirationDate < p2.ExpirationDate)
                                    expire = p2;

                            ActivationProfile active = null;
                            // The local counterpart is found by reference id. If several local
                            // profiles share the id, the last one found is used.
                            foreach (ActivationProfile p3 in _profiles)
                                if (p3._referenceId == expire._referenceId)
                                    active = p3;

                            if (active != null)
                            {
                                // The profile data and the license's SecuredData are replaced
                                // under the same lock, so code that takes ResourceLock never sees
                                // one updated without the other.
                                lock (SecureLicenseProvider.ResourceLock)
                                {
                                    active.PopulateLimits(expire);
                                    License.SecuredData = res.License.SecuredData;
                                }
                                
                                // Sets "Activating" again before the match check, because
                                // ActivateCore can also run outside Activate, for example through
                                // BeginActivate.
                                c.Metadata["Activating"] = "true";

                                // The new profile data must accept this machine. Otherwise the
                                // activation is reported as E_MachineMismatch and returns Invalid.
                                if (!MatchActiveProfile(c))
                                {
                                    valRec.Errors.Add("E_MachineMismatch", this, null, ErrorSeverity.Normal);

                                    if (propogateErrors)
                                        c.AddValidationRecord(valRec);

                                    return ValidationResult.Invalid;
                                }                                

                                return ValidationResult.Valid;
                            }
                        }
                        
                        return c.ApplyLicenseFile(res.License.LicenseFile, res.License.LicenseId);
                    }
                    else
                    {
                        // A SecureLicenseException from a server is recorded under its own
                        // resource id, unless ServerErrorsThrow is set. Any other failure, or any
                        // failure when ServerErrorsThrow is set, is recorded as
                        // E_UnexpectedErrorFromServer with the exception attached.
                        SecureLicenseException ex1 = res.Exception as SecureLicenseException;
                        if (ex1 == null || c.Options.ServerErrorsThrow)
                            valRec.Errors.Add("E_UnexpectedErrorFromServer", this, res.Exception, ErrorSeverity.Exception, s);
                        else 
                            valRec.Errors.Add(ex1.ResourceId, this, null, ErrorSeverity.Exception, s);
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                valRec.Errors.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
            }

            if (propogateErrors)
                c.AddValidationRecord(valRec);

            return ValidationResult.Invalid;
        }


        #region Async activation

        /// <summary>
        /// Activate at Server
        /// </summary>
        /// <exception cref="System.Threading.ThreadAbortException"/>
        public ValidationWorker BeginActivate(SecureLicenseContext c, bool propogateErrors, ActivationProfile profile, EventHandler handler)
        {
            // Runs the same ActivateCore path as ActivateWithProfile, passing the profile in an
            // object array. The handler is given to the ValidationWorker.
            OperationDelegate bop = new OperationDelegate(ActivateCore);
            return new ValidationWorker(bop, c, propogateErrors, new object[] { profile }, handler);
        }

        /// <summary>
        /// Activates with an activation code, trying the other profiles when the given one does not accept it.
        /// </summary>
        public bool ActivateWithCode(SecureLicenseContext c, string actCode, ActivationProfile profile)
        {
            // The given profile is tried first. Only when it rejects the code are the other
            // profiles tried, in order, with the given one skipped.
            if (!profile.ValidateActivationCode(c, actCode))
            {
                foreach (ActivationProfile profileSearch in _profiles)
                    if (profileSearch != profile && profileSearch.ValidateActivationCode(c, actCode))
                        return MatchActiveProfile(c);
                    
                return false;
            }

                // An accepted code on the given profile returns true without matching the machine.
                // Activate runs MatchActiveProfile itself afterwards.
                return true;
        }

        /// <summary>
        /// Determines whether the limit is enabled, has extendable child limits and is not denied or pending.
        /// </summary>
        public bool RequiresActivation(SecureLicenseContext c)
        {
            // A disabled limit never requires activation, whatever its children are.
            if (!IsEnabled)
                return false;

            // At least one descendant that implements IExtendableLimit must exist. A null or empty
            // result means there is nothing to extend, so the answer is false.
            Limit[] limitsRecursive = Limits.Recurse(typeof(IExtendableLimit), true);
            if (limitsRecursive == null || limitsRecursive.Length == 0)
                return false;

            // Uses base.Peek directly, so a Peek override in a subclass is not consulted here.
            PeekResult state = base.Peek(c);
            if (state == PeekResult.Denied || state == PeekResult.Pending)
                return false;

            return true;
        }

        /// <summary>
        /// Deactivate
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public ValidationResult Deactivate(SecureLicenseContext c, bool propogateErrors, DeactivationPhase phase)
        {
            return DeactivateCore(c, propogateErrors, new object[] { phase});
        }

        ValidationResult DeactivateCore(SecureLicenseContext c, bool propogateErrors, object[] parms)
        {
            // Both phases are refused when deactivation is not allowed. The error is reported at
            // High severity only when propogateErrors is true.
            if (!_canDeactivate)
            {
                if (propogateErrors)
                    c.ReportError("E_CannotDeactivate", this, null, ErrorSeverity.High);
                return ValidationResult.Invalid;
            }

            DeactivationPhase phase = (DeactivationPhase)parms[0];

            // The Commit phase clears the machine match and repopulates every profile's system
            // constraint before any server is contacted.
            if (phase == DeactivationPhase.Commit)
                RefreshKeyList();
        
            // With no servers configured, deactivation succeeds without contacting any server.
            if (_servers.Count > 0)
            {
                if (DeactivateAtServers(c, propogateErrors, phase) != ValidationResult.Valid)
                {
                    // A server failure blocks only the CanDeactivate phase, and only when
                    // CanDeactivateWithoutServer is false. In the Commit phase the changes are
                    // saved whatever the servers answered.
                    if (phase == DeactivationPhase.CanDeactivate && !_canDeactivateWithoutServer)
                        return ValidationResult.Invalid;
                }
            }

            // License changes are saved only in the Commit phase. The CanDeactivate phase only
            // checks whether deactivation is possible.
            if (phase == DeactivationPhase.Commit)
                License.SaveChanges();

            return ValidationResult.Valid;
        }

        /// <summary>
        /// Deactivate Async
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public ValidationWorker BeginDeactivate(SecureLicenseContext c, bool propogateErrors, DeactivationPhase phase, EventHandler handler)
        {
            OperationDelegate bop = new OperationDelegate(DeactivateCore);
            return new ValidationWorker(bop, c, propogateErrors, new object[] { phase }, handler);
        }

        /// <summary>
        /// Deactivate At Server
        /// </summary>
        /// <exception cref="System.Threading.ThreadAbortException"/>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public ValidationResult DeactivateAtServers(SecureLicenseContext c, bool propogateErrors, DeactivationPhase phase)
        {
            return DeactivateAtServersCore(c, propogateErrors, new object[] { phase });
        }

        ValidationResult DeactivateAtServersCore(SecureLicenseContext c, bool propogateErrors, object[] parms)
        {
            // Failures here go to LicenseManager2.RecordFailure instead of the context's
            // validation records that ActivateCore uses.
            ValidationRecord valRec = new ValidationRecord("E_CouldNotDeactivateAtServer", this, null, ErrorSeverity.Normal);

            try
            {
                // Repeats the permission check of DeactivateCore because this method is also
                // public and has its own async wrapper.
                if (!_canDeactivate)
                {
                    valRec.Errors.Add("E_CannotDeactivate", this, null, ErrorSeverity.Low);
                    if (propogateErrors)
                        LicenseManager2.RecordFailure(valRec.Message, c, true);
                    return ValidationResult.Invalid;
                }
                
                if (_servers.Count == 0)
                {
                    valRec.Errors.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
                    if (propogateErrors)
                        LicenseManager2.RecordFailure(valRec.Message, c, true);
                    return ValidationResult.Invalid;
                }

                LicenseValuesDictionary parms2 = new LicenseValuesDictionary();
                // The same confirmation code is sent to the server and stored in
                // LicenseManager2.StatusText through the chained assignment.
                parms2["ConfirmationCode"] = LicenseManager2.StatusText = c.BuildActivationCode(this);
                parms2["DeactivationPhase"] = ((DeactivationPhase)parms[0]).ToString();

                // Deactivation stops at the first server that accepts it. It is Invalid only when
                // every server has failed.
                foreach (string s in _servers)
                {
                    ServerResult res = c.SendRequest("DEACTIVATE", s, this, null, parms2, false);
                    if (res.Succeeded)
                        return ValidationResult.Valid;
                    else
                    {
                        SecureLicenseException ex1 = res.Exception as SecureLicenseException;
                        if (ex1 == null || c.Options.ServerErrorsThrow)
                            valRec.Errors.Add("E_UnexpectedErrorFromServer", this, res.Exception, ErrorSeverity.Exception, s);
                        else
                            valRec.Errors.Add(ex1.ResourceId, this, res.Exception, ErrorSeverity.Exception, s);
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                valRec.Errors.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
            }

            if (propogateErrors)
                LicenseManager2.RecordFailure(valRec.Message, c, true);
            
            return ValidationResult.Invalid;
        }

        /// <summary>
        /// Deactivate At Server Async
        /// </summary>
        /// <exception cref="System.Threading.ThreadAbortException"/>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public ValidationWorker BeginDeactivateAtServers(SecureLicenseContext c, bool propogateErrors, DeactivationPhase phase, EventHandler handler)
        {
            // Wraps DeactivateAtServersCore the same way BeginDeactivate wraps DeactivateCore,
            // with the phase passed in an object array.
            OperationDelegate bop = new OperationDelegate(DeactivateAtServersCore);
            return new ValidationWorker(bop, c, propogateErrors, new object[] { phase }, handler);
        }

        #endregion

        internal string[] GetLicenseKeys()
        {
            // When ArgumentGuard.IsVirtualized returns true, null is returned instead of a list.
            if (ArgumentGuard.IsVirtualized())
                return null;

            ArrayList ids = new ArrayList();

            // Each profile adds up to two keys, in profile order. A profile with SystemConstraints
            // "X" and no UserConstraints adds only "SC.X".
            foreach (ActivationProfile a in _profiles)
            {
                if (a.SystemConstraints != null)
                    ids.Add("SC." + a.SystemConstraints);
                if (a.UserConstraints != null)
                    ids.Add("UC." + a.UserConstraints);
            }

            return ids.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Clears the matched machine state and refreshes the system constraints of every profile.
        /// </summary>
        public void RefreshKeyList()
        {
            // Clearing the flag makes Validate's skip of child limits depend on a new
            // MatchActiveProfile call.
            _validMachine = false;

            foreach (ActivationProfile p in _profiles)
                p.PopulateSystemConstraint();
        }

        internal void CheckProfileState(SecureLicenseContext c, ActivationProfile p)
        {
            ArgumentGuard.IsVirtualized();
        }

        #region class implementation

        /// <inheritdoc/>
        protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
        {
            // Before anything is written, every profile must list the same number of constraints,
            // with the same names in the same order, as the first profile. Otherwise
            // E_HardwareListInconsistent is thrown.
            if (_profiles.Count > 1)
            {
                ActivationProfile p0 = _profiles[0];

                for (int i = 1; i < _profiles.Count; i++)
                {
                    ActivationProfile p = _profiles[i];
                    if (p.Constraints.Count != p0.Constraints.Count)
                        throw new SecureLicenseException("E_HardwareListInconsistent");
                    for (int j = 0; j < p0.Constraints.Count; j++)
                        if (p0.Constraints[j].Name != p.Constraints[j].Name)
                            throw new SecureLicenseException("E_HardwareListInconsistent");
                }
            }

            // Each attribute is written only when it differs from the default ReadFromXml assumes
            // for a missing attribute, so reading the output back restores the same values.
            if (!_canActivateByCode)
                writer.WriteAttributeString("canActivateByCode", "false");

            if (_canDeactivate)
                writer.WriteAttributeString("canDeactivate", "true");

            if (_canDeactivateWithoutServer)
                writer.WriteAttributeString("canDeactivateWithoutServer", "true");

            if (_shouldShowForm != FormVisibility.Default2)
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

            if (_codeAlgorithm != CodeAlgorithm.ActivationCode && _codeAlgorithm != CodeAlgorithm.NotSet)
                writer.WriteAttributeString("algorithm", ((int)_codeAlgorithm).ToString());
            
            if (_codeMask != null)
                writer.WriteAttributeString("codeMask", _codeMask);
            
            if (_continueDelay != 0)
                writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
            
            if (_logoResource != null)
                writer.WriteAttributeString("logoResource", _logoResource.ToString());

            // Attributes must come before base.WriteToXml and the Profile and Server elements,
            // because XmlWriter accepts attributes on the open element only before its content.
            if (!base.WriteToXml(writer, signing))
                return false;

            foreach (ActivationProfile p in _profiles)
                p.WriteToXml(writer, signing);
                
            // Each server becomes its own Server element with an encoded address, which
            // ReadFromXml decodes.
            foreach (string s in _servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", ConfigValueParser.EncodeValue(s));
                writer.WriteEndElement();
            }

            return true;
        }

        /// <inheritdoc/>
        protected override bool ReadFromXml(XmlReader reader)
        {
            // Fields are set directly rather than through the property setters, so neither
            // AssertNotReadOnly nor OnPropertyChanged runs while reading.
            _canActivateByCode = reader.GetAttribute("canActivateByCode") != "false";
            _canDeactivate = reader.GetAttribute("canDeactivate") == "true";
            _canDeactivateWithoutServer = reader.GetAttribute("canDeactivateWithoutServer") == "true";
            _hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
            _hideManualButton = reader.GetAttribute("hideManualButton") == "true";
            _dontValidateChildrenWhenActivated = reader.GetAttribute("dontValidateChildren") != "false";
            _codeMask = reader.GetAttribute("codeMask");
            // Clearing the lists drops the constructor's default profile and any earlier servers,
            // so only what the XML holds remains.
            _profiles.Clear();

            _autoActivate = reader.GetAttribute("autoActivate") == "true";
            _servers.Clear();
            
            // Missing numeric attributes fall back to 0, NotSet and Default2, the same defaults
            // WriteToXml leaves out.
            string t = reader.GetAttribute("serverRetries");
            if (t != null)
                _serverRetries = ConfigValueParser.ParseInt32(t);
            else
                _serverRetries = 0;
            
            t = reader.GetAttribute("algorithm");
            if (t != null)
                _codeAlgorithm = (CodeAlgorithm)ConfigValueParser.ParseInt32(t);
            else
                _codeAlgorithm = CodeAlgorithm.NotSet;
            
            t = reader.GetAttribute("shouldShowForm");
            if (t != null)
                _shouldShowForm = (FormVisibility)(ConfigValueParser.ParseInt32(t));
            else
                _shouldShowForm = FormVisibility.Default2;
            
            t = reader.GetAttribute("continueDelay");
            if (t != null)
                _continueDelay = ConfigValueParser.ParseInt32(t);
            else
                _continueDelay = 0;

            _logoResource = ConfigValueParser.DecodeValue(reader.GetAttribute("logoResource"));

            if (!base.ReadFromXml(reader))
                return false;

            // An empty element has no children, so the reader just moves past it.
            if (!reader.IsEmptyElement)
            {
                reader.Read();

                // Child elements are read until the first node that is not a start element, the
                // closing tag, which is consumed before the loop ends.
                while (!reader.EOF)
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Profile":
                                {
                                    // Adding the profile raises _profiles_Changed, which keeps a
                                    // nonzero reference id read from XML and sets the
                                    // back-reference.
                                    ActivationProfile p = new ActivationProfile();
                                    if (!p.ReadFromXml(reader))
                                        return false;
                                    _profiles.Add(p);
                                }
                                break;
                            case "Server":
                                // A Server element without an address makes the whole read fail.
                                t = reader.GetAttribute("address");
                                if (t == null) return false;
                                _servers.AddUri(ConfigValueParser.DecodeValue(t));
                                reader.Read();
                                break;
                            case "Limit":
                                if (!ReadChildLimit(reader))
                                    return false;
                                break;
                            // Unknown elements are skipped together with their content, so extra
                            // data does not stop the read.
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
            
            // Restores the non-empty rule for XML that holds no Profile elements, because Activate
            // reads Profiles[0].
            if (_profiles.Count == 0)
                _profiles.Add(new ActivationProfile());
            
            return true;
        }

        /// <inheritdoc/>
        protected internal override void MakeReadOnly()
        {
            // The base limit is frozen first, then both collections, so the lists returned by
            // Profiles and Servers reject changes afterwards.
            base.MakeReadOnly();
            _profiles.MakeReadOnly();
            _servers.MakeReadOnly();
        }
        
        #endregion

        /// <summary>
        /// Builds the text that tells the user when and how the application can be activated.
        /// </summary>
        public static string GetActivationSummary(ActivationLimit limit, SecureLicenseContext context)
        {
            string method = null;

            if (limit != null)
            {
                // With code activation allowed, the manual button shown and servers present, the
                // text names online activation plus the available contacts. With only
                // TechnicalContact set, for example, UI_AboutActivationTelephoneOnline is chosen.
                if (limit.CanActivateByCode && !limit.HideManualButton && limit.Servers.Count > 0)
                    if (context.Provider.IntegrationContact != null && context.Provider.TechnicalContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationTelephoneEmailOnline");
                    else if (context.Provider.IntegrationContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationEmailOnline");
                    else if (context.Provider.TechnicalContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationTelephoneOnline");
                    else
                        method = ResourceStrings.GetString("UI_AboutActivationOnline");
                else if (limit.CanActivateByCode && limit.HideManualButton == false)
                    if (context.Provider.TechnicalContact != null && context.Provider.IntegrationContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationTelephoneEmail");
                    else if (context.Provider.IntegrationContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationEmail");
                    else if (context.Provider.TechnicalContact != null)
                        method = ResourceStrings.GetString("UI_AboutActivationTelephone");
                    else
                        method = null;
                else if (limit.Servers.Count > 0)
                    method = ResourceStrings.GetString("UI_AboutActivationOnline");
            }

            string when = null;

            StringBuilder contStr = new StringBuilder();

            // A null limit, which the code above tolerates, needs no activation first.
            if (limit == null || !limit.RequiresActivation(context))
                contStr.Append(ResourceStrings.GetString("UI_AboutActivationImmediately", context.Provider.Product));
            else
            {
                when = ResourceStrings.GetString("UI_AboutActivationToActivate", context.Provider.Product);

                // The joining word is M_Or when FindLimit finds no OrLimit among the flattened
                // grants, and M_And when it finds one.
                string conj = limit.License.FlattenedGrants.FindLimit(typeof(OrLimit), true) == null ? ResourceStrings.GetString("M_Or") : ResourceStrings.GetString("M_And");

                Limit[] lims = limit.Limits.FlattenArray();
                for (int i = 0; i < lims.Length; i++)
                {
                    // A flattened child that does not implement IExtendableLimit is skipped.
                    IExtendableLimit lim = lims[i] as IExtendableLimit;
                    if (lim == null)
                        continue;
                    // Requirement texts are joined with the word padded by spaces. Texts A and B
                    // give "A or B" when the joining word is "or".
                    if (contStr.Length > 0) { contStr.Append(' '); contStr.Append(conj); contStr.Append(' '); }
                    contStr.Append(lim.GetRequirementText(context));
                }
            }

            // when and method can still be null here, for example when activation is not required,
            // or when no contact or server is available.
            return ResourceStrings.GetString("UI_AboutActivationRequiredSummary", contStr, when, method);
        }

        /// <summary>
        /// Gets the available profiles on this machine, the best matching one first.
        /// </summary>
        public ActivationProfileCollection GetAvailableProfiles()
        {
            ActivationProfileCollection c = new ActivationProfileCollection();
            // Lower scores are better. The score starts at int.MaxValue, so a first candidate that
            // is suspended is replaced by any later candidate that is not suspended.
            ActivationProfile validP = null; int score = int.MaxValue;
            foreach (ActivationProfile p in Profiles)
            {
                // Only profiles whose state is Optional or HardwareProfile.DefaultProfileState are
                // returned. All others are left out entirely.
                if (p.ProfileState == ActivationProfileState.Optional || p.ProfileState == HardwareProfile.DefaultProfileState)
                {
                    c.Add(p);
                    if (validP == null)
                    {
                        validP = p;
                        if (!validP.IsSuspended)
                            score = HardwareProfile.ValidateConstraints(p.ActivationCode, p.GetConstraints(), false);
                    }
                    else if (!p.IsSuspended)
                    {
                        int scorej = HardwareProfile.ValidateConstraints(p.ActivationCode, p.GetConstraints(), false);
                        // A strict comparison keeps the earlier of two equal scores. Scores 5, 2
                        // and 2 pick the second profile.
                        if (scorej < score)
                        {
                            score = scorej;
                            validP = p;
                        }
                    }
                }
            }
            // The winner is moved to the front and the others keep their order, so scores 5, 2 and
            // 2 give the order second, first, third.
            if (validP != null)
            {
                c.Remove(validP);
                c.Insert(0, validP);
            }
        
            return c;
        }
    }
};
#pragma warning restore 1591
