/*
 * Keeps named string properties for a license in Bag storage and moves them to and from a
 * Properties XML element. Reads go through FindValue, and GetProperty passes its inherit names
 * along to it. Writes go through SetObject.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal sealed class PropertyBag : Bag
    {
        public PropertyBag() : base("Property") { }

        public string this[string name]
        {
            // Yields null when nothing is stored or the stored value is not a string.
            get { return FindValue(name) as string; }
            set { SetObject(name, value); }
        }

        public string GetProperty(string name, params string[] inherit) { return FindValue(name, inherit) as string; }

        internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
        {
            Guard.NotNull(writer, "writer");
            // With no custom values nothing is written, not even an empty Properties element, and
            // the write still reports success.
            if (!HasCustomValues())
                return true;

            writer.WriteStartElement("Properties");
            foreach (DictionaryEntry entry in _objects)
            {
                // Null entries are skipped, so each written Property carries both a name and a
                // value attribute.
                if (entry.Value != null)
                {
                    writer.WriteStartElement("Property");
                    writer.WriteAttributeString("name", entry.Key as string);
                    writer.WriteAttributeString("value", entry.Value as string);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            Guard.NotNull(reader, "reader");
            IsInit();
            // The bag is emptied before the element name is checked, so a read that returns false
            // leaves it empty or only partly filled.
            _objects.Clear();
            if (reader.Name != "Properties")
                return false;
            // <Properties/> is a valid empty set; reading past it leaves the reader on the next
            // node.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Property":
                            string name = reader.GetAttribute("name");
                            string value = reader.GetAttribute("value");
                            // A Property lacking either attribute aborts the read with false and
                            // keeps the entries already loaded.
                            if (name == null || value == null)
                                return false;
                            // Assigning by key means a repeated name keeps the last value seen.
                            _objects[name] = value;
                            reader.Read();
                            break;
                        default:
                            // Unknown child elements are skipped along with their content.
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    // Any non-start node here is taken as the closing Properties tag; reading past
                    // it ends the loop.
                    reader.Read();
                    break;
                }
            }
            return true;
        }
    }
}
