/*
 * Enforces a license limit that requires a valid serial number, whose decoded seed is checked
 * against the range held in a SerialNumberInfo. Validate either searches for a serial or rechecks
 * the stored one. The search tries the validator's known serials first, then server settings keyed
 * by the licensed assembly's name. Every serial check goes through the virtual
 * ValidateSerialNumberRule, which by default decodes the serial and tests its seed. Change events
 * raised by the owned SerialNumberInfo are forwarded as this limit's own. The mask, the extensions
 * flag and the nested serial element are persisted as XML.
 */
using System;
using System.Text;
using System.Reflection;
using System.Xml;

namespace ZaltaVex.Licensing.Limits
{
	[Serializable]
	internal class UpgradeLimit : Limit
	{
		private string _serialNumberMask;
		/// <summary>
		/// Created once in the constructor and never replaced, so the subscription made there stays
		/// valid; CheckSerialNumber writes the decoded seed straight into its _seed field.
		/// </summary>
		private SerialNumberInfo _serialNumberInfo;
		private bool _originalUsedExtensions;
		/// <devdoc>
		/// Initializes a new instance of the <see cref="UpgradeLimit"/>
		/// class with default values.
		/// </devdoc>
		public UpgradeLimit()
		{
			// Subscribing here means any change event SerialNumberInfo raises, including edits
			// made through SerialNumber or SerialNumberDetails, reaches this limit's listeners
			// through HandleChange.
			this._serialNumberInfo = new SerialNumberInfo( null );
			( (IChange)this._serialNumberInfo ).Changed += new ChangeHandler( this.HandleChange );
		}
		private void HandleChange( object sender, ChangeEventArgs e )
		{
			OnChanged( e );
		}
		/// <devdoc>
		/// Returns a brief description of the limit.
		/// </devdoc>
		public override string Description
		{
			get { return LicenseMessages.GetString( "M_UpgradeLimitDescription" ); }
		}
		/// <devdoc>
		/// Returns the limit name.
		/// </devdoc>
		public override string Name
		{
			get { return "Upgrade"; }
		}
		public string SerialNumberMask
		{
			get { return _serialNumberMask; }
			set
			{
				this.AssertNotInUse();
				if ( _serialNumberMask != value )
				{
					_serialNumberMask = value;

					OnChanged( "SerialNumberMask" );
				}
			}
		}
		/// <summary>
		/// Unlike the other setters there is no AssertNotInUse here; the value is handed to
		/// SerialNumberInfo, and any change it reports comes back through HandleChange.
		/// </summary>
		public string SerialNumber
		{
			get
			{
				return this._serialNumberInfo.SerialNumber;
			}
			set
			{
				this._serialNumberInfo.SerialNumber = value;
			}
		}
		public SerialNumberInfo SerialNumberDetails
		{
			get { return this._serialNumberInfo; }
		}
		public bool OriginalUsedExtensions
		{
			get { return this._originalUsedExtensions; }
			set
			{
				this.AssertNotInUse();
				if ( this._originalUsedExtensions != value )
				{
					this._originalUsedExtensions = value;

					OnChanged( "OriginalUsedExtensions" );
				}
			}
		}
		public override string SummaryText
		{
			get { return this.SerialNumberDetails.UnmaskedNumber; }
		}
		/// <devdoc>
		/// Determines whether this limit is valid based on the information in the given
		/// <see cref="LicenseValidator"/>.
		/// </devdoc>
		public override ValidationResult Validate( LicenseValidator context )
		{
			// A new serial is searched for when the options request one, when none is stored, or
			// when the stored one is only for display; otherwise the stored serial is rechecked.
			if ( context.Options.RequestNewSerialNumber || this._serialNumberInfo.SerialNumber == null || this._serialNumberInfo.DisplayOnly )
			{
				string serialNumber = this.FindSerialNumber( context );
				// Remembered so that a serial taken from a known list is marked DisplayOnly, which
				// makes the next Validate search again instead of trusting it.
				bool fromKnownSerialNumbers = serialNumber != null;

				if ( serialNumber == null )
				{
					string serial = null;
					if ( this.ValidateSerialNumberRule( context, serial ) == ValidationResult.Valid )
						serialNumber = serial;
				}

				// An empty string counts as missing; the error key distinguishes a requested new
				// serial from one that could not be found.
				if ( serialNumber == null || serialNumber.Length == 0 )
				{
					return context.ReportError( context.Options.RequestNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low );
				}
				else if ( this._serialNumberInfo.SerialNumber != serialNumber )
				{
					this._serialNumberInfo.SerialNumber = serialNumber;
					this._serialNumberInfo.DisplayOnly = fromKnownSerialNumbers;
				}
			}
			else
			{
				if ( this._serialNumberInfo.SerialNumber == null && !context.Options.IgnoreUnknownSerialNumbers )
				{
					string foundSerial = null;
					if ( this.ValidateSerialNumberRule( context, foundSerial ) == ValidationResult.Valid )
						this._serialNumberInfo.SerialNumber = foundSerial;
				}

				if ( this._serialNumberInfo.SerialNumber == null )
				{
					return context.ReportError( "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low );
				}

				// A stored serial is rechecked on every call, and any non-Valid result is returned
				// as is, before base validation runs.
				ValidationResult serialNumberResult = this.ValidateSerialNumberRule( context, this._serialNumberInfo.SerialNumber );

				if ( serialNumberResult != ValidationResult.Valid )
				{
					return serialNumberResult;
				}
			}

			return base.Validate( context );
		}
		/// <summary>
		/// TryReadCode decodes the serial and writes the seed. The seed must lie between
		/// MinSeedValue and MaxSeedValue and be a whole number of SeedIncrement steps above the
		/// minimum. With min 100, max 200 and increment 10, seed 130 passes, while 135 fails
		/// because (135 - 100) % 10 is 5.
		/// </summary>
		private ValidationResult CheckSerialNumber( LicenseValidator context, string serial )
		{
			byte[] mask;
			if ( !context.TryReadCode( serial, this._serialNumberInfo, out this._serialNumberInfo._seed, out mask ) )
				return context.ReportMessage( "E_InvalidSerialNumber", this, serial );

			if ( this._serialNumberInfo._seed < this._serialNumberInfo.MinSeedValue || this._serialNumberInfo._seed > this._serialNumberInfo.MaxSeedValue ||
				( this._serialNumberInfo._seed - this._serialNumberInfo.MinSeedValue ) % this._serialNumberInfo.SeedIncrement != 0 )
				return context.ReportMessage( "E_InvalidSerialNumber", this, serial );


			return ValidationResult.Valid;
		}

		/// <summary>
		/// Validates a given serial number against the serial key information for this limit. Can be overridden
		/// for custom validation of serial numbers.
		/// </summary>
		protected virtual ValidationResult ValidateSerialNumberRule( LicenseValidator context, string serial )
		{
			return CheckSerialNumber( context, serial );
		}

		/// <summary>
		/// Looks for a known serial number that is valid. May be called multiple times.
		/// </summary>
		public string FindSerialNumber( LicenseValidator context )
		{
			string found = null;

			if ( context.Options.KnownSerialNumbers != null )
			{
				foreach ( string serial in context.Options.KnownSerialNumbers )
				{
					if ( serial != null && ( this._serialNumberInfo.DisplayOnly || serial != this._serialNumberInfo.SerialNumber ) )
					{
						if ( this.ValidateSerialNumberRule( context, serial ) == ValidationResult.Valid )
						{
							found = serial;
							break;
						}
					}
				}
			}

			if ( found == null )
			{
				// Server-configured serials for the licensed assembly's name are consulted only
				// when no known serial passed.
				string[] serials = ServerSettings.GetUpgradeSerialNumbers( context.LicensedType.Assembly.GetName().Name );

				if ( serials != null )
				{
					foreach ( string serial in serials )
					{
						if ( serial != null && ( this._serialNumberInfo.DisplayOnly || serial != this._serialNumberInfo.SerialNumber ) )
						{
							if ( this.ValidateSerialNumberRule( context, serial ) == ValidationResult.Valid )
							{
								found = serial;
								break;
							}
						}
					}
				}
			}

			return found;
		}
		/// <summary>
		/// Uses the given serial number for this limit if it is valid.
		/// </summary>
		public bool TrySetSerialNumber( LicenseValidator context, string serial )
		{
			// Stores the serial only if it passes; unlike Validate, this leaves DisplayOnly as it
			// was.
			if ( this.ValidateSerialNumberRule( context, serial ) == ValidationResult.Valid )
			{
				this._serialNumberInfo.SerialNumber = serial;
				return true;
			}
			else
				return false;
		}
		/// <summary>
		/// Check if a given serial number is valid using the current options settings.
		/// </summary>
		public bool IsSerialNumberValid( LicenseValidator context, string serial )
		{
			return this.ValidateSerialNumberRule( context, serial ) == ValidationResult.Valid;
		}
		protected override bool ReadFromXml( XmlReader reader )
		{
			// Resetting first keeps values from an earlier read from surviving; a missing
			// originalUsedExtensions attribute reads as false.
			this._serialNumberInfo.Reset();
			this._serialNumberMask = reader.GetAttribute( "mask" );
			this._originalUsedExtensions = reader.GetAttribute( "originalUsedExtensions" ) == "true";

			if ( reader.IsEmptyElement )
			{
				reader.Read();
				return true;
			}


			reader.Read();

			while ( !reader.EOF )
			{
				if ( reader.IsStartElement() )
				{
					switch ( reader.Name )
					{
						case "SerialNumber":
							if ( !this._serialNumberInfo.ReadFromXml( reader ) )
								return false;
							break;
						default:
							// Unknown child elements are skipped along with their content.
							reader.Skip();
							break;
					}
				}
				else
				{
					// The first non-start node is this element's end tag; reading past it leaves
					// the reader after the limit.
					reader.Read();
					break;
				}
			}

			return true;
		}
		/// <summary>
		/// Attributes must precede the nested SerialNumber element, since XmlWriter cannot add
		/// attributes once child content starts; null or false values are omitted, matching the
		/// read defaults.
		/// </summary>
		protected override bool WriteToXml( XmlWriter writer, SigningContext signing )
		{
			if ( this._serialNumberMask != null )
				writer.WriteAttributeString( "mask", this._serialNumberMask );
			if ( this._originalUsedExtensions )
				writer.WriteAttributeString( "originalUsedExtensions", "true" );

			this._serialNumberInfo.WriteToXml( writer, signing );

			return true;
		}
	}
}
