/*
 * Holds one skin's settings: a bitmap with its optional source URL or cached base64 PNG text, a
 * flat bitmap, text colour, edge sizes, per-edge scaling modes, text offsets and pressed-text
 * deltas, plus a DropShadow whose own Changed events are relayed through this object's Changed.
 * Property setters store the value and raise Changed. WriteToXml emits a "Skin" element with short
 * attribute names only for values that differ from their defaults, followed by nested Image and
 * shadow elements. ReadFromXml reverses this, and GetNeedsSerialized decides whether any of it
 * needs writing at all.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.IO;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
	internal sealed class Skin
	{
		#region Events
		/// <summary>
		/// Raised by the property setters and by any change to the current DropShadow; ReadFromXml
		/// and the DropShadow setter do not raise it.
		/// </summary>
		public event EventHandler Changed;
		void OnChanged(EventArgs e)
		{
			if (Changed != null) Changed(this, e);
		}
		#endregion
		
		#region Variables
		/// <summary>
		/// Set only through MakeReadOnly and exposed through IsReadOnly.
		/// </summary>
		private bool _isReadOnly;

		private Bitmap _image;
		/// <summary>
		/// When writing, a non-null URL takes precedence and is written as an attribute; otherwise
		/// the base64 text is written, created from _image on first use and kept for later writes.
		/// </summary>
		private string _imageEncoding, _imageUrl;
		/// <summary>
		/// Copied and settable, but neither written by WriteToXml nor counted by
		/// GetNeedsSerialized.
		/// </summary>
		private Bitmap _flatImage;
		private Color _textColor = Color.Black;
		/// <summary>
		/// A value of 1 is the default that serialization omits and ReadFromXml restores when the
		/// attribute is absent; the setters reject values below 1.
		/// </summary>
		private int _edgeLeftWidth = 1, _edgeRightWidth = 1, _edgeTopHeight = 1, _edgeBottomHeight = 1;
		private ImageScaleLocations _edgeScalingTop, _edgeScalingBottom, _edgeScalingRight, _edgeScalingLeft, _edgeScalingCenter;
		private int _textOffsetX;
		private int _textOffsetY;
		/// <summary>
		/// The pressed-text deltas default to 1, not 0, and are serialized under that rule as "dox"
		/// and "doy".
		/// </summary>
		private int	_downTextDeltaY = 1;
		private int	_downTextDeltaX = 1;

		/// <summary>
		/// Each instance owns its shadow; the constructors and the DropShadow setter keep
		/// OnDropShadowChanged attached to whichever shadow is current.
		/// </summary>
		private DropShadow _shadow = new DropShadow();
		#endregion
	
		#region Constructor
		public Skin()
		{
			this._shadow.Changed += new EventHandler(this.OnDropShadowChanged);
		}
		/// <summary>
		/// Copies layout, scaling, text, images and image source, and gives the copy its own shadow
		/// wired to this instance.
		/// </summary>
		public Skin(Skin source)
		{
			_downTextDeltaX = source._downTextDeltaX;
			_downTextDeltaY = source._downTextDeltaY;
			_edgeBottomHeight = source._edgeBottomHeight;
			_edgeLeftWidth = source._edgeLeftWidth;
			_edgeRightWidth = source._edgeRightWidth;
			_edgeScalingBottom = source._edgeScalingBottom;
			_edgeScalingCenter = source._edgeScalingCenter;
			_edgeScalingLeft = source._edgeScalingLeft;
			_edgeScalingRight = source._edgeScalingRight;
			_edgeScalingTop = source._edgeScalingTop;
			_edgeTopHeight = source._edgeTopHeight;
			_image = source._image;
			_imageEncoding = source._imageEncoding;
			_imageUrl = source._imageUrl;
			_flatImage = source._flatImage;
			_textColor = source._textColor;
			_textOffsetX = source._textOffsetX;
			_textOffsetY = source._textOffsetY;

			// The field initializer has already created a shadow here; replacing it with a copy of
			// the source's shadow keeps the two skins' shadows separate, so editing one does not
			// raise the other skin's Changed.
			_shadow.Changed -= OnDropShadowChanged;
			_shadow = new DropShadow(source.DropShadow);
			_shadow.Changed += OnDropShadowChanged;
		}
		#endregion
		
		#region Method
		/// <summary>
		/// Forwards the shadow's event arguments unchanged, so listeners see a shadow edit as a
		/// change to the skin.
		/// </summary>
		void OnDropShadowChanged(object sender, EventArgs e)
		{
			OnChanged(e);
		}
		#endregion
		
		#region Properties
		public bool IsReadOnly { get { return _isReadOnly; } }
		/// <summary>
		/// Clearing the URL and encoding makes the next WriteToXml encode this new bitmap as PNG
		/// instead of writing the previous source.
		/// </summary>
		public Bitmap Image { 
			get { return _image; }
			set { 
				_image = value;
				_imageEncoding = null;
				_imageUrl = null; 
				OnChanged(EventArgs.Empty);
			}
		}
		public Bitmap FlatImage { 
			get { return _flatImage; } 
			set { 
				_flatImage = value; 
				OnChanged(EventArgs.Empty);
			}
		}
		/// <summary>
		/// Unlike the other setters, this one raises Changed only when the colour actually differs.
		/// </summary>
		public Color TextColor { 
			get { return _textColor; }
			set { 
				if(_textColor != value) 
				{
					_textColor = value; 
					OnChanged(EventArgs.Empty);
				}
			}
		}

		[DefaultValue(1)]
		public int EdgeLeftWidth { 
			get { return _edgeLeftWidth; }
			set { 
				if (value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeLeftWidth = value; 
				OnChanged(EventArgs.Empty); }
		}
		[DefaultValue(1)]
		public int EdgeRightWidth {
			get { return _edgeRightWidth; }
			set { 
				if (value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeRightWidth = value; 
				OnChanged(EventArgs.Empty); }
		}
		[DefaultValue(1)]
		public int EdgeTopHeight {
			get { return _edgeTopHeight; }
			set { 
				if (value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeTopHeight = value; 
				OnChanged(EventArgs.Empty); }
		}
		[DefaultValue(1)]
		public int EdgeBottomHeight {
			get { return _edgeBottomHeight; }
			set { 
				if (value < 1) throw new ArgumentOutOfRangeException("value");
				_edgeBottomHeight = value; 
				OnChanged(EventArgs.Empty); }
		}
		
		/// <summary>
		/// Serialization treats the numeric value 0 of each scaling field as the default: it is
		/// omitted on write and restored as ImageScaleLocations.None on read.
		/// </summary>
		[DefaultValue(ImageScaleLocations.None)]
		public ImageScaleLocations EdgeScalingTop {
			get { return _edgeScalingTop; }
			set { 
				_edgeScalingTop = value; 
				OnChanged(EventArgs.Empty); 
			}
		}
		[DefaultValue(ImageScaleLocations.None)]
		public ImageScaleLocations EdgeScalingBottom {
			get { return _edgeScalingBottom; }
			set { 
				_edgeScalingBottom = value;
				OnChanged(EventArgs.Empty); 
			}
		}
		[DefaultValue(ImageScaleLocations.None)]
		public ImageScaleLocations EdgeScalingRight {
			get { return _edgeScalingRight; }
			set {
				_edgeScalingRight = value;
				OnChanged(EventArgs.Empty); 
			}
		}
		[DefaultValue(ImageScaleLocations.None)]
		public ImageScaleLocations EdgeScalingLeft {
			get { return _edgeScalingLeft; }
			set { 
				_edgeScalingLeft = value;
				OnChanged(EventArgs.Empty); 
			}
		}
		[DefaultValue(ImageScaleLocations.None)]
		public ImageScaleLocations EdgeScalingCenter {
			get { return _edgeScalingCenter; }
			set { 
				_edgeScalingCenter = value; 
				OnChanged(EventArgs.Empty); 
			}
		}
		
		[DefaultValue(0)]
		public int TextOffsetX
		{
			get {return _textOffsetX;}
			set {_textOffsetX = value;OnChanged(EventArgs.Empty);}
		}
		[DefaultValue(0)]
		public int TextOffsetY
		{
			get{return _textOffsetY;}
			set {_textOffsetY = value;OnChanged(EventArgs.Empty);}
		}
		[DefaultValue(1)]
		public int DownTextDeltaY
		{
			get {return _downTextDeltaY;}
			set {_downTextDeltaY = value;OnChanged(EventArgs.Empty);}
		}
		[DefaultValue(1)]
		public int DownTextDeltaX
		{
			get {return _downTextDeltaX;}
			set {_downTextDeltaX = value;OnChanged(EventArgs.Empty);}
		}
		/// <summary>
		/// A null value is replaced by a new DropShadow, so _shadow is never null; the old shadow
		/// is detached first so its later changes stop reaching this skin.
		/// </summary>
		public DropShadow DropShadow
		{
			get {return _shadow;}
			set {
				if(_shadow != null)_shadow.Changed -= new EventHandler(OnDropShadowChanged);
				if(value == null)value = new DropShadow();
				_shadow = value;
				_shadow.Changed += new EventHandler(OnDropShadowChanged);
			}
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// These follow the ShouldSerializeX and ResetX naming pattern that component designers
		/// find by reflection for the DropShadow property.
		/// </summary>
		bool ShouldSerializeDropShadow()
		{
			return this._shadow.ShouldSerialize();
		}
		void ResetDropShadow()
		{
			this._shadow.Reset();
		}
		/// <summary>
		/// Returning an empty string leaves the expandable entry without summary text.
		/// </summary>
		public override string ToString()
		{
			return string.Empty;
		}

		#region Serialization
		/// <summary>
		/// Returns false and writes nothing when neither the skin's fields nor its shadow differ
		/// from defaults; otherwise writes a complete Skin element and returns true.
		/// </summary>
		public bool WriteToXml(XmlWriter writer, Signing signing)
		{
			Check.RequiredArg(writer, "writer");

			if(!GetNeedsSerialized(true)) return false;
			
			
			writer.WriteStartElement("Skin");
			// Checks only the skin's own fields; when just the shadow differs, the Skin element
			// contains only the shadow.
			if(GetNeedsSerialized(false))
			{
				if(_textColor != Color.Black) writer.WriteAttributeString("tc", ColorUtil.Color2String(_textColor));
				if(_edgeLeftWidth != 1) writer.WriteAttributeString("elw",XmlConvert.ToString(_edgeLeftWidth));
				if(_edgeRightWidth != 1) writer.WriteAttributeString("erw",XmlConvert.ToString(_edgeRightWidth));
				if(_edgeTopHeight != 1) writer.WriteAttributeString("eth",XmlConvert.ToString(_edgeTopHeight));
				if(_edgeBottomHeight != 1) writer.WriteAttributeString("ebh",XmlConvert.ToString(_edgeBottomHeight));
				if(_edgeScalingLeft != 0) writer.WriteAttributeString("els",XmlConvert.ToString((int)_edgeScalingLeft));
				if(_edgeScalingRight != 0) writer.WriteAttributeString("ers",XmlConvert.ToString((int)_edgeScalingRight));
				if(_edgeScalingTop != 0) writer.WriteAttributeString("ets",XmlConvert.ToString((int)_edgeScalingTop));
				if(_edgeScalingBottom != 0) writer.WriteAttributeString("ebs",XmlConvert.ToString((int)_edgeScalingBottom));
				if(_edgeScalingCenter != 0) writer.WriteAttributeString("ecs",XmlConvert.ToString((int)_edgeScalingCenter));
				if(_textOffsetX != 0)writer.WriteAttributeString("ox",XmlConvert.ToString(_textOffsetX));
				if(_textOffsetY != 0)writer.WriteAttributeString("oy",XmlConvert.ToString(_textOffsetY));
				if(_downTextDeltaX != 1)writer.WriteAttributeString("dox",XmlConvert.ToString(_downTextDeltaX));
				if(_downTextDeltaY != 1)writer.WriteAttributeString("doy",XmlConvert.ToString(_downTextDeltaY));
				// An image set through the Image property clears both the URL and the encoding, so
				// it is encoded from the bitmap below.
				if (_image != null || _imageEncoding != null || _imageUrl != null)
				{
					writer.WriteStartElement("Image");
					if (_imageUrl != null) writer.WriteAttributeString("url", _imageUrl);
					if (_imageUrl == null)
					{
						if (_imageEncoding == null)
						{
							// The capacity is only an initial size for the stream, which grows as
							// the PNG data is saved into it.
							using(MemoryStream stream = new MemoryStream(this._image.Width * this._image.Height))
							{
								this._image.Save(stream, ImageFormat.Png);
								_imageEncoding = Convert.ToBase64String(stream.ToArray());
							}
						}
						writer.WriteString(_imageEncoding);
					}
					writer.WriteEndElement();
				}
			}
			if(ShouldSerializeDropShadow())
			{
				_shadow.WriteToXml(writer, signing);
			}
			writer.WriteEndElement();

			return true;
		}
		/// <summary>
		/// Returns true if any own field differs from its default or any image source is set;
		/// checkDefaults true also counts a shadow that needs serializing.
		/// </summary>
		public bool GetNeedsSerialized(bool checkDefaults)
		{
			if(
				_textColor != Color.Black
				|| _edgeLeftWidth != 1
				|| _edgeRightWidth != 1
				|| _edgeTopHeight != 1
				|| _edgeBottomHeight != 1
				|| _edgeScalingLeft != 0
				|| _edgeScalingRight != 0
				|| _edgeScalingTop != 0
				|| _edgeScalingBottom != 0
				|| _edgeScalingCenter != 0
				|| _textOffsetX != 0
				|| _textOffsetY != 0
				|| _downTextDeltaX != 1
				|| _downTextDeltaY != 1
				|| _imageEncoding != null
				|| _imageUrl != null
				|| _image != null
				) return true;
			
			if(checkDefaults)
			{
				if(this.ShouldSerializeDropShadow()) return true;
			}
			return false;
		}
		/// <summary>
		/// Expects the reader on a Skin start element and returns false without moving if it is
		/// elsewhere. Every attribute that is missing resets its field to the default, so a read
		/// replaces the whole state instead of merging into it. Changed is not raised.
		/// </summary>
		public bool ReadFromXml(XmlReader reader)
		{
			Check.RequiredArg(reader, "reader");

			if(reader.Name != "Skin") return false;
			string val = reader.GetAttribute("tc");
			if(val != null) _textColor = ColorUtil.String2Color(val);
			else _textColor = Color.Black;
			val = reader.GetAttribute("elw");
			if(val!=null)_edgeLeftWidth = ConvertUtil.ParseInt32(val);
			else _edgeLeftWidth = 1;
			val = reader.GetAttribute("erw");
			if(val!=null)_edgeRightWidth = ConvertUtil.ParseInt32(val);
			else _edgeRightWidth = 1;
			val = reader.GetAttribute("eth");
			if(val!=null)_edgeTopHeight = ConvertUtil.ParseInt32(val);
			else _edgeTopHeight = 1;
			val = reader.GetAttribute("ebh");
			if(val!=null)_edgeBottomHeight = ConvertUtil.ParseInt32(val);
			else _edgeBottomHeight = 1;
			val = reader.GetAttribute("els");
			if(val!=null) _edgeScalingLeft = (ImageScaleLocations)ConvertUtil.ParseInt32(val);
			else _edgeScalingLeft = ImageScaleLocations.None;
			val = reader.GetAttribute("ers");
			if(val!=null) _edgeScalingRight = (ImageScaleLocations)ConvertUtil.ParseInt32(val);
			else _edgeScalingRight = ImageScaleLocations.None;
			val = reader.GetAttribute("ets");
			if(val!=null) _edgeScalingTop = (ImageScaleLocations)ConvertUtil.ParseInt32(val);
			else _edgeScalingTop = ImageScaleLocations.None;
			val = reader.GetAttribute("ebs");
			if(val!=null) _edgeScalingBottom = (ImageScaleLocations)ConvertUtil.ParseInt32(val);
			else _edgeScalingBottom = ImageScaleLocations.None;
			val = reader.GetAttribute("ecs");
			if(val!=null) _edgeScalingCenter = (ImageScaleLocations)ConvertUtil.ParseInt32(val);
			else _edgeScalingCenter = ImageScaleLocations.None;
			val = reader.GetAttribute("ox");
			if(val != null) _textOffsetX = ConvertUtil.ParseInt32(val);
			else _textOffsetX = 0;
			val = reader.GetAttribute("oy");
			if(val != null) _textOffsetY = ConvertUtil.ParseInt32(val);
			else _textOffsetY = 0;
			val = reader.GetAttribute("dox");
			if(val != null) _downTextDeltaX = ConvertUtil.ParseInt32(val);
			else _downTextDeltaX = 1;
			val = reader.GetAttribute("doy");
			if(val != null) _downTextDeltaY = ConvertUtil.ParseInt32(val);
			else _downTextDeltaY = 1;

			// Image sources are cleared before the children are read, so a Skin element with no
			// Image child leaves the skin without an image.
			_image = null;
			this._imageUrl = null;
			this._imageEncoding = null;
			// Only this branch resets the shadow; in the non-empty branch the shadow keeps its
			// values unless a Shadow child is present.
			if (reader.IsEmptyElement)
			{
				_shadow.Reset();
				reader.Read();
				return true;
			}
			else
			{
				reader.Read();
				// Each child start element is dispatched by name and unknown ones are skipped; the
				// first node that is not a start element is taken as the closing Skin tag,
				// consumed, and ends the loop.
				while(!reader.EOF)
				{
					reader.MoveToContent();
					if(reader.IsStartElement())
					{
						switch(reader.Name)
						{
							case "Image":
								this._imageUrl = reader.GetAttribute("url");
								if (this._imageUrl != null)
								{
									// A URL that FindImage cannot turn into a Bitmap fails the
									// whole read, leaving the reader inside the Image element.
									_image = ConvertUtil.FindImage(this._imageUrl) as Bitmap;
									if (_image == null) return false;
									reader.Skip();
								}
								else
								{
									// An empty Image element with no url attribute has no data to
									// decode and fails the read.
									if (reader.IsEmptyElement) return false;
									reader.Read();
									this._imageEncoding = reader.ReadString();
									reader.Read(); // EndElement
									// The base64 text is kept in _imageEncoding, so a later write
									// reuses it instead of encoding the bitmap again.
									using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(this._imageEncoding)))
									using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(stream))
									{
										// Copying into a new Bitmap is needed because GDI+
										// requires the source stream to stay open for the whole
										// life of an image loaded from a stream, and this stream
										// is disposed here.
										this._image = new Bitmap(decoded);
									}
									reader.MoveToContent();
                                }
								break;
							case "Shadow":
								// The shadow reads its own element and is expected to leave the
								// reader past it; a failure there aborts the skin read.
								if(!_shadow.ReadFromXml(reader)) return false;
								break;
							default:
								reader.Skip();
								break;
						}
					}
					else
					{
						reader.Read();		// EndElement
						break;
					}
				}
				return true;
			}
		}
		#endregion
		#endregion
		
        public void MakeReadOnly()
        {
            this.MakeReadOnly(true);
        }
        /// <summary>
        /// Also lets internal callers clear the flag; MakeReadOnly always sets it.
        /// </summary>
        internal void MakeReadOnly(bool readOnly)
        {
            this._isReadOnly = readOnly;
		}
	}
}
