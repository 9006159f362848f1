using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace ZaltaVex.Licensing.v3 {
   /// <summary>
   /// Skin image and layout settings for a skinned control.
   /// </summary>
   [Serializable]
   [TypeConverter(typeof (ExpandableObjectConverter))]
   internal sealed class Skin {
      /// <summary>
      /// Raised when a property value has changed.
      /// </summary>
      public event EventHandler Changed;

      private void OnChanged(EventArgs e) {
         if (Changed != null)
            Changed(this, e);
      }

      private bool _isReadOnly;
      private Bitmap _image;
      private string _imageEncoding;
      private string _imageUrl;
      private Bitmap _flatImage;
      private Color _textColor = Color.Black;
      private EdgeScaling _edgeScalingTop;
      private EdgeScaling _edgeScalingBottom;
      private EdgeScaling _edgeScalingRight;
      private EdgeScaling _edgeScalingLeft;
      private EdgeScaling _edgeScalingCenter;
      private int _textOffsetX;
      private int _textOffsetY;
      private int _edgeLeftWidth = 1;
      private int _edgeRightWidth = 1;
      private int _edgeTopHeight = 1;
      private int _edgeBottomHeight = 1;
      private int _downTextDeltaY = 1;
      private int _downTextDeltaX = 1;
      private DropShadow _shadow = new DropShadow();

      /// <summary>
      /// Creates a new Skin.
      /// </summary>
      public Skin() {
         _shadow.Changed += OnShadowChanged;
      }

      /// <summary>
      /// Creates a new Skin from the existing Skin.
      /// </summary>
      public Skin(Skin s) {
         _downTextDeltaX = s._downTextDeltaX;
         _downTextDeltaY = s._downTextDeltaY;
         _edgeBottomHeight = s._edgeBottomHeight;
         _edgeLeftWidth = s._edgeLeftWidth;
         _edgeRightWidth = s._edgeRightWidth;
         _edgeScalingBottom = s._edgeScalingBottom;
         _edgeScalingCenter = s._edgeScalingCenter;
         _edgeScalingLeft = s._edgeScalingLeft;
         _edgeScalingRight = s._edgeScalingRight;
         _edgeScalingTop = s._edgeScalingTop;
         _edgeTopHeight = s._edgeTopHeight;
         // The bitmaps are shared with the source skin, not cloned, so disposing either skin's
         // image affects both. The read-only flag is not copied.
         _image = s._image;
         _flatImage = s._flatImage;
         _imageEncoding = s._imageEncoding;
         _imageUrl = s._imageUrl;
         _textColor = s._textColor;
         _textOffsetX = s._textOffsetX;
         _textOffsetY = s._textOffsetY;
         // In this constructor the field initializer has already created a default shadow. The
         // constructor unhooks that shadow and then hooks the copy, so change notices come only
         // from the shadow this skin now owns.
         _shadow.Changed -= OnShadowChanged;
         _shadow = new DropShadow(s.Shadow);
         _shadow.Changed += OnShadowChanged;
      }

      void OnShadowChanged(object sender, EventArgs e) {
         OnChanged(e);
      }

      /// <summary>
      /// Gets whether the values in this Skin can be changed.
      /// </summary>
      public bool IsReadOnly { get { return _isReadOnly; } }

      /// <summary>
      /// The skin image to be used.
      /// </summary>
      public Bitmap Image {
         get { return _image; }
         // Assigning a bitmap discards any URL or cached encoding, which would otherwise describe
         // the previous image. Changed is raised even when the same value is assigned again.
         set {
            _image = value;
            _imageEncoding = null;
            _imageUrl = null;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The flat version of the skin image to be used.
      /// </summary>
      public Bitmap FlatImage {
         get { return _flatImage; }
         set {
            _flatImage = value;
            OnChanged(EventArgs.Empty);

         }
      }

      /// <summary>
      /// The text color.
      /// </summary>
      public Color TextColor {
         get { return _textColor; }
         set {
            // Only TextColor suppresses the Changed event when the new value equals the current
            // one. Every other setter raises Changed on each assignment.
            if (_textColor != value) {
               _textColor = value;
               OnChanged(EventArgs.Empty);
            }
         }
      }

      /// <summary>
      /// The left edge width of the skin in pixels.
      /// </summary>
      [DefaultValue(1)]
      public int EdgeLeftWidth {
         get { return _edgeLeftWidth; }
         set {
            // Edge sizes must be at least 1; the value 1 is also the default that WriteXml omits.
            if (value < 1)
               throw new ArgumentOutOfRangeException("value");
            _edgeLeftWidth = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The right edge width of the skin in pixels.
      /// </summary>
      [DefaultValue(1)]
      public int EdgeRightWidth {
         get { return _edgeRightWidth; }
         set {
            if (value < 1)
               throw new ArgumentOutOfRangeException("value");
            _edgeRightWidth = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The top edge height of the skin in pixels.
      /// </summary>
      [DefaultValue(1)]
      public int EdgeTopHeight {
         get { return _edgeTopHeight; }
         set {
            if (value < 1)
               throw new ArgumentOutOfRangeException("value");
            _edgeTopHeight = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The bottom edge height of the skin in pixels.
      /// </summary>
      [DefaultValue(1)]
      public int EdgeBottomHeight {
         get { return _edgeBottomHeight; }
         set {
            if (value < 1)
               throw new ArgumentOutOfRangeException("value");
            _edgeBottomHeight = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Edge scaling mode for the skin's top edge.
      /// </summary>
      [DefaultValue(default(EdgeScaling))]
      public EdgeScaling EdgeScalingTop {
         get { return _edgeScalingTop; }
         set {
            _edgeScalingTop = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Edge scaling mode for the skin's bottom edge.
      /// </summary>
      [DefaultValue(default(EdgeScaling))]
      public EdgeScaling EdgeScalingBottom {
         get { return _edgeScalingBottom; }
         set {
            _edgeScalingBottom = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Edge scaling mode for the skin's right edge.
      /// </summary>
      [DefaultValue(default(EdgeScaling))]
      public EdgeScaling EdgeScalingRight {
         get { return _edgeScalingRight; }
         set {
            _edgeScalingRight = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Edge scaling mode for the skin's left edge.
      /// </summary>
      [DefaultValue(default(EdgeScaling))]
      public EdgeScaling EdgeScalingLeft {
         get { return _edgeScalingLeft; }
         set {
            _edgeScalingLeft = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Edge scaling mode for the skin's inner section.
      /// </summary>
      [DefaultValue(default(EdgeScaling))]
      public EdgeScaling EdgeScalingCenter {
         get { return _edgeScalingCenter; }
         set {
            _edgeScalingCenter = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The X axis offset of the label text.
      /// </summary>
      [DefaultValue(0)]
      public int TextOffsetX {
         get { return _textOffsetX; }
         set {
            _textOffsetX = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The Y axis offset of the label text.
      /// </summary>
      [DefaultValue(0)]
      public int TextOffsetY {
         get { return _textOffsetY; }
         set {
            _textOffsetY = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The Y axis offset of the label text when the skin is Down.
      /// </summary>
      [DefaultValue(1)]
      public int DownTextDeltaY {
         get { return _downTextDeltaY; }
         set {
            _downTextDeltaY = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// The X axis offset of the label text when the skin is Down.
      /// </summary>
      [DefaultValue(1)]
      public int DownTextDeltaX {
         get { return _downTextDeltaX; }
         set {
            _downTextDeltaX = value;
            OnChanged(EventArgs.Empty);
         }
      }

      /// <summary>
      /// Gets or sets the skin's drop shadow.
      /// </summary>
      public DropShadow Shadow {
         get { return _shadow; }
         // The old shadow is unhooked first so that its later edits no longer raise this skin's
         // Changed event. A null value is replaced by a default shadow, which keeps _shadow
         // non-null for ShouldSerializeShadow and WriteXml. Assigning a shadow does not itself
         // raise Changed.
         set {
            if (_shadow != null)
               _shadow.Changed -= OnShadowChanged;
            if (value == null)
               value = new DropShadow();
            _shadow = value;
            _shadow.Changed += OnShadowChanged;
         }
      }

      private bool ShouldSerializeShadow() {
         return _shadow.akr();
      }

      private void ResetShadow() {
         _shadow.aks();
      }

      /// <summary>
      /// Returns a string representation of the Skin.
      /// </summary>
      public override string ToString() {
         return "";
      }

      /// <summary>
      /// Writes the Skin to an Xml stream.
      /// </summary>
      public bool WriteXml(XmlWriter writer, SigningContext context) {
         ArgumentGuard.buk(writer, "writer");
         if (!ShouldWrite(true))
            return false;
         writer.WriteStartElement("Skin");
         // The outer ShouldWrite(true) admits a skin whose only difference from the defaults is
         // the shadow. This inner check then skips every attribute, so the element holds just the
         // shadow.
         if (ShouldWrite(false)) {
            if (_textColor != Color.Black)
               writer.WriteAttributeString("tc", ColorUtil.Ⅰ(_textColor));
            if (_edgeLeftWidth != 1)
               writer.WriteAttributeString("elw", XmlConvert.ToString(_edgeLeftWidth));
            if (_edgeRightWidth != 1)
               writer.WriteAttributeString("erw", XmlConvert.ToString(_edgeRightWidth));
            if (_edgeTopHeight != 1)
               writer.WriteAttributeString("eth", XmlConvert.ToString(_edgeTopHeight));
            if (_edgeBottomHeight != 1)
               writer.WriteAttributeString("ebh", XmlConvert.ToString(_edgeBottomHeight));
            if (_edgeScalingLeft != 0)
               writer.WriteAttributeString("els", XmlConvert.ToString((int) _edgeScalingLeft));
            if (_edgeScalingRight != 0)
               writer.WriteAttributeString("ers", XmlConvert.ToString((int) _edgeScalingRight));
            if (_edgeScalingTop != 0)
               writer.WriteAttributeString("ets", XmlConvert.ToString((int) _edgeScalingTop));
            if (_edgeScalingBottom != 0)
               writer.WriteAttributeString("ebs", XmlConvert.ToString((int) _edgeScalingBottom));
            if (_edgeScalingCenter != 0)
               writer.WriteAttributeString("ecs", XmlConvert.ToString((int) _edgeScalingCenter));
            if (_textOffsetX != 0)
               writer.WriteAttributeString("ox", XmlConvert.ToString(_textOffsetX));
            if (_textOffsetY != 0)
               writer.WriteAttributeString("oy", XmlConvert.ToString(_textOffsetY));
            if (_downTextDeltaX != 1)
               writer.WriteAttributeString("dox", XmlConvert.ToString(_downTextDeltaX));
            if (_downTextDeltaY != 1)
               writer.WriteAttributeString("doy", XmlConvert.ToString(_downTextDeltaY));
            // The Image element is written when there is a bitmap, an encoding or a URL. A bitmap
            // assigned through the Image setter clears both, so it is encoded again below.
            if (_imageEncoding != null || _imageUrl != null || _image != null) {
               writer.WriteStartElement("Image");
               if (_imageUrl != null)
                  writer.WriteAttributeString("url", _imageUrl);
               // A URL takes precedence over inline data, so when both are set only the url
               // attribute is written and the encoded text is omitted.
               if (_imageUrl == null) {
                  if (_imageEncoding == null) {
                     // This branch runs when _imageUrl and _imageEncoding are both null while the
                     // outer test held, which implies _image is set, so the bitmap is encoded
                     // here. The stream capacity, width times height, is only an initial size
                     // hint. For example, a 40 by 20 image starts with 800 bytes and the stream
                     // grows as needed.
                     using (MemoryStream m = new MemoryStream(_image.Width * _image.Height)) {
                        _image.Save(m, System.Drawing.Imaging.ImageFormat.Png);
                        // The encoding is cached in the field, so later writes reuse the same
                        // Base64 text instead of saving the bitmap again.
                        _imageEncoding = Convert.ToBase64String(m.ToArray());
                     }
                  }
                  writer.WriteString(_imageEncoding);
               }
               writer.WriteEndElement();
            }
         }
         if (ShouldSerializeShadow())
            _shadow.akp(writer, context);
         writer.WriteEndElement();
         return true;
      }

      /// <summary>
      /// Returns true if the Skin will be written when WriteXml() is called.
      /// </summary>
      public bool ShouldWrite(bool includeShadow) {
         // Each test mirrors a default that WriteXml omits: Black text, edge sizes of 1, scaling
         // of 0, offsets of 0, down deltas of 1. A field changed here must change in WriteXml and
         // in ReadXml too, or the saved and reloaded values will drift apart.
         if (_textColor != Color.Black || _edgeLeftWidth != 1 || _edgeRightWidth != 1 || _edgeTopHeight != 1 || _edgeBottomHeight != 1 || _edgeScalingLeft != 0 || _edgeScalingRight != 0 || _edgeScalingTop != 0 || _edgeScalingBottom != 0 || _edgeScalingCenter != 0 || _textOffsetX != 0 || _textOffsetY != 0 || _downTextDeltaX != 1 || _downTextDeltaY != 1 || _imageEncoding != null || _imageUrl != null || _image != null)
            return true;
         if (includeShadow && ShouldSerializeShadow())
            return true;
         return false;
      }

      /// <summary>
      /// Reads the Skin from an Xml stream.
      /// </summary>
      public bool ReadXml(XmlReader reader) {
         ArgumentGuard.buk(reader, "reader");
         if (reader.Name != "Skin")
            return false;
         // Every attribute that is missing resets its field to the default rather than keeping the
         // current value. This makes reading the exact inverse of WriteXml's omit-if-default rule.
         // Fields are assigned directly, so no Changed events are raised and the edge-size range
         // check of at least 1 is not applied.
         string s = reader.GetAttribute("tc");
         if (s != null)
            _textColor = ColorUtil.Ⅱ(s);
         else
            _textColor = Color.Black;
         s = reader.GetAttribute("elw");
         if (s != null)
            _edgeLeftWidth = LicenseConverter.Ⅻ(s);
         else
            _edgeLeftWidth = 1;
         s = reader.GetAttribute("erw");
         if (s != null)
            _edgeRightWidth = LicenseConverter.Ⅻ(s);
         else
            _edgeRightWidth = 1;
         s = reader.GetAttribute("eth");
         if (s != null)
            _edgeTopHeight = LicenseConverter.Ⅻ(s);
         else
            _edgeTopHeight = 1;
         s = reader.GetAttribute("ebh");
         if (s != null)
            _edgeBottomHeight = LicenseConverter.Ⅻ(s);
         else
            _edgeBottomHeight = 1;
         s = reader.GetAttribute("els");
         if (s != null)
            _edgeScalingLeft = (EdgeScaling) LicenseConverter.Ⅻ(s);
         else
            _edgeScalingLeft = 0;
         s = reader.GetAttribute("ers");
         if (s != null)
            _edgeScalingRight = (EdgeScaling) LicenseConverter.Ⅻ(s);
         else
            _edgeScalingRight = 0;
         s = reader.GetAttribute("ets");
         if (s != null)
            _edgeScalingTop = (EdgeScaling) LicenseConverter.Ⅻ(s);
         else
            _edgeScalingTop = 0;
         s = reader.GetAttribute("ebs");
         if (s != null)
            _edgeScalingBottom = (EdgeScaling) LicenseConverter.Ⅻ(s);
         else
            _edgeScalingBottom = 0;
         s = reader.GetAttribute("ecs");
         if (s != null)
            _edgeScalingCenter = (EdgeScaling) LicenseConverter.Ⅻ(s);
         else
            _edgeScalingCenter = 0;
         s = reader.GetAttribute("ox");
         if (s != null)
            _textOffsetX = LicenseConverter.Ⅻ(s);
         else
            _textOffsetX = 0;
         s = reader.GetAttribute("oy");
         if (s != null)
            _textOffsetY = LicenseConverter.Ⅻ(s);
         else
            _textOffsetY = 0;
         s = reader.GetAttribute("dox");
         if (s != null)
            _downTextDeltaX = LicenseConverter.Ⅻ(s);
         else
            _downTextDeltaX = 1;
         s = reader.GetAttribute("doy");
         if (s != null)
            _downTextDeltaY = LicenseConverter.Ⅻ(s);
         else
            _downTextDeltaY = 1;
         // Image state is cleared before the children are read, so a Skin element with no Image
         // child leaves the skin without an image.
         _image = null;
         _imageUrl = null;
         _imageEncoding = null;
         // A self-closing Skin element has no children, so the shadow is reset to its defaults
         // here. In the non-empty path the shadow is reset only implicitly, if a Shadow child is
         // read.
         if (reader.IsEmptyElement) {
            _shadow.aks();
            reader.Read();
            return true;
         }
         reader.Read();
         // Child elements are read until the first non-start node, which should be Skin's end tag.
         // That node is consumed and the loop ends, leaving the reader just past this element.
         while (!reader.EOF) {
            reader.MoveToContent();
            if (reader.IsStartElement()) {
               switch (reader.Name) {
                  case "Image":
                     _imageUrl = reader.GetAttribute("url");
                     if (_imageUrl != null) {
                        // The URL form must resolve to a Bitmap; any other result makes the whole
                        // read fail. At that point the attributes have already been applied and
                        // the reader stays inside the Image element.
                        _image = LicenseConverter.cdo(_imageUrl) as Bitmap;
                        if (_image == null)
                           return false;
                        reader.Skip();
                     } else {
                        // Inline data needs element content, so an empty Image element with no url
                        // attribute fails the read.
                        if (reader.IsEmptyElement)
                           return false;
                        // This sequence steps into the text, reads it, and then advances past the
                        // end tag. The order depends on ReadString stopping at the Image end tag.
                        reader.Read();
                        _imageEncoding = reader.ReadString();
                        reader.Read();
                        // Invalid Base64 makes FromBase64String throw rather than return false.
                        // The decoded text is kept in _imageEncoding so that a later WriteXml can
                        // write it back unchanged.
                        using (MemoryStream m = new MemoryStream(Convert.FromBase64String(_imageEncoding)))
                           _image = System.Drawing.Image.FromStream(m) as Bitmap;
                     }
                     break;
                  case "Shadow":
                     // A Shadow child that fails to read fails the whole read. Fields already
                     // assigned above are not rolled back.
                     if (!_shadow.akq(reader))
                        return false;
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

      /// <summary>
      /// Sets this Skin to be read-only.
      /// </summary>
      public void MarkReadOnly() {
         SetReadOnly(true);
      }

      /// <summary>
      /// The flag is only stored here. None of the setters in this class check it.
      /// </summary>
      internal void SetReadOnly(bool readOnly) {
         _isReadOnly = readOnly;
      }
   }
}
