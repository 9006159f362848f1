/*
 * Holds theme images and colors in Bag storage and serializes each set as an XML element. ImageBag
 * stores each name as either a Bitmap or an image URL string. URLs are resolved on lookup through
 * HostEnvironment.LoadImage and cached per URL, and lookups can fall back along a list of inherit
 * names. ColorBag derives a family of related colors from a Base color and keeps colors a caller
 * has changed when the base moves. It writes only colors that differ from those derived for the
 * current base.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal sealed class ImageBag : Bag
    {
        public ImageBag() : base("Image") { }

        /// <summary>
        /// Cache of loaded images keyed by URL; a plain object marks a URL whose load returned
        /// null, so that URL is not retried.
        /// </summary>
        private Hashtable _externalImages = new Hashtable();

        public Bitmap this[string name]
        {
            get { return (FindValue(name) as Bitmap); }
            set
            {
                // If the name currently maps to a URL, that URL's cached image is dropped before
                // the new value replaces it.
                string src = GetImageUrl(name);
                if (src != null)
                    _externalImages.Remove(src);
                SetObject(name, value);
            }
        }

        public Bitmap GetImage(string name, params string[] inherit) { return (FindValue(name, inherit) as Bitmap); }

        internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
        {
            Guard.NotNull(writer, "writer");
            if (!HasCustomValues())
                return true;

            writer.WriteStartElement("Images");
            foreach (DictionaryEntry entry in _objects)
            {
                Image value = entry.Value as Image;
                string url = entry.Value as string;
                string key = entry.Key as string;
                // Entries that are neither an Image nor a string are not written.
                if (value != null || url != null)
                {
                    writer.WriteStartElement("Image");
                    writer.WriteAttributeString("name", key);

                    if (url != null)
                    {
                        writer.WriteAttributeString("url", url);
                    }
                    else
                    {
                        // Width times height is only the starting capacity and the stream grows as
                        // the PNG is written; a 32x32 image starts at 1024 bytes.
                        using (MemoryStream ms = new MemoryStream(value.Width * value.Height))
                        {
                            value.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            ms.Flush();
                            string base64 = Convert.ToBase64String(ms.ToArray());
                            // Embedded images become base64 PNG data inside CDATA, while URL
                            // entries carry only the url attribute.
                            writer.WriteCData(base64);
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
            IsInit();
            // Cleared before the name check, so a false return leaves the bag empty or partly
            // filled.
            _objects.Clear();
            if (reader.Name != "Images")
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
                    switch (reader.Name)
                    {
                        case "Image":
                            string name = reader.GetAttribute("name");
                            if (name == null)
                                return false;
                            // Names are trimmed here, so " Logo " in the XML is stored as "Logo".
                            name = name.Trim();
                            string src = reader.GetAttribute("url");
                            if (src != null)
                            {
                                // The URL string is stored unresolved; CheckBitmap loads it on
                                // first lookup.
                                _objects.Add(name, src);
                                reader.Read();
                            }
                            else
                            {
                                // An image without a url attribute must carry base64 content, so
                                // an empty element fails the read.
                                if (reader.IsEmptyElement)
                                    return false;
                                reader.Read();
                                // ReadString reads the CDATA text up to the end tag, and the Read
                                // that follows moves past that tag.
                                byte[] bytes = Convert.FromBase64String(reader.ReadString());
                                reader.Read();
                                using (MemoryStream ms = new MemoryStream(bytes))
                                {
                                    // The stream is disposed right after FromStream, so the image is copied.
                                    using (Image val = Image.FromStream(ms))
                                        _objects.Add(name, new Bitmap(val));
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
                    reader.Read();
                    break;
                }
            }
            return true;
        }

        public void SetImageUrl(string name, string src) { SetObject(name, src); }

        /// <summary>
        /// Returns the first Bitmap found by trying name and then each inherit name in order. With
        /// "Close" holding a URL that fails to load and "Button" holding a Bitmap,
        /// FindValue("Close", "Button") returns the Button bitmap.
        /// </summary>
        protected override object FindValue(string name, params string[] inherit)
        {
            // If we have the name, we're done.
            object val = CheckBitmap(_objects[name]);
            if (val != null)
                return val;

            // Try the inherit chain object.
            if (inherit != null && inherit.Length > 0)
            {
                foreach (string inheritName in inherit)
                {
                    val = CheckBitmap(_objects[inheritName]);
                    if (val != null)
                        return val;
                }
            }
            return null;
        }

        private object CheckBitmap(object val)
        {
            // Only string values are treated as URLs; Bitmaps pass straight through to the final
            // cast.
            string src = val as string;
            if (src != null)
            {
                val = _externalImages[src];
                // A cached placeholder object is non-null, so a failed URL is not reloaded, and
                // the cast below turns the placeholder into null.
                if (val == null)
                {
                    val = HostEnvironment.LoadImage(src);
                    if (!src.StartsWith("licres://"))
                    {
                        if (val == null)
                            _externalImages[src] = new object();
                        else
                            _externalImages[src] = val;
                    }
                }
            }
            return val as Bitmap;
        }

        /// <summary>
        /// Unlike FindValue, this stops at the first non-null entry, so a name holding a Bitmap
        /// yields null without consulting the inherit names.
        /// </summary>
        public string GetImageUrl(string name, params string[] inherit)
        {
            // If we have the name, we're done.
            object val = _objects[name];
            if (val != null)
                return val as string;

            // Try the inherit chain object.
            if (inherit != null && inherit.Length > 0)
            {
                foreach (string inheritName in inherit)
                {
                    val = _objects[inheritName];
                    if (val != null)
                        return val as string;
                }
            }
            return null;
        }
    }

    [Serializable]
    internal sealed class ColorBag : Bag
    {
        public ColorBag() : base("Color") { }

        public Color this[string name]
        {
            get
            {
                // A missing or null entry reads as Color.Empty, which the bag treats as unset.
                object val = FindValue(name);
                if (val == null)
                    return Color.Empty;
                return (Color)val;
            }
            set
            {
                // Setting Base, matched without regard to case, first rederives the dependent
                // colors from the new base and then stores it.
                if (String.Compare(name, "Base", true) == 0)
                {
                    ApplyBaseColor(value, false);
                    SetObject(name, value);
                }
                else if (value == Color.Empty)
                {
                    // Assigning Color.Empty stores null, so the entry reads as unset and
                    // ApplyBaseColor will refill it.
                    SetObject(name, null);
                }
                else
                {
                    SetObject(name, value);
                }
            }
        }

        public Color GetColor(string name, params string[] inherit)
        {
            object val = FindValue(name, inherit);
            if (val == null)
                return Color.Empty;
            return (Color)val;
        }

        internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
        {
            if (!HasCustomValues())
                return true;

            // Scratch bag holding the colors derived for the current base; only entries that
            // differ from it are written.
            ColorBag defaults = new ColorBag();
            defaults.ApplyBaseColor(this["Base"], true);

            writer.WriteStartElement("Colors");
            // The base goes in the base attribute only when it differs from the default. The Base
            // entry equals its own derived default, so the loop skips it.
            if (this["Base"] != SuperFormTheme.DefaultBaseColor)
                writer.WriteAttributeString("base", ColorUtil.ToHex(this["Base"]));
            foreach (DictionaryEntry entry in _objects)
            {
                Color value = (Color)entry.Value;
                string key = entry.Key as string;
                // Each differing color becomes an attribute named after its key, with a hex value
                // from ColorUtil.ToHex.
                if (defaults[key] != value)
                    writer.WriteAttributeString(key, ColorUtil.ToHex(value));
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool HasCustomValues()
        {
            // Reading this state has a side effect: an unset Base is set to the default, which
            // runs ApplyBaseColor through the indexer.
            if (this["Base"] == Color.Empty)
                this["Base"] = SuperFormTheme.DefaultBaseColor;
            // Any base other than the default counts as custom; otherwise each stored color is
            // compared with the defaults for that base.
            if (this["Base"] != SuperFormTheme.DefaultBaseColor)
                return true;

            ColorBag defaults = new ColorBag();
            defaults.ApplyBaseColor(this["Base"], true);
            foreach (DictionaryEntry entry in _objects)
            {
                Color value = (Color)entry.Value;
                string key = entry.Key as string;
                if (defaults[key] != value)
                    return true;
            }
            return false;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            Guard.NotNull(reader, "reader");
            IsInit();
            _objects.Clear();
            if (reader.Name != "Colors")
                return false;
            // Every attribute of Colors becomes an entry keyed by the attribute name, base
            // included; dependent colors are not rederived here.
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    _objects[reader.Name] = ColorUtil.FromHex(reader.Value);
                } while (reader.MoveToNextAttribute());
            }
            // Colors carries only attributes, so one Read moves past it.
            reader.Read();
            return true;
        }

        public void ApplyBaseColor(Color color, bool init)
        {
            // With init false, colors a caller changed are kept. Entries still equal to those
            // derived for the old base are cleared so the steps below recompute them. A BaseLight
            // equal to Light(oldBase, 32) becomes Light(newBase, 32), while one set to some other
            // color stays.
            if (!init)
            {
                // Clear values that still match the defaults of the old base color.
                ColorBag pristine = new ColorBag();
                // This reads the old base, so it must run before Base is replaced below.
                pristine.ApplyBaseColor(this["Base"], true);
                RemoveDefaultUpdate();
                foreach (DictionaryEntry entry in pristine._objects)
                {
                    // Base is skipped because it is set to the new color right after the loop.
                    if (String.Compare(entry.Key as string, "Base", true) == 0)
                        continue;
                    if (this[entry.Key as string] == pristine[entry.Key as string])
                        this[entry.Key as string] = Color.Empty;
                }
                SetDefaultUpdate();
            }
            SetObject("Base", color);

            {  // Specific highlights.
                // In each step below, init true overwrites the color; otherwise only an unset
                // (Empty) entry is filled.
                if (init || this["BaseLight"] == Color.Empty)
                    this["BaseLight"] = ColorUtil.Light(color, 32);
                if (init || this["BaseLightLight"] == Color.Empty)
                    this["BaseLightLight"] = ColorUtil.Light(color, 64);
            }
            {  // High lights.
                if (init || this["BaseHigh"] == Color.Empty)
                    this["BaseHigh"] = ColorUtil.High(color, 32);
                if (init || this["BaseHighHigh"] == Color.Empty)
                    this["BaseHighHigh"] = ColorUtil.High(color, 64);
                if (init || this["BaseHighHighHigh"] == Color.Empty)
                    this["BaseHighHighHigh"] = ColorUtil.High(color, 160);
            }
            {  // Darks.
                // ControlPaint.Dark takes a fraction between 0 and 1, so .3 darkens much more than
                // .05.
                if (init || this["BaseDark"] == Color.Empty)
                    this["BaseDark"] = ControlPaint.Dark(color, .05f);
                if (init || this["BaseDarkDark"] == Color.Empty)
                    this["BaseDarkDark"] = ControlPaint.Dark(color, .3f);
            }
            {  // Highlights.
                if (init || this["BaseHighlight"] == Color.Empty)
                    this["BaseHighlight"] = ColorUtil.Light(color, 192);
            }
            {  // Specific colors.
                // Panel default text.
                if (init || this["Text"] == Color.Empty)
                    this["Text"] = Color.White;
                // Glass Panel text.
                if (init || this["GlassPanelText"] == Color.Empty)
                    this["GlassPanelText"] = Color.Black;
                // Glass Panel highlight text.
                if (init || this["GlassPanelHighlightText"] == Color.Empty)
                    this["GlassPanelHighlightText"] = color;
                // Web Footer foreground.
                if (init || this["FooterText"] == Color.Empty)
                    this["FooterText"] = Color.Black;
                // Web Footer background.
                if (init || this["Footer"] == Color.Empty)
                    this["Footer"] = Color.FromArgb(204, 204, 220);
                // Web Footer fade.
                if (init || this["FooterFade"] == Color.Empty)
                    this["FooterFade"] = Color.White;
                // Web Box background.
                if (init || this["WebPanel"] == Color.Empty)
                    this["WebPanel"] = Color.FromArgb(240, 240, 240);
                // Web Side background.
                if (init || this["WebSide"] == Color.Empty)
                    this["WebSide"] = color;
                // Web text color.
                if (init || this["WebText"] == Color.Empty)
                    this["WebText"] = Color.Black;
                // Web Side text color.
                if (init || this["WebSideText"] == Color.Empty)
                    this["WebSideText"] = this["Text"];
                {  // Control specific.
                    // PanelFade is derived only when a Panel color has been set, since Panel gets
                    // no default of its own.
                    if (this["Panel"] != Color.Empty)
                    {
                        if (init || this["PanelFade"] == Color.Empty)
                            this["PanelFade"] = ColorUtil.Light(this["Panel"], 32);
                    }
                }
            }
        }
    }
}
