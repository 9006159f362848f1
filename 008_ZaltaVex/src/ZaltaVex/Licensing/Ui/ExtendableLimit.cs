using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Web.UI;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.Ui
{
	/// <summary>
	/// This is the default implementation of a limit that can either be extended by entering a code over the web site or by automatically contacting the vendor's server
	/// </summary>
	[Serializable]
	internal abstract class ExtendableLimit : SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
	{
		// Summary:
		//     Initializes a new instance of the limit.
		protected ExtendableLimit()
		{
			_servers = new UriCollection();
			// Edits to the server list are reported as a license change.
			_servers.Changed += new CollectionChangedHandler(Servers_Changed);
		}

		private bool _canExtendByCode;

		public bool CanExtendByCode
		{
			// Reports true only when CanExtend is also set. The stored flag is still serialized on
			// its own.
			get { return this._canExtendByCode && _canExtend; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_canExtendByCode != value)
				{
					_canExtendByCode = value;
					OnLicenseChanged("CanExtendByCode");
				}
			}
		}

		private bool _canExtend;

		public bool CanExtend
		{
			get { return this._canExtend; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_canExtend != value)
				{
					_canExtend = value;
					OnLicenseChanged("CanExtend");
				}
			}
		}

		/// <summary>
		/// Defaults to 1. WriteToXml omits 1 and ReadFromXml restores 1 when absent, so these must
		/// stay in sync.
		/// </summary>
		private int _extensionAmount = 1;

        /// <summary>
        /// Gets or sets the extension amount. This property is usually not shown to a user if the limit is extended through the web site.
        /// </summary>
		public int ExtensionAmount
		{
			get { return this._extensionAmount; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_extensionAmount != value)
				{
					_extensionAmount = value;
					OnLicenseChanged("ExtensionAmount");
				}
			}
		}

		private UriCollection _servers;

		public UriCollection Servers
		{
			get { return this._servers; }
		}

		private bool _autoExtend;

        /// <summary>
        /// True if the limit should be extended automatically from the vendor's web site
        /// </summary>
		public bool AutoExtend
		{
			get { return this._autoExtend; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_autoExtend != value)
				{
					_autoExtend = value;
					OnLicenseChanged("AutoExtend");
				}
			}
		}
		private int _serverRetries;
		public int ServerRetries
		{
			get { return this._serverRetries; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					OnLicenseChanged("ServerRetries");
				}
			}
		}

		private bool _useExtensionForm;

        /// <summary>
        /// True to display the default extension form when a limit is reached
        /// </summary>
		public bool UseExtensionForm
		{
			get { return this._useExtensionForm; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_useExtensionForm != value)
				{
					_useExtensionForm = value;
					OnLicenseChanged("UseExtensionForm");
				}
			}
		}

		private string _codeMask;

        /// <summary>
        /// Gets or sets the code mask.
        /// </summary>
		public string CodeMask
		{
			get { return this._codeMask; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_codeMask != value)
				{
					_codeMask = value;
					OnLicenseChanged("CodeMask");
				}
			}
		}
		private CodeAlgorithm _codeAlgorithm;

        /// <summary>
        /// Gets or sets the code algorithm.
        /// </summary>
        /// <value>The code algorithm.</value>
		public CodeAlgorithm CodeAlgorithm
		{
			// A stored zero reads as Advanced.
			get { return this._codeAlgorithm == 0 ? CodeAlgorithm.Advanced : this._codeAlgorithm; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					OnLicenseChanged("CodeAlgorithm");
				}
			}
		}
		private bool _isSubscription;

        /// <summary>
        /// Gets or sets a boolean indicating if this limit implements a subscription license
        /// </summary>
		public bool IsSubscription
		{
			get { return this._isSubscription; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_isSubscription != value)
				{
					_isSubscription = value;
					OnLicenseChanged("IsSubscription");
				}
			}
		}

		private string _purchaseUrl;

        /// <summary>
        /// Gets or sets the purchase URL.
        /// </summary>
        /// <value>The purchase URL.</value>
		public string PurchaseUrl
		{
			get { return _purchaseUrl; }
			set
			{
				this.CheckLicenseInternalEdit();
				if (_purchaseUrl != value)
				{
					// The URL is checked only when it changes, and before it is stored.
					ClipboardService.ValidateUrl(value, true);
					_purchaseUrl = value;
					OnLicenseChanged("PurchaseUrl");
				}
			}
		}

		/// <summary>
		/// Unextends the limit by a certain amount
		/// </summary>
		public virtual void ApplyExtension(LicenseValuesDictionary data, int amount)
		{
			CheckLicenseInternalEdit();
			// Values in data override the local ones. int.Parse throws on a non-numeric entry.
			int extendableValue = this._extendableValue;
			int currentValue = 0;
			if (data[LimitId + ".ExtendableValue"] != null)
				extendableValue = int.Parse(data[LimitId + ".ExtendableValue"]);
			if(data[LimitId + ".CurrentValue"] != null)
				currentValue = int.Parse(data[LimitId + ".CurrentValue"]);
			// An amount of -1 means ExtensionAmount, negated. With ExtensionAmount 5 and
			// CurrentValue 20, the result is 20 + 5 = 25. With amount 3 and ExtendableValue 10,
			// the else branch gives 13.
			if (amount == -1)
				amount = -_extensionAmount;
			if (amount < -1 && currentValue > 0)
			{
				_extendableValue = currentValue + (-amount);
			}
			else
			{
				_extendableValue = extendableValue + amount;
			}
		}

		public abstract string ResolveExtensionCode(ActivationState context);

		/// <summary>
		/// Reads the limit's properties
		/// </summary>
		/// <param name="reader">The XML reader to read the data from</param>
		/// <returns><c>True</c> if successful</returns>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Each flag is true only for the exact text "true", and absent attributes reset fields
			// to their defaults.
			_canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			_canExtend = reader.GetAttribute("canExtend") == "true";
			_autoExtend = reader.GetAttribute("autoExtend") == "true";
			string attr = reader.GetAttribute("serverRetries");
			if (attr != null)
			{
				_serverRetries = LimitValueHelper.ParseInt(attr);
			}
			else
			{
				_serverRetries = 0;
			}
			_isSubscription = reader.GetAttribute("isSubscription") == "true";
			_purchaseUrl = reader.GetAttribute("purchaseUrl");
			_useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			_codeMask = reader.GetAttribute("codeMask");

			// These defaults mirror the values that WriteToXml omits.
			attr = reader.GetAttribute("extendableValue");
			if (attr != null)
			{
				_extendableValue = LimitValueHelper.ParseInt(attr);
			}
			else
			{
				_extendableValue = 0;
			}
			attr = reader.GetAttribute("extensionAmount");
			if (attr != null)
			{
				_extensionAmount = LimitValueHelper.ParseInt(attr);
			}
			else
			{
				_extensionAmount = 1;
			}
			attr = reader.GetAttribute("codeAlgorithm");
			if (attr != null)
			{
				_codeAlgorithm = (CodeAlgorithm)LimitValueHelper.ParseInt(attr);
			}
			else
			{
				_codeAlgorithm = CodeAlgorithm.Advanced;
			}

			// Attributes must be read while the reader is still on this element, before the base
			// read moves it on.
			return base.ReadFromXml(reader);
		}

		/// <summary>
		/// Writes the limit's properties
		/// </summary>
		/// <param name="writer">The writer XML is being written to</param>
		/// <param name="signing">The signing parameters for the XML</param>
		/// <returns><c>True</c> if successful</returns>
		protected override bool WriteToXml(XmlWriter writer, SaveMode signing)
		{
			// Attributes must be written before the base call writes any child content.
			if (_extendableValue != 0)
				writer.WriteAttributeString("extendableValue", _extendableValue.ToString(CultureInfo.InvariantCulture));
			if (_canExtendByCode)
				writer.WriteAttributeString("canExtendByCode", "true");
			if (_canExtend)
				writer.WriteAttributeString("canExtend", "true");
			if (_isSubscription)
				writer.WriteAttributeString("isSubscription", "true");
			if (_autoExtend)
				writer.WriteAttributeString("autoExtend", "true");
			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString(CultureInfo.InvariantCulture));
			if (_extensionAmount != 1)
				writer.WriteAttributeString("extensionAmount", _extensionAmount.ToString(CultureInfo.InvariantCulture));
			if (_useExtensionForm)
				writer.WriteAttributeString("useExtensionForm", "true");
			if (_codeMask != null)
				writer.WriteAttributeString("codeMask", _codeMask);
			// Both 0 and Advanced are omitted, because both read back as Advanced.
			if (_codeAlgorithm != 0 && _codeAlgorithm != CodeAlgorithm.Advanced)
				writer.WriteAttributeString("codeAlgorithm", ((int)_codeAlgorithm).ToString(CultureInfo.InvariantCulture));
			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", _purchaseUrl);

			return base.WriteToXml(writer, signing);
		}

		/// <summary>
		/// Returns information about the current start and end values of the extendable resource this limit applies to
		/// </summary>
		/// <param name="context">The current validation context (optional)</param>
		/// <param name="minAllowed">The smallest possible value for the resource (returned)</param>
		/// <param name="startValue">The logical value of the resource before it is extended (returned)</param>
		/// <param name="endValue">The logical value of the resource after it is extended (returned)</param>
		public virtual void GetExtensionBounds(ActivationState context, out int minAllowed, out int startValue, out int endValue)
		{
			// startValue is the extended value and endValue the current capacity.
			minAllowed = ((IExtendableLimit)this).MinExtendableValue;
			startValue = ((IExtendableLimit)this).ExtendableValue;
			endValue = GetCurrentValue();
		}

		protected virtual bool CheckLimitReached(int maxAmount)
		{
			int cvalue = GetCurrentValue();
			// The limit counts as reached when capacity exceeds maxAmount or falls below the
			// minimum.
			return cvalue > maxAmount || cvalue < ((IExtendableLimit)this).MinExtendableValue;
		}

		#region IExtendableLimit Members

		private int _extendableValue;

		/// <summary>
		/// -1 marks the stored value as not yet loaded from the license database.
		/// </summary>
		private int _realExtendableValue = -1;

		int IExtendableLimit.ExtendableValue
		{
			get
			{
				// In the designer or without a license, the raw field is returned.
				if (License == null || License.IsRunningInDesigner)
					return this._extendableValue;
				if (_realExtendableValue == -1)
				{
					object bindVal = GetLicenseDatabaseValue("ExtendableValue", _extendableValue, StorageScope.LicenseExtension);
					if (bindVal == null)
					{
						_realExtendableValue = _extendableValue;
					}
					else
					{
						_realExtendableValue = (int)bindVal;
					}
				}
				// The larger of the stored and local value wins, so a stored value never lowers
				// the one in the license file.
				return Math.Max(_realExtendableValue, this._extendableValue);
			}
			set
			{
				this.CheckLicenseInternalEdit();
				if (this._extendableValue != value)
				{
					this._extendableValue = value;
					this.OnLicenseChanged("ExtendableValue");
				}
			}
		}
		int IExtendableLimit.MaxExtendableValue { get { return int.MaxValue; } }

		/// <summary>
		/// -1 marks not yet loaded. If nothing is stored, the minimum is 0.
		/// </summary>
		private int _minExtendableValue = -1;

		int IExtendableLimit.MinExtendableValue
		{
			get
			{
				if (_minExtendableValue == -1)
				{
					object bindVal = GetLicenseDatabaseValue("MinExtendableValue", 0, StorageScope.LicenseExtension);
					if (bindVal != null)
					{
						_minExtendableValue = (int)bindVal;
					}
					else
					{
						_minExtendableValue = 0;
					}
				}
				return this._minExtendableValue;
			}
		}

		/// <summary>
		/// -1 marks not yet loaded. Without a stored application value, the minimum is used.
		/// </summary>
		private int _currentValue = -1;

		int IExtendableLimit.GetCurrentValue()
		{
			return GetCurrentValue();
		}
		/// <summary>
		/// returns the current real capacity of the resource
		/// </summary>
		protected virtual int GetCurrentValue()
		{
			// When not enforced, capacity is int.MaxValue.
			if (!ArgumentGuard.IsEnforced())
				return ((IExtendableLimit)this).MaxExtendableValue;
			if (_currentValue == -1)
			{
				object currentValueObj = GetApplicationVariable("CurrentValue");
				if (currentValueObj != null)
				{
					_currentValue = (int)currentValueObj;
				}
				else
				{
					_currentValue = ((IExtendableLimit)this).MinExtendableValue;
				}
			}
			return _currentValue;
		}

        /// <summary>
        /// Tries to set a new extended value given a user supplied code
        /// </summary>
        /// <param name="context">The validation context</param>
        /// <param name="enteredCode">The code the user entered</param>
        /// <returns><c>True</c> if the new code implements a valid change in the limit's value, <c>False</c> otherwise</returns>
		public virtual bool TryExtendByCode(ActivationState context, string enteredCode)
		{
			int newValue;
			if (context.TryDecodeExtensionCode(enteredCode, this, out newValue))
			{
				return EnterCode(newValue, false);
			}
			return false;
		}

		/// <summary>
		/// Changes the value of the limit
		/// </summary>
		/// <param name="newValue">The new value</param>
		/// <returns>True if successful</returns>
		private bool EnterCode(int newValue, bool isTemp)
		{
			// When not enforced, any code is accepted and nothing is stored.
			if (!ArgumentGuard.IsEnforced())
				return true;

			// A new value must be strictly greater than the current extended value. With 10
			// extended, a code for 10 is rejected and 11 passes on to the limit check.
			if (newValue <= ((IExtendableLimit)this).ExtendableValue || newValue > ((IExtendableLimit)this).MaxExtendableValue)
				return false;
			if (CheckLimitReached(newValue))
				return false;
			// Assigned after CheckLimitReached, which reads the old minimum.
			_minExtendableValue = GetCurrentValue();
			_realExtendableValue = newValue;

			// A temporary value lives only in the field, and any stored database value is cleared.
			if (isTemp)
			{
				this._extendableValue = newValue;
				SetLicenseDatabaseValue("ExtendableValue", null);
			}
			else
			{
				SetLicenseDatabaseValue("ExtendableValue", newValue);
			}
			SetLicenseDatabaseValue("MinExtendableValue", _minExtendableValue);
			return true;
		}

        /// <summary>
        /// Extends the limit with a value taken from the data decoded from a serial number.
        /// </summary>
        /// <param name="context">The current validation context</param>
        /// <param name="serialNumber">The serial number the code was generated from</param>
        /// <param name="saltByte">The start of the bytes to be used as the code</param>
        /// <returns></returns>
		public virtual bool TryExtendFromSerial(ActivationState context, string serialNumber, int saltByte)
		{
			ArgumentGuard.NotNull(serialNumber, "serialNumber");

			if (!ArgumentGuard.SupportsLegacyCodes())
				return false;

			if (!_canExtend || !_canExtendByCode)
				return false;

			int serialNumberType;
			byte[] data;
			if (!context.TryDecodeSerialNumber(serialNumber, License.SerialNumberFormat, out serialNumberType, out data))
				return false;

			// Reads four bytes at saltByte, which throws if data is too short. The mask keeps the
			// result non-negative.
			int newExtendableValue = BitConverter.ToInt32(data, saltByte);
			newExtendableValue &= 0x7FFFFFF;
			_realExtendableValue = newExtendableValue;
			// A value taken from a serial resets the minimum to 0.
			_minExtendableValue = 0;
			SetLicenseDatabaseValue("ExtendableValue", _realExtendableValue);
			SetLicenseDatabaseValue("MinExtendableValue", _minExtendableValue);
			return true;
		}

		#endregion

		/// <summary>
		/// Returns the validation result from contacting the vendor web site
		/// </summary>
		/// <param name="context">The current validation context</param>
		/// <param name="canShowDialogs">True if the user should be shown any possible dialogs</param>
		/// <returns>The validation result</returns>
		public ValidationResult ValidateExtension(ActivationState context, bool canShowDialogs)
		{
			return this.iExtendOnline(context, canShowDialogs, null);
		}

		/// <summary>
		/// Returns the validation result from contacting the vendor web site
		/// </summary>
		/// <param name="context">The current validation context</param>
		/// <param name="canShowDialogs">True if the user should be shown any possible dialogs</param>
		/// <param name="fallBackList">The server list</param>
        /// <returns>The validation result</returns>
		private ValidationResult iExtendOnline(ActivationState context, bool canShowDialogs, object[] fallBackList)
		{
			// Collects per-server failures, which are reported only when canShowDialogs is true.
			ValidationRecord badServers = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);

			try
			{
				if (_servers.Count == 0)
				{
					badServers.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					// Servers are tried in order and the first success returns. Each request
					// carries the values of every extendable limit.
					foreach (string serverUri in _servers)
					{
						LicenseValuesDictionary data = new LicenseValuesDictionary();
						Limit[] activatedLimits = License.Limits.GetExtendableLimits();
						if (activatedLimits != null)
						{
							foreach (Limit lim in activatedLimits)
							{
								IExtendableLimit xLimit = (IExtendableLimit)lim;
								lim.Peek(context);
								data[lim.LimitId + ".ExtendableValue"] = xLimit.ExtendableValue.ToString();
								data[lim.LimitId + ".CurrentValue"] = xLimit.GetCurrentValue().ToString();
							}
						}
						ServerResult serverResult = context.SendServerRequest("EXTEND", serverUri, this, null, data, false);
						if (serverResult.Success)
						{
							if (serverResult.Retry)
							{
								// A retry returns at once without trying the other servers.
								return ValidationResult.Retry;
							}
							else
							{
								IExtendableLimit eLimit = serverResult.License.Limits.FindLimit(LimitId) as IExtendableLimit;
								if (eLimit != null)
								{
									// Lock it on the static so two things in the same AppDomain can't both extend (which would result in an error when entering the code)
									lock (LicenseValidator.StateLock)
									{
										// Entered as temporary, so the server's value is not
										// persisted. If it is rejected, the next server is tried.
										if (EnterCode(eLimit.ExtendableValue, true))
										{
											License.LicenseValues = eLimit.License.LicenseValues;
											return ValidationResult.Valid;
										}
									}
								}
								else
								{
									// If the returned license lacks this limit, that license is
									// granted instead.
									return context.Grant(serverResult.License.LicenseFile, serverResult.License.LicenseId);
								}
							}
						}
						if (serverResult.Exception != null)
						{
							SecureLicenseException secEx = serverResult.Exception as SecureLicenseException;
							if (secEx == null)
							{
								badServers.SubRecords.Add("E_UnexpectedErrorFromServer", this, serverResult.Exception, ErrorSeverity.High, new object[] { serverUri });
							}
							else
							{
								badServers.SubRecords.Add(secEx.MessageKey, this, serverResult.Exception, ErrorSeverity.High, new object[] { serverUri });
							}
						}
					}
				}
			}
			catch (ThreadAbortException ex)
			{
				badServers.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			if (canShowDialogs)
				context.AddTopLevelResult(badServers);
			return ValidationResult.Invalid;
		}

		private void Servers_Changed(object sender, CollectionChangedArgs e)
		{
			this.OnLicenseItemChanged(sender, "Servers", e);
		}

		#region IPurchaseLimit Members

		public OnlineActivation BeginExtendAsync(ActivationState e, bool canShowDialogs, EventHandler CompletedHandler)
		{
			// Runs the same online path asynchronously with no fallback list.
			return new OnlineActivation(new ValidationHandler(this.iExtendOnline), e, canShowDialogs, null, CompletedHandler);
		}

		#endregion
		#region IServerLimit Members

		protected override SuperFormPanel CreateFormForCommand(string command, ActivationState context)
		{
			// Built-in panels are used only without a custom form type. Other commands go to the
			// base.
			if (this.CustomFormType == null)
			{
				switch (command)
				{
					case "DEFAULT":
						return new ExtensionCodePanel(true, FormSettings.GetTheme(true));
					case "AUTOONLINE":
						return new AutoOnlinePanel(FormSettings.GetTheme(true));
				}
			}
			return base.CreateFormForCommand(command, context);
		}

		protected ValidationResult TryAutoExtend(ActivationState c)
		{
			// Auto-extension is attempted once per context, marked in Items.
			if (AutoExtend && c.Items[ContextKey + ".TriedAuto"] == null)
			{
				c.Items[ContextKey + ".TriedAuto"] = true;
				// The AUTOONLINE form needs both window support and server access. Otherwise the
				// server is contacted without UI.
				if (UseExtensionForm && CanExtend && c.CanShowWindowsForms && c.CanContactServer)
				{
					PanelResult action = ShowForm(c, "AUTOONLINE");
					switch (action)
					{
						case PanelResult.Accepted:
							return ValidationResult.Valid;
						case PanelResult.Retry2:
							return ValidationResult.Retry;
					}
				}
				else
				{
					ValidationResult result = ValidateExtension(c, true);
					// Invalid falls through to the manual form below.
					if (result != ValidationResult.Invalid)
						return result;
				}

			}
			// Other results from the AUTOONLINE form also fall through to here.
			if (UseExtensionForm && CanExtend && c.CanShowWindowsForms)
			{
				PanelResult action = ShowForm(c, "DEFAULT");
				switch (action)
				{
					case PanelResult.Accepted:
						return ValidationResult.Valid;
					case PanelResult.Retry2:
						return ValidationResult.Retry;
				}
			}
			
			return ValidationResult.Invalid;
		}

		#endregion

		public static readonly string[] EmailTemplateVariables = new string[] {"SerialNumber","LimitCode"};
	}
}
