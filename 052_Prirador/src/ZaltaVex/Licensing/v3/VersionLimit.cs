/*
 * Limit that passes only when the requesting assembly's version falls inside an inclusive
 * minimum-to-maximum range, then defers to the base checks. When CheckFileVersion is set, the file
 * version is checked instead.
 */
using System;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class VersionLimit : Limit
	{
		private Version mn = new Version(0, 0);
		private Version mx = new Version(0, 0);
		private bool checkFileVersion;

		public VersionLimit()
			: base()
		{
		}

		[Description("The minimum assembly version allowed to use the license.")]
		public Version Minimum {
			get
				=> mn;
			set {
				if (mn != value) {
					// The read-only check runs only when the value actually changes, so setting
					// the same version on a read-only limit is allowed.
					AssertNotReadOnly();
					mn = value;
					OnChanged("Minimum");
				}
			}
		}
		public Version Maximum {
			get
				=> mx;
			set {
				if (mx != value) {
					AssertNotReadOnly();
					mx = value;
					OnChanged("Maximum");
				}
			}
		}

		public bool CheckFileVersion {
			get
				=> checkFileVersion;
			set {
				AssertNotReadOnly();
				if (checkFileVersion != value) {
					checkFileVersion = value;
					OnChanged("CheckFileVersion");
				}
			}
		}

		public override string Description
			=> ResourceStrings.GetString("M_VersionLimitDescription");

		public override string Name
			=> "Version";

		public override ValidationResult Validate(ValidationContext context)
		{
			ArgumentGuard.ThrowIfNull(context, "context");

			Version version3, version2;

			// Bounds given in reverse are swapped, so 2.0 to 1.0 is checked as 1.0 to 2.0.
			if (mx < mn) {
				version2 = mx;
				version3 = mn;
			}
			else {
				version2 = mn;
				version3 = mx;
			}
			Version version;
			if (checkFileVersion)
				version = AssemblyVersionReader.Create(context.Request.Assembly).GetFileVersion();
			else
				version = context.Request.Assembly.GetName().Version;
			if (version >= version2 && version <= version3)
				return base.Validate(context);

			// Equal bounds name one required version; otherwise the error shows the range as
			// stored.
			if (version2.CompareTo(version3) == 0)
				return context.ReportError("E_VersionMismatch", null, null, ErrorSeverity.Low, mx);
			else
				return context.ReportError("E_VersionMismatchRange", null, null, ErrorSeverity.Low, mn, mx);
		}


		protected override bool ReadFromXml(XmlReader reader)
		{
			string min = reader.GetAttribute("minimum");
			string max = reader.GetAttribute("maximum");
			checkFileVersion = (reader.GetAttribute("checkFileVersion") == "true");
			// At least one bound is required, and a missing one is stored as null.
			if (min == null && max == null)
				return false;
			if (min != null)
				mn = new Version(min);
			else
				mn = null;
			if (max != null)
				mx = new Version(max);
			else
				mx = null;

			// Child limits are read after the attributes.
			return ReadChildLimits(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, UpdateMode mode)
		{
			// Writing fails when both bounds are null; only the bounds present and a set
			// file-version flag are written.
			if (mn == null && mx == null)
				return false;
			if (mx != null)
				writer.WriteAttributeString("maximum", mx.ToString());
			if (mn != null)
				writer.WriteAttributeString("minimum", mn.ToString());
			if (checkFileVersion)
				writer.WriteAttributeString("checkFileVersion", "true");

			return true;
		}
	}
}
