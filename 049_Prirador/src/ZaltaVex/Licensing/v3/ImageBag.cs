#region using directives

using System;
using System.Collections;
using System.Drawing;
using System.Xml;
using System.IO;

#endregion using directives

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class ImageBag : Bag {
		public ImageBag() : base("Image") {
		}

		[System.Runtime.CompilerServices.IndexerName("ImageItems")]
		public Bitmap this[string name] {
			get {
				return FindValue(name) as Bitmap;
			}

			set {
				// any time we set the image, we make it local
				string resUri = FindUrl(name);
				if (resUri != null) _externalImages.Remove(resUri);
				SetItem(name, value);
			}
		}

		public Bitmap GetImage(string name, params string[] inherit) {
			return FindValue(name, inherit) as Bitmap;
		}

		#region XmlReadWrite
		internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing) {
			ArgumentGuard.NotNull(writer, "writer");
			if (!HasItems()) return true;
			writer.WriteStartElement("Images");
			foreach (DictionaryEntry entry in this.Items) {
				Image val1 = entry.Value as Image;
				string val2 = entry.Value as string;
				string key = entry.Key as string;
				if (val1 == null && val2 == null) continue;
				writer.WriteStartElement("Image");
				writer.WriteAttributeString("name", key);
				if (val2 != null) writer.WriteAttributeString("url", val2);
				else {
					// Width times height is only the starting capacity; the stream grows as
					// needed.
					using (MemoryStream mem = new MemoryStream(val1.Width * val1.Height)) {
						val1.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
						mem.Flush();
						string dataString = System.Convert.ToBase64String(mem.ToArray());
						// Embedded images are written as base64 PNG inside CDATA, and linked
						// images as a url attribute. ReadFromXml expects the same shape.
						writer.WriteCData(dataString);
					}
				}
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

			if (reader.Name != "Images") return false;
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
				switch (reader.Name) {
					case "Image":
						string name = reader.GetAttribute("name");
						// Returning false here leaves the reader inside the element and the bag
						// partly filled.
						if (name == null) return false;
						name = name.Trim();
						string url = reader.GetAttribute("url");
						if (url != null) {
							// Add throws if the same name appears twice in the XML.
							Items.Add(name, url);
							reader.Read();
							break;
						}
						if (reader.IsEmptyElement) return false;

						// move the reader off of the current node and its attributes
						reader.Read();
						byte[] data = System.Convert.FromBase64String(reader.ReadString());
						// move the reader to the end of the current node
						reader.Read();
						using (MemoryStream mem = new MemoryStream(data)) {
							// The stream is disposed right after FromStream; GDI+ may need the
							// stream for the image's lifetime, so the image is copied.
							using (Image img = System.Drawing.Image.FromStream(mem))
								Items.Add(name, new Bitmap(img));
						}
						break;
					default:
						reader.Skip();
						break;
				}
			}
			reader.Read();
			return true;
		}
		#endregion

		#region External Loading
		private Hashtable _externalImages = new Hashtable();
		public void AddUrl(string name, string url) {
			this.SetItem(name, url);
		}

		/// <summary>
		/// Entries may hold either a Bitmap or a URL string. URLs are resolved lazily, and a URL
		/// that does not resolve to a Bitmap yields null.
		/// </summary>
		protected override object FindValue(string name, params string[] inherit) {
			object val = LoadExternal(Items[name]);
			if (val != null) return val;
			if (inherit == null) return null;
			foreach (string parent in inherit) {
				if (val == null) val = LoadExternal(Items[parent]);
				if (val != null) return val;
			}
			return null;
		}

		private object LoadExternal(object val) {
			string url = val as string;
			if (url != null) {
				val = _externalImages[url];
				if (val == null) {
					val = ConfigValueParser.ResolveResource(url);
					if (!url.StartsWith("licres://")) {
						if (val == null)
							// We don't want to try to load it more than once
							_externalImages[url] = new object();
						else
							_externalImages[url] = val;
					}
				}
			}
			return val as Bitmap;
		}

		/// <summary>
		/// Returns null when the first found entry is an image rather than a URL; later parents are
		/// not checked.
		/// </summary>
		public string FindUrl(string name, params string[] inherit) {
			object val = Items[name];
			if (val != null) return val as string;
			if (inherit == null) return null;
			foreach (string parent in inherit) {
				if (val == null && inherit != null && inherit.Length > 0) val = Items[parent];
				if (val != null) return val as string;
			}
			return null;
		}
		#endregion External Loading
	}
}
