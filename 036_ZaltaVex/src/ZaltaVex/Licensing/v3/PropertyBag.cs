/*
 * Keeps string properties by name on the shared Bag storage and round-trips them as Property
 * elements with name and value attributes inside one Properties element.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.XPath;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	sealed class PropertyBag : Bag
	{
		public PropertyBag() : base("Property") { }

		
		public string this[string name]
		{
			get { return FindValue(name) as string; }
			set { InternalSet(name, value); }
		}

		public string this[string name, params string[] inherit]
		{
			get { return FindValue(name, inherit) as string; }
		}

		internal override bool WriteXml(XmlWriter writer, SerializationContext model)
		{
			Guard.IsNotNull(writer, "writer");

			if (!HasCustomValues())
				return true;

			writer.WriteStartElement("Properties");
			foreach (DictionaryEntry item in Dictionary)
			{
				// Null values are skipped, so those names are absent after reading back.
				if (item.Value != null)
				{
					writer.WriteStartElement("Property");
					writer.WriteAttributeString("name", item.Key as string);
					writer.WriteAttributeString("value", item.Value as string);
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
			return true;
		}

		internal override bool ReadXml(XmlReader reader)
		{
			Guard.IsNotNull(reader, "reader");

			InitializeFromInternal();
			Dictionary.Clear();

			if (reader.Name != "Properties")
				return false;

			// A self-closing Properties element reads as an empty bag.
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
					if (reader.Name == "Property")
					{
						var name = reader.GetAttribute("name");
						var value = reader.GetAttribute("value");
						// Both attributes are required; a failure returns false with the earlier
						// properties already stored.
						if (name == null || value == null)
							return false;
						// Assigning through the indexer lets a repeated name overwrite the earlier
						// value.
						Dictionary[name] = value;
						reader.Read();
					}
					else
					{
						reader.Skip();
					}
					continue;
				}
				// A non-start node, normally the closing Properties tag, is consumed and reading
				// ends.
				reader.Read();
				break;
			}
			return true;
		}
	}
}
