/*
 * Finds, validates, grants and caches SecureLicense objects for a licensed type, and deactivates
 * activated licenses. GetLicense and Validate both lead to ValidateInternal, which moves to an STA
 * thread when needed, takes SyncRoot and builds a SecureLicenseContext. It then tries sources in a
 * fixed order until one yields a license: the cache, a manual license file, suggested licenses,
 * licenses saved in the calling assembly's resources, .lic files in probed folders, the embedded
 * runtime.lic resource, and finally candidates deferred during the earlier passes. Every candidate
 * collection passes through TryLicenseFile and TryLicense, and a winner through GrantLicense,
 * which stores it in a static cache keyed by assembly and type. The static tables, the current
 * context and the cache are shared by all callers and guarded by SyncRoot, and the ResetCache
 * family empties cache entries and stops their delayed validations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

#pragma warning disable 1591, 3013

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// All state and entry points are static, and the private constructor means other code cannot
    /// create it with new. The GetLicense override sends framework license requests down the same
    /// path as Validate.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal sealed class SecureLicenseManager : LicenseProvider
    {
        /// <summary>
        /// Keys are built in GrantLicense: the non-versioned assembly name of the instance's type
        /// (or nothing when there is no instance), followed by either the licensed type's full name
        /// or the licensed assembly's non-versioned name plus ".*". For example, instance assembly
        /// A, type N.T in assembly B and a class list of "*" give "AB.*". A specific class list
        /// gives "AN.T".
        /// </summary>
        private static Hashtable _cachedLicenses = new Hashtable();
        /// <summary>
        /// Auto-reset wake-up signal for DntPump. EnqueueNotification sets it after each enqueue.
        /// The pump drains the whole queue on every wake, so several enqueues that happen before it
        /// runs are handled by a single wake.
        /// </summary>
        private static AutoResetEvent _sharedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Maps a type's full name to the licenses registered by SuggestLicense, newest first.
        /// GetSuggestedLicense reads it during validation.
        /// </summary>
        private static Dictionary<string, List<SecureLicense>> _suggestedLicenses = new Dictionary<string, List<SecureLicense>>();
        private static bool _shouldPerformFinalCleanup;
        /// <summary>
        /// Filled through the out argument of DeactivateInternal when the STA helper runs it, then
        /// copied to the caller's out parameter. Being static, it holds the value from the most
        /// recent such call.
        /// </summary>
        private static string[] _deactivationCode;
        public static event LicenseEventHandler DelayedValidationFailed;
        /// <summary>
        /// When a context is supplied, the handlers run later on the notification pump thread
        /// instead of the caller's thread. With no context they run at once, synchronously. In both
        /// cases the sender is null and nothing happens when there are no subscribers.
        /// </summary>
        internal static void OnDelayedValidationFailed(SecureLicenseContext context, LicenseEventArgs e)
        {
            if (DelayedValidationFailed != null)
            {
                if (context != null)
                    EnqueueNotification(new NotificationEntry(context, DelayedValidationFailed, new object[] { null, e }));
                else
                    DelayedValidationFailed(null, e);
            }
        }

        /// <summary>
        /// One queued event invocation: the delegate and its argument array, plus the context it
        /// came from. It is boxed into the non-generic queue and unboxed by DntPump.
        /// </summary>
        private struct NotificationEntry
        {
            public SecureLicenseContext Context;
            public Delegate Target;
            public object[] Args;

            public NotificationEntry(SecureLicenseContext context, Delegate target, params object[] args)
            {
                Context = context;
                Target = target;
                Args = args;
            }
        }

        /// <summary>
        /// The queue and its pump thread are created lazily with a double-checked test under
        /// SyncRoot, so concurrent first callers create only one pump. The thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        private static void EnqueueNotification(NotificationEntry e)
        {
            if (_delayedNotifications == null)
            {
                lock (SyncRoot)
                {
                    if (_delayedNotifications == null)
                    {
                        _delayedNotifications = new Queue();
                        Thread t = new Thread(new ThreadStart(DntPump));
                        t.IsBackground = true;
                        t.Start();
                    }
                }
            }

            // The count is checked before adding, so at most 1025 entries can be pending. The next
            // enqueue throws E_ValidationOverflow instead of growing the queue.
            if (_delayedNotifications.Count > 1024)
                throw new SecureLicenseException("E_ValidationOverflow");

            _delayedNotifications.Enqueue(e);
            // The signal is set only after the entry is in the queue, so the woken pump always
            // finds it.
            _sharedEvent.Set();
        }

        public static event LicenseEventHandler DelayedValidationComplete;
        /// <summary>
        /// Follows the same rule as OnDelayedValidationFailed: with a context the call is queued
        /// for the pump thread, and without one it runs at once with a null sender.
        /// </summary>
        internal static void OnDelayedValidationComplete(SecureLicenseContext context, LicenseEventArgs e)
        {
            if (DelayedValidationComplete != null)
            {
                if (context != null)
                    EnqueueNotification(new NotificationEntry(context, DelayedValidationComplete, new object[] { null, e }));
                else
                    DelayedValidationComplete(null, e);
            }
        }

        public static event LicenseEventHandler ErrorOccurred;
        /// <summary>
        /// Raised synchronously on the calling thread with a null sender. It does nothing when no
        /// handler is attached.
        /// </summary>
        internal static void OnErrorOccurred(LicenseEventArgs e)
        {
            if (ErrorOccurred != null)
                ErrorOccurred(null, e);
        }

        /// <summary>
        /// Stays null until the first call to EnqueueNotification, which creates it together with
        /// the pump thread.
        /// </summary>
        private static Queue _delayedNotifications;
        /// <summary>
        /// Runs forever on the background thread. It waits with no timeout for the shared event,
        /// then dequeues and invokes entries until the queue is empty. Only Target and Args are
        /// used, and each delegate receives the stored array (null sender, event args) through
        /// DynamicInvoke.
        /// </summary>
        private static void DntPump()
        {
            while (true)
            {
                _sharedEvent.WaitOne(-1, false);
                while (_delayedNotifications.Count > 0)
                {
                    NotificationEntry e = (NotificationEntry)_delayedNotifications.Dequeue();
                    e.Target.DynamicInvoke(e.Args);
                }
            }
        }

        /// <summary>
        /// Whether any handler is attached decides ShowHelpButton on every context built by
        /// validation or deactivation.
        /// </summary>
        public static event ValidationHelpEventHandler HelpRequested;
        internal static void OnHelpRequested(ValidationHelpEventArgs e)
        {
            if (HelpRequested != null)
                HelpRequested(null, e);
        }

        /// <summary>
        /// Serializes validation and deactivation across threads and guards the static caches.
        /// Monitor is reentrant, so a validation that triggers another validation on the same
        /// thread does not deadlock.
        /// </summary>
        public static readonly object SyncRoot = new object();
        public static readonly object AsyncLock = new object();

        /// <summary>
        /// Returns whether the manager is currently listening for any delayed-validation events
        /// </summary>
        public static bool IsListeningForDelayed
        {
            // Only DelayedValidationFailed is examined. A handler counts as live when it is static
            // and has a method, or when its target is non-null. A WeakReference target counts only
            // while it is alive and still yields an object. With no handlers attached the result
            // is false.
            get
            {
                if (DelayedValidationFailed == null)
                    return false;

                Delegate[] delegates = DelayedValidationFailed.GetInvocationList();
                for (int i = 0; i < delegates.Length; i++)
                {
                    Delegate d = delegates[i];
                    if (d.Target == null) // A static target
                    {
                        if (d.Method != null) // It must be non-null (this is nearly impossible). 
                            return true;
                    }
                    else
                    {
                        object o = d.Target;
                        WeakReference wr = o as WeakReference;
                        if (wr != null)
                        {
                            // Skip weak listeners that have been collected
                            if (!wr.IsAlive)
                                continue;

                            // The referent can be collected between the IsAlive test and this
                            // read, so the null check below also covers that window.
                            o = wr.Target;
                        }

                        if (o != null)
                            return true;
                    }
                }

                return false;

            }
        }

        private SecureLicenseManager()
        { }

        /// <summary>
        /// Process exit, domain unload and WinForms application exit all route to the same handler,
        /// so the cache is reset by whichever happens first. The handler may therefore run more
        /// than once.
        /// </summary>
        static SecureLicenseManager()
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_ProcessExit);
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(CurrentDomain_ProcessExit);
        }

        /// <summary>
        /// The flag is set before the cache is reset, so code running during that disposal can see
        /// through ShouldPerformFinalCleanup that shutdown is under way.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            _shouldPerformFinalCleanup = true;
            ResetCache();
        }

        /// <summary>
        /// Set by ValidateInternal and DeactivateInternal for the length of a call. Each saves the
        /// previous value and restores it in its finally block, so a nested validation leaves the
        /// outer one's context in place when it returns.
        /// </summary>
        private static SecureLicenseContext _currentContext;

        /// <summary>
        /// Gets the current license validation context
        /// </summary>
        /// <remarks>The <see cref="SecureLicenseContext"/> is available when Validate() has been called
        /// or when the components are being initialized. If the context isn't available (or is null if outside
        /// of Validate/initialization), then calling ShowXXX() methods will fail.</remarks>
        public static SecureLicenseContext CurrentContext
        {
            // Null outside a validation or deactivation in progress.
            get { return _currentContext; }
        }

        /// <summary>
        /// Gets whether the process or application domain is shutting down
        /// </summary>
        public static bool ShouldPerformFinalCleanup
        {
            get { return _shouldPerformFinalCleanup; }
        }

        /// <summary>
        /// allowExceptions is not consulted. A failed validation surfaces as the NoLicenseException
        /// thrown at the end of ValidateInternal. StackTrace(1) leaves out this frame, so the
        /// context sees the caller.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return ValidateInternal(instance, type, null, context, new StackTrace(1, false));
        }

        /// <summary>
        /// Public entry point. The stack trace is captured here, one frame up, so the recorded
        /// caller is the code that called Validate.
        /// </summary>
        [DebuggerStepThrough()]
        public static SecureLicense Validate(object instance, Type type, LicenseValidationRequestInfo requestInfo)
        {
            return ValidateInternal(instance, type, requestInfo, null, new StackTrace(1, false));
        }

        [DebuggerStepThrough()]
        private static SecureLicense ValidateInternal(object instance, Type type, LicenseValidationRequestInfo requestInfo, LicenseContext licenseContext, StackTrace stackTrace)
        {
            // At least one of instance or type is required. When only the instance is given, its
            // runtime type is used.
            if (instance == null && type == null)
                throw new ArgumentNullException("instance");
            if (type == null)
            {
                type = instance.GetType();
                // For a web Page whose assembly carries GeneratedCodeAttribute, the runtime type
                // is the generated class. The license is therefore sought for the base class it
                // derives from.
                if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly,
                    typeof(System.CodeDom.Compiler.GeneratedCodeAttribute)) != null)
                {
                    type = type.BaseType;
                }
            }

            // WinForm validation must run in an STA thread
            if (!(Thread.CurrentThread.ApartmentState == ApartmentState.STA) &&
                !Toolbox.IsServiceRequest && !Toolbox.IsWebRequest)
            {
                // When not on an STA thread, and not in a service or web request, the whole call
                // is run again on an STA thread through ValidateStaHelper and this thread waits.
                // Any exception captured there is rethrown here, and otherwise the helper's
                // license is returned.
                ValidateStaHelper h = new ValidateStaHelper(instance, type, requestInfo, licenseContext, stackTrace);
                h.GoAndWait();
                if (h.Exception != null)
                    throw h.Exception;
                return h.License;
            }

            // Everything from here on, including the cleanup in the finally blocks, runs while
            // SyncRoot is held.
            lock (SyncRoot)
            {
                SecureLicense license = null;
                ArrayList delayLicenses = new ArrayList();
                SecureLicenseContext oldContext = null;
                SecureLicenseContext newContext = null;
                System.Globalization.CultureInfo currentCulture = null;
                // Stays IntPtr.Zero unless redirection was actually disabled. The outer finally
                // reverts redirection only when the value is non-zero.
                IntPtr oldWow64ValueFsRedir = IntPtr.Zero;
                try
                {
                    try
                    {

                        // Disable the 64-bit file-system redirector
                        if (SafeNativeMethods.IsWin64 && (int)OSRecord.ThisMachine.Product > (int)OSEdition.Web)
                        {
                            // Only attempted on 64-bit Windows when the product value is above
                            // OSEdition.Web. If disabling fails, the error is swallowed and
                            // validation continues with redirection in effect.
                            try
                            {
                                SafeNativeMethods.Wow64DisableWow64FsRedirection(ref oldWow64ValueFsRedir);
                            }
                            catch { }
                        }

                        if (requestInfo != null)
                            requestInfo.MakeReadOnly();

                        // The returned culture is kept so the finally block can hand it back to
                        // Toolbox.SelectCulture. If this stays null, no culture is restored.
                        currentCulture = Toolbox.SelectWebCulture();

                        // Init the context
                        newContext = new SecureLicenseContext(licenseContext ??
                            System.ComponentModel.LicenseManager.CurrentContext, type, instance,
                            requestInfo, stackTrace);
                        // The previous context is saved before the new one is published, so the
                        // finally block can put it back.
                        oldContext = _currentContext;
                        _currentContext = newContext;
                        SecureLicenseContext.ResolveContext = newContext;
                        newContext.ShowHelpButton = (HelpRequested != null);
                        // Updated on every validation, so message boxes use the support address of
                        // the product currently being validated.
                        MessageBoxEx.DefaultSupportEmailAddress = newContext.SupportInfo.Email;

                        // Check for a cached license
                        if ((requestInfo == null || !requestInfo.DisableCache))
                            license = GetCachedLicense(newContext);
                        // A return inside the try still runs the finally below. A null license
                        // returned here is reported there and turned into NoLicenseException.
                        if (license != null || newContext.StopLooking)
                            return license;

                        // Check for the manual license
                        if (newContext.RequestInfo.LicenseFile != null)
                        {
                            // The manual file gets two passes. The first grants any license that
                            // needs no deferral and collects deferred candidates into
                            // delayLicenses. The second tries only those deferred candidates, with
                            // deferral allowed.
                            license = GrantLicense(newContext, TryLicenseFile(newContext,
                                newContext.RequestInfo.LicenseFile.Licenses, false, delayLicenses));
                            if (license == null && delayLicenses.Count > 0)
                                license = GrantLicense(newContext, TryLicenseFile(newContext,
                                    delayLicenses, true, null));
                        }
                        if (license != null || newContext.StopLooking)
                            return license;

                        // When the caller asked for only the manual file, the remaining sources
                        // are skipped. The null returned still ends in NoLicenseException through
                        // the finally.
                        if (newContext.RequestInfo.OnlyCheckManualLicenseFile)
                        {
                            newContext.ReportError("E_NoLicensesFound", null, null,
                                ErrorSeverity.Medium, SR.GetString("M_CurrentAssembly"));
                            return null;
                        }

                        // Check the suggestion cache
                        if (license == null)
                            license = GrantLicense(newContext, GetSuggestedLicense(newContext, delayLicenses));

                        // Check the savedLicense cache
                        if (license == null)
                            license = GrantLicense(newContext, FindSavedLicense(newContext, delayLicenses));

                        // Find the stand-alone licenses
                        if (license == null)
                        {
                            // Folders are searched in the order FindPossibleLicenseFolders
                            // produced them. A folder that cannot be listed, or has no license
                            // files, is reported at Low severity and skipped. The first granted
                            // license breaks out of both loops.
                            StringCollection searchPaths = FindPossibleLicenseFolders(instance, type, newContext);
                            foreach (string folder in searchPaths)
                            {
                                StringCollection files = null;
                                try
                                {
                                    files = FindLicenseFiles(folder);
                                }
                                catch (Exception ex)
                                {
                                    newContext.ReportError("E_InvalidSearchPath", folder, ex,
                                        ErrorSeverity.Low, folder);
                                    continue;
                                }
                                if (files.Count == 0)
                                {
                                    newContext.ReportError("E_NoLicensesFound", folder, null,
                                        ErrorSeverity.Low, folder);
                                    continue;
                                }

                                foreach (string file in files)
                                {
                                    LicenseFile lic = null;
                                    try
                                    {
                                        // Each file is loaded and tried on its own. Licenses that
                                        // need deferral are added to the shared delayLicenses
                                        // list, which the final step below tries again.
                                        lic = new LicenseFile(file);
                                        license = GrantLicense(newContext, TryLicenseFile(newContext, lic.Licenses,
                                            false, delayLicenses));
                                        if (license != null)
                                            break;
                                    }
                                    catch (Exception ex)
                                    {
                                        // See if it's an invalid version
                                        bool invalidFile = false;
                                        bool invalidVer = false;
                                        // The walk starts at the inner exception, so the outer
                                        // exception's own ErrorId is not examined. If both IDs
                                        // appear in the chain, the version error decides the
                                        // report.
                                        for (Exception cur = ex.InnerException; cur != null; cur = cur.InnerException)
                                        {
                                            SecureLicenseException sle = cur as SecureLicenseException;
                                            if (sle != null)
                                            {
                                                if (sle.ErrorId == "E_InvalidLicenseFile")
                                                    invalidFile = true;
                                                else if (sle.ErrorId == "E_InvalidVersion")
                                                    invalidVer = true;
                                            }
                                        }

                                        // An older-format file is reported without the exception.
                                        // A file the chain marks as invalid is reported with
                                        // Medium severity, and any other load error with Low
                                        // severity.
                                        if (invalidVer)
                                            newContext.ReportError("E_OldVersion", file, null,
                                                ErrorSeverity.Medium, file);
                                        else if (invalidFile)
                                            newContext.ReportError("E_ErrorLoadingLicenseFile", file, ex,
                                                ErrorSeverity.Medium, file);
                                        else
                                            newContext.ReportError("E_ErrorLoadingLicenseFile", file, ex,
                                                ErrorSeverity.Low, file);
                                        // Only a file whose processing threw is disposed here.
                                        if (lic != null)
                                            lic.Dispose();
                                    }
                                }
                                if (license != null)
                                    break;
                            }
                        }

                        // Check the embedded lic file resource
                        if (license == null)
                        {
                            try
                            {
                                // Missing embedded data is reported at Medium severity, while an
                                // exception while reading it is reported at High severity. In both
                                // cases the search moves on to the deferred candidates.
                                LicenseFile embedded = GetEmbeddedLicense(type);
                                if (embedded != null)
                                    license = GrantLicense(newContext, TryLicenseFile(newContext, embedded.Licenses,
                                        false, delayLicenses));
                                else
                                {
                                    newContext.ReportError("E_NoLicensesFound", null, null, 
                                        ErrorSeverity.Medium,
                                        SR.GetString("M_CurrentAssembly"));
                                }

                            }
                            catch (Exception err)
                            {
                                newContext.ReportError("E_NoLicensesFound", null, err, ErrorSeverity.High,
                                    SR.GetString("M_CurrentAssembly"));
                            }
                        }

                        // Try the delayed licenses
                        if (license == null)
                            license = GrantLicense(newContext, TryLicenseFile(newContext, delayLicenses,
                                true, null));
                        // Deferred candidates from every earlier source are tried last, with
                        // deferral allowed, so licenses needing UI or trials are considered only
                        // after every non-deferred candidate has failed.
                        if (license != null)
                            return license;
                    }
                    catch (Exception err)
                    {
                        // An unexpected error is reported on the context as E_UnexpectedValidate,
                        // and the finally then raises NoLicenseException. If the context was never
                        // built, the original exception is rethrown.
                        System.Diagnostics.Debug.WriteLine(err.ToString());
                        license = null;
                        if (newContext != null)
                        {
                            SupportInfo currentInfo = newContext.RequestInfo.SupportInfo;
                            newContext.ReportError("E_UnexpectedValidate", null, err, ErrorSeverity.High);
                        }
                        else
                            throw;
                    }
                    finally
                    {
                        // Failure handling comes first: note a stopped search, send failure
                        // reports (errors ignored), and show the final error form only when the
                        // request and context allow it. The developer-mode warning is shown on
                        // success and on failure alike, and the context is closed last.
                        if (newContext != null)
                        {
                            if (license == null)
                            {
                                if (newContext.StopLooking)
                                    newContext.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low);
                                try
                                {
                                    newContext.ReportFailuresToServer();
                                }
                                catch { }

                                // Only show an error report is we can (form may not be shown
                                // if there was a user silence)

                                if (!newContext.CanSkipFailureReport && newContext.RequestInfo.ShowFinalErrorReport && newContext.CanShowWindowsForm)
                                {
                                    try
                                    {
                                        newContext.ShowErrors("#UI_LicenseNotFoundTitle", 
                                            "#UI_LicenseNotFoundSubTitle", 
                                            SR.GetString("E_NoLicense", newContext.SupportInfo.Product,
                                            newContext.SupportInfo.Company), newContext.ValidationRecords);
                                    }
                                    catch { }
                                }
                            }

                            // In a web request the warning is rendered as an HTML banner at the
                            // top of the page. Elsewhere it appears as a message box, except in
                            // services or while a debugger is attached.
                            if (newContext.RequestInfo.DeveloperMode && !newContext.RequestInfo.DontShowDeveloperModeWarning)
                            {
                                if (Toolbox.IsWebRequest)
                                    newContext.RenderHtml("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" +
                                        SR.GetString("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, HtmlLocation.Top, false);
                                else if (!Toolbox.IsServiceRequest && !System.Diagnostics.Debugger.IsAttached)
                                    MessageBoxEx.Show(SR.GetString("M_UsingDeveloperMode"));
                            }

                            try
                            {
                                newContext.Close();
                            }
                            catch { }
                        }

                        // Put everything back the way it was

                        _currentContext = oldContext;
                        // The culture is restored only if one was selected, and any error while
                        // restoring it is ignored.
                        if (currentCulture != null)
                        {
                            try
                            {
                                Toolbox.SelectCulture(currentCulture);
                            }
                            catch { }
                        }
                        // ResolveContext is cleared, not restored to the outer value. Once state
                        // is put back, any null license with a built context becomes
                        // NoLicenseException, which is how every failed path above ends for the
                        // caller, early returns of null included.
                        SecureLicenseContext.ResolveContext = null;

                        // Before we leave, throw an exception if the user cannot continue
                        if (license == null && newContext != null)
                            throw new NoLicenseException(newContext);
                    }

                    return license;
                }
                finally
                {
                    // Runs after the inner finally and its possible exception, still inside the
                    // lock, so file-system redirection is reverted on every exit once it was
                    // disabled.
                    if (oldWow64ValueFsRedir != IntPtr.Zero)
                        SafeNativeMethods.Wow64RevertWow64FsRedirection(oldWow64ValueFsRedir);
                }
            }
        }

        /// <summary>
        /// Public overload that passes the deactivation codes out to the caller. The stack trace
        /// skips this frame so the context records the caller.
        /// </summary>
        public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo,
            out string[] deactivationCodes)
        {
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out deactivationCodes);
        }

        /// <summary>
        /// Same as the other overload, but the deactivation codes are thrown away.
        /// </summary>
        public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo)
        {
            string[] deactivationCodes;
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out deactivationCodes);
        }

        /// <summary>
        /// Returns false when the license has no ActivationLimit that has activated and can
        /// deactivate, or when the panel or any limit refuses. On success it clears serial and
        /// activation data, deletes the license file and returns true. On every exit the cached
        /// copies of this license are reset.
        /// </summary>
        internal static bool DeactivateInternal(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo,
            StackTrace stackTrace, out string[] deactivationCode)
        {
            Check.NotNull(license, "license");
            if (instance == null && type == null)
                throw new ArgumentNullException("instance");
            if (type == null)
                type = instance.GetType();
            deactivationCode = null;

            // WinForm validation must run in an STA thread
            if (!(Thread.CurrentThread.ApartmentState == ApartmentState.STA) &&
                !Toolbox.IsServiceRequest && !Toolbox.IsWebRequest)
            {
                DeactivateStaHelper h = new DeactivateStaHelper(license, instance, type, requestInfo, stackTrace);
                h.GoAndWait();
                if (h.Exception != null)
                    throw h.Exception;
                // The helper's Work stored its out value in the static field. It is copied here
                // after GoAndWait has returned.
                deactivationCode = _deactivationCode;
                return h.Result;
            }

            lock (SyncRoot)
            {
                SecureLicenseContext oldContext = null;
                SecureLicenseContext newContext = null;
                System.Globalization.CultureInfo currentCulture = null;
                try
                {
                    currentCulture = Toolbox.SelectWebCulture();

                    // Init the context
                    newContext = new SecureLicenseContext(System.ComponentModel.LicenseManager.CurrentContext, type, instance,
                        requestInfo, stackTrace);
                    oldContext = _currentContext;
                    _currentContext = newContext;
                    SecureLicenseContext.ResolveContext = newContext;
                    newContext.ShowHelpButton = (HelpRequested != null);
                    MessageBoxEx.DefaultSupportEmailAddress = newContext.SupportInfo.Email;

                    // No activation limits at all means there is nothing to deactivate, so the
                    // call returns false without showing any UI.
                    Limit[] limits = license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
                    if (limits == null || limits.Length == 0)
                        return false;

                    bool hasActivations = false;
                    // One limit that has activated and can deactivate is enough to go on. For
                    // example, limits with (activated, can) of (true, false) and (true, true) give
                    // true.
                    foreach (ActivationLimit al in limits)
                        hasActivations |= (al.HasActivated && al.CanDeactivate);
                    if (!hasActivations)
                        return false;
                    newContext.SetValidatingLicense(license);

                    // With UI available the DeactivationPanel handles the process, and any result
                    // other than Success returns false.
                    if (newContext.CanShowWindowsForm)
                    {
                        if (newContext.ShowPanel(new DeactivationPanel(license)) != FormResult.Success)
                            return false;
                    }
                    else
                    {
                        // Do it automatically
                        DeactivationPhase phase = DeactivationPhase.CheckPermission;
                        // Two passes over the same limits. The first checks permission on every
                        // eligible limit, and only then does the second commit. With limits A and
                        // B the order is check A, check B, commit A, commit B. Any result other
                        // than Valid returns false at once.
                        for (int i = 0; i < 2; i++)
                        {
                            foreach (ActivationLimit al in limits)
                            {
                                if (al.HasActivated && al.CanDeactivate)
                                {
                                    if (al.Deactivate(newContext, true, phase) != ValidationResult.Valid)
                                        return false;
                                }
                            }
                            phase = DeactivationPhase.Commit;
                        }
                    }

                    // Success, remove the license file
                    license.ClearSerialNumbersAndActivationData(false);
                    // Serial numbers and activation data are cleared before the file is deleted.
                    license.LicenseFile.Delete(true, true);
                    // The in-thread path also returns whatever value the static field currently
                    // holds.
                    deactivationCode = _deactivationCode;
                    return true;
                }
                catch (Exception err)
                {
                    // Unexpected errors are reported as E_UnexpectedValidate and turned into
                    // false. They are rethrown only when the context could not be built.
                    System.Diagnostics.Debug.WriteLine(err.ToString());
                    if (newContext != null)
                    {
                        SupportInfo currentInfo = newContext.RequestInfo.SupportInfo;
                        newContext.ReportError("E_UnexpectedValidate", null, err, ErrorSeverity.High);
                        return false;
                    }
                    else
                        throw;
                }
                finally
                {
                    // The context is disposed only when no delayed validation, failure report or
                    // async request still needs it; otherwise it is left for those to finish.
                    // SyncRoot is already held by this thread, so the TryEnter inside
                    // ResetCacheForLicense succeeds and the reset runs synchronously here.
                    if (newContext != null)
                    {
                        if (!newContext.IsDelayValidating && !newContext.IsReportingFailure && !newContext.HasOutstandingAsyncRequests)
                            newContext.Dispose();
                    }
                    _currentContext = oldContext;
                    if (currentCulture != null)
                        Toolbox.SelectCulture(currentCulture);
                    ResetCacheForLicense(license);
                    SecureLicenseContext.ResolveContext = null;
                }
            }

        }

        /// <summary>
        /// Returns null for a null candidate or when PrepareValidLicense is not Valid. Otherwise it
        /// caches the license unless caching is disabled, records the license as a saved key at
        /// design time, and adds a reference to its limits. ValidateInternal reaches this method
        /// while holding SyncRoot.
        /// </summary>
        private static SecureLicense GrantLicense(SecureLicenseContext context, SecureLicense license)
        {
            string targetKey = null;
            string newKey = null;
            if (license == null)
                return null;
            if (PrepareValidLicense(context, license) != ValidationResult.Valid)
                return null;

            // First, cache the license
            targetKey = context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null;
            // A class list that is empty or contains "*" covers the whole licensed assembly, so a
            // wildcard key is used. Any other list ties the entry to this exact type.
            if (license.Classes.Contains("*") || license.Classes.Count == 0)
                newKey = targetKey + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
            else
                newKey = targetKey + context.LicensedType.FullName;

            // Don't worry about duplicates since the cache doesn't change in-context    
            if (!context.RequestInfo.DisableCache)
            {
                license._isCached = true;
                // A different license already stored under the same key is disposed and replaced.
                // The same instance found again, as when GetCachedLicense grants it anew, is left
                // in place untouched.
                SecureLicense old = _cachedLicenses[newKey] as SecureLicense;
                if (old != null && !ReferenceEquals(old, license))
                    old.Dispose();
                if (!ReferenceEquals(old, license))
                    _cachedLicenses[newKey] = license;
            }

            // Save the license
            if (context.UsageMode == LicenseUsageMode.Designtime)
                context.SetSavedLicenseKey(context.LicensedType, license.ToXmlString());

            // Runs on every grant, including grants again from the cache.
            license.Limits.AddRef(); // Map back to the limits that were added to the license
            return license;
        }

        /// <summary>
        /// Marks the license as the one being validated and freezes it. The limits must then agree
        /// it can be granted, because remote licenses may change what the primary license allows.
        /// Only after that are changes flushed, saved and delayed validation started. A refusal is
        /// reported as E_CouldNotGrant, and the validating license is cleared on every exit.
        /// </summary>
        private static ValidationResult PrepareValidLicense(SecureLicenseContext context, SecureLicense license)
        {
            context.SetValidatingLicense(license);
            try
            {
                ValidationRecord failure = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);

                // When we get a valid license, freeze remote licenses
                if (!license.IsReadOnly)
                {
                    ((IChange)license).MakeReadOnly();
                }

                context.SetValidLicense(license);

                // Validate in case the remote licenses failed to allow/disallow something the
                // primary license has set (for instance, the license could specify
                // SupportInfo remotely which doesn't exist so it would display a message
                // but should allow local)
                ValidationResult result = license.Limits.Granted(context);
                if (result != ValidationResult.Valid)
                {
                    context.ReportError(failure);
                    return result;
                }

                // Flush comes before SaveOnValid, and delayed validation starts only after both
                // have succeeded, so a refused grant starts no background validation.
                license.Flush();

                // Do any extra work after the transaction committed
                license.SaveOnValid(context, false);

                context.StartDelayedValidation();
                return ValidationResult.Valid;
            }
            finally
            {
                context.SetValidatingLicense(null);
            }
        }

        /// <summary>
        /// Builds the folder list in probe order: requested search paths, the AppDomain license
        /// file's folder, web and design-time project folders, design-time assembly locations, the
        /// licensed and entry assemblies' folders, AppDomain base, relative and private bin paths,
        /// and the shared folder. AddFolder drops duplicates, so the first occurrence sets a
        /// folder's place in the search.
        /// </summary>
        private static StringCollection FindPossibleLicenseFolders(object instance, Type type, SecureLicenseContext context)
        {
            StringCollection searchPaths = new StringCollection();
            if (context == null)
                context = CurrentContext;

            // From search paths
            if (context.RequestInfo.SearchPaths != null && context.RequestInfo.SearchPaths.Length > 0)
            {
                foreach (string path in context.RequestInfo.SearchPaths)
                    AddFolder(searchPaths, path);
            }

            // From setup info
            if (AppDomain.CurrentDomain.SetupInformation.LicenseFile != null)
                AddFolder(searchPaths, Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.LicenseFile));

            // From the current project
            object projectRes = null;
            string projectName = null;
            string outputPath = null;
            string startExe = null;
            try
            {
                // (assumes VS.NET 2002, 2003, 2005). Use late-bound accces to the services rather than
                // references
                object projItem = context.GetService(Type.GetType("System.Web.UI.Design.IWebApplication,System.Design"));
                if (projItem != null)
                {
                    object rootProject = projItem.GetType().InvokeMember("System.Web.UI.Design.IWebApplication.RootProjectItem",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, projItem, null);
                    if (rootProject != null)
                    {
                        string projPath = rootProject.GetType().InvokeMember("System.Web.UI.Design.IProjectItem.get_PhysicalPath",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, rootProject, null) as string;
                        AddFolder(searchPaths, projPath);
                        AddFolder(searchPaths, Path.Combine(projPath, "Bin"));
                    }
                }

                object res = context.GetService(typeof(ITypeResolutionService));
                if (res != null)
                {
                    // The aggregate type resolution service pulls a T/R from the service provider,
                    // which is always set to the App Project T/R. This doesn't always work when someone
                    // has multiple projects and T/Rs loaded!
                    if (res.GetType().Name.EndsWith("AggregateTypeResolutionService"))
                        res = res.GetType().InvokeMember("_baseResolver", BindingFlags.Instance | BindingFlags.NonPublic |
                            BindingFlags.GetField, null, res, new object[] { });

                    // A resolver without a readable Project property simply leaves projectRes
                    // null, and the project folders are skipped.
                    try
                    {
                        projectRes = res.GetType().InvokeMember("Project", BindingFlags.Instance | BindingFlags.NonPublic |
                            BindingFlags.GetProperty, null, res, new object[] { });
                    }
                    catch { }
                    if (projectRes != null)
                    {
                        projectName = projectRes.GetType().InvokeMember("FullName", BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.GetProperty, null, projectRes, new object[] { }) as string;
                        // project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value
                        object configMgr = projectRes.GetType().InvokeMember("ConfigurationManager",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, projectRes, new object[] { });
                        if (configMgr != null)
                        {
                            object activeConfig = configMgr.GetType().InvokeMember("ActiveConfiguration",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, configMgr, new object[] { });
                            if (activeConfig != null)
                            {
                                object properties = activeConfig.GetType().InvokeMember("Properties", 
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, 
                                    activeConfig, new object[] { });
                                if (properties != null)
                                {
                                    // Reads Properties.Item("OutputPath").Value and, below,
                                    // StartWorkingDirectory the same way. Either stays null when
                                    // the item is missing.
                                    object opp = properties.GetType().InvokeMember("Item", BindingFlags.Instance |
                                        BindingFlags.Public | BindingFlags.InvokeMethod,
                                        null, properties, new object[] { "OutputPath" });
                                    if (opp != null)
                                        outputPath = opp.GetType().InvokeMember("Value",
                                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                                            null, opp, new object[] { }) as string;
                                    object swd = properties.GetType().InvokeMember("Item", BindingFlags.Instance |
                                        BindingFlags.Public | BindingFlags.InvokeMethod,
                                        null, properties, new object[] { "StartWorkingDirectory" });
                                    if (swd != null)
                                        startExe = swd.GetType().InvokeMember("Value",
                                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                                            null, swd, new object[] { }) as string; ;
                                }
                            }
                        }
                    }
                }

                // The project file's folder, its bin subfolder, and the output path and start
                // working directory (both relative to that folder) are added in that order.
                if (projectName != null)
                {
                    AddFolder(searchPaths, Path.GetDirectoryName(projectName));

                    AddFolder(searchPaths, Path.Combine(Path.GetDirectoryName(projectName),
                        "bin\\"));
                    if (outputPath != null && outputPath.Length > 0)
                        AddFolder(searchPaths, Path.Combine(Path.GetDirectoryName(projectName), outputPath));
                    if (startExe != null && startExe.Length > 0)
                        AddFolder(searchPaths, Path.Combine(Path.GetDirectoryName(projectName), startExe));
                }
            }
            catch (Exception err)
            {
                System.Diagnostics.Debug.WriteLine(err.ToString());
            }

            // At design time, the resolution service's locations for the licensed, entry and
            // calling assemblies are also added.
            if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
            {
                ITypeResolutionService resSvc = context.GetService(typeof(ITypeResolutionService))
                    as ITypeResolutionService;
                if (resSvc != null)
                {
                    AddFolder(searchPaths, Path.GetDirectoryName(resSvc.GetPathOfAssembly(type.Assembly.GetName())));
                    if (Assembly.GetEntryAssembly() != null)
                        AddFolder(searchPaths, Path.GetDirectoryName(resSvc.GetPathOfAssembly(Assembly.GetEntryAssembly().GetName())));
                    if (Assembly.GetCallingAssembly() != null)
                        AddFolder(searchPaths, Path.GetDirectoryName(resSvc.GetPathOfAssembly(Assembly.GetCallingAssembly().GetName())));
                }
            }

            // A dynamic AssemblyBuilder has no file location, so it is skipped. Otherwise the
            // CodeBase URI is turned into a local directory path.
            if (type != null && !(type.Assembly is AssemblyBuilder))
                AddFolder(searchPaths, Path.GetDirectoryName(new Uri(type.Assembly.CodeBase).LocalPath));

            // From the entry assembly
            if (Assembly.GetEntryAssembly() != null)
                AddFolder(searchPaths, Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath));
            
            // From appdomain info
            AppDomain domain = AppDomain.CurrentDomain;
            AddFolder(searchPaths, domain.BaseDirectory);
            AddFolder(searchPaths, domain.RelativeSearchPath);
            AddFolder(searchPaths, domain.SetupInformation.ApplicationBase);
            if (domain.SetupInformation.PrivateBinPath != null)
            {
                // Private bin paths are semicolon-separated lists, and each entry is trimmed
                // before it is added.
                foreach (string path in domain.SetupInformation.PrivateBinPath.Split(new char[] { ';' }))
                    AddFolder(searchPaths, path.Trim());
            }
            if (domain.SetupInformation.PrivateBinPathProbe != null)
            {
                foreach (string path in domain.SetupInformation.PrivateBinPathProbe.Split(new char[] { ';' }))
                    AddFolder(searchPaths, path.Trim());
            }

            AddFolder(searchPaths, Config.SharedFolder);

            return searchPaths;
        }

        /// <summary>
        /// Silently ignores null, blank or wildcard entries, folders under the temp path, folders
        /// that do not exist, and any exception. Accepted folders are stored as full paths without
        /// a trailing separator. A folder that differs from an existing entry only in case is not
        /// added twice.
        /// </summary>
        private static void AddFolder(StringCollection folders, string folder)
        {
            if (folder == null || folder.Trim().Length == 0 || folder.IndexOf('*') != -1)
                return;

            try
            {
                // never search the temp folder
                string temp = Path.GetTempPath();
                // Prefix comparison over the temp path's length, ignoring case. For example, with
                // temp "C:\Temp\", the folder "C:\Temp\Lic" matches and is skipped, and so is any
                // folder below it.
                if (String.Compare(folder, 0, temp, 0, temp.Length, true) == 0)
                    return;

                #region Get full path

                // Make the path full
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                if (folder.StartsWith("file:"))
                {
                    int firstSlash = folder.IndexOf("/");
                    if (firstSlash == -1)
                        firstSlash = folder.IndexOf("\\");
                    if (folder.Length > 1 && (folder[firstSlash + 1]
                        == '/' || folder[firstSlash + 1] == '\\'))
                        firstSlash++;
                    p = folder.Substring(firstSlash + 1);
                }

                if (p.IndexOf(Path.AltDirectorySeparatorChar) > -1)
                    p = p.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // One trailing separator is removed, so "C:\x\" and "C:\x" are treated as the same
                // folder.
                if (p.EndsWith(new String(Path.DirectorySeparatorChar, 1)))
                    p = p.Substring(0, p.Length - 1);

                if (!Directory.Exists(p))
                    return;

                // chop off any relative prefixes
                p = Path.GetFullPath(p);
                #endregion

                // Add it if no dups
                foreach (string existing in folders)
                {
                    // Duplicates are found by an invariant, case-insensitive comparison of full
                    // paths.
                    if (String.Compare(existing, p, true, CultureInfo.InvariantCulture) == 0)
                        return;
                }
                folders.Add(p);
            }
            catch // validate folder
            {
            }
        }

        /// <summary>
        /// Gathers candidate files for one folder. A path whose shared name exists on disk is
        /// swapped for that shared path. Entries from isolated storage go to the front, marked
        /// "isolated:", and replace any plain path with the same name. Only names ending in .lic or
        /// .lic.xml survive. An unreadable folder throws to the caller; isolated-storage errors are
        /// ignored.
        /// </summary>
        private static StringCollection FindLicenseFiles(string folder)
        {
            StringCollection licenses = new StringCollection();

            // look for LIC files
            licenses.AddRange(Directory.GetFiles(folder, "*.LIC"));

            // Look for name.lic.shared instead
            for (int i = 0; i < licenses.Count; i++)
            {
                string orig = (string)licenses[i];
                string shared = LicenseFile.MakeSharedName(orig);
                if (File.Exists(shared))
                    licenses[i] = shared;
            }

            // Look in isolated storage
            try
            {
                using (IsolatedStorageFile store = LicenseFile.GetIsfStore())
                {
                    string ufolder = Path.Combine(LicenseFile.IsfGetDirectoryName(Path.GetDirectoryName(folder)), "*.LIC");
                    if (LicenseFile.IsfDirectoryExists(Path.GetDirectoryName(folder)))
                    {
                        foreach (string lic in store.GetFileNames(ufolder))
                        {
                            string p = Path.Combine(folder, lic);
                            if (licenses.Contains(p))
                                licenses.Remove(p);
                            // Inserting at index 0 makes isolated-storage copies the first files
                            // tried for this folder.
                            licenses.Insert(0, "isolated:" + p);
                        }
                    }
                }
            }
            catch { }

            // Make sure they're .lic files
            for (int i = 0; i < licenses.Count; i++)
            {
                // A three-letter extension pattern such as *.LIC can also match longer extensions,
                // so this pass keeps only names that really end in .lic or .lic.xml, ignoring
                // case.
                string lic = licenses[i].ToLower(CultureInfo.InvariantCulture);
                if (!lic.EndsWith(".lic") && !lic.EndsWith(".lic.xml"))
                {
                    licenses.RemoveAt(i);
                    // Stepping back after RemoveAt keeps the element that shifted into slot i from
                    // being skipped. Removing "a.licx" at index 1 moves the next name to index 1,
                    // and that is checked next.
                    i--;
                }
            }

            return licenses;
        }

        // Parses the file and passes it off to the license evaluator. The first license
        // in the file to be signed correctly is the license returned (i.e. other licenses
        // with invalid signatures are skipped
        private static SecureLicense TryLicenseFile(SecureLicenseContext context, ICollection licenses,
            bool allowDelayed, ArrayList delayLicenses)
        {
            // A search already stopped yields nothing. The first signed, usable candidate that
            // TryLicense accepts is returned. Candidates needing deferral are either added to
            // delayLicenses or tried at the end of this call when allowDelayed is set. The
            // validating license is cleared before and after.
            if (context.StopLooking)
                return null;

            SecureLicenseCollection file = licenses as SecureLicenseCollection;
            ArrayList delayThem = new ArrayList();
            context.SetValidatingLicense(null);

            // This will ensure we don't try to load the same file twice
            StringCollection tried = context.Items["TriedLicenseFiles"] as StringCollection;
            // The list in context.Items remembers file locations already tried during this
            // context, so the same file is never processed twice. DoRetry clears it so a retry can
            // read files again.
            if (tried == null)
            {
                tried = new StringCollection();
                context.Items["TriedLicenseFiles"] = tried;
            }

            if (file != null)
            {
                // Don't reload ourselves
                if (tried.Contains(file._licenseFile._location))
                    return null;
                tried.Add(file._licenseFile._location);

                // See if we need to reload the file due to a change
                context.DisposeIfNotUsed(file.LicenseFile);
                // When the file came from an original location, that original is reloaded. A
                // missing original is accepted only as an embedded .ldat whose resource location
                // matches, and any other case drops this file. A different Id or a higher
                // ReleaseVersion switches to the reloaded copy, reported as E_OriginalUpdated, and
                // that copy is also recorded as tried.
                string orig = file.LicenseFile.OriginalLocation;
                if (orig != null)
                {
                    try
                    {
                        LicenseFile reload = null;
                        if (!File.Exists(orig))
                        {
                            // Check the embedded lic file resource
                            if (!orig.EndsWith(".ldat"))
                                return null;
                            reload = GetEmbeddedLicense(context.LicensedType);
                            if (reload == null || String.Compare(reload.Location, orig, true) != 0)
                                return null;
                        }
                        else
                            reload = new LicenseFile(orig, false);
                        if (reload.Id != file.LicenseFile.Id || reload.ReleaseVersion > file.LicenseFile.ReleaseVersion)
                        {
                            context.ReportError("E_OriginalUpdated", reload, null, ErrorSeverity.Medium, orig);
                            file = reload.Licenses;
                            if (tried.Contains(file._licenseFile._location))
                                return null;
                            tried.Add(file._licenseFile._location);
                        }
                        else
                            reload.Dispose();
                    }
                    catch (Exception eu)
                    {
                        // Any error while reloading the original is reported at High severity and
                        // abandons this file. It does not abort the whole search.
                        context.ReportError(null, file, eu, ErrorSeverity.High);
                        return null;
                    }
                }
                // Only licenses the file lists for the licensed type's full name go on. A file
                // with none is reported as E_NoComponentInLicense.
                licenses = file.LicenseFile.GetLicensesForComponent(context.LicensedType.FullName);
                if (licenses.Count == 0)
                {
                    context.ReportError("E_NoComponentInLicense", file, null, ErrorSeverity.Medium,
                        context.LicensedType.FullName, file.LicenseFile.DisplayLocation);
                    return null;
                }
            }

            // See if they've installed this license
            try
            {
                foreach (SecureLicense license in licenses)
                {
                    if (context.StopLooking)
                        return null;

                    // Template licenses don't do anything
                    if (license.IsTemplate)
                        continue;

                    context.SetValidatingLicense(null);
                    VerifySignatureResult sig = context.VerifySignature(license);
                    // A bad signature is reported at High severity, and any other non-valid result
                    // as a license for a different product at Medium severity. Either way the next
                    // license is tried.
                    if (sig != VerifySignatureResult.Valid)
                    {
                        if (sig == VerifySignatureResult.Invalid)
                            context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High,
                            license.LicenseId, license.LicenseFile.DisplayLocation);
                        else
                            context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Medium,
                                context.LicensedType.FullName, license.LicenseFile.DisplayLocation);
                        continue;
                    }

                    if (!context.EnsureLicenseState(license))
                        continue;

                    // Trial app settings
                    if (license.IsTrial && (Config.DisableTrials ||
                        context.RequestInfo.DisableTrials))
                    {
                        // Trials are skipped when trials are disabled either by Config or by the
                        // request, and each skip is reported.
                        context.ReportError("E_SkipTrial", license, null, ErrorSeverity.Medium,
                            (object)license, license.LicenseFile.DisplayLocation);
                        continue;
                    }

                    // First pass (allowDelayed false, list given): licenses that need UI or are
                    // trials, and are not unlocked, go to delayLicenses. Deferred pass
                    // (allowDelayed true, list null): the condition fails, and locked trials are
                    // set aside below. Suggestion pass (both set): locked trials go to delayThem
                    // and UI is not a reason to defer. Everything else is tried at once.
                    if (((license.CheckNeedsGui(context) && !allowDelayed) || license.IsTrial) &&
                        delayLicenses != null && !license.IsUnlocked)
                    {
                        if (allowDelayed && license.IsTrial)
                            delayThem.Add(license);
                        else if (delayLicenses != null)
                            delayLicenses.Add(license);
                    }
                    else
                    {
                        // If we've seen this license, move on
                        if (license.IsTrial && allowDelayed != false && !license.IsUnlocked)
                        {
                            delayThem.Add(license);
                            continue;
                        }

                        SecureLicense targetLicense = TryLicense(license, context, true);
                        if (targetLicense != null)
                            return targetLicense;
                    }
                }

                // Trials set aside in this call are tried only after every other license in the
                // collection, still honoring StopLooking.
                if (allowDelayed && delayThem.Count > 0)
                {
                    foreach (SecureLicense l in delayThem)
                    {
                        if (context.StopLooking)
                            break;
                        SecureLicense targetLicense = TryLicense(l, context, true);
                        if (targetLicense != null)
                            return targetLicense;
                    }
                }
            }
            finally
            {
                context.SetValidatingLicense(null);
            }
            return null;
        }

        // Attempts to validate the given license context. Returns true if the license
        // can be bound, false if not (but not necessarily an error).
        private static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context,
            bool canSkipSigCheck)
        {
            // Returns the license when its Validate result is Valid and CheckAddresses allowed it.
            // A Retry result, or a retry file set on the context, hands over to DoRetry. Every
            // other outcome returns null, with exceptions reported as E_UnexpectedValidate.
            // Licenses already checked in this context and templates are skipped.
            bool needPop = false;
            SecureLicense newLicense = null;
            try
            {
                if (context.HaveCheckedLicense(license))
                    return null;

                // Template licenses don't do anything
                if (license.IsTemplate)
                    return null;

                context.SetValidatingLicense(license);
                bool shouldCheck = context.CheckAddresses();

                // Callers that have already verified the signature pass true. Retries pass false,
                // so a license reached by retry is verified here.
                if (!canSkipSigCheck)
                {
                    VerifySignatureResult sig = context.VerifySignature(license);
                    if (sig != VerifySignatureResult.Valid)
                    {
                        if (sig == VerifySignatureResult.Invalid)
                            context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High,
                                license.LicenseId, license.LicenseFile.DisplayLocation);
                        else
                            context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Medium,
                                context.LicensedType.FullName, license.LicenseFile.DisplayLocation);
                        return null;
                    }
                }

                needPop = true;
                // Registration info is pushed before validation and popped in finally only when
                // the push happened, so the pushes and pops stay paired.
                context.RequestInfo.RegistrationInfo.Push();
                ValidationResult result = license.Validate(context);
                if (result == ValidationResult.Valid && shouldCheck)
                {
                    newLicense = license;
                    return license;
                }

                // See if we're retrying
                if (context._retryFile != null || result == ValidationResult.Retry)
                    return DoRetry(context);
            }
            catch (Exception e)
            {
                context.ReportError("E_UnexpectedValidate", license, e, ErrorSeverity.High);
            }
            finally
            {
                context.SetValidatingLicense(null);
                if (needPop)
                    context.RequestInfo.RegistrationInfo.Pop();

                // Stop looking if we've shown the form
                if (!context.HasFormBeenShown || (license.HardFailureIfFormShown && newLicense == null))
                {
                    // Runs when no form has been recorded yet, or when a license that hard-fails
                    // once a form appears was not granted. The first ISuperFormLimit reporting
                    // FormShown marks the context. A hard-failing license also sets StopLooking,
                    // which every search loop here checks before trying anything more.
                    Limit[] limits = license.Limits.FindLimitsByType(typeof(ISuperFormLimit), true);
                    if (limits != null)
                    {
                        foreach (ISuperFormLimit limit in limits)
                        {
                            if (limit.FormShown)
                            {
                                context.HasFormBeenShown = true;
                                if (license.HardFailureIfFormShown)
                                    context.StopLooking = true;
                                break;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each call counts one retry. The sixth call throws E_RetriedTooManyTimes, so at most five
        /// retries are attempted. The tried-files record is cleared first so files can be read
        /// again.
        /// </summary>
        private static SecureLicense DoRetry(SecureLicenseContext context)
        {
            context.Retry++;
            if (context.Retry > 5)
                throw new SecureLicenseException("E_RetriedTooManyTimes");

            context.Items.Remove("TriedLicenseFiles");
            // With no retry target set, the license currently being validated is tried again with
            // its signature checked. A retry license is tried directly. A retry file gets the same
            // two passes as a manual file and is saved on success.
            if (context._retryLicense == null && context._retryFile == null)
                return TryLicense(context.ValidatingLicense, context, false);
            else if (context._retryLicense != null)
            {
                // Retrying the web-registration scenario - they haven't done it properly, ask again
                if (context._retryLicense.CanUnlockBySerial)
                {
                    bool saved = context.RequestInfo.ShouldGetNewSerialNumber;
                    try
                    {
                        // The flag is forced false only for this retry and restored in finally,
                        // even if TryLicense throws.
                        context.RequestInfo.ShouldGetNewSerialNumber = false;
                        return TryLicense(context._retryLicense, context, false);
                    }
                    finally
                    {
                        context.RequestInfo.ShouldGetNewSerialNumber = saved;
                    }
                }
                else
                    return TryLicense(context._retryLicense, context, false);
            }
            else
            {
                SecureLicense retry;
                ArrayList delayLicenses = new ArrayList();
                LicenseFile file = context._retryFile;
                retry = TryLicenseFile(context, file.Licenses, false, delayLicenses);
                if (retry == null)
                    retry = TryLicenseFile(context, delayLicenses, true, null);
                if (retry != null)
                    retry.LicenseFile.SaveOnValid(context, true);
                return retry;
            }
        }

        /// <summary>
        /// Combines DoRetry with GrantLicense, so a retried license is granted and cached like any
        /// other. A null result from the retry stays null.
        /// </summary>
        internal static SecureLicense DoRetryWithGrant(SecureLicenseContext context)
        {
            SecureLicense license = DoRetry(context);
            return GrantLicense(context, license); ;
        }

        // Retrieves the lic license embedded for the given type. Returns null if
        // it cannot be found (the resource name does not exist or is not in the
        // correct format).
        public static LicenseFile GetEmbeddedLicense(Type type)
        {
            // Loads the "runtime.lic" resource for the type and marks it embedded. It then looks
            // for a matching .ldat file next to the assembly, taken from the design-time
            // resolution service or the CodeBase path. That file, if present on disk, in isolated
            // storage or under its shared name, is preferred unless the resource has a newer
            // release version. Returns null when the resource is absent.
            string resName;
            using (Stream resStm = Toolbox.GetEmbeddedResource(type, "runtime.lic", out resName))
            {
                if (resStm != null)
                {
                    LicenseFile fromIde = new LicenseFile();
                    fromIde.Load(resStm);
                    fromIde.SetAsEmbedded();
                    string originalLocation = null;
                    if (LicenseManager.CurrentContext != null)
                    {
                        ITypeResolutionService resSvc = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService))
                            as ITypeResolutionService;
                        if (resSvc != null)
                        {
                            string path = resSvc.GetPathOfAssembly(type.Assembly.GetName());
                            if (path != null)
                                originalLocation = Path.Combine(path, type.Assembly.GetName().Name + ".ldat");
                        }
                    }
                    if (originalLocation == null)
                        originalLocation = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
                    fromIde._location = originalLocation;
                    string shared = LicenseFile.MakeSharedName(originalLocation);
                    if (File.Exists(originalLocation) || LicenseFile.IsfFileExists(originalLocation)
                        || File.Exists(shared))
                    {
                        LicenseFile fromFile = new LicenseFile(originalLocation, true);
                        fromFile.SetAsEmbedded();
                        // Equal versions favor the file. Resource version 3 against file version 3
                        // returns the file, while resource version 4 against file version 3
                        // returns the resource.
                        if (fromIde.ReleaseVersion <= fromFile.ReleaseVersion)
                            return fromFile;
                    }
                    return fromIde;
                }
            }
            return null;
        }

        /// <summary>
        /// Keyed by assembly CodeBase. A value is either the deserialized Hashtable or a plain
        /// object placeholder meaning the assembly has no usable saved licenses, so that lookup is
        /// not repeated.
        /// </summary>
        private static Hashtable _savedLicenses = new Hashtable();
        /// <summary>
        /// Looks through the stack for the calling application assembly and reads the licenses it
        /// has saved in the licensed type's assembly as a resource named after the caller's file.
        /// The entry for the licensed type is then tried like any other license file. Every path
        /// that ends without a license is reported as E_NoCompiledLicenses at Low severity.
        /// </summary>
        private static SecureLicense FindSavedLicense(SecureLicenseContext context, ArrayList delayLicenses)
        {
            if (context == null)
                return null;
            Check.NotNull(delayLicenses, "delayLicenses");

            // Find the calling assembly
            StackTrace trace = new StackTrace(3, false);
            Assembly targetAssembly = null;
            SecureLicense license = null;
            try
            {
                // Frames are walked from three levels up. A frame with no method or no declaring
                // type, or one from a dynamic assembly, ends the search with null. Frames from
                // this library, mscorlib, System assemblies or the licensed assembly are passed
                // over, and the loop stops at the first frame from any other assembly.
                for (int i = 0; i < trace.FrameCount; i++)
                {
                    StackFrame f = trace.GetFrame(i);
                    MethodBase mb = f.GetMethod();
                    if (mb == null)
                        return null;
                    Type t = mb.DeclaringType;
                    if (t == null || t.Assembly == null)
                        return null;
                    targetAssembly = mb.DeclaringType.Assembly;
                    if (targetAssembly == typeof(SecureLicense).Assembly ||
                        targetAssembly == typeof(Object).Assembly)
                        continue;
                    if (targetAssembly is AssemblyBuilder)
                        return null;
                    string asmsName = targetAssembly.FullName;
                    if (asmsName.StartsWith("System.") || asmsName.StartsWith("mscorlib") ||
                        asmsName.StartsWith("System,"))
                        continue;
                    if (targetAssembly == context.LicensedType.Assembly)
                        continue;

                    // targetAssembly will now be set to the assembly that contains the calling routine
                    break;
                }
                if (targetAssembly == null)
                    return null;

                Hashtable licenses = null;
                // The target is the URL-decoded file name from the CodeBase. For
                // ".../My%20App.exe" it is "My App.exe", so the resource sought is "My
                // App.exe.licenses" and the key required inside it is "MY APP.EXE".
                string target = System.Web.HttpUtility.UrlDecode(targetAssembly.CodeBase.Substring(targetAssembly.CodeBase.LastIndexOf('/') + 1));
                object o = _savedLicenses[targetAssembly.CodeBase];
                licenses = o as Hashtable;
                if (licenses == null)
                {
                    // First exam determines whether we absolutely had no luck previously in extracting
                    // a depkey from this assembly
                    if (o != null)
                        return null;
                    lock (SyncRoot)
                    {
                        if (licenses == null)
                        {
                            // Try to load it
                            string resname;
                            // A missing resource stores the placeholder so later calls for this
                            // assembly return at once.
                            Stream stm = Toolbox.GetEmbeddedResource(context.LicensedType, target + ".licenses", true, out resname);
                            if (stm == null)
                            {
                                _savedLicenses[targetAssembly.CodeBase] = new object();
                                return null;
                            }
                            try
                            {
                                licenses = DeserializeHashtable(stm, target.ToUpper(CultureInfo.InvariantCulture));
                                // A key mismatch also stores the placeholder. An exception from
                                // deserialization stores nothing, so a later call tries the
                                // resource again.
                                _savedLicenses[targetAssembly.CodeBase] = licenses == null ? (object)new object() : (object)licenses;
                            }
                            finally
                            {
                                stm.Close();
                            }
                            if (licenses == null)
                                return null;
                        }
                    }
                }

                // The exact assembly-qualified name is tried first, then any key that matches once
                // the Version part is removed.
                string val = licenses[context.LicensedType.AssemblyQualifiedName] as string;
                if (val == null)
                    val = FindVersionCompatibleLicense(licenses, context.LicensedType.AssemblyQualifiedName);
                if (val == null)
                    return null;

                // The entry is XML for a whole license file. Its location is derived from the
                // caller's path and a hash of the licensed type's name. An updated copy at that
                // location, on disk or in isolated storage, is loaded in its place; otherwise the
                // file is treated as embedded.
                LicenseFile file = new LicenseFile();
                file.FromXmlString(val);

                // We'll set something so the isolated storage key is deterministic and unique to all other
                // assemblies linked with us
                file._location = new Uri(targetAssembly.CodeBase).LocalPath + ".licenses." +
                    SharedToolbox.GetHashCode(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);

                // Check to see if it's been updated
                if (File.Exists(file.Location) || LicenseFile.IsfFileExists(file.Location))
                    file.Load(file.Location, true);
                else
                    file.SetAsEmbedded();
                license = TryLicenseFile(context, file.Licenses, false, delayLicenses);
            }
            finally
            {
                if (license == null)
                    context.ReportError("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
            }
            return license;
        }

        /// <summary>
        /// Both sides have their Version part removed and are compared ignoring case. The first
        /// match in the hashtable's enumeration order wins, and null means no match.
        /// </summary>
        private static string FindVersionCompatibleLicense(Hashtable strings, string key)
        {
            key = MakeVersionStrippedKey(key);
            foreach (string realKey in strings.Keys)
                if (string.Compare(MakeVersionStrippedKey(realKey), key, true, CultureInfo.InvariantCulture) == 0)
                    return strings[realKey] as string;
            return null;
        }

        /// <summary>
        /// Removes the ", Version=..." segment, including its leading comma and space. "N.T, A,
        /// Version=x, Culture=y" becomes "N.T, A, Culture=y", and "N.T, A, Version=x" becomes "N.T,
        /// A". A key without a Version part is returned unchanged.
        /// </summary>
        private static string MakeVersionStrippedKey(string key)
        {
            int i = key.IndexOf("Version=");
            if (i == -1)
                return key;
            int end = key.IndexOf(',', i);
            if (end == -1)
                return key.Substring(0, i - 2);
            else
                return key.Remove(i - 2, end - i + 2);
        }

        // Attempts to retrieve the target hashtable from the given stream object by performing
        // validation of the crypto key. Returns null if the key exists and live in the file,
        // but doesn;'t match. Returns null if anything goes wrong. Otherwise,
        // the hashtable is deserialized and returned.
        private static Hashtable DeserializeHashtable(Stream o, string cryptoKey)
        {
            // deserialize it
            IFormatter formatter = new BinaryFormatter();
            // The binder limits which types the stream may create. A rejected type makes
            // Deserialize throw, and that exception is not caught here. It reaches
            // FindSavedLicense's caller through its finally.
            formatter.Binder = new SavedLicensesBinder();
            object success = formatter.Deserialize(o);

            // Check the keys
            object[] pair = success as object[];
            // The stream must hold an object array whose first element equals the key string. Only
            // then is its second element returned, or null when that element is not a Hashtable.
            if (pair != null)
            {
                if (pair[0] is string && (string)pair[0] == cryptoKey)
                {
                    // Got it
                    return pair[1] as Hashtable;
                }
                else
                    return null;
            }
            else
                return null;
        }

        // Only allows the plain collection types a saved license table is made of
        private sealed class SavedLicensesBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves only mscorlib types: String, Object[], String[] and non-generic types
            /// directly in System.Collections. Every other type raises E_UnexpectedType.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != null && typeName != null && assemblyName.StartsWith("mscorlib", StringComparison.Ordinal))
                {
                    // "System.Collections." is 19 characters long, so any dot from index 19 on
                    // means a nested namespace. "System.Collections.Hashtable" passes, while
                    // "System.Collections.Generic.List`1" fails on both the dot and the backtick.
                    if (typeName == "System.String" || typeName == "System.Object[]" || typeName == "System.String[]" ||
                        (typeName.StartsWith("System.Collections.", StringComparison.Ordinal) &&
                         typeName.IndexOf('.', 19) == -1 && typeName.IndexOf('`') == -1))
                        return typeof(object).Assembly.GetType(typeName, true);
                }
                throw new SerializationException("E_UnexpectedType");
            }
        }

        // generates a system report
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string MakeSystemReport()
        {
            // Two headed sections separated by dashed rules: system information first, then the
            // assembly list.
            StringBuilder sb = new StringBuilder();
            sb.Append(SR.GetString("M_SystemInfo"));
            sb.Append(Environment.NewLine);
            sb.Append("--------------------------------------------------");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Toolbox.MakeSystemInfoString());
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(SR.GetString("M_Assemblies"));
            sb.Append(Environment.NewLine);
            sb.Append("--------------------------------------------------");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Toolbox.MakeAssemblyListString());

            return sb.ToString();
        }

        // Resets the license cache. This will cause all cached licenses to be
        // disposed (may invalidate pointers)
        public static void ResetCache()
        {
            // If another thread holds SyncRoot, for example during a validation, the reset is
            // queued asynchronously so this caller does not block. Otherwise the lock is released
            // at once and the reset runs synchronously, taking the lock again inside. Because the
            // lock is reentrant, a call made while this thread holds it also runs synchronously.
            if (!Monitor.TryEnter(SyncRoot))
            {
                MethodInvoker invoke = new MethodInvoker(ResetCacheInternal);
                invoke.BeginInvoke(null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheInternal();
            }
        }

        /// <summary>
        /// Entries are copied and the table cleared under the lock. The removed licenses are
        /// stopped and disposed outside the lock, because FinalizeUncachedLicenses takes SyncRoot
        /// itself while it runs.
        /// </summary>
        private static void ResetCacheInternal()
        {
            ArrayList removed = new ArrayList();
            lock (SyncRoot)
            {
                removed.AddRange(_cachedLicenses);
                _cachedLicenses.Clear();
            }
            FinalizeUncachedLicenses(removed);
        }

        /// <summary>
        /// Uses the same TryEnter rule as ResetCache: runs asynchronously when another thread holds
        /// SyncRoot, and inline otherwise.
        /// </summary>
        public static void ResetCacheForType(Type type)
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                ResetCacheForTypeDelegate invoke = new ResetCacheForTypeDelegate(ResetCacheForTypeInternal);
                invoke.BeginInvoke(type, null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheForTypeInternal(type);
            }
        }

        /// <summary>
        /// Removes entries whose key starts with the type name (entries made without an instance),
        /// with asmKey plus the type name, or with asmKey twice plus ".*". For type N.T in assembly
        /// A those prefixes are "N.T", "AN.T" and "AA.*". A null type does nothing.
        /// </summary>
        private static void ResetCacheForTypeInternal(Type type)
        {
            if (type == null)
                return;
            string asmKey = TypeHelper.GetNonVersionedAssemblyName(type.Assembly);
            string typeKey = asmKey + type.FullName;
            string asmWildcard = asmKey + asmKey + ".*";
            string liccd = type.FullName;
            ArrayList remove = new ArrayList();
            lock (SyncRoot)
            {
                foreach (DictionaryEntry entry in _cachedLicenses)
                {
                    string key = entry.Key as string;
                    if (key.StartsWith(liccd) || key.StartsWith(typeKey) || key.StartsWith(asmWildcard))
                    {
                        remove.Add(entry);
                    }
                }
                // Matches are collected first and removed afterwards, because a Hashtable cannot
                // be changed while it is being enumerated.
                foreach (DictionaryEntry r in remove)
                    _cachedLicenses.Remove(r.Key);
            }
            FinalizeUncachedLicenses(remove);
        }

        delegate void ResetCacheForTypeDelegate(Type type);

        // Finalize the removed licenses
        private static void FinalizeUncachedLicenses(ArrayList removed)
        {
            // For each removed entry, the license's runtime state is reset and its pending
            // contexts are copied and cleared under the lock. Each of those contexts is then told
            // to stop delayed validation with an E_CacheReset record and a 10000 argument, outside
            // the lock. Finally the license is disposed.
            foreach (DictionaryEntry entry in removed)
            {
                SecureLicense license = entry.Value as SecureLicense;
                license.ResetRuntimeState();
                // Stop this license from being validated
                if (license._pendingContexts != null)
                {
                    ArrayList pending = new ArrayList();
                    lock (SyncRoot)
                    {
                        pending.AddRange(license._pendingContexts);
                        license._pendingContexts.Clear();
                    }
                    foreach (SecureLicenseContext c in pending)
                        c.StopDelayed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
                }

                license.Dispose();
            }
        }

        delegate void ResetCacheForLicenseDelegate(SecureLicense license);

        /// <summary>
        /// Uses the same TryEnter rule as ResetCache: runs asynchronously when another thread holds
        /// SyncRoot, and inline otherwise.
        /// </summary>
        public static void ResetCacheForLicense(SecureLicense license)
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                ResetCacheForLicenseDelegate invoke = new ResetCacheForLicenseDelegate(ResetCacheForLicenseInternal);
                invoke.BeginInvoke(license, null, null);
            }
            else
            {
                Monitor.Exit(SyncRoot);
                ResetCacheForLicenseInternal(license);
            }
        }

        private static void ResetCacheForLicenseInternal(SecureLicense license)
        {
            ArrayList remove = new ArrayList();
            lock (SyncRoot)
            {
                foreach (DictionaryEntry entry in _cachedLicenses)
                {
                    SecureLicense found = entry.Value as SecureLicense;
                    // Because && binds tighter than ||, an entry matches when it has the same
                    // serial number and file location, or when it has the same LicenseId on its
                    // own.
                    if (found.SerialNumber == license.SerialNumber && found.LicenseFile.Location == license.LicenseFile.Location ||
                        found.LicenseId == license.LicenseId)
                    {
                        remove.Add(entry);
                    }
                }
                foreach (DictionaryEntry r in remove)
                    _cachedLicenses.Remove(r.Key);
            }
            FinalizeUncachedLicenses(remove);
        }

        // Checks the cache for a license (containing a signature)
        private static SecureLicense GetCachedLicense(SecureLicenseContext context)
        {
            // The type-specific key is tried before the assembly wildcard key. A cached license
            // without a signature is ignored. A hit is granted again through GrantLicense, so its
            // limits are rechecked on every use. A refused or failing grant disposes it and
            // removes it from the cache.
            SecureLicense foundSig = null;
            string targetKey = null;
            string liccd = null;
            StringBuilder append = new StringBuilder();
            targetKey = context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null;
            liccd = targetKey + context.LicensedType.FullName;
            lock (SyncRoot)
            {
                foundSig = _cachedLicenses[liccd] as SecureLicense;
                if (foundSig == null)
                    foundSig = _cachedLicenses[liccd + append.ToString()] as SecureLicense;
                if (foundSig == null)
                {
                    liccd = targetKey + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
                    foundSig = _cachedLicenses[liccd] as SecureLicense;
                    if (foundSig == null)
                        foundSig = _cachedLicenses[liccd + append.ToString()] as SecureLicense;
                }
            }
            if (foundSig == null || foundSig.Signature == null)
                return null;

            try
            {
                SecureLicense newLicense = GrantLicense(context, foundSig);
                if (newLicense == null)
                {
                    // Remove the license from the cache
                    foundSig._isCached = false;
                    foundSig.Dispose();
                    // At this point liccd holds the key the hit was found under: the type key if
                    // the first lookup matched, otherwise the wildcard key. The right entry is
                    // therefore removed.
                    _cachedLicenses.Remove(liccd);
                }
                return newLicense;
            }
            catch
            {
                // Remove the license from the cache
                lock (SyncRoot)
                {
                    foundSig._isCached = false;
                    foundSig.Dispose();
                    _cachedLicenses.Remove(liccd);
                }
                // Oh well, just grant regularly
                return null;
            }
        }

        // Registers a suggested license for a given type
        public static void SuggestLicense(Type type, SecureLicense license)
        {
            // Both arguments are required. The per-type list is created once under a
            // double-checked lock, and each new license goes to the front, so the most recent
            // suggestion is tried first.
            if (type == null)
                throw new ArgumentNullException("type");
            if (license == null)
                throw new ArgumentNullException("license");
            string lc = type.FullName;
            List<SecureLicense> list;
            if (!_suggestedLicenses.TryGetValue(lc, out list))
            {
                lock (SyncRoot)
                {
                    if (!_suggestedLicenses.TryGetValue(lc, out list))
                    {
                        list = new List<SecureLicense>();
                        _suggestedLicenses[lc] = list;
                    }
                }
            }
            list.Insert(0, license);
        }

        /// <summary>
        /// Types with no suggestions, and suggestion lists that produce no license, are both
        /// reported as E_NoLicensesFound at Medium severity. The list is tried with deferral
        /// allowed and the caller's deferred list, so locked trials wait until the end of this call
        /// and are not added to that list.
        /// </summary>
        private static SecureLicense GetSuggestedLicense(SecureLicenseContext context, ArrayList delayed)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            Type type = context.LicensedType;
            string lc = type.FullName;
            List<SecureLicense> licenses;
            if (!_suggestedLicenses.TryGetValue(lc, out licenses))
            {
                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Medium,
                    SR.GetString("M_SuggestionCache"));
                return null;
            }

            SecureLicense result = TryLicenseFile(context, licenses, true, delayed);
            if (result == null)
            {
                 context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Medium,
                    SR.GetString("M_SuggestionCache"));
            }
            return result;
        }

        /// <summary>
        /// Registers one processor per assembly and algorithm, keyed by assembly FullName plus ":"
        /// plus the algorithm. A second registration for the same key throws. The method is found
        /// by name, ignoring case, among public and non-public instance methods. If none matches,
        /// E_ProcessorMethodNotFound is thrown; GetMethod throws AmbiguousMatchException when more
        /// than one matches.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void RegisterCodeProcessor(Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string characterSet)
        {
            Check.NotNull(asm, "asm");
            Check.NotNull(processor, "processor");
            Check.NotNull(methodName, "methodName");
            Check.CalledByAssembly(asm);

            string key = asm.FullName + ":" + algorithm.ToString();
            lock (SyncRoot)
            {
                if (_codeProcessors[key] != null)
                    throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
                CodeProcessor proc = new CodeProcessor();
                proc.Assembly = asm;
                proc.Algorithm = algorithm;
                proc.Processor = processor;
                proc.MethodName = methodName;
                proc.CharacterSet = characterSet;
                proc.Method = processor.GetType().GetMethod(methodName,
                    BindingFlags.NonPublic | BindingFlags.Public | System.Reflection.BindingFlags.Instance
                    | BindingFlags.IgnoreCase);
                if (proc.Method == null)
                    throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);
                _codeProcessors[key] = proc;
            }
        }

        /// <summary>
        /// Holds a registered processor object together with its resolved method and character set,
        /// as stored by RegisterCodeProcessor.
        /// </summary>
        internal sealed class CodeProcessor
        {
            public Assembly Assembly;
            public CodeAlgorithm Algorithm;

            public object Processor;
            public string MethodName;
            public MethodInfo Method;

            public string CharacterSet;
        }

        private static Hashtable _codeProcessors = new Hashtable();

        /// <summary>
        /// Looks up the processor by the licensed type's assembly, using the same key format as
        /// registration. Returns null when nothing is registered.
        /// </summary>
        internal static CodeProcessor GetCodeProcessor(SecureLicenseContext context, CodeAlgorithm alg)
        {
            Assembly asm = context.LicensedType.Assembly;
            return _codeProcessors[asm.FullName + ":" + alg.ToString()] as CodeProcessor;
        }

        /// <summary>
        /// Carries ValidateInternal's arguments to the thread StaHelper runs Work on. The result or
        /// the exception is kept so the waiting caller can return or rethrow it on its own thread.
        /// </summary>
        private class ValidateStaHelper : StaHelper
        {
            private object _instance;
            private Type _licenseType;
            private LicenseValidationRequestInfo _info;
            private LicenseContext _licenseContext;
            private StackTrace _stackTrace;
            private Exception _exception;
            private SecureLicense _license;

            public ValidateStaHelper(object instance, Type type, LicenseValidationRequestInfo requestInfo, LicenseContext licenseContext, StackTrace stackTrace)
            {
                _instance = instance;
                _licenseType = type;
                _info = requestInfo;
                _licenseContext = licenseContext;
                _stackTrace = stackTrace;
                DontRetryWorkOnFailed = true;
            }

            /// <summary>
            /// Exceptions are caught and stored, not allowed to escape the helper thread.
            /// ValidateInternal rethrows them after GoAndWait.
            /// </summary>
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
        /// Carries DeactivateInternal's arguments to the helper thread. The boolean result and any
        /// exception are kept for the waiting caller.
        /// </summary>
        private class DeactivateStaHelper : StaHelper
        {
            private object _instance;
            private Type _licenseType;
            private LicenseValidationRequestInfo _info;
            private SecureLicense _license;
            private StackTrace _stackTrace;
            private Exception _exception;
            private bool _result;

            public DeactivateStaHelper(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo, StackTrace stackTrace)
            {
                _license = license;
                _instance = instance;
                _licenseType = type;
                _info = requestInfo;
                _stackTrace = stackTrace;
                DontRetryWorkOnFailed = true;
            }

            protected override void Work()
            {
                try
                {
                    // The out argument writes straight into the static field, which
                    // DeactivateInternal reads after GoAndWait returns.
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
    }
}
