/*
 * Finds, validates, caches and releases component licenses for the .NET LicenseManager, and
 * deactivates activation-based licenses. GetLicenseCore holds syncLock for the whole lookup. It
 * builds a SecureLicenseContext and tries sources in a fixed order: persisted enterprise XML, a
 * second persisted XML, the type's runtime license file, and then the licenses it set aside on the
 * first pass. Each candidate passes through FindLicense, TryLicense and CacheLicense, and a lookup
 * that finds nothing ends in NoLicenseException. Granted licenses live in the static licenseCache,
 * and the eviction methods dispose the removed entries only after releasing the lock.
 * Delayed-validation events raised with a context go to a queue drained by one background thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3{

    /// <summary>
    /// Every field is static, so all provider instances and threads share the same caches,
    /// processor table, event queue and current context; syncLock guards them and serializes whole
    /// validations.
    /// </summary>
    internal sealed class SecureLicenseProvider : LicenseProvider {

        /// <summary>
        /// Keys are the caller assembly name from AssemblyNames.ಀ followed by the licensed type's
        /// full name, or by the licensed assembly's name plus ".*" for wildcard licenses. For
        /// example, caller "App" and type "X.Grid" give "AppX.Grid". Values are SecureLicense
        /// instances.
        /// </summary>
        private static Hashtable licenseCache = new Hashtable();
        /// <summary>
        /// Auto-reset, so several Set calls before the worker wakes can collapse into one wake-up;
        /// ProcessQueue therefore drains the whole queue on each wake.
        /// </summary>
        private static AutoResetEvent queueSignal = new AutoResetEvent(false);
        /// <summary>
        /// Keyed by type full name. AddLicense inserts at index 0, so the most recently added
        /// license for a type is tried first.
        /// </summary>
        private static Dictionary<string, List<SecureLicense>> registeredLicenses = new Dictionary<string, List<SecureLicense>>();
        private static ValidationEventHandler delayedValidationFailed;
        private static ValidationEventHandler delayedValidationComplete;
        private static ValidationEventHandler errorOccurred;
        /// <summary>
        /// Stays null until the first EnqueueInvocation, which creates it together with the single
        /// worker thread.
        /// </summary>
        private static Queue invocationQueue;
        private static HelpRequestedHandler helpRequested;
        public static readonly object syncLock = new object();
        public static readonly object loadLock = new object();
        /// <summary>
        /// Set for the length of one validation and put back to the previous value in finally, so a
        /// nested validation sees its own context and the outer one returns afterwards.
        /// </summary>
        private static SecureLicenseContext currentContext;
        private static bool isShuttingDown;
        /// <summary>
        /// Written by ValidateCoreTask and read by ValidateCore after the task returns; this is how
        /// activation codes cross from the task back to the caller.
        /// </summary>
        private static string[] lastActivationCodes;
        /// <summary>
        /// Keyed by the caller assembly's CodeBase. A Hashtable value holds that assembly's
        /// compiled licenses; a plain object value marks an assembly already found to have none, so
        /// its resource is not read again.
        /// </summary>
        private static Hashtable compiledLicenseCache = new Hashtable();
        /// <summary>
        /// Keyed by assembly full name, then ":", then the algorithm name; values are
        /// ProcessorRegistration.
        /// </summary>
        private static Hashtable processors = new Hashtable();

		/// <summary>
		/// Process exit, domain unload and WinForms application exit all route to OnShutdown, so it
		/// can run more than once; a later ResetCache simply finds the cache empty.
		/// </summary>
		static SecureLicenseProvider(){
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnShutdown);
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnShutdown);
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnShutdown);
		}
		private static void OnShutdown(object sender, EventArgs e){
			isShuttingDown = true;
			ResetCache();
		}
		
		/// <summary>
		/// On static accessors, MethodImplOptions.Synchronized locks on the type object, so
		/// concurrent subscribe and unsubscribe calls do not lose handlers.
		/// </summary>
		public static event ValidationEventHandler DelayedValidationFailed {
			[MethodImpl(MethodImplOptions.Synchronized)] add{
				delayedValidationFailed += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)] remove{
                delayedValidationFailed -= value;
			}
        }
        public static event ValidationEventHandler DelayedValidationComplete {
			[MethodImpl(MethodImplOptions.Synchronized)] add{
				delayedValidationComplete += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)] remove{
                delayedValidationComplete -= value;
			}
        }
        public static event ValidationEventHandler ErrorOccurred {
			[MethodImpl(MethodImplOptions.Synchronized)] add{
				errorOccurred += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)] remove{
                errorOccurred -= value;
			}
		}

        public static event HelpRequestedHandler HelpRequested {
			[MethodImpl(MethodImplOptions.Synchronized)] add{
				helpRequested += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)] remove{
                helpRequested -= value;
			}
        }
		/// <summary>
		/// Returns true for a static-method handler (null target), for a WeakReference target that
		/// is still alive and still resolves, or for any ordinary target. It returns false only
		/// when there are no handlers or every target is a dead WeakReference.
		/// </summary>
		public static bool HasDelayedValidationFailedSubscribers {
			get{
				ValidationEventHandler handler = delayedValidationFailed;
				if (handler == null)
					return false;
				Delegate[] invocationList = handler.GetInvocationList();
				foreach (Delegate subscriber in invocationList){
					object target = subscriber.Target;
					if (target == null && subscriber.Method != null)
						return true;
					WeakReference weakTarget = target as WeakReference;
					if (weakTarget != null){
						if (!weakTarget.IsAlive)
							continue;
						target = weakTarget.Target;
					}
					if (target != null)
						return true;
				}
				return false;
			}
		}
		public static SecureLicenseContext CurrentContext {
			get{
				return currentContext;
			}
		}
		public static bool IsShuttingDown {
		    get {
		        return isShuttingDown;
		    }
		}
		/// <summary>
		/// With a context, the event is queued for the worker thread and raised later. Without one,
		/// it is raised at once on the caller's thread with a null sender.
		/// </summary>
		internal static void OnDelayedValidationFailed(SecureLicenseContext context, ValidationEventArgs e){
			ValidationEventHandler handler = delayedValidationFailed;
			if (handler == null)
				return;
			if (context != null){
				// The params array becomes {null, e}, which ProcessQueue passes to DynamicInvoke
				// as sender and event args.
				EnqueueInvocation(new QueuedInvocation(context, delayedValidationFailed, null, e));
				return;
			}
	        delayedValidationFailed(null, e);
		}
		/// <summary>
		/// The queue and its worker are created under a double-checked lock, so only one worker
		/// thread is ever started. The size check runs before Enqueue: at Count 1024 the item is
		/// still added, and at 1025 the call throws.
		/// </summary>
		private static void EnqueueInvocation(QueuedInvocation invocation){
			if (invocationQueue == null){
				lock (syncLock){
					if (invocationQueue == null){
						invocationQueue = new Queue();
						// A background thread, so the endless ProcessQueue loop does not keep the
						// process alive.
						new Thread(new ThreadStart(ProcessQueue)) { IsBackground = true }.Start();
					}
				}
			}
			if (invocationQueue.Count > 1024)
				throw new SecureLicenseException("E_ValidationOverflow");
			invocationQueue.Enqueue(invocation);
			queueSignal.Set();
		}
		internal static void OnDelayedValidationComplete(SecureLicenseContext context, ValidationEventArgs e){
			ValidationEventHandler handler = delayedValidationComplete;
			if (handler == null)
				return;
			if (context != null){
				EnqueueInvocation(new QueuedInvocation(context, delayedValidationComplete, null, e));
				return;
			}
	        delayedValidationComplete(null, e);
		}
        internal static void OnErrorOccurred(ValidationEventArgs e) {
            if (errorOccurred != null)
                errorOccurred(null, e);
        }
		internal static void OnHelpRequested(HelpRequestedEventArgs e){
			if (helpRequested != null)
				helpRequested(null, e);
		}
		/// <summary>
		/// Waits with no timeout for queueSignal, then dequeues and invokes handlers until the
		/// queue is empty. The stored Context is not used here.
		/// </summary>
		private static void ProcessQueue(){
			while (true) {
				queueSignal.WaitOne(-1, false);
				while (invocationQueue.Count > 0){
					QueuedInvocation invocation = (QueuedInvocation)invocationQueue.Dequeue();
					invocation.Handler.DynamicInvoke(invocation.Arguments);
				}
			}
		}

		/// <summary>
		/// StackTrace(1, false) skips this frame, so the trace starts at the caller that asked for
		/// the license.
		/// </summary>
		public static SecureLicense Validate (object instance, Type type, LicenseRequest requestInfo) {
			return GetLicenseCore(instance, type, requestInfo, null, new StackTrace(1, false));
		}
		public static bool TryValidateLicense (SecureLicense license, object instance, Type type, LicenseRequest request, out string[] activationCodes) {
			return ValidateCore(license, instance, type, request, new StackTrace(1, false), out activationCodes);
		}
		/// <summary>
		/// Same as TryValidateLicense, but the activation codes are thrown away.
		/// </summary>
		public static bool ValidateLicense (SecureLicense license, object instance, Type type, LicenseRequest request) {
			string[] activationCodes;
			return ValidateCore(license, instance, type, request, new StackTrace(1, false), out activationCodes);
		}
		/// <summary>
		/// TryEnter only tests whether another thread holds syncLock, because Monitor is reentrant
		/// for the owning thread. If another thread holds it, ClearCache runs through delegate
		/// BeginInvoke on a pool thread so the caller does not block; otherwise the lock is
		/// released and ClearCache runs here.
		/// </summary>
		public static void ResetCache(){
			if (!Monitor.TryEnter(syncLock)) {
				new MethodInvoker(ClearCache).BeginInvoke(null, null);
				return;
			}
			Monitor.Exit(syncLock);

			ClearCache();
		}
		/// <summary>
		/// Copies the entries and empties the cache under the lock, then disposes them outside it.
		/// Disposal can wait up to 10 seconds per pending context.
		/// </summary>
		private static void ClearCache(){
			ArrayList entries = new ArrayList();
			lock (syncLock){
				// Adding a Hashtable to an ArrayList copies DictionaryEntry items, which
				// DisposeLicenses expects.
				entries.AddRange (licenseCache);
				licenseCache.Clear();
			}
			DisposeLicenses(entries);
		}
		public static void InvalidateTypeLicenses(Type type) {
            if (!Monitor.TryEnter(syncLock)) {
                new TypeCallback (RemoveTypeLicenses).BeginInvoke(type, null, null);
                return;
            }
            Monitor.Exit(syncLock);

            RemoveTypeLicenses(type);
        }
        /// <summary>
        /// Removes cache keys that start with the bare type name (cached with no caller prefix),
        /// with assembly name plus type name, or with assembly name twice plus ".*". The last is
        /// the wildcard key when the caller assembly is the licensed one. For assembly "Lib" and
        /// type "X.Grid" the prefixes are "X.Grid", "LibX.Grid" and "LibLib.*".
        /// </summary>
        private static void RemoveTypeLicenses(Type type) {
            if (type == null)
                return;
            String assemblyName = AssemblyNames.ಀ(type.Assembly);
            String typeKey = assemblyName + type.FullName;
            String assemblyKey = assemblyName + assemblyName + ".*";
            String typeName = type.FullName;
            ArrayList removed = new ArrayList();
            lock (syncLock) {
                foreach (DictionaryEntry entry in licenseCache) {
                    String key = entry.Key as String;
                    if (key.StartsWith(typeName) || key.StartsWith(typeKey) || key.StartsWith(assemblyKey))
                        removed.Add(entry);
                }

                // Removal happens in a second loop because a Hashtable cannot change while it is
                // being enumerated.
                foreach (DictionaryEntry entry in removed)
                    licenseCache.Remove(entry.Key);

            }
            DisposeLicenses(removed);
        }
        /// <summary>
        /// For each removed entry, calls ಥ on the license. It then moves the contents of license.nn
        /// out under the lock, casts each item to SecureLicenseContext and lets it finish its
        /// delays for up to 10000 ms with an E_CacheReset record. The license is disposed last.
        /// </summary>
        private static void DisposeLicenses (ArrayList entries) {
            foreach (DictionaryEntry entry in entries) {
                SecureLicense license = entry.Value as SecureLicense;
                license.ಥ();
                if (license.nn != null) {
                    ArrayList contexts = new ArrayList();

                    lock (syncLock) {
                        contexts.AddRange(license.nn);
                        license.nn.Clear();
                    }

                    foreach (Object pending in contexts)
                        ((SecureLicenseContext)pending).WaitForDelays(10000, new ValidationRecord("E_CacheReset",
                            null, null, ErrorSeverity.Low), null);

                }
                license.Dispose();
            }
        }
        /// <summary>
        /// Uses the same non-blocking TryEnter pattern as ResetCache. When another thread holds
        /// syncLock, RemoveLicense runs asynchronously.
        /// </summary>
        public static void InvalidateLicense (SecureLicense license) {
            if (!Monitor.TryEnter(syncLock)) {
                new LicenseCallback (RemoveLicense).BeginInvoke(license, null, null);
                return;
            }
            Monitor.Exit(syncLock);

            RemoveLicense(license);
        }
        /// <summary>
        /// A cached entry is removed when it shares ao_ and the location of bdm with the given
        /// license, or when it shares ab_. This catches the same license stored under several keys.
        /// </summary>
        private static void RemoveLicense (SecureLicense license) {
            ArrayList removed = new ArrayList();
			lock (syncLock){
                foreach (DictionaryEntry entry in licenseCache) {
                    SecureLicense cached = entry.Value as SecureLicense;
                    if ((cached.ao_ == license.ao_ && cached.bdm.Location == license.bdm.Location) || (cached.ab_ == license.ab_))
                        removed.Add (entry);
                }

                foreach (DictionaryEntry entry in removed)
                    licenseCache.Remove(entry.Key);

			}
            DisposeLicenses(removed);
        }
        /// <summary>
        /// The per-type list is created under a double-checked lock. The Insert itself runs outside
        /// the lock, at the front of the list.
        /// </summary>
        public static void AddLicense (Type type, SecureLicense license) {
            if (type == null)
                throw new ArgumentNullException("type");
            if (license == null)
                throw new ArgumentNullException("license");
			string typeName = type.FullName;
            List<SecureLicense> licenses;
            if (!registeredLicenses.TryGetValue(typeName, out licenses)){
                lock (syncLock){
                    if (!registeredLicenses.TryGetValue(typeName, out licenses)){
                        licenses = new List<SecureLicense>();
                        registeredLicenses[typeName] = licenses;
                    }
                }
            }
            licenses.Insert(0, license);
        }
		/// <summary>
		/// Reports E_NoLicensesFound with the cache suggestion both when the type has no registered
		/// list and when none of its licenses passes. Trials are included here.
		/// </summary>
		private static SecureLicense FindRegisteredLicense (SecureLicenseContext context, ArrayList delayed) {
			if (context == null)
				throw new ArgumentNullException("context");
			string typeName = context.LicensedType.FullName;
			List<SecureLicense> licenses;
			if (!registeredLicenses.TryGetValue(typeName, out licenses)) {
				context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, ResourceStrings.ಀ("M_SuggestionCache"));
				return null;
			}
			SecureLicense license = FindLicense(context, licenses, true, delayed);
			if (license == null)
				context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, ResourceStrings.ಀ("M_SuggestionCache"));
			return license;
		}
		/// <summary>
		/// Looks up the type key first, then the wildcard key built from the licensed assembly. A
		/// hit without bdj returns null and stays cached. Otherwise CacheLicense grants it again.
		/// If that grant fails or throws, nq is cleared, the license is disposed and removed under
		/// key, which holds whichever key was looked up last.
		/// </summary>
		private static SecureLicense GetCachedLicense (SecureLicenseContext context) {
			SecureLicense license = null;
			string prefix = context.Instance != null ? AssemblyNames.ಀ(context.Instance.GetType().Assembly) : null;
            StringBuilder suffix = new StringBuilder();
            string key = prefix + context.LicensedType.FullName;
			lock (syncLock){
                license = licenseCache[key] as SecureLicense;
                if (license == null)
                    license = licenseCache[key + suffix.ToString ()] as SecureLicense;
                if (license == null) {
					key = prefix + AssemblyNames.ಀ(context.LicensedType.Assembly) + ".*";
					license = licenseCache[key] as SecureLicense;
					if (license == null)
						license = licenseCache[key + suffix.ToString ()] as SecureLicense;
                }
			}
			if (license == null)
				return null;
			if (license.bdj == null)
				return null;

			try {
				SecureLicense granted = CacheLicense(context, license);
				if (granted == null){
					license.nq = false;
					license.Dispose();
					licenseCache.Remove(key);
				}
				return granted;
			}catch{
				lock (syncLock){
					license.nq = false;
					license.Dispose();
					licenseCache.Remove(key);
				}
			}
			return null;
		}
		/// <summary>
		/// Null input returns null, so callers can nest CacheLicense(FindLicense(...)). Only a
		/// grant that returns Valid is cached. The wildcard key is chosen when ad_ contains "*" or
		/// is empty. For example, caller "App" with licensed assembly "Lib" gives "AppLib.*".
		/// Otherwise the type key is used.
		/// </summary>
		private static SecureLicense CacheLicense(SecureLicenseContext context, SecureLicense license) {
			if (license == null)
				return null;
			if (GrantLicense(context, license) != ValidationResult.Valid)
				return null;

			string prefix = context.Instance != null ? AssemblyNames.ಀ(context.Instance.GetType().Assembly) : null;
			string key;
			if (license.ad_.ಇ("*") || license.ad_.Count == 0)
				key = prefix + AssemblyNames.ಀ(context.LicensedType.Assembly) + ".*";
			else
				key = prefix + context.LicensedType.FullName;

			// When Options.bem is set, nothing is written to the cache. Otherwise a different
			// license already under the key is disposed and replaced.
			if (!context.Options.bem) {
				license.nq = true;
				SecureLicense cached = licenseCache[key] as SecureLicense;
				if (cached != null && cached != license)
					cached.Dispose();
				if (cached != license)
					licenseCache[key] = license;
            }

			// At design time the context records license.ಚ() as the saved license key for the
			// licensed type.
			if (context.UsageMode == LicenseUsageMode.Designtime)
				context.SetSavedLicenseKey(context.LicensedType, license.ಚ());

			license.ac_.ಇ();
			return license;
		}
		/// <summary>
		/// The license is active on the context only during the grant; finally clears it even on an
		/// exception. The failure record is built first but added only when Granted returns
		/// something other than Valid. On Valid, delayed validations start after ಞ and ಠ have run.
		/// </summary>
		private static ValidationResult GrantLicense (SecureLicenseContext context, SecureLicense license) {
			context.SetActiveLicense (license);
			try {
				ValidationRecord record = new ValidationRecord("E_CouldNotGrant", license, null, ErrorSeverity.High);
				// MakeReadOnly is called only when av_ is false.
				if (!license.av_)
                    ((IChange)license).MakeReadOnly();
				context.SetCurrentLicense (license);
				ValidationResult result = license.ac_.Granted(context);
				if (result != ValidationResult.Valid) {
					context.AddValidationRecord (record);
				} else {
					license.ಞ ();
                    license.ಠ (context, false);
					context.StartDelayedValidations ();
				}
				return result;
			}finally {
				context.SetActiveLicense (null);
			}
		}
		/// <summary>
		/// Ignores null, blank and wildcard paths, and paths under the temp directory. The temp
		/// test is a case-insensitive compare of the first tempPath.Length characters. Relative
		/// paths are resolved against the application base directory; Path.Combine keeps a rooted
		/// path unchanged. Errors are swallowed, so a bad path is just not added.
		/// </summary>
		private static void AddSearchPath(StringCollection paths, string path){
			if (path == null || path.Trim().Length == 0 || path.IndexOf('*') != -1)
				return;
			try {
				string tempPath = Path.GetTempPath();
				if (string.Compare(path, 0, tempPath, 0, tempPath.Length, true) == 0)
					return;
				string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
				if (path.StartsWith("file:")) {
					int index = path.IndexOf("/");
					if (index == -1){
						index = path.IndexOf("\\");
					}
					if (path.Length > 1) {
						if (path[index + 1] == '/' || path[index + 1] == '\\') {
							index++;
						}
					}
					fullPath = path.Substring(index + 1);
				}
				if (fullPath.IndexOf (Path.AltDirectorySeparatorChar) > -1)
					fullPath = fullPath.Replace (Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				if (fullPath.EndsWith(new String (Path.DirectorySeparatorChar, 1)))
					fullPath = fullPath.Substring (0, fullPath.Length - 1);

				if (!Directory.Exists(fullPath))
					return;

				fullPath = Path.GetFullPath (fullPath);

				// Case-insensitive duplicate check on the normalized full path, so the same folder
				// is added once.
				for (int i = 0; i < paths.Count; ++i) {
					if (string.Compare(paths[i], fullPath, true, CultureInfo.InvariantCulture) == 0)
						return;
				}

				paths.ಀ(fullPath);
			}catch{
			}
		}
		/// <summary>
		/// Collects *.LIC files in the directory and switches each to its mirror path when that
		/// file exists. Isolated-storage names are then looked up under the path hash of the
		/// directory's parent and added with an "isolated:" prefix. A last pass keeps only names
		/// ending in ".lic" or ".lic.xml", ignoring case.
		/// </summary>
		private static StringCollection GetLicenseFiles (string directory) {
			StringCollection files = new StringCollection();
			files.atc (Directory.GetFiles(directory, "*.LIC"));

			for (int i = 0; i < files.Count; ++ i) {
				string mirrorPath = LicenseFile.GetMirrorPath(files[i]);
				if (File.Exists(mirrorPath))
					files[i] = mirrorPath;
			}

            try {
                using (IsolatedStorageFile store = LicenseFile.GetIsolatedStore()) {
                    String pattern = Path.Combine(LicenseFile.GetPathHash(Path.GetDirectoryName(directory)), "*.LIC");
                    if (LicenseFile.IsolatedDirectoryExists(Path.GetDirectoryName(directory))) {
                        String[] names = store.GetFileNames(pattern);
                        foreach (String name in names) {
                            String path = Path.Combine(directory, name);
                            if (files.ಇ(path))
                                files.atf(path);
                            files.ate(0, "isolated:" + path);
                        }
                    }
                }
            } catch {
            }

            for (int i = 0; i < files.Count; ++i) {
                string lowerPath = files[i].ToLower(CultureInfo.InvariantCulture);
                if (!lowerPath.EndsWith(".lic") && !lowerPath.EndsWith(".lic.xml")) {
                    // After RemoveAt, the next item shifts into slot i, so i is moved back to
                    // check it too.
                    files.RemoveAt (i);
                    --i;
                }
            }
			return files;
		}
		/// <summary>
		/// Returns null at once, and again at each loop step, whenever context.IsPrimary is set.
		/// For a SecureLicenseCollection, each file location is tried only once per context,
		/// through the "TriedLicenseFiles" list kept in context.Values. RetryValidation deletes
		/// that list so a retry can scan again.
		/// </summary>
		private static SecureLicense FindLicense (SecureLicenseContext context, ICollection licenses, bool includeTrials, ArrayList delayed) {
			if (context.IsPrimary)
				return null;
			SecureLicenseCollection collection = licenses as SecureLicenseCollection;
			ArrayList trials = new ArrayList();
			context.SetActiveLicense(null);

			StringCollection triedFiles = context.Values["TriedLicenseFiles"] as StringCollection;
			if (triedFiles == null) {
				triedFiles = new StringCollection ();
				context.Values["TriedLicenseFiles"] = triedFiles;
			}
			if (collection != null) {
                if (triedFiles.ಇ(collection._licenseFile._location))
					return null;
				triedFiles.ಀ (collection._licenseFile._location);
				context.AddLicenseFile (collection.OwnerFile);

				// When the owner file names an original location, a missing original is followed
				// only for ".ldat" names, by reloading through LoadLicenseFile. If that gives a
				// different location, it goes on only when ConfirmationService.ಀ() is true. An
				// original with a different Id or a higher ReleaseVersion replaces the collection;
				// otherwise it is disposed.
				string originalLocation = collection.OwnerFile.OriginalLocation;
				if (originalLocation != null) {
					try {
						LicenseFile original = null;
						if (!File.Exists(originalLocation)) {
							if (!originalLocation.EndsWith(".ldat"))
								return null;
							original = LoadLicenseFile(context.LicensedType);
							if ((original == null || String.Compare(original.Location, originalLocation, true) != 0) && !ConfirmationService.ಀ())
								return null;
						} else
							original = new LicenseFile(originalLocation, false);
						if (original.Id != collection.OwnerFile.Id || original.ReleaseVersion > collection.OwnerFile.ReleaseVersion) {
							context.ReportError("E_OriginalUpdated", original, null, ErrorSeverity.Low, originalLocation);
                            collection = original.Licenses;
                            if (triedFiles.ಇ(collection._licenseFile._location))
								return null;
                            triedFiles.ಀ(collection._licenseFile._location);
                        } else
                            original.Dispose ();
                    }catch (Exception ex){
                        context.ReportError (null, collection, ex, ErrorSeverity.High);
                        return null;
                    }
                }

                // Narrows the file's licenses to those for the licensed type's full name.
                licenses = collection.OwnerFile.FindLicenses(context.LicensedType.FullName);
                if (licenses.Count == 0) {
                    context.ReportError("E_NoComponentInLicense", collection, null, ErrorSeverity.Low, context.LicensedType.FullName, collection.OwnerFile.DisplayLocation);
					return null;
				}
            }

			// Licenses with as_ set are skipped, as are those failing the key check or
			// VerifyLicense.
			foreach (SecureLicense license in licenses) {
				if (context.IsPrimary)
					return null;
				if (license.as_)
					continue;
				context.SetActiveLicense(null);
				KeyStatus status = context.ValidateLicense(license);
				if (status != KeyStatus.Valid) {
					if (status == KeyStatus.InvalidSignature)
						context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.ab_, license.bdm.DisplayLocation);
					else
						context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.bdm.DisplayLocation);
					continue;
				}
				if (!context.VerifyLicense(license))
					continue;
				// Licenses with ax_ set are handled here as trials and skipped outright when
				// LicensePaths.bjy or Options.ಌ is set.
				if (license.ax_) {
					if (LicensePaths.bjy || context.Options.ಌ) {
						context.ReportError("E_SkipTrial", license, null, ErrorSeverity.Low, license, license.bdm.DisplayLocation);
						continue;
					}
				}
				// Routing, checked case by case. With includeTrials false and a delayed list,
				// every license without az_ is put aside in delayed. With includeTrials true, an
				// ax_ license without az_ goes to trials, tried after all the others. Every other
				// license is tried at once.
				if (!includeTrials || license.ax_) {
					if (delayed != null && !license.az_) {
						if (includeTrials && license.ax_) {
							trials.Add(license);
							continue;
						}
						delayed.Add(license);
						continue;
					}
				}
				if (license.ax_ && includeTrials && !license.az_) {
					trials.Add(license);
					continue;
				}
				SecureLicense found = TryLicense(license, context, true);
                if (found != null)
                    return found;
            }
			if (includeTrials) {
				if (trials.Count > 0) {
                    foreach (SecureLicense trial in trials) {
                        if (context.IsPrimary)
                            break;
                        SecureLicense found = TryLicense(trial, context, true);
                        if (found != null)
                            return found;
                    }
				}
			}
			context.SetActiveLicense (null);
			return null;
		}
        /// <summary>
        /// Licenses the context already holds, or with as_ set, yield null. A license is accepted
        /// only when Validate returns Valid and DetectDebugger returned true. A set currentFile or
        /// a Retry result leads to RetryValidation instead. Any exception goes to
        /// ConfirmationService.ಅ and yields null.
        /// </summary>
        private static SecureLicense TryLicense(SecureLicense license, SecureLicenseContext context, bool verified) {
            bool entered = false;
            try {
                if (context.ContainsLicense(license))
                    return null;
                if (license.as_)
                    return null;
                context.SetActiveLicense(license);
                bool passed = context.DetectDebugger();
                ValidationResult result;
                // Callers from FindLicense pass verified=true because the key was checked already;
                // RetryValidation passes false to force the check again.
                if (!verified) {
                    KeyStatus status = context.ValidateLicense(license);
                    if (status != KeyStatus.Valid) {
                        if (status == KeyStatus.InvalidSignature)
                            context.ReportError("E_InvalidSignature", license, null, ErrorSeverity.High, license.ab_, license.bdm.DisplayLocation);
                        else
                            context.ReportError("E_DifferentProduct", license, null, ErrorSeverity.Low, context.LicensedType.FullName, license.bdm.DisplayLocation);
                        return null;
                    }
                }
                // entered ensures ಌ in finally is paired only with a ಋ call that actually
                // happened.
                entered = true;
                context.Options.ಉ.ಋ();
                result = license.Validate(context);
                if (result == ValidationResult.Valid && passed)
                    return license;
                else if (context.currentFile != null || result == ValidationResult.Retry)
                    return RetryValidation(context);
            }catch (Exception ex) {
                ConfirmationService.ಅ(ex.ToString(), context, true);
            } finally {
                context.SetActiveLicense(null);
                if (entered)
                    context.Options.ಉ.ಌ();
            }
            return null;
        }
		/// <summary>
		/// PollInterval works as a retry counter. Starting from 0, the sixth call raises it to 6
		/// and throws, which ends the TryLicense and RetryValidation recursion. With neither a
		/// server license nor a current file, the current license is checked again. A server
		/// license is tried with Options.ಅ forced to false when ap_ is set.
		/// </summary>
		private static SecureLicense RetryValidation (SecureLicenseContext context) {
			int attempt = context.PollInterval + 1;
			context.PollInterval = attempt;
			if (context.PollInterval > 5)
				throw new SecureLicenseException ("E_RetriedTooManyTimes");
			context.Values.Remove ("TriedLicenseFiles");
			if (context.serverLicense == null && context.currentFile == null) {
				return TryLicense(context.CurrentLicense, context, false);
			}
			else if (context.serverLicense != null) {
				if (context.serverLicense.ap_) {
					bool saved = context.Options.ಅ;
					try {
						context.Options.ಅ = false;
						return TryLicense(context.serverLicense, context, false);
					}finally {
						context.Options.ಅ = saved;
					}
				}
				return TryLicense(context.serverLicense, context, false);
			} else {
				// Scans the current file twice, first setting licenses aside in delayed and then
				// trying those. A license found either way is registered with the server through
				// its bdm.
				ArrayList delayed = new ArrayList();
				LicenseFile file = context.currentFile;
				SecureLicense found = FindLicense(context, file.Licenses, false, delayed);
				if (found == null)
					found = FindLicense(context, delayed, true, null);
				if (found != null)
					found.bdm.RegisterWithServer(context, true);
                return found;
			}
		}
		/// <summary>
		/// Runs a retry and caches its result; a null retry result stays null.
		/// </summary>
		internal static SecureLicense ReloadLicense(SecureLicenseContext context){
			SecureLicense license = RetryValidation (context);
			return CacheLicense (context, license);
		}
		/// <summary>
		/// Chooses "Enterprise.lic" when ConfirmationService.ಀ() is true, else "runtime.lic", and
		/// reads it through ConfigValues.ಈ. The saved location is built from the design-time
		/// resolver's assembly path when available, or else the CodeBase path plus ".ldat". A saved
		/// copy (plain, isolated or mirror) wins when its ReleaseVersion is at least that of the
		/// loaded file.
		/// </summary>
		public static LicenseFile LoadLicenseFile (Type type) {
			String fileName = "runtime.lic";
			if (ConfirmationService.ಀ())
				fileName = "Enterprise.lic";
			Prirador.Licensing.Helpers.PriradorTraceProvider.ಀ("VLM monitoring: Uses lic file " + fileName);

			String resourcePath = null;
			Stream stream = ConfigValues.ಈ(type, fileName, out resourcePath);

			try {
				if (stream != null) {
					LicenseFile file = new LicenseFile();
					file.LoadStream(stream);
					file.UpdateDisposition();
					String location = null;
					if (LicenseManager.CurrentContext != null) {
						ITypeResolutionService resolver = LicenseManager.CurrentContext.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
						if (resolver != null) {
							String assemblyPath = resolver.GetPathOfAssembly(type.Assembly.GetName());
							if (assemblyPath != null)
								location = Path.Combine(assemblyPath, type.Assembly.GetName().Name + ".ldat");
						}
					}
					if (location == null)
						location = new Uri(type.Assembly.CodeBase).LocalPath + ".ldat";
					file._location = location;
					String mirrorPath = LicenseFile.GetMirrorPath(location);
					if (File.Exists(location) || LicenseFile.IsolatedFileExists(location) || File.Exists(mirrorPath)) {
						LicenseFile savedFile = new LicenseFile(location, true);
						savedFile.UpdateDisposition();
						if (file.ReleaseVersion <= savedFile.ReleaseVersion)
							return savedFile;
					}
					return file;
				}
			} finally {
				// The resource stream is disposed on every path; the loaded LicenseFile does not
				// depend on it.
				if (stream != null)
					((IDisposable)stream).Dispose();
			}
			return null;
		}
		/// <summary>
		/// Walks the stack starting 3 frames up, skipping frames from this library and from
		/// mscorlib. It returns null at a frame with no method or declaring type, or from a dynamic
		/// assembly. It stops at the first assembly that is neither System nor mscorlib and is not
		/// the licensed type's own. If no frame stops it, the last frame's assembly is used.
		/// </summary>
		private static SecureLicense FindCompiledLicense (SecureLicenseContext context, ArrayList delayed) {
			if (context == null)
				return null;
			LicenseGuard.RequireNotNull(delayed, "delayLicenses");
			StackTrace stackTrace = new StackTrace(3, false);
			Assembly callerAssembly = null;
			SecureLicense license = null;
			try {
				for (int i = 0; i < stackTrace.FrameCount; ++i) {
					MethodBase method = stackTrace.GetFrame(i).GetMethod();
					if (method == null)
						return null;
					Type declaringType = method.DeclaringType;
					if (declaringType == null || declaringType.Assembly == null)
						return null;
					callerAssembly = method.DeclaringType.Assembly;
					if (callerAssembly == typeof(SecureLicense).Assembly || callerAssembly == typeof(object).Assembly)
						continue;
					if (callerAssembly is System.Reflection.Emit.AssemblyBuilder)
						return null;
					string assemblyName = callerAssembly.FullName;
					if (!assemblyName.StartsWith("System.") && !assemblyName.StartsWith("mscorlib") && !assemblyName.StartsWith("System,") &&
						callerAssembly != context.LicensedType.Assembly) {
						break;
					}
				}
				if (callerAssembly == null)
					return null;
				Hashtable compiledLicenses = null;
				string fileName = HttpUtility.UrlDecode(callerAssembly.CodeBase.Substring(callerAssembly.CodeBase.LastIndexOf('/') + 1));
				Object cached = compiledLicenseCache[callerAssembly.CodeBase];
				compiledLicenses = cached as Hashtable;
				if (compiledLicenses == null) {
					if (cached != null)
						return null;
					// Reading and recording happen under syncLock. A missing resource, or contents
					// that do not match, store a marker object so later calls return null without
					// reading again.
					lock (syncLock) {
						Stream stream;
						String resourcePath;
						if ((stream = ConfigValues.ಇ(context.LicensedType, fileName + ".licenses", true, out resourcePath)) == null) {
							compiledLicenseCache[callerAssembly.CodeBase] = new Object();
							return null;
						}
						try {
							compiledLicenses = ReadCompiledLicenses(stream, fileName.ToUpper(CultureInfo.InvariantCulture));
                            compiledLicenseCache[callerAssembly.CodeBase] = compiledLicenses == null ? new object() : compiledLicenses;
                        }finally {
							stream.Close();
						}
						if (compiledLicenses == null)
							return null;
					}
				}
                // Exact match on the assembly-qualified name first, then a version-insensitive
                // match.
                String licenseXml = compiledLicenses[context.LicensedType.AssemblyQualifiedName] as String;
                if (licenseXml == null)
                    licenseXml = FindByAssemblyName(compiledLicenses, context.LicensedType.AssemblyQualifiedName);

                if (licenseXml == null)
                    return null;
                LicenseFile file = new LicenseFile();
                file.LoadXml(licenseXml);
                // The saved location adds the Encoder.ಊ value of the type name, in hexadecimal,
                // after ".licenses."; a saved file there is loaded in place of the embedded XML.
                file._location = new Uri(callerAssembly.CodeBase).LocalPath + ".licenses." + Encoder.ಊ(context.LicensedType.AssemblyQualifiedName).ToString("X", CultureInfo.InvariantCulture);
                if (File.Exists(file.Location) || LicenseFile.IsolatedFileExists(file.Location))
                    file.Load(file.Location, true);
                else
                    file.UpdateDisposition();
                license = FindLicense(context, file.Licenses, false, delayed);
			}finally {
				// Reports E_NoCompiledLicenses on every path inside the try that ends without a
				// license, including the early returns and exceptions.
				if (license == null)
					context.ReportError ("E_NoCompiledLicenses", null, null, ErrorSeverity.Low);
			}
			return license;
		}
		/// <summary>
		/// Returns the first key that matches after version stripping, ignoring case; Hashtable
		/// order decides which key wins when several match.
		/// </summary>
		private static string FindByAssemblyName (Hashtable licenses, string typeName) {
			typeName = StripVersion(typeName);
			foreach (String key in licenses.Keys) {
				if (String.Compare(StripVersion(key), typeName, true, CultureInfo.InvariantCulture) == 0) {
                    return licenses[key] as String;
                }
			}
			return null;
		}
		private static string StripVersion (string typeName) {
			int versionIndex = typeName.IndexOf("Version=");
			if (versionIndex == -1)
				return typeName;
            int endIndex = typeName.IndexOf(',', versionIndex);
			if (endIndex == -1)
				return typeName.Substring (0, versionIndex - 2);
			else
				return typeName.Remove (versionIndex - 2, endIndex - versionIndex + 2);
		}
		/// <summary>
		/// Expects an object[] whose first item equals the upper-cased assembly file name and whose
		/// second is a Hashtable; anything else yields null.
		/// </summary>
		private static Hashtable ReadCompiledLicenses (Stream stream, string assemblyName) {
			BinaryFormatter formatter = new BinaryFormatter ();
			formatter.Binder = new CompiledLicensesBinder ();
			object[] entries = formatter.Deserialize(stream) as object[];
			if (entries != null && entries[0] is String && (string)entries[0] == assemblyName)
				return entries[1] as Hashtable;
			return null;
		}
		/// <summary>
		/// Lets deserialization build only object[], string and Hashtable; any other type name
		/// throws SerializationException.
		/// </summary>
		private sealed class CompiledLicensesBinder : SerializationBinder {
			public override Type BindToType (string assemblyName, string typeName) {
				if (typeName == typeof(object[]).FullName || typeName == typeof(string).FullName || typeName == typeof(Hashtable).FullName)
					return Type.GetType(typeName);
				throw new SerializationException(typeName);
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static string GetDiagnosticsReport() {
			StringBuilder report = new StringBuilder();
			report.Append(ResourceStrings.ಀ("M_SystemInfo"));
			report.Append(Environment.NewLine);
			report.Append("--------------------------------------------------");
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(ConfigValues.ಟ());
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(ResourceStrings.ಀ("M_Assemblies"));
			report.Append(Environment.NewLine);
			report.Append("--------------------------------------------------");
			report.Append(Environment.NewLine);
			report.Append(Environment.NewLine);
			report.Append(ConfigValues.ಠ());
			return report.ToString();
		}
		/// <summary>
		/// Only one lookup runs at a time across all threads, because the whole body holds
		/// syncLock. A successful return still passes through finally, which restores
		/// currentContext and culture, clears Current and frees the native handle. When no license
		/// is found and a context exists, finally throws NoLicenseException in place of returning
		/// null.
		/// </summary>
		private static SecureLicense GetLicenseCore(object instance, Type type, LicenseRequest request, LicenseContext licenseContext, StackTrace stackTrace) {
			if (instance == null && type == null)
                throw new ArgumentNullException("instance");
			if (type == null) {
				type = instance.GetType();
				// For an ASP.NET Page whose assembly carries GeneratedCodeAttribute, the base type
				// is used as the licensed type.
				if (instance is System.Web.UI.Page && Attribute.GetCustomAttribute(type.Assembly, typeof(System.CodeDom.Compiler.GeneratedCodeAttribute)) != null)
					type = type.BaseType;
			}
			lock (syncLock) {
				SecureLicense license = null;
				ArrayList delayed = new ArrayList();
				SecureLicenseContext previous = null;
				SecureLicenseContext context = null;
				CultureInfo culture = null;
				IntPtr handle = IntPtr.Zero;
                try {
					// The NativeGuard handle is acquired only under these conditions, and any
					// failure is ignored; the innermost finally releases it whenever it is
					// non-zero.
					if (NativeGuard.aov && (int)RuntimeEnvironment.bid.bib > 81) {
						try {
							NativeGuard.ಢ(ref handle);
						} catch {
						}
					}
					if (request != null)
						request.ಀ();
					else
						request = new LicenseRequest () { bem = true } ;
					culture = ConfigValues.ಆ();
                    context = new SecureLicenseContext(licenseContext == null ? LicenseManager.CurrentContext : licenseContext, type, instance, request, stackTrace);
                    previous = currentContext;
                    currentContext = context;
                    ConfirmationService.atp (context, type);
                    SecureLicenseContext.Current = context;
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(ConfirmationService.ati, "PriradorSoftwareEnterpriseLicense")) {
						String enterpriseXml = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(ConfirmationService.ati, "PriradorSoftwareEnterpriseLicense");
						LicenseFile enterpriseFile = new LicenseFile();
						enterpriseFile.LoadXml(enterpriseXml);
						license = CacheLicense ( context, FindLicense ( context, enterpriseFile.Licenses, false, delayed ) );
						// The enterprise license is returned early only when ಓ and ಒ are false,
						// ben is empty and the subscription check does not throw. A thrown check
						// logs a warning and clears the license. When any of those flags is set,
						// the license skips the check, the later sources are bypassed and it is
						// returned at the end.
						if (license != null && !request.ಓ && String.IsNullOrEmpty(request.ben) && !request.ಒ) {
							try {
								Rhino.Licensing.SubscriptionManager subscription = new Rhino.Licensing.SubscriptionManager ( license.ao_, ConfirmationService.ati );
								subscription.Validate();
								return license;
							}catch (Exception ex) {
								context.ReportWarning(ex.Message, null, ex);
								license = null;
							}
						}
					}
                    // The second persisted source is skipped for types whose name contains
                    // "ELicense".
                    if (license == null && !type.Name.Contains("ELicense") && Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(ConfirmationService.ati, ConfirmationService.atn())) {
                        String storedXml = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(ConfirmationService.ati, ConfirmationService.atn());
                        LicenseFile storedFile = new LicenseFile();
                        storedFile.LoadXml(storedXml);
                        license = CacheLicense(context, FindLicense(context, storedFile.Licenses, false, delayed));
                        if (license != null)
                            return license;
                    }
                    if (license == null) {
                        try {
                            LicenseFile file = LoadLicenseFile(type);
                            if (file != null)
                                license = CacheLicense(context, FindLicense(context, file.Licenses, false, delayed));
                            else
                                context.ReportError("E_NoLicensesFound", null, null, ErrorSeverity.Low, ResourceStrings.ಀ("M_CurrentAssembly"));
                        }catch (Exception ex) {
								context.ReportError("E_NoLicensesFound", null, ex, ErrorSeverity.High, ResourceStrings.ಀ("M_CurrentAssembly"));
                        }
                    }
                    // Second pass over licenses put aside earlier, now with trials included and
                    // nothing left to defer.
                    if (license == null)
                        license = CacheLicense(context, FindLicense(context, delayed, true, null));
                    if (license != null)
                        return license;
                }catch (Exception ex){
                    license = null;
                    if (context != null){
						context.ReportError("E_UnexpectedValidate", null, ex, ErrorSeverity.High);
					} else
						throw;
				}finally {
					try {
                        if (context != null) {
                            if (license == null) {
                                if (context.IsPrimary)
                                    context.ReportError("E_StoppedLooking", null, null, ErrorSeverity.Low);
                                try {
                                    context.StartFailureReport();
                                } catch {
                                }
                            }
                            // The developer-mode banner is registered on success and on failure
                            // alike whenever these three flags line up.
                            if (context.Options.ಆ && !context.Options.ಇ && ConfigValues.bki)
                                context.RegisterPageScript("<div style=\"background-color:yellow;color:black;padding: 5px; font: bold 10pt Tahoma\">" + ResourceStrings.ಀ("M_UsingDeveloperMode") + "</div>", "DLX_DeveloperMode", null, DeveloperModeHelp.ಀ, false);
                            try {
                                context.DisposeIfUnused();
                            } catch {
                            }
                        }
                        currentContext = previous;
                        if (culture != null) {
                            try {
                                ConfigValues.ಅ(culture);
                            } catch {
                            }
                        }
                        SecureLicenseContext.Current = null;
                        if (license == null && context != null)
                            throw new NoLicenseException(context);
                    } finally {
                        if (handle != IntPtr.Zero) {
                            NativeGuard.ಣ(handle);
                        }
                    }
                }
                return license;
            }
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(1, false);
			return GetLicenseCore(instance, type, null, context, stackTrace);
		}
		/// <summary>
		/// In spite of its name, this deactivates the license. It returns false when the license
		/// has no ActivationLimit that both has an activation code and can be deactivated.
		/// Deactivation runs in two passes, CheckPermission then Commit, and any result other than
		/// Valid stops it with false. On success the persisted license is cleared and the context's
		/// activation code is returned.
		/// </summary>
		internal static bool ValidateCore (SecureLicense license, object instance, Type type, LicenseRequest request, StackTrace stackTrace, out string[] activationCodes) {
			LicenseGuard.RequireNotNull(license, "license");
			if (instance == null && type == null)
				throw new ArgumentNullException("instance");
			if (type == null)
				type = instance.GetType();

			activationCodes = null;
			// On a non-STA thread, unless ConfigValues.bkj or bki is set, the work is handed to a
			// ValidateCoreTask started by ard. Its captured exception is rethrown and its codes
			// are read from lastActivationCodes.
			if (Thread.CurrentThread.ApartmentState != ApartmentState.STA && !ConfigValues.bkj && !ConfigValues.bki) {
				ValidateCoreTask task = new ValidateCoreTask (license, instance, type, request, stackTrace);
				task.ard();
				if (task.Error != null)
					throw task.Error;
				activationCodes = lastActivationCodes;
				return task.IsValid;
			}
			lock (syncLock) {
				SecureLicenseContext previous = null;
				SecureLicenseContext context = null;
				CultureInfo culture = null;
				try {
					culture = ConfigValues.ಆ();
					context = new SecureLicenseContext(LicenseManager.CurrentContext, type, instance, request, stackTrace);
					previous = currentContext;
					currentContext = context;
					SecureLicenseContext.Current = context;
					// IsCloned is true exactly when HelpRequested has subscribers.
					context.IsCloned = helpRequested != null;
					Limit[] limits = license.ac_.ಉ (typeof (ActivationLimit), true);
					if ((limits == null || limits.Length == 0))
						return false;
					
					bool canDeactivate = false;
					foreach (ActivationLimit limit in limits)
						canDeactivate |= limit.HasActivationCode && limit.CanDeactivate;
					if (!canDeactivate)
						return false;
					context.SetActiveLicense (license);
					DeactivationPhase phase = DeactivationPhase.CheckPermission;
					for (int pass = 0; pass < 2; pass++) {
						foreach (ActivationLimit limit in limits) {
							if (!limit.HasActivationCode || !limit.CanDeactivate)
								continue;
							if (limit.Deactivate (context, true, phase) != ValidationResult.Valid)
								return false;
						}
						phase = DeactivationPhase.Commit;
					}
					license.ps (false);
					license.bdm.ClearPersistedLicense (true, true);
					if (activationCodes == null)
						activationCodes = new string[1];
					activationCodes[0] = context.ActivationCode;
					return true;
				}catch (Exception E) {
					throw E;
				}finally {
					// The context is disposed only when nothing depends on it any longer.
					// InvalidateLicense always runs, even after false or an exception, so the
					// license leaves the cache. Because this thread holds syncLock, its TryEnter
					// succeeds and the removal runs synchronously.
					if (context != null && !context.HasPendingDelays && !context.IsValidationThreadAlive && !context.HasListeners)
						context.Dispose();
					currentContext = previous;
					if (culture != null)
						ConfigValues.ಅ(culture);
					InvalidateLicense(license);
					SecureLicenseContext.Current = null;
				}
			}
		}
        /// <summary>
        /// Holds everything RegisterProcessor gathered. Method is resolved once at registration, so
        /// lookups through GetProcessor need no reflection.
        /// </summary>
        internal sealed class ProcessorRegistration {
            public Assembly ProcessorAssembly;
            public CodeAlgorithm Algorithm;
            public object Processor;
            public string MethodName;
            public MethodInfo Method;
            public string Key;
        }

        /// <summary>
        /// Holds one queued event call; ProcessQueue reads only Handler and Arguments.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
		private struct QueuedInvocation {
			public SecureLicenseContext Context;
			public Delegate Handler;
			public object[] Arguments;
			public QueuedInvocation (SecureLicenseContext context, Delegate handler, params object[] arguments) {
				Context = context;
				Handler = handler;
				Arguments = arguments;
			}
		}
		/// <summary>
		/// These delegate types exist so InvalidateTypeLicenses and InvalidateLicense can run their
		/// removal asynchronously through BeginInvoke.
		/// </summary>
		private delegate void TypeCallback (Type type);
		private delegate void LicenseCallback (SecureLicense license);
		/// <summary>
		/// Looks up by the licensed type's assembly, not the caller's; it returns null when nothing
		/// is registered for that algorithm.
		/// </summary>
		internal static ProcessorRegistration GetProcessor (SecureLicenseContext context, CodeAlgorithm algorithm) {
			Assembly assembly = context.LicensedType.Assembly;
			return processors[assembly.FullName + ":" + algorithm.ToString ()] as ProcessorRegistration;
		}
		/// <summary>
		/// A second registration for the same assembly and algorithm throws
		/// E_ProcessorAlreadyRegistered. The method is found by name ignoring case, public or not,
		/// instance only; when it is not found, nothing is stored. Overloads sharing the name make
		/// GetMethod throw AmbiguousMatchException.
		/// </summary>
		public static void RegisterProcessor (Assembly assembly, CodeAlgorithm algorithm, object processor, string methodName, string key) {
			LicenseGuard.RequireNotNull(assembly, "asm");
			LicenseGuard.RequireNotNull(processor, "processor");
			LicenseGuard.RequireNotNull(methodName, "methodName");
			LicenseGuard.IsCallerFromAssembly (assembly);
			string registrationKey = assembly.FullName + ":" + algorithm.ToString();
			lock (syncLock) {
				if (processors [registrationKey] != null)
					throw new SecureLicenseException ("E_ProcessorAlreadyRegistered");
				ProcessorRegistration registration = new ProcessorRegistration {
					ProcessorAssembly = assembly,
					Algorithm = algorithm,
					Processor = processor,
					MethodName = methodName,
					Key = key,
					Method = processor.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
				};
				if (registration.Method == null)
					throw new SecureLicenseException("E_ProcessorMethodNotFound", methodName);
				processors [registrationKey] = registration;
			}
		}
		/// <summary>
		/// Carries the arguments of a GetLicenseCore call; Execute stores either the license or the
		/// exception, which callers then read from Result and Error.
		/// </summary>
		private class ValidateTask : cy {
			private object instance;
			private Type type;
			private LicenseRequest request;
			private LicenseContext licenseContext;
			private StackTrace stackTrace;
			private Exception error;
			private SecureLicense result;
			public ValidateTask (object instance, Type type, LicenseRequest request, LicenseContext licenseContext, StackTrace stackTrace) {
				this.instance = instance;
				this.type = type;
				this.request = request;
				this.licenseContext = licenseContext;
				this.stackTrace = stackTrace;
				fp_ = true;
			}

			protected override void Execute () {
                try {
					result = SecureLicenseProvider.GetLicenseCore(instance, type, request, licenseContext, stackTrace);
                }catch (Exception ex) {
					error = ex;
				}
			}
			public Exception Error {
				get {
					return error;
				}
			}
			public SecureLicense Result {
				get {
					return result;
				}
			}
		}
		/// <summary>
		/// Carries the arguments of a ValidateCore call. Execute stores the outcome in isValid, or
		/// the thrown exception in error.
		/// </summary>
		private class ValidateCoreTask : cy {
			private object instance;
			private Type type;
			private LicenseRequest request;
			private SecureLicense license;
			private StackTrace stackTrace;
			private Exception error;
			private bool isValid;
			public ValidateCoreTask (SecureLicense license, object instance, Type type, LicenseRequest request, StackTrace stackTrace) {
				this.license = license;
				this.instance = instance;
				this.type = type;
				this.request = request;
				this.stackTrace = stackTrace;
				fp_ = true;
			}

			protected override void Execute () {
                try {
					// The activation codes are written straight into the shared static field,
					// which the waiting ValidateCore reads after the task is done.
					isValid = SecureLicenseProvider.ValidateCore(license, instance, type, request, stackTrace, out SecureLicenseProvider.lastActivationCodes);
                }catch (Exception ex) {
                   error = ex;
                }
            }
			public Exception Error {
				get {
					return error;
				}
			}
			public bool IsValid {
				get {
					return isValid;
				}
			}
		}
    }
}
