/*
 * Two stateless static helpers. One reads and writes named string properties on the local
 * SharePoint farm through PersistedStorage. The other turns XML text into an object of a given
 * type and turns an object back into XML text. Each call builds a new XmlSerializer over an
 * in-memory UTF-8 stream, so no order of calls is needed.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Static class for read and write properties to SharePoint farm
    /// </summary>
    public static class SPFarmUtility
    {
        /// <summary>
        /// Read property from SharePoint farm
        /// </summary>
        /// <param name="key">Property name</param>
        /// <returns>Property value</returns>
        public static string GetSPFarmProperty(string key)
        {
            return PersistedStorage.GetStringFromProperty(SPFarm.Local, key);
        }

        /// <summary>
        /// Write new property to SharePoint farm, or update existing one
        /// </summary>
        /// <param name="key">Property name</param>
        /// <param name="value">Property value</param>
        public static void AddSPFarmProperty(string key, string value)
        {
            PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, key, value);
        }
    }

    /// <summary>
    /// Static class for XML serialization/deserialization
    /// </summary>
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// Convert xml string to object of type T
        /// </summary>
        /// <param name="xml">Xml string</param>
        /// <returns>Object of type T</returns>
        public static T DeserializeXmlToObject<T>(string xml)
        {
            // The string is encoded to UTF-8 bytes and read back through a UTF-8 reader, so
            // non-ASCII characters survive the round trip.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Convert object of type T to xml string
        /// </summary>
        /// <typeparam name="T">Any type</typeparam>
        /// <param name="obj">Object of type T</param>
        /// <returns>Xml string</returns>
        public static string SerializeObjectToXmlString<T>(T obj)
        {
            var xmlString = string.Empty;
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream))
                {
                    // The serializer is built from the runtime type of obj, not from T. A derived
                    // instance passed as its base type therefore writes its own members, and a
                    // null obj throws here.
                    var serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(writer, obj);
                    // The stream holds what the XmlWriter wrote, and the writer encodes as UTF-8
                    // by default, so the bytes are decoded with the same encoding.
                    xmlString = Encoding.UTF8.GetString(stream.ToArray());
                }
            }

            return xmlString;
        }
    }
}
