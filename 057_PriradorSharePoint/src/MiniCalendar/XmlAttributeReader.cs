using System;
using System.Xml.Linq;
using System.Globalization;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// XML element accessor static methods.
    /// </summary>
    internal class XmlAttributeReader
    {
        #region XmlAttributeReader Members

        /// <summary>
        /// Gets the attribute value as a string.
        /// <para>
        /// If the attribute does not exist, an empty string is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <returns>Attribute value.</returns>
        public static string GetStringAttribute(XElement fieldElement, string name)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            // XName.Get with a bare name matches only attributes that have no namespace.
            XAttribute a = fieldElement.Attribute(XName.Get(name));
            if (a != null)
                return a.Value;

            return string.Empty;
        }
              
        /// <summary>
        /// Gets the attribute value as a DateTime.
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <returns>DateTime value.</returns>
        public static DateTime GetDateAttribute(XElement fieldElement, string name)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            XAttribute a = fieldElement.Attribute(XName.Get(name));
            if (a != null)
            {
                DateTime dt;
                // Tries the current culture first, then the invariant culture. Because of this
                // order, ambiguous values such as "03/04/2024" take the current culture's reading.
                if (DateTime.TryParse(a.Value, out dt))
                    return dt;
                if (DateTime.TryParse(a.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt;
            }
            // DateTime.MinValue stands for a missing or unparseable attribute, so callers must
            // check for it instead of a null.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets the attribute value as a double.
        /// <para>
        /// If the attribute does not exist or it fails parsing, zero is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <returns>Attribute value parsed as double.</returns>
        public static double GetDoubleAttribute(XElement fieldElement, string name)
        {
            return GetDoubleAttributeOrDefault(fieldElement, name, 0);
        }

        /// <summary>
        /// Gets the attribute value as a double.
        /// <para>
        /// If the attribute does not exist or it fails parsing, the specified <paramref name="defaultValue"/> is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>Attribute value parsed as double.</returns>
        public static double GetDoubleAttributeOrDefault(XElement fieldElement, string name, double defaultValue)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            XAttribute a = fieldElement.Attribute(XName.Get(name));
            if (a != null)
            {
                double d;
                // The invariant culture is tried first, without thousands separators, so "1,5"
                // falls through to the current culture. The NumberStyles.Any attempts also accept
                // thousands separators, currency symbols and parentheses.
                if (double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d;

                if (double.TryParse(a.Value, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
                    return d;

                if (double.TryParse(a.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    return d;
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets the attribute value as a int.
        /// <para>
        /// If the attribute does not exist or it fails parsing, zero is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <returns>Attribute value parsed as int.</returns>
        public static int GetIntAttribute(XElement fieldElement, string name)
        {
            return GetIntAttributeOrDefault(fieldElement, name, 0);
        }

        /// <summary>
        /// Gets the attribute value as a int.
        /// <para>
        /// If the attribute does not exist or it fails parsing, the specified <paramref name="defaultValue"/> is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>Attribute value parsed as int.</returns>
        public static int GetIntAttributeOrDefault(XElement fieldElement, string name, int defaultValue)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            XAttribute a = fieldElement.Attribute(XName.Get(name));
            int vAsInt;
            // Uses the current culture with the default integer style, so only an optional sign
            // and surrounding whitespace are allowed.
            if (a != null && int.TryParse(a.Value, out vAsInt))
            {
                return vAsInt;
            }
            return defaultValue;
        }

        /// <summary>
        /// Accepts hex digits with or without a lowercase "0x" prefix, so "0xFF" and "ff" both give
        /// 255. A null or empty value, or any non-hex text, returns false with the value set to 0.
        /// </summary>
        internal static bool TryParseHexLong(string valueToParse, out long value)
        {
            value = 0;
            if (String.IsNullOrEmpty(valueToParse))
                return false;
            if (valueToParse.StartsWith("0x"))
            {
                valueToParse = valueToParse.Substring(2);
            }

            if (!long.TryParse(valueToParse, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return false;

            return true;
        }

        /// <summary>
        /// Gets the attribute value as a bool.
        /// <para>
        /// If the attribute does not exist or it fails parsing, the specified <paramref name="defaultValue"/> is returned.
        /// </para>
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>Attribute value parsed as bool.</returns>
        public static bool GetBoolAttribute(XElement fieldElement, string name, bool defaultValue)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            XAttribute a = fieldElement.Attribute(XName.Get(name));
            bool b;
            // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
            // whitespace. "1" or "yes" fall back to the default.
            if (a != null && bool.TryParse(a.Value, out b))
                return b;

            return defaultValue;
        }

        /// <summary>
        /// Gets the attribute value as a string array splitting
        /// with a semi-colon.
        /// </summary>
        /// <param name="fieldElement">XML element.</param>
        /// <param name="name">Attribute name.</param>
        /// <returns>Splitted attribute value.</returns>
        public static string[] GetStringArrayAttribute(XElement fieldElement, string name)
        {
            if (fieldElement == null)
                throw new ArgumentNullException("fieldElement");
            if (name == null)
                throw new ArgumentNullException("name");

            XAttribute a = fieldElement.Attribute(XName.Get(name));
            // A missing attribute returns null, while a present but empty one returns an empty
            // array.
            if (a == null || a.Value == null)
                return null;

            // Empty segments are dropped, so "a;;b;" gives ["a", "b"]. The parts are not trimmed.
            return a.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
        #endregion
    }
}
