/*
 * Enforces license limits and supports their checks. A use-count limit keeps its count in a
 * monitor shared through License.RuntimeState. Validation and grant calls consult that monitor and
 * fall back to the extension mechanism when uses run out. A version limit compares the licensed
 * type's assembly version against a range. The Guard helpers do argument checks and walk the call
 * stack to see who invoked a guarded method. A resource resolver serves manifest resources for
 * URIs whose host names an assembly.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Limits how many times a license can be used. The running count lives in a UseMonitor kept in
    /// License.RuntimeState rather than in this object. Exhausted uses are routed to the inherited
    /// extension logic before an error is reported.
    /// </summary>
    [Serializable()]
    class UseLimit : ExtendableLimit {
        /// <summary>
        /// Defaults to Cumulative, and only that type makes the monitor report its new count back
        /// to the limit.
        /// </summary>
        UseLimitType useLimitType = UseLimitType.Cumulative;
        /// <summary>
        /// Excluded from serialization, so a deserialized instance finds or creates its monitor
        /// again on first use.
        /// </summary>
        [NonSerialized]
        UseMonitor cachedMonitor;
        /// <summary>
        /// Defaults to true. ReadFromXml keeps it true unless the attribute is exactly "false".
        /// </summary>
        bool autoUseOnValidate = true; 
        bool autoUseOncePerSession, allowUseRemove;

        public UseLimit() {}

        public override string Description => LicenseMessages.GetString("M_UseLimitDescription");

        public override string Name => "Use";
        
        /// <summary>
        /// Uses Guard to inspect the call stack. If the method calling this is declared in
        /// UseMonitor, or in UseLimit or a subclass, the result is 0. Any other caller gets
        /// MaxExtendableValue. The UseMonitor constructor relies on this for its starting count.
        /// </summary>
        internal int GetMaxAllowedUses() {
            if (!Guard.CallerIsAssignableTo(typeof(UseMonitor)) && !Guard.CallerDerivesFromDeclaringType()) return ((IExtendableLimit)this).MaxExtendableValue;
            return 0;
        }

        internal void ClampUses(int value) {
            if (!Guard.CallerIsAssignableTo(typeof(UseMonitor))) value = Math.Max(value, ((IExtendableLimit)this).MaxExtendableValue);
        }

		/// <summary>
		/// Like every setter here, calls AssertNotReadOnly before the equality test, so the
		/// read-only check runs even when the value is unchanged.
		/// </summary>
		public UseLimitType UseLimitType { 
			get { return useLimitType; }
			set { 
				AssertNotReadOnly();
				if (this.useLimitType != value) {
					this.useLimitType = value;
					OnPropertyChanged("UseLimitType"); 
				}
			}
		}

		/// <summary>
		/// Reads and writes the extendable value from the base class. Values below 1 are rejected,
		/// and the change event is raised only when the value actually differs.
		/// </summary>
		public int Uses { 
			get { return ((IExtendableLimit)this).ExtendableValue; } 
			set { 
				AssertNotReadOnly();
				if (value < 1) throw new ArgumentOutOfRangeException("Uses", value, LicenseMessages.GetString("E_PropertyAtLeast", "Uses", 1));
				if (((IExtendableLimit)this).ExtendableValue != value) {
					((IExtendableLimit)this).ExtendableValue = value; 
                    OnPropertyChanged("Uses");
				}
			} 
		}

        public bool AutoUseOnValidate { 
            get { return this.autoUseOnValidate; }
            set { 
                AssertNotReadOnly();
                if (this.autoUseOnValidate != value) { 
                    this.autoUseOnValidate = value; 
                    OnPropertyChanged("AutoUseOnValidate"); 
                } 
            } 
        }

        public bool AutoUseOncePerSession {
            get { return autoUseOncePerSession; }
            set { 
                AssertNotReadOnly();
                if (this.autoUseOncePerSession != value) { 
                    this.autoUseOncePerSession = value; 
                    OnPropertyChanged("AutoUseOncePerSession"); 
                } 
            } 
        }

        public bool AllowUseRemove {
            get { return this.allowUseRemove; }
            set {
                AssertNotReadOnly();
                if (this.allowUseRemove != value) {
                    this.allowUseRemove = value;
                    OnPropertyChanged("AllowUseRemove");
                }
            }
        }

        /// <summary>
        /// Count and type joined by a comma, for example "5, Cumulative".
        /// </summary>
        public override string SummaryText
        {
            get { return string.Format("{0}, {1}", this.Uses, this.useLimitType); }
        }

        /// <summary>
        /// IsUsedUpTo(-1) compares the count with the current extendable value. When uses are
        /// exhausted, an extension is tried first. A non-Valid extension result is returned
        /// unchanged. If the limit is still exhausted after a successful extension, the limit error
        /// is reported. Only a limit with uses left reaches base.Validate.
        /// </summary>
        public override ValidationResult Validate(LicenseValidationContext context) {
            Guard.ThrowIfNull(context, "context");
            var monitor = GetMonitor();
            if (monitor.IsUsedUpTo(-1)) {
                var result = TryExtend(context);
                if (result != ValidationResult.Valid) return result;
                if (monitor.IsUsedUpTo(-1))
                    return context.ReportLimitError("E_UseLimitReached", this);
            }
			return base.Validate(context);
		}

		/// <summary>
		/// Unlike Validate, granting may consume a use. If the limit is already exhausted, an
		/// Invalid extension reports the limit error, and a Valid or Retry result is returned as
		/// is, without consuming a use or calling base.Granted. Any other result falls through to
		/// the auto-use step.
		/// </summary>
		public override ValidationResult Granted(LicenseValidationContext context) {
            Guard.ThrowIfNull(context, "context");
            var monitor = GetMonitor();
            if (monitor.IsUsedUpTo(-1)) {
                var result = TryExtend(context);
                switch (result) 	 {
                    case ValidationResult.Invalid: return context.ReportLimitError("E_UseLimitReached", this);
                    case ValidationResult.Valid:
                    case ValidationResult.Retry: return result;
                }
            }
            // Short-circuit order matters. TryUse runs only when auto-use is on and, with
            // once-per-session set, no marker exists under UniqueId + ".AutoUse". Example:
            // extendable value 3, count 2 → TryUse raises the count to 3 and returns true, so
            // base.Granted runs. The next grant sees 3 >= 3 and takes the extension path above.
            if (this.autoUseOnValidate && (!autoUseOncePerSession || License.RuntimeState[UniqueId + ".AutoUse"] == null) && !monitor.TryUse()) {
                var result = TryExtend(context);
                switch (result) {
                    case ValidationResult.Invalid: return context.ReportLimitError("E_UseLimitReached", this);
                    case ValidationResult.Valid:
                    case ValidationResult.Retry: return result;
                }
                // Records this limit in the runtime state under the session key checked in the
                // condition above.
                License.RuntimeState[UniqueId + ".AutoUse"] = this;
            }
            return base.Granted(context);
        }

        /// <summary>
        /// NotRequired while uses remain. Once exhausted, Extendable needs both the extension form
        /// and CanExtend; otherwise Expired.
        /// </summary>
        public override ExtensionState GetExtensionState(LicenseValidationContext context)
        {
            var monitor = GetMonitor();
            if (!monitor.IsUsedUpTo(-1)) return ExtensionState.NotRequired;
            if (UseExtensionForm && CanExtend) return ExtensionState.Extendable;
            return ExtensionState.Expired;
        }

        protected override int GetConsumedCount()
        {
            return GetMonitor().UseCount;
        }

        /// <summary>
        /// Passes the count straight through. A count of -1 would instead compare against the
        /// current extendable value.
        /// </summary>
        protected override bool HasReachedCount(int count)
        {
            var monitor = GetMonitor();
            return monitor.IsUsedUpTo(count);
        }

        /// <summary>
        /// Looks up the shared monitor on first call and caches it. The key LimitId + ".Monitor"
        /// lets separate UseLimit instances with the same LimitId share one use count. An existing
        /// monitor is re-attached so it reads this instance's Uses and flags.
        /// </summary>
        public UseMonitor GetMonitor() {
            if (this.cachedMonitor == null) {
                this.cachedMonitor = License.RuntimeState[LimitId + ".Monitor"] as UseMonitor;
                if (this.cachedMonitor == null) {
                    this.cachedMonitor = new UseMonitor(this);
                    License.RuntimeState[LimitId + ".Monitor"] = this.cachedMonitor;
                } else {
                    this.cachedMonitor.Attach(this);
                }
            }
            return this.cachedMonitor;
        }

        /// <summary>
        /// Returns false unless the base data and the useLimitType attribute are present. The
        /// boolean flags are true only for the exact strings shown, except autoUseOnValidate, which
        /// defaults to true.
        /// </summary>
        protected override bool ReadFromXml(System.Xml.XmlReader reader) {
            if (!base.ReadFromXml(reader)) return false;
            string value = reader.GetAttribute("useLimitType");
            if (value == null) return false;
            useLimitType = (UseLimitType) NumberParser.ParseInt32(value);
            autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
            this.autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
            this.allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";
            // A self-closing element has no children. It is consumed here so the reader is left
            // past it.
            if (reader.IsEmptyElement) {
                reader.Read();
                return true;
            }
            reader.Read();
            // Reads children until the first node that is not a start element, normally the
            // closing tag. That node is consumed and ends the loop.
            while (!reader.EOF) {
                if (reader.IsStartElement()) {
                    switch (reader.Name) {
                        // A Server element without an address makes the whole read fail. Present
                        // addresses are stored after NumberParser.DecodeString, mirroring the
                        // encoding in WriteToXml.
                        case "Server":
                            string address = reader.GetAttribute("address");
                            if (address == null) return false;
                            Servers.Add(NumberParser.DecodeString(address));
                            reader.Read();
                            break;
                        case "Limit": 
                            if (!ReadChildLimit(reader)) return false;
                            break;
                        default: 
                            reader.Skip();
                            break;
                    }
                } else {
                    reader.Read();
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the flags only when they differ from the defaults ReadFromXml assumes, so a round
        /// trip restores the same values.
        /// </summary>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSerializationContext context) {
            if (!base.WriteToXml(writer, context)) return false;
            writer.WriteAttributeString("useLimitType", ((int) useLimitType).ToString());
            if (this.autoUseOnValidate == false) { writer.WriteAttributeString("autoUseOnValidate", "false"); }
            if (this.autoUseOncePerSession) writer.WriteAttributeString("autoUseOncePerSession", "true");
            if (this.allowUseRemove) writer.WriteAttributeString("allowUseRemove", "true");
            foreach (string address in Servers) { writer.WriteStartElement("Server"); writer.WriteAttributeString("address", NumberParser.EncodeString(address)); writer.WriteEndElement(); }
            return true;
        }

        /// <summary>
        /// Example: extendable value 10, 4 uses consumed, minimum 0 → remaining max(0, 10 - 4) = 6,
        /// total 10 - 0 = 10. Remaining is floored at 0 if more uses were consumed than the current
        /// value allows.
        /// </summary>
        public override string DescribeRemaining(LicenseValidationContext context) {
            int uses = GetConsumedCount();
            var real = ((IExtendableLimit)this).ExtendableValue;
            var min = ((IExtendableLimit)this).MinExtendableValue;
            return LicenseMessages.GetString("M_UsesRemaining", Math.Max(0, real - uses), real - min);
        }
    }

    /// <summary>
    /// Holds the use count for a UseLimit and applies increments and decrements against that
    /// limit's current extendable value. The limit reference can be swapped with Attach.
    /// </summary>
    internal sealed class UseMonitor
    {
        int useCount;
        UseLimit limit;

        /// <summary>
        /// Raised by TryUse each time a use is refused.
        /// </summary>
        public event EventHandler UseExpired;
        void OnUseExpired(EventArgs e) { if (this.UseExpired != null) this.UseExpired(this, e); }

        /// <summary>
        /// Starts from GetMaxAllowedUses, which returns 0 when invoked from this constructor.
        /// </summary>
        internal UseMonitor(UseLimit useLimit) {
            this.limit = useLimit;
            useCount = useLimit.GetMaxAllowedUses();
        }
        
        public UseLimit Limit => limit;
        public int UseCount => this.useCount;
        /// <summary>
        /// Based on Uses, which reads the same extendable value TryUse compares against. Floored at
        /// 0.
        /// </summary>
        public int RemainingUses => Math.Max(0, this.limit.Uses - this.useCount);

        /// <summary>
        /// Succeeds only while the count is below the extendable value. Example: value 5, count 4 →
        /// count becomes 5, true; the next call raises UseExpired and returns false.
        /// </summary>
        public bool TryUse() {
            if (this.useCount < ((IExtendableLimit)this.limit).ExtendableValue) {
                this.useCount++;
                if (this.limit.UseLimitType == UseLimitType.Cumulative) this.limit.ClampUses(this.useCount);
                return true;
            }
            this.OnUseExpired(EventArgs.Empty);
            return false;
        }

        /// <summary>
        /// Throws unless the limit allows removal. The count never goes below 0.
        /// </summary>
        public void RemoveUse()
        {
            if (!this.limit.AllowUseRemove)
                throw new SecureLicenseException("E_CannotReduceUsage");

            useCount--;
            if (this.useCount < 0)
                useCount = 0;
            if (this.limit.UseLimitType == UseLimitType.Cumulative)
                this.limit.ClampUses(this.useCount);                            
        }

        /// <summary>
        /// -1 means "the limit's current extendable value"; any other count is compared directly.
        /// </summary>
        public bool IsUsedUpTo(int count) {
            return this.useCount >= (count == -1 ? ((IExtendableLimit)this.limit).ExtendableValue : count);
        }

		internal void Attach(UseLimit useLimit) {
			this.limit = useLimit;
		}

    }

    /// <summary>
    /// Restricts a license to a range of assembly versions, either the assembly version or the file
    /// version. A null bound leaves that side of the range open.
    /// </summary>
    [Serializable()]
    class VersionLimit : Limit {
        /// <summary>
        /// Both bounds start as Version() (0.0), so an unset limit accepts only version 0.0.
        /// </summary>
        Version minimum = new Version();
        Version maximum = new Version();
        bool checkFileVersion;

        public VersionLimit() { }
        
        [Description("The minimum assembly version allowed to use the license.")]
        public Version Minimum { get { return this.minimum; } set { if (this.minimum != value) { AssertNotReadOnly(); this.minimum = value; OnPropertyChanged("Minimum");} } } 
        public Version Maximum { get { return this.maximum; } set { if (this.maximum != value) { AssertNotReadOnly(); this.maximum = value; OnPropertyChanged("Maximum");} } }
        public bool CheckFileVersion { get { return this.checkFileVersion; } set { AssertNotReadOnly(); if (checkFileVersion != value) { checkFileVersion = value; OnPropertyChanged("CheckFileVersion"); } } }

        public override string Description => LicenseMessages.GetString("M_VersionLimitDescription");

        public override string Name => "Version";

        public override ValidationResult Validate(LicenseValidationContext context) {
            Guard.ThrowIfNull(context, "context");
            Version low, high;
            // Bounds given in reverse order are swapped. Example: minimum 2.0 and maximum 1.0 test
            // the range 1.0 to 2.0, so 1.5 passes.
            if (this.maximum != null && this.maximum < this.minimum) {
                low = this.maximum;
                high = this.minimum;
            } else {
                low = this.minimum;
                high = this.maximum;
            }
            Version version;
            // With CheckFileVersion set, the file version read by AssemblyVersionReader replaces
            // the assembly name's version.
            if (checkFileVersion) version = AssemblyVersionReader.FromAssembly(context.LicensedType.Assembly).GetFileVersion();
            else version = context.LicensedType.Assembly.GetName().Version;
            if ((low == null || version >= low) && (high == null || version <= high)) return base.Validate(context);
            // When both bounds are the same version, the single-version message is used; otherwise
            // the range message shows both configured bounds.
            if (low != null && low.CompareTo(high) == 0) return context.ReportError("E_VersionMismatch", null, null, ErrorSeverity.Low, this.maximum);
            return context.ReportError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, this.minimum, this.maximum);
        }

        /// <summary>
        /// At least one of minimum or maximum must be present. A missing one becomes null, an open
        /// bound. new Version throws on a malformed string.
        /// </summary>
        protected override bool ReadFromXml(System.Xml.XmlReader reader) {
            string a1 = reader.GetAttribute("minimum");
            string a2 = reader.GetAttribute("maximum");
            this.checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";
            if (a1 == null && a2 == null) return false;
            if (a1 != null) this.minimum = new Version(a1);
            else this.minimum = null;
            if (a2 != null) this.maximum = new Version(a2);
            else this.maximum = null;
            return this.ReadChildLimits(reader);
        }

        /// <summary>
        /// Returns false when both bounds are null, matching ReadFromXml, which rejects that state.
        /// </summary>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSerializationContext context) {
            if (this.minimum == null && this.maximum == null) return false;
            if (this.maximum != null) writer.WriteAttributeString("maximum", this.maximum.ToString());
            if (this.minimum != null) writer.WriteAttributeString("minimum", this.minimum.ToString());
			if (this.checkFileVersion) writer.WriteAttributeString("checkFileVersion", "true");
            return true;
        }
    }

    /// <summary>
    /// Static helpers. Some throw argument exceptions. Others inspect the call stack to identify
    /// the method that invoked a guarded method.
    /// </summary>
    internal class Guard
    {
        private Guard() { }

        public static void ThrowIfNullWithMessage(object value, string paramName, string message) {
            if (value == null) throw new ArgumentNullException(paramName, message);
        }

        public static void ThrowIfNull(object value, string paramName) {
            ThrowIfNullWithMessage(value, paramName, null);
        }

        /// <summary>
        /// An empty string also raises ArgumentNullException, not ArgumentException.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string value, string paramName, string message) {
            if (value == null || value.Length == 0) throw new ArgumentNullException(paramName, message);
        }

        public static void RequireNonEmpty(string value, string paramName) {
            ThrowIfNullOrEmpty(value, paramName, null);
        }

        /// <summary>
        /// Strict comparison: a value equal to the bound throws ArgumentOutOfRangeException with no
        /// message.
        /// </summary>
        public static void RequireGreater(int value, int bound, string paramName) {
            if (value > bound) return;
            throw new ArgumentOutOfRangeException(paramName, value, (string) null);
        }

        public static void RequireGreaterOrEqual(int value, int bound, string paramName) {
            if (value >= bound) return;
            throw new ArgumentOutOfRangeException(paramName, value, (string) null);
        }

        public static void RequireLess(int value, int bound, string paramName) {
            if (value < bound) return;
            throw new ArgumentOutOfRangeException(paramName, value, (string) null);
        }

        public static void RequireLessOrEqual(int value, int bound, string paramName) {
            if (value <= bound) return;
            throw new ArgumentOutOfRangeException(paramName, value, (string) null);
        }

        /// <summary>
        /// The guarded method is the first frame outside Guard, and its caller is the next distinct
        /// frame. Returns true when that caller's declaring type is assignable to the given type.
        /// Any missing frame or method gives false.
        /// </summary>
        public static bool CallerIsAssignableTo(Type type) {
			MethodBase flushMetodBase;
			MethodBase topMemberMethodBase = FindMethodBase(new StackTrace(1, false), out flushMetodBase);
			if (flushMetodBase == null || flushMetodBase.DeclaringType == null || topMemberMethodBase == null || topMemberMethodBase.DeclaringType == null)
				return false;
			return type.IsAssignableFrom(topMemberMethodBase.DeclaringType);
		}

		/// <summary>
		/// Returns true when the caller's declaring type is the guarded method's declaring type or
		/// derives from it.
		/// </summary>
		public static bool CallerDerivesFromDeclaringType() {
			MethodBase flushMetodBase;
            MethodBase topMemberMethodBase = FindMethodBase(new StackTrace(1, false), out flushMetodBase);
			if (flushMetodBase == null || flushMetodBase.DeclaringType == null || topMemberMethodBase == null || topMemberMethodBase.DeclaringType == null)
				return false;
			return flushMetodBase.DeclaringType.IsAssignableFrom(topMemberMethodBase.DeclaringType);
		}

		/// <summary>
		/// The loop body runs at most once. It compares the given assembly with the assembly of the
		/// caller's reflected type.
		/// </summary>
		public static bool CallerIsInAssembly(Assembly assembly) {
			MethodBase callingMethod;
			MethodBase memberMethod = FindMethodBase(new StackTrace(1, false), out callingMethod);
			while (callingMethod != null && memberMethod != null) {
				if (callingMethod.DeclaringType == null || memberMethod.DeclaringType == null) break;
				if (assembly == memberMethod.ReflectedType.Assembly) return true;
				return false;
			}
			return false;
		}

		/// <summary>
		/// GetCallingAssembly yields the assembly of the guarded method that called this. The check
		/// therefore asks whether that method's caller comes from the same assembly.
		/// </summary>
		public static bool CallerIsInCallingAssembly() {
			return CallerIsInAssembly(Assembly.GetCallingAssembly());
		}
        
        /// <summary>
        /// First skips frames declared in Guard. The first other frame becomes callingMethod. It
        /// then walks outward, skipping frames that look like the same method, and returns the
        /// first frame that differs. Null is returned when a frame, method or declaring type is
        /// missing or the stack runs out.
        /// </summary>
        static MethodBase FindMethodBase(StackTrace stackTrace, out MethodBase callingMethod) {
			int i = 0;
			callingMethod = null;
			while (i < stackTrace.FrameCount) {
				StackFrame lastFrame = stackTrace.GetFrame(i);
				if (lastFrame == null) return null;
				callingMethod = lastFrame.GetMethod();
				if (callingMethod == null || callingMethod.DeclaringType == null) return null;
				if (callingMethod.DeclaringType != typeof(Guard)) break;
				callingMethod = null;
				i++;
			}
			if (callingMethod == null) return null;
			i++;
			while (i < stackTrace.FrameCount) {
				StackFrame memberFrame = stackTrace.GetFrame(i);
				if (memberFrame == null) return null;
				MethodBase method = memberFrame.GetMethod();
				if (method == null || method.DeclaringType == null) return null;
				// A frame with a different type or name counts as a different method. With the
				// same name, a constructor/method mismatch or a differing parameter type in the
				// shared prefix also counts as different.
				if (callingMethod.DeclaringType != method.DeclaringType || callingMethod.Name != method.Name) return method;
				if (callingMethod.IsConstructor) {
					if (method.IsConstructor == false) return method;
				} else {
					if (method.IsConstructor) return method;

					MethodInfo methodInfo1 = callingMethod as MethodInfo;
					MethodInfo methodInfo2 = method as MethodInfo;
					ParameterInfo[] parameters1 = methodInfo1.GetParameters();
					ParameterInfo[] parameters2 = methodInfo2.GetParameters();

					if (parameters1 == null && parameters2 == null) return method;
					if (parameters2 != null)
					{
						if (parameters1 == null)
							return method;
						for (int k = 0; k < parameters2.Length && k < parameters1.Length; k++)
						{
							if (parameters1[k].ParameterType != parameters2[k].ParameterType)
								return method;
						}
					}
				}
				i++;
			}
			return null;
		}

        /// <summary>
        /// Passes flag 1 to the native verification routine and reads the answer from the out
        /// parameter only.
        /// </summary>
        public static bool IsStrongNamed(string fileName) {
            int pBool;
            int num = StrongNameSignatureVerification(fileName, 1, out pBool);
            return pBool == 1;
        }

        [DllImport("mscoree", CharSet = CharSet.Unicode)]
        static extern int StrongNameSignatureVerification(string fileName, [In] int flags, out int pBool);

    }

    /// <summary>
    /// Serves manifest resources for URIs of the "asmres" scheme. The URI host names the assembly,
    /// and the path names the resource.
    /// </summary>
    internal sealed class AssemblyResourceResolver : ResourceResolverBase
    {
        public AssemblyResourceResolver() { }
        public string Scheme => "asmres";
        public bool Navigate => true;

        public bool CheckUri(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            return true;
        }

        /// <summary>
        /// The assembly comes from Assembly.Load on the host. Only if Load throws are the loaded
        /// assemblies searched for a case-insensitive name match. Any failure there returns null.
        /// </summary>
        public Stream GetResourceStream(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            Assembly assembly = null;

            try
            {
                assembly = Assembly.Load(uri.Host);
                if (assembly == null)
                    return null;
            }
            catch
            {
                try
                {
                    var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < currentAssemblies.Length; i++)
                    {
                        var asm = currentAssemblies[i];
                        if (string.Compare(uri.Host, asm.GetName().Name, true) == 0)
                        {
                            assembly = asm;
                            break;
                        }
                    }
                    if (assembly == null)
                        return null;
                }
                catch
                {
                    return null;
                }
            }

            // Step past starting /'s
            int start = 0;
            while (uri.PathAndQuery.Length > start
                    && (uri.PathAndQuery[start] == '/' || uri.PathAndQuery[start] == '\\')
                ) start++;

            // Remove starting /'s
            string resourceName = uri.PathAndQuery.Substring(start);

            // Replace / with .
            resourceName = resourceName.Replace('/', '.');
            resourceName = resourceName.Replace('\\', '.');

            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null) return stream;

            string[] resourceNames = assembly.GetManifestResourceNames();
            // No exact match, so the first resource whose name ends with the mapped name, ignoring
            // case, is used. For example, "MyLib.Images.logo.png" matches "Images.logo.png".
            for (int i = 0; i < resourceNames.Length; i++)
            {
                string resName = resourceNames[i];
                if (resName.Length >= resourceName.Length && string.Compare(resName, resName.Length - resourceName.Length, resourceName, 0, resourceName.Length, true) == 0)
                    return assembly.GetManifestResourceStream(resName);
            }
            return null;
        }
    }
}
