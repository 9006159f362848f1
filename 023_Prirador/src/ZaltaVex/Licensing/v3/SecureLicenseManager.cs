/*
 * Finds, validates, grants and caches licenses for a licensed type, and also serves as the
 * component model's LicenseProvider. ValidateInternal runs on an STA thread, handing the call to a
 * helper thread otherwise, and holds SyncRoot while it builds a SecureLicenseContext. It then
 * tries sources in a fixed order: the cache, an explicit license file, suggested licenses,
 * compiled .licenses resources, .LIC files in candidate folders, an embedded runtime.lic, and
 * finally licenses it set aside as trials or as needing a GUI. TryLicenseFile filters one file's
 * licenses, TryLicense validates a single license, and GrantLicense runs the grant limits and
 * stores the result under an assembly/type key. The static cache, suggestions, code processors and
 * current context are shared across threads, and delayed-validation events are raised from a
 * background pump thread fed by a queue.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Specialized;

using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Reflection.Emit;
using System.Configuration;
using System.Threading;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Globalization;

using System.Runtime.Serialization;
using System.CodeDom.Compiler;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Every member except the GetLicense override is static, and the only constructor is private;
	/// GetLicense forwards component-model requests into the same ValidateInternal path that
	/// Validate uses.
	/// </summary>
	[DebuggerStepThrough()]
	internal sealed class SecureLicenseManager : LicenseProvider
	{
		#region Fields

		/// <summary>
		/// Maps a cache key to a granted SecureLicense. The key is the instance assembly's
		/// non-versioned name (empty when there is no instance) followed by either the licensed
		/// type's full name or the licensed assembly's non-versioned name plus ".*". Example: with
		/// names "A" and "L" and a license whose Classes contain "*", the key is "AL.*".
		/// GrantLicense writes these keys, and GetCachedLicense and the reset methods read them.
		/// </summary>
		private static Hashtable _cachedLicenses = new Hashtable();
		/// <summary>
		/// Auto-reset signal set after each enqueue to wake DntPump. If several Set calls collapse
		/// into one wake-up, nothing is lost, because the pump drains until the queue is empty.
		/// </summary>
		private static AutoResetEvent _sharedEvent = new AutoResetEvent(false);
		/// <summary>
		/// Suggested licenses keyed by type FullName, newest first, filled by SuggestLicense and
		/// tried by GetSuggestedLicense before any file search.
		/// </summary>
		private static Dictionary<string, List<SecureLicense>> _suggestedLicenses = new Dictionary<string, List<SecureLicense>>();
		
		#endregion

		#region Delayed Validation
		
		/// <summary>
		/// Raised when delayed validation fails; IsListeningForDelayed inspects this event's
		/// invocation list to decide whether anyone is subscribed.
		/// </summary>
		public static event LicenseEventHandler DelayedValidationFailed;

		/// <summary>
		/// With a context, the notification is queued and raised later on the pump thread with a
		/// null sender and e. Without a context, the handlers run at once on the calling thread. No
		/// subscribers means nothing happens.
		/// </summary>
		internal static void OnDelayedValidationFailed (SecureLicenseContext context, LicenseEventArgs e)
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
		/// The queue and its single pump thread are created on first use, under a second null check
		/// inside SyncRoot so that two racing callers start only one thread. Once more than 1024
		/// entries are waiting, the call throws E_ValidationOverflow: with 1024 waiting, an enqueue
		/// succeeds and makes 1025, and the next call throws.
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
                        // A background thread does not keep the process alive, so the endless pump
                        // loop cannot block shutdown.
                        t.IsBackground = true;
                        t.Start();
                    }
                }
            }

            if (_delayedNotifications.Count > 1024)
            {
                throw new SecureLicenseException("E_ValidationOverflow");
            }

            _delayedNotifications.Enqueue(e);
            // Signalled after the enqueue so the woken pump finds the new entry.
            _sharedEvent.Set();
		}

		/// <summary>
		/// Raised when delayed validation finishes; routed the same way as DelayedValidationFailed.
		/// </summary>
		public static event LicenseEventHandler DelayedValidationComplete;

		/// <summary>
		/// Same routing as OnDelayedValidationFailed: queued for the pump when a context is given,
		/// invoked synchronously otherwise.
		/// </summary>
		internal static void OnDelayedValidationComplete(SecureLicenseContext context, LicenseEventArgs e) {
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
		/// Raised synchronously on the calling thread with a null sender; it never goes through the
		/// notification queue.
		/// </summary>
		internal static void OnErrorOccurred(LicenseEventArgs e) {
			if (ErrorOccurred != null)
            {
                ErrorOccurred(null, e);
            }
        }

		/// <summary>
		/// Stays null until the first queued notification; EnqueueNotification creates it together
		/// with the pump thread.
		/// </summary>
		private static Queue _delayedNotifications;
		
		/// <summary>
		/// Runs for the life of the process on the background thread. It blocks on _sharedEvent,
		/// then dequeues each entry and calls its stored delegate through DynamicInvoke. Every
		/// subscriber of the event as it stood at enqueue time is invoked.
		/// </summary>
		private static void DntPump()
		{
			while (true)
			{
				_sharedEvent.WaitOne(Timeout.Infinite, false);

				while ( _delayedNotifications.Count > 0 )
				{
					NotificationEntry e = (NotificationEntry)_delayedNotifications.Dequeue();
					// Args holds the sender and event args, such as {null, e}, matching the
					// (sender, e) shape of LicenseEventHandler.
					e.Target.DynamicInvoke(e.Args);
				}
			}
		}

        #region Nested type: NotificationEntry

        /// <summary>
        /// A queued notification: the event's delegate captured when the entry was queued, its
        /// argument array, and the context it belongs to.
        /// </summary>
        private struct NotificationEntry {
            public SecureLicenseContext Context;
            public Delegate Target;
            public object[] Args;

            /// <summary>
            /// Through params, callers pass (null, e), which arrives as a two-element array of
            /// sender and event args.
            /// </summary>
            public NotificationEntry (SecureLicenseContext context, Delegate target, params object[] args) {
                Context = context;
                Target = target;
                Args = args;
            }
        }

		#endregion
        #endregion

		/// <summary>
		/// Whether this event has any subscriber decides context.ShowHelpButton in both validation
		/// and deactivation.
		/// </summary>
		public static event ValidationHelpEventHandler HelpRequested;
		
		internal static void OnHelpRequested(ValidationHelpEventArgs e) {
			if (HelpRequested != null)
            {
                HelpRequested(null, e);
            }
        }
		
		private SecureLicenseManager() {}
		
		#region Validation
		
		/// <summary>
		/// Serializes validation, deactivation, cache edits, suggestion list creation and
		/// code-processor registration. The lock is reentrant, so a thread that already holds it,
		/// as during validation, can enter again.
		/// </summary>
		public static readonly object SyncRoot = new object();
		public static readonly object AsyncLock = new object();

		/// <summary>
		/// Process exit, domain unload and Windows Forms ApplicationExit all lead to the same
		/// handler, so the cache is flushed on whichever shutdown path fires first.
		/// </summary>
		static SecureLicenseManager()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_ProcessExit);
			System.Windows.Forms.Application.ApplicationExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		/// <summary>
		/// The flag is set before ResetCache, so any code that reads ShouldPerformFinalCleanup
		/// while cached licenses are being disposed sees true.
		/// </summary>
		private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			_shouldPerformFinalCleanup = true;
			ResetCache();
		}

		/// <summary>
		/// True when at least one DelayedValidationFailed handler is still live. A handler with a
		/// null Target and a method, that is a static handler, counts. An instance handler counts.
		/// A handler whose target is a WeakReference counts only while the referenced object is
		/// alive. With no handlers, the result is false.
		/// </summary>
		public static bool IsListeningForDelayed {
			get {
				if (DelayedValidationFailed == null) {
					return false;
				}

				foreach(Delegate d in DelayedValidationFailed.GetInvocationList()) {
					if (d.Target != null) {
						Object target = d.Target;
						WeakReference weakRef = target as WeakReference;

						if (weakRef != null) {
							if (!weakRef.IsAlive) {
								//weak referenced object is gone
								continue;
							}
							// The weak target can still be collected between IsAlive and this
							// read; the following null check covers that case.
							target = weakRef.Target;
						}

						if (target != null) {
							//we have an alive target
							return true;
						}
					}
					else if (d.Method != null) {
						return true;
					}
				}
				return false;
			}
		}
		
			/// <summary>
			/// The context of the validation or deactivation running now. Each call saves the
			/// previous value and restores it in its finally block, so a nested call on the same
			/// thread (the reentrant lock allows this) leaves the outer context in place
			/// afterwards.
			/// </summary>
			private static SecureLicenseContext _currentContext;
			public static SecureLicenseContext CurrentContext {
				get {return _currentContext;}
			}

		private static bool _shouldPerformFinalCleanup = false;
		/// <summary>
		/// Becomes true once a shutdown event has fired and never goes back to false.
		/// </summary>
		public static bool ShouldPerformFinalCleanup {
			get {
				return _shouldPerformFinalCleanup;
			}
		}

		/// <summary>
		/// StackTrace(1) skips this frame, so the captured trace starts at whoever called Validate.
		/// </summary>
		[DebuggerStepThrough()]
		public static SecureLicense Validate(object instance, Type type, LicenseValidationRequestInfo requestInfo) {
            return ValidateInternal(instance, type, requestInfo, null, new StackTrace(1, false));
		}

		[DebuggerStepThrough()]
		private static SecureLicense ValidateInternal(object instance, Type type, LicenseValidationRequestInfo requestInfo, LicenseContext licenseContext, StackTrace stackTrace) {
			// At least one of instance and type is required; when type is missing, it is taken
			// from the instance.
			if (instance == null && type == null) {
				throw new ArgumentNullException("instance");
			}

			if (type == null) {
				type = instance.GetType();
				// For an ASP.NET Page whose assembly carries GeneratedCodeAttribute, the lookup
				// uses the base type of the instance's runtime type instead of the runtime type
				// itself.
				if (instance is Page && Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null) {
					type = type.BaseType;
				}
			}

			// On a non-STA thread outside service and web requests, the whole call is repeated on
			// an STA thread by ValidateStaHelper while this thread waits, because forms may be
			// shown during validation. The helper's exception is rethrown here; otherwise its
			// license is returned.
			if (Thread.CurrentThread.ApartmentState != ApartmentState.STA && !Toolbox.IsServiceRequest && !Toolbox.IsWebRequest) {
				ValidateStaHelper helper = new ValidateStaHelper(instance, type, requestInfo, licenseContext, stackTrace);
				helper.GoAndWait();
				if (helper.Exception != null) {
					throw helper.Exception;
				}
				return helper.License;
			}
			
			// Everything below runs under SyncRoot, so validations from different threads run one
			// at a time.
			lock(SyncRoot) {
				SecureLicense result = null;

				// Collects licenses that TryLicenseFile set aside during first passes: trials, and
				// licenses that need a GUI, when not yet unlocked. They get a final pass with
				// allowDelayed true.
				ArrayList delayed = new ArrayList();
				SecureLicenseContext oldContext = null;
				SecureLicenseContext context = null;
				CultureInfo savedCulture = null;

				IntPtr oldRedirState = IntPtr.Zero;
				try {
					try {
						// On 64-bit Windows, when the OS product compares above
						// OSProduct.Windows2003, file-system redirection is turned off for this
						// thread so file probes see native paths. A failure is ignored. The inner
						// finally restores the old state.
						if (SafeNativeMethods.IsWin64 && OSRecord.ThisMachine.Product > OSProduct.Windows2003) {
							try {
								SafeNativeMethods.Wow64DisableWow64FsRedirection(ref oldRedirState);
							} catch {}
						}

						if (requestInfo != null) {
							// The request options are frozen so nothing can change them partway
							// through validation.
							requestInfo.MakeReadOnly();
						}

						// The returned culture is put back in the finally block.
						savedCulture = Toolbox.SelectWebCulture();

						// A LicenseContext passed in by the caller wins; otherwise the
						// LicenseManager's current context is used.
						context = new SecureLicenseContext((licenseContext == null ? LicenseManager.CurrentContext : licenseContext), type, instance, requestInfo, stackTrace);

						//save the old context
						oldContext = _currentContext;
						_currentContext = context;

						// Published statically for the duration of this call and cleared to null
						// in the finally block.
						SecureLicenseContext.ResolveContext = context;

						context.ShowHelpButton = (HelpRequested != null);

						MessageBoxEx.DefaultSupportEmailAddress = context.SupportInfo.Email;

						// The cache is skipped when the request sets DisableCache.
						if (requestInfo == null || !requestInfo.DisableCache) {
							result = GetCachedLicense(context);
						}

						// StopLooking ends the search at once, for example after a license with
						// HardFailureIfFormShown has shown its form. A null result then becomes
						// NoLicenseException in the finally block.
						if (result != null || context.StopLooking) {
							return result;
						}

						// An explicit license file is tried first with deferral. If nothing is
						// granted, the licenses it deferred are tried with allowDelayed true.
						if (context.RequestInfo.LicenseFile != null) {
							result = GrantLicense(context, TryLicenseFile(context, context.RequestInfo.LicenseFile.Licenses, false, delayed));
							if (result == null && delayed.Count > 0) {
								result = GrantLicense(context, TryLicenseFile(context, delayed, true, null));
							}
						}

						if (result != null || context.StopLooking) {
							return result;
						}

						// When only the manual file may be checked, the search ends here with a
						// reported error and a null result.
						if (context.RequestInfo.OnlyCheckManualLicenseFile) {
							context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, new object[] {SR.GetString("M_CurrentAssembly")});
							return result;
						}

						if (result == null) {
							result = GrantLicense(context, GetSuggestedLicense(context, delayed));
						}

						if (result == null) {
							result = GrantLicense(context, FindSavedLicense (context, delayed));
						}

						// Folders are scanned in the order FindPossibleLicenseFolders returns
						// them. Within a folder, each .LIC file is loaded and tried in turn, and
						// the first grant breaks out of both loops.
						if (result == null) {
							StringCollection folders = FindPossibleLicenseFolders(instance, type, context);
							foreach (string folder in folders) {
								StringCollection licFiles = null;
								try {
									licFiles = FindLicenseFiles(folder);
								}
								catch (Exception ex) {
									context.ReportError("E_InvalidSearchPath", folder, ex, ErrorSeverity.NotSet, new object[] {folder});
									continue;
								}
								if (licFiles.Count == 0) {
									context.ReportError("E_NoLicensesFound", folder, null, ErrorSeverity.NotSet, new object[] {folder});
								}
								else {
									foreach (string file in licFiles) {
										LicenseFile license = null;
										try {
											license = new LicenseFile(file);
											result = GrantLicense(context, TryLicenseFile(context, license.Licenses, false, delayed));
											if (result != null) break;
										}
										catch (Exception ex) {
											//test for version problems in the ex if it's an inner one
											bool badVersion = false;
											bool badFormat = false;
											// Walks the inner exception chain, not ex itself,
											// looking for SecureLicenseException ids. A version
											// error is reported as E_OldVersion. A format error,
											// or any other failure, is reported as
											// E_ErrorLoadingLicenseFile, Low for a format error
											// and NotSet otherwise. If both ids appear, the
											// version error wins.
											Exception inner = ex.InnerException;
											while (inner != null) {
												SecureLicenseException secureEx = (inner as SecureLicenseException);
												if (secureEx != null) {
													badFormat |= (secureEx.ErrorId == "E_InvalidLicenseFile");
													badVersion |= (secureEx.ErrorId == "E_InvalidVersion");
												}

												inner = inner.InnerException;
											}

											if (badVersion) {
												context.ReportError("E_OldVersion", file, null, ErrorSeverity.Low, new object[] {file});
											}
											else if (badFormat) {
												context.ReportError("E_ErrorLoadingLicenseFile", file, ex, ErrorSeverity.Low, new object[] {file});
											}
											else {
												context.ReportError("E_ErrorLoadingLicenseFile", file, ex, ErrorSeverity.NotSet, new object[] {file});
											}
											// Only a file whose processing threw is disposed here;
											// a file that loaded but granted nothing was already
											// handed to context.DisposeIfNotUsed inside
											// TryLicenseFile.
											if (license != null) {
												license.Dispose();
											}
										}
									}
									if (result != null) break;
								}
							}
						}

						// Next comes the runtime.lic resource embedded in the licensed type's
						// assembly, or the newer local .ldat copy that GetEmbeddedLicense prefers.
						if (result == null) {
							try {
								LicenseFile emb = GetEmbeddedLicense(type);
								if (emb != null) {
									result = GrantLicense(context, TryLicenseFile(context, emb.Licenses, false, delayed));
								}
								else {
									context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, new object[] {SR.GetString("M_CurrentAssembly")});
								}
							}
							catch (Exception ex) {
								context.ReportError("E_NoLicensesFound", null, ex, ErrorSeverity.High, new object[] {SR.GetString("M_CurrentAssembly")});
							}
						}

						// Last pass over the licenses deferred by every earlier pass: allowDelayed
						// is true and no delay list is passed, so nothing can be deferred again.
						if (result == null) {
							result = GrantLicense(context, TryLicenseFile (context, delayed, true, null));
						}

						return result;
					}
					catch (Exception ex) {
						// Once a context exists, an unexpected exception is reported as
						// E_UnexpectedValidate and swallowed, and the null result makes the
						// finally block throw NoLicenseException. Before that, the exception is
						// rethrown.
						result = null;
						if (context != null) {
							SuperFormSupportInfo info = context.RequestInfo.SupportInfo;
							context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
						}
						else {
							throw;
						}
					}
				}
				finally {
					// Every return in the try block passes through here. On failure this block
					// reports StopLooking, sends failures to the server (errors ignored) and may
					// show the final error window. It then shows any developer-mode warning,
					// closes the context, restores the previous context and culture, and clears
					// ResolveContext.
					try {
						if (context != null) {
							if (result == null) {
								if (context.StopLooking) {
									context.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low);
								}
								try {
									context.ReportFailuresToServer();
								}
								catch {}

								// The final error window needs CanSkipFailureReport to be false,
								// ShowFinalErrorReport to be true, and a context that can show a
								// Windows form; errors while showing it are ignored.
								if (!context.CanSkipFailureReport && context.RequestInfo.ShowFinalErrorReport) {
									if (context.CanShowWindowsForm) {
										try {
											context.ShowErrors("#UI_LicenseNotFoundTitle", "#UI_LicenseNotFoundSubTitle", SR.GetString("E_NoLicense", new object[] {context.SupportInfo.Product, context.SupportInfo.Company}), context.ValidationRecords);
										}
										catch {}
									}
								}
							}

							// Runs on success as well: web requests get a yellow HTML banner at
							// the top of the page, and desktop processes get a message box unless
							// a debugger is attached. Services get nothing.
							if (context.RequestInfo.DeveloperMode && !context.RequestInfo.DontShowDeveloperModeWarning) {
								if (Toolbox.IsWebRequest) {
									context.RenderHtml("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + SR.GetString("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, HtmlLocation.Top, false);
								}
								else if (!Toolbox.IsServiceRequest) {
									if (!System.Diagnostics.Debugger.IsAttached) {
										MessageBoxEx.Show(SR.GetString("M_UsingDeveloperMode"), null);
									}
								}
							}
							
							try {
								context.Close();
							}
							catch {}
						}

						//restore the old context
						_currentContext = oldContext;

						if (savedCulture != null) {
							try {
								Toolbox.SelectCulture(savedCulture);
							}
							catch{}
						}

						SecureLicenseContext.ResolveContext = null;

						// Throwing from the finally block replaces the return of a null result, so
						// a caller never receives null once a context was built.
						if (result == null && context != null) {
							throw new NoLicenseException(context);
						}
					}
					finally {
						// The redirection is reverted only when the disable call filled in a
						// non-zero previous state.
						if (oldRedirState != IntPtr.Zero) {
							SafeNativeMethods.Wow64RevertWow64FsRedirection(oldRedirState);
						}
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Used with BeginInvoke so ResetCacheForType and ResetCacheForLicense can run their work
		/// on another thread when SyncRoot is busy.
		/// </summary>
		private delegate void ResetCacheForTypeDelegate(Type type);
		private delegate void ResetCacheForLicenseDelegate(SecureLicense license);
		#endregion

		#region Deactivation

		/// <summary>
		/// Slot that DeactivateStaHelper's Work fills through its out argument. DeactivateInternal
		/// reads it back on the waiting thread after GoAndWait returns. It is shared by all
		/// deactivations.
		/// </summary>
		private static string[] _deactivationCode;
		
		/// <summary>
		/// StackTrace(1) skips this frame; the out array carries the context's deactivation code
		/// after a successful deactivation.
		/// </summary>
		public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo, out string[] deactivationCodes) {
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out deactivationCodes);
        }

		/// <summary>
		/// Same as the overload above; the deactivation codes are discarded.
		/// </summary>
		public static bool Deactivate(SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo) {
			string[] norc;
            return DeactivateInternal(license, instance, type, requestInfo, new StackTrace(1, false), out norc);
        }

        /// <summary>
        /// Runs DeactivateInternal on an STA thread for a caller that is not on one, and keeps
        /// either the boolean result or the thrown exception for the caller to read after
        /// GoAndWait.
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
				// Set so that StaHelper does not run Work again after a failure.
				DontRetryWorkOnFailed = true;
			}

			protected override void Work()
			{
				try
				{
					// The codes go to the static slot because the waiting thread has no other
					// route to this thread's out argument.
					_result = DeactivateInternal(_license, _instance, _licenseType, _info, _stackTrace, out SecureLicenseManager._deactivationCode);
				}
				catch (Exception ex)
				{
					_exception = ex;
				}
			}

			public Exception Exception {
				get {
					return _exception;
				}
			}

			public bool Result {
				get {
					return _result;
				}
			}
		}

        /// <summary>
        /// STA counterpart for validation: runs ValidateInternal and keeps the license or the
        /// exception for ValidateInternal on the original thread.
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

			public Exception Exception {
				get {
					return _exception;
				}
			}

			public SecureLicense License {
				get {
					return _license;
				}
			}
		}

        /// <summary>
        /// Returns true only when at least one ActivationLimit is both activated and deactivatable,
        /// every such limit deactivates (or the deactivation panel succeeds), and the license's
        /// activation data and file are then cleared. Otherwise it returns false, including after
        /// an unexpected error once a context exists. Cache entries for the license are removed in
        /// the finally block whatever the outcome.
        /// </summary>
        internal static bool DeactivateInternal (SecureLicense license, object instance, Type type, LicenseValidationRequestInfo requestInfo, StackTrace stackTrace, out string[] deactivationCode)
		{
            Check.NotNull(license, "license");
            
            // Same argument rule as ValidateInternal, without the Page base-type adjustment.
            if (instance == null && type == null) {
				throw new ArgumentNullException("instance");
			}

			if (type == null) {
				type = instance.GetType();
			}

			deactivationCode = null;

			if (Thread.CurrentThread.ApartmentState != ApartmentState.STA && !Toolbox.IsServiceRequest && !Toolbox.IsWebRequest)
			{
				DeactivateStaHelper helper = new DeactivateStaHelper(license, instance, type, requestInfo, stackTrace);
				helper.GoAndWait();
				if (helper.Exception != null)
				{
					throw helper.Exception;
				}

				// Reads the codes the STA thread left in the static slot.
				deactivationCode = _deactivationCode;
                return helper.Result;
			}

			lock(SyncRoot) {
				SecureLicenseContext oldContext = null;
				SecureLicenseContext context = null;
				CultureInfo savedCulture = null;

				try {
					savedCulture = Toolbox.SelectWebCulture();

					context = new SecureLicenseContext(LicenseManager.CurrentContext, type, instance, requestInfo, stackTrace);

					//save the old context
					oldContext = _currentContext;
					_currentContext = context;

					SecureLicenseContext.ResolveContext = context;

					context.ShowHelpButton = (HelpRequested != null);

                    MessageBoxEx.DefaultSupportEmailAddress = context.SupportInfo.Email;

                    Limit[] limits = license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
					// A license with no activation limits has nothing to deactivate.
					if (limits == null || limits.Length == 0) {
						return false;
					}

					// The flags are OR-ed, so a single activated, deactivatable limit is enough to
					// go on.
					bool canDeactivate = false;
					foreach (ActivationLimit actLimit in limits) {
						canDeactivate |= (actLimit.HasActivated && actLimit.CanDeactivate);
					}
					if (!canDeactivate) {
						return false;
					}

					context.SetValidatingLicense(license);

					// When forms are allowed, the DeactivationPanel drives the work, and any
					// result other than Success gives false.
					if (context.CanShowWindowsForm) {
						if (context.ShowPanel(new DeactivationPanel(license)) != FormResult.Success) {
							return false;
						}
					}
					else {
						// Without forms, there are two passes over the limits: CheckPermission,
						// then Commit. Nothing is committed unless every eligible limit passes the
						// permission pass. Example: with two eligible limits where the second
						// fails CheckPermission, the method returns false before either commits.
						DeactivationPhase phase = DeactivationPhase.CheckPermission; 
						for (int i = 0; i < 2; i++) {
							foreach (ActivationLimit actLimit in limits) {
								if (actLimit.HasActivated && actLimit.CanDeactivate) {
									if (actLimit.Deactivate(context, true, phase) != ValidationResult.Valid) {
										return false;
									}
								}
							}
							phase = DeactivationPhase.Commit;
						}
					}

					// Reached only after a successful deactivation; the serial numbers, activation
					// data and license file are removed so that later validations cannot find this
					// license.
					license.ClearSerialNumbersAndActivationData(false);
					license.LicenseFile.Delete(true, true);
					// deactivationCode is still null on this path, so a one-element array is
					// created to carry the context's code back.
					if (deactivationCode == null) {
						deactivationCode = new string[1];
					}
					deactivationCode[0] = context._deactivationCode;

					return true;
				}
				catch (Exception ex) {
					if (context != null) {
						SuperFormSupportInfo info = context.RequestInfo.SupportInfo;
						context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
						return false;
					}
					else {
						throw;
					}
				}
				finally {
					// The context is disposed only if it is not delay-validating, not reporting a
					// failure and has no outstanding async requests; otherwise it is left to
					// whatever still uses it.
					if (context != null && !context.IsDelayValidating && !context.IsReportingFailure && !context.HasOutstandingAsyncRequests) {
						context.Dispose();
					}

					//restore the old context
					_currentContext = oldContext;

					if (savedCulture != null) {
						Toolbox.SelectCulture(savedCulture);
					}

					// Runs even when deactivation failed or returned false, so the next validation
					// reloads the license instead of reusing a cached copy.
					ResetCacheForLicense(license);
					SecureLicenseContext.ResolveContext = null;
				}
			}
		}

		#endregion
		
		#region Granting
		
		/// <summary>
		/// Returns null for a null license or one that fails PrepareValidLicense. Otherwise it
		/// builds the same key shape GetCachedLicense looks up, stores the license unless caching
		/// is disabled, records the license XML at design time, and adds a reference to its limits.
		/// </summary>
		private static SecureLicense GrantLicense(SecureLicenseContext context, SecureLicense license)
		{
			string prefix = null;
			string key = null;

			if (license == null) {
				return null;
			}

			if (PrepareValidLicense(context, license) != ValidationResult.Valid) {
				return null;
			}

			prefix = (context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null);

			// Both a "*" entry and an empty Classes list make an assembly-wide key, for example
			// "AL.*", that covers every type in the licensed assembly; otherwise the key names the
			// single type.
			if (license.Classes.Contains("*") || license.Classes.Count == 0) {
				key = prefix + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
			}
			else {
				key = prefix + context.LicensedType.FullName;
			}

			if (!context.RequestInfo.DisableCache) {
                license._isCached = true;

                // A different license already under this key is disposed before being replaced.
                // Granting the same cached object again leaves the entry as it is.
                SecureLicense old = _cachedLicenses[key] as SecureLicense;

                if (old != null && old != license)
                {
                    old.Dispose();
                }

			    if (old != license)
			    {
                    _cachedLicenses[key] = license;
			    }
			}

			// At design time, the license's XML is recorded as the saved license key for the
			// licensed type.
			if (context.UsageMode == LicenseUsageMode.Designtime) {
				context.SetSavedLicenseKey(context.LicensedType, license.ToXmlString());
			}

			// Runs on every grant, including each re-grant of a cached license by
			// GetCachedLicense.
			license.Limits.AddRef();
			return license;
		}

		/// <summary>
		/// The license is the context's validating license for the duration and is cleared in the
		/// finally block. The license is made read-only and set as the context's valid license.
		/// Then Limits.Granted must return Valid, otherwise E_CouldNotGrant is reported and that
		/// result is returned. On success, the license is flushed and saved, and delayed validation
		/// starts.
		/// </summary>
		private static ValidationResult PrepareValidLicense(SecureLicenseContext context, SecureLicense license)
		{
			context.SetValidatingLicense(license);
			try {
				ValidationRecord ret = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);

                if (!license.IsReadOnly) {
					((IChange)license).MakeReadOnly();
				}

                context.SetValidLicense(license);

				ValidationResult test = license.Limits.Granted(context);
				if (test != ValidationResult.Valid) {
					context.ReportError(ret);
					return test;
				}

                license.Flush();

                license.SaveOnValid(context, false);

				context.StartDelayedValidation();
				return ValidationResult.Valid;
			}
			finally {
				context.SetValidatingLicense(null);
			}
		}
		#endregion
		
		#region File Helpers
		
		/// <summary>
		/// Builds an ordered list of distinct, existing folders. The order is: request search
		/// paths, the AppDomain license file's folder, designer project folders read by late
		/// binding, design-time assembly paths, the licensed and entry assemblies' folders,
		/// AppDomain base and probing paths, and the shared folder. Order matters because
		/// ValidateInternal stops at the first grant.
		/// </summary>
		private static StringCollection FindPossibleLicenseFolders(object instance, Type type, SecureLicenseContext context)
		{
			StringCollection folders = new StringCollection();

			if (context == null) {
				context = CurrentContext;
			}

			if (context.RequestInfo.SearchPaths != null && context.RequestInfo.SearchPaths.Length > 0) {
				foreach (string spath in context.RequestInfo.SearchPaths) {
					AddFolder(folders, spath);
				}
			}

			if (AppDomain.CurrentDomain.SetupInformation.LicenseFile != null) {
				AddFolder(folders, Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.LicenseFile));
			}

			object control = null;
			string projectFullName = null;
			string relOutputPath = null;
			string relStartPath = null;
			try {
				// Any failure anywhere in this late-bound designer block ends up in the empty
				// catch below; the folders added before the failure are kept.
				object webApp = context.GetService(Type.GetType("System.Web.UI.Design.IWebApplication,System.Design"));
				if (webApp != null) {
					// The explicit interface implementations are reached by invoking the
					// non-public member named with its interface prefix.
					object rootPrinjItem = webApp.GetType().InvokeMember("System.Web.UI.Design.IWebApplication.RootProjectItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, webApp, null);
					if (rootPrinjItem != null) {
						string folder = rootPrinjItem.GetType().InvokeMember("System.Web.UI.Design.IProjectItem.get_PhysicalPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, rootPrinjItem, null) as string;
						AddFolder(folders, folder);
						AddFolder(folders, Path.Combine(folder, @"Bin"));
					}
				}
				
				object tRes = context.GetService(typeof(ITypeResolutionService));
				if (tRes != null) {
					// An aggregate resolver is first replaced by the resolver held in its private
					// _baseResolver field.
					if (tRes.GetType().Name.EndsWith("AggregateTypeResolutionService")) {
						tRes = tRes.GetType().InvokeMember("_baseResolver", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, tRes, new object[] {});
					}
					try {
						control = tRes.GetType().InvokeMember("Project", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, tRes, new object[] {});
					}
					catch {}

					if (control != null) {
						// Reads the project's FullName, then the OutputPath and
						// StartWorkingDirectory properties of the active configuration, all by
						// late binding.
						projectFullName = control.GetType().InvokeMember("FullName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, control, new object[] {}) as string;
						object cfgManager = control.GetType().InvokeMember("ConfigurationManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, control, new object[] {});
						if (cfgManager != null) {
							object cfgN = cfgManager.GetType().InvokeMember("ActiveConfiguration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, cfgManager, new object[] {});
							if (cfgN != null) {
								object properties = cfgN.GetType().InvokeMember("Properties", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, cfgN, new object[] {});
								if (properties != null) {
									object item = properties.GetType().InvokeMember("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, properties, new object[] {"OutputPath"});
									if (item != null) {
										relOutputPath = item.GetType().InvokeMember("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, item, new object[] {}) as string;
									}
									item = properties.GetType().InvokeMember("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, properties, new object[] {"StartWorkingDirectory"});
									if (item != null) {
										relStartPath = item.GetType().InvokeMember("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, item, new object[] {}) as string;
									}
								}
							}
						}
					}
				}

				// Adds the project folder, its bin folder, and the relative output and start paths
				// resolved against the project folder.
				if (projectFullName != null) {
					AddFolder(folders, Path.GetDirectoryName(projectFullName));
					AddFolder(folders, Path.Combine(Path.GetDirectoryName(projectFullName), @"bin\"));
					if (relOutputPath != null && relOutputPath.Length > 0) {
						AddFolder(folders, Path.Combine(Path.GetDirectoryName(projectFullName), relOutputPath));
					}
					if (relStartPath != null && relStartPath.Length > 0) {
						AddFolder(folders, Path.Combine(Path.GetDirectoryName(projectFullName), relStartPath));
					}
				}
			}
			catch (Exception) {
			}

			// At design time, adds the folders where the designer's type resolution service places
			// the licensed, entry and calling assemblies.
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime) {
				ITypeResolutionService service = context.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
				if (service != null) {
					AddFolder(folders, Path.GetDirectoryName(service.GetPathOfAssembly(type.Assembly.GetName())));
					if (Assembly.GetEntryAssembly() != null) {
						AddFolder(folders, Path.GetDirectoryName(service.GetPathOfAssembly(Assembly.GetEntryAssembly().GetName())));
					}
					if (Assembly.GetCallingAssembly() != null) {
						AddFolder(folders, Path.GetDirectoryName(service.GetPathOfAssembly(Assembly.GetCallingAssembly().GetName())));
					}
				}
			}

			// Assemblies built with AssemblyBuilder are skipped; they are dynamic and so have no
			// CodeBase folder on disk.
			if (type != null && !(type.Assembly is AssemblyBuilder)) {
				AddFolder(folders, Path.GetDirectoryName(new Uri(type.Assembly.CodeBase).LocalPath));
			}

			if (Assembly.GetEntryAssembly() != null) {
				AddFolder(folders, Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath));
			}

			AppDomain cad = AppDomain.CurrentDomain;
			AddFolder(folders, cad.BaseDirectory);
			AddFolder(folders, cad.RelativeSearchPath);
			AddFolder(folders, cad.SetupInformation.ApplicationBase);

			if (cad.SetupInformation.PrivateBinPath != null) {
				// PrivateBinPath is split on ';' and each entry trimmed. Relative entries are
				// resolved against BaseDirectory in AddFolder.
				foreach (string path in cad.SetupInformation.PrivateBinPath.Split(new char[]{';'})) {
					AddFolder(folders, path.Trim());
				}
			}
			if (cad.SetupInformation.PrivateBinPathProbe != null) {
				foreach (string path in cad.SetupInformation.PrivateBinPathProbe.Split(new char[]{';'})) {
					AddFolder(folders, path.Trim());
				}
			}

			AddFolder(folders, Config.SharedFolder);

			return folders;

		}
		/// <summary>
		/// Drops null or blank values, wildcards and paths under the temp folder (a
		/// case-insensitive prefix test). It resolves relative paths against BaseDirectory, strips
		/// a file: prefix, normalizes separators and a trailing separator, then requires the folder
		/// to exist. The full path is added unless a case-insensitive duplicate is already in the
		/// list. Any exception drops the folder silently.
		/// </summary>
		private static void AddFolder(StringCollection folders, string folder) {
			if (folder == null || folder.Trim().Length == 0 || folder.IndexOf('*') != -1) {
				return;
			}
			try {
				string tempPath = Path.GetTempPath();
				if (String.Compare(folder, 0, tempPath, 0, tempPath.Length, true) == 0) {
					//ignore temp files
					return;
				}
					
				string finalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);

				if (folder.StartsWith("file:")) {
					int firstSlash = folder.IndexOf("/");
					if (firstSlash == -1) {
						firstSlash = folder.IndexOf(@"\");
					}
					if (folder.Length > 1) {
						if (folder[firstSlash+1] == '/' || folder[firstSlash+1] == '\\') {
							firstSlash++;
						}
					}
					finalPath = folder.Substring(firstSlash+1);
				}

				// Each AltDirectorySeparatorChar becomes DirectorySeparatorChar, for example '/'
				// becomes '\' on Windows.
				if (finalPath.IndexOf(Path.AltDirectorySeparatorChar) > -1) {
					//this corrects paths on UNIX
					finalPath = finalPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				}

				// The trailing separator is removed so the existence check and the duplicate
				// comparison see one form of each folder.
				if (finalPath.EndsWith(new String(Path.DirectorySeparatorChar, 1))) {
					finalPath = finalPath.Substring(0, finalPath.Length - 1);
				}

				//test for existance here to squash some exceptions from GetFullPath
				if (!Directory.Exists(finalPath)) {
					return;
				}

				finalPath = Path.GetFullPath(finalPath);
				foreach (string entry in folders) {
					if (String.Compare(entry, finalPath, true, CultureInfo.InvariantCulture) == 0) {
						return;
					}
				}
				folders.Add(finalPath);
			}
			catch {}
		}

		/// <summary>
		/// Returns the license file names for one folder. A *.LIC file is replaced by its
		/// shared-name variant when that file exists. Isolated-storage files for the folder are
		/// moved to the front with an "isolated:" prefix. Any entry not ending in .lic or .lic.xml
		/// is then removed.
		/// </summary>
		private static StringCollection FindLicenseFiles(string folder) {
				StringCollection licFiles = new StringCollection();

				//first normal files
				licFiles.AddRange(Directory.GetFiles(folder, "*.LIC"));
				for (int i=0; i < licFiles.Count; i++) {
					string file = licFiles[i];
					string platform = LicenseFile.MakeSharedName(file);
					if (File.Exists(platform)) {
						licFiles[i] = platform;
					}
				}

				try {
					using (IsolatedStorageFile isfStore = LicenseFile.GetIsfStore()) {
						string searchPattern = Path.Combine(LicenseFile.IsfGetDirectoryName(Path.GetDirectoryName(folder)), "*.LIC");
						// The isolated-storage lookup uses Path.GetDirectoryName(folder). Failures
						// in isolated storage are ignored, leaving only the files on disk.
						if (LicenseFile.IsfDirectoryExists(Path.GetDirectoryName(folder))) {
							foreach (string licFile in isfStore.GetFileNames(searchPattern)) {
								string realFile = Path.Combine(folder, licFile);
								if (licFiles.Contains(realFile)) {
									licFiles.Remove(realFile);
								}
								// Insert(0) puts every isolated entry ahead of all disk files,
								// with later isolated entries ahead of earlier ones. The
								// plain-path duplicate is removed first.
								licFiles.Insert(0, "isolated:" + realFile);
							}
						}
					}
				}
				catch {
				}

				//purge all but license files
				for (int i = 0; i < licFiles.Count; i++) {
					string file = licFiles[i].ToLower(System.Globalization.CultureInfo.InvariantCulture);
					if (!file.EndsWith(".lic") && !file.EndsWith(".lic.xml")) {
						licFiles.RemoveAt (i);
						// The index is decremented so the element that moved into the removed slot
						// is checked next.
						i--;
					}
				}
		
				return licFiles;
		}

		/// <summary>
		/// Returns the first license TryLicense accepts, or null. For a loaded file, each location
		/// is tried at most once per context, a newer original may replace the copy, and the
		/// licenses are narrowed to the licensed type. Each license must then pass its signature,
		/// state and trial checks. Licenses may be deferred to delayLicenses, or tried last when
		/// allowDelayed is set.
		/// </summary>
		private static SecureLicense TryLicenseFile (SecureLicenseContext context, ICollection licenses, bool allowDelayed, ArrayList delayLicenses)
		{
			if (context.StopLooking) {
				return null;
			}

			SecureLicenseCollection flicenses = licenses as SecureLicenseCollection;
			ArrayList unlockableDelay = new ArrayList();
			context.SetValidatingLicense(null);

			// The tried list lives in context.Items for the whole validation; DoRetry removes it
			// so that a retry may read the same files again.
			StringCollection tried = context.Items["TriedLicenseFiles"] as StringCollection;
			if (tried == null) {
				tried = new StringCollection();
				context.Items["TriedLicenseFiles"] = tried;
			}
			
			if (flicenses != null) {
				if (tried.Contains(flicenses._licenseFile._location)) {
					return null;
				}
				tried.Add(flicenses._licenseFile._location);

				// The file is handed to the context, which disposes it if no license from it ends
				// up in use.
				context.DisposeIfNotUsed(flicenses.LicenseFile);

				string origFile = flicenses.LicenseFile.OriginalLocation;
				// A file with an original location is compared against that original. A missing
				// original is accepted only for an .ldat name that matches the embedded license's
				// location.
				if (origFile != null) {
					//use a temp "clean" clone, because we don't want to keep the license file open
					try {
						LicenseFile inf = null;
						if (!File.Exists(origFile)) {
							if (!origFile.EndsWith(".ldat")) {
								return null;
							}
							//maybe what we have is a embedded license that is out of date
							inf = GetEmbeddedLicense(context.LicensedType);
							if (inf == null || String.Compare(inf.Location, origFile, true) != 0) {
								return null;
							}
						}
						else {
							inf = new LicenseFile(origFile, false);
						}
						// The original replaces this copy when its Id differs or its
						// ReleaseVersion is higher. Example: a copy at release 3 and an original
						// at release 4 report E_OriginalUpdated, and the original's licenses are
						// used. Otherwise the clone is disposed.
						if (inf.Id != flicenses.LicenseFile.Id || inf.ReleaseVersion > flicenses.LicenseFile.ReleaseVersion) {
							context.ReportError("E_OriginalUpdated", inf, null, ErrorSeverity.Low, new object[] {origFile});
							flicenses = inf.Licenses;
							if (tried.Contains(flicenses._licenseFile._location)) {
								return null;
							}
							tried.Add(flicenses._licenseFile._location);
						}
						else {
							inf.Dispose();
						}
					}
					catch (Exception ex) {
						context.ReportError(null, flicenses, ex, ErrorSeverity.High);
						return null;
					}
				}
				
				// A file with no license for the type's FullName reports E_NoComponentInLicense
				// and gives no license.
				licenses = flicenses.LicenseFile.GetLicensesForComponent(context.LicensedType.FullName);
				if (licenses.Count == 0) {
					context.ReportError("E_NoComponentInLicense", flicenses, null, ErrorSeverity.Low, new object[] {context.LicensedType.FullName, flicenses.LicenseFile.DisplayLocation});
					return null;
				}
			}

			foreach (SecureLicense license in licenses) {
				if (context.StopLooking) {
					return null;
				}
				if (!license.IsTemplate) {
					context.SetValidatingLicense(null);
					// The signature is verified here, which is why the licenses that pass are sent
					// to TryLicense with canSkipSigCheck true.
					VerifySignatureResult test = context.VerifySignature(license);
					if (test != VerifySignatureResult.Valid) {
						if (test == VerifySignatureResult.InvalidSignature) {
							context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, new object[] {license.LicenseId, license.LicenseFile.DisplayLocation});
						}
						else {
							context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, new object[] {context.LicensedType.FullName, license.LicenseFile.DisplayLocation});
						}
					}
					else if (context.EnsureLicenseState(license)) {
						// Trials are skipped when either the global config or this request
						// disables them.
						if (license.IsTrial && (Config.DisableTrials || context.RequestInfo.DisableTrials)) {
							context.ReportError("E_SkipTrial", license, null, ErrorSeverity.Low, new object[] {license, license.LicenseFile.DisplayLocation});
							continue;
						}

						// In a first pass (allowDelayed false, with a list), a trial or
						// GUI-needing license that is not unlocked goes to delayLicenses. With
						// allowDelayed true and a list, such a trial goes to unlockableDelay
						// instead. An unlocked license falls through and is tried now.
						if ((license.CheckNeedsGui(context) && !allowDelayed) || license.IsTrial) {
							if (delayLicenses != null && !license.IsUnlocked) {
								if (allowDelayed && license.IsTrial) {
									unlockableDelay.Add(license);
									continue;
								}
								else if (delayLicenses != null) {
									delayLicenses.Add(license);
									continue;
								}
							}
						}

						// In a delayed pass with no list, trials that are not unlocked are put off
						// until every other license has been tried.
						if (license.IsTrial && allowDelayed && !license.IsUnlocked) {
							unlockableDelay.Add(license);
						}
						else {
							SecureLicense result = TryLicense(license, context, true);
							if (result != null) {
								return result;
							}
						}
					}
				}
			}
			// Trials that are not yet unlocked are tried last, stopping early if a license sets
			// StopLooking.
			if (allowDelayed && unlockableDelay.Count > 0) {
				foreach (SecureLicense license in unlockableDelay) {
					if (context.StopLooking) {
						break;
					}
					SecureLicense result = TryLicense(license, context, true);
					if (result != null) {
						return result;
					}
				}
			}
			context.SetValidatingLicense(null);
			return null;
		}

		/// <summary>
		/// Skips licenses already checked in this context, and templates. It verifies the signature
		/// unless told to skip that check, then validates with the registration info pushed. It
		/// returns the license when Validate gives Valid and CheckAddresses was true. A Retry
		/// result, or a retry file set on the context, hands control to DoRetry. Any exception is
		/// reported and gives null.
		/// </summary>
		private static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context, bool canSkipSigCheck)
		{
			bool pushedStuff = false;
			SecureLicense result = null;
			try {
				if (context.HaveCheckedLicense(license)) {
					return null;
				}

				if (license.IsTemplate) {
					return null;
				}
				context.SetValidatingLicense(license);

				// CheckAddresses is evaluated before validation, and its result decides whether a
				// Valid license is accepted.
				bool checkAddresses = context.CheckAddresses();

				if (!canSkipSigCheck) {
					VerifySignatureResult sigValid = context.VerifySignature(license);
					if (sigValid != VerifySignatureResult.Valid) {
						if (sigValid == VerifySignatureResult.InvalidSignature) {
							context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, new object[] {license.LicenseId, license.LicenseFile.DisplayLocation});
						}
						else {
							context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, new object[] {context.LicensedType.FullName, license.LicenseFile.DisplayLocation});
						}
						return null;
					}
				}

				pushedStuff = true;
				context.RequestInfo.RegistrationInfo.Push();
				ValidationResult ret = license.Validate(context);
				// A Valid result with checkAddresses false falls through to the retry test and
				// then to null.
				if (ret == ValidationResult.Valid) {
					if (checkAddresses) {
						result = license;
						return license;
					}
				}
				if (context._retryFile != null || ret == ValidationResult.Retry) {
					return DoRetry(context);
				}
			}
			catch (Exception ex) {
				context.ReportError("E_UnexpectedValidate", license, ex, ErrorSeverity.High);
			}
			finally {

				context.SetValidatingLicense(null);
				if (pushedStuff) {
					context.RequestInfo.RegistrationInfo.Pop();
				}

				// If no form has been shown yet, or this license failed and asks for hard failure
				// once a form is shown, its form limits are scanned. A shown form sets
				// HasFormBeenShown. With HardFailureIfFormShown it also sets StopLooking, which
				// ends every search loop above.
				if (!context.HasFormBeenShown || (license.HardFailureIfFormShown && result == null)) {
					Limit[] limits = license.Limits.FindLimitsByType(typeof(ISuperFormLimit), true);
					if (limits != null) {
						foreach (ISuperFormLimit limit in limits) {
							if (limit.FormShown) {
								context.HasFormBeenShown = true;
								if (license.HardFailureIfFormShown) {
									//since the last license has used a popup window and exited it, we'll
									//force it to exit
									context.StopLooking = true;
								}
								else {
									break;
								}
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Each call increments context.Retry and throws E_RetriedTooManyTimes once the count
		/// exceeds 5. It then clears the tried-files list and retries in one of three modes: the
		/// validating license again, a license named by the serial number panel, or a whole file.
		/// </summary>
		private static SecureLicense DoRetry (SecureLicenseContext context)
		{
			context.Retry++;
			if (context.Retry > 5) {
				throw new SecureLicenseException("E_RetriedTooManyTimes");
			}

			context.Items.Remove("TriedLicenseFiles");

			if (context._retryLicense == null && context._retryFile == null) {
				// When called from TryLicense, ValidatingLicense is still the license just
				// validated, because TryLicense clears it only in its finally block; this time its
				// signature is checked.
				return TryLicense (context.ValidatingLicense, context, false);
			}

			if (context._retryLicense != null) {
				//from serial number panel
				if (context._retryLicense.CanUnlockBySerial) {
					// ShouldGetNewSerialNumber is forced to false for the retry and restored
					// afterwards, even if TryLicense throws.
					bool old = context.RequestInfo.ShouldGetNewSerialNumber;
					try {
						context.RequestInfo.ShouldGetNewSerialNumber = false;
						SecureLicense sl = TryLicense (context._retryLicense, context, false);
						return sl;
					}
					finally {				
						context.RequestInfo.ShouldGetNewSerialNumber = old;
					}
				}
				else {
					return TryLicense (context._retryLicense, context, false);
				}
			}

			//full file retry (used by Serial Number Internet activation)
			ArrayList delayed = new ArrayList();
			// A whole-file retry uses the same two passes as ValidateInternal, and a license found
			// this way has its file saved with SaveOnValid(context, true).
			LicenseFile file = context._retryFile;
			SecureLicense res = TryLicenseFile(context, file.Licenses, false, delayed);
			if (res == null) {
				res = TryLicenseFile(context, delayed, true, null);
			}
			if (res != null) {
				res.LicenseFile.SaveOnValid(context, true);
			}
			return res;
		}

        /// <summary>
        /// A null retry result passes through GrantLicense, which returns null for it.
        /// </summary>
        internal static SecureLicense DoRetryWithGrant(SecureLicenseContext context)
		{
			SecureLicense result = DoRetry(context);
			return GrantLicense (context, result);
		}

        /// <summary>
        /// Keyed by assembly CodeBase. The value is either the deserialized Hashtable of
        /// type-name-to-XML entries or a bare object marker meaning nothing usable was found, so
        /// the resource is not searched again.
        /// </summary>
        private static Hashtable _savedLicenses = new Hashtable();
		
		/// <summary>
		/// Loads the "runtime.lic" resource from the type's assembly, or returns null when there is
		/// none. The location is set to an .ldat name, found through the designer's type resolution
		/// service or else the CodeBase path. A local .ldat (on disk, in isolated storage, or under
		/// the shared name) wins when its ReleaseVersion is at least the embedded one. Example:
		/// embedded 2 and local 2 give the local copy; local 1 gives the embedded one.
		/// </summary>
		public static LicenseFile GetEmbeddedLicense(Type type) {
			string location;
			using (Stream s = Toolbox.GetEmbeddedResource(type, "runtime.lic", out location))
			{
				if (s != null) {
					LicenseFile f = new LicenseFile();
					f.Load(s);
					f.SetAsEmbedded();

					string fileName = null;
					if (LicenseManager.CurrentContext != null)
					{
						ITypeResolutionService service = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
						if (service != null) {
							string path = service.GetPathOfAssembly(type.Assembly.GetName());
							if (path != null) {
								fileName = Path.Combine(path, type.Assembly.GetName().Name + ".ldat");
							}
						}
					}
					if (fileName == null) {
						fileName = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
					}
					f._location = fileName;
					string platformFileName = LicenseFile.MakeSharedName(fileName);
					if (File.Exists(fileName) || LicenseFile.IsfFileExists(fileName) || File.Exists(platformFileName)) {
						LicenseFile a = new LicenseFile(fileName, true);
						a.SetAsEmbedded();
						if (f.ReleaseVersion <= a.ReleaseVersion) {
								return a;
						}
					}
					return f;
				}
			}

			return null;
		}
		
		/// <summary>
		/// Finds the first stack frame, three frames up, whose assembly is not this library,
		/// mscorlib, a System assembly or the licensed assembly. It reads that assembly's compiled
		/// .licenses resource and tries the stored license for the licensed type. A missing frame,
		/// method, type or assembly, or a dynamic assembly, ends the search with null. Every null
		/// result reports E_NoCompiledLicenses.
		/// </summary>
		private static SecureLicense FindSavedLicense(SecureLicenseContext context, ArrayList delayLicenses) {
			if (context == null) {
				return null;
			}
			
			Check.NotNull(delayLicenses, "delayLicenses");
				
			StackTrace st = new StackTrace(3, false);

			Assembly asm = null;
						
			SecureLicense result = null;
			try {
				for (int i=0; i < st.FrameCount; i++) {
					StackFrame stf = st.GetFrame(i);
					MethodBase mb = stf.GetMethod();
					if (mb == null) {
						return null;
					}
					Type t = mb.DeclaringType;
					if (t == null) {
						return null;
					}
					if (t.Assembly == null) {
						return null;
					}
					asm = mb.DeclaringType.Assembly;
					if (asm == typeof(SecureLicense).Assembly) {
						continue;
					}

					if (asm == typeof(object).Assembly) {
						continue;
					}

					if (asm is AssemblyBuilder) {
						return null;
					}

					string name = asm.FullName;
					if (name.StartsWith("System.") || name.StartsWith("mscorlib") || name.StartsWith("System,")) {
						continue;
					}

					if (asm == context.LicensedType.Assembly) {
						continue;
					}
					break;
				}

				if (asm == null) {
					return null;
				}
				
				Hashtable strings = null;

				string embeddedName = System.Web.HttpUtility.UrlDecode(asm.CodeBase.Substring(asm.CodeBase.LastIndexOf('/')+1));
			
				object savedLic = _savedLicenses[asm.CodeBase];
				strings = savedLic as Hashtable;
				// A non-Hashtable value in the table is the "nothing found" marker, so the search
				// ends without reading the resource again.
				if (strings == null) {
					if (savedLic != null) {
						return null;
					}
					lock(SyncRoot) {
						if (strings == null) {
							string location;
							Stream s = Toolbox.GetEmbeddedResource(context.LicensedType, embeddedName + ".licenses", true, out location);
							if (s == null) {
								//nothing here so stop asking over and over
								_savedLicenses[asm.CodeBase] = new object();
								return null;
							}
							try {
								// The resource's first element must equal the upper-cased file
								// name; otherwise DeserializeHashtable returns null and a marker
								// is stored.
								strings = DeserializeHashtable(s, embeddedName.ToUpper(CultureInfo.InvariantCulture));
								_savedLicenses[asm.CodeBase] = (strings == null ? new object() : strings);
							}
							finally {
								s.Close();
							}
							if (strings == null) {
								return null;
							}
						}
					}
				}

				// Looks for an exact assembly-qualified name first, then for a key that matches
				// once the Version part is removed.
				string xmlLicense = strings[context.LicensedType.AssemblyQualifiedName] as string;

				if (xmlLicense == null) {
					xmlLicense = FindVersionCompatibleLicense(strings, context.LicensedType.AssemblyQualifiedName);
				}

				if (xmlLicense == null) {
					return null;
				}

				LicenseFile lic = new LicenseFile();
				lic.FromXmlString (xmlLicense);
				// The local copy's path is the assembly's local path plus ".licenses." plus the
				// hex hash of the type's assembly-qualified name. Example: a hash of 0x1A2B gives
				// "C:\app\My App.exe.licenses.1A2B".
				lic._location = new Uri(asm.CodeBase).LocalPath + ".licenses." + SharedToolbox.GetHashCode(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);

				if (File.Exists(lic.Location) || LicenseFile.IsfFileExists(lic.Location)) {
						//we have a local copy of an embedded license
						lic.Load(lic.Location, true);
				}
				else {
					lic.SetAsEmbedded();
				}

				result = TryLicenseFile(context, lic.Licenses, false, delayLicenses);
				return result;
			}
			finally {
				if (result == null) {
					context.ReportError("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
				}
			}
		}

		/// <summary>
		/// Returns the first stored XML whose key matches after both keys lose their Version part,
		/// compared case-insensitively. With several matches, Hashtable enumeration order decides
		/// which one wins.
		/// </summary>
		private static string FindVersionCompatibleLicense(Hashtable strings, string key) {
			key = MakeVersionStrippedKey(key);
			foreach (string sKey in strings.Keys) {
				if (String.Compare(MakeVersionStrippedKey(sKey), key, true, CultureInfo.InvariantCulture) == 0) {
					return strings[sKey] as string;
				}
			}

			return null;
		}

		private static string MakeVersionStrippedKey(string key) {
			int verIdx = key.IndexOf("Version=");
			if (verIdx == -1) {
				return key;
			}

			int nextComma = key.IndexOf(',',verIdx);
			if (nextComma == -1) {
				return key.Substring(0, verIdx-2);
			}

			return key.Remove(verIdx-2, nextComma-verIdx+2);
		}

		/// <summary>
		/// Expects an object[] whose first element is a string equal to cryptoKey; the second
		/// element is returned as a Hashtable. Any other shape gives null.
		/// </summary>
		private static Hashtable DeserializeHashtable(Stream o, string cryptoKey)
		{
			IFormatter sz = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			// The binder limits which types the stream may name.
			sz.Binder = new SavedLicensesBinder();
			object h = sz.Deserialize(o);
			object[] els = h as object[];
			if (els != null && els[0] is string && (string)els[0] == cryptoKey)
			{
				return els[1] as Hashtable;
			}
			return null;
		}

		/// <summary>
		/// Binds only object[], string and Hashtable by full type name. Any other type throws
		/// SerializationException, which propagates through FindSavedLicense into
		/// ValidateInternal's catch block.
		/// </summary>
		private sealed class SavedLicensesBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(object[]).FullName || typeName == typeof(string).FullName || typeName == typeof(Hashtable).FullName) {
					return Type.GetType(typeName);
				}
				throw new SerializationException(typeName);
			}
		}

		#endregion

        #region Misc methods
        /// <summary>
        /// Two sections, system information and loaded assemblies, each with a localized heading, a
        /// dashed rule and a blank line before its content.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
		public static string MakeSystemReport()
		{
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

        /// <summary>
        /// If SyncRoot cannot be taken at once because another thread holds it, the reset is queued
        /// with BeginInvoke and this call returns immediately. Otherwise it runs inline, including
        /// when this thread already holds the reentrant lock.
        /// </summary>
        public static void ResetCache()
        {
            if (!Monitor.TryEnter(SyncRoot))
            {
                System.Windows.Forms.MethodInvoker dlg = new System.Windows.Forms.MethodInvoker(ResetCacheInternal);
                dlg.BeginInvoke(null, null);
                return;
            }
            Monitor.Exit(SyncRoot);
            ResetCacheInternal();
        }

        /// <summary>
        /// Entries are copied and the table cleared under the lock; disposal happens afterwards,
        /// outside it.
        /// </summary>
        private static void ResetCacheInternal()
		{
			ArrayList removed = new ArrayList();
			lock(SyncRoot) {
				// Adding a Hashtable to the list copies its DictionaryEntry items, which is the
				// shape FinalizeUncachedLicenses reads.
				removed.AddRange(_cachedLicenses);
				_cachedLicenses.Clear();
			}

			FinalizeUncachedLicenses(removed);
		}

		
		public static void ResetCacheForType(Type type) {
            if (!Monitor.TryEnter(SyncRoot))
            {
                ResetCacheForTypeDelegate dlg = new ResetCacheForTypeDelegate(ResetCacheForTypeInternal);
                dlg.BeginInvoke(type, null, null);
                return;
            }
            Monitor.Exit(SyncRoot);
            ResetCacheForTypeInternal(type);
        }

        /// <summary>
        /// A null type does nothing. The method removes entries whose key starts with the type's
        /// full name, with the assembly name plus the full name, or with the assembly name twice
        /// plus ".*". Example: for assembly name "L" and type "Ns.T", these are "Ns.T", "LNs.T" and
        /// "LL.*".
        /// </summary>
        private static void ResetCacheForTypeInternal(Type type)
		{
			if (type == null) {
				return;
			}

			string version = TypeHelper.GetNonVersionedAssemblyName(type.Assembly);
			string specKey = version + type.FullName;
			string wildKey = version + version + ".*";

			string typeName = type.FullName;

			ArrayList removed = new ArrayList();
			lock(SyncRoot) {	
				foreach (DictionaryEntry entry in _cachedLicenses) {
					string key = entry.Key as string;
					if (key.StartsWith(typeName) || key.StartsWith(specKey) || key.StartsWith(wildKey)) {
						removed.Add(entry);
					}
				}
				// Removal happens in a second loop because a Hashtable cannot be changed while it
				// is being enumerated.
				foreach (DictionaryEntry entry in removed) {
					_cachedLicenses.Remove(entry.Key);
				}
			}

			FinalizeUncachedLicenses(removed);
		}

		/// <summary>
		/// For each removed entry: resets the license's runtime state, takes and clears its pending
		/// contexts under the lock, stops each one with a 10000 limit and an E_CacheReset record,
		/// then disposes the license.
		/// </summary>
		private static void FinalizeUncachedLicenses(ArrayList removed)
		{
			foreach (DictionaryEntry entry in removed) {
				SecureLicense license = entry.Value as SecureLicense;

                license.ResetRuntimeState();

                if (license._pendingContexts != null)
                {
                    ArrayList cpy = new ArrayList();
                    lock (SyncRoot)
                    {
                        cpy.AddRange(license._pendingContexts);
                        license._pendingContexts.Clear();
                    }

                    foreach (SecureLicenseContext c in cpy)
				    {
					    c.StopDelayed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
				    }
                }
				
				license.Dispose();
			}
		}

		/// <summary>
		/// Dispatched the same way as ResetCache: queued when SyncRoot is busy, inline otherwise.
		/// </summary>
		public static void ResetCacheForLicense(SecureLicense license)
		{
            if (!Monitor.TryEnter(SyncRoot))
            {
                ResetCacheForLicenseDelegate dlg = new ResetCacheForLicenseDelegate(ResetCacheForLicenseInternal);
                dlg.BeginInvoke(license, null, null);
                return;
            }
            Monitor.Exit(SyncRoot);
            ResetCacheForLicenseInternal(license);
        }
        
        private static void ResetCacheForLicenseInternal(SecureLicense license)
        {
            ArrayList removed = new ArrayList();
            lock(SyncRoot) {
                foreach (DictionaryEntry entry in _cachedLicenses) {
                    SecureLicense l = entry.Value as SecureLicense;
                    // An entry matches when both its serial number and its file location are
                    // equal, or when the license ids are equal.
                    if ((l.SerialNumber == license.SerialNumber && l.LicenseFile.Location == license.LicenseFile.Location) || l.LicenseId == license.LicenseId) {
                        removed.Add(entry);
                    }
                }
                foreach (DictionaryEntry entry in removed) {
                    _cachedLicenses.Remove(entry.Key);
                }
            }

            FinalizeUncachedLicenses(removed);
        }

        /// <summary>
        /// Looks up the exact-type key, then the assembly wildcard key, both with the same
        /// instance-assembly prefix GrantLicense uses. A hit is granted again, so its limits run on
        /// every validation. A hit without a signature is ignored. A failed or throwing grant marks
        /// the license uncached, disposes it and removes it from the cache.
        /// </summary>
        private static SecureLicense GetCachedLicense (SecureLicenseContext context)
		{
            SecureLicense result = null;
			string prefix = null;
			string key = null;
            StringBuilder keyEx = new StringBuilder();

			prefix = (context.Instance != null ? TypeHelper.GetNonVersionedAssemblyName(context.Instance.GetType().Assembly) : null);

			key = prefix + context.LicensedType.FullName;
			lock(SyncRoot) {
                result = (_cachedLicenses[key] as SecureLicense);
                if (result == null)
				{
					result = _cachedLicenses[key + keyEx.ToString()] as SecureLicense;
				}

				if (result == null) {
					key = prefix + TypeHelper.GetNonVersionedAssemblyName(context.LicensedType.Assembly) + ".*";
					result = _cachedLicenses[key] as SecureLicense;
					if (result == null)
					{
						result = _cachedLicenses[key + keyEx.ToString()] as SecureLicense;
					}
				}
			}

			// Returns null without touching the cache when there is no hit or the cached license
			// has no Signature.
			if (result == null || result.Signature == null) {
                return null;
			}

			try {
				SecureLicense grantRes = GrantLicense (context, result);
				if (grantRes == null) {
					result._isCached = false;
					result.Dispose();
					// key still holds whichever key produced the hit, so this removes that entry.
					_cachedLicenses.Remove(key);
				}
				return grantRes;
			}
			catch {
				lock(SyncRoot) {
					result._isCached = false;
					result.Dispose();
					_cachedLicenses.Remove(key);
				}
			}

			return null;
		}

        #region Nested type: CodeProcessor

        /// <summary>
        /// Registration record built by RegisterCodeProcessor. Method is found by name,
        /// case-insensitively, among the processor's public and non-public instance methods.
        /// </summary>
        internal sealed class CodeProcessor {
			public Assembly Assembly;
			public CodeAlgorithm Algorithm;
			public object Processor;
			public string MethodName;
			public MethodInfo Method;
			public string CharacterSet;
		}
		#endregion

		#endregion

        #region Suggestions

        /// <summary>
        /// Both arguments are required. The per-type list is created under SyncRoot after a second
        /// lookup, so two racing callers share one list. Duplicates are allowed: the same license
        /// inserted twice appears twice.
        /// </summary>
        public static void SuggestLicense(Type type, SecureLicense license)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (license == null)
            {
                throw new ArgumentNullException("license");
            }

            string fullName = type.FullName;
            List<SecureLicense> licenses;
            if (!_suggestedLicenses.TryGetValue(fullName, out licenses)) //fast TryGet
            {
                lock (SyncRoot)
                {
                    if (!_suggestedLicenses.TryGetValue(fullName, out licenses))
                    {
                        licenses = new List<SecureLicense>();
                        _suggestedLicenses[fullName] = licenses;
                    }
                }
            }
            licenses.Insert(0, license); //always put the newest suggestion at the top of the list
        }

        /// <summary>
        /// Tries the type's suggestions with allowDelayed true and the shared delay list, so trials
        /// that are not unlocked are tried after the other suggestions. No suggestions, or no
        /// accepted one, reports E_NoLicensesFound with the suggestion-cache label.
        /// </summary>
        private static SecureLicense GetSuggestedLicense(SecureLicenseContext context, ArrayList delayed)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            Type type = context.LicensedType;
            string fullName = type.FullName;
            List<SecureLicense> licenses;
            if (!_suggestedLicenses.TryGetValue(fullName, out licenses))
            {
                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, new object[] { SR.GetString("M_SuggestionCache") });
                return null;
            }

            SecureLicense l = TryLicenseFile(context, licenses, true, delayed);

            if (l == null)
            {
                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, new object[] { SR.GetString("M_SuggestionCache") });
            }

            return l;
        }
        #endregion

        #region LicenseProvider override

        /// <summary>
        /// Uses the LicenseManager's context and no request info; a failed search ends in
        /// NoLicenseException thrown by ValidateInternal.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            return ValidateInternal(instance, type, null, context, new StackTrace(1, false));
		}

		#endregion

		/// <summary>
		/// Registers a processor under "&lt;assembly full name&gt;:&lt;algorithm&gt;". A second
		/// registration for the same key throws E_ProcessorAlreadyRegistered, checked before the
		/// method test. A processor without the named method throws E_ProcessorMethodNotFound.
		/// characterSet may be null.
		/// </summary>
		public static void RegisterCodeProcessor (Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string characterSet) {
			Check.NotNull(asm, "asm");
			Check.NotNull(processor,"processor");
			Check.NotNull(methodName,"methodName");
			Check.CalledByAssembly(asm);

			CodeProcessor codeProc = new CodeProcessor();
			codeProc.Assembly = asm;
			codeProc.Algorithm = algorithm;
			codeProc.Processor = processor;
			codeProc.MethodName = methodName;
			codeProc.CharacterSet = characterSet;
			codeProc.Method = processor.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);

			string key = asm.FullName + ":" + algorithm.ToString();
			lock(SyncRoot) {
				if (_codeProcessors[key] != null) {
					throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
				}

				if (codeProc.Method == null) {
					throw new SecureLicenseException("E_ProcessorMethodNotFound", new object[] {methodName});
				}

				_codeProcessors[key] = codeProc;
			}
		}

		/// <summary>
		/// Looks up by the licensed type's assembly, so a processor registered for another assembly
		/// is not found. Returns null when nothing is registered for that key.
		/// </summary>
		internal static CodeProcessor GetCodeProcessor (SecureLicenseContext context, CodeAlgorithm alg) {
			Assembly asm = context.LicensedType.Assembly;

			return _codeProcessors[asm.FullName + ":" + alg.ToString()] as CodeProcessor;
		}

		/// <summary>
		/// Keyed by assembly full name and algorithm; written by RegisterCodeProcessor under
		/// SyncRoot.
		/// </summary>
		private static Hashtable _codeProcessors = new Hashtable();
	}
}
