/*
 * Combines an ImageBag, a ColorBag, a PropertyBag and an optional button Skin into one theme and
 * relays their change notifications as a single Changed event. Each relayed event pushes the
 * sender onto the arguments' event stack and tags it with the source's name. While BeginUpdate
 * calls outnumber EndUpdate calls, outgoing events are dropped rather than queued, and the final
 * EndUpdate raises one Refresh instead. WriteToXml nests each part's XML inside a Theme element;
 * ReadFromXml clears every part, hands each child element to the matching part, then fills unset
 * colours from the base colour.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
    internal sealed class SuperFormTheme : IChange
    {
        #region Events
        public event Bind Changed;
        /// <summary>
        /// Events raised by the parts during an update are discarded, not stored, so listeners rely
        /// on the Refresh raised by the final EndUpdate.
        /// </summary>
        void OnChanged(BindArgs e)
        {
            if (_updateCount == 0 && Changed != null) Changed(this, e);
        }
        #endregion

        #region Statics
        /// <summary>
        /// ColorBag compares against this colour when deciding whether Base needs writing, and
        /// ReadFromXml falls back to it when no base colour was read.
        /// </summary>
        public static readonly Color DefaultBaseColor = Color.FromArgb(0, 102, 204);
        #endregion

        #region Variables
        readonly ImageBag _images = new ImageBag();
		readonly ColorBag _colors = new ColorBag();
		PropertyBag _properties = new PropertyBag();

		/// <summary>
		/// Null until assigned, copied from a source theme, or read from a Skin element.
		/// </summary>
		Skin _buttonSkin;

		int _updateCount;
		private bool _isReadOnly;
		#endregion
	
		#region Constructor
		public SuperFormTheme()
		{
            this._images.Changed += new Bind(this.images_Changed);
			_colors.Changed += new Bind(colors_Changed);
			_properties.Changed += new Bind(properties_Changed);
		}

        /// <summary>
        /// The same argument object travels up the chain, so each level that pushes onto eventStack
        /// lets a listener trace which part changed.
        /// </summary>
        private void properties_Changed(object sender, BindArgs e)
        {
            e.eventStack.Push(sender);
            e.eventID = "Properties";
            this.OnChanged(e);
        }

        private void colors_Changed(object sender, BindArgs e)
        {
            e.eventStack.Push(sender);
            e.eventID = "Colors";
            this.OnChanged(e);
        }

        private void images_Changed(object sender, BindArgs e)
        {
            e.eventStack.Push(sender);
            e.eventID = "Images";
            this.OnChanged(e);
        }
        #endregion

        #region Constructor

        public SuperFormTheme(Color baseColor) : this()
		{
            this.ApplyBaseColor(baseColor, true);
		}

		/// <summary>
		/// Entries are added directly to the dictionaries, which bypasses SetCore, so the copy
		/// raises no change events. Because all three bags begin empty and share the source's
		/// case-insensitive key comparison, Add meets no duplicate keys. Passing Color.Empty keeps
		/// the copied colours unchanged instead of deriving new ones.
		/// </summary>
		public SuperFormTheme(SuperFormTheme sourceTheme, Color newBaseColor) : this()
		{
			foreach(DictionaryEntry color in sourceTheme._colors.Dictionary) _colors.Dictionary.Add(color.Key, color.Value);
			foreach(DictionaryEntry image in sourceTheme._images.Dictionary) _images.Dictionary.Add(image.Key, image.Value);
			foreach(DictionaryEntry img in sourceTheme._properties.Dictionary) _properties.Dictionary.Add(img.Key, img.Value);
			if(sourceTheme._buttonSkin != null)
			{
				_buttonSkin = new Skin(sourceTheme._buttonSkin);
				_buttonSkin.Changed += ButtonSkin_Changed;
			}

			if(newBaseColor != Color.Empty) ApplyBaseColor(newBaseColor, true);
		}
		#endregion
	
		#region Properties
		public ImageBag Images
		{
			get {return _images;}
		}
		public ColorBag Colors
		{
			get {return _colors;}
		}
		public Skin ButtonSkin
		{
			get { return _buttonSkin;}
			// Swapping skins moves the ButtonSkin_Changed handler to the new skin but raises no
			// Changed event itself.
			set
			{
				if (_isReadOnly)
				{
					string message = "E_ReadOnlyObject";
					throw new InvalidOperationException(Errors.GetErrorMessage(message, "Theme"));
				}
				if(_buttonSkin != null) _buttonSkin.Changed -= ButtonSkin_Changed;
				_buttonSkin = value;
				if(value != null) _buttonSkin.Changed += ButtonSkin_Changed;
			}
		}
        void ButtonSkin_Changed(object sender, EventArgs e)
        {
            this.OnChanged(new BindArgs("ButtonSkin", this));
        }
        public PropertyBag Properties
        {
            get { return _properties; }
        }
		#endregion
		
		#region Methods
		public void BeginUpdate()
		{
			Interlocked.Increment(ref _updateCount);
		}
		/// <summary>
		/// The matching BeginUpdate must already have been called; when the count returns to zero,
		/// one Refresh event tagged "[ALL]" is raised.
		/// </summary>
		public void EndUpdate()
		{
			int count = Interlocked.Decrement(ref _updateCount);
			if(count < 0)
				throw new InvalidOperationException(Errors.GetErrorMessage("E_UnbalancedUpdate"));
			if(count == 0)
				OnChanged(new BindArgs("Theme", this, "[ALL]", CollectionChangeAction.Refresh));
		}

        public void ApplyBaseColor(Color c, bool reset)
        {
            _colors.ApplyBaseColor(c, reset);
        }

		/// <summary>
		/// Marks each bag and any current skin read only, so later edits made through their own
		/// setters throw.
		/// </summary>
		public void MakeReadOnly()
		{
            _images.MakeReadOnly();
			_colors.MakeReadOnly();
			_properties.MakeReadOnly();
			if(_buttonSkin != null) _buttonSkin.MakeReadOnly();
			_isReadOnly = true;
		}

        /// <summary>
        /// Returns true even when nothing needed writing; the parts are always written in the order
        /// Colors, Images, Properties, Skin.
        /// </summary>
        public bool WriteToXml(XmlWriter writer, Signing signing)
        {
            Check.RequiredArg(writer, "writer");

            if (!GetNeedsSerialized()) return true;

            writer.WriteStartElement("Theme");
            _colors.WriteToXml(writer, signing);
            _images.WriteToXml(writer, signing);
            _properties.WriteToXml(writer, signing);
            if (_buttonSkin != null) _buttonSkin.WriteToXml(writer, signing);
            writer.WriteEndElement();

            return true;
        }

        public bool GetNeedsSerialized()
        {
            if (_colors.GetNeedsSerialized() || _images.GetNeedsSerialized() || _properties.GetNeedsSerialized() || (_buttonSkin != null && _buttonSkin.GetNeedsSerialized(true))) return true;
            return false;
        }

        /// <summary>
        /// Clearing the dictionaries directly bypasses the bags' own read-only checks and change
        /// events, so the theme's own flag is the only guard here. A missing or empty Theme element
        /// consumes one node and then goes straight to the colour fill below.
        /// </summary>
        public bool ReadFromXml(XmlReader reader)
        {
            if (_isReadOnly)
            {
                string message = "E_ReadOnlyObject";
                throw new InvalidOperationException(Errors.GetErrorMessage(message, "Theme"));
            }
            if (_buttonSkin != null) _buttonSkin.Changed -= ButtonSkin_Changed;
            _buttonSkin = null;
            this._colors.Dictionary.Clear();
            this._images.Dictionary.Clear();
            this._properties.Dictionary.Clear();
            if (_buttonSkin != null)
            {
                _buttonSkin.Changed -= ButtonSkin_Changed;
                _buttonSkin = null;
            }
            reader.MoveToContent();
            if (reader.Name == "Theme" && !reader.IsEmptyElement)
            {
                reader.Read();
                while (!reader.EOF)
                {
                    reader.MoveToContent();
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Colors":
                                if (!this._colors.ReadFromXml(reader)) return false;
                                break;
                            case "Images":
                                if (!this._images.ReadFromXml(reader)) return false;
                                break;
                            case "Properties":
                                if (!this._properties.ReadFromXml(reader)) return false;
                                break;
                            case "Skin":
                                // The handler is attached only after a successful read, so loading
                                // the skin raises nothing through the theme.
                                _buttonSkin = new Skin();
                                if (!_buttonSkin.ReadFromXml(reader)) return false;
                                _buttonSkin.Changed += ButtonSkin_Changed;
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
            }
            else
            {
                reader.Read();
            }
            // ApplyBaseColor with reset false fills only the colours that were not read. For
            // example, a Colors element holding only a base attribute ends up with every derived
            // colour computed from that base. These calls go through ColorBag's setters, so unless
            // the caller has called BeginUpdate, Changed is raised for each colour filled.
            Color c = this._colors["Base"];

            if(c == Color.Empty) this._colors.ApplyBaseColor(DefaultBaseColor, false);
            else this._colors.ApplyBaseColor(c, false);
            
            return true;
        }

        #endregion
    }
}
