/*
 * Keeps named string properties in the base bag's dictionary and stores them as a Properties
 * element with one Property child per entry, carrying name and value attributes. ReadFromXml
 * expects the reader to be on the Properties element.
 */
using ConnectionState = ZaltaVex.Licensing.v3.LicenseSaveType;
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{

[Serializable]
public sealed class PropertyBag : Bag
{
	public PropertyBag() : base("Property")
	{
	}
	
	public string this[string name]
	{
		get
		{
			return this.GetCore(name) as string;
		}
		set
		{
			this.SetCore(name, value);
		}
	}
	
	public string this[string name, params string[] inherit]
	{
		get
		{
			return this.GetCore(name, inherit) as string;
		}
	}
	
	internal override bool WriteToXml(XmlWriter writer, ConnectionState view)
	{
		Check.NotNull(writer, "writer");
		
		// When nothing needs serializing, it returns true and writes no element.
		if (!this.GetNeedsSerialized())
			return true;
		
		writer.WriteStartElement("Properties");
		
		foreach (System.Collections.DictionaryEntry s in this.Dictionary)
		{
			// Null values are dropped, so those keys are absent after reading back.
			if (s.Value == null)
				continue;
			
			writer.WriteStartElement("Property");
			writer.WriteAttributeString("name", s.Key as string);
			writer.WriteAttributeString("value", s.Value as string);
			
			writer.WriteEndElement();
		}
		
		writer.WriteEndElement();
		
		return true;
	}
	
	internal override bool ReadFromXml(XmlReader reader)
	{
		Check.NotNull(reader, "reader");
		
		// Both clears run before the name check, so a mismatch still empties the bag.
		this.Clear();
		this.Dictionary.Clear();
		
		if (reader.Name != "Properties")
			return false;
		
		// An empty element has no end tag to consume.
		if (reader.IsEmptyElement)
		{
			reader.Read();
			return true;
		}
	
		reader.Read();
		
		for (;;)
		{
			if (reader.EOF)
				break;
			
			reader.MoveToContent();
			
			if (reader.IsStartElement())
			{
				string elem = reader.Name;
				
				if (elem == "Property")
				{
					string name = reader.GetAttribute("name");
					string val = reader.GetAttribute("value");
					
					// Entries read so far are kept.
					if (name == null || val == null)
						return false;
					
					// A repeated name overwrites the earlier value.
					this.Dictionary[name] = val;
					reader.Read();
					continue;
				}
			}
			else
			{
				// The first non-start node, normally the closing tag, is consumed and ends the
				// read.
				reader.Read();
				break;
			}
			
			// Other start elements are skipped along with their content.
			reader.Skip();
		}
		
		return true;
	}

}

}
