namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Prirador.SharePoint.GanttView;

    /// <summary>
    /// Written from its callers (NewTaskWindow, 056's SPSerializationHelpers): reading a list field's
    /// schema element and a row's attributes.
    /// </summary>
    internal static class XmlExtensions
    {
        /// <summary>The attribute as a T, or the default when it is missing or does not convert.</summary>
        public static T GetAttributeValueChecked<T>(this XElement element, string name, T defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
                return defaultValue;
            try
            {
                return (T)Convert.ChangeType(attribute.Value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>A Customization property of the field, or an empty string.</summary>
        public static string GetPropertyValueChecked(this XElement element, string name)
        {
            XElement value = element.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='" + name + "']/Value");
            return value != null ? value.Value : string.Empty;
        }

        /// <summary>The content types the field is shown for (null: all).</summary>
        public static string[] GetArrayOfPropertyContentTypes(this XElement element)
        {
            return XmlUtils.GetArray(element, "_VContantTypes");
        }

        public static string GetSPValue(this XElement element, string name)
        {
            return XmlUtils.GetString(element, name);
        }
    }
}
