/*
 * Finds, validates and grants a license for a type or instance. It tries, in order, a
 * server-persisted enterprise license, a per-product persisted license, the license file embedded
 * in the type's assembly, and finally the licenses set aside as postponed; a granted license can
 * also be cached. One lock, SyncRoot, serializes validation, deactivation and edits to the static
 * tables. A thread-static current context is swapped in for each call and restored afterwards.
 * Event calls raised with a context go through a queue drained by one background pump thread.
 * Cache resets run inline when the lock is free and on an async delegate when another thread holds
 * it.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Collections;
using System.Collections.Specialized;
using System.Security;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.CodeDom.Compiler;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Acts as a ComponentModel LicenseProvider whose GetLicense override routes into the same
    /// ValidateInternal path as Validate, so framework-triggered and explicit checks share context
    /// handling, caching and error reporting.
    /// </summary>
    public sealed class SecureLicenseManager : LicenseProvider
    {
        /// <summary>
        /// Holds one pending event call, the delegate and its argument array, for the pump thread;
        /// the context travels with it, but DntPump only uses Target and Args.
        /// </summary>
        private struct NotificationEntry
        {
            public SecureLicenseContext Context;
            public System.Delegate Target;
            public object[] Args;

            /// <summary>
            /// Because args is params, callers pass sender and event args separately: (null, e)
            /// becomes Args = {null, e}, which matches the two parameters of LicenseEventHandler
            /// when DynamicInvoke is called.
            /// </summary>
            public NotificationEntry(SecureLicenseContext context, System.Delegate target, params object[] args)
            {
                this.Context = context;
                this.Target = target;
                this.Args = args;
            }
        }

        #region Static caches and data

        // Caches for runtime use
        static Hashtable _cachedLicenses = new Hashtable();
        /// <summary>
        /// Auto-reset event set on each enqueue. The pump waits on it and drains the whole queue on
        /// each wake, so several sets before a wake collapse into one pass without losing entries.
        /// </summary>
        static AutoResetEvent _sharedEvent = new AutoResetEvent(false);

        // Cache for designtime use
        static Dictionary<string, List<SecureLicense>> _suggestedLicenses = new Dictionary<string, List<SecureLicense>>();

        /// <summary>
        /// Process-wide lock guarding validation, deactivation, the cache tables and the lazy
        /// creation of the notification queue. It is public, so other code may hold it, which is
        /// why the ResetCache methods only try to enter it.
        /// </summary>
        public static readonly object SyncRoot = new object();
        public static readonly object AsyncLock = new object();

        /// <summary>
        /// Created lazily on the first enqueue, together with the pump thread; while it is null no
        /// pump thread exists.
        /// </summary>
        static Queue _delayedNotifications;
        
        /// <summary>
        /// Kept per thread, so validations on different threads each see their own context;
        /// Validate and Deactivate save the previous value and restore it in their finally blocks.
        /// </summary>
        [ThreadStatic]
        static SecureLicenseContext _currentContext;

        // Process shutdown data
        static bool _shouldPerformFinalCleanup = false;
        
        /// <summary>
        /// Receives the out value of DeactivateInternal when it runs on the STA helper thread; the
        /// waiting thread then copies it into its own out parameter.
        /// </summary>
        static string[] _deactivationCode;

        /// <summary>
        /// Keyed by assembly CodeBase. Each value is either the deserialized Hashtable of saved
        /// license text or a plain object marker meaning the lookup found nothing, so the resource
        /// is not read again.
        /// </summary>
        static Hashtable _savedLicenses = new Hashtable();

        /// <summary>
        /// Looked up by assembly full name, a colon and the algorithm name, the same key built in
        /// RegisterCodeProcessor and GetCodeProcessor.
        /// </summary>
        static Hashtable _codeProcessors = new Hashtable();
        #endregion

        #region Public events (DelayValidationFailed, DelayValidationComplete)
        /// <summary>
        /// Raised when a postponed background validation fails; IsListeningForDelayed tells whether
        /// any live handler is attached.
        /// </summary>
        public static event LicenseEventHandler DelayedValidationFailed;
        /// <summary>
        /// With a context the handler call is queued and runs later on the pump thread; without one
        /// it runs synchronously on the caller's thread with a null sender.
        /// </summary>
        internal static void OnDelayedValidationFailed(SecureLicenseContext context, LicenseEventArgs e)
        {
            if (DelayedValidationFailed != null)
            {
                if (context != null)
                {
                    EnqueueNotification(new NotificationEntry(context, DelayedValidationFailed, null, e));
                }
                else
                {
                    DelayedValidationFailed(null, e);
                }
            }
        }

        /// <summary>
        /// Uses double-checked creation. The outer null test avoids taking SyncRoot on every call,
        /// and the inner test makes sure only one queue and one pump thread are created. The thread
        /// is a background thread, so it does not keep the process alive.
        /// </summary>
        static void EnqueueNotification(NotificationEntry e)
        {
            if (_delayedNotifications == null)
            {
                lock (SyncRoot)
                {
                    if (_delayedNotifications == null)
                    {
                        _delayedNotifications = new Queue();
                        new Thread(new ThreadStart(DntPump)) { IsBackground = true }.Start();
                    }
                }
            }
            // The count is tested before the enqueue. With 1024 entries waiting, one more is
            // accepted (1025); at 1025 the next call throws, so a stalled pump cannot grow the
            // queue without bound.
            if (_delayedNotifications.Count > 1024)
            {
                throw new SecureLicenseException("E_ValidationOverflow");
            }

            _delayedNotifications.Enqueue(e);
            // Signalled after the enqueue, so when the pump wakes the new entry is already in the
            // queue.
            _sharedEvent.Set();
        }
        public static event LicenseEventHandler DelayedValidationComplete;
        /// <summary>
        /// Mirrors OnDelayedValidationFailed: the call is queued for the pump thread when a context
        /// is given, otherwise it runs synchronously.
        /// </summary>
        internal static void OnDelayedValidationComplete(SecureLicenseContext context, LicenseEventArgs e)
        {
            if (DelayedValidationComplete != null)
            {
                if (context != null)
                {
                    EnqueueNotification(new NotificationEntry(context, DelayedValidationComplete, null, e));
                }
                else
                {
                    DelayedValidationComplete(null, e);
                }
            }
        }
        public static event LicenseEventHandler ErrorOccurred;
        /// <summary>
        /// Unlike the delayed events, this one is never queued and always runs on the thread that
        /// reports the error.
        /// </summary>
        internal static void OnErrorOccurred(LicenseEventArgs e)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred(null, e);
            }
        }
        /// <summary>
        /// Loops for the life of the process. It waits with no timeout (-1) on the shared event,
        /// then dequeues and invokes entries until the queue is empty. Handlers run one at a time
        /// in queue order, so a slow handler delays every later one.
        /// </summary>
        static void DntPump()
        {
            while (true)
            {
                _sharedEvent.WaitOne(-1, false);
                while (_delayedNotifications.Count > 0)
                {
                    NotificationEntry args = (NotificationEntry)_delayedNotifications.Dequeue();
                    // DynamicInvoke binds Args to the delegate's parameters; for the events queued
                    // here that is a null sender and the LicenseEventArgs.
                    args.Target.DynamicInvoke(args.Args);
                }
            }
        }
        public static event ValidationHelpEventHandler HelpRequested;
        /// <summary>
        /// Runs synchronously; DeactivateInternal also checks whether this event has subscribers to
        /// decide whether a help button is shown.
        /// </summary>
        internal static void OnHelpRequested(ValidationHelpEventArgs e)
        {
            if (HelpRequested != null)
            {
                HelpRequested(null, e);
            }
        }

        /// <summary>
        /// Hooks the same cleanup handler to process exit, app-domain unload and WinForms
        /// application exit. Whichever fires first empties the cache, and later calls find the
        /// cache already empty.
        /// </summary>
        static SecureLicenseManager()
        {
            System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            System.AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_ProcessExit);
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(CurrentDomain_ProcessExit);
        }
        /// <summary>
        /// The flag read through ShouldPerformFinalCleanup is set before the cache is cleared, so
        /// code that runs during the reset can already see that shutdown has begun.
        /// </summary>
        static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // Hosting application is exiting - we need to cleanup

            _shouldPerformFinalCleanup = true;

            // Release all cached licenses so that their resources are freed.
            ResetCache();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// True when at least one handler is live. A handler with a null Target and a Method (a
        /// static method) counts at once. A target wrapped in a WeakReference counts only if it is
        /// alive and non-null, and any other non-null target counts. For example, one static
        /// handler gives true, and only dead weak targets give false.
        /// </summary>
        public static bool IsListeningForDelayed
        {
            get
            {
                if (DelayedValidationFailed == null)
                {
                    return false;
                }
                foreach (System.Delegate item in DelayedValidationFailed.GetInvocationList())
                {
                    if (item.Target == null)
                    {
                        if (item.Method != null)
                        {
                            return true;
                        }
                        continue;
                    }
                    object target = item.Target;
                    // Unwraps a WeakReference target so that a collected subscriber is not counted
                    // as listening.
                    WeakReference weak = target as WeakReference;
                    if (weak != null)
                    {
                        if (!weak.IsAlive)
                        {
                            continue;
                        }
                        target = weak.Target;
                    }
                    if ((target != null))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The context of the validation or deactivation running on this thread, or null outside
        /// those calls.
        /// </summary>
        public static SecureLicenseContext CurrentContext
        {
            get { return _currentContext; }
        }

        /// <summary>
        /// Becomes true once exit, unload or application exit has begun, and nothing in this class
        /// sets it back.
        /// </summary>
        public static bool ShouldPerformFinalCleanup
        {
            get { return _shouldPerformFinalCleanup; }
        }

        #endregion

        #region Validate and related methods

        /// <summary>
        /// Validates a license for the given type or class instance.
        /// </summary>
        /// <param name="instance">The class instance being validated. May be null.</param>
        /// <param name="type">The type being validated. May be null.</param>
        /// <param name="requestInfo">Provides more information to control behavior of this method.</param>
        /// <returns>The license for the given instance or type.</returns>
        /// <remarks>
        /// <para>If instance is null, type cannot be null. If type is null, it is extracted from
        /// the specified instance.</para>
        /// </remarks>
        public static SecureLicense Validate(object instance, Type type, LicenseValidationRequestInfo requestInfo)
        {
            // Captures the stack starting at the caller's frame, skipping this method, without
            // file info. No ComponentModel context is passed, so ValidateInternal falls back to
            // LicenseManager.CurrentContext.
            return ValidateInternal(instance, type, requestInfo, null, new StackTrace(1, false));
        }

        /// <summary>
        /// Builds a SecureLicenseContext and tries the license sources in a fixed order, returning
        /// as soon as one grants. When a context exists and nothing is granted, the finally block
        /// throws NoLicenseException. An exception raised before the context exists is rethrown
        /// unchanged.
        /// </summary>
        static SecureLicense ValidateInternal(object instance, Type type, LicenseValidationRequestInfo requestInfo, LicenseContext licenseContext, StackTrace stackTrace)
        {
            // At least one of instance and type is required; the exception names instance even
            // when both are missing.
            if (instance == null && type == null)
            {
                throw new ArgumentNullException("instance");
            }
            if (type == null)
            {
                type = instance.GetType();
                // For a web page instance whose assembly carries GeneratedCodeAttribute, the base
                // type is licensed instead of the generated page subclass, so a license for the
                // code-behind class still matches.
                if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null)
                {
                    type = type.BaseType;
                }
            }

            // Validations from different threads are serialized here. The same thread can
            // re-enter, for example through retries, because Monitor locks are reentrant.
            lock (SyncRoot)
            {
                SecureLicense result = null;
                // Collects licenses that the first passes postpone; the final step tries them with
                // delayed licenses allowed.
                ArrayList delayReferenced = new ArrayList();
                SecureLicenseContext oldContext = null;
                SecureLicenseContext context = null;
                CultureInfo savedCulture = null;

                // Stays IntPtr.Zero unless redirection was actually disabled; the innermost
                // finally uses this to decide whether to revert.
                IntPtr wow64Cookie = IntPtr.Zero;
                try
                {
                    // Under WOW64, disable file system redirection while validating.
                    if (SafeNativeMethods.IsWin64 && OSRecord.ThisMachine.Product > OSProduct.WindowsXP)
                    {
                        // A failure to disable file system redirection is ignored, and validation
                        // goes on with redirection still active.
                        try
                        {
                            SafeNativeMethods.Wow64DisableWow64FsRedirection(ref wow64Cookie);
                        }
                        catch { }
                    }
                    // A supplied request is frozen so later steps cannot change it. A missing one
                    // becomes a default request with caching disabled, so validations without a
                    // request never add to the cache.
                    if (requestInfo != null)
                    {
                        requestInfo.MakeReadOnly();
                    }
                    else
                    {
                        requestInfo = new LicenseValidationRequestInfo { DisableCache = true };
                    }
                    // The culture in effect before this call is kept and restored in finally.
                    savedCulture = Toolbox.SelectWebCulture();
                    // A ComponentModel context passed in through GetLicense takes priority;
                    // Validate passes null, so LicenseManager.CurrentContext is used.
                    context = new SecureLicenseContext(licenseContext ?? LicenseManager.CurrentContext, type, instance, requestInfo, stackTrace);

                    // The previous thread context is kept so that it is restored in finally even
                    // when calls nest on this thread.
                    oldContext = _currentContext;
                    _currentContext = context;
                    LicenseHelper.InitProductInfo(context, type);
                    // Static resolve context for this validation; finally resets it to null.
                    SecureLicenseContext.ResolveContext = context;

                    // Prirador - check whether the property 'PriradorSoftwareEnterpriseLicense' is available

                    if (PersistedStorage.IsPropertyExist(LicenseHelper.Server, "PriradorSoftwareEnterpriseLicense"))
                    {
                        // The stored property holds license-file XML. Its licenses are tried
                        // without delay, and any postponed ones go into delayReferenced for the
                        // last step.
                        string license = PersistedStorage.GetStringFromProperty(LicenseHelper.Server, "PriradorSoftwareEnterpriseLicense");
                        LicenseFile file = new LicenseFile();
                        file.FromXmlString(license);
                        result = GrantLicense(context, TryLicenseFile(context, file.Licenses, false, delayReferenced));

                        // The subscription check runs only when a license was granted and the
                        // request is not registering, activating by code or activating online. In
                        // those request modes a granted license skips every later search and is
                        // returned at the end.
                        if (result != null && !(requestInfo.RegisterNow || !String.IsNullOrEmpty(requestInfo.ActivateCode) || requestInfo.ActivateOnline))
                        {
                            try
                            {
                                // If the subscription check throws, the error is reported with the
                                // exception, the result is cleared, and the search continues with
                                // the product property and the embedded file.
                                Rhino.Licensing.SubscriptionManager subscription = new Rhino.Licensing.SubscriptionManager(result.SerialNumber, LicenseHelper.Server);
                                subscription.Validate();
                                return result;
                            }
                            catch (Exception ex)
                            {
                                context.ReportError(ex.Message, null, new object[] { ex });
                                result = null;
                            }
                        }
                    }

                    // Prirador - check whether there is a license registered for this product, only when not validating ELicense

                    if (result == null && !type.Name.Contains("ELicense") && PersistedStorage.IsPropertyExist(LicenseHelper.Server, LicenseHelper.GenerateSPServerKey()))
                    {
                        // Consulted only when nothing is granted yet and the licensed type's name
                        // does not contain ELicense; the property key comes from
                        // GenerateSPServerKey.
                        string license = PersistedStorage.GetStringFromProperty(LicenseHelper.Server, LicenseHelper.GenerateSPServerKey());
                        LicenseFile file = new LicenseFile();
                        file.FromXmlString(license);
                        result = GrantLicense(context, TryLicenseFile(context, file.Licenses, false, delayReferenced));
                        // A grant from this property returns at once, skipping the embedded and
                        // postponed searches.
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    if (result == null)
                    {
                        try
                        {
                            // With no embedded file, a low-severity error naming the current
                            // assembly is recorded and the postponed list is still tried.
                            LicenseFile embedded = GetEmbeddedLicense(type);
                            if (embedded != null)
                            {
                                result = GrantLicense(context, TryLicenseFile(context, embedded.Licenses, false, delayReferenced));
                            }
                            else
                            {
                                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, SR.GetString("M_CurrentAssembly"));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures while loading or trying the embedded file are recorded as
                            // high severity instead of propagating.
                            context.ReportError("E_NoLicensesFound", null, ex, ErrorSeverity.High, SR.GetString("M_CurrentAssembly"));
                        }
                    }

                    // search the delayed licenses
                    if (result == null)
                    {
                        // Second pass over the postponed licenses, with allowDelayed true and no
                        // further postponement list, so each one is now actually tried, with
                        // trials last.
                        result = GrantLicense(context, TryLicenseFile(context, delayReferenced, true, null));
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // With a context, an unexpected exception is recorded, and the finally block
                    // then turns the null result into NoLicenseException. Only an exception raised
                    // before the context was built is rethrown as is.
                    result = null;
                    if (context != null)
                    {
                        SupportInfo trialToken = context.RequestInfo.SupportInfo;


                        context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    try
                    {
                        // Runs even after the returns inside try: it reports failures, shows the
                        // developer-mode banner, closes the context, and restores the thread
                        // context, culture and resolve context.
                        if ((context != null))
                        {
                            if (result == null)
                            {
                                // StopLooking means some step ended the search early; that is
                                // recorded before failures are sent.
                                if (context.StopLooking)
                                {
                                    context.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low);
                                }

                                // Sending failures to the server is best effort; its exceptions
                                // are swallowed so they cannot replace the NoLicenseException
                                // thrown below.
                                try
                                {
                                    // Report our failure to the server.
                                    context.ReportFailuresToServer();
                                }
                                catch { }
                            }

                            // The banner is rendered only in developer mode, only when not
                            // suppressed, and only during a web request, at the top of the page.
                            if (context.RequestInfo.DeveloperMode && !context.RequestInfo.DontShowDeveloperModeWarning && Toolbox.IsWebRequest)
                            {
                                context.RenderHtml("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + SR.GetString("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, HtmlLocation.Top, false);
                            }

                            try
                            {
                                context.Close();
                            }
                            catch { }
                        }
                        // Restored before the throw below, so a caller on this thread sees its own
                        // context again even when validation fails.
                        _currentContext = oldContext;
                        if (savedCulture != null)
                        {
                            try
                            {
                                Toolbox.SelectCulture(savedCulture);
                            }
                            catch { }
                        }

                        SecureLicenseContext.ResolveContext = null;

                        // Throwing inside finally replaces the normal return, so once a context
                        // exists a caller never receives null; GetLicense callers get an exception
                        // instead.
                        if (result == null)
                        {
                            if(context != null)
                                throw new NoLicenseException(context);
                        }
                    }
                    finally
                    {
                        // The nested finally makes sure redirection is reverted even when
                        // NoLicenseException is thrown above.
                        if (wow64Cookie != IntPtr.Zero)
                        {
                            SafeNativeMethods.Wow64RevertWow64FsRedirection(wow64Cookie);
                        }
                    }
                }

                return result;
            }
        }

        public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo, out string[] deactivationCodes)
        {
            // Same stack capture as Validate; the deactivation codes come back through the out
            // parameter.
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out deactivationCodes);
        }

        /// <summary>
        /// Same as the overload above, but the deactivation codes are discarded.
        /// </summary>
        public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo)
        {
            string[] deactivationCodes;
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out deactivationCodes);
        }

        /// <summary>
        /// Returns false when the license has no activation limit that has activated and can
        /// deactivate, or when the panel or any limit refuses. On success it clears serial numbers
        /// and activation data, deletes the license file and returns the context's deactivation
        /// code in a one-element array. In every outcome it resets the cache entries for the
        /// license.
        /// </summary>
        internal static bool DeactivateInternal(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo, StackTrace stackTrace, out string[] deactivationCode)
        {
            Check.NotNull(license, "license");
            if (instance == null && type == null)
            {
                throw new ArgumentNullException("instance");
            }
            if (type == null)
            {
                type = instance.GetType();
            }
            // Cleared first, so the early false returns below leave the out value null.
            deactivationCode = null;

            // On a non-STA thread outside web and service requests, the whole call is rerun on an
            // STA helper thread, which WinForms panels require. The helper's exception is rethrown
            // here, and its code is read back through the shared static field.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA && !Toolbox.IsServiceRequest && !Toolbox.IsWebRequest)
            {
                DeactivateStaHelper helper = new DeactivateStaHelper(license, instance, type, requestInfo, stackTrace);
                helper.GoAndWait();
                if (helper.Exception != null)
                {
                    throw helper.Exception;
                }
                deactivationCode = _deactivationCode;
                return helper.Result;
            }

            // Runs under the same lock as validation, so a deactivation never overlaps a
            // validation on another thread.
            lock (SyncRoot)
            {
                SecureLicenseContext oldContext = null;
                SecureLicenseContext context = null;
                CultureInfo savedCulture = null;
                try
                {
                    savedCulture = Toolbox.SelectWebCulture();
                    context = new SecureLicenseContext(LicenseManager.CurrentContext, type, instance, requestInfo, stackTrace);
                    oldContext = _currentContext;
                    _currentContext = context;
                    SecureLicenseContext.ResolveContext = context;
                    // The help button is offered only when HelpRequested has subscribers.
                    context.ShowHelpButton = HelpRequested != null;

                    // With no activation limits at all there is nothing to deactivate, so the
                    // method returns false without touching the license.
                    Limit[] limits = license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
                    if (limits == null || limits.Length == 0)
                    {
                        return false;
                    }

                    // At least one limit must be both activated and deactivatable. For example,
                    // with two limits where only one has activated and allows deactivation,
                    // canDeactivate is still true.
                    bool canDeactivate = false;
                    foreach (ActivationLimit limit in limits)
                    {
                        canDeactivate |= limit.HasActivated && limit.CanDeactivate;
                    }
                    if (!canDeactivate)
                    {
                        return false;
                    }

                    // Marks this license as the one being worked on so that the panel and limits
                    // can report against it.
                    context.SetValidatingLicense(license);

                    // An interactive UI drives deactivation through a panel (as 044's manager does).
                    if (context.CanShowWindowsForm)
                    {
                        // When a Windows form can be shown, a DeactivationPanel drives the
                        // process, and any result other than Success cancels with false.
                        if (context.ShowPanel(new DeactivationPanel(license)) != FormResult.Success)
                            return false;
                    }
                    else
                    {
                    // First check that every limit permits deactivation, then commit it
                    DeactivationPhase phase = DeactivationPhase.CheckPermission;
                    // Two passes over the same limits: the first uses CheckPermission and the
                    // second Commit. A refusal during the first pass returns false before any
                    // limit reaches the Commit phase.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        foreach (ActivationLimit limit in limits)
                        {
                            if (limit.HasActivated && limit.CanDeactivate && limit.Deactivate(context, true, phase) != ValidationResult.Valid)
                            {
                                return false;
                            }
                        }
                        phase = DeactivationPhase.Commit;
                    }
                    }

                    // Local cleanup runs only after the panel succeeded or every eligible limit
                    // committed.
                    license.ClearSerialNumbersAndActivationData(false);
                    license.LicenseFile.Delete(true, true);
                    // deactivationCode was set to null above, so a new one-element array is
                    // created to carry the context's code.
                    if (deactivationCode == null)
                    {
                        deactivationCode = new string[1];
                    }
                    deactivationCode[0] = context._deactivationCode;
                    return true;
                }
                finally
                {
                    // The context is disposed only when nothing still depends on it: no delayed
                    // validation, no failure reporting and no outstanding async requests.
                    if (context != null && !context.IsDelayValidating && !context.IsReportingFailure && !context.HasOutstandingAsyncRequests)
                    {
                        context.Dispose();
                    }
                    _currentContext = oldContext;
                    if (savedCulture != null)
                    {
                        Toolbox.SelectCulture(savedCulture);
                    }
                    // Cache entries that match this license are dropped whether or not
                    // deactivation succeeded.
                    ResetCacheForLicense(license);
                    SecureLicenseContext.ResolveContext = null;
                }
            }
        }

        /// <summary>
        /// Freezes the license, marks it valid on the context, then asks its limits whether it may
        /// be granted. On Valid it flushes, saves and starts delayed validation. The validating
        /// license on the context is cleared in every case.
        /// </summary>
        static ValidationResult PrepareValidLicense(SecureLicenseContext context, SecureLicense license)
        {
            context.SetValidatingLicense(license);

            try
            {
                // Built in advance but reported only when Granted returns something other than
                // Valid.
                ValidationRecord errorMessage = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);
                // Made read-only through IChange, so the granted license cannot be changed by
                // later steps.
                if (!license.IsReadOnly)
                {
                    ((IChange)license).MakeReadOnly();
                }
                context.SetValidLicense(license);

                // Any non-Valid result, such as Retry, is returned as is, and GrantLicense treats
                // it as failure.
                var granted = license.Limits.Granted(context);
                if (granted != ValidationResult.Valid)
                {
                    context.ReportError(errorMessage);
                    return granted;
                }

                license.Flush();
                license.SaveOnValid(context, false);
                // Delayed validation starts only after the license has been flushed and saved.
                context.StartDelayedValidation();

                return ValidationResult.Valid;

            }
            finally
            {
                context.SetValidatingLicense(null);
            }
        }

        /// <summary>
        /// Returns null for a null or ungrantable license. Otherwise it caches the license unless
        /// caching is disabled, stores a designtime saved key, adds a limit reference and returns
        /// the same instance.
        /// </summary>
        static SecureLicense GrantLicense(SecureLicenseContext context, SecureLicense license)
        {
            string assemblyCacheKey = null;
            string cacheKey = null;

            if ((license == null))
            {
                return null;
            }
            if (PrepareValidLicense(context, license) != ValidationResult.Valid)
            {
                return null;
            }

            // The key prefix is the non-versioned assembly name of the instance's type. Without an
            // instance it is null, and string concatenation treats null as empty.
            assemblyCacheKey = context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null;

            // A license for all classes ('*' or an empty class list) is keyed by assembly plus
            // '.*', otherwise by the licensed type's full name. For example, with instance
            // assembly A and licensed type N.T in assembly B, the wildcard key is 'A'+'B'+'.*' and
            // the specific key is 'A'+'N.T'.
            if (license.Classes.Contains("*") || license.Classes.Count == 0)
            {
                cacheKey = assemblyCacheKey + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
            }
            else
            {
                cacheKey = assemblyCacheKey + context.LicensedType.FullName;
            }

            // A previous entry under the same key is disposed when a different license replaces
            // it; if it is the same license, it stays in place untouched.
            if (!context.RequestInfo.DisableCache)
            {
                license._isCached = true;
                // Cache it for the next time
                SecureLicense old = _cachedLicenses[cacheKey] as SecureLicense;
                if ((old != null) && old != license)
                {
                    old.Dispose();
                }
                if (old != license)
                {
                    _cachedLicenses[cacheKey] = license;
                }
            }

            // At design time only, the license XML is stored as the saved license key for the
            // licensed type.
            if (context.UsageMode == LicenseUsageMode.Designtime)
            {
                context.SetSavedLicenseKey(context.LicensedType, license.ToXmlString());
            }


            // Every successful grant adds one reference on the license's limits, including
            // re-grants from the cache.
            license.Limits.AddRef();
            return license;
        }

        /// <summary>
        /// Adds a normalized, existing directory to folders. Null, blank, wildcard, temp-folder and
        /// duplicate entries are skipped, and any exception is swallowed so a bad folder is simply
        /// left out.
        /// </summary>
        static void AddFolder(StringCollection folders, string folder)
        {
            if (folder == null || folder.Trim().Length == 0 || folder.IndexOf('*') != -1)
            {
                return;
            }
            try
            {
                string tempFolder = System.IO.Path.GetTempPath();
                // A case-insensitive prefix compare against the temp path excludes the temp folder
                // and everything under it.
                if (string.Compare(folder, 0, tempFolder, 0, tempFolder.Length, true) == 0)
                {
                    return;
                }
                // Relative folders resolve against the app domain base directory; Path.Combine
                // leaves absolute folders as they are.
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                if (folder.StartsWith("file:"))
                {
                    int i = folder.IndexOf("/");
                    if (i == -1)
                    {
                        i = folder.IndexOf("\\");
                    }
                    if (folder.Length > 1)
                    {
                        if (folder[i + 1] == '/' || folder[i + 1] == '\\')
                        {
                            i++;
                        }
                    }
                    path = folder.Substring(i + 1);
                }
                // Alternate separators become the platform separator and one trailing separator is
                // removed, so 'C:/x/' becomes 'C:\x' on Windows before the existence check.
                if (path.IndexOf(System.IO.Path.AltDirectorySeparatorChar) > -1)
                {
                    path = path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                }
                if (path.EndsWith(new string(System.IO.Path.DirectorySeparatorChar, 1)))
                {
                    path = path.Substring(0, path.Length - 1);
                }
                if (!System.IO.Directory.Exists(path))
                {
                    return;
                }
                // The full path is compared case-insensitively with entries already collected, so
                // the same directory reached by two spellings is added once.
                path = System.IO.Path.GetFullPath(path);
                foreach (string oldPath in folders)
                {
                    if (string.Compare(oldPath, path, true, CultureInfo.InvariantCulture) == 0)
                    {
                        return;
                    }
                }
                folders.Add(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects *.LIC files in folder, replacing each with its shared-name copy when that
        /// exists. Isolated-storage copies are then put first with an 'isolated:' prefix. Finally
        /// only names ending in .lic or .lic.xml are kept, compared case-insensitively.
        /// </summary>
        static StringCollection FindLicenseFiles(string folder)
        {
            StringCollection licFiles = new StringCollection();

            licFiles.AddRange(Directory.GetFiles(folder, "*.LIC"));
            for (int i = 0; i < licFiles.Count; i++)
            {
                string shareName = LicenseFile.MakeSharedName(licFiles[i]);
                if (File.Exists(shareName))
                {
                    licFiles[i] = shareName;
                }
            }

            try
            {
                using (IsolatedStorageFile store = LicenseFile.GetIsfStore())
                {
                    // Any isolated-storage error is ignored, and only the disk files are returned.
                    string test = Path.Combine(LicenseFile.IsfGetDirectoryName(Path.GetDirectoryName(folder)), "*.LIC");
                    if (LicenseFile.IsfDirectoryExists(Path.GetDirectoryName(folder)))
                    {
                        foreach (string file in store.GetFileNames(test))
                        {
                            string fullPath = Path.Combine(folder, file);
                            // A disk entry with the same path is removed so the isolated copy
                            // replaces it, and Insert(0) makes isolated files come first.
                            if (licFiles.Contains(fullPath))
                            {
                                licFiles.Remove(fullPath);
                            }
                            licFiles.Insert(0, "isolated:" + fullPath);
                        }
                    }
                }
            }
            catch { }

            // After RemoveAt, i is decremented so the element that shifted into slot i is still
            // checked.
            for (int i = 0; i < licFiles.Count; i++)
            {
                string location = licFiles[i].ToLower(CultureInfo.InvariantCulture);
                if (!location.EndsWith(".lic") && !location.EndsWith(".lic.xml"))
                {
                    licFiles.RemoveAt(i);
                    i--;
                }
            }

            return licFiles;
        }

        /// <summary>
        /// Tries licenses from a license-file collection or a plain list. For a file it skips files
        /// already tried, switches to an updated original file, and keeps only licenses for the
        /// licensed type. Each license must pass the signature and state checks, and trials may be
        /// disabled. Licenses that are not unlocked may be postponed into delayLicenses, and with
        /// allowDelayed, trials are tried after all others.
        /// </summary>
        static SecureLicense TryLicenseFile(SecureLicenseContext context, ICollection licenses, bool allowDelayed, ArrayList delayLicenses)
        {
            ArrayList trialLicenses = new ArrayList();

            // StopLooking ends the search here and is checked again before each license.
            if (context.StopLooking)
            {
                return null;
            }

            // Only a SecureLicenseCollection carries a backing file; a plain list skips the file
            // checks and goes straight to the license loop.
            SecureLicenseCollection isLicenseFile = licenses as SecureLicenseCollection;
            context.SetValidatingLicense(null);

            // Check if we have already tried this file (needed for folder searching and saved licenses)
            StringCollection tried = (context.Items["TriedLicenseFiles"] as StringCollection);
            // Tried file locations live in the context's Items, so nested calls through retries
            // and saved licenses do not try the same file twice. DoRetry removes this entry so
            // that files can be tried again.
            if (tried == null)
            {
                tried = new StringCollection();
                context.Items["TriedLicenseFiles"] = tried;
            }
            if (isLicenseFile != null)
            {
                // Check if we've tried this license file already
                if (tried.Contains(isLicenseFile._licenseFile._location))
                {
                    return null;
                }
                else
                {
                    tried.Add(isLicenseFile._licenseFile._location);
                    context.DisposeIfNotUsed(isLicenseFile.LicenseFile);
                }

                // When the file records an original location, that location is compared with this
                // copy to detect a newer version.
                string originalLocation = isLicenseFile.LicenseFile.OriginalLocation;

                if ((originalLocation != null))
                    try
                    {
                        LicenseFile originalFile = null;
                        // A missing original is accepted only for an .ldat name, the location
                        // GetEmbeddedLicense gives embedded files. The embedded file must then
                        // resolve to that same location, unless enterprise mode is on.
                        if (!File.Exists(originalLocation))
                        {
                            // Only an embedded .ldat license can stand in for a missing original file
                            if (!(originalLocation.EndsWith(".ldat")))
                            {
                                return null;
                            }

                            originalFile = GetEmbeddedLicense(context.LicensedType);

                            if (((originalFile == null) || string.Compare(originalFile.Location, originalLocation, true) != 0) && !LicenseHelper.IsEnterprise())
                            {
                                // If we can't get the embedded file and the retry file isn't in fact our embedded file, then bail
                                return null;
                            }
                        }
                        else
                        {
                            // Great - we still have the license file that we were supposed to retry on or save
                            originalFile = new LicenseFile(originalLocation, false);
                        }

                        // A different Id or a higher ReleaseVersion in the original means it was
                        // updated, so its licenses are used instead, subject to the same tried
                        // check. For example, a copy at version 2 with an original at version 3
                        // switches to the original. Otherwise the original is only disposed.
                        if (originalFile.Id != isLicenseFile.LicenseFile.Id || (originalFile.ReleaseVersion > isLicenseFile.LicenseFile.ReleaseVersion))
                        {
                            context.ReportError("E_OriginalUpdated", originalFile, null, ErrorSeverity.Low, originalLocation);
                            isLicenseFile = originalFile.Licenses;
                            if (tried.Contains(isLicenseFile._licenseFile._location))
                            {
                                return null;
                            }
                            else
                            {
                                tried.Add(isLicenseFile._licenseFile._location);
                            }
                        }
                        else
                        {
                            originalFile.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading the original is reported against the
                        // collection and abandons this file.
                        context.ReportError(null, isLicenseFile, ex, ErrorSeverity.High);
                        return null;
                    }

                // Only licenses for the licensed type's full name are considered; if there are
                // none, a low-severity error names the type and the file.
                licenses = isLicenseFile.LicenseFile.GetLicensesForComponent(context.LicensedType.FullName);
                if (licenses.Count == 0)
                {
                    context.ReportError("E_NoComponentInLicense", isLicenseFile, null, ErrorSeverity.Low, context.LicensedType.FullName, isLicenseFile.LicenseFile.DisplayLocation);
                    return null;
                }
            }

            // Try each license
            foreach (SecureLicense license in licenses)
            {
                if (context.StopLooking)
                {
                    return null;
                }

                // Template licenses are never tried.
                if (license.IsTemplate)
                {
                    continue;
                }

                context.SetValidatingLicense(null);

                // Try to verify the signature of this file since we haven't already
                VerifySignatureResult sigResult = context.VerifySignature(license);

                // An invalid signature is reported as high severity, while a mismatched or missing
                // product key is reported as low. Either way the license is skipped.
                if (sigResult != VerifySignatureResult.Valid)
                {
                    if (sigResult == VerifySignatureResult.Invalid)
                    {
                        context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.LicenseFile.DisplayLocation);
                    }
                    else
                    {
                        // Indicates project key invalid or missing
                        context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.LicenseFile.DisplayLocation);
                    }
                    // Either our signature validation failed so this license is not for us or our assembly was recompiled
                    continue;
                }

                // Licenses whose state the context rejects are skipped without further checks.
                if (!context.EnsureLicenseState(license))
                {
                    continue;
                }

#pragma warning disable 612,618
                // Trials are skipped when disabled in the configuration or in the request, and
                // each skip is recorded.
                if (license.IsTrial)
                {
                    // If we've been told via flags that trials aren't allowed then ignore this license
                    if (Config.DisableTrials || context.RequestInfo.DisableTrials)
                    {
                        context.ReportError("E_SkipTrial", license, null, ErrorSeverity.Low, license, license.LicenseFile.DisplayLocation);
                        continue;
                    }
                }
#pragma warning restore 612,618

                // Postponement applies only when delayLicenses is given and the license is not
                // unlocked. A trial under allowDelayed goes to the local trial list, and any
                // license with allowDelayed false goes to delayLicenses. For example, on a first
                // pass with allowDelayed false, a locked non-trial license is postponed, while an
                // unlocked one is tried at once.
                if ((!allowDelayed || license.IsTrial) && delayLicenses != null && !license.IsUnlocked)
                {
                    // Save these to try afterwards - note that we DON'T ignore unlockable licenses
                    if (allowDelayed && license.IsTrial)
                    {
                        trialLicenses.Add(license);
                        continue;
                    }
                    else if (delayLicenses != null)
                    {
                        delayLicenses.Add(license);
                        continue;
                    }
                }

                // A locked trial under allowDelayed waits for the trial loop below; every other
                // license is tried now, and the first success returns.
                if (license.IsTrial & allowDelayed && !license.IsUnlocked)
                {
                    trialLicenses.Add(license);
                    continue;
                }
                else
                {
                    SecureLicense result = TryLicense(license, context, true);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            // Trials run only after every non-trial candidate in the list has failed, and the loop
            // stops if StopLooking becomes set.
            if (allowDelayed)
            {
                if (trialLicenses.Count > 0)
                {
                    foreach (SecureLicense license in trialLicenses)
                    {
                        if (context.StopLooking)
                        {
                            break;
                        }
                        SecureLicense result = TryLicense(license, context, true);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }

            context.SetValidatingLicense(null);
            return null;
        }

        /// <summary>
        /// Returns the license only when validation is Valid and CheckAddresses also returned true.
        /// A Retry result, or a retry file left on the context, leads into DoRetry. Exceptions are
        /// recorded as errors and give null. Registration info is pushed before validation and
        /// popped in finally only if it was pushed.
        /// </summary>
        static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context, bool canSkipSigCheck)
        {
            bool pushedRegInfo = false;
            // HaveCheckedLicense skips a license already checked unchanged in this context, which
            // also keeps retries from looping over the same license.
            try
            {
                // Make sure we haven't already checked THIS UNCHANGED license.
                if (context.HaveCheckedLicense(license))
                {
                    return null;
                }
                if (license.IsTemplate)
                {
                    return null;
                }

                // Set before the address and signature checks so that their errors are reported
                // against this license.
                context.SetValidatingLicense(license);

                // Check that our addressing criteria match (domain, machine, username, ip address [for server app])
                bool needToValidateRemotely = context.CheckAddresses();

                // TryLicenseFile passes true because its loop already verified the signature;
                // DoRetry passes false because retry licenses have not been checked.
                if (!canSkipSigCheck)
                {
                    // See if the signature is valid
                    VerifySignatureResult result = context.VerifySignature(license);
                    if (result != VerifySignatureResult.Valid)
                    {
                        if (result == VerifySignatureResult.Invalid)
                        {
                            context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.LicenseFile.DisplayLocation);
                        }
                        else
                        {
                            // Indicates project key invalid or missing
                            context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.LicenseFile.DisplayLocation);
                        }
                        // Either our signature validation failed so this license is not for us or our assembly was recompiled
                        return null;
                    }
                }
                // The flag is set just before Push, so the finally block pops exactly when a push
                // was attempted.
                pushedRegInfo = true;
                context.RequestInfo.RegistrationInfo.Push();

                ValidationResult setWasValid = license.Validate(context);

                // Both conditions must hold (non-short-circuit &). Otherwise a Retry result, or a
                // retry file set during validation even without Retry, leads into DoRetry.
                if (setWasValid == ValidationResult.Valid & needToValidateRemotely)
                {
                    return license;
                }
                else if (context._retryFile != null || setWasValid == ValidationResult.Retry)
                {
                    return DoRetry(context);
                }
            }
            catch (Exception ex)
            {
                // These errors should be minor enough to have no more impact than any others we deal with.
                LicenseHelper.AddError(ex.ToString(), context, true);
            }
            finally
            {
                context.SetValidatingLicense(null);
                if (pushedRegInfo)
                {
                    context.RequestInfo.RegistrationInfo.Pop();
                }
            }

            return null;

        }

        /// <summary>
        /// Counts retries on the context and throws once the count passes 5, so the sixth retry in
        /// one validation fails. It clears the tried-files list, then retries with the context's
        /// retry license, else its retry file, else the current license.
        /// </summary>
        static SecureLicense DoRetry(SecureLicenseContext context)
        {
            context.Retry++;
            if (context.Retry > 5)
            {
                throw new SecureLicenseException("E_RetriedTooManyTimes");
            }

            // Remove the file that we already attempted
            context.Items.Remove("TriedLicenseFiles");

            // With neither a retry license nor a retry file, the license being validated is tried
            // again, this time with its signature checked.
            if ((context._retryLicense == null) && (context._retryFile == null))
            {
                // No retry result given but they wanted us to retry - so just retry the current license
                return TryLicense(context.ValidatingLicense, context, false);
            }

            if ((context._retryLicense != null))
            {
                // For a license that can be unlocked by serial, ShouldGetNewSerialNumber is
                // cleared for the nested attempt and restored afterwards, even if the attempt
                // throws.
                if (context._retryLicense.CanUnlockBySerial)
                {
                    // save the old "new serial number" setting, because it gets reset after calling GetLicense()
                    bool saved = context.RequestInfo.ShouldGetNewSerialNumber;

                    // Clear it for the next call to GetLicense()
                    try
                    {
                        context.RequestInfo.ShouldGetNewSerialNumber = false;
                        return TryLicense(context._retryLicense, context, false);
                    }
                    finally
                    {
                        // restore the state that was in place when this method was called
                        context.RequestInfo.ShouldGetNewSerialNumber = saved;
                    }
                }
                else
                {
                    // Try to validate with the new license
                    return TryLicense(context._retryLicense, context, false);
                }
            }
            else if (context._retryFile != null)
            {
                // Try to validate with the new license
                ArrayList saved = new ArrayList();
                // The retry file gets the same two passes as ValidateInternal: first without
                // delays while collecting postponed licenses, then those with delays allowed. A
                // success is saved back to its file.
                LicenseFile retryFile = context._retryFile;

                SecureLicense result = TryLicenseFile(context, retryFile.Licenses, false, saved);
                if (result == null)
                {
                    result = TryLicenseFile(context, saved, true, null);
                }

                if (result != null)
                {
                    result.LicenseFile.SaveOnValid(context, true);
                }

                return result;
            }
            // Never happens
            return null;
        }
        /// <summary>
        /// Retries and then grants; GrantLicense returns null when the retry produced no license.
        /// </summary>
        internal static SecureLicense DoRetryWithGrant(SecureLicenseContext context)
        {
            SecureLicense license = DoRetry(context);
            return GrantLicense(context, license);
        }
        /// <summary>
        /// Runs ValidateInternal on the helper's thread and keeps either the license or the
        /// exception, for the caller to read after waiting.
        /// </summary>
        class ValidateStaHelper : StaHelper
        {
            private Object _instance;
            private Type _licenseType;
            private LicenseValidationRequestInfo _info;
            private System.ComponentModel.LicenseContext _licenseContext;
            private StackTrace _stackTrace;
            private Exception _exception;
            private SecureLicense _license;

            public ValidateStaHelper(Object instance, Type type, LicenseValidationRequestInfo requestInfo, System.ComponentModel.LicenseContext licenseContext, StackTrace stackTrace)
            {
                _instance = instance;
                _licenseType = type;
                _info = requestInfo;
                _licenseContext = licenseContext;
                _stackTrace = stackTrace;
                this.DontRetryWorkOnFailed = true;
            }

            protected override void Work()
            {
                try
                {
                    _license = SecureLicenseManager.ValidateInternal(_instance, _licenseType, _info, _licenseContext, _stackTrace);
                }
                catch (Exception ex)
                {
                    _exception = ex;
                }
            }

            public Exception Exception
            {
                get { return _exception; }
            }

            public SecureLicense License
            {
                get { return _license; }
            }
        }
        /// <summary>
        /// Runs DeactivateInternal on the STA helper thread. The deactivation code goes to the
        /// shared static field, which the waiting caller copies, and any exception is stored so the
        /// caller can rethrow it.
        /// </summary>
        class DeactivateStaHelper : StaHelper
        {
            private Object _instance;
            private Type _licenseType;
            private LicenseValidationRequestInfo _info;
            private SecureLicense _license;
            private StackTrace _stackTrace;
            private Exception _exception;
            private bool _result;

            public DeactivateStaHelper(SecureLicense license, Object instance, Type type, LicenseValidationRequestInfo requestInfo, StackTrace stackTrace)
            {
                _license = license;
                _instance = instance;
                _licenseType = type;
                _info = requestInfo;
                _stackTrace = stackTrace;
                this.DontRetryWorkOnFailed = true;
            }

            protected override void Work()
            {
                try
                {
                    _result = SecureLicenseManager.DeactivateInternal(_license, _instance, _licenseType, _info, _stackTrace, out SecureLicenseManager._deactivationCode);
                }
                catch (Exception ex)
                {
                    _exception = ex;
                }
            }

            public Exception Exception
            {
                get { return _exception; }
            }

            public bool Result
            {
                get { return _result; }
            }
        }
        #endregion

        #region Embedded licenses and ".licenses" saved license files
        /// <summary>
        /// Loads the embedded resource from the type's assembly (Enterprise.lic in enterprise mode,
        /// otherwise runtime.lic), marks it embedded and sets its location to the assembly path
        /// plus '.ldat'. If a file exists at that location, on disk, in isolated storage or under
        /// the shared name, with an equal or higher release version, that file is returned instead.
        /// Returns null when the resource is missing.
        /// </summary>
        public static LicenseFile GetEmbeddedLicense(Type type)
        {
            string location;
            string assemblyLocation;

            const string embeddedLic = "runtime.lic";
            if (LicenseHelper.IsEnterprise())
            {
                location = "Enterprise.lic";
            }
            else
            {
                location = embeddedLic;
            }

            PriradorTraceProvider.WriteLicensingTrace("VLM monitoring: Uses lic file " + location);

            using (System.IO.Stream s = Toolbox.GetEmbeddedResource(type, location, out assemblyLocation))
            {
                if ((s != null))
                {
                    LicenseFile f = new LicenseFile();
                    f.Load(s);

                    f.SetAsEmbedded();

                    string embeddedName = null;
                    // At design time a type resolution service may supply the assembly's path;
                    // otherwise the assembly CodeBase is used below.
                    if (System.ComponentModel.LicenseManager.CurrentContext != null)
                    {
                        System.ComponentModel.Design.ITypeResolutionService resolver = System.ComponentModel.LicenseManager.CurrentContext.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService)) as System.ComponentModel.Design.ITypeResolutionService;
                        if (resolver != null)
                        {
                            string outerLocation = resolver.GetPathOfAssembly(type.Assembly.GetName());
                            if (outerLocation != null)
                            {
                                embeddedName = Path.Combine(outerLocation, type.Assembly.GetName().Name + ".ldat");
                            }
                        }
                    }
                    if (embeddedName == null)
                    {
                        embeddedName = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
                    }

                    f._location = embeddedName;
                    string sharePath = LicenseFile.MakeSharedName(embeddedName);
                    if (File.Exists(embeddedName) || LicenseFile.IsfFileExists(embeddedName) || File.Exists(sharePath))
                    {
                        LicenseFile g = new LicenseFile(embeddedName, true);
                        g.SetAsEmbedded();
                        // Ties favour the external file: with equal release versions, g is
                        // returned rather than the embedded copy.
                        if ((f.ReleaseVersion <= g.ReleaseVersion))
                        {
                            return g;
                        }
                    }
                    return f;
                }
            }
            return null;
        }

        static SecureLicense FindSavedLicense(SecureLicenseContext context, ArrayList delayLicenses)
        {
            if (context == null)
            {
                return null;
            }

            Check.NotNull(delayLicenses, "delayLicenses");

            StackTrace st = new StackTrace(3, false);

            Assembly containingAssembly = null;
            SecureLicense result = null;

            try
            {
                for (int i = 0; i < st.FrameCount; i++)
                {
                    MethodBase m = st.GetFrame(i).GetMethod();
                    // A frame without a method or declaring type ends the search with null.
                    if ((m == null))
                    {
                        return null;
                    }
                    Type declaringType = m.DeclaringType;
                    if ((declaringType == null) || (declaringType.Assembly == null))
                    {
                        return null;
                    }
                    containingAssembly = m.DeclaringType.Assembly;
                    if ((containingAssembly == typeof(SecureLicense).Assembly) || (containingAssembly == typeof(object).Assembly))
                    {
                        continue;
                    }
                    // Can't find assembly of a dynamic method
                    if (containingAssembly is AssemblyBuilder)
                    {
                        // A dynamic assembly has no CodeBase to look the resource up by, so the
                        // search gives up.
                        return null;
                    }

                    string containingName = containingAssembly.FullName;
                    // The first assembly outside the framework and the licensed type's own
                    // assembly is taken as the caller whose saved licenses apply.
                    if (!containingName.StartsWith("System.") && !containingName.StartsWith("mscorlib") && !containingName.StartsWith("System,") && containingAssembly != context.LicensedType.Assembly)
                    {
                        break;
                    }
                }

                if ((containingAssembly == null))
                {
                    return null;
                }

                Hashtable t = null;

                // The resource name is the URL-decoded file name after the last '/' of CodeBase.
                // For example, '.../My%20App.exe' gives 'My App.exe', so the resource sought is
                // 'My App.exe.licenses'.
                string name = HttpUtility.UrlDecode(containingAssembly.CodeBase.Substring(containingAssembly.CodeBase.LastIndexOf('/') + 1));

                object v = _savedLicenses[containingAssembly.CodeBase];
                t = v as Hashtable;
                // A cached value that is not a Hashtable is the negative marker, so the resource
                // is not read again.
                if ((t == null))
                {
                    // Avoid trying to find nonexistent saved licenses
                    if (v != null)
                    {
                        return null;
                    }

                    lock (SyncRoot)
                    {
                        if ((t == null))
                        {
                            string location;
                            Stream contentStream = Toolbox.GetEmbeddedResource(context.LicensedType, name + ".licenses", true, out location);

                            if ((contentStream == null))
                            {
                                _savedLicenses[containingAssembly.CodeBase] = new object();
                                return null;
                            }
                            try
                            {
                                // The key is the upper-cased file name, compared with the first
                                // element of the deserialized array.
                                t = DeserializeHashtable(contentStream, name.ToUpper(CultureInfo.InvariantCulture));
                                // Stores either the table or a marker, so this resource is read at
                                // most once per CodeBase.
                                _savedLicenses[containingAssembly.CodeBase] = ((t == null) ? new object() : t);
                            }
                            finally
                            {
                                contentStream.Close();
                            }
                            if ((t == null))
                            {
                                return null;
                            }
                        }
                    }
                }
                // Looks up the exact assembly-qualified name first, then falls back to a match
                // that ignores the Version part.
                string licenseText = t[context.LicensedType.AssemblyQualifiedName] as string;
                if ((licenseText == null))
                {
                    licenseText = FindVersionCompatibleLicense(t, context.LicensedType.AssemblyQualifiedName);
                }
                if ((licenseText == null))
                {
                    return null;
                }

                LicenseFile f = new LicenseFile();
                f.FromXmlString(licenseText);
                // The location is the assembly path plus '.licenses.' plus the hex hash of the
                // qualified type name. If a file exists there, it is loaded in place of the
                // embedded text.
                f._location = new Uri(containingAssembly.CodeBase).LocalPath + ".licenses." + SharedToolbox.GetHashCode(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);
                if (!File.Exists(f.Location) && !LicenseFile.IsfFileExists(f.Location))
                {
                    f.SetAsEmbedded();
                }
                else
                {
                    f.Load(f.Location, true);
                }

                result = TryLicenseFile(context, f.Licenses, false, delayLicenses);
            }
            finally
            {
                // The finally block records the error on every null outcome, including the early
                // returns above.
                if (result == null)
                {
                    context.ReportError("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the value of the first key that matches after Version parts are removed,
        /// compared case-insensitively; with several matches, the Hashtable's enumeration order
        /// decides which one wins.
        /// </summary>
        static string FindVersionCompatibleLicense(Hashtable strings, string key)
        {
            key = MakeVersionStrippedKey(key);

            foreach (string k in strings.Keys)
            {
                if (string.Compare(MakeVersionStrippedKey(k), key, true, CultureInfo.InvariantCulture) == 0)
                {
                    return strings[k] as string;
                }
            }
            return null;
        }

        static string MakeVersionStrippedKey(string key)
        {
            int pos = key.IndexOf("Version=");
            if ((pos == -1))
            {
                return key;
            }
            int end = key.IndexOf(',', pos);
            if ((end == -1))
            {
                return key.Substring(0, (pos - 2));
            }
            return key.Remove((pos - 2), (end - pos + 2));
        }

        /// <summary>
        /// Expects an object array whose first element equals cryptoKey and whose second is the
        /// table; anything else yields null. The binder limits which types may be created while
        /// reading.
        /// </summary>
        private static Hashtable DeserializeHashtable(Stream o, string cryptoKey)
        {
            IFormatter f = new BinaryFormatter();
            f.Binder = new SavedLicensesBinder();
            object[] so = f.Deserialize(o) as object[];
            if (so != null && so[0] is string && (string)so[0] == cryptoKey)
            {
                return so[1] as Hashtable;
            }
            return null;
        }

        // Restricts deserialization of saved licenses to the types such a file contains.
        sealed class SavedLicensesBinder : SerializationBinder
        {
            /// <summary>
            /// Allows only the array, string and Hashtable types plus the comparer and culture
            /// types that a serialized Hashtable can bring with it.
            /// </summary>
            static readonly string[] AllowedTypes = new string[]
            {
                "System.Object[]",
                "System.String",
                "System.String[]",
                "System.Collections.Hashtable",
                "System.Collections.CaseInsensitiveHashCodeProvider",
                "System.Collections.CaseInsensitiveComparer",
                "System.Globalization.CompareInfo",
                "System.Globalization.TextInfo",
                "System.OrdinalComparer",
                "System.CultureAwareComparer"
            };

            /// <summary>
            /// Only listed mscorlib types bind; any other type throws SerializationException, which
            /// aborts the whole deserialization.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != null && assemblyName.StartsWith("mscorlib") && Array.IndexOf(AllowedTypes, typeName) != -1)
                {
                    return Type.GetType(typeName + ", " + assemblyName);
                }
                throw new SerializationException("Unexpected type in saved licenses: " + typeName);
            }
        }

        #endregion

        #region Support methods
        /// <summary>
        /// Builds two headed sections, system information and then the loaded assembly list, each
        /// underlined with dashes and followed by a blank line.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string MakeSystemReport()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(SR.GetString("M_SystemInfo"));
            s.Append(Environment.NewLine);
            s.Append("--------------------------------------------------");
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(Toolbox.MakeSystemInfoString());
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(SR.GetString("M_Assemblies"));
            s.Append(Environment.NewLine);
            s.Append("--------------------------------------------------");
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(Toolbox.MakeAssemblyListString());
            return s.ToString();
        }

        /// <summary>
        /// If SyncRoot is free, or already held by this thread through reentrancy, it is released
        /// at once and the reset runs inline. If another thread holds it, the reset goes to an
        /// async delegate so the caller does not block.
        /// </summary>
        public static void ResetCache()
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                new System.Windows.Forms.MethodInvoker(ResetCacheInternal).BeginInvoke(null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheInternal();
            }
        }

        /// <summary>
        /// Copies all entries and clears the table under the lock, then finalizes the licenses
        /// outside it.
        /// </summary>
        static void ResetCacheInternal()
        {
            ArrayList dis = new ArrayList();
            lock (SyncRoot)
            {
                // AddRange over a Hashtable adds its DictionaryEntry items, which is the form
                // FinalizeUncachedLicenses expects.
                dis.AddRange(_cachedLicenses);
                _cachedLicenses.Clear();
            }

            FinalizeUncachedLicenses(dis);
        }

        private delegate void ResetCacheForTypeDelegate(System.Type type);
        public static void ResetCacheForType(System.Type type)
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                new ResetCacheForTypeDelegate(ResetCacheForTypeInternal).BeginInvoke(type, null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheForTypeInternal(type);
            }
        }
        /// <summary>
        /// Removes entries whose key starts with the type's full name, its specific cache key or
        /// its wildcard key. With assembly name A and type N.T, the prefixes are 'N.T', 'AN.T' and
        /// 'AA.*', matching GrantLicense keys when the instance and licensed type share an
        /// assembly.
        /// </summary>
        static void ResetCacheForTypeInternal(Type type)
        {
            if ((type == null))
            {
                return;
            }
            string assemblyName = TypeHelper.GetNonVersionedAssemblyName(type.Assembly);
            string specificKey = assemblyName + type.FullName;
            string safeKey = assemblyName + assemblyName + ".*";

            string generalKey = type.FullName;
            ArrayList dis = new ArrayList();
            // Matches are collected first and removed afterwards, because a Hashtable cannot be
            // changed while it is being enumerated.
            lock (SyncRoot)
            {
                foreach (DictionaryEntry kv in _cachedLicenses)
                {
                    string key = kv.Key as string;
                    if (key.StartsWith(generalKey) || key.StartsWith(specificKey) || key.StartsWith(safeKey))
                    {
                        dis.Add(kv);
                    }
                }
                foreach (DictionaryEntry kv in dis)
                {
                    _cachedLicenses.Remove(kv.Key);
                }
            }
            FinalizeUncachedLicenses(dis);
        }

        private delegate void ResetCacheForLicenseDelegate(SecureLicense license);
        public static void ResetCacheForLicense(SecureLicense license)
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                new ResetCacheForLicenseDelegate(ResetCacheForLicenseInternal).BeginInvoke(license, null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheForLicenseInternal(license);
            }
        }
        /// <summary>
        /// Matches entries with the same serial number and the same file location, or the same
        /// license id (&amp;&amp; binds tighter than ||).
        /// </summary>
        static void ResetCacheForLicenseInternal(SecureLicense license)
        {
            ArrayList dis = new ArrayList();
            lock (SyncRoot)
            {
                foreach (DictionaryEntry kv in _cachedLicenses)
                {
                    SecureLicense l = kv.Value as SecureLicense;
                    if (l.SerialNumber == license.SerialNumber && l.LicenseFile.Location == license.LicenseFile.Location || l.LicenseId == license.LicenseId)
                    {
                        dis.Add(kv);
                    }
                }

                foreach (DictionaryEntry kv in dis)
                {
                    _cachedLicenses.Remove(kv.Key);
                }
            }
            FinalizeUncachedLicenses(dis);
        }

        /// <summary>
        /// For each removed entry it resets the runtime state, stops pending delayed validations
        /// with an E_CacheReset record and 10000 passed to StopDelayed, then disposes the license.
        /// Pending contexts are copied and cleared under the lock, then stopped outside it.
        /// </summary>
        static void FinalizeUncachedLicenses(ArrayList removed)
        {
            foreach (DictionaryEntry kv in removed)
            {
                SecureLicense license = kv.Value as SecureLicense;
                license.ResetRuntimeState();
                if (license._pendingContexts != null)
                {
                    ArrayList contexts = new ArrayList();
                    lock (SyncRoot)
                    {
                        contexts.AddRange(license._pendingContexts);
                        license._pendingContexts.Clear();
                    }
                    foreach (SecureLicenseContext pending in contexts)
                    {
                        pending.StopDelayed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
                    }
                }
                license.Dispose();
            }
        }

        /// <summary>
        /// Looks up the specific key, then the wildcard key, in the same forms GrantLicense stores.
        /// A hit is granted again, and a failed or throwing grant removes the entry from the cache
        /// and disposes it.
        /// </summary>
        static SecureLicense GetCachedLicense(SecureLicenseContext context)
        {
            SecureLicense l = null;

            string assemblyCacheKey = null;
            string cacheKey = null;

            StringBuilder temp = new StringBuilder();

            assemblyCacheKey = context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null;

            cacheKey = assemblyCacheKey + context.LicensedType.FullName;

            lock (SyncRoot)
            {
                l = _cachedLicenses[cacheKey] as SecureLicense;
                if (l == null)
                {
                    l = _cachedLicenses[cacheKey + temp.ToString()] as SecureLicense;
                }
                if (l == null)
                {
                    cacheKey = assemblyCacheKey + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
                    l = _cachedLicenses[cacheKey] as SecureLicense;
                    if (l == null)
                    {
                        l = _cachedLicenses[cacheKey + temp.ToString()] as SecureLicense;
                    }
                }
            }

            // Only work with a license if it's for the correct key (defined by its signature)
            if ((l == null || l.Signature == null))
            {
                // Cached licenses without a signature are not used.
                return null;
            }

            try
            {
                SecureLicense g = GrantLicense(context, l);

                if (g == null)
                {
                    l._isCached = false;
                    l.Dispose();
                    _cachedLicenses.Remove(cacheKey);
                }

                return g;
            }
            catch
            {
                lock (SyncRoot)
                {
                    l._isCached = false;
                    l.Dispose();
                    _cachedLicenses.Remove(cacheKey);
                }

                return null;
            }
        }

        /// <summary>
        /// Adds a license to the designtime suggestion cache.
        /// </summary>
        /// <param name="type">The type of the component with the license.</param>
        /// <param name="license">The suggested license.</param>
        public static void SuggestLicense(Type type, SecureLicense license)
        {
            // The newest suggestion is inserted first, so GetSuggestedLicense tries it first. The
            // list for a type is created once under SyncRoot with a double check. It is keyed by
            // full name only, so same-named types in different assemblies share one list.
            if (type == null)
                throw new ArgumentNullException("type");
            if (license == null)
                throw new ArgumentNullException("license");

            string key = type.FullName;
            List<SecureLicense> list;

            if (!_suggestedLicenses.TryGetValue(key, out list))
            {
                lock (SyncRoot)
                {
                    if (!_suggestedLicenses.TryGetValue(key, out list))
                    {
                        list = new List<SecureLicense>();
                        _suggestedLicenses[key] = list;
                    }
                }
            }

            list.Insert(0, license);
        }

        /// <summary>
        /// Tries the suggestion list with delayed licenses allowed. A missing list, or no license
        /// granted, records E_NoLicensesFound with the suggestion cache as the source.
        /// </summary>
        static SecureLicense GetSuggestedLicense(SecureLicenseContext context, ArrayList delayed)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            string key = context.LicensedType.FullName;

            List<SecureLicense> list;
            if (!_suggestedLicenses.TryGetValue(key, out list))
            {
                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, SR.GetString("M_SuggestionCache"));
                return null;
            }

            SecureLicense result = TryLicenseFile(context, list,  /*allowDelayed:*/ true, delayed);

            if ((result == null))
            {
                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, SR.GetString("M_SuggestionCache"));
            }

            return result;
        }

        /// <summary>
        /// Framework entry point that validates with the given ComponentModel context; a failure
        /// surfaces as NoLicenseException from ValidateInternal.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return ValidateInternal(instance, type, null, context, new StackTrace(1, false));
        }
        #endregion

        #region Code checker registration

        /// <summary>
        /// Requires asm, processor and methodName, and Check.CalledByAssembly must accept the
        /// caller for asm. The key is the assembly full name plus the algorithm, allowing one
        /// processor per key. The method is found by name, ignoring case, among public and
        /// non-public instance methods, and a missing method throws.
        /// </summary>
        public static void RegisterCodeProcessor(System.Reflection.Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string characterSet)
        {
            Check.NotNull(asm, "asm");
            Check.NotNull(processor, "processor");
            Check.NotNull(methodName, "methodName");

            Check.CalledByAssembly(asm);

            string key = asm.FullName + ":" + algorithm.ToString();

            lock (SyncRoot)
            {
                // A second registration for the same assembly and algorithm is refused.
                if (_codeProcessors[key] != null)
                {
                    // We only allow each signing key to be assigned to ONE licenseable! Seems dangerous otherwise.
                    throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
                }
                var cp = new CodeProcessor { Assembly = asm, Algorithm = algorithm, Processor = processor, MethodName = methodName, CharacterSet = characterSet };
                cp.Method = processor.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (cp.Method == null)
                {
                    throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);
                }
            }
        }

        /// <summary>
        /// Holds a processor object, the method to invoke on it, and the algorithm and character
        /// set it was registered with.
        /// </summary>
        internal sealed class CodeProcessor
        {
            public System.Reflection.Assembly Assembly;
            public CodeAlgorithm Algorithm;
            public object Processor;
            public string MethodName;
            public MethodInfo Method;
            public string CharacterSet;
        }

        /// <summary>
        /// Gets the code processor registered for the licensed type's assembly and the given algorithm,
        /// or null if none is registered.
        /// </summary>
        /// <returns></returns>
        internal static CodeProcessor GetCodeProcessor(SecureLicenseContext context, CodeAlgorithm alg)
        {
            // The key uses the licensed type's assembly, so it only finds a processor registered
            // for that same assembly and algorithm.
            System.Reflection.Assembly asm = context.LicensedType.Assembly;

            string key = asm.FullName + ":" + alg.ToString();

            return _codeProcessors[key] as CodeProcessor;
        }
        #endregion
    }
}
