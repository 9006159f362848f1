/*
 * Converts objects to and from XML text with XmlSerializer. Each call builds its own serializer
 * and in-memory stream, so the two methods share no state.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// Encodes the string as UTF-8 bytes and reads them back through a UTF-8 reader, so the
        /// text reaches the serializer unchanged. The result is cast to T.
        /// </summary>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (StreamReader reader = new StreamReader(inputStream, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        public static string SerializeObjectToXmlString<T>(T obj)
        {
            var xmlString = string.Empty;
            using (var ms = new MemoryStream())
            {
                using (var xmlWriter = System.Xml.XmlWriter.Create(ms))
                {
                    // Uses the runtime type rather than T, so a derived object is written with its
                    // own members; a null obj throws here.
                    var xmlSerializer = new XmlSerializer(obj.GetType());
                    xmlSerializer.Serialize(xmlWriter, obj);
                    xmlString = Encoding.UTF8.GetString(ms.ToArray());
                }
            }

            return xmlString;
        }
    }
}
