/*
 * Stores theme colors by name and derives a set of dependent colors from the "Base" color.
 * SetBaseColor fills empty slots, or every slot when forced, with tints, shades and fixed defaults
 * computed from the base. Without force it first clears entries still equal to what the old base
 * produced, so they follow the new base. WriteToXml and GetNeedsSerialized compare against a
 * freshly forced bag and keep only colors that differ. ReadFromXml loads each attribute of a
 * "Colors" element as a hex color, and SuperFormTheme then calls SetBaseColor to refill whatever
 * was left out.
 */
using SaveMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using ThemeBag = ZaltaVex.Licensing.v3.Bag;
using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Contains a collection of colors to be included in the theme.
	/// </summary>
	[Serializable]
	public sealed class ColorBag : ThemeBag
	{
        /// <summary>
        /// Initializes the <see cref="ColorBag"/> class.
        /// </summary>
		public ColorBag() : base("Color") {}

		/// <summary>
		/// Gets or sets a color.
		/// </summary>
		/// <remarks> The special color "Base" is inherited from by all other colors unless overrided.</remarks>
		public System.Drawing.Color this[string name]
		{
			get
			{
				var val = GetCore(name);
				// A missing entry reads as Color.Empty, so callers cannot tell unset from Empty.
				if (val == null) return System.Drawing.Color.Empty;
				return (System.Drawing.Color)val;
			}
			set
			{
                // "Base" matches in any case and goes through SetBaseColor without force, so
                // derived colors still equal to the old defaults are recomputed from the new base.
                if (string.Compare(name, "Base", true) == 0)
                {
                    SetBaseColor(value, false);
                    SetCore(name, value);
                }
                else
                {
                    // Empty is stored as null, which the getter reads back as Empty and
                    // SetBaseColor treats as a slot to refill.
                    if (value == System.Drawing.Color.Empty)
                        SetCore(name, null);
                    else
                        SetCore(name, value);
                }
			}
		}

		/// <summary>
		/// Gets a color, possibly inherited.
		/// </summary>
		public System.Drawing.Color this[string name, params string[] inherit]
		{
			get
			{
				var val = GetCore(name, inherit);
				if (val == null) return System.Drawing.Color.Empty;
				return (System.Drawing.Color)val;
			}
		}

		internal override bool WriteToXml(System.Xml.XmlWriter writer, SaveMode options)
		{
			// When nothing differs from the defaults, no Colors element is written at all.
			if (!GetNeedsSerialized()) return true;

			// A missing base counts as the default.
			var baseColor = this["Base"] == System.Drawing.Color.Empty ? SuperFormTheme.DefaultBaseColor : this["Base"];
			// A forced bag built from the current base holds exactly the values SetBaseColor would
			// regenerate on load, so matching entries can be omitted.
			var defaults = new ColorBag();
			defaults.SetBaseColor(baseColor, true);
			writer.WriteStartElement("Colors");

		    if (baseColor != SuperFormTheme.DefaultBaseColor)
		        writer.WriteAttributeString("base", ImageEffects.ColorToHtml(baseColor));

			foreach (System.Collections.DictionaryEntry entry in Dictionary)
			{
				var color = (System.Drawing.Color)entry.Value;
				string key = entry.Key as string;
				// Only overrides are written: with the default base, Text set to White is skipped,
				// while Text set to Yellow becomes an attribute. Keys with no default, such as
				// Panel, read as Empty in the defaults and are always written.
				if (defaults[key] != color) writer.WriteAttributeString(key, ImageEffects.ColorToHtml(color));
			}

			writer.WriteEndElement();
			return true;
		}

		internal override bool GetNeedsSerialized()
		{
            // An empty Base counts as the default; the bag itself is not written, as it may be
            // read-only.
            var baseColor = this["Base"] == System.Drawing.Color.Empty ? SuperFormTheme.DefaultBaseColor : this["Base"];

            // A non-default base alone is enough to need writing.
            if (baseColor != SuperFormTheme.DefaultBaseColor) return true;

            var defaults = new ColorBag();
			defaults.SetBaseColor(baseColor, true);

			foreach (System.Collections.DictionaryEntry entry in Dictionary)
			{
				var color = (System.Drawing.Color)entry.Value;
				string key = entry.Key as string;
				if (defaults[key] != color) return true;
			}
			return false;
		}

		internal override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			Check.NotNull(reader, "reader");

			CheckReadOnly();
			// The bag is emptied before the element name is checked, so a wrong element returns
			// false and leaves the bag empty.
			Dictionary.Clear();
			if (reader.Name != "Colors") return false;

			if (reader.MoveToFirstAttribute())
			{
				do {
					// Every attribute, including "base", becomes a key named after the attribute.
					Dictionary[reader.Name] = ImageEffects.ParseHexColor(reader.Value);
				} while (reader.MoveToNextAttribute());
			}

			// Moves past the element, since its attributes are already consumed;
			// SuperFormTheme.ReadFromXml continues its loop from here.
			reader.Read();
            return true;
		}

        public void SetBaseColor(System.Drawing.Color baseColor, bool force)
        {
            if (!force)
            {
                // The bag forced from the old base gives the values each derived color would have
                // had if the user never touched it.
                var defaults = new ColorBag();
                defaults.SetBaseColor(this["Base"], true);

                BeginUpdate();
                foreach (System.Collections.DictionaryEntry entry in defaults.Dictionary)
                {
                    // Only colors still equal to their old derived value are cleared, so user
                    // overrides survive a base change.
                    if (string.Compare(entry.Key as string, "Base", true) != 0 && this[entry.Key as string] == defaults[entry.Key as string])
                    {
                        this[entry.Key as string] = System.Drawing.Color.Empty;
                    }
                }
                EndUpdate();
            }

            // SetCore is used rather than the indexer, because the indexer's "Base" branch calls
            // back into this method.
            SetCore("Base", baseColor);

            // Each slot is filled when forced or when empty; for example, BaseLight becomes
            // TintColor(base, 32).
            if (force || this["BaseLight"] == System.Drawing.Color.Empty)
                this["BaseLight"] = ImageEffects.TintColor(baseColor, 32);

            if (force || this["BaseLightLight"] == System.Drawing.Color.Empty)
                this["BaseLightLight"] = ImageEffects.TintColor(baseColor, 64);

            if (force || this["BaseHigh"] == System.Drawing.Color.Empty)
                this["BaseHigh"] = ImageEffects.AdjustBrightness(baseColor, 32);

            if (force || this["BaseHighHigh"] == System.Drawing.Color.Empty)
                this["BaseHighHigh"] = ImageEffects.AdjustBrightness(baseColor, 64);

            if (force || this["BaseHighHighHigh"] == System.Drawing.Color.Empty)
                this["BaseHighHighHigh"] = ImageEffects.AdjustBrightness(baseColor, 160);

            if (force || this["BaseDark"] == System.Drawing.Color.Empty)
                this["BaseDark"] = System.Windows.Forms.ControlPaint.Dark(baseColor, 0.05f);

            if (force || this["BaseDarkDark"] == System.Drawing.Color.Empty)
                this["BaseDarkDark"] = System.Windows.Forms.ControlPaint.Dark(baseColor, 0.3f);

            if (force || this["BaseHighlight"] == System.Drawing.Color.Empty)
                this["BaseHighlight"] = ImageEffects.TintColor(baseColor, 192);

            if (force || this["Text"] == System.Drawing.Color.Empty)
                this["Text"] = System.Drawing.Color.White;

            if (force || this["GlassPanelText"] == System.Drawing.Color.Empty)
                this["GlassPanelText"] = System.Drawing.Color.Black;

            if (force || this["GlassPanelHighlightText"] == System.Drawing.Color.Empty)
                this["GlassPanelHighlightText"] = baseColor;

            if (force || this["FooterText"] == System.Drawing.Color.Empty)
                this["FooterText"] = System.Drawing.Color.Black;

            if (force || this["Footer"] == System.Drawing.Color.Empty)
                this["Footer"] = System.Drawing.Color.FromArgb(0xCC, 0xCC, 0xDC);

            if (force || this["FooterFade"] == System.Drawing.Color.Empty)
                this["FooterFade"] = System.Drawing.Color.White;

            if (force || this["WebPanel"] == System.Drawing.Color.Empty)
                this["WebPanel"] = System.Drawing.Color.FromArgb(0xF0, 0xF0, 0xF0);

            if (force || this["WebSide"] == System.Drawing.Color.Empty)
                this["WebSide"] = baseColor;

            if (force || this["WebText"] == System.Drawing.Color.Empty)
                this["WebText"] = System.Drawing.Color.Black;

            // Text is filled earlier, so WebSideText copies its final value.
            if (force || this["WebSideText"] == System.Drawing.Color.Empty)
                this["WebSideText"] = this["Text"];

            // PanelFade is derived only when a Panel color exists, since Panel itself has no
            // default.
            if (this["Panel"] != System.Drawing.Color.Empty)
            {
                if (force || this["PanelFade"] == System.Drawing.Color.Empty)
                    this["PanelFade"] = ImageEffects.TintColor(this["Panel"], 32);
            }
        }
    }
}
