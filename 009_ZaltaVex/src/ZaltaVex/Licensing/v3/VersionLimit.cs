/*
 * A license limit that passes only when the licensed type's assembly version lies within Minimum
 * and Maximum inclusive. It reads either the assembly version or, with CheckFileVersion, the file
 * version. The bounds may be given in either order, because Validate orders them before comparing.
 * Both default to 0.0. They are persisted as XML attributes, and a read fails unless at least one
 * is present.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal class VersionLimit : Limit
    {
        private bool checkFileVersion;
        private System.Version minimum = new System.Version(0, 0);
        private System.Version maximum = new System.Version(0, 0);

        public VersionLimit() { }

        [Description("The minimum assembly version allowed to use the license.")]
        public System.Version Minimum
        {
           get { return this.minimum; } 
            set
            {
                // The read-only check and OnDirty run only on a real change, so assigning the
                // current value to a read-only limit does not throw, unlike CheckFileVersion.
                bool flag = this.minimum != value;
                if(flag)
                { 
                    AssertNotReadOnly();
                    this.minimum = value;
                }
                if (flag)
                    OnDirty("Minimum");
            }
        }

        public System.Version Maximum
        {
            get { return this.maximum; }
            set
            {
                bool flag = this.maximum != value;
                if (flag)
                {
                    AssertNotReadOnly();
                    this.maximum = value;
                }
                if (flag)
                    OnDirty("Maximum");
            }
        }

        public bool CheckFileVersion
        {
            get { return this.checkFileVersion; }
            set
            {
                AssertNotReadOnly();
                if (this.checkFileVersion == value)
                    return;
                this.checkFileVersion = value;
                OnDirty("CheckFileVersion");
            }
        }

        public override string Description
        {
            get { return LicenseLog.Format("M_VersionLimitDescription"); }
        }

        public override string Name
        {
            get { return "Version"; }
        }

        public override ValidationResult Validate(LicenseContext2 context)
        {
            var param = context;
            Guard.ThrowIfNull(param, nameof(context));
            Version m1;
            Version m2;
            // The bounds are swapped when reversed: Minimum 2.0 with Maximum 1.5 checks against
            // the range 1.5 to 2.0.
            if (this.maximum < this.minimum)
            {
                m1 = this.maximum;
                m2 = this.minimum;
            }
            else
            {
                m1 = this.minimum;
                m2 = this.maximum;
            }

            Version v;
            if (this.checkFileVersion)
                v = AssemblyNameHelper.FromAssembly(context.LicensedType.Assembly).GetFileVersion();
            else
                v = context.LicensedType.Assembly.GetName().Version;
            if ((v >= m1) && (v <= m2))
                return base.Validate(context);
            // Equal bounds, such as 3.0 and 3.0, give the single-version message with Maximum;
            // otherwise the range message is used.
            if (m1.CompareTo(m2) == 0)
                return context.AddError("E_VersionMismatch", null, null, ErrorSeverity.Low, this.maximum);
            return context.AddError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, this.minimum, this.maximum);
        }

        protected override bool ReadXml(XmlReader source)
        {
            string str = source.GetAttribute("minimum");
            string str2 = source.GetAttribute("maximum");
            // checkFileVersion is set before the attribute check, so even a read that fails
            // updates it.
            bool verify = source.GetAttribute("checkFileVersion") == "true";
            this.checkFileVersion = verify;
            if ((str == null) && (str2 == null))
            {
                return false;
            }
            if (str != null)
            {
                // new Version throws on a malformed string instead of making ReadXml return false.
                this.minimum = new Version(str);
            }
            else
            {
                this.minimum = null;
            }
            if (str2 != null)
            {
                this.maximum = new Version(str2);
            }
            else
            {
                this.maximum = null;
            }

            // Any nested limits under this element are loaded last.
            return this.LoadLimits(source);
        }

        protected override bool WriteXml(XmlWriter sink, SyncState saveFlags)
        {
            // With both bounds null nothing is written, and WriteXml reports failure.
            if (this.minimum == null && this.maximum == null)
                return false;
            if (this.maximum != null)
                sink.WriteAttributeString("maximum", this.maximum.ToString());
            if (this.minimum != null)
                sink.WriteAttributeString("minimum", this.minimum.ToString());
            if (this.checkFileVersion)
                sink.WriteAttributeString("checkFileVersion", "true");
            return true;
        }
    }
}
