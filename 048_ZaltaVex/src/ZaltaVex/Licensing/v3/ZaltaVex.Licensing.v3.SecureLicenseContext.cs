/*
 * Builds a LicenseContext wrapper for one licensed type or instance, forwarding the standard
 * LicenseContext members to the context it wraps while adding license validation, error
 * collection, code decoding and server calls. The second constructor unpacks signed key material
 * from the licensed assembly and two embedded images, then keeps each secret only as AES
 * ciphertext under a random per-context SessionKey, decrypting it briefly inside each method that
 * needs it. SetCurrentLicense and SetActiveLicense register and verify licenses, and ReportError
 * and AddValidationRecord group every problem under one failure record per license. Delayed limits
 * run on worker threads that are all released by StartDelayedValidations, and the last worker to
 * finish raises the outcome event and disposes the context. Serial, extension and activation codes
 * pass through DecodeCode and an algorithm-specific decoder, and each rejected code lengthens the
 * sleep at the start of later decodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Xml;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
	[System.Runtime.InteropServices.ComVisible(false)]
	internal sealed class SecureLicenseContext : LicenseContext, IDisposable
	{
		/// <summary>
		/// Bytes the decoded key blob must start with; any mismatch makes the second constructor
		/// return quietly with every key field left null.
		/// </summary>
		static readonly byte[] keyHeader = new byte[3] {88, 76, 75};
		/// <summary>
		/// Format version the key blob must declare; the blob stores it as major &lt;&lt; 16 |
		/// minor, so 0x00030000 reads as 3.0.
		/// </summary>
		static readonly Version keyFormatVersion = new Version(3, 0);
		public static readonly Version ProductVersion = keyFormatVersion;
		/// <summary>
		/// Public exponent given to every RSA key that CreateRsa builds; RSAParameters takes it
		/// big-endian, so these bytes are 65537.
		/// </summary>
		static readonly byte[] rsaExponent = {1, 0, 1};
		/// <summary>
		/// Target of UsageMode, GetSavedLicenseKey, SetSavedLicenseKey and GetService; the first
		/// constructor leaves it null when its caller check fails.
		/// </summary>
		private readonly LicenseContext baseContext;
		/// <summary>
		/// Set only by SetCurrentLicense; Dispose never disposes this license or its file, and a
		/// page handler injects its HTML only while its license is this one.
		/// </summary>
		private SecureLicense rootLicense;
		internal SecureLicense serverLicense;
		internal LicenseFile currentFile;
		/// <summary>
		/// Umbrella record created on the first error that can be tied to a license; later records
		/// are nested inside it, and SetActiveLicense resets it.
		/// </summary>
		private ValidationRecord failureRecord;
		private System.Web.UI.Page page;
		private System.Web.HttpContext httpContext;
		/// <summary>
		/// 16 bytes from the key blob; ValidateLicenseInternal requires a license key to end with
		/// their 24-character Base64 form.
		/// </summary>
		private readonly byte[] keyFingerprint;
		/// <summary>
		/// Taken from the file of the first license activated with a theme and never replaced after
		/// that.
		/// </summary>
		private SuperFormTheme formTheme;
		/// <summary>
		/// This and the other encrypted* fields hold key material as AES ciphertext under
		/// SessionKey with an all-zero IV; they stay null when the constructor returns early.
		/// </summary>
		private readonly byte[] encryptedSigningKey;
		public readonly byte[] EncryptedSecret;
		private readonly byte[] encryptedSerialKey;
		private readonly byte[] encryptedActivationKey;
		private readonly byte[] encryptedRootKey;
		/// <summary>
		/// 32 random bytes made per context; VerifyLicense returns false while it is null, which is
		/// the case for contexts built by the first constructor.
		/// </summary>
		public readonly byte[] SessionKey;
		/// <summary>
		/// Cache for IsWebRequest, and below for IsServiceRequest: 0 means not yet read, 1 true, 2
		/// false.
		/// </summary>
		private int webRequestState;
		private int serviceRequestState;
		private bool isCloned;
		private bool isTrusted;
		private bool hasFailures;
		private bool hasWarnings;
		private bool isPrimary;
		private object instance;
		private Type licensedType;
		private LicenseRequest request;
		private LicenseServerInfo serverInfo;
		private string assemblyName;
		private ValidationRecord lastRecord;
		private SecureLicense activeLicense;
		private bool validationFailed;
		private bool abortRequested;
		private int pollInterval;
		/// <summary>
		/// One slot per thread, so a value set on one thread is not seen by Current on another.
		/// </summary>
		[ThreadStatic()] private static SecureLicenseContext current;
		private StackTrace creationTrace;
		Hashtable pageHandlers;
		Thread reportThread;
		Hashtable delayedWorkers;
		/// <summary>
		/// Milliseconds DecodeCode sleeps before parsing; RegisterFailure raises it and
		/// RegisterSuccess or a valid serial resets it.
		/// </summary>
		int failureDelay;
		DateTime lastFailure;
		/// <summary>
		/// Ticks of the effective date used by CreateActivationCode; fixed on its first call so
		/// later codes from this context encode the same instant.
		/// </summary>
		long activationTicks;
		internal string ActivationCode;
		/// <summary>
		/// Licenses and license files handed to this context through AddLicense and AddLicenseFile,
		/// released in Dispose.
		/// </summary>
		readonly ArrayList disposables = new ArrayList();
		string instanceId = Guid.NewGuid().ToString("N");
		Hashtable values = new Hashtable();
		private ValidationRecordCollection records = new ValidationRecordCollection();
		/// <summary>
		/// Slot 0 holds a module handle, slot 1 a second handle, slots 2 and 3 resolved entry
		/// addresses; DetectDebugger skips slots that stay zero.
		/// </summary>
		nint[] nativeEntries = new nint[10];
		ArrayList listeners = new ArrayList();
		SecureLicenseCollection licenses = new SecureLicenseCollection();

		/// <summary>
		/// Makes a context for an existing license, inheriting the licensed type and instance from
		/// the explicit parent or else from the provider's current context; with neither, the
		/// license itself is the instance. No key material is unpacked here, so SessionKey stays
		/// null.
		/// </summary>
		internal SecureLicenseContext(SecureLicense license, SecureLicenseContext parent)
		{
			// A failed caller check returns at once, leaving baseContext null, so members that
			// forward to it would fail on this object.
			if (!LicenseGuard.IsCallerFromCallingAssembly())
				return;

			baseContext = LicenseManager.CurrentContext;

			if (parent == null)
				parent = SecureLicenseProvider.CurrentContext;
			if (parent == null)
			{
				licensedType = typeof(SecureLicense);
				instance = license;
			}
			else
			{
				licensedType = parent.licensedType;
				instance = parent.instance;
			}
			activeLicense = license;
		}

		/// <summary>
		/// Makes a context for a licensed type and instance and unpacks its key material; the blob
		/// is checked against keyHeader, keyFormatVersion and an RSA signature before any secret is
		/// decrypted.
		/// </summary>
		internal SecureLicenseContext(LicenseContext context, Type type, object instance, LicenseRequest request, StackTrace trace)
		{
			// The result is not checked here, so construction continues whichever way the check
			// goes.
			LicenseGuard.IsCallerFromCallingAssembly();
			baseContext = context;
			licensedType = type;
			this.instance = instance;
			this.request = request;
			creationTrace = trace;

			// Lets callers pass only an instance; its runtime type then selects the assembly whose
			// attributes carry the key.
			if (licensedType == null && instance != null)
				licensedType = instance.GetType();
			if (licensedType != null)
			{
				// The key text comes from PublicKeyAttribute, or when that is absent from the
				// Feature string of the fallback assembly attribute read next; with neither,
				// E_MissingPublicKey is thrown.
				var keyAttribute = Attribute.GetCustomAttribute(licensedType.Assembly, typeof(PublicKeyAttribute)) as PublicKeyAttribute;
				string encryptedPublicKey = null;

				if (keyAttribute == null)
				{
					ObfuscationAttribute obfuscation = Attribute.GetCustomAttribute(licensedType.Assembly, typeof(ObfuscationAttribute)) as ObfuscationAttribute;
					if (obfuscation != null)
						encryptedPublicKey = obfuscation.Feature;
				}
				else
					encryptedPublicKey = keyAttribute.ಀ;
				byte[] code;
				// The text is decoded with the fixed character set into the raw key blob that the
				// rest of the constructor walks with off.
				if (encryptedPublicKey != null)
					code = Encoder.ಉ(Encoder.ಅ(encryptedPublicKey,
@"7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X"));
				else
					throw new SecureLicenseException("E_MissingPublicKey", null, ErrorSeverity.High, type.Assembly);

				// Stops at the first differing byte; returning here is silent and leaves the key
				// fields null rather than throwing.
				int off;
				for (off = 0; off < keyHeader.Length; off++)
				{
					if (code[off] != keyHeader[off])
						return;
				}

				// Example: a stored value of 0x00030000 gives Version(3, 0), which matches
				// ProductVersion; any other value returns without error.
				int version = BitConverter.ToInt32(code, off);
				off += 4;
				if (new Version(version >> 16, version & 0xffff) != ProductVersion)
					return;

				// keyIV is a 128-byte block: its first 16 bytes are an AES IV and the next 32 the
				// AES key for the following 32-byte block, and the whole 128 bytes are also the
				// signature checked at 182.
				byte[] keyIV = new byte[128], keyData;
				ReadBlock(code, keyIV, ref off);
				using (RijndaelManaged decryptor = new RijndaelManaged())
				{
					byte[] temp = new byte[16];
					Buffer.BlockCopy(keyIV, 0, temp, 0, temp.Length);
					decryptor.IV = temp;
					temp = new byte[32];
					Buffer.BlockCopy(keyIV, decryptor.IV.Length, temp, 0, temp.Length);
					decryptor.Key = temp;
					temp = new byte[32];
					ReadBlock(code, temp, ref off);
					// The 32-byte block decrypts to the IV used for the payload at 204, so it must
					// yield exactly 16 bytes after padding is removed.
					keyData = decryptor.CreateDecryptor().TransformFinalBlock(temp, 0, temp.Length);
				}
				byte[] key = new byte[32];
				// The payload's AES key is the 32 bytes at offset 128 of one embedded resource.
				Buffer.BlockCopy(ResourceImages.EmbeddedImage12Data, 128, key, 0, key.Length);
				// The payload is length-prefixed: a four-byte count read by BitConverter, then
				// that many bytes.
				byte[] publicKey = new byte[BitConverter.ToInt32(code, off)];
				off += 4;
				ReadBlock(code, publicKey, ref off);
				byte[] modulus = null;
				// The RSA modulus sits in the low bits of another embedded image: a two-byte
				// length, then the modulus bytes, read with ReadHiddenBytes.
				using (var imageStream = new MemoryStream(ResourceImages.EmbeddedImage01Data))
				{
					using (var bitmap = Image.FromStream(imageStream) as Bitmap)
					{
						// Locking as 32bppArgb gives exactly four bytes per pixel, which is the
						// layout ReadHiddenByte's position % 4 test relies on.
						var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
						byte[] bytes = new byte[bitmapData.Stride * bitmapData.Height];
						Marshal.Copy(bitmapData.Scan0, bytes, 0, bytes.Length);
						byte[] lengthBytes = new byte[2];
						var position = ReadHiddenBytes(lengthBytes, bytes, 0);
						modulus = new byte[BitConverter.ToInt16(lengthBytes, 0)];
						ReadHiddenBytes(modulus, bytes, position);
						bitmap.UnlockBits(bitmapData);
					}
				}
				// The modulus is used as-is here; CreateRsa decrypts only when its second argument
				// is true.
				var rsa = CreateRsa(modulus, false);
				try
				{
					// The signature over the still-encrypted payload is checked before it is
					// decrypted; on failure both buffers are zeroed before the exception leaves.
					if (!VerifySignature(rsa, publicKey, keyIV))
					{
						Array.Clear(publicKey, 0, publicKey.Length);
						Array.Clear(modulus, 0, modulus.Length);
						throw new SecureLicenseException("E_InvalidPublicKey");
					}
				}
				finally
				{
					// A failure while disposing the provider is only recorded, and only when the
					// request's ಆ flag is set, so it cannot replace the outcome of the check
					// above.
					try
					{ 
						rsa.Dispose();
					}
					catch (Exception ex)
					{
						if (this.request != null && this.request.ಆ)
							ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
					}
				}
								
				// keyData and key are zeroed right after being assigned to the algorithm, so only
				// the algorithm object holds them while the payload is decrypted.
				using (Rijndael unpacker = new RijndaelManaged())
				{
					unpacker.IV = keyData;
					unpacker.Key = key;
					Array.Clear(keyData, 0, keyData.Length);
					Array.Clear(key, 0, key.Length);
					publicKey = unpacker.CreateDecryptor().TransformFinalBlock(publicKey, 0, publicKey.Length);
				}
				// The decrypted payload holds a two-byte length L, then L bytes of DES ciphertext,
				// then an 8-byte DES key and an 8-byte DES IV starting at offset L + 2.
				byte[] rmBlockKey = new byte[BitConverter.ToInt16(publicKey, 0)];
				off = rmBlockKey.Length + 2;
				using (var des = new DESCryptoServiceProvider())
				{
					try
					{
						byte[] desKeyIV = new byte[8];
						ReadBlock(publicKey, desKeyIV, ref off);
						des.Key = desKeyIV;
						desKeyIV = new byte[8];
						ReadBlock(publicKey, desKeyIV, ref off);
						des.IV = desKeyIV;
						// Only bytes 2 to L + 1 are decrypted; both source buffers are cleared and
						// the plaintext is reversed before its fields are read.
						rmBlockKey = des.CreateDecryptor().TransformFinalBlock(publicKey, 2, rmBlockKey.Length);
						Array.Clear(code, 0, code.Length);
						Array.Clear(publicKey, 0, publicKey.Length);
						Array.Reverse(rmBlockKey, 0, rmBlockKey.Length);
						// The reversed plaintext has 32 leading bytes skipped, then the 16-byte
						// fingerprint and three 32-byte secrets at offsets 48, 80 and 112, one
						// skipped byte at 144, and at 145 a length byte.
						off = 32;
						keyFingerprint = new byte[16];
						ReadBlock(rmBlockKey, keyFingerprint, ref off);
						EncryptedSecret = new byte[32];
						ReadBlock(rmBlockKey, EncryptedSecret, ref off);
						encryptedSerialKey = new byte[32];
						ReadBlock(rmBlockKey, encryptedSerialKey, ref off);
						encryptedActivationKey = new byte[32];
						ReadBlock(rmBlockKey, encryptedActivationKey, ref off);
						off++;
						// The length byte counts units of eight bytes: a value of 16 gives a
						// 128-byte signing modulus starting at offset 146.
						int l = (int)(rmBlockKey[off++] << 3);
						encryptedSigningKey = new byte[l];
						ReadBlock(rmBlockKey, encryptedSigningKey, ref off);
						Array.Clear(rmBlockKey, 0, rmBlockKey.Length);
						// Each secret is re-encrypted under a fresh random SessionKey with an
						// all-zero IV and its plaintext copy cleared; a 32-byte value becomes 48
						// bytes of ciphertext because of PKCS7 padding.
						var rand = new RNGCryptoServiceProvider();
						SessionKey = new byte[32];
						rand.GetBytes(SessionKey);
						using (var packer = new RijndaelManaged())
						{
							packer.IV = new byte[16];
							packer.Key = SessionKey;
							byte[] temp = EncryptedSecret;
							EncryptedSecret = packer.CreateEncryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
							Array.Clear(temp, 0, temp.Length);
							temp = encryptedSerialKey;
							encryptedSerialKey = packer.CreateEncryptor().TransformFinalBlock(encryptedSerialKey, 0, encryptedSerialKey.Length);
							Array.Clear(temp, 0, temp.Length);
							temp = encryptedActivationKey;
							encryptedActivationKey = packer.CreateEncryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
							Array.Clear(temp, 0, temp.Length);
							temp = encryptedSigningKey;
							encryptedSigningKey = packer.CreateEncryptor().TransformFinalBlock(encryptedSigningKey, 0, encryptedSigningKey.Length);
							Array.Clear(temp, 0, temp.Length);
							encryptedRootKey = packer.CreateEncryptor().TransformFinalBlock(modulus, 0, modulus.Length);
							Array.Clear(modulus, 0, modulus.Length);
						}
					}
					finally
					{
						des.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Copies exactly target.Length bytes from source at offset and moves offset past them, so
		/// successive calls walk a buffer in order; a short source makes Buffer.BlockCopy throw.
		/// </summary>
		static void ReadBlock(byte[] source, byte[] target, ref int offset)
		{
			Buffer.BlockCopy(source, offset, target, 0, target.Length);
			offset += target.Length;
		}

		/// <summary>
		/// Builds a byte from the lowest bit of eight pixel bytes, bit 0 first, stepping over every
		/// byte whose index % 4 is 3. Example: from position 0 it reads bytes 0, 1, 2, 4, 5, 6, 8
		/// and 9 and leaves position at 10.
		/// </summary>
		static byte ReadHiddenByte(byte[] pixels, ref int position)
		{
			byte result = 0;
			for (int bit = 0; bit < 8; position++)
			{
				int channel = position % 4;
				const int alphaChannel = 3;
				if (channel == alphaChannel)
					position++;
				result |= (byte)((pixels[position] & 1) << bit);
				bit++;
			}
			return result;
		}

		/// <summary>
		/// Fills target one hidden byte at a time and returns the next unread position, so the
		/// modulus read can continue where the two-byte length ended.
		/// </summary>
		static int ReadHiddenBytes(byte[] target, byte[] pixels, int position)
		{
			for (int index = 0; index < target.Length; index++)
			{
				var buffer = target;
				var slot = index;
				var value = ReadHiddenByte(pixels, ref position);
				buffer[slot] = value;
			}
			return position;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the disposing path does work; the finalizer passes false and releases nothing. Each
		/// stored license gets ಥ and is disposed unless it is rootLicense, and each file gets ಥ on
		/// its licenses and is disposed unless it is rootLicense's file.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (disposing)
			{
				licenses.Clear();

				foreach (var v in disposables)
				{
					var sl = v as SecureLicense;
					if (sl != null)
					{
						sl.ಥ();
						if (sl != rootLicense)
							sl.Dispose();
						continue;
					}
					var l = v as LicenseFile;
					if (l == null)
						continue;
					foreach (SecureLicense x in l.Licenses)
						x.ಥ();
					if (rootLicense == null || l != rootLicense.bdm)
						l.Dispose();
				}
			}
		}

		~SecureLicenseContext()
		{
			Dispose(false);
		}

		#endregion

		public string InstanceId
		{
			get
			{
				return instanceId;
			}
		}
		public override LicenseUsageMode UsageMode
		{
			get
			{
				return baseContext.UsageMode;
			}
		}

		/// <summary>
		/// ConfigValues.bki is read at most once per context; later calls use the cached state.
		/// </summary>
		public bool IsWebRequest
		{
			get
			{
				if (webRequestState == 0)
					webRequestState = ConfigValues.bki ? 1 : 2;
				return webRequestState == 1;
			}
		}

		public bool IsWebService
		{
			get
			{
				return instance is WebService;
			}
		}

		public bool IsServiceRequest
		{
			get
			{
				if (serviceRequestState == 0)
					serviceRequestState = ConfigValues.bkj ? 1 : 2;
				return serviceRequestState == 1;
			}
		}

		/// <summary>
		/// Service and web requests never require the check; otherwise the answer is the negation
		/// of the request's ಏ flag.
		/// </summary>
		public bool RequiresLicenseCheck
		{
			get
			{
				if (IsServiceRequest)
					return false;
				if (IsWebRequest)
					return false;
				return !Options.ಏ;
			}
		}

		public Hashtable Values
		{
			get
			{
				return values;
			}
		}

		internal bool IsCloned
		{
			get
			{
				return isCloned;
			}

			set
			{
				isCloned = value;
			}
		}

		public bool IsTrusted
		{
			get
			{
				return isTrusted;
			}

			set
			{
				isTrusted = value;
			}
		}

		public bool HasFailures
		{
			get
			{
				return hasFailures;
			}

			// The setter ORs, so once true the flag stays true; assigning false does nothing.
			// HasWarnings below works the same way.
			set
			{
				hasFailures |= value;
			}
		}

		public bool HasWarnings
		{
			get
			{
				return hasWarnings;
			}

			set
			{
				hasWarnings |= value;
			}
		}

		public bool IsPrimary
		{
			get
			{
				return isPrimary;
			}

			set
			{
				isPrimary = value;
			}
		}

		public object Instance
		{
			get
			{
				return instance;
			}
		}

		public Type LicensedType
		{
			get
			{
				return licensedType;
			}
		}

		/// <summary>
		/// Creates a default LicenseRequest on first use and initialises it with ಀ, so Options is
		/// never null.
		/// </summary>
		public LicenseRequest Options
		{
			get
			{
				if (request == null)
				{
					request = new LicenseRequest();
					request.ಀ();
				}
				return request;
			}
		}

		/// <summary>
		/// The server info is looked up in the request first, then built from the licensed type by
		/// LicenseFactory.uc and stored back in the request for later contexts that share it.
		/// </summary>
		public LicenseServerInfo ServerSettings
		{
			get
			{
				if (serverInfo == null)
				{
					serverInfo = Options.ce_;
					if (serverInfo == null)
					{
						serverInfo = LicenseFactory.uc(licensedType);
						Options.ce_ = serverInfo;
					}
				}
				return serverInfo;
			}
		}

		internal string AssemblyName
		{
			get
			{
				if (assemblyName == null && licensedType != null)
					assemblyName = licensedType.Assembly.GetName().Name;
				return assemblyName;
			}
		}

		public ValidationRecordCollection ValidationRecords
		{
			get
			{
				return records;
			}
		}

		public ValidationRecord LastValidation
		{
			get
			{
				return lastRecord;
			}
		}

		public SecureLicense CurrentLicense
		{
			get
			{
				return activeLicense;
			}
		}

		public bool HasPendingDelays
		{
			get
			{
				return delayedWorkers != null && delayedWorkers.Count > 0;
			}
		}

		public bool ValidationFailed
		{
			get
			{
				return validationFailed;
			}
		}

		internal bool HasListeners
		{
			get
			{
				return listeners != null && listeners.Count > 0;
			}
		}

		internal bool IsValidationThreadAlive
		{
			get
			{
				return reportThread != null && reportThread.IsAlive;
			}
		}

		public bool AbortRequested
		{
			get
			{
				return abortRequested;
			}

			// Only a false flag can change, so once an abort is requested it cannot be withdrawn.
			set
			{
				if (!abortRequested)
					abortRequested = value;
			}
		}

		public int PollInterval
		{
			get
			{
				return pollInterval;
			}

			set
			{
				pollInterval = value;
			}
		}

		public static SecureLicenseContext Current
		{
			get
			{
				return current;
			}
			
			// The lock serialises writers with other users of syncLock, yet each thread still
			// writes its own slot.
			set
			{
				Monitor.Enter(SecureLicenseProvider.syncLock);
				try
				{
					current = value;
				}
				finally
				{
					Monitor.Exit(SecureLicenseProvider.syncLock);
				}
			}
		}

		/// <summary>
		/// A test date in Options.ಐ replaces the clock; DateTime.MinValue means none is set. A test
		/// date earlier than the current UTC time throws, so only future dates can be simulated.
		/// </summary>
		public DateTime EffectiveDate
		{
			get
			{
				var dt = Options.ಐ;
				if (dt == DateTime.MinValue)
					return DateTime.UtcNow;
				if (dt < DateTime.UtcNow)
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				return dt;
			}
		}

		public StackTrace CreationTrace
		{
			get
			{
				return creationTrace;
			}
		}
		
		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
		{
			return baseContext.GetSavedLicenseKey(type, resourceAssembly);
		}

		public override void SetSavedLicenseKey(Type type, string key)
		{
			baseContext.SetSavedLicenseKey(type, key);
		}

		public override object GetService(Type serviceType)
		{
			return baseContext.GetService(serviceType);
		}

		/// <summary>
		/// Disposal is skipped while delayed workers remain, the failure-report thread is alive or
		/// async listeners are attached, since each of those paths still uses this context.
		/// </summary>
		internal void DisposeIfUnused()
		{
			if (HasPendingDelays || IsValidationThreadAlive || HasListeners)
				return;
			Dispose();
		}

		/// <summary>
		/// Every context made here is flagged IsCloned; CreateForLicense passes a null parent, so
		/// the provider's current context supplies type and instance.
		/// </summary>
		static public SecureLicenseContext CreateWithContext(SecureLicense license, SecureLicenseContext parent)
		{
			return new SecureLicenseContext(license, parent)
			{
				IsCloned = true
			};
		}

		static public SecureLicenseContext CreateForLicense(SecureLicense license)
		{
			return CreateWithContext(license, null);
		}

		/// <summary>
		/// new StackTrace(1, false) skips this method's own frame, so the stored trace starts at
		/// the caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		static public SecureLicenseContext CreateForInstance(object instance)
		{
			LicenseGuard.RequireNotNull(instance, "instance");
			return new SecureLicenseContext(LicenseManager.CurrentContext, instance.GetType(), instance, null, new StackTrace(1, false));
		}

		/// <summary>
		/// The page comes from the instance itself, then the control's Page, then the handler of
		/// the current HttpContext; the finally stores whatever was found, and a null result is
		/// looked up again on the next call.
		/// </summary>
		public Page GetPage()
		{
			System.Web.UI.Page cached = page;
			if (cached != null)
				return page;

			if (!ConfigValues.bkk)
				return null;

			HttpContext context = null;

			System.Web.UI.Page result = null;
			try
			{
				Control control = instance as Control;
				if (control != null)
				{
					if ((result = instance as Page) != null)
						return result;
					if ((result = control.Page) != null)
						return result;
				}

				context = HttpContext.Current;
				if (context != null)
					result = context.Handler as Page;

				return result;
			}
			finally
			{ 
				page = result;
			}
		}

		/// <summary>
		/// Keeps one handler per htmlId, updating it on each call, and hooks Init, Load and
		/// PreRender on the page; the handler's rendered flag stops the HTML from being emitted
		/// twice. With no page found, a low-severity error is recorded and false returned.
		/// </summary>
		public bool RegisterPageScript(string html, string htmlId, Control control, DeveloperModeHelp mode, bool wrapInHtml)
		{
			if (pageHandlers == null)
				pageHandlers = new Hashtable();

			LicenseGuard.RequireNotNull(html, "html");
			LicenseGuard.RequireNotNull(htmlId, "htmlId");
			var handler = pageHandlers[htmlId] as PageLicenseHandler;
			if (handler == null)
			{
				handler = new PageLicenseHandler();
				pageHandlers[htmlId] = handler;
			}

			handler.PageControl = control;
			handler.Html = html;
			handler.HtmlId = htmlId;
			handler.Mode = mode;
			handler.Owner = this;
			handler.License = activeLicense;
			handler.WrapInHtml = wrapInHtml;
			var pg = control as Page;
			if (pg == null)
				pg = GetPage();
			if (pg == null)
			{
				ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low, new object[0]);
				return false;
			}
			handler.Page = pg;
			pg.Init += handler.OnPageLoad;
			pg.Load += handler.OnPageLoad;
			pg.PreRender += handler.Render;
			return true;
		}

		private sealed class PageLicenseHandler
		{
			public Control PageControl;
			public DeveloperModeHelp Mode;
			public string Html;
			public string HtmlId;
			public SecureLicense License;
			public SecureLicenseContext Owner;
			public bool WrapInHtml;
			private bool rendered;
			public System.Web.UI.Page Page;

			/// <summary>
			/// PreRender path: writes the HTML straight to the response once, unless OnPageLoad
			/// already placed it.
			/// </summary>
			public void Render(object sender, EventArgs e)
			{
				if (rendered)
					return;
				rendered = true;
				Owner.GetHttpContext().Response.Write(Html);
			}

			/// <summary>
			/// Acts only while the owner's rootLicense is this handler's license. WrapInHtml
			/// replaces the whole response with the HTML and ends it, which needs buffering, so an
			/// unbuffered response records a warning and throws NotSupportedException. Otherwise
			/// the HTML is registered as a script or inserted as a literal control.
			/// </summary>
			public void OnPageLoad(object sender, EventArgs e)
			{
				SecureLicense ownerLicense = Owner.rootLicense;
				SecureLicense license = License;
				if (ownerLicense != license)
					return;
				if (rendered)
					return;
				Control control = PageControl;
				DeveloperModeHelp mode = Mode;
				// AfterControl needs a parent to insert into, so a missing control, a Page or a
				// parentless control falls back to StartupScript.
				if (mode == DeveloperModeHelp.AfterControl)
				{
					if (control == null || control is System.Web.UI.Page || control.Parent == null)
						mode = DeveloperModeHelp.StartupScript;
				}
				if (WrapInHtml)
				{
					HttpContext context = Owner.GetHttpContext();
					if (!context.Response.Buffer)
					{
						Owner.ReportWarning("E_AspNetNotBuffered", null);
						throw new NotSupportedException();
					}
					context.Response.Clear();
					context.Response.Write("<html><body>");
					context.Response.Write(Html);
					context.Response.Write("</body></html>");
					context.Response.End();
				}
				switch (mode)
				{
					case DeveloperModeHelp.StartupScript:
						// Keys are "XSLB:" plus HtmlId, so ClientScriptManager accepts a given id
						// only once per page.
						Page.ClientScript.RegisterStartupScript(typeof(System.Web.UI.Page), "XSLB:" + HtmlId, Html);
						break;

					case DeveloperModeHelp.ಀ:
						Page.ClientScript.RegisterClientScriptBlock(typeof(System.Web.UI.Page), "XSLB:" + HtmlId, Html, false);
						break;

					case DeveloperModeHelp.AfterControl:
						if (control == null || control is System.Web.UI.Page || control.Parent == null)
							Page.Controls.Add(new LiteralControl(Html));
						else
							control.Parent.Controls.AddAt(control.Parent.Controls.IndexOf(control) + 1, new LiteralControl(Html));
						break;
				}
				rendered = true;
			}
		}
		
		public Control GetControl()
		{
			Control control = instance as Control;
			if (control == null)
			{
				Page pg = GetPage();
				if (pg != null)
					return pg;
			}
			return control;
		}
		
		/// <summary>
		/// Tries the non-public Page.Context of the instance, then of control.Page, then
		/// WebService.Context, then HttpContext.Current. Reflection errors are swallowed so the
		/// next source is tried, and the finally caches whatever was found, including on the early
		/// returns.
		/// </summary>
		public HttpContext GetHttpContext()
		{
			HttpContext cached = httpContext;
			if (cached != null)
				return httpContext;

			if (!ConfigValues.bkk)
				return null;

			HttpContext r = null;
			try
			{
				var control = instance as Control;
				if (control != null)
				{
					Page p = instance as Page;
					for (int attempt = 0; attempt < 2; attempt ++)
					{
						if (p != null)
						{
							try
							{
								r = typeof(Page).GetProperty("Context", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(p, null) as HttpContext;
							}
							catch	{}
							if (r != null)
								return r;
						}

						p = control.Page;
					}
				}
				else if (instance is WebService)
				{
					try
					{
						r = typeof(WebService).GetProperty("Context", BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance).GetValue(instance, null) as HttpContext;
					}
					catch		{}
					if (r != null)
						return r;
				}

				r = HttpContext.Current;
				return r;
			}
			finally
			{
				httpContext = r;
			}
		}
		
		internal void AddLicense(SecureLicense license)
		{
			if (!disposables.Contains(license))
				disposables.Add(license);
		}
		
		internal void AddLicenseFile(LicenseFile file)
		{
			if (!disposables.Contains(file))
				disposables.Add(file);
		}

		#region Licence Status and Entry Methods
		/// <summary>
		/// A failed caller check or a license with as_ set clears both current and active licenses;
		/// otherwise the license becomes the root and is activated.
		/// </summary>
		internal void SetCurrentLicense(SecureLicense license)
		{
			if (!LicenseGuard.IsCallerFromCallingAssembly() || (license != null && license.as_))
			{
				rootLicense = null;
				activeLicense = null;
				return;
			}
			rootLicense = license;
			this.SetActiveLicense(license);
		}

		/// <summary>
		/// Activation clears the server file, server license and failure record from the previous
		/// license, then registers, verifies and freezes the new one; the first license's file
		/// theme is kept for later ones.
		/// </summary>
		internal void SetActiveLicense(SecureLicense license)
		{
			if (!LicenseGuard.IsCallerFromCallingAssembly() || (license != null && license.as_))
			{
				activeLicense = null;
				return;
			}
			currentFile = null;
			serverLicense = null;
			failureRecord = null;
			activeLicense = license;
			if (license != null)
			{
				licenses.AddLicense(license);
				this.VerifyLicense(license);
				((IChange)license).MakeReadOnly();
				if (formTheme == null)
					formTheme = license.bdm.FormTheme;
			}
		}
		#endregion

		#region Service Check
		/// <summary>
		/// Resolves the module handle and two entry addresses once, returning false when the first
		/// handle is zero. Each later call reads the first byte at every non-zero address from slot
		/// 2 on and returns false when one is 0xcc, otherwise true.
		/// </summary>
		internal bool DetectDebugger()
		{
			if (nativeEntries[0] == IntPtr.Zero)
			{
				nativeEntries[0] = NativeGuard.aoy("kernel32");
				nativeEntries[1] = NativeGuard.aoy("");
				if (nativeEntries[0] == IntPtr.Zero)
					return false;
				nint kernel = nativeEntries[0];
				nativeEntries[2] = NativeGuard.aox(kernel, "CreateFileW");
				nativeEntries[3] = NativeGuard.aox(kernel, "IsDebuggerAttached");
			}
			for (int l = 2; l < nativeEntries.Length; l++)
			{
				if (nativeEntries[l] != IntPtr.Zero)
				{
					if (Marshal.ReadByte(nativeEntries[l]) == 0xcc)
						return false;
				}
			}
			return true;
		}
		#endregion

		#region Error Report Methods
		/// <summary>
		/// The trace text is the key followed directly by the exception message, with no separator;
		/// the result is always ValidationResult.Invalid.
		/// </summary>
		public ValidationResult ReportError(string key, object source, Exception exception, ErrorSeverity severity, params object[] args)
		{
			string message = "";
			if (exception != null)
				message = exception.Message;
			PriradorTraceProvider.ಀ("VLM error:" + key + message);
			
			return this.AddValidationRecord(new ValidationRecord(key, source, exception, severity, args));
		}

		public ValidationResult ReportWarning(string key, object source, params object[] args)
		{
			PriradorTraceProvider.ಀ("VLM error:" + key);
			return ReportError(key, source, null, ErrorSeverity.Normal, args);
		}

		/// <summary>
		/// Any record marks the context failed; it is nested under the failure record when one
		/// exists, otherwise stored at the top level, and it becomes LastValidation.
		/// </summary>
		public ValidationResult AddValidationRecord(ValidationRecord record)
		{
			validationFailed = true;
			this.EnsureFailureRecord(record);
			if (failureRecord == null)
				records.ಀ(record);
			else
				failureRecord.cj_.ಀ(record);
			lastRecord = record;
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Creates the umbrella record once, from the active license, or the record's source, or
		/// the license of a Limit source; with none of these no umbrella is made. A license with nq
		/// set and no pending delays gets the low-severity cached variant.
		/// </summary>
		private void EnsureFailureRecord(ValidationRecord record)
		{
			if (failureRecord != null)
				return;
			var license = activeLicense;
			if (license == null)
				license = record.bfc as SecureLicense;
			if (license == null && record.bfc is Limit)
				license = ((Limit)record.bfc).License;
			if (license == null)
				return;
			string prodName = license.bdm.Location;
			// With au_ set the message names the licensed assembly instead of the license file's
			// location.
			if (license.au_)
				prodName = licensedType.Assembly.GetName().Name;

			if (license.nq && !HasPendingDelays)
				failureRecord = new ValidationRecord("E_CouldNotValidateCached", license, null, ErrorSeverity.Low, license, prodName);
			else
				failureRecord = new ValidationRecord("E_CouldNotValidate", license, null, ErrorSeverity.Derived, license, prodName);
			records.ಀ(failureRecord);
		}

		/// <summary>
		/// Reports through the provider's current context under syncLock; with no current context,
		/// or a developer-only message while its ಆ flag is off, nothing is recorded. Invalid is
		/// returned in every case.
		/// </summary>
		static public ValidationResult ReportStaticError(string key, object source, Exception exception, ErrorSeverity severity, bool developerModeOnly, params object[] args)
		{
			lock (SecureLicenseProvider.syncLock)
			{
				var lc = SecureLicenseProvider.CurrentContext;
				if (lc == null || (developerModeOnly && !lc.Options.ಆ))
					return ValidationResult.Invalid;
				SecureLicenseProvider.CurrentContext.ReportError(key, source, exception, severity, args);
			}
			return ValidationResult.Invalid;
		}

		static public ValidationResult ReportStaticNormal(string key, object source, bool developerModeOnly, params object[] args)
		{
			return ReportStaticError(key, source, null, ErrorSeverity.Normal, developerModeOnly, args);
		}

		static public ValidationResult ReportStaticRecord(ValidationRecord record, bool developerModeOnly)
		{
			lock (SecureLicenseProvider.syncLock)
			{
				var lc = SecureLicenseProvider.CurrentContext;
				if (lc == null || (developerModeOnly && !lc.Options.ಆ))
					return ValidationResult.Invalid;
				SecureLicenseProvider.CurrentContext.AddValidationRecord(record);
			}
			return ValidationResult.Invalid;
		}
		#endregion

		/// <summary>
		/// The report thread starts only when the server settings hold a ಅ address; otherwise
		/// nothing is sent.
		/// </summary>
		internal void StartFailureReport()
		{
			if (ServerSettings.ಅ != null)
			{
				reportThread = new Thread(this.SendFailureReport);
				reportThread.Start();
			}
		}

		/// <summary>
		/// Any error while building or sending the report is swallowed; afterwards the context
		/// disposes itself unless delayed workers still need it.
		/// </summary>
		private void SendFailureReport()
		{
			try
			{
				string report = ConfigValues.ಡ(ResourceStrings.ಀ("M_FailureReport"), records, this);
				LicenseValuesDictionary reportValues = new LicenseValuesDictionary();
				reportValues["FAILUREREPORT"] = report;
				reportValues["Version"] = "1.0";
				this.SendServerRequest("FAILUREREPORT", ServerSettings.ಅ, null, null, reportValues, true);
			}
			catch {}
			if (!HasPendingDelays)
				Dispose();

		}

		/// <summary>
		/// One worker per limit Id; registering the same Id again throws E_DelayAlreadyRegistered.
		/// The thread is created as a background STA thread but not started, and the context is
		/// added to the license's nn list under syncLock.
		/// </summary>
		internal void RegisterDelayedLimit(DelayedLimit limit)
		{
			LicenseGuard.RequireNotNull(limit, "limit");
			if (delayedWorkers == null)
				delayedWorkers = new Hashtable();
			DelayedLimitWorker worker = delayedWorkers[((Limit)limit).Id] as DelayedLimitWorker;
			if (worker == null)
			{
				worker = new DelayedLimitWorker();
				worker.DelayedLimit = limit;
				worker.Owner = this;
				worker.WorkerThread = new Thread(worker.Run);
				worker.WorkerThread.IsBackground = true;
				worker.WorkerThread.SetApartmentState(ApartmentState.STA);
				delayedWorkers.Add(((Limit)limit).Id, worker);
				if (limit.License.nn == null)
					limit.License.nn = new ArrayList();
				lock (SecureLicenseProvider.syncLock)
				{
					if (!limit.License.nn.Contains(this))
						limit.License.nn.Add(this);
				}
			}
			else
				throw new SecureLicenseException("E_DelayAlreadyRegistered");
		}

		/// <summary>
		/// validationFailed is reset before any worker runs. Holding the lock while starting makes
		/// every worker wait at its first lock(Owner) until all threads have been started.
		/// </summary>
		internal void StartDelayedValidations()
		{
			validationFailed = false;
			if (delayedWorkers == null)
				return;
			lock (this)
			{
				foreach (var item in delayedWorkers.Values)
					((DelayedLimitWorker)item).WorkerThread.Start();
			}
		}

		private sealed class DelayedLimitWorker
		{
			public DelayedLimit DelayedLimit;
			public Thread WorkerThread;
			public SecureLicenseContext Owner;
			/// <summary>
			/// The empty lock waits for StartDelayedValidations to release the context. A non-Valid
			/// result or an exception is recorded, and the finally removes this worker; the worker
			/// that empties the table raises the complete or failed event, removes the context from
			/// the active license's nn list and disposes it.
			/// </summary>
			public void Run()
			{
				try
				{
					lock (Owner)
					{
					}

					if (DelayedLimit.DelayValidate(Owner) != ValidationResult.Valid)
						Owner.ReportError("E_DelayedFailed", DelayedLimit, null, ErrorSeverity.Normal);
				}
				catch (Exception ex)
				{
					Owner.ReportError("E_DelayedFailed", DelayedLimit, ex, ErrorSeverity.High);
				}
				finally
				{
					lock (Owner)
					{
						SecureLicense l = Owner.activeLicense;
						Owner.delayedWorkers.Remove(((Limit)DelayedLimit).Id);
						if (Owner.delayedWorkers.Count == 0)
						{
							// Success needs both no recorded failure and no umbrella record; the
							// other path also clears whatever workers remain through
							// WaitForDelays.
							if (!Owner.validationFailed && Owner.failureRecord == null)
							{
								DelayedLimit.License.ಠ(Owner, false);
								SecureLicenseProvider.OnDelayedValidationComplete(Owner, new ValidationEventArgs(Owner));
							}
							else
							{
								SecureLicenseProvider.OnDelayedValidationFailed(Owner, new ValidationEventArgs(DelayedLimit.License, Owner, Owner.failureRecord));
								Owner.WaitForDelays(10000, Owner.lastRecord, DelayedLimit);
							}
							if (l != null)
							{
								lock (SecureLicenseProvider.syncLock)
								{
									l.nn.Remove(Owner);
								}
							}
							Owner.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// timeout is in milliseconds and -1 is accepted; values below -1 throw. The abort flag is
		/// raised first so SendServerRequestOnce stops polling, syncLock is pulsed every 10 ms,
		/// then remaining worker threads except the given one are aborted and the table is cleared.
		/// </summary>
		internal void WaitForDelays(int timeout, ValidationRecord record, DelayedLimit except)
		{
			if (!LicenseGuard.IsCallerFromCallingAssembly())
				return;
			LicenseGuard.RequireNotNull(record, "record");
			if (timeout < -1)
				throw new ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");
			if (delayedWorkers != null)
			{
				if (delayedWorkers.Count > 0)
				{
					lock (this)
					{
						abortRequested = true;
					}
					while (timeout == -1 || (timeout > 0 && delayedWorkers.Count > 0))
					{
						if (Monitor.TryEnter(SecureLicenseProvider.syncLock))
						{
							try
							{
								Monitor.PulseAll(SecureLicenseProvider.syncLock);
							}
							finally
							{
								Monitor.Exit(SecureLicenseProvider.syncLock);
							}
						}
						Thread.Sleep(10);
						// Example: a timeout of 25 counts down to 15, 5 and then -5, so the loop
						// ends after three 10 ms sleeps.
						if (timeout != -1)
						{
							timeout -= 10;
							if (timeout <= 0)
								break;
						}
					}
					lock (this)
					{
						foreach (DelayedLimitWorker worker in delayedWorkers.Values)
						{
							if (worker.DelayedLimit != except)
								worker.WorkerThread.Abort();
						}
					}
				}
				lock (this)
				{
					delayedWorkers.Clear();
				}
			}
		}
		
		internal void AddListener(AsyncLicenseOperation listener)
		{
			listeners.Add(listener);
		}

		internal void RemoveListener(AsyncLicenseOperation listener)
		{
			listeners.Remove(listener);
		}

		internal bool ContainsLicense(SecureLicense license)
		{
			return licenses.ContainsLicense(license);
		}

		internal void ApplyNoLicense(NoLicenseException exception)
		{
			exception.beu.AddCollection(licenses);
			exception.beu.MakeReadOnly();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public KeyStatus ValidateLicense(SecureLicense license)
		{
			return this.ValidateLicenseInternal(license);
		}
		
		/// <summary>
		/// A key string ends with the 24-character Base64 fingerprint and starts with a Base64
		/// signature over the license's signature XML, checked with the signing key. A missing key
		/// or any exception gives status ಀ, a fingerprint mismatch KeyMismatch.
		/// </summary>
		internal KeyStatus ValidateLicenseInternal(object target)
		{
			try
			{
				SecureLicense license = target as SecureLicense;
				if (license == null || license.bdj == null || license.bdj.Length == 0)
					return KeyStatus.ಀ;
				if (!license.bdj.EndsWith(Convert.ToBase64String(keyFingerprint)))
					return KeyStatus.KeyMismatch;
				byte[] data = this.ExportLicenseXml(license);
				byte[] signature = Convert.FromBase64String(license.bdj.Substring(0, license.bdj.Length - 24));
				var rsa = this.CreateRsa(encryptedSigningKey, true);
				try
				{
					return VerifySignature(rsa, data, signature) ? KeyStatus.Valid : KeyStatus.Invalid;
				}
				finally
				{
					try
					{
						rsa.Dispose();
					}
					catch (Exception ex)
					{
						if (request != null && request.ಆ)
							ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
					}
				}
			}
			catch (Exception ex)
			{
				if (request != null && request.ಆ)
					ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return KeyStatus.ಀ;
			}
		}

		#region Certificate Methods
		/// <summary>
		/// With encrypted set, the modulus is first decrypted under SessionKey and the plain copy
		/// is zeroed after import. Creation tries the named provider, then the default provider,
		/// then the machine key store with each provider, then a named container with each store
		/// flag; only the first attempt throws, and its exception is wrapped in E_RSADenied if all
		/// fail.
		/// </summary>
		private RSACryptoServiceProvider CreateRsa(byte[] modulus, bool encrypted)
		{
			if (encrypted)
			{
				using (RijndaelManaged decryptor = new RijndaelManaged())
				{
					decryptor.IV = new byte[16];
					decryptor.Key = SessionKey;
					modulus = decryptor.CreateDecryptor().TransformFinalBlock(modulus, 0, modulus.Length);
				}
			}
			try
			{
				RSAParameters parameters = new RSAParameters();
				parameters.Modulus = modulus;
				parameters.Exponent = rsaExponent;
				CspParameters csp = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
				try
				{
					return TryCreateRsa(ref parameters, csp, true);
				}
				catch (Exception ex)
				{
					csp.ProviderName = null;
					var rsa = TryCreateRsa(ref parameters, csp, false);
					if (rsa != null)
						return rsa;
					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
					rsa = TryCreateRsa(ref parameters, csp, false);
					if (rsa != null)
						return rsa;
					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.ProviderName = null;
					rsa = TryCreateRsa(ref parameters, csp, false);
					if (rsa != null)
						return rsa;
					csp.Flags = CspProviderFlags.NoFlags;
					csp.KeyContainerName = "DLX_v3";
					csp.ProviderName = null;
					rsa = TryCreateRsa(ref parameters, csp, false);
					if (rsa != null)
						return rsa;
					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.KeyContainerName = "DLX_v3";
					rsa = TryCreateRsa(ref parameters, csp, false);
					if (rsa != null)
					{
						return rsa;
					}
					throw new SecureLicenseException("E_RSADenied", ex);
				}
			}
			finally
			{
				if (encrypted)
					Array.Clear(modulus, 0, modulus.Length);
			}
		}

		/// <summary>
		/// The 384 passed to the constructor is replaced by the size of the imported modulus.
		/// Turning off key persistence is best effort, and a failure is recorded when the request's
		/// ಆ flag is set and then either rethrown or turned into null.
		/// </summary>
		private RSACryptoServiceProvider TryCreateRsa(ref RSAParameters parameters, CspParameters csp, bool rethrow)
		{
			try
			{
				RSACryptoServiceProvider a = new RSACryptoServiceProvider(384, csp);
				try
				{
					a.PersistKeyInCsp = false;
				}
				catch {}
				a.ImportParameters(parameters);
				return a;
			}
			catch (Exception z)
			{
				var current = request;
				if (current != null && request.ಆ)
					ReportError("E_UnexpectedValidate", this, z, ErrorSeverity.High);
				if (rethrow)
					throw;
			}
			return null;
		}

		/// <summary>
		/// Hashes with SHA-1 and names it by "SHA1" on OS major version 5 and later, or by SHA-1's
		/// OID string on older systems.
		/// </summary>
		private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
		{
			using (var sha = new SHA1Managed())
			{
				byte[] hash = sha.ComputeHash(data);
				return rsa.VerifyHash(hash, Environment.OSVersion.Version.Major >= 5 ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// A response starting with 0xff carries an RSA signature over the UTF-8 nonce in its
		/// remaining bytes; a bad signature throws E_InvalidResponseFromServer.
		/// </summary>
		private void VerifyServerResponse(string nonce, byte[] response)
		{
			byte[] t = new byte[response.Length - 1];
			Buffer.BlockCopy(response, 1, t, 0, t.Length);
			var rsp = this.CreateRsa(encryptedSigningKey, true);
			try
			{
				if (!VerifySignature(rsp, Encoding.UTF8.GetBytes(nonce), t))
					throw new SecureLicenseException("E_InvalidResponseFromServer");
			}
			finally
			{
				try
				{
					rsp.Dispose();
				}
				catch (Exception ex)
				{
					if (request != null && request.ಆ)
						ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				}
			}
		}
		#endregion

		#region Remote/Activation Method Calling
		/// <summary>
		/// Verifies the license, decrypts the shared secret and writes the license as UTF-8
		/// signature-mode XML without a byte order mark; these bytes are what the key string's
		/// signature covers. The secret is zeroed after serialisation.
		/// </summary>
		internal byte[] ExportLicenseXml(object target)
		{
			SecureLicense c = target as SecureLicense;
			if (c == null)
				return null;
			this.VerifyLicense(target);
			using (var ms = new MemoryStream(1024))
			{
				var xtw = new XmlTextWriter(ms, new UTF8Encoding(false));
				xtw.WriteStartDocument();
				byte[] key = null;
				try
				{
					using (RijndaelManaged decryptor = new RijndaelManaged())
					{
						decryptor.IV = new byte[16];
						decryptor.Key = SessionKey;
						key = decryptor.CreateDecryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
					}
					c.ಗ(xtw, SerializationMode.Signature, key);
				}
				finally
				{
					Array.Clear(key, 0, key.Length);
				}
				xtw.Close();
				ms.Flush();
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Calls ಕ with the decrypted secret only when the caller check passes and ar_ is set, then
		/// returns true when ar_ has become false; a missing SessionKey or an exception gives
		/// false.
		/// </summary>
		internal bool VerifyLicense(object target)
		{
			SecureLicense c = target as SecureLicense;
			if (c == null || SessionKey == null)
				return false;
			try
			{
				if (LicenseGuard.IsCallerFromCallingAssembly() && c.ar_)
				{
					byte[] secret = null;
					try
					{
						using (RijndaelManaged decryptor = new RijndaelManaged())
						{
							decryptor.IV = new byte[16];
							decryptor.Key = SessionKey;
							secret = decryptor.CreateDecryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
						}
						c.ಕ(secret);
					}
					finally
					{
						if (secret != null)
							Array.Clear(secret, 0, secret.Length);
					}
				}
				return !c.ar_;
			}
			catch (Exception ex)
			{
				if (request != null && request.ಆ)
					ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return false;
			}
		}

		/// <summary>
		/// Counterpart of VerifyLicense: it calls ಙ with the secret only while ar_ is false, so the
		/// license can be serialised for the server.
		/// </summary>
		internal void PrepareLicense(object target)
		{
			SecureLicense z = target as SecureLicense;
			if (z == null || !LicenseGuard.IsCallerFromCallingAssembly() || z.ar_)
				return;
			byte[] secret = null;
			try
			{
				using (RijndaelManaged decryptor = new RijndaelManaged())
				{
					decryptor.IV = new byte[16];
					decryptor.Key = SessionKey;
					secret = decryptor.CreateDecryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
				}
				z.ಙ(secret);
			}
			finally
			{
				if (secret != null)
					Array.Clear(secret, 0, secret.Length);
			}
		}
		
		/// <summary>
		/// Turns a typed code into its payload bytes or returns null. Steps: sleep failureDelay,
		/// normalise prefix, dashes and salt, undo a partial reversal, pick the algorithm from the
		/// first character, test a check character, unmask, XOR with prefix and salt, run the
		/// algorithm decoder, then strip and test a trailing checksum byte.
		/// </summary>
		private byte[] DecodeCode(string code, string salt, SerialNumberInfo sni, params CodeAlgorithm[] algorithms)
		{
			LicenseGuard.RequireNotNull(code, "code");
			LicenseGuard.RequireNotNull(sni, "sni");
			int delay = failureDelay;
			System.Threading.Thread.Sleep(delay);
			code = code.Trim();
			if (code.Length < 4)
				return null;
			if (salt != null)
			{
				salt = salt.Trim();
				if (salt.Length == 0)
					salt = null;
				else
					salt = salt.ToUpper();
			}
			StringBuilder builder = new StringBuilder(code);
			string prefix = sni.Prefix;
			// Dashes are kept only when the prefix itself contains one, so the prefix can be
			// matched, case-insensitively, before they are removed.
			if (prefix == null || prefix.IndexOf('-') == -1)
				builder.Replace("-", "");
			if (prefix != null && string.Compare(prefix, 0, builder.ToString(), 0, prefix.Length, true) != 0)
				return null;
			if (prefix != null)
			{
				builder.Remove(0, prefix.Length);
				if (prefix.IndexOf('-') > -1)
					builder.Replace("-", "");
			}
			if (builder.Length == 0)
				return null;
			char[] s = builder.ToString().ToCharArray();
			// The last character selects how many leading characters were reversed: for "ABCDE7",
			// '7' is 55 and 55 % (6 - 2) is 3, giving "CBADE7".
			Array.Reverse(s, 0, char.ToLower(s[s.Length - 1]) % (s.Length - 2));
			builder.Length = 0;
			builder.Append(s);
			SecureLicenseProvider.ProcessorRegistration processor = null;
			// A null or empty list, or a single zero value, means every CodeAlgorithm value is
			// tried in enum order.
			if ((algorithms != null && algorithms.Length == 1 && (int)algorithms[0] == 0) || algorithms.Length == 0)
				algorithms = null;
			CodeAlgorithm algorithm = CodeAlgorithm.NotSet;
			string charset = null;
			if (algorithms == null || algorithms.Length == 0)
				algorithms = Enum.GetValues(typeof(CodeAlgorithm)) as CodeAlgorithm[];
			SecureLicenseProvider.ProcessorRegistration candidate = null;
			foreach (CodeAlgorithm i in algorithms)
			{
				switch (i)
				{
					case CodeAlgorithm.Simple:
						charset = "0123456789";
						break;

					case CodeAlgorithm.SerialNumber:
					case CodeAlgorithm.ActivationCode:
					case CodeAlgorithm.Basic:
					case CodeAlgorithm.Advanced:
						charset = sni.CharacterSet;
						break;

					default:
						candidate = SecureLicenseProvider.GetProcessor(this, i);
						if (candidate == null)
							continue;
						charset = sni.CharacterSet;
						break;
				}
				if (charset == null)
					charset = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
				// The first character names the algorithm: it must equal the charset character at
				// the enum value's index. A custom processor is tried only when
				// SecureLicenseProvider has one registered for that value.
				if (charset.Length >= (int)i && builder[0] == charset[(int)i])
				{
					algorithm = i;
					processor = candidate;
					break;
				}
			}
			if (charset == null)
				return null;
			builder.Remove(0, 1);
			if (builder.Length == 0)
				return null;
			char check = builder[builder.Length - 1];
			builder.Length--;
			if (builder.Length == 0)
				return null;
			byte[] data = Encoder.ಅ(builder.ToString(), charset);
			// The removed last character must equal the charset character at the payload's
			// Encoder.aqw value modulo the charset length minus one.
			if (charset[Encoder.aqw(data) % (charset.Length - 1)] != check)
				return null;
			// The first byte is a mask XORed into every other byte and then dropped.
			byte mask = data[0];
			for (int index = 1; index < data.Length; index++)
				data[index] ^= mask;
			byte[] trimmed = new byte[data.Length - 1];
			Array.Copy(data, 1, trimmed, 0, trimmed.Length);
			data = trimmed;
			if (prefix != null)
			{
				byte[] prefixBytes = Encoding.UTF8.GetBytes(prefix);
				int x = 0;
				for (int y = 0; y < data.Length; y++)
				{
					data[y] ^= prefixBytes[x++];
					if (x == prefixBytes.Length)
						x = 0;
				}
			}
			if (salt != null)
			{
				byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
				int v = 0;
				for (int d = 0; d < data.Length; d++)
				{
					data[d] ^= saltBytes[v++];
					if (v == saltBytes.Length)
						v = 0;
				}
			}
			try
			{
				switch (algorithm)
				{
					case CodeAlgorithm.ActivationCode:
						data = DecodeActivationCode(data, this);
						break;
					case CodeAlgorithm.Advanced:
						data = DecodeAdvanced(data, this);
						break;
					case CodeAlgorithm.Basic:
						data = DecodeBasic(data, this);
						break;
					case CodeAlgorithm.Simple:
						data = DecodeSimple(data, this);
						break;
					case CodeAlgorithm.SerialNumber:
						data = DecodeSerialNumber(data, this);
						break;
					// An unmatched code leaves the algorithm NotSet, so with no processor it ends
					// here as null; decoder exceptions also give null.
					default:
						if (processor == null)
							return null;
						else
							data = processor.Method.Invoke(processor.Processor, new object[2] {data, this}) as byte[];
						break;
				}
			}
			catch (Exception ex)
			{
				if (request != null && request.ಆ)
					ReportError("E_UnexpectedValidate", this, ex, ErrorSeverity.High);
				return null;
			}
			byte checksum = (byte)Encoder.ಌ(data, 0, data.Length - 1);
			if (data[data.Length - 1] == checksum)
			{
				byte[] result = new byte[data.Length - 1];
				Array.Copy(data, 0, result, 0, result.Length);
				return result;
			}
			return null;
		}

		/// <summary>
		/// Always returns false so callers can return it directly. The delay grows 1, 2, ... 60 ms,
		/// then by 100 ms per failure (160, 260, ...) until it reaches at least 65535, topping out
		/// at 65560 ms.
		/// </summary>
		private bool RegisterFailure()
		{
			if (failureDelay == 0)
				failureDelay = 1;
			else
			{
				if (failureDelay < 60)
					failureDelay++;
				else if (failureDelay < 65535)
					failureDelay += 100;
			}
			lastFailure = DateTime.Now;
			return false;
		}

		/// <summary>
		/// The delay is cleared only when the last failure is more than two minutes old; true is
		/// returned either way.
		/// </summary>
		private bool RegisterSuccess()
		{
			TimeSpan o = DateTime.Now - lastFailure;
			if (o.TotalMinutes > 2)
				failureDelay = 0;
			return true;
		}

		/// <summary>
		/// A serial decodes to a three-byte seed, a check byte and optional extra data. Byte 3 must
		/// equal the low byte of Encoder.ಌ over bytes 0 to 2 and is zeroed first so the seed reads
		/// as a 24-bit int. The seed must then lie in MinSeed to MaxSeed on the Step grid.
		/// </summary>
		public bool TryValidateSerial(string code, SerialNumberInfo sni, out int seed, out byte[] data)
		{
			data = null;
			seed = -1;
			if (code == null)
				return false;
			var decoded = this.DecodeCode(code, null, sni, sni.Algorithm);
			if (decoded == null)
				return this.RegisterFailure();
			if (decoded.Length < 4)
				return this.RegisterFailure();
			byte l = decoded[3];
			decoded[3] = 0;
			if (l != (Encoder.ಌ(decoded, 0, 3) & 0xff))
				return this.RegisterFailure();
			if (decoded.Length > 4)
			{
				data = new byte[decoded.Length - 4];
				Array.Copy(decoded, 4, data, 0, data.Length);
			}
			seed = BitConverter.ToInt32(decoded, 0);
			if (seed > 0xffffff)
				return this.RegisterFailure();
			if (seed < sni.MinSeed || seed > sni.MaxSeed)
				return this.RegisterFailure();
			// Example: MinSeed 1000 and Step 7 accept 1014, since 14 % 7 is 0, and reject 1015.
			if ((seed - sni.MinSeed) % sni.Step != 0)
				return this.RegisterFailure();
			failureDelay = 0;
			return this.RegisterSuccess();
		}
		#endregion

		#region Limit Code Generation/Validation #1
		/// <summary>
		/// An extension code decodes, with the license's salt, to exactly 12 bytes: a hash of the
		/// limit Id, the granted value, and a packed expiry date.
		/// </summary>
		public bool TryParseExtension(string code, IExtendableLimit limit, out int value, out DateTime expires)
		{
			value = 0;
			expires = DateTime.MinValue;

			LicenseGuard.RequireNotNull(code, "code");
			LicenseGuard.RequireNotNull(limit, "limit");
			Limit l = limit as Limit;
			var decoded = this.DecodeCode(code, l.License.ao_, l.License.an_, limit.ಖ);
			if (decoded == null)
				return this.RegisterFailure();
			if (decoded.Length != 12)
				return this.RegisterFailure();
			if (Encoder.ಊ(((Limit)limit).Id) != BitConverter.ToInt32(decoded, 0))
				return this.RegisterFailure();
			value = BitConverter.ToInt32(decoded, 4);
			int ras = BitConverter.ToInt32(decoded, 8);
			// Bits 0-9 hold the year after 2000, bits 10-13 the month and bits 14 up the day: year
			// offset 25, month 3 and day 15 pack as 25 + 3 * 1024 + 15 * 16384 = 248857. A month
			// or day of 0 makes the constructor throw.
			DateTime z = new DateTime(2000 + (ras & 0x3ff), (ras >> 10) & 0xf, ras >> 14);
			DateTime rufuTime = z.ToUniversalTime();
			// The ticks equal z's own ticks while the Kind becomes Utc, so the packed date is read
			// as a UTC date with no time-zone shift.
			expires = rufuTime.AddTicks(z.Ticks - rufuTime.Ticks);
			return this.RegisterSuccess();
		}

		/// <summary>
		/// Both failures are reported through the provider's current context rather than this one;
		/// MinValue means the code never expires, and an expired code also resets value to 0.
		/// </summary>
		public bool TryValidateExtension(string code, IExtendableLimit limit, out int value)
		{
			DateTime expires;
			if (!this.TryParseExtension(code, limit, out value, out expires))
			{
				ReportStaticNormal("E_InvalidExtensionCode", limit, false);
				return false;
			}
			if (expires != DateTime.MinValue && expires < SecureLicenseProvider.CurrentContext.EffectiveDate)
			{
				ReportStaticNormal("E_ExpiredExtensionCode", limit, false);
				value = 0;
				return false;
			}
			return true;
		}

		public string CreateExtensionCode(IExtendableLimit limit)
		{
			// Uses the larger of ಚ and ಽ(), sets the top bit of the first byte and XORs the other
			// three with 0x55: a value of 5 becomes 85 55 55 55 in hex before encoding.
			byte[] crib = BitConverter.GetBytes(Math.Max(limit.ಚ, limit.ಽ()));
			crib[0] |= 0x80;
			byte s = 0x55;
			crib[1] ^= s;
			crib[2] ^= s;
			crib[3] ^= s;
			return Encoder.aqt(crib, limit.License.an_.CharacterSet);
		}
		#endregion

		#region Limit Code Generation/Validation #2
		/// <summary>
		/// The code is decoded with the license's salt, then without it. Bytes 0-1 must match
		/// Encoder.aqw of the hash text, bytes 2-3 repeat them XORed with 0xff minus the profile's
		/// ec_, byte 4 equals ec_, and bytes 5-8 hold a date packed as in TryParseExtension.
		/// </summary>
		public bool TryValidateActivation(string code, ActivationLimit limit, ActivationProfile profile, string hash, out DateTime expires)
		{
			expires = DateTime.MinValue;

			LicenseGuard.RequireNotNull(code, "code");
			LicenseGuard.RequireNotNull(limit, "limit");
			LicenseGuard.RequireNotNull(profile, "profile");
			var decoded = this.DecodeCode(code, limit.License.ao_, limit.License.an_, limit.CodeAlgorithm);
			if (decoded == null)
				decoded = this.DecodeCode(code, null, limit.License.an_, limit.CodeAlgorithm);
			if (decoded == null || decoded.Length < 6)
				return this.RegisterFailure();
			int j = profile.ec_;
			// Example: with ec_ 3 the mask is 0xfc, so a first byte of 0x12 requires byte 2 to be
			// 0xee.
			if (decoded[2] != (byte)(decoded[0] ^ (0xff - j))) return this.RegisterFailure();
			if (decoded[3] != (byte)(decoded[1] ^ (0xff - j))) return this.RegisterFailure();
			if (decoded[4] != (byte)j) return this.RegisterFailure();
			if (BitConverter.ToUInt16(decoded, 0) != (ushort)Encoder.aqw(Encoding.UTF8.GetBytes(hash == null ? profile.dx_ : hash)))
				return this.RegisterFailure();
			int l = BitConverter.ToInt32(decoded, 5);
			DateTime z = new DateTime(2000 + (l & 0x3ff), (l >> 10) & 0xf, l >> 14);
			DateTime r = z.ToUniversalTime();
			expires = r.AddTicks(z.Ticks - r.Ticks);
			return this.RegisterSuccess();
		}

		/// <summary>
		/// Packs two bytes of the salt hash, two bytes of the active profile hash (-1 without a
		/// profile) and eight bytes of activationTicks into 12 bytes and encrypts them with AES
		/// under the activation key, giving 16 bytes after padding.
		/// </summary>
		public string CreateActivationCode(ActivationLimit limit)
		{
			LicenseGuard.RequireNotNull(limit, "limit");
			int machineHash = Encoder.ಋ(limit.License.ao_);
			if (activationTicks == 0)
			{
				if (SecureLicenseProvider.CurrentContext != null)
					activationTicks = SecureLicenseProvider.CurrentContext.EffectiveDate.Ticks;
				else
					activationTicks = EffectiveDate.Ticks;
			}
			int profileHash = -1;
			if (limit.ActiveProfile != null)
				profileHash = Encoder.ಋ(limit.ActiveProfile.dw_);
			byte[] block = new byte[12];
			Array.Copy(BitConverter.GetBytes(machineHash), 0, block, 0, 2);
			Array.Copy(BitConverter.GetBytes(profileHash), 0, block, 2, 2);
			Array.Copy(BitConverter.GetBytes(activationTicks), 0, block, 4, 8);
			using (Rijndael z = new RijndaelManaged())
			{
				z.IV = new byte[16];
				using (RijndaelManaged r = new RijndaelManaged())
				{
					r.IV = new byte[16];
					r.Key = SessionKey;
					z.Key = r.CreateDecryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
				}
				block = z.CreateEncryptor().TransformFinalBlock(block, 0, block.Length);
			}
			// The encoded buffer is 18 bytes: the marker 63, the 16 ciphertext bytes, and the
			// first ciphertext byte repeated at the end.
			byte[] t = new byte[18];
			t[0] = 63;
			Array.Copy(block, 0, t, 1, block.Length);
			Array.Copy(block, 0, t, 17, 1);
			StringBuilder builder = new StringBuilder(Encoder.ಀ(t, limit.License.an_.CharacterSet, -1, 0, t.Length, true));
			// Inserting at 5, 11, 17 and so on, each insert shifting the text, gives groups of
			// five characters separated by dashes.
			for (int y = 5; y < builder.Length; y += 6)
				builder.Insert(y, '-');
			// A separating dash is added only when the prefix has none of its own; a null prefix
			// inserts nothing.
			if (limit.License.an_.Prefix != null && limit.License.an_.Prefix.IndexOf('-') == -1)
				builder.Insert(0, '-');
			builder.Insert(0, limit.License.an_.Prefix);
			ActivationCode = builder.ToString();
			return builder.ToString();
		}
		#endregion

		#region Remote Licensing
		/// <summary>
		/// A failed result is retried up to the limit's bcf count with one second between attempts;
		/// if every retry fails the first result is returned. Exceptions are not retried, because
		/// SendServerRequestOnce rethrows them.
		/// </summary>
		public ServerResult SendServerRequest(string command, string address, Limit limit, SecureLicense reference, LicenseValuesDictionary values, bool isReport)
		{
			LicenseGuard.RequireNotNull(command, "command");
			LicenseGuard.RequireNotNull(address, "address");
			var r = SendServerRequestOnce(command, address, limit, reference, values, isReport);
			if (r.ಀ)
				return r;
			IServerLimit serverLimit = limit as IServerLimit;
			if (serverLimit == null || serverLimit.bcf <= 0)
				return r;
			for (int attempt = 0; attempt < serverLimit.bcf; attempt++)
			{
				System.Threading.Thread.Sleep(1000);
				var retry = SendServerRequestOnce(command, address, limit, reference, values, isReport);
				if (retry.ಀ)
					return retry;
			}
			return r;
		}

		private ServerResult SendServerRequestOnce(string command, string address, Limit limit, SecureLicense reference, LicenseValuesDictionary values, bool isReport)
		{
			var serverUri = ConfigValues.ಐ(address, this);
			_LicenseServer server = new _LicenseServer();
			if (values == null)
				values = new LicenseValuesDictionary();
			// A caller-supplied profile is kept and the computed one goes under
			// MachineProfile.Absolute, so the server receives both.
			var machineProfile = values["MachineProfile"];
			if (machineProfile == null)
				values["MachineProfile"] = MachineIdentity.q_.mf(false, null);
			else
				values["MachineProfile.Absolute"] = MachineIdentity.q_.mf(false, null);
			values["LicensedType"] = licensedType.FullName;
			values["LicensedAssembly"] = licensedType.Assembly.FullName;
			values["LicensedAssemblyName"] = licensedType.Assembly.GetName().Name;
			values["LicensedAssemblyVersion"] = licensedType.Assembly.GetName().Version.ToString();
			if (Options.ಐ != DateTime.MinValue)
				values["LicenseTestDate"] = Options.ಐ.ToString("u");
			AssemblyFileVersionAttribute fileAttr = Attribute.GetCustomAttribute(licensedType.Assembly, typeof(AssemblyFileVersionAttribute)) as AssemblyFileVersionAttribute;
			if (fileAttr != null)
				values["LicensedAssemblyFileVersion"] = fileAttr.Version;
			values["IsServiceRequest"] = IsServiceRequest.ToString();
			values["IsWebRequest"] = IsWebRequest.ToString();
			foreach (DictionaryEntry entry in Options.ಊ)
				values["Server." + entry.Key] = entry.Value as string;
			server.Url = serverUri.ToString();
			server.Proxy = LicensePaths.bjx;
			server.AllowAutoRedirect = true;
			server.Timeout = LicensePaths.bjz;
			ServicePointManager.FindServicePoint(server.Url, server.Proxy).Expect100Continue = false;
			var nonce = Guid.NewGuid().ToString("N");
			// The ಆ flag sends the encoded nonce as DeveloperMode and raises a 120000 ms timeout
			// to 600000 ms.
			if (Options.ಆ)
			{
				byte[] binary = Encoder.ಉ(Encoding.UTF8.GetBytes(nonce));
				values["DeveloperMode"] = Convert.ToBase64String(binary);
				if (server.Timeout == 120000)
					server.Timeout = 600000;
			}

			var success = true;
			var isNew = false;
			Exception error = null;
			LicenseFile file = null;
			SecureLicense updated = null;
			// The request is about the reference license, else the limit's license, else the
			// active one; a reference together with a limit must contain that limit.
			var license = reference == null ? (limit == null ? activeLicense : limit.License) : reference;
			if (reference != null && limit != null && reference.ac_.ajg(limit.Id) != limit)
				throw new SecureLicenseException("E_ReferenceLimitMustBeInReferenceLicense");
			try
			{
				byte[] licenseData = null;
				// Every license of the file is prepared first; a license with an empty file is
				// sent as its own text, otherwise the whole file is serialised.
				if (license != null)
				{
					foreach (SecureLicense item in license.bdm.Licenses)
						PrepareLicense(item);
					if (license.bdm.Licenses.Count == 0)
					{
						PrepareLicense(license);
						licenseData = Encoding.UTF8.GetBytes(license.ಚ());
					}
					else
					{
						using (var stream = new MemoryStream())
						{
							license.bdm.SaveToStream(stream);
							licenseData = stream.ToArray();
						}
					}
				}
				var delayed = limit as DelayedLimit;
				byte[] response;
				// Non-delayed limits call synchronously; delayed ones poll every 100 ms so a
				// raised abortRequested returns a failed result at once.
				if (delayed == null || !delayed.DelayValidation || Options.ಋ)
					response = server.Dispatch(command, licenseData, license == null ? null : license.ab_, limit == null ? null : limit.Id, license == null ? null : license.y_, Thread.CurrentThread.CurrentUICulture.ToString(), values.ToXmlString(), nonce);
				else
				{
					var asyncResult = server.BeginDispatch(command, licenseData, license == null ? null : license.ab_, limit == null ? null : limit.Id, license == null ? null : license.y_, Thread.CurrentThread.CurrentUICulture.Name, values.ToXmlString(), nonce, null, null);
					WaitHandle[] handles = { asyncResult.AsyncWaitHandle };
					while (!asyncResult.IsCompleted)
					{
						WaitHandle.WaitAny(handles, 100, false);
						if (abortRequested)
						{
							return new ServerResult(false, null, null, false);
						}
					}
					response = server.EndDispatch(asyncResult);
				}
				// An empty response fails, a 0xff first byte is a signed acknowledgement with no
				// file, and anything else is loaded as a license file that must contain at least
				// one license.
				if (response == null || response.Length == 0)
					success = false;
				else if (response[0] == 0xff)
					this.VerifyServerResponse(nonce, response);
				else
				{
					using (MemoryStream mss = new MemoryStream(response))
					{
						file = new LicenseFile();
						file.LoadStream(mss);
					}
					if (file.SaveTo == LicenseFileKind.Existing)
						file._location = license.bdm.Location;
					// Without a location the file is named after the license id with ".lic",
					// placed beside the current file when that has a location, after stripping an
					// "isolated:" prefix.
					if (file._location == null)
					{
						if (license.bdm.Location != null)
						{
							string location = license.bdm.Location;
							if (location.StartsWith("isolated:"))
								location = location.Substring(9);
							file._location = Path.Combine(Path.GetDirectoryName(location), license.ab_ + ".lic");
						}
						else
							file._location = ConfigValues.ಕ(license.ab_ + ".lic");
					}
					success = file.Licenses.Count > 0;
					if (success)
					{
						if (file.MetaValues["__NEWLICENSE"] == "true")
						{
							isNew = true;
							file.MetaValues.Remove("__NEWLICENSE");
						}
						else if (file.Id != license.bdm.Id || file.Licenses[license.ab_] == null)
							isNew = true;
						else
						{
							updated = file.Licenses[license.ab_];
							bool lmserverDoesntPass = false;
							bool lmserverPasser = false;
							string lmModifiedAtServer = "__MODIFIEDATSERVER." + limit.Id;
							foreach (DictionaryEntry ms in updated.af_)
							{
								string vars = ms.Key as string;
								if (vars != null && string.Compare(vars, 0, "__MODIFIEDATSERVER", 0, 16, true) == 0)
								{
									lmserverDoesntPass = true;
									if (string.Compare(lmModifiedAtServer, vars, true) != 0)
									{
										isNew = true;
										break;
									}
									lmserverPasser = true;
								}
							}
							isNew |= lmserverDoesntPass && !lmserverPasser;
						}
						if (updated != null)
							updated.af_.RemoveByPrefix("__MODIFIEDATSERVER");
					}
				}
				if (!success)
					error = new SecureLicenseException("E_InvalidResponseFromServer");
			}
			catch (System.Threading.ThreadAbortException tae)
			{
				success = false;
				throw tae;
			}
			catch (System.Web.Services.Protocols.SoapException sae)
			{
				success = false;
				throw sae;
			}
			catch (WebException we)
			{
				if (Options.ಆ)
					error = new SecureLicenseException(we.ToString(), we);
				else
					error = new SecureLicenseException(we.Message, we);
				success = false;
				throw error;
			}
			catch (Exception ex)
			{
				error = ex;
				success = false;
				throw ex;
			}
			// A new file is registered and applied, which asks the caller to retry validation;
			// otherwise each license in a returned file is verified.
			if (isNew)
			{
				if (file != null)
					file.RegisterWithServer(this, true);
				this.ApplyLicenseFile(file, updated == null ? null : updated.ab_);
			}
			if (updated != null && updated.af_["__SUCCESSMESSAGE"] != null)
			{
				updated.af_.Remove("__SUCCESSMESSAGE");
			}
			if (!isNew && file != null)
			{
				foreach (SecureLicense item in file.Licenses)
					this.VerifyLicense(item);
			}
			return new ServerResult(success, error, updated, isNew);
		}

		#endregion

		#region Licence Company Methods
		/// <summary>
		/// Records a low-severity E_ModifiedOrUnlocked entry, which also marks validation failed,
		/// makes the file current, drops the named license from this context's collection,
		/// registers the file and returns Retry.
		/// </summary>
		public ValidationResult ApplyLicenseFile(LicenseFile file, string licenseId)
		{
			LicenseGuard.RequireNotNull(file, "license");
			ReportError("E_ModifiedOrUnlocked", activeLicense, null, ErrorSeverity.Low);
			this.currentFile = file;
			if (licenseId != null)
				serverLicense = file.Licenses[licenseId];
			else
				serverLicense = null;
			if (serverLicense != null)
				licenses.RemoveLicense(serverLicense);
			currentFile.RegisterWithServer(this, false);
			return ValidationResult.Retry;
		}

		/// <summary>
		/// Each candidate text is tried against every license of the current file with ar_ false
		/// and ap_ true; each rejected try lengthens the decode delay. A CryptographicException
		/// ends the search with null.
		/// </summary>
		public string FindValidSerialNumber()
		{
			try
			{
				foreach (string i in this.GetClipboardCodes())
				{
					foreach (SecureLicense license in CurrentLicense.bdm.Licenses)
					{
						int seed;
						byte[] data;
						if (!license.ar_ && license.ap_ && this.TryValidateSerial(i, license.an_, out seed, out data))
							return i;
					}
				}
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the first candidate accepted for the profile's limit using the given hash, or
		/// null; an empty hash throws.
		/// </summary>
		public string FindActivationHash(ActivationProfile profile, string hash)
		{
			if (profile == null)
				throw new ArgumentNullException("profile");
			if (hash == null || hash.Length == 0)
				throw new ArgumentNullException("hash");
			try
			{
				foreach (string i in this.GetClipboardCodes())
				{
					DateTime expires;
					if (this.TryValidateActivation(i, profile.Limit, profile, hash, out expires))
						return i;
				}
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Every rejected candidate records E_InvalidExtensionCode on the provider's current
		/// context before the next is tried.
		/// </summary>
		public string FindExtensionCode(IExtendableLimit limit)
		{
			if (limit == null)
				throw new ArgumentNullException("limit");
			try
			{
				foreach (string i in this.GetClipboardCodes())
				{
					int value;
					if (this.TryValidateExtension(i, limit, out value))
						return i;
				}
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Candidates are lines of the text from Encoder.ಓ("Text") that contain a prefix of a
		/// license with ar_ false. Example: prefix "ABC" in "Key: ABC-123 thanks" yields "ABC-123".
		/// Returns empty with no current license, no prefixes or no text, and partial results on
		/// ExternalException.
		/// </summary>
		private List<string> GetClipboardCodes()
		{
			List<string> codes = new List<string>();
			try
			{
				SecureLicense current = CurrentLicense;
				if (current == null)
					return codes;
				List<string> prefixes = new List<string>();
				foreach (SecureLicense d in CurrentLicense.bdm.Licenses)
				{
					if (d.ar_)
						continue;
					if (d.an_.Prefix == null)
						continue;
					prefixes.Add(d.an_.Prefix);
				}
				if (prefixes.Count == 0)
					return codes;
				string text = Encoder.ಓ("Text") as string;
				if (text == null || text.Length == 0)
					return codes;
				string[] lines = text.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
				for (int b = 0; b < lines.Length; b++)
				{
					string line = lines[b].Trim();
					foreach (string a in prefixes)
					{
						int start = line.IndexOf(a);
						if (start != -1)
						{
							int end = line.IndexOfAny(new char[] {' ', '\t'}, start);
							if (end != -1)
								line = line.Substring(start, end - start);
							else if (start > 0)
								line = line.Substring(start);
							codes.Add(line);
							break;
						}
					}
				}
				return codes;
			}
			catch (ExternalException)
			{
				return codes;
			}
		}
		#endregion

		#region Limit Crypt Methods
		/// <summary>
		/// Reverses the whole payload, then its first (last byte % (length - 2)) bytes: [1,2,3,4,5]
		/// becomes [5,4,3,2,1], and 1 % 3 = 1 leaves it unchanged.
		/// </summary>
		byte[] DecodeSimple(byte[] data, SecureLicenseContext context)
		{
			Array.Reverse(data);
			Array.Reverse(data, 0, data[data.Length - 1] % (data.Length - 2));
			return data;
		}

		/// <summary>
		/// XORs the payload with the decrypted 32-byte secret, repeating the secret from its start,
		/// then zeroes the secret copy.
		/// </summary>
		byte[] DecodeBasic(byte[] data, SecureLicenseContext context)
		{
			int e = 0;
			byte[] m = context.EncryptedSecret;
			for (int f = 0; f < 1; f++)
			{
				using (RijndaelManaged packer = new RijndaelManaged())
				{
					packer.IV = new byte[16];
					packer.Key = SessionKey;
					m = packer.CreateDecryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
				}
				for (int x = 0; x < data.Length; x++)
				{
					data[x] ^= m[e++];
					if (e == m.Length)
						e = 0;
				}
				if (m.Length % data.Length == 0)
					e++;
			}
			Array.Clear(m, 0, m.Length);
			return data;
		}

		/// <summary>
		/// AES-decrypts with the secret as key and an all-zero IV; bad padding throws
		/// CryptographicException in FlushFinalBlock, which DecodeCode turns into null.
		/// </summary>
		byte[] DecodeAdvanced(byte[] data, SecureLicenseContext context)
		{
			using (MemoryStream mo = new MemoryStream())
			{
				using (Rijndael decryptor = new RijndaelManaged())
				{
					using (RijndaelManaged packer = new RijndaelManaged())
					{
						byte[] t = new byte[16];
						packer.IV = t;
						packer.Key = SessionKey;
						decryptor.Key = packer.CreateDecryptor().TransformFinalBlock(EncryptedSecret, 0, EncryptedSecret.Length);
					}
					decryptor.IV = new byte[16];
					using (CryptoStream cs = new CryptoStream(mo, decryptor.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cs.Write(data, 0, data.Length);
						cs.Flush();
						cs.FlushFinalBlock();
						mo.Flush();
						decryptor.Clear();
						cs.Clear();
					}
					return mo.ToArray();
				}
			}
		}

		/// <summary>
		/// XORs with the serial key at index x % 31, so the key's last byte is never used. The
		/// middle bytes, without the first and last two, become the result; the first and last
		/// bytes form a two-byte pad and the second-to-last picks its start (255 means 1). Ten
		/// passes then XOR the result backwards with the pad.
		/// </summary>
		byte[] DecodeSerialNumber(byte[] data, SecureLicenseContext context)
		{
			byte[] key;
			using (RijndaelManaged decryptor = new RijndaelManaged())
			{
				decryptor.IV = new byte[16];
				decryptor.Key = SessionKey;
				key = decryptor.CreateDecryptor().TransformFinalBlock(encryptedSerialKey, 0, encryptedSerialKey.Length);
			}
			for (int x = 0; x < data.Length; x++)
				data[x] ^= key[x % (key.Length - 1)];
			Array.Clear(key, 0, key.Length);
			byte[] d = new byte[2];
			byte[] result = new byte[data.Length - 3];
			Array.Copy(data, 1, result, 0, result.Length);
			int e = 0;
			d[1] = data[0];
			d[0] = data[data.Length - 1];
			e = data[data.Length - 2];
			if (e == 255)
				e = d.Length - 1;
			// A start outside 0 to 2 returns the whole XORed buffer instead of the trimmed result.
			if (e < 0 || e > d.Length)
				return data;
			for (int a = 0; a < 10; a++)
			{
				if (e == -1)
					e = d.Length - 1;
				for (int x = result.Length - 1; x >= 0; x--)
				{
					result[x] ^= d[e--];
					if (e == -1)
						e = d.Length - 1;
				}
				if ((data.Length - 3) % d.Length == 0)
					e--;
			}
			return result;
		}

		/// <summary>
		/// Plain AES decryption under the activation key with an all-zero IV, the counterpart of
		/// the encryption in CreateActivationCode.
		/// </summary>
		byte[] DecodeActivationCode(byte[] data, SecureLicenseContext context)
		{
			using (Rijndael decryptor = new RijndaelManaged())
			{
				using (RijndaelManaged packer = new RijndaelManaged())
				{
					packer.IV = new byte[16];
					packer.Key = SessionKey;
					decryptor.Key = packer.CreateDecryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
				}
				decryptor.IV = new byte[16];
				return decryptor.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
			}
		}
		#endregion
	}
}
