/*
 * Restricts a license to a range of versions of the licensed type's assembly. The version is
 * either the assembly name's version or, when CheckFileVersion is set, the version TypeHelper
 * returns. Validate treats the two bounds as an inclusive range in either order. The XML methods
 * read and write them as "minimum" and "maximum" attributes.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// VersionLimit indicates what versions of an assembly allowed to use a license.
	/// </summary>
	[Serializable]
    public class VersionLimit : Limit
    {
        private bool _checkFileVersion;
        /// <summary>
        /// Both bounds start at 0.0, and ReadFromXml sets a bound it does not find to null.
        /// </summary>
        private Version _minimum = new Version(0, 0);
        private Version _maximum = new Version(0, 0);

        public VersionLimit()
        {
        }

        [Description("The minimum assembly version allowed to use the license.")]
		public Version Minimum
		{
            get { return _minimum; }
            set
            {
                // The equality test runs before AssertNotReadOnly, so assigning the current value
                // to a read-only limit is accepted silently.
                if (_minimum != value)
                {
                    AssertNotReadOnly();
                    _minimum = value;
                    OnChanged("Minimum");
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
                    AssertNotReadOnly();
                    _maximum = value;
                    OnChanged("Maximum");
                }
            }
        }

        public bool CheckFileVersion
        {
            get { return _checkFileVersion; }
            set
            {
                AssertNotReadOnly();

                if (_checkFileVersion != value)
                {
                    _checkFileVersion = value;
                    OnChanged("CheckFileVersion");
                }
            }
        }

        public override string Description
        {
            get { return SR.GetString("M_VersionLimitDescription"); }
        }

        public override string Name
        {
            get { return "Version"; }
        }

		/// <summary>
		/// The bounds are ordered first, so Minimum 2.0 with Maximum 1.0 still checks the range 1.0
		/// to 2.0.
		/// </summary>
		public override ValidationResult Validate(SecureLicenseContext context)
		{
            Check.NotNull(context, "context");
            
            Version min, max;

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

            Version assemblyVersion;
            if (_checkFileVersion)
                assemblyVersion = TypeHelper.GetAssemblyVersion(context.LicensedType.Assembly).ToVersion();
            else
                assemblyVersion = context.LicensedType.Assembly.GetName().Version;

            if (assemblyVersion >= min && assemblyVersion <= max)
                return base.Validate(context);

			// Report error.
            if (min.CompareTo(max) == 0)
                return context.ReportError("E_VersionMismatch", null, null, ErrorSeverity.Low, _maximum);


            return context.ReportError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, _minimum, _maximum);
        }

        /// <summary>
        /// Fails when both bounds are missing, and a bound missing on its own becomes null. Present
        /// values are parsed with the Version string constructor before child limits are read.
        /// </summary>
        protected override bool ReadFromXml(XmlReader reader)
        {
            string sMin = reader.GetAttribute("minimum");
            string sMax = reader.GetAttribute("maximum");
            _checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";

            if (sMin == null && sMax == null)
                return false;

            if (sMin != null)
                _minimum = new Version(sMin);
            else
                _minimum = null;

            if (sMax != null)
                _maximum = new Version(sMax);
            else
                _maximum = null;

            return ReadChildLimits(reader);
        }

        /// <summary>
        /// Writes nothing and returns false when both bounds are null. Otherwise maximum is written
        /// before minimum, each only when set, and the file-version flag only when true.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
        {
            if (_minimum != null || _maximum != null)
            {
                if (_maximum != null)
                    writer.WriteAttributeString("maximum", _maximum.ToString());

                if (_minimum != null)
                    writer.WriteAttributeString("minimum", _minimum.ToString());

                if (_checkFileVersion)
                    writer.WriteAttributeString("checkFileVersion", "true");

                return true;
            }

            return false;
        }
    }
}
