/*
 * Holds named string properties and saves them as Property elements with name and value attributes
 * inside a Properties element. Lookups go through Resolve, with the two-argument indexer passing
 * fallback names, and ReadFromXml replaces the whole contents from XML.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Xml;
    using System.Collections;

    [Serializable()]
    internal sealed class PropertyBag : Bag
    {
        public PropertyBag() : base("Property")
        {
        }

        public string this[string name]
        {
            get
            {
                return base.Resolve(name) as string;
            }
            set
            {
                SetValue(name, value);
            }
        }

        public string this[string name, params string[] inherit]
        {
            get
            {
                return base.Resolve(name, inherit) as string;
            }
        }

        internal override bool WriteToXml(XmlWriter writer, SerializationMode signing)
        {
            LicenseGuard.RequireNotNull(writer, "writer");

            writer.WriteStartElement("Properties");

            foreach (DictionaryEntry entry in di_)
            {
                // Entries with a null value are not written, so they are absent after a write and
                // a later read.
                if (entry.Value == null) continue;
                writer.WriteStartElement("Property");
                writer.WriteAttributeString("name", entry.Key as string);
                writer.WriteAttributeString("value", entry.Value as string);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

			return true;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            LicenseGuard.RequireNotNull(reader, "reader");

            EnsureWritable();
            // Contents are cleared before the element name is checked, so a false return here
            // leaves the bag empty.
            di_.Clear();

            if (reader.Name != "Properties")
                return false;

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            // Continues until end of input rather than stopping at the closing Properties tag.
            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Property":
                            {
                                string name = reader.GetAttribute("name");
                                string value = reader.GetAttribute("value");
                                // Both attributes are required; a Property missing either one ends
                                // the read with false and keeps the properties read before it.
                                if ((name == null) || (value == null))
                                    return false;

                                di_[name] = value;
                                // Moves past the Property start tag; any child elements are then
                                // met by the loop, which skips unknown ones.
                                reader.Read();
                                break;
                            }
                        default:
                            {
                                reader.Skip();
                                break;
                            }
                    }
                }
                else reader.Read();
            }

			return true;
        }
    }
}
