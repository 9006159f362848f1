using System;
using System.Drawing;
using System.IO;
using System.Xml;

namespace ZaltaVex.Licensing.v3 {
    [Serializable]
    internal sealed class ImageBag : Bag {
        private System.Collections.Hashtable _externalImages = new System.Collections.Hashtable();
        public ImageBag()
            : base("Image") {
        }

        public Bitmap this[string name] {
            get { return GetValue(name) as Bitmap; }
            set {
                string fn = LookUpImageUrl(name);
                if (fn != null) {
                    _externalImages.Remove(fn);
                }
                SetValue(name, value);
            }
        }
        public Bitmap this[string name, params string[] inherit] {
            get { return GetValue(name, inherit) as Bitmap; }
        }

        internal override bool WriteToXml(XmlWriter writer, Signing signing) {
            if (writer == null) { throw new ArgumentNullException("writer"); }
            if (!ShouldSerialize()) { return true; } //ok to skip

            writer.WriteStartElement("Images");
            foreach (System.Collections.DictionaryEntry pair in this.Dictionary) {
                var imageValue = pair.Value as Image;
                var urlValue = pair.Value as string;
                var key = pair.Key as string;
                if ((imageValue != null) || (urlValue != null)) {
                    writer.WriteStartElement("Image");
                    writer.WriteAttributeString("name", key);
                    if (urlValue != null) {
                        writer.WriteAttributeString("url", urlValue);
                    } else {
                        using (var stream = new MemoryStream(imageValue.Width * imageValue.Height)) {
                            imageValue.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            stream.Flush();
                            var base64 = Convert.ToBase64String(stream.ToArray());
                            writer.WriteCData(base64);
                        }
                    }
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool ReadFromXml(XmlReader reader) {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            CheckReadOnly();
            Dictionary.Clear();

            if (reader.Name != "Images") { return false; }
            if (reader.IsEmptyElement) { reader.Read(); return true; }
            reader.Read();

            while (!reader.EOF) {
                reader.MoveToContent();
                if (reader.IsStartElement()) {
                    string element = reader.Name;
                    switch (element) {

                        case "Image":
                            string name = reader.GetAttribute("name");
                            if (name == null) { return false; } //name must exist
                            name = name.Trim();
                            var url = reader.GetAttribute("url");
                            if (url != null) {
                                Dictionary.Add(name, url);
                                reader.Read();
                            } else {
                                if (reader.IsEmptyElement) { return false; }
                                reader.Read();
                                var byteArray = Convert.FromBase64String(reader.ReadString());
                                reader.Read();
                                using (var stream = new MemoryStream(byteArray)) {
                                    using (var loaded = Image.FromStream(stream))
                                        Dictionary.Add(name, new Bitmap(loaded));
                                }
                            }
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                } else {
                    reader.Read();
                    break;
                }
            }

            return true;
        }

        public void AssignImage(string name, string url) {
            SetValue(name, url);
        }

        protected override object GetValue(string name, params string[] inherit) {
            var value = convertIfExternal(Dictionary[name]);
            if (value != null) { return value; }
            if ((inherit != null) && (inherit.Length > 0)) {
                foreach (string item in inherit) {
                    value = convertIfExternal(Dictionary[item]);
                    if (value != null) { return value; }
                }
            }

            return null;
        }

        private object convertIfExternal(object value) {
            var filename = value as string;
            if (filename != null) {
                value = _externalImages[filename];
                if (value == null) {
                    value = ImageReader.ReadImage(filename);
                    if (!filename.StartsWith("licres://")) {
                        if (value == null) {
                            _externalImages[filename] = new object();
                        } else {
                            _externalImages[filename] = value;
                        }
                    }
                }
            }
            return value as Bitmap;
        }

        public string LookUpImageUrl(string name, params string[] inherit) {

            var value = Dictionary[name];
            if (value != null) { return value as string; }

            if ((inherit != null) && (inherit.Length > 0)) {
                foreach (string item in inherit) {
                    value = Dictionary[item];
                    if (value != null) { return value as string; }
                }
            }

            return null;
        }
    }


    [Serializable]
    internal sealed class PropertyBag : Bag {
        public PropertyBag()
            : base("Property") {
        }

        public string this[string name] {
            get { return GetValue(name) as string; }
            set { SetValue(name, value); }
        }
        public string this[string name, params string[] inherit] {
            get { return GetValue(name, inherit) as string; }
        }

        internal override bool WriteToXml(XmlWriter writer, Signing signing) {
            if (writer == null) { throw new ArgumentNullException("writer"); }
            if (!ShouldSerialize()) { return true; } //ok to skip

            writer.WriteStartElement("Properties");
            foreach (System.Collections.DictionaryEntry pair in this.Dictionary) {
                if (pair.Value != null) {
                    writer.WriteStartElement("Property");
                    writer.WriteAttributeString("name", pair.Key as string);
                    writer.WriteAttributeString("value", pair.Value as string);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool ReadFromXml(XmlReader reader) {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            CheckReadOnly();
            Dictionary.Clear();

            if (reader.Name != "Properties") { return false; }
            if (reader.IsEmptyElement) { reader.Read(); return true; }
            reader.Read();

            while (!reader.EOF) {
                reader.MoveToContent();
                if (reader.IsStartElement()) {
                    string element = reader.Name;
                    switch (element) {

                        case "Property":
                            var name = reader.GetAttribute("name");
                            var value = reader.GetAttribute("value");
                            if ((name == null) || (value == null)) { return false; } //name and value must exist
                            Dictionary[name] = value;
                            reader.Read();
                            break;

                        default:
                            reader.Skip();
                            break;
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
