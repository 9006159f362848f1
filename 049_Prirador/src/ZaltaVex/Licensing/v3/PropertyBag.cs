/*
 * Keeps string properties in the case-insensitive base table and writes them as Property elements,
 * each with name and value attributes, inside one Properties element. Reading replaces all items
 * and expects the reader on the Properties start element. It returns false for a different element
 * or for a Property missing either attribute, and on success leaves the reader past the closing
 * tag.
 */
#region using directives

using System;
using System.Collections;
using System.Xml;

#endregion using directives

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class PropertyBag : Bag {
		public PropertyBag() : base("Property") {
		}

		[System.Runtime.CompilerServices.IndexerName("PropertyItems")]
		public string this[string name] {
			get {
				// Returns null for a missing name or a value that is not a string.
				return FindValue(name) as string;
			}

			set {
				SetItem(name, value);
			}
		}

		public string GetProperty(string name, params string[] inherit) {
			return FindValue(name, inherit) as string;
		}

		#region ReadWriteXml
		internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing) {
			ArgumentGuard.NotNull(writer, "writer");
			if (!HasItems()) return true;
			writer.WriteStartElement("Properties");

			foreach (DictionaryEntry entry in this.Items) {
				// SetItem removes keys set to null, so only entries added to Items directly can be
				// null here.
				if (entry.Value == null) continue;
				writer.WriteStartElement("Property");
				writer.WriteAttributeString("name", entry.Key as string);
				writer.WriteAttributeString("value", entry.Value as string);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			return true;
		}

		internal override bool ReadFromXml(XmlReader reader) {
			ArgumentGuard.NotNull(reader, "reader");
			ThrowIfReadOnly();
			// We clear ours and use new ones
			Items.Clear();

			if (reader.Name != "Properties") return false;
			if (reader.IsEmptyElement) {
				// move the reader off of the current node
				reader.Read();
				return true;
			}

			// move the reader off of the current node
			reader.Read();
			while (!reader.EOF) {
				reader.MoveToContent();
				if (!reader.IsStartElement()) {break;}
				// Elements other than Property are skipped along with their content, so unknown
				// children don't stop the read.
				switch (reader.Name) {
					case "Property":
						string name = reader.GetAttribute("name");
						// No name? Xml is incorrect
						if (name == null) return false;
						string val = reader.GetAttribute("value");
						// No value? Xml is incorrect
						if (val == null) return false;
						// A repeated name, compared without case, overwrites the earlier value, so
						// the later one wins.
						Items[name] = val;
						reader.Read();
						break;
					default:
						reader.Skip();
						break;
				}
			}
			// Consumes the closing Properties tag that ended the loop.
			reader.Read();
			return true;
		}
		#endregion
	}
}
