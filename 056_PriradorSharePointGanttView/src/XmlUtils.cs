namespace Prirador.SharePoint.GanttView
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;

    /// <summary>
    /// XmlUtils
    /// </summary>
    internal class XmlUtils
    {
        /// <summary>
        /// Gets a string attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Attribute value or empty string if not found.
        /// </returns>
        public static string GetString(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            // XName.Get with no namespace matches only un-namespaced attributes, so a prefixed
            // attribute of the same local name is not found.
            XAttribute attr = fieldElement.Attribute(XName.Get(name));
            if (attr != null)
            {
                return attr.Value;
            }

            // A missing attribute and an attribute with an empty value both give an empty string;
            // callers cannot tell them apart.
            return string.Empty;
        }

        /// <summary>
        /// Gets a date attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Attribute value or DateTime.MinValue if not found.
        /// </returns>
        public static DateTime GetDate(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));
            if (attr != null)
            {
                DateTime result;
                // The current culture is tried first, so an ambiguous value such as "03/04/2012"
                // is read in the user's day/month order before invariant parsing is attempted.
                if (DateTime.TryParse(attr.Value, out result))
                {
                    return result;
                }

                if (DateTime.TryParse(attr.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                {
                    return result;
                }
            }

            // DateTime.MinValue is the "absent or unparsable" sentinel, so callers must test for
            // it rather than for null.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets a double value attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Attribute value or 0 if not found.
        /// </returns>
        public static double GetDouble(XElement fieldElement, string name)
        {
            // With this overload, a missing attribute and a literal "0" both return 0.
            return GetDouble(fieldElement, name, 0);
        }

        /// <summary>
        /// Gets a double value attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>
        /// Attribute value or default value if not found.
        /// </returns>
        public static double GetDouble(XElement fieldElement, string name, double defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));
            if (attr != null)
            {
                double result;
                // Invariant culture is tried first. NumberStyles.Float allows no thousands separators,
                // so "1,5" fails here and reaches the current-culture attempt.
                if (double.TryParse(attr.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }

                if (double.TryParse(attr.Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                {
                    return result;
                }
            }

            // Also returned when the attribute exists but neither culture can parse it.
            return defaultValue;
        }

        /// <summary>
        /// Gets an integer value attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Attribute value or 0 if not found.
        /// </returns>
        public static int GetInt(XElement fieldElement, string name)
        {
            // With this overload, a missing attribute and a literal "0" both return 0.
            return GetInt(fieldElement, name, 0);
        }

        /// <summary>
        /// Gets an integer value attribute by its name or default value if not found.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>
        /// Attribute value or default value if not found.
        /// </returns>
        public static int GetInt(XElement fieldElement, string name, int defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));

            int result;
            // Uses current-culture integer parsing only, so "2.0" or a value beyond the int range
            // falls back to the default.
            if (attr != null && int.TryParse(attr.Value, out result))
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets a resources collection (field value of colleciton type) by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        /// Resource information collection.
        /// </returns>
        public static ResourceInfoCollection GetResources(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));
            if (attr != null)
            {
                return ResourceInfoCollection.Parse(attr.Value);
            }

            return null;
        }

        /// <summary>
        /// Tries the parse reference value.
        /// </summary>
        /// <param name="referenceValue">The reference value.</param>
        /// <param name="result">The result.</param>
        /// <returns>True if parsed successful. False otherwise.</returns>
        internal static bool TryParseReferenceValue(string referenceValue, out long result)
        {
            // result is 0 on every false return.
            result = 0;
            if (string.IsNullOrEmpty(referenceValue))
            {
                return false;
            }

            // Only a lowercase "0x" prefix is stripped, so "0X1F" fails the hex parse, while
            // "0x1F" gives 31.
            if (referenceValue.StartsWith("0x"))
            {
                referenceValue = referenceValue.Substring(2);
            }

            // Hex parsing rejects a sign or a value above long.MaxValue, so those return false.
            if (!long.TryParse(referenceValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a boolean value attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>
        /// Attribute value or default value if not found.
        /// </returns>
        public static bool GetBool(XElement fieldElement, string name, bool defaultValue)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));

            bool result;
            // bool.TryParse accepts "true"/"False" in any case but not "1" or "yes"; those give
            // the default.
            if (attr != null && bool.TryParse(attr.Value, out result))
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets an array attribute by its name.
        /// </summary>
        /// <param name="fieldElement">The field element.</param>
        /// <param name="name">The name.</param>
        /// <returns>Array of string values or null if not found.</returns>
        public static string[] GetArray(XElement fieldElement, string name)
        {
            if (fieldElement == null)
            {
                throw new ArgumentNullException("fieldElement");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            XAttribute attr = fieldElement.Attribute(XName.Get(name));
            if (attr != null && attr.Value != null)
            {
                // Empty entries are dropped, so "a;;b" gives {"a","b"}. An empty attribute gives
                // an empty array, while a missing one gives null.
                return attr.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            return null;
        }
    }
}
