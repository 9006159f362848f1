/*
 * Decides whether a component may use a license, acting as a component-model license provider, and
 * caches the licenses it grants. Validate takes the syncRoot lock and builds a LicenseContext2 for
 * the request. It then tries sources in a fixed order: an enterprise license in persisted storage,
 * a product license stored under the versioned assembly name, the embedded or on-disk runtime
 * license file, and finally licenses set aside because they were not unlocked. LookForLicense and
 * TestLicense pick a candidate, and CommitValidation grants it and caches it in _licenses, which
 * the Invalidate and Reset methods empty and dispose. Deactivation runs a two-phase
 * check-then-commit pass over activation limits, and delayed validation events reach their
 * handlers on one background thread fed by a queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Web.UI;
using System.CodeDom.Compiler;
using System.Web;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// All state is static, so every provider instance that GetLicense runs on shares the same
    /// cache, queue, events and processor registry.
    /// </summary>
    internal sealed class LicenseValidator : System.ComponentModel.LicenseProvider
    {
        /// <summary>
        /// Committed licenses, keyed by the instance assembly's qualified name followed by either
        /// the type's full name or the type's assembly name plus ".*". CommitValidation writes
        /// entries, RetryFromCache reads them, and the reset and invalidate methods remove them.
        /// </summary>
        static Hashtable _licenses = new Hashtable();
        /// <summary>
        /// Auto-reset signal that wakes PerformBackgroundInvokeLoop. It resets itself when the loop
        /// wakes, so several enqueues made before the wake are drained in one pass.
        /// </summary>
        static AutoResetEvent _validationAvailable = new AutoResetEvent(false);

        // Global events
        public static event TrialEventHandler DelayedValidationFailed;

        /// <summary>
        /// With a context, the handlers run later on the background invoke thread. Without one,
        /// they run at once on the calling thread. In both cases the sender is null and the record
        /// is the argument.
        /// </summary>
        internal static void RaiseValidationFailed(LicenseContext2 context, LicenseValidationEventArgs record)
        {
            // The invocation list captured here is what gets queued, so a handler added after this
            // point is not called for this record.
            TrialEventHandler invokeList = LicenseValidator.DelayedValidationFailed;

            if (invokeList == null)
                return ;

            if (context != null)
            {
                // The params constructor packs null and record into Arguments, and the loop later
                // passes them to DynamicInvoke as sender and event args.
                QueueBackgroundInvoke(new QueuedInvocation(context, invokeList, null, record));
                return;
            }

            LicenseValidator.DelayedValidationFailed(null, record);
        }

        /// <summary>
        /// Maps a type's full name to the licenses registered for it by CacheByType, newest first.
        /// RetryFromSuggestionCache reads it.
        /// </summary>
        static Dictionary<String, List<SecureLicense>> _globalSuggestionCache = new Dictionary<String, List<SecureLicense>>();
        /// <summary>
        /// Keyed by a caller assembly's CodeBase. The value is either the Hashtable of suggestions
        /// read from that assembly's ".licenses" resource or a plain object marker meaning "already
        /// looked, nothing there", so the resource is not opened again.
        /// </summary>
        static Hashtable _compiledSuggestions = new Hashtable();

        /// <summary>
        /// Serializes validation, deactivation, cache edits, lazy queue creation and processor
        /// registration.
        /// </summary>
        public static readonly object syncRoot = new object();
        public static readonly object secondarySyncRoot = new object();

        public static event TrialEventHandler DelayedValidationComplete;

        /// <summary>
        /// Same delivery rules as RaiseValidationFailed: queued to the background thread when a
        /// context is given, otherwise invoked at once with a null sender.
        /// </summary>
        internal static void RaiseValidationComplete(LicenseContext2 context, LicenseValidationEventArgs record)
        {
            TrialEventHandler invokeList = DelayedValidationComplete;

            if (invokeList == null)
                return; 


            if (context != null)
            {
                QueueBackgroundInvoke(new QueuedInvocation(context, invokeList, null, record));
                return;
            }
            
            DelayedValidationComplete(null, record);
        }

        public static event TrialEventHandler ErrorOccurred;

        /// <summary>
        /// Raised synchronously on the calling thread with a null sender, never through the
        /// background queue.
        /// </summary>
        internal static void RaiseErrorOccurred(LicenseValidationEventArgs record)
        {
            if (ErrorOccurred != null)
                ErrorOccurred(null, record);
        }

        /// <summary>
        /// Created lazily by QueueBackgroundInvoke together with the single thread that drains it.
        /// It stays null until the first queued event.
        /// </summary>
        static Queue _backgroundInvokeQueue;

        /// <summary>
        /// Double-checked creation: the outer null test avoids locking on every call, and the inner
        /// test under syncRoot stops two threads from each starting a drain thread.
        /// </summary>
        static void QueueBackgroundInvoke(QueuedInvocation d)
        {            
            // initialize the queue and the background thread if necessary
            if (_backgroundInvokeQueue == null)
            {
                lock (LicenseValidator.syncRoot)
                {
                    if (_backgroundInvokeQueue == null)
                    {
                        _backgroundInvokeQueue = new Queue();

                        Thread backgroundInvokeThread = new Thread(new ThreadStart(PerformBackgroundInvokeLoop));
                        // A background thread, so the loop does not keep the process alive once
                        // foreground threads end.
                        backgroundInvokeThread.IsBackground = true;
                        backgroundInvokeThread.Start();
                    }
                }
            }

            // Bounds the backlog: once more than 1024 invocations are waiting (1025 or more), the
            // call throws instead of queuing the record.
            if (_backgroundInvokeQueue.Count > 1024)
                throw new SecureLicenseException("E_ValidationOverflow");

            _backgroundInvokeQueue.Enqueue(d);
            // Signalled only after the item is enqueued, so the loop always finds something when
            // it wakes for this call.
            _validationAvailable.Set();
        }

        public static event ExpiryEventHandler HelpRequested;

        /// <summary>
        /// Raised synchronously on the calling thread with a null sender and a
        /// ContextLimitEventArgs record.
        /// </summary>
        internal static void RaiseHelpRequested(ContextLimitEventArgs record)
        {
            if (HelpRequested != null)
                HelpRequested(null, record);
        }

        /// <summary>
        /// Runs for the life of the process. It waits with an infinite timeout, then dequeues and
        /// invokes items until the queue is empty before waiting again.
        /// </summary>
        static void PerformBackgroundInvokeLoop()
        {
            while (true)
            {
                _validationAvailable.WaitOne(-1, false);

                while (_backgroundInvokeQueue.Count > 0)
                {
                    QueuedInvocation d = (QueuedInvocation)_backgroundInvokeQueue.Dequeue();
                    // DynamicInvoke spreads the stored array over the delegate's parameters, so
                    // each handler receives (null, record) in queue order.
                    d.Callback.DynamicInvoke(d.Arguments);
                }
            }
        }

        /// <summary>
        /// Hooks process exit, app-domain unload and Windows Forms application exit so cached
        /// licenses are invalidated and disposed at shutdown.
        /// </summary>
        static LicenseValidator()
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(Dispose);
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(Dispose);
            Application.ApplicationExit += new EventHandler(Dispose);
        }

        /// <summary>
        /// The flag is set before the cache is reset, so code that checks IsShuttingDown while
        /// cached licenses are disposed already sees true.
        /// </summary>
        static void Dispose(object sender, EventArgs args)
        {
            _isShuttingDown = true;
            ResetCache();
        }

        /// <summary>
        /// True when at least one DelayedValidationFailed handler is static or has a live target. A
        /// handler whose target is a WeakReference counts only while that reference is alive and
        /// points at a non-null object. Handlers of the other events are not examined.
        /// </summary>
        public static bool HasLiveValidationListeners
        {
            get
            {
                {
                    Delegate toCheck = DelayedValidationFailed;
                                
                    if(toCheck != null)
                    {
                        foreach(Delegate d in toCheck.GetInvocationList())
                        {    

                            // No target but a method means a static method handler, which is
                            // always reachable.
                            if (d.Target == null && d.Method != null)
                            {
                                return true; // a static delegate
                            }

                            object target = d.Target;
                            // A handler bound to a WeakReference instance is treated as a weak
                            // subscription, and its referent decides liveness.
                            WeakReference wr = target as WeakReference;

                            if (wr != null) // a dynamic delegate to a weak reference
                            {
                                if (!wr.IsAlive) continue;

                                target = wr.Target;
                            }
                            // Dead or null targets are skipped, and the scan moves on to the next
                            // handler.
                            if(target == null) continue;
                        
                            return true;
                        }       
                    }
                }
                                 
                return false;
            }
        }

        /// <summary>
        /// The context of the validation or deactivation in progress. Each call saves the previous
        /// value and puts it back in its finally block, so nested calls restore the outer context.
        /// </summary>
        static LicenseContext2 _currentContext = null;
        public static LicenseContext2 CurrentValidationContext
        {
            get { return _currentContext; }
        }

        static bool _isShuttingDown = false;

        public static bool IsShuttingDown
        {
            get
            {
                return _isShuttingDown;
            }
        }

        /// <summary>
        /// StackTrace(1, false) drops this method's own frame, so the recorded trace starts at the
        /// caller and carries no file or line data.
        /// </summary>
        public static SecureLicense Validate(object instance, System.Type type, LicenseRequestInfo requestInfo)
        {
            return Validate(instance, type, requestInfo, null, new System.Diagnostics.StackTrace(1, false));        
        }        

        /// <summary>
        /// Resolves the type, then under syncRoot tries each license source in turn and returns the
        /// first committed license. When none is found, it throws NoLicenseException from the
        /// finally block instead of returning null.
        /// </summary>
        static SecureLicense Validate(object instance, System.Type type, LicenseRequestInfo requestInfo, System.ComponentModel.LicenseContext context, System.Diagnostics.StackTrace stack)
        {            
            if (instance != null)
            {
                if(type == null)
                {
                    // With no explicit type, the instance's runtime type is used.
                    type = instance.GetType();

                    // A Page whose assembly carries GeneratedCodeAttribute is validated against
                    // its base type instead of its own runtime type.
                    if (instance is Page && Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null)
                        type = type.BaseType;
                }
            }
            else
            {
                // Both null leaves nothing to validate, and the thrown exception names "instance".
                if (type == null)
                    throw new ArgumentNullException("instance");
            }


            // Allow only one validation at a time
            lock (LicenseValidator.syncRoot)
            {
                SecureLicense result = null;

                // Collects licenses skipped in the first passes because they are not unlocked.
                // After all other sources fail, they are searched once more with notUnlockedOnly
                // set and no further delay list.
                ArrayList delayLicenses = new ArrayList();               

                LicenseContext2 oldContext = null;               
                LicenseContext2 newContext = null;

                CultureInfo savedCulture = null;

                
                // Non-zero only after NativeGuard.Activate succeeds. The innermost finally
                // deactivates it even when NoLicenseException is thrown.
                IntPtr activation = IntPtr.Zero;
                    try
                    {
                        // The activation context is used only when enabled and the OS product
                        // value is above 81. A failure to activate is swallowed, and validation
                        // goes on without it.
                        if (NativeGuard.UseActivationContext && (int)OSRecord.ThisMachine.Product > 81)
                        {
                            try
                            {
                                NativeGuard.Activate(ref activation);
                            }
                            catch
                            {
                            }
                        }


                        // Caller-supplied request info is reset through Initialize. When none is
                        // given, a fresh one with IsNoCache set is used.
                        if (requestInfo != null)
                            requestInfo.Initialize();
                        else
                            requestInfo = new LicenseRequestInfo() { IsNoCache = true };

                        // The culture is frozen for the whole validation and restored in the
                        // finally block from savedCulture.
                        savedCulture = RuntimeInfo.FreezeCulture();

                        // GetLicense passes its component-model context. The public overload
                        // passes null, so LicenseManager.CurrentContext is used.
                        newContext = new LicenseContext2((context == null ? LicenseManager.CurrentContext : context), type, instance, requestInfo, stack);

                        // The outer context is remembered so the finally block can restore
                        // _currentContext after this validation.
                        oldContext = _currentContext;
                        _currentContext = newContext;

                        // Must run before the storage lookups below, which read
                        // LicenseState.Server.
                        LicenseState.Initialize(newContext, type);

                        LicenseContext2.CurrentContext = newContext;

                        #region Try the enterprise license from persisted storage
                        // Enterprise license first. Its licenses are parsed from the stored
                        // string, searched, and committed (and so cached) before the serial check
                        // below.
                        if (PersistedStorage.IsPropertyExist(LicenseState.Server, "PriradorSoftwareEnterpriseLicense"))
                        {
                            string strValue = PersistedStorage.GetStringFromProperty(LicenseState.Server, "PriradorSoftwareEnterpriseLicense");
                            LicenseFile licf = new LicenseFile();
                            licf.AddLicensesFromString(strValue);
                            result = CommitValidation(newContext, LookForLicense(newContext, licf.Licenses, false, delayLicenses));

                            // The serial number check and early return happen only when the
                            // request forces no refresh, names no replacement license and doesn't
                            // ask for the license from disk. Otherwise a found result skips the
                            // later sources and is returned at the end without this check.
                            if (result != null && !requestInfo.ForceCacheRefresh && string.IsNullOrEmpty(requestInfo.ReplacementLicense) && !requestInfo.GetWinLicenseFromDisk)
                            {
                                try
                                {
                                    // The validator throws on a bad serial. Its message becomes
                                    // the discard reason, and result is cleared so the following
                                    // sources are still tried.
                                    Rhino.Licensing.SerialNumberValidator validator = new Rhino.Licensing.SerialNumberValidator(result.SerialNumber, LicenseState.Server);
                                    validator.Validate();
                                    return result;
                                }
                                catch(Exception ex)
                                {
                                    newContext.DiscardLicense(ex.Message, null, ex);
                                    result = null;
                                }                                
                            }
                        } 
                        #endregion

                        // Try the product license from persisted storage
                        if (result == null
                            && !type.Name.Contains("ELicense")
                            && PersistedStorage.IsPropertyExist(LicenseState.Server, LicenseState.GetVersionedAssemblyName())                            
                            )

                        {
                            // Product license saved under the versioned assembly name. This source
                            // is skipped for types whose name contains "ELicense".
                            string strValue = PersistedStorage.GetStringFromProperty(LicenseState.Server, LicenseState.GetVersionedAssemblyName());
                            LicenseFile licf = new LicenseFile();
                            licf.AddLicensesFromString(strValue);
                            result = CommitValidation(newContext, LookForLicense(newContext, licf.Licenses, false, delayLicenses));
                            if (result != null)
                                return result;
                        }

                        // Try runtime.lic
                        if (result == null)
                        {
                            try
                            {
                                // The runtime license file, embedded or on disk, is the third
                                // source. When it is absent, a low-severity record is written, and
                                // a load error gets high severity. Either way, the delayed
                                // licenses are still tried next.
                                LicenseFile runtimelic = LoadLicenseFile(type);

                                if (runtimelic != null)
                                    result = CommitValidation(newContext, LookForLicense(newContext, runtimelic.Licenses, false, delayLicenses));
                                else
                                    newContext.DiscardLicense("E_NoLicensesFound", null, null, ErrorSeverity.Low, LicenseLog.Format("M_CurrentAssembly"));
                            }
                            catch(Exception ex)
                            {
                                newContext.DiscardLicense("E_NoLicensesFound", null, ex, ErrorSeverity.High, LicenseLog.Format("M_CurrentAssembly"));
                            }
                        }

                        // Look for delayed licenses
                        if (result == null)
                            result = CommitValidation(newContext, LookForLicense(newContext, delayLicenses, true, null));

                        if (result != null)
                            return result;
                    }                    
                    catch (Exception ex)
                    {
                        // Once a context exists, an unexpected error is only recorded, so the
                        // finally block ends the call with NoLicenseException carrying the log.
                        // Before that, for example if requestInfo.Initialize throws, the original
                        // exception propagates.
                        result = null;

                        if (newContext != null)
                        {
                            bool isRetry = newContext.Options.IsValidationRetry;
                            newContext.DiscardLicense("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
                        }
                        else
                            throw;
                    }
                    finally
                    {
                        /// Teardown
                        try
                        {
                            // Teardown order: failure handling, developer-mode banner, log flush,
                            // context and culture restore, then the failure exception. Each risky
                            // step has its own empty catch so later steps still run.
                            if (newContext != null)
                            {
                                if (result == null)
                                {
                                    // An aborted search is noted before OnComplete so it appears
                                    // in the final log.
                                    if (newContext.ThreadAborting)                                    
                                        newContext.DiscardLicense("E_StoppedLooking", null, null, ErrorSeverity.Low);                                    

                                    try
                                    {
                                        // OnComplete runs only when no license was found, and any
                                        // error from it is ignored.
                                        newContext.OnComplete();
                                    }
                                    catch
                                    {
                                    }
                                }

                                // The HTML banner is shown only in debug mode when developer mode
                                // is on and the request is not internal.
                                if (newContext.Options.UseDeveloperMode && !newContext.Options.IsInternal && RuntimeInfo.DebugMode)
                                {
                                    newContext.SayWithHelp("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + LicenseLog.Format("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, ModeKind.None, false);
                                }

                                // The log tree is written whether or not validation succeeded, and
                                // errors while writing it are ignored.
                                try
                                {
                                    // flush the log
                                    newContext.WriteTree();
                                }
                                catch
                                {}

                            }

                            /// COMPLETE
                            _currentContext = oldContext;

                            // The culture is restored only if FreezeCulture got far enough to
                            // return a value, and restore errors are ignored.
                            if (savedCulture != null)
                            {
                                try
                                {
                                    RuntimeInfo.UnfreezeCulture(savedCulture);
                                }
                                catch
                                {
                                }
                            }

                            // The static current context is cleared rather than restored to the
                            // outer one, unlike _currentContext above.
                            LicenseContext2.CurrentContext = null;

                            // Every failure after the context exists ends here: the caught
                            // exceptions leave result null, and successful paths have already
                            // returned a non-null result.
                            if (result == null && newContext != null)
                                throw new NoLicenseException(newContext);
                        }
                        finally
                        {
                            // The outer finally releases the activation context even when the line
                            // above throws.
                            if (activation != IntPtr.Zero)
                                NativeGuard.Deactivate(activation);
                        }
                    }

                return result;
            }
        }

        /// <summary>
        /// Same as Deactivate, but the deactivation code produced by the license is handed back
        /// through the out parameter.
        /// </summary>
        public static bool TryDeactivate(SecureLicense license, object instance, System.Type type, LicenseRequestInfo requestInfo, out string[] deactivateCode)
        {
            return DeactivateCore(license, instance, type, requestInfo, new System.Diagnostics.StackTrace(1, false), out deactivateCode);
        }

        public static bool Deactivate(SecureLicense license, object instance, System.Type type, LicenseRequestInfo requestInfo)
        {
            string[] deactivateCode;
            return DeactivateCore(license, instance, type, requestInfo, new StackTrace(1, false), out deactivateCode);
        }

        /// <summary>
        /// Returns false when the license has no activation limit that is both activated and
        /// deactivatable, or when any such limit refuses. Returns true after every limit commits
        /// and the license file is saved.
        /// </summary>
        internal static bool DeactivateCore(SecureLicense license, object instance, System.Type type, LicenseRequestInfo requestInfo, System.Diagnostics.StackTrace stack, out string[] deactivateCode)
        {
            // A license is required, and so is an instance or a type. When the type is missing, it
            // is taken from the instance.
            Guard.ThrowIfNull(license, "license");

            if (instance == null)
            {
                if (type == null)
                    throw new ArgumentNullException("instance");
            }

            if (type == null)
                type = instance.GetType();

            deactivateCode = null;
            // On a non-STA thread, outside the debug settings, the work is moved to an STA
            // background task that calls DeactivateCore again. There the thread is STA, so the
            // locked path below runs. RunAndWait blocks the caller until it finishes.
            if (Thread.CurrentThread.ApartmentState != ApartmentState.STA && !RuntimeInfo.DebugContextExceptions && !RuntimeInfo.DebugMode)
            {
                DeactivateTask asyncDeactivate = new DeactivateTask(license, instance, type, requestInfo, stack);
                asyncDeactivate.RunAndWait();

                // An exception from the STA thread is rethrown on the caller's thread.
                if (asyncDeactivate.Error != null)
                    throw asyncDeactivate.Error;

                // The code comes back through the static field that DeactivateTask filled, because
                // an out parameter cannot cross to the other thread.
                deactivateCode = _asyncDeactivationResult;

                return asyncDeactivate.Activated;
            }


            lock (LicenseValidator.syncRoot)
            {
                LicenseContext2 oldContext = null;
                LicenseContext2 newContext = null;

                CultureInfo savedCulture = null;

                try
                {
                    savedCulture = RuntimeInfo.FreezeCulture();
                    newContext = new LicenseContext2(LicenseManager.CurrentContext, type, instance, requestInfo, stack);

                    oldContext = _currentContext;
                    _currentContext = newContext;
                    LicenseContext2.CurrentContext = newContext;

                    // Records whether anyone subscribed to HelpRequested so the deactivation steps
                    // can take that into account.
                    newContext.HasHelpRequestHandlers = HelpRequested != null;

                    // Limits of type ActivationLimit. A null or empty result means nothing can be
                    // deactivated.
                    Limit[] limits = license.Limits.Search(typeof(ActivationLimit), true);

                    if (limits == null || limits.Length == 0)
                        return false;

                    // ORs over all limits: true when at least one limit has activated and allows
                    // deactivation.
                    bool hasActivations = false;

                    foreach (ActivationLimit a in limits)
                        hasActivations |= a.HasActivated && a.CanDeactivate;

                    if (!hasActivations)
                        return false;

                    newContext.SetLicense(license);

                    DeactivationPhase phase = DeactivationPhase.CheckPermission;

                    // Two passes over the same limits: the first with CheckPermission, the second
                    // with Commit. A refusal in the first pass returns false before any limit
                    // commits. For limits A and B the order is check A, check B, commit A, commit
                    // B, so a refusal at commit B comes after A has committed.
                    for (int i = 0; i < 2; i++)
                    {
                        foreach (ActivationLimit a in limits)
                        {
                            if (a.HasActivated && a.CanDeactivate
                                && a.Deactivate(newContext, true, phase) != ValidationResult.Valid
                                )
                            {
                                return false;
                            }
                        }

                        phase = DeactivationPhase.Commit;
                    }

                    // After all commits, the license handle is cleared and the license file is
                    // saved.
                    license.SetHandle(false);
                    license.LicenseFile.Save(true, true);

                    // deactivateCode was set to null above, so a one-element array is always made
                    // here before it is filled.
                    if (deactivateCode == null)
                        deactivateCode = new string[1];

                    // The deactivation code produced by the commit phase is read from the context.
                    deactivateCode[0] = newContext.DeactivateCode;

                    return true;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // The context is disposed only when nothing else still needs it: not kept
                    // alive, with no delayed operation and no queued callbacks.
                    if (newContext != null && !newContext.IsKeptAlive && !newContext.HasDelayedOperation && !newContext.HasQueuedCallbacks)
                        newContext.Dispose();

                    _currentContext = oldContext;

                    if (savedCulture != null)
                    {
                        RuntimeInfo.UnfreezeCulture(savedCulture);
                    }

                    // Cached copies of the license are evicted after every attempt, including the
                    // early false returns and exceptions.
                    InvalidateLicense(license);

                    LicenseContext2.CurrentContext = null;
                }
            }
        }

        /// <summary>
        /// Written by DeactivateTask.Execute through DeactivateCore's out parameter and read by the
        /// waiting caller after RunAndWait.
        /// </summary>
        static string[] _asyncDeactivationResult;


        /// <summary>
        /// Grants the license through ValidateAudience, caches it unless caching is disabled, saves
        /// the key at design time and commits the limits. Null input or a failed grant yields null,
        /// with nothing cached.
        /// </summary>
        static SecureLicense CommitValidation(LicenseContext2 context, SecureLicense license)
        {
            if (license == null)
                return null;

            if (ValidateAudience(context, license) != ValidationResult.Valid)
                return null;

            // The key prefix comes from the instance's assembly. With no instance it is null, and
            // string concatenation treats it as empty.
            string cacheName = (context.Instance != null) ? AssemblyNameHelper.GetQualifiedName(context.Instance.GetType().Assembly) : null;

            string key;
            // A license for "*" or for no classes is cached per assembly. With instance assembly A
            // and type assembly B the key is A+B+".*". A class-specific license uses A+"Ns.Type".
            if (license.Classes.Contains(@"*") || license.Classes.Count == 0)
                key = cacheName + AssemblyNameHelper.GetQualifiedName(context.Type.Assembly) + @".*";
            else
                key = cacheName + context.Type.FullName;

            // With DisableCaching the license is neither marked cached nor stored.
            if (!context.Options.DisableCaching)
            {
                license._isCached = true;

                // dispose a different license cached under the same key
                SecureLicense other = _licenses[key] as SecureLicense;
                // A different license already cached under the key is disposed before it is
                // replaced. Committing the same license again leaves the entry as it is.
                if (other != null && other != license)
                    other.Dispose();

                if (other != license)
                    _licenses[key] = license;
            }

            // Save the license key at design time
            if (context.UsageMode == LicenseUsageMode.Designtime)
            {
                // In design mode the granted license key is saved for the type through the
                // component-model context.
                context.SetSavedLicenseKey(context.Type, license.GetLicenseKey());
            }

            // Limits are told of the commit only after the cache entry and the design-time key are
            // in place.
            license.Limits.OnCommit();

            return license;
        }

        /// <summary>
        /// Sets the license on the context for the grant and always clears it in finally. Any
        /// result other than Valid is returned as-is and leaves a "could not grant" record.
        /// </summary>
        static ValidationResult ValidateAudience(LicenseContext2 context, SecureLicense license)
        {
            context.SetLicense(license);

            try
            {
                // The error record is built up front but added only when the grant fails.
                ValidationRecord errorRecord = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);

                // Writable licenses start a pending change before granting. After OnCommit,
                // RestartPendingChange is called with false.
                if (!license.IsReadOnly)
                    ((IChange)license).StartPendingChange();

                context.OnLicenseGranting(license);

                // The limits decide the grant. CommitValidation treats every non-Valid result,
                // Retry included, as failure.
                ValidationResult result = license.Limits.Granted(context);

                if (result != ValidationResult.Valid)
                {
                    context.AddRecord(errorRecord);

                    return result;
                }

                license.OnCommit();
                license.RestartPendingChange(context, false);

                context.OnLicenseGranted();

                return ValidationResult.Valid;

            }
            finally
            {
                context.SetLicense(null);
            }
        }

        /// <summary>
        /// Adds the normalized full path of an existing directory to files unless it is already
        /// present, compared case-insensitively. Null, blank, wildcard and temp-folder paths are
        /// ignored, and any error is swallowed.
        /// </summary>
        static void AddLicenseFolder(StringCollection files, string path)
        {
            if (path == null)
                return;

            if (path.Trim().Length == 0)
                return;

            if (path.IndexOf('*') != -1)
                return;

            try
            {
                string rootPath;

                string temp = Path.GetTempPath();

                // Case-insensitive prefix test against the temp folder, so any path inside it is
                // rejected.
                if (string.Compare(path, 0, temp, 0, temp.Length, true) == 0)
                {
                    return;
                }
                else
                {
                    // Determine if the path is relative or absolute
                    if (path.StartsWith("file:"))
                    {
                        int hier = path.IndexOf("/");

                        if (hier == -1)
                            hier = path.IndexOf("\\");

                        if (path.Length > 1)
                        {
                            if (path[hier + 1] == '/' || path[hier + 1] == '\\')
                                ++hier;
                        }

                        rootPath = path.Substring(hier + 1);
                    }
                    else
                    {
                        // Path.Combine returns path itself when it is rooted, so only relative
                        // paths are resolved against the application base directory.
                        rootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                    }


                    // fix backslashes to be the system's own
                    if (rootPath.IndexOf(Path.AltDirectorySeparatorChar) > -1)
                        rootPath = rootPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    // remove terminating slash
                    if (rootPath.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
                        rootPath = rootPath.Substring(0, rootPath.Length - 1);

                    // Folders that don't exist are skipped before GetFullPath normalizes the rest.
                    if (!Directory.Exists(rootPath))
                        return;

                    // Normalizing gives the duplicate check below full paths to compare.
                    rootPath = Path.GetFullPath(rootPath);
                }

                // An entry equal to rootPath, ignoring case, means the folder is already listed.
                foreach (string check in files)
                {
                    // If equivalent, return
                    if (String.Compare(check, rootPath, true, CultureInfo.InvariantCulture) == 0)
                        return;
                }
          
                files.Add(rootPath);
            }
            catch
            {
            }
        }

        static StringCollection GetLicenseFiles(string folderPath)
        {
            StringCollection result = new StringCollection();

            StringCollection files = result;

            // result and files refer to the same collection.
            files.AddRange(Directory.GetFiles(folderPath, @"*.LIC"));

            for (int i = 0; i < result.Count; i++)
            {
                string full = LicenseFile.GetDecompiledLocation(result[i]);

                bool ok = File.Exists(full);

                // always use decompiled forms of the lic
                if (ok)
                    result[i] = full;
            }

            try
            {
                // check for licenses in isolated storage
                using (IsolatedStorageFile store = LicenseFile.OpenUserStore())
                {
                    // The isolated store is searched under a storage path derived from the
                    // folder's parent directory, and only when that directory is app-domain local.
                    string searchPath = Path.Combine(
                                            LicenseFile.GetFullStoragePath(Path.GetDirectoryName(folderPath)),
                                            @"*.LIC");
                    if (LicenseFile.AppDomainLocal(Path.GetDirectoryName(folderPath)))
                    {
                        foreach (string local in store.GetFileNames(searchPath))
                        {
                            // Store names are qualified against folderPath so they can be matched
                            // with the disk entries found above.
                            string qualified = Path.Combine(folderPath, local);

                            // isolated store paths come first
                            if (result.Contains(qualified))
                            {
                                result.Remove(qualified);
                            }

                            result.Insert(0, "isolated:" + qualified);
                        }
                    }
                }
            }
            catch
            {
            }

            // Filters by extension, ignoring case. i is stepped back after RemoveAt so the item
            // that shifts into slot i is still checked.
            for (int i = 0; i < result.Count; i++)
            {
                string lower = result[i].ToLower(CultureInfo.InvariantCulture);

                if (!lower.EndsWith(".lic") && !lower.EndsWith(".lic.xml"))
                {
                    result.RemoveAt(i);
                    --i;
                }
            }

            return result;
        }
               
        /// <summary>
        /// Returns the first license that passes TestLicense, or null. A SecureLicenseCollection is
        /// treated as one file's contents: it is searched at most once per context, swapped for a
        /// newer original, and narrowed to the context's type. With notUnlockedOnly, trials that
        /// are not unlocked are tried last.
        /// </summary>
        static SecureLicense LookForLicense(LicenseContext2 context, System.Collections.ICollection licenses, bool notUnlockedOnly, ArrayList delayLicenses)
        {
            if (context.ThreadAborting)
                return null;

            SecureLicenseCollection fromFile = licenses as SecureLicenseCollection;
            ArrayList delayLicensesTrial = new ArrayList();
            LicenseContext2 c = context;
            SecureLicense deferred = null;

            // deferred is null, so this only clears any license left on the context from an
            // earlier step.
            c.SetLicense(deferred);

            StringCollection tried;

            // The tried-file list lives in the context's Values and is shared by every search for
            // that context. RetryWithLicenseStoreChanges removes it so the files can be searched
            // again.
            tried = c.Values["TriedLicenseFiles"] as StringCollection;

            if (tried == null)
            {
                tried = new StringCollection();
                c.Values["TriedLicenseFiles"] = tried;
            }

            if (fromFile != null)
            {
                if (tried.Contains(fromFile._licenseFile._location))
                    return null;
                else
                    tried.Add(fromFile._licenseFile._location);

                context.OnLookingForLicense(fromFile.LicenseFile);

                string originalLocation = fromFile.LicenseFile.OriginalLocation;

                // OriginalLocation is where this copy came from. If the original is newer or
                // different, the search moves to it.
                if (originalLocation != null)
                {
                    // was the original license file updated?
                    try
                    {
                        LicenseFile orig = null;
                        // When the original file is gone, only ".ldat" locations continue. The
                        // runtime license file is reloaded, and it must sit at the same location
                        // (ignoring case) unless LicenseState.HasLicense is true.
                        if (!File.Exists(originalLocation))
                        {
                            if (!originalLocation.EndsWith(@".ldat"))
                            {
                                return null;                                  
                            }
                            
                            // may be applicationBase
                            orig = LoadLicenseFile(context.Type);
                            if ((orig == null || String.Compare(orig.Location, originalLocation, true) != 0) && !LicenseState.HasLicense())                                
                            {
                                return null;
                            }
                        }
                        else
                            orig = new LicenseFile(originalLocation, false);


                        // The original replaces the copy when its Id differs or its ReleaseVersion
                        // is higher. For example, a copy at version 2 and an original at version 3
                        // switch to the original, and the new location goes through the tried
                        // check. Otherwise the original opened here is disposed.
                        if (orig.Id != fromFile.LicenseFile.Id || orig.ReleaseVersion > fromFile.LicenseFile.ReleaseVersion)
                        {
                            context.DiscardLicense("E_OriginalUpdated", orig, null, ErrorSeverity.Low, originalLocation);

                            fromFile = orig.Licenses;

                            if (tried.Contains(fromFile._licenseFile._location))
                                return null;
                            else
                                tried.Add(fromFile._licenseFile._location);
                        }
                        else
                        {
                            orig.Dispose();
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any error while checking the original ends the search of this file with
                        // a high-severity record.
                        c.DiscardLicense(null, fromFile, ex, ErrorSeverity.High);                            
                        return null;
                    }
                }

                // Keeps only licenses that apply to the type's full name. If none do, a
                // low-severity record is written and the search of this file ends.
                licenses = fromFile.LicenseFile.GetLicensesForClass(context.Type.FullName);

                if (licenses.Count == 0)
                {
                    context.DiscardLicense("E_NoComponentInLicense", fromFile, null, ErrorSeverity.Low, context.Type.FullName, fromFile.LicenseFile.DisplayLocation);

                    return null;
                }
            }

            {                        
                foreach (SecureLicense license in licenses)
                {
                    // The abort flag is checked before each candidate so a stopped validation
                    // quits promptly.
                    if (context.ThreadAborting)
                        return null;

                    if (license.IsTemplate)
                        continue;

                    // validate its signature
                    context.SetLicense(null);
                    // The signature is checked before anything else. An Invalid result and any
                    // other non-valid result get different log messages, and the license is
                    // skipped either way.
                    ChannelKind enc = context.ValidateSignature(license);

                    if (enc != ChannelKind.Valid)
                    {
                        if (enc == ChannelKind.Invalid)
                            context.DiscardLicense("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId,  license.LicenseFile.DisplayLocation);
                        else
                            context.DiscardLicense("E_DifferentProduct", license, null, ErrorSeverity.Low, context.Type.FullName, license.LicenseFile.DisplayLocation);

                        continue;
                    }

                    // Licenses the context can't accept are skipped without a record.
                    if (!context.CouldAcceptLicense(license))
                        continue;
                    
                    // Trials may be skipped
                    if (license.IsTrial && (LicenseConfig.TrialsDisabled || context.Options.ForceLocalTrialRetry))
                    {
                        // Trials are skipped when disabled by configuration or when the options
                        // force a local trial retry.
                        context.DiscardLicense("E_SkipTrial", license, null, ErrorSeverity.Low, license, license.LicenseFile.DisplayLocation);

                        continue;
                    }


                    // With notUnlockedOnly false and a delay list, every license that is not
                    // unlocked is set aside for the final pass. With notUnlockedOnly true, only
                    // trials take this branch. With no delay list, nothing is deferred here.
                    if (!notUnlockedOnly || license.IsTrial)
                    {
                        // delay licenses that are not unlocked
                        if (delayLicenses != null && !license.IsUnlocked)
                        {
                            if (notUnlockedOnly && license.IsTrial)
                            {
                                // go find a non-trial license first
                                delayLicensesTrial.Add(license);
                                continue;
                            }

                            if (delayLicenses != null)
                            {
                                delayLicenses.Add(license);
                                continue;
                            }
                        }
                    }

                    // In a notUnlockedOnly pass, trials that are not unlocked wait in
                    // delayLicensesTrial, and everything else is tested now. Non-trial licenses
                    // therefore always get their chance before such trials.
                    if (license.IsTrial && notUnlockedOnly && !license.IsUnlocked)
                    {
                        delayLicensesTrial.Add(license);
                    }
                    else
                    {
                        // short_circuit is true because the signature was already checked in this
                        // loop.
                        SecureLicense result = TestLicense(license, context, true);

                        if (result != null)
                            return result;
                    }
                }
            }

            // if no luck thus far, try the delayed trial licenses
            if (notUnlockedOnly)
            {
                // Trials held back are tested in the order found. The first that passes wins, and
                // an abort stops the loop.
                if (delayLicensesTrial.Count > 0)
                {
                    foreach (SecureLicense trial in delayLicensesTrial)
                    {
                        if (context.ThreadAborting)
                            break;

                        SecureLicense result = TestLicense(trial, context, true);

                        if (result != null)
                            return result;
                    }
                }
            }

            
            // The context's license is cleared before returning, so nothing is left over from this
            // search.
            context.SetLicense(null);

            return null;
        }

        /// <summary>
        /// Tests a license against a context's permissions.
        /// </summary>
        /// <param name="license">The License to test.</param>
        /// <param name="context">The Context to grant the license to.</param>
        static SecureLicense TestLicense(SecureLicense license, LicenseContext2 context, bool short_circuit)
        {
            // Set just before EnterValidationMode, so the finally block calls LeaveValidationMode
            // only when Enter was reached.
            bool first_permission = false;

            try
            {
                // Licenses the context has delayed, and templates, return null without validation.
                if (context.IsLicenseDelayed(license))
                    return null;

                if (license.IsTemplate) // Templates are used only as a base for other licenses, they may not be validated
                    return null;

                context.SetLicense(license);

                // Captured before Validate. A Valid result is returned only if this license was
                // current when validation started.
                bool isCurrentValidatingLicense = context.IsLicenseCurrent();

                // Retry paths pass short_circuit as false, so the signature is checked here, as
                // LookForLicense does for its own candidates.
                if (!short_circuit)
                {
                    ChannelKind enc = context.ValidateSignature(license);

                    // Validate its signature
                    if (enc != ChannelKind.Valid)
                    {
                        if (enc == ChannelKind.Invalid)
                            context.DiscardLicense("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.LicenseFile.DisplayLocation);
                        else
                            context.DiscardLicense("E_DifferentProduct", license, null, ErrorSeverity.Low, context.Type.FullName, license.LicenseFile.DisplayLocation);

                        return null;
                    }
                }

                first_permission = true;
                context.Options.Policies.EnterValidationMode();               

                // Valid and current returns the license. A Retry result, or a license file marked
                // for retry on the context, goes to RetryWithLicenseStoreChanges. Anything else
                // falls through to null.
                ValidationResult result = license.Validate(context);

                if (result == ValidationResult.Valid && isCurrentValidatingLicense)
                {
                    return license;
                }
                else if (context.MustRetrySpecificLicenseFile != null || result == ValidationResult.Retry)
                {
                    return RetryWithLicenseStoreChanges(context);
                }
            }
            catch (Exception e)
            {
                // Errors are reported rather than thrown, so one bad license returns null and the
                // caller goes on to the next.
                LicenseState.ReportValidationError(e.ToString(), context, true);
            }
            finally
            {
                // The context's license is always cleared, whether validation succeeded, failed or
                // threw.
                context.SetLicense(null);

                if (first_permission)
                    context.Options.Policies.LeaveValidationMode();
            }

            return null;
        }

        static SecureLicense RetryWithLicenseStoreChanges(LicenseContext2 context)
        {
            // Each call raises the context's RetryLevel. Starting from 0, levels 1 to 5 proceed
            // and the sixth call throws, so retries, which recurse through TestLicense, stop after
            // five.
            LicenseContext2 child = context;
            int origLevel = child.RetryLevel;
            int newLevel = origLevel + 1;
            child.RetryLevel = newLevel;

            if (context.RetryLevel > 5)
                throw new SecureLicenseException("E_RetriedTooManyTimes");

            Hashtable values = context.Values;

            // Forgetting the tried files lets a changed license store be searched again.
            values.Remove("TriedLicenseFiles");

            // With no specific license or file to retry, the original license is tested again,
            // this time with its signature checked.
            if (context.MustRetrySpecificLicense == null && context.MustRetrySpecificLicenseFile == null)
            {
                return TestLicense(context.OriginalLicense, context, false);
            }
            if (context.MustRetrySpecificLicense != null)
            {
                if (context.MustRetrySpecificLicense.CanUnlockBySerial)
                {
                    // A license unlockable by serial is retried with UseConfigFileOnly off. The
                    // old value is put back in finally, even when the test throws.
                    bool ok = context.Options.UseConfigFileOnly;

                    SecureLicense validated;

                    try
                    {
                        context.Options.UseConfigFileOnly = false;
                        validated = TestLicense(context.MustRetrySpecificLicense, context, false);
                    }
                    finally
                    {
                        context.Options.UseConfigFileOnly = ok;
                    }

                    return validated;
                }
                else
                {
                    return TestLicense(context.MustRetrySpecificLicense, context, false);
                }
            }
            else
            {
                // A specific file gets the same two passes as Validate: first setting aside
                // licenses that are not unlocked, then testing those with notUnlockedOnly.
                ArrayList delayLicenses = new ArrayList();
                SecureLicense result = null;

                LicenseFile file = context.MustRetrySpecificLicenseFile;
                result = LookForLicense(context, file.Licenses, false, delayLicenses);

                if (result == null)
                    result = LookForLicense(context, delayLicenses, true, null);

                // The file is told about the retry only when a license was found in it.
                if (result != null)
                    result.LicenseFile.Retry(context, true);

                return result;
            }
        }

        /// <summary>
        /// Runs the retry logic and commits its outcome. A null retry result passes through
        /// CommitValidation as null.
        /// </summary>
        internal static SecureLicense ValidateWithRetry(LicenseContext2 context)
        {
            SecureLicense result = RetryWithLicenseStoreChanges(context);

            return CommitValidation(context, result);
        }

        /// <summary>
        /// Reads the license file embedded as a manifest resource ("Enterprise.lic" when
        /// LicenseState.HasLicense, otherwise "runtime.lic"). If a ".ldat" file exists beside the
        /// assembly and its ReleaseVersion is not lower, that copy is returned instead. Returns
        /// null when the resource is missing.
        /// </summary>
        public static LicenseFile LoadLicenseFile(System.Type type)
        {
            string rtFile = "runtime.lic";
            string foundPath = rtFile;


            if (LicenseState.HasLicense())
                foundPath = "Enterprise.lic";

            PriradorTraceProvider.WriteTrace2("VLM monitoring: Uses lic file " + foundPath);

            string resourceName;
            Stream strm = RuntimeInfo.OpenFileManifest(type, foundPath, out resourceName);

            try
            {
                if (strm != null)
                {
                    LicenseFile licfile = new LicenseFile();

                    licfile.Open(strm);
                    licfile.DecompileEntries();

                    string licLocation = null;

                    // With a type resolution service (design time), the ".ldat" goes in the folder
                    // it reports and is named after the assembly's simple name.
                    if (LicenseManager.CurrentContext != null)
                    {
                        ITypeResolutionService resolutionService = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;

                        if (resolutionService != null)
                        {
                            string path;
                            path = resolutionService.GetPathOfAssembly(type.Assembly.GetName());

                            if (path != null)
                                licLocation = Path.Combine(path, type.Assembly.GetName().Name + @".ldat");
                        }
                    }

                    // Otherwise the CodeBase's local path gets ".ldat" appended, for example
                    // C:\app\Foo.dll becomes C:\app\Foo.dll.ldat.
                    if (licLocation == null)
                        licLocation = new Uri(type.Assembly.CodeBase).LocalPath + @".ldat";

                    // The location is set even when the embedded copy is returned, so later saves
                    // and the tried-file list use the ".ldat" path.
                    licfile._location = licLocation;

                    string decompiled = LicenseFile.GetDecompiledLocation(licLocation);
                    bool exists = File.Exists(licLocation) || LicenseFile.IsLicenseExists(licLocation) || File.Exists(decompiled);
                    if (exists)
                    {
                        LicenseFile licfile2 = new LicenseFile(licLocation, true);

                        licfile2.DecompileEntries();

                        // Ties go to the disk copy: if both are at release version 4, licfile2 is
                        // returned.
                        if (licfile.ReleaseVersion <= licfile2.ReleaseVersion)
                            return licfile2;
                    }

                    return licfile;
                }
            }
            finally
            {
                // The resource stream is disposed on every path. Both license files have finished
                // reading by then.
                if (strm != null)
                    strm.Dispose();
            }

            return null;
        }
        
        static SecureLicense LookForSuggestedLicense(LicenseContext2 context, ArrayList delayLicenses)
        {
            // A null context yields null, but a null delay list throws.
            if (context == null)
                return null;

            Guard.ThrowIfNull(delayLicenses, "delayLicenses");

            // construct stack trace
            StackTrace stack = new StackTrace(3, false);
            // The trace skips three frames. The loop stops at the first frame from an assembly
            // other than this library, mscorlib, System assemblies or the licensed type's own
            // assembly. A missing method or declaring type ends the search with null.
            Assembly callerAssembly = null;

            SecureLicense result = null;

            try
            {
                // look for the calling assembly
                for (int i = 0; i < stack.FrameCount; ++i)
                {
                    MethodBase frame = stack.GetFrame(i).GetMethod();

                    if (frame == null)
                        return null;

                    Type frameType = frame.DeclaringType;

                    if (frameType == null || frameType.Assembly == null)
                        return null;

                    callerAssembly = frame.DeclaringType.Assembly;

                    if (callerAssembly != typeof(SecureLicense).Assembly
                        && callerAssembly != typeof(Object).Assembly)
                    {
                        // Dynamic assemblies have no file to read a ".licenses" resource for, so
                        // the search gives up.
                        if (callerAssembly is AssemblyBuilder)
                            return null;

                        string callerName = callerAssembly.FullName;

                        // Prefix tests on the full name: "System.Web, Version=..." matches
                        // "System." and "System, Version=..." matches "System,", so framework
                        // assemblies are passed over.
                        if (!callerName.StartsWith(@"System.")
                            && !callerName.StartsWith(@"mscorlib")
                            && !callerName.StartsWith(@"System,")
                            && callerAssembly != context.Type.Assembly)
                            break;
                    }
                }

                if (callerAssembly == null)
                    return null;

                Hashtable suggestions = null;
                // The caller's file name is the URL-decoded last segment of its CodeBase, for
                // example ".../My%20App.exe" gives "My App.exe".
                string callerFile = HttpUtility.UrlDecode(callerAssembly.CodeBase.Substring(callerAssembly.CodeBase.LastIndexOf('/') + 1));
                object lookedFor = _compiledSuggestions[callerAssembly.CodeBase];
                suggestions = lookedFor as Hashtable;

                if (suggestions == null)
                {
                    // A non-Hashtable entry is the "nothing found" marker, so null is returned
                    // without opening the resource.
                    if (lookedFor != null)
                        return null;

                    lock (syncRoot)
                    {
                        if (suggestions == null)
                        {
                            string resourceName;
                            Stream strm = RuntimeInfo.OpenFileManifest(context.Type, callerFile + @".licenses", true, out resourceName);

                            if (strm == null)
                            {
                                // A missing resource is remembered with a marker object so later
                                // calls return early.
                                _compiledSuggestions[callerAssembly.CodeBase] = new object();
                                return null;
                            }

                            try
                            {
                                // Suggestions are matched by the caller file name in invariant
                                // upper case, for example "MY APP.EXE".
                                suggestions = FindSuggestions(strm, callerFile.ToUpper(CultureInfo.InvariantCulture));
                                _compiledSuggestions[callerAssembly.CodeBase] = suggestions == null ? (new object()) : suggestions;
                            }
                            finally
                            {
                                strm.Close();
                            }

                            if (suggestions == null)
                                return null;
                        }
                    }
                }

                // Looks up the exact assembly-qualified type name first, then any entry that
                // differs only in version.
                string qualifiedLicense = suggestions[context.Type.AssemblyQualifiedName] as string;
                if (qualifiedLicense == null)
                {
                    qualifiedLicense = GetForVersionIgnorer(suggestions, context.Type.AssemblyQualifiedName);
                }

                if (qualifiedLicense == null)
                    return null;

                LicenseFile suggestionsFile = new LicenseFile();

                suggestionsFile.AddLicensesFromString(qualifiedLicense);
                suggestionsFile._location = (new Uri(callerAssembly.CodeBase).LocalPath) + @".licenses." + Checksum.Hash(context.Type.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);
                if (File.Exists(suggestionsFile.Location) || LicenseFile.IsLicenseExists(suggestionsFile.Location))
                    suggestionsFile.ReadFileContentOnly(suggestionsFile.Location, true);
                else
                    suggestionsFile.DecompileEntries();

                result = LookForLicense(context, suggestionsFile.Licenses, false, delayLicenses);

                
            }
            finally
            {
                // A low-severity record is added whenever no license came out, including when an
                // exception is on its way out.
                if (result == null)
                    context.DiscardLicense("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);                
            }

            return result;
        }

        /// <summary>
        /// Gets an element which corresponds to a Type whose version is ignored.
        /// </summary>
        static string GetForVersionIgnorer(Hashtable table, string qualifiedName)
        {
            // Both names are stripped of their version and compared, ignoring case. The first
            // match in the table's enumeration order wins.
            qualifiedName = RemoveVersion(qualifiedName);
            foreach (string tryVersionIgnore in table.Keys)
            {
                if (String.Compare(RemoveVersion(tryVersionIgnore), qualifiedName, true, CultureInfo.InvariantCulture) == 0)
                    return table[tryVersionIgnore] as string;
            }

            return null;
        }

        /// <summary>
        /// Removes the version component from a type's fully qualified name.
        /// </summary>
        static string RemoveVersion(string name)
        {
            int start = name.IndexOf("Version=");

            if (start == -1)
                return name;

            int end = name.IndexOf(',', start);
            if (end == -1)
                return name.Substring(0, start - 2);

            return name.Remove(start - 2, end - start + 2);
        }

        /// <summary>
        /// Finds a resource in the stream which is indexed with the key name provided.
        /// </summary>
        static Hashtable FindSuggestions(Stream stream, string key)
        {            
            // Reads one serialized object, expected to be an object array whose first element is
            // the key string and whose second is the Hashtable. Any other shape or key yields
            // null.
            BinaryFormatter formatter = new BinaryFormatter();
            object[] block = formatter.Deserialize(stream) as object[];

            object[] item = block;
            {                                   
                if (item != null)
                {
                    if (item[0] is string && (String)item[0] == key)
                    {
                        return item[1] as Hashtable;
                    }
                }                            
            }
            return null;
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static string GetSystemInfo()
        {
            // Builds a text report with two sections, runtime details and loaded assemblies, each
            // under a formatted title and a dashed rule.
            StringBuilder b = new StringBuilder();

            b.Append(LicenseLog.Format("M_SystemInfo"));
            b.Append(Environment.NewLine);

            b.Append("--------------------------------------------------");
            b.Append(Environment.NewLine);
            b.Append(Environment.NewLine);

            b.Append(RuntimeInfo.Details());
            b.Append(Environment.NewLine);
            b.Append(Environment.NewLine);

            b.Append(LicenseLog.Format("M_Assemblies"));
            b.Append(Environment.NewLine);

            b.Append("--------------------------------------------------");
            b.Append(Environment.NewLine);
            b.Append(Environment.NewLine);

            b.Append(RuntimeInfo.DetailsAssemblies());

            return b.ToString();
        }

        public static void ResetCache()
        {
            // Monitor is re-entrant, so TryEnter fails only when another thread holds syncRoot.
            // Then the reset runs asynchronously through BeginInvoke instead of blocking.
            // Otherwise the probe lock is released and the reset runs inline.
            if (!Monitor.TryEnter(syncRoot))
            {
                // run on another thread to prevent deadlock
                new MethodInvoker(ResetCacheInternal).BeginInvoke(null, null);
                return;
            }
            else
                Monitor.Exit(syncRoot);

            ResetCacheInternal();
        }

        static void ResetCacheInternal()
        {
            // Entries are copied and the cache cleared under the lock. Invalidation and disposal
            // run afterwards on the copied DictionaryEntry values.
            ArrayList disturbed = new ArrayList();
            
            lock (LicenseValidator.syncRoot)
            {
                disturbed.AddRange(_licenses);
                _licenses.Clear();
            }

            ProcessCacheClearEntries(disturbed);                
        }

        public static void InvalidateType(Type type)
        {
            // Same deadlock-avoiding pattern as ResetCache, for the cache entries of one type.
            if (!Monitor.TryEnter(syncRoot))
            {
                // run on another thread to prevent deadlock
                new TypeResetCallback(ResetCacheInternal).BeginInvoke(type, null, null);
                return;
            }
            else
                Monitor.Exit(syncRoot);

            ResetCacheInternal(type);
        }

        static void ResetCacheInternal(Type type)
        {
            if (type == null)
                return;

            // Removes keys that start with the type's full name, with its assembly name plus type
            // name, or with the assembly name twice plus ".*". For assembly A and type N.T these
            // are "N.T", "AN.T" and "AA.*".
            string cacheName = AssemblyNameHelper.GetQualifiedName(type.Assembly);
            string lookFor = cacheName + type.FullName;
            string lookForAlt = cacheName + cacheName + @".*";

            string typeName = type.FullName;

            ArrayList disturbed = new ArrayList();

            lock (LicenseValidator.syncRoot)
            {
                foreach (DictionaryEntry e in _licenses)
                {
                    string name = e.Key as string;

                    if (name.StartsWith(typeName) || name.StartsWith(lookFor) || name.StartsWith(lookForAlt))
                    {
                        disturbed.Add(e);
                    }
                }

                // Removal happens in a second loop because a Hashtable can't be changed while it
                // is being enumerated.
                foreach (DictionaryEntry e in disturbed)
                {
                    _licenses.Remove(e.Key);
                }
            }

            ProcessCacheClearEntries(disturbed);
        }

        /// <summary>
        /// Each removed license is invalidated, and its activation contexts are moved out under the
        /// lock. Each context gets a queued cache-reset callback, and then the license is disposed.
        /// </summary>
        static void ProcessCacheClearEntries(ArrayList disturbed)
        {
            foreach (DictionaryEntry e in disturbed)
            {
                SecureLicense license = e.Value as SecureLicense;
                license.Invalidate();

                if (license.ActivationContexts != null)
                {
                    ArrayList contexts = new ArrayList();

                    lock (LicenseValidator.syncRoot)
                    {
                        contexts.AddRange(license.ActivationContexts);
                        license.ActivationContexts.Clear();
                    }

                    foreach (object context in contexts)
                    {
                        ((LicenseContext2)context).QueueCallback(10000, new ValidationRecord(
                                    "E_CacheReset",
                                    null, null, ErrorSeverity.Low), null);                        
                    }
                }
                
                license.Dispose();
            }
        }

        public static void InvalidateLicense(SecureLicense l)
        {                      
           
            // Same deadlock-avoiding pattern as ResetCache, for the cache entries of one license.
            if (!Monitor.TryEnter(syncRoot))
            {
                // run on another thread to prevent deadlock
                new LicenseResetCallback(ClearCacheInternal).BeginInvoke(l, null, null);
                return;
            }
            else
                Monitor.Exit(syncRoot);

            ClearCacheInternal(l);
        }

        static void ClearCacheInternal(SecureLicense l)
        {
            ArrayList disturbed = new ArrayList();

            lock (LicenseValidator.syncRoot)
            {
                foreach (DictionaryEntry e in _licenses)
                {
                    SecureLicense s = e.Value as SecureLicense;

                    // An entry matches on the same serial number in the same license file, or on
                    // the same license id.
                    if ((s.SerialNumber == l.SerialNumber && s.LicenseFile.Location == l.LicenseFile.Location) || s.LicenseId == l.LicenseId )
                    {
                        disturbed.Add(e);
                    }
                }

                foreach (DictionaryEntry e in disturbed)
                {
                    _licenses.Remove(e.Key);
                }
            }

            ProcessCacheClearEntries(disturbed);

        }

        static SecureLicense RetryFromCache(LicenseContext2 context)
        {
            // Looks in _licenses under the type-specific key, then under the assembly wildcard
            // key, mirroring the two key forms CommitValidation writes.
            SecureLicense validating = null;

            string cacheName;

            {
                if (context.Instance != null)
                    cacheName = AssemblyNameHelper.GetQualifiedName(context.Instance.GetType().Assembly);
                else
                    cacheName = null;

            }

            string key = cacheName + context.Type.FullName;

            {
                StringBuilder keyClone = new StringBuilder();

                lock (LicenseValidator.syncRoot)
                {
                    validating = _licenses[key] as SecureLicense;

                    if (validating == null)
                    {
                        validating = _licenses[key + keyClone.ToString()] as SecureLicense;

                        if (validating == null)
                        {
                            key = cacheName + AssemblyNameHelper.GetQualifiedName(context.Type.Assembly) + @".*";

                            validating = _licenses[key] as SecureLicense;

                            if (validating == null)
                            {
                                validating = _licenses[key + keyClone.ToString()] as SecureLicense;
                            }
                        }
                    }
                }
            }

            // Only a cached license with a signature is committed again. If the commit fails or
            // throws, the license is marked uncached, disposed and evicted under whichever key
            // matched.
            if (validating != null && validating.Signature != null)
            {
                try
                {
                    SecureLicense result = CommitValidation(context, validating);

                    if (result == null)
                    {
                        validating._isCached = false;
                        validating.Dispose();

                        _licenses.Remove(key);
                    }
                    return result;
                }
                catch
                {
                    lock (LicenseValidator.syncRoot)
                    {
                        validating._isCached = false;
                        validating.Dispose();

                        _licenses.Remove(key);
                    }
                }
            }
           

            return null;
        }

        /// <summary>
        /// Puts the license at the front of its type's list, so RetryFromSuggestionCache tries the
        /// newest first. The list itself is created once under a double-checked lock.
        /// </summary>
        public static void CacheByType(System.Type type, SecureLicense license)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (license == null)
                throw new ArgumentNullException("license");

            string key = type.FullName;
            List<SecureLicense> licenses;

            if (!_globalSuggestionCache.TryGetValue(key, out licenses))
            {  
                lock (LicenseValidator.syncRoot)
                {
                    if (!_globalSuggestionCache.TryGetValue(key, out licenses))
                    {
                        licenses = new List<SecureLicense>();
                        _globalSuggestionCache[key] = licenses;
                    }                   
                }
            }

            licenses.Insert(0, license);
        }

        /// <summary>
        /// Retries the validation of a context's Type from the global suggestion cache.
        /// <see cref="LicenseValidator.CacheByType(Type,SecureLicense)"/>.
        /// </summary>
        /// <param name="context">A <see cref="LicenseContext2"/> which must be applied as the context for license validation.</param>
        /// <param name="delayLicenses">A <see cref="ArrayList"/> to which licenses which must be delay-checked should be recorded.</param>
        static SecureLicense RetryFromSuggestionCache(LicenseContext2 context, ArrayList delayLicenses)
        {
            // Searches the type's list with notUnlockedOnly set, so trials that are not unlocked
            // come last. A missing list or no match adds the same low-severity record and returns
            // null.
            if (context == null)
                throw new ArgumentNullException("context");

            List<SecureLicense> licenses = null;

            string key = context.Type.FullName;

            if (_globalSuggestionCache.TryGetValue(key, out licenses))
            {
                SecureLicense r = LookForLicense(context, licenses, true, delayLicenses);

                if (r != null)
                    return r;
                else
                    context.DiscardLicense("E_NoLicensesFound", null, null, ErrorSeverity.Low, LicenseLog.Format("M_SuggestionCache"));
            }
            else
                context.DiscardLicense("E_NoLicensesFound", null, null, ErrorSeverity.Low, LicenseLog.Format("M_SuggestionCache"));

            return null;
        }

        /// <summary>
        /// The component-model entry point: it passes the supplied context to Validate and skips
        /// its own frame in the stack trace.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            return Validate(instance, type, null, context, new StackTrace(1, false));
        }
         

        /// <summary>
        /// One queued event call: the delegate and argument array the loop passes to DynamicInvoke,
        /// plus the context it belongs to.
        /// </summary>
        struct QueuedInvocation
        {
            public LicenseContext2 Context;
            public Delegate Callback;
            public object[] Arguments;

            /// <summary>
            /// With params, passing (c, d, null, record) yields Arguments = {null, record}.
            /// </summary>
            public QueuedInvocation(LicenseContext2 c, Delegate d, params object[] args)
            {
                Context = c;
                Callback = d; 
                Arguments = args;
            }
        }

        /// <summary>
        /// Runs Validate on an STA background task and keeps the result or the exception for the
        /// thread that waits on it.
        /// </summary>
        class ValidateTask : StaBackgroundTask
        {
            object _instance;
            System.Type _type;
            LicenseRequestInfo _requestInfo;
            System.ComponentModel.LicenseContext _licenseContext;
            System.Diagnostics.StackTrace _stack;
            System.Exception _error;
            SecureLicense _result;

            public ValidateTask(object instance, System.Type type, LicenseRequestInfo requestInfo, System.ComponentModel.LicenseContext context, StackTrace stack)
            {
                _instance = instance;
                _type = type;
                _requestInfo = requestInfo;
                _licenseContext = context;
                _stack = stack;

                RethrowOnFailure = true;
            }

            protected override void Execute()
            {
                try
                {
                    _result = Validate(_instance, _type, _requestInfo, _licenseContext, _stack);
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
            }

            public System.Exception Error
            {
                get
                {
                    return _error;
                }
            }

            public SecureLicense Result
            {
                get
                {
                    return _result;
                }
            }
        }

        /// <summary>
        /// Runs DeactivateCore on an STA background task. The exception and the boolean result are
        /// kept for the waiting thread, and the deactivation code goes into the static field.
        /// </summary>
        class DeactivateTask : StaBackgroundTask
        {
            object _instance;
            System.Type _type;
            LicenseRequestInfo _requestInfo;
            SecureLicense _license;
            System.Diagnostics.StackTrace _stack;
            System.Exception _error;
            bool _inner;

            public DeactivateTask(SecureLicense license, object instance, System.Type type, LicenseRequestInfo requestInfo, StackTrace stack)
            {
                _license = license;                
                _instance = instance;
                _type = type;
                _requestInfo = requestInfo;
                _stack = stack;

                RethrowOnFailure = true;
            }

            protected override void Execute()
            {
                try
                {
                    // The out argument writes straight into _asyncDeactivationResult, which
                    // DeactivateCore reads after RunAndWait returns.
                    _inner = DeactivateCore(_license, _instance, _type, _requestInfo, _stack, out _asyncDeactivationResult);                    
                }
                catch (Exception ex)
                {
                    _error = ex;
                }                
            }


            public Exception Error
            {
                get
                {
                    return _error;
                }
            }

            /// <summary>
            /// The value DeactivateCore returned, true only when the deactivation committed.
            /// </summary>
            public bool Activated
            {
                get
                {
                    return _inner;
                }
            }
        }

        /// <summary>
        /// Delegate shapes of ResetCacheInternal(Type) and ClearCacheInternal, used with
        /// BeginInvoke when syncRoot is busy.
        /// </summary>
        delegate void TypeResetCallback(Type contextType);
        delegate void LicenseResetCallback(SecureLicense l);
                           

        #region Custom Algorithm Extensibility

        /// <summary>
        /// Registered processors, keyed by "assembly full name:algorithm" as built in
        /// RegisterProcessor and FindProcessor.
        /// </summary>
        static Hashtable _unmanagedCryptoResources = new Hashtable();

        internal sealed class ProcessorRegistration
        {
            public Assembly Assembly;
            public CodeAlgorithm Algorithm;
            public object Processor;
            public string MethodName;
            public MethodInfo Method;
            public string Label;
        }

        /// <summary>
        /// Looks up the processor registered by the licensed type's assembly for the algorithm.
        /// Null means none was registered.
        /// </summary>
        internal static ProcessorRegistration FindProcessor(LicenseContext2 context, CodeAlgorithm algorithm)
        {
            Assembly assembly = context.Type.Assembly;
            return _unmanagedCryptoResources[assembly.FullName + @":" + algorithm.ToString()] as ProcessorRegistration;            
        }

        /// <summary>
        /// Registers at most one processor per assembly and algorithm, and a second registration
        /// throws. Null assembly, processor or method name is rejected, and the caller is checked
        /// against asm.
        /// </summary>
        public static void RegisterProcessor(Assembly asm, CodeAlgorithm algo, object processor, string methodName, string label)
        {
            Guard.ThrowIfNull(asm, "asm");
            Guard.ThrowIfNull(processor, "processor");
            Guard.ThrowIfNull(methodName, "methodName");
            Guard.IsCallerFromAssembly(asm);
            
            string key = asm.FullName + @":" + algo.ToString();

            lock(LicenseValidator.syncRoot)
            {
                if (_unmanagedCryptoResources[key] != null)
                    throw new SecureLicenseException("E_ProcessorAlreadyRegistered");

                // The method is found by name, ignoring case, among public and non-public instance
                // methods. Overloads with that name make GetMethod throw AmbiguousMatchException.
                MethodInfo method = processor.GetType().GetMethod(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (method == null)
                    throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);

                ProcessorRegistration resource = new ProcessorRegistration()
                {
                    Assembly = asm,
                    Algorithm = algo,
                    Processor = processor,
                    MethodName = methodName,
                    Method = method,
                    Label = label
                };

                _unmanagedCryptoResources[key] = resource;
            }
        }
        #endregion
    }
}
