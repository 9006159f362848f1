/*
 * Round-trips objects through XML text with XmlSerializer, routing strings through UTF-8 byte
 * streams in both directions.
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
            using (MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (var reader = new StreamReader(mem, Encoding.UTF8))
                {
                    // A new serializer is built on every call, keyed on the static type T.
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string outString = string.Empty;

            using (MemoryStream memStm = new MemoryStream())
            {
                using (var xmlWriter = XmlWriter.Create(memStm))
                {
                    // Uses the runtime type of obj, so a null obj throws NullReferenceException,
                    // and a derived instance serializes with its own root element.
                    new XmlSerializer(obj.GetType()).Serialize(xmlWriter, obj);
                    outString = Encoding.UTF8.GetString(memStm.ToArray());
                    return outString;
                }
            }
        }
    }
}
