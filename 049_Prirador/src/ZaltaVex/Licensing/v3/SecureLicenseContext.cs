/*
 * Wraps the ambient LicenseContext and holds the per-validation state for one licensed type. The
 * main constructor unpacks key material from an assembly attribute and checks its RSA signature
 * against a public key read from the low bits of an embedded image. It then keeps every recovered
 * secret AES-encrypted under a random per-instance session key. Other methods decrypt those
 * secrets briefly to check license signatures, decode serial, extension and activation codes,
 * build activation codes and exchange license files with a server. Errors become
 * ValidationRecords, nested under a single summary record. Delayed limits run on background
 * threads, and the last one to finish disposes the context.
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
	/// <summary>
	/// Not exposed to COM. Each instance must be built by the unpacking constructor before
	/// sessionKey and the encrypted* fields hold anything. If unpacking stops early, these fields
	/// stay null.
	/// </summary>
	[ComVisible(false)]
	internal sealed class SecureLicenseContext : LicenseContext, IDisposable
	{
		/// <summary>
		/// Prefix that the unpacked key data must start with. On any byte mismatch the constructor
		/// stops quietly.
		/// </summary>
		private static readonly byte[] HeaderMagic;
		private static readonly Version CurrentVersion;
		/// <summary>
		/// Key data is unpacked only when its packed version equals this value, which the static
		/// constructor sets to CurrentVersion.
		/// </summary>
		public static readonly Version SupportedVersion;
		/// <summary>
		/// Public exponent given to every RSA key that CreateRsaProvider builds. Only the modulus
		/// differs between keys.
		/// </summary>
		private static readonly byte[] RsaExponent;

		/// <summary>
		/// ThreadStatic, so each thread sees its own value. The lock in the Current setter does not
		/// share the value across threads.
		/// </summary>
		[ThreadStatic]
		private static SecureLicenseContext current;

		/// <summary>
		/// Every call that is not about licensing goes here: UsageMode, saved license keys and
		/// GetService.
		/// </summary>
		private readonly LicenseContext innerContext;
		/// <summary>
		/// Holds the licenses and license files passed to AddLicense and AddLicenseFile, without
		/// duplicates. Dispose walks this list to reset caches and dispose what the context owns.
		/// </summary>
		private readonly ArrayList ownedObjects = new ArrayList();
		/// <summary>
		/// Set only by SetCurrentLicense. Dispose skips this license and its source file, and
		/// PageRegistration renders only while this still matches its license.
		/// </summary>
		private SecureLicense activeLicense;
		/// <summary>
		/// Set by ApplyLicenseFile from a server response and cleared by SetLicense.
		/// </summary>
		internal SecureLicense childLicense;
		internal LicenseFile licenseFile;
		/// <summary>
		/// Summary record for the license under validation. Once it is set, AddValidationRecord
		/// files every later record under it instead of at the top level.
		/// </summary>
		private ValidationRecord failureRecord;
		private Page cachedPage;
		private HttpContext cachedHttpContext;
		/// <summary>
		/// Sixteen bytes from the unpacked key block. CheckLicense requires each license signature
		/// to end with their Base64 form, which is 24 characters.
		/// </summary>
		private readonly byte[] signatureSuffix;
		private SuperFormTheme theme;
		/// <summary>
		/// Modulus used to check license signatures and server responses. It is held AES-encrypted
		/// under sessionKey with an all-zero IV and decrypted only inside CreateRsaProvider.
		/// </summary>
		private readonly byte[] encryptedModulus;
		public readonly byte[] encryptedCipher;
		private readonly byte[] encryptedSerialKey;
		private readonly byte[] encryptedActivationKey;
		private readonly byte[] encryptedPublicKey;
		/// <summary>
		/// Random 32-byte AES key made per instance. It stays null when the constructor returns
		/// before unpacking, and LoadLicenseKey checks for that.
		/// </summary>
		public readonly byte[] sessionKey;
		private string instanceId = Guid.NewGuid().ToString("N");
		/// <summary>
		/// Lazily cached tri-state: 0 not yet computed, 1 true, 2 false. serviceRequestState uses
		/// the same coding.
		/// </summary>
		private int webRequestState;
		private int serviceRequestState;
		private Hashtable metadata = new Hashtable();
		private bool isRestricted;
		private bool isLocked;
		private bool hasFailed;
		private bool hasWarning;
		private bool isPending;
		private object contextObject;
		private Type licensedType;
		private LicenseOptions options;
		private LicenseReader provider;
		private string assemblyName;
		private ValidationRecordCollection records = new ValidationRecordCollection();
		private ValidationRecord lastRecord;
		private SecureLicense currentLicense;
		private bool hasValidationError;
		private bool isCancelled;
		private int retryLimit;
		private StackTrace creationStack;
		private Hashtable pageRegistrations;
		/// <summary>
		/// Ten slots, of which DetectDebugger fills the first four: two module handles and two
		/// resolved export addresses.
		/// </summary>
		private IntPtr[] nativeHandles = new IntPtr[10];
		private Thread failureReportThread;
		private Hashtable delayedValidations;
		private ArrayList pendingRequests = new ArrayList();
		private SecureLicenseCollection validatedLicenses = new SecureLicenseCollection();
		/// <summary>
		/// Back-off counter stepped by RegisterFailure and reset by TryParseSerial or by
		/// RegisterSuccess after a quiet period.
		/// </summary>
		private int failureDelay;
		private DateTime lastFailureTime;
		/// <summary>
		/// Fixed by the first BuildActivationCode call. Later calls in this context reuse it, so
		/// the same limit yields the same code.
		/// </summary>
		private long activationTicks;
		internal string lastActivationCode;

		static SecureLicenseContext()
		{
			HeaderMagic = new byte[]
			{
				88,
				76,
				75
			};
			CurrentVersion = new Version(3, 0);
			SupportedVersion = CurrentVersion;
			RsaExponent = new byte[]
			{
				1,
				0,
				1
			};
		}

		/// <summary>
		/// Lightweight context bound to one license. It inherits the licensed type and context
		/// object from childContext, or else from the provider's active context. With neither, it
		/// uses SecureLicense and the license itself. No key material is unpacked, so sessionKey
		/// stays null here.
		/// </summary>
		internal SecureLicenseContext(SecureLicense license, SecureLicenseContext childContext)
		{
			// When ArgumentGuard.ᚋ() is false, the instance is left with a null innerContext, a
			// null licensedType and no current license.
			if (!ArgumentGuard.ᚋ())
			{
				return;
			}
			innerContext = LicenseManager.CurrentContext;
			if (childContext == null)
			{
				childContext = SecureLicenseProvider.ActiveContext;
			}

			if (childContext != null)
			{
				licensedType = childContext.licensedType;
				contextObject = childContext.contextObject;
			}
			else
			{
				licensedType = typeof(SecureLicense);
				contextObject = license;
			}

			currentLicense = license;
		}

		/// <summary>
		/// Main constructor. It records the caller's context, type, instance, options and creation
		/// stack, then unpacks key material. The key data is laid out as magic, version, 128-byte
		/// signature, 32-byte encrypted IV, payload length and payload. Unpacking returns silently
		/// on a magic or version mismatch and throws when the key text is missing or the payload
		/// signature fails.
		/// </summary>
		internal SecureLicenseContext(LicenseContext context, Type type, object instance, LicenseOptions licenseOptions, StackTrace stack)
		{
			ArgumentGuard.ᚋ();
			innerContext = context;
			licensedType = type;
			contextObject = instance;
			options = licenseOptions;
			creationStack = stack;
			// A null type is inferred from the instance. When both are null, nothing is unpacked.
			if (licensedType == null && instance != null)
			{
				licensedType = instance.GetType();
			}

			if (licensedType != null)
			{
				// The ProtectionAttribute's awr text wins. Only when that attribute is absent is
				// the Feature string of the other assembly attribute used.
				ProtectionAttribute protection = Attribute.GetCustomAttribute(licensedType.Assembly, typeof(ProtectionAttribute)) as ProtectionAttribute;
				string text = null;
				if (protection == null)
				{
					ObfuscationAttribute obfuscationAttribute = (ObfuscationAttribute)Attribute.GetCustomAttribute(licensedType.Assembly, typeof(ObfuscationAttribute));
					if (obfuscationAttribute != null)
					{
						text = obfuscationAttribute.Feature;
					}
				}
				else
				{
					text = protection.awr;
				}

				byte[] keyData;
				if (text != null)
				{
					// Turns the attribute text into raw key bytes through CodeCodec. Every offset
					// below indexes into keyData.
					keyData = CodeCodec.ᚉ(CodeCodec.ᚅ(text, "7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X"));
				}
				else
				{
					ErrorSeverity errorSeverity = ErrorSeverity.Catastrophic;
					object[] array2 = new object[1];
					array2[0] = type.Assembly;
					// No key text at all counts as a catastrophic setup error and names the
					// assembly in the message.
					throw new SecureLicenseException("E_MissingPublicKey", null, errorSeverity, array2);
				}

				int offset = 0;
				while (offset < HeaderMagic.Length)
				{
					if (keyData[offset] != HeaderMagic[offset])
					{
						return;
					}

					offset++;
				}

				// The version is read as a little-endian Int32 with the major part in the high 16
				// bits and the minor part in the low 16. For example, 0x00030000 gives 3.0, the
				// only accepted value.
				int versionValue = BitConverter.ToInt32(keyData, offset);
				offset += 4;
				Version other = new Version(versionValue >> 16, (int)((ushort)versionValue));
				if (other != SupportedVersion)
				{
					return;
				}

				// The signature does two jobs. Its first 16 bytes are the AES IV and its next 32
				// bytes the AES key that decrypt the following 32-byte block into payloadIv. All
				// 128 bytes are then used as the RSA signature over the still-encrypted payload.
				byte[] signature = new byte[128];
				CopyBlock(keyData, signature, ref offset);
				byte[] payloadIv;
				RijndaelManaged rijndaelManaged = new RijndaelManaged();
				try
				{
					byte[] buffer = new byte[16];
					Buffer.BlockCopy(signature, 0, buffer, 0, buffer.Length);
					rijndaelManaged.IV = buffer;
					buffer = new byte[32];
					Buffer.BlockCopy(signature, rijndaelManaged.IV.Length, buffer, 0, buffer.Length);
					rijndaelManaged.Key = buffer;
					buffer = new byte[32];
					CopyBlock(keyData, buffer, ref offset);
					payloadIv = rijndaelManaged.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length);
				}
				finally
				{
					((IDisposable)rijndaelManaged).Dispose();
				}

				// The payload AES key is 32 bytes taken from offset 128 of a second embedded
				// image's data.
				byte[] payloadKey = new byte[32];
				Buffer.BlockCopy(EmbeddedImages.Image12Data, 128, payloadKey, 0, payloadKey.Length);
				// Int32 length prefix followed by that many encrypted payload bytes.
				byte[] payload = new byte[BitConverter.ToInt32(keyData, offset)];
				offset += 4;
				CopyBlock(keyData, payload, ref offset);
				byte[] publicKey = null;
				// The public key hides in the least significant bits of the pixel bytes. The first
				// two hidden bytes give its Int16 length, and reading the key continues from where
				// that length ended.
				using (MemoryStream stream = new MemoryStream(EmbeddedImages.Image01Data))
				{
					Bitmap bitmap = Image.FromStream(stream) as Bitmap;
					try
					{
						// Format32bppArgb fixes four bytes per pixel, which is what the
						// every-fourth-byte skip in ReadHiddenByte relies on.
						BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
						byte[] pixels = new byte[bitmapData.Stride * bitmapData.Height];
						Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
						byte[] lengthBytes = new byte[2];
						int start = ReadHiddenBytes(lengthBytes, pixels, 0);
						publicKey = new byte[BitConverter.ToInt16(lengthBytes, 0)];
						ReadHiddenBytes(publicKey, pixels, start);
						bitmap.UnlockBits(bitmapData);
					}
					finally
					{
						if (bitmap != null)
						{
							((IDisposable)bitmap).Dispose();
						}
					}
				}

				// The payload is accepted only if its SHA-1 hash verifies against the signature
				// under the hidden public key. It is decrypted only after that check passes.
				RSACryptoServiceProvider rsacryptoServiceProvider = CreateRsaProvider(publicKey, false);
				try
				{
					if (!VerifySignature(rsacryptoServiceProvider, payload, signature))
					{
						// Clears both secrets before throwing, so a failed check leaves no
						// plaintext key behind.
						Array.Clear(payload, 0, payload.Length);
						Array.Clear(publicKey, 0, publicKey.Length);
						throw new SecureLicenseException("E_InvalidPublicKey");
					}
				}
				finally
				{
					// Errors from disposing the provider are swallowed, and reported only when
					// options.ᚆ is set.
					try
					{
						((IDisposable)rsacryptoServiceProvider).Dispose();
					}
					catch (Exception e2)
					{
						if (options != null && options.ᚆ)
						{
							ReportError("E_UnexpectedValidate", this, e2, ErrorSeverity.High, new object[0]);
						}
					}
				}

				// Decrypts the verified payload with the IV recovered from the signature and the
				// key from the image. Both are cleared once assigned.
				Rijndael rijndael = new RijndaelManaged();
				try
				{
					rijndael.IV = payloadIv;
					rijndael.Key = payloadKey;
					Array.Clear(payloadIv, 0, payloadIv.Length);
					Array.Clear(payloadKey, 0, payloadKey.Length);
					payload = rijndael.CreateDecryptor().TransformFinalBlock(payload, 0, payload.Length);
				}
				finally
				{
					((IDisposable)rijndael).Dispose();
				}

				// The decrypted payload starts with an Int16 length L, followed by L bytes of DES
				// ciphertext, then an 8-byte DES key and an 8-byte DES IV. Setting the offset to
				// L+2 skips the ciphertext. For example, with L=160 the key is read from bytes 162
				// to 169 and the IV from 170 to 177.
				byte[] keyBlock = new byte[BitConverter.ToInt16(payload, 0)];
				offset = keyBlock.Length + 2;
				DESCryptoServiceProvider descryptoServiceProvider = new DESCryptoServiceProvider();
				try
				{
					byte[] desBuffer = new byte[8];
					CopyBlock(payload, desBuffer, ref offset);
					descryptoServiceProvider.Key = desBuffer;
					desBuffer = new byte[8];
					CopyBlock(payload, desBuffer, ref offset);
					descryptoServiceProvider.IV = desBuffer;
					// DES decrypts the L ciphertext bytes at offset 2. The result is reversed in
					// full before its fields are read, so the offsets below apply to the reversed
					// block.
					keyBlock = descryptoServiceProvider.CreateDecryptor().TransformFinalBlock(payload, 2, keyBlock.Length);
					Array.Clear(keyData, 0, keyData.Length);
					Array.Clear(payload, 0, payload.Length);
					Array.Reverse(keyBlock, 0, keyBlock.Length);
					// Layout of the reversed block: 32 skipped bytes, then a 16-byte signature
					// suffix, a 32-byte cipher key, a 32-byte serial key and a 32-byte activation
					// key ending at 143. One byte is skipped, then a length byte at 145 and the
					// modulus from 146.
					offset = 32;
					signatureSuffix = new byte[16];
					CopyBlock(keyBlock, signatureSuffix, ref offset);
					encryptedCipher = new byte[32];
					CopyBlock(keyBlock, encryptedCipher, ref offset);
					encryptedSerialKey = new byte[32];
					CopyBlock(keyBlock, encryptedSerialKey, ref offset);
					encryptedActivationKey = new byte[32];
					CopyBlock(keyBlock, encryptedActivationKey, ref offset);
					offset++;
					// The length byte counts 8-byte units. For example, a value of 16 gives a
					// 128-byte modulus.
					int modulusLength = keyBlock[offset++] << 3;
					encryptedModulus = new byte[modulusLength];
					CopyBlock(keyBlock, encryptedModulus, ref offset);
					Array.Clear(keyBlock, 0, keyBlock.Length);
					// Each recovered secret is AES-encrypted under the new random sessionKey with
					// an all-zero IV, and its plaintext array is cleared. From here on, decryption
					// always uses that same key and IV.
					RNGCryptoServiceProvider rngcryptoServiceProvider = new RNGCryptoServiceProvider();
					sessionKey = new byte[32];
					rngcryptoServiceProvider.GetBytes(sessionKey);
					RijndaelManaged rijndaelManaged2 = new RijndaelManaged();
					try
					{
						byte[] plain;
						rijndaelManaged2.IV = new byte[16];
						rijndaelManaged2.Key = sessionKey;
						plain = encryptedCipher;
						encryptedCipher = rijndaelManaged2.CreateEncryptor().TransformFinalBlock(encryptedCipher, 0, encryptedCipher.Length);
						Array.Clear(plain, 0, plain.Length);
						plain = encryptedSerialKey;
						encryptedSerialKey = rijndaelManaged2.CreateEncryptor().TransformFinalBlock(encryptedSerialKey, 0, encryptedSerialKey.Length);
						Array.Clear(plain, 0, plain.Length);
						plain = encryptedActivationKey;
						encryptedActivationKey = rijndaelManaged2.CreateEncryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
						Array.Clear(plain, 0, plain.Length);
						plain = encryptedModulus;
						encryptedModulus = rijndaelManaged2.CreateEncryptor().TransformFinalBlock(encryptedModulus, 0, encryptedModulus.Length);
						Array.Clear(plain, 0, plain.Length);
						encryptedPublicKey = rijndaelManaged2.CreateEncryptor().TransformFinalBlock(publicKey, 0, publicKey.Length);
						Array.Clear(publicKey, 0, publicKey.Length);
					}
					finally
					{
						((IDisposable)rijndaelManaged2).Dispose();
					}
				}
				finally
				{
					// Clear releases the DES key state even when one of the copies above throws.
					descryptoServiceProvider.Clear();
				}
			}
		}

		/// <summary>
		/// Copies exactly target.Length bytes from source at offset and advances offset by that
		/// amount. If source is too short, Buffer.BlockCopy throws.
		/// </summary>
		private static void CopyBlock(byte[] source, byte[] target, ref int offset)
		{
			Buffer.BlockCopy(source, offset, target, 0, target.Length);
			offset += target.Length;
		}

		/// <summary>
		/// Builds one byte from the lowest bit of eight pixel bytes, least significant bit first.
		/// Any offset where offset % 4 == 3 is skipped, which is the fourth byte of each 32-bit
		/// pixel. Starting at 0, it reads offsets 0, 1, 2, 4, 5, 6, 8 and 9 and leaves offset at
		/// 10.
		/// </summary>
		private static byte ReadHiddenByte(byte[] pixels, ref int offset)
		{
			byte value = 0;
			int bit = 0;
			while (bit < 8)
			{
				if (offset % 4 == 3)
				{
					offset++;
				}

				value |= (byte)((int)((byte)(pixels[offset] & 1)) << bit);
				bit++;
				offset++;
			}
			return value;
		}

		/// <summary>
		/// Fills buffer one hidden byte at a time. It returns the offset after the last one, so a
		/// second read can continue from there.
		/// </summary>
		private static int ReadHiddenBytes(byte[] buffer, byte[] pixels, int offset)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				buffer[i] = ReadHiddenByte(pixels, ref offset);
			}
			return offset;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the disposing path does work, so the finalizer does nothing. Licenses and files
		/// that this context holds are reset, and all of them are disposed except the active
		/// license and that license's source file, which may still be in use.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposing)
			{
				return;
			}

			validatedLicenses.Clear();

			foreach (object obj in ownedObjects)
			{
				SecureLicense secureLicense = obj as SecureLicense;
				if (secureLicense != null)
				{
					secureLicense.ResetCache();
					if (secureLicense != activeLicense)
					{
						secureLicense.Dispose();
					}
					continue;
				}

				LicenseFile file = obj as LicenseFile;
				if (file != null)
				{
					// Each license in the file has its cache reset, even when the file itself is
					// kept.
					foreach (object obj2 in file.i_)
					{
						SecureLicense secureLicense2 = (SecureLicense)obj2;
						secureLicense2.ResetCache();
					}

					if (activeLicense != null && activeLicense.SourceFile == file)
					{
						continue;
					}

					file.Dispose();
				}
			}
		}

		~SecureLicenseContext()
		{
			Dispose(false);
		}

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
				return innerContext.UsageMode;
			}
		}

		public bool IsWebRequest
		{
			get
			{
				// Reads ConfigValueParser.hs_ once per instance and keeps the result in
				// webRequestState.
				if (webRequestState == 0)
				{
					webRequestState = (ConfigValueParser.hs_ ? 1 : 2);
				}

				return webRequestState == 1;
			}
		}

		public bool HostedByWebService
		{
			get
			{
				return contextObject is WebService;
			}
		}

		public bool IsServiceRequest
		{
			get
			{
				if (serviceRequestState == 0)
				{
					serviceRequestState = (ConfigValueParser.ht_ ? 1 : 2);
				}

				return serviceRequestState == 1;
			}
		}

		/// <summary>
		/// Web and service requests are never skipped. Elsewhere the result is the negation of
		/// Options.ᚏ.
		/// </summary>
		public bool IsLicenseCheckSkipped
		{
			get
			{
				if (IsServiceRequest || IsWebRequest)
				{
					return false;
				}

				return !Options.ᚏ;
			}
		}

		public Hashtable Metadata
		{
			get
			{
				return metadata;
			}
		}

		internal bool IsRestricted
		{
			get
			{
				return isRestricted;
			}
			set
			{
				isRestricted = value;
			}
		}

		public bool IsLocked
		{
			get
			{
				return isLocked;
			}
			set
			{
				isLocked = value;
			}
		}

		public bool HasFailed
		{
			get
			{
				return hasFailed;
			}
			set
			{
				// The setter ORs, so once true the flag stays true. Assigning false has no effect.
				// HasWarning works the same way.
				hasFailed |= value;
			}
		}

		public bool HasWarning
		{
			get
			{
				return hasWarning;
			}
			set
			{
				hasWarning |= value;
			}
		}

		public bool IsPending
		{
			get
			{
				return isPending;
			}
			set
			{
				isPending = value;
			}
		}

		public object ContextObject
		{
			get
			{
				return contextObject;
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
		/// When no options were given, a default LicenseOptions is created on first use and
		/// initialised with qi() before it is returned.
		/// </summary>
		public LicenseOptions Options
		{
			get
			{
				if (options == null)
				{
					options = new LicenseOptions();
					options.qi();
				}
				return options;
			}
		}

		/// <summary>
		/// Resolved once per context. Options.aws comes first. Otherwise LicenseFactory.ᚁ picks a
		/// reader for the licensed type, and it is stored back into the options for any other user
		/// of them.
		/// </summary>
		public LicenseReader Provider
		{
			get
			{
				if (provider == null)
				{
					provider = Options.aws;
					if (provider == null)
					{
						provider = LicenseFactory.ᚁ(licensedType);
						Options.aws = provider;
					}
				}
				return provider;
			}
		}

		internal string AssemblyName
		{
			get
			{
				if (assemblyName == null && licensedType != null)
				{
					assemblyName = licensedType.Assembly.GetName().Name;
				}
				return assemblyName;
			}
		}

		public ValidationRecordCollection Records
		{
			get
			{
				return records;
			}
		}

		public ValidationRecord LastRecord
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
				return currentLicense;
			}
		}

		public bool HasDelayedLimits
		{
			get
			{
				return delayedValidations != null && delayedValidations.Count > 0;
			}
		}

		public bool HasValidationError
		{
			get
			{
				return hasValidationError;
			}
		}

		internal bool HasPendingRequests
		{
			get
			{
				return pendingRequests != null && pendingRequests.Count > 0;
			}
		}

		internal bool IsDelayThreadAlive
		{
			get
			{
				return failureReportThread != null && failureReportThread.IsAlive;
			}
		}

		public bool IsCancelled
		{
			get
			{
				return isCancelled;
			}
			// Cancellation is one-way: once true, later assignments are ignored. SendRequestOnce
			// polls this flag, and WaitForDelayed sets it.
			set
			{
				if (!isCancelled)
				{
					isCancelled = value;
				}
			}
		}

		public int RetryLimit
		{
			get
			{
				return retryLimit;
			}
			set
			{
				retryLimit = value;
			}
		}

		public static SecureLicenseContext Current
		{
			get
			{
				return current;
			}
			set
			{
				lock (SecureLicenseProvider.SyncRoot)
				{
					current = value;
				}
			}
		}

		/// <summary>
		/// With no configured date, this returns the current UTC time. A configured date earlier
		/// than now throws, so a test date can only move time forward.
		/// </summary>
		public DateTime TestDate
		{
			get
			{
				DateTime dateTime = Options.ᚐ;
				if (dateTime == DateTime.MinValue)
				{
					return DateTime.UtcNow;
				}
				if (dateTime < DateTime.UtcNow)
				{
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				}
				return dateTime;
			}
		}

		public StackTrace CreationStack
		{
			get
			{
				return creationStack;
			}
		}

		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
		{
			return innerContext.GetSavedLicenseKey(type, resourceAssembly);
		}

		public override void SetSavedLicenseKey(Type type, string key)
		{
			innerContext.SetSavedLicenseKey(type, key);
		}

		public override object GetService(Type serviceType)
		{
			return innerContext.GetService(serviceType);
		}

		/// <summary>
		/// Disposes the context only when nothing still needs it: no registered delayed limits, no
		/// live failure-report thread and no pending worker requests.
		/// </summary>
		internal void ReleaseIfUnused()
		{
			if (HasDelayedLimits || IsDelayThreadAlive || HasPendingRequests)
			{
				return;
			}

			Dispose();
		}

		/// <summary>
		/// Contexts made this way are marked restricted and do no key unpacking.
		/// </summary>
		public static SecureLicenseContext Create(SecureLicense license, SecureLicenseContext childContext)
		{
			SecureLicenseContext result = new SecureLicenseContext(license, childContext);
			result.IsRestricted = true;
			return result;
		}

		public static SecureLicenseContext CreateForLicense(SecureLicense license)
		{
			return Create(license, null);
		}

		/// <summary>
		/// StackTrace(1, false) leaves this method out of the recorded creation stack and collects
		/// no file information.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static SecureLicenseContext ForInstance(object instance)
		{
			ArgumentGuard.ᚁ(instance, "instance");
			return new SecureLicenseContext(LicenseManager.CurrentContext, instance.GetType(), instance, null, new StackTrace(1, false));
		}

		/// <summary>
		/// The search order is the context object if it is a Page, then the object's Page property,
		/// then the handler of HttpContext.Current. A found page is cached. A null result is not
		/// reused, so later calls search again. When ConfigValueParser.hu_ is false, this returns
		/// null at once.
		/// </summary>
		public Page GetPage()
		{
			if (cachedPage != null)
			{
				return cachedPage;
			}

			if (!ConfigValueParser.hu_)
			{
				return null;
			}

			HttpContext httpContext = null;
			Page page = null;
			try
			{
				Control control = contextObject as Control;
				if (control != null)
				{
					page = (contextObject as Page);
					if (page != null)
					{
						return page;
					}

					page = ((Control)contextObject).Page;
					if (page != null)
					{
						return page;
					}
				}

				httpContext = HttpContext.Current;
				if (httpContext != null)
				{
					page = (httpContext.Handler as Page);
				}
				return page;
			}
			finally
			{
				cachedPage = page;
			}
		}

		/// <summary>
		/// Registrations are keyed by htmlId, so a second call with the same id updates the
		/// existing entry's fields. The page comes from control when that is a Page, or else from
		/// GetPage. Init and Load both trigger OnPageLoad, and PreRender triggers OnPreRender. With
		/// no page, a low-severity error is recorded and false is returned, and the entry stays in
		/// the table without a page.
		/// </summary>
		public bool RegisterPageScript(string html, string htmlId, Control control, DisplayMode displayMode, bool useResponseBuffer)
		{
			if (pageRegistrations == null)
			{
				pageRegistrations = new Hashtable();
			}

			ArgumentGuard.ᚁ(html, "html");
			ArgumentGuard.ᚁ(htmlId, "htmlId");
			PageRegistration registration = pageRegistrations[htmlId] as PageRegistration;
			if (registration == null)
			{
				registration = new PageRegistration();
				pageRegistrations[htmlId] = registration;
			}
			registration.control = control;
			registration.html = html;
			registration.htmlId = htmlId;
			registration.displayMode = displayMode;
			registration.owner = this;
			registration.license = currentLicense;
			registration.useResponseBuffer = useResponseBuffer;
			Page page = (control as Page) ?? GetPage();
			if (page == null)
			{
				ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low, new object[0]);
				return false;
			}
			registration.page = page;
			page.Init += registration.OnPageLoad;
			page.Load += registration.OnPageLoad;
			page.PreRender += registration.OnPreRender;
			return true;
		}

		/// <summary>
		/// Returns the context object when it is a Control. Otherwise it returns the page from
		/// GetPage, or null.
		/// </summary>
		public Control GetControl()
		{
			Control result = contextObject as Control;
			if (result == null)
			{
				Page page = GetPage();
				if (page != null)
				{
					return page;
				}
			}
			return result;
		}

		/// <summary>
		/// The Context property is read through reflection. A Control gets two tries: first itself
		/// as a Page, then its Page property. A WebService uses its public Context property.
		/// HttpContext.Current is the fallback. Exceptions from the reflected getter are ignored,
		/// and the final value is cached in the finally block.
		/// </summary>
		public HttpContext GetHttpContext()
		{
			if (cachedHttpContext != null)
			{
				return cachedHttpContext;
			}

			if (!ConfigValueParser.hu_)
			{
				return null;
			}

			HttpContext httpContext = null;
			try
			{
				if (contextObject is Control)
				{
					PropertyInfo pageProperty = typeof(Page).GetProperty("Context", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty);
					Page page = contextObject as Page;
					// Each pass tries the current page and then replaces page with the control's
					// Page. This makes the second pass use the owning page even when the object is
					// not itself a Page.
					for (int i = 0; i < 2; i++)
					{
						if (page != null)
						{
							try
							{
								httpContext = (pageProperty.GetValue(page, null) as HttpContext);
							}
							catch
							{
							}
							if (httpContext != null)
							{
								return httpContext;
							}
						}
						page = ((Control)contextObject).Page;
					}
				}
				else if (contextObject is WebService)
				{
					PropertyInfo serviceProperty = typeof(WebService).GetProperty("Context", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
					try
					{
						httpContext = (serviceProperty.GetValue(contextObject, null) as HttpContext);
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
				cachedHttpContext = httpContext;
			}
		}

		internal void AddLicense(SecureLicense license)
		{
			if (!ownedObjects.Contains(license))
			{
				ownedObjects.Add(license);
			}
		}

		internal void AddLicenseFile(LicenseFile file)
		{
			if (!ownedObjects.Contains(file))
			{
				ownedObjects.Add(file);
			}
		}

		/// <summary>
		/// A template license, or a false ArgumentGuard.ᚋ(), clears both the active and the current
		/// license. Otherwise the license becomes active and goes through SetLicense.
		/// </summary>
		internal void SetCurrentLicense(SecureLicense license)
		{
			if (!ArgumentGuard.ᚋ() || (license != null && license.IsTemplate))
			{
				activeLicense = null;
				currentLicense = null;
				return;
			}

			activeLicense = license;
			SetLicense(license);
		}

		/// <summary>
		/// Switching license drops any server-supplied file, child license and summary failure
		/// record. The license is then recorded as validated, its key is decrypted and it is made
		/// read-only. The theme is taken only from the first license whose source file supplies
		/// one.
		/// </summary>
		internal void SetLicense(SecureLicense license)
		{
			if (!ArgumentGuard.ᚋ() || (license != null && license.IsTemplate))
			{
				currentLicense = null;
				return;
			}

			licenseFile = null;
			childLicense = null;
			failureRecord = null;
			currentLicense = license;
			if (license == null)
			{
				return;
			}

			validatedLicenses.ez(license);
			LoadLicenseKey(license);
			((IChange)license).MakeReadOnly();
			if (theme == null)
			{
				theme = license.SourceFile.o_;
			}
		}

		/// <summary>
		/// Resolves the handles once, from kernel32 and a second module. It returns false when
		/// kernel32 cannot be loaded, or when the first byte at any resolved address is 204.
		/// Otherwise it returns true. Slots left at zero are skipped.
		/// </summary>
		internal bool DetectDebugger()
		{
			if (nativeHandles[0] == IntPtr.Zero)
			{
				nativeHandles[0] = NativeMethods.ᚂ("kernel32");
				nativeHandles[1] = NativeMethods.ᚂ("");
				if (nativeHandles[0] == IntPtr.Zero)
				{
					return false;
				}
				IntPtr kernel = nativeHandles[0];
				nativeHandles[2] = NativeMethods.ᚁ(kernel, "CreateFileW");
				nativeHandles[3] = NativeMethods.ᚁ(kernel, "IsDebuggerAttached");
			}
			for (int i = 2; i < nativeHandles.Length; i++)
			{
				if (nativeHandles[i] != IntPtr.Zero && Marshal.ReadByte(nativeHandles[i]) == 204)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Always returns ValidationResult.Invalid, so callers can return the report directly. The
		/// message is traced and the record is added through AddValidationRecord.
		/// </summary>
		public ValidationResult ReportError(string code, object source, Exception exception, ErrorSeverity severity, params object[] args)
		{
			string message = (exception != null) ? exception.Message : "";
			Prirador.Licensing.Helpers.PriradorTraceProvider.ako("VLM error:" + code + message);
			return AddValidationRecord(new ValidationRecord(code, source, exception, severity, args));
		}

		/// <summary>
		/// Traced here and again inside ReportError. It is recorded with Normal severity and no
		/// exception.
		/// </summary>
		public ValidationResult ReportWarning(string code, object source, params object[] args)
		{
			Prirador.Licensing.Helpers.PriradorTraceProvider.ako("VLM error:" + code);
			return ReportError(code, source, null, ErrorSeverity.Normal, args);
		}

		/// <summary>
		/// Any record marks the context as having a validation error. The first record creates the
		/// summary failure record when a license can be found. That record and all later ones are
		/// nested under the summary, and without a summary they stay top-level.
		/// </summary>
		public ValidationResult AddValidationRecord(ValidationRecord record)
		{
			hasValidationError = true;
			RecordLicenseFailure(record);
			if (failureRecord == null)
			{
				records.sy(record);
			}
			else
			{
				failureRecord.cz_.sy(record);
			}
			lastRecord = record;
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Runs only until a summary exists. The license comes from currentLicense, then the
		/// record's source as a SecureLicense, then a Limit source's license. Without a license, no
		/// summary is made.
		/// </summary>
		private void RecordLicenseFailure(ValidationRecord record)
		{
			if (failureRecord != null)
			{
				return;
			}

			SecureLicense secureLicense = currentLicense ?? (record.cw_ as SecureLicense);
			if (secureLicense == null && record.cw_ is Limit)
			{
				secureLicense = ((Limit)record.cw_).License;
			}
			if (secureLicense == null)
			{
				return;
			}

			// The summary names the license file location, or the licensed assembly name when the
			// license has its own license file.
			string text = secureLicense.SourceFile.d_;
			if (secureLicense.HasLicenseFile)
			{
				text = licensedType.Assembly.GetName().Name;
			}
			// An already initialised license with no delayed limits gets the cached-validation
			// message at Normal severity. Every other case gets the general message at Invalid
			// severity.
			if (secureLicense.isInitialized && !HasDelayedLimits)
			{
				failureRecord = new ValidationRecord("E_CouldNotValidateCached", secureLicense, null, ErrorSeverity.Normal, new object[]
				{
					secureLicense,
					text
				});
			}
			else
			{
				failureRecord = new ValidationRecord("E_CouldNotValidate", secureLicense, null, ErrorSeverity.Invalid, new object[]
				{
					secureLicense,
					text
				});
			}
			records.sy(failureRecord);
		}

		/// <summary>
		/// Routes the report to the provider's active context under SyncRoot. A developerOnly
		/// report is dropped unless that context's Options.ᚆ is set, and so is any report when
		/// there is no active context. Invalid is returned either way.
		/// </summary>
		public static ValidationResult ReportStaticErrorIf(string code, object source, Exception exception, ErrorSeverity severity, bool developerOnly, params object[] args)
		{
			lock (SecureLicenseProvider.SyncRoot)
			{
				if (SecureLicenseProvider.ActiveContext != null && (!developerOnly || SecureLicenseProvider.ActiveContext.Options.ᚆ))
				{
					SecureLicenseProvider.ActiveContext.ReportError(code, source, exception, severity, args);
				}
			}
			return ValidationResult.Invalid;
		}

		public static ValidationResult ReportStaticError(string code, object source, bool developerOnly, params object[] args)
		{
			return ReportStaticErrorIf(code, source, null, ErrorSeverity.Normal, developerOnly, args);
		}

		public static ValidationResult ReportStaticRecord(ValidationRecord record, bool developerOnly)
		{
			lock (SecureLicenseProvider.SyncRoot)
			{
				if (SecureLicenseProvider.ActiveContext != null && (!developerOnly || SecureLicenseProvider.ActiveContext.Options.ᚆ))
				{
					SecureLicenseProvider.ActiveContext.AddValidationRecord(record);
				}
			}
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// A background report thread starts only when the provider has a failure-report address in
		/// ᚅ.
		/// </summary>
		internal void StartFailureReport()
		{
			if (Provider.ᚅ != null)
			{
				failureReportThread = new Thread(new ThreadStart(SendFailureReport));
				failureReportThread.Start();
			}
		}

		/// <summary>
		/// Sends the formatted records as a FAILUREREPORT request and ignores every failure.
		/// Afterwards the context disposes itself unless delayed limits are still registered.
		/// </summary>
		private void SendFailureReport()
		{
			try
			{
				string text = ConfigValueParser.ajh(ResourceStrings.ail("M_FailureReport", new object[0]), records, this);
				LicenseValuesDictionary values = new LicenseValuesDictionary();
				values["FAILUREREPORT"] = text;
				values["Version"] = "1.0";
				SendRequest("FAILUREREPORT", Provider.ᚅ, null, null, values, true);
			}
			catch
			{
			}
			if (!HasDelayedLimits)
			{
				Dispose();
			}
		}

		/// <summary>
		/// One delayed validation per limit id, and a second registration for the same id throws.
		/// The worker thread is created as a background STA thread but not started until
		/// StartDelayedValidation. The context adds itself once to the license's pendingChanges,
		/// under SyncRoot.
		/// </summary>
		internal void RegisterDelayedLimit(DelayedLimit limit)
		{
			ArgumentGuard.ᚁ(limit, "limit");
			if (delayedValidations == null)
			{
				delayedValidations = new Hashtable();
			}
			DelayedValidation validation = delayedValidations[((Limit)limit).el_] as DelayedValidation;
			if (validation != null)
			{
				throw new SecureLicenseException("E_DelayAlreadyRegistered");
			}
			validation = new DelayedValidation();
			validation.limit = limit;
			validation.owner = this;
			validation.worker = new Thread(new ThreadStart(validation.Run));
			validation.worker.IsBackground = true;
			validation.worker.SetApartmentState(ApartmentState.STA);
			delayedValidations.Add(((Limit)limit).el_, validation);
			if (limit.License.pendingChanges == null)
			{
				limit.License.pendingChanges = new ArrayList();
			}
			lock (SecureLicenseProvider.SyncRoot)
			{
				if (!limit.License.pendingChanges.Contains(this))
				{
					limit.License.pendingChanges.Add(this);
				}
			}
		}

		/// <summary>
		/// Clears hasValidationError, so only errors raised during the delayed run decide its
		/// outcome. Workers start while lock(this) is held, and each worker's first step locks the
		/// owner, so none proceeds until all have been started.
		/// </summary>
		internal void StartDelayedValidation()
		{
			hasValidationError = false;
			if (delayedValidations == null)
			{
				return;
			}
			lock (this)
			{
				foreach (DelayedValidation validation in delayedValidations.Values)
				{
					validation.worker.Start();
				}
			}
		}

		/// <summary>
		/// timeout is in milliseconds and -1 means wait forever. Cancellation is set first, so
		/// in-flight async server calls give up. While delayed validations remain, waiting threads
		/// on SyncRoot are pulsed every 10 ms. For example, timeout 25 polls at 25, 15 and 5, then
		/// stops at -5. Any workers still registered, other than currentLimit's, are then aborted
		/// and the table is cleared.
		/// </summary>
		internal void WaitForDelayed(int timeout, ValidationRecord record, DelayedLimit currentLimit)
		{
			if (!ArgumentGuard.ᚋ())
			{
				return;
			}

			ArgumentGuard.ᚁ(record, "record");
			if (timeout < -1)
			{
				throw new ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");
			}

			if (delayedValidations == null || delayedValidations.Count <= 0)
			{
				return;
			}

			lock (this)
			{
				isCancelled = true;
			}

			while (delayedValidations.Count > 0 && (timeout == -1 || timeout > 0))
			{
				if (Monitor.TryEnter(SecureLicenseProvider.SyncRoot))
				{
					try
					{
						Monitor.PulseAll(SecureLicenseProvider.SyncRoot);
					}
					finally
					{
						Monitor.Exit(SecureLicenseProvider.SyncRoot);
					}
				}
				Thread.Sleep(10);
				if (timeout != -1)
				{
					timeout -= 10;
				}
			}

			lock (this)
			{
				foreach (DelayedValidation validation in delayedValidations.Values)
				{
					if (validation.limit != currentLimit)
					{
						validation.worker.Abort();
					}
				}
			}
			lock (this)
			{
				delayedValidations.Clear();
			}
		}

		internal void AddPendingRequest(ValidationWorker worker)
		{
			pendingRequests.Add(worker);
		}

		internal void RemovePendingRequest(ValidationWorker worker)
		{
			pendingRequests.Remove(worker);
		}

		internal bool ContainsLicense(SecureLicense license)
		{
			return validatedLicenses.ᚉ(license);
		}

		internal void ApplyNoLicense(NoLicenseException exception)
		{
			exception.ᚁ.ᚂ(validatedLicenses);
			exception.ᚁ.MakeReadOnly();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseStatus ValidateLicense(SecureLicense license)
		{
			return CheckLicense(license);
		}

		/// <summary>
		/// The signature string is the Base64 RSA signature followed by the 24-character Base64 of
		/// signatureSuffix. A missing license or empty signature gives the default status, and a
		/// wrong suffix gives ᚁ. Otherwise the signature is checked over the license's serialized
		/// XML. Any exception gives the default status.
		/// </summary>
		internal LicenseStatus CheckLicense(object instance)
		{
			try
			{
				SecureLicense secureLicense = instance as SecureLicense;
				if (secureLicense == null)
				{
					return default(LicenseStatus);
				}
				if (secureLicense.Signature == null || secureLicense.Signature.Length == 0)
				{
					return default(LicenseStatus);
				}
				if (!secureLicense.Signature.EndsWith(Convert.ToBase64String(signatureSuffix)))
				{
					return LicenseStatus.ᚁ;
				}
				byte[] data = SerializeLicense(secureLicense);
				// Drops the 24-character suffix before decoding, leaving only the RSA signature
				// bytes.
				byte[] signature = Convert.FromBase64String(secureLicense.Signature.Substring(0, secureLicense.Signature.Length - 24));
				RSACryptoServiceProvider rsacryptoServiceProvider = CreateRsaProvider(encryptedModulus, true);
				try
				{
					return VerifySignature(rsacryptoServiceProvider, data, signature) ? LicenseStatus.Valid : default(LicenseStatus);
				}
				finally
				{
					try
					{
						((IDisposable)rsacryptoServiceProvider).Dispose();
					}
					catch (Exception e)
					{
						if (options != null && options.ᚆ)
						{
							ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High, new object[0]);
						}
					}
				}
			}
			catch (Exception e2)
			{
				if (options != null && options.ᚆ)
				{
					ReportError("E_UnexpectedValidate", this, e2, ErrorSeverity.High, new object[0]);
				}
				return default(LicenseStatus);
			}
		}

		/// <summary>
		/// When isEncrypted is true, the modulus is first decrypted with sessionKey and wiped again
		/// in the finally block once the provider has imported it. Only the first attempt with the
		/// named provider throws. The fallbacks try the default provider, then the machine key
		/// store with and without the named provider, then a fixed container name per user and per
		/// machine. If all fail, E_RSADenied wraps the first error.
		/// </summary>
		private RSACryptoServiceProvider CreateRsaProvider(byte[] modulus, bool isEncrypted)
		{
			if (isEncrypted)
			{
				using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
				{
					rijndaelManaged.IV = new byte[16];
					rijndaelManaged.Key = sessionKey;
					modulus = rijndaelManaged.CreateDecryptor().TransformFinalBlock(modulus, 0, modulus.Length);
				}
			}
			try
			{
				RSAParameters parameters = default(RSAParameters);
				parameters.Modulus = modulus;
				parameters.Exponent = RsaExponent;
				CspParameters cspParameters = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0");
				try
				{
					return TryCreateRsaProvider(ref parameters, cspParameters, true);
				}
				catch (Exception inner)
				{
					cspParameters.ProviderName = null;
					RSACryptoServiceProvider rsacryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsacryptoServiceProvider != null)
					{
						return rsacryptoServiceProvider;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
					rsacryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsacryptoServiceProvider != null)
					{
						return rsacryptoServiceProvider;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.ProviderName = null;
					rsacryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsacryptoServiceProvider != null)
					{
						return rsacryptoServiceProvider;
					}
					cspParameters.Flags = CspProviderFlags.NoFlags;
					cspParameters.KeyContainerName = "DLX_v3";
					cspParameters.ProviderName = null;
					rsacryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsacryptoServiceProvider != null)
					{
						return rsacryptoServiceProvider;
					}
					cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
					cspParameters.KeyContainerName = "DLX_v3";
					rsacryptoServiceProvider = TryCreateRsaProvider(ref parameters, cspParameters, false);
					if (rsacryptoServiceProvider != null)
					{
						return rsacryptoServiceProvider;
					}
					throw new SecureLicenseException("E_RSADenied", inner);
				}
			}
			finally
			{
				if (isEncrypted)
				{
					Array.Clear(modulus, 0, modulus.Length);
				}
			}
		}

		/// <summary>
		/// The 384-bit size given to the constructor is replaced by the imported modulus. A failure
		/// to turn off key persistence is ignored. Other failures are reported in developer mode,
		/// then either rethrown or turned into a null return, depending on throwOnError.
		/// </summary>
		private RSACryptoServiceProvider TryCreateRsaProvider(ref RSAParameters parameters, CspParameters cspParameters, bool throwOnError)
		{
			try
			{
				RSACryptoServiceProvider rsacryptoServiceProvider = new RSACryptoServiceProvider(384, cspParameters);
				try
				{
					rsacryptoServiceProvider.PersistKeyInCsp = false;
				}
				catch
				{
				}
				rsacryptoServiceProvider.ImportParameters(parameters);
				return rsacryptoServiceProvider;
			}
			catch (Exception target)
			{
				if (options != null && options.ᚆ)
				{
					ReportError("E_UnexpectedValidate", this, target, ErrorSeverity.High, new object[0]);
				}
				if (throwOnError)
				{
					throw;
				}
			}
			return null;
		}

		/// <summary>
		/// Hashes with SHA-1 and verifies that hash. On OS major versions of 5 and above the
		/// algorithm is passed by name, and on older ones by its OID string.
		/// </summary>
		private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
		{
			bool result;
			using (SHA1Managed sha1Managed = new SHA1Managed())
			{
				byte[] rgbHash = sha1Managed.ComputeHash(data);
				result = rsa.VerifyHash(rgbHash, (Environment.OSVersion.Version.Major >= 5) ? "SHA1" : "1.3.14.3.2.26", signature);
			}
			return result;
		}

		/// <summary>
		/// The first response byte is the marker SendRequestOnce tested. The remaining bytes must
		/// be a valid signature over the UTF-8 nonce sent with the request, or the response is
		/// rejected with an exception.
		/// </summary>
		private void VerifyServerResponse(string nonce, byte[] response)
		{
			byte[] array = new byte[response.Length - 1];
			Buffer.BlockCopy(response, 1, array, 0, array.Length);
			RSACryptoServiceProvider rsacryptoServiceProvider = CreateRsaProvider(encryptedModulus, true);
			try
			{
				if (!VerifySignature(rsacryptoServiceProvider, Encoding.UTF8.GetBytes(nonce), array))
				{
					throw new SecureLicenseException("E_InvalidResponseFromServer");
				}
			}
			finally
			{
				try
				{
					((IDisposable)rsacryptoServiceProvider).Dispose();
				}
				catch (Exception e2)
				{
					if (options != null && options.ᚆ)
					{
						ReportError("E_UnexpectedValidate", this, e2, ErrorSeverity.High, new object[0]);
					}
				}
			}
		}

		/// <summary>
		/// Produces the bytes that license signatures cover: the license is decrypted first, then
		/// saved as UTF-8 XML without a BOM, using the decrypted cipher key. That key is wiped
		/// right after saving.
		/// </summary>
		internal byte[] SerializeLicense(object instance)
		{
			SecureLicense secureLicense = instance as SecureLicense;
			if (secureLicense == null)
			{
				return null;
			}
			LoadLicenseKey(instance);
			using (MemoryStream memoryStream = new MemoryStream(1024))
			{
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
				xmlTextWriter.WriteStartDocument();
				byte[] array = null;
				try
				{
					using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
					{
						rijndaelManaged.IV = new byte[16];
						rijndaelManaged.Key = sessionKey;
						array = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedCipher, 0, encryptedCipher.Length);
					}
					secureLicense.Save(xmlTextWriter, LicenseSigner.ᚂ, array);
				}
				finally
				{
					Array.Clear(array, 0, array.Length);
				}
				xmlTextWriter.Close();
				memoryStream.Flush();
				byte[] array3 = memoryStream.ToArray();
				return array3;
			}
		}

		/// <summary>
		/// Decrypts an encrypted license with the cipher key and wipes the key afterwards. It
		/// returns true only when the license ends up unencrypted, and false for non-licenses, for
		/// a context without a session key, or on error.
		/// </summary>
		internal bool LoadLicenseKey(object instance)
		{
			SecureLicense secureLicense = instance as SecureLicense;
			if (secureLicense == null || sessionKey == null)
			{
				return false;
			}
			try
			{
				if (ArgumentGuard.ᚋ() && secureLicense.IsEncrypted)
				{
					byte[] key = null;
					try
					{
						using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
						{
							rijndaelManaged.IV = new byte[16];
							rijndaelManaged.Key = sessionKey;
							key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedCipher, 0, encryptedCipher.Length);
						}
						secureLicense.DecryptAndLoad(key);
					}
					finally
					{
						if (key != null)
						{
							Array.Clear(key, 0, key.Length);
						}
					}
				}
				return !secureLicense.IsEncrypted;
			}
			catch (Exception e)
			{
				if (options != null && options.ᚆ)
				{
					ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High, new object[0]);
				}
				return false;
			}
		}

		/// <summary>
		/// The inverse of LoadLicenseKey. An unencrypted license has its encrypted form rebuilt
		/// with the cipher key before it is sent anywhere.
		/// </summary>
		internal void LoadLicenseKeyIfNeeded(object instance)
		{
			SecureLicense secureLicense = instance as SecureLicense;
			if (secureLicense == null)
			{
				return;
			}

			if (ArgumentGuard.ᚋ() && !secureLicense.IsEncrypted)
			{
				byte[] key = null;
				try
				{
					using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
					{
						rijndaelManaged.IV = new byte[16];
						rijndaelManaged.Key = sessionKey;
						key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedCipher, 0, encryptedCipher.Length);
					}
					secureLicense.SerializeXmlEncrypted(key);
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
		/// Turns a typed code into its payload. The steps are: normalise, strip the prefix, undo a
		/// partial reversal, pick the algorithm from the first character, check the last character,
		/// unmask and XOR, run the algorithm's decoder, then check the trailing checksum byte. Any
		/// failed step returns null.
		/// </summary>
		private byte[] DecodeCode(string code, string serialKey, SerialNumberInfo info, params CodeAlgorithm[] algorithms)
		{
			ArgumentGuard.ᚁ(code, "code");
			ArgumentGuard.ᚁ(info, "sni");

			code = code.Trim();
			// Codes of fewer than 4 characters after trimming are rejected before any parsing.
			if (code.Length < 4)
			{
				return null;
			}

			// A blank serial key counts as none. A non-blank one is upper-cased so the XOR below
			// does not depend on letter case.
			if (serialKey != null)
			{
				serialKey = serialKey.Trim();
				if (serialKey.Length == 0)
				{
					serialKey = null;
				}
				else
				{
					serialKey = serialKey.ToUpper();
				}
			}

			StringBuilder stringBuilder = new StringBuilder(code);
			string prefix = info.bl_;
			// When the prefix has no dash, dashes are removed before the prefix comparison. When
			// it has one, they are removed only after the prefix is stripped. For example, prefix
			// XY and code XY-1234-5678 become XY12345678, then 12345678.
			if ((prefix == null) || (prefix.IndexOf('-') == -1))
			{
				stringBuilder.Replace("-", "");
			}

			if ((prefix != null) && (string.Compare(prefix, 0, stringBuilder.ToString(), 0, prefix.Length, true) != 0))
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

			char[] array = stringBuilder.ToString().ToCharArray();
			// Reverses the first n characters, with n being the lower-cased last character's code
			// modulo (length - 2). For 12345678, '8' is 56 and 56 % 6 = 2, giving 21345678.
			Array.Reverse(array, 0, char.ToLower(array[array.Length - 1]) % (array.Length - 2));
			stringBuilder.Length = 0;
			stringBuilder.Append(array);
			SecureLicenseProvider.ProcessorRegistration registration = null;
			// An empty list, or a single NotSet entry, means every CodeAlgorithm value is tried in
			// enum order.
			if ((algorithms != null && algorithms.Length == 1 && algorithms[0] == CodeAlgorithm.NotSet) || algorithms.Length == 0)
			{
				algorithms = null;
			}

			CodeAlgorithm codeAlgorithm = CodeAlgorithm.NotSet;
			string alphabet = null;
			if (algorithms == null || algorithms.Length == 0)
			{
				algorithms = (Enum.GetValues(typeof(CodeAlgorithm)) as CodeAlgorithm[]);
			}

			SecureLicenseProvider.ProcessorRegistration candidate = null;
			foreach (CodeAlgorithm candidateAlgorithm in algorithms)
			{
				switch (candidateAlgorithm)
				{
				case CodeAlgorithm.Simple:
					alphabet = "0123456789";
					break;
				case CodeAlgorithm.SerialNumber:
				case CodeAlgorithm.ActivationCode:
				case CodeAlgorithm.Basic:
				case CodeAlgorithm.Advanced:
					alphabet = info.ᚊ;
					break;
				default:
					// A custom algorithm is considered only when the provider has a registered
					// processor for it, and that processor later does the decoding.
					candidate = SecureLicenseProvider.FindProcessor(this, candidateAlgorithm);
					if (candidate == null)
					{
						continue;
					}
					alphabet = info.ᚊ;
					break;
				}
				if (alphabet == null)
				{
					alphabet = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
				}
				// An algorithm is chosen when the first character equals the alphabet character at
				// the algorithm's numeric value. If none matches, codeAlgorithm stays NotSet and
				// the default branch below returns null.
				if (alphabet.Length >= (int)candidateAlgorithm && stringBuilder[0] == alphabet[(int)candidateAlgorithm])
				{
					codeAlgorithm = candidateAlgorithm;
					registration = candidate;
					break;
				}
			}

			if (alphabet == null)
			{
				return null;
			}

			stringBuilder.Remove(0, 1);
			if (stringBuilder.Length == 0)
			{
				return null;
			}

			// The final character is a check character. It must equal the alphabet character at
			// CodeCodec.ᚍ of the decoded bytes modulo (alphabet length - 1).
			char checkChar = stringBuilder[stringBuilder.Length - 1];
			stringBuilder.Length -= 1;
			if (stringBuilder.Length == 0)
			{
				return null;
			}

			byte[] data = CodeCodec.ᚅ(stringBuilder.ToString(), alphabet);
			if (alphabet[CodeCodec.ᚍ(data) % (alphabet.Length - 1)] != checkChar)
			{
				return null;
			}

			// The first decoded byte is a mask that is XORed into every following byte and then
			// dropped.
			byte mask = data[0];
			for (int j = 1; j < data.Length; j++)
			{
				data[j] ^= mask;
			}

			byte[] trimmed = new byte[data.Length - 1];
			Array.Copy(data, 1, trimmed, 0, trimmed.Length);
			data = trimmed;
			// Prefix bytes and then serial-key bytes are XORed cyclically over the data. For
			// example, a 2-byte prefix hits data[0], data[1], data[2] with bytes 0, 1, 0.
			if (prefix != null)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(prefix);
				int index = 0;
				for (int k = 0; k < data.Length; k++)
				{
					data[k] ^= bytes[index++];
					if (index == bytes.Length)
					{
						index = 0;
					}
				}
			}

			if (serialKey != null)
			{
				byte[] bytes2 = Encoding.UTF8.GetBytes(serialKey);
				int index2 = 0;
				for (int n = 0; n < data.Length; n++)
				{
					data[n] ^= bytes2[index2++];
					if (index2 == bytes2.Length)
					{
						index2 = 0;
					}
				}
			}

			// Exceptions from any decoder, including bad padding or a short array, are turned into
			// a null result, reported only in developer mode.
			try
			{
				switch (codeAlgorithm)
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
				default:
					if (registration == null)
					{
						return null;
					}
					data = (registration.ProcessorMethod.Invoke(registration.Processor, new object[]
					{
						data,
						this
					}) as byte[]);
					break;
				}
			}
			catch (Exception e2)
			{
				if (options != null && options.ᚆ)
				{
					ReportError("E_UnexpectedValidate", this, e2, ErrorSeverity.High, new object[0]);
				}
				return null;
			}
			// The last byte must equal the low byte of CodeCodec.ᚌ over the bytes before it. The
			// result leaves that byte out.
			byte checksum = (byte)CodeCodec.ᚌ(data, 0, data.Length - 1);
			if (data[data.Length - 1] != checksum)
			{
				return null;
			}
			byte[] result = new byte[data.Length - 1];
			Array.Copy(data, 0, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// Steps the back-off counter by 1 up to 60, then by 100 while it is below 65535. The 61st
		/// consecutive failure takes it from 60 to 160. Always returns false, so callers can return
		/// it directly.
		/// </summary>
		private bool RegisterFailure()
		{
			if (failureDelay == 0)
			{
				failureDelay = 1;
			}
			else if (failureDelay < 60)
			{
				failureDelay++;
			}
			else if (failureDelay < 65535)
			{
				failureDelay += 100;
			}
			lastFailureTime = DateTime.Now;
			return false;
		}

		/// <summary>
		/// The counter is reset only if more than two minutes have passed since the last failure.
		/// Always returns true.
		/// </summary>
		private bool RegisterSuccess()
		{
			if ((DateTime.Now - lastFailureTime).TotalMinutes > 2.0)
			{
				failureDelay = 0;
			}
			return true;
		}

		/// <summary>
		/// The decoded payload starts with the serial number in bytes 0 to 2 and a checksum of
		/// those three bytes in byte 3. Byte 3 is zeroed before the Int32 read, so the value never
		/// uses more than 24 bits. Bytes after the first four are returned as data.
		/// </summary>
		public bool TryParseSerial(string code, SerialNumberInfo info, out int serialNumber, out byte[] data)
		{
			data = null;
			serialNumber = -1;
			if (code == null)
			{
				return false;
			}

			byte[] array = DecodeCode(code, null, info, new CodeAlgorithm[]
			{
				info.ᚉ
			});
			if (array == null)
			{
				return RegisterFailure();
			}
			if (array.Length < 4)
			{
				return RegisterFailure();
			}
			int checksum = (int)array[3];
			array[3] = 0;
			if (checksum != (CodeCodec.ᚌ(array, 0, 3) & 255))
			{
				return RegisterFailure();
			}

			if (array.Length > 4)
			{
				data = new byte[array.Length - 4];
				Array.Copy(array, 4, data, 0, data.Length);
			}
			serialNumber = BitConverter.ToInt32(array, 0);
			if (serialNumber > 16777215)
			{
				return RegisterFailure();
			}

			// The serial must lie between info.bp_ and info.ᚇ and differ from bp_ by a multiple of
			// info.ᚈ. For example, with bp_ 1000 and ᚈ 5, 1010 passes and 1012 fails.
			if (serialNumber < info.bp_ || serialNumber > info.ᚇ)
			{
				return RegisterFailure();
			}
			if ((serialNumber - info.bp_) % info.ᚈ != 0)
			{
				return RegisterFailure();
			}
			failureDelay = 0;
			return RegisterSuccess();
		}

		/// <summary>
		/// The code is decoded with the license's serial key and must yield exactly 12 bytes: a
		/// hash of the limit id, the new value, and a packed expiry date.
		/// </summary>
		public bool TryValidateExtension(string code, IExtendableLimit limit, out int value, out DateTime expires)
		{
			value = 0;
			expires = DateTime.MinValue;
			ArgumentGuard.ᚁ(code, "code");
			ArgumentGuard.ᚁ(limit, "limit");
			Limit baseLimit = limit as Limit;
			byte[] array = DecodeCode(code, baseLimit.License.SerialKey, baseLimit.License.SerialNumber, new CodeAlgorithm[]
			{
				limit.ᚖ
			});
			if (array == null)
			{
				return RegisterFailure();
			}
			if (array.Length != 12)
			{
				return RegisterFailure();
			}
			if (CodeCodec.ᚊ(baseLimit.el_) != BitConverter.ToInt32(array, 0))
			{
				return RegisterFailure();
			}
			value = BitConverter.ToInt32(array, 4);
			int packedDate = BitConverter.ToInt32(array, 8);
			// In the packed date, bits 0 to 9 hold the year offset from 2000, bits 10 to 13 the
			// month, and bits 14 and up the day.
			DateTime dateTime = new DateTime(2000 + (packedDate & 1023), (packedDate >> 10) & 15, packedDate >> 14);
			DateTime dateTime2 = dateTime.ToUniversalTime();
			// Adding the local-to-UTC difference back gives the same wall-clock date and time, now
			// marked as UTC.
			expires = dateTime2.AddTicks(dateTime.Ticks - dateTime2.Ticks);
			return RegisterSuccess();
		}

		/// <summary>
		/// Reports E_InvalidExtensionCode or E_ExpiredExtensionCode to the active context and
		/// returns false. An expired code also resets value to 0. A MinValue expiry never expires.
		/// </summary>
		public bool IsValidExtension(string code, IExtendableLimit limit, out int value)
		{
			DateTime expires;
			if (!TryValidateExtension(code, limit, out value, out expires))
			{
				ReportStaticError("E_InvalidExtensionCode", limit, false, new object[0]);
				return false;
			}
			if (expires != DateTime.MinValue && expires < SecureLicenseProvider.ActiveContext.TestDate)
			{
				ReportStaticError("E_ExpiredExtensionCode", limit, false, new object[0]);
				value = 0;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Takes the larger of the limit's two values as four little-endian bytes, sets the top bit
		/// of the first byte and XORs the other three with 85. The bytes are then encoded with the
		/// license serial's alphabet.
		/// </summary>
		public string BuildExtensionCode(IExtendableLimit limit)
		{
			var bytes = BitConverter.GetBytes(Math.Max(limit.ᚚ, limit.__n6bd1ebf30cf94a05084c2920()));
			bytes[0] |= 128;
			bytes[1] ^= 85;
			bytes[2] ^= 85;
			bytes[3] ^= 85;
			return CodeCodec.ᚂ(bytes, limit.License.SerialNumber.ᚊ);
		}

		/// <summary>
		/// Tries decoding with the serial key first and falls back to none. Bytes 2 and 3 must
		/// equal bytes 0 and 1 XORed with (255 - profileId), and byte 4 must equal profileId. For
		/// example, profileId 3 gives 252, so byte 0 = 0x10 needs byte 2 = 0xEC.
		/// </summary>
		public bool TryValidateActivation(string code, ActivationLimit limit, ActivationProfile profile, string hash, out DateTime expires)
		{
			expires = DateTime.MinValue;

			ArgumentGuard.ᚁ(code, "code");
			ArgumentGuard.ᚁ(limit, "limit");
			ArgumentGuard.ᚁ(profile, "profile");
			var array = DecodeCode(code, limit.License.SerialKey, limit.License.SerialNumber, limit.CodeAlgorithm);

			if (array == null)
			{
				array = DecodeCode(code, null, limit.License.SerialNumber, limit.CodeAlgorithm);
			}
			if (array == null || array.Length < 6)
			{
				return RegisterFailure();
			}

			var profileId = (int)profile.fr_;
			if (array[2] != (byte)((int)array[0] ^ (255 - profileId)))
			{
				return RegisterFailure();
			}

			if (array[3] != (byte)((int)array[1] ^ (255 - profileId)))
			{
				return RegisterFailure();
			}

			if (array[4] != ((byte)profileId))
			{
				return RegisterFailure();
			}

			// The first two bytes must match the low 16 bits of CodeCodec.ᚍ over the UTF-8 hash,
			// or over profile.fm_ when hash is null.
			if (BitConverter.ToUInt16(array, 0) != ((ushort)CodeCodec.ᚍ(Encoding.UTF8.GetBytes(hash ?? profile.fm_))))
			{
				return RegisterFailure();
			}

			var packedDate = BitConverter.ToInt32(array, 5);
			var dateTime = new DateTime(2000 + (packedDate & 1023), (packedDate >> 10) & 15, packedDate >> 14);
			var dateTime2 = dateTime.ToUniversalTime();
			expires = dateTime2.AddTicks(dateTime.Ticks - dateTime2.Ticks);
			return RegisterSuccess();
		}

		/// <summary>
		/// The 12-byte plaintext holds 2 bytes of serial-key hash, 2 bytes of profile hash (0xFFFF
		/// with no active profile) and the 8-byte tick count. It is encrypted with the activation
		/// key and a zero IV, which pads it to 16 bytes.
		/// </summary>
		public string BuildActivationCode(ActivationLimit limit)
		{
			ArgumentGuard.ᚁ(limit, "limit");

			var keyHash = CodeCodec.ᚋ(limit.License.SerialKey);
			var ticks = activationTicks;
			if (ticks == 0L)
			{
				if (SecureLicenseProvider.ActiveContext != null)
				{
					activationTicks = SecureLicenseProvider.ActiveContext.TestDate.Ticks;
				}
				else
				{
					activationTicks = TestDate.Ticks;
				}
				ticks = activationTicks;
			}

			var profileHash = -1;
			if (limit.ActiveProfile != null)
			{
				profileHash = CodeCodec.ᚋ(limit.ActiveProfile.fl_);
			}
			var array = new byte[12];
			Array.Copy(BitConverter.GetBytes(keyHash), 0, array, 0, 2);
			Array.Copy(BitConverter.GetBytes(profileHash), 0, array, 2, 2);
			Array.Copy(BitConverter.GetBytes(ticks), 0, array, 4, 8);
			using (Rijndael rijndael = new RijndaelManaged())
			{
				rijndael.IV = new byte[16];
				using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
				{
					rijndaelManaged.IV = new byte[16];
					rijndaelManaged.Key = sessionKey;
					rijndael.Key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
				}
				array = rijndael.CreateEncryptor().TransformFinalBlock(array, 0, array.Length);
			}
			// The 18-byte frame is a leading 63, then the 16 encrypted bytes, then a repeat of the
			// first encrypted byte.
			var array2 = new byte[18];
			array2[0] = 63;
			Array.Copy(array, 0, array2, 1, array.Length);
			Array.Copy(array, 0, array2, 17, 1);
			var stringBuilder = new StringBuilder(CodeCodec.aig(array2, limit.License.SerialNumber.ᚊ, -1, 0, array2.Length, true));
			// Inserting at 5, 11, 17 and so on, in the string as it grows, splits the code into
			// dash-separated groups of five characters.
			for (var i = 5; i < stringBuilder.Length; i += 6)
			{
				stringBuilder.Insert(i, '-');
			}
			// A prefix without its own dash gets one between it and the code, so the code parses
			// back through DecodeCode's prefix rules.
			if (limit.License.SerialNumber.bl_ != null && limit.License.SerialNumber.bl_.IndexOf('-') == -1)
			{
				stringBuilder.Insert(0, '-');
			}
			stringBuilder.Insert(0, limit.License.SerialNumber.bl_);
			lastActivationCode = stringBuilder.ToString();
			return stringBuilder.ToString();
		}

		/// <summary>
		/// When the first attempt's awu is false and the limit is an IServerLimit, it retries up to
		/// serverLimit.ᚑ times, one second apart. It returns the first retry whose awu is true, or
		/// else the first result.
		/// </summary>
		public ServerResult SendRequest(string command, string address,
			Limit limit, SecureLicense license, LicenseValuesDictionary 
			values, bool inhibitUntilModified)
		{
			ArgumentGuard.ᚁ(command, "command");
			ArgumentGuard.ᚁ(address, "address");
			var result = SendRequestOnce(command, address, limit, license, values, inhibitUntilModified);
			if (!result.awu)
			{
				var serverLimit = limit as IServerLimit;
				if (serverLimit != null && serverLimit.ᚑ > 0)
				{
					for (var i = 0; i < serverLimit.ᚑ; i++)
					{
						Thread.Sleep(1000);
						var retry = SendRequestOnce(command, address, limit, license, values, inhibitUntilModified);
						if (retry.awu)
						{
							return retry;
						}
					}
				}
			}
			return result;
		}

		private ServerResult SendRequestOnce(string command, string address, Limit limit, SecureLicense license, 
			LicenseValuesDictionary values, bool inhibitUntilModified)
		{
			var uri = ConfigValueParser.ᚐ(address, this);
			var server = new _LicenseServer();
			if (values == null)
			{
				values = new LicenseValuesDictionary();
			}
			// A caller-supplied machine profile is kept, and the freshly computed one is sent
			// beside it as MachineProfile.Absolute.
			var machineProfile = values["MachineProfile"];
			if (machineProfile == null)
			{
				values["MachineProfile"] = HardwareProfile.avs.ᚃ(false, null);
			}
			else
			{
				values["MachineProfile.Absolute"] = HardwareProfile.avs.ᚃ(false, null);
			}
			values["LicensedType"] = this.licensedType.FullName;
			values["LicensedAssembly"] = this.licensedType.Assembly.FullName;
			values["LicensedAssemblyName"] = this.licensedType.Assembly.GetName().Name;
			values["LicensedAssemblyVersion"] = 
				this.licensedType.Assembly.GetName().Version.ToString();
			if (Options.ᚐ != DateTime.MinValue)
			{
				values["LicenseTestDate"] = Options.ᚐ.ToString("u");
			}

			var attribute = 
				Attribute.GetCustomAttribute(licensedType.Assembly, typeof(AssemblyFileVersionAttribute))
					as AssemblyFileVersionAttribute;
			if (attribute != null)
			{
				values["LicensedAssemblyFileVersion"] = attribute.Version;
			}

			values["IsServiceRequest"] = IsServiceRequest.ToString();
			values["IsWebRequest"] = IsWebRequest.ToString();
			// Every server option is forwarded with a Server. key prefix.
			foreach (DictionaryEntry dictionaryEntry in Options.ᚊ)
			{
				values["Server." + dictionaryEntry.Key] = (dictionaryEntry.Value as string);
			}

			server.Url = uri.ToString();
			server.Proxy = LicensePaths.ᚂ;
			server.AllowAutoRedirect = true;
			server.Timeout = LicensePaths.ᚄ;
			// Turning off Expect100Continue makes the POST body go out with the headers, without
			// waiting for an interim reply.
			var servicePoint = ServicePointManager.FindServicePoint(server.Url, server.Proxy);
			servicePoint.Expect100Continue = false;
			// A random nonce goes with each request. A response whose first byte is 255 must carry
			// a signature over this nonce.
			var base16String = Guid.NewGuid().ToString("N");
			byte[] bytesForEncrypt;
			if (Options.ᚆ)
			{
				bytesForEncrypt = CodeCodec.ᚉ(Encoding.UTF8.GetBytes(base16String));
				values["DeveloperMode"] = Convert.ToBase64String(bytesForEncrypt);
				// In developer mode a 120000 ms (two minute) timeout is raised to 600000 ms (ten
				// minutes). Any other value is kept.
				if (server.Timeout == 120000)
				{
					server.Timeout = 600000;
				}
			}
			var valid = true;
			var flag = false;
			Exception innerException = null;
			LicenseFile responseFile = null;
			SecureLicense secureLicense = null;
			// The reference license is the explicit one, then the limit's license, then the
			// current license. When both a license and a limit are given, the limit must be that
			// license's own limit object.
			var secureLicense2 = license ?? 
				(limit == null ? 
					currentLicense : 
					(limit.License));
			if (license != null && 
				(limit != null && 
					(object)license.Limits.ᚍ(limit.el_) != (object)limit))
			{
				throw new SecureLicenseException(
					"E_ReferenceLimitMustBeInReferenceLicense");
			}

			try
			{
				byte[] array = null;
				byte[] buffer;
				if (secureLicense2 != null)
				{
					foreach (object obj in secureLicense2.SourceFile.i_)
					{
						var secureLicense3 = (SecureLicense)obj;
						LoadLicenseKeyIfNeeded(secureLicense3);
					}

					// The whole source file is sent when it holds licenses. Otherwise only this
					// license's XML is sent. In both cases unencrypted licenses are first
					// re-encrypted.
					if (secureLicense2.SourceFile.i_.Count == 0)
					{
						LoadLicenseKeyIfNeeded(secureLicense2);
						array = Encoding.UTF8.GetBytes(secureLicense2.SerializeXml());
					}
					else
					{
						using (var memoryStream = new MemoryStream())
						{
							secureLicense2.SourceFile.ᚖ(memoryStream);
							array = memoryStream.ToArray();
						}
					}
				}
				var delayedLimit = limit as DelayedLimit;
				// Asynchronous dispatch is used only for a delayed-validation limit when options.ᚋ
				// is off. The handle is polled every 100 ms, and the call gives up with a failed
				// result as soon as the context is cancelled.
				if (delayedLimit == null || 
					!delayedLimit.DelayValidation || 
					options.ᚋ)
				{
					buffer = server.Dispatch(command, array, 
						secureLicense2 == null ? null : secureLicense2.LicenseId,
						limit == null ? null : limit.el_,
						secureLicense2 == null ? null : secureLicense2.KeyName,
						Thread.CurrentThread.CurrentUICulture.ToString(), values.ᚉ(), base16String);
				}
				else
				{
					var asyncResult = server.BeginDispatch(command, array,
						secureLicense2 == null ? null : secureLicense2.LicenseId,
						limit == null ? null : limit.el_,
						secureLicense2 == null ? null : secureLicense2.KeyName,
						Thread.CurrentThread.CurrentUICulture.Name, values.ᚉ(), base16String, null, null);
					var handles = new WaitHandle[] { asyncResult.AsyncWaitHandle };
					while (!asyncResult.IsCompleted)
					{
						WaitHandle.WaitAny(handles, 100, false);
						if (!isCancelled)
						{
							continue;
						}
						return new ServerResult(false, null, null, false);
					}
					buffer = server.EndDispatch(asyncResult);
				}
				// An empty reply is invalid. A first byte of 255 is a signed acknowledgment.
				// Anything else is parsed as a license file.
				if (buffer == null || buffer.Length == 0)
				{
					valid = false;
				}
				else if (buffer[0] == 255)
				{
					this.VerifyServerResponse(base16String, buffer);
				}
				else
				{
					using (var memoryStream = new MemoryStream(buffer))
					{
						responseFile = new LicenseFile();
						responseFile.ᚑ(memoryStream);
					}
					if (responseFile.h_ == LicenseFileKind.ᚁ)
					{
						responseFile._location = secureLicense2.SourceFile.d_;
					}
					// A response file without a location is placed next to the reference license's
					// file, after stripping an isolated: prefix, and named by license id with a
					// .lic extension. Without a source location the path comes from
					// ConfigValueParser.ᚕ.
					if (responseFile._location == null)
					{
						if (secureLicense2.SourceFile.d_ != null)
						{
							var text2 = secureLicense2.SourceFile.d_;
							if (text2.StartsWith("isolated:"))
							{
								text2 = text2.Substring(9);
							}
							responseFile._location = Path.Combine(Path.GetDirectoryName(text2), 
								secureLicense2.LicenseId + ".lic");
						}
						else
						{
							responseFile._location = ConfigValueParser.ᚕ(secureLicense2.LicenseId + ".lic");
						}
					}
					valid = responseFile.i_.Count > 0;
					if (valid)
					{
						// A change is assumed when the server flags a new license, when the file's
						// avn differs, or when the reference license is missing.
						if (responseFile.b_["__NEWLICENSE"] == "true")
						{
							flag = true;
							responseFile.b_.Remove("__NEWLICENSE");
						}
						else if (responseFile.avn != secureLicense2.SourceFile.avn || 
							responseFile.i_[secureLicense2.LicenseId] == null)
						{
							flag = true;
						}
						else
						{
							secureLicense = responseFile.i_[secureLicense2.LicenseId];
							var flag2 = false;
							var flag3 = false;
							// Otherwise the server's markers decide. A marker for any other limit
							// means a change. Markers that exist but none for this limit also mean
							// a change. Only this limit's own marker, or no marker at all, means
							// no change.
							var text3 = "__MODIFIEDATSERVER." + limit.el_;
							foreach (DictionaryEntry dictionaryEntry2 in secureLicense.MetaValues)
							{
								var text4 = dictionaryEntry2.Key as string;
								if (text4 != null && 
									string.Compare(text4, 0, "__MODIFIEDATSERVER", 0, 16, true) == 0)
								{
									flag2 = true;
									if (string.Compare(text3, text4, true) != 0)
									{
										flag = true;
										break;
									}
									flag3 = true;
								}
							}
							flag |= (flag2 && !flag3);
						}
						if (secureLicense != null)
						{
							secureLicense.MetaValues.ᚆ("__MODIFIEDATSERVER");
						}
					}
				}
				if (!valid)
				{
					innerException = new SecureLicenseException("E_InvalidResponseFromServer");
				}
			}
			catch (ThreadAbortException ex)
			{
				valid = false;
				throw ex;
			}
			catch (SoapException ex2)
			{
				valid = false;
				throw ex2;
			}
			catch (WebException ex3)
			{
				innerException = (Options.ᚆ ? new SecureLicenseException(
					ex3.ToString(), ex3, ErrorSeverity.Normal, new object[0]) :
					new SecureLicenseException(ex3.Message, ex3, ErrorSeverity.Normal, new object[0]));
				valid = false;
				throw innerException;
			}
			catch (Exception ex4)
			{
				innerException = ex4;
				valid = false;
				throw ex4;
			}
			// A changed file is first passed to ee with true, then applied, which records a
			// low-severity error and asks the caller to retry.
			if (flag)
			{
				if (responseFile != null)
				{
					responseFile.ee(this, true);
				}
				ApplyLicenseFile(responseFile, secureLicense == null ? null : secureLicense.LicenseId);
			}
			if (secureLicense != null && 
				secureLicense.MetaValues["__SUCCESSMESSAGE"] != null)
			{
				secureLicense.MetaValues.Remove("__SUCCESSMESSAGE");
			}
			// An unchanged response still has every license in it decrypted for later use.
			if (!flag && responseFile != null)
			{
				foreach (object obj2 in responseFile.i_)
				{
					var secureLicense4 = (SecureLicense)obj2;
					LoadLicenseKey(secureLicense4);
				}
			}
			return new ServerResult(valid, innerException, secureLicense, flag);
		}

		/// <summary>
		/// Records E_ModifiedOrUnlocked, so a summary failure record exists. It then keeps the file
		/// and picks the child license by id, marks that license as validated and passes the file
		/// to ee with false. Always returns Retry.
		/// </summary>
		public ValidationResult ApplyLicenseFile(LicenseFile file, string licenseId)
		{
			ArgumentGuard.ᚁ(file, "license");
			this.ReportError("E_ModifiedOrUnlocked", this.currentLicense, null, ErrorSeverity.Low, new object[0]);
			this.licenseFile = file;
			if (licenseId != null)
			{
				this.childLicense = file.i_[licenseId];
			}
			else
			{
				this.childLicense = null;
			}
			if (this.childLicense != null)
			{
				this.validatedLicenses.ᚄ(this.childLicense);
			}
			this.licenseFile.ee(this, false);
			return ValidationResult.Retry;
		}

		/// <summary>
		/// Returns the first candidate that parses as a serial for any unencrypted license in the
		/// current file that unlocks by serial. A CryptographicException ends the search with null.
		/// </summary>
		public string FindValidLicenseKey()
		{
			try
			{
				foreach (string text in this.GetCandidateCodes())
				{
					foreach (object obj in this.CurrentLicense.SourceFile.i_)
					{
						SecureLicense secureLicense = (SecureLicense)obj;
						int serialNumber;
						byte[] data;
						if (!secureLicense.IsEncrypted && secureLicense.UnlockBySerial && this.TryParseSerial(text, secureLicense.SerialNumber, out serialNumber, out data))
						{
							return text;
						}
					}
				}
				return null;
			}
			catch (CryptographicException)
			{
			}
			return null;
		}

		public string FindActivationKey(ActivationProfile profile, string hash)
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
				foreach (string text in this.GetCandidateCodes())
				{
					DateTime expires;
					if (this.TryValidateActivation(text, profile.Limit, profile, hash, out expires))
					{
						return text;
					}
				}
				return null;
			}
			catch (CryptographicException)
			{
			}
			return null;
		}

		/// <summary>
		/// Every non-matching candidate goes through IsValidExtension, which reports an error for
		/// it to the active context.
		/// </summary>
		public string FindExtensionKey(IExtendableLimit limit)
		{
			if (limit == null)
			{
				throw new ArgumentNullException("limit");
			}
			try
			{
				foreach (string text in this.GetCandidateCodes())
				{
					int value;
					if (this.IsValidExtension(text, limit, out value))
					{
						return text;
					}
				}
				return null;
			}
			catch (CryptographicException)
			{
			}
			return null;
		}

		/// <summary>
		/// Candidates are the lines of the text that CodeCodec.ᚓ returns for Text, each cut down to
		/// a code at the first serial prefix found. Only unencrypted licenses in the current file
		/// supply prefixes. With no license, no prefixes or no text, the list is empty.
		/// </summary>
		private List<string> GetCandidateCodes()
		{
			var list = new List<string>();
			try
			{
				if (this.CurrentLicense == null)
				{
					return list;
				}
				var prefixes = new List<string>();
				foreach (object obj in this.CurrentLicense.SourceFile.i_)
				{
					var secureLicense = (SecureLicense)obj;
					if (!secureLicense.IsEncrypted && 
						secureLicense.SerialNumber.bl_ != null)
					{
						prefixes.Add(secureLicense.SerialNumber.bl_);
					}
				}
				if (prefixes.Count == 0)
				{
					return list;
				}
				var text = (CodeCodec.ᚓ("Text") as string);
				if (text == null || text.Length == 0)
				{
					return list;
				}
				foreach (string line in text.Split(
					new[] { '\r', '\n' }, 
					StringSplitOptions.RemoveEmptyEntries))
				{
					var text3 = line.Trim();
					foreach (string value in prefixes)
					{
						var num = text3.IndexOf(value);
						if (num != -1)
						{
							// The code runs from the prefix to the next space or tab. With no
							// whitespace it runs to the end of the line. For example, Key:
							// XY12-345 (trial) with prefix XY yields XY12-345.
							var num2 = text3.IndexOfAny(new[] { ' ', '\t' }, num);
							if (num2 != -1)
							{
								text3 = text3.Substring(num, num2 - num);
							}
							else if (num > 0)
							{
								text3 = text3.Substring(num);
							}
							list.Add(text3);
							break;
						}
					}
				}
				return list;
			}
			catch (ExternalException)
			{
			}
			return list;
		}

		/// <summary>
		/// Reverses the whole array, then reverses the first (last byte modulo (length - 2)) bytes.
		/// For example, a 6-byte array whose last byte is 9 gives 9 % 4 = 1, a one-byte no-op.
		/// </summary>
		private byte[] DecodeSimple(byte[] data, SecureLicenseContext context)
		{
			Array.Reverse(data);
			Array.Reverse(data, 0, data[data.Length - 1] % (data.Length - 2));
			return data;
		}

		/// <summary>
		/// XORs the data cyclically with the decrypted cipher key in a single pass, then wipes the
		/// key.
		/// </summary>
		private byte[] DecodeBasic(byte[] data, SecureLicenseContext context)
		{
			var index = 0;
			byte[] key;

			using (var rijndael = new RijndaelManaged())
			{
				rijndael.IV = new byte[16];
				rijndael.Key = this.sessionKey;
				key = rijndael.CreateDecryptor().TransformFinalBlock(this.encryptedCipher, 0, this.encryptedCipher.Length);
			}

			for (int pass = 0, passes = 1; pass < passes; pass++)
			{
				for (var j = 0; j < data.Length; j++)
				{
					data[j] ^= key[(index++)];
					if (index == key.Length)
					{
						index = 0;
					}
				}
				if (key.Length % data.Length == 0)
				{
					index++;
				}
			}
			Array.Clear(key, 0, key.Length);
			return data;
		}

		/// <summary>
		/// AES-decrypts the data with the cipher key and an all-zero IV. Padding errors surface as
		/// exceptions, which DecodeCode catches.
		/// </summary>
		private byte[] DecodeAdvanced(byte[] data, SecureLicenseContext context)
		{
			using (var memoryStream = new MemoryStream())
			{
				using (Rijndael rijndael = new RijndaelManaged())
				{
					using (var rijndaelManaged = new RijndaelManaged())
					{
						rijndaelManaged.IV = new byte[16];
						rijndaelManaged.Key = sessionKey;
						rijndael.Key =
							rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedCipher, 0, encryptedCipher.Length);
					}
					rijndael.IV = new byte[16];
					using (var cryptoStream = new CryptoStream(
						memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cryptoStream.Write(data, 0, data.Length);
						cryptoStream.Flush();
						cryptoStream.FlushFinalBlock();
						memoryStream.Flush();
						rijndael.Clear();
						cryptoStream.Clear();
					}
					var array = memoryStream.ToArray();
					return array;
				}
			}
		}

		/// <summary>
		/// XORs with the serial key at index i % (keyLength - 1), so the key's last byte is never
		/// used. The body is everything but the first byte and the last two. The pad is the last
		/// and first bytes, and the starting pad index comes from the second-to-last byte, with 255
		/// meaning 1. A start above 2 returns the whole XORed data instead of the body.
		/// </summary>
		private byte[] DecodeSerialNumber(byte[] data, SecureLicenseContext context)
		{
			byte[] key;
			using (var rijndaelManaged = new RijndaelManaged())
			{
				rijndaelManaged.IV = new byte[16];
				rijndaelManaged.Key = sessionKey;
				key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedSerialKey, 0, encryptedSerialKey.Length);
			}
			for (var i = 0; i < data.Length; i++)
			{
				data[i] ^= key[i % (key.Length - 1)];
			}
			Array.Clear(key, 0, key.Length);

			var pad = new byte[2];
			var body = new byte[data.Length - 3];
			Array.Copy(data, 1, body, 0, body.Length);
			var index = 0;
			pad[1] = data[0];
			pad[0] = data[data.Length - 1];
			index = (int)data[data.Length - 2];
			if (index == 255)
			{
				index = pad.Length - 1;
			}
			if (index < 0 || index > pad.Length)
			{
				return data;
			}
			// Ten passes XOR the body from its end backwards, cycling the pad index downwards. For
			// example, with a 4-byte body starting at 0, the order is pad[0], pad[1], pad[0],
			// pad[1]. An even body length makes the next pass start one step further on.
			for (int i = 0; i < 10; i++)
			{
				if (index == -1)
				{
					index = pad.Length - 1;
				}
				for (var j = body.Length - 1; j >= 0; j--)
				{
					body[j] ^= pad[index--];
					if (index == -1)
					{
						index = pad.Length - 1;
					}
				}
				if ((data.Length - 3) % pad.Length == 0)
				{
					index--;
				}
			}
			return body;
		}

		/// <summary>
		/// AES-decrypts the data with the activation key and an all-zero IV, which undoes the
		/// encryption in BuildActivationCode.
		/// </summary>
		private byte[] DecodeActivationCode(byte[] data, SecureLicenseContext context)
		{
			using (Rijndael rijndael = new RijndaelManaged())
			{
				using (var rijndaelManaged = new RijndaelManaged())
				{
					rijndaelManaged.IV = new byte[16];
					rijndaelManaged.Key = sessionKey;
					rijndael.Key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(encryptedActivationKey, 0, encryptedActivationKey.Length);
				}
				rijndael.IV = new byte[16];
				return rijndael.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// One pending HTML injection for a page, keyed by htmlId in pageRegistrations. The
		/// rendered flag makes sure the HTML is written at most once, whichever event fires first.
		/// </summary>
		private sealed class PageRegistration
		{
			public Control control;

			public DisplayMode displayMode;

			public string html;

			public string htmlId;

			public SecureLicense license;

			public SecureLicenseContext owner;

			public bool useResponseBuffer;

			private bool rendered;

			public Page page;

			/// <summary>
			/// Fallback at PreRender: if neither page event rendered, the HTML is written straight
			/// into the response.
			/// </summary>
			public void OnPreRender(object sender, EventArgs e)
			{
				if (this.rendered)
				{
					return;
				}
				this.rendered = true;
				this.owner.GetHttpContext().Response.Write(this.html);
			}

			/// <summary>
			/// Runs on Init and again on Load. It does nothing once rendered, or when the owner's
			/// active license is no longer the license this was registered for.
			/// </summary>
			public void OnPageLoad(object sender, EventArgs e)
			{
				if (this.owner.activeLicense != this.license || this.rendered)
				{
					return;
				}

				var target = this.control;
				var mode = this.displayMode;
				// Placing HTML after a control needs a target with a parent. Without one, this
				// mode falls back to a startup script.
				if (mode == DisplayMode.ᚂ && (target == null || target is Page || target.Parent == null))
				{
					mode = DisplayMode.ᚁ;
				}
				// Buffered mode replaces the whole response with a minimal page around the HTML
				// and ends it. Response.End stops the request, so the switch below does not run.
				// An unbuffered response gets a warning and NotSupportedException.
				if (this.useResponseBuffer)
				{
					HttpContext httpContext = this.owner.GetHttpContext();
					if (!httpContext.Response.Buffer)
					{
						this.owner.ReportWarning("E_AspNetNotBuffered", null, new object[0]);
						throw new NotSupportedException();
					}
					httpContext.Response.Clear();
					httpContext.Response.Write("<html><body>");
					httpContext.Response.Write(this.html);
					httpContext.Response.Write("</body></html>");
					httpContext.Response.End();
				}
				switch (mode)
				{
				case DisplayMode.ᚁ:
					this.page.ClientScript.RegisterStartupScript(typeof(Page), "XSLB:" + this.htmlId, this.html);
					break;
				case default(DisplayMode):
					this.page.ClientScript.RegisterClientScriptBlock(typeof(Page), "XSLB:" + this.htmlId, this.html, false);
					break;
				case DisplayMode.ᚂ:
					if (target == null || target is Page || target.Parent == null)
					{
						this.page.Controls.Add(new LiteralControl(this.html));
					}
					else
					{
						target.Parent.Controls.AddAt(target.Parent.Controls.IndexOf(target) + 1, new LiteralControl(this.html));
					}
					break;
				}
				this.rendered = true;
			}
		}

		private sealed class DelayedValidation
		{
			public DelayedLimit limit;

			public Thread worker;

			public SecureLicenseContext owner;

			/// <summary>
			/// Runs one delayed limit on its worker thread. Whatever the outcome, it removes itself
			/// from the owner's table. The last worker to finish reports overall success or
			/// failure, removes the owner from the license's pending changes and disposes the
			/// owner.
			/// </summary>
			public void Run()
			{
				try
				{
					try
					{
						// The empty lock waits until StartDelayedValidation has started every
						// worker and released the owner.
						lock (this.owner)
						{
						}
						if (this.limit.DelayValidate(this.owner) != ValidationResult.Valid)
						{
							this.owner.ReportError("E_DelayedFailed", this.limit, null, ErrorSeverity.Normal, new object[0]);
						}
					}
					catch (Exception ex)
					{
						this.owner.ReportError("E_DelayedFailed", this.limit, ex, ErrorSeverity.High, new object[0]);
					}
				}
				finally
				{
					lock (this.owner)
					{
						var license = this.owner.currentLicense;
						this.owner.delayedValidations.Remove(((Limit)this.limit).el_);
						if (this.owner.delayedValidations.Count == 0)
						{
							// Success means no error was recorded during the delayed run and no
							// summary failure exists. Only then is the license file flushed and
							// completion raised. Otherwise the failure event gets the summary
							// record.
							if (!this.owner.hasValidationError && this.owner.failureRecord == null)
							{
								this.limit.License.FlushLicenseFile(this.owner, false);
								SecureLicenseProvider.RaiseDelayedValidationComplete(this.owner, new LicenseFailureContext(this.owner));
							}
							else
							{
								SecureLicenseProvider.RaiseValidationFailed(this.owner, new LicenseFailureContext(this.limit.License, this.owner, this.owner.failureRecord));
								this.owner.WaitForDelayed(10000, this.owner.lastRecord, this.limit);
							}
							if (license != null)
							{
								lock (SecureLicenseProvider.SyncRoot)
								{
									license.pendingChanges.Remove(this.owner);
								}
							}
							this.owner.Dispose();
						}
					}
				}
			}
		}
	}
}
