/*
 * Keeps named theme colors on the shared Bag storage, where most colors are derived from a "Base"
 * color and only values that differ from those derivations count as custom. SetBaseColor fills in
 * the derived colors, and the Base setter routes through it. HasCustomValues and WriteXml each
 * rebuild a scratch bag from the current Base to decide what is custom, and ReadXml loads a Colors
 * element's attributes back into storage.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	sealed class ColorBag : Bag
	{
		public ColorBag() : base("Color") { }

		/// <summary>
		/// A missing entry reads back as Color.Empty, and assigning Color.Empty to any name other
		/// than Base stores null instead.
		/// </summary>
		public Color this[string name]
		{
			get
			{
				var value = FindValue(name);
				return value == null ? 
					Color.Empty : (Color)value;
			}
			set
			{
				// Base is matched case-insensitively, and the derived colors are refreshed before
				// the new base itself is stored.
				if (string.Compare(name, "Base", true) == 0)
				{
					SetBaseColor(value, false);
					InternalSet(name, value);
				}
				else 
				{
					if (value == Color.Empty)
						InternalSet(name, null);
					else
						InternalSet(name, value);
				}
			}
		}

		public Color this[string name, params string[] inherit]
		{
			get
			{
				var value = FindValue(name, inherit);
				return value == null ? 
					Color.Empty : (Color)value;
			}
		}

		/// <summary>
		/// Emits nothing when HasCustomValues is false; otherwise writes a Colors element whose
		/// attributes are only the entries that differ from what the current Base would derive.
		/// </summary>
		internal override bool WriteXml(XmlWriter writer, SerializationContext model)
		{
			if (!HasCustomValues())
				return true;

			var check = new ColorBag();
			check.SetBaseColor(this["Base"], true);

			writer.WriteStartElement("Colors");
			// The base attribute is left out when Base equals SuperFormTheme.DefaultBaseColor.
			if (this["Base"] != SuperFormTheme.DefaultBaseColor)
				writer.WriteAttributeString("base", this["Base"].ToKnown());
			foreach(DictionaryEntry item in Dictionary)
			{
				var color = (Color)item.Value;
				var key = item.Key as string;
				if (check[key] == color)
					continue;
				writer.WriteAttributeString(key, color.ToKnown());
			}
			writer.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Has a side effect: an empty Base is first set to the default, which runs SetBaseColor
		/// through the indexer setter.
		/// </summary>
		internal override bool HasCustomValues()
		{
			if (this["Base"] == Color.Empty)
				this["Base"] = SuperFormTheme.DefaultBaseColor;
			if (this["Base"] != SuperFormTheme.DefaultBaseColor)
				return true;
			var check = new ColorBag();
			check.SetBaseColor(this["Base"], true);

			foreach (DictionaryEntry item in Dictionary)
			{
				var color = (Color)item.Value;
				var key = item.Key as string;
				if (check[key] == color)
					continue;
				return true;
			}
			return false;
		}

		internal override bool ReadXml(XmlReader reader)
		{
			Guard.IsNotNull(reader, "reader");

			// The bag is reset before the element name is checked, so a reader on the wrong
			// element leaves it empty and returns false.
			InitializeFromInternal();
			Dictionary.Clear();

			if (reader.Name != "Colors")
				return false;
			if (reader.MoveToFirstAttribute())
			{
				do
				{
					// Each attribute name becomes a key exactly as written, parsed with ToColor,
					// the counterpart of the ToKnown used when writing.
					Dictionary[reader.Name] = reader.Value.ToColor();
				}
				while (reader.MoveToNextAttribute());
			}
			// Moves the reader past the Colors element.
			reader.Read();
			return true;
		}

		/// <summary>
		/// With setDefault true every derived color is overwritten; with false only empty ones are
		/// filled in.
		/// </summary>
		public void SetBaseColor(Color base1, bool setDefault)
		{
			// Example: if BaseLight still equals oldBase.MediumDarker(32), it is cleared here and
			// refilled below as newBase.MediumDarker(32), while a BaseLight that was changed by
			// hand survives.
			if (!setDefault)
			{
				var orig = new ColorBag();
				orig.SetBaseColor(this["Base"], true);

				BeginInit();
				foreach (DictionaryEntry item in orig.Dictionary)
				{
					if (string.Compare(item.Key as string, "Base", true) != 0 &&
						this[item.Key as string] == orig[item.Key as string])
						this[item.Key as string] = Color.Empty;
				}
				EndInit();
			}

			InternalSet("Base", base1);

			if (setDefault || this["BaseLight"] == Color.Empty)
				this["BaseLight"] = base1.MediumDarker(32);
			if (setDefault || this["BaseLightLight"] == Color.Empty)
				this["BaseLightLight"] = base1.MediumDarker(64);
			if (setDefault || this["BaseHigh"] == Color.Empty)
				this["BaseHigh"] = base1.MediumLighter(32);
			if (setDefault || this["BaseHighHigh"] == Color.Empty)
				this["BaseHighHigh"] = base1.MediumLighter(64);
			if (setDefault || this["BaseHighHighHigh"] == Color.Empty)
				this["BaseHighHighHigh"] = base1.MediumLighter(160);
			if (setDefault || this["BaseDark"] == Color.Empty)
				this["BaseDark"] = ControlPaint.Dark(base1, 0.05f);
			if (setDefault || this["BaseDarkDark"] == Color.Empty)
				this["BaseDarkDark"] = ControlPaint.Dark(base1, 0.3f);
			if (setDefault || this["BaseHighlight"] == Color.Empty)
				this["BaseHighlight"] = base1.MediumDarker(192);
			if (setDefault || this["Text"] == Color.Empty)
				this["Text"] = Color.White;
			if (setDefault || this["GlassPanelText"] == Color.Empty)
				this["GlassPanelText"] = Color.Black;
			if (setDefault || this["GlassPanelHighlightText"] == Color.Empty)
				this["GlassPanelHighlightText"] = base1;
			if (setDefault || this["FooterText"] == Color.Empty)
				this["FooterText"] = Color.Black;
			if (setDefault || this["Footer"] == Color.Empty)
				this["Footer"] = Color.FromArgb(204, 204, 220);
			if (setDefault || this["FooterFade"] == Color.Empty)
				this["FooterFade"] = Color.White;
			if (setDefault || this["WebPanel"] == Color.Empty)
				this["WebPanel"] = Color.FromArgb(240, 240, 240);
			if (setDefault || this["WebSide"] == Color.Empty)
				this["WebSide"] = base1;
			if (setDefault || this["WebText"] == Color.Empty)
				this["WebText"] = Color.Black;
			// Must run after the Text default above, since it copies Text.
			if (setDefault || this["WebSideText"] == Color.Empty)
				this["WebSideText"] = this["Text"];
			// Panel gets no default here, so PanelFade is only derived when Panel was set
			// elsewhere.
			if (this["Panel"] != Color.Empty)
			{
				if (setDefault || this["PanelFade"] == Color.Empty)
					this["PanelFade"] = this["Panel"].MediumDarker(32);
			}
		}

	}
}
