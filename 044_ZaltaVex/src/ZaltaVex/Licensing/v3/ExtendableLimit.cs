/*
 * Abstract base for limits whose allowance can be raised, either by a code, by a serial number
 * that carries the amount, or by an EXTEND call to a list of servers. The allowance has two
 * sources. One is _extendableValue, authored in the license XML. The other is the persisted
 * ExtendableValue and MinExtendableValue, cached in _realExtendableValue and _minExtendableValue.
 * Usage comes from persisted CurrentValue. The code and server routes both pass through
 * UpdateValue, which refuses any amount that is not an increase and then persists the new bounds.
 * TryExtend makes at most one automatic attempt per context and then offers the extension form.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Web;
	using System.Web.UI;
	using System.Windows.Forms;
	using System.Web.UI.WebControls;
	using System.Xml;

	using SR = ZaltaVex.Licensing.v3.SR;
	using ErrorType = ZaltaVex.Licensing.v3.ErrorType;
	using ErrorSeverity = ZaltaVex.Licensing.v3.ErrorSeverity;
	using SerialNumberInfo = ZaltaVex.Licensing.v3.SerialNumberInfo;
	using LicenseValidationState = ZaltaVex.Licensing.v3.LicenseValidationState;
	using ErrorRecord = ZaltaVex.Licensing.v3.ErrorRecord;
	using ValidationRecord = ZaltaVex.Licensing.v3.ValidationRecord;
	using ValidationRecordCollection = ZaltaVex.Licensing.v3.ValidationRecordCollection;

	using Guid3 = ZaltaVex.Licensing.v3.Guid;


	[Serializable]
	internal abstract class ExtendableLimit : SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
	{
		/// <summary>
		/// _canExtendByCode has effect only together with _canExtend; see CanExtendByCode and
		/// InitializeFromSerialNumber.
		/// </summary>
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

		public abstract string GetUseDescription(SecureLicenseContext context);


		protected ExtendableLimit()
		{
			_servers = new UriCollection();
			// Edits to the server list are relayed as a collection change named Servers.
			_servers.Changed += new CollectionEventHandler(_servers_Changed);
		}


		private void _servers_Changed(object sender, CollectionEventArgs e)
		{
			OnCollectionChanged(sender, "Servers", e);
		}




		public bool CanExtendByCode
		{
			// Reads true only when both flags are set, while the setter stores _canExtendByCode
			// alone.
			get {return _canExtendByCode && _canExtend;}
			set
			{
				AssertNotReadOnly();

				if (_canExtendByCode != value)
				{
					_canExtendByCode = value;

					OnChanged("CanExtendByCode");
				}
			}
		}


		public bool CanExtend
		{
			get {return _canExtend;}
			set
			{
				AssertNotReadOnly();

				if (_canExtend != value)
				{
					_canExtend = value;

					OnChanged("CanExtend");
				}
			}
		}


		/// <summary>
		/// Defaults to 1; ReadFromXml restores 1 when the attribute is absent and WriteToXml omits
		/// it when it is 1.
		/// </summary>
		int _extensionAmount = 1;
		public int ExtensionAmount
		{
			get {return _extensionAmount;}
			set
			{
				AssertNotReadOnly();

				if (_extensionAmount != value)
				{
					_extensionAmount = value;

					OnChanged("ExtensionAmount");
				}
			}
		}







		/// <summary>
		/// Identifies the URL of the server from which to validate this limit.
		/// </summary>
		public UriCollection Servers
		{
			get {return _servers;}
		}

		public bool AutoExtend
		{
			get {return _autoExtend;}
			set
			{
				AssertNotReadOnly();

				if (_autoExtend != value)
				{
					_autoExtend = value;

					OnChanged("AutoExtend");
				}
			}
		}


		public int ServerRetries
		{
			get {return _serverRetries;}
			set
			{
				AssertNotReadOnly();

				if (_serverRetries != value)
				{
					_serverRetries = value;

					OnChanged("ServerRetries");
				}
			}
		}


		public bool UseExtensionForm
		{
			get {return _useExtensionForm;}
			set
			{
				AssertNotReadOnly();

				if (_useExtensionForm != value)
				{
					_useExtensionForm = value;

					OnChanged("UseExtensionForm");
				}
			}
		}




		public string CodeMask
		{
			get {return _codeMask;}
			set 
			{
				AssertNotReadOnly();

				if (_codeMask != value)
				{
					_codeMask = value;
					OnChanged("CodeMask");
				}
			}
		}


		public CodeAlgorithm CodeAlgorithm
		{
			// An unset (zero) algorithm reads as Advanced; WriteToXml writes the attribute only
			// for other values, so zero and Advanced both read back as Advanced.
			get {return _codeAlgorithm == 0 ? CodeAlgorithm.Advanced : _codeAlgorithm;}
			set 
			{
				AssertNotReadOnly();

				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					OnChanged("CodeAlgorithm");
				}
			}
		}

		public bool IsSubscription
		{
			get {return _isSubscription;}
			set 
			{
				AssertNotReadOnly();

				if (_isSubscription != value)
				{
					_isSubscription = value;
					OnChanged("IsSubscription");
				}
			}
		}


		public string PurchaseUrl
		{
			get {return _purchaseUrl;}
			set 
			{
				AssertNotReadOnly();

				if (_purchaseUrl != value)
				{
					// Validation runs before assignment, so if ValidateUrl throws, neither the
					// field nor the change notice is touched.
					SharedToolbox.ValidateUrl(value, true);
					_purchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}


		int _extendableValue;
		/// <summary>
		/// -1 in these cached fields means not yet loaded; the getters fill them from persistent
		/// data on first read and UpdateValue overwrites them.
		/// </summary>
		int _realExtendableValue = -1;
		int _minExtendableValue = -1;
		int _currentValue = -1;	// Cache the value

		int IExtendableLimit.ExtendableValue
		{
			get
			{
				// While there is no license or it is being edited, only the authored value is read
				// or returned.
				if (License == null || License.IsEditing == true)
					return _extendableValue;

				if (_realExtendableValue == -1)
				{
					// Loaded once; a null from the store falls back to the authored value.
					object storedValue = GetPersistentData("ExtendableValue", _extendableValue, PersistentDataLocationType.SharedOrUser);
					if (storedValue == null)
						_realExtendableValue = _extendableValue;
					else
						_realExtendableValue = (int) storedValue;
				}

				// The larger value wins: authored 10 with persisted 25 gives 25, and a license
				// reissued with 40 gives 40 even though 25 is stored.
				return Math.Max(_realExtendableValue, _extendableValue);
			}
			set
			{
				AssertNotReadOnly();
				if (_extendableValue != value)
				{
					_extendableValue = value;
					OnChanged("ExtendableValue");
				}
			}
		}


		int IExtendableLimit.MaxExtendableValue
		{
			// Because the ceiling is int.MaxValue, UpdateValue's upper check cannot reject any int
			// amount.
			get {return int.MaxValue;}
		}


		int IExtendableLimit.MinExtendableValue
		{
			get
			{
				// Loaded once from persistent data with 0 as the default; UpdateValue and
				// InitializeFromSerialNumber write the cache directly.
				if (_minExtendableValue == -1)
				{
					object stored = GetPersistentData("MinExtendableValue", 0, 
						PersistentDataLocationType.SharedOrUser);
					if (stored != null)
						_minExtendableValue = (int) stored;
					else
						_minExtendableValue = 0;
				}

				return _minExtendableValue;
			}
		}



		int IExtendableLimit.GetCurrentValue()
		{
			return GetCurrentValue();
		}

		protected virtual int GetCurrentValue()
		{
			// When Check.CalledByThisType() returns false, the caller gets MaxExtendableValue
			// instead of the stored usage.
			if (Check.CalledByThisType() == false)
				return ((IExtendableLimit) this).MaxExtendableValue;
			
			if (_currentValue == -1)
			{
				// With nothing stored, usage starts at MinExtendableValue, which is 0 until an
				// extension moves it.
				object storedValue = GetPersistentData("CurrentValue");
				if (storedValue != null)
					_currentValue = (int) storedValue;
				else
					_currentValue = ((IExtendableLimit) this).MinExtendableValue;
			}

			return _currentValue;
		}



		public virtual bool ExtendByCode(SecureLicenseContext context, string code)
		{
			int newValue;
			// The context decodes the code into newValue; a rejected code returns false before any
			// state changes.
			if (context.CheckLicenseExtension(code, this, out newValue) == false)
				return false;

			return UpdateValue(newValue, false);
		}


		/// <summary>
		/// Accepts amount only when it is strictly above ExtendableValue, not above
		/// MaxExtendableValue, and CheckLimitReached is false. For example, with ExtendableValue 10
		/// and usage 7, an amount of 10 fails. An amount of 15 succeeds and records 7 as the new
		/// minimum.
		/// </summary>
		private bool UpdateValue(int amount, bool fromServer)
		{
			// When Check.CalledByThisType() returns false, the method reports success without
			// changing anything.
			if (Check.CalledByThisType() == false)
				return true;

			if (amount <= ((IExtendableLimit) this).ExtendableValue)
				return false;

			if (amount > ((IExtendableLimit) this).MaxExtendableValue)
				return false;

			if (CheckLimitReached(amount))
				return false;

			// Current usage becomes the new floor, so GetUseRange afterwards spans from the usage
			// at extension time to the new amount.
			_minExtendableValue = GetCurrentValue();
			_realExtendableValue = amount;

			// A server-granted value is written into the license field and the persisted override
			// is cleared with null; the caller then copies the server's signature. A code-granted
			// value is only persisted, leaving the authored value as it was.
			if (fromServer)
			{
				_extendableValue = amount;
				SetPersistentData("ExtendableValue", null);
			}
			else
				SetPersistentData("ExtendableValue", amount);

			SetPersistentData("MinExtendableValue", _minExtendableValue);

			return true;
		}


		/// <summary>
		/// Reads the allowance from the serial number's signature: four bytes at index form an
		/// Int32. Returns false when the assembly check fails, either extension flag is off, or the
		/// context rejects the serial number.
		/// </summary>
		public virtual bool InitializeFromSerialNumber(SecureLicenseContext context, string serialNumber, int index)
		{
			Check.NotNull(serialNumber, "serialNumber");
			if (! Check.CheckCalledByThisAssembly())
				return false;

			if (_canExtend == false || _canExtendByCode == false)
				return false;

			int signatureLength;
			byte[] signature;

			if (context.CheckSerialNumber(serialNumber, License.SerialNumberInfo, out signatureLength, out signature) == false)
				return false;

			int amountBytes = BitConverter.ToInt32(signature, index);
			
			// The mask clears the top bits, so amount is never negative.
			int amount = amountBytes & 0x7FFFFFF;

			// The serial's amount replaces the persisted allowance directly, without UpdateValue's
			// increase test, and the floor is reset to 0.
			_realExtendableValue = amount;
			_minExtendableValue = 0;

			SetPersistentData("ExtendableValue", _realExtendableValue);
			SetPersistentData("MinExtendableValue", _minExtendableValue);
 
			return true;
		}








		public ValidationResult ExtendAtServer(SecureLicenseContext context, bool reportError)
		{
			return ExtendAtServerInternal(context, reportError, null);
		}


		/// <summary>
		/// Tries each server in turn. The first server whose copy of this limit passes UpdateValue
		/// makes this license take that copy's signature and return Valid. A Retry flag returns
		/// Retry, and a returned license without this limit goes to context.RetryWith. Failures
		/// collect as sub-records under E_CannotExtendAtServer and are reported only when
		/// reportError is set. The args parameter gives the method the shape ExtendAtServerAsync
		/// passes as an AsyncValidationMethod.
		/// </summary>
		private ValidationResult ExtendAtServerInternal(SecureLicenseContext context, bool reportError, object[] args)
		{
			ValidationRecord record = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);

			try
			{
				if (Servers.Count == 0)
				{
					record.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					foreach (string server in Servers)
					{
						LicenseValuesDictionary values = new LicenseValuesDictionary();
						// The value set is rebuilt for each server from every extendable limit in
						// the license.
						Limit[] extendables = License.Limits.FindExtendableLimits();
						if (extendables != null) 
						{
							foreach (Limit baseLimit in extendables)
							{
								IExtendableLimit limit = (IExtendableLimit) baseLimit;

								// Each limit is peeked before its values are read; the keys
								// LimitId.ExtendableValue and LimitId.CurrentValue are the ones
								// UpdateAtServer reads back.
								baseLimit.Peek(context);
								values[baseLimit.LimitId + ".ExtendableValue"] = limit.ExtendableValue.ToString();
								values[baseLimit.LimitId + ".CurrentValue"] = limit.GetCurrentValue().ToString();
							}
						}

						ServerResult result = context.CallServer("EXTEND", server, this, null, values, false);
						if (result.Success)
						{
							if (result.Retry == true)
								return ValidationResult.Retry;

							IExtendableLimit newLimit = result.CopyLicense.Limits.FindLimitById(LimitId) as IExtendableLimit;
							if (newLimit != null)
							{
								// The new value and its matching signature are applied as one step
								// relative to other holders of SecureLicenseManager.AsyncLock.
								lock (SecureLicenseManager.AsyncLock)
								{
									// If UpdateValue rejects the server's value, the loop goes on
									// to the next server, adding a sub-record only when
									// result.Exception is set.
									if (UpdateValue(newLimit.ExtendableValue, true) == true)
									{
										License.Signature = newLimit.License.Signature;
										return ValidationResult.Valid;
									}
								}
							}
							else
								return context.RetryWith(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
						}

						if (result.Exception != null)
						{
							// Library exceptions add their own ErrorId; any other exception is
							// filed as E_UnexpectedErrorFromServer, each tagged with the server.
							SecureLicenseException licExc = result.Exception as SecureLicenseException;
							if (licExc == null)
								record.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception,
									ErrorSeverity.Normal, server);
							else
								record.SubRecords.Add(licExc.ErrorId, this, result.Exception, ErrorSeverity.Normal, server);
						}
					}
				}
			}
			catch (ThreadAbortException ex)
			{
				// The runtime raises ThreadAbortException again at the end of this catch unless
				// the abort is reset, so the report below is then skipped.
				record.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}

			if (reportError)
				context.ReportError(record);

			return ValidationResult.Invalid;
		}



		public AsyncValidationRequest ExtendAtServerAsync(SecureLicenseContext context, bool reportError, 
			EventHandler completedHandler)
		{
			// Wraps ExtendAtServerInternal with null args; completedHandler goes to the request.
			return new AsyncValidationRequest(new AsyncValidationMethod(ExtendAtServerInternal), context, reportError, null, completedHandler);
		}
		



		/// <summary>
		/// Computes the new allowance from values a client posted, and int.Parse throws on a
		/// non-numeric value. Normally the result is the posted ExtendableValue, or the authored
		/// one, plus extensionAmount: posted 10 with 5 gives 15. An extensionAmount of -1 becomes
		/// minus _extensionAmount. When that is below -1 and posted usage is positive, usage plus
		/// the magnitude is used instead: _extensionAmount 3 and usage 7 give 10.
		/// </summary>
		public virtual void UpdateAtServer(LicenseValuesDictionary values, int extensionAmount)
		{
			AssertNotReadOnly();

			int newAmount = _extendableValue;
			int currentAmount = 0;

			if (values[LimitId + ".ExtendableValue"] != null)
				newAmount = int.Parse(values[LimitId + ".ExtendableValue"]);

			if (values[LimitId + ".CurrentValue"] != null)
				currentAmount = int.Parse(values[LimitId + ".CurrentValue"]);

			if (extensionAmount == -1)
				extensionAmount = - _extensionAmount;

			if (extensionAmount < -1 && currentAmount > 0)
				_extendableValue = currentAmount + (- extensionAmount);
			else
				_extendableValue = newAmount + extensionAmount;
		}






		/// <summary>
		/// Counts as reached when usage exceeds the proposed maximum or is below the stored
		/// minimum. For example, usage 12 with a proposed 10 is reached, so UpdateValue will not
		/// set an allowance below what is already used.
		/// </summary>
		protected virtual bool CheckLimitReached(int maxAmount)
		{
			int cur = GetCurrentValue();

			if (cur > maxAmount)
				return true;

			if (cur < ((IExtendableLimit) this).MinExtendableValue)
				return true;

			return false;
		}



		protected override bool ReadFromXml(XmlReader reader)
		{
			// Every field is reset from attributes, so an absent one restores its default (false,
			// 0, 1 or Advanced, or null for strings) rather than keeping the previous value.
			// purchaseUrl is set directly, without the property's ValidateUrl step.
			_canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			_canExtend = reader.GetAttribute("canExtend") == "true";
			_autoExtend = reader.GetAttribute("autoExtend") == "true";

			string value = reader.GetAttribute("serverRetries");
			if (value != null)
				_serverRetries = Toolbox.FastParseInt32(value);
			else
				_serverRetries = 0;

			_isSubscription = reader.GetAttribute("isSubscription") == "true";
			_purchaseUrl = reader.GetAttribute("purchaseUrl");

			_useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			_codeMask = reader.GetAttribute("codeMask");

			value = reader.GetAttribute("extendableValue");
			if (value != null)
				_extendableValue = Toolbox.FastParseInt32(value);
			else
				_extendableValue = 0;


			value = reader.GetAttribute("extensionAmount");
			if (value != null)
				_extensionAmount = Toolbox.FastParseInt32(value);
			else
				_extensionAmount = 1;

			value = reader.GetAttribute("codeAlgorithm");
			if (value != null)
				_codeAlgorithm = (CodeAlgorithm) Toolbox.FastParseInt32(value);
			else
				_codeAlgorithm = CodeAlgorithm.Advanced;


			return base.ReadFromXml (reader);
		}



		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
			// Attributes equal to ReadFromXml's defaults are omitted, so a write followed by a
			// read gives back the same field values.
			if (_extendableValue != 0)
				writer.WriteAttributeString("extendableValue", _extendableValue.ToString());

			if (_canExtendByCode)
				writer.WriteAttributeString("canExtendByCode", "true");

			if (_canExtend)
				writer.WriteAttributeString("canExtend", "true");

			if (_isSubscription)
				writer.WriteAttributeString("isSubscription", "true");

			if (_autoExtend)
				writer.WriteAttributeString("autoExtend", "true");

			if (_serverRetries > 0)
				writer.WriteAttributeString("serverRetries", _serverRetries.ToString());

			if (_extensionAmount != 1)
				writer.WriteAttributeString("extensionAmount", _extensionAmount.ToString());

			if (_useExtensionForm)
				writer.WriteAttributeString("useExtensionForm", "true");

			if (_codeMask != null)
				writer.WriteAttributeString("codeMask", _codeMask);


			if (_codeAlgorithm != 0 && _codeAlgorithm != CodeAlgorithm.Advanced)
				writer.WriteAttributeString("codeAlgorithm", ((int) _codeAlgorithm).ToString());

			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", _purchaseUrl);

			return base.WriteToXml (writer, signing);
		}



		/// <summary>
		/// After UpdateValue(15) with usage 7, this gives min 7, max 15 and current 7.
		/// </summary>
		public virtual void GetUseRange(SecureLicenseContext context, out int min, out int max, out int current)
		{
			min = ((IExtendableLimit) this).MinExtendableValue;
			max = ((IExtendableLimit) this).ExtendableValue;

			current = GetCurrentValue();
		}



		public static readonly string[] EmailTemplateVariables =
			new string[] {"SerialNumber", "LimitCode"};



		protected override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
		{
			// Built-in panels are used only when no CustomForm is set: DEFAULT gives
			// ExtensionPanel and AUTOONLINE gives ExtendOnlinePanel. Both receive
			// ParentCollection.FindExtendableLimits(true), and other ids go to the base.
			if (CustomForm == null)
			{
				switch (pageId)
				{
					case "DEFAULT":
						return new ExtensionPanel(true, ParentCollection.FindExtendableLimits(true));

					case "AUTOONLINE":
						return new ExtendOnlinePanel(ParentCollection.FindExtendableLimits(true));
				}
			}
			return base.CreatePanel (pageId, context);
		}


		protected ValidationResult TryExtend(SecureLicenseContext context)
		{
			// Only one automatic attempt is made per context. It uses the AUTOONLINE form when
			// forms can be shown and the super form is visible, and otherwise calls the server
			// directly. If the attempt is skipped or does not succeed, the DEFAULT form is offered
			// when allowed. Any form result other than Success or Retry ends as Invalid.
			if (AutoExtend)
			{
				if (context.Items[UniqueId + ".TriedAuto"] == null)
				{
					// The marker is set before the attempt, so the attempt is not repeated in this
					// context even after a failure.
					context.Items[UniqueId + ".TriedAuto"] = true;

					if (UseExtensionForm && CanExtend && context.CanShowWindowsForm && context.IsSuperFormVisible)
					{
						switch (ShowForm(context, "AUTOONLINE"))
						{
							case FormResult.Success:
								return ValidationResult.Valid;

							case FormResult.Retry:
								return ValidationResult.Retry;
						}
					}
					else
					{
						ValidationResult result = ExtendAtServer(context, true);
						if (result != ValidationResult.Invalid)
							return result;
					}
				}
			}

			if (UseExtensionForm && CanExtend && context.CanShowWindowsForm)
			{
				switch (ShowForm(context, "DEFAULT"))
				{
					case FormResult.Success:
						return ValidationResult.Valid;

					case FormResult.Retry:
						return ValidationResult.Retry;
				}
			}

			return ValidationResult.Invalid;
		}



	}
}
