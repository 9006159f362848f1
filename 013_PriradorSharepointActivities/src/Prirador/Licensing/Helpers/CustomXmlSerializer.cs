/*
 * Converts objects to and from XML strings with XmlSerializer, going through UTF-8 bytes in memory
 * streams.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// The serializer is built for T. The reader skips DTDs and has no XmlResolver, so external
        /// entities are not fetched. Malformed XML, or a root element that does not match T, makes
        /// Deserialize throw InvalidOperationException.
        /// </summary>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            using (MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (StreamReader reader = new StreamReader(xmlStream, Encoding.UTF8))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                        return (T)serializer.Deserialize(xmlReader);
                }
            }
        }

        /// <summary>
        /// Uses obj's runtime type rather than T, so a derived instance is written with its own
        /// members. The stream bytes are then decoded as UTF-8.
        /// </summary>
        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string xml = string.Empty;

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream))
                {
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                    xml = Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            return xml;
        }
    }
}
