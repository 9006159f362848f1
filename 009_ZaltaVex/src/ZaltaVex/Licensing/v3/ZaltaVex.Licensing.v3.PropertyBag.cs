/*
 * Stores string properties, persisted as <Property name value> elements inside a "Properties"
 * element.
 */
using System;
using System.Collections;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class PropertyBag : Bag
	{
		public string this[string name]
		{
			get
			{
				return GetValue(name) as string;
			}
			set
			{
				SetItem(name, value);
			}
		}

		/// <summary>
		/// Returns the first non-null value among name and the inherit names, in order.
		/// </summary>
		public string this[string name, params string[] inherit]
		{
			get
			{
				return GetValue(name, inherit) as string;
			}
		}

		public PropertyBag()
			: base("Property")
		{
		}

		internal override bool WriteXml(XmlWriter writer, SyncState state)
		{
			Guard.ThrowIfNull(writer, "writer");
			if (!HasItems())
			{
				return true;
			}
			writer.WriteStartElement("Properties");
			foreach (DictionaryEntry item in Dictionary)
			{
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

		/// <summary>
		/// A Property element that lacks either attribute aborts the load with false; a repeated
		/// name overwrites the earlier value. Other elements are skipped, and the closing tag ends
		/// the loop. Values are written directly to the table, so no Changed events fire.
		/// </summary>
		internal override bool ReadXml(XmlReader r)
		{
			Guard.ThrowIfNull(r, "reader");
			EnsureWritable();
			Dictionary.Clear();
			if (r.Name != "Properties")
			{
				return false;
			}
			if (r.IsEmptyElement)
			{
				r.Read();
				return true;
			}
			r.Read();
			while (!r.EOF)
			{
				r.MoveToContent();
				if (r.IsStartElement())
				{
					if (r.Name == "Property")
					{
						string attribute = r.GetAttribute("name");
						string attribute2 = r.GetAttribute("value");
						if (attribute == null || attribute2 == null)
						{
							return false;
						}
						Dictionary[attribute] = attribute2;
						// Property elements are empty, so one Read moves past each of them.
						r.Read();
					}
					else
					{
						r.Skip();
					}
				}
				else
				{
					r.Read();
					break;
				}
			}
			return true;
		}
	}
}
