/*
 * Converts objects to and from XML strings with XmlSerializer. Reading encodes the string as UTF-8
 * bytes and reads them back through a UTF-8 StreamReader. Writing serializes into a memory stream
 * and decodes its bytes as UTF-8. Each call builds its own serializer, so no state is shared
 * between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        public static T DeserializeXmlToObject<T>(String xml)
        {
            // The string is turned into UTF-8 bytes and read back with the same encoding, so the
            // characters reach the serializer unchanged.
            using (var sr = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (var sr2 = new StreamReader(sr, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));

                    var res = (T)serializer.Deserialize(sr2);

                    return res;
                }
            }
        }

        public static String SerializeObjectToXmlString<T>(T obj)
        {
            String str = String.Empty;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream))
                {
                    // The serializer is built from the runtime type of obj rather than T, so a
                    // derived instance writes its own members; a null obj throws before anything
                    // is written.
                    XmlSerializer serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(xmlWriter, obj);
                    str = Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }

            return str;
        }
    }
}
