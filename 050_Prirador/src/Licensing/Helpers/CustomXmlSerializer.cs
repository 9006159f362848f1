/*
 * Round-trips objects to and from XML strings with XmlSerializer. In both directions the data
 * passes through an in-memory byte buffer that is encoded as UTF-8.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        public static T DeserializeXmlToObject<T>(string xml)
        {
            // The string is re-encoded to UTF-8 bytes and read back through a UTF-8 StreamReader,
            // so the serializer sees the same characters it was given; malformed XML or a root
            // that does not match T surfaces as the serializer's InvalidOperationException.
            byte[] byteArray = Encoding.UTF8.GetBytes(xml);

            using (MemoryStream stream = new MemoryStream(byteArray))
            {
                using (StreamReader inStream = new StreamReader(stream, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(inStream);
                }
            }
        }

        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string result = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream))
                {
                    // The serializer is built from the runtime type rather than T, so an object
                    // passed as a base type is written with its own members.
                    var serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(writer, obj);

                    result = Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            return result;
        }
    }
}
