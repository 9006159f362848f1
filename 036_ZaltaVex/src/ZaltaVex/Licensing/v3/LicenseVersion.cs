using System;
using System.Linq;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// LicenseVersion is a combination of Version, Service Pack/Patch info, and Framework version constant.
    /// This might be used to keep track of software version, and to compairing any software version with required
    /// software version. More or less this is same as common Version for all scenarios except when software has
    /// different releases for different frameworks.
    /// </summary>
    public sealed class LicenseVersion : System.IComparable, System.IFormattable
    {
        #region Major, Minor, Build, Revision, Framework, Patch properties

        /// <summary>
        /// The major version number
        /// </summary>
        private int major = -1;
        /// <summary>
        /// The minor version number
        /// </summary>
        private int minor = -1;
        /// <summary>
        /// The build number
        /// </summary>
        private int build = -1;
        /// <summary>
        /// The revision number. This actually would be "built revision"
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// The .NET Framework Version. The .NET version is determined and stored in a readable form.
        /// </summary>
        private string frameworkVersion = null;
        /// <summary>
        /// The Patch description value. This might include any service patch info of what is left before
        /// any other value, it might include any info after (like beta test, release candidate, etc...)
        /// </summary>
        private string extraText = null;
        /// <summary>
        /// The original version value.
        /// </summary>
        private string text;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseVersion"/> class by parsing
        /// the given version string.
        /// </summary>
        /// <param name="version">A string containing the major, minor, build, and revision numbers,
        /// where each number is delimited with a period character ('.').</param>
        public LicenseVersion(string version)
        {
            Parse(version);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseVersion"/> class, by using the
        /// specified version of Version.
        /// </summary>
        /// <param name="softwareVersion">An instance of Version that indicates the version to use
        /// to initialize the current instance.</param>
        public LicenseVersion(System.Version softwareVersion)
        {
            // System.Version reports -1 for a build or revision it does not have, which matches
            // the unset value used here. text stays null, so 'v' formatting writes nothing.
            major = softwareVersion.Major;
            minor = softwareVersion.Minor;
            build = softwareVersion.Build;
            revision = softwareVersion.Revision;
            frameworkVersion = GetFrameworkVersion(build);
        }

        /// <summary>
        /// Gets or sets the major version number.
        /// </summary>
        /// <value>The major version number.</value>
        public int Major
        {
            get { return major; }
            // The number setters do not update text, so 'v' formatting and ToSystemVersion still
            // use the last parsed string.
            set { major = value; }
        }

        /// <summary>
        /// Gets or sets the minor version number.
        /// </summary>
        /// <value>The minor version number.</value>
        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }

        /// <summary>
        /// Gets or sets the build number.
        /// </summary>
        /// <value>The build number.</value>
        public int Build
        {
            get { return build; }
            set { build = value; }
        }

        /// <summary>
        /// Gets or sets the revision number. It is actally a build revision or so called built number.
        /// </summary>
        /// <value>The revision number.</value>
        public int Revision
        {
            get { return revision; }
            set { revision = value; }
        }

        /// <summary>
        /// Gets the version of the .NET Framework that created this Software Version.
        /// </summary>
        /// <value>
        /// A read-only instance of .NET Framework <b>Major.Minor</b> version format
        /// </value>
        public string FrameworkVersion
        {
            get { return frameworkVersion; }
        }

        /// <summary>
        /// Gets or sets whatever left from the software version value, for any additional description, like "Beta 1" and etc...
        /// As the Service Pack Description normally used exactly same the original software version information presented
        /// the same way as "2.0.50727.42 SP1" or were known "2.0.50727", "(2.0.50727.42)", etc..
        /// </summary>
        /// <value>A string that presents the value of patch version info.</value>
        public string ExtraText
        {
            get { return extraText; }
            set { extraText = value; }
        }

        /// <summary>
        /// Gets or sets the whole software version description as string in the format "Major.Minor.Build.Revision + Service Pack",
        /// for example: "2.0.50727.42 SP1"
        /// </summary>
        /// <value>The verison.</value>
        public string Text
        {
            get { return text; }
            // Setting Text parses it again in full and replaces every other field.
            set { Parse(value); }
        }

        #endregion Major, Minor, Build, Revision, Framework, Patch properties

        /// <summary>
        /// Reinitializes the instance of software version by parsing the given string,
        /// including any Service Pack information.
        /// </summary>
        /// <param name="version">A string containing the major, minor, build, and revision numbers,
        /// where each number is delimited with a period character ('.').</param>
        public void Parse(string version)
        {
            // Every field is reset first, so a new parse through the Text setter keeps nothing
            // from the previous value. text is set before parsing. If parsing throws, text keeps
            // the new string and the fields keep what was read before the failure.
            major = -1;
            minor = -1;
            build = -1;
            revision = -1;
            frameworkVersion = null;
            extraText = null;
            text = version;
            if ((version != null) && (version.Length > 0))
            {
                // Period, space and tab all act as separators, and the empty pieces from runs of
                // separators are skipped below. For example, "2.0.50727.42 SP1" gives major 2,
                // minor 0, build 50727, revision 42, extra text "SP1" and framework "2.0".
                string[] xOptions = version.Split(new char[] { '.', ' ', '\t' });
                try
                {
                    for (int i = 0; i < xOptions.Length; i++)
                    {
                        string xOption = xOptions[i].Trim();
                        if (xOption.Length == 0)
                            continue;
                        // The first two non-empty pieces are always the major and the minor. A
                        // marker letter in either position is not treated as a revision.
                        if (major == -1)
                            major = Toolbox.FastParseInt32(xOption);
                        else if (minor == -1)
                            minor = Toolbox.FastParseInt32(xOption);
                        else
                        {
                            // Any piece after the minor that starts with R or r is taken as a
                            // revision marker, wherever it appears. It is checked before the build
                            // slot, so "1.2 R 5" gives revision 5 and leaves build at -1.
                            if ((xOption.Length > 0) &&
                                ((xOption[0] == 'R') || (xOption[0] == 'r')))
                            {   // This is a build revision value
                                // A lone "R" takes the next non-empty piece as the revision. If
                                // nothing follows, the continue ends the loop with revision still
                                // -1. A marked revision can replace one set by position, and a
                                // later plain number still fills the build: "1.2 R 5 7" gives
                                // build 7 and revision 5.
                                if (xOption.Length == 1)
                                {
                                    i++;
                                    for (; i < xOptions.Length; i++)
                                    {
                                        xOption = xOptions[i].Trim();
                                        if (xOption.Length > 0)
                                            break;
                                    }
                                    if (xOption.Length <= 0)
                                        continue;
                                    revision = Toolbox.FastParseInt32(xOption);
                                }
                                else
                                    revision = Toolbox.FastParseInt32(xOption.Substring(1));
                            }
                            else
                                if (build == -1)
                                {
                                    build = Toolbox.FastParseInt32(xOption);
                                    // FrameworkVersion is only worked out here and in the
                                    // System.Version constructor. Setting Build later does not
                                    // change it, and so it does not change the 'd' layout either.
                                    frameworkVersion = GetFrameworkVersion(build);
                                }
                                else if (revision == -1)
                                    revision = Toolbox.FastParseInt32(xOption);
                                else
                                {
                                    if (extraText != null)
                                        extraText += " ";
                                    extraText += xOption;
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception raised while reading a piece comes out as a
                    // SecureLicenseException that carries the whole version text.
                    throw new SecureLicenseException("E_UnknownVersionValue", ex, version);
                }
            }
        }

        /// <summary>
        /// Determines the .NET framework version from the given version build value.
        /// </summary>
        /// <param name="buildVersion">The build version to be converted.</param>
        /// <returns>The .NET version or null in case of failure.</returns>
        private static string GetFrameworkVersion(int buildVersion)
        {
            switch (buildVersion)
            {
                case 1000:
                case 3300: return "1.0";
                case 1100:
                case 5000: return "1.1";
                case 2000:
                case 3600:
                case 50727: return "2.0";
                case 4506:
                case 6920: return "3.0";
                case 21022: return "3.5";
                // Builds not in this list have no framework version. 'f' then writes nothing, and
                // 'd' writes the full dotted number.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the value of this instance to its equivalent string representation
        /// using the default "d" format.
        /// </summary>
        /// <returns>
        /// The string representation of the value of this instance.
        /// </returns>
        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// Converts the value of this instance to its equivalent string representation of the specified format.
        /// </summary>
        /// <param name="format">A string specifying the format to use, as described for
        /// <see cref="ToString(string, System.IFormatProvider)"/>.</param>
        /// <returns>
        /// The string representation of the value of this instance, as specified by <paramref name="format"/>
        /// </returns>
        public string ToString2(string format)
        {
            return ToString(format, null);
        }

        /// <summary>
        /// Converts the value of this instance to its equivalent string representation of the specified format.
        /// </summary>
        /// <param name="format">A string specifying the format to use
        /// - or null to use the default format "d".
        /// - otherwise any combination of these characters, where:
        ///    - "M" for major version value, "1" for example;
        ///    - "m" for minor value of the version, "2" for example;
        ///    - "b" for build value, "54321" for example;
        ///    - "r" for revision value;
        ///    - "d" for combined major and minor, major and minor and build with or without revision value, like "1.2" for example, or "1.2.54321", or "1.2 R 654321", followed by the extra text;
        ///    - "f" for .NET Framework version, like "2.0" for example;
        ///    - "x" for the extra text;
        ///    - "v" for original value;
        ///    - "p" for all version values zero-padded to eight digits, separated by a "." point, followed by the extra text.
        /// - "\x" presents the character "x" as it is.
        /// - any other character is copied as it is.
        /// </param>
        /// <param name="formatProvider">Not used.</param>
        /// <returns>
        /// The string representation of the value of this instance, as specified by <paramref name="format"/>.
        /// </returns>
        public string ToString(string format, System.IFormatProvider formatProvider)
        {
            int i;
            StringBuilder xBuilder = new StringBuilder(16);
            char c;

            // A null format means "d". An empty format gives an empty string.
            if (format == null)
                format = "d";

            for (i = 0; i < format.Length; i++)
            {
                c = format[i];
                switch (c)
                {
                    // Unset components (-1) are written as 0 by the single-letter codes.
                    case 'M': xBuilder.Append(Math.Max(major, 0)); break;
                    case 'm': xBuilder.Append(Math.Max(minor, 0)); break;
                    case 'b': xBuilder.Append(Math.Max(build, 0)); break;
                    case 'r': xBuilder.Append(Math.Max(revision, 0)); break;
                    case 'x': xBuilder.Append(extraText); break;
                    case 'f': xBuilder.Append(frameworkVersion); break;
                    case 'v': xBuilder.Append(text); break;
                    // Unlike 'd', 'p' writes all four numbers whether or not they are set.
                    case 'p':
                        AppendPadded(xBuilder, major);
                        xBuilder.Append('.');
                        AppendPadded(xBuilder, minor);
                        xBuilder.Append('.');
                        AppendPadded(xBuilder, build);
                        xBuilder.Append('.');
                        AppendPadded(xBuilder, revision);
                        if (extraText != null)
                        {
                            xBuilder.Append(' ');
                            xBuilder.Append(extraText);
                        }
                        break;
                    case 'd':
                        if (major >= 0)
                        {
                            xBuilder.Append(major);
                            if (minor >= 0)
                            {
                                xBuilder.Append('.');
                                xBuilder.Append(minor);
                                if ((frameworkVersion == null) && (build >= 0))
                                {
                                    if (build >= 0)
                                    {
                                        xBuilder.Append('.');
                                        xBuilder.Append(build);
                                        if (revision >= 0)
                                        {
                                            xBuilder.Append('.');
                                            xBuilder.Append(revision);
                                        }
                                    }
                                }
                                else
                                    if (revision >= 0)
                                    {
                                        xBuilder.Append(" R ");
                                        xBuilder.Append(revision);
                                    }
                            }
                        }
                        if (extraText != null)
                        {
                            xBuilder.Append(' ');
                            xBuilder.Append(extraText);
                        }
                        break;
                    // A backslash copies the next character as it is. A trailing backslash is
                    // dropped without output.
                    case '\\':
                        if (i + 1 < format.Length)
                            xBuilder.Append(format[i + 1]);
                        i++;
                        break;
                    default: xBuilder.Append(c); break;
                }
            }
            return xBuilder.ToString();
        }

        private static void AppendPadded(StringBuilder builder, int value)
        {
            if (value >= 0)
            {
                string xValue = "00000000";
                xValue += value.ToString();
                // Zeros are put in front and the last eight characters are kept. So 42 becomes
                // "00000042", and a nine-digit value such as 123456789 becomes "23456789".
                builder.Append(xValue.Substring(xValue.Length - 8));
            }
            else
                builder.Append("        ");
        }

        /// <summary>
        /// Compares the current instance of software version with a specified software version <b>object</b> and
        /// indicates whether the current instance precedes, follows, or occurs
        /// in the same position in the sort order as the specified version software compared to.
        /// </summary>
        /// <param name="value">An software version object to compare to the current instance.</param>
        /// <returns>
        /// A signed number indicating the relative values of this instance and the <paramref name="value"/> parameter.
        /// 	Value
        /// 	Description
        /// 	A negative integer
        /// 	This instance is less than <paramref name="value"/>.
        /// 	Zero
        /// 	This instance is equal to <paramref name="value"/>.
        /// 	A positive integer
        /// 	This instance is greater than <paramref name="value"/>.
        /// </returns>
        public int CompareTo3(LicenseVersion value)
        {
            return CompareTo(value);
        }

        /// <summary>
        /// Compares the current instance of software version with a specified <see cref="System.Version"/> object and
        /// indicates whether the current instance precedes, follows, or occurs
        /// in the same position in the sort order as the specified version of System.Version compared to.
        /// </summary>
        /// <param name="value">A System.Version object to compare to the current instance.</param>
        /// <returns>
        /// A signed number indicating the relative values of this instance and the <paramref name="value"/> parameter.
        /// 	Value
        /// 	Description
        /// 	A negative integer
        /// 	This instance is less than <paramref name="value"/>.
        /// 	Zero
        /// 	This instance is equal to <paramref name="value"/>.
        /// 	A positive integer
        /// 	This instance is greater than <paramref name="value"/>.
        /// </returns>
        public int CompareTo2(System.Version value)
        {
            return CompareTo(value);
        }

        /// <summary>
        /// Compares this object with the another object and
        /// indicates whether the current instance precedes, follows, or occurs
        /// in the same position in the sort order as the specified object compared to.
        /// </summary>
        /// <param name="obj">An <see cref="System.Object"/> of any type to compared with the current instance.</param>
        /// <returns>
        /// A signed number indicating the relative values of this instance and the <paramref name="obj"/> parameter.
        /// 	Value
        /// 	Description
        /// 	A negative integer
        /// 	This instance is less than <paramref name="obj"/>.
        /// 	Zero
        /// 	This instance is equal to <paramref name="obj"/>.
        /// 	A positive integer
        /// 	This instance is greater than <paramref name="obj"/>.
        /// </returns>
        public int CompareTo(object obj)
        {
            // null, and any object that is not a LicenseVersion, a string or a System.Version,
            // always compares as smaller than this instance. A string that fails to parse is
            // treated the same way.
            if (obj == null)
                return 1;
            LicenseVersion xResult = obj as LicenseVersion;
            if (xResult == null)
            {
                if (obj is string)
                {
                    try
                    {
                        xResult = new LicenseVersion(obj as string);
                    }
                    catch
                    {
                        return 1;
                    }
                }
                else if (obj is System.Version)
                {
                    try
                    {
                        xResult = new LicenseVersion((System.Version)obj);
                    }
                    catch
                    {
                        return 1;
                    }
                }
                if (xResult == null)
                    return 1;
            }
            // Components are compared as numbers, and an unset -1 sorts before 0. So "1.2" is less
            // than "1.2.0". The framework version takes no part in the order.
            int xResultValue = Major.CompareTo(xResult.Major);
            if (xResultValue != 0)
                return xResultValue;
            xResultValue = Minor.CompareTo(xResult.Minor);
            if (xResultValue != 0)
                return xResultValue;
            xResultValue = Build.CompareTo(xResult.Build);
            if (xResultValue != 0)
                return xResultValue;
            xResultValue = Revision.CompareTo(xResult.Revision);
            if (xResultValue != 0)
                return xResultValue;
            // Missing extra text sorts before any extra text. Two values with equal numbers and no
            // extra text compare equal. Extra text is compared with string.CompareTo, which
            // depends on the current culture.
            if (ExtraText == null)
            {
                if (xResult.ExtraText != null)
                    return -1;
                return 0;
            }
            return ExtraText.CompareTo(xResult.ExtraText);
        }

        /// <summary>
        /// Converts a software version instance to a similar instance of <see cref="System.Version"/>.
        /// </summary>
        /// <returns>An instance of the <see cref="System.Version"/> containing the values of software version.</returns>
        public System.Version ToVersion()
        {
            // This is built from the original text, not from the fields. Values set through Major,
            // Minor, Build or Revision are not used here.
            return new System.Version(text);
        }
    }
}
