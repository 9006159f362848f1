/*
 * Acts as the licensing context for one validation run: it wraps the framework LicenseContext and
 * forwards saved-key and service calls to the context it replaced. The internal constructor
 * unpacks key material from an assembly attribute and two embedded image resources and checks it
 * with RSA. The pieces it keeps are encrypted under a random per-context session key; the parse,
 * signature and license-state helpers decrypt them only when needed and clear the plain copies.
 * Errors go through ReportError into a tree of ValidationRecords, and delayed limits run on their
 * own threads, which StartDelayedValidation starts together. CallServer talks to a license server
 * and may queue a replacement file through RetryWith, RenderHtml injects markup into ASP.NET
 * pages, and Close disposes the context only once no delayed, reporting or async work remains.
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
using System.Web.UI;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[ComVisible(false)]
	public sealed partial class SecureLicenseContext : LicenseContext, IDisposable
	{
		#region Class constraints

		/// <summary>
		/// Expected first bytes of the unpacked key blob; when they differ the constructor returns
		/// quietly and leaves every key field null.
		/// </summary>
		private static readonly byte[] HeaderSignature = new byte[] { 0x58, 0x4C, 0x4B };
		private static readonly Version v3_0 = new Version(3, 0);
		/// <summary>
		/// The constructor accepts only blobs whose packed version equals this value.
		/// </summary>
		public static readonly Version CurrentVersion = v3_0;

		#endregion Class constraints

		#region Instance disposal

		/// <summary>
		/// Licenses and license files queued by DisposeIfNotUsed, which never adds the same object
		/// twice; Dispose walks this list.
		/// </summary>
		private readonly ArrayList _toDispose = new ArrayList();

		internal void DisposeIfNotUsed(SecureLicense license)
		{
			if (!_toDispose.Contains(license)) _toDispose.Add(license);
		}

		internal void DisposeIfNotUsed(LicenseFile LicenseFile)
		{
			if (!_toDispose.Contains(LicenseFile)) _toDispose.Add(LicenseFile);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the disposing path does any work; the finalizer passes false, so nothing here runs
		/// during finalization.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Clearing the checked set first means HaveCheckedLicense reports false for
				// everything after disposal.
				_checkedLicenses.Clear();
				foreach (object disp in _toDispose)
				{
					SecureLicense lic = disp as SecureLicense;
					
					if (lic != null)
					{
						// Every queued license has its runtime state reset, but the license chosen
						// by SetValidLicense is left undisposed so the caller can keep using it.
						lic.ResetRuntimeState();
						if (lic != _selectedLicense) lic.Dispose();
					}
					else
					{
						LicenseFile lf = disp as LicenseFile;
						if (lf != null)
						{
							// A file's licenses are always reset, but the file itself is disposed
							// only when it is not the file that holds the selected license.
							foreach (SecureLicense liclfdisp in lf.Licenses) liclfdisp.ResetRuntimeState();
							if ((_selectedLicense == null) || (_selectedLicense.LicenseFile != lf))
								lf.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls the non-disposing path, which does nothing; Dispose suppresses this finalizer.
		/// </summary>
		~SecureLicenseContext()
		{
			Dispose(false);
		}

		#endregion

		/// <summary>
		/// Random identifier of 32 hex digits, unique to each context instance.
		/// </summary>
		private string _contextId = Guid.NewGuid().ToString("N");
		public string ContextId { get { return _contextId; } }

		/// <summary>
		/// Context that was current when this one was built; UsageMode and the saved-key and
		/// service overrides delegate to it.
		/// </summary>
		private readonly LicenseContext _original;
		/// <summary>
		/// License chosen as valid; Dispose and the HTML renderers compare against it.
		/// </summary>
		private SecureLicense _selectedLicense;

		/// <summary>
		/// Builds a lightweight context for resolving a license without loading any key material,
		/// so _sessionKey stays null and EnsureLicenseState returns false. Fields are set only when
		/// Check.CheckCalledByThisAssembly returns true. The licensed type and instance come from
		/// the template, or else the manager's current context, or else fall back to SecureLicense
		/// and the license itself.
		/// </summary>
		internal SecureLicenseContext(SecureLicense license, SecureLicenseContext template)
		{
			if (Check.CheckCalledByThisAssembly())
			{
				_original = LicenseManager.CurrentContext;
				if (template == null) 
				{
					template = SecureLicenseManager.CurrentContext;
				}
				if (template == null)
				{
					_licensedType = typeof(SecureLicense);
					_instance = license;
				}
				else
				{
					_licensedType = template._licensedType;
					_instance = template._instance;
				}
				_validatingLicense = license;
			}
		}

		/// <summary>
		/// Builds a full validation context and, when a licensed type is known, unpacks the key
		/// material bound to that type's assembly. The steps must run in this order, because each
		/// stage supplies the key, IV or offset for the next and the shared index advances through
		/// the blob as fields are read. A wrong header or version returns early with all key fields
		/// null; a missing key attribute or a failed signature check throws.
		/// </summary>
		internal SecureLicenseContext(LicenseContext original, Type licensedType, object instance, LicenseValidationRequestInfo requestInfo, StackTrace stackTrace)
		{
			Check.CheckCalledByThisAssembly();

			_original = original;
			_licensedType = licensedType;
			_instance = instance;
			_requestInfo = requestInfo;
			_stackTrace = stackTrace;

			// With no explicit type, the instance's runtime type decides which assembly's key
			// attribute is read.
			if (_licensedType == null && instance != null) _licensedType = instance.GetType();
			
			if (_licensedType != null)
			{
				byte[] buffer;
				LicenseKeyAttribute pka = Attribute.GetCustomAttribute(_licensedType.Assembly, typeof(LicenseKeyAttribute)) as LicenseKeyAttribute;
				string scrambledKey = null;
				int index, vint;
				// LicenseKeyAttribute data is preferred; when it is absent, the Feature string of
				// another assembly-level attribute is used as the packed key text.
				if (pka == null)
				{
					System.Reflection.ObfuscationAttribute ao = Attribute.GetCustomAttribute(_licensedType.Assembly, typeof(System.Reflection.ObfuscationAttribute)) as System.Reflection.ObfuscationAttribute;
					if (ao != null) scrambledKey = ao.Feature;
				}
				else scrambledKey = pka.Data;
				if (scrambledKey != null)
				{
					// The key text is turned into bytes with the fixed character table given here
					// and then passed through SharedToolbox.Scramble; the result is the blob read
					// below.
					buffer = SharedToolbox.Scramble(SharedToolbox.StringToByte(scrambledKey, "7$,lsj*0mkyL._JV3b{Y;^HO~nSK8W@?[w`9F%RP(!qiC52DA&/4v:p)ZcU-6T|Med§GN=g'hoE}+]zQBft¶ax#rI1X"));
				} 
				else throw new SecureLicenseException("E_MissingPublicKey", null, ErrorSeverity.High, licensedType.Assembly);
				index = 0;
				
				// Compares the first HeaderSignature.Length bytes; when all of them match, index
				// ends at 3.
				for (; index < HeaderSignature.Length; index++)
				{
					if (buffer[index] != HeaderSignature[index]) return;
				}

				// A 32-bit value packs the major version in its high 16 bits and the minor in its
				// low 16; for example 0x00030000 gives 3.0, which matches CurrentVersion.
				vint = BitConverter.ToInt32(buffer, index);
				index += 4;

				if ((new Version(vint >> 16, vint & 0xffff)) != CurrentVersion) return;

				
				// This 128-byte block does double duty: its first 16 bytes are the AES IV and the
				// next 32 the AES key for the following field, and the whole block is later
				// checked as the RSA signature over encData.
				byte[] keySeedR = new byte[128];
				ReadData(buffer, keySeedR, ref index);
				
				byte[] pke;
				using (RijndaelManaged rij = new RijndaelManaged())
				{
					byte[] temp = new byte[16];
					Buffer.BlockCopy(keySeedR, 0, temp, 0, temp.Length);
					rij.IV = temp;
					temp = new byte[32];
					Buffer.BlockCopy(keySeedR, rij.IV.Length, temp, 0, temp.Length);
					rij.Key = temp;
					temp = new byte[32];
					// The next 32 bytes are decrypted into pke, which later serves as the IV for
					// decrypting encData.
					ReadData(buffer, temp, ref index);
					pke = rij.CreateDecryptor().TransformFinalBlock(temp, 0, temp.Length);
				}
				byte[] key = new byte[32];
				// The AES key for encData is 32 bytes taken from offset 128 of an embedded image
				// resource's raw bytes.
				Buffer.BlockCopy(Images.ProtectedSmall_png_, 128, key, 0, key.Length);

				// encData is length-prefixed: a 32-bit little-endian count, then that many bytes.
				int len = BitConverter.ToInt32(buffer, index);
				index += 4;
				byte[] encData = new byte[len];
				ReadData(buffer, encData, ref index);

				byte[] knownProvider = null;
				// The RSA modulus is hidden in another embedded image. The pixels are locked as
				// 32-bit ARGB and copied out, then ReadArray reads a 2-byte length followed by
				// that many modulus bytes.
				using (MemoryStream ms = new MemoryStream(Images.BigError_png_))
				{
					using (Bitmap image = Image.FromStream(ms) as Bitmap)
					{
						BitmapData bd = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
						byte[] data = new byte[bd.Stride * bd.Height];
						Marshal.Copy(bd.Scan0, data, 0, data.Length);
						byte[] l = new byte[2];
						int tempIndex = ReadArray(l, data, 0);
						knownProvider = new byte[(int)BitConverter.ToInt16(l, 0)];
						ReadArray(knownProvider, data, tempIndex);

						image.UnlockBits(bd);
					}
				}

				// The modulus is passed unencrypted here because the session key does not exist
				// yet.
				RSACryptoServiceProvider pr = GetProvider(knownProvider, false);

				try
				{
					// On a failed check the intermediate arrays are cleared before throwing, so
					// the partly unpacked data is not left in memory.
					if (!VerifyHash(pr, encData, keySeedR))
					{
						Array.Clear(encData, 0, encData.Length);
						Array.Clear(knownProvider, 0, knownProvider.Length);
						throw new SecureLicenseException("E_InvalidPublicKey");
					}
				}
				finally
				{
					// Disposal errors are swallowed, and reported only in developer mode, so they
					// never replace the outcome of the check above.
					try
					{
						((IDisposable)pr).Dispose();
					}
					catch (Exception e)
					{
						if (_requestInfo != null && _requestInfo.DeveloperMode)
							ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
					}
				}

				using (Rijndael be = new RijndaelManaged())
				{
					// Once the values are copied into the cipher object, the pke and key arrays
					// are cleared.
					be.IV = pke;
					be.Key = key;
					Array.Clear(pke, 0, pke.Length);
					Array.Clear(key, 0, key.Length);
					encData = be.CreateDecryptor().TransformFinalBlock(encData, 0, encData.Length);
				}


				// The decrypted encData starts with a 16-bit length L. Bytes 2 to L+1 are DES
				// ciphertext, followed by an 8-byte DES key and an 8-byte IV, which is why reading
				// starts at L+2.
				byte[] encPublicKey = new byte[(int)BitConverter.ToInt16(encData, 0)];
				index = encPublicKey.Length + 2;

				DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
				try
				{
					byte[] desKey = new byte[8];
					ReadData(encData, desKey, ref index);
					provider.Key = desKey;
					desKey = new byte[8];
					ReadData(encData, desKey, ref index);
					provider.IV = desKey;

					// Decrypts only the L ciphertext bytes after the length prefix; the result is
					// then reversed end to end before any field is read.
					encPublicKey = provider.CreateDecryptor().TransformFinalBlock(encData, 2, encPublicKey.Length);
					Array.Clear(buffer, 0, buffer.Length);
					Array.Clear(encData, 0, encData.Length);
					Array.Reverse(encPublicKey, 0, encPublicKey.Length);

					// After the reversal the layout from offset 32 is: a 16-byte key id, three
					// 32-byte fields, one skipped byte, and then a length byte.
					index = 32;
					_keyId = new byte[16];
					ReadData(encPublicKey, _keyId, ref index);
					_license = new byte[32];
					ReadData(encPublicKey, _license, ref index);
					_serial = new byte[32];
					ReadData(encPublicKey, _serial, ref index);
					_activation = new byte[32];
					ReadData(encPublicKey, _activation, ref index);
					index++; //the next byte is ignored
					// The signature modulus length is the length byte times 8; a byte value of 16
					// gives a 128-byte field.
					int key3Length = encPublicKey[index++] << 3;
					_signature = new byte[key3Length];
					ReadData(encPublicKey, _signature, ref index);

					Array.Clear(encPublicKey, 0, encPublicKey.Length);
                    // A fresh random 32-byte session key is made for each context. Every kept
                    // field is re-encrypted under it with a zero IV, and the plain copies are
                    // cleared.
                    RNGCryptoServiceProvider randomProvider = new RNGCryptoServiceProvider();
					_sessionKey = new byte[32];
					randomProvider.GetBytes(_sessionKey);

					using (RijndaelManaged r = new RijndaelManaged())
					{
						r.IV = new byte[16];
						r.Key = _sessionKey;

						// val keeps a reference to the plain array so it can be cleared once the
						// encrypted copy replaces the field.
						byte[] val = _license;
						_license = r.CreateEncryptor().TransformFinalBlock(_license, 0, _license.Length);
						Array.Clear(val, 0, val.Length);

						val = _serial;
						_serial = r.CreateEncryptor().TransformFinalBlock(_serial, 0, _serial.Length);
						Array.Clear(val, 0, val.Length);

						val = _activation;
						_activation = r.CreateEncryptor().TransformFinalBlock(_activation, 0, _activation.Length);
						Array.Clear(val, 0, val.Length);


						val = _signature;
						_signature = r.CreateEncryptor().TransformFinalBlock(_signature, 0, _signature.Length);
						Array.Clear(val, 0, val.Length);

						// The RSA modulus used for the check above is also kept, encrypted, in
						// _pke.
						_pke = r.CreateEncryptor().TransformFinalBlock(knownProvider, 0, knownProvider.Length);
						Array.Clear(knownProvider, 0, knownProvider.Length);
					}
				}
				finally
				{
					// Clear releases the DES provider's key state on both the success and the
					// failure path.
					provider.Clear();
				}

			}
		}

		/// <summary>
		/// Copies dest.Length bytes from keys at index and advances index by the same amount, so
		/// consecutive calls read consecutive fields.
		/// </summary>
		private static void ReadData(byte[] keys, byte[] dest, ref int index)
		{
			Buffer.BlockCopy(keys, index, dest, 0, dest.Length);
			index += dest.Length;
		}

		/// <summary>
		/// Rebuilds one byte from the lowest bit of eight source bytes, least significant bit
		/// first, skipping every source byte whose offset modulo 4 is 3. Starting at dx 0 it reads
		/// offsets 0, 1, 2, 4, 5, 6, 8 and 9 and leaves dx at 10, so the next call continues where
		/// this one stopped.
		/// </summary>
		private static byte ReadByte(byte[] data, ref int dx)
		{
			byte d = 0;
			for (int i = 0; i < 8; i++, dx++)
			{
				if ((dx % 4) == 3) dx++;
				d |= (byte)((data[dx] & 1) << i);
			}
			return d;
		}

		/// <summary>
		/// Fills hidden one byte at a time through ReadByte and returns the offset after the last
		/// bit read, so calls can be chained; two bytes read from offset 0 end at 21.
		/// </summary>
		private static int ReadArray(byte[] hidden, byte[] data, int dx)
		{
			for (int i = 0; i < hidden.Length; i++)
				hidden[i] = ReadByte(data, ref dx);
			return dx;
		}

		#region Properties

		/// <summary>
		/// The usage mode always comes from the wrapped original context.
		/// </summary>
		public override LicenseUsageMode UsageMode
		{
			get { return _original.UsageMode; }
		}

		/// <summary>
		/// Caches a three-state answer (0 not yet computed, 1 true, 2 false), so the Toolbox check
		/// runs at most once per context.
		/// </summary>
		int _isWebRequest;
		public bool IsWebRequest { get { if (_isWebRequest == 0) _isWebRequest = (Toolbox.IsWebRequest ? 1 : 2); return _isWebRequest == 1; } }

		/// <summary>
		/// Decided by the instance's type alone and not cached.
		/// </summary>
		public bool IsWebServiceRequest { get { return _instance is System.Web.Services.WebService; } }
		
		int _isServiceRequest;
		public bool IsServiceRequest { get { if (_isServiceRequest == 0) _isServiceRequest = (Toolbox.IsServiceRequest ? 1 : 2); return _isServiceRequest == 1; } }
		
		/// <summary>
		/// Forms may be shown only outside services and web requests, and only when the request
		/// info does not forbid them; RequestInfo supplies a default if none was given.
		/// </summary>
		public bool CanShowWindowsForm { get { return !IsServiceRequest && !IsWebRequest && !RequestInfo.DontShowForms; } }
		
		/// <summary>
		/// Per-context storage exposed to callers; this class does not use it itself.
		/// </summary>
		private Hashtable _items = new Hashtable();
		public Hashtable Items { get { return _items; } }

		bool _showHelpButton;
		internal bool ShowHelpButton { get { return _showHelpButton; } set { _showHelpButton = value; } }

		bool _canSkipFailureReport;
		public bool CanSkipFailureReport { get { return _canSkipFailureReport; } set { _canSkipFailureReport = value; } }

		bool _hasFormBeenShown;
		/// <summary>
		/// The setter ORs the value in, so once this flag is true it cannot be set back to false.
		/// </summary>
		public bool HasFormBeenShown { get { return _hasFormBeenShown; } set { _hasFormBeenShown |= value; } }

		bool _hasAdminBeenPrompted;
		/// <summary>
		/// Same one-way latch as HasFormBeenShown.
		/// </summary>
		public bool HasAdminBeenPrompted { get { return _hasAdminBeenPrompted; } set { _hasAdminBeenPrompted |= value; } }

		bool _stopLooking;
		public bool StopLooking { get { return _stopLooking; } set { _stopLooking = value; } }
		
		object _instance;
		public object Instance { get { return _instance; } }

		Type _licensedType;
		public Type LicensedType { get { return _licensedType; } }

		LicenseValidationRequestInfo _requestInfo;
		public LicenseValidationRequestInfo RequestInfo
		{
			get
			{
				// When no request info was supplied, a default instance is created and made
				// read-only, so later callers cannot change it.
				if (_requestInfo == null)
				{
					_requestInfo = new LicenseValidationRequestInfo();
					_requestInfo.MakeReadOnly();
				}
				return _requestInfo;
			}
		}

		SupportInfo _supportInfo;
		public SupportInfo SupportInfo
		{
			get
			{
				// Resolved once: first from the request info, otherwise from the licensed type's
				// help attribute, which is then stored back on the request info.
				if (_supportInfo == null)
				{
					_supportInfo = RequestInfo.SupportInfo;
					if (_supportInfo == null)
					{
						_supportInfo = LicenseHelpAttribute.GetSupportInfo(_licensedType);
						RequestInfo.SupportInfo = _supportInfo;
					}
				}
				
				return _supportInfo;
			}
		}

		string _assemblyName;
		internal string AssemblyName
		{
			get
			{
				// Computed on first use. It stays null while no licensed type is known, and is
				// retried on each call in that case.
				if (_assemblyName == null && _licensedType != null)
					_assemblyName = _licensedType.Assembly.GetName().Name;
				return _assemblyName;
			}
		}

		ValidationRecord _latestValidationRecord;
		public ValidationRecord LatestValidationRecord { get { return _latestValidationRecord; } }

		ValidationRecordCollection _validationRecords = new ValidationRecordCollection();
		public ValidationRecordCollection ValidationRecords { get { return _validationRecords; } }

		SecureLicense _validatingLicense;
		public SecureLicense ValidatingLicense { get { return _validatingLicense; } }

		ValidationRecord _validatingRecord;

		bool _hasDelayFailed;
		/// <summary>
		/// True while any delayed limit is still registered; entries are removed as their threads
		/// finish.
		/// </summary>
		public bool IsDelayValidating { get { return _delayedLimits != null && _delayedLimits.Count > 0; } }
		public bool HasDelayFailed { get { return _hasDelayFailed; } } 

		ArrayList _asyncRequests = new ArrayList();
		internal bool HasOutstandingAsyncRequests { get { return _asyncRequests != null && _asyncRequests.Count > 0; } }
		/// <summary>
		/// True while the background failure-report thread is running.
		/// </summary>
		internal bool IsReportingFailure { get { return _reportThread != null && _reportThread.IsAlive; } }

		bool _shouldStopDelayed;
		/// <summary>
		/// Once true it stays true, because the setter only takes effect while the flag is false;
		/// CallServerInternal polls it to abandon async calls.
		/// </summary>
		public bool ShouldStopDelayed { get { return _shouldStopDelayed; } set { if (!_shouldStopDelayed) _shouldStopDelayed = value; } }

		int _retry;
		public int Retry { get { return _retry; } set { _retry = value; } }

		/// <summary>
		/// Makes the license both the selected and the validating one. A failed caller check or a
		/// template license clears both instead.
		/// </summary>
		internal void SetValidLicense(SecureLicense license)
		{
			if (!Check.CheckCalledByThisAssembly() || (license != null && license.IsTemplate))
			{
				_selectedLicense = null;
				_validatingLicense = null;
			}
			else
			{
				_selectedLicense = license;
				SetValidatingLicense(license);
			}
		}

		internal SecureLicense _retryLicense;
		internal LicenseFile _retryFile;

		SuperFormTheme _lastTheme;

		/// <summary>
		/// Switching the validating license drops the retry state and the open validating record,
		/// so the next error starts a new parent record. The license is recorded as checked,
		/// decrypted with the session key and made read-only; the first license seen supplies the
		/// theme kept for later forms.
		/// </summary>
		internal void SetValidatingLicense(SecureLicense license)
		{
			if (!Check.CheckCalledByThisAssembly() || (license != null && license.IsTemplate))
			{
				_validatingLicense = null;
			}
			else
			{
				_retryFile = null;
				_retryLicense = null;
				_validatingRecord = null;
				_validatingLicense = license;
				if (license != null)
				{
					_checkedLicenses.Add(license);
					EnsureLicenseState(license);
					((IChange)license).MakeReadOnly();
					if (_lastTheme == null) _lastTheme = license.LicenseFile.SuperFormTheme;
				}
			}
		}

		/// <summary>
		/// Cache of native addresses, filled on the first call to CheckAddresses; only slots 0 to 3
		/// are ever assigned, and the unset slots stay zero.
		/// </summary>
		IntPtr[] ptrs = new IntPtr[10];

		/// <summary>
		/// Resolves two module handles and two exports once. It returns false if the first module
		/// handle cannot be found, or if the first byte at any nonzero export address is 0xCC.
		/// Exports that could not be resolved have a zero address and are skipped.
		/// </summary>
		internal bool CheckAddresses()
		{
			if (ptrs[0] == IntPtr.Zero)
			{
				ptrs[0] = SafeNativeMethods.GetModuleHandle("kernel32");
				ptrs[1] = SafeNativeMethods.GetModuleHandle("ntdll");

				if (ptrs[0] != IntPtr.Zero)
				{
					IntPtr pr = ptrs[0];
					ptrs[2] = SafeNativeMethods.GetProcAddress(pr, "CreateFileW");
					ptrs[3] = SafeNativeMethods.GetProcAddress(pr, "IsDebuggerAttached");
				}
				else return false;
			}
			// Starts at 2 because slots 0 and 1 hold module handles, not function addresses.
			for (int i = 2; i < ptrs.Length; i++)
			{
				if (ptrs[i] != IntPtr.Zero)
				{
					if (Marshal.ReadByte(ptrs[i]) == 0xcc) return false;
				}
			}
			return true;
		}



		SecureLicenseCollection _checkedLicenses = new SecureLicenseCollection();
		#endregion Properties

		/// <summary>
		/// The saved-key and service members only forward to the original context.
		/// </summary>
		public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
		{
			return _original.GetSavedLicenseKey(type, resourceAssembly);
		}
		public override void SetSavedLicenseKey(Type type, string key)
		{
			_original.SetSavedLicenseKey(type, key);
		}

		public override object GetService(Type serviceType)
		{
			return _original.GetService(serviceType);
		}

		/// <summary>
		/// Marked ThreadStatic, so each thread sees its own resolve context; the lock in the setter
		/// does not make the value visible to other threads.
		/// </summary>
		[ThreadStatic]
		private static SecureLicenseContext _resolveContext;
		public static SecureLicenseContext ResolveContext
		{
			get { return _resolveContext; }
			set
			{
				lock (SecureLicenseManager.SyncRoot)
					_resolveContext = value;
			}
		}

		/// <summary>
		/// Disposal is put off while delayed threads, the failure-report thread or async requests
		/// still use this context; the delayed and report threads dispose the context themselves
		/// when they finish.
		/// </summary>
		internal void Close()
		{
			if (!IsDelayValidating && !IsReportingFailure && !HasOutstandingAsyncRequests)
			{
				Dispose();
			}
		}

		/// <summary>
		/// Resolve contexts always show the help button.
		/// </summary>
		public static SecureLicenseContext CreateResolveContext(SecureLicense license, SecureLicenseContext template)
		{
			SecureLicenseContext c = new SecureLicenseContext(license, template);
			c.ShowHelpButton = true;
			return c; 
		}

		public static SecureLicenseContext CreateResolveContext(SecureLicense license)
		{
			return CreateResolveContext(license, null);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static SecureLicenseContext CreateSurrogate(object instance)
		{
			Check.NotNull(instance, "instance");

			SecureLicenseContext c = new SecureLicenseContext(LicenseManager.CurrentContext, instance.GetType(), instance, null, new StackTrace(1, false));
			
			return c;
		}

		public DateTime CurrentDateAndTime
		{
			get
			{
				// A test date of MinValue means none is set, and the real UTC time is used. A test
				// date earlier than now throws, so a test date can only move time forward.
				DateTime ret = RequestInfo.TestDate;
				if (ret == DateTime.MinValue) return DateTime.UtcNow;
				else if (ret < DateTime.UtcNow)
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				return ret;
			}
		}

		StackTrace _stackTrace;
		public StackTrace StackTrace { get { return _stackTrace; } }

		/// <summary>
		/// Looks for the page on the instance itself, then on the control's Page, then on the
		/// current HTTP handler; returns null when IIS is not available.
		/// </summary>
		public System.Web.UI.Page GetWebPage()
		{
			if (_page != null) return _page;
			if (!Toolbox.IisIsAvailable) return null;
			HttpContext httpContext = null;
			System.Web.UI.Page ret = null;
			try
			{
				if (_instance is System.Web.UI.Control)
				{
					ret = _instance as System.Web.UI.Page;
					if (ret != null) return ret;

					ret = ((System.Web.UI.Control)_instance).Page;
					if (ret != null) return ret;
					
				}

				httpContext = HttpContext.Current;

				if (httpContext != null)
					ret = httpContext.Handler as System.Web.UI.Page;

				return ret;
			}
			finally
			{
				// Stores whatever was found, including null. Only a non-null cached page
				// short-circuits, so a null result is looked up again on the next call.
				_page = ret;
			}
		}

		System.Web.UI.Page _page;
		HttpContext _httpContext;

		Hashtable _htmlRenderers;
		/// <summary>
		/// Holds one piece of HTML to emit into an ASP.NET page, together with the context and
		/// license it was registered under.
		/// </summary>
		private sealed class HtmlRender
		{
			public Control _instance;
			public HtmlLocation _location;
			public string _html;
			public string _htmlId;
			public SecureLicense _validLicense;
			public SecureLicenseContext _context;
			public bool _exclusive;

			bool _attached;
			public System.Web.UI.Page _page;

			/// <summary>
			/// Fallback that writes the HTML straight into the response when neither Init nor Load
			/// has already attached it.
			/// </summary>
			public void control_PreRender(object sender, EventArgs e)
			{
				if (_attached) return;
				_attached = true;

				_context.GetHttpContext().Response.Write(_html);
			}

			/// <summary>
			/// Wired to both Init and Load, and _attached makes it act only once. It does nothing
			/// if the context's selected license is no longer the license that was validating when
			/// the HTML was registered.
			/// </summary>
			public void control_Init(object sender, EventArgs e)
			{
				if ((_context._selectedLicense != _validLicense) || _attached) return;
				Control ctrl = _instance;
				HtmlLocation loc = _location;
				// Inline placement needs a parent to insert next to, so a missing control, a page,
				// or a control with no parent falls back to the bottom of the page.
				if (loc == HtmlLocation.Inline)
				{
					if (ctrl == null || ctrl is System.Web.UI.Page || ctrl.Parent == null)
						loc = HtmlLocation.Bottom;
				}

				// Exclusive output replaces the whole response, which needs buffering; without it
				// an error is recorded and NotSupportedException is thrown. Response.End ends the
				// request by throwing ThreadAbortException, so the placement switch below is not
				// reached.
				if (_exclusive)
				{
					HttpContext context = _context.GetHttpContext();
					if (!context.Response.Buffer)
					{
						_context.ReportError("E_AspNetNotBuffered", null);
						throw new NotSupportedException();
					}
					context.Response.Clear();
					context.Response.Write("<html><body>");
					context.Response.Write(_html);
					context.Response.Write("</body></html>");
					context.Response.End();
				}
				switch (loc)
				{
					case HtmlLocation.Bottom:
						// The key prefix plus htmlId lets the page register each block only once
						// per type and key.
						_page.ClientScript.RegisterStartupScript(typeof(System.Web.UI.Page), "XSLB:" + _htmlId, _html);
						break;
					case HtmlLocation.Top:
						_page.ClientScript.RegisterClientScriptBlock(typeof(System.Web.UI.Page), "XSLB:" + _htmlId, _html, false);
						break;
					case HtmlLocation.Inline:
						if (ctrl == null || ctrl is System.Web.UI.Page || ctrl.Parent == null)
							_page.Controls.Add(new LiteralControl(_html));
						else
						{
							// Inserts the literal directly after the control within its parent's
							// collection.
							ctrl.Parent.Controls.AddAt(ctrl.Parent.Controls.IndexOf(ctrl) + 1, new LiteralControl(_html));
						}
						break;
				}
				_attached = true;
			}
		}

		/// <summary>
		/// Registers or updates the renderer for htmlId and hooks it to the page's Init, Load and
		/// PreRender events. A second call with the same id updates the existing renderer but
		/// subscribes its handlers again, so the renderer's _attached flag is what keeps the HTML
		/// from appearing twice. Returns false, after recording a low-severity error, when no page
		/// can be found.
		/// </summary>
		public bool RenderHtml(string html, string htmlId, Control control, HtmlLocation location, bool exclusive)
		{
			if (_htmlRenderers == null) _htmlRenderers = new Hashtable();

			Check.NotNull(html, "html");
			Check.NotNull(htmlId, "htmlId");

			HtmlRender r = _htmlRenderers[htmlId] as HtmlRender;
			if (r == null)
			{
				r = new HtmlRender();
				_htmlRenderers[htmlId] = r;
			}
			r._instance = control;
			r._html = html;
			r._htmlId = htmlId;
			r._location = location;
			r._context = this;
			// Captures the validating license now; control_Init later compares it with the
			// selected license.
			r._validLicense = _validatingLicense;
			r._exclusive = exclusive;
			Page p = control as Page;
			if (p == null) p = GetWebPage();
			if (p == null)
			{
				ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low);
				return false;
			}
			
			r._page = p;
			p.Init += r.control_Init;
			p.Load += r.control_Init;
			p.PreRender += r.control_PreRender;
			return true;
		}
		
		/// <summary>
		/// Returns the instance if it is a control; otherwise returns the web page found for this
		/// context, or null.
		/// </summary>
		public Control FindWebControl()
		{
			Control r = _instance as Control;
			if (r == null)
			{
				Page p = GetWebPage();
				if (p != null) return p;
			}
			return r;
		}

		/// <summary>
		/// Resolves the HTTP context from a page instance, then from the control's page, then from
		/// a web service instance, each through reflection with failures ignored, and finally from
		/// HttpContext.Current. The result is cached the same way as the page, so a null result is
		/// looked up again.
		/// </summary>
		public HttpContext GetHttpContext()
		{
			if (_httpContext != null) return _httpContext;
			
			if (!Toolbox.IisIsAvailable) return null;

			HttpContext r = null;

			try
			{
				if (_instance is System.Web.UI.Control)
				{
					Page p = _instance as Page;
					// The first pass tries the instance as a page; the second tries the page that
					// hosts the control.
					for (int i = 0; i < 2; i++)
					{
						if (p != null)
						{
							try
							{
								// Page.Context is read through reflection with non-public binding;
								// any exception leaves r null and the search continues.
								r = typeof(Page).GetProperty("Context", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty).GetValue(p, null) as HttpContext;
							}
							catch
							{
							}
							if (r != null)
								return r;
						}
						p = ((System.Web.UI.Control)_instance).Page;
					}
				}
				else if (_instance is System.Web.Services.WebService)
				{
					try
					{
						r = typeof(System.Web.Services.WebService).GetProperty("Context", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty).GetValue(_instance, null) as HttpContext;
					}
					catch
					{
					}
					if (r != null)
						return r;
				}

				r = HttpContext.Current;

				return r;
			}
			finally
			{
				_httpContext = r;
			}
		}

		/// <summary>
		/// Writes a trace line and records the error; the trace line is the id or message with the
		/// exception message appended directly, with no separator.
		/// </summary>
		public ValidationResult ReportError(string errorIdOrMessage, object referenceObject, Exception exception, ErrorSeverity severity, params object[] args)
		{
			string Eres = "";
			if (exception != null)
				Eres = exception.Message;
			Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace("VLM error:" + errorIdOrMessage + Eres);
			return ReportError(new ValidationRecord(errorIdOrMessage, referenceObject, exception, severity, args));
		}
        /// <summary>
        /// Records the error at Normal severity, with no exception, through the overload above.
        /// </summary>
        public ValidationResult ReportError(string errorIdOrMessage, object referenceObject, params object[] args)
        {
            Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace("VLM error:" + errorIdOrMessage);
            return ReportError(errorIdOrMessage, referenceObject, null, ErrorSeverity.Normal, args);
        }
		/// <summary>
		/// Every error marks the delayed run as failed, even outside delayed validation, which is
		/// why StartDelayedValidation resets the flag. The first error for a license opens a parent
		/// record, and later errors are nested under it until SetValidatingLicense clears it.
		/// Always returns Invalid, so callers can return this call directly.
		/// </summary>
		public ValidationResult ReportError(ValidationRecord record)
		{
			_hasDelayFailed = true;
			MakeValidatingRecord(record);
			if (_validatingRecord == null) _validationRecords.Add(record);
			else _validatingRecord.SubRecords.Add(record);
			_latestValidationRecord = record;
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Picks the license to report against: the validating license, else the record's related
		/// license, else the license that owns a related limit. When none is found, no parent
		/// record is made and the error goes to the top level. Embedded licenses are located by
		/// assembly name; a cached license outside delayed validation gets a low-severity parent
		/// record, any other a derived one.
		/// </summary>
		private void MakeValidatingRecord(ValidationRecord forRecord)
		{
			if (_validatingRecord == null)
			{
				SecureLicense lic = (_validatingLicense == null) ? (forRecord.RelatedObject as SecureLicense) : _validatingLicense;
				if (lic == null && forRecord.RelatedObject is Limit) lic = (forRecord.RelatedObject as Limit).License;
				if (lic != null)
				{
					string loc = lic.LicenseFile.Location;
					if (lic.IsEmbedded) loc = _licensedType.Assembly.GetName().Name;
					if (lic._isCached && !IsDelayValidating) _validatingRecord = new ValidationRecord("E_CouldNotValidateCached", lic, null, ErrorSeverity.Low, lic, loc);
					else _validatingRecord = new ValidationRecord("E_CouldNotValidate", lic, null, ErrorSeverity.Derived, lic, loc);
					_validationRecords.Add(_validatingRecord);
				}
			}
		}

		/// <summary>
		/// Records the error on the manager's current context while holding its sync lock; with
		/// devModeOnly set, it does so only when that context is in developer mode. Returns Invalid
		/// whether or not anything was recorded.
		/// </summary>
		public static ValidationResult ReportErrorOnCurrentContext(string errorIdOrMessage, object referenceObject, Exception exception, ErrorSeverity severity, bool devModeOnly, params object[] args)
		{
			lock (SecureLicenseManager.SyncRoot)
				if ((SecureLicenseManager.CurrentContext != null) && ((devModeOnly == false) || (SecureLicenseManager.CurrentContext.RequestInfo.DeveloperMode)))
					SecureLicenseManager.CurrentContext.ReportError(errorIdOrMessage, referenceObject, exception, severity, args);
			return ValidationResult.Invalid;
		}

		public static ValidationResult ReportErrorOnCurrentContext(string errorIdOrMessage, object referenceObject, bool devModeOnly, params object[] args)
		{
			return ReportErrorOnCurrentContext(errorIdOrMessage, referenceObject, null, ErrorSeverity.Normal, devModeOnly, args);
		}

		public static ValidationResult ReportErrorOnCurrentContext(ValidationRecord record, bool devModeOnly)
		{
			lock (SecureLicenseManager.SyncRoot)
				if ((SecureLicenseManager.CurrentContext != null) && ((devModeOnly == false) || (SecureLicenseManager.CurrentContext.RequestInfo.DeveloperMode)))
					SecureLicenseManager.CurrentContext.ReportError(record);
			return ValidationResult.Invalid;
		}

		Thread _reportThread;
		/// <summary>
		/// Starts a thread only when a failure-report URL is configured; IsReportingFailure tracks
		/// that thread so Close does not dispose the context while it runs.
		/// </summary>
		internal void ReportFailuresToServer()
		{
			if (this.SupportInfo.FailureReportUrl != null)
			{
				_reportThread = new Thread(ReportFailuresToServerInternal);
				_reportThread.Start();
			}
		}

		/// <summary>
		/// Sends a diagnostic report of all validation records as a FAILUREREPORT call and ignores
		/// any failure. The thread then disposes the context unless delayed validation still needs
		/// it.
		/// </summary>
		private void ReportFailuresToServerInternal()
		{
			try
			{
				string info = Toolbox.MakeDiagnosticReportString(SR.GetString("M_FailureReport"), _validationRecords, this);
				LicenseValuesDictionary vals = new LicenseValuesDictionary();
				vals["FAILUREREPORT"] = info;
				vals["Version"] = "1.0";
				CallServer("FAILUREREPORT", this.SupportInfo.FailureReportUrl, null, null, vals, true);
			}
			catch 
			{
			}

			if (!IsDelayValidating)
			{
				Dispose();
			}
		}
		 
		#region Delayed Validation

		/// <summary>
		/// Maps each limit id to its DelayedValidationContext; the table is created on first
		/// registration.
		/// </summary>
		Hashtable _delayedLimits;
		/// <summary>
		/// Runs one delayed limit on its own thread and, when it is the last to finish, settles the
		/// outcome for the whole context.
		/// </summary>
		private sealed class DelayedValidationContext
		{
			public DelayedLimit _limit;
			public Thread _thread;
			public SecureLicenseContext _context;

			public void Go()
			{
				SecureLicenseContext context;
				try
				{
					context = _context;
					// The empty lock waits until StartDelayedValidation has started every thread
					// and released its lock on the context, so no limit begins early.
					lock (context)
					{
					}
					// A result other than Valid and an exception both record E_DelayedFailed
					// against the limit, which also sets _hasDelayFailed.
					ValidationResult valRes = _limit.DelayValidate(_context);
					if (valRes != ValidationResult.Valid)
					{
						_context.ReportError("E_DelayedFailed", _limit, null, ErrorSeverity.Normal);
					}
				}
				catch (Exception e)
				{
					_context.ReportError("E_DelayedFailed", _limit, e, ErrorSeverity.High);
				}
				finally
				{
					context = _context;
					lock (context)
					{
						SecureLicense lic = _context._validatingLicense;
					
						// Under the context lock, only the last thread to remove its entry sees a
						// count of zero and settles the result.
						_context._delayedLimits.Remove(_limit.LimitId);
						if (_context._delayedLimits.Count == 0)
						{
							// Success requires that no error was reported since the run started
							// and that no validating record was opened; then the limit's license
							// is saved and the completion event is raised.
							if (!_context._hasDelayFailed && _context._validatingRecord == null)
							{
								_limit.License.SaveOnValid(_context, false);
								SecureLicenseManager.OnDelayedValidationComplete(_context, new LicenseEventArgs(_context));
							}
							else
							{
								SecureLicenseManager.OnDelayedValidationFailed(_context, new LicenseEventArgs(_limit.License, _context, _context._validatingRecord));
								// On failure the remaining threads get up to 10000 ms to finish
								// before they are aborted; this thread's own limit is excluded
								// from the abort.
								_context.StopDelayed(10000, _context._latestValidationRecord, _limit);
							}
							if (lic != null)
							{
								// The context is removed from the license's pending list under the
								// manager lock, the same lock RegisterForDelayedValidation used to
								// add it.
								lock (SecureLicenseManager.SyncRoot) lic._pendingContexts.Remove(_context);
							}
							_context.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates a background STA thread for the limit, not yet started, and links this context
		/// to the limit's license. A second registration for the same limit id throws
		/// E_DelayAlreadyRegistered.
		/// </summary>
		internal void RegisterForDelayedValidation(DelayedLimit limit)
		{
			Check.NotNull(limit, "limit");
			if (_delayedLimits == null) _delayedLimits = new Hashtable();

			DelayedValidationContext dvc = _delayedLimits[limit.LimitId] as DelayedValidationContext;
			if (dvc == null)
			{
				dvc = new DelayedValidationContext();
				dvc._limit = limit;
				dvc._context = this;
				dvc._thread = new Thread(dvc.Go);
				dvc._thread.IsBackground = true;
				dvc._thread.SetApartmentState(ApartmentState.STA);
				_delayedLimits.Add(limit.LimitId, dvc);

				// The pending list is created outside the lock; additions happen under the manager
				// lock and skip duplicates.
				if (limit.License._pendingContexts == null) limit.License._pendingContexts = new ArrayList();
				lock (SecureLicenseManager.SyncRoot)
				{
					if (!limit.License._pendingContexts.Contains(this))
						limit.License._pendingContexts.Add(this);
				}
			}
			else throw new SecureLicenseException("E_DelayAlreadyRegistered");
		}

		/// <summary>
		/// Clears the failure flag set by errors reported during normal validation, then starts all
		/// threads while holding the context lock, so the empty lock in each Go waits until every
		/// thread has started.
		/// </summary>
		internal void StartDelayedValidation()
		{
			_hasDelayFailed = false;
			if (_delayedLimits == null) return;

			lock (this)
			{
				foreach (DelayedValidationContext dvc in _delayedLimits.Values)
					dvc._thread.Start();
			}
		}

		/// <summary>
		/// Asks the delayed threads to stop and waits for them. timeout is in milliseconds and -1
		/// waits without limit; values below -1 throw.
		/// </summary>
		internal void StopDelayed(int timeout, ValidationRecord record, DelayedLimit limit)
		{
			if (!Check.CheckCalledByThisAssembly()) return;
			Check.NotNull(record, "record");
			if (timeout < -1) throw new ArgumentOutOfRangeException("timeout", timeout, "Must be >= -1.");

			if (_delayedLimits != null && _delayedLimits.Count > 0)
			{
				lock (this)
					_shouldStopDelayed = true;

				// Polls every 10 ms and pulses the manager's sync root each time to wake any
				// threads waiting on it; a timeout of 10000 allows about 1000 polls.
				while ((timeout == -1 || timeout > 0) && _delayedLimits.Count > 0)
				{
					if (Monitor.TryEnter(SecureLicenseManager.SyncRoot))
					{
						try
						{
							Monitor.PulseAll(SecureLicenseManager.SyncRoot);
						}
						finally
						{
							Monitor.Exit(SecureLicenseManager.SyncRoot);
						}
					}
					Thread.Sleep(10);
					if (timeout != -1)
					{
						timeout -= 10;
						if (timeout <= 0) break;
					}
				}

				lock (this)
				{
					foreach (DelayedValidationContext dvc in _delayedLimits.Values)
					{
						// Threads still registered are aborted, except the one for the given
						// limit, which is the calling thread when this runs from Go.
						if (dvc._limit != limit) dvc._thread.Abort();
					}
				}

				// Clearing the entries makes IsDelayValidating false.
				lock (this)
					_delayedLimits.Clear();
			}
		}

		/// <summary>
		/// Outstanding async requests keep Close from disposing the context.
		/// </summary>
		internal void RegisterAsyncRequest(AsyncValidationRequest request)
		{
			_asyncRequests.Add(request);
		}

		internal void CompleteAsyncRequest(AsyncValidationRequest request)
		{
			_asyncRequests.Remove(request);
		}

		internal bool HaveCheckedLicense(SecureLicense license)
		{
			return _checkedLicenses.Contains(license);
		}

		internal void PopulateCheckedLicenses(NoLicenseException ex)
		{
			ex.CheckedLicenses.AddRange(_checkedLicenses);
			ex.CheckedLicenses.MakeReadOnly();
		}

		/// <summary>
		/// Validates a serial number against its info and returns the seed and any extra payload.
		/// The parsed payload needs at least 4 bytes: bytes 0 to 2 hold the seed and byte 3 holds
		/// the low byte of a CRC16 over them. Every failure returns false through
		/// IncDelayParsePeriod, which lengthens the wait before the next parse.
		/// </summary>
		public bool CheckSerialNumber(string serialNumber, SerialNumberInfo sni, out int seed, out byte[] data)
		{
			data = null;
			seed = -1;

			if (serialNumber == null)
				return false;

			byte[] res = ParseLicenseCodeData(serialNumber, null, sni, sni.Algorithm);
			if (res == null)
				return IncDelayParsePeriod();

            if (res.Length < 4)
            {
                return IncDelayParsePeriod();
            }

            byte crc = res[3];
            // Zeroing byte 3 before reading the 32-bit seed means only the three low bytes count,
            // so a valid seed is at most 0xffffff.
            res[3] = 0;
            if (crc != (SharedToolbox.Crc16(res, 0, 3)&0xFF))
                return IncDelayParsePeriod();
			
			// Any bytes after the first 4 are returned as data.
			if (res.Length > 4)
			{
				data = new byte[res.Length - 4];
				Array.Copy(res, 4, data, 0, data.Length);
			}

			seed = BitConverter.ToInt32(res, 0);

			if (seed > 0xffffff)
				return IncDelayParsePeriod();

			// The seed must lie within MinSeed..MaxSeed and fall on the step grid; with MinSeed
			// 1000 and Step 5, a seed of 1015 passes and 1017 fails.
			if (seed < sni.MinSeed || seed > sni.MaxSeed) return IncDelayParsePeriod();
			if ((seed - sni.MinSeed) % sni.Step != 0) return IncDelayParsePeriod();

			// Success zeroes the delay outright, so the two-minute rule in ClearDelayParsePeriod
			// does not apply here.
			_delayParsePeriod = 0;
			return ClearDelayParsePeriod();
		}

		/// <summary>
		/// Milliseconds that ParseLicenseCodeData sleeps before each parse; the value grows with
		/// each failure.
		/// </summary>
		int _delayParsePeriod;
		DateTime _lastFailed;

		/// <summary>
		/// Raises the delay by 1 ms per failure up to 60, then by 100 ms while it is below 65535;
		/// for example, the 61st consecutive failure takes it from 60 to 160. Records the failure
		/// time and always returns false.
		/// </summary>
		private bool IncDelayParsePeriod()
		{
			if (_delayParsePeriod == 0) _delayParsePeriod = 1;
			else if (_delayParsePeriod < 60)
				_delayParsePeriod += 1;
			else if (_delayParsePeriod < 65535)
				_delayParsePeriod += 100;

			_lastFailed = DateTime.Now;
			return false;
		}

		/// <summary>
		/// Resets the delay only if the last failure was more than two minutes ago, so a quick
		/// success after failures keeps the wait; always returns true.
		/// </summary>
		private bool ClearDelayParsePeriod()
		{
			if ((DateTime.Now - _lastFailed).TotalMinutes > 2.0)
				_delayParsePeriod = 0;
			return true;
		}
		#endregion 

		/// <summary>
		/// Checks an extension code for the limit. The payload must be exactly 12 bytes: a 32-bit
		/// hash of the limit id, the extension amount, and a packed expiry value.
		/// </summary>
		public bool CheckLicenseExtension(string code, IExtendableLimit limit, out int amount, out DateTime expires)
		{
			amount = 0;
			expires = DateTime.MinValue;

			Check.NotNull(code, "code");
			Check.NotNull(limit, "limit");

			
			Limit l = limit as Limit;
			// Passing the license's serial number binds the code to it, so the serial bytes are
			// XORed out during parsing.
			byte[] data = ParseLicenseCodeData(code, l.License.SerialNumber, l.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (data == null)
				return IncDelayParsePeriod();

			if (data.Length != 12)
				return IncDelayParsePeriod();

			string l1 = ((Limit)limit).LimitId;
			int h = SharedToolbox.GetHashCode(l1);
			if (h != BitConverter.ToInt32(data, 0))
				return IncDelayParsePeriod();

			amount = BitConverter.ToInt32(data, 4);
			int sample = BitConverter.ToInt32(data, 8);

			// The packed value keeps the year offset from 2000 in the low 10 bits, the month in
			// the next 4 bits and the day in the remaining high bits; a value of 251928 splits
			// into 24, 6 and 15.
			DateTime local = new DateTime((sample & 1023) + 2000, (sample >> 10) & 15 /*2^4*/, (sample >> 14));

			// Adding the local-minus-UTC offset back keeps the decoded wall-clock ticks while the
			// Kind becomes Utc, so the decoded day is not shifted by the local time zone.
			DateTime utc = local.ToUniversalTime();
			expires = utc.AddTicks(local.Ticks - utc.Ticks);

			return ClearDelayParsePeriod();
		}

		/// <summary>
		/// Wraps the check above and reports invalid or expired codes on the manager's current
		/// context; an expired code also resets amount to 0. Expiry is measured against that
		/// current context's date, not this context's, and a MinValue expiry skips the test.
		/// </summary>
		public bool CheckLicenseExtension(string code, IExtendableLimit limit, out int amount)
		{
			DateTime code2;
			if (!CheckLicenseExtension(code, limit, out amount, out code2))
			{
				ReportErrorOnCurrentContext("E_InvalidExtensionCode", limit, false);
				return false;
			}
			if (code2 != DateTime.MinValue && code2 < SecureLicenseManager.CurrentContext.CurrentDateAndTime)
			{
				ReportErrorOnCurrentContext("E_ExpiredExtensionCode", limit, false);
				amount = 0;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds a request code from the larger of the extendable and current values. The value's
		/// 32-bit little-endian bytes get the top bit of byte 0 set and bytes 1 to 3 XORed with 85,
		/// then are encoded with the serial character set; a value of 10 gives 8A 55 55 55 before
		/// encoding.
		/// </summary>
		public string MakeExtensionLimitCode(IExtendableLimit limit)
		{
			byte[] b = BitConverter.GetBytes(Math.Max(limit.ExtendableValue, limit.GetCurrentValue()));
			b[0] |= 128;
			byte ly = 85;
			b[1] ^= ly;
			b[2] ^= ly;
			b[3] ^= ly;

			return SharedToolbox.ByteToString(b, limit.License.SerialNumberInfo.CharacterSet);
		}

		/// <summary>
		/// Checks an activation code, first as bound to the serial number and then unbound. In the
		/// payload, bytes 0 and 1 hold the CRC16 of the UTF-8 hash and bytes 2 and 3 repeat them
		/// XORed with 255 minus the profile reference id. Byte 4 is that id, and an expiry value
		/// packed like an extension code's starts at byte 5.
		/// </summary>
		public bool CheckActivationCode(string code, ActivationLimit limit, ActivationProfile profile, string newHash, out DateTime expires)
		{
			expires = DateTime.MinValue;
			Check.NotNull(code, "code");
			Check.NotNull(limit, "limit");
			Check.NotNull(profile, "profile");

			byte[] t = ParseLicenseCodeData(code, limit.License.SerialNumber, limit.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (t == null)
				t = ParseLicenseCodeData(code, null, limit.License.SerialNumberInfo, limit.CodeAlgorithm);
			if (t == null || t.Length < 6) return IncDelayParsePeriod();
			code = code.ToUpper();

			int refId = profile.ReferenceId;

			// With reference id 3 the mask is 252, so bytes 0x12 0x34 must be followed by 0xEE
			// 0xC8.
			if (t[2] != (byte)(t[0] ^ (0xff - refId))) return IncDelayParsePeriod();
			if (t[3] != (byte)(t[1] ^ (0xff - refId))) return IncDelayParsePeriod();
			if (t[4] != (byte)refId) return IncDelayParsePeriod();

			// A supplied newHash takes precedence over the profile's unlock hash.
			if (BitConverter.ToUInt16(t, 0) != (UInt16)SharedToolbox.Crc16(Encoding.UTF8.GetBytes(newHash == null ? profile.UnlockHash : newHash))) return IncDelayParsePeriod();

			int sample = BitConverter.ToInt32(t, 5);

			DateTime local = new DateTime((sample & 1023) + 2000, (sample >> 10) & 15 /*2^4*/, (sample >> 14));

			DateTime utc = local.ToUniversalTime();
			expires = utc.AddTicks(local.Ticks - utc.Ticks);

			return ClearDelayParsePeriod();
		}

		internal string _deactivationCode;
		long _deactivationTicks;
		/// <summary>
		/// Builds a deactivation confirmation code. The timestamp is taken once and stored, so
		/// repeated calls on the same context give the same code.
		/// </summary>
		public string MakeDeactivationConfirmationCode(ActivationLimit limit)
		{
			Check.NotNull(limit, "limit");

			int lSh = SharedToolbox.GetShortHashCode(limit.License.SerialNumber);
			
			long dt = _deactivationTicks;
			if (dt == 0)
            {
                if (SecureLicenseManager.CurrentContext != null)
                {
                    // Prefers the manager's current context, so that its test date, if any,
                    // applies.
                    _deactivationTicks = SecureLicenseManager.CurrentContext.CurrentDateAndTime.Ticks;
                }
                else
                {
                    _deactivationTicks = CurrentDateAndTime.Ticks;
                }
				dt = _deactivationTicks;
			}
			// A missing active profile is encoded as -1, whose two low bytes are FF FF.
			int apSh = -1;
			if (limit.ActiveProfile != null) apSh = SharedToolbox.GetShortHashCode(limit.ActiveProfile.Hash);
			
			
			// The 12 plain bytes are 2 bytes of the serial's short hash, 2 of the profile's short
			// hash and 8 of ticks; AES with the decrypted activation field as key and a zero IV
			// pads them to one 16-byte block.
			byte[] data = new byte[12];
			
			Array.Copy(BitConverter.GetBytes(lSh), 0, data, 0, 2);
			Array.Copy(BitConverter.GetBytes(apSh), 0, data, 2, 2);
			Array.Copy(BitConverter.GetBytes(dt), 0, data, 4, 8);

			using (Rijndael rij = new RijndaelManaged())
			{
				rij.IV = new byte[16];

				using (RijndaelManaged rij2 = new RijndaelManaged())
				{
					rij2.IV = new byte[16];
					rij2.Key = _sessionKey;
					// The activation field is unwrapped from its session-key encryption only to
					// serve as this key.
					rij.Key = rij2.CreateDecryptor().TransformFinalBlock(_activation, 0, _activation.Length);
				}
				data = rij.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
			}

			// The final 18 bytes are the marker 63, the 16 cipher bytes, and then the first cipher
			// byte repeated at the end.
			byte[] fdata = new byte[18];
			fdata[0] = 63;
			Array.Copy(data, 0, fdata, 1, data.Length);
			Array.Copy(data, 0, fdata, 17, 1);

			StringBuilder r = new StringBuilder(SharedToolbox.ByteToString(fdata, limit.License.SerialNumberInfo.CharacterSet, -1, 0, fdata.Length, true));
			// Inserts a hyphen after every five characters; each insert shifts the text, so
			// hyphens land at positions 5, 11, 17 and so on, leaving groups of five.
			for (int i = 5; i < r.Length; i += 6)
			{
				r.Insert(i, '-');
			}
			// A prefix without a hyphen of its own gets one before it is prepended; a null prefix
			// inserts nothing.
			if (limit.License.SerialNumberInfo.Prefix != null && limit.License.SerialNumberInfo.Prefix.IndexOf('-') == -1) r.Insert(0, '-');
			r.Insert(0, limit.License.SerialNumberInfo.Prefix);

			// Kept so the last generated code can be read back.
			_deactivationCode = r.ToString();
			return r.ToString();
		}

		/// <summary>
		/// Calls the server once. If that returns an unsuccessful result and the limit is an
		/// IServerLimit, it retries up to ServerRetries times with a one-second pause, so
		/// ServerRetries 2 allows three calls in all. Exceptions from a call are not retried; they
		/// propagate. If no retry succeeds, the first failed result is returned.
		/// </summary>
		public ServerResult CallServer(string command, string address, Limit referenceLimit, SecureLicense referenceLicense, LicenseValuesDictionary properties, bool noProxyAutoRetry)
		{
			Check.NotNull(command, "command");
			Check.NotNull(address, "address");

			ServerResult r = CallServerInternal(command, address, referenceLimit, referenceLicense, properties, noProxyAutoRetry);
			if (!r.Success)
			{
				IServerLimit lim = referenceLimit as IServerLimit;
				if (lim == null || lim.ServerRetries <= 0) return r;
				for (int i = 0; i < lim.ServerRetries; i++)
				{
					Thread.Sleep(1000);
					ServerResult resres = CallServerInternal(command, address, referenceLimit, referenceLicense, properties, noProxyAutoRetry);
					if (resres.Success) return resres;
				}
			}
			return r;
		}

		/// <summary>
		/// Sends one command to the license server and interprets the reply. The properties are
		/// filled with machine, assembly and request details, and the license or its whole file is
		/// serialized after each license is put in encrypted form. The reply is either a signature
		/// over the random salt sent with the call or a license file, and a file may trigger a
		/// retry through RetryWith.
		/// </summary>
		ServerResult CallServerInternal(string command, string address, Limit referenceLimit, SecureLicense referenceLicense, LicenseValuesDictionary properties, bool noProxyAutoRetry)
		{
			Uri resolved = Toolbox.ResolveUrl(address, this);

			_LicenseServer wss = new _LicenseServer();

			if (properties == null) properties = new LicenseValuesDictionary();

			// A caller-supplied MachineProfile is kept, and the locally computed hash goes under
			// MachineProfile.Absolute instead.
			if (properties["MachineProfile"] == null)
				properties["MachineProfile"] = MachineProfile.Profile.GetComparableHash(false, null);
			else
				properties["MachineProfile.Absolute"] = MachineProfile.Profile.GetComparableHash(false, null);


			properties["LicensedType"] = _licensedType.FullName;
			properties["LicensedAssembly"] = _licensedType.Assembly.FullName;
			properties["LicensedAssemblyName"] = _licensedType.Assembly.GetName().Name;
			properties["LicensedAssemblyVersion"] = _licensedType.Assembly.GetName().Version.ToString();

			if (RequestInfo.TestDate != DateTime.MinValue) properties["LicenseTestDate"] = RequestInfo.TestDate.ToString("u");

			System.Reflection.AssemblyFileVersionAttribute afv = Attribute.GetCustomAttribute(_licensedType.Assembly, typeof(System.Reflection.AssemblyFileVersionAttribute)) as System.Reflection.AssemblyFileVersionAttribute;
			if (afv != null)
				properties["LicensedAssemblyFileVersion"] = afv.Version;

			properties["IsServiceRequest"] = IsServiceRequest.ToString();
			properties["IsWebRequest"] = IsWebRequest.ToString();
			// Extra properties from the request info are sent with a Server. prefix; values that
			// are not strings become null.
			foreach (DictionaryEntry prop in RequestInfo.AdditionalServerProperties)
			{
				properties["Server." + prop.Key] = prop.Value as string;
			}
			
			wss.Url = resolved.ToString();
			wss.Proxy = Config.Proxy;
			wss.AllowAutoRedirect = true;
			wss.Timeout = Config.ServerConnectTimeout;

			// Turning off Expect: 100-continue for this endpoint makes the request send its body
			// without waiting for an interim reply.
			ServicePointManager.FindServicePoint(wss.Url, wss.Proxy).Expect100Continue = false;
			// Random salt sent with the call; a reply that starts with 0xff must carry a valid
			// signature over it.
			string sig = Guid.NewGuid().ToString("N");

			if (RequestInfo.DeveloperMode)
			{
				byte[] samp = SharedToolbox.Scramble(Encoding.UTF8.GetBytes(sig));
				properties["DeveloperMode"] = Convert.ToBase64String(samp);
				// In developer mode the salt is also sent as scrambled base64, and the default
				// 120000 ms timeout is stretched to 600000 ms; other timeouts are left alone.
				if (wss.Timeout == 120000) wss.Timeout = 600000;
			}

			bool success;
			bool newLic;
			Exception e;
			LicenseFile resFile;
			SecureLicense newLicense;

			success = true;
			newLic = false;
			e = null;
			resFile = null;
			newLicense = null;

			// An explicit license wins, then the reference limit's license, then the validating
			// license. When both a license and a limit are given, the limit must be the very
			// instance found by id in that license.
			SecureLicense sendLicense = referenceLicense ?? ((referenceLimit == null) ? _validatingLicense : referenceLimit.License);
			if (referenceLicense != null && referenceLimit != null)
				if (referenceLicense.Limits.FindLimitById(referenceLimit.LimitId) != referenceLimit)
					throw new SecureLicenseException("E_ReferenceLimitMustBeInReferenceLicense");

			try
			{
				byte[] rawLic = null;

				if (sendLicense != null)
				{
					// All licenses in the file are put back in encrypted form before serializing,
					// because the whole file may be sent.
					foreach (SecureLicense insidefile in sendLicense.LicenseFile.Licenses)
						EnsureEncryption(insidefile);

					// A license whose file has no entries is sent alone as XML; otherwise the
					// whole file is saved and sent.
					if (sendLicense.LicenseFile.Licenses.Count == 0)
					{
						EnsureEncryption(sendLicense);
						rawLic = Encoding.UTF8.GetBytes(sendLicense.ToXmlString());
					}
					else
					{
						using (MemoryStream ms = new MemoryStream())
						{
							sendLicense.LicenseFile.Save(ms);
							rawLic = ms.ToArray();
						}
					}
				}
				
				byte[] res;

				DelayedLimit dl = referenceLimit as DelayedLimit;
				// Only a delayed limit with delayed validation on, and no NoDelayed request, uses
				// the async call. That call is polled every 100 ms so StopDelayed can abandon it,
				// which returns an unsuccessful result with no exception.
				if (dl == null || !dl.DelayValidation || _requestInfo.NoDelayed)
				res = wss.Dispatch(command, rawLic, 
					sendLicense == null ? null : sendLicense.LicenseId,
					referenceLimit == null ? null : referenceLimit.LimitId, 
					sendLicense == null ? null : sendLicense.KeyName,
					Thread.CurrentThread.CurrentUICulture.ToString(),
					properties.ToXmlString(),
					sig);
				else
				{
					IAsyncResult asyncRes = wss.BeginDispatch(command, rawLic,
						sendLicense == null ? null : sendLicense.LicenseId,
						referenceLimit == null ? null : referenceLimit.LimitId,
						sendLicense == null ? null : sendLicense.KeyName,
						Thread.CurrentThread.CurrentUICulture.Name,
						properties.ToXmlString(),
						sig,
						null,
						null);

					WaitHandle[] waitFor = new WaitHandle[] { asyncRes.AsyncWaitHandle };
					while (!asyncRes.IsCompleted)
					{
						WaitHandle.WaitAny(waitFor, 100, false);
						if (_shouldStopDelayed)
							return new ServerResult(false, null, null, false);
					}
					res = wss.EndDispatch(asyncRes);
				}
				
				if ((res == null) || (res.Length == 0))
				{
					success = false;
				}
				else
				{
					// A leading 0xff marks a signed acknowledgement rather than a file. VerifySalt
					// throws if the signature is wrong; otherwise success stays true and no new
					// license is returned.
					if (res[0] == 0xff)
					{
						VerifySalt(sig, res);
					}
					else
					{
                        using (MemoryStream ms = new MemoryStream(res))
						{
							resFile = new LicenseFile();
							resFile.Load(ms);
						}
						// The reply file's location defaults to the sent file's location. If it is
						// still unset, the file becomes LicenseId.lic in the sent file's
						// directory, after removing the 9-character isolated: prefix, or in the
						// path from Toolbox.GetFullPath.
						if (resFile.SaveTo == SaveLocations.OriginalLocation)
							resFile._location = sendLicense.LicenseFile.Location;
						if (resFile._location == null)
						{
							if (sendLicense.LicenseFile.Location != null)
							{
								string path = sendLicense.LicenseFile.Location;
								if (path.StartsWith("isolated:")) path = path.Substring(9);
								resFile._location = Path.Combine(Path.GetDirectoryName(path), sendLicense.LicenseId + ".lic");
							}
							else
							{
								resFile._location = Toolbox.GetFullPath(sendLicense.LicenseId + ".lic");
							}
						}

						success = (res != null && resFile.Licenses.Count > 0);
						if (success)
						{
							// The reply counts as a new license when it says so explicitly, when
							// its file id differs, or when it lacks the sent license; otherwise
							// the server-modified markers decide.
							if (resFile.MetaValues["__NEWLICENSE"] == "true") //retry all
							{
								newLic = true;
								resFile.MetaValues.Remove("__NEWLICENSE");
							}
							else if (resFile.Id != sendLicense.LicenseFile.Id || resFile.Licenses[sendLicense.LicenseId] == null)
							{
								newLic = true;
							}
							else
							{
								newLicense = resFile.Licenses[sendLicense.LicenseId];
								bool hasMod = false;
								bool thisMod = false;
								// Keys whose first 16 characters match the marker, ignoring case,
								// count as markers. A marker for any other limit, or markers none
								// of which name this limit, make the result a new license; only
								// markers for exactly this limit leave it an in-place update.
								string prefix = "__MODIFIEDATSERVER." + referenceLimit.LimitId;
								foreach (DictionaryEntry de in newLicense.MetaValues)
								{
									string s = de.Key as string;
									if (s != null && String.Compare(s, 0, "__MODIFIEDATSERVER", 0, 16, true) == 0)
									{
										hasMod = true;
										if (String.Compare(prefix, s, true) != 0)
										{
											newLic = true;
											break;
										}
										else thisMod = true;
									}
								}
								newLic |= (hasMod && !thisMod);
							}
							// The markers are stripped from the updated license so they are not
							// kept or saved with it.
							if (newLicense != null)
								newLicense.MetaValues.RemoveWithPrefix("__MODIFIEDATSERVER");
						}
					}
				}
				// A reply that is neither a signed acknowledgement nor a file with licenses puts
				// E_InvalidResponseFromServer in the result instead of throwing.
				if (!success)
					e = new SecureLicenseException("E_InvalidResponseFromServer");
			}
			catch (System.Threading.ThreadAbortException ex)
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
				if (RequestInfo.DeveloperMode)
					e = new SecureLicenseException(ex.ToString(), ex, ErrorSeverity.Normal);
				else e = new SecureLicenseException(ex.Message, ex, ErrorSeverity.Normal);
				success = false;
				throw e;
			}
			catch (Exception ex)
			{
				e = ex;
				success = false;
				throw ex;
			}

			// A new license is saved and handed to RetryWith, which records a low-severity error
			// and sets the retry state.
			if (newLic) 
			{
				if (resFile != null) 
					resFile.SaveOnValid(this, true);
				RetryWith(resFile, newLicense == null ? null : newLicense.LicenseId);
			}

			if (newLicense != null && newLicense.MetaValues["__SUCCESSMESSAGE"] != null)
			{
				string msg = newLicense.MetaValues["__SUCCESSMESSAGE"];
				newLicense.MetaValues.Remove("__SUCCESSMESSAGE");
			}

			// The licenses of an in-place update are decrypted with the session key so they can be
			// used directly.
			if (!newLic && resFile != null)
			{
				foreach (SecureLicense lic in resFile.Licenses)
				{
					EnsureLicenseState(lic);
				}
			}
			return new ServerResult(success, e, newLicense, newLic);
		}

		/// <summary>
		/// Queues a license file, and optionally one license in it, to be validated again. The
		/// license is removed from the checked set so the retry does not skip it, and the file is
		/// saved. Always returns Retry.
		/// </summary>
		public ValidationResult RetryWith(LicenseFile licenseFile, string licenseId)
		{
			Check.NotNull(licenseFile, "license");
			ReportError("E_ModifiedOrUnlocked", _validatingLicense, null, ErrorSeverity.Low);
			_retryFile = licenseFile;
			if (licenseId != null) 
				_retryLicense = licenseFile.Licenses[licenseId]; 
			else _retryLicense = null;
			if (_retryLicense != null) _checkedLicenses.Remove(_retryLicense);
			_retryFile.SaveOnValid(this, false);
			return ValidationResult.Retry;
		}

		#region Interactive Potential Serial Retrieval

		/// <summary>
		/// Returns the first clipboard candidate that passes CheckSerialNumber for a decrypted
		/// license in the validating file that can be unlocked by serial. Cryptographic errors give
		/// null, and each failed candidate lengthens the parse delay.
		/// </summary>
		public string GetPotentialSerialFromClipboard()
		{
			try
			{
				List<string> lines = GetPotentialClipboardLines();
				foreach (string line in lines)
				{
					int foo;
					byte[] foo2;

					foreach (SecureLicense lic in ValidatingLicense.LicenseFile.Licenses)
					{
						if (!lic.IsStillEncrypted && lic.CanUnlockBySerial && CheckSerialNumber(line, lic.SerialNumberInfo, out foo, out foo2 ))
							return line;
					}
				}
				return null;
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the first clipboard candidate that is a valid activation code for the profile
		/// and the given hash; both arguments are required.
		/// </summary>
		public string GetPotentialActivationFromClipboard(ActivationProfile profile, string hash)
		{
			if (profile == null)
				throw new ArgumentNullException("profile");
			if ((hash == null) || (hash.Length == 0))
				throw new ArgumentNullException("hash");

			try
			{
				List<string> lines = GetPotentialClipboardLines();
				foreach (string line in lines)
				{
					DateTime foo;
					if (CheckActivationCode(line, profile.Limit, profile, hash, out foo))
						return line;
				}
				return null;
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the first clipboard candidate accepted as an unexpired extension code for the
		/// limit; rejected candidates are also reported on the current context.
		/// </summary>
		public string GetPotentialExtensionFromClipboard(IExtendableLimit limit)
		{
			if (limit == null)
				throw new ArgumentNullException("limit");

			try
			{
				List<string> lines = GetPotentialClipboardLines();
				foreach (string line in lines)
				{
					int foo;
					if (CheckLicenseExtension(line, limit, out foo))
						return line;
				}
				return null;
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Collects clipboard lines that contain the serial prefix of any decrypted license in the
		/// validating file. Each match is cut from the prefix to the next space or tab, so 'Key:
		/// ABC-123 ok' with prefix ABC yields ABC-123. Clipboard access errors return whatever has
		/// been collected so far.
		/// </summary>
		private List<string> GetPotentialClipboardLines()
		{
			List<string> lines = new List<string>();
			try
			{
				if (ValidatingLicense == null)
					return lines;

				List<string> sns = new List<string>();
				foreach (SecureLicense lic in ValidatingLicense.LicenseFile.Licenses)
				{
					if (!lic.IsStillEncrypted && lic.SerialNumberInfo.Prefix != null)
						sns.Add(lic.SerialNumberInfo.Prefix);
				}
				if (sns.Count == 0)
					return lines;

				string txt = SharedToolbox.GetClipboard("Text") as string;
				if (txt == null || txt.Length == 0) return lines;

				string[] lins = txt.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string ln in lins)
				{
					string match = ln.Trim();
					int index;
					foreach (string sn in sns)
					{
						index = match.IndexOf(sn);
						if (index != -1)
						{
							int space = match.IndexOfAny(new char[] { ' ', '\t' }, index);
							if (space != -1)
								match = match.Substring(index, space - index);
							else if (index > 0)
								match = match.Substring(index);
							lines.Add(match);
							break;
						}
					}
				}
				return lines;
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				return lines;
			}
        }

        #region Additional methods provide options to use other than default algorithms
        /// <summary>
        /// Turns a typed code into its payload bytes, or returns null if any step fails. The order
        /// matters: wait out the failure delay, strip the prefix and hyphens, undo the leading
        /// character shuffle, pick the algorithm from the first character, check and drop the
        /// trailing check character, and decode. Then undo the XOR layers, run the algorithm's
        /// transform, and finally check and drop the trailing CRC byte.
        /// </summary>
        private byte[] ParseLicenseCodeData(string code, string serialNumber, SerialNumberInfo sni, params CodeAlgorithm[] supportedAlgorithms)
        {
            Check.NotNull(code, "code");
            Check.NotNull(sni, "sni");

            // Sleeps for the current failure delay, in milliseconds, before any parsing, so
            // repeated bad codes get slower.
            Thread.Sleep(_delayParsePeriod);

            code = code.Trim();
            if (code.Length < 4) return null;
            // Serial numbers are trimmed and uppercased; an empty one counts as none and adds no
            // XOR layer.
            if (serialNumber != null)
            {
                serialNumber = serialNumber.Trim();
                if (serialNumber.Length == 0) serialNumber = null;
                else serialNumber = serialNumber.ToUpper();
            }

            StringBuilder sb = new StringBuilder(code);
            string prefix = sni.Prefix;
            // Hyphens are removed up front only when the prefix has none; a hyphenated prefix is
            // matched first, and the hyphens after it are removed afterwards.
            if (prefix == null || prefix.IndexOf('-') == -1) sb.Replace("-", "");

            // The prefix must match at the start of the code, ignoring case.
            if (prefix != null && String.Compare(prefix, 0, sb.ToString(), 0, prefix.Length, true) != 0) return null;
            if (prefix != null)
            {
                sb.Remove(0, prefix.Length);
                if (prefix.IndexOf('-') > -1) sb.Replace("-", "");
            }

            if (sb.Length == 0) return null;

            char[] charArray = sb.ToString().ToCharArray();
            // Undoes a reversal of the leading characters. The count is the lowercase last
            // character's code modulo the length minus 2; with 10 characters ending in 'c' (99),
            // 99 % 8 = 3, so the first three are reversed.
            Array.Reverse(charArray, 0, char.ToLower(charArray[charArray.Length - 1]) % (charArray.Length - 2));

            sb.Length = 0;
            sb.Append(charArray);

            SecureLicenseManager.CodeProcessor processor = null;

            // A lone NotSet, or no list at all, means every CodeAlgorithm value is tried.
            if (supportedAlgorithms != null && supportedAlgorithms.Length == 1 && supportedAlgorithms[0] == CodeAlgorithm.NotSet) supportedAlgorithms = null;
            if (supportedAlgorithms == null || supportedAlgorithms.Length == 0)
                supportedAlgorithms = (CodeAlgorithm[])Enum.GetValues(typeof(CodeAlgorithm));

            CodeAlgorithm result = CodeAlgorithm.NotSet;
            string validChars = null;
            SecureLicenseManager.CodeProcessor proc = null;

            // The first character marks the algorithm: it must equal the character at the
            // algorithm's numeric value in that algorithm's alphabet. A custom algorithm counts
            // only when the manager has a processor for it; if nothing matches, result stays
            // NotSet and the code is rejected further on.
            foreach (CodeAlgorithm alg in supportedAlgorithms)
            {
                switch (alg)
                {
                    case CodeAlgorithm.Simple:
                        validChars = "0123456789"; break;
                    case CodeAlgorithm.SerialNumber:
                    case CodeAlgorithm.ActivationCode:
                    case CodeAlgorithm.Basic:
                    case CodeAlgorithm.Advanced:
                        validChars = sni.CharacterSet; break;
                    default:
                        proc = SecureLicenseManager.GetCodeProcessor(this, alg);
                        if (proc == null) continue;
                        validChars = sni.CharacterSet; break;
                }
                // An algorithm with no alphabet of its own falls back to a built-in one.
                if (validChars == null) validChars = "U9VWT2FG3Q7RS0AC1DEYMNX6P8HJ4KL5";
                if (validChars.Length >= (int)alg && sb[0] == validChars[(int)alg])
                {
                    result = alg;
                    processor = proc;
                    break;
                }
            }

            if (validChars == null) return null;
            sb.Remove(0, 1);

            if (sb.Length == 0) return null;

            // The last character is a check character: the one at index CRC16(decoded bytes)
            // modulo (alphabet length - 1).
            char test = sb[sb.Length - 1];
            sb.Length--;

            if (sb.Length == 0) return null;

            byte[] data = SharedToolbox.StringToByte(sb.ToString(), validChars);

            if (validChars[SharedToolbox.Crc16(data) % (validChars.Length - 1)] != test)
            {
                return null;
            }

            // The first decoded byte is a key that is XORed into all the other bytes and then
            // dropped.
            byte trans = data[0];
            for (int i = 1; i < data.Length; i++) data[i] ^= trans;
            byte[] tdata = new byte[data.Length - 1];

            Array.Copy(data, 1, tdata, 0, tdata.Length);
            data = tdata;

            // Prefix bytes and then serial-number bytes are XORed in cyclically, which binds the
            // code to both.
            if (prefix != null)
            {
                byte[] snFix = Encoding.UTF8.GetBytes(prefix);
                int sf = 0;
                for (int di = 0; di < data.Length; di++)
                {
                    data[di] ^= snFix[sf++];
                    if (sf == snFix.Length) sf = 0;
                }
            }

            if (serialNumber != null)
            {
                byte[] sns = Encoding.UTF8.GetBytes(serialNumber);
                int sf = 0;
                for (int di = 0; di < data.Length; di++)
                {
                    data[di] ^= sns[sf++];
                    if (sf == sns.Length) sf = 0;
                }
            }

            // Transform errors are reported only in developer mode, and they reject the code.
            try
            {
                switch (result)
                {
                    case CodeAlgorithm.ActivationCode:
                        data = ActivationParseCode(data, this); break;
                    case CodeAlgorithm.Advanced:
                        data = AdvancedParseCode(data, this); break;
                    case CodeAlgorithm.Basic:
                        data = BasicParseCode(data, this); break;
                    case CodeAlgorithm.Simple:
                        data = SimpleParseCode(data, this); break;
                    case CodeAlgorithm.SerialNumber:
                        data = SerialNumberParseCode(data, this); break;
                    default:
                        if (processor == null) return null;
                        data = processor.Method.Invoke(processor.Processor, new object[] { data, this }) as byte[];
                        break;
                }
            }
            catch (Exception e)
            {
                if (_requestInfo.DeveloperMode)
                    ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
                return null;
            }

            // The last payload byte must be the low byte of a CRC16 over the rest; it is dropped
            // from the result.
            byte test2 = (byte)SharedToolbox.Crc16(data, 0, data.Length - 1);
            if (data[data.Length - 1] != test2)
            {
                return null;
            }
            byte[] ret = new byte[data.Length - 1];
            Array.Copy(data, 0, ret, 0, ret.Length);

            return ret;
        }
        #endregion Additional methods provide options to use other than default algorithms

		#endregion

		#region Internal security features

		/// <summary>
		/// Reverses the whole array, then reverses its first (last byte modulo length minus 2)
		/// bytes.
		/// </summary>
		private byte[] SimpleParseCode(byte[] code, SecureLicenseContext context)
		{
			Array.Reverse(code);
			Array.Reverse(code, 0, code[code.Length - 1] % (code.Length - 2));
			return code;
		}

		/// <summary>
		/// XORs the data cyclically with the decrypted license field, then clears the decrypted
		/// copy; the outer loop runs once.
		/// </summary>
		private byte[] BasicParseCode(byte[] data, SecureLicenseContext context)
		{
			int index = 0;
			byte[] meta = _license;

			using (RijndaelManaged rij = new RijndaelManaged())
			{
				rij.IV = new byte[16];
				rij.Key = _sessionKey;
				meta = rij.CreateDecryptor().TransformFinalBlock(_license, 0, _license.Length);
			}

			int times = 1;
			for (int i = 0; i < times; i++)
			{
				for (int j = 0; j < data.Length; j++)
				{
					data[j] ^= meta[index++];
					if (index == meta.Length) index = 0;
				}
				if (meta.Length % data.Length == 0) index++;
			}
			Array.Clear(meta, 0, meta.Length);
			return data;
		}

		/// <summary>
		/// AES-decrypts the data with the decrypted license field as key and a zero IV; clearing
		/// the cipher objects inside the using block leaves the bytes already written to the stream
		/// intact.
		/// </summary>
		private byte[] AdvancedParseCode(byte[] code, SecureLicenseContext context)
		{
			using (MemoryStream ms = new MemoryStream())
			{

				using (Rijndael rij = new RijndaelManaged())
				{
					using (RijndaelManaged rij2 = new RijndaelManaged())
					{
						rij2.IV = new byte[16];
						rij2.Key = _sessionKey;
						rij.Key = rij2.CreateDecryptor().TransformFinalBlock(_license, 0, _license.Length);
					}
					rij.IV = new byte[16];

					using (CryptoStream cs = new CryptoStream(ms, rij.CreateDecryptor(), CryptoStreamMode.Write))
					{
						cs.Write(code, 0, code.Length);
						cs.Flush();
						cs.FlushFinalBlock();
						ms.Flush();
						rij.Clear();
						cs.Clear();
					}
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Undoes the serial-number algorithm. It first XORs with the decrypted serial field, using
		/// indexes modulo its length minus one, then takes a 2-byte key from the first and last
		/// bytes and a start index from the second-to-last byte. The middle bytes, meaning all but
		/// the first byte and the last two, are XORed from the end backwards with the key bytes in
		/// turn, ten times. A start index of 0xff means 1, and values above 2 return the input
		/// unchanged.
		/// </summary>
		private byte[] SerialNumberParseCode(byte[] code, SecureLicenseContext context)
		{
			byte[] serial;

			using (RijndaelManaged rij = new RijndaelManaged())
			{
				rij.IV = new byte[16];
				rij.Key = _sessionKey;
				serial = rij.CreateDecryptor().TransformFinalBlock(_serial, 0, _serial.Length);
			}
			for (int i = 0; i < code.Length; i++)
			{
				code[i] ^= serial[i % (serial.Length - 1)];
			}
			Array.Clear(serial, 0, serial.Length);

			byte[] key = new byte[2];
			byte[] data = new byte[code.Length - 3];
			Array.Copy(code, 1, data, 0, data.Length);
			int index = 0;

			key[1] = code[0];
			key[0] = code[code.Length - 1];
			index = code[code.Length - 2];

			if (index == 0xff) index = key.Length - 1;

			if (index < 0 || index > key.Length) return code;

			for (int j = 0; j < 10; j++)
			{
				if (index == -1) index = key.Length - 1;
				for (int i = data.Length - 1; i >= 0; i--)
				{
					data[i] ^= key[index--];
					if (index == -1) index = key.Length - 1;
				}
				// When the data length is a multiple of the key length, the index moves back one
				// extra step after each pass, so the passes do not all start on the same key byte.
				if ((code.Length - 3) % key.Length == 0) index--;
			}
			return data;
		}

		/// <summary>
		/// AES-decrypts the code with the decrypted activation field as key and a zero IV.
		/// </summary>
		private byte[] ActivationParseCode(byte[] code, SecureLicenseContext context)
		{
			using (Rijndael rij = new RijndaelManaged())
			{
				using (RijndaelManaged rij2 = new RijndaelManaged())
				{
					rij2.IV = new byte[16];
					rij2.Key = _sessionKey;
					rij.Key = rij2.CreateDecryptor().TransformFinalBlock(_activation, 0, _activation.Length);
				}
				rij.IV = new byte[16];
				return rij.CreateDecryptor().TransformFinalBlock(code, 0, code.Length);
			}
		}

		/// <summary>
		/// Public exponent used for every RSA key that GetProvider builds.
		/// </summary>
		private static readonly byte[] _ed = new byte[] { 1, 0, 1 };
		/// <summary>
		/// Key id from the unpacked blob; license signatures must end with its base64 form.
		/// </summary>
		private readonly byte[] _keyId;
		/// <summary>
		/// This field and the others after the key id, except _sessionKey, are held only encrypted
		/// under _sessionKey with a zero IV, and are decrypted just for each use.
		/// </summary>
		public readonly byte[] _license;
		private readonly byte[] _serial;
		private readonly byte[] _activation;
		private readonly byte[] _pke;
		/// <summary>
		/// Random per-context key; null when the key blob was not loaded, in which case
		/// EnsureLicenseState always returns false.
		/// </summary>
		public readonly byte[] _sessionKey;
		private readonly byte[] _signature;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public VerifySignatureResult VerifySignature(SecureLicense l)
		{
			return VerifySignature((object)l);
		}
		/// <summary>
		/// Signature text is the base64 RSA signature followed by the base64 of the 16-byte key id,
		/// which is 24 characters; hence the suffix check and the trimmed substring. Any exception
		/// yields Invalid.
		/// </summary>
		internal VerifySignatureResult VerifySignature(object lic)
		{
			try
			{
				SecureLicense l = lic as SecureLicense;
				if (l == null || l.Signature == null || l.Signature.Length == 0) return VerifySignatureResult.Invalid;

				if (!l.Signature.EndsWith(Convert.ToBase64String(_keyId))) return VerifySignatureResult.DifferentKeys;

				// The signed content is the license's XML in signature-check form.
				byte[] orig = GetInnerXmlAsString(l);
				byte[] sig = Convert.FromBase64String(l.Signature.Substring(0, l.Signature.Length - 24));

				SHA1Managed sha = new SHA1Managed();

				RSACryptoServiceProvider rsa = GetProvider(_signature, true);
				try
				{
					return VerifyHash(rsa, orig, sig) ? VerifySignatureResult.Valid : VerifySignatureResult.Invalid;
				}
				finally
				{
					try
					{
						((IDisposable)rsa).Dispose();
					}
					catch (Exception e)
					{
						if (_requestInfo != null && _requestInfo.DeveloperMode)
							ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
					}
				}
			}
			catch (Exception e)
			{
				if (_requestInfo.DeveloperMode)
					ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
                return VerifySignatureResult.Invalid;
			}
		}

		/// <summary>
		/// Builds an RSA verifier whose modulus is key, first decrypting it with the session key
		/// when encrypted is true. The first attempt uses the named provider and throws on failure.
		/// The fallbacks then vary the provider name, the machine key store and a fixed container
		/// and return the first that works; when none does, E_RSADenied is thrown.
		/// </summary>
		private RSACryptoServiceProvider GetProvider(byte[] key, bool encrypted)
		{
			if (encrypted)
			{
				using (RijndaelManaged rij = new RijndaelManaged())
				{
					rij.IV = new byte[16];
					rij.Key = _sessionKey;
					key = rij.CreateDecryptor().TransformFinalBlock(key, 0, key.Length);
				}
			}
			try
			{

				RSAParameters rp = new RSAParameters();
				rp.Modulus = key;
				rp.Exponent = _ed;

				// Provider type 1 with an explicit provider name.
				CspParameters csp = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0");

				try
				{
					return TryCsp(ref rp, csp, true);
				}
				catch (Exception ex)
				{
					csp.ProviderName = null;
					RSACryptoServiceProvider io = TryCsp(ref rp, csp, false);
					if (io != null) return io;

					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
					io = TryCsp(ref rp, csp, false);
					if (io != null) return io;

					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.ProviderName = null;
					io = TryCsp(ref rp, csp, false);
					if (io != null) return io;

					csp.Flags = CspProviderFlags.NoFlags;
					csp.KeyContainerName = "DLX_v3";
					csp.ProviderName = null;
					io = TryCsp(ref rp, csp, false);
					if (io != null) return io;

					csp.Flags = CspProviderFlags.UseMachineKeyStore;
					csp.KeyContainerName = "DLX_v3";
					io = TryCsp(ref rp, csp, false);
					if (io != null) return io;

					throw new SecureLicenseException("E_RSADenied", ex);
				}
			}
			finally
			{
				// Only the decrypted copy is cleared; an unencrypted key array belongs to the
				// caller.
				if (encrypted) Array.Clear(key, 0, key.Length);
			}
		}
		
		/// <summary>
		/// Creates a 384-bit provider and imports the given parameters in place of its key, without
		/// persisting the key to the container. Errors are reported in developer mode and then
		/// either rethrown or turned into null.
		/// </summary>
		private RSACryptoServiceProvider TryCsp(ref RSAParameters p, CspParameters csp, bool throwOnError)
		{
			try
			{
				RSACryptoServiceProvider rsa;
				rsa = rsa = new RSACryptoServiceProvider(384, csp);

				try 
				{
					rsa.PersistKeyInCsp = false;
				}
				catch { }
				rsa.ImportParameters(p);
				return rsa;
			}
			catch (Exception e)
			{
				if (_requestInfo != null && _requestInfo.DeveloperMode)
					ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
				if (throwOnError) throw;
			}
			return null;
		}

		/// <summary>
		/// Hashes data with SHA-1 and checks the signature; on OS major versions below 5 the dotted
		/// identifier is passed instead of the name.
		/// </summary>
		private static bool VerifyHash(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
		{
			using (SHA1Managed sha = new SHA1Managed())
			{
				byte[] hash = sha.ComputeHash(data);

				return rsa.VerifyHash(hash, Environment.OSVersion.Version.Major >= 5 ? "SHA1" : "1.3.14.3.2.26", signature);
			}
		}

		/// <summary>
		/// The reply after its leading marker byte must be an RSA signature, made with the signing
		/// key, over the UTF-8 salt; otherwise E_InvalidResponseFromServer is thrown.
		/// </summary>
		private void VerifySalt(string salt, byte[] result)
		{
			SHA1Managed sha = new SHA1Managed();
			byte[] sig = new byte[result.Length - 1];
			Buffer.BlockCopy(result, 1, sig, 0, sig.Length);

			RSACryptoServiceProvider rsa = GetProvider(_signature, true);

			try
			{
				if (!VerifyHash(rsa, Encoding.UTF8.GetBytes(salt), sig))
					throw new SecureLicenseException("E_InvalidResponseFromServer");
			}
			finally
			{
				try
				{
					((IDisposable)rsa).Dispose();
				}
				catch (Exception e)
				{
					if (_requestInfo != null && _requestInfo.DeveloperMode)
						ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
				}
			}
		}

		/// <summary>
		/// Serializes the license, after decrypting its state, to UTF-8 XML with no byte order mark
		/// in signature-check form, using the decrypted license field. Returns the bytes the
		/// signature covers, or null when the object is not a license.
		/// </summary>
		internal byte[] GetInnerXmlAsString(object lic)
		{
			SecureLicense l = lic as SecureLicense;
			if (l == null) return null;
			EnsureLicenseState(lic);
			using (MemoryStream ms = new MemoryStream(1024))
			{
				XmlTextWriter w = new XmlTextWriter(ms, new UTF8Encoding(false));
				w.WriteStartDocument();
				byte[] meta = null;
				try
				{
					using (RijndaelManaged rij = new RijndaelManaged())
					{
						rij.IV = new byte[16];
						rij.Key = _sessionKey;
						meta = rij.CreateDecryptor().TransformFinalBlock(_license, 0, _license.Length);
					}
					l.WriteToXml(w, LicenseSaveType.SignatureCheck, meta);
				}
				finally
				{
					Array.Clear(meta, 0, meta.Length);
				}
				w.Close();
				ms.Flush();
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Decrypts a license still in encrypted form using the license field, and returns whether
		/// it is now decrypted. Returns false without a session key, on errors, or when the caller
		/// check fails while the license is still encrypted.
		/// </summary>
		internal bool EnsureLicenseState(object lic)
		{
			SecureLicense l = lic as SecureLicense;
			if (l == null || _sessionKey == null) return false;

			try
			{
				if (Check.CheckCalledByThisAssembly() && l.IsStillEncrypted)
				{
					byte[] meta = null;
					try
					{
						using (RijndaelManaged rij = new RijndaelManaged())
						{
							rij.IV = new byte[16];
							rij.Key = _sessionKey;
							meta = rij.CreateDecryptor().TransformFinalBlock(_license, 0, _license.Length);
						}
						l.ReloadWithKey(meta);
					}
					finally
					{
						if (meta != null)
							Array.Clear(meta, 0, meta.Length);
					}
				}
				return !l.IsStillEncrypted;
			}
			catch (Exception e)
			{
				if (_requestInfo != null && _requestInfo.DeveloperMode)
					ReportError("E_UnexpectedValidate", this, e, ErrorSeverity.High);
				return false;
			}
		}

		/// <summary>
		/// Calls ToXmlString with the decrypted license field for a license that is not in
		/// encrypted form and discards the string; CallServerInternal calls this on every license
		/// before serializing.
		/// </summary>
		internal void EnsureEncryption(object lic)
		{
			SecureLicense l = lic as SecureLicense;
			if (l == null) return;
			if (Check.CheckCalledByThisAssembly() && !l.IsStillEncrypted)
			{
				byte[] meta = null;
				try
				{
					using (RijndaelManaged rij = new RijndaelManaged())
					{
						rij.IV = new byte[16];
						rij.Key = _sessionKey;
						meta = rij.CreateDecryptor().TransformFinalBlock(_license, 0, _license.Length);
					}
					l.ToXmlString(meta);
				}
				finally
				{
					if (meta != null)
						Array.Clear(meta, 0, meta.Length);
				}
			}
		}

		#endregion Internal security features
	}
}
