/*
 * A license limit that passes only when the version of the licensed type's assembly falls inside a
 * minimum–maximum range. It uses either the assembly version or the file version. Validate puts
 * the bounds in order before comparing and otherwise reports a low-severity mismatch error.
 * ReadFromXml and WriteToXml keep the bounds and the file-version flag as attributes and require
 * at least one bound.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal class VersionLimit : Limit
    {
        private bool _checkFileVersion;
        /// <summary>
        /// Both bounds start at 0.0, and ReadFromXml sets a bound to null when its attribute is
        /// absent.
        /// </summary>
        private Version _maximum = new Version(0, 0);
        private Version _minimum = new Version(0, 0);

        public VersionLimit()
        {
        }

        [Description("The minimum assembly version allowed to use the license.")]
        public Version Minimum
        {
            get
            {
                return this._minimum;
            }
            set
            {
                // Unlike the CheckFileVersion setter, these setters check read-only only when the
                // value actually changes, so assigning the current value never throws.
                if (this._minimum != value)
                {
                    this.AssertNotReadOnly();
                    this._minimum = value;
                    base.OnPropertyChanged("Minimum");
                }
            }
        }

        public Version Maximum
        {
            get
            {
                return this._maximum;
            }
            set
            {
                if (this._maximum != value)
                {
                    this.AssertNotReadOnly();
                    this._maximum = value;
                    base.OnPropertyChanged("Maximum");
                }
            }
        }

        public bool CheckFileVersion
        {
            get
            {
                return this._checkFileVersion;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this._checkFileVersion != value)
                {
                    this._checkFileVersion = value;
                    base.OnPropertyChanged("CheckFileVersion");
                }
            }
        }

        public override ValidationResult Validate(SecureLicenseContext context)
        {
            Toolbox.AssertNotNull(context, "context");
            Version lower;
            Version upper;
            // Bounds given the wrong way round are swapped, so minimum 2.0 and maximum 1.0 still
            // accept 1.0 to 2.0 inclusive.
            if (this._maximum < this._minimum)
            {
                lower = this._maximum;
                upper = this._minimum;
            }
            else
            {
                lower = this._minimum;
                upper = this._maximum;
            }
            Version version;
            if (this._checkFileVersion)
            {
                // The file version comes from AssemblyHelper; otherwise the assembly's own version
                // number is used.
                version = AssemblyHelper.GetFileVersion(context.LicensedType.Assembly).ToVersion();
            }
            else
            {
                version = context.LicensedType.Assembly.GetName().Version;
            }
            if (version >= lower && version <= upper)
            {
                return base.Validate(context);
            }
            // Equal bounds report a single required version. Otherwise the range error lists the
            // minimum and maximum as stored, not as reordered.
            if (lower.CompareTo(upper) == 0)
            {
                return context.ReportError("E_VersionMismatch", null, null, ErrorSeverity.Low, new object[] { this._maximum });
            }
            return context.ReportError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, new object[] { this._minimum, this._maximum });
        }

        protected override bool ReadFromXml(XmlReader reader)
        {
            string attribute = reader.GetAttribute("minimum");
            string str2 = reader.GetAttribute("maximum");
            this._checkFileVersion = reader.GetAttribute("checkFileVersion") == "true";
            // At least one bound must be present.
            if ((attribute == null) && (str2 == null))
            {
                return false;
            }
            if (attribute != null)
            {
                // A malformed version string makes the Version constructor throw instead of this
                // method returning false.
                this._minimum = new Version(attribute);
            }
            else
            {
                this._minimum = null;
            }
            if (str2 != null)
            {
                this._maximum = new Version(str2);
            }
            else
            {
                this._maximum = null;
            }
            // The base's post-read step decides the final result.
            return this.OnDeserialized(reader);
        }

        protected override bool WriteToXml(XmlWriter writer, License.Signing signing)
        {
            // Writes nothing and returns false when neither bound is set. Reading matches
            // attributes by name, so their written order doesn't matter.
            if ((this._minimum == null) && (this._maximum == null))
            {
                return false;
            }
            if (this._maximum != null)
            {
                writer.WriteAttributeString("maximum", this._maximum.ToString());
            }
            if (this._minimum != null)
            {
                writer.WriteAttributeString("minimum", this._minimum.ToString());
            }
            if (this._checkFileVersion)
            {
                writer.WriteAttributeString("checkFileVersion", "true");
            }
            return true;
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_VersionLimitDescription", new object[0]);
            }
        }

        public override string Name
        {
            get
            {
                return "Version";
            }
        }
    }
}
