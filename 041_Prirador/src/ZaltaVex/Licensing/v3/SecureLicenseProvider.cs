/*
 * Supplies licenses for components by searching several sources in turn: two properties in
 * persisted storage, a license file embedded as a resource, and licenses held back for a second
 * pass. Each license found is granted and then cached under a key built from assembly keys and the
 * type name. Validate holds the SyncRoot lock for the whole search and installs a LicenseRequest
 * as the active context. Its finally block restores the previous context and culture, and throws
 * NoLicenseException when no license was accepted. ActivateLimits checks user-locked activation
 * limits in a permission pass before a commit pass. Deferred event notifications go through a
 * queue that one background thread drains, and cache evictions run inline or, when the lock is
 * busy, on an asynchronous delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
	#region LicenseProvider

	/// <summary>
	/// Every field is static, so all instances and all threads share one cache, one invocation
	/// queue and one active request.
	/// </summary>
	sealed class SecureLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Invoke compares the queue count with this value before it enqueues, so the queue can
		/// reach 1025 pending invocations; the next call throws.
		/// </summary>
		private const int POOL_SIZE = 1024;
		/// <summary>
		/// RetryValidation increments RetryCount before it compares, so the sixth retry on one
		/// request is the one that throws.
		/// </summary>
		private const int MAX_RETRIES = 5;

		// Contains SecureLicenses that are a valid usage of a given component.
		private static Hashtable cacheByType = new Hashtable();
		/// <summary>
		/// Invoke sets this event after each enqueue and Flush waits on it. An AutoResetEvent
		/// releases one waiter and resets, so several Sets made before Flush wakes lead to a single
		/// wake-up, and Flush therefore drains the whole queue each time it runs.
		/// </summary>
		private static AutoResetEvent autoEvent = new AutoResetEvent(false);
		// Contains the licenses registered as suggestions for a given type.
		private static Dictionary<string, List<SecureLicense>> suggestionCache = new Dictionary<string, List<SecureLicense>>();

		/// <summary>
		/// These are the backing delegates for the public events below. The accessors replace them
		/// with compare-and-swap loops rather than a lock.
		/// </summary>
		private static LicenseEventHandler delayedValidationFailed;
		private static LicenseEventHandler delayedValidationComplete;
		private static LicenseEventHandler errorOccurredHandler;
		/// <summary>
		/// Invoke creates this queue lazily, together with the Flush thread. It stays null until
		/// the first deferred notification is raised.
		/// </summary>
		private static Queue invokeQueue;
		private static HelpRequestedHandler helpRequested;
		/// <summary>
		/// Validate and ActivateLimits hold this lock for their whole run, so validations are
		/// serialized. It also guards the cache tables and the creation of the queue.
		/// </summary>
		public static readonly object SyncRoot = new object();
		public static readonly object ValidationLock = new object();
		/// <summary>
		/// Each validation saves this value, replaces it with its own request and puts the saved
		/// value back in its finally block, so nested validations unwind like a stack.
		/// </summary>
		private static LicenseRequest activeValidation;
		private static bool abortValidation = false;
		/// <summary>
		/// LibraryValidationTask writes the committed activations here through an out parameter,
		/// and ActivateLimits reads them once the worker has finished.
		/// </summary>
		private static string[] IsAllowed_Activations;

		/// <summary>
		/// Keyed by assembly CodeBase. The value is either the license table read from that
		/// assembly's .licenses resource, or a bare object that marks the assembly as having no
		/// usable table, so the resource is not searched again.
		/// </summary>
		private static Hashtable resolvers = new Hashtable();
		/// <summary>
		/// Keyed by assembly full name, a colon and the algorithm name. RegisterProcessor fills it
		/// and GetProcessor reads it.
		/// </summary>
		private static Hashtable processors = new Hashtable();

		/// <summary>
		/// OnShutdown is attached to three exit events, so it can run more than once during
		/// shutdown; a later ClearCache simply finds the cache empty.
		/// </summary>
		static SecureLicenseProvider()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnShutdown);
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnShutdown);
			System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnShutdown);
		}

		/// <summary>
		/// Sets the flag that IsShuttingDown reports, then evicts and disposes every cached license
		/// through ClearCache.
		/// </summary>
		private static void OnShutdown(object sender, EventArgs e)
		{
			abortValidation = true;
			ClearCache();
		}

		public static event LicenseEventHandler DelayedValidationFailed
		{
			add
			{
				// Reads the current delegate, builds the combined delegate, and installs it only
				// if the field still holds the value that was read. If another thread changed the
				// field in between, the loop retries with the newer value, so concurrent adds are
				// not lost.
				LicenseEventHandler event_, event_2 = delayedValidationFailed;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Combine((Delegate)event_, (Delegate)value);
					// CompareExchange returns the value it found in the field. When that equals
					// event_, the swap happened and the loop ends.
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref delayedValidationFailed, value_2, event_);
				}
				while (event_2 != event_);
			}
			remove
			{
				// Uses the same compare-and-swap loop as add, with Delegate.Remove in place of
				// Combine.
				LicenseEventHandler event_, event_2 = delayedValidationFailed;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Remove((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref delayedValidationFailed, value_2, event_);
				}
				while (event_2 != event_);
			}
		}

		/// <summary>
		/// With a request context, the handler invocation is queued for the background Flush thread
		/// and runs later. Without one, handlers run synchronously on the caller's thread. The
		/// handler list is captured at the moment of raising, and the sender is always null.
		/// </summary>
		internal static void RaiseValidationFailed(LicenseRequest context, ValidationEventArgs error)
		{
			if (delayedValidationFailed != null)
			{
				if (context != null)
					Invoke(new SecureLicenseProvider.DelayedInvocation(context, delayedValidationFailed, new Object[] { null, error }));
				else
					delayedValidationFailed(null, error);
			}
		}

		/// <summary>
		/// Returns right after queuing; the handler runs later on the Flush thread, which is
		/// created on the first call.
		/// </summary>
		private static void Invoke(SecureLicenseProvider.DelayedInvocation invoker)
		{
			// Double-checked creation: the outer test skips the lock once the queue exists, and
			// the inner test stops two racing threads from each creating a queue and a Flush
			// thread.
			if (invokeQueue == null)
			{
				lock (SyncRoot)
				{
					if (invokeQueue == null)
					{
						invokeQueue = new Queue();
						Thread delayThread = new Thread(new ThreadStart(Flush));
						// A background thread does not keep the process alive at exit.
						delayThread.IsBackground = true;
						delayThread.Start();
					}
				}
			}

			// Throws to whoever raised the event. The invocation that hits the limit is not
			// queued.
			if (invokeQueue.Count > POOL_SIZE)
				throw new SecureLicenseException("E_ValidationOverflow");
			
			invokeQueue.Enqueue(invoker);
			// Set comes after Enqueue, so when Flush wakes the item is already in the queue.
			autoEvent.Set();
		}

		/// <summary>
		/// Uses the same compare-and-swap accessors as DelayedValidationFailed; this event is
		/// raised by RaiseValidationComplete.
		/// </summary>
		public static event LicenseEventHandler DelayedValidationComplete
		{
			add
			{
				LicenseEventHandler event_, event_2 = delayedValidationComplete;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Combine((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref delayedValidationComplete, value_2, event_);
				}
				while (event_2 != event_);
			}
			remove
			{
				LicenseEventHandler event_, event_2 = delayedValidationComplete;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Remove((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref delayedValidationComplete, value_2, event_);
				}
				while (event_2 != event_);
			}
		}

		/// <summary>
		/// Queues the invocation when a context is given and calls the handlers directly when it is
		/// not, as RaiseValidationFailed does.
		/// </summary>
		internal static void RaiseValidationComplete(LicenseRequest context, ValidationEventArgs error)
		{
			if (delayedValidationComplete != null)
			{
				if (context != null)
					Invoke(new SecureLicenseProvider.DelayedInvocation(context, delayedValidationComplete, new Object[] { null, error }));
				else
					delayedValidationComplete(null, error);
			}
		}

		/// <summary>
		/// Uses the same lock-free accessors. RaiseError calls these handlers directly and never
		/// queues them.
		/// </summary>
		public static event LicenseEventHandler ErrorOccurred
		{
			add
			{
				LicenseEventHandler event_, event_2 = errorOccurredHandler;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Combine((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref errorOccurredHandler, value_2, event_);
				}
				while (event_2 != event_);
			}
			remove
			{
				LicenseEventHandler event_, event_2 = errorOccurredHandler;
				do
				{
					event_ = event_2;
					LicenseEventHandler value_2 = (LicenseEventHandler)System.Delegate.Remove((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<LicenseEventHandler>(ref errorOccurredHandler, value_2, event_);
				}
				while (event_2 != event_);
			}
		}

		/// <summary>
		/// Runs synchronously on the calling thread with a null sender.
		/// </summary>
		internal static void RaiseError(ValidationEventArgs error)
		{
			if (errorOccurredHandler != null)
			{
				errorOccurredHandler(null, error);
			}
		}

		/// <summary>
		/// Runs for the life of the process on the background thread. Queued handlers run one after
		/// another in queue order on this thread, not on the thread that raised them.
		/// </summary>
		private static void Flush()
		{
			while (true)
			{
				autoEvent.WaitOne(Timeout.Infinite, false);

				while (invokeQueue.Count > 0)
				{
					DelayedInvocation op = (DelayedInvocation)invokeQueue.Dequeue();
					// Arguments holds the sender (null) and the event args, built by the Raise
					// methods.
					op.Handler.DynamicInvoke(op.Arguments);
				}
			}
		}

		/// <summary>
		/// Uses the same compare-and-swap accessors, for help requests. ActivateLimits checks
		/// whether this delegate is null to set HelpAvailable on its request.
		/// </summary>
		public static event HelpRequestedHandler HelpRequested
		{
			add
			{
				HelpRequestedHandler event_, event_2 = SecureLicenseProvider.helpRequested;
				do
				{
					event_ = event_2;
					HelpRequestedHandler value_2 = (HelpRequestedHandler)System.Delegate.Combine((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<HelpRequestedHandler>(ref SecureLicenseProvider.helpRequested, value_2, event_);
				}
				while (event_2 != event_);
			}
			remove
			{
				HelpRequestedHandler event_, event_2 = SecureLicenseProvider.helpRequested;
				do
				{
					event_ = event_2;
					HelpRequestedHandler value_2 = (HelpRequestedHandler)System.Delegate.Remove((Delegate)event_, (Delegate)value);
					event_2 = System.Threading.Interlocked.CompareExchange<HelpRequestedHandler>(ref SecureLicenseProvider.helpRequested, value_2, event_);
				}
				while (event_2 != event_);
			}
		}

		internal static void RaiseHelpRequested(HelpRequestEventArgs info)
		{
			if (helpRequested != null)
				helpRequested(null, info);
		}

		/// <summary>
		/// Looks only at DelayedValidationFailed. A static handler (null Target) counts when it has
		/// a Method. A target that is a WeakReference counts only while the object it refers to is
		/// alive and non-null. Any other non-null target counts. For example, a list with one
		/// handler bound to a dead WeakReference and one static method returns true because of the
		/// static method.
		/// </summary>
		public static bool HasActiveSubscribers
		{
			get
			{
				if (delayedValidationFailed == null)
					return false;

				foreach (Delegate del in delayedValidationFailed.GetInvocationList())
				{
					if (del.Target == null)
					{
						if (del.Method == null)
							continue;
						else
							return true;
					}

					Object target = del.Target;
					WeakReference weakRef = target as WeakReference;
					if (weakRef != null)
					{
						if (!weakRef.IsAlive)
							continue;
						
						target = weakRef.Target;
					}

					if (target != null)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns null outside a validation. During a nested validation it returns the innermost
		/// request.
		/// </summary>
		public static LicenseRequest CurrentContext
		{
			get
			{
				return SecureLicenseProvider.activeValidation;
			}
		}

		public static bool IsShuttingDown
		{
			get
			{
				return SecureLicenseProvider.abortValidation;
			}
		}

		#region Validate Methods

		/// <summary>
		/// StackTrace(1, false) skips this frame, so the recorded stack starts at the caller and
		/// carries no file information. A null LicenseContext makes the core method use
		/// LicenseManager.CurrentContext.
		/// </summary>
		public static SecureLicense Validate(object instance, Type type, LicenseContext2 requestInfo)
		{
			return Validate(instance, type, requestInfo, null, new StackTrace(1, false));
		}

		/// <summary>
		/// Tries the sources in this order: the persisted enterprise property, the persisted
		/// web-service property, the embedded license file, then the licenses held back in
		/// delayLicenses. The first license that AcceptLicense returns is the result. On every
		/// other path the finally block throws, so this method returns a license or throws; it
		/// never returns null.
		/// </summary>
		private static SecureLicense Validate(object instance, Type type, LicenseContext2 requestInfo, LicenseContext context, StackTrace callStack)
		{
			// Either argument is enough on its own, because the type can be taken from the
			// instance.
			if (instance == null && type == null)
			{
				throw new ArgumentNullException("instance");
			}

			if (type == null)
			{
				type = instance.GetType();

				// Page always uses a non-CLS name, so use the BaseType.
				if (instance is System.Web.UI.Page &&
					System.Attribute.GetCustomAttribute(type.Assembly, typeof(System.CodeDom.Compiler.GeneratedCodeAttribute)) != null)
				{
					type = type.BaseType;
				}
			}

			// The lock is held through every callback made during the search, so a Validate call
			// on another thread blocks until this one finishes.
			lock (SyncRoot)
			{
				SecureLicense secureLicense = null;
				ArrayList delayLicenses = new ArrayList();
				LicenseRequest oldContext = null;
				LicenseRequest context2 = null;
				CultureInfo origCulture = null;
				IntPtr guardHandle = IntPtr.Zero;

				try
				{
					try
					{
						// The guard is taken only when it is enabled and the platform is newer
						// than Windows81. A failure to acquire it is ignored, and guardHandle then
						// stays Zero, so the inner finally block skips Release.
						if (ProcessGuard.IsEnabled && PlatformInfo.Current.Version > WindowsVersion.Windows81)
						{
							try
							{
								ProcessGuard.Acquire(ref guardHandle);
							}
							catch
							{
							}
						}

						// Lock is called on a caller-supplied requestInfo. When none is given, a
						// fresh one with ElevationRequired set to true is used instead.
						if (requestInfo != null)
						{
							requestInfo.Lock();
						}
						else
						{
							LicenseContext2 newInfo = new LicenseContext2();
							newInfo.ElevationRequired = true;
							requestInfo = newInfo;
						}

						// The culture is switched before the request is built and restored in the
						// finally block.
						origCulture = HostEnvironment.SwitchCulture();
						context2 = new LicenseRequest(context == null ? LicenseManager.CurrentContext : context, type, instance, requestInfo, callStack);
						oldContext = activeValidation;
						activeValidation = context2;
						RuntimeEnvironment.Trace(context2, type);
						// The finally block sets this to null rather than back to the previous
						// request.
						LicenseRequest.Current = context2;

						// A license stored in persisted storage is always tried before searching for another license.
						if (PersistedStorage.HasProperty(RuntimeEnvironment.PersistedObject, "PriradorSoftwareEnterpriseLicense"))
						{
							String licenseData = PersistedStorage.GetProperty(RuntimeEnvironment.PersistedObject, "PriradorSoftwareEnterpriseLicense");
							LicenseFile lf = new LicenseFile();
							lf.Read(licenseData);

							// ValidateLicenses can add non-immediate licenses to delayLicenses
							// instead of checking them now; the final pass picks them up.
							secureLicense = AcceptLicense(context2, ValidateLicenses(context2, lf.MainLicense, false, delayLicenses));

							if (secureLicense != null)
							{
								return secureLicense;
							}
						}
						
						// This source is skipped for types whose name contains ELicense. The
						// property key comes from GetWebServiceKey.
						if (secureLicense == null && !type.Name.Contains("ELicense") && PersistedStorage.HasProperty(RuntimeEnvironment.PersistedObject, RuntimeEnvironment.GetWebServiceKey()))
						{
							String licenseData = PersistedStorage.GetProperty(RuntimeEnvironment.PersistedObject, RuntimeEnvironment.GetWebServiceKey());
							LicenseFile lf = new LicenseFile();
							lf.Read(licenseData);

							secureLicense = AcceptLicense(context2, ValidateLicenses(context2, lf.MainLicense, false, delayLicenses));

							if (secureLicense != null)
							{
								return secureLicense;
							}
						}

						// A missing embedded file is reported at Moderate severity. An exception
						// while loading it is reported as Corruption. In both cases the search
						// goes on to the delayed licenses.
						if (secureLicense == null)
						{
							try
							{
								LicenseFile lf = LoadLicenseFile(type);
								if (lf != null)
								{
									secureLicense = AcceptLicense(context2, ValidateLicenses(context2, lf.MainLicense, false, delayLicenses));
								}
								else
								{
									context2.OnErrorOccurred("E_NoLicensesFound", null, null, ErrorSeverity.Moderate, LicenseMessages.GetString("M_CurrentAssembly"));
								}
							}
							catch (Exception ex)
							{
								context2.OnErrorOccurred("E_NoLicensesFound", null, ex, ErrorSeverity.Corruption, LicenseMessages.GetString("M_CurrentAssembly"));
							}
						}

						// If nothing was returned, try the licenses that were delayed.
						if (secureLicense == null)
							secureLicense = AcceptLicense(context2, ValidateLicenses(context2, delayLicenses, true, null));

						// In the delayed pass isLazy is true and delayLicenses is null. Non-trial
						// licenses and immediate trials are then checked in order, and
						// non-immediate trials are checked after them.
						if (secureLicense != null)
						{
							return secureLicense;
						}
					}
					catch (Exception ex)
					{
						secureLicense = null;
						if (context2 != null)
						{
							object holder = context2.Misc.Settings;
							context2.OnErrorOccurred("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
						}
						else
							throw;
					}
				}
				finally
				{
					try
					{
						if (context2 != null)
						{
							if (secureLicense == null)
							{
								// Stopping the search early is reported at Low severity, before
								// the request is told that the search has finished.
								if (context2.SearchStopped)
								{
									context2.OnErrorOccurred("E_StoppedLooking", null, null, ErrorSeverity.Low);
								}

								try
								{
									context2.NotifySearchFinished();
								}
								catch 
								{
								}
							}

							// The developer-mode banner appears whether or not a license was
							// found, as long as developer mode is on, validation is enabled and
							// the host is launched.
							if (context2.Misc.DeveloperMode && !context2.Misc.DisableValidation && HostEnvironment.IsLaunched)
							{
								context2.ShowMessage("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + LicenseMessages.GetString("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, MessageStyle.Standard, false);
							}

							try
							{
								// EndValidation runs on both success and failure. Its exceptions
								// are ignored so that the context and culture are still restored.
								context2.EndValidation();
							}
							catch 
							{
							}
						}

						activeValidation = oldContext;

						if (origCulture != null)
						{
							try
							{
								HostEnvironment.RestoreCulture(origCulture);
							}
							catch 
							{
							}
						}

						LicenseRequest.Current = null;
						// This is where every failed search ends. Because it is thrown inside the
						// outer finally block, it replaces any exception that was still pending.
						if (secureLicense == null && context2 != null)
						{
							throw new NoLicenseException(context2);
						}
					}
					finally
					{
						// The nested finally block releases the guard even when NoLicenseException
						// has just been thrown.
						if (guardHandle != IntPtr.Zero)
							ProcessGuard.Release(guardHandle);
					}
				}
				return secureLicense;
			}
		}

		/// <summary>
		/// Checks the activation limits of a license for an instance or type.
		/// </summary>
		/// <param name="license">The license to check.</param>
		/// <param name="instance">Null to check the type only.</param>
		/// <param name="type">The type being checked.</param>
		/// <param name="requestInfo">Information about the request.</param>
		/// <param name="affectedActivations">Receives the activations that were committed.</param>
		public static bool TryActivateWithKeys(SecureLicense license, object instance, Type type, LicenseContext2 requestInfo, out string[] affectedActivations)
		{
			return ActivateLimits(license, instance, type, requestInfo, new StackTrace(1, false), out affectedActivations);
		}

		/// <summary>
		/// Same as TryActivateWithKeys, except that the committed activations are thrown away.
		/// </summary>
		public static bool TryActivate(SecureLicense license, object instance, Type type, LicenseContext2 requestInfo)
		{
			string[] affectedActivations;
			return ActivateLimits(license, instance, type, requestInfo, new StackTrace(1, false), out affectedActivations);
		}

		/// <summary>
		/// Returns false when the license has no activation limits, or when none of them is both
		/// CheckOnActivation and IsLockedOnUser. On success it returns true with a one-element
		/// array holding the request's UserID.
		/// </summary>
		internal static bool ActivateLimits(SecureLicense license, object instance, Type type, LicenseContext2 requestInfo, StackTrace callStack, out string[] affectedActivations)
		{
			Guard.NotNull(license, "license");

			if (instance == null && type == null)
				throw new ArgumentNullException("instance");

			if (type == null)
				type = instance.GetType();

			affectedActivations = null;

			// Off an STA thread, in a host that is neither quiet nor launched, the work is handed
			// to a LibraryValidationTask. The worker calls this method again, and its result,
			// error and activations come back through IsValid, Error and IsAllowed_Activations.
			if (Thread.CurrentThread.ApartmentState != ApartmentState.STA
				&& !HostEnvironment.Quiet && !HostEnvironment.IsLaunched)
			{
				LibraryValidationTask invoker;

				invoker = new SecureLicenseProvider.LibraryValidationTask(license, instance, type, requestInfo, callStack);

				invoker.Invoke();
				if (invoker.Error != null)
					throw invoker.Error;

				affectedActivations = IsAllowed_Activations;
				return invoker.IsValid;
			}

			lock (SyncRoot)
			{
				LicenseRequest previousInstance = null;
				LicenseRequest validation = null;
				CultureInfo origCulture = null;

				try
				{
					origCulture = HostEnvironment.SwitchCulture();
					validation = new LicenseRequest(LicenseManager.CurrentContext, type, instance, requestInfo, callStack);
					previousInstance = activeValidation;
					activeValidation = validation;
					LicenseRequest.Current = validation;

					validation.HelpAvailable = (helpRequested != null);

					Limit[] activations = license.Limits.GetAll(typeof(ActivationLimit), true);
					if (activations == null || activations.Length == 0)
						return false;

					// Then check the is-locked-on-user setting.
					bool isCheckedOnUser = false;
					// Only limits that are both checked on activation and locked on a user take
					// part. If there are none, false is returned before any phase runs.
					foreach (ActivationLimit activation in activations)
						isCheckedOnUser |= activation.CheckOnActivation && activation.IsLockedOnUser;
					if (!isCheckedOnUser)
					{
						return false;
					}

					validation.SetActiveLicense(license);

					DeactivationPhase phase = DeactivationPhase.CheckPermission;

					// First check permission, then commit.
					for (int i = 0; i < 2; i++)
					{
						foreach (ActivationLimit activation in activations)
							if (activation.CheckOnActivation && activation.IsLockedOnUser
							    && activation.Deactivated(validation, true, phase) !=
							    ValidationResult.Valid)
						{
							return false;
						}

						phase = DeactivationPhase.Commit;
					}

					// After a successful commit, the license's grant status is cleared and its
					// file is refreshed.
					license.SetGrantStatus(false);
					license.LicenseFile.Refresh(true, true);
					// affectedActivations was set to null at the start, so this always creates a
					// new single-slot array.
					if (affectedActivations == null)
						affectedActivations = new string[1];
					affectedActivations[0] = validation.UserID;

					return true;
				} catch (Exception ex) {
					throw ex;
				} finally {
					// If the context has not been disposed when we reach this point, we need to
					// dispose it to allow the plugin to cleanup.
					if (validation != null && !validation.DisposeScheduled && !validation.ExternalCallbackMade && !validation.KeepAlive)
					{
						validation.Dispose();
					}

					activeValidation = previousInstance;
					if (origCulture != null)
						HostEnvironment.RestoreCulture(origCulture);
					// Runs on every exit. RemoveLicense evicts each cached license with the same
					// product and file path, or the same license id, and runs inline here because
					// the monitor is reentrant and this thread already holds SyncRoot.
					RemoveLicense(license);
					LicenseRequest.Current = null;
				}
			}
		}
		#endregion
        #region Helper Methods
        /// <summary>
        /// Returns null for a null license or a failed Grant. Otherwise it may cache the license
        /// and, at design time, saves its key. Limits.Increment runs on every acceptance, including
        /// when GetCachedLicense accepts a cached license again.
        /// </summary>
        private static SecureLicense AcceptLicense(LicenseRequest context, SecureLicense theLicense)
        {
            String customerUniqueKey = null;
            String computerUniqueKey = null;

            if (theLicense == null)
            {
                return null;
            }

            ValidationResult result = Grant(context, theLicense);

            if (result != ValidationResult.Valid)
            {
                return null;
            }

            // Cache together all licenses with the same name unless a specific
            // context setting overrides the behavior.
            customerUniqueKey = (context.userAttributes != null) ? AssemblyIdentity.GetKey(context.userAttributes.GetType().Assembly) : null;


            // For example, with no user attributes and an assembly key A, a license with no
            // retentions, or with "*" among them, is stored under A followed by ".*". Any other
            // license is stored under the type's full name. GetCachedLicense looks up both forms.
            if (theLicense.Retentions.Contains("*") || theLicense.Retentions.Count == 0)
                computerUniqueKey = customerUniqueKey + AssemblyIdentity.GetKey(context.usageScope.Assembly) + ".*";
            else computerUniqueKey = customerUniqueKey + context.usageScope.FullName;

            // Licenses for requests that require elevation are never cached. A different license
            // already stored under the same key is disposed before it is replaced.
            if (!context.Misc.ElevationRequired)
            {
                theLicense.IsCached = true;
                SecureLicense existingLicense = cacheByType[computerUniqueKey] as SecureLicense;
                if (existingLicense != null && existingLicense != theLicense)
                    existingLicense.Dispose();
                if (existingLicense != theLicense)
                    cacheByType[computerUniqueKey] = theLicense;
            }

            if (context.UsageMode == LicenseUsageMode.Designtime)
                context.SetSavedLicenseKey(context.usageScope, theLicense.GetLicenseKey());

            theLicense.Limits.Increment();

            return theLicense;
        }

		/// <summary>
		/// Sets the active license for the duration of the grant and clears it in finally. The
		/// license is made read-only, and its limits decide the result. The E_CouldNotGrant entry
		/// is recorded only when the limits refuse; a success sets the start date, fills the plugin
		/// caches and fires OnGranted.
		/// </summary>
		private static ValidationResult Grant(LicenseRequest context, SecureLicense lic)
		{
			context.SetActiveLicense(lic);
			try
			{
				ValidationRecord logEntry = new ValidationRecord("E_CouldNotGrant", lic, null, ErrorSeverity.High);

				if (!lic.readOnly)
					((IChange)lic).MakeReadOnly();

				context.OnValidationStarted(lic);

				ValidationResult result = lic.Limits.Granted(context);
				if (result != ValidationResult.Valid)
				{
					context.RecordFailure(logEntry);
					return result;
				}

				lic.SetStartDate();
				lic.InitializePluginCaches(context, false);

				context.OnGranted();
				return ValidationResult.Valid;
			}
			finally
			{
				context.SetActiveLicense(null);
			}
		}

		#endregion // Validation Methods

		/// <summary>
		/// Adds a directory only when the path is non-blank, has no '*', does not start with the
		/// temp path (case-insensitive), exists, and is not already in the list. Relative paths are
		/// resolved against the application base directory, and every exception is swallowed.
		/// </summary>
		private static void AddPackedContext(StringCollection folders, string path)
		{
			if (path == null || path.Trim().Length == 0 || path.IndexOf('*') != -1)
				return;

			try
			{
				string temp = System.IO.Path.GetTempPath();
				if (String.Compare(path, 0, temp, 0, temp.Length, true) == 0)
					return;

				string fullPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
				if (path.StartsWith("file:"))
				{
					int lastIndex = path.IndexOf("/");
					if (lastIndex == -1)
						lastIndex = path.IndexOf("\\");

					if (path.Length > 1)
					{
						if (path[lastIndex + 1] == '/' || path[lastIndex + 1] == '\\')
						{
							lastIndex++;
						}
					}

					fullPath = path.Substring(lastIndex + 1);
				}
				if (fullPath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) > -1)
					fullPath =
						fullPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
				// A trailing separator is trimmed before the existence check and the comparison,
				// so a path with a trailing separator and one without do not both get added.
				if (fullPath.EndsWith(new String(System.IO.Path.DirectorySeparatorChar, 1)))
					fullPath = fullPath.Substring(0, fullPath.Length - 1);
				if (!System.IO.Directory.Exists(fullPath))
					return;

				fullPath = System.IO.Path.GetFullPath(fullPath);

				foreach (string folder in folders)
				{
					if (String.Compare(folder, fullPath, true, CultureInfo.InvariantCulture) == 0)
						return;
				}

				folders.Add(fullPath);
			}
			catch { }
		}

		/// <summary>
		/// Gets license files in a given folder, including isolated storage.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static StringCollection LookupLicenseFiles(string path)
		{
			// The results are ordered as follows: isolated-storage entries first, each prefixed
			// with isolated: and inserted at index 0, so they appear in reverse of enumeration
			// order; then the *.LIC files of the folder, each replaced by its cached copy when
			// that copy exists.
			StringCollection licenses = new StringCollection();
			licenses.AddRange(System.IO.Directory.GetFiles(path, "*.LIC"));
			for (int i = 0; i < licenses.Count; i++)
			{
				string lic = licenses[i];
				string cached = LicenseFile.GetCachedCopyPath(lic);
				if (System.IO.File.Exists(cached))
					licenses[i] = cached;
			}

			try
			{
				using (System.IO.IsolatedStorage.IsolatedStorageFile storage = LicenseFile.SaveFileToAppData())
				{
					// Isolated storage is consulted for the folder's parent directory, as returned
					// by GetDirectoryName, and only when that directory is reported valid. Any
					// failure here is ignored.
					string isolatedPattern = System.IO.Path.Combine(LicenseFile.AppDataSubfolder(System.IO.Path.GetDirectoryName(path)), "*.LIC");

					if (LicenseFile.IsAppDataValid(System.IO.Path.GetDirectoryName(path)))
					{
						foreach (string file in storage.GetFileNames(isolatedPattern))
						{
							string fullPath = System.IO.Path.Combine(path, file);
							// A plain path that is also in isolated storage is removed, so it is
							// listed only once, with the isolated: form.
							if (licenses.Contains(fullPath))
								licenses.Remove(fullPath);

							licenses.Insert(0, "isolated:" + fullPath);
						}
					}
				}
			}
			catch { }

			// Keeps only names ending in .lic or .lic.xml, compared without case. Removing an item
			// decrements i so the item that moves into that slot is still checked.
			for (int i = 0; i < licenses.Count; i++)
			{
				string name = licenses[i].ToLower(CultureInfo.InvariantCulture);
				if (!name.EndsWith(".lic") && !name.EndsWith(".lic.xml"))
				{
					licenses.RemoveAt(i);
					i--;
				}
			}
			return licenses;
		}

		/// <summary>
		/// Returns the first license that ValidateLicense accepts, or null. When isLazy is false
		/// and delayLicenses is given, non-immediate licenses are only collected. When isLazy is
		/// true, non-immediate trials are checked after the others. Revoked licenses, bad
		/// signatures, wrong types and disabled trials are skipped.
		/// </summary>
		private static SecureLicense ValidateLicenses(LicenseRequest context, System.Collections.ICollection licensesIn, bool isLazy, ArrayList delayLicenses)
		{
			if (context.SearchStopped)
			{
				return null;
			}
			SecureLicenseCollection lc = licensesIn as SecureLicenseCollection;

			ArrayList successful = new ArrayList();

			context.SetActiveLicense(null);


            // The tried-file list lives on the request, so within one request each license file
            // location is searched at most once. RetryValidation clears it to allow another
            // search.
            StringCollection triedLicenses = context.customData["TriedLicenseFiles"] as StringCollection;

			if (triedLicenses == null)
			{
				triedLicenses = new StringCollection();
				context.customData["TriedLicenseFiles"] = triedLicenses;
			}

			if (lc != null)
			{
				// Already looked through this license.
				if (triedLicenses.Contains(lc._licenseFile._location))
					return null;
				else
					triedLicenses.Add(lc._licenseFile._location);


				context.RegisterLicenseFile(lc.LicenseFile);

				// A copy that has an original location is compared with that original. A missing
				// original is accepted only for an .ldat path that either matches the embedded
				// file's path (case-insensitive) or belongs to an enterprise runtime.
				string originalPath = lc.LicenseFile.OriginalLocation;
				if (originalPath != null)
				{
					try
					{
						LicenseFile original = null;
						if (!System.IO.File.Exists(originalPath))
						{
							if (!originalPath.EndsWith(".ldat"))
								return null;

							original = LoadLicenseFile(context.usageScope);
							if ((original == null || String.Compare(original.FilePath, originalPath, true) != 0) && !RuntimeEnvironment.IsEnterprise())
								return null;
						}
						else
						{
							original = new LicenseFile(originalPath, false);
						}

						// Use the original file when it was changed after this copy was made.
						if (original.Id != lc.LicenseFile.Id || original.LastModified > lc.LicenseFile.LastModified)
						{
							// When the original has a different Id or a later modification time,
							// it is used instead, and its location is also checked against the
							// tried list.
							context.OnErrorOccurred("E_OriginalUpdated", original, null, ErrorSeverity.Moderate, originalPath);
							lc = original.MainLicense;
							if (triedLicenses.Contains(lc._licenseFile._location))
								return null;
							triedLicenses.Add(lc._licenseFile._location);
						}
						else
						{
							// The original is disposed only when the copy is kept. In the other
							// branch the original's main license is used from here on.
							original.Dispose();
						}
					}
					catch (Exception ex)
					{
						context.OnErrorOccurred(null, lc, ex, ErrorSeverity.High);
						return null;
					}
				}

				// Narrows the file down to the licenses for the requested type's full name. If
				// there are none, the error names both the type and the product.
				licensesIn = lc.LicenseFile.GetComponentLicenses(context.usageScope.FullName);
				if (licensesIn.Count == 0)
				{
					context.OnErrorOccurred("E_NoComponentInLicense", lc, null, ErrorSeverity.Moderate, context.usageScope.FullName, lc.LicenseFile.Product);
					return null;
				}
			}

			foreach (SecureLicense lic in licensesIn)
			{
				if (context.SearchStopped)
				{
					return null;
				}

				if (!lic.IsRevoked)
				{
					context.SetActiveLicense(null);

					// Only Valid2 passes. Invalid is reported as a corrupt signature, and any
					// other state is reported as a license for a different product.
					SignatureState hasValidFormat = context.ValidateData(lic);
					if (hasValidFormat != SignatureState.Valid2)
					{
						if (hasValidFormat == SignatureState.Invalid)
						{
							context.OnErrorOccurred("E_InvalidSignature", lic, null, ErrorSeverity.Corruption, lic.LicenseId, lic.LicenseFile.Product);
						}
						else
						{
							context.OnErrorOccurred("E_DifferentProduct", lic, null, ErrorSeverity.Moderate, context.usageScope.FullName, lic.LicenseFile.Product);
						}
					}
					else if (context.MatchesLicenseType(lic))
					{
						if (lic.IsTrial)
						{
							// Trials are skipped, not failed, when trials are disabled globally or
							// the request is portable.
							if (LicenseFlags.DisableTrials || context.Misc.IsPortable)
							{
								context.OnErrorOccurred("E_SkipTrial", lic, null, ErrorSeverity.Moderate, lic, lic.LicenseFile.Product);
								continue;
							}
						}

						// Example: in the first pass of Validate (isLazy false, delayLicenses
						// set), a non-immediate license is moved to delayLicenses, while an
						// immediate one is validated now. With isLazy true and a list given, as
						// GetSuggestedLicense does, a non-immediate trial goes to successful.
						if (!isLazy || lic.IsTrial)
						{
							if (delayLicenses != null && !lic.IsImmediate)
							{
								if (isLazy && lic.IsTrial)
								{
									successful.Add(lic);
									continue;
								}

								delayLicenses.Add(lic);
								continue;
							}
						}

						if (lic.IsTrial && isLazy && !lic.IsImmediate)
						{
							successful.Add(lic);
						}
						else
						{
							SecureLicense output = ValidateLicense(lic, context, true);

							if (output != null)
							{
								return output;
							}
						}
					}
				}
			}

			// Non-immediate trials collected in the lazy pass are tried last, in the order they
			// were found, until one is accepted or the search is stopped.
			if (isLazy && successful.Count > 0)
			{
				foreach (SecureLicense lic in successful)
				{
					if (context.SearchStopped)
					{
						break;
					}
					SecureLicense output = ValidateLicense(lic, context, true);

					if (output != null)
					{
						return output;
					}
				}
			}

			context.SetActiveLicense(null);

			return null;
		}

		/// <summary>
		/// Returns the license only when its Validate result is Valid and the request's IsChecked
		/// value, read before validation, was true. Otherwise a Retry result or a known correct
		/// license file leads to RetryValidation. Exceptions are logged and give null.
		/// </summary>
		private static SecureLicense ValidateLicense(SecureLicense lic, LicenseRequest context, bool isValidFormat)
		{
			bool wasActive = false;
			try
			{
				if (context.ShouldSkip(lic))
				{
					return null;
				}

				if (lic.IsRevoked)
				{
					return null;
				}

				context.SetActiveLicense(lic);

				bool checkRevocationAndHashing = context.IsChecked();

				SignatureState hasValidFormat;
				// Callers that have already checked the signature pass true, so this check is not
				// repeated.
				if (!isValidFormat)
				{
					hasValidFormat = context.ValidateData(lic);
					if (hasValidFormat != SignatureState.Valid2)
					{
						if (hasValidFormat == SignatureState.Invalid)
						{
							context.OnErrorOccurred(
								"E_InvalidSignature",
								lic,
								null,
								ErrorSeverity.Corruption,
								lic.LicenseId, lic.LicenseFile.Product);
						}
						else
						{
							context.OnErrorOccurred(
								"E_DifferentProduct",
								lic,
								null,
								ErrorSeverity.Moderate,
								context.usageScope.FullName, lic.LicenseFile.Product);
						}
						return null;
					}
				}

				// The reader delay count is decremented before Validate and, because of wasActive,
				// incremented again in finally only if the decrement happened, so the count stays
				// balanced when validation throws.
				wasActive = true;
				context.Misc.LicenseValues.DecrementReaderDelayCount();

				ValidationResult valid = lic.Validate(context);
				if (valid == ValidationResult.Valid)
				{
					if (checkRevocationAndHashing)
						return lic;
				}

				if (context.CorrectLicenseFile != null || valid == ValidationResult.Retry)
				{
					return RetryValidation(context);
				}

			}
			catch (Exception ex)
			{
				RuntimeEnvironment.LogError(ex.ToString(), context, true);
			}
			finally
			{
				context.SetActiveLicense(null);
				if (wasActive)
					context.Misc.LicenseValues.IncrementReaderDelayCount();
			}

			return null;
		}

		/// <summary>
		/// Chooses a route for another attempt. With neither NeededLicense nor CorrectLicenseFile
		/// set, FirstLicenseTested is validated again, with its signature checked. With
		/// NeededLicense set, that license is validated. Otherwise the correct file is searched in
		/// two passes, as Validate does, and unlocked on success.
		/// </summary>
		private static SecureLicense RetryValidation(LicenseRequest context)
		{
			context.RetryCount++;
			// Retries can nest through ValidateLicense. When this throws inside ValidateLicense,
			// that method logs it and returns null. When it throws from a direct ResolveLicense
			// call, it reaches the caller.
			if (context.RetryCount > MAX_RETRIES)
				// This is basically a failsafe that should never happen.
				throw new SecureLicenseException("E_RetriedTooManyTimes");

			// Lets license files that were already searched in this request be searched again.
			context.customData.Remove("TriedLicenseFiles");
			if (context.NeededLicense == null && context.CorrectLicenseFile == null)
			{
				return ValidateLicense(context.FirstLicenseTested, context, false);
			}
			else
			{
				if (context.NeededLicense != null)
				{
					if (context.NeededLicense.FullTrialReset)
					{
						// For a full trial reset, RequireOnline is turned off only for this one
						// validation, and the finally block restores the caller's value.
						bool locked = context.Misc.RequireOnline;
						try
						{
							context.Misc.RequireOnline = false;
							return ValidateLicense(context.NeededLicense, context, false);
						}
						finally
						{
							context.Misc.RequireOnline = locked;
						}
					}
					else
						return ValidateLicense(context.NeededLicense, context, false);
				}
				else
				{
					ArrayList delayLicenses = new ArrayList();
					LicenseFile newLicense = context.CorrectLicenseFile;
                    SecureLicense returnedLicense = ValidateLicenses(context, newLicense.MainLicense, false, delayLicenses);
					if (returnedLicense == null)
					{
						returnedLicense = ValidateLicenses(context, delayLicenses, true, null);
					}
					if (returnedLicense != null)
					{
						returnedLicense.LicenseFile.UnlockLicense(context, true);
					}

					return returnedLicense;
				}
			}
		}

		/// <summary>
		/// Used when a request already knows which license or file it needs. The result goes
		/// through AcceptLicense, so it is granted and cached like any other license.
		/// </summary>
		internal static SecureLicense ResolveLicense(LicenseRequest context)
		{
			SecureLicense sl = RetryValidation(context);
			return AcceptLicense(context, sl);
		}

		/// <summary>
		/// Gets the license file embedded as a resource for a type.
		/// </summary>
		/// <param name="type">The type being requested.</param>
		/// <returns>The license file, or null when none is found.</returns>
		public static LicenseFile LoadLicenseFile(Type type)
		{
			// The resource name is Enterprise.lic on an enterprise runtime and runtime.lic
			// otherwise. When the type has no such resource, the result is null.
			string path = null;
			string lic = "runtime.lic";
			if ( RuntimeEnvironment.IsEnterprise() )
			{
				lic = "Enterprise.lic";
			}

			PriradorTraceProvider.Trace("VLM monitoring: Uses lic file " + lic);
			using (Stream stm = HostEnvironment.GetResource(type, lic, out path))
			{
				if (stm != null)
				{
					LicenseFile lic2 = new LicenseFile();
					lic2.Read(stm);
					lic2.FindChildLicenses();

					// The LicenseFile is stored in the same folder as the compiled assembly.
					string filePath = null;
					// At design time the .ldat path is built from the path that the type
					// resolution service reports for the assembly. Otherwise it is the assembly
					// CodeBase's local path with .ldat appended.
					if (LicenseManager.CurrentContext != null)
					{
						ITypeResolutionService resolution = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
						if (resolution != null)
						{
							string refPath = resolution.GetPathOfAssembly(type.Assembly.GetName());
							if (refPath != null)
								filePath = System.IO.Path.Combine(refPath, type.Assembly.GetName().Name + ".ldat");
						}
					}

					if (filePath == null)
						filePath = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";

					lic2._location = filePath;
					string cacheFile = LicenseFile.GetCachedCopyPath(filePath);
					// If the .ldat file exists, should be saved, or has a cached copy, it is
					// loaded and wins unless the embedded file is strictly newer; equal times
					// favor the .ldat.
					if (System.IO.File.Exists(filePath) || LicenseFile.ShouldSave(filePath) || System.IO.File.Exists(cacheFile) )
					{
						LicenseFile lic1 = new LicenseFile(filePath, true);
						lic1.FindChildLicenses();
						if (lic2.LastModified <= lic1.LastModified )
							return lic1;
					}
					return lic2;
				}
			}

			return null;
		}

		/// <summary>
		/// Walks the stack from frame 3 to find the calling assembly, skipping this library,
		/// mscorlib, System assemblies and the requested type's own assembly. It then looks that
		/// assembly's compiled .licenses table up for the requested type. Missing frames or a
		/// dynamic assembly give null, and every null result is reported at Low severity.
		/// </summary>
		private static SecureLicense GetCompiledLicense(LicenseRequest context, ArrayList reusedLicenses)
		{
			if (context == null)
				return null;
			Guard.NotNull(reusedLicenses, "delayLicenses");

			StackTrace stack = new StackTrace(3, false);

			Assembly asm = null;
			SecureLicense lic = null;

			try
			{
				// Find the first calling assembly outside the system libraries.
				for (Int32 i = 0; i < stack.FrameCount; i++)
				{
					StackFrame frame = stack.GetFrame(i);
					MethodBase method = frame.GetMethod();
					if (method == null)
						return null;
					Type type = method.DeclaringType;
					if (type == null || type.Assembly == null)
						return null;

					asm = method.DeclaringType.Assembly;
					if (asm != typeof(SecureLicense).Assembly && asm != typeof(object).Assembly)
					{
						if (asm is System.Reflection.Emit.AssemblyBuilder)
							return null;
						String fullName = asm.FullName;
						if (fullName.StartsWith("System.") || fullName.StartsWith("mscorlib")
							|| fullName.StartsWith("System,") || asm == context.usageScope.Assembly)
							continue;
						break;
					}
				}

				if (asm == null)
					return null;

				Hashtable list = null;
				Object listObj;
				// Takes the file name from the last segment of CodeBase and URL-decodes it. For
				// example, .../My%20Lib.dll gives My Lib.dll, so the resource looked for is My
				// Lib.dll.licenses and the expected key is MY LIB.DLL.
				String assemblyPath = HttpUtility.UrlDecode(asm.CodeBase.Substring(asm.CodeBase.LastIndexOf('/') + 1));

				// Load the list of all .licenses available in this assembly.
				listObj = resolvers[asm.CodeBase];
				list = listObj as Hashtable;
				if (list == null)
				{
					// The marker object records an earlier miss, so the assembly is not searched
					// again.
					if (listObj != null)
						return null;

					lock (SyncRoot)
					{
						if (list == null)
						{
							string resourcePath;
							Stream s = HostEnvironment.FindResource(context.usageScope, assemblyPath + ".licenses", true, out resourcePath);

							if (s == null)
							{
								// Remember that this assembly has no .licenses resource.
								resolvers[asm.CodeBase] = new Object();
								return null;
							}

							try
							{
								list = GetResourceList(s, assemblyPath.ToUpper(CultureInfo.InvariantCulture));

								// A mismatched key or an unreadable table also stores the marker,
								// so only assemblies with a matching table are cached with their
								// list.
								resolvers[asm.CodeBase] = (list == null) ? new Object() : list;
							}
							finally
							{
								s.Close();
							}

							if (list == null)
								return null;
						}
					}
				}

				// Some classes are stored in a different case, so a fuzzy search for a
				// match is required.
				string customLicensePath = list[context.usageScope.AssemblyQualifiedName] as string;
				if (customLicensePath == null)
				{
					customLicensePath = TypeLocateFuzzyKey(list, context.usageScope.AssemblyQualifiedName);
				}
				
				if (customLicensePath == null)
					return null;

				LicenseFile compiledFile = new LicenseFile();
				compiledFile.Read(customLicensePath);
				// The location combines the assembly's local path, .licenses, and the hex hash of
				// the type's qualified name, so each type compiled into one assembly gets its own
				// file path.
				compiledFile._location = new Uri(asm.CodeBase).LocalPath + ".licenses."
				+ HashCalculator.Hash(context.usageScope.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);

				if (System.IO.File.Exists(compiledFile.FilePath) || LicenseFile.ShouldSave(compiledFile.FilePath))
					compiledFile.Save(compiledFile.FilePath, true);
				else compiledFile.FindChildLicenses();
				lic = ValidateLicenses(context, compiledFile.MainLicense, false, reusedLicenses);
			}
			finally
			{
				if ( lic == null )
					context.OnErrorOccurred("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
			}
			return lic;
		}

		/// <summary>
		/// Compares keys without their version and without case, and returns the first match in the
		/// table's enumeration order.
		/// </summary>
		private static String TypeLocateFuzzyKey(Hashtable list, String matchKey)
		{
			matchKey = RemoveVersionFromAssemblyQualifiedName(matchKey);

			foreach (String key in list.Keys)
			{
				if (String.Compare(RemoveVersionFromAssemblyQualifiedName(key), matchKey, true, CultureInfo.InvariantCulture) == 0)
				{
					return list[key] as string;
				}
			}
			return null;
		}

		private static String RemoveVersionFromAssemblyQualifiedName(String matchKey)
		{
			int verIndex = matchKey.IndexOf("Version=");
			if (verIndex == -1)
				return matchKey;

			int comma = matchKey.IndexOf(',', verIndex);
			if (comma == -1)
				return matchKey.Substring(0, verIndex - 2);

			return matchKey.Remove(verIndex - 2, comma - verIndex + 2);
		}

		/// <summary>
		/// Expects an object array whose first item is a string equal to key (an ordinal
		/// comparison) and whose second item is the license table. Any other shape gives null.
		/// </summary>
		private static Hashtable GetResourceList(Stream stm, String key)
		{
			BinaryFormatter fmt = new BinaryFormatter();
			// The binder limits which types the formatter may create; any other type ends
			// deserialization with a SerializationException.
			fmt.Binder = new LicenseListBinder();
			Object value = fmt.Deserialize(stm);

			// The first item is the key used to determine if the .licenses
			// was compiled for the main project.
			Object[] boxedList = value as Object[];
			if (boxedList != null && boxedList[0] is string && (string)boxedList[0] == key)
				return boxedList[1] as Hashtable;

			return null;
		}

		#region Diagnostics

		/// <summary>
		/// Gets a human-readable display of system information and detailed Assembly data.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static string GetSystemReport()
		{
			// Builds two headed sections, system information and the loaded assemblies, each
			// heading underlined with dashes and followed by a blank line.
			StringBuilder str = new StringBuilder();
			str.Append(LicenseMessages.GetString("M_SystemInfo"));
			str.Append(Environment.NewLine);
			str.Append("--------------------------------------------------");
			str.Append(Environment.NewLine);
			str.Append(Environment.NewLine);
			str.Append(HostEnvironment.GetSystemInfo());
			str.Append(Environment.NewLine);
			str.Append(Environment.NewLine);
			str.Append(LicenseMessages.GetString("M_Assemblies"));
			str.Append(Environment.NewLine);
			str.Append("--------------------------------------------------");
			str.Append(Environment.NewLine);
			str.Append(Environment.NewLine);
			str.Append(HostEnvironment.GetAssemblies());

			return str.ToString();
		}
		#endregion
		
		#region Cache Management

		/// <summary>
		/// TryEnter only probes the lock. If another thread holds it, the clear is queued on an
		/// asynchronous delegate and this call returns before it happens. If this thread already
		/// holds it, the monitor is reentrant, so the clear runs inline.
		/// </summary>
		public static void ClearCache()
		{
			if (!Monitor.TryEnter(SecureLicenseProvider.SyncRoot))
			{
				MethodInvoker del = new MethodInvoker(ClearCacheCore);
				del.BeginInvoke(null, null);
				return;
			}

			Monitor.Exit(SecureLicenseProvider.SyncRoot);

			ClearCacheCore();
		}

		private static void ClearCacheCore()
		{
			ArrayList flushed = new ArrayList();
			lock (SyncRoot)
			{
				// Enumerating a Hashtable yields DictionaryEntry items, which is the form
				// MaintainCache expects. The licenses are disposed after the lock is released.
				flushed.AddRange(cacheByType);
				cacheByType.Clear();
			}

			MaintainCache(flushed);
		}

		/// <summary>
		/// Uses the same TryEnter hand-off as ClearCache, with the type passed to the asynchronous
		/// delegate.
		/// </summary>
		public static void ClearCacheForType(Type type)
		{
			if (!Monitor.TryEnter(SecureLicenseProvider.SyncRoot))
			{
				TypeValidationAction del = new TypeValidationAction(ClearCacheInner);
				del.BeginInvoke(type, null, null);
				return;
			}

			Monitor.Exit(SecureLicenseProvider.SyncRoot);

			ClearCacheInner(type);
		}

		private static void ClearCacheInner(Type type)
		{
			if (type == null)
				return;

			// These keys are set up to store a product-specific, product-general,
			// or a complete wildcard flag.
			string typeNameKeyFancy, typeNameKeyCompressed;
			string assemblyKey = AssemblyIdentity.GetKey(type.Assembly);
			typeNameKeyFancy = assemblyKey + type.FullName;
			typeNameKeyCompressed = assemblyKey + assemblyKey + ".*";

			string typeName = type.FullName;
			// Track by key name rather than value.
			ArrayList removedKeys = new ArrayList();
			lock (SyncRoot)
			{
				string key;
				foreach (DictionaryEntry entry in cacheByType)
				{
					key = entry.Key as string;
					if (key.StartsWith(typeName) || key.StartsWith(typeNameKeyFancy)
						|| key.StartsWith(typeNameKeyCompressed))
					{
						removedKeys.Add(entry);
					}
				}

				// Entries are removed in a second loop because a Hashtable cannot be changed while
				// it is being enumerated.
				foreach (DictionaryEntry entry in removedKeys)
				{
					cacheByType.Remove(entry.Key);
				}
			}

			MaintainCache(removedKeys);
		}

		/// <summary>
		/// For each evicted entry, the license is uncached, every validation it tracks receives a
		/// delayed E_CacheReset failure, and the license is disposed. The tracked list is copied
		/// and cleared under the lock, and the copy is what gets notified.
		/// </summary>
		private static void MaintainCache(ArrayList removedKeys)
		{
			foreach (DictionaryEntry entry in removedKeys)
			{
				SecureLicense lic = entry.Value as SecureLicense;

				lic.Uncache();

				if (lic.trackedValidations != null)
				{
					ArrayList trackedValidations = new ArrayList();
					lock (SyncRoot)
					{
						trackedValidations.AddRange(lic.trackedValidations);
						lic.trackedValidations.Clear();
					}
					foreach (LicenseRequest context in trackedValidations)
					{
						context.OnDelayedValidationFailed(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
					}
				}

				lic.Dispose();
			}
		}

		/// <summary>
		/// Uses the same TryEnter hand-off as ClearCache, so an eviction requested while another
		/// thread validates happens later on a delegate.
		/// </summary>
		public static void RemoveLicense(SecureLicense license)
		{
			if (!Monitor.TryEnter(SecureLicenseProvider.SyncRoot))
			{
				LicenseReleaseAction del = new LicenseReleaseAction(InvalidateInner);
				del.BeginInvoke(license, null, null);
				return;
			}

			Monitor.Exit(SecureLicenseProvider.SyncRoot);

			InvalidateInner(license);
		}

		private static void InvalidateInner(SecureLicense license)
		{
			// Track by key name rather than value.
			ArrayList removedKeys = new ArrayList();
			lock (SyncRoot)
			{
				SecureLicense lic;
				foreach (DictionaryEntry entry in cacheByType)
				{
					lic = entry.Value as SecureLicense;
					// && binds tighter than ||, so an entry matches when product and file path are
					// both equal, or when the license id alone is equal.
					if (lic.Product == license.Product && lic.LicenseFile.FilePath == license.LicenseFile.FilePath
						|| lic.LicenseId == license.LicenseId
						)
					{
						removedKeys.Add(entry);
					}
				}
				foreach (DictionaryEntry entry in removedKeys)
				{
					cacheByType.Remove(entry.Key);
				}
			}

			MaintainCache(removedKeys);
		}

		#endregion

		/// <summary>
		/// Looks for the type-specific key first, then the assembly-wide .* key, both with the same
		/// user-attributes prefix that AcceptLicense uses. A cached license without a Consumer is
		/// ignored. A hit is accepted again, and if that fails or throws, the license is disposed
		/// and the last key tried is removed.
		/// </summary>
		private static SecureLicense GetCachedLicense(LicenseRequest context)
		{
			SecureLicense license = null;
			string nonPostbackHash = null;
			String cacheKey = null;
			StringBuilder knownKeySuffix = new StringBuilder();

			nonPostbackHash = context.userAttributes != null ? AssemblyIdentity.GetKey(context.userAttributes.GetType().Assembly) : null;
			cacheKey = nonPostbackHash + context.usageScope.FullName;

			lock (SyncRoot)
			{
				license = cacheByType[cacheKey] as SecureLicense;

				if (license == null)
				{
					license = cacheByType[cacheKey + knownKeySuffix.ToString()] as SecureLicense;
				}

				if (license == null)
				{
					// Does a cached Assembly-Wide license exist.
					cacheKey = nonPostbackHash + AssemblyIdentity.GetKey(context.usageScope.Assembly) + ".*";

					license = cacheByType[cacheKey] as SecureLicense;
					if (license == null)
					{
						license = cacheByType[cacheKey + knownKeySuffix.ToString()] as SecureLicense;
					}
				}
			}
			if (license == null || license.Consumer == null)
				return null;
			
			try
			{
				SecureLicense useLicense = AcceptLicense(context, license);
				if (useLicense == null)
				{
					license.IsCached = false;
					license.Dispose();
					cacheByType.Remove(cacheKey);
				}
				return useLicense;
			}
			catch
			{
				lock (SyncRoot)
				{
					license.IsCached = false;
					license.Dispose();
					cacheByType.Remove(cacheKey);
				}
			}
			return null;
		}

		/// <summary>
		/// Registers a license as a suggestion for a given type.
		/// </summary>
		/// <param name="type">The type to register the license for.</param>
		/// <param name="license">The license to register.</param>
		public static void RegisterLicense(Type type, SecureLicense license )
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (license == null)
				throw new ArgumentNullException("license");
			string Key = type.FullName;
			List<SecureLicense> sharedLicenses;
			if (!suggestionCache.TryGetValue(Key, out sharedLicenses))
			{
				// The list is created at most once per key even when two threads register at the
				// same time.
				lock (SyncRoot)
				{
					// Check again in case it changed between attempts to lock.
					if (!suggestionCache.TryGetValue(Key, out sharedLicenses))
					{
						sharedLicenses = new List<SecureLicense>();
						suggestionCache[Key] = sharedLicenses;
					}
				}
			}
			sharedLicenses.Insert(0,license);
		}

		/// <summary>
		/// Validates the suggestions in lazy mode, so non-immediate trials collected there go to
		/// reuse or are tried last. Both a missing entry and a failed search are reported with the
		/// suggestion-cache message.
		/// </summary>
		private static SecureLicense GetSuggestedLicense(LicenseRequest context, ArrayList reuse)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			Type type = context.usageScope;
			String Key = type.FullName;
			List<SecureLicense> cachedLicenses;
			if (!suggestionCache.TryGetValue(Key, out cachedLicenses))
			{
				context.OnErrorOccurred("E_NoLicensesFound", null, null, ErrorSeverity.Moderate, LicenseMessages.GetString("M_SuggestionCache"));
				return null;
			}

			SecureLicense answer = ValidateLicenses(context, cachedLicenses, true, reuse);
			if (answer == null)
				context.OnErrorOccurred("E_NoLicensesFound", null, null, ErrorSeverity.Moderate, LicenseMessages.GetString("M_SuggestionCache"));
			return answer;
		}

		/// <summary>
		/// Provides an appropriate license for a given type.
		/// </summary>
		/// <param name="context">The license context.</param>
		/// <param name="type">The type for which a license is being requested.</param>
		/// <returns>An appropriate license to use the given component.</returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
            return Validate(instance, type, null, context, new StackTrace(1, false));
		}

		/// <summary>
		/// Registers a custom license processor.
		/// </summary>
		/// <param name="asm">The assembly that the processor is registered for.</param>
		/// <param name="type">The signature algorithm being replaced.</param>
		/// <param name="processor">The object processing the algorithm.</param>
		/// <param name="methodName">The name of the method in processor.</param>
		/// <param name="resourcePath">A label stored with the processor.</param>
		public static void RegisterProcessor(Assembly asm, CodeAlgorithm type, object processor, string methodName, String resourcePath)
		{
			Guard.NotNull(asm, "asm");
			Guard.NotNull(processor, "processor");
			Guard.NotNull(methodName, "methodName");
			Guard.VerifyAssembly(asm);

			String key = asm.FullName + ":" + type.ToString();
			lock (SyncRoot)
			{
				if (processors[key] != null)
				{
					throw new SecureLicenseException("E_ProcessorAlreadyRegistered");
				}
				SecureLicenseProvider.ProcessorRegistration info = new SecureLicenseProvider.ProcessorRegistration();

				info.ProcessorAssembly = asm;		// The assembly the processor is registered for.
				info.Algorithm = type;		// The signature algorithm being replaced.
				info.Processor = processor; // The object processing the algorithm.
				info.MethodName = methodName; // The method name
				info.Label = resourcePath;

				info.Method = processor.GetType().GetMethod(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

				if (info.Method == null)
				{
					throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);
				}

				processors[key] = info;
			}
		}

		/// <summary>
		/// The lookup uses the requested type's assembly, so only processors registered for that
		/// assembly apply. Returns null when none is registered.
		/// </summary>
		internal static ProcessorRegistration GetProcessor(LicenseRequest context, CodeAlgorithm algorithmType)
		{
			Assembly asm = context.usageScope.Assembly;
			return processors[asm.FullName + ":" + algorithmType.ToString()] as SecureLicenseProvider.ProcessorRegistration;
		}

		#region Delegates

		/// <summary>
		/// These delegates let ClearCacheForType and RemoveLicense run their inner method through
		/// BeginInvoke when the lock is busy.
		/// </summary>
		private delegate void TypeValidationAction(Type type);
		private delegate void LicenseReleaseAction(SecureLicense license);

		#endregion

		#region Classes

		/// <summary>
		/// One queued event call. Because the Raise methods pass an explicit object array, the
		/// params parameter takes it as-is, and Flush hands it to DynamicInvoke as sender and event
		/// args.
		/// </summary>
		private struct DelayedInvocation
		{
			public LicenseRequest Context;
			public Delegate Handler;
			public Object[] Arguments;
			public DelayedInvocation(LicenseRequest context, Delegate del, params Object[] values)
			{
				this.Context = context;
				this.Handler = del;
				this.Arguments = values;
			}
		}

		/// <summary>
		/// Runs Validate on a ValidationWorkerBase worker with RunInBackground set. An exception is
		/// stored and exposed through Error instead of being thrown, and the license is exposed
		/// through Result.
		/// </summary>
		private class ValidationTask : ValidationWorkerBase
		{
			Object Consumer;
			Type Type;
			LicenseContext2 requestInfo;
			LicenseContext Context;
			StackTrace callStack;

			Exception e;
			SecureLicense value;
			public ValidationTask(Object instance, Type type,
				LicenseContext2 requestInfo, LicenseContext context, StackTrace callStack)
			{
				this.Consumer = instance;
				this.Type = type;
				this.requestInfo = requestInfo;
				this.Context = context;
				this.callStack = callStack;
				this.RunInBackground = true;
			}
			
			protected override void Do()
			{
				try
				{
					this.value = ZaltaVex.Licensing.v3.SecureLicenseProvider.Validate(Consumer, Type, requestInfo, Context, callStack);
				}
				catch (Exception ex)
				{
					this.e = ex;
				}
			}

			public Exception Error
			{
				get
				{
					return e;
				}
			}

			public SecureLicense Result
			{
				get
				{
					return value;
				}
			}
		}

		/// <summary>
		/// Runs ActivateLimits on a worker. The committed activations are written straight into the
		/// static IsAllowed_Activations, where the waiting ActivateLimits call reads them after
		/// Invoke returns.
		/// </summary>
		private class LibraryValidationTask : ValidationWorkerBase
		{
			Object Consumer;
			Type Type;
			LicenseContext2 requestInfo;
			SecureLicense license;
			StackTrace callStack;

			Exception e;
			bool value;
			public LibraryValidationTask(SecureLicense license, Object instance, Type type,
				LicenseContext2 requestInfo, StackTrace callStack)
			{
				this.license = license;
				this.Consumer = instance;
				this.Type = type;
				this.requestInfo = requestInfo;
				this.callStack = callStack;
				this.RunInBackground = true;
			}
			
			protected override void Do()
			{
				try
				{
					this.value = ZaltaVex.Licensing.v3.SecureLicenseProvider.ActivateLimits(license, Consumer, Type, requestInfo, callStack, out ZaltaVex.Licensing.v3.SecureLicenseProvider.IsAllowed_Activations);
				}
				catch (Exception ex)
				{
					this.e = ex;
				}
			}

			public Exception Error
			{
				get
				{
					return e;
				}
			}

			public bool IsValid
			{
				get
				{
					return value;
				}
			}
		}

		/// <summary>
		/// Filled by RegisterProcessor. Method is resolved once when the processor is registered.
		/// </summary>
		internal sealed class ProcessorRegistration
		{
			public Assembly ProcessorAssembly;

			public CodeAlgorithm Algorithm;

			public Object Processor;
			public String MethodName;
			public MethodInfo Method;
			public string Label;
			public ProcessorRegistration()
			{
			}
		}

		/// <summary>
		/// Lets the formatter create only the listed types, and only from an assembly whose name
		/// starts with mscorlib; anything else throws, which ends the deserialization.
		/// </summary>
		private sealed class LicenseListBinder : SerializationBinder
		{
			private static readonly string[] allowedTypes = new string[]
			{
				"System.Object[]",
				"System.String",
				"System.Collections.Hashtable",
				"System.Collections.CaseInsensitiveHashCodeProvider",
				"System.Collections.CaseInsensitiveComparer",
				"System.Globalization.CompareInfo",
				"System.OrdinalComparer",
				"System.CultureAwareComparer"
			};

			public override Type BindToType(string assemblyName, string typeName)
			{
				// The type name must match a listed name exactly, and the assembly name must be
				// non-null and start with mscorlib, compared without case.
				if (Array.IndexOf(allowedTypes, typeName) == -1
					|| assemblyName == null
					|| !assemblyName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase))
				{
					throw new SerializationException("Unexpected type in license resource: " + typeName);
				}

				// Resolves the type from the core library and throws if it is not found.
				return typeof(object).Assembly.GetType(typeName, true);
			}
		}

		#endregion
	}

	#endregion
}
