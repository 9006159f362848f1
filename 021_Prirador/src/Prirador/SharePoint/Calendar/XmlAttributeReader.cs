/*
 * Reads typed values from the attributes of an XElement; each helper takes the element and an
 * attribute name with no namespace. Every reader throws ArgumentNullException for a null element
 * or a null name. Otherwise, a missing or unparsable attribute yields a fallback: an empty string,
 * DateTime.MinValue, null, zero or a default supplied by the caller. The helpers without a default
 * parameter delegate to their OrDefault variants, and TryParseHexLong parses hex strings on its
 * own.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Prirador.SharePoint.Calendar
{
    internal class XmlAttributeReader
    {
        public static string GetAttributeValue(
            XElement fieldElement,
            string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // XName.Get with a bare name matches only attributes in no namespace. A missing
            // attribute and an empty one both return an empty string.
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            if (xattribute != null)
            {
                return xattribute.Value;
            }
            return string.Empty;
        }

        public static DateTime GetAttributeDate(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            if (xattribute != null)
            {
                DateTime result;
                // Tries the current culture first, then the invariant culture. If both fail, or
                // the attribute is absent, the result is DateTime.MinValue.
                if (DateTime.TryParse(xattribute.Value, out result))
                {
                    return result;
                }
                if (DateTime.TryParse(xattribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                {
                    return result;
                }
            }
            return DateTime.MinValue;
        }

        public static double GetAttributeDouble(XElement fieldElement, string name)
        {
            // Returns zero for a missing or unreadable value, which cannot be told apart from a
            // stored 0.
            return GetAttributeDoubleOrDefault(fieldElement, name, 0.0);
        }

        public static double GetAttributeDoubleOrDefault(XElement fieldElement, string name, double defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            if (xattribute != null)
            {
                double result;
                // The invariant culture is tried first, so "1.5" reads as 1.5 even under a culture
                // that uses a comma decimal separator. That first attempt takes no thousands separators,
                // so "1,5" falls through; the later NumberStyles.Any attempts accept currency
                // symbols and thousands separators.
                if (double.TryParse(xattribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                if (double.TryParse(xattribute.Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                {
                    return result;
                }
                if (double.TryParse(xattribute.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }
            return defaultValue;
        }

        public static int GetAttributeInt(XElement fieldElement, string name)
        {
            return GetAttributeIntOrDefault(fieldElement, name, 0);
        }

        public static int GetAttributeIntOrDefault(XElement fieldElement, string name, int defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            int result;
            // int.TryParse uses the current culture with integer style, so "1,000" or "2.5" falls
            // back to the default.
            if (xattribute != null && int.TryParse(xattribute.Value, out result))
            {
                return result;
            }
            return defaultValue;
        }

        internal static bool TryParseHexLong(string rawValue, out long value)
        {
            value = 0L;
            // Null or empty input returns false with value 0.
            if (string.IsNullOrEmpty(rawValue))
            {
                return false;
            }
            // Only a lowercase "0x" prefix is removed. "0X1F" keeps its X and fails, while "0x1F"
            // and "1F" both give 31.
            if (rawValue.StartsWith("0x"))
            {
                rawValue = rawValue.Substring(2);
            }
            // HexNumber accepts no sign, so sixteen F digits parse as -1 through two's complement.
            return long.TryParse(rawValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        public static bool GetAttributeBoolOrDefault(
            XElement fieldElement,
            string name,
            bool defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            bool result;
            // bool.TryParse accepts only true or false in any letter case, ignoring surrounding
            // whitespace, so "1" or "yes" gives the default.
            if (xattribute != null && bool.TryParse(xattribute.Value, out result))
            {
                return result;
            }
            return defaultValue;
        }

        public static string[] GetAttributeStringArray(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute xattribute = fieldElement.Attribute(XName.Get(name));
            if (xattribute == null || xattribute.Value == null)
            {
                return null;
            }
            // Semicolon-separated values become an array without empty entries, so "a;;b;" gives
            // two items, "a" and "b"; whitespace around items is kept. An empty attribute gives an
            // empty array, while a missing one gives null.
            return xattribute.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
