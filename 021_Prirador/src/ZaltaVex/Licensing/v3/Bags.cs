/*
 * Two XML-serializable named-value bags: ImageBag holds bitmaps or image URLs under names, and
 * PropertyBag holds string properties. Each reads and writes its own wrapper element with one
 * child element per entry. ImageBag stores URLs as plain strings and turns them into bitmaps only
 * when looked up, keeping resolved URLs in a private cache. Lookups with extra names try the main
 * name first, then each fallback name in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;

namespace ZaltaVex.Licensing.v3 {
    [Serializable]
    internal sealed class ImageBag : NamedValueBag {
        /// <summary>
        /// Cache from URL to resolved Bitmap; a bare object marks a URL that failed to resolve, so
        /// it is not fetched again.
        /// </summary>
        private Hashtable _externalImages = new Hashtable();

        public ImageBag() : base("Image") {
        }
        
        public Bitmap this[string name] {
            get {
                return FindValue(name) as Bitmap;
            }
            set {
                // FindUrl returns null when the entry holds a Bitmap, so the cache is only cleared
                // when a URL is being replaced.
                string url = FindUrl(name);
                if (url != null)
                    _externalImages.Remove(url);
                SetValue(name, value);
            }
        }

        public Bitmap this[string name, params string[] inherit] {
            get {
                return FindValue(name, inherit) as Bitmap;
            }
        }

        internal override bool WriteContent(XmlWriter writer, RetryPolicy info) {
            Guard.NotNull(writer, "writer");
            
            if (!HasItems())
                return true;
            writer.WriteStartElement("Images");
            foreach (DictionaryEntry de in Dictionary) {
                Image img = de.Value as Image;
                string url = de.Value as string;
                string key = de.Key as string;
                // Entries that are neither an Image nor a string are left out of the output.
                if (img != null || url != null) {
                    writer.WriteStartElement("Image");
                    writer.WriteAttributeString("name", key);
                    if (url != null) {
                        writer.WriteAttributeString("url", url);
                    } else {
                        // Width times height is only the stream's starting capacity; the PNG bytes
                        // are written as base64 inside CDATA.
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(img.Width * img.Height)) {
                            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            ms.Flush();
                            string str64 = Convert.ToBase64String(ms.ToArray());
                            writer.WriteCData(str64);
                        }
                    }
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool ReadContent(XmlReader reader) {
            Guard.NotNull(reader, "reader");
            
            AssertNotReadOnly();
            // The bag is cleared before the element name is checked, so a false return still
            // leaves it empty.
            Dictionary.Clear();
            if (reader.Name != "Images") {
                return false;
            }

            // A self-closing Images element is consumed and counts as a valid empty bag.
            if (reader.IsEmptyElement) {
                reader.Read();
                return true;
            }
            reader.Read();
            while (!reader.EOF) {
                reader.MoveToContent();
                if (reader.IsStartElement()) {
                    if (reader.Name == "Image") {
                        string name = reader.GetAttribute("name");
                        if (name == null)
                            return false;
                        // Image names are trimmed, but property names are not.
                        name = name.Trim();
                        string url = reader.GetAttribute("url");
                        if (url != null) {
                            Dictionary.Add(name, url);
                            // A URL entry is stored as a string without fetching it; Resolved
                            // loads it on first lookup.
                            reader.Read();
                            continue;
                        }
                        if (reader.IsEmptyElement) {
                            return false;
                        }
                        reader.Read();
                        // ReadString collects the CDATA text, and the following Read moves past
                        // the Image end tag.
                        byte[] maligned = Convert.FromBase64String(reader.ReadString());
                        reader.Read();
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(maligned)) {
                            // Image.FromStream needs its stream to stay open, so the image is
                            // copied into a new Bitmap before the stream is disposed.
                            using (Image img = Image.FromStream(ms))
                                Dictionary.Add(name, new Bitmap(img));
                        }
                    } else {
                        reader.Skip();
                    }
                }
                else {
                    // Any node that is not a start element, such as the closing Images tag, is
                    // consumed and ends the loop.
                    reader.Read();
                    break;
                }
            }

            return true;
        }

        public void SetValue(string name, string url) {
            base.SetValue(name, url);
        }
        /// <summary>
        /// The first non-null resolved value wins. For example, if "logo" holds a URL that cannot
        /// be loaded and inherit is {"default"}, the "default" bitmap is returned.
        /// </summary>
        protected override object FindValue(string name, params string[] inherit) {
            object value = Resolved(Dictionary[name]);
            if (value != null)
                return value;
            if (inherit == null || inherit.Length == 0)
                return null;
            foreach (string s in inherit) {
                value = Resolved(Dictionary[s]);
                if (value != null)
                    return value;
            }
            return null;
        }
        private object Resolved(object value) {
            string url = value as string;
            if (url != null) {
                value = _externalImages[url];
                if (value == null) {
                    value = Helpers.GetImage(url);
                    if (!url.StartsWith("licres://")) {
                        if (value == null) {
                            _externalImages[url] = new object();
                        } else {
                            _externalImages[url] = value;
                        }
                    }
                }
            }
            // A cached failure marker is not a Bitmap, so it comes back as null.
            return value as Bitmap;
        }
        /// <summary>
        /// This method stops at the first non-null entry. If that entry is a Bitmap it returns null
        /// and does not check later fallback names.
        /// </summary>
        public string FindUrl(string name, params string[] inherit) {
            object value = Dictionary[name];
            if(value != null) {
                return value as string;
            }
            if (inherit == null || inherit.Length == 0)
                return null;
            foreach(string s in inherit) {
                value = Dictionary[s];
                if(value != null) {
                    return value as string;
                }
            }
            return null;
        }
    }

    [Serializable]
    internal sealed class PropertyBag : NamedValueBag {
        public PropertyBag() : base("Property") { }
        public string this[string name] {
            get {
                return FindValue(name) as string;
            }

            set {
                SetValue(name, value);
            }
        }
        public string this[string name, params string[] inherit] {
            get {
                return FindValue(name, inherit) as string;
            }
        }
        internal override bool WriteContent(XmlWriter writer, RetryPolicy package) {
            Guard.NotNull(writer, "writer");
            if (!HasItems())
                return true;
            writer.WriteStartElement("Properties");
            foreach (DictionaryEntry de in Dictionary) {
                // Entries with null values are skipped, so they disappear after a write and read.
                if (de.Value != null) {
                    writer.WriteStartElement("Property");
                    writer.WriteAttributeString("name", de.Key as string);
                    writer.WriteAttributeString("value", de.Value as string);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }
        internal override bool ReadContent(XmlReader reader) {
            Guard.NotNull(reader, "reader");

            AssertNotReadOnly();
            Dictionary.Clear();
            if (reader.Name != "Properties") {
                return false;
            }

            if (reader.IsEmptyElement) {
                reader.Read();
                return true;
            }
            reader.Read();
            while (!reader.EOF) {
                reader.MoveToContent();
                if (reader.IsStartElement()) {
                    if (reader.Name == "Property") {
                        string name = reader.GetAttribute("name");
                        string value = reader.GetAttribute("value");
                        // A Property missing either attribute fails the read, and any properties
                        // added before it stay in the bag.
                        if (name == null || value == null) {
                            return false;
                        }
                        // Indexer assignment means a later Property with the same name replaces
                        // the earlier one.
                        Dictionary[name] = value;
                        reader.Read();
                    } else {
                        reader.Skip();
                    }
                } else {
                    reader.Read();
                    break;
                }
            }
            return true;
        }
    }
}
