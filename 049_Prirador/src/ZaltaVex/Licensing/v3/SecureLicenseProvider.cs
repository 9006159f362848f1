/*
 * Resolves, validates and caches the license that applies to a licensed component type. Validation
 * runs under SyncRoot and tries several sources in order: license strings kept in persisted
 * storage, then an embedded license file (a newer saved .ldat copy wins over it), then the trial
 * licenses that were set aside on the first pass. A granted license is made read-only, granted by
 * its limits and stored in a static cache under a key built from assembly short names and the type
 * name. The static events report delayed results; when a context exists, those reports are queued
 * to one background thread. The release and flush methods remove cache entries and dispose them,
 * and they switch to an asynchronous call when SyncRoot is already held.
 */
namespace ZaltaVex.Licensing.v3
{
 using System;
 using System.Collections;
 using System.ComponentModel;
 using System.Reflection;
 using System.Reflection.Emit;
 using System.IO;
 using System.IO.IsolatedStorage;
 using System.Globalization;
 using System.Web;
 using System.Collections.Generic;
 using System.CodeDom.Compiler;
 using System.ComponentModel.Design;
 using System.Diagnostics;
 using System.Threading;
 using System.Runtime.Serialization.Formatters.Binary;
 using System.Text;
 using System.Windows.Forms;
 using System.Runtime.Serialization;
 using Prirador.Licensing.Helpers;

 /// <summary>
 /// The SecureLicenseProvider resolves, validates and caches the SecureLicense
 /// that applies to a licensed component.
 /// </summary>
 internal sealed class SecureLicenseProvider : LicenseProvider
 {
  /// <summary>
  /// Maps key strings built by CacheLicenses (context assembly short name plus licensed type full
  /// name, or plus licensed assembly short name and ".*") to granted SecureLicense instances.
  /// </summary>
  static Hashtable cache = new Hashtable();
  /// <summary>
  /// Auto-reset, so each Set wakes the worker once. ProcessQueue then drains every pending call
  /// before it waits again.
  /// </summary>
  static AutoResetEvent queueSignal = new AutoResetEvent(false);
  /// <summary>
  /// Created by the first Enqueue together with its worker thread. While it is null, no worker
  /// thread exists yet.
  /// </summary>
  static Queue invocationQueue;

  /// <summary>
  /// Occurs when a license validated on a background thread cannot be granted.
  /// </summary>
  public static event LicenseEventHandler DelayedValidationFailed
  {
   add
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = validationFailed;
    // Lock-free subscribe. The handler is combined with a snapshot, and CompareExchange stores the
    // result only if the field still holds that snapshot. Otherwise the loop retries with the
    // value another thread stored.
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler combined = (LicenseEventHandler) Delegate.Combine(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref validationFailed, 
      combined, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
   remove
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = validationFailed;
    // Same lock-free pattern as add, using Delegate.Remove. Removing a handler that is not
    // subscribed leaves the list unchanged.
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler removed = (LicenseEventHandler) Delegate.Remove(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref validationFailed, 
      removed, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
  }

  /// <summary>
  /// Backing field for DelayedValidationFailed. HasLiveFailureHandlers and RaiseValidationFailed
  /// read it.
  /// </summary>
  static LicenseEventHandler validationFailed;

  /// <summary>
  /// With a context, the handlers are queued to run on the background thread with arguments (null,
  /// info). Without a context, they run synchronously on the caller's thread. With no subscribers,
  /// nothing happens.
  /// </summary>
  internal static void RaiseValidationFailed(SecureLicenseContext context, LicenseFailureContext info)
  {
   if (validationFailed != null)
    if (context != null)
     Enqueue(new QueuedCall(context, validationFailed, null, info));
    else
     validationFailed(null, info);
  }

  /// <summary>
  /// A delegate plus the argument array later passed to DynamicInvoke. The arguments must match the
  /// delegate's parameter list.
  /// </summary>
  struct QueuedCall
  {
   public SecureLicenseContext Context;
   public System.Delegate Method;
   public object[] Arguments;

   /// <summary>
   /// Called as (context, handler, null, info), so params gives Arguments = { null, info }, which
   /// is the sender and event args of a LicenseEventHandler.
   /// </summary>
   public QueuedCall(SecureLicenseContext context, System.Delegate method, params object[] args)
   {
    this.Context = context;
    this.Method = method;
    this.Arguments = args;
   }
  }

  static void Enqueue(QueuedCall invocation)
  {
   // The lock lets only one caller create the queue and start the worker thread, even if several
   // threads enqueue at the same moment.
   lock (SyncRoot)
   {
    if (invocationQueue == null)
    {
     invocationQueue = new Queue();
     Thread thread = new Thread(new ThreadStart(ProcessQueue));
     // A background thread, so its endless wait loop never keeps the process alive at exit.
     thread.IsBackground = true;
     thread.Start();
    }
   }

   // Caps the pending calls. With 1024 calls waiting, one more is still accepted (making 1025),
   // and the next call throws E_ValidationOverflow.
   if (invocationQueue.Count > 1024)
    throw new SecureLicenseException("E_ValidationOverflow");

   invocationQueue.Enqueue(invocation);
   // Signals only after the item is in the queue, so the woken worker finds it.
   queueSignal.Set();
  }

  /// <summary>
  /// Occurs after a license is validated on a background thread.
  /// </summary>
  public static event LicenseEventHandler DelayedValidationComplete
  {
   add
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = validationComplete;
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler combined = (LicenseEventHandler) Delegate.Combine(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref validationComplete, 
      combined, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
   remove
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = validationComplete;
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler removed = (LicenseEventHandler) Delegate.Remove(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref validationComplete, 
      removed, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
  }

  /// <summary>
  /// Backing field for DelayedValidationComplete, updated by the same CompareExchange loops.
  /// </summary>
  static LicenseEventHandler validationComplete;

  /// <summary>
  /// Routed the same way as RaiseValidationFailed: queued when a context is given, otherwise
  /// invoked directly.
  /// </summary>
  internal static void RaiseDelayedValidationComplete(SecureLicenseContext context, LicenseFailureContext info)
  {
   if (validationComplete != null)
    if (context != null)
     Enqueue(new QueuedCall(context, validationComplete, null, info));
    else
     validationComplete(null, info);
  }

  /// <summary>
  /// Occurs when an error is detected while validating a license.
  /// </summary>
  public static event LicenseEventHandler ErrorOccurred
  {
   add
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = errorOccurred;
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler combined = (LicenseEventHandler) Delegate.Combine(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref errorOccurred, 
      combined, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
   remove  
   {
    LicenseEventHandler oldHandler;
    LicenseEventHandler newHandler = errorOccurred;
    do 
    {
     oldHandler = newHandler;
     LicenseEventHandler removed = (LicenseEventHandler) Delegate.Remove(oldHandler, value);
     newHandler = (LicenseEventHandler) System.Threading.Interlocked.CompareExchange(
      ref errorOccurred, 
      removed, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
  }

  static LicenseEventHandler errorOccurred;

  /// <summary>
  /// Unlike the delayed events, ErrorOccurred handlers always run synchronously on the reporting
  /// thread, with a null sender.
  /// </summary>
  internal static void RaiseErrorOccurred(LicenseFailureContext info)
  {
   if (errorOccurred != null)
    errorOccurred(null, info);
  }

  /// <summary>
  /// Worker loop, started once by Enqueue. WaitOne(-1) blocks with no timeout until queueSignal is
  /// set, then every queued call runs in FIFO order.
  /// </summary>
  static void ProcessQueue()
  {
   for (; ; )
   {
    queueSignal.WaitOne(-1, false);

    while (invocationQueue.Count > 0)
    {
     QueuedCall invocation = (QueuedCall) invocationQueue.Dequeue();
     // Late-bound invocation. An exception thrown by a handler comes out wrapped in
     // TargetInvocationException.
     invocation.Method.DynamicInvoke(invocation.Arguments);
    }
   }
  }

  /// <summary>
  /// Occurs when a help link is clicked.
  /// </summary>
  public static event HelpEventHandler HelpRequested
  {
   add
   {
    HelpEventHandler oldHandler;
    HelpEventHandler newHandler = helpRequested;
    do 
    {
     oldHandler = newHandler;
     HelpEventHandler combined = (HelpEventHandler) Delegate.Combine(oldHandler, value);
     newHandler = (HelpEventHandler) System.Threading.Interlocked.CompareExchange(
      ref helpRequested, 
      combined, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
   remove  
   {
    HelpEventHandler oldHandler;
    HelpEventHandler newHandler = helpRequested;
    do 
    {
     oldHandler = newHandler;
     HelpEventHandler removed = (HelpEventHandler) Delegate.Remove(oldHandler, value);
     newHandler = (HelpEventHandler) System.Threading.Interlocked.CompareExchange(
      ref helpRequested, 
      removed, 
      oldHandler); 
    } 
    while (newHandler != oldHandler);
   }
  }

  static HelpEventHandler helpRequested;

  /// <summary>
  /// Raised synchronously with a null sender. ValidateCore also uses whether this event has
  /// subscribers to set the context's IsRestricted flag.
  /// </summary>
  internal static void RaiseHelpRequested(HelpRequestedEventArgs info)
  {
   if (helpRequested != null)
    helpRequested(null, info);
  }

  /// <summary>
  /// Serializes validation, deactivation, cache changes and registrations across all callers of
  /// this class.
  /// </summary>
  public static readonly object SyncRoot = new object();
  public static readonly object ResourceLock = new object();
  /// <summary>
  /// The context of the validation in progress. Each validation saves the previous value and
  /// restores it in finally, so a nested validation hands the outer context back.
  /// </summary>
  static SecureLicenseContext activeContext;
  static bool shuttingDown = false;

  /// <summary>
  /// Filled by TryValidateWorker through its out argument. ValidateCore copies it to the caller's
  /// webUris after the worker finishes.
  /// </summary>
  static string[] lastActivationCodes;

  /// <summary>
  /// Keyed by assembly CodeBase. The value is either the Hashtable read from that assembly's
  /// ".licenses" resource or a plain object marker meaning nothing usable was found, so the
  /// resource is not searched again.
  /// </summary>
  static Hashtable compiledLicenses = new Hashtable();
  /// <summary>
  /// ProcessorRegistration entries keyed by "assembly full name:algorithm".
  /// </summary>
  static Hashtable processors = new Hashtable();
  /// <summary>
  /// Registered licenses keyed by type FullName. Each list keeps the most recently registered
  /// license first.
  /// </summary>
  static Dictionary<string, List<SecureLicense>> registeredLicenses = new Dictionary<string, List<SecureLicense>>();

  /// <summary>
  /// Hooks process exit, domain unload and Windows Forms exit, so the cache is flushed on whichever
  /// happens. OnShutdown can therefore run more than once.
  /// </summary>
  static SecureLicenseProvider()
  {
   System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnShutdown);
   System.AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnShutdown);
   System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnShutdown);
  }

  static void OnShutdown(object sender, EventArgs args)
  {
   // Set before flushing, so IsShuttingDown already reports true while licenses are being
   // disposed.
   shuttingDown = true;
   ScheduleCacheFlush();
  }

  /// <summary>
  /// Indicates whether a live handler is attached to the DelayedValidationFailed event.
  /// </summary>
  public static bool HasLiveFailureHandlers
  {
   // Counts a handler as live if its Target is not a WeakReference, or is a WeakReference that is
   // still alive with a non-null target. Static handlers have no Target and count whenever a
   // Method is present. For example, a list with one handler whose target is a dead WeakReference
   // returns false.
   get
   {
    LicenseEventHandler invocation = validationFailed;
    if (invocation != null)
    {
     foreach (Delegate d in invocation.GetInvocationList())
     {
      if (d.Target != null)
      {
       object obj = d.Target;
       WeakReference weakRef = obj as WeakReference;
       if (weakRef != null)
       {
        if (!weakRef.IsAlive)
         continue;
        obj = weakRef.Target;
       }
       if (obj != null)
        return true;
      }
      else
       if (d.Method != null)
        return true;
     }
    }

    return false;
   }
  }

  /// <summary>
  /// Gets the context of the validation currently in progress.
  /// </summary>
  public static SecureLicenseContext ActiveContext
  {
   get
   {
    return activeContext;
   }
  }

  /// <summary>
  /// Indicates whether the application is shutting down.
  /// </summary>
  public static bool IsShuttingDown
  {
   get
   {
    return shuttingDown;
   }
  }

  /// <summary>
  /// Validates a component. This resolves the most appropriate license for the component and
  /// returns the result.
  /// </summary>
  /// <remarks>
  /// If no license can be granted, a NoLicenseException is thrown.
  /// </remarks>
  /// <param name="instance">The component which a license should be resolved for</param>
  /// <param name="type">The type of the component, if not the underlying type of <paramref name="instance"/></param>
  /// <returns>The license which was granted.</returns>
  public static SecureLicense Validate(object instance, Type type, LicenseOptions requestInfo)
  {
   // StackTrace(1, false) skips this frame, so the recorded source starts at the caller and
   // carries no file information.
   return ValidateInternal(instance, type, requestInfo, null, new StackTrace(1, false));
  }
  
  /// <summary>
  /// Core validation shared by Validate, GetLicense and ValidateWorker. It returns a granted
  /// license or throws NoLicenseException. Errors along the way become context reports rather than
  /// exceptions, and the finally block turns a null result into the exception.
  /// </summary>
  static SecureLicense ValidateInternal(object instance, Type type, LicenseOptions requestInfo, LicenseContext context, StackTrace source)
  {
   if (instance == null && type == null)
    throw new ArgumentNullException("instance");

   if (type == null)
   {
    type = instance.GetType();

    // A page compiled into an assembly marked with GeneratedCodeAttribute is a generated subclass,
    // so its base type is the one licensed.
    if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null)
     type = type.BaseType;
   }

   // The whole resolution holds SyncRoot. Only one validation runs at a time, and activeContext
   // cannot be changed by another thread midway.
   lock (SyncRoot)
   {
    SecureLicense result = null;
    
    // Collects licenses that ValidateSet defers on its first passes. They are tried together at
    // the end with trial licenses last.
    ArrayList delayLicenses = new ArrayList();
    SecureLicenseContext lastContext = null;
    SecureLicenseContext newContext = null;
    CultureInfo culture = null;
    IntPtr exTaskPtr = IntPtr.Zero;
    try
    {
     // The native enter step runs only when native methods are available and the runtime version
     // is above the threshold. Any failure is ignored, leaving exTaskPtr zero so the matching Exit
     // is skipped.
     if (NativeMethods.IsAvailable && (int)RuntimeDetector.Current.Version > 81)
      try
      {
       NativeMethods.Enter(ref exTaskPtr);
      }
      catch { }

     // A missing options object becomes default options marked implicit. CacheLicenses does not
     // store licenses granted for implicit requests in the cache.
     if (requestInfo != null)
      requestInfo.Normalize();
     else
     {
      requestInfo = new LicenseOptions();
      requestInfo.IsImplicit = true;
     }

     // All parsing during validation runs under the invariant culture. The pushed culture is
     // popped in the finally block.
     culture = ConfigValueParser.PushInvariantCulture();

     // Uses the LicenseContext passed in (from GetLicense), or LicenseManager.CurrentContext when
     // none was given.
     newContext = new SecureLicenseContext(context == null ? LicenseManager.CurrentContext : context, type, instance, requestInfo, source);
     lastContext = activeContext;
     activeContext = newContext;

     LicenseManager2.Initialize(newContext, type);

     SecureLicenseContext.Current = newContext;

     // First source: an enterprise license string stored under a fixed property name for
     // LicenseManager2.TargetServer. A return from inside the try still runs the finally block,
     // which restores the context and culture.
     if (PersistedStorage.IsPropertyExist(LicenseManager2.TargetServer, "PriradorSoftwareEnterpriseLicense")) 
     {
       string licStr = PersistedStorage.GetStringFromProperty(LicenseManager2.TargetServer, "PriradorSoftwareEnterpriseLicense");
       LicenseFile lict = new LicenseFile();
       lict.Parse(licStr);
       result = CacheLicenses(newContext, ValidateSet(newContext, lict.RootLicense, false, delayLicenses));

       if (result != null)
        return result;
     }
     // Second source: a license string stored under the assembly-version key. It is skipped for
     // types whose name contains "ELicense".
     if (result == null && !type.Name.Contains("ELicense") && PersistedStorage.IsPropertyExist(LicenseManager2.TargetServer, LicenseManager2.GetAssemblyVersionKey()))
     {
       string licStr = PersistedStorage.GetStringFromProperty(LicenseManager2.TargetServer, LicenseManager2.GetAssemblyVersionKey());
       LicenseFile lict = new LicenseFile();
       lict.Parse(licStr);
       result = CacheLicenses(newContext, ValidateSet(newContext, lict.RootLicense, false, delayLicenses));

       if (result != null)
        return result;
     }

     // Third source: the embedded license file. A missing file is reported with low severity and a
     // load exception with high severity, and neither stops the final deferred pass.
     if (result == null)
     {
      try
      {
       LicenseFile licenseFile = LoadLicenseFile(type);

       if (licenseFile != null)
        result = CacheLicenses(newContext, ValidateSet(newContext, licenseFile.RootLicense, false, delayLicenses));
       else
        newContext.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low,
         ResourceStrings.GetString("M_CurrentAssembly"));
      }
      catch (Exception ex)
      {
       newContext.ReportError("E_NoLicensesFound", null, ex, ErrorSeverity.High,
        ResourceStrings.GetString("M_CurrentAssembly"));
      }
     }

     // Last pass: the licenses deferred earlier, with designersFirst true and no further deferral
     // list, so non-trial licenses are tried before trials.
     if (result == null)
      result = CacheLicenses(newContext, ValidateSet(newContext, delayLicenses, true, null));

     if (result != null)
      return result;
    }
    catch (Exception ex)
    {
     // After the context exists, an unexpected exception becomes an E_UnexpectedValidate report
     // and the result is treated as no license. Only failures before the context is built
     // propagate unchanged.
     result = null;
     if (newContext != null)
      newContext.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
     else
      throw;
    }
    finally
    {
     // The nested try/finally makes sure the native exit runs even when NoLicenseException is
     // thrown below.
     try
     {
      if (newContext != null)
      {
       if (result == null)
       {
        // A context still pending means the search was cut short, which is recorded before the
        // failure report is started.
        if (newContext.IsPending)
         newContext.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low);

        try { newContext.StartFailureReport(); }
        catch { }
       }

       // In web applications using developer mode, unless the banner is hidden, a yellow notice is
       // registered as page script whether or not a license was found.
       if (newContext.Options.DeveloperMode && !newContext.Options.HideDeveloperBanner && ConfigValueParser.IsWebApplication)
        newContext.RegisterPageScript("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + ResourceStrings.GetString("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null,
        default(DisplayMode), false);

       try { newContext.ReleaseIfUnused(); }
       catch { }
      }

      // Restores the context of any outer validation before the culture is popped and the thread's
      // current context is cleared.
      activeContext = lastContext;

      // cleanup
      if (culture != null)
      {
       try { ConfigValueParser.PopCulture(culture); }
       catch { }
      }
      
      SecureLicenseContext.Current = null;

      // Every failed path that had a context ends here with NoLicenseException carrying that
      // context and its reports.
      if (result == null && newContext != null)
       throw new NoLicenseException(newContext);
     }
     finally
     {
      if (exTaskPtr != IntPtr.Zero)
       NativeMethods.Exit(exTaskPtr);
     }
    }

    return result;
   }
  }

  /// <summary>
  /// Same as TryValidate, but also returns the activation code produced by deactivation in webUris.
  /// </summary>
  public static bool TryValidateWithKeys(SecureLicense license, object instance, Type type, LicenseOptions requestInfo, out string[] webUris)
  {
   return ValidateCore(license, instance, type, requestInfo, new StackTrace(1, false), out webUris);
  }

  public static bool TryValidate(SecureLicense license, object instance, Type type, LicenseOptions requestInfo)
  {
   string[] webUris;
   return ValidateCore(license, instance, type, requestInfo, new StackTrace(1, false), out webUris);
  }
  
  /// <summary>
  /// Deactivates a license that has activation limits. It returns true only when every qualifying
  /// limit approves the check and the commit, and the license file is then saved. It returns false
  /// when no limit qualifies or any limit refuses.
  /// </summary>
  internal static bool ValidateCore(SecureLicense license, object instance, Type type, LicenseOptions requestInfo, StackTrace source, out string[] webUris)
  {
   ArgumentGuard.NotNull(license, "license");

   if (instance == null && (type == null))
    throw new ArgumentNullException("instance");

   if (type == null)
    type = instance.GetType();

   webUris = null;

   // On a non-STA thread outside server and web processes, the work is repeated on an STA worker
   // thread. The worker's codes arrive through lastActivationCodes and any error it caught is
   // rethrown here.
   if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA
    && !ConfigValueParser.IsServerProcess
    && !ConfigValueParser.IsWebApplication)
   {
    var thread = new TryValidateWorker(license, instance, type, requestInfo, source);
    thread.Run();
    if (thread.Error != null)
     throw thread.Error;

    webUris = lastActivationCodes;
    return thread.Granted;
   }

   CultureInfo culture = null;
   SecureLicenseContext cc = null, dd = null;

   lock (SyncRoot)
   {
    try
    {
     culture = ConfigValueParser.PushInvariantCulture();

     dd = new SecureLicenseContext
      (
      LicenseManager.CurrentContext,
      type,
      instance,
      requestInfo,
      source
      );

     cc = activeContext;
     activeContext = dd;
     SecureLicenseContext.Current = dd;

     // The new context is marked restricted when HelpRequested has subscribers.
     dd.IsRestricted = (helpRequested != null);

     Limit[] limits = license.Limits.FindLimits(typeof(ActivationLimit), true);

     // A license with no activation limits cannot be deactivated, so false is returned without
     // touching the license or its file.
     if (limits == null || limits.Length == 0)
      return false;

     bool valid = false;
     // At least one limit must have activation codes and allow deactivation. The others are
     // skipped in both passes below.
     foreach (ActivationLimit limit in limits)
      valid |= (limit.HasActivationCodes && limit.CanDeactivate);

     if (!valid)
      return false;

     dd.SetLicense(license);

     // Exactly two passes over the qualifying limits: first CheckPermission, then Commit. Any
     // result other than Valid returns false immediately, so no commit is attempted unless every
     // permission check passed.
     DeactivationPhase phase = DeactivationPhase.CheckPermission;
     for (int i = 0; i < 2; i++)
     {
      foreach (ActivationLimit limit in limits)
       if (limit.HasActivationCodes && limit.CanDeactivate)
        if (limit.Deactivate(dd, true, phase) != ValidationResult.Valid)
         return false;
      phase = DeactivationPhase.Commit;
     }

     // Runs only after all commits succeeded: the license is marked deactivated and its source
     // file saved.
     license.Deactivate(false);
      
     license.SourceFile.Save(true, true);

     // webUris was set to null above, so a one-element array is always created here to hold the
     // context's last activation code.
     if (webUris == null)
      webUris = new string[1];

     webUris[0] = dd.lastActivationCode;
     return true;
    }
    catch (Exception ex)
    {
     throw ex;
    }
    finally
    {
     // The context is disposed only when no delayed limits, delay thread or pending requests still
     // depend on it.
     if (dd != null && !dd.HasDelayedLimits && !dd.IsDelayThreadAlive && !dd.HasPendingRequests)
      dd.Dispose();

     activeContext = cc;
     if (culture != null)
      ConfigValueParser.PopCulture(culture);
     // Drops cached entries that match this license, so a later validation does not reuse the
     // deactivated instance.
     ReleaseLicense(license);
     SecureLicenseContext.Current = null;
    }
   }
  }

  /// <summary>
  /// Grants the license and, for explicit requests, stores it under a key. For example, if
  /// GetShortName yields "App" for the context object's assembly and "Lib" for the licensed type's
  /// assembly, a license whose Classes contain "*" or are empty is stored under "AppLib.*".
  /// Otherwise, for type Lib.Grid, it is stored under "AppLib.Grid". With no context object, the
  /// prefix is empty.
  /// </summary>
  static SecureLicense CacheLicenses(SecureLicenseContext context, SecureLicense license)
  {
   string path = null;
   if (license == null)
    return null;

   if (Grant(context, license) != ValidationResult.Valid)
    return null;

   string appPath = context.ContextObject != null ? AssemblyNameHelper.GetShortName(context.ContextObject.GetType().Assembly) : null;
    
   if (license.Classes.Contains("*") || license.Classes.Count == 0)
    path = appPath + AssemblyNameHelper.GetShortName(context.LicensedType.Assembly) + ".*";
   else
    path = appPath + context.LicensedType.FullName;

   // A different license already under the same key is disposed and replaced. If the same instance
   // is already there, it stays and is not disposed.
   if (context.Options.IsImplicit == false)
   {
    license.isInitialized = true;

    SecureLicense conflict = cache[path] as SecureLicense;
    if (conflict != null && !Object.ReferenceEquals(conflict, license))
     conflict.Dispose();

    if (!Object.ReferenceEquals(conflict, license))
     cache[path] = license;
   }

   // At design time, the granted license's XML is saved as the license key for the licensed type.
   if (context.UsageMode == LicenseUsageMode.Designtime)
    context.SetSavedLicenseKey(context.LicensedType, license.SerializeXml());

   // Limits are reset after the grant and caching steps, on every successful path.
   license.Limits.Reset();

   return license;
  }

  /// <summary>
  /// The license is set on the context only for the grant and cleared in finally. The failure
  /// record is built up front but added only when Limits.Granted returns something other than
  /// Valid.
  /// </summary>
  static ValidationResult Grant(SecureLicenseContext context, SecureLicense license)
  {
   context.SetLicense(license);

   try
   {
    ValidationRecord maybeEvent = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);

    // The license is made read-only before its limits are asked to grant it.
    if (license.IsReadOnly == false)
     ((IChange) license).MakeReadOnly();

    context.SetCurrentLicense(license);
    
    ValidationResult result = license.Limits.Granted(context);

    if (result != ValidationResult.Valid)
    {
     context.AddValidationRecord(maybeEvent);
     return result;
    }

    // Only after a Valid grant: the cleanup thread starts, the license file is flushed and delayed
    // validation begins on the context.
    license.StartCleanupThread();
    license.FlushLicenseFile(context, false);

    context.StartDelayedValidation();

    return ValidationResult.Valid;
   }
   finally
   {
    context.SetLicense(null);
   }
  }

  /// <summary>
  /// Adds a directory to the search list. Null, blank and wildcard paths, and paths under the temp
  /// folder (case-insensitive prefix), are ignored. Relative paths resolve against the application
  /// base directory. Any exception simply leaves the list unchanged.
  /// </summary>
  static void AddSearchPath(StringCollection cache, string path)
  {
   if (path == null || path.Trim().Length == 0 || path.IndexOf('*') != -1)
    return;

   try
   {
    string tempPath = Path.GetTempPath();
    if (string.Compare(path, 0, tempPath, 0, tempPath.Length, true) == 0)
     return;

    string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
    if (path.StartsWith("file:"))
    {
     int position = path.IndexOf("/");

     if (position == -1)
      position = path.IndexOf("\\");

     if (path.Length > 1)
      if (path[position + 1] == '/' || path[position + 1] == '\\')
       position++;

     p = path.Substring(position + 1);
    }

    if (p.IndexOf(Path.AltDirectorySeparatorChar) > -1)
     p = p.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

    // A trailing separator is trimmed before the existence check.
    if (p.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
     p = p.Substring(0, p.Length - 1);

    if (!Directory.Exists(p))
     return;

    p = Path.GetFullPath(p);

    // The full path is added only if no entry matches it case-insensitively, so each directory
    // appears once.
    foreach (string s in cache)
     if (string.Compare(s, p, true, CultureInfo.InvariantCulture) == 0)
      return;

    cache.Add(p);
   }
   catch
   {
   }
  }

  /// <summary>
  /// Lists license files in a directory. Each *.LIC file is replaced by its isolated-path
  /// counterpart when that file exists. Files in the matching isolated-store folder are then put at
  /// the front with an "isolated:" prefix, replacing any plain entry for the same path. Anything
  /// not ending in .lic or .lic.xml is dropped.
  /// </summary>
  static StringCollection GetLicenseFiles(string path)
  {
   StringCollection result = new StringCollection();
   result.AddRange(Directory.GetFiles(path, "*.LIC"));

   int position = 0;
   while (position < result.Count)
   {
    string p = result[position];

    string license = LicenseFile.GetIsolatedPath(p);
    if (File.Exists(license))
     result[position] = license;

    position++;
   }

   try
   {
     using (IsolatedStorageFile store = LicenseFile.OpenIsolatedStore())
     {
       string searchPattern = Path.Combine(LicenseFile.GetIsolatedFolder(Path.GetDirectoryName(path)), "*.LIC");
       if (LicenseFile.IsolatedFolderExists(Path.GetDirectoryName(path)))
       {
         foreach (string s in store.GetFileNames(searchPattern))
         {
           string p = Path.Combine(path, s);

           if (result.Contains(p))
             result.Remove(p);

           // Each isolated file is inserted at index 0, so the last one enumerated ends up first.
           result.Insert(0, "isolated:" + p);
         }
       }
     }
   }
   catch
   {
   }
   
   // Case-insensitive extension filter. After RemoveAt, i is decremented so the element that
   // shifted into this slot is still checked.
   for (int i = 0; i < result.Count; i++)
   {
    string p = result[i].ToLower(CultureInfo.InvariantCulture);
    if (!p.EndsWith(".lic") && !p.EndsWith(".lic.xml"))
    {
     result.RemoveAt(i);
     i--;
    }
   }

   return result;
  }

  /// <summary>
  /// Tries each license in the set and returns the first one TryLicense grants, or null. A
  /// SecureLicenseCollection is first swapped for the licenses its owner file holds for the
  /// licensed type. The file can be switched to a newer original on disk.
  /// </summary>
  static SecureLicense ValidateSet(SecureLicenseContext context, ICollection validateSet, bool designersFirst, ArrayList delayLicenses)
  {
   // A pending context stops the search at once. The same check is repeated before each license.
   if (context.IsPending)
    return null;

   SecureLicenseCollection parent = validateSet as SecureLicenseCollection;
   ArrayList delay = new ArrayList();

   context.SetLicense(null);

   // The context's TriedLicenseFiles metadata holds every file location already visited, so
   // recursive passes never try the same file twice. Retry clears it.
   StringCollection triedLicenseFiles = context.Metadata["TriedLicenseFiles"] as StringCollection;
   if (triedLicenseFiles == null)
   {
    triedLicenseFiles = new StringCollection();
    context.Metadata["TriedLicenseFiles"] = triedLicenseFiles;
   }

   if (parent != null)
   {
    if (triedLicenseFiles.Contains(parent._licenseFile._location))
     return null;
    triedLicenseFiles.Add(parent._licenseFile._location);
    
    context.AddLicenseFile(parent.OwnerFile);

    string location = parent.OwnerFile.OriginalLocation;
    if (location != null)
    {
     try
     {
      LicenseFile licenseFile = null;
      // An original that exists on disk is reloaded from there. An ".ldat" original is reloaded
      // through LoadLicenseFile. Any other missing original ends the search for this set.
      if (File.Exists(location))
       licenseFile = new LicenseFile(location, false);
      else if (location.EndsWith(".ldat"))
      {
       licenseFile = LoadLicenseFile(context.LicensedType);
       if ((licenseFile == null || string.Compare(licenseFile.Location, location, true) != 0)
         && !LicenseManager2.IsLicensed())
       {
         return null;
       }
      }
      else
       return null;

      // If the original has a different Id or a higher Revision than the copy in hand, it replaces
      // the copy (reported with low severity) and is marked as tried. Otherwise the reloaded file
      // is disposed.
      if (licenseFile.Id != parent.OwnerFile.Id || licenseFile.Revision > parent.OwnerFile.Revision)
      {
       context.ReportError("E_OriginalUpdated", licenseFile, null, ErrorSeverity.Low, location);
       parent = licenseFile.RootLicense;
       if (triedLicenseFiles.Contains(parent._licenseFile._location))
        return null;
       triedLicenseFiles.Add(parent._licenseFile._location);
      }
      else
       licenseFile.Dispose();
     }
     catch (Exception ex)
     {
      context.ReportError(null, parent, ex, ErrorSeverity.High);
      return null;
     }
    }

    // Only the licenses the owner file lists for the licensed type's full name are tried. An empty
    // result is reported with low severity and ends the search.
    validateSet = parent.OwnerFile.FindLicenses(context.LicensedType.FullName);
    if (validateSet.Count == 0)
    {
     context.ReportError("E_NoComponentInLicense", parent, null, ErrorSeverity.Low, context.LicensedType.FullName, parent.OwnerFile.DisplayName);
     return null;
    }
   }

   foreach (SecureLicense license in validateSet)
   {
    if (context.IsPending)
     return null;

    if (license.IsTemplate)
     continue;
    
    context.SetLicense(null);

    // The signature and product are checked before anything else. An invalid signature is reported
    // with high severity, a license for another product with low severity, and either way the
    // license is skipped.
    LicenseStatus sig = context.ValidateLicense(license);
    if (sig != LicenseStatus.Valid)
    {
     if (sig == LicenseStatus.InvalidSignature)
      context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.SourceFile.DisplayName);
     else
      context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.SourceFile.DisplayName);
     continue;
    }
    
    if (!context.LoadLicenseKey(license))
     continue;

    if (license.HasTrialLimit)
    {
     // Trials are skipped when disabled globally through LicensePaths or by the request options.
     if ((LicensePaths.TrialsDisabled) || context.Options.DisableTrials)
     {
      context.ReportError("E_SkipTrial", license, null, ErrorSeverity.Low, license, license.SourceFile.DisplayName);
      continue;
     }
    }
    
    // Deferral rules. When designersFirst is false and a deferral list is given, every license
    // without a custom serial goes to delayLicenses. When designersFirst is true, such trials are
    // held in the local delay list. Licenses with a custom serial, or any license when no deferral
    // list is given, reach TryLicense here (apart from trials held by the next check).
    if (!designersFirst || license.HasTrialLimit)
    {
     if (delayLicenses != null && !license.HasCustomSerial)
     {
      if (designersFirst && license.HasTrialLimit)
      {
       delay.Add(license);
       continue;
      }
      delayLicenses.Add(license);

      continue;
     }
    }
    
    // In a designers-first pass, trials without a custom serial wait in the local list until all
    // other licenses have been tried.
    if (license.HasTrialLimit && designersFirst && !license.HasCustomSerial)
    {
     delay.Add(license);

     continue;
    }

    SecureLicense result = TryLicense(license, context, true);
    if (result != null)
     return result;
   }
   
   // Held-back trials are tried only in designers-first passes, in their original order, stopping
   // if the context becomes pending.
   if (designersFirst)
   {
    if (delay.Count > 0)
    {
     foreach (SecureLicense license in delay)
     {
      if (context.IsPending)
       break;

      SecureLicense result = TryLicense(license, context, true);
      if (result != null)
       return result;
     }
    }
   }

   context.SetLicense(null);

   return null;
  }

  /// <summary>
  /// Validates one license. It returns the license when validation is Valid and the debugger check
  /// passed. It routes to Retry when the context has a license file or the result is Retry.
  /// Exceptions are recorded through LicenseManager2.RecordFailure and yield null.
  /// </summary>
  static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context, bool delayed)
  {
    bool entered = false;
    try
    {
     // A license the context already holds, or a template, is not validated again.
     if (context.ContainsLicense(license))
      return null;

     if (license.IsTemplate)
      return null;

     context.SetLicense(license);

     bool delayDone = context.DetectDebugger();

     // When called from Retry (delayed false), the signature and product check that ValidateSet
     // normally does first is repeated here.
     if (!delayed)
     {
      LicenseStatus sig = context.ValidateLicense(license);
      if (sig != LicenseStatus.Valid)
      {
       if (sig == LicenseStatus.InvalidSignature)
        context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.SourceFile.DisplayName);
       else
        context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.SourceFile.DisplayName);
       return null;
      }
     }

     // The entered flag pairs Nesting.Enter with Nesting.Exit in finally only when Enter was
     // reached.
     entered = true;
     context.Options.Nesting.Enter();

     ValidationResult validity = license.Validate(context);

     // A Valid result still counts only if DetectDebugger returned true. Otherwise control falls
     // through to the retry check.
     if (validity == ValidationResult.Valid)
     {
      if (delayDone)
       return license;
     }

     if (context.licenseFile != null || validity == ValidationResult.Retry)
      return Retry(context);
    }
    catch (Exception ex)
    {
     LicenseManager2.RecordFailure(ex.ToString(), context, true);
    }
    finally
    {
     context.SetLicense(null);
     if (entered)
      context.Options.Nesting.Exit();
    }

   return null;
  }

  /// <summary>
  /// Each call adds one to context.RetryLimit, and once the value exceeds 5 it throws. The
  /// tried-files list is cleared so files can be revisited.
  /// </summary>
  static SecureLicense Retry(SecureLicenseContext context)
  {
   context.RetryLimit = context.RetryLimit + 1;

   if (context.RetryLimit > 5)
    throw new SecureLicenseException("E_RetriedTooManyTimes");

   context.Metadata.Remove("TriedLicenseFiles");

   // Retry targets, in order: the current license when the context has neither a child license nor
   // a license file; the child license; otherwise the context's license file.
   if (context.childLicense == null && context.licenseFile == null)
    return TryLicense(context.CurrentLicense, context, false);

   if (context.childLicense != null)
   {
    // A child unlocked by serial is retried with serial entry turned off. The previous setting is
    // restored in finally, even if TryLicense throws.
    if (context.childLicense.UnlockBySerial)
    {
     bool x = context.Options.AllowSerialEntry;
     try
     {
      context.Options.AllowSerialEntry = false;
      return TryLicense(context.childLicense, context, false);
     }
     finally
     {
      context.Options.AllowSerialEntry = x;
     }
    }
    return TryLicense(context.childLicense, context, false);
   }

   // Revalidates the context's license file in the same two passes as ValidateInternal. A license
   // found this way updates its source file.
   ArrayList delayLicenses = new ArrayList();

   SecureLicense result = ValidateSet(context, context.licenseFile.RootLicense, false, delayLicenses);

   if (result == null)
    result = ValidateSet(context, delayLicenses, true, null);

   if (result != null)
    result.SourceFile.Update(context, true);

   return result;
  }

  /// <summary>
  /// Runs a retry for an existing context and passes the result through the normal grant-and-cache
  /// step. A null result stays null.
  /// </summary>
  internal static SecureLicense ResolveAndCache(SecureLicenseContext context)
  {
   SecureLicense result = Retry(context);
   return CacheLicenses(context, result);
  }

  /// <summary>
  /// Loads the license file embedded with the assembly of the given type, preferring a newer
  /// saved copy next to the assembly.
  /// </summary>
  public static LicenseFile LoadLicenseFile(Type type)
  {
    // The embedded resource is "Enterprise.lic" when LicenseManager2.IsLicensed returns true, and
    // "runtime.lic" otherwise.
    string licPath = "runtime.lic";
    if (LicenseManager2.IsLicensed())
      licPath = "Enterprise.lic";
    PriradorTraceProvider.ako("VLM monitoring: Uses lic file " + licPath);
    
    string resource;
    Stream stream = ConfigValueParser.FindLicenseStream(type, licPath, out resource);
    try
    {
     if (stream != null)
     {
      LicenseFile result = new LicenseFile();
      result.Load(stream);
      result.InitializeState();

      string path = null;
      // At design time, the saved copy is looked for next to the assembly path that the type
      // resolution service reports. Otherwise the assembly CodeBase's local path is used. Either
      // way ".ldat" is appended.
      if (LicenseManager.CurrentContext != null)
      {
       ITypeResolutionService resolve = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
       if (resolve != null)
       {
        string dir = resolve.GetPathOfAssembly(type.Assembly.GetName());
        if (dir != null)
         path = Path.Combine(dir, type.Assembly.GetName().Name + ".ldat");
       }
      }
      if (path == null)
       path = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";

      result._location = path;

      string isoPath = LicenseFile.GetIsolatedPath(path);
      // If a saved copy exists on disk, in isolated storage or at the isolated path, it is loaded.
      // It wins when the embedded revision is not higher: embedded 3 against saved 3 returns the
      // saved copy.
      if (File.Exists(path) || LicenseFile.IsolatedFileExists(path) || File.Exists(isoPath))
      {
       LicenseFile conflict = new LicenseFile(path, true);
       conflict.InitializeState();
       if (result.Revision <= conflict.Revision)
        return conflict;
      }

      return result;
     }
    }
    finally
    {
     // The resource stream is disposed on every path. No stream means null is returned.
     if (stream != null)
      stream.Dispose();
    }
    return null;
  }

  /// <summary>
  /// Finds a license compiled into the calling application. The stack walk starts three frames up
  /// and skips frames from this library and mscorlib. It stops at the first assembly that is not a
  /// System or mscorlib assembly and differs from the licensed type's assembly. A frame without a
  /// method or declaring type, or from a dynamic assembly, ends the search.
  /// </summary>
  static SecureLicense FindCompiledLicense(SecureLicenseContext context, ArrayList delayLicenses)
  {
   if (context == null)
    return null;

   ArgumentGuard.NotNull(delayLicenses, "delayLicenses");
   
   StackTrace st = new StackTrace(3, false);
   Assembly lastAssembly = null;

   SecureLicense result = null;
   try
   {
    for (int i = 0; i < st.FrameCount; i++)
    {
     StackFrame frame = st.GetFrame(i);
     MethodBase declaringMethod = frame.GetMethod();
     if (declaringMethod == null)
      return null;
     Type declaringType = declaringMethod.DeclaringType;
     if (declaringType == null || declaringType.Assembly == null)
      return null;
     lastAssembly = declaringMethod.DeclaringType.Assembly;

     if (lastAssembly != typeof(SecureLicense).Assembly && lastAssembly != typeof(object).Assembly)
     {
      if (lastAssembly is AssemblyBuilder)
       return null;

      string name = lastAssembly.FullName;
      if (!name.StartsWith("System.")
       && !name.StartsWith("mscorlib")
       && !name.StartsWith("System,")
       && lastAssembly != context.LicensedType.Assembly)
      {
       break;
      }
     }
    }

    if (lastAssembly == null)
     return null;

    Hashtable custom = null;
    // The resource name is the URL-decoded file name at the end of the CodeBase, followed by
    // ".licenses".
    string assemblyName = HttpUtility.UrlDecode(lastAssembly.CodeBase.Substring(lastAssembly.CodeBase.LastIndexOf('/') + 1));
    object customRegistrar = compiledLicenses[lastAssembly.CodeBase];
    custom = customRegistrar as Hashtable;
    if (custom == null)
    {
     // A non-Hashtable entry is the marker stored when an earlier lookup found nothing usable.
     if (customRegistrar != null) // previously, this assembly had none registered.
      return null;
     lock (SyncRoot)
     {
      if (custom == null)
      {
       string resource;
       Stream stream = ConfigValueParser.FindResourceStream(context.LicensedType, assemblyName + ".licenses", true, out resource);
       if (stream == null)
       {
        // The marker is stored both when no resource exists and when deserialization returns null,
        // so later calls return early.
        compiledLicenses[lastAssembly.CodeBase] = new object();
        return null;
       }
       try
       {
        custom = DeserializeCustomRegistrar(stream, assemblyName.ToUpper(CultureInfo.InvariantCulture));
        compiledLicenses[lastAssembly.CodeBase] = custom == null ? new object() : custom;
       }
       finally
       {
        stream.Close();
       }

       if (custom == null)
        return null;
      }
     }
    }
    
    // Looks up the exact assembly-qualified name first, then falls back to a case-insensitive
    // match that ignores the version.
    string customLicensesData = custom[context.LicensedType.AssemblyQualifiedName] as string;
    if (customLicensesData == null)
     customLicensesData = FindCustomLicensesData(custom, context.LicensedType.AssemblyQualifiedName);
    if (customLicensesData == null)
     return null;

    LicenseFile licenseFile = new LicenseFile();
    licenseFile.Parse(customLicensesData);
    // Saved state for this compiled license lives next to the assembly in a file named with
    // ".licenses." plus the hex hash of the type's assembly-qualified name. An existing saved file
    // is merged in; otherwise fresh state is initialized.
    licenseFile._location = new Uri(lastAssembly.CodeBase).LocalPath + ".licenses." + CodeCodec.Hash(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);
    if (File.Exists(licenseFile.Location) || LicenseFile.IsolatedFileExists(licenseFile.Location))
    {
     licenseFile.MergeSaved(licenseFile.Location, true);
    }
    else
     licenseFile.InitializeState();

    result = ValidateSet(context, licenseFile.RootLicense, false, delayLicenses);
   }
   finally
   {
    // The finally block also covers the early returns above, so every null result records
    // E_NoCompiledLicenses.
    if (result == null)
     context.ReportError("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
   }
    
   return result;
  }

  /// <summary>
  /// Linear, case-insensitive scan of all keys with the version part removed from both sides.
  /// </summary>
  static string FindCustomLicensesData(Hashtable data, string assemblyQualifiedName)
  {
   assemblyQualifiedName = StripCanonicalVersionInfo(assemblyQualifiedName);
   foreach (string key in data.Keys)
   {
    if (string.Compare(StripCanonicalVersionInfo(key), assemblyQualifiedName, true, CultureInfo.InvariantCulture) == 0)
     return data[key] as string;
   }
   return null;
  }

  /// <summary>
  /// Removes the Version= part from an assembly qualified name so the version isn't
  /// considered when comparing type names.
  /// </summary>
  static string StripCanonicalVersionInfo(string assemblyQualifiedName)
  {
   int index = assemblyQualifiedName.IndexOf("Version=");
   if (index == -1)
    return assemblyQualifiedName;
   int lastComma = assemblyQualifiedName.IndexOf(',', index);
   // When Version is the last part, everything from its leading ", " to the end is cut off.
   if (lastComma == -1)
    return assemblyQualifiedName.Substring(0, index - 2);
   return assemblyQualifiedName.Remove(index - 2, lastComma - index + 2);
  }

  /// <summary>
  /// The payload must be an object[] whose first element equals the expected upper-case resource
  /// name. Its second element is returned if it is a Hashtable. Any other shape gives null.
  /// </summary>
  static Hashtable DeserializeCustomRegistrar(Stream stream, string manifestResourceName)
  {
   BinaryFormatter formatter = new BinaryFormatter();
   formatter.Binder = new LicenseKeysBinder();
   var data = formatter.Deserialize(stream);
   var data2 = data as object[];
   if (data2 != null && data2[0] is string && (string)data2[0] == manifestResourceName)
    return data2[1] as Hashtable;
   return null;
  }

  /// <summary>
  /// Resolves only Hashtable, string and object[] type names. Any other type in the stream throws
  /// SerializationException and ends deserialization.
  /// </summary>
  sealed class LicenseKeysBinder : SerializationBinder
  {
   public override Type BindToType(string assemblyName, string typeName)
   {
    if (typeName == typeof(Hashtable).FullName || typeName == typeof(string).FullName || typeName == typeof(object[]).FullName)
     return Type.GetType(typeName);
    throw new SerializationException("E_UnexpectedType");
   }
  }

  /// <summary>
  /// Returns diagnostic information about the .NET and operating system environment
  /// and the loaded assemblies.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public static string GetSystemInfo()
  {
   // Two sections, each a heading, a dashed rule and a blank line, followed by the environment
   // details and then the loaded assemblies.
   StringBuilder sb = new StringBuilder();
   sb.Append(ResourceStrings.GetString("M_SystemInfo"));
   sb.Append(Environment.NewLine);
   sb.Append("--------------------------------------------------");
   sb.Append(Environment.NewLine);
   sb.Append(Environment.NewLine);
   sb.Append(ConfigValueParser.GetEnvironmentInfo());
   sb.Append(Environment.NewLine);
   sb.Append(Environment.NewLine);
   sb.Append(ResourceStrings.GetString("M_Assemblies"));
   sb.Append(Environment.NewLine);
   sb.Append("--------------------------------------------------");
   sb.Append(Environment.NewLine);
   sb.Append(Environment.NewLine);
   sb.Append(ConfigValueParser.GetLoadedAssemblies());

   return sb.ToString();
  }

  /// <summary>
  /// Resets the internal cache used to store licenses.
  /// </summary>
  /// <remarks>This method is automatically invoked when the application or application domain exits.
  /// </remarks>
  public static void ScheduleCacheFlush()
  {
   // TryEnter never blocks. If another thread holds SyncRoot, the flush is started asynchronously
   // through the delegate's BeginInvoke. Otherwise the lock is released at once and FlushCache
   // takes it again itself.
   if (Monitor.TryEnter(SyncRoot) == false)
   {
    MethodInvoker invoker = new MethodInvoker(FlushCache);
    invoker.BeginInvoke(null, null);
    return;
   }

   Monitor.Exit(SyncRoot);

   FlushCache();
  }

  /// <summary>
  /// Entries are copied and cleared under the lock, then disposed outside it, so waiting on delayed
  /// contexts never holds SyncRoot.
  /// </summary>
  static void FlushCache()
  {
   ArrayList al = new ArrayList();

   lock (SyncRoot)
   {
    // Enumerating the Hashtable adds DictionaryEntry items, which is the shape DisposeLicenses
    // expects.
    al.AddRange(cache);
    cache.Clear();
   }

   DisposeLicenses(al);
  }

  /// <summary>
  /// Same non-blocking pattern as ScheduleCacheFlush, applied to the entries of one type.
  /// </summary>
  public static void ReleaseTypeLicenses(Type exceptType)
  {
   if (Monitor.TryEnter(SyncRoot) == false)
   {
    RemoveTypeDelegate invoker = new RemoveTypeDelegate(RemoveTypeLicenses);
    invoker.BeginInvoke(exceptType, null, null);
    return;
   }

   Monitor.Exit(SyncRoot);

   RemoveTypeLicenses(exceptType);
  }

  static void RemoveTypeLicenses(Type exceptType)
  {
   // A null type removes nothing.
   if (exceptType == null)
    return;

   // For type Lib.Grid in an assembly whose short name is "Lib", the entries removed are those
   // whose keys start with "Lib.Grid", "LibLib.Grid" or "LibLib.*".
   string appPath = AssemblyNameHelper.GetShortName(exceptType.Assembly);

   string path = appPath + exceptType.FullName;
   string path2 = appPath + appPath + ".*";

   string fullName = exceptType.FullName;
   
   ArrayList al = new ArrayList();

   lock (SyncRoot)
   {
    foreach (DictionaryEntry de in cache)
    {
     string key = de.Key as string;

     if (key.StartsWith(fullName) || key.StartsWith(path) || key.StartsWith(path2))
      al.Add(de);
    }

    foreach (DictionaryEntry de in al)
     cache.Remove(de.Key);
   }

   DisposeLicenses(al);
  }

  /// <summary>
  /// For each removed entry: the license cache is reset; pending contexts are taken and cleared
  /// under SyncRoot, then each waits with a 10000 timeout argument and an E_CacheReset record;
  /// finally the license is disposed.
  /// </summary>
  static void DisposeLicenses(ArrayList al)
  {
   foreach (DictionaryEntry de in al)
   {
    SecureLicense license = de.Value as SecureLicense;

    license.ResetCache();
    if (license.pendingChanges != null)
    {
     ArrayList rules = new ArrayList();

     lock (SyncRoot)
     {
      rules.AddRange(license.pendingChanges);
      license.pendingChanges.Clear();
     }

     foreach (SecureLicenseContext r in rules)
      r.WaitForDelayed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
    }

    license.Dispose();
   }
  }

  /// <summary>
  /// Same non-blocking pattern as ScheduleCacheFlush. Called from ValidateCore's finally after
  /// deactivation.
  /// </summary>
  public static void ReleaseLicense(SecureLicense license)
  {
   if (Monitor.TryEnter(SyncRoot) == false)
   {
    RemoveLicenseDelegate invoker = new RemoveLicenseDelegate(RemoveLicense);
    invoker.BeginInvoke(license, null, null);
    return;
   }

   Monitor.Exit(SyncRoot);

   RemoveLicense(license);
  }

  static void RemoveLicense(SecureLicense license)
  {
   ArrayList al = new ArrayList();

   lock (SyncRoot)
   {
    foreach (DictionaryEntry node in cache)
    {
     SecureLicense otherLicense = node.Value as SecureLicense;
     // A cached license matches if it has the same serial key and the same source file location,
     // or the same LicenseId.
     if ((otherLicense.SerialKey == license.SerialKey
      && otherLicense.SourceFile.Location == license.SourceFile.Location)
      || otherLicense.LicenseId == license.LicenseId)
      al.Add(node);
    }

    foreach (DictionaryEntry de in al)
     cache.Remove(de.Key);
   }

   DisposeLicenses(al);
  }

  /// <summary>
  /// Looks up the type-specific key, then the assembly wildcard key, and regrants the license
  /// found. A license without a signature is ignored. When the regrant fails or throws, the license
  /// is disposed and the key last looked up is removed.
  /// </summary>
  static SecureLicense GetCachedLicense(SecureLicenseContext context)
  {
   string appPath = null;

   if (context.ContextObject != null)
    appPath = AssemblyNameHelper.GetShortName(context.ContextObject.GetType().Assembly);

   string path = appPath + context.LicensedType.FullName;
   SecureLicense license;

   StringBuilder keys = new StringBuilder();
   lock (SyncRoot)
   {
    license = cache[path] as SecureLicense;
    if (license == null) license = cache[path + keys.ToString()] as SecureLicense;
    if (license == null)
    {
     path = appPath + AssemblyNameHelper.GetShortName(context.LicensedType.Assembly) + ".*";
     license = cache[path] as SecureLicense;
     if (license == null)
      license = cache[path + keys.ToString()] as SecureLicense;
    }
   }

   if (license != null)
   {
    if (license.Signature == null)
     return null;
   }
   else
    return null;

   try
   {
    SecureLicense result = CacheLicenses(context, license);

    if (result == null)
    {
     license.isInitialized = false;
     license.Dispose();
     cache.Remove(path);
    }

    return result;
   }
   catch
   {
    lock (SyncRoot)
    {
     license.isInitialized = false;
     license.Dispose();
     cache.Remove(path);
    }
    return null;
   }
  }

  /// <summary>
  /// Registers a license directly for a type, without a license file.
  /// </summary>
  /// <param name="type">Owner of the license.</param>
  /// <param name="license">The license to register.</param>
  public static void RegisterLicense(Type type, SecureLicense license)
  {
   if (type == null)
    throw new ArgumentNullException("type");

   if (license == null)
    throw new ArgumentNullException("license");

   string assemblyQualifiedName = type.FullName;
   List<SecureLicense> list;

   if (!registeredLicenses.TryGetValue(assemblyQualifiedName, out list))
   {
    lock (SyncRoot)
    {
     if (!registeredLicenses.TryGetValue(assemblyQualifiedName, out list))
     {
      list = new List<SecureLicense>();
      registeredLicenses[assemblyQualifiedName] = list;
     }
    }
   }

   // Inserted at the front, so ValidateRegistered tries the most recent registration first.
   list.Insert(0, license);
  }

  /// <summary>
  /// Validates the type's registered licenses in a designers-first pass. A missing list and a
  /// failed pass both report E_NoLicensesFound with low severity and return null.
  /// </summary>
  static SecureLicense ValidateRegistered(SecureLicenseContext context, ArrayList delayLicenses)
  {
   if (context == null)
    throw new ArgumentNullException("context");
   System.Type componentType = context.LicensedType;
   List<SecureLicense> list;

   string assemblyQualifiedName = componentType.FullName;

   if (registeredLicenses.TryGetValue(assemblyQualifiedName, out list) == false)
   {
    context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low,
     ResourceStrings.GetString("M_SuggestionCache"));
    return null;
   }

   SecureLicense result = ValidateSet(context, list, true, delayLicenses);

   if (result == null)
   {
    context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low,
     ResourceStrings.GetString("M_SuggestionCache"));
   }

   return result;
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
  {
   return ValidateInternal(instance, type, null, context, new StackTrace(1, false));
  }

  /// <summary>
  /// Registers a processor for a code algorithm used by the licensed components of an assembly.
  /// </summary>
  /// <param name="asm">The assembly that the licensed component is bound to</param>
  /// <param name="algorithm">The CodeAlgorithm handled by the processor.</param>
  /// <param name="processor">The processor instance.</param>
  /// <param name="methodName">The name of the method to be invoked on the processor instance.</param>
  /// <param name="displayName">A tag stored with the registration.</param>
  public static void RegisterProcessor(Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string displayName)
  {
   ArgumentGuard.NotNull(asm, "asm");
   ArgumentGuard.NotNull(processor, "processor");
   ArgumentGuard.NotNull(methodName, "methodName");
   ArgumentGuard.CheckAssembly(asm);
   // One processor per assembly and algorithm. A second registration for the same key throws.
   string key = asm.FullName + ":" + algorithm;
   lock (SyncRoot)
   {
    if (processors[key] != null)
     throw new SecureLicenseException("E_ProcessorAlreadyRegistered");

    ProcessorRegistration info = new ProcessorRegistration();
    info.ProcessorAssembly = asm;
    info.Algorithm = algorithm;
    info.Processor = processor;
    info.ProcessorMethodName = methodName;
    info.Tag = displayName;

    // The method is matched case-insensitively among public and non-public instance methods of the
    // processor's type. The registration is stored only after it is found.
    info.ProcessorMethod = processor.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    if (info.ProcessorMethod == null)
     throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);

    processors[key] = info;
   }
  }

  /// <summary>
  /// Looks up by the licensed type's assembly, so a processor registered for another assembly is
  /// not returned. Unknown keys give null.
  /// </summary>
  internal static ProcessorRegistration FindProcessor(SecureLicenseContext context, CodeAlgorithm algorithm)
  {
   Assembly asm = context.LicensedType.Assembly;
   string key = asm.FullName + ":" + algorithm;
   return processors[key] as ProcessorRegistration;
  }

  /// <summary>
  /// Runs ValidateInternal on an STA thread provided by LicenseWorker, keeping the license or the
  /// caught exception for the caller to read after the run.
  /// </summary>
  private class ValidateWorker : LicenseWorker
  {
   private object instance;
   private Type type;
   private LicenseOptions requestInfo;
   private LicenseContext context;
   private StackTrace source;
   private Exception error;
   private SecureLicense result;

   public ValidateWorker(object instance, Type type, LicenseOptions requestInfo, LicenseContext context, StackTrace source)
   {
    this.instance = instance;
    this.type = type;
    this.requestInfo = requestInfo;
    this.context = context;
    this.source = source;
    base.UseStaThread = true;
   }

   protected override void Execute()
   {
    try
    {
     result = ValidateInternal(instance, type, requestInfo, context, source);
    }
    catch (Exception ex)
    {
     error = ex;
    }
   }

   public Exception Error
   {
    get { return error; }
   }

   public SecureLicense Result
   {
    get { return result; }
   }
  }

  /// <summary>
  /// Runs ValidateCore on an STA thread. The caught exception and the granted flag are read by
  /// ValidateCore after Run returns.
  /// </summary>
  private class TryValidateWorker : LicenseWorker
  {
   private object instance;
   private Type type;
   private LicenseOptions requestInfo;
   private SecureLicense license;
   private StackTrace source;
   private Exception error;
   private bool granted;

   public TryValidateWorker(SecureLicense license, object instance, Type type, LicenseOptions requestInfo, StackTrace source)
   {
    this.license = license;
    this.instance = instance;
    this.type = type;
    this.requestInfo = requestInfo;
    this.source = source;
    base.UseStaThread = true;
   }

   protected override void Execute()
   {
    try
    {
     // The out argument writes straight into the static lastActivationCodes, which the waiting
     // ValidateCore then copies to its caller.
     granted = ValidateCore(license, instance, type, requestInfo, source, out lastActivationCodes);
    }
    catch (Exception ex)
    {
     error = ex;
    }
   }

   public Exception Error
   {
    get { return error; }
   }

   public bool Granted
   {
    get { return granted; }
   }
  }

  /// <summary>
  /// Data kept by RegisterProcessor and returned by FindProcessor. ProcessorMethod is resolved from
  /// ProcessorMethodName at registration.
  /// </summary>
  internal sealed class ProcessorRegistration
  {
   public Assembly ProcessorAssembly;
   public CodeAlgorithm Algorithm;
   public object Processor;
   public string ProcessorMethodName;
   public System.Reflection.MethodInfo ProcessorMethod;
   public string Tag;
  }

  /// <summary>
  /// Matches RemoveTypeLicenses so ReleaseTypeLicenses can start it with BeginInvoke.
  /// </summary>
  private delegate void RemoveTypeDelegate(Type type);

  /// <summary>
  /// Matches RemoveLicense so ReleaseLicense can start it with BeginInvoke.
  /// </summary>
  private delegate void RemoveLicenseDelegate(SecureLicense license);
 }
}
