using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;

namespace Prirador.Licensing.Helpers
{

    /// <summary>
    /// Custom xml serializer.
    /// </summary>
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// Deserializes the xml to object.
        /// </summary>
        /// <returns>The xml to object.</returns>
        /// <param name="xml">xml.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            // The string is re-encoded as UTF-8 and read back as UTF-8, so an encoding named in
            // the XML declaration does not change how it is decoded.
            using (var reader = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (var sr = new StreamReader(reader, Encoding.UTF8))
                {
                    var xmlSerializer = new XmlSerializer(typeof(T));
                    T staffProfile = (T)xmlSerializer.Deserialize(sr);
                    return staffProfile;
                }
            }
        }

        /// <summary>
        /// Serializes the object to xml string.
        /// </summary>
        /// <returns>The object to xml string.</returns>
        /// <param name="obj">Object.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string result = string.Empty;
            using (var memoryStream = new MemoryStream())
            using (var xmlWriter = XmlWriter.Create(memoryStream))
            {
                // Uses the runtime type of obj rather than T, so derived types serialize their own
                // members. A null obj throws here.
                var xmlSerializer = new XmlSerializer(obj.GetType());
                xmlSerializer.Serialize(xmlWriter, obj);
                // XmlWriter.Create defaults to UTF-8 and writes a byte-order mark, which GetString
                // keeps as a leading U+FEFF in the result.
                result = Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            return result;
        }
    }
}
