/*
 * Enforces a limit that accepts the licensed assembly only when its version falls within the
 * inclusive range between Minimum and Maximum. Validate uses the file version when
 * CheckFileVersion is set and the assembly version otherwise, and it calls base validation only
 * when the version is in range. The bounds and the flag are stored as XML attributes.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.Limits
{
	[Serializable]
	internal class VersionLimit : Limit
	{
		private bool _checkFileVersion;
		private Version _minimum = new Version( 0, 0 );
		private Version _maximum = new Version( 0, 0 );
		public VersionLimit()
		{
		}
		[Description( "The minimum assembly version allowed to use the license." )]
		public Version Minimum
		{
			get { return this._minimum; }
			set
			{
				// The equality check comes before AssertNotInUse, so assigning the current value
				// succeeds even while the limit is in use; Maximum behaves the same way, while
				// CheckFileVersion asserts first.
				if ( _minimum != value )
				{
					this.AssertNotInUse();

					_minimum = value;

					OnChanged( "Minimum" );
				}
			}
		}
		public Version Maximum
		{
			get { return this._maximum; }
			set
			{
				if ( _maximum != value )
				{
					this.AssertNotInUse();

					_maximum = value;

					OnChanged( "Maximum" );
				}
			}
		}
		public bool CheckFileVersion
		{
			get { return this._checkFileVersion; }
			set
			{
				this.AssertNotInUse();

				if ( _checkFileVersion != value )
				{
					_checkFileVersion = value;

					OnChanged( "CheckFileVersion" );
				}
			}
		}
		public override string Description
		{
			get { return LicenseMessages.GetString( "M_VersionLimitDescription" ); }
		}
		public override string Name
		{
			get { return "Version"; }
		}
		public override ValidationResult Validate( LicenseValidator context )
		{
			ArgumentGuard.NotNull( context, "context" );

			Version min, max;

			// Bounds given in reverse are swapped, so Minimum 3.0 with Maximum 1.0 checks the
			// range 1.0 to 3.0.
			if ( this._maximum < this._minimum )
			{
				max = this._minimum;
				min = this._maximum;
			}
			else
			{
				min = this._minimum;
				max = this._maximum;
			}

			

			Version version;
			if ( this._checkFileVersion )
				version = AssemblyVersions.GetVersionInfo( context.LicensedType.Assembly ).ToFileVersion();
			else
				version = context.LicensedType.Assembly.GetName().Version;

			// Both ends are inclusive. Equal bounds report a single-version mismatch; otherwise a
			// range mismatch is reported.
			if ( version >= min && version <= max )
				return base.Validate( context );
			else if ( min.CompareTo( max ) == 0 )
				return context.ReportError( "E_VersionMismatch", null, null, ErrorSeverity.Low, this._maximum );
			else
				return context.ReportError( "E_VersionMismatchRange", null, null, ErrorSeverity.Low, this._minimum, this._maximum );
		}
		protected override bool ReadFromXml( XmlReader reader )
		{
			string min = reader.GetAttribute( "minimum" );
			string max = reader.GetAttribute( "maximum" );
			_checkFileVersion = ( reader.GetAttribute( "checkFileVersion" ) == "true" );
			// At least one bound attribute is required, and a missing one becomes null; new
			// Version throws on a malformed string.
			if( min == null && max == null )
				return false;

			if ( min != null )
				this._minimum = new Version( min );
			else
				this._minimum = null;
			if ( max != null )
				this._maximum = new Version( max );
			else
				this._maximum = null;
				
			return this.ReadExistingLimit( reader );
		}
		protected override bool WriteToXml( XmlWriter writer, SigningContext signing )
		{
			// Fails when both bounds are null, mirroring the read requirement; only non-null
			// bounds and a true flag are written.
			if( this._minimum == null && this._maximum == null )
				return false;

			if ( this._maximum != null )
				writer.WriteAttributeString( "maximum", this._maximum.ToString() );
			if ( this._minimum != null)
				writer.WriteAttributeString( "minimum", this._minimum.ToString() );
			if ( this._checkFileVersion )
				writer.WriteAttributeString( "checkFileVersion", "true" );

			return true;
		}
	}
}
