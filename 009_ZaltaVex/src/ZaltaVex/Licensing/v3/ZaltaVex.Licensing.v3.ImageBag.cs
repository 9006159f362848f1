using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class ImageBag : Bag
	{
		/// <summary>
		/// Maps a URL to a Bitmap, or to a plain object that marks a failed load; the object casts
		/// to null in GetImage.
		/// </summary>
		private Hashtable _externalImages = new Hashtable();

		public Bitmap this[string name]
		{
			get
			{
				return GetValue(name) as Bitmap;
			}
			set
			{
				// Drops the cache entry for the URL previously stored under this name before the
				// entry is replaced.
				string text = GetUrl(name);
				if (text != null)
				{
					_externalImages.Remove(text);
				}
				SetItem(name, value);
			}
		}

		public Bitmap this[string name, params string[] inherit]
		{
			get
			{
				return GetValue(name, inherit) as Bitmap;
			}
		}

		public ImageBag()
			: base("Image")
		{
		}

		internal override bool WriteXml(XmlWriter writer, SyncState state)
		{
			Guard.ThrowIfNull(writer, "writer");
			if (!HasItems())
			{
				return true;
			}
			writer.WriteStartElement("Images");
			foreach (DictionaryEntry item in Dictionary)
			{
				Image image = item.Value as Image;
				string text = item.Value as string;
				string text2 = item.Key as string;
				if (image == null && text == null)
				{
					continue;
				}
				writer.WriteStartElement("Image");
				writer.WriteAttributeString("name", text2);
				if (text != null)
				{
					writer.WriteAttributeString("url", text);
				}
				else
				{
					// The Width × Height product only sets the stream's initial capacity.
					using (MemoryStream memoryStream = new MemoryStream(image.Width * image.Height))
					{
						image.Save(memoryStream, ImageFormat.Png);
						memoryStream.Flush();
						string text3 = Convert.ToBase64String(memoryStream.ToArray());
						writer.WriteCData(text3);
					}
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			return true;
		}

		internal override bool ReadXml(XmlReader r)
		{
			Guard.ThrowIfNull(r, "reader");
			EnsureWritable();
			Dictionary.Clear();
			if (r.Name != "Images")
			{
				return false;
			}
			// An empty <Images/> element loads no images.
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
					if (r.Name == "Image")
					{
						// An Image element without a name aborts the load with false.
						string attribute = r.GetAttribute("name");
						if (attribute == null)
						{
							return false;
						}
						attribute = attribute.Trim();
						string attribute2 = r.GetAttribute("url");
						if (attribute2 != null)
						{
							// Add throws on a duplicate name, using case-insensitive comparison,
							// where PropertyBag would overwrite.
							Dictionary.Add(attribute, attribute2);
							r.Read();
							continue;
						}
						if (r.IsEmptyElement)
						{
							return false;
						}
						// Moves into the element content; ReadString reads the base64 text and the
						// next Read consumes the end tag.
						r.Read();
						byte[] buffer = Convert.FromBase64String(r.ReadString());
						r.Read();
						using (MemoryStream stream = new MemoryStream(buffer))
						using (Image loaded = Image.FromStream(stream))
						{
							// Copying into a new Bitmap detaches it from the stream, because GDI+
							// needs the source stream for as long as an image made by
							// Image.FromStream is alive; the stream and the loaded image can then
							// be disposed.
							Image value = new Bitmap(loaded);
							Dictionary.Add(attribute, value);
							continue;
						}
					}
					r.Skip();
				}
				else
				{
					// A non-start node here is the closing </Images>, so consume it and stop.
					r.Read();
					break;
				}
			}
			return true;
		}

		public void SetUrl(string name, string url)
		{
			SetItem(name, url);
		}

		/// <summary>
		/// Same lookup order as the base class, except each stored value is resolved through
		/// GetImage so URL entries return their loaded Bitmap.
		/// </summary>
		protected override object GetValue(string name, params string[] inherit)
		{
			object obj = GetImage(Dictionary[name]);
			if (obj == null && inherit != null)
			{
				foreach (string name2 in inherit)
				{
					obj = GetImage(Dictionary[name2]);
					if (obj != null)
					{
						break;
					}
				}
			}
			return obj;
		}

		private object GetImage(object val)
		{
			string text = val as string;
			if (text != null)
			{
				val = _externalImages[text];
				if (val == null)
				{
					val = RuntimeInfo.GetImageFromUri(text);
					if (!text.StartsWith("licres://"))
					{
						if (val == null)
						{
							_externalImages[text] = new object();
						}
						else
						{
							_externalImages[text] = val;
						}
					}
				}
			}
			return val as Bitmap;
		}

		/// <summary>
		/// Returns the stored URL for the first set name, or null when that entry holds a Bitmap or
		/// nothing is set.
		/// </summary>
		public string GetUrl(string name, params string[] inherit)
		{
			object obj = Dictionary[name];
			if (obj == null && inherit != null)
			{
				foreach (string name2 in inherit)
				{
					obj = Dictionary[name2];
					if (obj != null)
					{
						break;
					}
				}
			}
			return obj as string;
		}
	}
}
