namespace ZaltaVex.Licensing.Limits { using Microsoft.Win32; using System.Threading; using Prirador.Licensing.Helpers;
	[System.Runtime.InteropServices.ComVisible(false)] internal sealed class LicenseValidator : System.ComponentModel.LicenseContext, System.IDisposable {
		/// <summary>
		/// The decoded key blob must start with these bytes; on any mismatch the data constructor
		/// returns early, so every key field stays null and later session-key decryptions cannot
		/// run.
		/// </summary>
		private static readonly byte[] HeaderMagic = { 88, 76, 75 };
		/// <summary>
		/// The blob packs its version into one Int32 as major in the high 16 bits and minor in the
		/// low 16 bits, so 3.0 is matched only by the packed value 3 &lt;&lt; 16 = 196608.
		/// </summary>
		private static readonly System.Version CurrentVersion = new System.Version(3, 0);
		public static readonly System.Version requiredVersion = CurrentVersion;
		/// <summary>
		/// Big-endian public exponent that CreateRsa places beside every modulus it imports, both
		/// for the blob signature check and for license signatures.
		/// </summary>
		private static readonly byte[] RsaExponent = { 1, 0, 1 };
		/// <summary>
		/// Target of the forwarded UsageMode, GetSavedLicenseKey, SetSavedLicenseKey and GetService
		/// calls. The reference-copy constructor assigns it only when ArgumentGuard.IsValid()
		/// returns true, so those calls need that check to have passed.
		/// </summary>
		private readonly System.ComponentModel.LicenseContext baseContext;
		/// <summary>
		/// Holds SecureLicense and LicenseFile objects added through TrackLicense and TrackFile
		/// with no duplicates; Dispose resets their caches and disposes every one that does not
		/// belong to activeLicense.
		/// </summary>
		private readonly System.Collections.ArrayList trackedItems = new System.Collections.ArrayList();
		private readonly string instanceId = System.Guid.NewGuid().ToString("N");
		/// <summary>
		/// Free-form values exposed through the Values property; nothing in this class reads or
		/// writes them itself.
		/// </summary>
		private readonly System.Collections.Hashtable values = new System.Collections.Hashtable();
		private readonly ValidationRecordCollection records = new ValidationRecordCollection();
		/// <summary>
		/// IsEnvironmentClean fills slot 0 with the kernel32 module, slot 1 with the result of
		/// loading an empty name, and slots 2 and 3 with two export addresses; slots 4 to 9 stay
		/// zero and the scan skips them.
		/// </summary>
		private readonly nint[] nativeHandles = new nint[10];
		private readonly System.Collections.ArrayList limitWatchers = new System.Collections.ArrayList();
		private readonly SecureLicenseCollection licenses = new SecureLicenseCollection();
		/// <summary>
		/// License whose own objects Dispose keeps alive and whose injectors may still render;
		/// SetActiveLicense also copies it into boundLicense.
		/// </summary>
		private SecureLicense activeLicense;
		internal SecureLicense namedLicense;
		internal LicenseFile licenseFile;
		/// <summary>
		/// Group record created by EnsureFailureRecord for the first failure after a license is
		/// bound; later failures become its sub-records until SetBoundLicense resets it to null.
		/// </summary>
		private ValidationRecord failureRecord;
		private System.Web.UI.Page page;
		private System.Web.HttpContext httpContext;
		/// <summary>
		/// Only the data constructor fills these. keyId stays plain, while encryptedSeed,
		/// serialKey, activationKey, publicKey and verificationKey hold ciphertext under sessionKey
		/// with a zero IV. Because sessionKey is random per instance, that ciphertext means nothing
		/// to any other validator.
		/// </summary>
		private readonly byte[] keyId;
		private SuperFormTheme theme;
		private readonly byte[] publicKey;
		public readonly byte[] encryptedSeed;
		private readonly byte[] serialKey;
		private readonly byte[] activationKey;
		private readonly byte[] verificationKey;
		public readonly byte[] sessionKey;
		/// <summary>
		/// Tri-state caches for IsWebRequest and IsServiceRequest: 0 means not yet asked, 1 means
		/// true, 2 means false, so each underlying check runs at most once per validator.
		/// </summary>
		private int webRequestState, serviceRequestState;
		/// <summary>
		/// The Flagged and Marked setters OR in the new value, so once either becomes true,
		/// assigning false leaves it true.
		/// </summary>
		private bool isReferenceCopy, allowUsage, flagged, marked, suppressed;
		private object target;
		private System.Type licensedType;
		private LicenseRequest options;
		private LicenseHandler handler;
		private string assemblyName;
		private ValidationRecord lastRecord;
		private SecureLicense boundLicense;
		private bool hasFailure, isShuttingDown;
		private int rank;
		/// <summary>
		/// Each thread sees its own value; the setter still takes LicenseLocks.SyncRoot so a write
		/// cannot interleave with code that holds that lock.
		/// </summary>
		[System.ThreadStatic] private static LicenseValidator threadInstance;
		private System.Diagnostics.StackTrace creationTrace;
		private System.Collections.Hashtable injectors;
		private Thread reportThread;
		private System.Collections.Hashtable delays;
		/// <summary>
		/// Milliseconds DecodeCode sleeps before doing any work; RegisterFailedAttempt raises it
		/// and a success resets it, which throttles repeated guessing of codes.
		/// </summary>
		private int retryDelay;
		private System.DateTime lastFailure;
		/// <summary>
		/// Ticks captured by the first BuildActivationCode call and reused afterwards, so every
		/// activation code built by this instance carries the same timestamp.
		/// </summary>
		private long activationTicks;
		internal string lastKey;
		/// <summary>
		/// Builds a lightweight copy tied to one license, without loading key material; sessionKey
		/// therefore stays null and TryUnlock returns false for such an instance. licensedType and
		/// target come from the parent, else from LicenseLocks.Current, else the license itself.
		/// When ArgumentGuard.IsValid() is false no field is set at all.
		/// </summary>
		internal LicenseValidator(SecureLicense license, LicenseValidator parent) {
			if (ArgumentGuard.IsValid()) {
				baseContext = System.ComponentModel.LicenseManager.CurrentContext;
				if (parent == null)
					parent = LicenseLocks.Current;
				if (parent == null) {
					licensedType = typeof(SecureLicense);
					target = license;
				} else {
					licensedType = parent.licensedType;
					target = parent.target;
				}
				boundLicense = license;
			}
		}
		/// <summary>
		/// Loads and unwraps the key material of the licensed assembly. licensedType falls back to
		/// the instance's type. It throws E_MissingPublicKey when no attribute supplies an encoded
		/// key, throws E_InvalidPublicKey when the signature check fails, and returns quietly with
		/// null keys on a bad header or version.
		/// </summary>
		internal LicenseValidator(System.ComponentModel.LicenseContext context, System.Type type, object instance, LicenseRequest request, System.Diagnostics.StackTrace trace) {
			ArgumentGuard.IsValid();
			baseContext = context; licensedType = type; target = instance; options = request; creationTrace = trace;
			if (licensedType == null && instance != null)
				licensedType = instance.GetType();
			if (licensedType != null) {
				// A LicenseKeyAttribute on the assembly takes precedence; only when it is absent
				// is the Feature string of a second assembly-level attribute type used as the
				// encoded key.
				LicenseKeyAttribute keyAttribute = System.Attribute.GetCustomAttribute(licensedType.Assembly, typeof(LicenseKeyAttribute)) as LicenseKeyAttribute;
				byte[] keyData;
				string encodedKey = null;
				if (keyAttribute == null) {
					var obfuscation = System.Attribute.GetCustomAttribute(
							licensedType.Assembly, typeof(System.Reflection.ObfuscationAttribute)) as
							System.Reflection.ObfuscationAttribute;
					if (obfuscation != null)
						encodedKey = obfuscation.Feature;
				} else
					encodedKey = keyAttribute.PublicKey;
				// The attribute text is decoded against the fixed alphabet and then passed through
				// CodecUtil.Scramble to give the raw blob that the rest of the constructor parses.
				if (encodedKey != null)
					keyData = CodecUtil.Scramble(CodecUtil.Decode(encodedKey, "7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X"));
				else {
					object[] args = new object[1];
					args[0] = type.Assembly;
					throw new SecureLicenseException("E_MissingPublicKey", (System.Exception)null, ErrorSeverity.Critical, args);
				}
				int offset = 0;
				for (; offset < HeaderMagic.Length; offset++) {
					if (keyData[offset] != HeaderMagic[offset])
						return;
				}
				// The version Int32 follows directly after the three header bytes, so offset is 3
				// here and 7 afterwards.
				int packedVersion = System.BitConverter.ToInt32(keyData, offset);
				offset += 4;
				System.Version keyVersion = new System.Version(packedVersion >> 16, packedVersion & 65535);
				if (!keyVersion.Equals(requiredVersion))
					return;
				// Blob layout: 3 header bytes, a 4-byte version, a 128-byte signature, a 32-byte
				// encrypted block, a 4-byte payload length, then the payload. The first 16
				// signature bytes serve as the outer AES IV and the next 32 as its key. With the
				// default PKCS7 padding, the 32-byte block decrypts to the 16-byte IV the payload
				// cipher needs.
				byte[] signature = new byte[128];
				ReadBlock(keyData, signature, ref offset);
				byte[] innerIv;
				System.Security.Cryptography.RijndaelManaged outerCipher = new System.Security.Cryptography.RijndaelManaged();
				try {
					byte[] buffer = new byte[16];
					System.Buffer.BlockCopy(signature, 0, buffer, 0, buffer.Length);
					outerCipher.IV = buffer;
					buffer = new byte[32];
					System.Buffer.BlockCopy(signature, outerCipher.IV.Length, buffer, 0, buffer.Length);
					outerCipher.Key = buffer;
					buffer = new byte[32];
					ReadBlock(keyData, buffer, ref offset);
					innerIv = outerCipher.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length);
				} finally {
					if (outerCipher != null)
						outerCipher.Dispose();
				}
				byte[] innerKey = new byte[32];
				// The payload's AES key is 32 bytes taken at offset 128 of an embedded image
				// resource rather than from the blob.
				System.Buffer.BlockCopy(EmbeddedImages.ImageData12, 128, innerKey, 0, innerKey.Length);
				byte[] payload = new byte[System.BitConverter.ToInt32(keyData, offset)];
				offset += 4;
				ReadBlock(keyData, payload, ref offset);
				byte[] verifierModulus = null;
				// The modulus that checks the blob signature sits in the lowest bits of a second
				// embedded image: a 2-byte length first, then that many bytes, read back to back.
				System.IO.MemoryStream imageStream = new System.IO.MemoryStream(EmbeddedImages.ImageData01);
				try {
					System.Drawing.Bitmap bitmap = System.Drawing.Image.FromStream(imageStream) as System.Drawing.Bitmap;
					try {
						System.Drawing.Imaging.BitmapData bits = bitmap.LockBits(
								new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
								System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						// Locking as Format32bppArgb gives 4 bytes per pixel, which is why
						// ReadHiddenByte skips every index where offset % 4 == 3, the fourth byte
						// of each pixel.
						byte[] pixels = new byte[bits.Stride * bits.Height];
						System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
						byte[] lengthBytes = new byte[2];
						int pixelOffset = ReadHiddenBytes(lengthBytes, pixels, 0);
						verifierModulus = new byte[System.BitConverter.ToInt16(lengthBytes, 0)];
						ReadHiddenBytes(verifierModulus, pixels, pixelOffset);
						bitmap.UnlockBits(bits);
					} finally {
						if (bitmap != null)
							bitmap.Dispose();
					}
				} finally {
					if (imageStream != null)
						imageStream.Dispose();
				}
				System.Security.Cryptography.RSACryptoServiceProvider verifier = CreateRsa(verifierModulus, false);
				try {
					// The signature covers the payload while it is still encrypted, so the check
					// runs before decryption. On failure the payload and modulus buffers are
					// cleared before throwing.
					if (!VerifySignature(verifier, payload, signature)) {
						System.Array.Clear(payload, 0, payload.Length);
						System.Array.Clear(verifierModulus, 0, verifierModulus.Length);
						throw new SecureLicenseException("E_InvalidPublicKey");
					}
				} finally {
					// Dispose errors are never rethrown from the finally block; they are reported
					// only in developer mode, so they cannot hide the signature result.
					try {
						verifier.Dispose();
					} catch (System.Exception ex) {
						if (options != null && options.DeveloperMode)
							ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
					}
				}
				System.Security.Cryptography.Rijndael payloadCipher = new System.Security.Cryptography.RijndaelManaged();
				try {
					payloadCipher.IV = innerIv;
					payloadCipher.Key = innerKey;
					// The IV and key arrays are cleared right after being assigned and before the
					// transform runs.
					System.Array.Clear(innerIv, 0, innerIv.Length);
					System.Array.Clear(innerKey, 0, innerKey.Length);
					payload = payloadCipher.CreateDecryptor().TransformFinalBlock(payload, 0, payload.Length);
				} finally {
					if (payloadCipher != null)
						payloadCipher.Dispose();
				}
				// Decrypted payload layout: a 2-byte length N, N bytes of DES ciphertext, an
				// 8-byte DES key, then an 8-byte DES IV. Setting offset to N + 2 jumps straight to
				// the key; for N = 200 the key is read from 202 and the IV from 210.
				byte[] keyBlock = new byte[System.BitConverter.ToInt16(payload, 0)];
				offset = keyBlock.Length + 2;
				System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider();
				try {
					byte[] desBytes = new byte[8];
					ReadBlock(payload, desBytes, ref offset);
					des.Key = desBytes;
					desBytes = new byte[8];
					ReadBlock(payload, desBytes, ref offset);
					des.IV = desBytes;
					keyBlock = des.CreateDecryptor().TransformFinalBlock(payload, 2, keyBlock.Length);
					System.Array.Clear(keyData, 0, keyData.Length);
					System.Array.Clear(payload, 0, payload.Length);
					// After the DES block is reversed, fields are read from offset 32: keyId at 32
					// to 47, seed at 48 to 79, serial key at 80 to 111, activation key at 112 to
					// 143. One byte is skipped, and the next byte times 8 gives the modulus
					// length, so a value of 16 yields a 128-byte modulus.
					System.Array.Reverse(keyBlock, 0, keyBlock.Length);
					offset = 32;
					keyId = new byte[16];
					ReadBlock(keyBlock, keyId, ref offset);
					encryptedSeed = new byte[32];
					ReadBlock(keyBlock, encryptedSeed, ref offset);
					serialKey = new byte[32];
					ReadBlock(keyBlock, serialKey, ref offset);
					activationKey = new byte[32];
					ReadBlock(keyBlock, activationKey, ref offset);
					offset++;
					int modulusLength = keyBlock[offset++] << 3;
					publicKey = new byte[modulusLength];
					ReadBlock(keyBlock, publicKey, ref offset);
					System.Array.Clear(keyBlock, 0, keyBlock.Length);
					// A fresh random session key is generated, and each secret is re-encrypted
					// with it under a zero IV while its plaintext array is cleared. With PKCS7
					// padding each 32-byte secret grows to 48 bytes of ciphertext, which the later
					// decryptions expect.
					System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider();
					sessionKey = new byte[32];
					random.GetBytes(sessionKey);
					System.Security.Cryptography.RijndaelManaged sessionCipher = new System.Security.Cryptography.RijndaelManaged();
					try {
						sessionCipher.IV = new byte[16];
						sessionCipher.Key = sessionKey;
						byte[] plain = encryptedSeed;
						encryptedSeed = sessionCipher.CreateEncryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
						System.Array.Clear(plain, 0, plain.Length);
						plain = serialKey;
						serialKey = sessionCipher.CreateEncryptor().TransformFinalBlock(serialKey, 0, serialKey.Length);
						System.Array.Clear(plain, 0, plain.Length);
						plain = activationKey;
						activationKey = sessionCipher.CreateEncryptor().TransformFinalBlock(activationKey, 0, activationKey.Length);
						System.Array.Clear(plain, 0, plain.Length);
						plain = publicKey;
						publicKey = sessionCipher.CreateEncryptor().TransformFinalBlock(publicKey, 0, publicKey.Length);
						System.Array.Clear(plain, 0, plain.Length);
						verificationKey = sessionCipher.CreateEncryptor().TransformFinalBlock(verifierModulus, 0, verifierModulus.Length);
						System.Array.Clear(verifierModulus, 0, verifierModulus.Length);
					} finally {
						if (sessionCipher != null)
							sessionCipher.Dispose();
					}
				} finally {
					// The DES provider is cleared even when parsing throws part way through.
					des.Clear();
				}
			}
		}
		/// <summary>
		/// Copies exactly destination.Length bytes and advances offset by that much, so consecutive
		/// calls read consecutive fields. Buffer.BlockCopy throws ArgumentException when the source
		/// is too short.
		/// </summary>
		private static void ReadBlock(byte[] source, byte[] destination, ref int offset) {
			System.Buffer.BlockCopy(source, offset, destination, 0, destination.Length);
			offset += destination.Length;
		}
		/// <summary>
		/// Gathers the lowest bit of eight successive bytes, least significant bit first, skipping
		/// the fourth byte of every pixel. Starting at 0 it reads bytes 0, 1, 2, 4, 5, 6, 8 and 9
		/// and leaves offset at 10.
		/// </summary>
		private static byte ReadHiddenByte(byte[] pixels, ref int offset) {
			byte value = 0;
			for (int bit = 0; bit < 8; bit++) {
				if ((offset % 4) == 3) offset++;
				value = (byte)(value | ((byte)(pixels[offset] & 1) << bit));
				offset++;
			}
			return value;
		}
		/// <summary>
		/// Returns the offset just past the last bit read, so the modulus read can resume where the
		/// 2-byte length ended. For that length read from 0, the modulus starts at offset 21.
		/// </summary>
		private static int ReadHiddenBytes(byte[] destination, byte[] pixels, int offset) {
			for (int index = 0; index < destination.Length; index++)
				destination[index] = ReadHiddenByte(pixels, ref offset);
			return offset;
		}
		public void Dispose() { Dispose(true); System.GC.SuppressFinalize(this); }
		/// <summary>
		/// All cleanup runs only on an explicit Dispose; the finalizer path does nothing. Licenses
		/// are reset and disposed unless one is activeLicense, and files are disposed unless they
		/// hold activeLicense, so the winning license and its file stay usable after the validator
		/// goes away.
		/// </summary>
		private void Dispose(bool disposing) {
			if (disposing) {
				licenses.Clear();
				foreach (object item in trackedItems) {
					SecureLicense license = item as SecureLicense;
					if (license != null) {
						license.ResetCache(); if (license != activeLicense) license.Dispose();
					} else {
						LicenseFile file = item as LicenseFile;
						if (file != null) {
							foreach (SecureLicense fileLicense in file.Licenses) fileLicense.ResetCache();
							if (activeLicense == null || activeLicense.LicenseFile != file)
								file.Dispose();
						}
					}
				}
			}
		}
		~LicenseValidator() { Dispose(false); }
		public string InstanceId { get { return instanceId; } }
		public override System.ComponentModel.LicenseUsageMode UsageMode { get { return baseContext.UsageMode; } }
		/// <summary>
		/// LicenseConverter.InWebRequest is asked once and the answer stored in webRequestState.
		/// </summary>
		public bool IsWebRequest { get { if (webRequestState == 0) webRequestState = LicenseConverter.InWebRequest ? 1 : 2; return webRequestState == 1; } }
		public bool IsWebService { get { return target is System.Web.Services.WebService; } }
		public bool IsServiceRequest { get { if (serviceRequestState == 0) serviceRequestState = LicenseConverter.InServiceRequest ? 1 : 2; return serviceRequestState == 1; } }
		/// <summary>
		/// True only when the call is neither a service request nor a web request and the request
		/// options do not mark a service process.
		/// </summary>
		public bool IsRuntime { get { return !IsServiceRequest && !IsWebRequest && !Options.IsServiceProcess; } }
		public System.Collections.Hashtable Values { get { return values; } }
		internal bool IsReferenceCopy { get { return isReferenceCopy; } set { isReferenceCopy = value; } }
		public bool AllowUsage { get { return allowUsage; } set { allowUsage = value; } }
		public bool Flagged { get { return flagged; } set { flagged |= value; } }
		public bool Marked { get { return marked; } set { marked |= value; } }
		public bool Suppressed { get { return suppressed; } set { suppressed = value; } }
		public object Target { get { return target; } }
		public System.Type LicensedType { get { return licensedType; } }
		/// <summary>
		/// Lazily creates and initializes a default LicenseRequest when the constructor got none,
		/// so Options is never null once read.
		/// </summary>
		public LicenseRequest Options {
			get {
				if (options == null) {
					options = new LicenseRequest(); options.Initialize();
				}
				return options;
			}
		}
		/// <summary>
		/// Prefers the handler set on Options; otherwise asks LicenseHandlerFactory for one keyed
		/// on licensedType and stores it back into Options, so anything sharing that Options reuses
		/// it.
		/// </summary>
		public LicenseHandler Handler { get { if (handler == null) { handler = Options.Handler; if (handler == null) { handler = LicenseHandlerFactory.Create(licensedType); Options.Handler = handler; } } return handler; } }
		/// <summary>
		/// Cached after the first lookup; stays null, and is looked up again, while licensedType is
		/// null.
		/// </summary>
		internal string AssemblyName { get { if (assemblyName == null && licensedType != null) assemblyName = licensedType.Assembly.GetName().Name; return assemblyName; } }
		public ValidationRecordCollection Records { get { return records; } }
		public ValidationRecord LastRecord { get { return lastRecord; } }
		public SecureLicense BoundLicense { get { return boundLicense; } }
		public bool HasDelayedChecks { get { return delays != null && delays.Count > 0; } }
		public bool HasFailure { get { return hasFailure; } }
		internal bool HasLimitWatchers { get { return limitWatchers != null && limitWatchers.Count > 0; } }
		internal bool IsReportRunning { get { return reportThread != null && reportThread.IsAlive; } }
		/// <summary>
		/// One-way latch: once true it cannot be set back to false, which the async wait in
		/// SendCommandCore relies on to abandon pending calls.
		/// </summary>
		public bool IsShuttingDown { get { return isShuttingDown; } set { if (!isShuttingDown) isShuttingDown = value; } }
		public int Rank { get { return rank; } set { rank = value; } }
		public static LicenseValidator ThreadInstance {
			get { return threadInstance; }
			set { lock (LicenseLocks.SyncRoot) { threadInstance = value; } }
		}
		/// <summary>
		/// DateTime.MinValue in Options.TestDate means no test date, so the current UTC time is
		/// used. A test date earlier than now throws, which allows only future test dates. The
		/// comparison is against UtcNow whatever the test date's Kind is.
		/// </summary>
		public System.DateTime TestDate {
			get {
				System.DateTime testDate = Options.TestDate;
				if (testDate == System.DateTime.MinValue)
					return System.DateTime.UtcNow;
				if (testDate < System.DateTime.UtcNow)
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				return testDate;
			}
		}
		public System.Diagnostics.StackTrace CreationTrace { get { return creationTrace; } }
		public override string GetSavedLicenseKey(System.Type type, System.Reflection.Assembly resourceAssembly) { return baseContext.GetSavedLicenseKey(type, resourceAssembly); }
		public override void SetSavedLicenseKey(System.Type type, string key) { baseContext.SetSavedLicenseKey(type, key); }
		public override object GetService(System.Type serviceType) { return baseContext.GetService(serviceType); }
		/// <summary>
		/// Disposes only when nothing can still need this validator: no delayed checks, no live
		/// report thread and no limit watchers.
		/// </summary>
		internal void ReleaseIfUnused() { if (!HasDelayedChecks && !IsReportRunning && !HasLimitWatchers) Dispose(); }
		/// <summary>
		/// Marks the result as a reference copy; it has no key material of its own.
		/// </summary>
		public static LicenseValidator Create(SecureLicense license, LicenseValidator parent) { LicenseValidator validator = new LicenseValidator(license, parent); validator.IsReferenceCopy = true; return validator; }
		public static LicenseValidator CreateFor(SecureLicense license) { return Create(license, null); }
		/// <summary>
		/// The stack trace skips one frame so it starts at the caller of this method. This path
		/// runs the full key-loading constructor for the instance's type.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] public static LicenseValidator CreateForInstance(object instance) { ArgumentGuard.NotNull(instance, "instance"); return new LicenseValidator(System.ComponentModel.LicenseManager.CurrentContext, instance.GetType(), instance, null, new System.Diagnostics.StackTrace(1, false)); }
		/// <summary>
		/// Looks first at the target itself when it is a Page, then at the target control's Page,
		/// then at HttpContext.Current.Handler. The finally block caches whatever was found, and a
		/// null stored there does not stop the next call from searching again.
		/// </summary>
		public System.Web.UI.Page GetPage() {
			if (page != null) return page;
			if (!LicenseConverter.HasWebRuntime) return null;
			System.Web.HttpContext context = null;
			System.Web.UI.Page result = null;
			try {
				if (target is System.Web.UI.Control) {
					result = target as System.Web.UI.Page;
					if (result != null) return result;
					result = ((System.Web.UI.Control)target).Page;
					if (result != null) return result;
				}
				context = System.Web.HttpContext.Current;
				if (context != null)
					result = context.Handler as System.Web.UI.Page;
				return result;
			} finally { page = result; }
		}
		/// <summary>
		/// Keeps one injector per htmlId, overwriting its settings on later calls. It hooks the
		/// host page's Init, Load and PreRender events so the HTML goes out at the first event that
		/// can render it. It returns false and records a low-severity failure when no page can be
		/// found.
		/// </summary>
		public bool InjectHtml(string html, string htmlId, System.Web.UI.Control control, DisplayMode display, bool wrapInHtml) {
			if (injectors == null)
				injectors = new System.Collections.Hashtable();
			ArgumentGuard.NotNull(html, "html"); ArgumentGuard.NotNull(htmlId, "htmlId");
			PageScriptInjector injector = injectors[htmlId] as PageScriptInjector;
			if (injector == null) {
				injector = new PageScriptInjector();
				injectors[htmlId] = injector;
			}
			injector.targetControl = control; injector.html = html; injector.htmlId = htmlId; injector.display = display; injector.owner = this; injector.license = boundLicense; injector.wrapInHtml = wrapInHtml;
			// A control that is itself a Page is used directly; otherwise the page comes from
			// GetPage.
			System.Web.UI.Page hostPage = control as System.Web.UI.Page; if (hostPage == null) hostPage = GetPage();
			if (hostPage == null) { ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low); return false; }
			injector.page = hostPage; hostPage.Init += injector.OnPageEvent; hostPage.Load += injector.OnPageEvent; hostPage.PreRender += injector.OnPreRender;
			return true;
		}
		/// <summary>
		/// Returns the target when it is a control, otherwise the current page, otherwise null.
		/// </summary>
		public System.Web.UI.Control GetControl() {
			System.Web.UI.Control control = target as System.Web.UI.Control;
			if (control == null) {
				System.Web.UI.Page hostPage = GetPage();
				if (hostPage != null) return hostPage;
			} return control;
		}
		/// <summary>
		/// For a control target, the first pass reads the non-public Context of the target as a
		/// Page and the second pass reads it from the target's Page property. For a web service the
		/// public Context is used. Reflection errors are swallowed, HttpContext.Current is the last
		/// resort, and the finally block caches the result.
		/// </summary>
		public System.Web.HttpContext GetHttpContext() {
			if (httpContext != null) return httpContext; if (!LicenseConverter.HasWebRuntime) return null;
			System.Web.HttpContext context = null;
			try {
				if (target is System.Web.UI.Control) {
					System.Web.UI.Page hostPage = target as System.Web.UI.Page;
					for (int attempt = 0; attempt < 2; attempt++) {
						if (hostPage != null) {
							try { context = typeof (System.Web.UI.Page).GetProperty("Context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty).GetValue(hostPage, null) as System.Web.HttpContext; } catch { }
							if (context != null) return context;
						}
						hostPage = ((System.Web.UI.Control)target).Page;
					}
				} else if (target is System.Web.Services.WebService) {
					try { context = typeof (System.Web.Services.WebService).GetProperty("Context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty).GetValue(target, null) as System.Web.HttpContext; } catch { }
					if (context != null) return context;
				}
				context = System.Web.HttpContext.Current; return context;
			} finally { httpContext = context; }
		}
		internal void TrackLicense(SecureLicense license) { if (!trackedItems.Contains(license)) trackedItems.Add(license); }
		internal void TrackFile(LicenseFile file) { if (!trackedItems.Contains(file)) trackedItems.Add(file); }
		/// <summary>
		/// Template licenses, or a failed guard check, clear both activeLicense and boundLicense
		/// instead of setting them.
		/// </summary>
		internal void SetActiveLicense(SecureLicense license) {
			if (!ArgumentGuard.IsValid() || license != null && license.IsTemplate) { activeLicense = null; boundLicense = null; return; }
			activeLicense = license; SetBoundLicense(license);
		}
		/// <summary>
		/// Binding a new license resets licenseFile, namedLicense and failureRecord, so failures
		/// reported afterwards start a new group. The license is added once to licenses, decrypted
		/// if possible, made read-only, and supplies the theme when none has been taken yet.
		/// </summary>
		internal void SetBoundLicense(SecureLicense license) {
			if (!ArgumentGuard.IsValid() || license != null && license.IsTemplate) { boundLicense = null; return; } licenseFile = null; namedLicense = null; failureRecord = null; boundLicense = license;
			if (license != null) {
				licenses.AddUnique(license); TryUnlock(license);
				((IChange)license).MakeReadOnly(); if (theme == null) theme = license.LicenseFile.Theme;
			}
		}
		/// <summary>
		/// Resolves the native addresses on the first call only, when slot 0 is still zero, and
		/// returns false when kernel32 cannot be loaded. Each later call scans the resolved export
		/// addresses and returns false when the first byte at any of them equals 204. Slot 1 is a
		/// module handle and is never scanned.
		/// </summary>
		internal bool IsEnvironmentClean() {
			if (nativeHandles[0] == System.IntPtr.Zero) {
				ref nint kernel = ref nativeHandles[0]; kernel = NativeMethods.LoadLibrary("kernel32");
				ref nint self = ref nativeHandles[1]; self = NativeMethods.LoadLibrary("");
				if (nativeHandles[0] == System.IntPtr.Zero)
					return false;
				nint module = nativeHandles[0];
				ref nint createFile = ref nativeHandles[2]; createFile = NativeMethods.GetProcAddress(module, "CreateFileW");
				ref nint debuggerCheck = ref nativeHandles[3]; debuggerCheck = NativeMethods.GetProcAddress(module, "IsDebuggerAttached");
			}
			for (int index = 2; index < nativeHandles.Length; index++) {
				if (nativeHandles[index] != System.IntPtr.Zero) {
					byte firstByte = System.Runtime.InteropServices.Marshal.ReadByte(nativeHandles[index]);
					if (firstByte == 204)
						return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Writes a licensing trace line with the key and any exception message, then records the
		/// failure through Fail; the result is always ValidationResult.Invalid.
		/// </summary>
		public ValidationResult ReportError(string key, object source, System.Exception exception, ErrorSeverity severity, params object[] args) {
			string detail = "";
			if (exception != null)
				detail = exception.Message;
			PriradorTraceProvider.WriteLicensingTrace("VLM error:" + key + detail);
			return Fail(new ValidationRecord(key, source, exception, severity, args));
		}
		/// <summary>
		/// Writes its own trace line before ReportError writes another, so one message produces two
		/// trace entries.
		/// </summary>
		public ValidationResult ReportMessage(string key, object source, params object[] args) {
			PriradorTraceProvider.WriteLicensingTrace("VLM error:" + key);
			return ReportError(key, source, null, ErrorSeverity.Normal, args);
		}
		/// <summary>
		/// Sets hasFailure and makes sure a group record exists. The record then goes under the
		/// group's SubRecords, or into the top-level Records when no license could be found for a
		/// group. It always returns Invalid so callers can return its result directly.
		/// </summary>
		public ValidationResult Fail(ValidationRecord record) { hasFailure = true; EnsureFailureRecord(record); if (failureRecord == null) records.Add(record); else failureRecord.SubRecords.Add(record); lastRecord = record; return ValidationResult.Invalid; }
		/// <summary>
		/// Picks the license for the group from boundLicense, else from the record's source
		/// license, else from the source limit's license. With none found, no group is made. A
		/// license already marked licensed with no delayed checks gets a high-severity
		/// cached-validation record; any other license gets a low-severity one.
		/// </summary>
		private void EnsureFailureRecord(ValidationRecord record) {
			if (failureRecord == null) {
				SecureLicense license = boundLicense == null ? record.Source as SecureLicense : boundLicense;
				if (license == null && record.Source is Limit)
					license = ((Limit)record.Source).License;
				if (license != null) {
					string location = license.LicenseFile.Location;
					if (license.HasLicenseFile) location = licensedType.Assembly.GetName().Name;
					if (license.isLicensed && !HasDelayedChecks) failureRecord = new ValidationRecord("E_CouldNotValidateCached", license, null, ErrorSeverity.High, license, location); else failureRecord = new ValidationRecord("E_CouldNotValidate", license, null, ErrorSeverity.Low, license, location);
					records.Add(failureRecord);
				}
			}
		}
		/// <summary>
		/// Forwards to LicenseLocks.Current under SyncRoot. It is dropped silently when no
		/// validator is current, or when developerOnly is set and developer mode is off. It always
		/// returns Invalid.
		/// </summary>
		public static ValidationResult ReportGlobal(string key, object source, System.Exception exception, ErrorSeverity severity, bool developerOnly, params object[] args) {
			lock (LicenseLocks.SyncRoot) { if (LicenseLocks.Current != null) { if (!developerOnly || LicenseLocks.Current.Options.DeveloperMode) LicenseLocks.Current.ReportError(key, source, exception, severity, args); } }
			return ValidationResult.Invalid;
		}
		public static ValidationResult ReportGlobalMessage(string key, object source, bool developerOnly, params object[] args) { return ReportGlobal(key, source, null, ErrorSeverity.Normal, developerOnly, args); }
		public static ValidationResult FailGlobal(ValidationRecord record, bool developerOnly) {
			lock (LicenseLocks.SyncRoot) { if (LicenseLocks.Current != null) { if (!developerOnly || LicenseLocks.Current.Options.DeveloperMode) LicenseLocks.Current.Fail(record); } }
			return ValidationResult.Invalid;
		}
		/// <summary>
		/// Only a handler with a failure report address starts the thread; the thread is left in
		/// the foreground.
		/// </summary>
		internal void StartReport() { if (Handler.FailureReportAddress != null) { reportThread = new Thread(SendFailureReport); reportThread.Start(); } }
		/// <summary>
		/// Any failure while formatting or sending the report is swallowed. The validator then
		/// disposes itself unless delayed checks still hold it.
		/// </summary>
		private void SendFailureReport() {
			try {
				string report = LicenseConverter.FormatFailureReport(LicenseMessages.GetString("M_FailureReport"), records, this);
				LicenseValuesDictionary reportValues = new LicenseValuesDictionary();
				reportValues["FAILUREREPORT"] = report; reportValues["Version"] = "1.0";
				SendCommand("FAILUREREPORT", Handler.FailureReportAddress, null, null, reportValues, true);
			} catch { }
			if (!HasDelayedChecks) Dispose();
		}
		/// <summary>
		/// Creates one DelayedValidation per limit Id, on an STA background thread that is created
		/// here but not started; a second registration for the same Id throws. The validator is
		/// also added, under SyncRoot, to the license's pendingChanges list.
		/// </summary>
		internal void RegisterDelay(DelayedLimit limit) {
			ArgumentGuard.NotNull(limit, "limit");
			if (delays == null)
				delays = new System.Collections.Hashtable();
			DelayedValidation delayed = delays[((Limit)limit).Id] as DelayedValidation;
			if (delayed == null) {
				delayed = new DelayedValidation(); delayed.limit = limit;
				delayed.owner = this; delayed.thread = new Thread(delayed.Run); delayed.thread.IsBackground = true;
				delayed.thread.SetApartmentState(ApartmentState.STA);
				delays.Add(((Limit)limit).Id, delayed);
				if (limit.License.pendingChanges == null) limit.License.pendingChanges = new System.Collections.ArrayList();
				lock (LicenseLocks.SyncRoot) { if (!limit.License.pendingChanges.Contains(this)) limit.License.pendingChanges.Add(this); }
			} else throw new SecureLicenseException("E_DelayAlreadyRegistered");
		}
		/// <summary>
		/// Clears hasFailure so the delayed checks start from a clean state. All threads are
		/// started while this instance is locked, and because each Run begins by taking the same
		/// lock, none gets past that point until every thread has started.
		/// </summary>
		internal void ReleaseDelays() { hasFailure = false; if (delays == null) return; lock (this) { foreach (DelayedValidation delayed in delays.Values) delayed.thread.Start(); } }
		/// <summary>
		/// Sets isShuttingDown so pending async server calls give up, then pulses waiters on
		/// SyncRoot every 10 ms until the delays finish or the timeout runs out. With a timeout of
		/// 25 it passes three times, about 30 ms, with timeout going 15, 5, then -5. Every
		/// remaining thread except the excluded one is aborted, and the table is cleared.
		/// </summary>
		internal void WaitForDelays(int timeout, ValidationRecord record, DelayedLimit exclude) {
			if (!ArgumentGuard.IsValid()) return; ArgumentGuard.NotNull(record, "record"); if (timeout < -1)
				throw new System.ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");
			if (delays != null && delays.Count > 0) {
				lock (this) { isShuttingDown = true; }
				while (timeout == -1 || timeout > 0 && delays.Count > 0) { if (Monitor.TryEnter(LicenseLocks.SyncRoot)) { try { Monitor.PulseAll(LicenseLocks.SyncRoot); } finally { Monitor.Exit(LicenseLocks.SyncRoot); } } Thread.Sleep(10); if (timeout != -1) { timeout -= 10; if (timeout <= 0) break; } }
				lock (this) { foreach (DelayedValidation delayed in delays.Values) { if (delayed.limit != exclude) delayed.thread.Abort(); } }
				lock (this) { delays.Clear(); }
			}
		}
		internal void AddLimitWatcher(ValidationRunner watcher) { limitWatchers.Add(watcher); }
		internal void RemoveLimitWatcher(ValidationRunner watcher) { limitWatchers.Remove(watcher); }
		internal bool ContainsLicense(SecureLicense license) { return licenses.Contains(license); }
		/// <summary>
		/// Copies the known licenses into the exception and then makes its collection read-only.
		/// </summary>
		internal void AttachLicenses(NoLicenseException exception) { exception.Licenses.AddRange(licenses); exception.Licenses.MakeReadOnly(); }
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] public LicenseStatus2 ValidateLicense(SecureLicense license) { return ValidateInternal(license); }
		/// <summary>
		/// A signature is the Base64 RSA signature followed by the 24-character Base64 form of the
		/// 16-byte keyId. A different suffix gives DifferentKey. Otherwise the license is
		/// serialized and checked with the decrypted license public key. Any exception, including
		/// one from a validator without key material, yields Invalid and is reported only in
		/// developer mode.
		/// </summary>
		internal LicenseStatus2 ValidateInternal(object item) {
			try {
				SecureLicense license = item as SecureLicense;
				if (license == null || license.Signature == null || license.Signature.Length == 0)
					return LicenseStatus2.Invalid;
				if (!license.Signature.EndsWith(System.Convert.ToBase64String(keyId)))
					return LicenseStatus2.DifferentKey;
				byte[] data = SerializeLicense(license);
				byte[] signature = System.Convert.FromBase64String(license.Signature.Substring(0, license.Signature.Length - 24));
				System.Security.Cryptography.RSACryptoServiceProvider rsa = CreateRsa(publicKey, true);
				try {
					return VerifySignature(rsa, data, signature) ? LicenseStatus2.Valid : LicenseStatus2.Invalid;
				} finally {
					try {
						rsa.Dispose();
					} catch (System.Exception ex) {
						if (options != null && options.DeveloperMode)
							ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
					}
				}
			} catch (System.Exception ex) {
				if (options != null && options.DeveloperMode) ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return LicenseStatus2.Invalid;
			}
		}
		/// <summary>
		/// When encrypted is true the modulus is a session-encrypted field, decrypted into a
		/// temporary that the finally block clears. The first provider attempt rethrows its error;
		/// the later fallbacks return null on failure. If all of them fail, E_RSADenied is thrown
		/// carrying the first exception.
		/// </summary>
		private System.Security.Cryptography.RSACryptoServiceProvider CreateRsa(byte[] modulus, bool encrypted) {
			if (encrypted) {
				using (System.Security.Cryptography.RijndaelManaged cipher = new System.Security.Cryptography.RijndaelManaged()) {
					cipher.IV = new byte[16]; cipher.Key = sessionKey; modulus = cipher.CreateDecryptor().TransformFinalBlock(modulus, 0, modulus.Length);
				}
			}
			try {
				System.Security.Cryptography.RSAParameters parameters = new System.Security.Cryptography.RSAParameters();
				parameters.Modulus = modulus; parameters.Exponent = RsaExponent;
				System.Security.Cryptography.CspParameters csp = new System.Security.Cryptography.CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
				try { return TryCreateRsa(ref parameters, csp, true); } catch (System.Exception ex) {
					// The fallback order is: any provider, then the named provider with the
					// machine key store, then any provider with the machine key store, then a
					// named key container in the user store, then that container in the machine
					// store.
					csp.ProviderName = null; System.Security.Cryptography.RSACryptoServiceProvider rsa = TryCreateRsa(ref parameters, csp, false); if (rsa != null) return rsa;
					csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore; csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0"; rsa = TryCreateRsa(ref parameters, csp, false); if (rsa != null) return rsa;
					csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore; csp.ProviderName = null; rsa = TryCreateRsa(ref parameters, csp, false); if (rsa != null) return rsa;
					csp.Flags = System.Security.Cryptography.CspProviderFlags.NoFlags; csp.KeyContainerName = "DLX_v3"; csp.ProviderName = null; rsa = TryCreateRsa(ref parameters, csp, false); if (rsa != null) return rsa;
					csp.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore; csp.KeyContainerName = "DLX_v3"; rsa = TryCreateRsa(ref parameters, csp, false); if (rsa != null) return rsa;
					throw new SecureLicenseException("E_RSADenied", ex);
				}
			} finally { if (encrypted) System.Array.Clear(modulus, 0, modulus.Length); }
		}
		/// <summary>
		/// Creates the provider with a small initial key size that ImportParameters then replaces,
		/// and asks it not to persist the key in the container, ignoring errors from that setting.
		/// With throwOnError false, any failure gives null so CreateRsa can move to the next
		/// fallback.
		/// </summary>
		private System.Security.Cryptography.RSACryptoServiceProvider TryCreateRsa(ref System.Security.Cryptography.RSAParameters parameters, System.Security.Cryptography.CspParameters csp, bool throwOnError) {
			try {
				System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(384, csp);
				try {
					rsa.PersistKeyInCsp = false;
				} catch { }
				rsa.ImportParameters(parameters);
				return rsa;
			} catch (System.Exception ex) {
				if (options != null && options.DeveloperMode) ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				if (throwOnError)
					throw;
			} return null;
		}
		/// <summary>
		/// Verifies a SHA-1 hash of the data, naming the algorithm as "SHA1" on OS major version 5
		/// or later and by the SHA-1 object identifier on older systems.
		/// </summary>
		private static bool VerifySignature(System.Security.Cryptography.RSACryptoServiceProvider rsa, byte[] data, byte[] signature) {
			System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
			try {
				byte[] hash = sha.ComputeHash(data); return rsa.VerifyHash(hash, (System.Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			} finally { if (sha != null) sha.Dispose(); }
		}
		/// <summary>
		/// The first byte of the response is the marker SendCommandCore already tested, and the
		/// remaining bytes are a signature over the UTF-8 nonce sent with the request, checked with
		/// the license public key. A mismatch throws E_InvalidResponseFromServer.
		/// </summary>
		private void VerifyServerResponse(string nonce, byte[] response) {
			byte[] signature = new byte[response.Length - 1];
			System.Buffer.BlockCopy(response, 1, signature, 0, signature.Length);
			var rsa = CreateRsa(publicKey, true);
			try {
				if (!VerifySignature(rsa, System.Text.Encoding.UTF8.GetBytes(nonce), signature))
					throw new SecureLicenseException("E_InvalidResponseFromServer");
			} finally {
				try {
					rsa.Dispose();
				} catch (System.Exception ex) {
					if (options != null && options.DeveloperMode) ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				}
			}
		}
		/// <summary>
		/// Returns null for anything that is not a SecureLicense. The license is decrypted first,
		/// then written as UTF-8 XML without a byte-order mark in signing mode using the decrypted
		/// seed. The seed is cleared in the finally block, and the returned bytes are what
		/// ValidateInternal verifies.
		/// </summary>
		internal byte[] SerializeLicense(object item) {
			SecureLicense license = item as SecureLicense; if (license == null)
				return null; TryUnlock(item);
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream(1024)) {
				System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(stream, new System.Text.UTF8Encoding(false)); writer.WriteStartDocument(); byte[] seed = null;
				try {
					using (var cipher = new System.Security.Cryptography.RijndaelManaged())
					{
						cipher.IV = new byte[16];
						cipher.Key = sessionKey;
						seed = cipher.CreateDecryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
					}
					license.WriteXml(writer, SigningContext.Signing, seed);
				} finally { System.Array.Clear(seed, 0, seed.Length); }
				writer.Close(); stream.Flush(); return stream.ToArray();
			}
		}
		/// <summary>
		/// Returns false for non-licenses and for reference copies, which have no session key. It
		/// decrypts only a license that is still encrypted and reports whether it is decrypted now,
		/// so an already-plain license returns true.
		/// </summary>
		internal bool TryUnlock(object item) {
			SecureLicense license = item as SecureLicense; if (license == null || sessionKey == null) return false;
			try {
				if (ArgumentGuard.IsValid() && license.IsEncrypted) {
					byte[] seed = null;
					try {
						using (var cipher = new System.Security.Cryptography.RijndaelManaged())
						{
							cipher.IV = new byte[16];
							cipher.Key = sessionKey;
							seed = cipher.CreateDecryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
						}
						license.TryDecrypt(seed);
					} finally { if (seed != null) System.Array.Clear(seed, 0, seed.Length); }
				}
				return !license.IsEncrypted;
			} catch (System.Exception ex) {
				if (options != null && options.DeveloperMode) ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return false;
			}
		}
		/// <summary>
		/// Runs ToEncryptedXmlString with the decrypted seed only on licenses that are not
		/// encrypted; SendCommandCore calls it on every license before uploading.
		/// </summary>
		internal void ApplyKey(object item) {
			SecureLicense license = item as SecureLicense; if (license == null)
				return; if (ArgumentGuard.IsValid() && !license.IsEncrypted) {
				byte[] seed = null;
				try {
					using (var cipher = new System.Security.Cryptography.RijndaelManaged())
					{
						cipher.IV = new byte[16];
						cipher.Key = sessionKey;
						seed = cipher.CreateDecryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
					}
					license.ToEncryptedXmlString(seed);
				} finally { if (seed != null) System.Array.Clear(seed, 0, seed.Length); }
			}
		}
		/// <summary>
		/// Parses a user-entered code. It sleeps retryDelay, trims the code, rejects anything
		/// shorter than 4 characters, and upper-cases a non-empty serial number. Dashes are
		/// removed, the prefix is matched case-insensitively and stripped, and the first character
		/// picks the algorithm. The last character is a check character, and the rest is decoded
		/// and unmasked. After the algorithm step, a trailing checksum byte must match; it returns
		/// the bytes before it, or null on any mismatch.
		/// </summary>
		private byte[] DecodeCode(string code, string serialNumber, SerialNumberInfo info, params CodeAlgorithm[] algorithms) {
			ArgumentGuard.NotNull(code, "code");
			ArgumentGuard.NotNull(info, "sni");
			Thread.Sleep(retryDelay);
			code = code.Trim(); if (code.Length < 4)
				return null;
			if (serialNumber != null) {
				serialNumber = serialNumber.Trim();
				if (serialNumber.Length == 0) serialNumber = null;
				else serialNumber = serialNumber.ToUpper();
			}
			System.Text.StringBuilder builder = new System.Text.StringBuilder(code);
			string prefix = info.Prefix;
			// A prefix without a dash lets dashes be removed before the prefix comparison; a
			// prefix containing a dash is compared with the dashes still in place, and they are
			// removed only after it is stripped.
			if (prefix == null || prefix.IndexOf('-') == -1)
				builder.Replace("-", "");
			if (prefix != null) {
				if (string.Compare(prefix, 0, builder.ToString(), 0, prefix.Length, true) != 0)
					return null;
			}
			if (prefix != null) {
				builder.Remove(0, prefix.Length);
				if (prefix.IndexOf('-') > -1)
					builder.Replace("-", "");
			} if (builder.Length == 0)
				return null; char[] chars = builder.ToString().ToCharArray();
			// Reverses a leading run whose length comes from the last character. For 10 characters
			// ending in 'b' (code 98), 98 % 8 = 2, so the first two characters swap places.
			System.Array.Reverse(chars, 0, char.ToLower(chars[chars.Length - 1]) % (chars.Length - 2));
			builder.Length = 0; builder.Append(chars); LicenseLocks.CodeAlgorithmEntry customEntry = null;
			// A single zero entry or an empty array means no preference, and every CodeAlgorithm
			// value is then tried in enum order.
			if (algorithms != null && algorithms.Length == 1 && ((int)algorithms[0]) == 0 || algorithms.Length == 0)
				algorithms = null;
			CodeAlgorithm algorithm = CodeAlgorithm.NotSet;
			string characterSet = null;
			if (algorithms == null || algorithms.Length == 0)
				algorithms = System.Enum.GetValues(typeof (CodeAlgorithm)) as CodeAlgorithm[];
			LicenseLocks.CodeAlgorithmEntry entry = null;
			// Simple codes use decimal digits, the built-in algorithms use the serial number
			// info's character set, and any other value needs a registered code algorithm or is
			// skipped. A candidate matches when the code's first character equals the set's
			// character at the candidate's numeric value; for value 2, that is the set's third
			// character.
			foreach (CodeAlgorithm candidate in algorithms) {
				switch (candidate) {
					case CodeAlgorithm.Simple:
						characterSet = "0123456789"; break;
					case CodeAlgorithm.SerialNumber:
					case CodeAlgorithm.ActivationCode:
					case CodeAlgorithm.Basic:
					case CodeAlgorithm.Advanced:
						characterSet = info.CharacterSet; break;
					default:
						entry = LicenseLocks.GetCodeAlgorithm(this, candidate); if (entry == null)
							continue;
						characterSet = info.CharacterSet; break;
				}
				if (characterSet == null) characterSet = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
				if (characterSet.Length >= (int)candidate && builder[0] == characterSet[(int)candidate]) {
					algorithm = candidate;
					customEntry = entry; break;
				}
			}
			// When no candidate matched, characterSet keeps the last candidate's set but algorithm
			// stays NotSet, so the switch below returns null through its default branch.
			if (characterSet == null)
				return null;
			builder.Remove(0, 1);
			if (builder.Length == 0)
				return null;
			char checkChar = builder[builder.Length - 1];
			builder.Length--;
			if (builder.Length == 0)
				return null;
			byte[] data = CodecUtil.Decode(builder.ToString(), characterSet);
			// The removed last character must equal the set character at index Hash(data) % (set
			// length - 1).
			if (characterSet[CodecUtil.Hash(data) % (characterSet.Length - 1)] != checkChar)
				return null;
			// The first decoded byte is a mask XORed into every later byte and then dropped;
			// {0x5A, 0x5B, 0x5A} becomes {0x01, 0x00}.
			byte mask = data[0];
			for (int index = 1; index < data.Length; index++)
				data[index] ^= mask;
			byte[] trimmed = new byte[data.Length - 1];
			System.Array.Copy(data, 1, trimmed, 0, trimmed.Length);
			data = trimmed;
			// The UTF-8 bytes of the prefix, and then those of the serial number, are XORed over
			// the data cyclically; a prefix "AB" over three bytes applies A, B, A.
			if (prefix != null) {
				byte[] prefixBytes = System.Text.Encoding.UTF8.GetBytes(prefix); int prefixIndex = 0;
				for (int index = 0; index < data.Length; index++) {
					data[index] ^= prefixBytes[prefixIndex++];
					if (prefixIndex == prefixBytes.Length) prefixIndex = 0;
				}
			}
			if (serialNumber != null) {
				byte[] serialBytes = System.Text.Encoding.UTF8.GetBytes(serialNumber); int serialIndex = 0;
				for (int index = 0; index < data.Length; index++) {
					data[index] ^= serialBytes[serialIndex++];
					if (serialIndex == serialBytes.Length) serialIndex = 0;
				}
			}
			// Errors from the algorithm step, such as bad cipher padding or a too-short input,
			// make the code invalid instead of escaping; they are reported only in developer mode.
			try {
				switch (algorithm) {
					case CodeAlgorithm.ActivationCode: data = DecodeActivationCode(data, this); break;
					case CodeAlgorithm.Advanced: data = DecodeAdvanced(data, this); break;
					case CodeAlgorithm.Basic: data = DecodeBasic(data, this); break;
					case CodeAlgorithm.Simple: data = DecodeSimple(data, this); break;
					case CodeAlgorithm.SerialNumber: data = DecodeSerialNumber(data, this); break;
					default:
						if (customEntry != null)
							data = customEntry.Method.Invoke(customEntry.Target, new object[] { data, this }) as byte[];
						else
							return null;
						break;
				}
			} catch (System.Exception ex) {
				if (options != null && options.DeveloperMode) ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return null;
			}
			// The last byte must equal the low byte of CodecUtil.Checksum over all the bytes
			// before it.
			byte checksum = (byte)CodecUtil.Checksum(data, 0, data.Length - 1);
			if (data[data.Length - 1] != checksum)
				return null;
			byte[] result = new byte[data.Length - 1];
			System.Array.Copy(data, 0, result, 0, result.Length);
			return result;
		}
		/// <summary>
		/// Grows the delay as 1, 2, up to 60 ms, then by 100 ms per failure (160, 260, ...) until
		/// it reaches 65535 or more. It records the failure time and always returns false, so
		/// callers can return its result directly.
		/// </summary>
		private bool RegisterFailedAttempt() {
			if (retryDelay == 0) retryDelay = 1; else if (retryDelay < 60) retryDelay++; else if (retryDelay < 65535) retryDelay += 100;
			lastFailure = System.DateTime.Now; return false;
		}
		/// <summary>
		/// Resets the delay only when the last failure was more than two minutes ago, and always
		/// returns true.
		/// </summary>
		private bool RegisterSuccess() { if ((System.DateTime.Now - lastFailure).TotalMinutes > 2.0) retryDelay = 0; return true; }
		/// <summary>
		/// Decoded layout: bytes 0 to 2 hold the seed, byte 3 is a checksum over them, and any
		/// further bytes are extra data. Byte 3 is zeroed before the seed is read, so the seed is
		/// at most 24 bits. It must lie in the serial range and on its step; with MinimumSeed 100
		/// and SeedStep 5, 115 passes and 117 fails. A null code returns false without counting as
		/// a failed attempt.
		/// </summary>
		public bool TryReadCode(string code, SerialNumberInfo info, out int seed, out byte[] extraData) {
			extraData = null;
			seed = -1;
			if (code == null)
				return false;
			byte[] data = DecodeCode(code, null, info, info.CodeAlgorithm);
			if (data == null)
				return RegisterFailedAttempt();
			if (data.Length < 4)
				return RegisterFailedAttempt();
			int checksum = data[3];
			data[3] = 0;
			if (checksum != (CodecUtil.Checksum(data, 0, 3) & 255))
				return RegisterFailedAttempt();
			if (data.Length > 4) {
				extraData = new byte[data.Length - 4];
				System.Array.Copy(data, 4, extraData, 0, extraData.Length);
			}
			seed = System.BitConverter.ToInt32(data, 0);
			if (seed > 16777215)
				return RegisterFailedAttempt();
			if (seed < info.MinimumSeed || seed > info.MaximumSeed)
				return RegisterFailedAttempt();
			if ((seed - info.MinimumSeed) % info.SeedStep != 0)
				return RegisterFailedAttempt();
			// Clearing the delay before RegisterSuccess means a valid serial code always removes
			// the throttle, whatever the two-minute rule says.
			retryDelay = 0;
			return RegisterSuccess();
		}
		/// <summary>
		/// The license's serial number is part of the XOR key, so a code only decodes for the
		/// license it was made for. The 12 bytes are a stable hash of the limit Id, an Int32 amount
		/// and a packed date. The date packs the year minus 2000 in bits 0 to 9, the month in bits
		/// 10 to 13 and the day in bits 14 and up.
		/// </summary>
		public bool TryReadExtensionCode(string code, IExtendableLimit limit, out int amount, out System.DateTime expires) {
			amount = 0; expires = System.DateTime.MinValue; ArgumentGuard.NotNull(code, "code"); ArgumentGuard.NotNull(limit, "limit");
			Limit baseLimit = limit as Limit;
			byte[] data = DecodeCode(code, baseLimit.License.SerialNumber, baseLimit.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (data == null)
				return RegisterFailedAttempt();
			if (data.Length != 12)
				return RegisterFailedAttempt();
			if (CodecUtil.StableHash(baseLimit.Id) != System.BitConverter.ToInt32(data, 0))
				return RegisterFailedAttempt();
			amount = System.BitConverter.ToInt32(data, 4); int packedDate = System.BitConverter.ToInt32(data, 8);
			var localDate = new System.DateTime(2000 + (packedDate & 1023), (packedDate >> 10) & 15,
			                                    (packedDate >> 14));
			// The two steps keep the same clock reading but mark it as UTC: in a zone at UTC+2,
			// ToUniversalTime subtracts two hours and AddTicks puts them back.
			var universalDate = localDate.ToUniversalTime();
			expires = universalDate.AddTicks(localDate.Ticks - universalDate.Ticks);
			return RegisterSuccess();
		}
		/// <summary>
		/// Failures are reported through the current global validator, not through this one. A code
		/// with an expiry is compared against LicenseLocks.Current.TestDate, so a current validator
		/// must exist. An expired code returns false with the amount reset to 0.
		/// </summary>
		public bool TryValidateExtension(string code, IExtendableLimit limit, out int amount) {
			System.DateTime expires;
			if (!TryReadExtensionCode(code, limit, out amount, out expires)) {
				ReportGlobalMessage("E_InvalidExtensionCode", limit, false);
				return false;
			}
			if (expires != System.DateTime.MinValue && expires < LicenseLocks.Current.TestDate) {
				ReportGlobalMessage("E_ExpiredExtensionCode", limit, false);
				amount = 0;
				return false;
			} return true;
		}
		/// <summary>
		/// Takes the larger of the requested and minimum extension as a little-endian Int32 on a
		/// little-endian machine, sets the top bit of the first byte and XORs the other three with
		/// 85; an amount of 10 gives 0x8A, 0x55, 0x55, 0x55 before encoding.
		/// </summary>
		public string BuildExtensionCode(IExtendableLimit limit) {
			byte[] data =
			        System.BitConverter.GetBytes(System.Math.Max(limit.ExtensionAmount, limit.GetMinimumExtension()));
			data[0] |= 128; byte mask = 85;
			data[1] ^= mask;
			data[2] ^= mask;
			data[3] ^= mask;
			return CodecUtil.Encode(data, limit.License.SerialNumberInfo.CharacterSet);
		}
		/// <summary>
		/// Tries to decode with the serial number as key first and without it second. Bytes 0 and 1
		/// are a 16-bit hash of the machine hash, bytes 2 and 3 repeat them XORed with 255 minus
		/// the profile index, byte 4 is that index, and bytes 5 to 8 are the packed date. For index
		/// 3 and byte 0 of 0x10, byte 2 must be 0xEC.
		/// </summary>
		public bool TryReadActivationCode(string code, ActivationLimit limit, ActivationProfile profile, string hash, out System.DateTime expires) {
			expires = System.DateTime.MinValue; ArgumentGuard.NotNull(code, "code");
			ArgumentGuard.NotNull(limit, "limit");
			ArgumentGuard.NotNull(profile, "profile");
			byte[] data = DecodeCode(code, limit.License.SerialNumber, limit.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (data == null)
				data = DecodeCode(code, null, limit.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (data == null || data.Length < 6)
				return RegisterFailedAttempt();
			int profileIndex = profile.ProfileIndex;
			if (data[2] != (byte)(data[0] ^ (255 - profileIndex)))
				return RegisterFailedAttempt();
			if (data[3] != (byte)(data[1] ^ (255 - profileIndex)))
				return RegisterFailedAttempt();
			if (data[4] != (byte)profileIndex)
				return RegisterFailedAttempt();
			if (System.BitConverter.ToUInt16(data, 0) != (ushort)CodecUtil.Hash(System.Text.Encoding.UTF8.GetBytes((hash == null) ? profile.Hash : hash)))
				return RegisterFailedAttempt();
			int packedDate = System.BitConverter.ToInt32(data, 5);
			var localDate = new System.DateTime(2000 + (packedDate & 1023), (packedDate >> 10) & 15,
			                                    (packedDate >> 14));
			var universalDate = localDate.ToUniversalTime();
			expires = universalDate.AddTicks(localDate.Ticks - universalDate.Ticks);
			return RegisterSuccess();
		}
		/// <summary>
		/// Builds 12 bytes: the 16-bit serial hash, the 16-bit profile hash (-1, so 0xFF 0xFF,
		/// without an active profile) and the 8-byte timestamp. These are AES-encrypted under the
		/// decrypted activation key and a zero IV, which pads them to 16 bytes. A marker byte,
		/// those 16 bytes and a copy of the first encrypted byte make 18 bytes to encode.
		/// </summary>
		public string BuildActivationCode(ActivationLimit limit) {
			ArgumentGuard.NotNull(limit, "limit");
			int serialHash = CodecUtil.ShortHash(limit.License.SerialNumber); long ticks = activationTicks;
			if (ticks == 0L) {
				if (LicenseLocks.Current != null)
					activationTicks = LicenseLocks.Current.TestDate.Ticks;
				else
					activationTicks = TestDate.Ticks; ticks = activationTicks;
			}
			int profileHash = -1;
			if (limit.ActiveProfile != null)
				profileHash = CodecUtil.ShortHash(limit.ActiveProfile.ProfileId);
			byte[] data =
			        new byte[12];
			System.Array.Copy(System.BitConverter.GetBytes(serialHash), 0, data, 0, 2);
			System.Array.Copy(System.BitConverter.GetBytes(profileHash), 0, data, 2, 2);
			System.Array.Copy(System.BitConverter.GetBytes(ticks), 0, data, 4, 8);
			System.Security.Cryptography.Rijndael cipher = new System.Security.Cryptography.RijndaelManaged();
			try {
				cipher.IV = new byte[16];
				System.Security.Cryptography.RijndaelManaged keyCipher = new System.Security.Cryptography.RijndaelManaged();
				try {
					keyCipher.IV = new byte[16];
					keyCipher.Key = sessionKey;
					cipher.Key = keyCipher.CreateDecryptor().TransformFinalBlock(activationKey, 0, activationKey.Length);
				} finally {
					if (keyCipher != null) keyCipher.Dispose();
				}
				data = cipher.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
			} finally {
				if (cipher != null)
					cipher.Dispose();
			}
			byte[] codeBytes = new byte[18];
			codeBytes[0] = 63; System.Array.Copy(data, 0, codeBytes, 1, data.Length);
			System.Array.Copy(data, 0, codeBytes, 17, 1);
			var builder = new System.Text.StringBuilder(CodecUtil.EncodeRange(codeBytes, limit.License.SerialNumberInfo.CharacterSet, -1, 0, codeBytes.Length, true));
			// Inserting at 5, 11, 17 and so on puts a dash after every five characters, because
			// each insert shifts the rest of the text right by one.
			for (int index = 5; index < builder.Length; index += 6)
				builder.Insert(index, '-');
			// A prefix without its own dash is joined to the code with one; the finished code is
			// also kept in lastKey.
			if (limit.License.SerialNumberInfo.Prefix != null && limit.License.SerialNumberInfo.Prefix.IndexOf('-') == -1)
				builder.Insert(0, '-');
			builder.Insert(0, limit.License.SerialNumberInfo.Prefix);
			lastKey = builder.ToString();
			return builder.ToString();
		}
		/// <summary>
		/// Retries only for limits that implement IServerLimit with a positive RetryCount, waiting
		/// one second before each try and returning the first success. If all retries fail, the
		/// first failed result is returned. An exception from any attempt propagates and ends the
		/// retries.
		/// </summary>
		public ServerResult SendCommand(string command, string address, Limit limit, SecureLicense referenceLicense, LicenseValuesDictionary requestValues, bool background) {
			ArgumentGuard.NotNull(command, "command");
			ArgumentGuard.NotNull(address, "address");
			ServerResult result =
			        SendCommandCore(command, address, limit, referenceLicense, requestValues, background);
			if (!result.Success) {
				IServerLimit serverLimit = limit as IServerLimit;
				if (serverLimit == null || serverLimit.RetryCount <= 0)
					return result;
				for (int attempt = 0; attempt < serverLimit.RetryCount; attempt++) {
					Thread.Sleep(1000);
					ServerResult retry = SendCommandCore(command, address, limit, referenceLicense, requestValues, background);
					if (retry.Success)
						return retry;
				}
			} return result;
		}
		/// <summary>
		/// Sends one command and reads the reply. The caller's dictionary is filled in place with
		/// the machine profile, licensed type and assembly details, the test date in "u" format,
		/// the request kind flags and every Options.ServerValues entry under a "Server." prefix. A
		/// profile the caller already set is kept, and the machine's own profile goes under
		/// "MachineProfile.Absolute".
		/// </summary>
		private ServerResult SendCommandCore(string command, string address, Limit limit, SecureLicense referenceLicense, LicenseValuesDictionary requestValues, bool background) {
			System.Uri serverUri = LicenseConverter.ResolveServerUri(address, this);
			_LicenseServer server = new _LicenseServer();
			if (requestValues == null)
				requestValues = new LicenseValuesDictionary();
			if (requestValues["MachineProfile"] == null)
				requestValues["MachineProfile"] = MachineIdentity.Current.GetProfile(false, null);
			else
				requestValues["MachineProfile.Absolute"] = MachineIdentity.Current.GetProfile(false, null);
			requestValues["LicensedType"] = licensedType.FullName;
			requestValues["LicensedAssembly"] = licensedType.Assembly.FullName;
			requestValues["LicensedAssemblyName"] = licensedType.Assembly.GetName().Name;
			requestValues["LicensedAssemblyVersion"] = licensedType.Assembly.GetName().Version.ToString();
			if (Options.TestDate != System.DateTime.MinValue)
				requestValues["LicenseTestDate"] = Options.TestDate.ToString("u");
			System.Reflection.AssemblyFileVersionAttribute fileVersion = System.Attribute.GetCustomAttribute(
					licensedType.Assembly, typeof (System.Reflection.AssemblyFileVersionAttribute)) as
			                                   System.Reflection.AssemblyFileVersionAttribute;
			if (fileVersion != null)
				requestValues["LicensedAssemblyFileVersion"] = fileVersion.Version;
			requestValues["IsServiceRequest"] = IsServiceRequest.ToString();
			requestValues["IsWebRequest"] = IsWebRequest.ToString();
			foreach (System.Collections.DictionaryEntry entry in Options.ServerValues) {
				requestValues["Server." + entry.Key] = entry.Value as string;
			}
			server.Url = serverUri.ToString();
			server.Proxy = ServerSettings.Proxy;
			server.AllowAutoRedirect = true;
			server.Timeout = ServerSettings.Timeout;
			// Turns off Expect: 100-continue for this server's service point, so requests are sent
			// without waiting for an interim reply.
			System.Net.ServicePoint servicePoint = System.Net.ServicePointManager.FindServicePoint(server.Url, server.Proxy);
			servicePoint.Expect100Continue = false;
			// A fresh nonce goes with each request; a signed acknowledgement must sign exactly
			// this value to pass VerifyServerResponse.
			string nonce = System.Guid.NewGuid().ToString("N");
			// In developer mode a scrambled copy of the nonce is sent as well, and the default
			// 120000 ms timeout is raised to 600000 ms.
			if (Options.DeveloperMode) {
				byte[] token =
				        CodecUtil.Scramble(System.Text.Encoding.UTF8.GetBytes(nonce));
				requestValues["DeveloperMode"] = System.Convert.ToBase64String(token);
				if (server.Timeout == 120000)
					server.Timeout = 600000;
			}
			bool success = true;
			bool replaced = false;
			System.Exception error = null;
			LicenseFile newFile = null;
			SecureLicense newLicense = null;
			// An explicit reference license wins, then the limit's license, then the bound
			// license; a reference license must contain this very limit object, not just one with
			// the same Id.
			SecureLicense license = referenceLicense ?? (limit == null ? boundLicense : limit.License);
			if (referenceLicense != null && limit != null && (object)referenceLicense.Limits.FindById(limit.Id) != (object)limit)
				throw new SecureLicenseException("E_ReferenceLimitMustBeInReferenceLicense");
			try {
				byte[] licenseData = null;
				// Every license in the file is passed through ApplyKey first. A file with no
				// licenses uploads only this license's XML, and otherwise the whole saved file is
				// uploaded.
				if (license != null) {
					foreach (SecureLicense fileLicense in license.LicenseFile.Licenses)
						ApplyKey(fileLicense);
					if (license.LicenseFile.Licenses.Count == 0) {
						ApplyKey(license);
						licenseData = System.Text.Encoding.UTF8.GetBytes(license.ToXmlString());
					} else {
						System.IO.MemoryStream fileStream = new System.IO.MemoryStream();
						try { license.LicenseFile.SaveToStream(fileStream); licenseData = fileStream.ToArray(); } finally { if (fileStream != null) fileStream.Dispose(); }
					}
				}
				DelayedLimit delayedLimit = limit as DelayedLimit;
				byte[] response;
				// The call is synchronous unless the limit is an async delayed limit and
				// synchronous mode is not forced. The async path polls every 100 ms and gives up
				// with a failed result once isShuttingDown is set, for example by WaitForDelays.
				if (delayedLimit == null || !delayedLimit.IsAsync || options.ForceSynchronous) {
					response = server.Dispatch(command, licenseData, license == null ? null : license.LicenseId, limit == null ? null : limit.Id, license == null ? null : license.KeyName, Thread.CurrentThread.CurrentUICulture.ToString(), requestValues.ToXml(), nonce);
				} else {
					System.IAsyncResult pending = server.BeginDispatch(command, licenseData, license == null ? null : license.LicenseId, limit == null ? null : limit.Id, license == null ? null : license.KeyName, Thread.CurrentThread.CurrentUICulture.Name, requestValues.ToXml(), nonce, null, null);
					WaitHandle[] handles = { pending.AsyncWaitHandle };
					while (!pending.IsCompleted) {
						WaitHandle.WaitAny(handles, 100, false);
						if (isShuttingDown)
							return new ServerResult(false, null, null, false);
					}
					response = server.EndDispatch(pending);
				}
				// An empty reply is a failure, a reply whose first byte is 255 is a signed
				// acknowledgement, and anything else is loaded as a new license file.
				if (response == null || response.Length == 0) {
					success = false;
				} else if (response[0] == 255) {
					VerifyServerResponse(nonce, response);
				} else {
					System.IO.MemoryStream responseStream = new System.IO.MemoryStream(response);
					try {
						newFile = new LicenseFile();
						newFile.LoadFromStream(responseStream);
					} finally { if (responseStream != null) responseStream.Dispose(); }
					// A file meant to replace the existing one takes its location. A file with no
					// location is placed beside the current file as the license Id plus ".lic",
					// with any "isolated:" prefix of 9 characters removed, or at the default
					// license path when the current file has no location.
					if (newFile.SaveTo == LicenseSource.Existing)
						newFile._location = license.LicenseFile.Location;
					if (newFile._location == null) {
						if (license.LicenseFile.Location != null) {
							string location = license.LicenseFile.Location;
							if (location.StartsWith("isolated:"))
								location = location.Substring(9);
							newFile._location = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(location), license.LicenseId + ".lic");
						} else
							newFile._location = LicenseConverter.GetDefaultLicensePath(license.LicenseId + ".lic");
					}
					success = newFile.Licenses.Count > 0;
					// A file marked as new, a different file Id, or a missing copy of this license
					// means the license was replaced. Otherwise server-modification meta keys
					// decide: any key not for this limit means replaced, and keys only for this
					// limit keep it. For limit "L1", only a key ending ".L1" returns the updated
					// license, while one ending ".L2" marks it replaced.
					if (success) {
						if (newFile.MetaValues["__NEWLICENSE"] == "true") {
							replaced = true;
							newFile.MetaValues.Remove("__NEWLICENSE");
						} else if (newFile.Id != license.LicenseFile.Id || newFile.Licenses.GetById(license.LicenseId) == null) {
							replaced = true;
						} else {
							newLicense = newFile.Licenses.GetById(license.LicenseId);
							bool hasModified = false, modifiedByLimit = false;
							string limitKey = "__MODIFIEDATSERVER." + limit.Id;
							foreach (System.Collections.DictionaryEntry metaEntry in newLicense.MetaValues) {
								string key = metaEntry.Key as string;
								if (key != null && string.Compare(key, 0, "__MODIFIEDATSERVER", 0, 16, true) == 0) {
									hasModified = true;
									if (string.Compare(limitKey, key, true) != 0) {
										replaced = true;
										break;
									}
									modifiedByLimit = true;
								}
							}
							replaced |= hasModified && !modifiedByLimit;
						}
						if (newLicense != null)
							newLicense.MetaValues.RemoveByPrefix("__MODIFIEDATSERVER");
					}
				}
				if (!success) error = new SecureLicenseException("E_InvalidResponseFromServer");
			} catch (ThreadAbortException) {
				success = false;
				throw;
			} catch (System.Web.Services.Protocols.SoapException) {
				success = false;
				throw;
			} catch (System.Net.WebException ex) {
				if (Options.DeveloperMode)
					error = new SecureLicenseException(ex.ToString(), ex, ErrorSeverity.Normal);
				else
					error = new SecureLicenseException(ex.Message, ex, ErrorSeverity.Normal);
				success = false;
				throw error;
			} catch (System.Exception ex) {
				error = ex;
				success = false;
				throw;
			}
			// A replaced license is published and handed to ReplaceLicense, which records a
			// low-severity failure so that callers validate again.
			if (replaced) {
				if (newFile != null) newFile.PublishToServer(this, true);
				ReplaceLicense(newFile, newLicense == null ? null : newLicense.LicenseId);
			}
			if (newLicense != null && newLicense.MetaValues["__SUCCESSMESSAGE"] != null)
				newLicense.MetaValues.Remove("__SUCCESSMESSAGE");
			// When nothing was replaced, the licenses in the returned file are decrypted with this
			// validator's session key so they can be read right away.
			if (!replaced && newFile != null) {
				foreach (SecureLicense fileLicense in newFile.Licenses)
					TryUnlock(fileLicense);
			}
			return new ServerResult(success, error, newLicense, replaced);
		}
		/// <summary>
		/// Records an E_ModifiedOrUnlocked failure against the bound license, stores the new file
		/// and the license with the given Id, swaps that license into the known licenses and
		/// publishes the file. It returns Retry so the caller validates again with the new data.
		/// </summary>
		public ValidationResult ReplaceLicense(LicenseFile file, string licenseId) {
			ArgumentGuard.NotNull(file, "license");
			ReportError("E_ModifiedOrUnlocked", boundLicense, null, ErrorSeverity.Low);
			licenseFile = file;
			if (licenseId != null) namedLicense = file.Licenses.GetById(licenseId); else namedLicense = null;
			if (namedLicense != null) licenses.ReplaceOrAdd(namedLicense);
			licenseFile.PublishToServer(this, false);
			return ValidationResult.Retry;
		}
		/// <summary>
		/// Tries every clipboard candidate against each unencrypted license that unlocks by serial,
		/// and returns the first code that reads correctly. Each failed TryReadCode raises
		/// retryDelay, so a long clipboard slows later decodes. Cryptographic errors end the search
		/// with null.
		/// </summary>
		public string FindLicenseKey() {
			try {
				foreach (string code in GetClipboardCodes()) {
					foreach (SecureLicense license in BoundLicense.LicenseFile.Licenses) {
						if (!license.IsEncrypted && license.UnlockBySerial) { int seed; byte[] extraData; if (TryReadCode(code, license.SerialNumberInfo, out seed, out extraData)) return code; }
					}
				}
			} catch (System.Security.Cryptography.CryptographicException) { }
			return null;
		}
		/// <summary>
		/// A machine hash is required here, unlike TryReadActivationCode, which can fall back to
		/// the profile's own hash.
		/// </summary>
		public string FindActivationKey(ActivationProfile profile, string hash) {
			if (profile == null) throw new System.ArgumentNullException("profile");
			if (hash == null || hash.Length == 0) throw new System.ArgumentNullException("hash");
			try {
				foreach (string code in GetClipboardCodes()) { System.DateTime expires; if (TryReadActivationCode(code, profile.Limit, profile, hash, out expires)) return code; }
			} catch (System.Security.Cryptography.CryptographicException) { }
			return null;
		}
		public string FindExtensionKey(IExtendableLimit limit) {
			if (limit == null) throw new System.ArgumentNullException("limit");
			try {
				foreach (string code in GetClipboardCodes()) { int amount; if (TryValidateExtension(code, limit, out amount)) return code; }
			} catch (System.Security.Cryptography.CryptographicException) { }
			return null;
		}
		/// <summary>
		/// Candidates need a prefix from one of the bound file's unencrypted licenses; without any
		/// prefix the clipboard is not read at all. Each trimmed line gives at most one candidate,
		/// starting at the first prefix found and ending before the next space or tab; "Key:
		/// ABC-12345 thanks" with prefix "ABC" yields "ABC-12345". Clipboard access errors end the
		/// scan with what was collected so far.
		/// </summary>
		private System.Collections.Generic.List<string> GetClipboardCodes() {
			var codes = new System.Collections.Generic.List<string>();
			try {
				if (BoundLicense == null) return codes;
				var prefixes = new System.Collections.Generic.List<string>();
				foreach (SecureLicense license in BoundLicense.LicenseFile.Licenses) {
					if (!license.IsEncrypted && license.SerialNumberInfo.Prefix != null)
						prefixes.Add(license.SerialNumberInfo.Prefix);
				} if (prefixes.Count == 0)
					return codes;
				string text = CodecUtil.GetClipboardData("Text") as string; if (text == null || text.Length == 0) return codes;
				string[] lines = text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
				foreach (string line in lines) {
					string candidate = line.Trim();
					foreach (string prefix in prefixes) {
						int start = candidate.IndexOf(prefix);
						if (start != -1) {
							int end = candidate.IndexOfAny(new[] { ' ', '\t' }, start);
							if (end != -1)
								candidate = candidate.Substring(start, end - start);
							else if (start > 0)
								candidate = candidate.Substring(start);
							codes.Add(candidate); break;
						}
					}
				}
			} catch (System.Runtime.InteropServices.ExternalException) {
			} return codes;
		}
		/// <summary>
		/// Reverses the whole array, then reverses a leading run whose length is the new last byte
		/// modulo (length - 2); a 6-byte array whose new last byte is 7 has its first three bytes
		/// reversed. A 2-byte array divides by zero, which DecodeCode catches and turns into null.
		/// </summary>
		private byte[] DecodeSimple(byte[] data, LicenseValidator validator) { System.Array.Reverse(data); System.Array.Reverse(data, 0, data[data.Length - 1] % (data.Length - 2)); return data; }
		/// <summary>
		/// XORs the data cyclically with the decrypted 32-byte seed, starting at the first seed
		/// byte, and clears the seed afterwards.
		/// </summary>
		private byte[] DecodeBasic(byte[] data, LicenseValidator validator) {
			int keyIndex = 0; byte[] key;
			using (var cipher = new System.Security.Cryptography.RijndaelManaged())
			{
				cipher.IV = new byte[16];
				cipher.Key = sessionKey;
				key = cipher.CreateDecryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
			}
			for (int passes = 1, pass = 0; pass < passes; pass++) {
				for (int index = 0; index < data.Length; index++) {
					data[index] ^= key[keyIndex++]; if (keyIndex == key.Length) keyIndex = 0;
				} if (key.Length % data.Length == 0) keyIndex++;
			}
			System.Array.Clear(key, 0, key.Length);
			return data;
		}
		/// <summary>
		/// Decrypts with AES under the decrypted seed and a zero IV through a CryptoStream; input
		/// that is not a whole number of 16-byte blocks, or has bad padding, throws and DecodeCode
		/// returns null.
		/// </summary>
		private byte[] DecodeAdvanced(byte[] data, LicenseValidator validator) {
			using (System.IO.MemoryStream output = new System.IO.MemoryStream()) {
				using (System.Security.Cryptography.Rijndael cipher = new System.Security.Cryptography.RijndaelManaged()) {
					using (var keyCipher = new System.Security.Cryptography.RijndaelManaged()) {
						keyCipher.IV = new byte[16];
						keyCipher.Key = sessionKey;
						cipher.Key = keyCipher.CreateDecryptor().TransformFinalBlock(encryptedSeed, 0, encryptedSeed.Length);
					}
					cipher.IV = new byte[16];
					using (System.Security.Cryptography.CryptoStream crypto = new System.Security.Cryptography.CryptoStream(output, cipher.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write)) {
						crypto.Write(data, 0, data.Length);
						crypto.Flush();
						crypto.FlushFinalBlock();
						output.Flush();
						cipher.Clear();
						crypto.Clear();
					}
					return output.ToArray();
				}
			}
		}
		/// <summary>
		/// XORs the data with the decrypted serial key, using the index modulo 31 for the 32-byte
		/// key. The result drops the first byte and the last two. The first and last bytes form a
		/// two-byte pad, and the second-to-last byte gives its starting index, with 255 meaning 1.
		/// The pad is then XORed over the result from the end backwards for ten rounds.
		/// </summary>
		private byte[] DecodeSerialNumber(byte[] data, LicenseValidator validator) {
			byte[] key;
			using (var cipher = new System.Security.Cryptography.RijndaelManaged())
			{
				cipher.IV = new byte[16];
				cipher.Key = sessionKey;
				key = cipher.CreateDecryptor().TransformFinalBlock(serialKey, 0, serialKey.Length);
			}
			for (int index = 0; index < data.Length; index++)
				data[index] ^= key[index % (key.Length - 1)];
			System.Array.Clear(key, 0, key.Length);
			byte[] pad = new byte[2];
			byte[] result = new byte[data.Length - 3];
			System.Array.Copy(data, 1, result, 0, result.Length);
			int padIndex = 0;
			pad[1] = data[0]; pad[0] = data[data.Length - 1];
			padIndex = data[data.Length - 2]; if (padIndex == 255) padIndex = pad.Length - 1;
			if (padIndex < 0 || padIndex > pad.Length)
				return data;
			for (int round = 0; round < 10; round++) {
				if (padIndex == -1) padIndex = pad.Length - 1;
				for (int index = result.Length - 1; index >= 0; index--) {
					result[index] ^= pad[padIndex--];
					if (padIndex == -1) padIndex = pad.Length - 1;
				} if ((data.Length - 3) % pad.Length == 0) padIndex--;
			} return result;
		}
		/// <summary>
		/// Reverses the cipher step of BuildActivationCode: AES under the decrypted activation key
		/// with a zero IV.
		/// </summary>
		private byte[] DecodeActivationCode(byte[] data, LicenseValidator validator) {
			using (System.Security.Cryptography.Rijndael cipher = new System.Security.Cryptography.RijndaelManaged()) {
				using (var keyCipher = new System.Security.Cryptography.RijndaelManaged()) {
					keyCipher.IV = new byte[16];
					keyCipher.Key = sessionKey;
					cipher.Key = keyCipher.CreateDecryptor().TransformFinalBlock(activationKey, 0, activationKey.Length);
				}
				cipher.IV = new byte[16];
				return cipher.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
			}
		}
		/// <summary>
		/// Carries one piece of HTML for one page, keyed by htmlId in the owner; rendered makes
		/// sure the HTML is emitted at most once, whichever event gets there first.
		/// </summary>
		private sealed class PageScriptInjector {
			public System.Web.UI.Control targetControl;
			public DisplayMode display;
			public string html;
			public string htmlId;
			public SecureLicense license;
			public LicenseValidator owner;
			public bool wrapInHtml;
			private bool rendered;
			public System.Web.UI.Page page;
			/// <summary>
			/// Writes the raw HTML straight into the response when no earlier page event has
			/// rendered it.
			/// </summary>
			public void OnPreRender(object sender, System.EventArgs e) {
				if (rendered) return;
				rendered = true;
				System.Web.HttpContext context = owner.GetHttpContext();
				context.Response.Write(html);
			}
			/// <summary>
			/// Acts only while the owner's active license is still the license captured by
			/// InjectHtml. Inline display falls back to a startup script when there is no control
			/// with a parent. With wrapInHtml the buffered response is cleared and replaced by a
			/// minimal HTML document, and Response.End stops the request before the switch runs.
			/// </summary>
			public void OnPageEvent(object sender, System.EventArgs e) {
				if (owner.activeLicense != license || rendered) return;
				System.Web.UI.Control control = targetControl;
				DisplayMode mode = display;
				if (mode == DisplayMode.Inline) {
					if (control == null || control is System.Web.UI.Page || control.Parent == null)
						mode = DisplayMode.StartupScript;
				}
				if (wrapInHtml) {
					System.Web.HttpContext context = owner.GetHttpContext();
					if (!context.Response.Buffer) {
						owner.ReportMessage("E_AspNetNotBuffered", null);
						throw new System.NotSupportedException();
					}
					context.Response.Clear();
					context.Response.Write("<html><body>");
					context.Response.Write(html);
					context.Response.Write("</body></html>");
					context.Response.End();
				}
				switch (mode) {
					case DisplayMode.StartupScript:
						// The "XSLB:" key combined with htmlId keeps scripts for different ids
						// apart, while ClientScript registers each type and key pair only once.
						page.ClientScript.RegisterStartupScript(typeof(System.Web.UI.Page), "XSLB:" + htmlId, html);
						break;
					case DisplayMode.ScriptBlock:
						page.ClientScript.RegisterClientScriptBlock(typeof(System.Web.UI.Page), "XSLB:" + htmlId, html, false);
						break;
					case DisplayMode.Inline:
						if (control == null || control is System.Web.UI.Page || control.Parent == null)
							page.Controls.Add(new System.Web.UI.LiteralControl(html));
						else
							control.Parent.Controls.AddAt(control.Parent.Controls.IndexOf(control) + 1, new System.Web.UI.LiteralControl(html));
						break;
				}
				rendered = true;
			}
		}
		/// <summary>
		/// Runs one delayed limit check on its own thread and, when it is the last to finish,
		/// decides the outcome for the whole validator.
		/// </summary>
		private sealed class DelayedValidation {
			public DelayedLimit limit;
			public Thread thread;
			public LicenseValidator owner;
			public void Run() {
				try {
					try {
						// Taking and releasing the owner's lock waits until ReleaseDelays has
						// finished starting every thread.
						lock (owner) { }
						if (limit.DelayValidate(owner) != ValidationResult.Valid)
							owner.ReportError("E_DelayedFailed", limit, null, ErrorSeverity.Normal);
					} catch (System.Exception ex) {
						owner.ReportError("E_DelayedFailed", limit, ex, ErrorSeverity.High);
					}
				} finally {
					// Under the owner's lock the finished check removes itself. When none remain,
					// a run with no failure and no group record validates the license file and
					// releases the validator as valid. Otherwise it releases it as invalid with
					// the group record, skipping its own thread when waiting. Either way the
					// validator is removed from the bound license's pending list and disposed.
					lock (owner) {
						SecureLicense license = owner.boundLicense;
						owner.delays.Remove(((Limit)limit).Id);
						if (owner.delays.Count == 0) {
							if (!owner.hasFailure && owner.failureRecord == null) {
								limit.License.ValidateLicenseFile(owner, false);
								LicenseLocks.ReleaseValid(owner, new ReleaseAction(owner));
							} else {
								LicenseLocks.ReleaseInvalid(owner, new ReleaseAction(limit.License, owner, owner.failureRecord));
								owner.WaitForDelays(10000, owner.lastRecord, limit);
							}
							if (license != null) {
								lock (LicenseLocks.SyncRoot) { license.pendingChanges.Remove(owner); }
							}
							owner.Dispose();
						}
					}
				}
			}
		}
	}
}
