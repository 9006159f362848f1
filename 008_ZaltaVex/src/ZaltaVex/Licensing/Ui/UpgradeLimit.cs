/*
 * Requires a license upgrade to carry a valid serial number, which is held in a SerialNumberInfo
 * whose change events are passed on as this limit's own. Validate either searches for a serial or
 * re-checks the one already held, and only defers to the base Limit check once a serial has been
 * accepted. Candidates come from the activation request's serial list, then from serials
 * registered for the licensed type's assembly, then from a value stored in shared scope under a
 * key built from the license file id. Every candidate goes through the overridable IsSerialValid.
 * The mask, the extensions flag and the serial element round-trip through XML.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.Ui
{
	#region UpgradeLimit
	[Serializable]
	class UpgradeLimit : Limit
	{
		private string _serialNumberMask;
		private SerialNumberInfo _serialNumberInfo;
		private bool _originalUsedExtensions;

		public UpgradeLimit ()
		{
			// The info object lives as long as this limit; ReadFromXml clears it instead of
			// replacing it, so the Changed subscription made here stays attached.
			_serialNumberInfo = new SerialNumberInfo (null);
			((IChange)_serialNumberInfo).Changed += (c, e) => OnChanged (e);
		}

		#region Properties
		public override string Description
		{
			get { return Localizer.GetString ("M_UpgradeLimitDescription"); }
		}

		public override string Name
		{
			get { return "Upgrade"; }
		}

		public string SerialNumberMask
		{
			get
			{
				return _serialNumberMask;
			}
			set
			{
				CheckRO ();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					OnPropertyChanged ("SerialNumberMask");
				}
			}
		}

		public string SerialNumber
		{
			get { return _serialNumberInfo.SerialNumber; }
			set { _serialNumberInfo.SerialNumber = value; }
		}

		public SerialNumberInfo SerialInfo
		{
			get { return _serialNumberInfo; }
		}

		public bool OriginalUsedExtensions
		{
			get
			{
				return _originalUsedExtensions;
			}
			set
			{
				CheckRO ();
				if (_originalUsedExtensions != value)
				{
					_originalUsedExtensions = value;
					OnPropertyChanged ("OriginalUsedExtensions");
				}
			}
		}

		public override string SummaryText
		{
			get { return SerialInfo.Description; }
		}
		#endregion

		#region Methods
		public override ValidationResult Validate (ActivationState context)
		{
			string serialNumber;
			bool requestNewSerial = false;
			// A search happens when an upgrade is requested, when no serial is held yet, or when
			// the held one is marked Replaceable; otherwise the held serial is only re-checked.
			if (context.UseLicenseState.UpgradeRequest || _serialNumberInfo.SerialNumber == null || _serialNumberInfo.Replaceable)
			{
				serialNumber = FindValidSerialNumber (context);
				// requestNewSerial is true only for a serial taken from the candidate lists, and
				// it becomes the Replaceable flag, so a later Validate may swap that serial out.
				if (serialNumber != null)
					requestNewSerial = true;

				if (serialNumber == null)
				{
					// Falls back to the serial stored in shared scope by an earlier successful
					// verification.
					string value = ReadProperty ("SerialNumber" + License.LicenseFile.Id, StorageScope.Shared) as string;
					if (IsSerialValid (context, value) == ValidationResult.Valid)
						serialNumber = value;
				}

				if (serialNumber == null || serialNumber.Length == 0)
					return context.ValidateError (context.UseLicenseState.UpgradeRequest ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);

				// Updates only when the serial differs, so re-validating with the same number
				// keeps its existing Replaceable flag.
				if (_serialNumberInfo.SerialNumber != serialNumber)
				{
					_serialNumberInfo.SerialNumber = serialNumber;
					_serialNumberInfo.Replaceable = requestNewSerial;
				}
			}
			else
			{
				// The stored serial is consulted only when not creating a new license; while
				// creating, the serial must already be set.
				if (_serialNumberInfo.SerialNumber == null && !context.UseLicenseState.CreatingNew)
				{
					serialNumber = ReadProperty ("SerialNumber" + License.LicenseFile.Id, StorageScope.Shared) as string;
					if (IsSerialValid (context, serialNumber) == ValidationResult.Valid)
						_serialNumberInfo.SerialNumber = serialNumber;
				}
				if (_serialNumberInfo.SerialNumber == null)
					return context.ValidateError ("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);

				// A serial restored from storage is checked again here, which also rewrites it to
				// shared storage.
				ValidationResult result = IsSerialValid (context, _serialNumberInfo.SerialNumber);
				if (result != ValidationResult.Valid)
					return result;
			}
			return base.Validate (context);
		}

		private ValidationResult VerifySerialNumber (ActivationState context, string serialNumber)
		{
			byte[] hash;
			// The seed is written straight into the info object through the out parameter, so it
			// changes even when the range check below then rejects the serial.
			if (!context.CheckSerialNumber (serialNumber, _serialNumberInfo, out _serialNumberInfo._seed, out hash))
				return context.ValidateError ("E_InvalidSerialNumber", this, serialNumber);

			// With ContactRangeStart 100, ContactRangeEnd 200 and ContactRangeIncrement 10, seed
			// 130 passes, 135 fails (remainder 5), and 210 fails (above the end).
			if (_serialNumberInfo._seed < _serialNumberInfo.ContactRangeStart || _serialNumberInfo._seed > _serialNumberInfo.ContactRangeEnd || (_serialNumberInfo._seed - _serialNumberInfo.ContactRangeStart) % _serialNumberInfo.ContactRangeIncrement != 0)
				return context.ValidateError ("E_InvalidSerialNumber", this, serialNumber);

			// Persists the accepted serial so a later Validate can restore it; this is skipped
			// while creating a new license.
			if (!context.UseLicenseState.CreatingNew)
				WriteProperty ("SerialNumber" + License.LicenseFile.Id, serialNumber, StorageScope.Shared);

			return ValidationResult.Valid;
		}

		/// <summary>
		/// Every validation path in this class routes through here, so an override changes all of
		/// them.
		/// </summary>
		protected virtual ValidationResult IsSerialValid (ActivationState context, string serialNumber)
		{
			return VerifySerialNumber (context, serialNumber);
		}

		public string FindValidSerialNumber (ActivationState context)
		{
			string serialNumber = null;

			string[] serialNumbers = context.UseLicenseState.SerialNumbers;
			if (serialNumbers != null && serialNumbers != null)
			{
				foreach (string value in serialNumbers)
				{
					// The currently held serial is skipped unless it is replaceable, so an upgrade
					// request does not pick the same number again; the first valid entry wins.
					if (value != null && (_serialNumberInfo.Replaceable || value != _serialNumberInfo.SerialNumber) && IsSerialValid (context, value) == ValidationResult.Valid)
					{
						serialNumber = value;
						break;
					}
				}
			}

			if (serialNumber == null)
			{
				// The second source is keyed by the simple name of the assembly that defines
				// context.Type.
				serialNumbers = LicenseStorageHelper.GetAssemblyRequestSerialNumbers (context.Type.Assembly.GetName ().Name);
				if (serialNumbers != null)
				{
					foreach (string value in serialNumbers)
					{
						if (value != null && (_serialNumberInfo.Replaceable || value != _serialNumberInfo.SerialNumber) && IsSerialValid (context, value) == ValidationResult.Valid)
						{
							serialNumber = value;
							break;
						}
					}
				}
			}
			return serialNumber;
		}

		/// <summary>
		/// Unlike Validate, this leaves the Replaceable flag untouched.
		/// </summary>
		public bool TrySetSerialNumber (ActivationState context, string serialNumber)
		{
			if (IsSerialValid (context, serialNumber) == ValidationResult.Valid)
			{
				_serialNumberInfo.SerialNumber = serialNumber;
				return true;
			}
			return false;
		}

		public bool IsSerialNumberValid (ActivationState context, string serialNumber)
		{
			return IsSerialValid (context, serialNumber) == ValidationResult.Valid;
		}
		#endregion

		#region Xml I/O
		protected override bool ReadFromXml (XmlReader reader)
		{
			// Clearing first means a missing SerialNumber element leaves the info empty instead of
			// keeping older data.
			_serialNumberInfo.Clear ();

			_serialNumberMask = reader.GetAttribute ("mask");
			_originalUsedExtensions = reader.GetAttribute ("originalUsedExtensions") == "true";

			// A self-closing element has no children, so one Read moves past it.
			if (reader.IsEmptyElement)
			{
				reader.Read ();
				return true;
			}
			reader.Read ();
			// Reads children until the end tag, which the else branch consumes; unknown elements
			// are skipped whole.
			while (!reader.EOF)
			{
				if (reader.IsStartElement ())
				{
					switch (reader.Name)
					{
						case "SerialNumber":
							if (!_serialNumberInfo.ReadFromXml (reader))
								return false;
							break;
						default:
							reader.Skip ();
							break;
					}
				}
				else
				{
					reader.Read ();
					break;
				}
			}
			return true;
		}

		protected override bool WriteToXml (XmlWriter writer, SaveMode signing)
		{
			// Attributes are written only when they differ from the reader's defaults (null mask,
			// false flag).
			if (_serialNumberMask != null)
				writer.WriteAttributeString ("mask", _serialNumberMask);
			if (_originalUsedExtensions)
				writer.WriteAttributeString ("originalUsedExtensions", "true");
			_serialNumberInfo.WriteToXml (writer, signing);
			return true;
		}
		#endregion
	}
	#endregion
}
