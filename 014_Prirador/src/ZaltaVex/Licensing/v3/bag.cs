using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Drawing;


namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	sealed class ImageBag : Bag
	{
		public ImageBag()
			: base("Image")
		{}
		
		public Bitmap this[string name]
		{
			get { return FindValue(name) as Bitmap; }
			// Drops the cached image for the URL this name held before, so a new URL under the
			// same name is loaded fresh; if the old entry was an image, FindUrl gives null and
			// nothing is removed.
			set 
			{
				string curSrc = FindUrl(name);
				if (curSrc != null)
				{
					_externalImages.Remove(curSrc);
				}
				base.SetValue(name, value);
			}
		}

		public Bitmap this[string name, params string[] inherit]
		{ get { return FindValue(name, inherit) as Bitmap; } }

		internal override bool WriteContent(XmlWriter writer, ExportContext context)
		{
			SecurityGuard.ThrowIfNull(writer, "writer");
			// When serialization isn't wanted, nothing is written but the call still reports
			// success.
			if (!GetShouldSerialize())
			{
				return true;
			}

			writer.WriteStartElement("Images");
			foreach (DictionaryEntry entry in Dictionary)
			{
				Image img = entry.Value as Image;
				string url = entry.Value as string;
				string name = entry.Key as string;

				if (img != null || url != null)
				{
					writer.WriteStartElement("Image");
					writer.WriteAttributeString("name", name);
					if  (url != null)
					{
						writer.WriteAttributeString("url", url);
					}
					else
					{
						// Width times height only sets the starting capacity; the stream grows as
						// the PNG is written.
						using (MemoryStream strm = new MemoryStream(img.Width * img.Height))
						{
							img.Save(strm, System.Drawing.Imaging.ImageFormat.Png);
							strm.Flush();

							// The PNG bytes go into CDATA as base64, which ReadContent turns back
							// into bytes with FromBase64String.
							string data = Convert.ToBase64String(strm.ToArray());
							writer.WriteCData(data);
						}
					}
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();

			return true;
		}

		internal override bool ReadContent(XmlReader reader)
		{
			SecurityGuard.ThrowIfNull(reader, "reader");
			ResetDirty();
			Dictionary.Clear();

			if (reader.Name != "Images")
			{
				return false;
			}

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			// Steps from the Images start tag to its first child; the loop stops at the first node
			// that isn't a start element, normally the end tag, which the Read before the break
			// consumes.
			reader.Read();
			while (!reader.EOF)
			{
				reader.MoveToContent();
				if (reader.IsStartElement())
				{
					if (reader.Name == "Image")
					{
						string name = reader.GetAttribute("name");
						if (name == null)
						{
							return false;
						}
						name = name.Trim();
						string url = reader.GetAttribute("url");
						if (url != null)
						{
							// Hashtable.Add throws on a duplicate name, while PropertyBag
							// overwrites duplicates.
							Dictionary.Add(name, url);
							reader.Read();
						}
						else
						{
							if (reader.IsEmptyElement)
							{
								return false;
							}
							// The first Read enters the element, ReadString collects its text or
							// CDATA, and the second Read moves past the end tag.
							reader.Read();
							byte[] rawData = Convert.FromBase64String(reader.ReadString());
							reader.Read();

							// The stream stays open for the life of the image, as Image.FromStream requires.
							MemoryStream strm = new MemoryStream(rawData);
							{
								Image img = Image.FromStream(strm);
								Dictionary.Add(name, img);
							}
						}
					}
					else
					{
						reader.Skip();
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}

		Hashtable _externalImages = new Hashtable();

		public void SetImage(string key, string value)
		{ base.SetValue(key, value); }

		protected override object FindValue(string name, params string [] inherit)
		{
			// Whatever is stored ends in an "as Bitmap" cast, so an entry that isn't a Bitmap
			// counts as missing and the next inherit name is tried.
			object val = GetExternalImageSource(Dictionary[name]);
			if (val != null)
			{
				return val;
			}

			if (inherit != null && inherit.Length > 0)
			{
				foreach (string iName in inherit)
				{
					val = GetExternalImageSource(Dictionary[iName]);
					if (val != null)
					{
						return val;
					}
				}
			}

			return null;
		}

		object GetExternalImageSource(object val)
		{
			string imgSrc = val as string;
			if (imgSrc != null)
			{
				val = _externalImages[imgSrc];
				if (val == null)
				{
					val = ResourceLoader.GetImageDataFromURL(imgSrc);

					if (!imgSrc.StartsWith("licres://"))
					{
						if (val == null)
						{
							// A failed load caches a placeholder, so that URL isn't requested
							// again; the placeholder fails the Bitmap cast and the lookup yields
							// null.
							_externalImages[imgSrc] = new object();
						}
						else
						{
							_externalImages[imgSrc] = val;
						}
					}
				}
			}
			return val as System.Drawing.Bitmap;
		}

		/// <summary>
		/// Stops at the first non-null entry even when it holds an image: with an image under name
		/// and a URL under an inherit name, the result is null.
		/// </summary>
		public string FindUrl(string name, params string[] inherit)
		{
			object val = Dictionary[name];
			if (val != null)
			{
				return val as string;
			}

			if (inherit != null && inherit.Length > 0)
			{
				foreach (string iName in inherit)
				{
					val = Dictionary[iName];
					if (val != null)
					{
						return val as string;
					}
				}
			}

			return null;
		}
	}

	[Serializable]
	sealed class PropertyBag : Bag
	{
		public PropertyBag()
			: base("Property")
		{}
		public string this[string name]
		{
			get { return FindValue(name) as string; }
			set { base.SetValue(name, value); }
		}

		public string this[string name, params string[] inherit]
		{ get { return FindValue(name, inherit) as string; } }

		internal override bool WriteContent(XmlWriter writer, ExportContext context)
		{
			SecurityGuard.ThrowIfNull(writer, "writer");
			if (!GetShouldSerialize())
			{
				return true;
			}

            writer.WriteStartElement("Properties");
			foreach (DictionaryEntry entry in Dictionary)
			{
				// Entries with a null value are left out, because ReadContent rejects a Property
				// that has no value attribute.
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

		internal override bool ReadContent(XmlReader reader)
		{
			SecurityGuard.ThrowIfNull(reader, "reader");
			ResetDirty();
			Dictionary.Clear();

			if (reader.Name != "Properties")
			{
				return false;
			}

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
						string name = reader.GetAttribute("name");
						string val = reader.GetAttribute("value");
						// A missing name or value aborts the whole read, not just this entry.
						if (name == null || val == null)
						{
							return false;
						}
						Dictionary[name] = val;
						reader.Read();
					}
					else
					{
						reader.Skip();
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
	}
}
