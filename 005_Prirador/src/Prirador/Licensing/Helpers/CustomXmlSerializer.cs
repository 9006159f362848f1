/*
 * Converts between objects and XML strings with XmlSerializer, passing through an in-memory UTF-8
 * byte buffer in both directions. Deserialization builds the serializer from the static type
 * argument. Serialization builds it from the runtime type of the passed object, so a derived
 * instance is written as its own type. The two methods share no state.
 */
using System.Linq;
using System.Text;
using System.IO;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// Deserializes the XML STRING to OBJECT.
        /// </summary>
        /// <param name="xml">The XML.</param>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            // The string is encoded to UTF-8 bytes and read back through a UTF-8 reader, so any
            // character in the input survives the round trip to the serializer.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    T deserializeObj = (T)serializer.Deserialize(reader);
                    return deserializeObj;
                }
            }
        }
        /// <summary>
        /// Serializes the OBJECT to XML STRING.
        /// </summary>
        /// <param name="obj">The OBJECT.</param>
        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string str = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                // XmlWriter.Create with default settings writes encoded bytes into the memory
                // stream, and those bytes are then decoded back to a string as UTF-8.
                using (System.Xml.XmlWriter xmlwriter = System.Xml.XmlWriter.Create(stream))
                {
                    // obj.GetType() is called on the argument itself, so a null obj throws
                    // NullReferenceException before anything is written.
                    System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(obj.GetType());
                    ser.Serialize(xmlwriter, obj);
                    str = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            return str;
        }
    }
}
