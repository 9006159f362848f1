/*
 * Converts between objects and XML strings with XmlSerializer, using UTF-8 in both directions.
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
        /// <summary>
        /// Deserialize custom XML to Object
        /// </summary>
        /// <typeparam name="T">Object</typeparam>
        /// <param name="xml">string xml</param>
        /// <returns>T object</returns>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            // The string becomes UTF-8 bytes read back through a UTF-8 reader; malformed XML or a
            // root element that does not fit T makes Deserialize throw InvalidOperationException.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(sr);
                }
            }
        }

        /// <summary>
        /// Serialize objects to custom XML
        /// </summary>
        /// <typeparam name="T">Object</typeparam>
        /// <param name="obj">The object to be Serialized</param>
        /// <returns>String</returns>
        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string res = string.Empty;

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(ms))
                {
                    // The serializer is built from the runtime type, so a derived instance is
                    // written with its own members; a null obj throws before anything is written.
                    XmlSerializer xs = new XmlSerializer(obj.GetType());
                    xs.Serialize(xmlWriter, obj);
                    res = UnicodeEncoding.UTF8.GetString(ms.ToArray());
                }
            }

            return res;
        }
    }
}
