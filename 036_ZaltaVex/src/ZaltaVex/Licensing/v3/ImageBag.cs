/*
 * Stores named images either as Bitmaps or as URL strings that are resolved lazily through
 * LicenseEnvironment.GetImage. FindValue and GetInternalImageFromUrl do the resolving and cache
 * results per URL in _externalImages, and the setter evicts the cached entry for the URL it
 * replaces. WriteXml and ReadXml round-trip entries as Image elements that carry either a url
 * attribute or PNG bytes in base64 CDATA.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	sealed class ImageBag : Bag
	{
		public ImageBag() : base("Image") { }

		/// <summary>
		/// Maps a URL to its loaded Bitmap, or to a plain object marking a URL that failed to load
		/// so that it is not fetched again.
		/// </summary>
		Hashtable _externalImages = new Hashtable();

		public Bitmap this[string name]
		{
			get
			{
				return FindValue(name) as Bitmap;
			}
			set
			{
				// Looks only at this name's own entry; a Bitmap entry yields null, so nothing is
				// evicted.
				var externalUrl = GetUrl(name);
				if (externalUrl != null)
					_externalImages.Remove(externalUrl);
				InternalSet(name, value);
			}
		}

		public Bitmap this[string name, params string[] inherit]
		{
			get { return FindValue(name, inherit) as Bitmap; }
		}

		internal override bool WriteXml(XmlWriter writer, SerializationContext model)
		{
			Guard.IsNotNull(writer, "writer");

			if (!HasCustomValues())
				return true;

			writer.WriteStartElement("Images");
			foreach (DictionaryEntry item in Dictionary)
			{
				Image image = item.Value as Image;
				var imageUrl = item.Value as string;
				var name = item.Key as string;
				if (image == null && imageUrl == null)
					continue;

				writer.WriteStartElement("Image");
				writer.WriteAttributeString("name", name);
				if (imageUrl != null)
				{
					writer.WriteAttributeString("url", imageUrl);
				}
				else
				{
					// Width times height is only the initial capacity; the stream grows as the PNG
					// is written.
					using (var ms = new MemoryStream(image.Width * image.Height))
					{
						image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
						ms.Flush();
						var base64 = Convert.ToBase64String(ms.ToArray());
						writer.WriteCData(base64);
					}
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			return true;
		}

		internal override bool ReadXml(XmlReader reader)
		{
			Guard.IsNotNull(reader, "reader");

			InitializeFromInternal();
			Dictionary.Clear();

			if (reader.Name != "Images")
				return false;

			// A self-closing Images element means no images, and the reader is moved past it.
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
					if (reader.Name == "Image")
					{
						var name = reader.GetAttribute("name");
						// An Image without a name stops reading and returns false, keeping the
						// images read so far.
						if (name == null)
							return false;
						name = name.Trim();
						var url = reader.GetAttribute("url");
						if (url != null)
						{
							// url
							Dictionary.Add(name, url);
							reader.Read();
						}
						else
						{
							// An Image with neither a url attribute nor content is rejected.
							if (reader.IsEmptyElement)
								return false;
							reader.Read(); // move to CDATA
							// base64
							var data = Convert.FromBase64String(reader.ReadString());

							reader.Read(); // move to next element
							
							using (var ms = new MemoryStream(data))
							{	
								// The image is copied, so it outlives the stream that is disposed right after.
								using (var loaded = Image.FromStream(ms))
									Dictionary.Add(name, new Bitmap(loaded));
							}
						}
					}
					else
					{
						reader.Skip();
					}
					continue;
				}
				// Reached on a non-start node such as the closing Images tag; reads past it and
				// ends the loop.
				reader.Read();
				break;
			}
			return true;
		}

		public void SetImageUrl(string name, string url)
		{
			InternalSet(name, url);
		}

		/// <summary>
		/// Tries name first, then each inherit name in order, returning the first entry that
		/// resolves to a Bitmap; a URL that fails to load falls through to the next name.
		/// </summary>
		protected override object FindValue(string name, params string[] inherit)
		{
			object v = GetInternalImageFromUrl(Dictionary[name]);
			if (v != null)
				return v;
			if (inherit != null && inherit.Length > 0)
			{
				foreach (var n in inherit)
				{
					v = GetInternalImageFromUrl(Dictionary[n]);
					if (v != null)
						return v;
				}
			}
			return null;
		}

		private object GetInternalImageFromUrl(object v)
		{
			var url = v as string;
			if (url != null)
			{
				v = _externalImages[url];
				if (v == null)
				{
					v = LicenseEnvironment.GetImage(url);
					if (!url.StartsWith("licres://"))
					{
						if (v == null)
							_externalImages[url] = new object(); // mark missing
						else
							_externalImages[url] = v;
					}
				}
			}
			// The missing marker and any non-image value come back as null here.
			return v as Bitmap;
		}

		/// <summary>
		/// Returns the first non-null entry as a URL; if that entry is a Bitmap the result is null
		/// without checking later names.
		/// </summary>
		public string GetUrl(string name, params string[] inherit)
		{
			object v = Dictionary[name];
			if (v != null)
				return v as string;
			if (inherit != null && inherit.Length > 0)
			{
				foreach (var n in inherit)
				{
					v = Dictionary[n];
					if (v != null)
						return v as string;
				}
			}
			return null;
		}
	}
}
