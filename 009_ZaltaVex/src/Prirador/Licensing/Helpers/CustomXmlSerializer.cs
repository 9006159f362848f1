/*
 * Converts between objects and XML strings with XmlSerializer, in both directions, passing the
 * data through an in-memory UTF-8 byte buffer.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// The string is encoded to UTF-8 bytes and read back through a UTF-8 reader, so the
        /// serializer sees the same text; T must be a type that XmlSerializer can handle.
        /// </summary>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (var sr = new StreamReader(ms, Encoding.UTF8))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(T));
                    return (T)ser.Deserialize(sr);
                }
            }
        }

        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string xmlOutput = string.Empty;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memoryStream))
                {
                    // This uses the runtime type of obj rather than T, so derived types are
                    // written with their own members; a null obj throws here.
                    XmlSerializer serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(writer, obj);
                    xmlOutput = Encoding.UTF8.GetString(memoryStream.ToArray());
                    return xmlOutput;
                }
            }
        }
    }
}
