/*
 * Accepts a license only when the licensed type's assembly version, or its file version when
 * CheckFileVersion is set, falls inside the inclusive range between Minimum and Maximum. Validate
 * swaps the bounds when they are reversed, so either order works. The bounds and the flag are read
 * from and written to XML attributes, and inner limits are read after them.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.Ui
{
	#region VersionLimit
	[Serializable]
	class VersionLimit : Limit
	{
		#region Fields
		private System.Version _minimum = new System.Version (0, 0);
		private System.Version _maximum = new System.Version (0, 0);
		private bool _checkFileVersion;
		#endregion

		#region Constructors
		public VersionLimit ()
		{
		}
		#endregion

		#region Properties
		[System.ComponentModel.Description ("The minimum assembly version allowed to use the license.")]
		public System.Version Minimum
		{
			get
			{
				return _minimum;
			}
			set
			{
				// CheckRO runs only when the value actually changes, so assigning the same value
				// to a read-only limit does not throw; CheckFileVersion checks first instead.
				if (_minimum != value)
				{
					CheckRO ();
					_minimum = value;
					OnPropertyChanged ("Minimum");
				}
			}
		}

		public System.Version Maximum
		{
			get
			{
				return _maximum;
			}
			set
			{
				if (_maximum != value)
				{
					CheckRO ();
					_maximum = value;
					OnPropertyChanged ("Maximum");
				}
			}
		}

		public bool CheckFileVersion
		{
			get
			{
				return _checkFileVersion;
			}
			set
			{
				CheckRO ();
				if (_checkFileVersion != value)
				{
					_checkFileVersion = value;
					OnPropertyChanged ("CheckFileVersion");
				}
			}
		}

		public override string Description
		{
			get { return Localizer.GetString ("M_VersionLimitDescription"); }
		}

		public override string Name
		{
			get { return "Version"; }
		}
		#endregion

		#region Methods

		public override ValidationResult Validate (ActivationState context)
		{
			ArgumentGuard.CheckArgument (context, "context");

			System.Version min, max;
			// Reversed bounds are swapped, so Minimum 3.0 with Maximum 2.0 accepts versions from
			// 2.0 through 3.0.
			if (_maximum < _minimum)
			{
				max = _minimum;
				min = _maximum;
			}
			else
			{
				max = _maximum;
				min = _minimum;
			}

			System.Version assemblyVersion;
			if (_checkFileVersion)
				assemblyVersion = AssemblyInfoProvider.GetFileVersion (context.Type.Assembly).ToVersion ();
			else
				assemblyVersion = context.Type.Assembly.GetName ().Version;

			// Both ends are inclusive.
			if (assemblyVersion >= min && assemblyVersion <= max)
				return base.Validate (context);

			// A one-version range gets the single-version message; both messages report the stored
			// fields rather than the swapped copies.
			if (min.CompareTo (max) == 0)
				return context.ValidateError ("E_VersionMismatch", null, null, ErrorSeverity.Medium, _maximum);

			return context.ValidateError ("E_VersionMismatchRange", null, null, ErrorSeverity.Medium, _minimum, _maximum);
		}
		#endregion

		#region Xml I/O
		protected override bool ReadFromXml (XmlReader reader)
		{
			// At least one bound is required, and a missing one becomes null; new System.Version
			// throws on malformed text.
			string minimum = reader.GetAttribute ("minimum");
			string maximum = reader.GetAttribute ("maximum");
			_checkFileVersion = reader.GetAttribute ("checkFileVersion") == "true";
			if (minimum == null && maximum == null)
				return false;

			if (minimum != null)
				_minimum = new System.Version (minimum);
			else
				_minimum = null;

			if (maximum != null)
				_maximum = new System.Version (maximum);
			else
				_maximum = null;

			// Child elements are handled by ReadInnerLimits after the attributes.
			return ReadInnerLimits (reader);
		}

		protected override bool WriteToXml (XmlWriter writer, SaveMode signing)
		{
			// Writing fails when both bounds are null, matching the reader's rule that at least
			// one bound is required.
			if (_minimum == null && _maximum == null)
				return false;

			if (_maximum != null)
				writer.WriteAttributeString ("maximum", _maximum.ToString ());
			if (_minimum != null)
				writer.WriteAttributeString ("minimum", _minimum.ToString ());
			if (_checkFileVersion)
				writer.WriteAttributeString ("checkFileVersion", "true");
			return true;
		}
		#endregion
	}
	#endregion
}
