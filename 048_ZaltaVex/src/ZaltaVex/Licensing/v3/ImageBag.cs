/*
 * Holds named license images, each stored either as an in-memory Image or as a URL string, and
 * round-trips them through an Images XML element. Lookups go through GetCore, which tries the
 * requested name and then each fallback name in order. For URL entries, getValue loads a bitmap
 * via Toolbox.LoadImage and caches it per URL in _externalImages. WriteToXml embeds in-memory
 * images as base64 PNG and writes URLs as attributes, and ReadFromXml rebuilds both kinds of
 * entry.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Collections;
    using System.Windows.Forms;

    [Serializable()]
    public sealed class ImageBag : Bag
    {
        private Hashtable _externalImages = new Hashtable();

        public ImageBag() : base("Image")
        {
        }

        public Bitmap this[string name]
        {
            get
            {
                return this.GetCore(name) as Bitmap;
            }
            set
            {
                // Evicts the cached load for the URL previously stored under this name, so a later
                // URL entry with that address is loaded afresh; GetPath yields null when the old
                // entry is an image, leaving nothing to evict.
                string v = GetPath(name);
                if (v != null)
                {
                    _externalImages.Remove(v);
                }
                SetCore(name, value);
            }
        }

        public Bitmap this[string name, params string[] inherit]
        {
            get
            {
                return this.GetCore(name, inherit) as Bitmap;
            }
        }

        internal override bool WriteToXml(XmlWriter writer, SerializationMode signing) {
            Check.NotNull(writer, "writer");

            writer.WriteStartElement("Images");

            foreach (DictionaryEntry entry in Dictionary)
            {
                Image img = entry.Value as Image;
                string url = entry.Value as string;
                string key = entry.Key as string;
                if (img == null && url == null) continue;
                writer.WriteStartElement("Image");
                writer.WriteAttributeString("name", key);
                if (url != null)
                {
                    writer.WriteAttributeString("url", url);
                }
                else
                {
                    // Width*Height is only the stream's starting capacity; the PNG bytes become
                    // base64 CDATA text, which ReadFromXml decodes with ReadString.
                    using (MemoryStream istrm = new MemoryStream(img.Width*img.Height))
                    {
                        img.Save(istrm, ImageFormat.Png);
                        istrm.Flush();
                        string data = Convert.ToBase64String(istrm.ToArray());
                        writer.WriteCData(data);
                    }
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

			return true;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            Check.NotNull(reader, "reader");

            CheckReadOnly();
            // Clearing happens before the element name check, so a false return here leaves the
            // bag empty, while a false from a later Image element keeps the entries read before
            // it.
            Dictionary.Clear();

            if (reader.Name != "Images")
                return false;

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            // Runs until end of input; end tags and other non-element nodes are stepped over by
            // the else branch, and unknown elements are skipped with their content.
            while ( !reader.EOF )
            {
                reader.MoveToContent();
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Image":
                            {
                                string key = reader.GetAttribute("name");
                                if (key == null) return false;
                                key = key.Trim();
                                string url = reader.GetAttribute("url");
                                // A url attribute takes precedence over embedded data: only the
                                // URL string is stored, and getValue loads it on first use.
                                if (url != null)
                                {
                                    Dictionary.Add(key, url);
                                    reader.Read();
                                    break;
                                }

                                // Without a url the element must carry base64 content, so an empty
                                // Image element fails the read.
                                if ( reader.IsEmptyElement )
                                    return false;

                                reader.Read();
                                // Read steps onto the text node, ReadString collects it, and the
                                // trailing Read moves past the end tag.
                                byte[] data = Convert.FromBase64String(reader.ReadString()); reader.Read();
                                // The stream stays open for the life of the image, as Image.FromStream requires.
                                Image img = Image.FromStream(new MemoryStream(data));
                                Dictionary.Add(key, img);
                                break;
                            }
                        default:
                            {
                                reader.Skip();
                                break;
                            }
                    }
                }
                else reader.Read();
            }

			return true;
        }

        public void SetImage(string name, string url)
        {
            SetCore(name, url);
        }

        /// <summary>
        /// Returns the first name that resolves to a bitmap, trying name and then each inherit name
        /// in order; e.g. with name missing and inherit {"a","b"} where only "b" loads, b's bitmap
        /// is returned.
        /// </summary>
        protected override object GetCore(string name, params string[] inherit)
        {
            object v = getValue(Dictionary[name]);
            if (v != null)
                return v;

            if (inherit != null && inherit.Length > 0)
            {
                foreach (string s in inherit)
                {
                    v = getValue(Dictionary[s]);
                    if (v != null)
                        return v;
                }
            }
            return null;
        }

        private object getValue(object v)
        {
            string url = v as string;
            if (url != null)
            {
                v = _externalImages[url];
                if (v == null)
                {
                    v = Toolbox.LoadImage(url);
                    if (!url.StartsWith("licres://"))
                    {
                        if (v != null)
                        {
                            _externalImages[url] = v;
                        }
                        else
                        {
                            // A placeholder records a failed load; the final as Bitmap turns it
                            // back into null.
                            _externalImages[url] = new object();
                        }
                    }
                }
            }
            // Stored Image entries come back only if they are Bitmap instances; anything else
            // yields null.
            return v as Bitmap;
        }

        public string GetPath(string name, params string[] inherit)
        {
            object v = Dictionary[name];
            // Unlike GetCore, any non-null entry ends the search: a name holding an image returns
            // null without trying the inherit names.
            if (v != null)
                return v as string;

            if (inherit != null && inherit.Length > 0)
            {
                foreach (string s in inherit)
                {
                    v = Dictionary[s];
                    if (v != null)
                        return v as string;
                }
            }
            return null;
        }
    }
}
