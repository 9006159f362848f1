using System;
using System.Xml;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Specifies that a license will only work with a set range of assembly
	/// versions.
	/// </summary>
	[Serializable]
	internal class VersionLimit :
		Limit
	{
		private bool _checkFileVersion;
		/// <summary>
		/// Both bounds default to 0.0. ReadFromXml can leave either one null.
		/// </summary>
		private Version _minimum = new Version(0,0);
		private Version _maximum = new Version(0,0);

		/// <summary>
		/// Initializes a new instance of <see cref="VersionLimit" />.
		/// </summary>
		public VersionLimit()
		{}

		/// <summary>
		/// Gets or sets the minimum assembly or file version allowed.
		/// </summary>
		[Description("The minimum assembly version allowed to use the license.")]
		public Version MinimumVersion
		{
			get
			{
				return _minimum;
			}
			set
			{
				if (_minimum != value)
				{
					// The immutability check runs only when the value actually changes, so setting
					// the same value on an immutable limit does not throw.
					this.ExceptionIfImmutable();
					_minimum = value;
					this.OnChanged("Minimum");
				}
			}
		}

		/// <summary>
		/// Gets or sets the maximum assembly or file version allowed.
		/// </summary>
		public Version MaximumVersion
		{
			get
			{
				return _maximum;
			}
			set
			{
				if (_maximum != value)
				{
					this.ExceptionIfImmutable();
					_maximum = value;
					this.OnChanged("Maximum");
				}
			}
		}

		/// <summary>
		///		Gets or sets a value indicating whether the physical file version will be
		///		checked rather than assembly version.
		/// </summary>
		/// <value>
		///		<para>
		///		<see langword="true" /> to check the physical file version as specified
		///		in its version resource; otherwise <see langword="false" /> to check the
		///		assembly version of the licensed assembly.
		///		</para>
		/// </value>
		public bool CheckFileVersion
		{
			get { return _checkFileVersion; }
			set
			{
				this.ExceptionIfImmutable();

				if (_checkFileVersion != value)
				{
					_checkFileVersion = value;
					this.OnChanged("CheckFileVersion");
				}
			}
		}

		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_VersionLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Version";
			}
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
		/// <exception cref="ArgumentNullException">
		///		The <paramref name="context" /> parameter is <see langword="null" />.
		/// </exception>
		public override ValidationResult Validate(ValidationContext context)
		{
			#region Check the arguments
			SecurityGuard.ThrowIfNull(context,"context");
			#endregion
			
			Version minimum,maximum; 
			// Swapped bounds are accepted. The range is normalized so that the lower of the two is
			// always the minimum.
			if (_maximum < _minimum )
			{
				maximum = _minimum;
				minimum = _maximum;
			}
			else
			{
				maximum = _maximum;
				minimum = _minimum;
			}
			
			Version ver;
			if (_checkFileVersion)
				ver = AssemblyVersionReader.FromAssembly(context.LicensedType.Assembly).GetFileVersion();
			else
				ver = context.LicensedType.Assembly.GetName().Version;

			// Both ends of the range are inclusive.
			if (ver >= minimum && ver <= maximum)
				return base.Validate(context);

			// When both bounds are equal, the error names the single version. Otherwise it names
			// the stored range, which is not normalized.
			if (minimum.CompareTo(maximum) == 0)
				return context.ReportInvalid("E_VersionMismatch",null,null,ErrorSeverity.Low,_maximum);
			else
				return context.ReportInvalid("E_VersionMismatchRange",null,null,ErrorSeverity.Low,_minimum,_maximum);
		}

		/// <summary>
		/// Reads the contents of this limit from the specified XML reader.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			string minimum = reader.GetAttribute("minimum");
			string maximum = reader.GetAttribute("maximum");
			_checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";

			// At least one bound is required. A missing bound is stored as null.
			if (minimum == null && maximum == null)
				return false;
			
			// Set min & max
			if (minimum != null)
				_minimum = new Version(minimum);
			else
				_minimum = null;
			if (maximum != null)
				_maximum = new Version(maximum);
			else
				_maximum = null;

			return this.ReadLimitValues(reader);
		}

		/// <summary>
		/// Writes the content of this limit to the specified XML writer.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SigningKey signing)
		{
			if (_minimum == null && _maximum == null)
				return false;

			// Maximum is written before minimum. Attribute order does not matter when reading.
			if (_maximum != null)
				writer.WriteAttributeString("maximum", _maximum.ToString());

			if (_minimum != null)
				writer.WriteAttributeString("minimum", _minimum.ToString());

			if (_checkFileVersion)
				writer.WriteAttributeString("checkFileVersion", "true");

			return true;
		}
	}
}
