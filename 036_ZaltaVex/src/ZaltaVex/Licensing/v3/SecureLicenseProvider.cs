using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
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
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// This class resolves a ZaltaVex licensed component.
	/// </summary>
	internal sealed class SecureLicenseProvider : LicenseProvider
	{
		// Validated licenses, keyed by assembly identity and type name
		private static Hashtable licenseCache = new Hashtable();
		// Signals the background thread that there are queued event invocations
		private static AutoResetEvent workSignal = new AutoResetEvent(false);
		// Licenses registered for a type, keyed by the type's full name
		private static Dictionary<string, List<SecureLicense>> registeredLicenses = new Dictionary<string, List<SecureLicense>>();
		// A queue of event invocations that the background thread waits for
		private static Queue eventQueue;
		// An object used for locking to ensure single threaded access to validation
		public static readonly object syncRoot = new object();
		public static readonly object configLock = new object();
		// The context of the validation in progress
		private static LicenseSession currentContext;
		// Is the application domain unloading?
		private static bool isDomainUnloading = false;
		// Activation data of the last deactivation run on a worker thread
		private static string[] lastDeactivationData;
		// Compiled license tables, keyed by assembly code base
		private static Hashtable compiledLicenseTables = new Hashtable();
		// Registered code processors, keyed by assembly name and algorithm
		private static Hashtable processors = new Hashtable();

		// Events

		/// <summary>
		/// Occurs when a license could not be trusted.
		/// </summary>
		public static event LicenseEventHandler UntrustedLicense;
		internal static void RaiseValidating(LicenseSession context, ValidationEventArgs args)
		{
			if (UntrustedLicense != null)
			{
				// With a session, the handler runs later on the background thread. Without one, it
				// runs synchronously on the caller's thread.
				if (context != null)
					QueueInvocation(new EventInvocation(context, UntrustedLicense, null, args));
				else
					UntrustedLicense(null, args);
			}
		}

		private static void QueueInvocation(EventInvocation invocation)
		{
			// Multiple threads could potentially enter this at the same time, so the
			// queue and the background thread are created under a lock.
			if (eventQueue == null)
			{
				// This is a double-checked creation. Only the first caller starts the single
				// background thread, which runs for the life of the process and does not keep it
				// alive.
				lock (syncRoot)
				{
					if (eventQueue == null)
					{
						eventQueue = new Queue();

						// Create and run background thread
						Thread worker = new Thread(new ThreadStart(ProcessQueue));
						worker.IsBackground = true;
						worker.Start();
					}
				}
			}

			// More than 1024 pending invocations throw instead of growing the queue without limit.
			if (eventQueue.Count > 1024)
				throw new SecureLicenseException("E_ValidationOverflow");

			eventQueue.Enqueue(invocation);
			SecureLicenseProvider.workSignal.Set();
		}

		/// <summary>
		/// Occurs when a license activation failed.
		/// </summary>
		public static event LicenseEventHandler LicenseActivationFailure;
		internal static void RaiseValidated(LicenseSession context, ValidationEventArgs args)
		{
			if (LicenseActivationFailure != null)
			{
				if (context != null)
					QueueInvocation(new EventInvocation(context, LicenseActivationFailure, null, args));
				else
					LicenseActivationFailure(null, args);
			}
		}

		/// <summary>
		/// Occurs when an event occurs that would be worth logging.
		/// </summary>
		public static event LicenseEventHandler LicenseException;
		internal static void RaiseCacheCleared(ValidationEventArgs args)
		{
			if (LicenseException != null)
				LicenseException(null, args);
		}

		// The background thread
		private static void ProcessQueue()
		{
			while (true)
			{
				SecureLicenseProvider.workSignal.WaitOne(-1, false);

				// Several Set calls can collapse into one wake-up of the AutoResetEvent, so each
				// wake-up drains the whole queue.
				while (eventQueue.Count > 0)
				{
					EventInvocation invocation = (EventInvocation)eventQueue.Dequeue();

					// Invoke the handler through reflection
					invocation.Handler.DynamicInvoke(invocation.Arguments);
				}
			}
		}

		/// <summary>
		/// Occurs when the licensing system expected a license.
		/// </summary>
		public static event ContextEventHandler LicenseExpected;
		internal static void RaiseReporting(ޟ args)
		{
			if (LicenseExpected != null)
				LicenseExpected(null, args);
		}

		// Current licenses

		/// <summary>
		/// Determines whether a live subscriber is registered for the
		/// <see cref="UntrustedLicense"/> event.
		/// </summary>
		public static bool CanIgnoreFailures
		{
			get
			{
				if (UntrustedLicense == null)
					return false;

				foreach (Delegate handler in UntrustedLicense.GetInvocationList())
				{
					// A handler with no target is a static method and always counts as live. A
					// target held through a dead WeakReference is skipped.
					if (handler.Target == null)
					{
						if (handler.Method != null)
							return true;
					}
					else
					{
						object target = handler.Target;

						// The target may be held through a WeakReference
						WeakReference wr = target as WeakReference;
						if (wr != null)
						{
							if (!wr.IsAlive)
								continue;

							target = wr.Target;
						}

						if (target != null)
							return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Gets the context of the validation in progress.
		/// </summary>
		public static LicenseSession CurrentContext
		{
			get { return SecureLicenseProvider.currentContext; }
		}

		/// <summary>
		/// Gets an indication of whether or not the current application domain
		/// is unloading.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if the current application domain is unloading; otherwise, <c>false</c>.
		/// </value>
		public static bool IsAppDomainUnloading
		{
			get { return SecureLicenseProvider.isDomainUnloading; }
		}

		// Construct and event registrations

		static SecureLicenseProvider()
		{
			// Clear the cached licenses when the process, application domain or application exits.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnDomainExit);
			// Up to three of these events can fire. A second clear finds an empty cache and does
			// nothing.
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainExit);
			Application.ApplicationExit += new EventHandler(OnDomainExit);
		}

		private static void OnDomainExit(object sender, EventArgs e)
		{
			SecureLicenseProvider.isDomainUnloading = true;
			ClearCache();
		}

		public static SecureLicense Validate(object instance, Type type, ValidationOptions requestInfo)
		{
			return ValidateCore(instance, type, requestInfo, null, new StackTrace(1, false));
		}

		private static SecureLicense ValidateCore(object instance, Type type, ValidationOptions options, LicenseContext licenseContext, StackTrace stackTrace)
		{
			if (instance == null && type == null)
				throw new ArgumentNullException("instance");
			// Make sure we have the correct type
			if (type == null)
			{
				type = instance.GetType();
				// ASP.NET compiles a page into a generated subclass marked with
				// GeneratedCodeAttribute. Licensing must look at its base class, the type the
				// developer wrote.
				if (instance is System.Web.UI.Page)
				{
					// Check if this type has been compiled by ASP.NET (indicated by gen code attribute)
					if (Attribute.GetCustomAttribute(type.Assembly, typeof(GeneratedCodeAttribute)) != null)
						type = type.BaseType;     // The base type is the user created type
				}
			}

			// Section for atomic key reading and storing
			lock (syncRoot)
			{
				SecureLicense toReturn = null;
				ArrayList delay = new ArrayList();
				LicenseSession OldCon = null;
				LicenseSession NewCon = null;
				CultureInfo rescourceCulture = null;
				IntPtr dialogHandle = IntPtr.Zero;

				try
				{
					if (PlatformGuard.we)
						if (OSRecord.ThisMachine.Product > OSProduct.Windows7)
						{
							try { PlatformGuard.ޢ(ref dialogHandle); }
							catch { }
						}

					#region Setup context and error handling
					// Setup the license context info
					if (options != null)
						options.ހ();
					else
						options = new ValidationOptions { ލ = true };     // Defaults

					// Set the language to the value specified
					rescourceCulture = global::LicenseEnvironment.ކ();

					NewCon = new LicenseSession(licenseContext == null ? LicenseManager.CurrentContext : licenseContext, type, instance, options, stackTrace);
					OldCon = SecureLicenseProvider.currentContext;
					// The previous context is saved here and restored in finally, so a nested
					// validation returns the outer one intact.
					SecureLicenseProvider.currentContext = NewCon;
					LicenseContext2.InitProductInfo(NewCon, type);
					#endregion

					#region Phase 1: Registered license
					LicenseSession.ah_ = NewCon;
					if (PersistedStorage.IsPropertyExist(LicenseContext2.TargetServer, "PriradorSoftwareEnterpriseLicense"))
					{
						string lic = PersistedStorage.GetStringFromProperty(LicenseContext2.TargetServer, "PriradorSoftwareEnterpriseLicense");
						LicenseFile lf = new LicenseFile();
						lf.ޞ(lic);

						toReturn = CacheLicense(NewCon, SelectLicense(NewCon, lf.Licenses, false, delay));
						// The enterprise license is returned early only when these three options
						// are at their defaults and the Rhino check passes. A failed check is
						// logged and falls through to the next phases. Under non-default options,
						// the selected license stays in toReturn and skips the later phases.
						if (toReturn != null && !options.ޓ && string.IsNullOrEmpty(options.ޑ) && !options.ޒ)
						{
							try
							{
								var validator = new Rhino.Licensing.ރ(toReturn.SerialNumber, LicenseContext2.TargetServer);
								validator.Validate();
								return toReturn;
							}
							catch (Exception e)
							{
								NewCon.ޒ(e.Message, null, e);
								toReturn = null;
							}
						}
					}
					#endregion
					#region Phase 2: Elicense
					// Types whose name contains "ELicense" skip the per-assembly server license.
					if (toReturn == null)
						if (type.Name.Contains("ELicense") == false)
							if (PersistedStorage.IsPropertyExist(LicenseContext2.TargetServer, LicenseContext2.GetAssemblyMajorName()))
							{
								string lic = PersistedStorage.GetStringFromProperty(LicenseContext2.TargetServer, LicenseContext2.GetAssemblyMajorName());
								LicenseFile lf = new LicenseFile();
								lf.ޞ(lic);

								toReturn = CacheLicense(NewCon, SelectLicense(NewCon, lf.Licenses, false, delay));

								if (toReturn != null)
									return toReturn;
							}
					#endregion
					#region Phase 3: Application
					// See if we can find the lic file in the assembly
					if (toReturn == null)
					{
						try
						{
							LicenseFile lf = LoadLicenseFile(type);
							if (lf != null)
								toReturn = CacheLicense(NewCon, SelectLicense(NewCon, lf.Licenses, false, delay));
							else
								NewCon.ޑ("E_NoLicensesFound", null, null, ErrorSeverity.Low, ErrorMessages.ހ("M_CurrentAssembly"));
						}
						catch (Exception e)
						{
							NewCon.ޑ("E_NoLicensesFound", null, e, ErrorSeverity.High, ErrorMessages.ހ("M_CurrentAssembly"));
						}
					}
					#endregion
					#region Phase 4: Try delayed licenses
					// Licenses deferred in earlier phases (locked trials and developer licenses)
					// are considered only after every regular source has failed.
					if (toReturn == null)
					{
						// Check if there were some trials/edition locked developer licenses if all else fails
						toReturn = CacheLicense(NewCon, SelectLicense(NewCon, delay, true, null));
						if (toReturn != null)
							return toReturn;
					}
					#endregion
				}
				catch (Exception e)
				{
					// When a session exists, the exception is logged rather than rethrown. The
					// finally block then raises NoLicenseException carrying that log.
					toReturn = null;

					if (NewCon != null)
					{
						var errorFuture = NewCon.w_.an_;

						NewCon.ޑ("E_UnexpectedValidate", null, e, ErrorSeverity.High);
					}
					else
						throw;
				}
				finally
				{
					try
					{
						if (NewCon != null)
						{
							#region Clean up
							if (toReturn == null)
							{
								if (NewCon.t_)
									NewCon.ޑ("E_StoppedLooking", null, null, ErrorSeverity.Low);

								try
								{
									NewCon.ޘ();
								}
								catch
								{
								}
							}

							// Check if we are in developer mode and inform the user if so
							if (NewCon.w_.ކ && !NewCon.w_.އ)
							{
								if (global::LicenseEnvironment.bl_)
									NewCon.މ("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + ErrorMessages.ހ("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, ޚ.ހ, false);
							}

							try
							{
								NewCon.ބ();
							}
							catch
							{
							}
							#endregion
						}

						// The context and culture are restored before NoLicenseException is
						// thrown, so the caller never sees this session as current.
						SecureLicenseProvider.currentContext = OldCon;

						if (rescourceCulture != null)
						{
							try
							{
								global::LicenseEnvironment.ޅ(rescourceCulture);
							}
							catch
							{
							}
						}

						LicenseSession.ah_ = null;

						if (toReturn == null)
						{
							if (NewCon != null)
								throw new NoLicenseException(NewCon);
						}
					}
					finally
					{
						// The nested finally releases the dialog handle even when
						// NoLicenseException is thrown above.
						if (dialogHandle != IntPtr.Zero)
							PlatformGuard.ޣ(dialogHandle);
					}
				}

				return toReturn;
			}
		}

		/// <summary>
		/// Attempts to deactivate the license for the specified instance type
		/// and context information.
		/// </summary>
		/// <param name="license">The license.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="type">The type.</param>
		/// <param name="requestInfo">Information to identify the license.</param>
		/// <param name="activationData">The activation data.</param>
		public static bool TryDeactivate(SecureLicense license, object instance, Type type, ValidationOptions requestInfo, out string[] activationData)
		{
			return DeactivateCore(license, instance, type, requestInfo, new StackTrace(1, false), out activationData);
		}

		/// <summary>
		/// Attempts to deactivate the license for the specified instance type
		/// and context information.
		/// </summary>
		/// <param name="license">The license.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="type">The type.</param>
		/// <param name="requestInfo">Information to identify the license.</param>
		public static bool TryDeactivateSimple(SecureLicense license, object instance, Type type, ValidationOptions requestInfo)
		{
			string[] activationData;
			return DeactivateCore(license, instance, type, requestInfo, new StackTrace(1, false), out activationData);
		}

		internal static bool DeactivateCore(SecureLicense license, object instance, Type type, ValidationOptions requestInfo, StackTrace stackTrace, out string[] activationData)
		{
			LicenseEnvironment.ށ(license, "license");

			if (instance == null && type == null)
				throw new ArgumentNullException("instance");
			if (type == null)
				type = instance.GetType();

			activationData = null;

			bool multiThreaded = !global::LicenseEnvironment.bm_ && !global::LicenseEnvironment.bl_;
			// Outside web and the other single-threaded hosts, a caller not in an STA is moved
			// onto a worker thread. lastDeactivationData is one static slot, so concurrent
			// deactivations can overwrite each other's data.
			if (System.Threading.Thread.CurrentThread.ApartmentState != ApartmentState.STA && multiThreaded == true)
			{
				// Run the deactivation on a worker thread
				var task = new DeactivateTask(license, instance, type, requestInfo, stackTrace);

				task.ށ();

				// Throw any exceptions that might have occurred along the way
				if (task.Error != null)
					throw task.Error;

				activationData = lastDeactivationData;
				return task.Succeeded;
			}

			lock (syncRoot)
			{
				#region Initialization and error handling
				LicenseSession oldContext = null;
				LicenseSession queryContext = null;
				CultureInfo localizationCulture = null;
				try
				{
					// Set the language to the value specified
					localizationCulture = global::LicenseEnvironment.ކ();

					// Setup the license context
					queryContext = new LicenseSession(LicenseManager.CurrentContext, type, instance, requestInfo, stackTrace);

					oldContext = SecureLicenseProvider.currentContext;
					SecureLicenseProvider.currentContext = queryContext;
					LicenseSession.ah_ = queryContext;

					queryContext.p_ = LicenseExpected != null;
					#endregion

					// Gather activation limits
					Limit[] limits = license.Limits.މ(typeof(ActivationLimit), true);
					// Deactivation applies only to licenses with activation limits, and only when
					// at least one has activated on this machine and allows deactivation.
					if (limits == null || limits.Length == 0)
						return false;

					// Are there activations for this computer?
					bool canDeactivate = false;
					foreach (ActivationLimit activation in limits)
						canDeactivate |= (activation.HasActivated && activation.CanDeactivate);

					if (!canDeactivate)
						return false;

					queryContext.ޏ(license);

					// Get permission to deactivate first
					DeactivationPhase phase = DeactivationPhase.CheckPermission;
					// Pass one asks every deactivatable limit for permission; pass two commits.
					// Because any non-Valid result returns false during pass one, no limit commits
					// unless all of them agreed.
					for (int pass = 0; pass < 2; pass++)
					{
						foreach (ActivationLimit limit in limits)
						{
							if ((limit.HasActivated && limit.CanDeactivate) &&
								 (limit.މ(queryContext, true, phase) != ValidationResult.Valid))
								return false;
						}

						phase = DeactivationPhase.Commit;
					}

					// Save the changes
					license.ޑ(false);
					license.LicenseFile.ޛ(true, true);

					// activationData was set to null above, so a fresh one-element array is always
					// created here.
					if (activationData == null)
						activationData = new string[1];
					activationData[0] = queryContext.ll;

					return true;
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					// The session is disposed only when none of these three flags is set.
					if (queryContext != null && !queryContext.ac_ && !queryContext.ae_ && !queryContext.ad_)
						queryContext.Dispose();

					SecureLicenseProvider.currentContext = oldContext;
					if (localizationCulture != null)
						global::LicenseEnvironment.ޅ(localizationCulture);

					// Cleanup
					RemoveLicenseFromCache(license);
					LicenseSession.ah_ = null;
				}
			}
		}

		// Validate a license against the provided context
		private static SecureLicense CacheLicense(LicenseSession context, SecureLicense license)
		{
			// Don't validate no license
			if (license == null)
				return null;

			string instancePrefix = null;
			string cacheKey = null;

			// Does the license pass validation?
			if (GrantLicense(context, license) != ValidationResult.Valid)
				return null;

			// Build up the type cache key
			instancePrefix = context.u_ != null ? AssemblyIdentity.ހ(context.u_.GetType().Assembly) : null;

			// This naming methodology allows for more rapid querying of the index in the general case
			if (license.Classes.އ("*") || license.Classes.Count == 0)
				cacheKey = instancePrefix + AssemblyIdentity.ހ(context.v_.Assembly) + ".*";
			else
				cacheKey = instancePrefix + context.v_.FullName;

			// Cache the license
			if (context.w_.ލ == false)
			{
				license.ha = true;

				// Get rid of the old license before replacing it
				SecureLicense previous = licenseCache[cacheKey] as SecureLicense;
				if (previous != null && previous != license)
					previous.Dispose();

				// Store the license - but only if it is not already stored
				if (previous != license)
					licenseCache[cacheKey] = license;
			}

			// Store the license key at design time
			if (context.UsageMode == LicenseUsageMode.Designtime)
				context.SetSavedLicenseKey(context.v_, license.ޚ());

			license.Limits.އ();

			return license;
		}

		private static ValidationResult GrantLicense(LicenseSession context, SecureLicense license)
		{
			context.ޏ(license);

			try
			{
				var record = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);

				if (license.IsReadOnly == false)
					((IChange)license).Apply();

				context.ގ(license);
				ValidationResult result = license.Limits.Granted(context);

				if (result != ValidationResult.Valid)
				{
					context.ޓ(record);
					return result;
				}

				// Any post processing steps?
				license.ޞ();
				license.ޠ(context, false);
				context.ޛ();

				return ValidationResult.Valid;
			}
			finally { context.ޏ(null); }
		}

		private static void AddLicenseDirectory(StringCollection directories, string path)
		{
			// Empty paths and paths containing wildcards are ignored.
			if (path == null || path.Trim().Length == 0 || path.IndexOf('*') != -1)
				return;

			try
			{
				// Don't add the temp path to the license directories
				string tempPath = Path.GetTempPath();
				// The temp directory is excluded by a case-insensitive prefix match, so any path
				// under it is rejected as well.
				if (string.Compare(path, 0, tempPath, 0, tempPath.Length, true) == 0)
					return;

				string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

				// Convert a URL to a file path?
				if (path.StartsWith("file:"))
				{
					int a = path.IndexOf("/");
					if (a == -1)
						a = path.IndexOf("\\");

					if (path.Length > 1)
					{
						if (path[a + 1] == '/' || path[a + 1] == '\\')
							a++;
					}

					fullPath = path.Substring(a + 1);
				}

				if (fullPath.IndexOf(Path.AltDirectorySeparatorChar) > -1)
					fullPath = fullPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

				if (fullPath.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
					fullPath = fullPath.Substring(0, fullPath.Length - 1);

				if (Directory.Exists(fullPath) == false)
					return;

				fullPath = Path.GetFullPath(fullPath);		// get a fully qualified directory

				// Directories are kept unique by a case-insensitive comparison of full paths.
				foreach (string existing in directories)
				{
					if (string.Compare(existing, fullPath, true, CultureInfo.InvariantCulture) == 0)
						return;
				}

				directories.ހ(fullPath);
			}
			catch { }
		}

		private static StringCollection GetLicenseFiles(string directory)
		{
			var toReturn = new StringCollection();
			toReturn.ށ(Directory.GetFiles(directory, "*.LIC"));

			// Iterate all to see if LLIC files are present
			for (int i = 0; i < toReturn.Count; i++)
			{
				string localPath = LicenseFile.ge(toReturn[i]);
				if (File.Exists(localPath))
					toReturn[i] = localPath;
			}

			// Search within the isolated storage if available
			try
			{
				using (IsolatedStorageFile storage = LicenseFile.gd())
				{
					string path = Path.Combine(LicenseFile.fz(Path.GetDirectoryName(directory)), "*.LIC");

					if (LicenseFile.gc(Path.GetDirectoryName(directory)))
					{
						foreach (string fileName in storage.GetFileNames(path))
						{
							string fullPath = Path.Combine(directory, fileName);
							if (toReturn.އ(fullPath))
								toReturn.ބ(fullPath);

							// Isolated-storage files go to the front with an "isolated:" prefix,
							// so they are tried before disk files. A disk file with the same name
							// is removed first.
							toReturn.ރ(0, "isolated:"+fullPath);
						}
					}
				}
			}
			catch { }

			// Strip out any invalid extensions
			for (int i = 0; i < toReturn.Count; i++)
			{
				string fileLow = toReturn[i].ToLower(CultureInfo.InvariantCulture);
				if (fileLow.EndsWith(".lic") == false && fileLow.EndsWith(".lic.xml") == false)
				{
					toReturn.RemoveAt(i);
					// The index steps back because RemoveAt shifts the next entry into this slot.
					i--;
				}
			}

			return toReturn;
		}

		// Module level that selects the most specific license
		private static SecureLicense SelectLicense(LicenseSession context, ICollection licenses, bool useDelayed, ArrayList delayLicenses)
		{
			if (context.t_)
				return null;

			#region Setup
			var collection = licenses as SecureLicenseCollection;
			var delayed = new ArrayList();
			context.ޏ(null);

			// Stop sampling licenses if they have already been tried
			StringCollection triedLicenseFiles = context.o_["TriedLicenseFiles"] as StringCollection;
			if (triedLicenseFiles == null)
			{
				triedLicenseFiles = new StringCollection();
				context.o_["TriedLicenseFiles"] = triedLicenseFiles;
			}
			#endregion
			#region Check if licenses are valid
			if (collection != null)
			{
				// Have we tried this license file already?
				if (triedLicenseFiles.އ(collection._licenseFile._location))
					return null;
				triedLicenseFiles.ހ(collection._licenseFile._location);

				// Keep track of it for more info
				context.ލ(collection.LicenseFile);

				// Before grabbing these licenses, first check if the source
				// should be updated
				string originalLocation = collection.LicenseFile.OriginalLocation;
				if (originalLocation != null)
				{
					try
					{
						LicenseFile lf = null;

						// A missing original location is accepted only for ".ldat" data files. It
						// is then replaced by the file LoadLicenseFile finds; when that file's
						// location differs, an enterprise license is required to continue.
						if (File.Exists(originalLocation) == false)
						{
							if (originalLocation.EndsWith(".ldat") == false)
								return null;

							lf = LoadLicenseFile(context.v_);
							if (lf == null || string.Compare(lf.Location, originalLocation, true) != 0)
							{
								if (LicenseContext2.IsEnterpriseLicensed() == false)
									return null;
							}
						}
						else
							lf = new LicenseFile(originalLocation, false);

						// Check if license file has been updated
						if (lf.Id != collection.LicenseFile.Id ||
							lf.ReleaseVersion > collection.LicenseFile.ReleaseVersion)
						{
							context.ޑ("E_OriginalUpdated", lf, null, ErrorSeverity.Low, originalLocation);
							collection = lf.Licenses;

							if (triedLicenseFiles.އ(collection._licenseFile._location))
								return null;
							triedLicenseFiles.ހ(collection._licenseFile._location);
						}
						// Discard updated file
						else
							lf.Dispose();
					}
					catch (Exception ex)
					{
						context.ޑ(null, collection, ex, ErrorSeverity.High);
						return null;
					}
				}

				// If no licenses are associated with the component, we should not be
				// going any further
				licenses = collection.LicenseFile.ލ(context.v_.FullName);
				// licenses is narrowed to the entries in the file that apply to the requested
				// type. A file with none for it stops here.
				if (licenses.Count == 0)
				{
					context.ޑ("E_NoComponentInLicense", collection, null, ErrorSeverity.Low, context.v_.FullName, collection.LicenseFile.DisplayLocation);
					return null;
				}
			}
			#endregion

			// Cycle through all the licenses found in the file(s)
			foreach (SecureLicense candidate in licenses)
			{
				if (context.t_)
					return null;

				#region Select candidate and validate
				if (candidate.IsTemplate)
					continue;		// Never deal with templates

				context.ޏ(null);

				ޙ status = context.ޡ(candidate);
				if (status != ޙ.ނ)
				{
					if (status == ޙ.ހ)
					{
						context.ޑ("E_InvalidSignature", candidate, null, ErrorSeverity.High,
							candidate.LicenseId /* 1 */,
							candidate.LicenseFile.DisplayLocation /* 2 */);
					}
					else
					{
						context.ޑ("E_DifferentProduct", candidate, null, ErrorSeverity.Low,
							context.v_.FullName /* 1 */,
							candidate.LicenseFile.DisplayLocation /* 2 */);
					}

					continue;
				}

				// Lazy evaluation will match component
				if (context.lp(candidate) == false)
					continue;

				// Skip trials if so desired
				if (candidate.IsTrial)
				{
					if (LicenseFlags.ރ || context.w_.ތ)
					{
						context.ޑ("E_SkipTrial", candidate, null, ErrorSeverity.Low, candidate, candidate.LicenseFile.DisplayLocation);
						continue;
					}
				}

				// On a normal pass (useDelayed false), licenses that are not unlocked are parked
				// in delayLicenses, when supplied, instead of being validated now. On the delayed
				// pass, locked trials are held back in the local list until every other candidate
				// has been tried.
				if (useDelayed == false || candidate.IsTrial)
				{
					if (delayLicenses != null && candidate.IsUnlocked == false)
					{
						if (useDelayed && candidate.IsTrial)
						{
							delayed.Add(candidate);
							continue;
						}
						else
						{
							if (delayLicenses == null)
								continue;

							delayLicenses.Add(candidate);

							// Nothing else to do
							continue;
						}
					}
				}

				// Locked trials on the delayed pass are validated only after the loop, in the
				// block below, so a non-trial candidate wins first.
				if (candidate.IsTrial && useDelayed && candidate.IsUnlocked == false)
					delayed.Add(candidate);
				else
				{
					// Verify if the license is valid (may fail due to activation limit issue)
					SecureLicense license = TryValidateLicense(candidate, context, true);
					if (license != null)
						return license;
				}
				#endregion
			}

			#region Verify delayed licenses
			// Only attempt a delayed license if no regular one exists
			if (useDelayed && delayed.Count > 0)
			{
				foreach (SecureLicense delayedLicense in delayed)
				{
					if (context.t_)
						break;

					// Verify if the license is valid (may fail due to activation limit issue)
					SecureLicense license = TryValidateLicense(delayedLicense, context, true);
					if (license != null)
						return license;
				}
			}
			#endregion

			context.ޏ(null);
			return null;
		}

		// Validate and log the license if it is valid
		private static SecureLicense TryValidateLicense(SecureLicense license, LicenseSession context, bool signatureChecked)
		{
			#region Ignore the license?
			bool validationStarted = false;
			try
			{
				var ignore = context.ޟ(license);
				if (ignore)
					return null;
				if (license.IsTemplate)
					return null;
				#endregion

				// Assign the license to the context
				context.ޏ(license);

				#region Signature validation
				ޙ status;
				bool evalSaved = context.ސ();
				if (!signatureChecked)
				{
					status = context.ޡ(license);
					if (status != ޙ.ނ)
					{
						if (status == ޙ.ހ)
							context.ޑ("E_InvalidSignature", license, null, ErrorSeverity.High, license.LicenseId, license.LicenseFile.DisplayLocation);
						else
							context.ޑ("E_DifferentProduct", license, null, ErrorSeverity.Low, context.v_.FullName, license.LicenseFile.DisplayLocation);

						return null;
					}
				}
				#endregion

				#region License validation
				ValidationResult validationResult;
				validationStarted = true;
				context.w_.މ.ދ();

				validationResult = license.Validate(context);
				// Valid alone is not enough; the evaluation state saved by ސ() must also be true.
				// A pending license file (jt) or a Retry result sends control to RetryValidation,
				// which itself caps the number of attempts.
				if (validationResult == ValidationResult.Valid && evalSaved)
					return license;
				else if (context.jt != null || validationResult == ValidationResult.Retry)
					return RetryValidation(context);	// Retry
				#endregion
			}
			#region Exception handling
			catch (Exception e)
			{
				LicenseContext2.LogAndThrowValidation(e.ToString(), context, true);
			}
			finally
			{
				// Continue selecting other licenses...
				context.ޏ(null);

				// ތ() must pair with the ދ() call made before validation, so it runs only if that
				// call was reached.
				if (validationStarted)
					context.w_.މ.ތ();
			}
			#endregion

			return null;
		}

		// Retry the validation
		private static SecureLicense RetryValidation(LicenseSession context)
		{
			#region Retry exception counting
			// ag_ counts retries for this session. The sixth call throws, so at most five retries
			// are attempted.
			context.ag_++;
			if (context.ag_ > 5)
				throw new SecureLicenseException("E_RetriedTooManyTimes");

			// Forget the tried license files so that they are re-read when we retry
			context.o_.Remove("TriedLicenseFiles");
			#endregion

			if (context.js == null && context.jt == null)
				return TryValidateLicense(context.ab_, context, false);

			if (context.js != null)
			{
				if (context.js.CanUnlockBySerial)
				{
					// Disable unlocking while the license is validated
					SecureLicense result;
					bool enableUnlock = context.w_.ޅ;

					// Unlocking is turned off only for this one nested validation. The finally
					// block restores the caller's setting even if validation throws.
					try
					{
						context.w_.ޅ = false;
						result = TryValidateLicense(context.js, context, false);
					}
					finally
					{
						context.w_.ޅ = enableUnlock;
					}

					return result;
				}
				else
					return TryValidateLicense(context.js, context, false);
			}

			// Retry with delays
			var delayLicenses = new ArrayList();
			SecureLicense license;
			LicenseFile licenseFile = context.jt;

			// This follows the same two-pass order as ValidateCore: regular licenses first, then
			// any that were deferred into delayLicenses.
			license = SelectLicense(context, licenseFile.Licenses, false, delayLicenses);
			if (license == null)
				license = SelectLicense(context, delayLicenses, true, null);
			if (license != null)
				license.LicenseFile.ޤ(context, true);

			return license;
		}

		internal static SecureLicense ResolveLicense(LicenseSession context)
		{
			return CacheLicense(context, RetryValidation(context));
		}

		// Tries to read the license from the assembly
		public static LicenseFile LoadLicenseFile(Type type)
		{
			string resourceName;
			string fileName = "runtime.lic";		//Default Name value

			if (LicenseContext2.IsEnterpriseLicensed())
				fileName = "Enterprise.lic";

			PriradorTraceProvider.ހ("VLM monitoring: Uses lic file " + fileName);

			using (Stream stream = global::LicenseEnvironment.ވ(type, fileName, out resourceName))
			{
				if (stream != null)
				{
					LicenseFile embedded = new LicenseFile();
					embedded.ޑ(stream);
					embedded.ދ();

					#region Check if .ldat file exists

					string dataPath = null;
					if (System.ComponentModel.LicenseManager.CurrentContext != null)
					{
						ITypeResolutionService typeRes =
							System.ComponentModel.LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
						if (typeRes != null)
						{
							string assemPath = typeRes.GetPathOfAssembly(type.Assembly.GetName());
							if (assemPath != null)
								dataPath = System.IO.Path.Combine(assemPath, type.Assembly.GetName().Name + ".ldat");
						}
					}
					if (dataPath == null)
					{
						dataPath = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
					}

					embedded._location = dataPath;
					string localPath = LicenseFile.ge(dataPath);

					// Replace the license with the later version?
					if (File.Exists(dataPath) || LicenseFile.gb(dataPath) || File.Exists(localPath))
					{
						LicenseFile stored = new LicenseFile(dataPath, true);
						stored.ދ();

						// A stored .ldat copy is preferred when its release version is equal to or
						// newer than the embedded one.
						if (embedded.ReleaseVersion <= stored.ReleaseVersion)
							return stored;
					}

					#endregion

					return embedded;
				}
			}

			return null;
		}

		// Tries to read the license from the compiled license table of the calling assembly
		private static SecureLicense FindCompiledLicense(LicenseSession context, ArrayList delayLicenses)
		{
			if (context == null)
				return null;
			LicenseEnvironment.ށ(delayLicenses, "delayLicenses");

			#region See which assembly is calling this method
			// The first three frames are skipped so that the walk starts outside this provider's
			// own call chain.
			var trace = new StackTrace(3, false);
			Assembly callingAssembly = null;
			SecureLicense result = null;

			try
			{
				for (int frame = 0; frame < trace.FrameCount; frame++)
				{
					var method = trace.GetFrame(frame).GetMethod();

					// Validate may have been called through reflection
					if (method == null)
						return null;

					var declaringType = method.DeclaringType;

					if (declaringType == null || declaringType.Assembly == null)
						return null;

					callingAssembly = method.DeclaringType.Assembly;

					string assemName;

					// Frames from this licensing assembly and the core library are skipped. The
					// first frame from any other assembly, other than System.* and the licensed
					// type's own, is taken as the caller.
					if (callingAssembly == typeof(SecureLicense).Assembly || callingAssembly == typeof(object).Assembly)
						continue;
					if (callingAssembly is AssemblyBuilder)
						return null;

					assemName = callingAssembly.FullName;
					if (assemName.StartsWith("System.") == false && assemName.StartsWith("mscorlib") == false && assemName.StartsWith("System,") == false && callingAssembly != context.v_.Assembly)
						break;
				}

				if (callingAssembly == null)
					return null;

				Hashtable table = null;
				// CodeBase is a URL, so the file name is taken after the last '/' and URL-decoded.
				// For example, ".../My%20App.exe" gives "My App.exe".
				string assemblyFileName = HttpUtility.UrlDecode(callingAssembly.CodeBase.Substring(callingAssembly.CodeBase.LastIndexOf('/') + 1));

				// Get the license table from the assembly that initiated the license check
				object cached = compiledLicenseTables[callingAssembly.CodeBase];
				table = cached as Hashtable;
				#endregion

				#region Deserialize license table
				if (table == null)
				{
					// Codebase check has already been done previously and no license was found
					if (cached != null)
						return null;

					lock (syncRoot)
					{
						if (table == null)
						{
							// Try to open the license table
							string resourcePath;
							Stream stream = global::LicenseEnvironment.އ(context.v_, assemblyFileName + ".licenses", true, out resourcePath);

							// If the license table doesn't exist then there is nothing else
							// to do so save the state for next time
							if (stream == null)
							{
								// A plain object is stored as the "nothing here" marker for the
								// check above.
								compiledLicenseTables[callingAssembly.CodeBase] = new object();
								return null;
							}

							// Read the license dictionary
							try
							{
								// The table must carry the upper-cased assembly file name as its
								// key. A table built for another assembly is rejected and recorded
								// as "nothing here".
								table = DeserializeLicenseTable(stream, assemblyFileName.ToUpper(CultureInfo.InvariantCulture));
								compiledLicenseTables[callingAssembly.CodeBase] = table == null ? new object() : table;
							}
							finally
							{
								stream.Close();
							}

							// No licenses found
							if (table == null)
								return null;
						}
					}
				}
				#endregion
				#region Turn in into secure license instances
				// Check if this type has a specific license string assigned to it
				string licenseText = table[context.v_.AssemblyQualifiedName] as string;

				// if not, then check if there is a generic license applying to all types in the assembly
				if (licenseText == null)
					licenseText = FindGenericLicense(table, context.v_.AssemblyQualifiedName);

				// If no license was stored/matched then return
				if (licenseText == null)
					return null;

				// Create the license based on the provided data
				LicenseFile licenseFile = new LicenseFile();
				licenseFile.ޞ(licenseText);
				// Each type gets its own location: the assembly path + ".licenses." + a hex hash
				// of the qualified type name. A later stored copy at that path replaces the
				// compiled text.
				licenseFile._location = new Uri(callingAssembly.CodeBase).LocalPath + ".licenses." + HashCalculator.ފ(context.v_.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);

				// Replace the license with the later version?
				if (File.Exists(licenseFile.Location) ||
					LicenseFile.gb(licenseFile.Location))
					licenseFile.ޏ(licenseFile.Location, true);
				else
					licenseFile.ދ();

				result = SelectLicense(context, licenseFile.Licenses, false, delayLicenses);
				#endregion
			}
			finally
			{
				if (result == null)
					context.ޑ("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
			}

			return result;
		}

		// Match the fully qualified name of a type to
		// a generic assembly licenses table, ignoring the version info
		private static string FindGenericLicense(Hashtable table, string typeName)
		{
			typeName = StripVersion(typeName);

			foreach (string key in table.Keys)
			{
				// The comparison is case-insensitive and ignores version on both sides, so the
				// first key that matches wins. Hashtable order is unspecified.
				if (string.Compare(StripVersion(key), typeName, true, CultureInfo.InvariantCulture) == 0)
					return table[key] as string;
			}
			return null;
		}

		// strip the version info from a fully qualified type name
		private static string StripVersion(string typeName)
		{
			int versionIndex = typeName.IndexOf("Version=");
			if (versionIndex == -1)
				return typeName;
			int commaIndex = typeName.IndexOf(',', versionIndex);
			// When Version is the last part, everything from its ", " is cut. For example, "Ns.T,
			// Asm, Version=1.0" becomes "Ns.T, Asm".
			if (commaIndex == -1)
				return typeName.Substring(0, versionIndex - 2);		// remove the trailing ", "

			return typeName.Remove(versionIndex - 2, commaIndex - versionIndex + 2);	// remove portion and the trailing ", "
		}

		// Deserializes license table from storage ensuring the provided key is correct
		private static Hashtable DeserializeLicenseTable(Stream stream, string key)
		{
			// The binder limits deserialization to Hashtable, string and object[]. Any other type
			// in the stream throws SerializationException.
			var data = new BinaryFormatter { Binder = new LicenseTableBinder() }.Deserialize(stream) as object[];

			// Is the license table stored with the current key?
			if (data != null && data[0] is string && (string)data[0] == key)
				return data[1] as Hashtable;

			return null;
		}

		/// <summary>
		/// Gets information about the executing client and assemblies.
		/// </summary>
		/// <returns>A string containing system information and the loaded assemblies.</returns>
		[
		EditorBrowsable(EditorBrowsableState.Never)
		]
		public static string GetSystemInfo()
		{
			var info = new StringBuilder();

			info.Append(ErrorMessages.ހ("M_SystemInfo"));
			info.Append(Environment.NewLine);
			info.Append("--------------------------------------------------");
			info.Append(Environment.NewLine);
			info.Append(Environment.NewLine);
			info.Append(global::LicenseEnvironment.ޟ());

			info.Append(Environment.NewLine);
			info.Append(Environment.NewLine);
			info.Append(ErrorMessages.ހ("M_Assemblies"));
			info.Append(Environment.NewLine);
			info.Append("--------------------------------------------------");
			info.Append(Environment.NewLine);
			info.Append(Environment.NewLine);
			info.Append(global::LicenseEnvironment.ޠ());

			return info.ToString();
		}

		/// <summary>
		/// Clears any cached licenses so that the next request forces a re-validation.
		/// </summary>
		public static void ClearCache()
		{
			// Monitor is re-entrant, so a thread that already holds syncRoot (for example, a
			// validation on this thread) succeeds here and clears synchronously. Only contention
			// from another thread pushes the clear onto a thread-pool delegate, so the caller
			// never blocks.
			if (Monitor.TryEnter(syncRoot) == false)
			{
				(new MethodInvoker(ClearCacheCore)).BeginInvoke(null, null);
				return;
			}

			// The lock was taken only to probe it. ClearCacheCore takes it again itself, so it
			// must be released first.
			Monitor.Exit(syncRoot);
			ClearCacheCore();
		}

		private static void ClearCacheCore()
		{
			ArrayList deleted = new ArrayList();

			// Entries are snapshotted and cleared under the lock. Disposal happens afterwards, so
			// handlers that notify waiting sessions do not run while syncRoot is held.
			lock (syncRoot)
			{
				deleted.AddRange(licenseCache);
				licenseCache.Clear();
			}

			// Dispose the licenses outside of the lock so that we don't hold up other operations
			// while we wait for the licenses to be disposed
			DisposeCachedLicenses(deleted);
		}

		/// <summary>
		/// Clears all the licenses associated with the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		public static void ClearTypeCache(Type type)
		{
			// This uses the same probe-then-release pattern as ClearCache. While another thread
			// holds syncRoot, the removal runs asynchronously, so the cache may still hold the
			// type's entries when this returns.
			if (Monitor.TryEnter(syncRoot) == false)
			{
				(new TypeCallback(RemoveTypeFromCache)).BeginInvoke(type, null, null);
				return;
			}

			Monitor.Exit(syncRoot);
			RemoveTypeFromCache(type);
		}

		private static void RemoveTypeFromCache(Type type)
		{
			if (type == null)
				return;

			string assemblyId = AssemblyIdentity.ހ(type.Assembly);
			string typeKey = assemblyId + type.FullName;
			// Cache keys for assembly-wide licenses are built as instance prefix + assembly
			// identity + ".*". When the instance's assembly is the type's assembly, the identity
			// appears twice. Keys with a different instance prefix are not matched by this form.
			string assemblyKey = assemblyId + assemblyId + ".*";
			string typeName = type.FullName;

			var removed = new ArrayList();
			lock (syncRoot)
			{
				// Search the table for entries to remove
				foreach (DictionaryEntry de in licenseCache)
				{
					var key = de.Key as string;

					// A key starting with the bare type name corresponds to an entry cached with
					// no instance, where the prefix was null and so added nothing.
					if (key.StartsWith(typeName) || key.StartsWith(typeKey) || key.StartsWith(assemblyKey))
						removed.Add(de);
				}

				// Remove the entries - can't remove entries while we are
				// enumerating the table
				foreach (DictionaryEntry de in removed)
					licenseCache.Remove(de.Key);
			}

			// Dispose licenses outside of the lock so that we don't hold up other operations
			// while we wait for the licenses to be disposed
			DisposeCachedLicenses(removed);
		}

		// Dispose licenses removed from the license cache
		private static void DisposeCachedLicenses(ArrayList entries)
		{
			foreach (DictionaryEntry de in entries)
			{
				SecureLicense license = de.Value as SecureLicense;
				license.ޥ();

				// Notify the contexts waiting on this license
				if (license.gx != null) {
					var waiting = new System.Collections.ArrayList();
					// The waiting list is copied and emptied under the lock, so a session that
					// registers concurrently is either notified here or not at all, never twice.
					// The notifications themselves run outside the lock.
					lock (syncRoot) {
						waiting.AddRange(license.gx);
						license.gx.Clear();
					}
					foreach (object item in waiting) {
						((LicenseSession)item).ޜ(10000, new ValidationRecord("E_CacheReset", null, null, ErrorSeverity.Low), null);
					}
				}

				license.Dispose();
			}
		}

		/// <summary>
		/// Removes the cached copies of the specified license.
		/// </summary>
		/// <param name="license">The license.</param>
		public static void RemoveLicenseFromCache(SecureLicense license)
		{
			// This uses the same probe-then-release pattern as ClearCache. Under contention the
			// removal runs asynchronously and may finish after this method returns.
			if (Monitor.TryEnter(syncRoot) == false)
			{
				(new LicenseCallback(RemoveLicenseFromCacheCore)).BeginInvoke(license, null, null);
				return;
			}

			Monitor.Exit(syncRoot);
			RemoveLicenseFromCacheCore(license);
		}

		private static void RemoveLicenseFromCacheCore(SecureLicense license)
		{
			var licToRemove = new ArrayList();
			lock (syncRoot)
			{
				// Search the table for entries to remove
				foreach (DictionaryEntry de in licenseCache)
				{
					SecureLicense licInEnum = de.Value as SecureLicense;

					if ((licInEnum.SerialNumber == license.SerialNumber && licInEnum.LicenseFile.Location == license.LicenseFile.Location) ||
						 licInEnum.LicenseId == license.LicenseId)
						licToRemove.Add(de);
				}

				// Remove the entries - can't remove entries while we are enumerating the table
				foreach (DictionaryEntry de in licToRemove)
					licenseCache.Remove(de.Key);
			}

			// Dispose licenses outside of the lock so that we don't hold up other operations
			// while we wait for the licenses to be disposed
			DisposeCachedLicenses(licToRemove);
		}

		// Checks in memory for a prior validation for this exact component
		private static SecureLicense FindCachedLicense(LicenseSession context)
		{
			SecureLicense cached = null;
			string instancePrefix = null;
			string key = null;
			StringBuilder suffix = new StringBuilder();

			instancePrefix = context.u_ != null ? AssemblyIdentity.ހ(context.u_.GetType().Assembly) : null;
			key = instancePrefix + context.v_.FullName;

			// Does an exact match exist in memory that can validate?
			lock (syncRoot)
			{
				cached = licenseCache[key] as SecureLicense;
				if (cached == null)
					cached = licenseCache[key + suffix.ToString()] as SecureLicense;

				// Check for assembly-wide license
				if (cached == null)
				{
					key = instancePrefix + AssemblyIdentity.ހ(context.v_.Assembly) + ".*";
					cached = licenseCache[key] as SecureLicense;
					if (cached == null)
						cached = licenseCache[key + suffix.ToString()] as SecureLicense;
				}
			}

			// Verify that the license in memory is good
			if (cached == null || cached.Signature == null)
				return null;

			try
			{
				// The in-memory license is re-validated on every lookup rather than trusted as-is.
				// On failure it is disposed and dropped. When the exact key missed, the key
				// removed is the assembly-wide ".*" key.
				var validated = CacheLicense(context, cached);
				if (validated == null)
				{
					cached.ha = false;
					cached.Dispose();
					licenseCache.Remove(key);
				}
				return validated;
			}
			catch
			{
				lock (syncRoot) {
					cached.ha = false;
					cached.Dispose();
					licenseCache.Remove(key);
				}
				return null;
			}
		}

		/// <summary>
		/// Registers a license for a type so that its license resolution can use it.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="license">The license.</param>
		public static void RegisterLicense(Type type, SecureLicense license)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (license == null)
				throw new ArgumentNullException("license");

			string typeName = type.FullName;
			List<SecureLicense> list;
			if (registeredLicenses.TryGetValue(typeName, out list) == false)
			{
				lock (syncRoot)
				{
					if (registeredLicenses.TryGetValue(typeName, out list) == false)
					{
						list = new List<SecureLicense>();
						registeredLicenses[typeName] = list;
					}
				}
			}

			// Inserting at the front makes the most recently registered license the first tried.
			list.Insert(0, license);
		}

		// Searches through the registered licenses for a license
		// that can just work - matching by type full name
		private static SecureLicense FindRegisteredLicense(LicenseSession context, ArrayList delayLicenses)
		{
			if (context == null) {
				throw new ArgumentNullException("context");
			}

			string typeName = context.v_.FullName;
			List<SecureLicense> list;
			if (registeredLicenses.TryGetValue(typeName, out list) == false)
			{
				context.ޑ("E_NoLicensesFound", null, null, ErrorSeverity.Low, ErrorMessages.ހ("M_SuggestionCache"));
				return null;
			}

			SecureLicense license = SelectLicense(context, list, true, delayLicenses);
			if (license == null)
				context.ޑ("E_NoLicensesFound", null, null, ErrorSeverity.Low, ErrorMessages.ހ("M_SuggestionCache"));

			return license;
		}

		/// <summary>
		/// Gets a recommended valid license.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="type">The type.</param>
		/// <param name="instance">The instance.</param>
		/// <param name="allowExceptions">if set to <c>true</c> [allow exceptions].</param>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			return ValidateCore(instance, type, null, context, new StackTrace(1, false));
		}

		/// <summary>
		/// Registers a method that processes encoded values for an assembly.
		/// </summary>
		/// <param name="assembly">The assembly the processor applies to.</param>
		/// <param name="algorithm">The code algorithm.</param>
		/// <param name="processor">Any object instance that can process encoded values.</param>
		/// <param name="methodName">The name of the processing method.</param>
		/// <param name="description">A description of the processor.</param>
		public static void DisposeLicenses(Assembly assembly, CodeAlgorithm algorithm, object processor, string methodName, string description)
		{
			LicenseEnvironment.ށ(assembly, "asm");
			LicenseEnvironment.ށ(processor, "processor");
			LicenseEnvironment.ށ(methodName, "methodName");

			LicenseEnvironment.ފ(assembly);

			// The key is "assembly full name:algorithm". GetProcessor builds the same form, and a
			// second registration with the same key throws.
			string key = assembly.FullName + ":" + algorithm.ToString();

			lock (syncRoot)
			{
				// Throw an exception if the processor has already been registered for this assembly
				if (processors[key] != null)
					throw new SecureLicenseException("E_ProcessorAlreadyRegistered");

				// Find the method to invoke
				var registration = new ProcessorRegistration
				{
					Assembly = assembly,
					Algorithm = algorithm,
					Processor = processor,
					MethodName = methodName,
					Description = description,
					Method = processor.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase)
				};

				if (registration.Method == null)
					throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);

				processors[key] = registration;
			}
		}

		// Get the registered processor for the context's assembly and algorithm
		internal static ProcessorRegistration GetProcessor(LicenseSession context, CodeAlgorithm algorithm)
		{
			Assembly asm = context.v_.Assembly;
			return processors[asm.FullName + ":" + algorithm.ToString()] as ProcessorRegistration;
		}

		// Queued event invocation
		private struct EventInvocation
		{
			public LicenseSession Context;
			public Delegate Handler;
			public object[] Arguments;

			public EventInvocation(LicenseSession context, Delegate handler, params object[] arguments)
			{
				Context = context;
				this.Handler = handler;
				this.Arguments = arguments;
			}
		}

		// Restricts deserialized license tables to the expected types
		private sealed class LicenseTableBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(Hashtable).FullName || typeName == typeof(string).FullName || typeName == typeof(object[]).FullName)
					return Type.GetType(typeName);

				throw new SerializationException(typeName);
			}
		}

		#region Exception safe validation methods
		/// <summary>
		/// Validates the license request on a worker thread.
		/// </summary>
		private sealed class ValidateTask : LicenseWorkItem
		{
			// Method state
			private object instance;
			private Type type;
			private ValidationOptions options;
			private LicenseContext licenseContext;
			private StackTrace stackTrace;

			// Result
			Exception error;
			SecureLicense result;

			public ValidateTask(object instance, Type type, ValidationOptions options, LicenseContext licenseContext, StackTrace stackTrace)
			{
				this.instance = instance; this.type = type; this.options = options; this.licenseContext = licenseContext; this.stackTrace = stackTrace;
				base.bi_ = true;
			}

			protected override void Execute()
			{
				try
				{
					SecureLicense license = SecureLicenseProvider.ValidateCore(instance, type, options, licenseContext, stackTrace);
					result = license;
				}
				catch (Exception e)
				{
					error = e;
				}
			}

			public Exception Error { get { return error; } }
			public SecureLicense Result { get { return result; } }

		}

		/// <summary>
		/// Deactivates a license on a worker thread.
		/// </summary>
		private sealed class DeactivateTask : LicenseWorkItem
		{
			#region Request
			// Method state
			private object instance;
			private Type type;
			private ValidationOptions options;
			private SecureLicense license;
			private StackTrace stackTrace;
			#endregion

			#region Result
			Exception error;
			bool succeeded;
			#endregion

			public DeactivateTask(SecureLicense license, object instance, Type type, ValidationOptions options, StackTrace stackTrace)
			{
				this.license = license; this.instance = instance; this.type = type; this.options = options; this.stackTrace = stackTrace;
				base.bi_ = true;
			}

			protected override void Execute()
			{
				try
				{
					bool result = SecureLicenseProvider.DeactivateCore(license, instance, type, options, stackTrace, out SecureLicenseProvider.lastDeactivationData);
					this.succeeded = result;
				}
				catch (Exception e)
				{
					error = e;
				}
			}

			public Exception Error { get { return error; } }
			public bool Succeeded { get { return succeeded; } }
		}
		#endregion

		// Registered processor information
		internal sealed class ProcessorRegistration
		{
			public Assembly Assembly;
			public CodeAlgorithm Algorithm;
			public object Processor;
			public string MethodName;
			public MethodInfo Method;
			public string Description;
		}

		private delegate void TypeCallback(Type p0);
		private delegate void LicenseCallback(SecureLicense p0);

	}
}
