/*
 * Converts objects to and from XML text with XmlSerializer; the column layout is stored in this
 * form.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace Prirador.KanbanTaskManager.Helpers
{
    public static class CustomXmlSerializer
    {
        #region Public Methods

        public static T DeserializeXmlToObject<T>(string xml)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
            using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                return (T)xmlSerializer.Deserialize(reader);
            }
        }

        public static string SerializeObjectToXmlString<T>(T obj)
        {
            string builder = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            using (XmlWriter writer = XmlWriter.Create(ms))
            {
                // The runtime type is used rather than T, so a derived object serializes with its
                // own members; a null obj throws here.
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                // Bytes are decoded as UTF-8, which matches the writer's default encoding.
                builder = Encoding.UTF8.GetString(ms.ToArray());
            }
            return builder;
        }

        #endregion Public Methods
    }
}
