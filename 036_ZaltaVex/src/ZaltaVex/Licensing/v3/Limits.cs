/*
 * Defines three license limits that each test one condition during a LicenseSession and store
 * their settings as XML attributes and child elements. UpgradeLimit needs a serial number that
 * passes CheckSerial; it takes the serial from its own SerialNumberInfo, from the session's
 * requested serials, or from LicenseFlags for the assembly, and checks each candidate's seed
 * against a range and step. UseLimit counts uses through a UseMonitor kept in License.RuntimeState
 * under its LimitId, so instances with the same id share one count, and it can prompt for more
 * uses once they run out. VersionLimit accepts an assembly or file version that lies within an
 * inclusive range. Each Validate returns an error early and otherwise defers to the base Validate.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;

	/// <summary>
	/// Accepts the license only when a serial number passes CheckSerial; the serial and its decoded
	/// seed live in one SerialNumberInfo, whose Changed events are raised again as this limit's.
	/// </summary>
	[Serializable]
	internal class UpgradeLimit : Limit
	{
		#region Fields

		private string _serialNumberMask;
		private SerialNumberInfo _serialInfo;
		/// <summary>
		/// Stored as the "originalUsedExtensions" attribute, which is written only when true.
		/// </summary>
		private bool _originalUsedExtensions;

		#endregion

		#region Constructor

		public UpgradeLimit()
		{
			// Created once and never replaced, so the Changed subscription on the next line stays
			// valid; ReadSettings resets this object in place rather than making a new one.
			_serialInfo = new SerialNumberInfo(null);
			((IChange)_serialInfo).Changed += new ChangedEventHandler(SerialNumberInfo_Changed);
		}

		void SerialNumberInfo_Changed(object sender, ChangedEventArgs e)
		{
			// The SerialNumber setter calls neither CheckCanChange nor OnPropertyChanged itself,
			// so any change notification for it can only arrive through this handler.
			OnChanged(e);
		}

		#endregion

		#region Properties

		public override string Description
		{
			get { return LocalizedStrings.Get("M_UpgradeLimitDescription"); }
		}

		public override string Name
		{
			get { return "Upgrade"; }
		}

		public string SerialNumberMask
		{
			get { return _serialNumberMask; }
			set
			{
				// CheckCanChange runs before the equality test, so assigning the current value
				// still goes through it.
				CheckCanChange();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					OnPropertyChanged("SerialNumberMask");
				}
			}
		}

		public string SerialNumber
		{
			get { return _serialInfo.SerialNumber; }
			set { _serialInfo.SerialNumber = value; }
		}

		public SerialNumberInfo SerialNumberInfo
		{
			get { return _serialInfo; }
		}

		public bool OriginalUsedExtensions
		{
			get { return _originalUsedExtensions; }
			set
			{
				CheckCanChange();
				if (_originalUsedExtensions != value)
				{
					_originalUsedExtensions = value;
					OnPropertyChanged("OriginalUsedExtensions");
				}
			}
		}

		public override string SummaryText
		{
			get { return SerialNumberInfo.Prefix; }
		}

		#endregion

		#region Methods

		public override ValidationResult Validate(LicenseSession context)
		{
			// Searches for a replacement serial when the session asks only for a new serial, when
			// none is stored, or when the stored one came from outside (SerialExternal); otherwise
			// the stored serial is checked again.
			if (context.Requests.OnlyRequestNewSerialNumber || _serialInfo.SerialNumber == null || _serialInfo.SerialExternal)
			{
				string serialNumber = FindSerialNumber(context);
				// True when FindSerialNumber found the serial in the request list or in the flags.
				bool external = serialNumber != null;

				if (serialNumber == null)
				{
					string extatSerial = null;
					if (CheckSerial(context, extatSerial) == ValidationResult.Valid)
					{
						serialNumber = extatSerial;
					}
				}

				// An empty string counts as missing; which error is returned depends on whether
				// the session only asked for a new serial.
				if (serialNumber == null || serialNumber.Length == 0)
				{
					return context.Error(context.Requests.OnlyRequestNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
				}

				// The info is written only when the serial differs, so finding the same serial
				// again leaves SerialExternal as it was.
				if (_serialInfo.SerialNumber != serialNumber)
				{
					_serialInfo.SerialNumber = serialNumber;
					_serialInfo.SerialExternal = external;
				}
			}
			else
			{
				if (_serialInfo.SerialNumber == null && !context.Requests.CheckOnly)
				{
					string extatSerial = null;
					if (CheckSerial(context, extatSerial) == ValidationResult.Valid)
					{
						_serialInfo.SerialNumber = extatSerial;
					}
				}

				if (_serialInfo.SerialNumber == null)
				{
					return context.Error("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
				}

				// A stored serial that is not external is checked again on every call, and a
				// failure returns CheckSerial's own result.
				ValidationResult result = CheckSerial(context, _serialInfo.SerialNumber);
				if (result != ValidationResult.Valid)
				{
					return result;
				}
			}

			// The base checks run only after the serial checks pass.
			return base.Validate(context);
		}

		/// <summary>
		/// TestSerialNumber writes the decoded seed straight into _serialInfo._seed through the out
		/// argument, so every candidate tested, including ones that fail, overwrites the stored
		/// seed.
		/// </summary>
		private ValidationResult ValidateSerialNumber(LicenseSession context, string serialNumber)
		{
			byte[] hmacData;
			if (!context.TestSerialNumber(serialNumber, _serialInfo, out _serialInfo._seed, out hmacData))
			{
				return context.Error("E_InvalidSerialNumber", this, serialNumber);
			}

			// Example: with MinSeed 100, MaxSeed 200 and Step 10, seed 130 passes because
			// (130-100)%10 is 0, seed 135 fails the step test, and seed 210 is out of range. A
			// Step of zero makes the modulo throw DivideByZeroException.
			if (_serialInfo._seed < _serialInfo.MinSeed || _serialInfo._seed > _serialInfo.MaxSeed || (_serialInfo._seed - _serialInfo.MinSeed) % _serialInfo.Step != 0)
			{
				return context.Error("E_InvalidSerialNumber", this, serialNumber);
			}

			return ValidationResult.Valid;
		}

		/// <summary>
		/// Virtual hook; Validate, FindSerialNumber, TrySetSerialNumber and IsSerialValid all go
		/// through it, so an override changes every one of them.
		/// </summary>
		protected virtual ValidationResult CheckSerial(LicenseSession context, string serialNumber)
		{
			return ValidateSerialNumber(context, serialNumber);
		}

		/// <summary>
		/// Returns the first candidate that passes CheckSerial, trying the session's requested
		/// serials before the ones from LicenseFlags, or null when none passes.
		/// </summary>
		public string FindSerialNumber(LicenseSession context)
		{
			string serialNumber = null;

			string[] userSerialNumbers = context.Requests.SerialNumbers;
			if (userSerialNumbers != null)
			{
				foreach (string test in userSerialNumbers)
				{
					if (test != null)
					{
						// Skips a candidate equal to the stored serial unless that serial is
						// external, so a stored internal serial is never returned as a new find.
						if (_serialInfo.SerialExternal || (test != _serialInfo.SerialNumber))
						{
							if (CheckSerial(context, test) == ValidationResult.Valid)
							{
								serialNumber = test;
								break;
							}
						}
					}
				}
			}

			if (serialNumber == null)
			{
				// The flags, looked up by the assembly's simple name, are read only when the
				// request list gave nothing.
				userSerialNumbers = LicenseFlags.GetSerialNumbers(context.Assembly.GetName().Name);
				if (userSerialNumbers != null)
				{
					foreach (string test in userSerialNumbers)
					{
						if (test != null)
						{
							if (_serialInfo.SerialExternal || (test != _serialInfo.SerialNumber))
							{
								if (CheckSerial(context, test) == ValidationResult.Valid)
								{
									serialNumber = test;
									break;
								}
							}
						}
					}
				}
			}

			return serialNumber;
		}

		/// <summary>
		/// Stores the serial only after it passes CheckSerial and leaves SerialExternal unchanged.
		/// </summary>
		public bool TrySetSerialNumber(LicenseSession context, string serialNumber)
		{
			if (CheckSerial(context, serialNumber) == ValidationResult.Valid)
			{
				_serialInfo.SerialNumber = serialNumber;
				return true;
			}

			return false;
		}

		public bool IsSerialValid(LicenseSession context, string serialNumber)
		{
			return CheckSerial(context, serialNumber) == ValidationResult.Valid;
		}
		#endregion

		#region File Methods
		protected override bool ReadSettings(System.Xml.XmlReader reader)
		{
			// Resets the serial info first so that values from an earlier load do not remain.
			_serialInfo.Initialize();
			_serialNumberMask = reader.GetAttribute("mask");
			// Any value other than exactly "true", including a missing attribute, reads as false,
			// which matches WriteSettings leaving the attribute out when it is false.
			_originalUsedExtensions = reader.GetAttribute("originalUsedExtensions") == "true";

			// An empty element has no children; Read moves past it and the limit is left with no
			// serial.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			// SerialNumber elements go to _serialInfo.Read and unknown elements are skipped; the
			// first node that is not a start element (the end tag) is consumed and ends the loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					if (reader.Name == "SerialNumber")
					{
						if (!_serialInfo.Read(reader)) return false;
					}
					else
					{
						reader.Skip();
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}

		protected override bool WriteSettings(System.Xml.XmlWriter writer, SerializationContext encryptor)
		{
			if (_serialNumberMask != null)
			{
				writer.WriteAttributeString("mask", _serialNumberMask);
			}

			if (_originalUsedExtensions)
			{
				writer.WriteAttributeString("originalUsedExtensions", "true");
			}

			// The attributes must come before this call, because XmlWriter cannot add attributes
			// to an element once content has been written to it.
			_serialInfo.Write(writer, encryptor);
			return true;
		}
		#endregion
	}

	/// <summary>
	/// Limits how many times the license may be used; the allowed count is the ExtendableValue of
	/// the base class, and the UseMonitor tracks the uses consumed.
	/// </summary>
	[Serializable]
	internal class UseLimit : ExtendableLimit
	{
		#region Fields

		private bool _autoUseOncePerSession;
		private bool _allowUseRemove;
		private UseLimitType _useLimitType = UseLimitType.Cumulative;
		/// <summary>
		/// Defaults to true; ReadSettings keeps it true unless the attribute is exactly "false".
		/// </summary>
		private bool _autoUseOnValidate = true;

		#endregion

		#region Constructor

		public UseLimit()
		{
		}

		#endregion

		#region Properties

		public override string Description
		{
			get { return LocalizedStrings.Get("M_UseLimitDescription"); }
		}

		public override string Name
		{
			get { return "Use"; }
		}

		public UseLimitType UseLimitType
		{
			get { return _useLimitType; }
			set
			{
				CheckCanChange();
				if (_useLimitType != value)
				{
					_useLimitType = value;
					OnPropertyChanged("UseLimitType");
				}
			}
		}

		public int Uses
		{
			get { return ((IExtendableLimit)this).ExtendableValue; }
			set
			{
				CheckCanChange();
				// Zero or a negative value throws ArgumentOutOfRangeException after CheckCanChange
				// has run.
				if (value < 1) throw new ArgumentOutOfRangeException("Uses", value, LocalizedStrings.Get("E_PropertyAtLeast", "Uses", 1));
				if (((IExtendableLimit)this).ExtendableValue != value)
				{
					((IExtendableLimit)this).ExtendableValue = value;
					OnPropertyChanged("Uses");
				}
			}
		}

		public bool AutoUseOnValidate
		{
			get { return _autoUseOnValidate; }
			set
			{
				CheckCanChange();
				if (_autoUseOnValidate != value)
				{
					_autoUseOnValidate = value;
					OnPropertyChanged("AutoUseOnValidate");
				}
			}
		}

		public bool AutoUseOncePerSession
		{
			get { return _autoUseOncePerSession; }
			set
			{
				CheckCanChange();
				if (_autoUseOncePerSession != value)
				{
					_autoUseOncePerSession = value;
					OnPropertyChanged("AutoUseOncePerSession");
				}
			}
		}

		public bool AllowUseRemove
		{
			get { return _allowUseRemove; }
			set
			{
				CheckCanChange();
				if (_allowUseRemove != value)
				{
					_allowUseRemove = value;
					OnPropertyChanged("AllowUseRemove");
				}
			}
		}

		public override string SummaryText
		{
			// For example, 5 uses with Cumulative gives "5, Cumulative".
			get { return string.Format("{0}, {1}", Uses, _useLimitType); }
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Not serialized, so it is null after deserialization until GetMonitor rebuilds it.
		/// </summary>
		[NonSerialized]
		private UseMonitor _useMonitor;

		public UseMonitor GetMonitor()
		{
			if (_useMonitor == null && _useMonitor == null)
			{
				// Keyed by LimitId, so every instance with the same id in this RuntimeState shares
				// one monitor; an existing monitor is pointed at this instance through SetLimit.
				_useMonitor = License.RuntimeState[LimitId + ".Monitor"] as UseMonitor;

				if (_useMonitor == null)
				{
					_useMonitor = new UseMonitor(this);
					License.RuntimeState[LimitId + ".Monitor"] = _useMonitor;
				}
				else
				{
					_useMonitor.SetLimit(this);
				}
			}

			return _useMonitor;
		}
		#endregion

		#region File Methods

		protected override bool ReadSettings(System.Xml.XmlReader reader)
		{
			// The base attributes are read first; useLimitType is required, and reading fails
			// without it.
			if (!base.ReadSettings(reader)) return false;

			// Read Attributes
			string att = reader.GetAttribute("useLimitType");
			if (att == null) return false;

			// Read as an integer, matching the (int) cast in WriteSettings.
			_useLimitType = (UseLimitType)VersionNumberParser.ParseInt32(att);

			_autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
			_autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
			_allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			// Read Sub Elements
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							// The address attribute is required; it is decoded with DecodeText,
							// the counterpart of EncodeText in WriteSettings.
							att = reader.GetAttribute("address");
							if (att == null) return false;

							Servers.Add(VersionNumberParser.DecodeText(att));
							reader.Read();
							break;
						case "Limit":
							// ReadExtendableLimitElement moves the reader past the element itself,
							// so the loop continues without its own Read; a false result stops the
							// whole read.
							if (ReadExtendableLimitElement(reader))
							{
								continue;
							}
							else
							{
								return false;
							}
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}

		protected override bool WriteSettings(System.Xml.XmlWriter writer, SerializationContext encryptor)
		{
			if (!base.WriteSettings(writer, encryptor)) return false;

			// Write Attributes
			writer.WriteAttributeString("useLimitType", ((int)_useLimitType).ToString());

			// Values equal to their defaults are left out, so ReadSettings gives them back their
			// defaults when loading.
			if (!_autoUseOnValidate)
			{
				writer.WriteAttributeString("autoUseOnValidate", "false");
			}

			if (_autoUseOncePerSession)
			{
				writer.WriteAttributeString("autoUseOncePerSession", "true");
			}

			if (_allowUseRemove)
			{
				writer.WriteAttributeString("allowUseRemove", "true");
			}

			// Write Sub Elements
			foreach (string server in Servers)
			{
				// The Server elements follow all attributes, one per entry in Servers.
				writer.WriteStartElement("Server");

				writer.WriteAttributeString("address", VersionNumberParser.EncodeText(server));

				writer.WriteEndElement();
			}

			return true;
		}
		#endregion

		#region Validation
		public override ValidationResult Validate(LicenseSession context)
		{
			if (context == null) throw new ArgumentNullException("context");

			// Fills _useMonitor; the lines after it read the field directly, so this call must
			// come first.
			GetMonitor();

			// When the monitor reports no uses left, TestPromptForUses may add uses. A result
			// other than Valid is returned unchanged, and if uses are still exhausted afterwards
			// the limit fails with E_UseLimitReached.
			if (_useMonitor.AreAllUsesUsed(-1))
			{
				ValidationResult result = TestPromptForUses(context);
				if (result != ValidationResult.Valid)
				{
					return result;
				}

				// To be valid the user has to have requested uses
				if (_useMonitor.AreAllUsesUsed(-1)) return context.Error("E_UseLimitReached", this);
			}

			return base.Validate(context);
		}

		public override ValidationResult Granted(LicenseSession context)
		{
			if (context == null) throw new ArgumentNullException("context");

			GetMonitor();
			// Unlike Validate, this maps an Invalid prompt result to E_UseLimitReached, passes
			// Canceled and Retry through, and carries on for any other result.
			if (_useMonitor.AreAllUsesUsed(-1))
			{
				ValidationResult result = TestPromptForUses(context);
				switch (result)
				{
					case ValidationResult.Invalid:
						return context.Error("E_UseLimitReached", this);
					case ValidationResult.Canceled:
					case ValidationResult.Retry:
						return result;
				}
			}

			// No use is consumed when AutoUseOnValidate is off, or when AutoUseOncePerSession is
			// on and RuntimeState already holds the ".AutoUse" marker for this UniqueId.
			if (!_autoUseOnValidate || (_autoUseOncePerSession && License.RuntimeState[UniqueId + ".AutoUse"] != null)) return base.Granted(context);

			// TryUseTry consumes a use; when it fails the user is prompted, and the marker is
			// written only on this path, after a prompt result that is not Invalid, Canceled or
			// Retry.
			if (!_useMonitor.TryUseTry())
			{
				ValidationResult result = TestPromptForUses(context);
				switch (result)
				{
					case ValidationResult.Invalid:
						return context.Error("E_UseLimitReached", this);
					case ValidationResult.Canceled:
					case ValidationResult.Retry:
						return result;
				}

				License.RuntimeState[UniqueId + ".AutoUse"] = this;
			}

			return base.Granted(context);
		}

		public override EvaluationResult GetExtensionState(LicenseSession context)
		{
			GetMonitor();

			// Allowed while uses remain; once they run out, the result is Extendable only when
			// UseExtensionForm and CanExtend are both true, and Denied otherwise.
			if (!_useMonitor.AreAllUsesUsed(-1))
			{
				return EvaluationResult.Allowed;
			}

			if (!UseExtensionForm || !CanExtend)
			{
				return EvaluationResult.Denied;
			}

			return EvaluationResult.Extendable;
		}

		protected override int GetUseCount()
		{
			return GetMonitor().UsesConsumed;
		}

		protected override bool TryConsume(int value)
		{
			if (GetMonitor().AreAllUsesUsed(value))
			{
				return true;
			}

			return false;
		}
		#endregion

		internal int GetMaxExtension()
		{
			// Gives MaxExtendableValue only when UseMonitor is not restricted and the code is not
			// running in a server environment; otherwise 0.
			if (!LicenseEnvironment.IsRestricted(typeof(UseMonitor)) && !LicenseEnvironment.IsServerEnvironment())
			{
				return ((IExtendableLimit)this).MaxExtendableValue;
			}

			return 0;
		}

		internal void ApplyMinimumExtension(int minTry)
		{
			if (!LicenseEnvironment.IsRestricted(typeof(UseMonitor)))
			{
				minTry = Math.Max(minTry, ((IExtendableLimit)this).MaxExtendableValue);
			}
		}

		public override string DescribeRemaining(LicenseSession context)
		{
			GetUseCount();
			int min = ((IExtendableLimit)this).MinExtendableValue;
			int max = ((IExtendableLimit)this).ExtendableValue;
			// Remaining is ExtendableValue minus UsesConsumed, floored at 0; the total is
			// ExtendableValue minus MinExtendableValue. Example: value 10, minimum 0 and 12 uses
			// consumed report 0 remaining of 10.
			return LocalizedStrings.Get("M_UsesRemaining", Math.Max(0, max - GetMonitor().UsesConsumed), max - min);
		}
	}

	/// <summary>
	/// Accepts the license when the assembly version, or the file version when CheckFileVersion is
	/// set, lies inclusively between Minimum and Maximum.
	/// </summary>
	[Serializable]
	internal class VersionLimit : Limit
	{
		#region Fields

		private bool _checkFileVersion;
		/// <summary>
		/// Both bounds default to 0.0, and Version compares them by value through its overloaded
		/// operators.
		/// </summary>
		private Version _minimum = new Version(0, 0);
		private Version _maximum = new Version(0, 0);

		#endregion

		#region Constructor

		public VersionLimit()
		{
		}

		#endregion

		#region Properties

		[global::System.ComponentModel.Description("The minimum assembly version allowed to use the license.")]
		public Version Minimum
		{
			get { return _minimum; }
			set
			{
				// Here the equality test comes before CheckCanChange, so assigning an equal value
				// skips the check, unlike the other setters.
				if (_minimum != value)
				{
					CheckCanChange();
					_minimum = value;
					OnPropertyChanged("Minimum");
				}
			}
		}

		public Version Maximum
		{
			get { return _maximum; }
			set
			{
				if (_maximum != value)
				{
					CheckCanChange();
					_maximum = value;
					OnPropertyChanged("Maximum");
				}
			}
		}

		public bool CheckFileVersion
		{
			get { return _checkFileVersion; }
			set
			{
				CheckCanChange();
				if (_checkFileVersion != value)
				{
					_checkFileVersion = value;
					OnPropertyChanged("CheckFileVersion");
				}
			}
		}

		public override string Description
		{
			get { return LocalizedStrings.Get("M_VersionLimitDescription"); }
		}

		public override string Name
		{
			get { return "Version"; }
		}
		#endregion

		#region Validation
		public override ValidationResult Validate(LicenseSession context)
		{
			if (context == null) throw new ArgumentNullException("context");

			Version min, max;
			// Reversed bounds are swapped for the test: Minimum 2.0 with Maximum 1.0 checks the
			// range 1.0 to 2.0.
			if (_maximum < _minimum)
			{
				max = _minimum;
				min = _maximum;
			}
			else
			{
				min = _minimum;
				max = _maximum;
			}

			Version testVersion;
			if (_checkFileVersion)
			{
				testVersion = AssemblyIdentity.FromAssembly(context.Assembly).GetFileVersion();
			}
			else
			{
				testVersion = context.Assembly.GetName().Version;
			}

			if (testVersion >= min && testVersion <= max)
			{
				return base.Validate(context);
			}

			// Equal bounds produce the single-version message; the messages use the stored
			// _minimum and _maximum, not the swapped values.
			if (min.CompareTo(max) == 0)
			{
				return context.Error("E_VersionMismatch", null, null, ErrorSeverity.Low, _maximum);
			}

			return context.Error("E_VersionMismatchRange", null, null, ErrorSeverity.Low, _minimum, _maximum);
		}
		#endregion

		#region File Methods

		protected override bool ReadSettings(System.Xml.XmlReader reader)
		{
			string minimum = reader.GetAttribute("minimum");
			string maximum = reader.GetAttribute("maximum");

			_checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";

			// At least one bound must be present; a missing bound is set to null.
			if (minimum == null && maximum == null)
			{
				return false;
			}

			if (minimum != null)
			{
				_minimum = new Version(minimum);
			}
			else
			{
				_minimum = null;
			}

			if (maximum != null)
			{
				_maximum = new Version(maximum);
			}
			else
			{
				_maximum = null;
			}

			// Child elements are read by the base ReadChildElements.
			return ReadChildElements(reader);
		}

		protected override bool WriteSettings(System.Xml.XmlWriter writer, SerializationContext encryptor)
		{
			// Nothing is written when both bounds are null, and false is returned.
			if (_minimum == null && _maximum == null) return false;

			if (_maximum != null)
			{
				writer.WriteAttributeString("maximum", _maximum.ToString());
			}

			if (_minimum != null)
			{
				writer.WriteAttributeString("minimum", _minimum.ToString());
			}

			if (_checkFileVersion)
			{
				writer.WriteAttributeString("checkFileVersion", "true");
			}

			return true;
		}
		#endregion
	}
}
