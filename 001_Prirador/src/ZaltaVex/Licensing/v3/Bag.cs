/*
 * Keeps two kinds of named values, images and string properties, on top of the shared Bag base,
 * and saves or loads each set as an "Images" or "Properties" XML element. Each lookup tries the
 * given name first and then any fallback names in order, taking the first one that gives a usable
 * value. An ImageBag entry holds either a picture or a URL string; a URL is loaded only when it is
 * first looked up, and the result is cached in the bag's own table. On reading, both bags call
 * Inherit, clear their entries and then rebuild them, returning false when an element is
 * malformed.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{
	#region ImageBag

	[Serializable]
	sealed class ImageBag : Bag
	{
		/// <summary>
		/// Cache keyed by URL. A failed load is stored as a bare object so it is not tried again;
		/// LoadImageValue's Bitmap cast turns that marker back into null.
		/// </summary>
		Hashtable _externalImages = new Hashtable();

		public ImageBag()
			: base("Image")
		{
		}

		public Bitmap this[string name]
		{
			get { return this.ResolveValue(name) as Bitmap; }
			set
			{
                // Drops the cached image for the name's current URL. If the name's direct entry is
                // a Bitmap, GetImageUrl returns null and the cache is left as it is.
                string s = GetImageUrl(name);
                if (s != null) _externalImages.Remove(s);
				this.SetValue(name, value);
			}
		}

        /// <summary>
        /// Lookup that takes fallback names; a call such as get_Item("logo", "a", "b") tries
        /// "logo", then "a", then "b".
        /// </summary>
        [SpecialName]
        public Bitmap get_Item(string name, params string[] inherit)
        {
            return this.ResolveValue(name, inherit) as Bitmap;
        }

        internal override bool WriteToXml(XmlWriter writer, SigningContext signing)
        {
            Guard.NotNull(writer, "writer");
            // When ShouldWrite is false, nothing is written and the call still reports success.
            if (!this.ShouldWrite()) return true;
            writer.WriteStartElement("Images");
            foreach (DictionaryEntry entry in this.Entries)
            {
                var image = entry.Value as Image;
                var url = entry.Value as string;
                var key = entry.Key as string;
                // Entries that are neither an Image nor a string are left out of the output.
                if (image != null || url != null)
                {
                    writer.WriteStartElement("Image");
                    writer.WriteAttributeString("name", key);
                    if (url != null)
                    {
                        writer.WriteAttributeString("url", url);
                    }
                    else
                    {
                        // The capacity is only a starting size and the stream grows as needed; a
                        // 100x50 picture starts with 5000 bytes.
                        var ms = new MemoryStream(image.Width * image.Height);
                        using (ms)
                        {
                            image.Save(ms, ImageFormat.Png);
                            ms.Flush();
                            var s = Convert.ToBase64String(ms.ToArray());
                            writer.WriteCData(s);
                        }
                    }
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            Guard.NotNull(reader, "reader");
            // Inherit and the clear run before the element name is checked, so even a false return
            // leaves the bag empty.
            this.Inherit();
            this.Entries.Clear();
            if (reader.Name != "Images") return false;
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
                    string name = reader.Name;
                    switch (name)
                    {
                        case "Image":
                            string key = reader.GetAttribute("name");
                            // A missing name attribute stops the read; entries added before it
                            // stay in the bag.
                            if (key == null) return false;
                            key = key.Trim();
                            string url = reader.GetAttribute("url");
                            if (url != null)
                            {
                                // Hashtable.Add throws on a repeated key, so two Image elements
                                // with the same trimmed name make the read fail with an exception,
                                // not a false return.
                                this.Entries.Add(key, url);
                                reader.Read();
                            }
                            else
                            {
                                // An element with neither a url attribute nor content is rejected.
                                if (reader.IsEmptyElement) return false;
                                reader.Read();
                                // ReadString collects the element's text, which includes the CDATA
                                // written above; the next Read moves past the closing tag.
                                var b = Convert.FromBase64String(reader.ReadString());
                                reader.Read();
                                var stream = new MemoryStream(b);
                                {
                                    // The picture is created from a stream that is left open;
                                    // GDI+ may need that stream for the picture's lifetime.
                                    var image = Image.FromStream(stream);
                                    this.Entries.Add(key, image);
                                }
                            }
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    // Any node that is not a start element, usually the closing Images tag, is
                    // consumed and ends the loop.
                    reader.Read();
                    break;
                }
            }
            return true;
        }

		public void SetImageUrl(string name, string uri)
		{
			this.SetValue(name, uri);
		}

		/// <summary>
		/// An entry that exists but does not resolve to a Bitmap, such as a URL that failed to
		/// load, falls through to the next fallback name.
		/// </summary>
		protected override object ResolveValue(string name, params string[] inherit)
		{
			var o = this.LoadImageValue(this.Entries[name]);
			if (o != null) return o;
			if (inherit != null && inherit.Length > 0)
				foreach (string s in inherit)
				{
					o = this.LoadImageValue(this.Entries[s]);
					if (o != null) return o;
				}
			return null;
		}

		object LoadImageValue(object value)
		{
			var uri = value as string;
            if (uri != null)
            {
                value = _externalImages[uri];
                if (value == null)
                {
                    value = ImageLoader.LoadImage(uri);
                    if (!uri.StartsWith("licres://"))
                    {
                        if (value == null)
                            _externalImages[uri] = new object();
                        else
                            _externalImages[uri] = value;
                    }
                }

            }
			// Both the failed-load marker and any Image that is not a Bitmap come back as null.
			return value as Bitmap;
		}

        /// <summary>
        /// The search stops at the first name that has an entry. If that entry is a Bitmap, the
        /// result is null even when a later fallback name holds a URL.
        /// </summary>
        public string GetImageUrl(string name, params string[] inherit)
        {
            var o = this.Entries[name];
            if (o != null) return o as string;
            if (inherit != null && inherit.Length > 0)
                foreach (string s in inherit)
                {
                    o = this.Entries[s];
                    if (o != null) return o as string;
                }
            return null;
		}
	}

	#endregion

	#region PropertyBag

	[Serializable]
	sealed class PropertyBag : Bag
	{
		public PropertyBag()
			: base("Property")
		{
		}

		public string this[string name]
		{
			get { return this.ResolveValue(name) as string; }
			set { this.SetValue(name, value); }
		}

        [SpecialName]
        public string get_Item(string name, params string[] inherit)
        {
            return this.ResolveValue(name, inherit) as string;
        }

        internal override bool WriteToXml(XmlWriter writer, SigningContext signing)
        {
            Guard.NotNull(writer, "writer");
            if (!this.ShouldWrite()) return true;
            writer.WriteStartElement("Properties");
            foreach (DictionaryEntry entry in this.Entries)
            {
                // Entries with a null value are not written.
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
            // As in ImageBag, the bag is emptied before the element name is checked.
            this.Inherit();
            this.Entries.Clear();
            if (reader.Name != "Properties")
                return false;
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
                    string name = reader.Name;
                    switch (name)
                    {
                        case "Property":
                            var key = reader.GetAttribute("name");
                            var value = reader.GetAttribute("value");
                            // Both attributes are required. Unlike image names, property keys are
                            // not trimmed.
                            if (key == null || value == null) return false;
                            // The indexer is used here, so a repeated key overwrites the earlier
                            // value and the last one wins.
                            this.Entries[key] = value;
                            reader.Read();
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    // The closing Properties tag, or any other node that is not a start element,
                    // ends the loop.
                    reader.Read();
                    break;
                }
            }
            return true;
        }
	}

	#endregion
}
