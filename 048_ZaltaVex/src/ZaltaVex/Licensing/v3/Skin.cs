/*
 * Skin holds the look of a drawn item: a bitmap split by four edge sizes, one scaling mode per
 * edge and for the center, the text color and offset, how far the text shifts when pressed, and a
 * drop shadow. Most property setters raise Changed, and changes inside the shadow are forwarded
 * through the same event. WriteXml stores the settings as a "Skin" element with short attribute
 * names and writes only values that differ from their defaults. ReadXml reads that form back and
 * resets any absent attribute to its default. The image is stored either as a url or as inline
 * base64 PNG text, which is cached in _imageEncoding.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;
using System.Threading;
using System.Security;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	sealed internal class Skin {
		
#region Events
		/// <summary>
		/// Backing delegate for Changed. The add and remove accessors use a compare-exchange retry
		/// loop so that concurrent subscriptions don't overwrite each other.
		/// </summary>
		System.EventHandler _changed;
		public event System.EventHandler Changed {	add {
				System.EventHandler x = _changed, send;
				do {
					send = x;
					System.EventHandler combined = (System.EventHandler)System.Delegate.Combine(send, value);
					// CompareExchange returns the value it found; if that is not the delegate the
					// new value was built from, another thread changed it in the meantime, so the
					// loop retries from x.
					x = System.Threading.Interlocked.CompareExchange(ref _changed, combined, send);
				}
				while((object)x != (object)send);
			} remove {
				System.EventHandler x = _changed, send;				
				do {
					send = x;
					System.EventHandler removed = (System.EventHandler)System.Delegate.Remove(send, value);
					x = System.Threading.Interlocked.CompareExchange(ref _changed, removed, send);
				}
				while((object)x != (object)send);
			}
		}
		/// <summary>
		/// Raises Changed with this instance as sender, or does nothing when there are no
		/// subscribers.
		/// </summary>
		private void OnChanged(System.EventArgs e) {
			if(_changed != null) _changed(this, e);
		}
#endregion

#region Fields
		/// <summary>
		/// Only SetReadOnly and MakeReadOnly change this flag, and IsReadOnly reports it.
		/// </summary>
		bool _isReadOnly;
		Bitmap _image;
		/// <summary>
		/// Cached base64 PNG text of _image. The Image setter and ReadXml clear it so that stale
		/// data is never written.
		/// </summary>
		string _imageEncoding;
		/// <summary>
		/// When set, WriteXml writes this url in place of inline image data.
		/// </summary>
		string _imageUrl;
		Color _textColor = Color.Black;
		/// <summary>
		/// Edge sizes default to 1, the setters reject values below 1, and WriteXml omits any value
		/// of 1.
		/// </summary>
		int _edgeLeftWidth = 1;
		int _edgeRightWidth = 1;
		int _edgeTopHeight = 1;
		int _edgeBottomHeight = 1;
		Bitmap _flatImage;
		EdgeScaling _edgeScalingTop;
		EdgeScaling _edgeScalingBottom;
		EdgeScaling _edgeScalingRight;
		EdgeScaling _edgeScalingLeft;
		EdgeScaling _edgeScalingCenter;
		int _textOffsetX;
		int _textOffsetY;
		/// <summary>
		/// Pressed-text shifts default to 1 pixel in each direction and are written only when they
		/// differ from 1.
		/// </summary>
		int _downTextDeltaY = 1;
		int _downTextDeltaX = 1;
		/// <summary>
		/// Never null: it is created here, and the Shadow setter replaces null with a new
		/// DropShadow.
		/// </summary>
		DropShadow _shadow = new DropShadow();
#endregion

		/// <summary>
		/// Subscribes to the shadow so that edits to it surface as this skin's Changed event.
		/// </summary>
		public Skin() {
			_shadow.Changed += _shadow_Changed;
		}

		/// <summary>
		/// Copies every setting, but the two bitmaps are shared by reference. The shadow gets its
		/// own DropShadow copy, and neither _isReadOnly nor Changed subscribers are copied, so the
		/// copy starts writable with no listeners.
		/// </summary>
		public Skin(Skin skin) {
			_downTextDeltaX = skin._downTextDeltaX;
			_downTextDeltaY = skin._downTextDeltaY;
			_edgeBottomHeight = skin._edgeBottomHeight;
			_edgeLeftWidth = skin._edgeLeftWidth;
			_edgeRightWidth = skin._edgeRightWidth;
			_edgeScalingBottom = skin._edgeScalingBottom;
			_edgeScalingCenter = skin._edgeScalingCenter;
			_edgeScalingLeft = skin._edgeScalingLeft;
			_edgeScalingRight = skin._edgeScalingRight;
			_edgeScalingTop = skin._edgeScalingTop;
			_edgeTopHeight = skin._edgeTopHeight;
			_image = skin._image;
			_imageEncoding = skin._imageEncoding;
			_imageUrl = skin._imageUrl;
			_flatImage = skin._flatImage;
			_textColor = skin._textColor;
			_textOffsetX = skin._textOffsetX;
			_textOffsetY = skin._textOffsetY;
			// Unhooks the shadow created by the field initializer before it is replaced, then
			// hooks the copy.
			_shadow.Changed -= _shadow_Changed;
			_shadow = new DropShadow(skin._shadow);
			_shadow.Changed += _shadow_Changed;
		}

		/// <summary>
		/// Forwards the shadow's own event args unchanged.
		/// </summary>
		private void _shadow_Changed(object sender, EventArgs e) {
			OnChanged(e);
		}

		public bool IsReadOnly {
			get { return _isReadOnly; }
		}

		public Bitmap Image {
			get { return _image; }
			// Clears the url and cached encoding so the next WriteXml re-encodes the new bitmap
			// inline. Changed is raised even when the same bitmap is assigned again.
			set {
				_imageEncoding = null;
				_imageUrl = null;
				_image = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		public Bitmap FlatImage {
			get { return _flatImage; }
			set {
				_flatImage = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the color of the text in the item.</summary>
		public Color TextColor {
			get { return _textColor; }
			set {
				// Unlike the other setters, this one raises Changed only when the color actually
				// differs.
				if(_textColor != value) {
					_textColor = value;
					this.OnChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>Gets and sets the width of the left edge of the border.</summary>
		[DefaultValue(1)]
		public int EdgeLeftWidth {
			get { return _edgeLeftWidth; }
			set {
				// A value of zero or less throws before the field changes, so no event is raised.
				if(value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeLeftWidth = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the width of the right edge of the border.</summary>
		[DefaultValue(1)]
		public int EdgeRightWidth {
			get { return _edgeRightWidth; }
			set {
				if(value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeRightWidth = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the height of the top edge of the border.</summary>
		[DefaultValue(1)]
		public int EdgeTopHeight {
			get { return _edgeTopHeight; }
			set {
				if(value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeTopHeight = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the height of the bottom edge of the border.</summary>
		[DefaultValue(1)]
		public int EdgeBottomHeight {
			get { return _edgeBottomHeight; }
			set {
				if(value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeBottomHeight = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the scaling method for the top edge of the border.</summary>
		[DefaultValue(EdgeScaling.Stretch)]
		public EdgeScaling EdgeScalingTop {
			get { return _edgeScalingTop; }
			set {
				_edgeScalingTop = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the scaling method for the bottom edge of the border.</summary>
		[DefaultValue(EdgeScaling.Stretch)]
		public EdgeScaling EdgeScalingBottom {
			get { return _edgeScalingBottom; }
			set {
				_edgeScalingBottom = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the scaling method for the right edge of the border.</summary>
		[DefaultValue(EdgeScaling.Stretch)]
		public EdgeScaling EdgeScalingRight {
			get { return _edgeScalingRight; }
			set {
				_edgeScalingRight = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the scaling method for the left edge of the border.</summary>
		[DefaultValue(EdgeScaling.Stretch)]
		public EdgeScaling EdgeScalingLeft {
			get { return _edgeScalingLeft; }
			set {
				_edgeScalingLeft = value;
				this.OnChanged(EventArgs.Empty);
			}
		}
		
		/// <summary>Gets and sets the scaling method for the center of the border.</summary>
		[DefaultValue(EdgeScaling.Stretch)]
		public EdgeScaling EdgeScalingCenter {
			get { return _edgeScalingCenter; }
			set {
				_edgeScalingCenter = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the horizontal offset of the text to the center of the item.</summary>
		[DefaultValue(0)]
		public int TextOffsetX {
			get { return _textOffsetX; }
			set {
				_textOffsetX = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the vertical offset of the text to the center of the item.</summary>
		[DefaultValue(0)]
		public int TextOffsetY {
			get { return _textOffsetY; }
			set {
				_textOffsetY = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the amount the text moves down when pressed.</summary>
		[DefaultValue(1)]
		public int DownTextDeltaY {
			get { return _downTextDeltaY; }
			set {
				_downTextDeltaY = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the amount the text moves to the right when pressed.</summary>
		[DefaultValue(1)]
		public int DownTextDeltaX {
			get { return _downTextDeltaX; }
			set {
				_downTextDeltaX = value;
				this.OnChanged(EventArgs.Empty);
			}
		}

		/// <summary>Gets and sets the shadow cast by the item.</summary>
		public DropShadow Shadow {
			get { return _shadow; }
			// Moves the event subscription from the old shadow to the new one. This setter itself
			// does not raise Changed.
			set {
				if(_shadow != null) _shadow.Changed -= _shadow_Changed;
				if(value == null) value = new DropShadow();
				_shadow = value;
				_shadow.Changed += _shadow_Changed;
			}
		}

		/// <summary>Indicates whether the shadow properties include values other than their defaults.</summary>
		/// <returns>true if the shadow properties include non-default values; otherwise false.</returns>
		private bool ShouldSerializeShadow() {
			// The ShouldSerialize and Reset method names follow the pattern that component-model
			// property descriptors look up by reflection.
			return _shadow.HasNonDefaultValues();
		}

		/// <summary>Resets the DropShadow property to its default.</summary>
		private void ResetShadow() {
			_shadow.Reset();
		}

		public override string ToString()
		{
			// Returns an empty string in every case.
			return String.Empty;
		}

		#region Resource Export
		/// <summary>
		/// Returns false and writes nothing when every value, shadow included, is at its default.
		/// For example, a skin with only EdgeLeftWidth = 3 writes a Skin element with just elw="3".
		/// </summary>
		public bool WriteXml(XmlWriter writer, SerializationMode mode) {
			LicenseGuard.RequireNotNull(writer, "writer");
			if(HasNonDefaultValues(true)) {
				writer.WriteStartElement("Skin");
				// Attributes and the Image child are gated without the shadow, so a skin that
				// differs only in its shadow writes a Skin element holding just the shadow child.
				if(HasNonDefaultValues(false)) {
					if(_textColor != Color.Black) writer.WriteAttributeString("tc", ImageEffects.ToHexString(_textColor));
					if(_edgeLeftWidth != 1) writer.WriteAttributeString("elw", XmlConvert.ToString(_edgeLeftWidth));
					if(_edgeRightWidth != 1) writer.WriteAttributeString("erw", XmlConvert.ToString(_edgeRightWidth));
					if(_edgeTopHeight != 1) writer.WriteAttributeString("eth", XmlConvert.ToString(_edgeTopHeight));
					if(_edgeBottomHeight != 1) writer.WriteAttributeString("ebh", XmlConvert.ToString(_edgeBottomHeight));
					if(_edgeScalingLeft != EdgeScaling.Stretch) writer.WriteAttributeString("els", XmlConvert.ToString((int)_edgeScalingLeft));
					if(_edgeScalingRight != EdgeScaling.Stretch) writer.WriteAttributeString("ers", XmlConvert.ToString((int)_edgeScalingRight));
					if(_edgeScalingTop != EdgeScaling.Stretch) writer.WriteAttributeString("ets", XmlConvert.ToString((int)_edgeScalingTop));
					if(_edgeScalingBottom != EdgeScaling.Stretch) writer.WriteAttributeString("ebs", XmlConvert.ToString((int)_edgeScalingBottom));
					if(_edgeScalingCenter != EdgeScaling.Stretch) writer.WriteAttributeString("ecs", XmlConvert.ToString((int)_edgeScalingCenter));
					if(_textOffsetX != 0) writer.WriteAttributeString("ox", XmlConvert.ToString(_textOffsetX));
					if(_textOffsetY != 0) writer.WriteAttributeString("oy", XmlConvert.ToString(_textOffsetY));
					if(_downTextDeltaX != 1) writer.WriteAttributeString("dox", XmlConvert.ToString(_downTextDeltaX));
					if(_downTextDeltaY != 1) writer.WriteAttributeString("doy", XmlConvert.ToString(_downTextDeltaY));
					// A url takes precedence over the bitmap; otherwise the bitmap is saved as PNG
					// and converted to base64 once, then reused from _imageEncoding on later
					// writes.
					if(_image != null || _imageUrl != null) {
						writer.WriteStartElement("Image");
						if(_imageUrl != null) writer.WriteAttributeString("url", _imageUrl);
						if(_imageUrl == null) {
							if(_imageEncoding == null) {
								// Width times height is only an initial capacity hint; the stream
								// grows as needed.
								using(MemoryStream stream = new MemoryStream(_image.Width * _image.Height))
								{
									_image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
									_imageEncoding = Convert.ToBase64String(stream.ToArray());
								}
							}
							writer.WriteString(_imageEncoding);
						}
						writer.WriteEndElement();
					}
				}
				if(ShouldSerializeShadow()) _shadow.WriteXml(writer, mode);
				writer.WriteEndElement();
				return true;
			}
			return false;
		}

		/// <summary>
		/// "Default" means black text, edges of 1, Stretch scaling everywhere, zero offsets,
		/// pressed shifts of 1, and no image or url; includeShadow also asks the shadow.
		/// </summary>
		public bool HasNonDefaultValues(bool includeShadow) {
			if(_textColor != Color.Black) return true;
			if(_edgeLeftWidth != 1) return true;
			if(_edgeRightWidth != 1) return true;
			if(_edgeTopHeight != 1 || _edgeBottomHeight != 1 || _edgeScalingLeft != EdgeScaling.Stretch
				|| _edgeScalingRight != EdgeScaling.Stretch || _edgeScalingTop != EdgeScaling.Stretch || _edgeScalingBottom != EdgeScaling.Stretch
				|| _edgeScalingCenter != EdgeScaling.Stretch || _textOffsetX != 0 || _textOffsetY != 0 || _downTextDeltaX != 1
				|| _downTextDeltaY != 1 || _image != null) return true;
			if(_imageUrl != null) return true;
			if(includeShadow && ShouldSerializeShadow()) return true;
			return false;
		}

		/// <summary>
		/// The reader must be positioned on a Skin element; otherwise the method returns false
		/// without moving the reader. Fields are assigned directly, not through the setters, so no
		/// Changed event fires and the edge-size checks are not applied.
		/// </summary>
		public bool ReadXml(XmlReader reader) {
			LicenseGuard.RequireNotNull(reader, "reader");
			if(reader.Name != "Skin")
				return false;

			string value = reader.GetAttribute("tc");
			if(value != null)
				_textColor = ImageEffects.ParseColor(value);
			else
				_textColor = Color.Black;
			value = reader.GetAttribute("elw");
			if(value != null)
				_edgeLeftWidth = ConfigValues.ParseInt32(value);
			else
				_edgeLeftWidth = 1;
			value = reader.GetAttribute("erw");
			if(value != null)
				_edgeRightWidth = ConfigValues.ParseInt32(value);
			else
				_edgeRightWidth = 1;
			value = reader.GetAttribute("eth");
			if(value != null)
				_edgeTopHeight = ConfigValues.ParseInt32(value);
			else
				_edgeTopHeight = 1;
			value = reader.GetAttribute("ebh");
			if(value != null)
				_edgeBottomHeight = ConfigValues.ParseInt32(value);
			else
				_edgeBottomHeight = 1;
			value = reader.GetAttribute("els");
			if(value != null)
				_edgeScalingLeft = (EdgeScaling)ConfigValues.ParseInt32(value);
			else
				_edgeScalingLeft = EdgeScaling.Stretch;
			value = reader.GetAttribute("ers");
			if(value != null)
				_edgeScalingRight = (EdgeScaling)ConfigValues.ParseInt32(value);
			else
				_edgeScalingRight = EdgeScaling.Stretch;
			value = reader.GetAttribute("ets");
			if(value != null)
				_edgeScalingTop = (EdgeScaling)ConfigValues.ParseInt32(value);
			else
				_edgeScalingTop = EdgeScaling.Stretch;
			value = reader.GetAttribute("ebs");
			if(value != null)
				_edgeScalingBottom = (EdgeScaling)ConfigValues.ParseInt32(value);
			else
				_edgeScalingBottom = EdgeScaling.Stretch;
			value = reader.GetAttribute("ecs");
			if(value != null)
				_edgeScalingCenter = (EdgeScaling)ConfigValues.ParseInt32(value);
			else
				_edgeScalingCenter = EdgeScaling.Stretch;
			value = reader.GetAttribute("ox");
			if(value != null)
				_textOffsetX = ConfigValues.ParseInt32(value);
			else
				_textOffsetX = 0;
			value = reader.GetAttribute("oy");
			if(value != null)
				_textOffsetY = ConfigValues.ParseInt32(value);
			else
				_textOffsetY = 0;
			value = reader.GetAttribute("dox");
			if(value != null)
				_downTextDeltaX = ConfigValues.ParseInt32(value);
			else
				_downTextDeltaX = 1;
			value = reader.GetAttribute("doy");
			if(value != null)
				_downTextDeltaY = ConfigValues.ParseInt32(value);
			else
				_downTextDeltaY = 1;
			// Clears all image state before reading the children, so a Skin without an Image child
			// ends up with no image.
			_image = null;
			_imageUrl = null;
			_imageEncoding = null;

			// A self-closing Skin has no children, so the shadow is reset to its defaults and the
			// reader moves past the element.
			if(reader.IsEmptyElement) {
				_shadow.Reset();
				reader.Read();
				return true;
			}
			reader.Read();
			// Child elements are handled in turn until non-start content such as the closing tag
			// appears, which is read past to end the loop.
			while(!reader.EOF) {
				reader.MoveToContent();
				if(reader.IsStartElement()) {
					switch(reader.Name) {
						case "Image":
							_imageUrl = reader.GetAttribute("url");
							if(_imageUrl != null) {
								// A url that does not load as a Bitmap makes the whole read fail,
								// leaving the reader inside the Image element.
								if((_image = ConfigValues.LoadImage(_imageUrl) as Bitmap) == null) return false;
								reader.Skip();
							} else if(reader.IsEmptyElement) {
								// An Image element with neither a url nor any content is rejected.
								return false;
							} else {
								reader.Read();
								// The base64 text is kept as the cache, so writing the skin again
								// reuses it without re-encoding.
								_imageEncoding = reader.ReadString();
								reader.Read();
								using(MemoryStream stream = new MemoryStream(Convert.FromBase64String(_imageEncoding)))
									_image = Bitmap.FromStream(stream) as Bitmap;
							}
							break;
						case "Shadow":
							// Parsing of the shadow is delegated to DropShadow, and a failure
							// there aborts the skin read.
							if(!_shadow.ReadXml(reader)) return false;
							break;
						default:
							// Unknown child elements are skipped whole, subtree included.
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
		#endregion

		/// <summary>
		/// SetReadOnly is internal and can clear the flag, while the public MakeReadOnly can only
		/// set it.
		/// </summary>
		internal void SetReadOnly(bool value) {
			_isReadOnly = value;
		}

		public void MakeReadOnly() {
			SetReadOnly(true);
		}
	}
}
