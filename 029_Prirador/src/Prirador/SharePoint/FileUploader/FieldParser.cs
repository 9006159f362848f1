/*
 * Reads typed values from attributes of an XML field element, returning a fallback instead of
 * throwing when the attribute is missing or does not parse. Every public reader first rejects a
 * null element or name with ArgumentNullException, then looks the attribute up by an unnamespaced
 * name. Strings fall back to empty, dates to DateTime.MinValue, numbers and booleans to a zero or
 * caller-given default, and arrays and resource values to null. ParseGuid separately turns a hex
 * string into a long.
 */
namespace Prirador.SharePoint.FileUploader
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;

    internal class FieldParser
    {
        /// <summary>
        /// Returns the raw attribute text, or an empty string when absent, so a missing attribute
        /// and an empty one look the same to the caller.
        /// </summary>
        public static string GetAttribute(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute attribute = fieldElement.Attribute(XName.Get(name));
            if (attribute != null)
            {
                return attribute.Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// A missing attribute and an unparseable value both yield DateTime.MinValue; TryParse is
        /// called without a provider, so the current culture decides the accepted formats.
        /// </summary>
        public static DateTime GetAttributeDateTime(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute attribute = fieldElement.Attribute(XName.Get(name));
            DateTime result;
            if ((attribute != null) && DateTime.TryParse(attribute.Value, out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        public static double GetAttributeDouble(XElement fieldElement, string name)
        {
            return GetAttributeDouble(fieldElement, name, 0.0);
        }

        public static double GetAttributeDouble(XElement fieldElement, string name, double defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute attribute = fieldElement.Attribute(XName.Get(name));
            if (attribute != null)
            {
                double num;
                // The invariant culture is tried first, so "1.5" reads as 1.5 whatever the user's
                // locale.
                if (double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
                {
                    return num;
                }
                // Falls back to the current culture with any number style, e.g. "1,5" under a
                // comma-decimal culture gives 1.5; if both attempts fail, defaultValue is
                // returned.
                if (double.TryParse(attribute.Value, NumberStyles.Any, CultureInfo.CurrentCulture, out num))
                {
                    return num;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Null means the attribute is absent; otherwise the raw text is handed to
        /// ResourceInfoCollection.Parse and its result returned as is.
        /// </summary>
        public static ResourceInfoCollection GetAttributeResourceValue(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attribute = fieldElement.Attribute(XName.Get(name));
            if (attribute != null)
            {
                return ResourceInfoCollection.Parse(attribute.Value);
            }
            return null;
        }


        /// <summary>
        /// Parses hex text into id, e.g. "0x1A" gives 26; id is 0 whenever false is returned,
        /// including for null or empty input.
        /// </summary>
        internal static bool ParseGuid(string strGuid, out long id)
        {
            id = 0L;
            if (string.IsNullOrEmpty(strGuid))
            {
                return false;
            }
            // Only a lowercase "0x" prefix is removed; any other text goes straight to the hex
            // parser.
            if (strGuid.StartsWith("0x"))
            {
                strGuid = strGuid.Substring(2);
            }
            if (!long.TryParse(strGuid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case with surrounding whitespace;
        /// anything else, such as "1", returns defaultValue.
        /// </summary>
        public static bool GetAttributeBoolean(XElement fieldElement, string name, bool defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XAttribute attribute = fieldElement.Attribute(XName.Get(name));
            bool result;
            if ((attribute != null) && bool.TryParse(attribute.Value, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns null when the attribute is missing.
        /// </summary>
        public static string[] GetAtributeArrayString(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            var att = fieldElement.Attribute(XName.Get(name));
            if (att == null || att.Value == null)
            {
                return null;
            }

            // Empty pieces are dropped but whitespace is kept, so "a;;b;" gives ["a", "b"] while
            // "a; ;b" gives ["a", " ", "b"].
            return att.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        }
    }
}
