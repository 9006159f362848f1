/*
 * Converts between objects and strings with XmlSerializer. Deserialize reads UTF-8 text through a
 * stream into T. Serialize uses the value's runtime type, so a derived instance is written with
 * its own members, and decodes the written bytes as UTF-8.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        internal static T Deserialize<T>(string rawXml)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(rawXml)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var deserializer = new XmlSerializer(typeof(T));
                return (T)deserializer.Deserialize(reader);
            }
        }

        internal static String Serialize<T>(T toSerialize)
        {
            string result = string.Empty;

            using (var stream = new MemoryStream())
            using (var xmlWriter = XmlWriter.Create(stream))
            {

                // A null argument fails here at GetType, before anything is written.
                var xsSubmit = new XmlSerializer(toSerialize.GetType());

                xsSubmit.Serialize(xmlWriter, toSerialize);

                result = Encoding.UTF8.GetString(stream.ToArray());
            }

            return result;

        }
    }
}
