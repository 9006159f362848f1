using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
    internal sealed class ColorBag : Bag
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the ColorBag class that holds color values.
        /// </summary>
        public ColorBag()
			: base("Color")
		{
		}
		#endregion
		#region Indexer
		/// <summary>
		/// Gets or sets a <see cref="Color"/> value from or in the collection.
		/// </summary>
		[IndexerName("Item")]
		public Color this[string name]
		{
			get
			{
				object c = GetCore(name);
				if (c == null) return Color.Empty;
				return (Color)c;
			}
			set
			{
                if (String.Compare(name, "Base", true) == 0)
                {
                    ApplyBaseColor((Color)value, false);
                    SetCore(name, value);
                }
				else if(value == Color.Empty)
				{
					SetCore(name, null);
				}
				else
				{
					SetCore(name, value);
				}
			}
		}
		/// <summary>
		/// Retrieves the specified <see cref="Color"/> from the bag.  If the value is not found in the collection, and an enumerable <see cref="Array"/>
		/// of inherited values is provided, the array is searched in order for a color value.
		/// </summary>
		/// <param name="name">The key to search for in the bag.</param>
		/// <param name="inherit">An enumerable <see cref="Array"/> of strings that will inherit values.  Search the collection in order for a value.</param>
		/// <returns></returns>
		public Color this[string name, params string[] inherit]
		{
			get
			{
				object c = GetCore(name, inherit);
				if (c == null) return Color.Empty;
				return (Color)c;
			}
		}
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the base colour only when it differs from the default, then each entry that
        /// differs from what that base would derive. For example, a "Text" of White under any base
        /// is omitted.
        /// </summary>
        internal override bool WriteToXml(XmlWriter writer, Signing signing)
        {
            if (!GetNeedsSerialized()) return true;

            ColorBag defaults = new ColorBag();
            // Default colours are rebuilt from this bag's own base, so only genuine overrides are
            // written.
            defaults.ApplyBaseColor((Color)this["Base"], true);

            writer.WriteStartElement("Colors");
            if (this["Base"] != SuperFormTheme.DefaultBaseColor) writer.WriteAttributeString("base", ColorUtil.Color2String((Color)this["Base"]));
            Color c;
            string name;
            foreach (DictionaryEntry entry in this.Dictionary)
            {
                c = (Color)entry.Value;
                name = entry.Key as string;
                if (defaults[name] != c)
                    writer.WriteAttributeString(name, ColorUtil.Color2String(c));
            }
            writer.WriteEndElement();
            return true;
        }

        internal override bool GetNeedsSerialized()
        {
            // Assigns the default base when none is set, so a call to check can also add an entry
            // and raise Changed.
            if (this["Base"] == Color.Empty) this["Base"] = SuperFormTheme.DefaultBaseColor;
            if (this["Base"] != SuperFormTheme.DefaultBaseColor) return true;

            ColorBag defaults = new ColorBag();
            defaults.ApplyBaseColor((Color)this["Base"], true);
            Color c;
            string name;
            foreach (DictionaryEntry entry in this.Dictionary)
            {
                c = (Color)entry.Value;
                name = entry.Key as string;
                if (defaults[name] != c) return true;
            }
            return false;
        }

        internal override bool ReadFromXml(XmlReader reader)
        {
            Check.RequiredArg(reader, "reader");

            CheckReadOnly();

            this.Dictionary.Clear();

            if (reader.Name != "Colors") return false;

            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    // Each attribute becomes a key as written, so "base" is stored under Base
                    // because keys ignore case.
                    this.Dictionary[reader.Name] = ColorUtil.String2Color(reader.Value);
                }
                while(reader.MoveToNextAttribute());
            }
             
            reader.Read();
            return true;
        }
        #endregion
    
		#region Methods
		/// <summary>
		/// Assigns auto-color values to the internal collection based on a specified Base color.
		/// </summary>
		/// <param name="baseColor">The Base color to derive auto-colors from.</param>
		/// <param name="reset">If true, all information from the color bag is replaced with the auto-color information, otherwise, base colors are assigned only for unset values.</param>
		public void ApplyBaseColor(Color baseColor, bool reset)
		{
            if (!reset)
            {
                ColorBag defaults = new ColorBag();
                defaults.ApplyBaseColor((Color)this["Base"], true);

                // The clearing is batched so that listeners get one refresh instead of one event
                // per key.
                this.BeginUpdate();
                foreach (DictionaryEntry entry in defaults.Dictionary)
                {
                    if (String.Compare(entry.Key as string, "Base", true) != 0 && this[entry.Key as string] == defaults[entry.Key as string]) this[entry.Key as string] = Color.Empty;
                }
                this.EndUpdate();
            }
			// SetCore is used because the indexer would call back into this method for "Base".
			SetCore("Base", baseColor);
			if(reset || this["BaseLight"] == Color.Empty)
				this["BaseLight"] = ColorUtil.GetLightenedColor(baseColor, 32);
			if(reset || this["BaseLightLight"] == Color.Empty)
				this["BaseLightLight"] = ColorUtil.GetLightenedColor(baseColor, 64);
			if(reset || this["BaseHigh"] == Color.Empty)
				this["BaseHigh"] = ColorUtil.GetDarkenedColor(baseColor, 32);
			if(reset || this["BaseHighHigh"] == Color.Empty)
				this["BaseHighHigh"] = ColorUtil.GetDarkenedColor(baseColor, 64);
			if(reset || this["BaseHighHighHigh"] == Color.Empty)
				this["BaseHighHighHigh"] = ColorUtil.GetDarkenedColor(baseColor, 160);
			if(reset || this["BaseDark"] == Color.Empty)
				this["BaseDark"] = ControlPaint.Dark(baseColor, 0.05F);
			if(reset || this["BaseDarkDark"] == Color.Empty)
				this["BaseDarkDark"] = ControlPaint.Dark(baseColor, 0.3F);
			if(reset || this["BaseHighlight"] == Color.Empty)
				this["BaseHighlight"] = ColorUtil.GetLightenedColor(baseColor, 192);
			if(reset || this["Text"] == Color.Empty)
				this["Text"] = Color.White;
			if(reset || this["GlassPanelText"] == Color.Empty)
				this["GlassPanelText"] = Color.Black;
			if(reset || this["GlassPanelHighlightText"] == Color.Empty)
				this["GlassPanelHighlightText"] = baseColor;
			if(reset || this["FooterText"] == Color.Empty)
				this["FooterText"] = Color.Black;
			if(reset || this["Footer"] == Color.Empty)
				this["Footer"] = Color.FromArgb(204, 204, 220);
			if(reset || this["FooterFade"] == Color.Empty)
				this["FooterFade"] = Color.White;
			if(reset || this["WebPanel"] == Color.Empty)
				this["WebPanel"] = Color.FromArgb(240, 240, 240);
			if(reset || this["WebSide"] == Color.Empty)
				this["WebSide"] = baseColor;
			if(reset || this["WebText"] == Color.Empty)
				this["WebText"] = Color.Black;
			// Set after "Text" so that it copies the value just derived.
			if(reset || this["WebSideText"] == Color.Empty)
				this["WebSideText"] = this["Text"];

			// "PanelFade" is derived only when a "Panel" colour exists, because the base alone
			// never sets one.
			if(this["Panel"] != Color.Empty)
			{
				if(reset || this["PanelFade"] == Color.Empty)
					this["PanelFade"] = ColorUtil.GetLightenedColor(this["Panel"], 32);
			}

		}
		#endregion
	}
}
