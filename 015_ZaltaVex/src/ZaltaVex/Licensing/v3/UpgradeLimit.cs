using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents limits associated with upgrading licenses to newer versions.
	/// </summary>
	[Serializable]
	internal class UpgradeLimit :
		Limit
	{
		/// <summary>
		/// Null until set or read from XML; a null mask is not written back out.
		/// </summary>
		private string _serialNumberMask;
		private SerialNumberInfo _serialNumberInfo;
		private bool _originalUsedExtensions = false;

		/// <summary>
		/// Initializes a new instance of <see cref="UpgradeLimit" />.
		/// </summary>
		public UpgradeLimit()
		{
			// Owns the serial number data for its lifetime. Its change events are forwarded so
			// edits to the serial number mark this limit as changed.
			_serialNumberInfo = new SerialNumberInfo(null);
			((IChange)_serialNumberInfo).Changed += new SerialNumberChangedHandler(oSerialNumberInfo_Changed);
		}

		/// <summary>
		/// Re-raises serial number changes as changes of this limit, so listeners see one source.
		/// </summary>
		private void oSerialNumberInfo_Changed(object sender, SerialNumberChangedEventArgs e)
		{
			OnChanged(e);
		}

		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_UpgradeLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Upgrade";
			}
		}

		/// <summary>
		/// Gets or sets the mask that all serial numbers must conform to.
		/// </summary>
		public string SerialNumberMask
		{
			get { return _serialNumberMask; }
			set
			{
				this.ExceptionIfImmutable();
				if (_serialNumberMask != value)
				{
					_serialNumberMask = value;
					this.OnChanged("SerialNumberMask");
				}
			}
		}

		/// <summary>
		/// Gets or sets the serial number required to unlock the limit.
		/// </summary>
		public string SerialNumber
		{
			get { return _serialNumberInfo.SerialNumber; }
			set { _serialNumberInfo.SerialNumber = value; }
		}

		/// <summary>
		/// Gets the serial number info.
		/// </summary>
		public SerialNumberInfo SerialNumberData
		{
			get { return _serialNumberInfo; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the original license used extensions.
		/// </summary>
		public bool OriginalUsedExtensions
		{
			get { return _originalUsedExtensions; }
			set 
			{
				this.ExceptionIfImmutable();

				if (_originalUsedExtensions != value)
				{
					_originalUsedExtensions = value;
					OnChanged("OriginalUsedExtensions");
				}
			}
		}

		/// <summary>
		/// Gets the text summary for the limit.
		/// </summary>
		public override string SummaryText
		{
			// The summary comes from the serial number data, not from the mask or the extension
			// flag.
			get { return this.SerialNumberData.Summary; }
		}

		/// <summary>
		/// Checks that the license conforms to the limit which can be used to
		/// validate the licensee.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <returns>
		///		A <see cref="ValidationResult" /> enumeration that indicates the result of the
		///		validation.
		///		</returns>
		public override ValidationResult Validate(ValidationContext context)
		{	
			// Make sure we have a serial number
			if (context.State.IsRequestingNewSerialNumber || 
				_serialNumberInfo.SerialNumber == null ||
				_serialNumberInfo.IsSerialNumberInvalid)
			{
				// A non-null result here is a serial number that passed validation, taken from the
				// state's extra serial numbers or from those catalogued for the licensed assembly.
				string serialNumber = this.FindCandidateSerialNumber(context);
				// The serial number info's invalid flag is set from whether a candidate was found,
				// before it is compared with the current value.
				bool bWasInvalid = (serialNumber != null);

				// Look for valid existing serial number
				if (serialNumber == null)
				{
					string sSerial = null;
					if (this.CheckSerialNumber(context, sSerial)
						== ValidationResult.Valid)
						serialNumber = sSerial;
				}

				// Null and empty are treated alike. The error key tells a requested new serial
				// number apart from one that was never supplied.
				if ((serialNumber == null || serialNumber.Length == 0))
				{
					return context.ReportInvalid(
						context.State.IsRequestingNewSerialNumber
						? "E_RequestingNewSerialNumber"
						: "E_MissingSerialNumberUpgrade",
						this, null, ErrorSeverity.Low);
				}

				// The stored value and its flag change only when the serial number differs, so an
				// unchanged value raises no change event.
				if (_serialNumberInfo.SerialNumber != serialNumber)
				{
					_serialNumberInfo.SerialNumber = serialNumber;
					_serialNumberInfo.IsSerialNumberInvalid = bWasInvalid;
				}
			}
			else
			{
				// Try to find initial serial number
				if (_serialNumberInfo.SerialNumber == null &&
					!context.State.OfflineStorage)
				{
					// Offline storage skips this lookup, so an offline license with no stored
					// serial number fails with the missing serial error.
					string sSerial = null;
					if (this.CheckSerialNumber(context, sSerial)
						== ValidationResult.Valid)
						_serialNumberInfo.SerialNumber = sSerial;
				}

				if (_serialNumberInfo.SerialNumber == null)
					return context.ReportInvalid("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);

				// Validate the serial number
				ValidationResult r = this.CheckSerialNumber(context,
					_serialNumberInfo.SerialNumber);
				// Any non-valid result is returned as it is, so Canceled or Retry from an override
				// reach the caller unchanged.
				if (r != ValidationResult.Valid)
					return r;
			}

			// Continue validation
			return base.Validate(context);
		}

		/// <summary>
		/// Deserializes the serial number into the shared info object. The seed is written straight
		/// into that object, so even a rejected serial number overwrites the seed.
		/// </summary>
		private ValidationResult InternalValidateSerial(ValidationContext context,
			string sSerial)
		{
			byte[] incorrectfixup;
			if (!context.DeserializeSerial(sSerial, _serialNumberInfo, out _serialNumberInfo._seed, out incorrectfixup))
				return context.Invalid("E_InvalidSerialNumber", this, sSerial);

			// The seed must lie in the inclusive range from MinSeed to MaxSeed and sit on the
			// interval grid counted from MinSeed. For example, with MinSeed 100, MaxSeed 200 and
			// SeedInterval 10, a seed of 130 passes and 135 fails. A SeedInterval of zero makes
			// the modulo throw DivideByZeroException.
			if (_serialNumberInfo._seed < _serialNumberInfo.MinSeed || 
				             _serialNumberInfo._seed > _serialNumberInfo.MaxSeed ||
				             (_serialNumberInfo._seed - _serialNumberInfo.MinSeed) %
				              _serialNumberInfo.SeedInterval != 0)
				return context.Invalid("E_InvalidSerialNumber", this, sSerial);
				
			return ValidationResult.Valid;
		}

		/// <summary>
		/// Called to validate a serial number.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <param name="serialNumber">The serial number to validate.</param>
		/// <returns>
		///		A <see cref="ValidationResult" /> enumeration that indicates the result of the
		///		validation.
		///		</returns>
		protected virtual ValidationResult CheckSerialNumber(ValidationContext context,
			string serialNumber)
		{
			// This is the single hook that every lookup and setter goes through, so an override
			// changes validation everywhere.
			return InternalValidateSerial(context, serialNumber);
		}

		/// <summary>
		/// Locates a serial number that validates for this limit.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <returns>
		/// 	If such a serial number cannot be located, the returns <see langword="null" />.
		/// </returns>
		public string FindCandidateSerialNumber(ValidationContext context)
		{
			// Returns the first serial number that validates. Explicit additional serial numbers
			// are searched before catalogued ones.
			string sSerialNumber = null;
			
			string[] serials = context.State.AdditionalSerialNumbers;
			if (serials != null)
			{
				foreach(string sNextSerial in serials)
				{
					if (sNextSerial != null)
					{
						// The current serial number is not re-tested while it is still marked
						// valid, so only a different number can be returned.
						if (!_serialNumberInfo.IsSerialNumberInvalid &&
							 sNextSerial == _serialNumberInfo.SerialNumber)
							continue;	// Skip test

						// Validate new serial number
						if (this.CheckSerialNumber(context, sNextSerial)
							== ValidationResult.Valid)
						{
							sSerialNumber = sNextSerial;
							break;
						}
					}
				}
			}

			// Check for serials known for the licensed assembly
			if (sSerialNumber == null)
			{
				// This fallback is looked up by the licensed assembly's simple name, without
				// version or culture.
				serials = AssemblyNameCatalog.FindSerialNumbers(
					context.LicensedType.Assembly.GetName().Name);
				if (serials != null)
				{
					foreach(string sNextSerial in serials)
					{
						if (sNextSerial == null)
							continue;

						if (!_serialNumberInfo.IsSerialNumberInvalid &&
							 sNextSerial == _serialNumberInfo.SerialNumber)
							continue;	// Skip test

						// Validate new serial number
						if (this.CheckSerialNumber(context, sNextSerial)
							== ValidationResult.Valid)
						{
							sSerialNumber = sNextSerial;
							break;
						}
					}
				}
			}

			return sSerialNumber;
		}

		/// <summary>
		/// Replaces the specified serial number.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <param name="serialNumber">The new serial number.</param>
		/// <returns>
		///		Returns <see langword="true" /> if the specified serial number is valid;
		///		otherwise <see langword="false" /> indicating that the serial number was
		///		not valid and the old value was retained.
		///		</returns>
		public bool TrySetSerialNumber(ValidationContext context, string serialNumber)
		{
			// Nothing is stored when the check fails, so the previous serial number is kept.
			if (this.CheckSerialNumber(context, serialNumber)
				== ValidationResult.Valid)
			{
				_serialNumberInfo.SerialNumber = serialNumber;
				return true;
			}
			return false;
		}
        
		/// <summary>
		/// Indicates whether the specified serial number will pass this limit for
		/// this context.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <param name="serialNumber">The serial number to validate.</param>
		public bool IsValidSerialNumber(ValidationContext context,
			string serialNumber)
		{
			return this.CheckSerialNumber(context, serialNumber)
				== ValidationResult.Valid;
		}

		/// <summary>
		/// Reads the contents of this limit from the specified XML reader.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Resets the serial number data first, so values from an earlier read do not survive a
			// partial document.
			_serialNumberInfo.Clear();
			_serialNumberMask = reader.GetAttribute("mask");
			// Only the exact lowercase text "true" enables the flag. "True" or "1" read as false.
			_originalUsedExtensions = reader.GetAttribute("originalUsedExtensions") == "true";

			// An empty element has no children, so it is consumed and reading stops here.
			if(reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();

			while(!reader.EOF)
			{
				// The first end tag ends this element's content. Unknown child elements are
				// skipped whole.
				if(reader.IsStartElement())
				{					
					switch(reader.Name)
					{
						case "SerialNumber":
							// A failure in the serial number section fails the whole read.
							if(!_serialNumberInfo.ReadFromXml(reader))
								return false;
							break;				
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

		/// <summary>
		/// Writes the content of this limit to the specified XML writer.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SigningKey signing)
		{
			if (_serialNumberMask != null)
				writer.WriteAttributeString("mask", _serialNumberMask);
			// The attribute is written only when the flag is true, matching the read side, where a
			// missing attribute means false.
			if (_originalUsedExtensions)
				writer.WriteAttributeString("originalUsedExtensions", "true");

			_serialNumberInfo.WriteToXml(writer, signing);
			return true;
		}
	}
}
