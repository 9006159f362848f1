/*
 * Stores theme colors, where one "Base" color derives a set of related colors: lighter, shaded and
 * darker tints, text colors and panel colors. ApplyBase fills those derived entries. The Base
 * setter re-derives any derived color still at its old default and keeps colors the caller
 * customized. HasItems and WriteXml rebuild the defaults for the current base in a scratch bag and
 * treat only entries that differ from them as content worth saving.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal sealed class ColorBag : Bag
	{
		/// <summary>
		/// An absent key reads as Color.Empty, and assigning Color.Empty removes the key.
		/// </summary>
		public Color this[string name]
		{
			get
			{
				object value = GetValue(name);
				if (value == null)
				{
					return Color.Empty;
				}
				return (Color)value;
			}
			set
			{
				if (string.Compare(name, "Base", ignoreCase: true) == 0)
				{
					// Runs before Base is stored, so ApplyBase still sees the old base when it
					// decides which derived colors were untouched defaults.
					ApplyBase(value, byChangingBaseColor: false);
					SetItem(name, value);
				}
				else if (value == Color.Empty)
				{
					SetItem(name, null);
				}
				else
				{
					SetItem(name, value);
				}
			}
		}

		/// <summary>
		/// Reads name, then each inherit name in turn, and returns Color.Empty when none is set.
		/// </summary>
		public Color this[string name, params string[] inherit]
		{
			get
			{
				object value = GetValue(name, inherit);
				if (value == null)
				{
					return Color.Empty;
				}
				return (Color)value;
			}
		}

		public ColorBag()
			: base("Color")
		{
		}

		internal override bool WriteXml(XmlWriter writer, SyncState state)
		{
			if (!HasItems())
			{
				return true;
			}
			// Scratch bag that holds the full default set for the current base, used to skip
			// values that equal their defaults.
			ColorBag useColors = new ColorBag();
			useColors.ApplyBase(this["Base"], byChangingBaseColor: true);
			writer.WriteStartElement("Colors");
			if (this["Base"] != SuperFormTheme.DefaultBaseColor)
			{
				// The lowercase "base" attribute reads back into the "Base" entry because keys
				// ignore case.
				writer.WriteAttributeString("base", ImageEffects.ColorToHtml(this["Base"]));
			}
			foreach (DictionaryEntry entry in Dictionary)
			{
				Color color = (Color)entry.Value;
				string text = entry.Key as string;
				// Base itself always matches the scratch bag, so the loop never writes it a second
				// time.
				if (!(useColors[text] == color))
				{
					writer.WriteAttributeString(text, ImageEffects.ColorToHtml(color));
				}
			}
			writer.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Has a side effect: an unset Base is set to the default, which also fills in the derived
		/// colors. Returns true when Base is not the default or when any entry differs from its
		/// derived default. A key outside the derived set reads as Empty in the scratch bag, so it
		/// always counts.
		/// </summary>
		internal override bool HasItems()
		{
			if (this["Base"] == Color.Empty)
			{
				this["Base"] = SuperFormTheme.DefaultBaseColor;
			}
			if (this["Base"] != SuperFormTheme.DefaultBaseColor)
			{
				return true;
			}
			ColorBag colorBag = new ColorBag();
			colorBag.ApplyBase(this["Base"], byChangingBaseColor: true);
			foreach (DictionaryEntry item in Dictionary)
			{
				Color color = (Color)item.Value;
				string text = item.Key as string;
				if (!(colorBag[text] == color))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Loads every attribute of a "Colors" element as a color, writing directly to the table
		/// without raising events. Derived colors that are absent from the XML are not filled in
		/// here. The final Read moves the reader past the element.
		/// </summary>
		internal override bool ReadXml(XmlReader r)
		{
			Guard.ThrowIfNull(r, "reader");
			EnsureWritable();
			Dictionary.Clear();
			if (r.Name != "Colors")
			{
				return false;
			}
			if (r.MoveToFirstAttribute())
			{
				do
				{
					Dictionary[r.Name] = ImageEffects.ParseHexColor(r.Value);
				}
				while (r.MoveToNextAttribute());
			}
			r.Read();
			return true;
		}

		/// <summary>
		/// With byChangingBaseColor true, every derived color is overwritten from baseColor. With
		/// false, entries that still equal the defaults for the old base are removed first, and
		/// then only empty entries are filled. For example, a BaseLight left at its default follows
		/// the new base, while a customized BaseLight is kept.
		/// </summary>
		public void ApplyBase(Color baseColor, bool byChangingBaseColor)
		{
			if (!byChangingBaseColor)
			{
				ColorBag colorBag = new ColorBag();
				colorBag.ApplyBase(this["Base"], byChangingBaseColor: true);
				// Mutes the removal events and raises one Refresh event at the end.
				BeginUpdate();
				foreach (DictionaryEntry entry in colorBag.Dictionary)
				{
					if (string.Compare(entry.Key as string, "Base", ignoreCase: true) != 0 && this[entry.Key as string] == colorBag[entry.Key as string])
					{
						this[entry.Key as string] = Color.Empty;
					}
				}
				EndUpdate();
			}
			SetItem("Base", baseColor);
			if (byChangingBaseColor || this["BaseLight"] == Color.Empty)
			{
				this["BaseLight"] = ImageEffects.AdjustBrightness(baseColor, 32);
			}
			if (byChangingBaseColor || this["BaseLightLight"] == Color.Empty)
			{
				this["BaseLightLight"] = ImageEffects.AdjustBrightness(baseColor, 64);
			}
			if (byChangingBaseColor || this["BaseHigh"] == Color.Empty)
			{
				this["BaseHigh"] = ImageEffects.ShadeColor(baseColor, 32);
			}
			if (byChangingBaseColor || this["BaseHighHigh"] == Color.Empty)
			{
				this["BaseHighHigh"] = ImageEffects.ShadeColor(baseColor, 64);
			}
			if (byChangingBaseColor || this["BaseHighHighHigh"] == Color.Empty)
			{
				this["BaseHighHighHigh"] = ImageEffects.ShadeColor(baseColor, 160);
			}
			if (byChangingBaseColor || this["BaseDark"] == Color.Empty)
			{
				this["BaseDark"] = ControlPaint.Dark(baseColor, 0.05f);
			}
			if (byChangingBaseColor || this["BaseDarkDark"] == Color.Empty)
			{
				this["BaseDarkDark"] = ControlPaint.Dark(baseColor, 0.3f);
			}
			if (byChangingBaseColor || this["BaseHighlight"] == Color.Empty)
			{
				this["BaseHighlight"] = ImageEffects.AdjustBrightness(baseColor, 192);
			}
			if (byChangingBaseColor || this["Text"] == Color.Empty)
			{
				this["Text"] = Color.White;
			}
			if (byChangingBaseColor || this["GlassPanelText"] == Color.Empty)
			{
				this["GlassPanelText"] = Color.Black;
			}
			if (byChangingBaseColor || this["GlassPanelHighlightText"] == Color.Empty)
			{
				this["GlassPanelHighlightText"] = baseColor;
			}
			if (byChangingBaseColor || this["FooterText"] == Color.Empty)
			{
				this["FooterText"] = Color.Black;
			}
			if (byChangingBaseColor || this["Footer"] == Color.Empty)
			{
				this["Footer"] = Color.FromArgb(204, 204, 220);
			}
			if (byChangingBaseColor || this["FooterFade"] == Color.Empty)
			{
				this["FooterFade"] = Color.White;
			}
			if (byChangingBaseColor || this["WebPanel"] == Color.Empty)
			{
				this["WebPanel"] = Color.FromArgb(240, 240, 240);
			}
			if (byChangingBaseColor || this["WebSide"] == Color.Empty)
			{
				this["WebSide"] = baseColor;
			}
			if (byChangingBaseColor || this["WebText"] == Color.Empty)
			{
				this["WebText"] = Color.Black;
			}
			if (byChangingBaseColor || this["WebSideText"] == Color.Empty)
			{
				// Copies Text, so Text must be assigned before this line.
				this["WebSideText"] = this["Text"];
			}
			// PanelFade is derived only when a Panel color exists.
			if (this["Panel"] != Color.Empty && (byChangingBaseColor || this["PanelFade"] == Color.Empty))
			{
				this["PanelFade"] = ImageEffects.AdjustBrightness(this["Panel"], 32);
			}
		}
	}
}
