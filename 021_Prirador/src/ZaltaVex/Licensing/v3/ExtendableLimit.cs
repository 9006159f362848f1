/*
 * Holds the settings and runtime state of a license limit whose value can be raised by an
 * extension code, a serial number or a license server, and stores those settings as XML
 * attributes. Each property setter calls okEdit first and raises onChanged only when the value
 * actually changes. The runtime fields currentMin, currentExtended and currentMax start at -1,
 * meaning not yet computed, and the IExtendableLimit getters and GetCurrentValue fill them on
 * first read. Server extension tries the Servers list in order, sends the values of every
 * extendable limit of the license, and stops at the first success or retry.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal abstract class ExtendableLimit : SuperFormLimit, IPurchaseLimit, IServerLimit, IExtendableLimit
	{
		protected ExtendableLimit()
		{
			// Subscribing to the server list makes any change to it appear as a "Servers" change
			// of this limit.
			servers = new UriCollection();
			servers.Changed += this._cbChanged;
		}

		public abstract string GenerateCode(ProtectedLicenseContext context);

		#region Properties
		private bool canExtendByCode;
		public bool CanExtendByCode
		{
			// Extension by code is reported only when CanExtend is also on. For example,
			// canExtendByCode true with CanExtend false reads as false, while the setter still
			// stores the raw flag.
			get { return canExtendByCode && canExtendProp; }
			set
			{
				okEdit();
				if (canExtendByCode != value)
				{
					canExtendByCode = value;
					onChanged("CanExtendByCode");
				}
			}
		}

		private bool canExtendProp;
		public bool CanExtend
		{
			get { return canExtendProp; }
			set
			{
				okEdit();
				if (canExtendProp != value)
				{
					canExtendProp = value;
					onChanged("CanExtend");
				}
			}
		}

		/// <summary>
		/// The default of 1 is restored by ReadXml when the attribute is absent, and WriteXml
		/// leaves the attribute out at that value.
		/// </summary>
		private int ext = 1;
		public int ExtensionAmount
		{
			get { return ext; }
			set
			{
				okEdit();
				if (ext != value)
				{
					ext = value;
					onChanged("ExtensionAmount");
				}
			}
		}

		private UriCollection servers;
		public UriCollection Servers { get { return servers; } }

		private bool autoExtend;
		public bool AutoExtend
		{
			get { return autoExtend; }
			set
			{
				okEdit();
				if (autoExtend != value)
				{
					autoExtend = value;
					onChanged("AutoExtend");
				}
			}
		}

		private int serverRetries;
		public int ServerRetries
		{
			get { return serverRetries; }
			set
			{
				okEdit();
				if (serverRetries != value)
				{
					serverRetries = value;
					onChanged("ServerRetries");
				}
			}
		}

		private bool useExtensionForm;
		public bool UseExtensionForm
		{
			get { return useExtensionForm; }
			set
			{
				okEdit();
				if (useExtensionForm != value)
				{
					useExtensionForm = value;
					onChanged("UseExtensionForm");
				}
			}
		}

		private string codeMask;
		public string CodeMask
		{
			get { return codeMask; }
			set
			{
				okEdit();
				if (codeMask != value)
				{
					codeMask = value;
					onChanged("CodeMask");
				}
			}
		}

		private CodeAlgorithm codeAlgorithm;
		public CodeAlgorithm CodeAlgorithm
		{
			// A stored Legacy value reads back as Advanced. The field itself keeps Legacy, and
			// WriteXml leaves out both Legacy and Advanced.
			get { return codeAlgorithm == CodeAlgorithm.Legacy ? CodeAlgorithm.Advanced : codeAlgorithm; }
			set
			{
				okEdit();
				if (codeAlgorithm != value)
				{
					codeAlgorithm = value;
					onChanged("CodeAlgorithm");
				}
			}
		}

		private bool isSubscription;
		public bool IsSubscription
		{
			get { return isSubscription; }
			set
			{
				okEdit();
				if (isSubscription != value)
				{
					isSubscription = value;
					onChanged("IsSubscription");
				}
			}
		}

		private string purchaseUrl;
		public string PurchaseUrl
		{
			get { return purchaseUrl; }
			set
			{
				okEdit();
				if (purchaseUrl != value)
				{
					// If CheckUri throws, the field is left unchanged and no change event is
					// raised.
					StringValidator.CheckUri(value, true);
					purchaseUrl = value;
					onChanged("PurchaseUrl");
				}
			}
		}
		#endregion

		#region IExtendableLimit Members
		/// <summary>
		/// extValue is the persisted extendable value. The three current* fields are runtime values
		/// in which -1 means not yet computed.
		/// </summary>
		int extValue;
		int currentMin = -1;
		int currentExtended = -1;
		int currentMax = -1;

		int IExtendableLimit.ExtendableValue
		{
			get
			{
				// With no license, or while the license is being edited, the stored value is
				// returned as is. At runtime the first read seeds currentExtended from extValue,
				// and the larger of the two wins. For example, extValue 10 with currentExtended 30
				// gives 30.
				if (License == null || License.IsEditing)
					return extValue;
				if (currentExtended == -1)
					currentExtended = extValue;
				return Math.Max(currentExtended, extValue);
			}
			set
			{
				okEdit();
				if (extValue != value)
				{
					extValue = value;
					onChanged("ExtendableValue");
				}
			}
		}

		/// <summary>
		/// The only upper bound is the int range.
		/// </summary>
		int IExtendableLimit.MaxExtendableValue { get { return Int32.MaxValue; } }

		int IExtendableLimit.MinExtendableValue
		{
			get
			{
				// The minimum is seeded lazily to 0. UpdateCurrent and ApplyExtensionFromSerial
				// overwrite it later.
				if (currentMin == -1)
					currentMin = 0;
				return currentMin;
			}
		}

		int IExtendableLimit.GetCurrentValue()
		{
			return GetCurrentValue();
		}
		#endregion

		public static readonly string[] RequiredKeys = new string[] { "SerialNumber", "LimitCode" };

		virtual protected int GetCurrentValue()
		{
			// When the license is not extendable, the current value is Int32.MaxValue, so range
			// checks never restrict it. Otherwise the first call caches MinExtendableValue in
			// currentMax, and later calls return that cached value.
			if (!Guard.IsLicenseExtendable())
				return ((IExtendableLimit)this).MaxExtendableValue;

			if (currentMax == -1)
				currentMax = ((IExtendableLimit)this).MinExtendableValue;
			return currentMax;
		}

		virtual public bool TryExtendWithCode(ProtectedLicenseContext context, string value)
		{
			int limitCodeValue;
			// A code that fails validation returns false and leaves all state untouched. A valid
			// code yields the number that UpdateCurrent then checks.
			if (!context.ValidateExtensionCode(value, this, out limitCodeValue))
				return false;
			return UpdateCurrent(limitCodeValue, false);
		}

		private bool UpdateCurrent(int value, bool useAsMin)
		{
			// For a license that is not extendable, success is reported without changing anything.
			if (!Guard.IsLicenseExtendable())
				return true;
			// The new value must be above the current effective ExtendableValue and not above the
			// maximum. With ExtendableValue 30, the values 30 and 25 are rejected and 40 passes.
			if (value <= ((IExtendableLimit)this).ExtendableValue || value > ((IExtendableLimit)this).MaxExtendableValue)
				return false;
			// IsOutOfRange rejects the value when the current value exceeds it, or when the
			// current value is below the minimum.
			if (IsOutOfRange(value))
				return false;
			// The previous current value becomes the new floor. With useAsMin, used by the server
			// path, the persisted extValue also follows the new value.
			currentMin = GetCurrentValue();
			currentExtended = value;
			if (useAsMin)
				extValue = value;
			return true;
		}

		virtual public bool ApplyExtensionFromSerial(ProtectedLicenseContext context, string serialNumber, int keyOffset)
		{
			Guard.NotNull(serialNumber, "serialNumber");

			if (!Guard.IsMachineValid())
				return false;

			// Both extension flags must be set for a serial to extend the limit.
			if (!canExtendProp || !canExtendByCode)
				return false;

			int serialNumberLicenseId;
			byte[] snData;
			if (!context.TryValidateSerial(serialNumber, License.SerialNumberInfo, out serialNumberLicenseId, out snData))
				return false;

			// Four bytes are read at keyOffset of the decoded serial data, and only the low 27
			// bits are kept, so the result is never negative; for example 0x08000005 becomes 5.
			// This local variable hides the field, so only currentExtended and currentMin change,
			// without UpdateCurrent's checks.
			int extValue = BitConverter.ToInt32(snData, keyOffset) & 0x07FFFFFF;
			currentExtended = extValue;
			currentMin = 0;
			return true;
		}

		public ValidationResult ValidateExtension(ProtectedLicenseContext context, bool showError)
		{
			return ExtendAtServer(context, showError, null);
		}

		private ValidationResult ExtendAtServer(ProtectedLicenseContext context, bool showError, object[] args)
		{
			// Collects one sub-record per failing server. The record reaches the context only when
			// showError is set.
			ValidationRecord errorRecord = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);
			try
			{
				if (Servers.Count == 0)
				{
					errorRecord.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
				}
				else
				{
					foreach (string i in Servers)
					{
						// Every attempt sends "<LimitId>.ExtendableValue" and
						// "<LimitId>.CurrentValue" for all extendable limits of the license, each
						// prepared with PrepareForServer, not only for this limit.
						LicenseValuesDictionary args1 = new LicenseValuesDictionary();
						Limit[] limits = License.Limits.GetExtendableLimits();
						if (limits != null)
						{
							foreach (IExtendableLimit limit in limits)
							{
								((Limit)limit).PrepareForServer(context);
								args1[((Limit)limit).LimitId + ".ExtendableValue"] = limit.ExtendableValue.ToString();
								args1[((Limit)limit).LimitId + ".CurrentValue"] = limit.GetCurrentValue().ToString();
							}
						}
						ServerResult result = context.CallServer("EXTEND", i, this, null, args1, false);
						if (result.Success)
						{
							// A retry request goes straight back to the caller, so no other server
							// is tried.
							if (result.Retry)
							{
								return ValidationResult.Retry;
							}
							// The server's copy of this limit supplies the new value, which is
							// applied under the shared license lock. If UpdateCurrent rejects it,
							// the loop goes on to the exception check and the next server. If the
							// copy has no such limit, the whole returned license is applied
							// instead.
							var limit = result.CopyLicense.Limits.FindLimitById(this.LimitId) as IExtendableLimit;
							if (limit != null)
							{
								lock (LicenseLock.SyncRoot)
								{
									if (UpdateCurrent(limit.ExtendableValue, true))
									{
										License.Signature = limit.License.Signature;
										return ValidationResult.Valid;
									}
								}
							}
							else
								return context.ApplyServerLicense(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
						}
						// A failed call that carries no exception is skipped without a record.
						if (result.Exception == null)
							continue;
						// A SecureLicenseException keeps its own error id, and any other exception
						// maps to a generic id. Each sub-record names the server that failed.
						var sException = result.Exception as SecureLicenseException;
						if (sException == null)
							errorRecord.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, i);
						else
							errorRecord.SubRecords.Add(sException.ErrorId, this, result.Exception, ErrorSeverity.High, i);
					}
				}
			}
			catch (ThreadAbortException ex)
			{
				// After this catch block the runtime raises ThreadAbortException again, so the
				// error is not shown and Invalid is not returned.
				errorRecord.SubRecords.Add("E_AbortedByUser", this, ex, ErrorSeverity.Low);
			}
			if (showError)
				context.AddRecord(errorRecord);
			// Reached only when no server produced a result.
			return ValidationResult.Invalid;
		}

		public RegisterOperation BeginExtend(ProtectedLicenseContext context, bool showError, EventHandler completedHandler)
		{
			// Runs ExtendAtServer as a RegisterOperation with a null args array. completedHandler
			// is passed to the operation.
			return new RegisterOperation(new ValidationHandler(ExtendAtServer), context, showError, null, completedHandler);
		}

		virtual public void ApplyExtension(LicenseValuesDictionary args, int value)
		{
			// Builds a new stored value from the values in args, in the form ExtendAtServer sends
			// them. A missing ExtendableValue falls back to extValue and a missing CurrentValue
			// counts as 0; Int32.Parse throws on text that is not a number.
			okEdit();
			int extValue = this.extValue;
			int currentValue = 0;
			if (args[LimitId + ".ExtendableValue"] != null)
				extValue = Int32.Parse(args[LimitId + ".ExtendableValue"]);
			if (args[LimitId + ".CurrentValue"] != null)
				currentValue = Int32.Parse(args[LimitId + ".CurrentValue"]);

			// A value of -1 stands for the negated ExtensionAmount. A negative value below -1 with
			// a positive current value extends from the current value: ext 5 with current 12 gives
			// 17. Otherwise the value is added: extendable 10 with value 3 gives 13, and with
			// value -5 and current 0 it gives 5.
			if (value == -1)
				value = -ext;
			if (value < -1 && currentValue > 0)
				this.extValue = currentValue + -value;
			else
				this.extValue = extValue + value;
		}

		virtual protected bool IsOutOfRange(int n)
		{
			int max = GetCurrentValue();
			// For example, a current value of 5 puts 3 out of range and leaves 40 in range.
			return max > n || max < ((IExtendableLimit)this).MinExtendableValue;
		}

		protected override bool ReadXml(XmlReader reader)
		{
			// A boolean attribute is true only when its text is exactly "true". Missing numeric
			// attributes fall back to their defaults: 0 for serverRetries and extendableValue, 1
			// for extensionAmount, and Advanced for codeAlgorithm. The base class reads its
			// attributes last.
			canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
			canExtendProp = reader.GetAttribute("canExtend") == "true";
			autoExtend = reader.GetAttribute("autoExtend") == "true";
			string s = reader.GetAttribute("serverRetries");
			if (s != null)
				serverRetries = Utility.ToInt32(s);
			else
				serverRetries = 0;
			isSubscription = reader.GetAttribute("isSubscription") == "true";
			purchaseUrl = reader.GetAttribute("purchaseUrl");
			useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
			codeMask = reader.GetAttribute("codeMask");
			s = reader.GetAttribute("extendableValue");
			if (s != null)
				extValue = Utility.ToInt32(s);
			else
				extValue = 0;
			s = reader.GetAttribute("extensionAmount");
			if (s != null)
				ext = Utility.ToInt32(s);
			else
				ext = 1;
			s = reader.GetAttribute("codeAlgorithm");
			if (s != null)
				codeAlgorithm = (CodeAlgorithm)Utility.ToInt32(s);
			else
				codeAlgorithm = CodeAlgorithm.Advanced;
			return base.ReadXml(reader);
		}

		protected override bool WriteXml(XmlWriter writer, RetryPolicy workingLicenseCache)
		{
			// Each attribute is omitted at its default value, and ReadXml restores exactly those
			// defaults.
			if (extValue != 0)
				writer.WriteAttributeString("extendableValue", extValue.ToString());
			if (canExtendByCode)
				writer.WriteAttributeString("canExtendByCode", "true");
			if (canExtendProp)
				writer.WriteAttributeString("canExtend", "true");
			if (isSubscription)
				writer.WriteAttributeString("isSubscription", "true");
			if (autoExtend)
				writer.WriteAttributeString("autoExtend", "true");
			if (serverRetries > 0)
				writer.WriteAttributeString("serverRetries", serverRetries.ToString());
			if (ext != 1)
				writer.WriteAttributeString("extensionAmount", ext.ToString());
			if (useExtensionForm)
				writer.WriteAttributeString("useExtensionForm", "true");
			if (codeMask != null)
				writer.WriteAttributeString("codeMask", codeMask);
			if (codeAlgorithm != CodeAlgorithm.Legacy && codeAlgorithm != CodeAlgorithm.Advanced)
				writer.WriteAttributeString("codeAlgorithm", ((int)codeAlgorithm).ToString());
			if (purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", purchaseUrl);
			return base.WriteXml(writer, workingLicenseCache);
		}

		/// <summary>
		/// Reports the minimum, the effective extendable value, and the current value as the
		/// maximum.
		/// </summary>
		virtual public void GetExtensionRange(ProtectedLicenseContext context, out int minimum, out int value, out int maximum)
		{
			minimum = ((IExtendableLimit)this).MinExtendableValue;
			value = ((IExtendableLimit)this).ExtendableValue;
			maximum = GetCurrentValue();
		}

		protected ValidationResult TryAutoExtend(ProtectedLicenseContext context)
		{
			// Auto extension is tried at most once per context. The marker is set before the
			// attempt, so a failed attempt is not repeated.
			if (AutoExtend && context.ValueBag[UniqueId + ".TriedAuto"] == null)
			{
				context.ValueBag[UniqueId + ".TriedAuto"] = true;
				// The server is skipped when CanExtend is on in a desktop context that uses the
				// extension form. Valid or Retry from the server is passed on, and Invalid falls
				// through to the result below.
				if (!UseExtensionForm || !canExtendProp || !context.IsDesktopContext)
				{
					ValidationResult result = ValidateExtension(context, true);
					if (result != ValidationResult.Invalid)
						return result;
				}
			}
			return ValidationResult.Invalid;
		}

		private void _cbChanged(object sender, CollectionChangeEventArgs e)
		{
			OnChanged(sender, "Servers", e);
		}
	}
}
