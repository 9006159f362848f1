/*
 * Wraps the runtime's current license context, passing usage mode, saved keys and services through
 * to it, while holding the state of one licensing pass for a licensed type or instance. The full
 * constructor unpacks a key blob stored on the licensed assembly. It checks a prefix and a
 * protocol version, reads an RSA public key hidden in the low bits of an embedded bitmap and
 * checks the blob's signature with it. It then decrypts the payload with AES and DES into key
 * fields, which it re-encrypts under a random per-instance master key. Later methods decrypt those
 * fields when needed to check license signatures, unlock encrypted licenses, decode serial,
 * activation and extension codes, and check server replies. Failures build a tree of
 * ValidationRecord entries, delayed limits run on worker threads that dispose the context when the
 * last one ends, and the ASP.NET helpers find the page or HttpContext and inject HTML.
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
using System.Web.Services.Protocols;
using System.Web.UI;
using System.Xml;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
	[ComVisible(false)]
	internal sealed class ProtectedLicenseContext : LicenseContext, IDisposable
	{
		/// <summary>
		/// Symbol alphabet that StringValidator.bti uses to turn the assembly's encoded key string
		/// into bytes in the full constructor; changing it makes existing key strings unreadable.
		/// </summary>
		private const string CharacterSet = "7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X";

		/// <summary>
		/// Light constructor for a context tied to an existing license. It never sets the key
		/// fields, so masterKey stays null and DecryptLicenseIfNeeded returns false on this kind of
		/// context. The type and instance come from the parent, else from ContextDefaults.edc, else
		/// they fall back to SecureLicense and the license itself.
		/// </summary>
		internal ProtectedLicenseContext(SecureLicense license, ProtectedLicenseContext parent)
		{
			// When Guard.bmd() is false the constructor returns with every field at its default,
			// innerContext included, so the members that pass calls to innerContext have nothing
			// to call.
			if (!Guard.bmd())
			{
				return;
			}
			this.innerContext = LicenseManager.CurrentContext;
			if (parent == null)
			{
				parent = ContextDefaults.edc;
			}
			if (parent != null)
			{
				this.licensedType = parent.licensedType;
				this.instance = parent.instance;
			}
			else
			{
				this.licensedType = typeof(SecureLicense);
				this.instance = license;
			}
			this.currentSecureLicense = license;
		}

		/// <summary>
		/// Full constructor: decodes and checks the key blob of the licensed assembly. It leaves
		/// the key fields null when no type can be found or when the prefix or version does not
		/// match, and it throws when no key string or a bad signature is found.
		/// </summary>
		internal ProtectedLicenseContext(LicenseContext context, Type type, object instance, LicenseRequest options, StackTrace creationStack)
		{
			Guard.bmd();
			this.innerContext = context;
			this.licensedType = type;
			this.instance = instance;
			this.options = options;
			this.creationStack = creationStack;
			// The licensed type is taken from the instance only when no type was passed, so an
			// explicit type wins over the instance's runtime type.
			if (this.licensedType == null && instance != null)
			{
				this.licensedType = instance.GetType();
			}
			// With neither a type nor an instance the constructor stops here, and every key field
			// stays null.
			if (this.licensedType == null)
			{
				return;
			}
			// PublicKeyAttribute is preferred. When it is absent, the Feature string of another
			// assembly-level attribute serves as the encoded key.
			PublicKeyAttribute keyAttribute = Attribute.GetCustomAttribute(this.licensedType.Assembly, typeof(PublicKeyAttribute)) as PublicKeyAttribute;
			string encodedKey = null;
			if (keyAttribute == null)
			{
				ObfuscationAttribute obfuscation = Attribute.GetCustomAttribute(this.licensedType.Assembly, typeof(ObfuscationAttribute)) as ObfuscationAttribute;
				if (obfuscation != null)
				{
					encodedKey = obfuscation.Feature;
				}
			}
			else
			{
				encodedKey = keyAttribute.ece;
			}
			if (encodedKey == null)
			{
				throw new SecureLicenseException("E_MissingPublicKey", null, ErrorSeverity.High, new object[]{type.Assembly});
			}
			// The key string is mapped to bytes through CharacterSet by StringValidator.bti, and
			// the result then passes through StringValidator.btm; every offset below counts into
			// that final array.
			byte[] keyData = StringValidator.btm(StringValidator.bti(encodedKey, CharacterSet));
			int offset = 0;
			// The blob must start with the bytes of keyPrefix. On a mismatch the constructor
			// returns silently rather than throwing, and the key fields stay null.
			for (; offset < ProtectedLicenseContext.keyPrefix.Length; offset++)
			{
				if (keyData[offset] != ProtectedLicenseContext.keyPrefix[offset])
				{
					return;
				}
			}
			// The version is packed as major << 16 | minor; for example 196608 unpacks to 3.0 and
			// matches ProtocolVersion. Any other value makes the constructor return silently.
			int version = BitConverter.ToInt32(keyData, offset);
			offset += 4;
			if (new Version(version >> 16, version & 65535) != ProtectedLicenseContext.ProtocolVersion)
			{
				return;
			}
			// These 128 bytes do two jobs: bytes 0 to 15 are the IV and bytes 16 to 47 the key
			// that decrypt the next 32-byte block, and the whole 128 bytes are later checked as
			// the RSA signature over the payload.
			byte[] keyMaterial = new byte[128];
			ProtectedLicenseContext.CopyBlock(keyData, keyMaterial, ref offset);
			byte[] sessionIv;
			using (RijndaelManaged keyRijndael = new RijndaelManaged())
			{
				byte[] buffer = new byte[16];
				Buffer.BlockCopy(keyMaterial, 0, buffer, 0, buffer.Length);
				keyRijndael.IV = buffer;
				buffer = new byte[32];
				Buffer.BlockCopy(keyMaterial, keyRijndael.IV.Length, buffer, 0, buffer.Length);
				keyRijndael.Key = buffer;
				buffer = new byte[32];
				ProtectedLicenseContext.CopyBlock(keyData, buffer, ref offset);
				// With the default PKCS7 padding, the 32-byte block must unpad to exactly 16
				// bytes, because the result becomes the payload IV below and the Rijndael IV
				// setter only accepts one block.
				sessionIv = keyRijndael.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length);
			}
			byte[] sessionKey = new byte[32];
			// The AES key for the payload is the 32 bytes at offset 128 of the embedded
			// EmbeddedImages.bitmapData12 array.
			Buffer.BlockCopy(EmbeddedImages.bitmapData12, 128, sessionKey, 0, sessionKey.Length);
			// The payload is length-prefixed: a 4-byte count in BitConverter byte order, then that
			// many bytes of AES ciphertext.
			byte[] payload = new byte[BitConverter.ToInt32(keyData, offset)];
			offset += 4;
			ProtectedLicenseContext.CopyBlock(keyData, payload, ref offset);
			byte[] publicKey = null;
			using (MemoryStream imageStream = new MemoryStream(EmbeddedImages.bitmapData1))
			{
				using (Bitmap bitmap = Image.FromStream(imageStream) as Bitmap)
				{
					// Locking as Format32bppArgb makes every pixel four bytes in memory, which is
					// the layout ReadHiddenByte relies on when it skips every fourth byte.
					BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					byte[] pixels = new byte[bitmapData.Stride * bitmapData.Height];
					Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
					byte[] lengthBytes = new byte[2];
					// The hidden stream holds a 2-byte length and then the key bytes. The returned
					// position makes the second read carry on where the length ended.
					int position = ProtectedLicenseContext.ReadHiddenBytes(lengthBytes, pixels, 0);
					publicKey = new byte[(int)BitConverter.ToInt16(lengthBytes, 0)];
					ProtectedLicenseContext.ReadHiddenBytes(publicKey, pixels, position);
					bitmap.UnlockBits(bitmapData);
				}
			}
			// The bitmap key is used as it is read (encrypted is false); only signingModulus is
			// kept encrypted under masterKey.
			RSACryptoServiceProvider rsa = this.CreateRsaProvider(publicKey, false);
			try
			{
				// The SHA-1 signature is checked over the payload while it is still encrypted,
				// using keyMaterial as the signature. On failure both buffers are cleared before
				// the throw.
				if (!ProtectedLicenseContext.VerifySignature(rsa, payload, keyMaterial))
				{
					Array.Clear(payload, 0, payload.Length);
					Array.Clear(publicKey, 0, publicKey.Length);
					throw new SecureLicenseException("E_InvalidPublicKey");
				}
			}
			finally
			{
				// Errors from disposing the provider are swallowed, and they are only recorded
				// when options exist and their ecl flag is set. The static Report methods use the
				// same flag for their developerOnly filter.
				try
				{
					((IDisposable)rsa).Dispose();
				}
				catch (Exception ex)
				{
					if (this.options != null && this.options.ecl)
					{
						this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
					}
				}
			}
			// The session IV and key arrays are cleared right after being assigned and before the
			// decryptor runs.
			using (Rijndael payloadRijndael = new RijndaelManaged())
			{
				payloadRijndael.IV = sessionIv;
				payloadRijndael.Key = sessionKey;
				Array.Clear(sessionIv, 0, sessionIv.Length);
				Array.Clear(sessionKey, 0, sessionKey.Length);
				payload = payloadRijndael.CreateDecryptor().TransformFinalBlock(payload, 0, payload.Length);
			}
			// Decrypted payload layout: an Int16 length n, then n bytes of DES ciphertext, an
			// 8-byte DES key and an 8-byte DES IV. For n = 400 the key sits at 402 to 409 and the
			// IV at 410 to 417.
			byte[] decoded = new byte[(int)BitConverter.ToInt16(payload, 0)];
			offset = decoded.Length + 2;
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			try
			{
				byte[] desBytes = new byte[8];
				ProtectedLicenseContext.CopyBlock(payload, desBytes, ref offset);
				des.Key = desBytes;
				desBytes = new byte[8];
				ProtectedLicenseContext.CopyBlock(payload, desBytes, ref offset);
				des.IV = desBytes;
				// Only the n ciphertext bytes from offset 2 are decrypted, so the DES key and IV
				// that follow them are never part of the input.
				decoded = des.CreateDecryptor().TransformFinalBlock(payload, 2, decoded.Length);
				Array.Clear(keyData, 0, keyData.Length);
				Array.Clear(payload, 0, payload.Length);
				// The plaintext is stored reversed. After the reversal the fields start at offset
				// 32: a 16-byte signature tag (32 to 47), three 32-byte fields (48 to 143), one
				// skipped byte at 144 and a length byte at 145.
				Array.Reverse(decoded, 0, decoded.Length);
				offset = 32;
				this.signatureTag = new byte[16];
				ProtectedLicenseContext.CopyBlock(decoded, this.signatureTag, ref offset);
				this.dataCipherA = new byte[32];
				ProtectedLicenseContext.CopyBlock(decoded, this.dataCipherA, ref offset);
				this.dataCipherB = new byte[32];
				ProtectedLicenseContext.CopyBlock(decoded, this.dataCipherB, ref offset);
				this.dataCipherC = new byte[32];
				ProtectedLicenseContext.CopyBlock(decoded, this.dataCipherC, ref offset);
				offset++;
				// The length byte counts 8-byte units: a value of 16 gives a 128-byte modulus read
				// from offset 146.
				int modulusLength = decoded[offset++] << 3;
				this.signingModulus = new byte[modulusLength];
				ProtectedLicenseContext.CopyBlock(decoded, this.signingModulus, ref offset);
				Array.Clear(decoded, 0, decoded.Length);
				// A fresh random master key exists only in memory for this context, so the
				// encrypted fields below can be read only through this instance.
				RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
				this.masterKey = new byte[32];
				random.GetBytes(this.masterKey);
				// Each key field is re-encrypted with AES under masterKey and an all-zero IV, and
				// its plaintext is cleared. Every later use decrypts with the same key and zero
				// IV, as CreateRsaProvider and the Decode methods do.
				using (RijndaelManaged cipherRijndael = new RijndaelManaged())
				{
					cipherRijndael.IV = new byte[16];
					cipherRijndael.Key = this.masterKey;
					byte[] plain = this.dataCipherA;
					// A 32-byte input gains a full PKCS7 padding block, so each stored field is 48
					// bytes of ciphertext and decrypts back to 32.
					this.dataCipherA = cipherRijndael.CreateEncryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
					Array.Clear(plain, 0, plain.Length);
					plain = this.dataCipherB;
					this.dataCipherB = cipherRijndael.CreateEncryptor().TransformFinalBlock(this.dataCipherB, 0, this.dataCipherB.Length);
					Array.Clear(plain, 0, plain.Length);
					plain = this.dataCipherC;
					this.dataCipherC = cipherRijndael.CreateEncryptor().TransformFinalBlock(this.dataCipherC, 0, this.dataCipherC.Length);
					Array.Clear(plain, 0, plain.Length);
					plain = this.signingModulus;
					this.signingModulus = cipherRijndael.CreateEncryptor().TransformFinalBlock(this.signingModulus, 0, this.signingModulus.Length);
					Array.Clear(plain, 0, plain.Length);
					this.publicKeyCipher = cipherRijndael.CreateEncryptor().TransformFinalBlock(publicKey, 0, publicKey.Length);
					Array.Clear(publicKey, 0, publicKey.Length);
				}
			}
			finally
			{
				des.Clear();
			}
		}

		/// <summary>
		/// Copies exactly target.Length bytes from source at offset and advances offset by the same
		/// count. Buffer.BlockCopy throws when source is too short, which the constructor does not
		/// catch.
		/// </summary>
		private static void CopyBlock(byte[] source, byte[] target, ref int offset)
		{
			Buffer.BlockCopy(source, offset, target, 0, target.Length);
			offset += target.Length;
		}

		/// <summary>
		/// Rebuilds one byte from the lowest bit of eight pixel bytes, lowest bit first, skipping
		/// every byte whose index mod 4 is 3. In Format32bppArgb memory order that is the alpha
		/// byte.
		/// </summary>
		private static byte ReadHiddenByte(byte[] pixels, ref int position)
		{
			byte value = 0;
			int bit = 0;
			while (bit < 8)
			{
				// Trace from position 0: bytes 0, 1, 2, 4, 5, 6, 8 and 9 are read and 3 and 7 are
				// skipped, so the next byte starts at position 10.
				if (position % 4 == 3)
				{
					position++;
				}
				value |= (byte)((pixels[position] & 1) << bit);
				bit++;
				position++;
			}
			return value;
		}

		/// <summary>
		/// Fills target byte by byte and returns the position after the last bit read, so the
		/// caller can chain reads through one pixel buffer.
		/// </summary>
		private static int ReadHiddenBytes(byte[] target, byte[] pixels, int position)
		{
			for (int i = 0; i < target.Length; i++)
			{
				target[i] = ProtectedLicenseContext.ReadHiddenByte(pixels, ref position);
			}
			return position;
		}

		/// <summary>
		/// Public dispose. It releases the registered licenses and files and keeps the finalizer
		/// from running.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the disposing path does any work; the finalizer path releases nothing. The
		/// registered list is not emptied, so a second call walks the same items again.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.checkedLicenses.Clear();
				foreach (object item in this.registered)
				{
					SecureLicense secureLicense = item as SecureLicense;
					if (secureLicense != null)
					{
						// vi() is called on every registered license. Dispose is skipped for
						// primaryLicense, because the context does not end that license's life.
						secureLicense.vi();
						if ((object)secureLicense != (object)this.primaryLicense)
						{
							secureLicense.Dispose();
						}
					}
					else
					{
						LicenseFile file = item as LicenseFile;
						if (file != null)
						{
							// A registered file has vi() run on each of its licenses. The file
							// itself is kept when it belongs to primaryLicense.
							foreach (object license in (IEnumerable)file.Licenses)
							{
								((SecureLicense)license).vi();
							}
							if (this.primaryLicense == null || (object)this.primaryLicense.LicenseFile != (object)file)
							{
								file.Dispose();
							}
						}
					}
				}
			}
		}

		~ProtectedLicenseContext()
		{
			this.Dispose(false);
		}

		public string InstanceId
		{
			get
			{
				return this.instanceId;
			}
		}

		/// <summary>
		/// UsageMode, GetSavedLicenseKey, SetSavedLicenseKey and GetService all pass through to the
		/// LicenseContext captured at construction.
		/// </summary>
		public override LicenseUsageMode UsageMode
		{
			get
			{
				return this.innerContext.UsageMode;
			}
		}

		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
		{
			return this.innerContext.GetSavedLicenseKey(type, resourceAssembly);
		}

		public override void SetSavedLicenseKey(Type type, string key)
		{
			this.innerContext.SetSavedLicenseKey(type, key);
		}

		public override object GetService(Type serviceType)
		{
			return this.innerContext.GetService(serviceType);
		}

		/// <summary>
		/// Three-state cache: 0 means not yet computed, 1 true, 2 false. ב.eft is read once per
		/// context and the result is fixed afterwards.
		/// </summary>
		public bool IsWebRequest
		{
			get
			{
				if (this.webRequestState == 0)
				{
					this.webRequestState = ((!ב.eft) ? 2 : 1);
				}
				return this.webRequestState == 1;
			}
		}

		public bool IsWebServiceInstance
		{
			get
			{
				return this.instance is WebService;
			}
		}

		/// <summary>
		/// Same three-state caching as IsWebRequest, computed once from ב.efu.
		/// </summary>
		public bool IsServiceRequest
		{
			get
			{
				if (this.serviceRequestState == 0)
				{
					this.serviceRequestState = ((!ב.efu) ? 2 : 1);
				}
				return this.serviceRequestState == 1;
			}
		}

		/// <summary>
		/// Reading Options here creates default options when none were passed, so this getter is
		/// never stopped by a null options field.
		/// </summary>
		public bool IsDesktopContext
		{
			get
			{
				return !this.IsServiceRequest && !this.IsWebRequest && !this.Options.ecu;
			}
		}

		public Hashtable ValueBag
		{
			get
			{
				return this.valueBag;
			}
		}

		internal bool IsTemporary
		{
			get
			{
				return this.isTemporary;
			}
			set
			{
				this.isTemporary = value;
			}
		}

		public bool IsFirstPass
		{
			get
			{
				return this.isFirstPass;
			}
			set
			{
				this.isFirstPass = value;
			}
		}

		/// <summary>
		/// The setter only ORs the value in: once true it stays true, and setting false has no
		/// effect.
		/// </summary>
		public bool HasAccessed
		{
			get
			{
				return this.hasAccessed;
			}
			set
			{
				this.hasAccessed |= value;
			}
		}

		/// <summary>
		/// Same latch as HasAccessed: assigning false never clears it.
		/// </summary>
		public bool HasSigned
		{
			get
			{
				return this.hasSigned;
			}
			set
			{
				this.hasSigned |= value;
			}
		}

		public bool IsDirty
		{
			get
			{
				return this.isDirty;
			}
			set
			{
				this.isDirty = value;
			}
		}

		public object Instance
		{
			get
			{
				return this.instance;
			}
		}

		public Type LicensedType
		{
			get
			{
				return this.licensedType;
			}
		}

		/// <summary>
		/// Created on first access and then initialised by aeo(). Later null checks on this.options
		/// elsewhere in the class read the field directly, so they see null until this getter has
		/// run.
		/// </summary>
		public LicenseRequest Options
		{
			get
			{
				if (this.options == null)
				{
					this.options = new LicenseRequest();
					this.options.aeo();
				}
				return this.options;
			}
		}

		/// <summary>
		/// Resolved once: the product info already on the options is used, else SettingsFactory.act
		/// builds one for licensedType and stores it back on the options so both share it.
		/// </summary>
		public ProductInfo Settings
		{
			get
			{
				if (this.settings == null)
				{
					this.settings = this.Options.ecf;
					if (this.settings == null)
					{
						this.settings = SettingsFactory.act(this.licensedType);
						this.Options.ecf = this.settings;
					}
				}
				return this.settings;
			}
		}

		/// <summary>
		/// Cached after the first lookup. It stays null while licensedType is null, and is then
		/// looked up again on the next read.
		/// </summary>
		internal string AssemblyName
		{
			get
			{
				if (this.assemblyName == null && this.licensedType != null)
				{
					this.assemblyName = this.licensedType.Assembly.GetName().Name;
				}
				return this.assemblyName;
			}
		}

		public ValidationRecordCollection ValidationRecords
		{
			get
			{
				return this.validationRecords;
			}
		}

		public ValidationRecord LastRecord
		{
			get
			{
				return this.lastRecord;
			}
		}

		public SecureLicense CurrentSecureLicense
		{
			get
			{
				return this.currentSecureLicense;
			}
		}

		/// <summary>
		/// True only while at least one delayed worker is still registered; workers remove
		/// themselves in their finally block.
		/// </summary>
		public bool HasDelayedLimits
		{
			get
			{
				return this.delayedWorkers != null && this.delayedWorkers.Count > 0;
			}
		}

		public bool HasFailures
		{
			get
			{
				return this.hasFailures;
			}
		}

		internal bool HasActiveChecks
		{
			get
			{
				return this.activeChecks != null && this.activeChecks.Count > 0;
			}
		}

		internal bool IsFailureThreadAlive
		{
			get
			{
				return this.failureThread != null && this.failureThread.IsAlive;
			}
		}

		/// <summary>
		/// Latch: once true, further assignments are ignored. WaitForDelayed sets the field
		/// directly to stop CallServerOnce's asynchronous wait loop.
		/// </summary>
		public bool CancelRequested
		{
			get
			{
				return this.cancelRequested;
			}
			set
			{
				if (!this.cancelRequested)
				{
					this.cancelRequested = value;
				}
			}
		}

		public int ValidationMode
		{
			get
			{
				return this.validationMode;
			}
			set
			{
				this.validationMode = value;
			}
		}

		/// <summary>
		/// The backing field is ThreadStatic, so each thread sees its own value; the setter still
		/// takes the shared ContextDefaults.afv lock.
		/// </summary>
		public static ProtectedLicenseContext Current
		{
			get
			{
				return ProtectedLicenseContext.current;
			}
			set
			{
				lock (ContextDefaults.afv)
				{
					ProtectedLicenseContext.current = value;
				}
			}
		}

		/// <summary>
		/// The test date from Options.ecv replaces the clock only when it lies at or after the
		/// current UTC time. MinValue means no test date, and an earlier date throws instead of
		/// being used.
		/// </summary>
		public DateTime EffectiveDate
		{
			get
			{
				DateTime testDate = this.Options.ecv;
				if (testDate == DateTime.MinValue)
				{
					return DateTime.UtcNow;
				}
				if (testDate < DateTime.UtcNow)
				{
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				}
				return testDate;
			}
		}

		public StackTrace CreationStack
		{
			get
			{
				return this.creationStack;
			}
		}

		/// <summary>
		/// Disposes only when no delayed worker is registered, no failure-report thread is alive
		/// and no active checks remain. Otherwise one of those paths is left to dispose later.
		/// </summary>
		internal void ReleaseIfUnused()
		{
			if (!this.HasDelayedLimits && !this.IsFailureThreadAlive && !this.HasActiveChecks)
			{
				this.Dispose();
			}
		}

		/// <summary>
		/// Contexts made through the light constructor are flagged temporary.
		/// </summary>
		public static ProtectedLicenseContext Create(SecureLicense license, ProtectedLicenseContext parent)
		{
			return new ProtectedLicenseContext(license, parent)
			{
				IsTemporary = true
			};
		}

		public static ProtectedLicenseContext CreateFor(SecureLicense license)
		{
			return ProtectedLicenseContext.Create(license, null);
		}

		/// <summary>
		/// StackTrace(1, false) skips this method's own frame, so CreationStack starts at the
		/// caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static ProtectedLicenseContext CreateForInstance(object instance)
		{
			Guard.blt(instance, "instance");
			return new ProtectedLicenseContext(LicenseManager.CurrentContext, instance.GetType(), instance, null, new StackTrace(1, false));
		}

		/// <summary>
		/// Looks for the page in turn: the instance as a Page, the instance control's Page, then
		/// the current HttpContext handler. A null result leaves the cache empty, so the next call
		/// searches again.
		/// </summary>
		public Page GetPage()
		{
			if (this.cachedPage != null)
			{
				return this.cachedPage;
			}
			if (!ב.efv)
			{
				return null;
			}
			HttpContext httpContext = null;
			Page page = null;
			try
			{
				if (this.instance is Control)
				{
					page = this.instance as Page;
					if (page != null)
					{
						return page;
					}
					page = ((Control)this.instance).Page;
					if (page != null)
					{
						return page;
					}
				}
				httpContext = HttpContext.Current;
				if (httpContext != null)
				{
					page = httpContext.Handler as Page;
				}
				return page;
			}
			finally
			{
				// The finally block caches whatever was found, including the pages returned early
				// from inside the try.
				this.cachedPage = page;
			}
		}

		/// <summary>
		/// One ScriptInjector is kept per htmlId and its fields are overwritten on each call. Every
		/// call adds handlers to Init, Load and PreRender, and the injector's written flag keeps
		/// the HTML from being emitted more than once.
		/// </summary>
		public bool InjectHtml(string html, string htmlId, Control anchor, ScriptPlacement placement, bool forceBuffered)
		{
			if (this.scriptInjectors == null)
			{
				this.scriptInjectors = new Hashtable();
			}
			Guard.blt(html, "html");
			Guard.blt(htmlId, "htmlId");
			ProtectedLicenseContext.ScriptInjector injector = this.scriptInjectors[htmlId] as ProtectedLicenseContext.ScriptInjector;
			if (injector == null)
			{
				injector = new ProtectedLicenseContext.ScriptInjector();
				this.scriptInjectors[htmlId] = injector;
			}
			injector.Anchor = anchor;
			injector.Html = html;
			injector.HtmlId = htmlId;
			injector.Placement = placement;
			injector.Context = this;
			injector.License = this.currentSecureLicense;
			injector.ForceBuffered = forceBuffered;
			Page page = anchor as Page;
			if (page == null)
			{
				page = this.GetPage();
			}
			// With no page the call records a low-severity error and returns false without
			// subscribing, although the injector stays in the table.
			if (page == null)
			{
				this.RecordError("E_CouldNotGetPage", this, null, ErrorSeverity.Low, Array.Empty<object>());
				return false;
			}
			injector.Page = page;
			page.Init += injector.OnPageLoad;
			page.Load += injector.OnPageLoad;
			page.PreRender += injector.OnPreRender;
			return true;
		}

		/// <summary>
		/// Returns the instance when it is a Control; otherwise falls back to the page found by
		/// GetPage, which can be null.
		/// </summary>
		public Control GetControl()
		{
			Control control = this.instance as Control;
			if (control == null)
			{
				Page page = this.GetPage();
				if (page != null)
				{
					return page;
				}
			}
			return control;
		}

		/// <summary>
		/// Looks for the HttpContext through the instance first, read by reflection, before falling
		/// back to HttpContext.Current. The result is cached like the page in GetPage.
		/// </summary>
		public HttpContext GetHttpContext()
		{
			if (this.cachedHttpContext != null)
			{
				return this.cachedHttpContext;
			}
			if (!ב.efv)
			{
				return null;
			}
			HttpContext httpContext = null;
			try
			{
				if (this.instance is Control)
				{
					Page page = this.instance as Page;
					// The loop tries two pages: on the first pass the instance itself when it is a
					// Page, and on the second the instance control's Page. Page.Context is
					// non-public, hence the NonPublic binding.
					for (int i = 0; i < 2; i++)
					{
						if (page != null)
						{
							try
							{
								// Reflection errors are swallowed so that the next source can be
								// tried.
								httpContext = (typeof(Page).GetProperty("Context", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty).GetValue(page, null) as HttpContext);
							}
							catch
							{
							}
							if (httpContext != null)
							{
								return httpContext;
							}
						}
						page = ((Control)this.instance).Page;
					}
				}
				else if (this.instance is WebService)
				{
					try
					{
						httpContext = (typeof(WebService).GetProperty("Context", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty).GetValue(this.instance, null) as HttpContext);
					}
					catch
					{
					}
					if (httpContext != null)
					{
						return httpContext;
					}
				}
				httpContext = HttpContext.Current;
				return httpContext;
			}
			finally
			{
				this.cachedHttpContext = httpContext;
			}
		}

		/// <summary>
		/// Registered licenses and files are disposed with the context, except those tied to
		/// primaryLicense. Contains keeps each item from being added twice.
		/// </summary>
		internal void RegisterLicense(SecureLicense license)
		{
			if (!this.registered.Contains(license))
			{
				this.registered.Add(license);
			}
		}

		internal void RegisterLicenseFile(LicenseFile file)
		{
			if (!this.registered.Contains(file))
			{
				this.registered.Add(file);
			}
		}

		/// <summary>
		/// Template licenses, or a false Guard.bmd(), clear both the primary and the current
		/// license. Otherwise the license becomes primary, which makes ScriptInjector emit for it
		/// and Dispose keep it alive.
		/// </summary>
		internal void SetCurrentLicense(SecureLicense license)
		{
			if (!Guard.bmd() || (license != null && license.IsTemplate))
			{
				this.primaryLicense = null;
				this.currentSecureLicense = null;
				return;
			}
			this.primaryLicense = license;
			this.AttachLicense(license);
		}

		/// <summary>
		/// Clearing licenseFile, activeLicense and licenseRecord starts fresh state for the new
		/// license, so the next error opens a new grouping record in EnsureLicenseRecord.
		/// </summary>
		internal void AttachLicense(SecureLicense license)
		{
			if (!Guard.bmd() || (license != null && license.IsTemplate))
			{
				this.currentSecureLicense = null;
				return;
			}
			this.licenseFile = null;
			this.activeLicense = null;
			this.licenseRecord = null;
			this.currentSecureLicense = license;
			if (license != null)
			{
				this.checkedLicenses.ob(license);
				this.DecryptLicenseIfNeeded(license);
				((IChange)license).__n68a0cf002dd06f67ca512c1f();
				// The theme is taken from the first attached license's file and is not replaced by
				// later attaches; license.LicenseFile is assumed to be non-null here.
				if (this.superFormTheme == null)
				{
					this.superFormTheme = license.LicenseFile.SuperFormTheme;
				}
			}
		}

		/// <summary>
		/// Resolves the module handles and two export addresses once, when slot 0 is still zero. On
		/// every call it returns false if the first byte at any resolved address in slots 2 and up
		/// equals 204. Unresolved slots are zero and are skipped.
		/// </summary>
		internal bool CheckEnvironmentIntegrity()
		{
			if (this.nativeHandles[0] == IntPtr.Zero)
			{
				this.nativeHandles[0] = NativeMethods.bpg("kernel32");
				this.nativeHandles[1] = NativeMethods.bpg("");
				// If the first handle cannot be resolved the method returns false, and the next
				// call tries to resolve it again.
				if (this.nativeHandles[0] == IntPtr.Zero)
				{
					return false;
				}
				IntPtr kernel = this.nativeHandles[0];
				this.nativeHandles[2] = NativeMethods.bpf(kernel, "CreateFileW");
				this.nativeHandles[3] = NativeMethods.bpf(kernel, "IsDebuggerAttached");
			}
			for (int i = 2; i < this.nativeHandles.Length; i++)
			{
				if (this.nativeHandles[i] != IntPtr.Zero && Marshal.ReadByte(this.nativeHandles[i]) == 204)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes a trace line made of the message id followed directly by the exception message,
		/// then stores the record. The result is always ValidationResult.Invalid, so callers can
		/// return it as their own result.
		/// </summary>
		public ValidationResult RecordError(string messageId, object relatedObject, Exception exception, ErrorSeverity severity, params object[] args)
		{
			string text = "";
			if (exception != null)
			{
				text = exception.Message;
			}
			PriradorTraceProvider.WriteLicensingTrace("VLM error:" + messageId + text);
			return this.AddRecord(new ValidationRecord(messageId, relatedObject, exception, severity, args));
		}

		/// <summary>
		/// Writes its own trace line, and RecordError then writes another for the same id.
		/// </summary>
		public ValidationResult RecordNormalError(string messageId, object relatedObject, params object[] args)
		{
			PriradorTraceProvider.WriteLicensingTrace("VLM error:" + messageId);
			return this.RecordError(messageId, relatedObject, null, ErrorSeverity.Normal, args);
		}

		/// <summary>
		/// Marks the context as failed and then files the record. While a license grouping record
		/// exists, records become its sub-records, otherwise top-level records. The last record is
		/// kept for the delayed workers' final report.
		/// </summary>
		public ValidationResult AddRecord(ValidationRecord record)
		{
			this.hasFailures = true;
			this.EnsureLicenseRecord(record);
			if (this.licenseRecord != null)
			{
				this.licenseRecord.SubRecords.aiz(record);
			}
			else
			{
				this.validationRecords.aiz(record);
			}
			this.lastRecord = record;
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Builds the grouping record once per attached license. The license is the current one,
		/// else the record's related license, else the license of a related Limit. With none found,
		/// records stay top-level.
		/// </summary>
		private void EnsureLicenseRecord(ValidationRecord record)
		{
			if (this.licenseRecord == null)
			{
				SecureLicense secureLicense = (this.currentSecureLicense == null) ? (record.RelatedObject as SecureLicense) : this.currentSecureLicense;
				if (secureLicense == null && record.RelatedObject is Limit)
				{
					secureLicense = ((Limit)record.RelatedObject).License;
				}
				if (secureLicense != null)
				{
					string text = secureLicense.LicenseFile.Location;
					// Embedded licenses have no useful file location, so the licensed assembly's
					// name is shown instead.
					if (secureLicense.IsEmbedded)
					{
						text = this.licensedType.Assembly.GetName().Name;
					}
					// A license flagged sc gets the low-severity cached variant, but only while no
					// delayed limits are pending; otherwise the derived-severity record is used.
					if (secureLicense.sc && !this.HasDelayedLimits)
					{
						this.licenseRecord = new ValidationRecord("E_CouldNotValidateCached", secureLicense, null, ErrorSeverity.Low, new object[]{secureLicense, text});
					}
					else
					{
						this.licenseRecord = new ValidationRecord("E_CouldNotValidate", secureLicense, null, ErrorSeverity.Derived, new object[]{secureLicense, text});
					}
					this.validationRecords.aiz(this.licenseRecord);
				}
			}
		}

		/// <summary>
		/// Static path that records on ContextDefaults.edc under the shared lock. When
		/// developerOnly is set the message is dropped unless that context's ecl option is on, and
		/// it is also dropped when no such context exists. The result is always Invalid.
		/// </summary>
		public static ValidationResult ReportError(string messageId, object relatedObject, Exception exception, ErrorSeverity severity, bool developerOnly, params object[] args)
		{
			lock (ContextDefaults.afv)
			{
				if (ContextDefaults.edc != null && (!developerOnly || ContextDefaults.edc.Options.ecl))
				{
					ContextDefaults.edc.RecordError(messageId, relatedObject, exception, severity, args);
				}
			}
			return ValidationResult.Invalid;
		}

		public static ValidationResult ReportNormalError(string messageId, object relatedObject, bool developerOnly, params object[] args)
		{
			return ProtectedLicenseContext.ReportError(messageId, relatedObject, null, ErrorSeverity.Normal, developerOnly, args);
		}

		/// <summary>
		/// Same filtering as ReportError, but adds a ready-made record.
		/// </summary>
		public static ValidationResult ReportRecord(ValidationRecord record, bool developerOnly)
		{
			lock (ContextDefaults.afv)
			{
				if (ContextDefaults.edc != null && (!developerOnly || ContextDefaults.edc.Options.ecl))
				{
					ContextDefaults.edc.AddRecord(record);
				}
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Runs only when Settings.ebw gives an address. The thread is not marked as background, so
		/// it can keep the process alive until the report finishes.
		/// </summary>
		internal void StartFailureReport()
		{
			if (this.Settings.ebw != null)
			{
				this.failureThread = new Thread(new ThreadStart(this.SendFailureReport));
				this.failureThread.Start();
			}
		}

		/// <summary>
		/// Every exception from building or sending the report is swallowed. The context disposes
		/// itself afterwards unless delayed limits still need it.
		/// </summary>
		private void SendFailureReport()
		{
			try
			{
				string report = ב.bwy(Messages.bum("M_FailureReport", Array.Empty<object>()), this.validationRecords, this);
				LicenseValuesDictionary values = new LicenseValuesDictionary();
				values["FAILUREREPORT"] = report;
				values["Version"] = "1.0";
				this.CallServer("FAILUREREPORT", this.Settings.ebw, null, null, values, true);
			}
			catch
			{
			}
			if (!this.HasDelayedLimits)
			{
				this.Dispose();
			}
		}

		/// <summary>
		/// One worker per LimitId: a second registration of the same id throws. The worker thread
		/// is background and STA and is only created here; StartDelayedThreads starts it.
		/// </summary>
		internal void RegisterDelayedLimit(DelayedLimit limit)
		{
			Guard.blt(limit, "limit");
			if (this.delayedWorkers == null)
			{
				this.delayedWorkers = new Hashtable();
			}
			ProtectedLicenseContext.DelayedValidationWorker worker = this.delayedWorkers[limit.LimitId] as ProtectedLicenseContext.DelayedValidationWorker;
			if (worker == null)
			{
				worker = new ProtectedLicenseContext.DelayedValidationWorker();
				worker.Limit = limit;
				worker.Owner = this;
				worker.Thread = new Thread(new ThreadStart(worker.Run));
				worker.Thread.IsBackground = true;
				worker.Thread.SetApartmentState(ApartmentState.STA);
				this.delayedWorkers.Add(limit.LimitId, worker);
				if (limit.License.rz == null)
				{
					limit.License.rz = new ArrayList();
				}
				// This context is added to the license's rz list under the shared lock, and each
				// context appears there at most once.
				lock (ContextDefaults.afv)
				{
					if (!limit.License.rz.Contains(this))
					{
						limit.License.rz.Add(this);
					}
				}
			}
			else
			{
				throw new SecureLicenseException("E_DelayAlreadyRegistered");
			}
		}

		/// <summary>
		/// hasFailures is cleared first, so that the last worker's check only sees failures from
		/// the delayed runs. The threads start under lock(this), and each worker's empty
		/// lock(Owner) makes it wait until every thread has been started.
		/// </summary>
		internal void StartDelayedThreads()
		{
			this.hasFailures = false;
			if (this.delayedWorkers == null)
			{
				return;
			}
			lock (this)
			{
				foreach (object worker in this.delayedWorkers.Values)
				{
					((ProtectedLicenseContext.DelayedValidationWorker)worker).Thread.Start();
				}
			}
		}

		/// <summary>
		/// Sets cancelRequested, then polls every 10 ms and pulses waiters on ContextDefaults.afv
		/// until the workers are gone or the timeout runs out. Workers other than exclude are then
		/// aborted and the table is cleared. A timeout of 0 skips the wait and aborts at once;
		/// 10000 allows about 1000 polls.
		/// </summary>
		internal void WaitForDelayed(int timeout, ValidationRecord record, DelayedLimit exclude)
		{
			if (!Guard.bmd())
			{
				return;
			}
			Guard.blt(record, "record");
			if (timeout < -1)
			{
				throw new ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");
			}
			if (this.delayedWorkers != null && this.delayedWorkers.Count > 0)
			{
				lock (this)
				{
					this.cancelRequested = true;
				}
				while (timeout == -1 || (timeout > 0 && this.delayedWorkers.Count > 0))
				{
					// TryEnter keeps the poll from blocking when another thread holds the shared
					// lock; that round's pulse is then skipped.
					if (Monitor.TryEnter(ContextDefaults.afv))
					{
						try
						{
							Monitor.PulseAll(ContextDefaults.afv);
						}
						finally
						{
							Monitor.Exit(ContextDefaults.afv);
						}
					}
					Thread.Sleep(10);
					if (timeout != -1)
					{
						timeout -= 10;
						if (timeout <= 0)
						{
							break;
						}
					}
				}
				// The excluded limit is the caller's own worker, which must not abort the thread
				// it is running on.
				lock (this)
				{
					foreach (ProtectedLicenseContext.DelayedValidationWorker worker in this.delayedWorkers.Values)
					{
						if ((object)worker.Limit != (object)exclude)
						{
							worker.Thread.Abort();
						}
					}
				}
				lock (this)
				{
					this.delayedWorkers.Clear();
				}
			}
		}

		internal void AddActiveCheck(RegisterOperation check)
		{
			this.activeChecks.Add(check);
		}

		internal void RemoveActiveCheck(RegisterOperation check)
		{
			this.activeChecks.Remove(check);
		}

		internal bool IsChecked(SecureLicense license)
		{
			return this.checkedLicenses.ok(license);
		}

		internal void ApplyCheckedLicenses(NoLicenseException exception)
		{
			exception.CheckedLicenses.od(this.checkedLicenses);
			exception.CheckedLicenses.__n68a0cf002dd06f67ca512c1f();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public MessageSeverity GetSignatureStatus(SecureLicense license)
		{
			return this.ValidateSignature(license);
		}

		/// <summary>
		/// No signature gives ecy, and a signature that does not end with the Base64 tag is
		/// Invalid. Otherwise the rest is checked as an RSA SHA-1 signature over SerializeLicense's
		/// output and gives Valid or ecy. Any exception gives ecy.
		/// </summary>
		internal MessageSeverity ValidateSignature(object value)
		{
			try
			{
				SecureLicense secureLicense = value as SecureLicense;
				if (secureLicense == null || secureLicense.Signature == null || secureLicense.Signature.Length == 0)
				{
					return MessageSeverity.ecy;
				}
				if (!secureLicense.Signature.EndsWith(Convert.ToBase64String(this.signatureTag)))
				{
					return MessageSeverity.Invalid;
				}
				byte[] buffer = this.SerializeLicense(secureLicense);
				// The 16-byte tag is always 24 Base64 characters (six 3-byte groups, the last
				// padded), so dropping the final 24 characters leaves only the signature part.
				byte[] signature = Convert.FromBase64String(secureLicense.Signature.Substring(0, secureLicense.Signature.Length - 24));
				RSACryptoServiceProvider rsa = this.CreateRsaProvider(this.signingModulus, true);
				try
				{
					return ProtectedLicenseContext.VerifySignature(rsa, buffer, signature) ? MessageSeverity.Valid : MessageSeverity.ecy;
				}
				finally
				{
					try
					{
						((IDisposable)rsa).Dispose();
					}
					catch (Exception ex)
					{
						if (this.options != null && this.options.ecl)
						{
							this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (this.options.ecl)
				{
					this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
				}
				return MessageSeverity.ecy;
			}
		}

		/// <summary>
		/// Builds an RSA provider from a modulus and the fixed exponent. An encrypted modulus is
		/// first decrypted with masterKey and a zero IV, and that plaintext copy is cleared in the
		/// finally block; a caller's plain array is left as it is.
		/// </summary>
		private RSACryptoServiceProvider CreateRsaProvider(byte[] modulus, bool encrypted)
		{
			if (encrypted)
			{
				using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
				{
					rijndaelManaged.IV = new byte[16];
					rijndaelManaged.Key = this.masterKey;
					modulus = rijndaelManaged.CreateDecryptor().TransformFinalBlock(modulus, 0, modulus.Length);
				}
			}
			try
			{
				RSAParameters parameters = default(RSAParameters);
				parameters.Modulus = modulus;
				parameters.Exponent = ProtectedLicenseContext.rsaExponent;
				CspParameters cspParameters = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", null);
				try
				{
					// Only the first attempt throws on error. If it fails, five fallbacks follow:
					// default provider; machine store with the named provider; machine store with
					// the default provider; the DLX_v3 container; then DLX_v3 in the machine
					// store. If all fail, E_RSADenied is thrown wrapping the first exception.
					return this.TryCreateRsaProvider(ref parameters, cspParameters, true);
				}
				catch (Exception innerException)
				{
					cspParameters.ProviderName = null;
					RSACryptoServiceProvider rsa = this.TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsa != null)
					{
						return rsa;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
					rsa = this.TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsa != null)
					{
						return rsa;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.ProviderName = null;
					rsa = this.TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsa != null)
					{
						return rsa;
					}
					cspParameters.Flags = CspProviderFlags.NoFlags;
					cspParameters.KeyContainerName = "DLX_v3";
					cspParameters.ProviderName = null;
					rsa = this.TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsa != null)
					{
						return rsa;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.KeyContainerName = "DLX_v3";
					rsa = this.TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsa != null)
					{
						return rsa;
					}
					throw new SecureLicenseException("E_RSADenied", innerException);
				}
			}
			finally
			{
				if (encrypted)
				{
					Array.Clear(modulus, 0, modulus.Length);
				}
			}
		}

		/// <summary>
		/// The constructor's 384-bit size is replaced by the imported parameters. PersistKeyInCsp
		/// is turned off so that the key is not kept in the container, and a failure there is
		/// ignored.
		/// </summary>
		private RSACryptoServiceProvider TryCreateRsaProvider(ref RSAParameters parameters, CspParameters cspParameters, bool throwOnError)
		{
			try
			{
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(384, cspParameters);
				try
				{
					rsa.PersistKeyInCsp = false;
				}
				catch
				{
				}
				rsa.ImportParameters(parameters);
				return rsa;
			}
			catch (Exception ex)
			{
				// Failures are recorded only in ecl mode. With throwOnError false the method
				// returns null, which lets CreateRsaProvider go on to its next fallback.
				if (this.options != null && this.options.ecl)
				{
					this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
				}
				if (throwOnError)
				{
					throw;
				}
			}
			return null;
		}

		/// <summary>
		/// Hashes the data with SHA-1 and checks the signature over that hash. On OS major versions
		/// below 5 the hash is named by its dotted OID instead of "SHA1".
		/// </summary>
		private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
		{
			using (SHA1Managed sha1Managed = new SHA1Managed())
			{
				byte[] hash = sha1Managed.ComputeHash(data);
				return rsa.VerifyHash(hash, (Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// The first response byte is the marker that CallServerOnce has already checked, and the
		/// rest is the signature over the UTF-8 nonce. A 129-byte response gives a 128-byte
		/// signature.
		/// </summary>
		private void VerifyServerResponse(string nonce, byte[] response)
		{
			byte[] signature = new byte[response.Length - 1];
			Buffer.BlockCopy(response, 1, signature, 0, signature.Length);
			RSACryptoServiceProvider rsa = this.CreateRsaProvider(this.signingModulus, true);
			try
			{
				if (!ProtectedLicenseContext.VerifySignature(rsa, Encoding.UTF8.GetBytes(nonce), signature))
				{
					throw new SecureLicenseException("E_InvalidResponseFromServer");
				}
			}
			finally
			{
				try
				{
					((IDisposable)rsa).Dispose();
				}
				catch (Exception ex)
				{
					if (this.options != null && this.options.ecl)
					{
						this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
					}
				}
			}
		}

		/// <summary>
		/// Returns null for anything but a SecureLicense. The license is unlocked first if needed,
		/// then written as UTF-8 XML without a byte-order mark through uu, using the key field A.
		/// These bytes are what ValidateSignature checks.
		/// </summary>
		internal byte[] SerializeLicense(object value)
		{
			SecureLicense secureLicense = value as SecureLicense;
			if (secureLicense == null)
			{
				return null;
			}
			this.DecryptLicenseIfNeeded(value);
			using (MemoryStream memoryStream = new MemoryStream(1024))
			{
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
				xmlTextWriter.WriteStartDocument();
				byte[] key = null;
				try
				{
					using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
					{
						rijndaelManaged.IV = new byte[16];
						rijndaelManaged.Key = this.masterKey;
						key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
					}
					secureLicense.uu(xmlTextWriter, RetryPolicy.Max, key);
				}
				finally
				{
					Array.Clear(key, 0, key.Length);
				}
				xmlTextWriter.Close();
				memoryStream.Flush();
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Returns true when the license is not, or no longer, encrypted after the attempt. It
		/// returns false for non-licenses, for contexts without a master key, and when an exception
		/// is caught. The unlock runs only while IsStillEncrypted is true.
		/// </summary>
		internal bool DecryptLicenseIfNeeded(object value)
		{
			SecureLicense secureLicense = value as SecureLicense;
			if (secureLicense == null || this.masterKey == null)
			{
				return false;
			}
			try
			{
				if (Guard.bmd() && secureLicense.IsStillEncrypted)
				{
					byte[] key = null;
					try
					{
						using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
						{
							rijndaelManaged.IV = new byte[16];
							rijndaelManaged.Key = this.masterKey;
							key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
						}
						secureLicense.us(key);
					}
					finally
					{
						if (key != null)
						{
							Array.Clear(key, 0, key.Length);
						}
					}
				}
				return !secureLicense.IsStillEncrypted;
			}
			catch (Exception ex)
			{
				if (this.options != null && this.options.ecl)
				{
					this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
				}
				return false;
			}
		}

		/// <summary>
		/// Runs uw with the key field A only on licenses that are not still encrypted;
		/// CallServerOnce calls it on each license before uploading them.
		/// </summary>
		internal void DecryptLicense(object value)
		{
			SecureLicense secureLicense = value as SecureLicense;
			if (secureLicense == null)
			{
				return;
			}
			if (Guard.bmd() && !secureLicense.IsStillEncrypted)
			{
				byte[] key = null;
				try
				{
					using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
					{
						rijndaelManaged.IV = new byte[16];
						rijndaelManaged.Key = this.masterKey;
						key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
					}
					secureLicense.uw(key);
				}
				finally
				{
					if (key != null)
					{
						Array.Clear(key, 0, key.Length);
					}
				}
			}
		}

		/// <summary>
		/// Turns a typed code into the payload bytes, or returns null for any mismatch. It sleeps
		/// failureDelay ms, strips the prefix and dashes, undoes a character reversal, picks the
		/// algorithm from a marker character, checks a check character, removes XOR masks, runs the
		/// algorithm decoder and strips a trailing checksum byte.
		/// </summary>
		private byte[] DecodeCode(string code, string serialNumber, SerialNumberInfo serialInfo, params CodeAlgorithm[] algorithms)
		{
			Guard.blt(code, "code");
			Guard.blt(serialInfo, "sni");
			// failureDelay grows with each RegisterFailure, so repeated bad codes make every later
			// decode slower.
			Thread.Sleep(this.failureDelay);
			code = code.Trim();
			if (code.Length < 4)
			{
				return null;
			}
			if (serialNumber != null)
			{
				serialNumber = serialNumber.Trim();
				if (serialNumber.Length == 0)
				{
					serialNumber = null;
				}
				else
				{
					serialNumber = serialNumber.ToUpper();
				}
			}
			StringBuilder stringBuilder = new StringBuilder(code);
			string prefix = serialInfo.Prefix;
			// Dashes are dropped before the prefix check only when the prefix contains no dash;
			// otherwise they are dropped after the prefix has been removed. The prefix is compared
			// without regard to case.
			if (prefix == null || prefix.IndexOf('-') == -1)
			{
				stringBuilder.Replace("-", "");
			}
			if (prefix != null && string.Compare(prefix, 0, stringBuilder.ToString(), 0, prefix.Length, true) != 0)
			{
				return null;
			}
			if (prefix != null)
			{
				stringBuilder.Remove(0, prefix.Length);
				if (prefix.IndexOf('-') > -1)
				{
					stringBuilder.Replace("-", "");
				}
			}
			if (stringBuilder.Length == 0)
			{
				return null;
			}
			char[] characters = stringBuilder.ToString().ToCharArray();
			// The first k characters are reversed back, where k is the lowercased last character's
			// code mod (length - 2). For "ABCDEFG", 'g' is 103 and 103 mod 5 = 3, giving
			// "CBADEFG".
			Array.Reverse(characters, 0, char.ToLower(characters[characters.Length - 1]) % (characters.Length - 2));
			stringBuilder.Length = 0;
			stringBuilder.Append(characters);
			ContextDefaults.CustomCodeAlgorithm selectedCustom = null;
			// A single NotSet entry, or an empty list, means every CodeAlgorithm value is tried in
			// enum order.
			if ((algorithms != null && algorithms.Length == 1 && algorithms[0] == CodeAlgorithm.NotSet) || algorithms.Length == 0)
			{
				algorithms = (Enum.GetValues(typeof(CodeAlgorithm)) as CodeAlgorithm[]);
			}
			string characterSet = null;
			CodeAlgorithm selected = CodeAlgorithm.NotSet;
			ContextDefaults.CustomCodeAlgorithm custom = null;
			foreach (CodeAlgorithm candidate in algorithms)
			{
				switch (candidate)
				{
				case CodeAlgorithm.Simple:
					characterSet = "0123456789";
					break;
				case CodeAlgorithm.SerialNumber:
				case CodeAlgorithm.ActivationCode:
				case CodeAlgorithm.Basic:
				case CodeAlgorithm.Advanced:
					characterSet = serialInfo.CharacterSet;
					break;
				default:
					// Custom algorithms come from ContextDefaults.ahn. An unknown value is skipped
					// without changing the character set chosen for an earlier candidate.
					custom = ContextDefaults.ahn(this, candidate);
					if (custom == null)
					{
						continue;
					}
					characterSet = serialInfo.CharacterSet;
					break;
				}
				if (characterSet == null)
				{
					characterSet = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
				}
				// The enum value is used as an index into the character set: the code's first
				// character must be the character at that index for the candidate to be chosen.
				if (characterSet.Length >= (int)candidate && stringBuilder[0] == characterSet[(int)candidate])
				{
					selected = candidate;
					selectedCustom = custom;
					break;
				}
			}
			// When no candidate matches, decoding continues with the last character set tried, and
			// the NotSet branch of the final switch then returns null.
			if (characterSet == null)
			{
				return null;
			}
			stringBuilder.Remove(0, 1);
			if (stringBuilder.Length == 0)
			{
				return null;
			}
			char checkCharacter = stringBuilder[stringBuilder.Length - 1];
			stringBuilder.Length = stringBuilder.Length - 1;
			if (stringBuilder.Length == 0)
			{
				return null;
			}
			byte[] data = StringValidator.bti(stringBuilder.ToString(), characterSet);
			// The last character is a check character: it must equal the character set entry at
			// StringValidator.btq(data) mod (set length - 1).
			if (characterSet[StringValidator.btq(data) % (characterSet.Length - 1)] != checkCharacter)
			{
				return null;
			}
			// The first decoded byte is an XOR mask for every other byte and is then dropped:
			// {0x5A, 0x5B, 0x00} becomes {0x01, 0x5A}.
			byte mask = data[0];
			for (int i = 1; i < data.Length; i++)
			{
				data[i] ^= mask;
			}
			byte[] unmasked = new byte[data.Length - 1];
			Array.Copy(data, 1, unmasked, 0, unmasked.Length);
			data = unmasked;
			// The prefix bytes, then the uppercased serial number bytes, are XORed over the data,
			// each repeated cyclically. A code bound to one serial therefore decodes only with
			// that serial.
			if (prefix != null)
			{
				byte[] prefixBytes = Encoding.UTF8.GetBytes(prefix);
				int position = 0;
				for (int i = 0; i < data.Length; i++)
				{
					data[i] ^= prefixBytes[position++];
					if (position == prefixBytes.Length)
					{
						position = 0;
					}
				}
			}
			if (serialNumber != null)
			{
				byte[] serialBytes = Encoding.UTF8.GetBytes(serialNumber);
				int position = 0;
				for (int i = 0; i < data.Length; i++)
				{
					data[i] ^= serialBytes[position++];
					if (position == serialBytes.Length)
					{
						position = 0;
					}
				}
			}
			// Exceptions from the decoders, such as bad AES padding, become null, and are recorded
			// only in ecl mode.
			try
			{
				switch (selected)
				{
				case CodeAlgorithm.Simple:
					data = this.DecodeSimple(data, this);
					break;
				case CodeAlgorithm.SerialNumber:
					data = this.DecodeSerialNumber(data, this);
					break;
				case CodeAlgorithm.ActivationCode:
					data = this.DecodeActivationCode(data, this);
					break;
				case CodeAlgorithm.Basic:
					data = this.DecodeBasic(data, this);
					break;
				case CodeAlgorithm.Advanced:
					data = this.DecodeAdvanced(data, this);
					break;
				default:
					if (selectedCustom == null)
					{
						return null;
					}
					data = (selectedCustom.aik.Invoke(selectedCustom.aii, new object[]{data, this}) as byte[]);
					break;
				}
			}
			catch (Exception ex)
			{
				if (this.options.ecl)
				{
					this.RecordError("E_UnexpectedValidate", this, ex, ErrorSeverity.High, Array.Empty<object>());
				}
				return null;
			}
			// The last byte must be the low byte of StringValidator.btp over the others; it is
			// removed from the result.
			byte checksum = (byte)StringValidator.btp(data, 0, data.Length - 1);
			if (data[data.Length - 1] != checksum)
			{
				return null;
			}
			byte[] result = new byte[data.Length - 1];
			Array.Copy(data, 0, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// Always returns false, so callers can return it directly. The delay goes 1, 2 and so on
		/// up to 60 ms, then grows by 100 per failure (160, 260 and so on) until it reaches 65560
		/// ms, where it stops growing.
		/// </summary>
		private bool RegisterFailure()
		{
			if (this.failureDelay == 0)
			{
				this.failureDelay = 1;
			}
			else if (this.failureDelay < 60)
			{
				this.failureDelay++;
			}
			else if (this.failureDelay < 65535)
			{
				this.failureDelay += 100;
			}
			this.lastFailure = DateTime.Now;
			return false;
		}

		/// <summary>
		/// Always returns true. The delay is only reset when the last failure was more than two
		/// minutes ago.
		/// </summary>
		private bool RegisterSuccess()
		{
			if ((DateTime.Now - this.lastFailure).TotalMinutes > 2.0)
			{
				this.failureDelay = 0;
			}
			return true;
		}

		/// <summary>
		/// The decoded serial holds a 3-byte seed, a checksum in byte 3 over bytes 0 to 2 (computed
		/// with byte 3 zeroed) and optional extra bytes. The seed must lie within MinSeed..MaxSeed
		/// on the Step grid: with MinSeed 1000 and Step 7, 1007 passes and 1010 fails.
		/// </summary>
		public bool TryValidateSerial(string serialNumber, SerialNumberInfo serialInfo, out int seed, out byte[] extraData)
		{
			extraData = null;
			seed = -1;
			if (serialNumber == null)
			{
				return false;
			}
			byte[] data = this.DecodeCode(serialNumber, null, serialInfo, new CodeAlgorithm[]{serialInfo.Algorithm});
			if (data == null)
			{
				return this.RegisterFailure();
			}
			if (data.Length < 4)
			{
				return this.RegisterFailure();
			}
			byte checksum = data[3];
			data[3] = 0;
			if (checksum != (StringValidator.btp(data, 0, 3) & 255))
			{
				return this.RegisterFailure();
			}
			if (data.Length > 4)
			{
				extraData = new byte[data.Length - 4];
				Array.Copy(data, 4, extraData, 0, extraData.Length);
			}
			seed = BitConverter.ToInt32(data, 0);
			if (seed > 16777215)
			{
				return this.RegisterFailure();
			}
			if (seed < serialInfo.MinSeed || seed > serialInfo.MaxSeed)
			{
				return this.RegisterFailure();
			}
			if ((seed - serialInfo.MinSeed) % serialInfo.Step != 0)
			{
				return this.RegisterFailure();
			}
			// A valid serial clears the delay at once, whatever the two-minute rule in
			// RegisterSuccess would decide.
			this.failureDelay = 0;
			return this.RegisterSuccess();
		}

		/// <summary>
		/// An extension code must decode to exactly 12 bytes: a 32-bit StringValidator.btn hash of
		/// the limit id, then the value, then a packed date.
		/// </summary>
		public bool TryParseExtension(string code, IExtendableLimit extendable, out int value, out DateTime expires)
		{
			value = 0;
			expires = DateTime.MinValue;
			Guard.blt(code, "code");
			Guard.blt(extendable, "limit");
			Limit limit = extendable as Limit;
			byte[] data = this.DecodeCode(code, limit.License.SerialNumber, limit.License.SerialNumberInfo, new CodeAlgorithm[]{extendable.CodeAlgorithm});
			if (data == null)
			{
				return this.RegisterFailure();
			}
			if (data.Length != 12)
			{
				return this.RegisterFailure();
			}
			if (StringValidator.btn(((Limit)extendable).LimitId) != BitConverter.ToInt32(data, 0))
			{
				return this.RegisterFailure();
			}
			value = BitConverter.ToInt32(data, 4);
			int packedDate = BitConverter.ToInt32(data, 8);
			// Packed date: year 2000 + bits 0 to 9, month bits 10 to 13, day from bit 14. For
			// example 251929 = 25 + (6 << 10) + (15 << 14) gives 15 June 2025.
			DateTime localDate = new DateTime(2000 + (packedDate & 1023), packedDate >> 10 & 15, packedDate >> 14);
			DateTime universalDate = localDate.ToUniversalTime();
			// Going to UTC and adding back the local offset keeps the same calendar date and time,
			// now marked as UTC.
			expires = universalDate.AddTicks(localDate.Ticks - universalDate.Ticks);
			return this.RegisterSuccess();
		}

		/// <summary>
		/// Failures are reported through the static ReportNormalError on ContextDefaults.edc, not
		/// on this context. An expiry date before that context's EffectiveDate rejects the code and
		/// zeroes the value.
		/// </summary>
		public bool ValidateExtensionCode(string code, IExtendableLimit extendable, out int value)
		{
			DateTime expires;
			if (!this.TryParseExtension(code, extendable, out value, out expires))
			{
				ProtectedLicenseContext.ReportNormalError("E_InvalidExtensionCode", extendable, false, Array.Empty<object>());
				return false;
			}
			if (expires != DateTime.MinValue && expires < ContextDefaults.edc.EffectiveDate)
			{
				ProtectedLicenseContext.ReportNormalError("E_ExpiredExtensionCode", extendable, false, Array.Empty<object>());
				value = 0;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Takes the larger of ExtendableValue and ap(), sets the top bit of the low byte and XORs
		/// the other three bytes with 85. A value of 5 becomes {133, 85, 85, 85} before encoding.
		/// </summary>
		public string BuildExtensionCode(IExtendableLimit extendable)
		{
			byte[] data = BitConverter.GetBytes(Math.Max(extendable.ExtendableValue, extendable.ap()));
			data[0] |= 128;
			byte mask = 85;
			data[1] ^= mask;
			data[2] ^= mask;
			data[3] ^= mask;
			return StringValidator.btf(data, extendable.License.SerialNumberInfo.CharacterSet);
		}

		/// <summary>
		/// The code is decoded bound to the license serial first, and then without a serial.
		/// </summary>
		public bool TryValidateActivation(string code, ActivationLimit limit, ActivationProfile profile, string unlockHash, out DateTime expires)
		{
			expires = DateTime.MinValue;
			Guard.blt(code, "code");
			Guard.blt(limit, "limit");
			Guard.blt(profile, "profile");
			byte[] data = this.DecodeCode(code, limit.License.SerialNumber, limit.License.SerialNumberInfo, new CodeAlgorithm[]{limit.CodeAlgorithm});
			if (data == null)
			{
				data = this.DecodeCode(code, null, limit.License.SerialNumberInfo, new CodeAlgorithm[]{limit.CodeAlgorithm});
			}
			if (data == null || data.Length < 6)
			{
				return this.RegisterFailure();
			}
			code = code.ToUpper();
			int referenceId = profile.ReferenceId;
			// Bytes 2 and 3 must repeat bytes 0 and 1 XORed with (255 - ReferenceId), and byte 4
			// must equal the id. With id 3 the mask is 252, so a byte 0 of 0x10 needs a byte 2 of
			// 0xEC.
			if (data[2] != (byte)(data[0] ^ (255 - referenceId)))
			{
				return this.RegisterFailure();
			}
			if (data[3] != (byte)(data[1] ^ (255 - referenceId)))
			{
				return this.RegisterFailure();
			}
			if (data[4] != (byte)referenceId)
			{
				return this.RegisterFailure();
			}
			// Bytes 0 and 1 must equal the low 16 bits of StringValidator.btq over the UTF-8
			// unlock hash. The explicit hash is used when one is given, else the profile's.
			if (BitConverter.ToUInt16(data, 0) != (ushort)StringValidator.btq(Encoding.UTF8.GetBytes((unlockHash == null) ? profile.UnlockHash : unlockHash)))
			{
				return this.RegisterFailure();
			}
			int packedDate = BitConverter.ToInt32(data, 5);
			DateTime localDate = new DateTime(2000 + (packedDate & 1023), packedDate >> 10 & 15, packedDate >> 14);
			DateTime universalDate = localDate.ToUniversalTime();
			expires = universalDate.AddTicks(localDate.Ticks - universalDate.Ticks);
			return this.RegisterSuccess();
		}

		/// <summary>
		/// Builds a 12-byte block: the low 2 bytes of the serial hash, the low 2 bytes of the
		/// profile hash (or of -1 when there is no profile), and 8 bytes of ticks. It encrypts the
		/// block with the key field C and then encodes it.
		/// </summary>
		public string BuildActivationCode(ActivationLimit limit)
		{
			Guard.blt(limit, "limit");
			int serialHash = StringValidator.bto(limit.License.SerialNumber);
			long ticks = this.activationTicks;
			// The ticks are fixed on the first call, so repeated calls on one context give the
			// same code.
			if (ticks == 0L)
			{
				if (ContextDefaults.edc != null)
				{
					this.activationTicks = ContextDefaults.edc.EffectiveDate.Ticks;
				}
				else
				{
					this.activationTicks = this.EffectiveDate.Ticks;
				}
				ticks = this.activationTicks;
			}
			int profileHash = -1;
			if (limit.ActiveProfile != null)
			{
				profileHash = StringValidator.bto(limit.ActiveProfile.Hash);
			}
			byte[] data = new byte[12];
			Array.Copy(BitConverter.GetBytes(serialHash), 0, data, 0, 2);
			Array.Copy(BitConverter.GetBytes(profileHash), 0, data, 2, 2);
			Array.Copy(BitConverter.GetBytes(ticks), 0, data, 4, 8);
			using (Rijndael rijndael = new RijndaelManaged())
			{
				rijndael.IV = new byte[16];
				using (RijndaelManaged keyRijndael = new RijndaelManaged())
				{
					keyRijndael.IV = new byte[16];
					keyRijndael.Key = this.masterKey;
					rijndael.Key = keyRijndael.CreateDecryptor().TransformFinalBlock(this.dataCipherC, 0, this.dataCipherC.Length);
				}
				data = rijndael.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
			}
			// AES pads the 12 bytes to 16. The encoded array is a leading 63, the 16 cipher bytes,
			// and a copy of the first cipher byte at the end, 18 bytes in total.
			byte[] codeBytes = new byte[18];
			codeBytes[0] = 63;
			Array.Copy(data, 0, codeBytes, 1, data.Length);
			Array.Copy(data, 0, codeBytes, 17, 1);
			StringBuilder stringBuilder = new StringBuilder(StringValidator.btd(codeBytes, limit.License.SerialNumberInfo.CharacterSet, -1, 0, codeBytes.Length, true));
			// Dashes are inserted at positions 5, 11, 17 and so on, which gives groups of five:
			// "ABCDEFGHIJKL" becomes "ABCDE-FGHIJ-KL".
			for (int i = 5; i < stringBuilder.Length; i += 6)
			{
				stringBuilder.Insert(i, '-');
			}
			// A dash is added before the code only for a prefix without one. A null prefix adds
			// nothing, because inserting a null string is a no-op.
			if (limit.License.SerialNumberInfo.Prefix != null && limit.License.SerialNumberInfo.Prefix.IndexOf('-') == -1)
			{
				stringBuilder.Insert(0, '-');
			}
			stringBuilder.Insert(0, limit.License.SerialNumberInfo.Prefix);
			this.location = stringBuilder.ToString();
			return stringBuilder.ToString();
		}

		/// <summary>
		/// One call, then up to ServerRetries more, one second apart, but only for an IServerLimit.
		/// It returns the first success or else the first failed result; with 3 retries that is up
		/// to 4 calls.
		/// </summary>
		public ServerResult CallServer(string command, string address, Limit limit, SecureLicense license, LicenseValuesDictionary values, bool background)
		{
			Guard.blt(command, "command");
			Guard.blt(address, "address");
			ServerResult result = this.CallServerOnce(command, address, limit, license, values, background);
			if (!result.Success)
			{
				IServerLimit serverLimit = limit as IServerLimit;
				if (serverLimit == null || serverLimit.ServerRetries <= 0)
				{
					return result;
				}
				for (int i = 0; i < serverLimit.ServerRetries; i++)
				{
					Thread.Sleep(1000);
					ServerResult retryResult = this.CallServerOnce(command, address, limit, license, values, background);
					if (retryResult.Success)
					{
						return retryResult;
					}
				}
			}
			return result;
		}

		private ServerResult CallServerOnce(string command, string address, Limit limit, SecureLicense license, LicenseValuesDictionary values, bool background)
		{
			Uri uri = ב.bwh(address, this);
			_LicenseServer server = new _LicenseServer();
			if (values == null)
			{
				values = new LicenseValuesDictionary();
			}
			// If the caller already supplied a machine profile it is kept, and the computed one is
			// sent under MachineProfile.Absolute.
			if (values["MachineProfile"] == null)
			{
				values["MachineProfile"] = MachineInfo.dzs.px(false, null);
			}
			else
			{
				values["MachineProfile.Absolute"] = MachineInfo.dzs.px(false, null);
			}
			values["LicensedType"] = this.licensedType.FullName;
			values["LicensedAssembly"] = this.licensedType.Assembly.FullName;
			values["LicensedAssemblyName"] = this.licensedType.Assembly.GetName().Name;
			values["LicensedAssemblyVersion"] = this.licensedType.Assembly.GetName().Version.ToString();
			if (this.Options.ecv != DateTime.MinValue)
			{
				values["LicenseTestDate"] = this.Options.ecv.ToString("u");
			}
			AssemblyFileVersionAttribute fileVersion = Attribute.GetCustomAttribute(this.licensedType.Assembly, typeof(AssemblyFileVersionAttribute)) as AssemblyFileVersionAttribute;
			if (fileVersion != null)
			{
				values["LicensedAssemblyFileVersion"] = fileVersion.Version;
			}
			values["IsServiceRequest"] = this.IsServiceRequest.ToString();
			values["IsWebRequest"] = this.IsWebRequest.ToString();
			// Each Options.ecp entry is forwarded with a "Server." prefix on its key.
			foreach (DictionaryEntry entry in this.Options.ecp)
			{
				values["Server." + ((entry.Key != null) ? entry.Key.ToString() : null)] = (entry.Value as string);
			}
			server.Url = uri.ToString();
			server.Proxy = ServerSettings.efb;
			server.AllowAutoRedirect = true;
			server.Timeout = ServerSettings.efd;
			// Turning off Expect100Continue makes the POST send its body at once instead of
			// waiting for a 100-continue reply.
			ServicePointManager.FindServicePoint(server.Url, server.Proxy).Expect100Continue = false;
			// The nonce is fresh per call. A reply starting with byte 255 must carry an RSA
			// signature over it, checked in VerifyServerResponse.
			string nonce = Guid.NewGuid().ToString("N");
			if (this.Options.ecl)
			{
				byte[] nonceBytes = StringValidator.btm(Encoding.UTF8.GetBytes(nonce));
				values["DeveloperMode"] = Convert.ToBase64String(nonceBytes);
				// In ecl mode the nonce is also sent as DeveloperMode, and the 120000 ms default
				// timeout is raised to 600000 (2 minutes to 10).
				if (server.Timeout == 120000)
				{
					server.Timeout = 600000;
				}
			}
			bool success = true;
			bool changed = false;
			Exception error = null;
			LicenseFile serverFile = null;
			SecureLicense serverLicense = null;
			// The reference license is the explicit one, else the limit's license, else the
			// current license. When both a license and a limit are given, the limit must be the
			// license's own entry for that id.
			SecureLicense referenceLicense = (license != null) ? license : ((limit == null) ? this.currentSecureLicense : limit.License);
			if (license != null && limit != null && (object)license.Limits.bfm(limit.LimitId) != (object)limit)
			{
				throw new SecureLicenseException("E_ReferenceLimitMustBeInReferenceLicense");
			}
			try
			{
				byte[] licenseData = null;
				if (referenceLicense != null)
				{
					foreach (object item in referenceLicense.LicenseFile.Licenses)
					{
						this.DecryptLicense((SecureLicense)item);
					}
					// A file with no licenses uploads only the reference license's own text;
					// otherwise the whole file is written through nd.
					if (referenceLicense.LicenseFile.Licenses.Count == 0)
					{
						this.DecryptLicense(referenceLicense);
						licenseData = Encoding.UTF8.GetBytes(referenceLicense.ux());
					}
					else
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							referenceLicense.LicenseFile.nd(memoryStream);
							licenseData = memoryStream.ToArray();
						}
					}
				}
				DelayedLimit delayedLimit = limit as DelayedLimit;
				byte[] response;
				// Only delayed-validation limits dispatch asynchronously, and only while ecq is
				// off. The wait polls every 100 ms and gives up with a failure result once
				// cancelRequested is set.
				if (delayedLimit == null || !delayedLimit.DelayValidation || this.options.ecq)
				{
					response = server.Dispatch(command, licenseData, (referenceLicense == null) ? null : referenceLicense.LicenseId, (limit == null) ? null : limit.LimitId, (referenceLicense == null) ? null : referenceLicense.KeyName, Thread.CurrentThread.CurrentUICulture.ToString(), values.wq(), nonce);
				}
				else
				{
					IAsyncResult asyncResult = server.BeginDispatch(command, licenseData, (referenceLicense == null) ? null : referenceLicense.LicenseId, (limit == null) ? null : limit.LimitId, (referenceLicense == null) ? null : referenceLicense.KeyName, Thread.CurrentThread.CurrentUICulture.Name, values.wq(), nonce, null, null);
					WaitHandle[] waitHandles = new WaitHandle[]{asyncResult.AsyncWaitHandle};
					while (!asyncResult.IsCompleted)
					{
						WaitHandle.WaitAny(waitHandles, 100, false);
						if (this.cancelRequested)
						{
							return new ServerResult(false, null, null, false);
						}
					}
					response = server.EndDispatch(asyncResult);
				}
				if (response == null || response.Length == 0)
				{
					success = false;
				}
				else if (response[0] == 255)
				{
					this.VerifyServerResponse(nonce, response);
				}
				else
				{
					using (MemoryStream responseStream = new MemoryStream(response))
					{
						serverFile = new LicenseFile();
						serverFile.my(responseStream);
					}
					if (serverFile.SaveTo == SaveLocations.OriginalLocation)
					{
						serverFile._location = referenceLicense.LicenseFile.Location;
					}
					// With no save location, the file goes next to the reference license as
					// LicenseId + ".lic", after the 9-character "isolated:" prefix is stripped, or
					// to the path from ב.bwm when the reference has no location.
					if (serverFile._location == null)
					{
						if (referenceLicense.LicenseFile.Location != null)
						{
							string path = referenceLicense.LicenseFile.Location;
							if (path.StartsWith("isolated:"))
							{
								path = path.Substring(9);
							}
							serverFile._location = Path.Combine(Path.GetDirectoryName(path), referenceLicense.LicenseId + ".lic");
						}
						else
						{
							serverFile._location = ב.bwm(referenceLicense.LicenseId + ".lic");
						}
					}
					success = (serverFile.Licenses.Count > 0);
					if (success)
					{
						// The license counts as changed for a __NEWLICENSE flag, for a different
						// file id, or for a file without the reference license. Otherwise the
						// __MODIFIEDATSERVER markers decide.
						if (serverFile.MetaValues["__NEWLICENSE"] == "true")
						{
							changed = true;
							serverFile.MetaValues.Remove("__NEWLICENSE");
						}
						else if (serverFile.Id != referenceLicense.LicenseFile.Id || serverFile.Licenses[referenceLicense.LicenseId] == null)
						{
							changed = true;
						}
						else
						{
							serverLicense = serverFile.Licenses[referenceLicense.LicenseId];
							bool hasModifiedMarker = false;
							bool hasOwnMarker = false;
							string ownMarker = "__MODIFIEDATSERVER." + limit.LimitId;
							foreach (DictionaryEntry entry in serverLicense.MetaValues)
							{
								string key = entry.Key as string;
								// The first 16 characters are compared without regard to case. Any
								// marker other than this limit's own counts as changed; a file
								// with only this limit's marker does not count.
								if (key != null && string.Compare(key, 0, "__MODIFIEDATSERVER", 0, 16, true) == 0)
								{
									hasModifiedMarker = true;
									if (string.Compare(ownMarker, key, true) != 0)
									{
										changed = true;
										break;
									}
									hasOwnMarker = true;
								}
							}
							changed = (changed || (hasModifiedMarker && !hasOwnMarker));
						}
						if (serverLicense != null)
						{
							// wn is called with the marker prefix on the server license before the
							// license is used.
							serverLicense.MetaValues.wn("__MODIFIEDATSERVER");
						}
					}
				}
				if (!success)
				{
					error = new SecureLicenseException("E_InvalidResponseFromServer");
				}
			}
			catch (ThreadAbortException ex)
			{
				success = false;
				throw ex;
			}
			catch (SoapException ex)
			{
				success = false;
				throw ex;
			}
			catch (WebException ex)
			{
				if (this.Options.ecl)
				{
					error = new SecureLicenseException(ex.ToString(), ex, ErrorSeverity.Normal, Array.Empty<object>());
				}
				else
				{
					error = new SecureLicenseException(ex.Message, ex, ErrorSeverity.Normal, Array.Empty<object>());
				}
				success = false;
				throw error;
			}
			catch (Exception ex)
			{
				error = ex;
				success = false;
				throw ex;
			}
			// A changed file is passed through nr and becomes the active license through
			// ApplyServerLicense; an unchanged one only has its licenses unlocked.
			if (changed)
			{
				if (serverFile != null)
				{
					serverFile.nr(this, true);
				}
				this.ApplyServerLicense(serverFile, (serverLicense == null) ? null : serverLicense.LicenseId);
			}
			if (serverLicense != null && serverLicense.MetaValues["__SUCCESSMESSAGE"] != null)
			{
				serverLicense.MetaValues.Remove("__SUCCESSMESSAGE");
			}
			if (!changed && serverFile != null)
			{
				foreach (object item in serverFile.Licenses)
				{
					this.DecryptLicenseIfNeeded((SecureLicense)item);
				}
			}
			return new ServerResult(success, error, serverLicense, changed);
		}

		/// <summary>
		/// Records E_ModifiedOrUnlocked, which also sets hasFailures, and installs the file and
		/// license as active before calling nr on the file. It returns Retry so that the caller
		/// validates again against the new license.
		/// </summary>
		public ValidationResult ApplyServerLicense(LicenseFile file, string licenseId)
		{
			Guard.blt(file, "license");
			this.RecordError("E_ModifiedOrUnlocked", this.currentSecureLicense, null, ErrorSeverity.Low, Array.Empty<object>());
			this.licenseFile = file;
			if (licenseId != null)
			{
				this.activeLicense = file.Licenses[licenseId];
			}
			else
			{
				this.activeLicense = null;
			}
			if (this.activeLicense != null)
			{
				this.checkedLicenses.of(this.activeLicense);
			}
			this.licenseFile.nr(this, false);
			return ValidationResult.Retry;
		}

		/// <summary>
		/// Checks each candidate from GetCandidateCodes against every unlocked license that can be
		/// unlocked by serial. Each miss goes through RegisterFailure, so a long candidate list
		/// adds a growing delay.
		/// </summary>
		public string FindValidSerial()
		{
			try
			{
				foreach (string candidate in this.GetCandidateCodes())
				{
					foreach (object item in this.CurrentSecureLicense.LicenseFile.Licenses)
					{
						SecureLicense secureLicense = (SecureLicense)item;
						int seed;
						byte[] extraData;
						if (!secureLicense.IsStillEncrypted && secureLicense.CanUnlockBySerial && this.TryValidateSerial(candidate, secureLicense.SerialNumberInfo, out seed, out extraData))
						{
							return candidate;
						}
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
		/// Same scan for activation codes against the given profile and unlock hash; a
		/// CryptographicException ends the search with null.
		/// </summary>
		public string FindValidActivationCode(ActivationProfile profile, string hash)
		{
			if (profile == null)
			{
				throw new ArgumentNullException("profile");
			}
			if (hash == null || hash.Length == 0)
			{
				throw new ArgumentNullException("hash");
			}
			try
			{
				foreach (string candidate in this.GetCandidateCodes())
				{
					DateTime expires;
					if (this.TryValidateActivation(candidate, profile.Limit, profile, hash, out expires))
					{
						return candidate;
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
		/// Same scan through ValidateExtensionCode, which reports an error on ContextDefaults.edc
		/// for each candidate that fails.
		/// </summary>
		public string FindValidExtensionCode(IExtendableLimit limit)
		{
			if (limit == null)
			{
				throw new ArgumentNullException("limit");
			}
			try
			{
				foreach (string candidate in this.GetCandidateCodes())
				{
					int value;
					if (this.ValidateExtensionCode(candidate, limit, out value))
					{
						return candidate;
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
		/// Gathers the prefixes of the unlocked licenses and scans each non-empty line of the text
		/// from StringValidator.btw("Text"). The first prefix found in a line starts a candidate
		/// that runs to the next space or tab: "Key: ABC-12345 ok" with prefix "ABC" gives
		/// "ABC-12345".
		/// </summary>
		private List<string> GetCandidateCodes()
		{
			List<string> codes = new List<string>();
			try
			{
				if (this.CurrentSecureLicense == null)
				{
					return codes;
				}
				List<string> prefixes = new List<string>();
				foreach (object item in this.CurrentSecureLicense.LicenseFile.Licenses)
				{
					SecureLicense secureLicense = (SecureLicense)item;
					if (!secureLicense.IsStillEncrypted && secureLicense.SerialNumberInfo.Prefix != null)
					{
						prefixes.Add(secureLicense.SerialNumberInfo.Prefix);
					}
				}
				if (prefixes.Count == 0)
				{
					return codes;
				}
				string text = StringValidator.btw("Text") as string;
				if (text == null || text.Length == 0)
				{
					return codes;
				}
				foreach (string line in text.Split(new char[]{'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
				{
					string candidate = line.Trim();
					foreach (string prefix in prefixes)
					{
						int start = candidate.IndexOf(prefix);
						if (start != -1)
						{
							int end = candidate.IndexOfAny(new char[]{' ', '\t'}, start);
							if (end != -1)
							{
								candidate = candidate.Substring(start, end - start);
							}
							else if (start > 0)
							{
								candidate = candidate.Substring(start);
							}
							codes.Add(candidate);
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

		/// <summary>
		/// Reverses the whole array, then reverses its first (last byte mod (length - 2)) bytes
		/// again.
		/// </summary>
		private byte[] DecodeSimple(byte[] data, ProtectedLicenseContext context)
		{
			Array.Reverse(data);
			Array.Reverse(data, 0, data[data.Length - 1] % (data.Length - 2));
			return data;
		}

		/// <summary>
		/// XORs the data with the 32-byte key field A, cycling through the key. There is only one
		/// round, so the position step after it has no effect, and running the method twice
		/// restores the input.
		/// </summary>
		private byte[] DecodeBasic(byte[] data, ProtectedLicenseContext context)
		{
			int position = 0;
			byte[] key;
			using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
			{
				rijndaelManaged.IV = new byte[16];
				rijndaelManaged.Key = this.masterKey;
				key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
			}
			int rounds = 1;
			for (int round = 0; round < rounds; round++)
			{
				for (int i = 0; i < data.Length; i++)
				{
					data[i] ^= key[position++];
					if (position == key.Length)
					{
						position = 0;
					}
				}
				if (key.Length % data.Length == 0)
				{
					position++;
				}
			}
			Array.Clear(key, 0, key.Length);
			return data;
		}

		/// <summary>
		/// Plain AES decryption with the key field A and a zero IV. Input that is not whole blocks,
		/// or that has bad padding, throws, and DecodeCode turns that into null.
		/// </summary>
		private byte[] DecodeAdvanced(byte[] data, ProtectedLicenseContext context)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (Rijndael rijndael = new RijndaelManaged())
				{
					using (RijndaelManaged keyRijndael = new RijndaelManaged())
					{
						keyRijndael.IV = new byte[16];
						keyRijndael.Key = this.masterKey;
						rijndael.Key = keyRijndael.CreateDecryptor().TransformFinalBlock(this.dataCipherA, 0, this.dataCipherA.Length);
					}
					rijndael.IV = new byte[16];
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cryptoStream.Write(data, 0, data.Length);
						cryptoStream.Flush();
						cryptoStream.FlushFinalBlock();
						memoryStream.Flush();
						rijndael.Clear();
						cryptoStream.Clear();
					}
					return memoryStream.ToArray();
				}
			}
		}

		/// <summary>
		/// XORs the data with the key field B at index i mod 31, so the last key byte is never
		/// used. The body drops the first and last two bytes, and the first and last bytes form a
		/// two-byte mask.
		/// </summary>
		private byte[] DecodeSerialNumber(byte[] data, ProtectedLicenseContext context)
		{
			byte[] key;
			using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
			{
				rijndaelManaged.IV = new byte[16];
				rijndaelManaged.Key = this.masterKey;
				key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(this.dataCipherB, 0, this.dataCipherB.Length);
			}
			for (int i = 0; i < data.Length; i++)
			{
				data[i] ^= key[i % (key.Length - 1)];
			}
			Array.Clear(key, 0, key.Length);
			byte[] mask = new byte[2];
			byte[] result = new byte[data.Length - 3];
			Array.Copy(data, 1, result, 0, result.Length);
			mask[1] = data[0];
			mask[0] = data[data.Length - 1];
			// The second-to-last byte gives the start index in the mask: 255 means 1, and values
			// above 2 return the whole XORed array instead of the body.
			int position = (int)data[data.Length - 2];
			if (position == 255)
			{
				position = mask.Length - 1;
			}
			if (position < 0 || position > mask.Length)
			{
				return data;
			}
			// Ten passes XOR the body from its last byte backward with the two mask bytes in turn.
			// When the body length is even, each pass moves the start one step further along.
			for (int round = 0; round < 10; round++)
			{
				if (position == -1)
				{
					position = mask.Length - 1;
				}
				for (int k = result.Length - 1; k >= 0; k--)
				{
					result[k] ^= mask[position--];
					if (position == -1)
					{
						position = mask.Length - 1;
					}
				}
				if ((data.Length - 3) % mask.Length == 0)
				{
					position--;
				}
			}
			return result;
		}

		/// <summary>
		/// AES decryption with the key field C and a zero IV, the same key BuildActivationCode
		/// encrypts with.
		/// </summary>
		private byte[] DecodeActivationCode(byte[] data, ProtectedLicenseContext context)
		{
			using (Rijndael rijndael = new RijndaelManaged())
			{
				using (RijndaelManaged keyRijndael = new RijndaelManaged())
				{
					keyRijndael.IV = new byte[16];
					keyRijndael.Key = this.masterKey;
					rijndael.Key = keyRijndael.CreateDecryptor().TransformFinalBlock(this.dataCipherC, 0, this.dataCipherC.Length);
				}
				rijndael.IV = new byte[16];
				return rijndael.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Licenses and license files whose life ends with this context's Dispose, apart from those
		/// tied to primaryLicense.
		/// </summary>
		private readonly ArrayList registered = new ArrayList();

		private static readonly byte[] keyPrefix = new byte[]
		{
			88,
			76,
			75
		};

		private static readonly Version currentVersion = new Version(3, 0);

		public static readonly Version ProtocolVersion = ProtectedLicenseContext.currentVersion;

		private readonly LicenseContext innerContext;

		/// <summary>
		/// License set by SetCurrentLicense. Dispose keeps it and its file, and ScriptInjector only
		/// emits HTML when its own license is this one.
		/// </summary>
		private SecureLicense primaryLicense;

		/// <summary>
		/// Set by ApplyServerLicense and cleared on each AttachLicense.
		/// </summary>
		internal SecureLicense activeLicense;

		internal LicenseFile licenseFile;

		private ValidationRecord licenseRecord;

		private Page cachedPage;

		private HttpContext cachedHttpContext;

		/// <summary>
		/// Plain 16-byte tag from the key blob; every valid license signature ends with its Base64
		/// form.
		/// </summary>
		private readonly byte[] signatureTag;

		private SuperFormTheme superFormTheme;

		private string instanceId = Guid.NewGuid().ToString("N");

		private int webRequestState;

		private int serviceRequestState;

		/// <summary>
		/// The fields from here to publicKeyCipher hold AES ciphertext under masterKey with a zero
		/// IV, 48 bytes for each 32-byte field, and are only decrypted for the moment they are
		/// used.
		/// </summary>
		private readonly byte[] signingModulus;

		public readonly byte[] dataCipherA;

		private readonly byte[] dataCipherB;

		private readonly byte[] dataCipherC;

		private readonly byte[] publicKeyCipher;

		/// <summary>
		/// Random 32-byte key made in the full constructor, and null on contexts from the light
		/// constructor.
		/// </summary>
		public readonly byte[] masterKey;

		private bool isTemporary;

		private bool isFirstPass;

		private bool hasAccessed;

		private bool hasSigned;

		private bool isDirty;

		private object instance;

		private Type licensedType;

		private LicenseRequest options;

		private ProductInfo settings;

		private string assemblyName;

		private Hashtable valueBag = new Hashtable();

		private ValidationRecordCollection validationRecords = new ValidationRecordCollection();

		private ValidationRecord lastRecord;

		private SecureLicense currentSecureLicense;

		private bool hasFailures;

		private bool cancelRequested;

		private int validationMode;

		[ThreadStatic]
		private static ProtectedLicenseContext current;

		private StackTrace creationStack;

		private Hashtable scriptInjectors;

		private IntPtr[] nativeHandles = new IntPtr[10];

		private Thread failureThread;

		private Hashtable delayedWorkers;

		private ArrayList activeChecks = new ArrayList();

		private SecureLicenseCollection checkedLicenses = new SecureLicenseCollection();

		/// <summary>
		/// Milliseconds DecodeCode sleeps before each decode, raised by RegisterFailure and reset
		/// on success.
		/// </summary>
		private int failureDelay;

		private DateTime lastFailure;

		/// <summary>
		/// Zero until BuildActivationCode fixes it from an EffectiveDate.
		/// </summary>
		private long activationTicks;

		internal string location;

		private static readonly byte[] rsaExponent = new byte[]
		{
			1,
			0,
			1
		};

		/// <summary>
		/// Holds one pending HTML injection for a page and emits it at most once, during Init or
		/// Load, or at PreRender as a fallback.
		/// </summary>
		private sealed class ScriptInjector
		{
			/// <summary>
			/// Fallback when neither Init nor Load wrote the HTML: it is written straight into the
			/// response at PreRender.
			/// </summary>
			public void OnPreRender(object sender, EventArgs e)
			{
				if (this.written)
				{
					return;
				}
				this.written = true;
				this.Context.GetHttpContext().Response.Write(this.Html);
			}

			/// <summary>
			/// Handles both Init and Load. It does nothing unless the context's primary license is
			/// this injector's license, so HTML queued for a license that is no longer primary is
			/// dropped.
			/// </summary>
			public void OnPageLoad(object sender, EventArgs e)
			{
				if ((object)this.Context.primaryLicense != (object)this.License || this.written)
				{
					return;
				}
				Control control = this.Anchor;
				ScriptPlacement placement = this.Placement;
				// Placement aco needs an anchor with a parent; without one it falls back to
				// placement ach.
				if (placement == ScriptPlacement.aco && (control == null || control is Page || control.Parent == null))
				{
					placement = ScriptPlacement.ach;
				}
				// Forced output replaces the whole response with a minimal page containing the
				// HTML and ends it. Response.End stops the request, so the switch below is not
				// reached. An unbuffered response records an error and throws
				// NotSupportedException.
				if (this.ForceBuffered)
				{
					HttpContext httpContext = this.Context.GetHttpContext();
					if (!httpContext.Response.Buffer)
					{
						this.Context.RecordNormalError("E_AspNetNotBuffered", null, Array.Empty<object>());
						throw new NotSupportedException();
					}
					httpContext.Response.Clear();
					httpContext.Response.Write("<html><body>");
					httpContext.Response.Write(this.Html);
					httpContext.Response.Write("</body></html>");
					httpContext.Response.End();
				}
				switch (placement)
				{
				case ScriptPlacement.Default:
					// The "XSLB:" + HtmlId key means that a second registration with the same id
					// on the same page is ignored by ClientScript.
					this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "XSLB:" + this.HtmlId, this.Html, false);
					break;
				case ScriptPlacement.ach:
					this.Page.ClientScript.RegisterStartupScript(typeof(Page), "XSLB:" + this.HtmlId, this.Html);
					break;
				case ScriptPlacement.aco:
					if (control == null || control is Page || control.Parent == null)
					{
						this.Page.Controls.Add(new LiteralControl(this.Html));
					}
					else
					{
						// The literal is placed right after the anchor among its parent's
						// children.
						control.Parent.Controls.AddAt(control.Parent.Controls.IndexOf(control) + 1, new LiteralControl(this.Html));
					}
					break;
				}
				this.written = true;
			}

			public Control Anchor;

			public ScriptPlacement Placement;

			public string Html;

			public string HtmlId;

			public SecureLicense License;

			public ProtectedLicenseContext Context;

			public bool ForceBuffered;

			private bool written;

			public Page Page;
		}

		/// <summary>
		/// Runs one delayed limit on its own thread. The last worker to finish reports the outcome,
		/// detaches the context from the license and disposes it.
		/// </summary>
		private sealed class DelayedValidationWorker
		{
			public void Run()
			{
				try
				{
					// Empty lock: it blocks until StartDelayedThreads has started every worker and
					// released the context lock.
					lock (this.Owner)
					{
					}
					// Any result other than Valid, and any exception, is recorded on the owner,
					// with normal or high severity.
					if (this.Limit.ai(this.Owner) != ValidationResult.Valid)
					{
						this.Owner.RecordError("E_DelayedFailed", this.Limit, null, ErrorSeverity.Normal, Array.Empty<object>());
					}
				}
				catch (Exception ex)
				{
					this.Owner.RecordError("E_DelayedFailed", this.Limit, ex, ErrorSeverity.High, Array.Empty<object>());
				}
				finally
				{
					lock (this.Owner)
					{
						SecureLicense license = this.Owner.currentSecureLicense;
						this.Owner.delayedWorkers.Remove(this.Limit.LimitId);
						// Only the last worker takes this branch. No failures and no grouping
						// record lead to vd and the age notification; otherwise agc is sent with
						// the grouping record.
						if (this.Owner.delayedWorkers.Count == 0)
						{
							if (!this.Owner.hasFailures && this.Owner.licenseRecord == null)
							{
								this.Limit.License.vd(this.Owner, false);
								ContextDefaults.age(this.Owner, new LicenseNotification(this.Owner));
							}
							else
							{
								ContextDefaults.agc(this.Owner, new LicenseNotification(this.Limit.License, this.Owner, this.Owner.licenseRecord));
								// By now the worker table is empty, so this call finds no workers
								// to wait for or abort.
								this.Owner.WaitForDelayed(10000, this.Owner.lastRecord, this.Limit);
							}
							if (license != null)
							{
								lock (ContextDefaults.afv)
								{
									license.rz.Remove(this.Owner);
								}
							}
							this.Owner.Dispose();
						}
					}
				}
			}

			public DelayedLimit Limit;

			public Thread Thread;

			public ProtectedLicenseContext Owner;
		}
	}
}
