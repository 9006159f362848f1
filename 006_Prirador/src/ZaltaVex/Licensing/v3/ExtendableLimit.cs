/*
 * Base for limits whose allowed amount can be raised after issue, either by an activation code or
 * by asking a list of license servers. Its setters call EnsureWritable and raise OnModified only
 * on a real change, and ReadFromXml and WriteToXml persist the settings as attributes, leaving out
 * defaults. The allowed amount lives in _extendableValue, while _realExtendableValue and
 * _minExtendableValue hold a raised ceiling and floor used at run time. CommitCode is the shared
 * step that accepts a new ceiling after checking it against the current amount from
 * GetCurrentAmount.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Web;
	using System.Security.Cryptography;
	using System.Security.Permissions;
	using System.Windows.Forms;
	using System.Drawing.Design;
	using System.Threading;
	using System.Xml;

#region ExtendableLimit

	[Serializable()]
  internal abstract class ExtendableLimit : SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
	{
		/// <summary>
		/// The server list is created here and its Changed event is wired, so adding or removing a
		/// server is reported through OnCollectionModified under the name Servers.
		/// </summary>
		protected ExtendableLimit()
		{
			_servers = new UriCollection();
			_servers.Changed += new CollectionChangedEventHandler(OnServersChanged);
		}
		private void OnServersChanged(object sender, CollectionChangedEventArgs e)
		{
			OnCollectionModified(sender, "Servers", e);
		}

		#region Public properties

		/// <summary>
		/// Specifies that this limit can be extended by activation codes.
		/// </summary>
		public bool CanExtendByCode
		{
			get
			{
				// Reads as false whenever CanExtend is false, even if the stored flag is true; the
				// setter and the XML still keep the stored flag itself.
				return _canExtendByCode && _canExtend;
			}
			set
			{
				EnsureWritable();
				if (_canExtendByCode != value)
				{
					_canExtendByCode = value;
					OnModified("CanExtendByCode");
				}
			}
		}
		/// <summary>
		/// Specifies whether or not the limit can ever be extended.
		/// </summary>
		public bool CanExtend
		{
			get
			{
				return _canExtend;
			}
			set
			{
				EnsureWritable();
				if (_canExtend != value)
				{
					_canExtend = value;
					OnModified("CanExtend");
				}
			}
		}
		/// <summary>
		/// Specifies the value to add to the current limit amount when
		/// extending the license by the standard amount.
		/// </summary>
		public int ExtensionAmount
		{
			get
			{
				return _extensionAmount;
			}
			set
			{
				EnsureWritable();
				if (_extensionAmount != value)
				{
					_extensionAmount = value;
					OnModified("ExtensionAmount");
				}
			}
		}
		/// <summary>
		/// The list of servers to contact to obtain extensions for this limit.
		/// </summary>
		public UriCollection Servers
		{
			get
			{
				return _servers;
			}
		}
		/// <summary>
		/// Indicates whether or not the limit should be extended automatically.
		/// </summary>
		public bool AutoExtend
		{
			get
			{
				return _autoExtend;
			}
			set
			{
				EnsureWritable();
				if (_autoExtend != value)
				{
					_autoExtend = value;
					OnModified("AutoExtend");
				}
			}
		}
		/// <summary>
		/// The number of server retries.
		/// </summary>
		public int ServerRetries
		{
			get
			{
				return _serverRetries;
			}
			set
			{
				EnsureWritable();
				if (_serverRetries != value)
				{
					_serverRetries = value;
					OnModified("ServerRetries");
				}
			}
		}
		/// <summary>
		/// Controls whether or not to prompt an end-user to obtain a new activation
		/// code from the server or to just enter one.
		/// </summary>
		public bool UseExtensionForm
		{
			get
			{
				return _useExtensionForm;
			}
			set
			{
				EnsureWritable();
				if (_useExtensionForm != value)
				{
					_useExtensionForm = value;
					OnModified("UseExtensionForm");
				}
			}
		}
		/// <summary>
		/// The mask applied to activation codes.
		/// </summary>
		public string CodeMask
		{
			get
			{
				return _codeMask;
			}
			set
			{
				EnsureWritable();
				if (_codeMask != value)
				{
					_codeMask = value;
					OnModified("CodeMask");
				}
			}
		}
		/// <summary>
		/// Specifies which algorithm to use when validating the limit value.
    /// </summary>
		public CodeAlgorithm CodeAlgorithm
		{
			get
			{
				// An unset algorithm reads as Advanced. WriteToXml omits both Unspecified and
				// Advanced, and ReadFromXml turns a missing attribute into Advanced, so the two
				// round-trip alike.
				if (_codeAlgorithm == CodeAlgorithm.Unspecified)
					return CodeAlgorithm.Advanced;
				return _codeAlgorithm;
			}
			set
			{
				EnsureWritable();
				if (_codeAlgorithm != value)
				{
					_codeAlgorithm = value;
					OnModified("CodeAlgorithm");
				}
			}
		}
		/// <summary>
		/// Specifies whether or not the license will be a subscription.
		/// </summary>
		public bool IsSubscription
		{
			get
			{
				return _isSubscription;
			}
			set
			{
				EnsureWritable();
				if (_isSubscription != value)
				{
					_isSubscription = value;
					OnModified("IsSubscription");
				}
			}
		}

		/// <summary>
		/// Specifies a URL where the end-user can visit to purchase
    /// another license.
		/// </summary>
		public string PurchaseUrl
		{
			get
			{
				return _purchaseUrl;
			}
			set
			{
				EnsureWritable();
				if (_purchaseUrl != value)
				{
					// Toolbox.CheckLongString checks a new URL before it is stored; assigning the
					// same value again skips the check.
					Toolbox.CheckLongString(value, true);
					_purchaseUrl = value;
					OnModified("PurchaseUrl");
				}
			}
		}

		#endregion

		private bool _canExtendByCode;
		private bool _canExtend;
		/// <summary>
		/// The default of 1 is the same value ReadFromXml assumes when extensionAmount is missing
		/// and WriteToXml leaves out.
		/// </summary>
		private int _extensionAmount = 1;
		private UriCollection _servers;
		private bool _autoExtend;
		private int _serverRetries;
		private bool _useExtensionForm;
		private string _codeMask;
		private CodeAlgorithm _codeAlgorithm;
		private bool _isSubscription;
		private string _purchaseUrl;
		private int _extendableValue;

		#region IExtendable members

		/// <summary>
		/// When License is null or License.IsRuntime is true, the stored value is returned as is.
		/// Otherwise the first read seeds _realExtendableValue from the stored value, and each read
		/// returns the larger of the two. This way a ceiling raised by CommitCode or ExtendByCode
		/// shows without touching the stored value: stored 5, raised to 8, reads 8.
		/// </summary>
		int IExtendableLimit.ExtendableValue
		{
			get
			{
				if ((License == null) || License.IsRuntime)
					return _extendableValue;

				if (_realExtendableValue == -1)
					_realExtendableValue = _extendableValue;
				return Math.Max(_realExtendableValue, _extendableValue);
			}
			set
			{
				EnsureWritable();
				if (_extendableValue != value)
				{
					_extendableValue = value;
					OnModified("ExtendableValue");
				}
			}
		}
		int IExtendableLimit.LimitLimit
		{
			get
			{
				return int.MaxValue;
			}
		}

		/// <summary>
		/// -1 means not yet seeded; ExtendableValue replaces it on first use.
		/// </summary>
		private int _realExtendableValue = -1;
		/// <summary>
		/// Returns 0 until CommitCode or ExtendByCode sets a floor; the -1 sentinel becomes 0 on
		/// first read.
		/// </summary>
		int IExtendableLimit.LimitMinimum
		{
			get
			{
				if (_minExtendableValue == -1)
					_minExtendableValue = 0;
				return _minExtendableValue;
			}
		}
		public abstract string GetExtendableLocalizeKey(ValidationContext context);
		int IExtendableLimit.GetCurrentAmount()
		{
			return GetCurrentAmount();
		}
		private int _minExtendableValue = -1;
		/// <summary>
		/// In this class, _currentValue is only ever seeded once, from LimitMinimum, in
		/// GetCurrentAmount.
		/// </summary>
		private int _currentValue = -1;
		/// <summary>
		/// Without a connection from ValidationService, the current amount reads as LimitLimit,
		/// which is int.MaxValue. With a connection it is the lazily seeded _currentValue. The
		/// method is virtual, so subclasses may report a different amount.
		/// </summary>
		protected virtual int GetCurrentAmount()
		{
			if (!ValidationService.HasConnection())
				return ((IExtendableLimit)this).LimitLimit;
			if (_currentValue == -1)
				_currentValue = ((IExtendableLimit)this).LimitMinimum;
			return _currentValue;
		}
		/// <summary>
		/// The context checks the code and yields its number, which is then committed non-quietly.
		/// The raised ceiling goes into _realExtendableValue, but the stored _extendableValue is
		/// left unchanged.
		/// </summary>
		public virtual bool IsValid(ValidationContext c, string code)
		{
			int value;
			if (!c.CheckCode(code, this, out value))
				return false;
			return CommitCode(value, false);
		}
		#endregion

		#region IExtendableLimit members

		/// <summary>
		/// With no connection this returns true and changes nothing. Otherwise the value must
		/// exceed the current ExtendableValue, must not exceed LimitLimit, and CheckLimitReached
		/// must not fail for it. On success the floor becomes the current amount and the ceiling
		/// becomes value; with quiet set, the stored value is updated too, so it is written to XML.
		/// For example, ceiling 5, value 8 and a current amount of 3 give floor 3 and ceiling 8.
		/// </summary>
		private bool CommitCode(int value, bool quiet)
		{
			if (!ValidationService.HasConnection())
				return true;
			if (value <= ((IExtendableLimit)this).ExtendableValue || value > ((IExtendableLimit)this).LimitLimit)
				return false;
			if (CheckLimitReached(value))
				return false;
			_minExtendableValue = GetCurrentAmount();
			_realExtendableValue = value;
			if (quiet)
				_extendableValue = value;
			return true;
		}
		/// <summary>
		/// Refuses when the application is not valid or either extension flag is off. The decrypted
		/// code carries the new ceiling as a 32-bit integer at the given byte position. The mask
		/// keeps its low 27 bits, giving 0 to 134,217,727. Unlike CommitCode, the ceiling is set
		/// without comparing it to the current one, and the floor is reset to 0.
		/// </summary>
		public virtual bool ExtendByCode(ValidationContext c, string code, int position)
		{
			ArgCheck.NotNullOrEmpty(code, "serialNumber");
			if (!ValidationService.IsApplicationValid())
				return false;
			if (!_canExtend || !_canExtendByCode)
				return false;

			int limitType;
			byte[] decrypted;
			if (!c.DecryptActivationCode(code, License.ValidationData, out limitType, out decrypted))
				return false;

			int value = BitConverter.ToInt32(decrypted, position) & 0x07FFFFFF;

			_realExtendableValue = value;
			_minExtendableValue = 0;
			return true;
		}

    public ValidationResult Extend(ValidationContext context, bool quiet)
    {
      return Extend(context, quiet, null);
    }
		/// <summary>
		/// Tries each server in turn. Each attempt snapshots every limit of the license, calling
		/// Peek on it and sending its ExtendableValue and current amount keyed by LimitCode. A
		/// successful reply may ask for a retry, may carry a matching limit whose value is
		/// committed quietly under ValidationService.SyncRoot along with its expiration date, or
		/// may otherwise be installed as an activation code. Failures collect as child records
		/// under one E_CannotExtendAtServer record.
		/// </summary>
		private ValidationResult Extend(ValidationContext context, bool quiet, object[] args)
		{
			// extend a limit
			ValidationRecord failure = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (_servers.Count == 0)
				{
					// With no servers the loop never runs, and this child record is the only
					// explanation.
					failure.Records.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else foreach (string server in Servers)
				{
						LicenseValuesDictionary userData = new LicenseValuesDictionary();
						Limit[] limits = License.Limits.ToArray();
						if (limits != null) foreach (Limit limit in limits)
						{
							// Every limit in the license is cast to IExtendableLimit here, so each
							// one must implement it.
							IExtendableLimit extendable = (IExtendableLimit)limit;
							((Limit)extendable).Peek(context);
							userData[((Limit)extendable).LimitCode + ".ExtendableValue"] = extendable.ExtendableValue.ToString();
							userData[((Limit)extendable).LimitCode + ".CurrentValue"] = extendable.GetCurrentAmount().ToString();
						}
						ServerResult result = context.DoLicenseExtension("EXTEND", server, this, null, userData, false);
						if (result.Succeeded)
						{
							if (result.ShouldRetry)
								return ValidationResult.Retry;
							IExtendableLimit limit = result.NewLicense.Limits.FindLimit(LimitCode) as IExtendableLimit;
							if (limit != null)
							{
								lock (ValidationService.SyncRoot)
								{
									// The commit and the expiration-date copy happen together
									// under the shared lock; if the commit is refused, the next
									// server is tried.
									if (CommitCode(limit.ExtendableValue, true))
									{
										License.ExpirationDate = limit.License.ExpirationDate;
										return ValidationResult.Valid;
									}
								}
							}
							else
								return context.AddActivationCode(result.NewLicense.LicenseId, result.NewLicense.Key);
						}
						if (result.Exception != null)
						{
							SecureLicenseException secureException = result.Exception as SecureLicenseException;
							if (secureException == null)
								failure.Records.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.Low, server);
							else
								failure.Records.Add(secureException.LocalizeKey, this, result.Exception, ErrorSeverity.Low, server);
						}
					}
			}
			catch (ThreadAbortException ex)
			{
				failure.Records.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			// The collected failure reaches the context only when quiet is set; the result is
			// Invalid either way.
			if (quiet)
				context.AddValidationRecord(failure);
			return ValidationResult.Invalid;
		}
		/// <summary>
		/// Wraps the private Extend overload in an ExtendCallback and passes it, with the context,
		/// the quiet flag and the caller's handler, to an ExtensionAsyncContext.
		/// </summary>
		public ExtensionAsyncContext ExtendAsync(ValidationContext context, bool quiet, EventHandler userState)
		{
			return new ExtensionAsyncContext(new ExtendCallback(Extend), context, quiet, null, userState);
		}

		/// <summary>
		/// Applies values returned by a server; a missing key falls back to the stored value or 0,
		/// and a non-numeric one throws from Int32.Parse. A setValue of -1 is replaced by the
		/// negated ExtensionAmount. A result below -1 with a positive current value sets the limit
		/// to current plus the amount; otherwise setValue is added to the extendable value. For
		/// example, ExtensionAmount 10 and current 4 give 14, and setValue 5 with extendable 20
		/// gives 25.
		/// </summary>
		public virtual void CommitLimitUpdate(LicenseValuesDictionary updates, int setValue)
		{
			EnsureWritable();
			int extendableValue = _extendableValue;
			int currentValue = 0;
			if (updates[LimitCode + ".ExtendableValue"] != null)
				extendableValue = Int32.Parse(updates[LimitCode + ".ExtendableValue"]);
			if (updates[LimitCode + ".CurrentValue"] != null)
				currentValue = Int32.Parse(updates[LimitCode + ".CurrentValue"]);
			if (setValue == -1)
				setValue = -ExtensionAmount;
			if (setValue < -1 && currentValue > 0)
				_extendableValue = currentValue + (-setValue);
			else
				_extendableValue = extendableValue + setValue;
		}
		#endregion

		/// <summary>
		/// True when the current amount is above maxAmount or below LimitMinimum; CommitCode passes
		/// the proposed ceiling as maxAmount.
		/// </summary>
		protected virtual bool CheckLimitReached(int maxAmount)
		{
			int current = GetCurrentAmount();
			return current > maxAmount || current < ((IExtendableLimit)this).LimitMinimum;
		}

		public static readonly string[] EmailTemplateVariables = new string[] { "SerialNumber", "LimitCode" };

		/// <summary>
		/// A boolean attribute counts only when it is exactly "true". Numeric attributes are parsed
		/// with Settings.ParseInt32 and otherwise reset to the defaults WriteToXml leaves out (0,
		/// 1, Advanced). So each of these settings is overwritten before the base class reads the
		/// rest.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			_canExtend = reader.GetAttribute("canExtend") == "true";
			_autoExtend = reader.GetAttribute("autoExtend") == "true";
			string val = reader.GetAttribute("serverRetries");
			if (val != null)
				_serverRetries = Settings.ParseInt32(val);
			else
				_serverRetries = 0;
			_isSubscription = reader.GetAttribute("isSubscription") == "true";
			_purchaseUrl = reader.GetAttribute("purchaseUrl");
			_useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			_codeMask = reader.GetAttribute("codeMask");
			val = reader.GetAttribute("extendableValue");
			if (val != null)
				_extendableValue = Settings.ParseInt32(val);
			else
				_extendableValue = 0;
			val = reader.GetAttribute("extensionAmount");
			if (val != null)
				_extensionAmount = Settings.ParseInt32(val);
			else
				_extensionAmount = 1;
			val = reader.GetAttribute("codeAlgorithm");
			if (val != null)
				_codeAlgorithm = (CodeAlgorithm)Settings.ParseInt32(val);
			else
				_codeAlgorithm = CodeAlgorithm.Advanced;
			return base.ReadFromXml(reader);
		}

		/// <summary>
		/// Only values that differ from their defaults are written, and all of them go out before
		/// base.WriteToXml, because XmlWriter accepts attributes only before child content.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, Signature signing)
		{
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
			if (_codeAlgorithm != CodeAlgorithm.Unspecified && _codeAlgorithm != CodeAlgorithm.Advanced)
				writer.WriteAttributeString("codeAlgorithm", ((int)_codeAlgorithm).ToString());
			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", _purchaseUrl);
			return base.WriteToXml(writer, signing);
		}

		/// <summary>
		/// Reports the floor, the ceiling and the current amount through the three out values.
		/// </summary>
		public virtual void GetLocalize(ValidationContext context, out int minAllowed, out int maxAllowed, out int value)
		{
			minAllowed = ((IExtendableLimit)this).LimitMinimum;
			maxAllowed = ((IExtendableLimit)this).ExtendableValue;
			value = GetCurrentAmount();
		}

		/// <summary>
		/// Runs at most once per validation context, using DefinitionKey + ".TriedAuto" in
		/// context.Data as the marker. It extends quietly from the servers unless an interactive
		/// session is set up to show the extension form. Any result other than Invalid, such as
		/// Valid or Retry, is passed back; every other path returns Invalid.
		/// </summary>
		protected ValidationResult TryExtendAuto(ValidationContext context)
		{
			if (AutoExtend && context.Data[DefinitionKey + ".TriedAuto"] == null)
			{
				context.Data[DefinitionKey + ".TriedAuto"] = true;
				if (!(UseExtensionForm && CanExtend && context.IsInteractive))
				{
					ValidationResult result = Extend(context, true);
					if (result != ValidationResult.Invalid)
						return result;
				}
			}
			return ValidationResult.Invalid;
		}
	}
#endregion

}
