using System;

using System.Xml.Serialization;
using System.Xml;

using System.ComponentModel;
using System.Web;

using System.Security.Cryptography;

using System.Globalization;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// The base class for limits that can be extended by a code or by a server
	/// </summary>
	[Serializable]
	internal abstract class ExtendableLimit : SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
	{
		public static readonly string[] EmailTemplateVariables = {
			"SerialNumber",
			"LimitCode"
		};

		/// <summary>
		/// Default 1 matches what ReadFromXml assumes when the attribute is missing, and WriteToXml
		/// omits the attribute when the value is 1.
		/// </summary>
		int _extensionAmount = 1;
		bool _canExtendByCode;
		bool _canExtend;

		UriCollection _servers;
		bool _autoExtend;
		int _serverRetries;
		bool _useExtensionForm;

		string _codeMask;
		CodeAlgorithm _codeAlgorithm;

		bool _isSubscription;
		string _purchaseUrl;

		int _extendableValue;

		/// <summary>
		/// -1 means not yet set. The first runtime read of ExtendableValue copies _extendableValue
		/// here, and a code, a server or a serial number can raise it later.
		/// </summary>
		int _realExtendableValue = -1;
		int _minExtendableValue = -1;

		/// <summary>
		/// -1 means not yet read. GetCurrentValue replaces it with MinimumValue on first use at
		/// runtime.
		/// </summary>
		int _currentValue = -1;
		
		/// <summary>
		/// Create a new ExtendableLimit
		/// </summary>
		protected ExtendableLimit()
		{
			_servers = new UriCollection();
			_servers.Changed += new CollectionChangedHandler(_Changed);
		}

		private void _Changed(object sender, CollectionChangeArgs e)
		{
			OnPropertyNotification(sender, "Servers", e);
		}

		/// <summary>
		/// Gets the text of the limit's code
		/// </summary>
		/// <param name="context">A validation context to be used</param>
		/// <returns></returns>
		public abstract string GetCodeText(SecureLicenseContext context);

		#region IExtendableLimit Members

		/// <summary>
		/// Gets or sets whether this limit can be extended by a code
		/// </summary>
		/// <seealso cref="ZaltaVex.Licensing.v3.ExtendableLimit.CanExtend"/>
		public bool CanExtendByCode
		{
			// True only while CanExtend is also set. The field keeps its own value, so turning
			// CanExtend back on restores it.
			get {	return _canExtendByCode && _canExtend; }
			set
			{
				this.VerifyEditable();
				if(_canExtendByCode != value)
				{
					_canExtendByCode = value;
					this.OnPropertyChanged("CanExtendByCode");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether this limit can be extended.
		/// </summary>
		/// <seealso cref="ZaltaVex.Licensing.v3.ExtendableLimit.CanExtendByCode"/>
		public bool CanExtend
		{
			get {	return _canExtend; }
			set
			{
				this.VerifyEditable();
				if(_canExtend != value)
				{
					_canExtend = value;
					this.OnPropertyChanged("CanExtend");
				}
			}
		}

		/// <summary>
		/// Gets or sets the amount that this limit is extended by
		/// </summary>
		public int ExtensionAmount
		{
			get {	return _extensionAmount; }
			set
			{
				this.VerifyEditable();
				if(_extensionAmount != value)
				{
					_extensionAmount = value;
					this.OnPropertyChanged("ExtensionAmount");
				}
			}
		}

		/// <summary>
		/// Gets a collection of server URLs that the limit can be extended with
		/// </summary>
		public UriCollection Servers
		{
			get {	return _servers; }
		}

		/// <summary>
		/// Gets or sets whether this limit tries to extend with a server automatically
		/// </summary>
		public bool AutoExtend
		{
			get {	return _autoExtend; }
			set
			{
				this.VerifyEditable();
				if(_autoExtend != value)
				{
					_autoExtend = value;
					this.OnPropertyChanged("AutoExtend");
				}
			}
		}

		/// <summary>
		/// Gets or sets the amount of times to retry the extension if the first attempt fails
		/// </summary>
		public int ServerRetries
		{
			get {	return _serverRetries; }
			set
			{
				this.VerifyEditable();
				if(_serverRetries != value)
				{
					_serverRetries = value;
					this.OnPropertyChanged("ServerRetries");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the extension form is used for this limit
		/// </summary>
		public bool UseExtensionForm
		{
			get {	return _useExtensionForm; }
			set
			{
				this.VerifyEditable();
				if(_useExtensionForm != value)
				{
					_useExtensionForm = value;
					this.OnPropertyChanged("UseExtensionForm");
				}
			}
		}

		/// <summary>
		/// Gets or sets the mask of the extension code
		/// </summary>
		public string CodeMask
		{
			get {	return _codeMask; }
			set
			{
				this.VerifyEditable();
				if(_codeMask != value)
				{
					_codeMask = value;
					this.OnPropertyChanged("CodeMask");
				}
			}
		}

		/// <summary>
		/// Gets or sets the algorithm used for the extension code.  See <see cref="CodeAlgorithm"/>.
		/// </summary>
		/// <value>The default value is <b>CodeAlgorithm.Advanced</b></value>
		public CodeAlgorithm Algorithm
		{
			get
			{
				// Default is stored as is but reported as Advanced. WriteToXml omits both, and
				// ReadFromXml falls back to Advanced when the attribute is absent.
				if(_codeAlgorithm == CodeAlgorithm.Default)
					return CodeAlgorithm.Advanced;
				return _codeAlgorithm;
			}
			set
			{
				this.VerifyEditable();
				if(_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					this.OnPropertyChanged("CodeAlgorithm");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether this limit is a subscription
		/// </summary>
		public bool IsSubscription
		{
			get {	return _isSubscription; }
			set
			{
				this.VerifyEditable();
				if(_isSubscription != value)
				{
					_isSubscription = value;
					this.OnPropertyChanged("IsSubscription");
				}
			}
		}

		/// <summary>
		/// Gets or sets a URL to purchase more uses of this limit
		/// </summary>
		public string PurchaseUrl
		{
			get {	return _purchaseUrl; }
			set
			{
				this.VerifyEditable();
				if( _purchaseUrl != value)
				{
					CodeCodec.VerifyUri(value, true);
					_purchaseUrl = value;
					this.OnPropertyChanged("PurchaseUrl");
				}
			}
		}

		int IExtendableLimit.ExtendableValue
		{
			get
			{
				// A template or a limit without a license shows the stored value. Otherwise the
				// larger of the stored and the extended value is returned, so a stored 10 with an
				// extension to 25 reads 25.
				if(License == null || License.ShowAsTemplate)
					return _extendableValue;
				if(_realExtendableValue == -1)
					_realExtendableValue = _extendableValue;
				return Math.Max(_realExtendableValue, _extendableValue);
			}
			set
			{
				this.VerifyEditable();
				if(_extendableValue != value)
				{
					_extendableValue = value;
					this.OnPropertyChanged("ExtendableValue");
				}
			}
		}

		int IExtendableLimit.MaximumValue { get { return int.MaxValue; } }

		int IExtendableLimit.MinimumValue
		{
			get
			{
				// Unset resolves to 0. A successful extension instead records the current value
				// here as the new floor.
				if(_minExtendableValue == -1)
					_minExtendableValue = 0;
				return _minExtendableValue;
			}
		}

		int IExtendableLimit.GetCurrentValue()
		{
			return this.GetCurrentValue();
		}

		/// <summary>
		/// Gets the limit's current value
		/// </summary>
		/// <returns></returns>
		protected virtual int GetCurrentValue()
		{
			// Outside the runtime the current value reports int.MaxValue.
			if(!ArgumentGuard.IsRuntime())
				return ((IExtendableLimit)this).MaximumValue;
			if(_currentValue == -1)
				_currentValue = ((IExtendableLimit)this).MinimumValue;
			return _currentValue;
		}

		/// <summary>
		/// Applies the value carried by the <i>code</i> when the <i>code</i> is valid
		/// </summary>
		/// <param name="context">A validation context to make the assertion in</param>
		/// <param name="code">The code</param>
		/// <returns>True if the <i>code</i> is valid</returns>
		public virtual bool TryApplyCode(SecureLicenseContext context, string code)
		{
			int extension;
			// The extension is decoded only when the context accepts the code, because &&
			// short-circuits.
			return context.IsValidExtension(code, this, out extension) && this._DecodeExtension(extension, false);
		}

		/// <summary>
		/// Accepts only a value strictly above ExtendableValue, not above MaximumValue, and not
		/// refused by CheckLimitReached. writeValue also stores it in the serialized field.
		/// </summary>
		private bool _DecodeExtension(int extension, bool writeValue)
		{
			if(!ArgumentGuard.IsRuntime())
				return true;
			if(extension <= ((IExtendableLimit)this).ExtendableValue)
				return false;
			else if(extension > ((IExtendableLimit)this).MaximumValue)
				return false;
			else if(CheckLimitReached(extension))
				return false;
			else
			{
				// Taken before _realExtendableValue changes, so the current value at the moment of
				// extending becomes the minimum.
				_minExtendableValue = this.GetCurrentValue();
				_realExtendableValue = extension;
			}

			if(writeValue)
				_extendableValue = extension;
			return true;
		}

		/// <summary>
		/// Reads the extended value of this limit from the serial number
		/// </summary>
		/// <param name="context">A validation context to make the assertion in</param>
		/// <param name="serialNumber">The serial number</param>
		/// <param name="offset">An offset used when reading the serial number's bytes</param>
		/// <returns>True, if the value was read</returns>
		public virtual bool TryLoadSerialValue(SecureLicenseContext context, string serialNumber, int offset)
		{
			ArgumentGuard.NotNull(serialNumber, "serialNumber");
			// Outside the licensing runtime, and for limits not extendable by code, nothing is
			// read.
			if(!ArgumentGuard.IsLicensingRuntime())
				return false;
			if(!_canExtend)
				return false;
			if(!_canExtendByCode)
				return false;
			int count;
			byte[] bytes;
			if(!context.TryParseSerial(serialNumber, License.SerialNumber, out count, out bytes))
				return false;
			// Keeps the low 27 bits, so 0x08000005 read at offset yields 5.
			int extendable = (BitConverter.ToInt32(bytes, offset) & 0x07FFFFFF);
			_realExtendableValue = extendable;
			// A value loaded from the serial number resets the minimum to 0.
			_minExtendableValue = 0;
			return true;
		}

		/// <summary>
		/// Tries to extend this limit with one of its servers
		/// </summary>
		/// <param name="context">A validation context to be used</param>
		/// <param name="expiredLimit">True if the failure should be recorded in the context</param>
		/// <returns></returns>
		public ValidationResult ExtendWithServer(SecureLicenseContext context, bool expiredLimit)
		{
			return this._ExtendWithServer(context, expiredLimit, null);
		}

		private ValidationResult _ExtendWithServer(SecureLicenseContext context, bool expiredLimit, object[] args)
		{
			// Collects one child record per failing server. It reaches the context only when
			// expiredLimit is true.
			ValidationRecord firstRecord = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);

			try
			{
				if(_servers.Count == 0)
					firstRecord.Children.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				else 
				{
					// Servers are tried in order and the first success returns. A server whose
					// value cannot be decoded falls through to the next one.
					foreach(string url in _servers)
					{
						// Each request reports every extendable limit of the license under
						// "Name.ExtendableValue" and "Name.CurrentValue", after a Peek.
						LicenseValuesDictionary args2 = new LicenseValuesDictionary();
						Limit[] limits = License.Limits.ToArray();
						if(limits != null)
							foreach(Limit limit in limits)
							{
								IExtendableLimit max = limit as IExtendableLimit;
								if(max == null)
									continue;
								limit.Peek(context);
								args2[limit.Name + ".ExtendableValue"] = max.ExtendableValue.ToString();
								args2[limit.Name + ".CurrentValue"] = max.GetCurrentValue().ToString();
							}
						
						ServerResult result = context.SendRequest("EXTEND", url, this, null, args2, false);
						if(result.Succeeded)
						{
							if(result.RequestSilentRetry)
								return ValidationResult.Retry;
							// When the returned license has a matching extendable limit, its value
							// is applied under ResourceLock together with that license's
							// signature. Otherwise the whole returned license file is applied.
							IExtendableLimit limit = result.License.Limits.Search(this.Name) as IExtendableLimit;
							if(limit != null)
							{
								lock(SecureLicenseProvider.ResourceLock)
								{
									if(this._DecodeExtension(limit.ExtendableValue, true))
									{
										License.Signature = limit.License.Signature;
										return ValidationResult.Valid;
									}
								}
							}
							else
								return context.ApplyLicenseFile(result.License.SourceFile, result.License.LicenseId);
						}
						if(result.Error != null)
						{
							SecureLicenseException sex = result.Error as SecureLicenseException;
							if(sex == null)
								firstRecord.Children.Add("E_UnexpectedErrorFromServer", this, result.Error, ErrorSeverity.High, url);
							else
								firstRecord.Children.Add(sex.ErrorKey, this, result.Error, ErrorSeverity.High, url);
						}
					}
				}
			}
			catch(ThreadAbortException tex)
			{
				// A ThreadAbortException is raised again at the end of this catch block unless the
				// abort is reset, so the record below may never be added.
				firstRecord.Children.Add("E_AbortedByUser", this, tex, ErrorSeverity.Low);
			}

			if(expiredLimit)
				context.AddValidationRecord(firstRecord);
			return ValidationResult.Invalid;
		}

		/// <summary>
		/// Tries to extend this limit with one of its servers asynchronously
		/// </summary>
		/// <param name="context">A validation context to be used</param>
		/// <param name="expiredLimit">True if the failure should be recorded in the context</param>
		/// <param name="callback">A delegate to be called when the limit has completed server extension asynchronously</param>
		/// <returns></returns>
		public ValidationWorker BeginExtend(SecureLicenseContext context, bool expiredLimit, EventHandler callback)
		{
			return new ValidationWorker(new OperationDelegate(this._ExtendWithServer), context, expiredLimit, null, callback);
		}

		/// <summary>
		/// Applies the values of a server response to this limit
		/// </summary>
		/// <param name="parameters"></param>
		/// <param name="maxAmount"></param>
		public virtual void ApplyExtensionValues(LicenseValuesDictionary parameters, int maxAmount)
		{
			this.VerifyEditable();
			// Parameters missing from the response keep the stored value as max and 0 as
			// serverMin. Int32.Parse throws on text that is not a number.
			int max = _extendableValue;
			int serverMin = 0;

			if(parameters[this.Name + ".ExtendableValue"] != null)
				max = Int32.Parse(parameters[this.Name + ".ExtendableValue"]);
			if(parameters[this.Name + ".CurrentValue"] != null)
				serverMin = Int32.Parse(parameters[this.Name + ".CurrentValue"]);
			// -1 means "use ExtensionAmount". With ExtensionAmount 5 it becomes -5. With
			// ExtensionAmount 1 it stays -1, so the second branch below runs.
			if(maxAmount == -1)
				maxAmount = -_extensionAmount;
			
			// maxAmount -5 with a server CurrentValue of 12 gives 17. With no CurrentValue, max 20
			// and maxAmount 3 give 23.
			if(maxAmount < -1 && serverMin > 0)
				_extendableValue = serverMin + -maxAmount;
			else
				_extendableValue = max + maxAmount;
		}

		/// <summary>
		/// Gets a value indicating whether the current value of a limit has surpassed the amount specified in <i>maxAmount</i>.
		/// </summary>
		/// <param name="maxAmount"></param>
		/// <returns></returns>
		protected virtual bool CheckLimitReached(int maxAmount)
		{
			// Reached when the current value is above maxAmount or below MinimumValue.
			int min = this.GetCurrentValue();
			if(min > maxAmount)
				return true;
			return min < ((IExtendableLimit)this).MinimumValue;
		}
		#endregion

		#region Serialization

		/// <summary>
		/// Reads the limit's extended properties from the <i>reader</i>
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every attribute is reset, either to its value or to a default, so a read fully
			// replaces earlier state. Flags are true only for the exact text "true".
			_canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			_canExtend = reader.GetAttribute("canExtend") == "true";
			_autoExtend = (reader.GetAttribute("autoExtend") == "true");

			string attrib = reader.GetAttribute("serverRetries");
			if(attrib != null)
				_serverRetries = ConfigValueParser.ParseInt(attrib);
			else
				_serverRetries = 0;

			_isSubscription = (reader.GetAttribute("isSubscription") == "true");
			_purchaseUrl = reader.GetAttribute("purchaseUrl");
			_useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			_codeMask = reader.GetAttribute("codeMask");

			attrib = reader.GetAttribute("extendableValue");
			if(attrib != null)
				_extendableValue = ConfigValueParser.ParseInt(attrib);
			else
				_extendableValue = 0;

			attrib = reader.GetAttribute("extensionAmount");
			if(attrib != null)
				_extensionAmount = ConfigValueParser.ParseInt(attrib);
			else
				_extensionAmount = 1;

			attrib = reader.GetAttribute("codeAlgorithm");
			if(attrib != null)
				_codeAlgorithm = (CodeAlgorithm)ConfigValueParser.ParseInt(attrib);
			else
				_codeAlgorithm = CodeAlgorithm.Advanced;

			return base.ReadFromXml (reader);
		}

		/// <summary>
		/// Writes the limit's extended properties to the <i>writer</i>
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="signing"></param>
		/// <returns></returns>
		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			// Only non-default values are written, using the same defaults ReadFromXml assumes, so
			// a round trip restores the same state.
			if(_extendableValue != 0) 
				writer.WriteAttributeString("extendableValue", _extendableValue.ToString(CultureInfo.InvariantCulture));
			if(_canExtendByCode)
				writer.WriteAttributeString("canExtendByCode", "true");
			if(_canExtend)
				writer.WriteAttributeString("canExtend", "true");
			if(_isSubscription)
				writer.WriteAttributeString("isSubscription", "true");
			if(_autoExtend)
				writer.WriteAttributeString("autoExtend", "true");
			if(_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString(CultureInfo.InvariantCulture));
			if(_extensionAmount != 1)
				writer.WriteAttributeString("extensionAmount", _extensionAmount.ToString(CultureInfo.InvariantCulture));
			if(_useExtensionForm)
				writer.WriteAttributeString("useExtensionForm", "true");
			if(_codeMask != null)
				writer.WriteAttributeString("codeMask", _codeMask);
			if(_codeAlgorithm != CodeAlgorithm.Default && _codeAlgorithm != CodeAlgorithm.Advanced)
				writer.WriteAttributeString("codeAlgorithm", ((int)_codeAlgorithm).ToString(CultureInfo.InvariantCulture));

			if(_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", _purchaseUrl);

			return base.WriteToXml (writer, signing);
		}
		#endregion

		/// <summary>
		/// Gets the limit's value, maximum, and minimum.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="minimum"></param>
		/// <param name="max"></param>
		/// <param name="current"></param>
		public virtual void GetMinMaximumValues(SecureLicenseContext context, out int minimum, out int max, out int current)
		{
			minimum = ((IExtendableLimit)this).MinimumValue;
			max = ((IExtendableLimit)this).ExtendableValue;
			current = this.GetCurrentValue();
		}

		#region SuperForm Stuff

		/// <summary>
		/// Tries once per context to extend this limit with a server when AutoExtend is set
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		protected ValidationResult TryAutoExtend(SecureLicenseContext context)
		{
			if(this.AutoExtend)
			{
				// The key per InternalName makes auto-extension run at most once per context.
				object extendAlready = context.Metadata[this.InternalName + ".TriedAuto"];
				if(extendAlready == null)
				{
					// Marked before the attempt, so a failed or reentrant attempt is not repeated
					// in this context.
					context.Metadata[this.InternalName + ".TriedAuto"] = true;
					// When the extension form is used and license checks are skipped, no server is
					// contacted.
					if(this.UseExtensionForm && this.CanExtend && context.IsLicenseCheckSkipped)
						return ValidationResult.Invalid;
					ValidationResult bubbleResult = this.ExtendWithServer(context, true);
					if(bubbleResult != ValidationResult.Invalid)
						return bubbleResult;
				}
			}

			return ValidationResult.Invalid;
		}
		#endregion
	}
}
