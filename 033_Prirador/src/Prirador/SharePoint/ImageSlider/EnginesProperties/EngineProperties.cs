using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace Prirador.SharePoint.ImageSlider.EnginesProperties
{
    /// <summary>
    /// Class is abstract, there should be one derived class for each engine
    /// </summary>
    [Serializable]
    public abstract class EngineProperties
    {
        /// <summary>
        /// Serializes an EngineProperties instance to an XML string
        /// </summary>
        /// <typeparam name="T">EngineProperties derived class specific for each engine</typeparam>
        /// <param name="engineProperties">EngineProperties instance</param>
        /// <returns>XML string, or an empty string for null</returns>
        public static string PropToString<T>(T engineProperties) where T : class
        {
            // Null serializes to an empty string, which PropFromString turns back into a default
            // instance.
            if (engineProperties == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // Uses the runtime type, so a derived instance passed as its base type still
            // serializes its own properties.
            XmlSerializer ser = new XmlSerializer(engineProperties.GetType());

            using (StringWriter writer = new StringWriter(sb))
            {
                // StringWriter writes a UTF-16 encoding declaration into the XML header.
                ser.Serialize(writer, engineProperties);
            }

            return sb.ToString();
        }
        /// <summary>
        /// An empty or null string yields a fresh instance carrying the class's field defaults.
        /// </summary>
        public static T PropFromString<T>(string engineProperties) where T : class, new()
        {
            if (String.IsNullOrEmpty(engineProperties))
            {
                return new T();
            }

            XmlSerializer ser = new XmlSerializer(typeof(T));
            // The type comes from T, so it must match the stored XML's root element or Deserialize
            // throws. The as cast never yields null for a matching T.
            return ser.Deserialize(new StringReader(engineProperties)) as T;
        }
    }
}
