/*
 * Stores a theme palette in which most colors are derived from a Base color. Setting Base through
 * the indexer calls SetBaseColor, which keeps colors that were changed by hand and rebuilds the
 * ones still equal to the old derived defaults. WriteToXml and HasItems build a throwaway bag
 * forced from the same Base and compare each entry against it, so only customised colors are
 * saved. ReadFromXml loads the saved attributes straight into the table.
 */
#region using directives

using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

#endregion using directives

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	internal sealed class ColorBag : Bag {
		public ColorBag() : base("Color") {
		}

		[System.Runtime.CompilerServices.IndexerName("ColorItems")]
		public Color this[string name] {
			get {
				// Looks up only the exact name, with no inheritance; a missing color reads as
				// Color.Empty.
				object val = FindValue(name);
				if (val == null) return Color.Empty;
				return (Color)val;
			}
			set {
				if (string.Compare(name, "Base", true) == 0) {
					// Base goes through SetBaseColor with force off, so derived colors follow the
					// new Base while hand-set ones are kept.
					SetBaseColor(value, false);
					SetItem(name, value);
				}
				// don't allow empty to overwrite a color value - it would mess up our resolver.
				else if (value == Color.Empty) {
					// Empty is stored as a removal, so the color then reads as missing and
					// SetBaseColor can fill it in.
					SetItem(name, null);
				}
				else {
					SetItem(name, value);
				}
			}
		}

		/// <summary>
		/// Like the indexer, but falls back through the inherit names in order before returning
		/// Color.Empty.
		/// </summary>
		public Color GetColor(string name, params string[] inherit) {
			object val = FindValue(name, inherit);
			if (val == null) return Color.Empty;
			return (Color)val;
		}

		#region ReadFromXml/WriteToXml
		internal override bool WriteToXml(XmlWriter writer, LicenseSigner signing) {
			if (!HasItems()) return true;

			ColorBag cb = new ColorBag();
			// A fresh bag forced from the same Base holds exactly the default palette to compare
			// against.
			cb.SetBaseColor(this["Base"], true);

			writer.WriteStartElement("Colors");
			// Base is written as the "base" attribute only when it differs from the default; the
			// loop below skips Base because it always matches itself in cb.
			if (this["Base"] != SuperFormTheme.DefaultBaseColor) {
				writer.WriteAttributeString("base", ShadowRenderer.ToHexString(this["Base"]));
			}

			foreach (DictionaryEntry entry in this.Items) {
				Color val = (Color)entry.Value;
				string key = entry.Key as string;
				// Entries equal to their derived default are left out, so a later load rebuilds
				// them from Base.
				if (cb[key] == val) continue;

				writer.WriteAttributeString(key, ShadowRenderer.ToHexString(val));
			}
			writer.WriteEndElement();
			return true;
		}

		internal override bool HasItems() {
			// Calling HasItems can change the bag: a missing Base is set to the default, which
			// through the indexer also fills every missing derived color.
			if (this["Base"] == Color.Empty) { this["Base"] = SuperFormTheme.DefaultBaseColor; }
			if (this["Base"] != SuperFormTheme.DefaultBaseColor) { return true; }
			ColorBag new_cb = new ColorBag();
			new_cb.SetBaseColor(this["Base"], true);

			foreach (DictionaryEntry entry in this.Items) {
				Color val = (Color)entry.Value;
				string key = entry.Key as string;
				// Any entry that differs from the palette derived from Base means there is
				// something to write.
				if (new_cb[key] == val) continue;

				return true;
			}

			return false;
		}

		internal override bool ReadFromXml(XmlReader reader) {
			ArgumentGuard.NotNull(reader, "reader");
			ThrowIfReadOnly();

			// We clear ours and use new ones
			Items.Clear();

			// Items were cleared before this check, so a different element leaves the bag empty.
			if (reader.Name != "Colors") return false;

			if(reader.MoveToFirstAttribute()){
				do {
					// Each attribute becomes one entry, bypassing SetItem, so no Changed event
					// fires and no derived colors are filled; the "base" attribute lands on Base
					// because keys ignore case.
					Items[reader.Name] = ShadowRenderer.ParseHexColor(reader.Value);
				} while(reader.MoveToNextAttribute());
			}

			// move the reader off of the current node
			reader.Read();
			return true;
		}
		#endregion

		#region SetBaseColor
		/// <summary>
		/// With force, every derived color is overwritten from baseColor. Without it, colors still
		/// equal to the old Base's defaults are first cleared, with one Refresh event afterwards,
		/// so the checks below recompute them; e.g. a BaseLight equal to the old Base brightened by
		/// 32 is replaced, while a hand-set BaseLight stays.
		/// </summary>
		public void SetBaseColor(Color baseColor, bool force) {
			if (!force) {
				// If we have different colors already, we need to clear out any duplicates so we can use
				// the new Base color correctly.
				ColorBag old_cb = new ColorBag();
				old_cb.SetBaseColor(this["Base"], true);

				SuspendUpdates();
				// We set empty values before changing the colors, so that when we do change
				// them, they'll be different from the set values.
				foreach (DictionaryEntry entry in old_cb.Items) {
					// Base itself is skipped here; it is replaced below.
					if (string.Compare(entry.Key as string, "Base", true) == 0) continue;
					if (this[entry.Key as string] != old_cb[entry.Key as string]) continue;
					this[entry.Key as string] = Color.Empty;
				}
				ResumeUpdates();
			}
			SetItem("Base", baseColor);

			if (force || this["BaseLight"] == Color.Empty) this["BaseLight"] = ShadowRenderer.BrightenColor(baseColor, 32);
			if (force || this["BaseLightLight"] == Color.Empty) this["BaseLightLight"] = ShadowRenderer.BrightenColor(baseColor, 64);
			if (force || this["BaseHigh"] == Color.Empty) this["BaseHigh"] = ShadowRenderer.DarkenColor(baseColor, 32);
			if (force || this["BaseHighHigh"] == Color.Empty) this["BaseHighHigh"] = ShadowRenderer.DarkenColor(baseColor, 64);
			if (force || this["BaseHighHighHigh"] == Color.Empty) this["BaseHighHighHigh"] = ShadowRenderer.DarkenColor(baseColor, 160);
			if (force || this["BaseDark"] == Color.Empty) this["BaseDark"] = ControlPaint.Dark(baseColor, 0.05f);
			if (force || this["BaseDarkDark"] == Color.Empty) this["BaseDarkDark"] = ControlPaint.Dark(baseColor, 0.3f);
			if (force || this["BaseHighlight"] == Color.Empty) this["BaseHighlight"] = ShadowRenderer.BrightenColor(baseColor, 192);
			if (force || this["Text"] == Color.Empty) this["Text"] = Color.White;
			if (force || this["GlassPanelText"] == Color.Empty) this["GlassPanelText"] = Color.Black;
			if (force || this["GlassPanelHighlightText"] == Color.Empty) this["GlassPanelHighlightText"] = baseColor;
			if (force || this["FooterText"] == Color.Empty) this["FooterText"] = Color.Black;
			if (force || this["Footer"] == Color.Empty) this["Footer"] = Color.FromArgb(204, 204, 220);
			if (force || this["FooterFade"] == Color.Empty) this["FooterFade"] = Color.White;
			if (force || this["WebPanel"] == Color.Empty) this["WebPanel"] = Color.FromArgb(240, 240, 240);
			if (force || this["WebSide"] == Color.Empty) this["WebSide"] = baseColor;
			if (force || this["WebText"] == Color.Empty) this["WebText"] = Color.Black;
			// Runs after Text is set above, so WebSideText follows Text.
			if (force || this["WebSideText"] == Color.Empty) this["WebSideText"] = this["Text"];
			// PanelFade is derived only when a Panel color already exists; this method never sets
			// Panel.
			if (this["Panel"] != Color.Empty) {
				if (force || this["PanelFade"] == Color.Empty) {
					this["PanelFade"] = ShadowRenderer.BrightenColor(this["Panel"], 32);
				}
			}
		}
		#endregion

	}
}
