/*
 * A Dictionary that XmlSerializer can read and write, used by the counter storage. The root
 * element is "dictionary", and each entry is an item element holding a key and a value element.
 * Keys and values each go through their own XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace Prirador.CustomMask
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region IXmlSerializable implementation
        /// <summary>
        /// Returning null is the usual value for IXmlSerializable; no schema is provided.
        /// </summary>
        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Entries are added to whatever the dictionary already holds, and base.Add throws on a
        /// duplicate key.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Must be read before Read moves the reader past the start tag. An empty dictionary
            // element has no end tag to consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty) return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                base.Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace, so the loop test sees either the next item or the closing
                // dictionary tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Only items are written here; XmlSerializer writes the enclosing dictionary element. A
        /// string-to-int entry looks like
        /// &lt;item&gt;&lt;key&gt;&lt;string&gt;INV1&lt;/string&gt;&lt;/key&gt;&lt;value&gt;&lt;int&gt;8&lt;/int&gt;&lt;/value&gt;&lt;/item&gt;.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
