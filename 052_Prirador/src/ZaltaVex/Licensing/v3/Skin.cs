/*
 * Holds the visual settings of a skinned control (text colour, edge sizes and scaling, text
 * offsets, images and a drop shadow) and round-trips them through a compact XML element. Most
 * property setters store their value and then raise Modified. Changes reported by the owned
 * DropShadow are forwarded through the same event, so one subscription sees those edits too.
 * WriteToXml emits only values that differ from the constructor defaults, using short attribute
 * names, and writes nothing when HasNonDefaultValues finds everything default. ReadFromXml is its
 * inverse: it resets each absent attribute to its default, then loads the Image and Shadow child
 * elements.
 */
using UpdateMode = ZaltaVex.Licensing.v3.LicenseSaveType;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Xml;
    using System.IO;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.ComponentModel;

    #region ~~~~ Skin ~~~~
    //======================================================================
    /// <summary>Controls the look and feel of the button, label, or panel.</summary>
    /// <remarks>
    /// <para>
    /// For a panel control, the edge widths define a border of fixed width, and that 
    /// border is not used for the client area of the panel.  You may set the width
    /// to zero to disable borders.
    /// </para><para>
    /// For a button, the horizontal edge height is the height as well, and the vertical edge 
    /// width is the width as well.  This allows you to create round or octagonal
    /// buttons, among other shapes.
    /// </para>
    /// <para>Width and height are specified in terms of pixels and must be at least 1.</para>
    /// </remarks>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Skin
    {
        /// <summary>
        /// Raised by OnChanged after a property changes and after any change the owned shadow
        /// reports; handlers receive this skin as the sender.
        /// </summary>
        public event EventHandler Modified;

        /// <summary>
        /// Changed only through SetReadOnly, which MakeReadOnly calls, and exposed through
        /// IsReadOnly.
        /// </summary>
        private bool _isReadOnly;

        /// <summary>
        /// Bitmap drawn for the skin; it is set by the Image property, or by ReadFromXml either
        /// from a URL or from base64 content.
        /// </summary>
        private Bitmap _image;
        /// <summary>
        /// Base64 PNG text of _image, filled lazily by WriteToXml or taken from the XML that was
        /// read; null means it must be recomputed from the bitmap before writing.
        /// </summary>
        private string _imageEncoding;
        /// <summary>
        /// Where _image was loaded from; when set, WriteToXml writes this URL instead of the pixel
        /// data.
        /// </summary>
        private string _imageUrl;
        /// <summary>
        /// Kept apart from the serialized state: WriteToXml, ReadFromXml and HasNonDefaultValues
        /// never look at it, though the copy constructor carries it over.
        /// </summary>
        private Bitmap _flatImage;
        private Color _textColor;

        /// <summary>
        /// Edge sizes in pixels; the setters reject values below 1, and 1 is the default that
        /// WriteToXml leaves out.
        /// </summary>
        private int _edgeLeftWidth;
        private int _edgeRightWidth;
        private int _edgeTopHeight;
        private int _edgeBottomHeight;

        private EdgeScaling _edgeScalingTop;
        private EdgeScaling _edgeScalingBottom;
        private EdgeScaling _edgeScalingRight;
        private EdgeScaling _edgeScalingLeft;
        private EdgeScaling _edgeScalingCenter;

        /// <summary>
        /// Text position relative to the centre; 0 is the default that is left out of the XML.
        /// </summary>
        private int _textOffsetX;
        private int _textOffsetY;

        /// <summary>
        /// Extra text displacement applied in the Down state; the default is 1 on each axis.
        /// </summary>
        private int _downTextDeltaY;
        private int _downTextDeltaX;

        /// <summary>
        /// Not null after construction, because the constructors create one and the Shadow setter
        /// substitutes a fresh instance for null, so members call it without null checks.
        /// </summary>
        private DropShadow _shadow;

        #region ~~~~ events ~~~~

        /// <summary>
        /// Single raise point used by the setters and by OnShadowChanged; it does nothing when no
        /// handler is attached.
        /// </summary>
        private void OnChanged(EventArgs e) {
            if (Modified != null) Modified(this, e);
        }

        #endregion

        #region ~~~~ constructors ~~~~
        //......................................................................
        public Skin()
        {
            // These starting values are the defaults that HasNonDefaultValues and WriteToXml
            // compare against, so changing one here means changing those comparisons and
            // ReadFromXml's fallbacks too.
            _textColor = Color.Black;
            _edgeLeftWidth = 1;
            _edgeRightWidth = 1;
            _edgeTopHeight = 1;
            _edgeBottomHeight = 1;
            _downTextDeltaY = 1;
            _downTextDeltaX = 1;
            _shadow = new DropShadow();
            // Subscribing here makes every shadow edit surface as this skin's Modified event.
            _shadow.Changed += new EventHandler(OnShadowChanged);
        }
        //......................................................................
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="src"></param>
        public Skin(Skin/*!*/ src)
        {
            // Defaults are assigned first and then overwritten field by field from src below.
            _textColor = Color.Black;
            _edgeLeftWidth = 1;
            _edgeRightWidth = 1;
            _edgeTopHeight = 1;
            _edgeBottomHeight = 1;
            _downTextDeltaY = 1;
            _downTextDeltaX = 1;
            _shadow = new DropShadow();

            // Copy the properties.
            _downTextDeltaX = src._downTextDeltaX;
            _downTextDeltaY = src._downTextDeltaY;
            _edgeBottomHeight = src._edgeBottomHeight;
            _edgeLeftWidth = src._edgeLeftWidth;
            _edgeRightWidth = src._edgeRightWidth;
            _edgeScalingBottom = src._edgeScalingBottom;
            _edgeScalingCenter = src._edgeScalingCenter;
            _edgeScalingLeft = src._edgeScalingLeft;
            _edgeScalingRight = src._edgeScalingRight;
            _edgeScalingTop = src._edgeScalingTop;
            _edgeTopHeight = src._edgeTopHeight;
            // Bitmap is a reference type, so the copy and src share the same Image and FlatImage
            // objects; disposing the bitmap through one skin affects the other.
            _image = src._image;
            // Carrying over the encoding and URL lets the copy write the same Image element
            // without encoding the bitmap again.
            _imageEncoding = src._imageEncoding;
            _imageUrl = src._imageUrl;
            _flatImage = src._flatImage;
            _textColor = src._textColor;
            _textOffsetX = src._textOffsetX;
            _textOffsetY = src._textOffsetY;

            _shadow.Changed -= new EventHandler(OnShadowChanged);
            // The shadow, by contrast, is a new DropShadow built from src.Shadow, and this skin
            // subscribes only to its own instance's Changed event.
            _shadow = new DropShadow(src.Shadow);
            _shadow.Changed += new EventHandler(OnShadowChanged);
        }

        /// <summary>
        /// Passes the shadow's EventArgs on unchanged, but with this skin rather than the shadow as
        /// sender.
        /// </summary>
        void OnShadowChanged(object sender, EventArgs e)
        {
            this.OnChanged(e);
        }

        #endregion

        #region ~~~~ properties ~~~~

        public bool IsReadOnly
        {
          get { return _isReadOnly; }
        }
        //......................................................................
        public Bitmap Image {
            get { return _image; }
            // Raises Modified on every assignment, even when the same bitmap is assigned again.
            set {
                _image = value;
                // Blank out these members because they're no longer valid.
                _imageEncoding = null;
                _imageUrl = null;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        public Bitmap FlatImage {
            get { return _flatImage; }
            set {
                _flatImage = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        public Color TextColor {
            get { return _textColor; }
            set {
                // Only a real change raises Modified; assigning the current colour is silent,
                // unlike the other setters.
                if (_textColor != value) {
                    _textColor = value;
                    this.OnChanged(EventArgs.Empty);
                }
            }
        }
        //......................................................................
        /// <summary>Sets the width of the left edge.</summary>
        /// <exception cref="ArgumentOutOfRangeException">value is zero or negative.</exception>
        [System.ComponentModel.DefaultValue(1)]
        public int EdgeLeftWidth {
            get { return _edgeLeftWidth; }
            set {
                // The check runs before the store, so a rejected value keeps the old width and
                // raises no event; for example 0 or -2 throw, while 1 is accepted.
                if (value < 1) throw new ArgumentOutOfRangeException("value");
                _edgeLeftWidth = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets the width of the right edge.</summary>
        /// <exception cref="ArgumentOutOfRangeException">value is zero or negative.</exception>
        [System.ComponentModel.DefaultValue(1)]
        public int EdgeRightWidth {
            get { return _edgeRightWidth; }
            set {
                if (value < 1) throw new ArgumentOutOfRangeException("value");
                _edgeRightWidth = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets the height of the top edge.</summary>
        /// <exception cref="ArgumentOutOfRangeException">value is zero or negative.</exception>
        [System.ComponentModel.DefaultValue(1)]
        public int EdgeTopHeight {
            get { return _edgeTopHeight; }
            set {
                if (value < 1) throw new ArgumentOutOfRangeException("value");
                _edgeTopHeight = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets the height of the bottom edge.</summary>
        /// <exception cref="ArgumentOutOfRangeException">value is zero or negative.</exception>
        [System.ComponentModel.DefaultValue(1)]
        public int EdgeBottomHeight {
            get { return _edgeBottomHeight; }
            set {
                if (value < 1) throw new ArgumentOutOfRangeException("value");
                _edgeBottomHeight = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        [System.ComponentModel.DefaultValue(EdgeScaling.Stretch)]
        public EdgeScaling EdgeScalingTop {
            get { return _edgeScalingTop; }
            set {
                _edgeScalingTop = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        [System.ComponentModel.DefaultValue(EdgeScaling.Stretch)]
        public EdgeScaling EdgeScalingBottom {
            get { return _edgeScalingBottom; }
            set {
                _edgeScalingBottom = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        [System.ComponentModel.DefaultValue(EdgeScaling.Stretch)]
        public EdgeScaling EdgeScalingRight {
            get { return _edgeScalingRight; }
            set {
                _edgeScalingRight = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        [System.ComponentModel.DefaultValue(EdgeScaling.Stretch)]
        public EdgeScaling EdgeScalingLeft {
            get { return _edgeScalingLeft; }
            set {
                _edgeScalingLeft = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        [System.ComponentModel.DefaultValue(EdgeScaling.Stretch)]
        public EdgeScaling EdgeScalingCenter {
            get { return _edgeScalingCenter; }
            set {
                _edgeScalingCenter = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets horizontal displacement of text, relative to vertical center.
        /// </summary>
        /// <remarks>Positive values are to the right.</remarks>
        [System.ComponentModel.DefaultValue(0)]
        public int TextOffsetX {
            get { return _textOffsetX; }
            set {
                _textOffsetX = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets vertical displacement of text, relative to vertical center.
        /// </summary>
        /// <remarks>Positive values are downward.</remarks>
        [System.ComponentModel.DefaultValue(0)]
        public int TextOffsetY {
            get { return _textOffsetY; }
            set {
                _textOffsetY = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets the vertical displacement of text from Up to Down.
        /// </summary>
        /// <remarks>Positive values are downward.</remarks>
        [System.ComponentModel.DefaultValue(1)]
        public int DownTextDeltaY {
            get { return _downTextDeltaY; }
            set {
                _downTextDeltaY = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        //......................................................................
        /// <summary>Sets the horizontal displacement of text from Up to Down.
        /// </summary>
        /// <remarks>Positive values are leftward.</remarks>
        [System.ComponentModel.DefaultValue(1)]
        public int DownTextDeltaX {
            get { return _downTextDeltaX; }
            set {
                _downTextDeltaX = value;
                this.OnChanged(EventArgs.Empty);
            }
        }
        public DropShadow Shadow {
            get { return _shadow; }
            // This setter does not raise Modified itself; moving the handler keeps the old
            // shadow's later changes from reaching this skin.
            set {
                if (_shadow != null) _shadow.Changed -= new EventHandler(OnShadowChanged);
                if (value == null) value = new DropShadow(); // Can't be null.
                _shadow = value;
                _shadow.Changed += new EventHandler(OnShadowChanged);
            }
        }
        /// <summary>
        /// Found by name through the ComponentModel ShouldSerialize/Reset convention, so designers
        /// and property grids treat a default shadow as unset; WriteToXml and HasNonDefaultValues
        /// use it as well.
        /// </summary>
        private bool ShouldSerializeShadow() {
            return !_shadow.IsDefault();
        }
        private void ResetShadow() {
            // Restores the defaults in place, keeping the same instance and its Changed
            // subscription.
            _shadow.SetDefaults();
        }
        #endregion
        //......................................................................
        /// <summary>Returns a string that represents the current object.</summary>
        /// <returns>A string that represents this object.</returns>
        public override string/*!*/ ToString()
        {
            return "";
        }
        //......................................................................
        public bool WriteToXml(XmlWriter/*!*/ writer, UpdateMode mode)
        {
            Check.NotNull(writer, "writer");
            // Returns false before writing anything when neither the own fields nor the shadow
            // differ from their defaults, so the caller can tell that no Skin element was
            // produced.
            if (!this.HasNonDefaultValues(true)) return false;

            writer.WriteStartElement("Skin");

            // Own fields are checked apart from the shadow, so a skin whose only non-default part
            // is the shadow writes a Skin element with no attributes, holding just the Shadow
            // child.
            if (this.HasNonDefaultValues(false))
            {
                if (_textColor != Color.Black)
                {
                    writer.WriteAttributeString("tc", ImageEffects.ColorToHtml(_textColor));
                }
                // Each value is written only when it differs from its default, and ReadFromXml
                // restores that same default for a missing attribute, so the pair round-trips; for
                // example, EdgeLeftWidth 3 with everything else default gives <Skin elw="3" />.
                if (_edgeLeftWidth != 1)  writer.WriteAttributeString("elw", XmlConvert.ToString(_edgeLeftWidth));
                if (_edgeRightWidth != 1) writer.WriteAttributeString("erw", XmlConvert.ToString(_edgeRightWidth));
                if (_edgeTopHeight != 1)  writer.WriteAttributeString("eth", XmlConvert.ToString(_edgeTopHeight));
                if (_edgeBottomHeight != 1) writer.WriteAttributeString("ebh", XmlConvert.ToString(_edgeBottomHeight));

                // Scaling modes are stored as their integer enum values and are cast back to
                // EdgeScaling on reading.
                if (_edgeScalingLeft != EdgeScaling.Stretch)   writer.WriteAttributeString("els", XmlConvert.ToString((int)_edgeScalingLeft));
                if (_edgeScalingRight != EdgeScaling.Stretch)  writer.WriteAttributeString("ers", XmlConvert.ToString((int)_edgeScalingRight));
                if (_edgeScalingTop != EdgeScaling.Stretch)    writer.WriteAttributeString("ets", XmlConvert.ToString((int)_edgeScalingTop));
                if (_edgeScalingBottom != EdgeScaling.Stretch) writer.WriteAttributeString("ebs", XmlConvert.ToString((int)_edgeScalingBottom));
                if (_edgeScalingCenter != EdgeScaling.Stretch) writer.WriteAttributeString("ecs", XmlConvert.ToString((int)_edgeScalingCenter));

                if (_textOffsetX != 0) writer.WriteAttributeString("ox", XmlConvert.ToString(_textOffsetX));
                if (_textOffsetY != 0) writer.WriteAttributeString("oy", XmlConvert.ToString(_textOffsetY));

                if (_downTextDeltaX != 1) writer.WriteAttributeString("dox", XmlConvert.ToString(_downTextDeltaX));
                if (_downTextDeltaY != 1) writer.WriteAttributeString("doy", XmlConvert.ToString(_downTextDeltaY));

                // The Image element is written when there is a bitmap, a URL or an encoding.
                // Assigning a bitmap through the Image property clears both, so it is encoded below.
                if ((_imageEncoding != null) || (_imageUrl != null) || (_image != null))
                {
                    // All Skin attributes must be written before this child element starts, since
                    // an XmlWriter cannot add attributes to an element once its content has begun.
                    writer.WriteStartElement("Image");
                    // A URL takes precedence over pixel data: with a URL, the element carries only
                    // the url attribute and no text.
                    if (_imageUrl != null) {
                        writer.WriteAttributeString("url", _imageUrl);
                    }
                    if (_imageUrl == null) {
                        if (_imageEncoding == null) {
                            // Reached only with a bitmap present and neither URL nor encoding;
                            // Width*Height is just the stream's starting capacity, and the stream
                            // grows as the PNG is saved.
                            using (MemoryStream stream = new MemoryStream(_image.Width * _image.Height)) {
                                _image.Save(stream, ImageFormat.Png);
                                // Caching the result means later writes reuse this text until the
                                // Image setter clears it.
                                _imageEncoding = Convert.ToBase64String(stream.ToArray());
                            }
                        }
                        writer.WriteString(_imageEncoding);
                    }
                    writer.WriteEndElement();
                }
            }
            if (this.ShouldSerializeShadow()) {
                // The shadow writes its own child element, placed after any Image child.
                _shadow.WriteXml(writer, mode);
            }

            writer.WriteEndElement();
            return true;
        }
        //......................................................................
        public bool HasNonDefaultValues(bool forceChildren)
        {
            // NOTE: The check for shadow necessity is necessary to prevent the code from
            // generating extraneous "<Skin>" XML elements.
            if (_textColor != Color.Black || _edgeLeftWidth != 1 || _edgeRightWidth != 1 ||
                _edgeTopHeight != 1 || _edgeBottomHeight != 1 || _edgeScalingLeft != EdgeScaling.Stretch ||
                _edgeScalingRight != EdgeScaling.Stretch || _edgeScalingTop != EdgeScaling.Stretch ||
                _edgeScalingBottom != EdgeScaling.Stretch || _edgeScalingCenter != EdgeScaling.Stretch ||
                _textOffsetX != 0 || _textOffsetY != 0 ||
                _downTextDeltaX != 1 || _downTextDeltaY != 1 ||
                _imageEncoding != null || _imageUrl != null || _image != null)
                return true;

            // With forceChildren false, only the skin's own fields count; WriteToXml passes false
            // to decide on attributes and Image, and true to decide whether to write anything at
            // all.
            if (forceChildren && ShouldSerializeShadow()) return true;

            return false;
        }

        public bool ReadFromXml(XmlReader/*!*/ reader)
        {  
            Check.NotNull(reader, "reader");
            // The reader must be on the Skin start element; on any other element this returns
            // false without moving the reader or touching any field.
            if (reader.Name != "Skin") return false;
            string value;

            // Load the attributes...
            value = reader.GetAttribute("tc");
            // Every attribute is either parsed or reset to its default, so the fields are replaced
            // rather than merged with earlier values; they are assigned directly, so no Modified
            // event is raised during the load.
            if (value != null) {
                _textColor = ImageEffects.ParseHexColor(value);
            } else {
                _textColor = Color.Black;
            }

            value = reader.GetAttribute("elw");
            if (value != null) {
                _edgeLeftWidth = Toolbox.FastParseInt32(value);
            } else {
                _edgeLeftWidth = 1;
            }
            value = reader.GetAttribute("erw");
            if (value != null) {
                _edgeRightWidth = Toolbox.FastParseInt32(value);
            } else {
                _edgeRightWidth = 1;
            }
            value = reader.GetAttribute("eth");
            if (value != null) {
                _edgeTopHeight = Toolbox.FastParseInt32(value);
            } else {
                _edgeTopHeight = 1;
            }
            value = reader.GetAttribute("ebh");
            if (value != null) {
                _edgeBottomHeight = Toolbox.FastParseInt32(value);
            } else {
                _edgeBottomHeight = 1;
            }

            value = reader.GetAttribute("els");
            if (value != null) {
                _edgeScalingLeft = (EdgeScaling)Toolbox.FastParseInt32(value);
            } else {
                _edgeScalingLeft = EdgeScaling.Stretch;
            }
            value = reader.GetAttribute("ers");
            if (value != null) {
                _edgeScalingRight = (EdgeScaling)Toolbox.FastParseInt32(value);
            } else {
                _edgeScalingRight = EdgeScaling.Stretch;
            }
            value = reader.GetAttribute("ets");
            if (value != null) {
                _edgeScalingTop = (EdgeScaling)Toolbox.FastParseInt32(value);
            } else {
                _edgeScalingTop = EdgeScaling.Stretch;
            }
            value = reader.GetAttribute("ebs");
            if (value != null) {
                _edgeScalingBottom = (EdgeScaling)Toolbox.FastParseInt32(value);
            } else {
                _edgeScalingBottom = EdgeScaling.Stretch;
            }
            value = reader.GetAttribute("ecs");
            if (value != null) {
                _edgeScalingCenter = (EdgeScaling)Toolbox.FastParseInt32(value);
            } else {
                _edgeScalingCenter = EdgeScaling.Stretch;
            }

            value = reader.GetAttribute("ox");
            if (value != null) {
                _textOffsetX = Toolbox.FastParseInt32(value);
            } else {
                _textOffsetX = 0;
            }
            value = reader.GetAttribute("oy");
            if (value != null) {
                _textOffsetY = Toolbox.FastParseInt32(value);
            } else {
                _textOffsetY = 0;
            }

            value = reader.GetAttribute("dox");
            if (value != null) {
                _downTextDeltaX = Toolbox.FastParseInt32(value);
            } else {
                _downTextDeltaX = 1;
            }
            value = reader.GetAttribute("doy");
            if (value != null) {
                _downTextDeltaY = Toolbox.FastParseInt32(value);
            } else {
                _downTextDeltaY = 1;
            }

            // Load the child elements...
            _image = null;
            // Image state is cleared before the children are read, so a Skin without an Image
            // child ends up with no image at all.
            _imageUrl = null;
            _imageEncoding = null;

            // A self-closing Skin has no children, so the shadow is reset here and the reader is
            // moved past the element, leaving it on the following node for the caller.
            if (reader.IsEmptyElement) {
                _shadow.SetDefaults();
                reader.Read();
                return true;
            }

            // Steps into the content; the loop then dispatches on each child start element until
            // it meets a non-start node.
            reader.Read();

            while (!reader.EOF) {
                reader.MoveToContent();
                if (reader.IsStartElement()) {
                    switch (reader.Name) {
                        case "Image":
                            _imageUrl = reader.GetAttribute("url");
                            if (_imageUrl != null) {
                                // A URL that does not yield a Bitmap fails the read, and the
                                // attributes already loaded stay in place.
                                _image = Toolbox.LoadImage(_imageUrl) as Bitmap;
                                if (_image == null) return false;
                                reader.Skip();
                            } else {
                                if (reader.IsEmptyElement) return false;
                                // Read moves onto the text, ReadString collects the base64 text
                                // and stops at the end tag, and the second Read steps past that
                                // end tag.
                                reader.Read();
                                _imageEncoding = reader.ReadString();
                                reader.Read();
                                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(_imageEncoding)))
                                using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(stream)) {
                                    _image = new Bitmap(decoded);
                                }
                            }
                            break;
                        case "Shadow":
                            // A failed shadow load fails the whole read. The shadow reads only
                            // its attributes, so its element is skipped here.
                            if (!_shadow.ReadXml(reader)) return false;
                            reader.Skip();
                            break;
                        default:
                            // Unknown children are skipped whole, so newer or foreign elements do
                            // not stop the load.
                            reader.Skip();
                            break;
                    }
                }

                else {
                    // A non-start node here, normally the Skin end tag, is consumed, which leaves
                    // the reader after the element as in the self-closing case.
                    reader.Read();
                    break;
                }
            }
            return true;
        }
        //......................................................................
        public void MakeReadOnly()
        {
            // Only sets the flag; the internal SetReadOnly can also clear it from within the same
            // assembly.
            SetReadOnly(true);
        }
        //......................................................................
        internal void SetReadOnly(bool isReadOnly)
        {
            _isReadOnly = isReadOnly;
        }
    } //.class Skin
    #endregion

    //.........................................................................
}
