/*
 * Holds drop-shadow settings (offsets, color, opacity, blur size, visibility) as a
 * designer-expandable object and round-trips them through a compact XML element. Each property
 * setter stores its value and raises Changed, while the copy constructor, ResetDefaults and
 * ReadXml assign fields directly and raise nothing. WriteXml writes only the attributes that
 * differ from their defaults, and ReadXml puts any missing attribute back to that same default.
 * The default constants (1, 1, Black, 64, 3, true) therefore must stay identical across the
 * DefaultValue attributes, ResetDefaults, HasNonDefaultValues, WriteXml and ReadXml.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.Limits {
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    internal sealed class DropShadow  {
        #region 'Events
        /// <summary>
        /// Raised by every property setter, even when the assigned value equals the current one.
        /// </summary>
        public event EventHandler Changed;

        private void OnChanged(EventArgs e) {
            if(Changed!=null) Changed(this, e);
        }
        #endregion

        public DropShadow() {
            ResetDefaults();
        }
        /// <summary>
        /// Copies fields directly, so no Changed event fires and the new instance starts with no
        /// subscribers.
        /// </summary>
        public DropShadow(DropShadow shadow) {
            _offsetX = shadow._offsetX;
            _offsetY = shadow._offsetY;
            _color = shadow._color;
            _opacity = shadow._opacity;
            _size = shadow._size;
            _visible = shadow._visible;
        }

        #region properties

        private bool _visible;
        [NotifyParentProperty(true)]
        [DefaultValue(true)]
        [Description("Indicates if the drop shadow is visible.")]
        public bool Visible {
            get { return _visible; }
            set {
                _visible = value;
                OnChanged(new EventArgs());
            }
        }

        private int _offsetY;
        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue(1)]
        [Description("Offset in the Y direction to move the shadow from the original object.")]
        public int OffsetY {
            get { return _offsetY; }
            set {
                _offsetY = value;
                OnChanged(new EventArgs());
            }
        }

        private int _offsetX;
        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue(1)]
        [Description("Offset in the X direction to move the shadow from the original object.")]
        public int OffsetX {
            get { return _offsetX; }
            set {
                _offsetX = value;
                OnChanged(new EventArgs());
            }
        }

        private Color _color;
        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue(typeof(Color),"Black")]
        [Description("Color of the shadow.")]
        public Color Color {
            get { return _color; }
            set {
                _color = value;
                OnChanged(new EventArgs());
            }
        }

        private int _opacity;
        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue(64)]
        [Description("The opacity of the shadow from 0 - 255.")] 
        public int Opacity {
            get { return _opacity; }
            set {
                // Opacity is an alpha value, valid from 0 to 255 inclusive; -1 or 256 throws
                // before the field changes, so no Changed event is raised.
                if(value<0 || value>255)
                    throw new ArgumentOutOfRangeException("value");
                _opacity = value;
                OnChanged(new EventArgs());
            }
        }

        private int _size;
        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue(3)]
        [Description("The size of the blur applied to the shadow.")]
        public int Size {
            get { return _size; }
            set {
                _size = value;
                OnChanged(new EventArgs());
            }
        }
        #endregion

        #region Methods
        public override string ToString() {
            return "";
        }

        /// <summary>
        /// Returns true both when nothing was written and when the element was written.
        /// </summary>
        public bool WriteXml(XmlWriter writer, SigningContext context) {
            ArgumentGuard.AssertNotNull(writer, "writer");

            // A shadow with all defaults writes no element at all, so the reading side must treat
            // an absent Shadow element as the defaults.
            if(!HasNonDefaultValues())
                return true;

            writer.WriteStartElement("Shadow");

            // Example: OffsetX 2 with everything else default produces <Shadow ox="2" />.
            if(_offsetX != 1)
                writer.WriteAttributeString("ox", XmlConvert.ToString(_offsetX));

            if(_offsetY != 1)
                writer.WriteAttributeString("oy", XmlConvert.ToString(_offsetY));

            if(_color != Color.Black)
                writer.WriteAttributeString("c", ColorUtil.ColorToHex(_color));

            if(_opacity != 64)
                writer.WriteAttributeString("o", XmlConvert.ToString(_opacity));

            if(_size != 3)
                writer.WriteAttributeString("s", XmlConvert.ToString(_size));

            // The v attribute appears only when hidden; XmlConvert writes "false", which is the
            // exact text ReadXml compares against.
            if(!_visible)
                writer.WriteAttributeString("v", XmlConvert.ToString(_visible));

            writer.WriteEndElement();

            return true;
        }

        public bool ReadXml(XmlReader reader) {
            ArgumentGuard.AssertNotNull(reader, "reader");

            // Returns false without changing any field or moving the reader when it is not
            // positioned on a Shadow element.
            if(reader.Name != "Shadow")
                return false;

            string val;

            // A missing attribute resets its field to the default rather than keeping the current
            // value, so reading fully replaces the previous state.
            val = reader.GetAttribute("ox");
            if(val != null)
                _offsetX = LicenseConverter.ToInt32(val);
            else
                _offsetX = 1;

            val = reader.GetAttribute("oy");
            if(val != null)
                _offsetY = LicenseConverter.ToInt32(val);
            else
                _offsetY = 1;

            val = reader.GetAttribute("c");
            if(val != null)
                _color = ColorUtil.HexToColor(val);
            else
                _color = Color.Black;

            val = reader.GetAttribute("o");
            if(val != null)
                _opacity = LicenseConverter.ToInt32(val);
            else
                _opacity = 64;

            val = reader.GetAttribute("s");
            if(val != null)
                _size = LicenseConverter.ToInt32(val);
            else
                _size = 3;

            // Only the exact string "false" hides the shadow; "False" or "0" leaves it visible.
            _visible = reader.GetAttribute("v") != "false";

            return true;
        }

        public bool HasNonDefaultValues() {
            // Must test the same defaults WriteXml omits, otherwise a changed value could be
            // dropped on save.
            if(_offsetY != 1 || _offsetX != 1 || _color != Color.Black || _opacity != 64 || _size != 3 || !_visible)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Assigns fields directly, so subscribers to Changed are not notified of a reset.
        /// </summary>
        public void ResetDefaults() {
            _opacity = 64;
            _offsetX = 1;
            _offsetY = 1;
            _color = Color.Black;
            _size = 3;
            _visible = true;
        }
        #endregion
    }
}
