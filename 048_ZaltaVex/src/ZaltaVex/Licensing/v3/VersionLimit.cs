/*
 * Restricts a license to a range of versions of the licensed type's assembly, taken from its
 * assembly version or, optionally, its file version. Validate orders the two bounds, so they may
 * be stored in either order. A version inside the inclusive range defers to the base limit, and
 * any other version gets a low-severity mismatch error. The bounds and the file-version flag are
 * stored as XML attributes.
 */
using System;
using System.Xml;
using System.ComponentModel;
namespace ZaltaVex.Licensing.v3
{

    /// <summary>
    /// Limits the assembly versions that can use the license.
    /// </summary>
    [Serializable]
    internal class VersionLimit : Limit
    {

        #region Construction


        public VersionLimit()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the minimum assembly version allowed to use the license.
        /// </summary>
        [Description("The minimum assembly version allowed to use the license.")]
        public Version MinimumVersion
        {
            get { return _minimum; }
            set
            {
                // An unchanged value returns before BeginLicenseEdit. Listeners receive the
                // property name "Minimum".
                if (_minimum == value)
                    return;
                BeginLicenseEdit();
                _minimum = value;
                RaisePropertyChanged("Minimum");
            }
        }

        public Version MaximumVersion
        {
            get { return _maximum; }
            set
            {
                // An unchanged value returns before BeginLicenseEdit. Listeners receive the
                // property name "Maximum".
                if (_maximum == value)
                    return;
                BeginLicenseEdit();
                _maximum = value;
                RaisePropertyChanged("Maximum");
            }
        }

        public bool CheckFileVersion
        {
            get { return _checkFileVersion; }
            set
            {
                BeginLicenseEdit();
                if (_checkFileVersion == value)
                    return;
                _checkFileVersion = value;
                RaisePropertyChanged("CheckFileVersion");
            }
        }

        /// <summary>
        /// Gets a description of the limit as presented to the publisher.
        /// </summary>
        public override string Description
        {
            get { return ResourceStrings.GetString("M_VersionLimitDescription"); }
        }

        /// <summary>
        /// Gets the common name of the limit type.
        /// </summary>
        public override string Name
        {
            get { return "Version"; }
        }
        #endregion

        /// <summary>
        /// Validates the Limit under the current context.
        /// </summary>
        /// <param name="context">Describes context under which the limit is being validated.</param>
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            LicenseGuard.RequireNotNull(context, nameof(context));
            Version lower, upper;

            // Swapping lets bounds stored in either order work: minimum 2.0 with maximum 1.0
            // accepts 1.0 through 2.0.
            if (_maximum < _minimum)
            {
                lower = _maximum;
                upper = _minimum;
            }
            else
            {
                lower = _minimum;
                upper = _maximum;
            }

            Version assemblyVersion;
            // With CheckFileVersion set, the version comes from the assembly's file version
            // information, which can differ from its assembly version.
            if (_checkFileVersion)
                assemblyVersion = AssemblyNames.GetFileVersionInfo(context.LicensedType.Assembly).GetVersion();
            else
                assemblyVersion = context.LicensedType.Assembly.GetName().Version;

            // Both ends are inclusive: the range 1.0 to 2.0 accepts 2.0 but rejects 2.0.1.
            if (assemblyVersion >= lower &&
                assemblyVersion <= upper)
                return base.Validate(context);

            // Equal bounds describe one exact version and get the single-version message.
            // Otherwise the message shows the stored minimum and maximum, not the swapped values.
            if (lower.CompareTo(upper) == 0)
                return context.ReportError("E_VersionMismatch", null, null, ErrorSeverity.Low, _maximum);
            else
                return context.ReportError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, _minimum, _maximum);
        }

        protected override bool ReadFromXml(XmlReader reader)
        {
            // At least one of minimum or maximum must be present, and a missing one becomes null.
            // checkFileVersion is set only by the literal "true".
            string minAttr = reader.GetAttribute("minimum"), maxAttr = reader.GetAttribute("maximum");
            this._checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";
            if (minAttr == null && maxAttr == null)
                return false;
            else if (minAttr != null)
                _minimum = new Version(minAttr);
            else
                _minimum = null;
            if (maxAttr != null)
                _maximum = new Version(maxAttr);
            else
                _maximum = null;

            // Child elements are read by the base helper.
            return ReadChildren(reader);
        }

        protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
        {
            // With neither bound set, nothing is written and false is returned, just as
            // ReadFromXml rejects an element with neither attribute.
            if (_minimum == null && _maximum == null) return false;

            if (_maximum != null)
                writer.WriteAttributeString("maximum", _maximum.ToString());
            if (_minimum != null)
                writer.WriteAttributeString("minimum", _minimum.ToString());
            if (_checkFileVersion)
                writer.WriteAttributeString("checkFileVersion", "true");

            return true;
        }

        private bool _checkFileVersion;
        /// <summary>
        /// Both bounds start at 0.0, so lower equals upper until one of them is set or loaded.
        /// </summary>
        private Version _minimum = new Version(0, 0), _maximum = new Version(0, 0);
    }
}
