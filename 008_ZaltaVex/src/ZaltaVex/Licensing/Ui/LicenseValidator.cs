/*
 * Finds, grants and caches licenses for a licensed component type, and plugs into the framework
 * licensing system as a LicenseProvider. Each validation runs under SyncRoot on an STA thread, or
 * inside a service or ASP.NET. Otherwise it is re-run through a ThreadedTask and awaited, and it
 * builds an ActivationState that stays active until it ends. Sources are tried in order: the
 * cache, the requested license file, suggested licenses, the calling assembly's compiled .licenses
 * resource, .LIC files in the computed search paths, the embedded runtime.lic, then a final pass
 * over licenses set aside because they prompt or are trials. A license that validates and is
 * granted is stored in _licenseCache, and ClearCache, ResetLicenses and RemoveMatchingLicenses
 * evict and dispose entries, while delayed event handlers run on one background worker fed by a
 * queue.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	internal sealed partial class LicenseValidator : LicenseProvider
	{
		/// <summary>
		/// Maps a cache key to its granted SecureLicense. The key is the instance assembly name
		/// plus the licensed type's full name, or plus the licensed assembly name and ".*" for
		/// licenses covering all components. CacheLicense writes it, FindCachedLicense reads it,
		/// and the clear, reset and remove methods empty it.
		/// </summary>
		private static Hashtable _licenseCache;
		/// <summary>
		/// Auto-reset event set after every enqueue; each set releases one wait of the worker,
		/// which then drains the whole queue, so several sets before a wait still lose no call.
		/// </summary>
		private static AutoResetEvent _queueSignal;
		/// <summary>
		/// Keyed by Type.FullName; AddSuggestedLicense inserts at index 0, so the newest suggestion
		/// for a type is tried first.
		/// </summary>
		private static Dictionary<string, List<SecureLicense>> _suggestedLicenses;
		/// <summary>
		/// Created lazily, together with its worker thread, by the first QueueDelayedCall.
		/// </summary>
		private static Queue _delayedCalls;
		/// <summary>
		/// Serialises validation, activation, cache changes and processor registration; Monitor is
		/// reentrant, so code already inside a validation can take it again.
		/// </summary>
		public static readonly object SyncRoot;
		public static readonly object StateLock;
		/// <summary>
		/// ActivationState of the validation in progress, saved and restored around each call so a
		/// nested validation hands back the outer context when it finishes.
		/// </summary>
		private static ActivationState _activeContext;
		private static bool _processExiting;
		/// <summary>
		/// Out target that ActivationTask fills on its worker thread; ValidateActivation reads it
		/// back after the wait.
		/// </summary>
		private static string[] _lastLocations;
		/// <summary>
		/// Keyed by the calling assembly's CodeBase. The value is either the Hashtable of license
		/// keys from its .licenses resource or a plain object marking that none was found, so the
		/// resource is read at most once.
		/// </summary>
		private static Hashtable _compiledLicenses;
		/// <summary>
		/// ProcessorRegistration entries keyed "assembly full name:algorithm", written by
		/// RegisterProcessor and read by FindProcessor.
		/// </summary>
		private static Hashtable _processors;

		public static event ValidationEventHandler DelayedValidationFailed;

		public static event ValidationEventHandler DelayedValidationComplete;

		public static event ValidationEventHandler ErrorOccurred;

		public static event HelpRequestHandler HelpRequested;

		/// <summary>
		/// With a context, the handler call is queued to the background worker so subscribers run
		/// off the validating thread; without one it runs synchronously here. With no subscribers
		/// nothing happens.
		/// </summary>
		internal static void RaiseDelayedValidationFailed(ActivationState context, ValidationEventArgs e)
		{
			if (DelayedValidationFailed != null)
			{
				if (context != null)
				{
					// The argument array matches the (sender, e) handler signature, with a null
					// sender; the worker replays it with DynamicInvoke.
					QueueDelayedCall(new DelayedCall(context, DelayedValidationFailed, new object[] { null, e }));
					return;
				}
				DelayedValidationFailed(null, e);
			}
		}

		/// <summary>
		/// The first call creates the queue and starts the worker. The null check is repeated under
		/// SyncRoot so two racing first calls start only one worker.
		/// </summary>
		private static void QueueDelayedCall(DelayedCall call)
		{
			if (_delayedCalls == null)
			{
				lock (SyncRoot)
				{
					if (_delayedCalls == null)
					{
						_delayedCalls = new Queue();
						Thread worker = new Thread(new ThreadStart(ProcessDelayedCalls));
						// A background thread does not keep the process alive, so this endless
						// worker never blocks shutdown.
						worker.IsBackground = true;
						worker.Start();
					}
				}
			}
			// With more than 1024 calls pending, the call is rejected with E_ValidationOverflow
			// instead of being queued.
			if (_delayedCalls.Count > 1024)
			{
				throw new SecureLicenseException("E_ValidationOverflow");
			}
			_delayedCalls.Enqueue(call);
			// Signalled after Enqueue, so the item is already in the queue when the worker wakes
			// and counts it.
			_queueSignal.Set();
		}

		internal static void RaiseDelayedValidationComplete(ActivationState context, ValidationEventArgs e)
		{
			if (DelayedValidationComplete != null)
			{
				if (context != null)
				{
					QueueDelayedCall(new DelayedCall(context, DelayedValidationComplete, new object[] { null, e }));
					return;
				}
				DelayedValidationComplete(null, e);
			}
		}

		internal static void RaiseErrorOccurred(ValidationEventArgs e)
		{
			if (ErrorOccurred != null)
			{
				ErrorOccurred(null, e);
			}
		}

		/// <summary>
		/// Runs for the life of the process on the worker thread: it waits for the signal, then
		/// dequeues and invokes calls in arrival order until the queue is empty.
		/// </summary>
		private static void ProcessDelayedCalls()
		{
			while (true)
			{
				_queueSignal.WaitOne(Timeout.Infinite, false);
				while (_delayedCalls.Count > 0)
				{
					DelayedCall call = (DelayedCall)_delayedCalls.Dequeue();
					call.Handler.DynamicInvoke(call.Arguments);
				}
			}
		}

		internal static void RaiseHelpRequested(LimitEventArgs e)
		{
			if (HelpRequested != null)
			{
				HelpRequested(null, e);
			}
		}

		private LicenseValidator()
		{
		}

		/// <summary>
		/// Runs before any static member is used, so the locks and tables exist before the first
		/// validation. Process exit, domain unload and the Windows Forms ApplicationExit all route
		/// to OnProcessExit, so cached licenses are disposed at shutdown.
		/// </summary>
		static LicenseValidator()
		{
			_licenseCache = new Hashtable();
			_queueSignal = new AutoResetEvent(false);
			_suggestedLicenses = new Dictionary<string, List<SecureLicense>>();
			SyncRoot = new object();
			StateLock = new object();
			_compiledLicenses = new Hashtable();
			_processors = new Hashtable();
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnProcessExit);
			Application.ApplicationExit += new EventHandler(OnProcessExit);
		}

		/// <summary>
		/// Can run once for each hooked event; after the first run the cache is empty and later
		/// runs have nothing to dispose.
		/// </summary>
		private static void OnProcessExit(object sender, EventArgs e)
		{
			_processExiting = true;
			ClearCache();
		}

		/// <summary>
		/// True when some DelayedValidationFailed handler can still be called. A static handler
		/// (null Target) counts when it has a Method, and a WeakReference target counts only while
		/// alive and non-null. An empty invocation list gives false.
		/// </summary>
		public static bool HasDelayedSubscribers
		{
			get
			{
				if (DelayedValidationFailed == null)
				{
					return false;
				}
				foreach (Delegate handler in DelayedValidationFailed.GetInvocationList())
				{
					if (handler.Target == null)
					{
						if (handler.Method == null)
						{
							continue;
						}
						return true;
					}
					object target = handler.Target;
					WeakReference weakTarget = target as WeakReference;
					if (weakTarget != null)
					{
						if (!weakTarget.IsAlive)
						{
							continue;
						}
						target = weakTarget.Target;
					}
					if (target != null)
					{
						return true;
					}
				}
				return false;
			}
		}

		public static ActivationState ActiveContext
		{
			get
			{
				return _activeContext;
			}
		}

		public static bool ProcessExiting
		{
			get
			{
				return _processExiting;
			}
		}

		/// <summary>
		/// StackTrace(1) skips this frame, so the captured trace starts at the caller; it travels
		/// into the ActivationState along with the other arguments.
		/// </summary>
		public static SecureLicense Validate(object instance, Type type, LicenseValidationOptions requestInfo)
		{
			return ValidateInternal(instance, type, requestInfo, null, new StackTrace(1, false));
		}

		/// <summary>
		/// Returns a granted license or throws. The finally block turns any failure with a live
		/// context into NoLicenseException, so a null result is never returned once a context
		/// exists. Either instance or type must be given; type wins when both are.
		/// </summary>
		private static SecureLicense ValidateInternal(object instance, Type type, LicenseValidationOptions options, LicenseContext licenseContext, StackTrace stackTrace)
		{
			if (instance == null && type == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (type == null)
			{
				type = instance.GetType();
				// For a page whose assembly carries GeneratedCodeAttribute, GetType yields the
				// generated page class, so its base class is licensed instead.
				if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null)
				{
					type = type.BaseType;
				}
			}
			// Off STA, outside services and ASP.NET, the whole call is repeated through a
			// ValidationTask and awaited. The task's exception is rethrown here, so callers see
			// the same errors as a direct call.
			if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA && !LimitValueHelper.IsService && !LimitValueHelper.IsAspNet)
			{
				ValidationTask task = new ValidationTask(instance, type, options, licenseContext, stackTrace);
				task.StartAndWait();
				if (task.Error != null)
				{
					throw task.Error;
				}
				return task.Result;
			}
			lock (SyncRoot)
			{
				SecureLicense license = null;
				ArrayList delayedLicenses = new ArrayList();
				ActivationState previousContext = null;
				ActivationState context = null;
				CultureInfo previousCulture = null;
				IntPtr nativeHandle = IntPtr.Zero;
				try
				{
					try
					{
						// The native handle is only tried when NativeHandles reports it is
						// available and the platform version value exceeds 81. Failures are
						// swallowed, leaving the handle zero so the innermost finally releases
						// nothing.
						if (NativeHandles.IsAvailable && (int)PlatformInfo.Current.Version > 81)
						{
							try
							{
								NativeHandles.Acquire(ref nativeHandle);
							}
							catch
							{
							}
						}
						if (options != null)
						{
							options.Freeze();
						}
						previousCulture = LimitValueHelper.SetUiCulture();
						// Uses the explicit LicenseContext from GetLicense when given, else
						// LicenseManager.CurrentContext. The new context is published both in
						// _activeContext and ActivationState.Current, and the old one is kept for
						// the finally block.
						context = new ActivationState(licenseContext == null ? LicenseManager.CurrentContext : licenseContext, type, instance, options, stackTrace);
						previousContext = _activeContext;
						_activeContext = context;
						ActivationState.Current = context;
						context.HasHelpHandler = HelpRequested != null;
						ExceptionReporter.ComponentTitle = context.Component.Title;
						// When options ask for no cache, the cache is not read here; CacheLicense
						// also skips writing, because it checks the same request flag.
						if (options == null || !options.DisableCache)
						{
							license = FindCachedLicense(context);
						}
						// A return inside the try still passes through the finally. A found
						// license returns normally, but StopSearching with no license reports
						// E_StoppedLooking and ends in NoLicenseException.
						if (license != null || context.StopSearching)
						{
							return license;
						}
						// An explicitly supplied file comes first. Licenses it set aside get a
						// second, delayed pass only when the first pass grants nothing.
						if (context.Request.LicenseFile != null)
						{
							license = CacheLicense(context, FindLicense(context, context.Request.LicenseFile.Licenses, false, delayedLicenses));
							if (license == null && delayedLicenses.Count > 0)
							{
								license = CacheLicense(context, FindLicense(context, delayedLicenses, true, null));
							}
						}
						if (license != null || context.StopSearching)
						{
							return license;
						}
						// DontSearch limits the search to the explicit file, so reaching here
						// records E_NoLicensesFound against the current assembly and the finally
						// throws.
						if (context.Request.DontSearch)
						{
							context.ReportError("E_NoLicensesFound", null, null, (ErrorSeverity)1, new object[] { Localizer.GetString("M_CurrentAssembly", new object[0]) });
						}
						else
						{
							if (license == null)
							{
								license = CacheLicense(context, FindSuggestedLicense(context, delayedLicenses));
							}
							if (license == null)
							{
								license = CacheLicense(context, FindCompiledLicense(context, delayedLicenses));
							}
							if (license == null)
							{
								// Folders are walked in GetSearchPaths order and files within each
								// folder in FindLicenseFiles order. The inner break stops at the
								// first granted license, and the outer break then leaves the
								// folder loop.
								StringCollection searchPaths = GetSearchPaths(instance, type, context);
								foreach (string searchPath in searchPaths)
								{
									StringCollection files = null;
									try
									{
										files = FindLicenseFiles(searchPath);
									}
									catch (Exception ex)
									{
										// An unreadable folder is logged at severity 0 and
										// skipped, so one bad path does not end the search.
										context.ReportError("E_InvalidSearchPath", searchPath, ex, (ErrorSeverity)0, new object[] { searchPath });
										continue;
									}
									if (files.Count == 0)
									{
										context.ReportError("E_NoLicensesFound", searchPath, null, (ErrorSeverity)0, new object[] { searchPath });
									}
									else
									{
										foreach (string path in files)
										{
											LicenseFile file = null;
											try
											{
												file = new LicenseFile(path);
												license = CacheLicense(context, FindLicense(context, file.Licenses, false, delayedLicenses));
												if (license != null)
												{
													break;
												}
											}
											catch (Exception ex)
											{
												// The load error is classified by walking the inner
												// exceptions. E_InvalidVersion anywhere in the chain
												// wins and becomes E_OldVersion; otherwise
												// E_InvalidLicenseFile raises the report to severity
												// 1, and anything else stays at severity 0.
												bool invalidFile = false;
												bool invalidVersion = false;
												for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
												{
													SecureLicenseException licenseException = inner as SecureLicenseException;
													if (licenseException != null)
													{
														if (licenseException.ErrorId == "E_InvalidLicenseFile")
														{
															invalidFile = true;
														}
														else if (licenseException.ErrorId == "E_InvalidVersion")
														{
															invalidVersion = true;
														}
													}
												}
												if (invalidVersion)
												{
													context.ReportError("E_OldVersion", path, null, (ErrorSeverity)1, new object[] { path });
												}
												else if (invalidFile)
												{
													context.ReportError("E_ErrorLoadingLicenseFile", path, ex, (ErrorSeverity)1, new object[] { path });
												}
												else
												{
													context.ReportError("E_ErrorLoadingLicenseFile", path, ex, (ErrorSeverity)0, new object[] { path });
												}
												// Only a file that failed to load is disposed here;
												// a file whose license was granted stays open
												// because the cached license refers to it.
												if (file != null)
												{
													file.Dispose();
												}
											}
										}
										if (license != null)
										{
											break;
										}
									}
								}
							}
							if (license == null)
							{
								try
								{
									// The embedded runtime.lic is the last file-based source. Its
									// absence is reported at severity 1 and a load exception at
									// severity 3.
									LicenseFile runtimeFile = LoadRuntimeLicense(type);
									if (runtimeFile != null)
									{
										license = CacheLicense(context, FindLicense(context, runtimeFile.Licenses, false, delayedLicenses));
									}
									else
									{
										context.ReportError("E_NoLicensesFound", null, null, (ErrorSeverity)1, new object[] { Localizer.GetString("M_CurrentAssembly", new object[0]) });
									}
								}
								catch (Exception ex)
								{
									context.ReportError("E_NoLicensesFound", null, ex, (ErrorSeverity)3, new object[] { Localizer.GetString("M_CurrentAssembly", new object[0]) });
								}
							}
							// Final pass over everything deferred from every earlier source. The
							// null list means nothing can be deferred again, and locked trials are
							// tried after all other licenses.
							if (license == null)
							{
								license = CacheLicense(context, FindLicense(context, delayedLicenses, true, null));
							}
						}
					}
					catch (Exception ex)
					{
						// With a context, an unexpected exception is recorded and the license is
						// nulled so the finally throws NoLicenseException; without a context it is
						// rethrown unchanged.
						license = null;
						if (context != null)
						{
							_ = context.Request.DebugMode;
							context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High, new object[0]);
						}
						else
						{
							throw;
						}
					}
				}
				finally
				{
					try
					{
						if (context != null)
						{
							// Failure handling: NotifyFailure and the error form are each wrapped
							// in an empty catch, so a UI problem cannot replace the
							// NoLicenseException thrown below.
							if (license == null)
							{
								if (context.StopSearching)
								{
									context.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low, new object[0]);
								}
								try
								{
									context.NotifyFailure();
								}
								catch
								{
								}
								// The not-found form is shown only if no UI was shown earlier in
								// this validation, the request asks for forms on failure, and the
								// context can show UI.
								if (!context.UserInterfaceShown && context.Request.ShowFormsOnFailure && context.CanShowUserInterface)
								{
									try
									{
										context.ShowErrorForm("#UI_LicenseNotFoundTitle", "#UI_LicenseNotFoundSubTitle", Localizer.GetString("E_NoLicense", new object[] { context.Component.Name, context.Component.Version }), context.ErrorRecords);
									}
									catch
									{
									}
								}
							}
							// The developer-mode notice appears on success and failure alike.
							// ASP.NET gets a yellow HTML banner, a desktop process without an
							// attached debugger gets a message box, and services get nothing.
							if (context.Request.DeveloperMode && !context.Request.HideDeveloperModeNotice)
							{
								if (LimitValueHelper.IsAspNet)
								{
									context.ShowNotice("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + Localizer.GetString("M_UsingDeveloperMode", new object[0]) + "</div>", "DLX_DeveloperMode", null, DisplayMode.Default, false);
								}
								else if (!LimitValueHelper.IsService && !Debugger.IsAttached)
								{
									ExceptionReporter.ShowMessage(Localizer.GetString("M_UsingDeveloperMode", new object[0]), null);
								}
							}
							try
							{
								context.Complete();
							}
							catch
							{
							}
						}
						// The previous context and culture are restored on every path, but
						// ActivationState.Current is cleared rather than restored.
						_activeContext = previousContext;
						if (previousCulture != null)
						{
							try
							{
								LimitValueHelper.RestoreCulture(previousCulture);
							}
							catch
							{
							}
						}
						ActivationState.Current = null;
						if (license == null && context != null)
						{
							// Thrown from the finally, so it replaces any return value: a failed
							// search with a context always surfaces as NoLicenseException.
							throw new NoLicenseException(context);
						}
					}
					finally
					{
						// Nested finally, so the native handle is released even when
						// NoLicenseException is thrown just above.
						if (nativeHandle != IntPtr.Zero)
						{
							NativeHandles.Release(nativeHandle);
						}
					}
				}
				return license;
			}
		}

		/// <summary>
		/// Both public wrappers share ValidateActivation; this one also hands back where the
		/// license was saved.
		/// </summary>
		public static bool ValidateWithLocations(SecureLicense license, object instance, Type type, LicenseValidationOptions requestInfo, out string[] locations)
		{
			return ValidateActivation(license, instance, type, requestInfo, new StackTrace(1, false), out locations);
		}

		public static bool ValidateUsage(SecureLicense license, object instance, Type type, LicenseValidationOptions requestInfo)
		{
			string[] locations;
			return ValidateActivation(license, instance, type, requestInfo, new StackTrace(1, false), out locations);
		}

		/// <summary>
		/// Deactivates a license. It returns true only when the license has an activated,
		/// deactivatable ActivationLimit and deactivation completes, after which the license file
		/// is saved and its location is returned in a one-element array. Its thread handling
		/// mirrors ValidateInternal.
		/// </summary>
		internal static bool ValidateActivation(SecureLicense license, object instance, Type type, LicenseValidationOptions requestInfo, StackTrace stackTrace, out string[] locations)
		{
			ArgumentGuard.NotNull(license, "license");
			if (instance == null && type == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (type == null)
			{
				type = instance.GetType();
			}
			locations = null;
			if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA && !LimitValueHelper.IsService && !LimitValueHelper.IsAspNet)
			{
				ActivationTask task = new ActivationTask(license, instance, type, requestInfo, stackTrace);
				task.StartAndWait();
				if (task.Error != null)
				{
					throw task.Error;
				}
				locations = _lastLocations;
				return task.Granted;
			}
			lock (SyncRoot)
			{
				ActivationState previousContext = null;
				ActivationState context = null;
				CultureInfo previousCulture = null;
				try
				{
					previousCulture = LimitValueHelper.SetUiCulture();
					context = new ActivationState(LicenseManager.CurrentContext, type, instance, requestInfo, stackTrace);
					previousContext = _activeContext;
					_activeContext = context;
					ActivationState.Current = context;
					context.HasHelpHandler = HelpRequested != null;
					ExceptionReporter.ComponentTitle = context.Component.Title;
					Limit[] limits = license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
					// A license without activation limits cannot be deactivated, so the result is
					// false and nothing is saved.
					if (limits == null || limits.Length == 0)
					{
						return false;
					}
					// The flags are ORed across limits, so one limit that is both activated and
					// deactivatable is enough to continue.
					bool canDeactivate = false;
					foreach (Limit limit in limits)
					{
						ActivationLimit activationLimit = (ActivationLimit)limit;
						canDeactivate |= activationLimit.IsActivated && activationLimit.CanDeactivate;
					}
					if (!canDeactivate)
					{
						return false;
					}
					context.SetCurrentLicense(license);
					// With UI, a request form for the license drives the deactivation, and any
					// result but Success gives false. Without UI, pass 0 asks every qualifying
					// limit with CheckPermission and pass 1 with Commit, so no limit is committed
					// until all have passed the check.
					if (context.CanShowUserInterface)
					{
						if (context.ShowRequestForm(new LicenseRequest(license)) != PanelResult.Success)
						{
							return false;
						}
					}
					else
					{
						DeactivationPhase phase = DeactivationPhase.CheckPermission;
						for (int pass = 0; pass < 2; pass++)
						{
							foreach (Limit limit in limits)
							{
								ActivationLimit activationLimit = (ActivationLimit)limit;
								if (activationLimit.IsActivated && activationLimit.CanDeactivate && activationLimit.Deactivate(context, true, phase) != ValidationResult.Valid)
								{
									return false;
								}
							}
							phase = DeactivationPhase.Commit;
						}
					}
					license.ResetValidation(false);
					license.SourceFile.Save(true, true);
					// locations was set to null at the top, so a fresh array is always created
					// here.
					if (locations == null)
					{
						locations = new string[1];
					}
					locations[0] = context.LicenseLocation;
					return true;
				}
				catch (Exception ex)
				{
					if (context != null)
					{
						_ = context.Request.DebugMode;
						context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High, new object[0]);
						return false;
					}
					throw;
				}
				finally
				{
					// Async, delayed or retained contexts are kept alive for later work; only
					// others are disposed. RemoveMatchingLicenses then evicts cached copies of the
					// license, so the next Validate reloads its changed state.
					if (context != null && !context.IsAsync && !context.IsDelayed && !context.IsRetained)
					{
						context.Dispose();
					}
					_activeContext = previousContext;
					if (previousCulture != null)
					{
						LimitValueHelper.RestoreCulture(previousCulture);
					}
					RemoveMatchingLicenses(license);
					ActivationState.Current = null;
				}
			}
		}

		/// <summary>
		/// Grants the license and stores it in the cache. It returns null for null input or a
		/// failed grant; otherwise it returns the same license with its limits committed.
		/// </summary>
		private static SecureLicense CacheLicense(ActivationState context, SecureLicense license)
		{
			string instancePrefix = null;
			string key = null;
			if (license == null)
			{
				return null;
			}
			if (GrantLicense(context, license) != ValidationResult.Valid)
			{
				return null;
			}
			// Key example: if AssemblyInfoProvider.GetName gives "App" for the instance's assembly
			// and "Lib" for the licensed type's assembly, a license for Lib.Grid is keyed
			// "AppLib.Grid". A license listing "*" or no components is keyed "AppLib.*", and with
			// no instance the prefix is empty.
			instancePrefix = context.Instance != null ? AssemblyInfoProvider.GetName(context.Instance.GetType().Assembly) : null;
			if (license.Components.Contains("*") || license.Components.Count == 0)
			{
				key = instancePrefix + AssemblyInfoProvider.GetName(context.LicensedType.Assembly) + ".*";
			}
			else
			{
				key = instancePrefix + context.LicensedType.FullName;
			}
			if (!context.Request.DisableCache)
			{
				license.IsCached = true;
				// Replacing a different cached license disposes the old one; re-caching the same
				// object, as FindCachedLicense does, keeps it without disposing.
				SecureLicense cached = _licenseCache[key] as SecureLicense;
				if (cached != null && !ReferenceEquals(cached, license))
				{
					cached.Dispose();
				}
				if (!ReferenceEquals(cached, license))
				{
					_licenseCache[key] = license;
				}
			}
			if (context.UsageMode == LicenseUsageMode.Designtime)
			{
				// At design time the license's saved key is recorded for the licensed type in the
				// context.
				context.SetSavedLicenseKey(context.LicensedType, license.GetSavedKey());
			}
			license.Limits.Commit();
			return license;
		}

		/// <summary>
		/// Makes the license read-only before its limits' Granted runs. On failure it adds the
		/// E_CouldNotGrant record and returns the limits' result; on success it accepts changes,
		/// persists and commits the grant. The current license is cleared in every case.
		/// </summary>
		private static ValidationResult GrantLicense(ActivationState context, SecureLicense license)
		{
			context.SetCurrentLicense(license);
			try
			{
				ValidationRecord record = new ValidationRecord("E_CouldNotGrant", license, (Exception)null, ErrorSeverity.High, new object[0]);
				if (!license.IsReadOnly)
				{
					((IChange)license).MakeReadOnly();
				}
				context.MarkGranting(license);
				ValidationResult result = license.Limits.Granted(context);
				if (result != ValidationResult.Valid)
				{
					context.AddRecord(record);
					return result;
				}
				license.AcceptChanges();
				license.Persist(context, false);
				context.CommitGrant();
				return ValidationResult.Valid;
			}
			finally
			{
				context.SetCurrentLicense(null);
			}
		}

		/// <summary>
		/// Builds a de-duplicated list of folders to scan. The order is request paths, the
		/// AppDomain license file's folder, design-time web and project folders, design-time
		/// assembly paths, the licensed and entry assembly folders, AppDomain base, relative and
		/// private bin paths, and the shared folder. AddSearchPath keeps only the first occurrence
		/// of each folder.
		/// </summary>
		private static StringCollection GetSearchPaths(object instance, Type type, ActivationState context)
		{
			StringCollection paths = new StringCollection();
			if (context == null)
			{
				// A null context falls back to the active one, so this must run while a validation
				// is in progress.
				context = ActiveContext;
			}
			if (context.Request.SearchPaths != null && context.Request.SearchPaths.Length > 0)
			{
				foreach (string path in context.Request.SearchPaths)
				{
					AddSearchPath(paths, path);
				}
			}
			if (AppDomain.CurrentDomain.SetupInformation.LicenseFile != null)
			{
				AddSearchPath(paths, Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.LicenseFile));
			}
			object project = null;
			string projectFile = null;
			string outputPath = null;
			string workingDirectory = null;
			try
			{
				// The design-time web service type is resolved by name, so no compile-time
				// reference is needed; outside a designer GetService returns null and this block
				// adds nothing.
				object webApplication = context.GetService(Type.GetType("System.Web.UI.Design.IWebApplication,System.Design"));
				if (webApplication != null)
				{
					// Members are named with their interface prefix and NonPublic because explicit
					// interface implementations are private methods with qualified names.
					object rootItem = webApplication.GetType().InvokeMember("System.Web.UI.Design.IWebApplication.RootProjectItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, webApplication, null);
					if (rootItem != null)
					{
						string physicalPath = rootItem.GetType().InvokeMember("System.Web.UI.Design.IProjectItem.get_PhysicalPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, rootItem, null) as string;
						AddSearchPath(paths, physicalPath);
						AddSearchPath(paths, Path.Combine(physicalPath, "Bin"));
					}
				}
				object resolver = context.GetService(typeof(ITypeResolutionService));
				if (resolver != null)
				{
					// The aggregate resolver is unwrapped through its private _baseResolver field
					// to reach the object that exposes Project.
					if (resolver.GetType().Name.EndsWith("AggregateTypeResolutionService"))
					{
						resolver = resolver.GetType().InvokeMember("_baseResolver", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, resolver, new object[0]);
					}
					try
					{
						// Reading Project may throw for resolvers that lack it; the error is
						// swallowed so the remaining paths are still gathered.
						project = resolver.GetType().InvokeMember("Project", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, resolver, new object[0]);
					}
					catch
					{
					}
					if (project != null)
					{
						projectFile = project.GetType().InvokeMember("FullName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, project, new object[0]) as string;
						object configurationManager = project.GetType().InvokeMember("ConfigurationManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, project, new object[0]);
						if (configurationManager != null)
						{
							object configuration = configurationManager.GetType().InvokeMember("ActiveConfiguration", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, configurationManager, new object[0]);
							if (configuration != null)
							{
								object properties = configuration.GetType().InvokeMember("Properties", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, configuration, new object[0]);
								if (properties != null)
								{
									object property = properties.GetType().InvokeMember("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, properties, new object[] { "OutputPath" });
									if (property != null)
									{
										outputPath = property.GetType().InvokeMember("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, property, new object[0]) as string;
									}
									property = properties.GetType().InvokeMember("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, properties, new object[] { "StartWorkingDirectory" });
									if (property != null)
									{
										workingDirectory = property.GetType().InvokeMember("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, property, new object[0]) as string;
									}
								}
							}
						}
					}
				}
				// OutputPath and StartWorkingDirectory are treated as relative to the project
				// folder; Path.Combine keeps them unchanged if they are already rooted.
				if (projectFile != null)
				{
					AddSearchPath(paths, Path.GetDirectoryName(projectFile));
					AddSearchPath(paths, Path.Combine(Path.GetDirectoryName(projectFile), "bin\\"));
					if (outputPath != null && outputPath.Length > 0)
					{
						AddSearchPath(paths, Path.Combine(Path.GetDirectoryName(projectFile), outputPath));
					}
					if (workingDirectory != null && workingDirectory.Length > 0)
					{
						AddSearchPath(paths, Path.Combine(Path.GetDirectoryName(projectFile), workingDirectory));
					}
				}
			}
			catch (Exception)
			{
			}
			// At design time assemblies may be loaded from shadow locations, so the resolver is
			// asked for their real paths.
			if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
			{
				ITypeResolutionService typeResolver = context.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
				if (typeResolver != null)
				{
					AddSearchPath(paths, Path.GetDirectoryName(typeResolver.GetPathOfAssembly(type.Assembly.GetName())));
					if (Assembly.GetEntryAssembly() != null)
					{
						AddSearchPath(paths, Path.GetDirectoryName(typeResolver.GetPathOfAssembly(Assembly.GetEntryAssembly().GetName())));
					}
					if (Assembly.GetCallingAssembly() != null)
					{
						AddSearchPath(paths, Path.GetDirectoryName(typeResolver.GetPathOfAssembly(Assembly.GetCallingAssembly().GetName())));
					}
				}
			}
			// Dynamic AssemblyBuilder assemblies have no file, so they are skipped; CodeBase is a
			// URI and is converted to a local path first.
			if (type != null && !(type.Assembly is AssemblyBuilder))
			{
				AddSearchPath(paths, Path.GetDirectoryName(new Uri(type.Assembly.CodeBase).LocalPath));
			}
			if (Assembly.GetEntryAssembly() != null)
			{
				AddSearchPath(paths, Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath));
			}
			AppDomain domain = AppDomain.CurrentDomain;
			AddSearchPath(paths, domain.BaseDirectory);
			AddSearchPath(paths, domain.RelativeSearchPath);
			AddSearchPath(paths, domain.SetupInformation.ApplicationBase);
			if (domain.SetupInformation.PrivateBinPath != null)
			{
				// PrivateBinPath lists folders separated by ';'; each trimmed part is resolved
				// against BaseDirectory in AddSearchPath.
				foreach (string part in domain.SetupInformation.PrivateBinPath.Split(new char[] { ';' }))
				{
					AddSearchPath(paths, part.Trim());
				}
			}
			if (domain.SetupInformation.PrivateBinPathProbe != null)
			{
				foreach (string part in domain.SetupInformation.PrivateBinPathProbe.Split(new char[] { ';' }))
				{
					AddSearchPath(paths, part.Trim());
				}
			}
			AddSearchPath(paths, LicenseFolders.SharedFolder);
			return paths;
		}

		/// <summary>
		/// Adds a folder only if it is non-blank, has no '*', is not under the temp folder, and
		/// exists. Relative paths resolve against BaseDirectory, separators are normalised, any
		/// trailing separator is dropped, and duplicates are compared case-insensitively by full
		/// path. Any exception simply skips the path.
		/// </summary>
		private static void AddSearchPath(StringCollection paths, string path)
		{
			if (path == null || path.Trim().Length == 0 || path.IndexOf('*') != -1)
			{
				return;
			}
			try
			{
				string tempPath = Path.GetTempPath();
				if (string.Compare(path, 0, tempPath, 0, tempPath.Length, true) == 0)
				{
					return;
				}
				string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
				// Strips a file: prefix up to its slashes; for "file:/C:/Lib", index is 5, the
				// next character 'C' is not a slash, and the substring from 6 gives "C:/Lib".
				if (path.StartsWith("file:"))
				{
					int index = path.IndexOf("/");
					if (index == -1)
					{
						index = path.IndexOf("\\");
					}
					if (path.Length > 1)
					{
						if (path[index + 1] == '/' || path[index + 1] == '\\')
						{
							index++;
						}
					}
					fullPath = path.Substring(index + 1);
				}
				if (fullPath.IndexOf(Path.AltDirectorySeparatorChar) > -1)
				{
					fullPath = fullPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				}
				if (fullPath.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
				{
					fullPath = fullPath.Substring(0, fullPath.Length - 1);
				}
				if (!Directory.Exists(fullPath))
				{
					return;
				}
				fullPath = Path.GetFullPath(fullPath);
				foreach (string existing in paths)
				{
					if (string.Compare(existing, fullPath, true, CultureInfo.InvariantCulture) == 0)
					{
						return;
					}
				}
				paths.Add(fullPath);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Lists *.LIC files in the folder, swapping each for its updated-path copy when that
		/// exists. Matching isolated-storage names are put at the front with an "isolated:" prefix,
		/// replacing the plain entry of the same path, and an isolated-storage failure is ignored.
		/// Finally only names ending in .lic or .lic.xml, case-insensitively, are kept.
		/// </summary>
		private static StringCollection FindLicenseFiles(string folder)
		{
			StringCollection files = new StringCollection();
			files.AddRange(Directory.GetFiles(folder, "*.LIC"));
			for (int i = 0; i < files.Count; i++)
			{
				string file = files[i];
				string updatedPath = LicenseFile.GetUpdatedPath(file);
				if (File.Exists(updatedPath))
				{
					files[i] = updatedPath;
				}
			}
			try
			{
				using (IsolatedStorageFile storage = LicenseFile.OpenIsolatedStorage())
				{
					string pattern = Path.Combine(LicenseFile.GetIsolatedPath(Path.GetDirectoryName(folder)), "*.LIC");
					if (LicenseFile.HasIsolatedFolder(Path.GetDirectoryName(folder)))
					{
						foreach (string name in storage.GetFileNames(pattern))
						{
							string path = Path.Combine(folder, name);
							if (files.Contains(path))
							{
								files.Remove(path);
							}
							files.Insert(0, "isolated:" + path);
						}
					}
				}
			}
			catch
			{
			}
			for (int i = 0; i < files.Count; i++)
			{
				string lowerName = files[i].ToLower(CultureInfo.InvariantCulture);
				if (!lowerName.EndsWith(".lic") && !lowerName.EndsWith(".lic.xml"))
				{
					files.RemoveAt(i);
					// Stepping i back after RemoveAt keeps the next entry, which has shifted into
					// slot i, from being skipped.
					i--;
				}
			}
			return files;
		}

		/// <summary>
		/// Returns the first license that validates, leaving granting to CacheLicense. Each license
		/// file is tried at most once per context through the "TriedLicenseFiles" list, which Retry
		/// clears. Licenses that prompt or are trials can be deferred into delayedLicenses for a
		/// later delayed pass.
		/// </summary>
		private static SecureLicense FindLicense(ActivationState context, ICollection licenses, bool isDelayedPass, ArrayList delayedLicenses)
		{
			if (context.StopSearching)
			{
				return null;
			}
			SecureLicenseCollection collection = licenses as SecureLicenseCollection;
			ArrayList trials = new ArrayList();
			context.SetCurrentLicense(null);
			StringCollection triedFiles = context.Items["TriedLicenseFiles"] as StringCollection;
			if (triedFiles == null)
			{
				triedFiles = new StringCollection();
				context.Items["TriedLicenseFiles"] = triedFiles;
			}
			if (collection != null)
			{
				if (triedFiles.Contains(collection._licenseFile._location))
				{
					return null;
				}
				triedFiles.Add(collection._licenseFile._location);
				context.SetLicenseFile(collection.SourceFile);
				// A file copied from an original is checked against that original. If the
				// original's signature differs or its revision is higher, the original's licenses
				// are used instead. A missing original is accepted only when it is a .ldat that
				// the runtime license for the licensed type resolves to.
				string originalLocation = collection.SourceFile.OriginalLocation;
				if (originalLocation != null)
				{
					try
					{
						LicenseFile original = null;
						if (!File.Exists(originalLocation))
						{
							if (!originalLocation.EndsWith(".ldat"))
							{
								return null;
							}
							original = LoadRuntimeLicense(context.LicensedType);
							if (original == null || string.Compare(original.Location, originalLocation, true) != 0)
							{
								return null;
							}
						}
						else
						{
							original = new LicenseFile(originalLocation, false);
						}
						if (original.Signature != collection.SourceFile.Signature || original.Revision > collection.SourceFile.Revision)
						{
							context.ReportError("E_OriginalUpdated", original, null, (ErrorSeverity)1, new object[] { originalLocation });
							collection = original.Licenses;
							if (triedFiles.Contains(collection._licenseFile._location))
							{
								return null;
							}
							triedFiles.Add(collection._licenseFile._location);
						}
						else
						{
							original.Dispose();
						}
					}
					catch (Exception ex)
					{
						context.ReportError(null, collection, ex, ErrorSeverity.High, new object[0]);
						return null;
					}
				}
				// From a file, only the licenses for the licensed type's full name are considered;
				// if there are none, E_NoComponentInLicense is reported.
				licenses = collection.SourceFile.GetLicensesForComponent(context.LicensedType.FullName);
				if (licenses.Count == 0)
				{
					context.ReportError("E_NoComponentInLicense", collection, null, (ErrorSeverity)1, new object[] { context.LicensedType.FullName, collection.SourceFile.DisplayName });
					return null;
				}
			}
			foreach (SecureLicense license in licenses)
			{
				if (context.StopSearching)
				{
					return null;
				}
				if (!license.IsDisabled)
				{
					context.SetCurrentLicense(null);
					// An invalid signature is reported at severity 3, and any other non-valid
					// status as a different product at severity 1; either way the license is
					// skipped.
					SignatureStatus status = context.CheckSignature(license);
					if (status != SignatureStatus.Valid)
					{
						if (status == SignatureStatus.Invalid)
						{
							context.ReportError("E_InvalidSignature", license, null, (ErrorSeverity)3, new object[] { license.LicenseId, license.SourceFile.DisplayName });
						}
						else
						{
							context.ReportError("E_DifferentProduct", license, null, (ErrorSeverity)1, new object[] { context.LicensedType.FullName, license.SourceFile.DisplayName });
						}
					}
					else if (context.IsApplicable(license))
					{
						if (license.IsTrial)
						{
							// Trials are skipped outright when trials are disabled globally or by
							// the request.
							if (LicenseFolders.DisableTrials || context.Request.SkipTrials)
							{
								context.ReportError("E_SkipTrial", license, null, (ErrorSeverity)1, new object[] { license, license.SourceFile.DisplayName });
								continue;
							}
						}
						// Reads as (prompts and not the delayed pass) or trial. With a list given,
						// such a license is deferred unless it is unlocked; in a delayed pass that
						// still has a list, as FindSuggestedLicense uses, a locked trial goes to
						// the local trials list instead.
						if (license.HasPrompts(context) && !isDelayedPass || license.IsTrial)
						{
							if (delayedLicenses != null && !license.IsUnlocked)
							{
								if (isDelayedPass && license.IsTrial)
								{
									trials.Add(license);
									continue;
								}
								delayedLicenses.Add(license);
								continue;
							}
						}
						// A locked trial in a delayed pass waits in trials; every other applicable
						// license is validated at once, and the first success is returned.
						if (license.IsTrial && isDelayedPass && !license.IsUnlocked)
						{
							trials.Add(license);
						}
						else
						{
							SecureLicense validLicense = TryValidateLicense(license, context, true);
							if (validLicense != null)
							{
								return validLicense;
							}
						}
					}
				}
			}
			// Trials are tried only after every non-trial in this delayed pass has failed,
			// stopping early if a form ends the search.
			if (isDelayedPass && trials.Count > 0)
			{
				foreach (SecureLicense trial in trials)
				{
					if (context.StopSearching)
					{
						break;
					}
					SecureLicense validTrial = TryValidateLicense(trial, context, true);
					if (validTrial != null)
					{
						return validTrial;
					}
				}
			}
			context.SetCurrentLicense(null);
			return null;
		}

		/// <summary>
		/// Returns the license if it validates and the context could grant it; canGrant is read
		/// before Validate runs. The signature is checked here only when the caller has not done
		/// so. A Retry result or a pending retry file hands off to Retry, and exceptions are
		/// reported and give null.
		/// </summary>
		private static SecureLicense TryValidateLicense(SecureLicense license, ActivationState context, bool signatureChecked)
		{
			bool scopeEntered = false;
			SecureLicense validLicense = null;
			try
			{
				try
				{
					if (context.IsExcluded(license))
					{
						return null;
					}
					if (license.IsDisabled)
					{
						return null;
					}
					context.SetCurrentLicense(license);
					bool canGrant = context.CanGrantLicense();
					if (!signatureChecked)
					{
						SignatureStatus status = context.CheckSignature(license);
						if (status != SignatureStatus.Valid)
						{
							if (status == SignatureStatus.Invalid)
							{
								context.ReportError("E_InvalidSignature", license, null, (ErrorSeverity)3, new object[] { license.LicenseId, license.SourceFile.DisplayName });
							}
							else
							{
								context.ReportError("E_DifferentProduct", license, null, (ErrorSeverity)1, new object[] { context.LicensedType.FullName, license.SourceFile.DisplayName });
							}
							return null;
						}
					}
					// The flag is set just before Enter, so the finally calls Exit only for a
					// scope that was actually entered.
					scopeEntered = true;
					context.Request.ValidationScope.Enter();
					ValidationResult result = license.Validate(context);
					if (result == ValidationResult.Valid)
					{
						if (canGrant)
						{
							validLicense = license;
							return license;
						}
					}
					if (context.RetryLicenseFile != null || result == ValidationResult.Retry)
					{
						return Retry(context);
					}
				}
				catch (Exception ex)
				{
					context.ReportError("E_UnexpectedValidate", license, ex, ErrorSeverity.High, new object[0]);
				}
			}
			finally
			{
				context.SetCurrentLicense(null);
				if (scopeEntered)
				{
					context.Request.ValidationScope.Exit();
				}
				// Reads as (no form shown yet) or (exclusive and not granted). If a super-form
				// limit showed its form, the context records it; for an exclusive license it also
				// sets StopSearching, so no other license is tried after that form.
				if (!context.SuperFormShown || license.IsExclusive && validLicense == null)
				{
					Limit[] limits = license.Limits.FindLimitsByType(typeof(ISuperFormLimit), true);
					if (limits != null)
					{
						foreach (Limit limit in limits)
						{
							ISuperFormLimit superFormLimit = (ISuperFormLimit)limit;
							if (superFormLimit.ShowedForm)
							{
								context.SuperFormShown = true;
								if (!license.IsExclusive)
								{
									break;
								}
								context.StopSearching = true;
								break;
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Each call increments RetryCount and throws E_RetriedTooManyTimes once it exceeds 5,
		/// which bounds the TryValidateLicense-to-Retry recursion. Clearing TriedLicenseFiles lets
		/// files be searched again.
		/// </summary>
		private static SecureLicense Retry(ActivationState context)
		{
			context.RetryCount += 1;
			if (context.RetryCount > 5)
			{
				throw new SecureLicenseException("E_RetriedTooManyTimes");
			}
			context.Items.Remove("TriedLicenseFiles");
			if (context.RetryLicense == null && context.RetryLicenseFile == null)
			{
				// With no retry target, the last license is validated again, this time with its
				// signature checked.
				return TryValidateLicense(context.LastLicense, context, false);
			}
			if (context.RetryLicense != null)
			{
				if (context.RetryLicense.SuppressPrompts)
				{
					bool promptUser = context.Request.PromptUser;
					try
					{
						// PromptUser is turned off only for this attempt and restored in the
						// finally, even if validation throws.
						context.Request.PromptUser = false;
						return TryValidateLicense(context.RetryLicense, context, false);
					}
					finally
					{
						context.Request.PromptUser = promptUser;
					}
				}
				return TryValidateLicense(context.RetryLicense, context, false);
			}
			ArrayList delayedLicenses = new ArrayList();
			LicenseFile retryFile = context.RetryLicenseFile;
			// A retry file gets the same two-pass search as ValidateInternal, and a found
			// license's source file is updated.
			SecureLicense license = FindLicense(context, retryFile.Licenses, false, delayedLicenses);
			if (license == null)
			{
				license = FindLicense(context, delayedLicenses, true, null);
			}
			if (license != null)
			{
				license.SourceFile.Update(context, true);
			}
			return license;
		}

		/// <summary>
		/// Used when a retry is driven from outside the search, so the result still goes through
		/// granting and caching.
		/// </summary>
		internal static SecureLicense RetryAndAccept(ActivationState context)
		{
			SecureLicense license = Retry(context);
			return CacheLicense(context, license);
		}

		/// <summary>
		/// Returns null when the type's assembly has no runtime.lic resource. Otherwise the
		/// embedded file's location is set to a .ldat path, and any saved copy on disk, in isolated
		/// storage or at the updated path is preferred when its revision is at least the embedded
		/// one. For example, embedded 3 and saved 3 give the saved copy, while saved 2 gives the
		/// embedded file.
		/// </summary>
		public static LicenseFile LoadRuntimeLicense(Type type)
		{
			string resourcePath;
			using (Stream stream = LimitValueHelper.GetResourceStream(type, "runtime.lic", out resourcePath))
			{
				if (stream != null)
				{
					LicenseFile runtimeFile = new LicenseFile();
					runtimeFile.Load(stream);
					runtimeFile.Initialize();
					string dataPath = null;
					if (LicenseManager.CurrentContext != null)
					{
						ITypeResolutionService resolver = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
						if (resolver != null)
						{
							string assemblyPath = resolver.GetPathOfAssembly(type.Assembly.GetName());
							if (assemblyPath != null)
							{
								dataPath = Path.Combine(assemblyPath, type.Assembly.GetName().Name + ".ldat");
							}
						}
					}
					if (dataPath == null)
					{
						dataPath = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
					}
					runtimeFile._location = dataPath;
					string updatedPath = LicenseFile.GetUpdatedPath(dataPath);
					if (File.Exists(dataPath) || LicenseFile.ExistsInIsolatedStorage(dataPath) || File.Exists(updatedPath))
					{
						LicenseFile savedFile = new LicenseFile(dataPath, true);
						savedFile.Initialize();
						if (runtimeFile.Revision <= savedFile.Revision)
						{
							return savedFile;
						}
					}
					return runtimeFile;
				}
			}
			return null;
		}

		/// <summary>
		/// Looks for a license compiled into the calling application. It walks the stack from frame
		/// 3 and skips this library's assembly and mscorlib, stopping at the first assembly not
		/// named System., System, or mscorlib and not the licensed assembly. A missing method,
		/// declaring type or a dynamic assembly gives null.
		/// </summary>
		private static SecureLicense FindCompiledLicense(ActivationState context, ArrayList delayedLicenses)
		{
			if (context == null)
			{
				return null;
			}
			ArgumentGuard.NotNull(delayedLicenses, "delayLicenses");
			StackTrace trace = new StackTrace(3, false);
			Assembly callingAssembly = null;
			SecureLicense license = null;
			try
			{
				for (int i = 0; i < trace.FrameCount; i++)
				{
					StackFrame frame = trace.GetFrame(i);
					MethodBase method = frame.GetMethod();
					if (method == null)
					{
						return null;
					}
					Type declaringType = method.DeclaringType;
					if (declaringType == null || declaringType.Assembly == null)
					{
						return null;
					}
					callingAssembly = method.DeclaringType.Assembly;
					if (callingAssembly != typeof(SecureLicense).Assembly && callingAssembly != typeof(object).Assembly)
					{
						if (callingAssembly is AssemblyBuilder)
						{
							return null;
						}
						string assemblyName = callingAssembly.FullName;
						if (!assemblyName.StartsWith("System.") && !assemblyName.StartsWith("mscorlib") && !assemblyName.StartsWith("System,") && callingAssembly != context.LicensedType.Assembly)
						{
							break;
						}
					}
				}
				if (callingAssembly == null)
				{
					return null;
				}
				Hashtable licenseKeys = null;
				string assemblyFileName = HttpUtility.UrlDecode(callingAssembly.CodeBase.Substring(callingAssembly.CodeBase.LastIndexOf('/') + 1));
				object cached = _compiledLicenses[callingAssembly.CodeBase];
				licenseKeys = cached as Hashtable;
				if (licenseKeys == null)
				{
					if (cached != null)
					{
						return null;
					}
					lock (SyncRoot)
					{
						if (licenseKeys == null)
						{
							string resourcePath;
							Stream stream = LimitValueHelper.FindResourceStream(context.LicensedType, assemblyFileName + ".licenses", true, out resourcePath);
							if (stream == null)
							{
								// A marker object rather than null is cached, so a later lookup
								// sees the entry and returns null without opening the resource
								// again.
								_compiledLicenses[callingAssembly.CodeBase] = new object();
								return null;
							}
							try
							{
								licenseKeys = ReadLicenseResource(stream, assemblyFileName.ToUpper(CultureInfo.InvariantCulture));
								_compiledLicenses[callingAssembly.CodeBase] = licenseKeys == null ? new object() : licenseKeys;
							}
							finally
							{
								stream.Close();
							}
							if (licenseKeys == null)
							{
								return null;
							}
						}
					}
				}
				string licenseKey = licenseKeys[context.LicensedType.AssemblyQualifiedName] as string;
				if (licenseKey == null)
				{
					licenseKey = FindLicenseKeyIgnoringVersion(licenseKeys, context.LicensedType.AssemblyQualifiedName);
				}
				if (licenseKey == null)
				{
					return null;
				}
				LicenseFile compiledFile = new LicenseFile();
				compiledFile.LoadXml(licenseKey);
				// The saved copy lives beside the assembly under a name made from ".licenses." and
				// the hex hash of the type's assembly-qualified name; if it exists it is loaded,
				// otherwise the compiled XML is initialised as-is.
				compiledFile._location = new Uri(callingAssembly.CodeBase).LocalPath + ".licenses." + ClipboardService.Hash(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);
				if (File.Exists(compiledFile.Location) || LicenseFile.ExistsInIsolatedStorage(compiledFile.Location))
				{
					compiledFile.Load(compiledFile.Location, true);
				}
				else
				{
					compiledFile.Initialize();
				}
				license = FindLicense(context, compiledFile.Licenses, false, delayedLicenses);
			}
			finally
			{
				if (license == null)
				{
					// Runs on every null outcome, including the early returns, so each failed
					// attempt leaves an E_NoCompiledLicenses record.
					context.ReportError("E_NoCompiledLicenses", null, null, ErrorSeverity.Low, new object[0]);
				}
			}
			return license;
		}

		/// <summary>
		/// Fallback when the exact assembly-qualified name is missing: the first key equal to it
		/// case-insensitively after both drop their version part.
		/// </summary>
		private static string FindLicenseKeyIgnoringVersion(Hashtable licenseKeys, string typeName)
		{
			typeName = StripVersion(typeName);
			foreach (string key in licenseKeys.Keys)
			{
				if (string.Compare(StripVersion(key), typeName, true, CultureInfo.InvariantCulture) == 0)
				{
					return licenseKeys[key] as string;
				}
			}
			return null;
		}

		private static string StripVersion(string typeName)
		{
			int versionIndex = typeName.IndexOf("Version=");
			if (versionIndex == -1)
			{
				return typeName;
			}
			int endIndex = typeName.IndexOf(',', versionIndex);
			if (endIndex == -1)
			{
				return typeName.Substring(0, versionIndex - 2);
			}
			return typeName.Remove(versionIndex - 2, endIndex - versionIndex + 2);
		}

		/// <summary>
		/// Expects an object array whose first element is the upper-case assembly file name and
		/// whose second is the key table; any other shape gives null. The binder limits which types
		/// can be read.
		/// </summary>
		private static Hashtable ReadLicenseResource(Stream stream, string assemblyName)
		{
			IFormatter formatter = new BinaryFormatter();
			formatter.Binder = new LicenseResourceBinder();
			object data = formatter.Deserialize(stream);
			object[] values = data as object[];
			if (values != null && values[0] is string && (string)values[0] == assemblyName)
			{
				return values[1] as Hashtable;
			}
			return null;
		}

		/// <summary>
		/// Two headed sections, system information then loaded assemblies, separated by blank
		/// lines.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static string BuildDiagnosticsReport()
		{
			StringBuilder report = new StringBuilder();
			report.Append(Localizer.GetString("M_SystemInfo", new object[0]));
			report.Append(Environment.NewLine);
			report.Append("--------------------------------------------------");
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(LimitValueHelper.GetSystemInfo());
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(Localizer.GetString("M_Assemblies", new object[0]));
			report.Append(Environment.NewLine);
			report.Append("--------------------------------------------------");
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(LimitValueHelper.GetAssemblyInfo());
			return report.ToString();
		}

		/// <summary>
		/// If SyncRoot can be taken now, it is released and the cache is cleared synchronously.
		/// Otherwise clearing runs asynchronously, so a caller on another thread is not blocked
		/// behind a validation; on the validating thread itself the reentrant TryEnter succeeds.
		/// </summary>
		public static void ClearCache()
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				MethodInvoker invoker = new MethodInvoker(ClearCacheCore);
				invoker.BeginInvoke(null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			ClearCacheCore();
		}

		private static void ClearCacheCore()
		{
			ArrayList entries = new ArrayList();
			lock (SyncRoot)
			{
				// The entries are snapshotted and the table emptied under the lock; disposal
				// happens outside it, because aborting pending contexts can take a while.
				entries.AddRange(_licenseCache);
				_licenseCache.Clear();
			}
			DisposeLicenses(entries);
		}

		public static void ResetLicenses(Type type)
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				TypeCallback callback = new TypeCallback(ResetLicensesCore);
				callback.BeginInvoke(type, null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			ResetLicensesCore(type);
		}

		/// <summary>
		/// Removes cache entries for the type. The matches are keys starting with the bare full
		/// name (no instance prefix), keys whose prefix is the type's own assembly, and that
		/// assembly's wildcard key. A null type does nothing.
		/// </summary>
		private static void ResetLicensesCore(Type type)
		{
			if (type == null)
			{
				return;
			}
			string assemblyName = AssemblyInfoProvider.GetName(type.Assembly);
			string typeKey = assemblyName + type.FullName;
			string assemblyKey = assemblyName + assemblyName + ".*";
			string typeName = type.FullName;
			ArrayList removed = new ArrayList();
			lock (SyncRoot)
			{
				foreach (DictionaryEntry entry in _licenseCache)
				{
					string key = entry.Key as string;
					if (key.StartsWith(typeName) || key.StartsWith(typeKey) || key.StartsWith(assemblyKey))
					{
						removed.Add(entry);
					}
				}
				foreach (DictionaryEntry entry in removed)
				{
					_licenseCache.Remove(entry.Key);
				}
			}
			DisposeLicenses(removed);
		}

		/// <summary>
		/// Resets each license, aborts any contexts still waiting on it with an E_CacheReset
		/// record, then disposes it. The pending list is copied and cleared under the lock, but the
		/// aborts run outside it.
		/// </summary>
		private static void DisposeLicenses(ArrayList entries)
		{
			foreach (DictionaryEntry entry in entries)
			{
				SecureLicense license = entry.Value as SecureLicense;
				license.Reset();
				if (license.PendingContexts != null)
				{
					ArrayList contexts = new ArrayList();
					lock (SyncRoot)
					{
						contexts.AddRange(license.PendingContexts);
						license.PendingContexts.Clear();
					}
					foreach (ActivationState context in contexts)
					{
						context.Abort(10000, new ValidationRecord("E_CacheReset", null, (Exception)null, ErrorSeverity.Low, new object[0]), null);
					}
				}
				license.Dispose();
			}
		}

		/// <summary>
		/// Uses the same try-lock pattern as ClearCache; called from ValidateActivation while
		/// SyncRoot is held, the reentrant TryEnter succeeds and removal is synchronous.
		/// </summary>
		public static void RemoveMatchingLicenses(SecureLicense license)
		{
			if (!Monitor.TryEnter(SyncRoot))
			{
				LicenseCallback callback = new LicenseCallback(RemoveMatchingLicensesCore);
				callback.BeginInvoke(license, null, null);
				return;
			}
			Monitor.Exit(SyncRoot);
			RemoveMatchingLicensesCore(license);
		}

		private static void RemoveMatchingLicensesCore(SecureLicense license)
		{
			ArrayList removed = new ArrayList();
			lock (SyncRoot)
			{
				foreach (DictionaryEntry entry in _licenseCache)
				{
					SecureLicense cached = entry.Value as SecureLicense;
					// An entry matches when the serial number and source file location are both
					// the same, or when the LicenseId alone is the same.
					if (cached.SerialNumber == license.SerialNumber && cached.SourceFile.Location == license.SourceFile.Location || cached.LicenseId == license.LicenseId)
					{
						removed.Add(entry);
					}
				}
				foreach (DictionaryEntry entry in removed)
				{
					_licenseCache.Remove(entry.Key);
				}
			}
			DisposeLicenses(removed);
		}

		/// <summary>
		/// Tries the exact type key first, then the assembly wildcard key; a license without a
		/// Source counts as a miss. A hit is granted again through CacheLicense, and if that fails
		/// or throws the entry is marked uncached, disposed and removed.
		/// </summary>
		private static SecureLicense FindCachedLicense(ActivationState context)
		{
			SecureLicense license = null;
			string instancePrefix = null;
			string key = null;
			instancePrefix = context.Instance != null ? AssemblyInfoProvider.GetName(context.Instance.GetType().Assembly) : null;
			key = instancePrefix + context.LicensedType.FullName;
			lock (SyncRoot)
			{
				license = _licenseCache[key] as SecureLicense;
				if (license == null)
				{
					key = instancePrefix + AssemblyInfoProvider.GetName(context.LicensedType.Assembly) + ".*";
					license = _licenseCache[key] as SecureLicense;
				}
			}
			if (license == null || license.Source == null)
			{
				return null;
			}
			try
			{
				SecureLicense grantedLicense = CacheLicense(context, license);
				if (grantedLicense == null)
				{
					license.IsCached = false;
					license.Dispose();
					_licenseCache.Remove(key);
				}
				return grantedLicense;
			}
			catch
			{
				lock (SyncRoot)
				{
					license.IsCached = false;
					license.Dispose();
					_licenseCache.Remove(key);
				}
				return null;
			}
		}

		/// <summary>
		/// The per-type list is created under the lock, but adding to it is not; the same license
		/// added twice is stored twice.
		/// </summary>
		public static void AddSuggestedLicense(Type type, SecureLicense license)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			if (license == null)
			{
				throw new ArgumentNullException("license");
			}
			string typeName = type.FullName;
			List<SecureLicense> licenses;
			if (!_suggestedLicenses.TryGetValue(typeName, out licenses))
			{
				lock (SyncRoot)
				{
					if (!_suggestedLicenses.TryGetValue(typeName, out licenses))
					{
						licenses = new List<SecureLicense>();
						_suggestedLicenses[typeName] = licenses;
					}
				}
			}
			licenses.Insert(0, license);
		}

		/// <summary>
		/// Suggested licenses are searched as a delayed pass that still takes a list, so locked
		/// trials among them are tried after the others, while other prompting licenses are
		/// validated at once.
		/// </summary>
		private static SecureLicense FindSuggestedLicense(ActivationState context, ArrayList delayedLicenses)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			Type licensedType = context.LicensedType;
			string typeName = licensedType.FullName;
			List<SecureLicense> licenses;
			if (!_suggestedLicenses.TryGetValue(typeName, out licenses))
			{
				context.ReportError("E_NoLicensesFound", null, null, (ErrorSeverity)1, new object[] { Localizer.GetString("M_SuggestionCache", new object[0]) });
				return null;
			}
			SecureLicense license = FindLicense(context, licenses, true, delayedLicenses);
			if (license == null)
			{
				context.ReportError("E_NoLicensesFound", null, null, (ErrorSeverity)1, new object[] { Localizer.GetString("M_SuggestionCache", new object[0]) });
			}
			return license;
		}

		/// <summary>
		/// Entry point used by LicenseManager. allowExceptions is not consulted, so a failed search
		/// still throws NoLicenseException.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			return ValidateInternal(instance, type, null, context, new StackTrace(1, false));
		}

		/// <summary>
		/// Allows one processor per assembly and algorithm, and a second registration throws. The
		/// method is found by name ignoring case, public or not, instance only; the entry is stored
		/// only after that lookup succeeds.
		/// </summary>
		public static void RegisterProcessor(Assembly asm, CodeAlgorithm algorithm, object processor, string methodName, string label)
		{
			ArgumentGuard.NotNull(asm, "asm");
			ArgumentGuard.NotNull(processor, "processor");
			ArgumentGuard.NotNull(methodName, "methodName");
			ArgumentGuard.CheckAssembly(asm);
			string key = asm.FullName + ":" + algorithm.ToString();
			lock (SyncRoot)
			{
				if (_processors[key] != null)
				{
					throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
				}
				ProcessorRegistration registration = new ProcessorRegistration();
				registration.Assembly = asm;
				registration.Algorithm = algorithm;
				registration.Processor = processor;
				registration.MethodName = methodName;
				registration.Label = label;
				registration.Method = processor.GetType().GetMethod(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (registration.Method == null)
				{
					throw new SecureLicenseException("E_ProcessorMethodNotFound", new object[] { methodName });
				}
				_processors[key] = registration;
			}
		}

		/// <summary>
		/// Looks up by the licensed type's assembly, so only processors registered for that
		/// assembly are found; a missing entry gives null.
		/// </summary>
		internal static ProcessorRegistration FindProcessor(ActivationState context, CodeAlgorithm algorithm)
		{
			Assembly assembly = context.LicensedType.Assembly;
			return _processors[assembly.FullName + ":" + algorithm.ToString()] as ProcessorRegistration;
		}

		/// <summary>
		/// Holds what the worker needs to replay an event: the delegate and its argument array.
		/// </summary>
		private struct DelayedCall
		{
			public ActivationState Context;
			public Delegate Handler;
			public object[] Arguments;

			public DelayedCall(ActivationState context, Delegate handler, params object[] arguments)
			{
				Context = context;
				Handler = handler;
				Arguments = arguments;
			}
		}

		/// <summary>
		/// Carries ValidateInternal's arguments to the ThreadedTask and stores any exception, so
		/// the waiting caller can rethrow it on its own thread.
		/// </summary>
		private class ValidationTask : ThreadedTask
		{
			private object _instance;
			private Type _type;
			private LicenseValidationOptions _options;
			private LicenseContext _licenseContext;
			private StackTrace _stackTrace;
			private Exception _error;
			private SecureLicense _result;

			public ValidationTask(object instance, Type type, LicenseValidationOptions options, LicenseContext licenseContext, StackTrace stackTrace)
			{
				_instance = instance;
				_type = type;
				_options = options;
				_licenseContext = licenseContext;
				_stackTrace = stackTrace;
				RethrowOnFailure = true;
			}

			protected override void Execute()
			{
				try
				{
					_result = LicenseValidator.ValidateInternal(_instance, _type, _options, _licenseContext, _stackTrace);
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

			public SecureLicense Result
			{
				get
				{
					return _result;
				}
			}
		}

		/// <summary>
		/// Writes the locations straight into _lastLocations, the field the waiting
		/// ValidateActivation reads after StartAndWait.
		/// </summary>
		private class ActivationTask : ThreadedTask
		{
			private object _instance;
			private Type _type;
			private LicenseValidationOptions _options;
			private SecureLicense _license;
			private StackTrace _stackTrace;
			private Exception _error;
			private bool _granted;

			public ActivationTask(SecureLicense license, object instance, Type type, LicenseValidationOptions options, StackTrace stackTrace)
			{
				_license = license;
				_instance = instance;
				_type = type;
				_options = options;
				_stackTrace = stackTrace;
				RethrowOnFailure = true;
			}

			protected override void Execute()
			{
				try
				{
					_granted = LicenseValidator.ValidateActivation(_license, _instance, _type, _options, _stackTrace, out LicenseValidator._lastLocations);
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

			public bool Granted
			{
				get
				{
					return _granted;
				}
			}
		}

		/// <summary>
		/// Method is resolved from MethodName once at registration, so lookups need no reflection
		/// search.
		/// </summary>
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
		/// Only the listed mscorlib types may be deserialised from a license resource, and anything
		/// else throws SerializationException. Inside ValidateInternal that becomes an
		/// E_UnexpectedValidate record and then NoLicenseException.
		/// </summary>
		private sealed class LicenseResourceBinder : SerializationBinder
		{
			private static readonly string[] AllowedTypeNames = new string[]
			{
				"System.Object",
				"System.Object[]",
				"System.String",
				"System.String[]",
				"System.Collections.Hashtable",
				"System.Collections.IComparer",
				"System.Collections.IHashCodeProvider",
				"System.Collections.IEqualityComparer"
			};

			public override Type BindToType(string assemblyName, string typeName)
			{
				string simpleName = new AssemblyName(assemblyName).Name;
				if (string.Equals(simpleName, "mscorlib", StringComparison.OrdinalIgnoreCase))
				{
					foreach (string allowedName in AllowedTypeNames)
					{
						if (allowedName == typeName)
						{
							return typeof(object).Assembly.GetType(typeName);
						}
					}
				}
				throw new SerializationException("Unexpected type in license resource: " + typeName);
			}
		}
	}
}
