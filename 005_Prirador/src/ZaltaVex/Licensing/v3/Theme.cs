/*
 * Models a form theme as three named bags of colors, images and properties, plus an optional
 * button skin, and saves or loads it as a Theme XML element. Bag keeps entries in a
 * case-insensitive table and raises Changed on each set unless suspended. SuperFormTheme relays
 * each bag's and the skin's changes under its own Changed, tagged with the member name. ColorBag
 * derives a palette from one Base color, and both its XML output and IsCustom compare entries
 * against a freshly generated palette, so only colors that differ from the derived ones count as
 * custom.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	#region THEME
	[Serializable]
	internal sealed class SuperFormTheme : IChange
	{
		/// <summary>
		/// Used in place of a missing Base entry when reading, writing and testing for custom
		/// colors; a Colors element omits its base attribute when the base equals this.
		/// </summary>
		public static readonly Color DefaultBaseColor = Color.FromArgb(0x0, 0x66, 0xcc);
		private bool _isReadOnly;
		private readonly ImageBag _images = new ImageBag();
		private readonly ColorBag _colors = new ColorBag();
		private PropertyBag _properties = new PropertyBag();
		private Skin _buttonSkin;
		/// <summary>
		/// Nesting depth of BeginUpdate calls; Notify stays silent while it is above zero.
		/// </summary>
		private int _updateCount;

		public event ChangeHandler Changed;

		private void Notify(ChangeEventArgs e)
		{
			// Events raised inside a BeginUpdate/EndUpdate block are dropped, not queued; only the
			// single Refresh from the outermost EndUpdate reports them.
			if (Changed != null && _updateCount == 0)
				Changed(this, e);
		}

		public SuperFormTheme()
		{
			_images.Changed += new ChangeHandler(OnImagesChanged);
			_colors.Changed += new ChangeHandler(OnColorsChanged);
			_properties.Changed += new ChangeHandler(OnPropertiesChanged);
		}

		private void OnPropertiesChanged(object o, ChangeEventArgs e)
		{
			// Pushes the sending bag onto the event's ChangeCause and relabels the event with the
			// bag's member name before relaying, so theme listeners can tell which bag changed.
			e.ChangeCause.Push(o);
			e.MemberName = "Properties";
			Notify(e);
		}
		private void OnColorsChanged(object o, ChangeEventArgs e)
		{
			e.ChangeCause.Push(o);
			e.MemberName = "Colors";
			Notify(e);
		}
		private void OnImagesChanged(object o, ChangeEventArgs e)
		{
			e.ChangeCause.Push(o);
			e.MemberName = "Images";
			Notify(e);
		}

		public SuperFormTheme(Color baseColor) : this()
		{
			SetBaseColor(baseColor, true);
		}
		/// <summary>
		/// Entries are added to Items directly, bypassing SetItem, so the copy raises no change
		/// events; the skin is rebuilt through its copy constructor and subscribed. A non-empty
		/// baseColor then resets every color ApplyBaseColor derives, even ones customized in the
		/// source, while Color.Empty keeps the source palette.
		/// </summary>
		public SuperFormTheme(SuperFormTheme t, Color baseColor) : this()
		{
			foreach (DictionaryEntry ent in t._colors.Items)
				_colors.Items.Add(ent.Key, ent.Value);

			foreach (DictionaryEntry ent in t._images.Items)
				_images.Items.Add(ent.Key, ent.Value);

			foreach (DictionaryEntry ent in t._properties.Items)
				_properties.Items.Add(ent.Key, ent.Value);

			if (t._buttonSkin != null)
			{
				_buttonSkin = new Skin(t._buttonSkin);
				_buttonSkin.Changed += new EventHandler(OnButtonSkinChanged);
			}

			if (baseColor != Color.Empty)
				SetBaseColor(baseColor, true);
		}

		public ImageBag Images { get { return _images; } }
		public ColorBag Colors { get { return _colors; } }
		public Skin ButtonSkin
		{
			get
			{
				return _buttonSkin;
			}
			set
			{
				if (_isReadOnly)
					throw new InvalidOperationException(LicenseMessages.GetString("E_ReadOnlyObject", "Theme"));
				// Unsubscribing the old skin first stops it from raising theme changes after it is
				// replaced; the swap itself raises no change event.
				if (_buttonSkin != null)
				{
					_buttonSkin.Changed -= new EventHandler(OnButtonSkinChanged);
				}

				_buttonSkin = value;
				if (value != null)
				{
					_buttonSkin.Changed += new EventHandler(OnButtonSkinChanged);
				}
			}
		}

		private void OnButtonSkinChanged(object sender, EventArgs e)
		{
			Notify(new ChangeEventArgs("ButtonSkin", this));
		}

		public PropertyBag Properties { get { return _properties; } }

		/// <summary>
		/// Calls may nest; each must be matched by EndUpdate.
		/// </summary>
		public void BeginUpdate()
		{
			System.Threading.Interlocked.Increment(ref _updateCount);
		}
		public void EndUpdate()
		{
			int final = System.Threading.Interlocked.Decrement(ref _updateCount);
			// Only the EndUpdate that brings the count back to zero raises one Refresh for the
			// whole theme; an extra EndUpdate throws.
			if (final < 0)
				throw new InvalidOperationException(LicenseMessages.GetString("E_UnbalancedUpdate"));
			else if (final == 0)
				Notify(new ChangeEventArgs("Theme", this, "[ALL]", CollectionChangeAction.Refresh));
		}

		/// <summary>
		/// With overwrite true every derived color is regenerated from color; with false only
		/// derived colors still matching the old base follow the new one.
		/// </summary>
		public void SetBaseColor(Color color, bool overwrite)
		{
			_colors.ApplyBaseColor(color, overwrite);
		}

		/// <summary>
		/// After this, setting ButtonSkin or loading XML throws, and the bags reject SetItem and
		/// Clear.
		/// </summary>
		public void MakeReadOnly()
		{
			_images.MakeReadOnly();
			_colors.MakeReadOnly();
			_properties.MakeReadOnly();
			if (_buttonSkin != null)
				_buttonSkin.MarkReadOnly();
			_isReadOnly = true;
		}

		public bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			ArgumentGuard.NotNull(writer, "writer");
			// A theme with nothing custom writes no element at all and still reports success.
			if (HasContent() == false)
				return true;

			writer.WriteStartElement("Theme");
			_colors.WriteToXml(writer, signing);
			_images.WriteToXml(writer, signing);
			_properties.WriteToXml(writer, signing);
			if (_buttonSkin != null)
				_buttonSkin.WriteXml(writer, signing);
			writer.WriteEndElement();
			return true;
		}

		public bool HasContent()
		{
			// Colors count only when they differ from the palette derived from their base, the
			// other bags by their own IsCustom, and the skin when ShouldWrite(true) is true.
			if (_colors.IsCustom() || _images.IsCustom() || _properties.IsCustom() || (_buttonSkin != null && _buttonSkin.ShouldWrite(true)))
				return true;
			else
				return false;
		}

		public bool ReadFromXml(XmlReader reader)
		{
			if (_isReadOnly)
				throw new InvalidOperationException(LicenseMessages.GetString("E_ReadOnlyObject", "Theme"));
			// Loading replaces the whole theme: the skin is detached and every bag emptied before
			// any XML is read, so parts absent from the input end up empty.
			if (_buttonSkin != null)
			{
				_buttonSkin.Changed -= new EventHandler(OnButtonSkinChanged);
			}
			_buttonSkin = null;

			_colors.Items.Clear();
			_images.Items.Clear();
			_properties.Items.Clear();

			reader.MoveToContent();
			// An empty or non-Theme element is consumed by one Read and leaves only the base
			// palette filled in below.
			if (reader.Name == "Theme" && !reader.IsEmptyElement)
			{
				reader.Read();
				while (!reader.EOF)
				{
					reader.MoveToContent();
					// Each recognized child is handed to its reader while positioned on its start
					// tag; a failure returns false at once, keeping whatever was loaded before it.
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "Colors":
								if (!_colors.ReadFromXml(reader))
									return false;
								break;
							case "Images":
								if (!_images.ReadFromXml(reader))
									return false;
								break;
							case "Properties":
								if (!_properties.ReadFromXml(reader))
									return false;
								break;
							case "Skin":
								_buttonSkin = new Skin();
								if (!_buttonSkin.ReadXml(reader))
									return false;
								_buttonSkin.Changed += new EventHandler(OnButtonSkinChanged);
								break;
							default:
								// Unknown child elements are skipped whole, subtree included.
								reader.Skip();
								break;
						}
					}
					else
					{
						// The first node that is not a start element is taken as the Theme end
						// tag; reading past it ends the loop.
						reader.Read();
						break;
					}
				}				
			}
			else
			{
				reader.Read();
			}

			// Filling with overwrite false keeps every loaded color and derives only the missing
			// ones, using the default base when none was stored; this restores the entries
			// WriteToXml left out because they matched the derived palette.
			Color baseColor = _colors["Base"];
			if (baseColor == Color.Empty)
				_colors.ApplyBaseColor(DefaultBaseColor, false);
			else
				_colors.ApplyBaseColor(baseColor, false);

			return true;
		}

	}

	[Serializable]
	internal abstract class Bag : IChange
	{
		private bool _isReadOnly;
		private string _name;
		private int _suspendUpdates;
		/// <summary>
		/// Keys compare case-insensitively, so "Base" and "base" name one entry.
		/// </summary>
		private IDictionary _items = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());

		protected Bag(string name)
		{
			_name = name;
		}

		public IDictionary Items { get { return _items; } }

		/// <summary>
		/// Returns the first non-null entry among name and then each inherit name in order, or
		/// null; e.g. Lookup("Hover", "Base") gives the Base entry when Hover is unset.
		/// </summary>
		protected virtual object Lookup(string name, params string[] inherit)
		{
			object item = _items[name];
			if (item != null)
				return item;

			if (inherit != null)
			{
				foreach (string s in inherit)
				{
					item = _items[s];
					if (item != null)
						return item;
				}
			}
			return item;
		}


		protected void SetItem(string name, object value)
		{
			EnsureWritable();
			// Storing null deletes the entry, so an absent key and a null value are the same;
			// either way the change is reported as Add with the key.
			if (value == null)
				_items.Remove(name);
			else
				_items[name] = value;

			Notify(new ChangeEventArgs(null, this, name, CollectionChangeAction.Add));
		}

		public void Clear()
		{
			EnsureWritable();
			// Empties the bag without raising Changed.
			_items.Clear();
		}

		protected void EnsureWritable()
		{
			if (_isReadOnly)
				throw new InvalidOperationException(LicenseMessages.GetString("E_ReadOnlyObject", _name + " Bag"));
		}

		public void MakeReadOnly()
		{
			_isReadOnly = true;
		}

		internal abstract bool WriteToXml(XmlWriter writer, SigningContext signing);
		internal abstract bool ReadFromXml(XmlReader reader);

		/// <summary>
		/// Any stored entry makes the bag custom; ColorBag narrows this to entries that differ from
		/// its derived palette.
		/// </summary>
		internal virtual bool IsCustom()
		{
			return Items.Count > 0;
		}

		public event ChangeHandler Changed;

		/// <summary>
		/// Nests like BeginUpdate on the theme: changes made while suspended are dropped, and one
		/// Refresh is raised when ResumeUpdates brings the count back to zero.
		/// </summary>
		public void SuspendUpdates()
		{
			System.Threading.Interlocked.Increment(ref _suspendUpdates);
		}
		public void ResumeUpdates()
		{
			int final = System.Threading.Interlocked.Decrement(ref _suspendUpdates);
			if (final < 0)
				throw new InvalidOperationException(LicenseMessages.GetString("E_UnbalancedUpdate"));
			else if (final == 0)
				Notify(new ChangeEventArgs(null, this, "[ALL]", CollectionChangeAction.Refresh));
		}

		private void Notify(ChangeEventArgs e)
		{
			if (_suspendUpdates > 0)
				return;
			
			if (Changed != null)
				Changed(this, e);
		}
	}

	[Serializable]
	internal sealed class ColorBag : Bag
	{
		public ColorBag() : base("Color")
		{
		}

		public Color this[string name]
		{
			get
			{
				// Reads yield Color.Empty for a missing key.
				object o = Lookup(name);
				if (o == null)
					return Color.Empty;
				else
					return (Color)o;
			}
			set
			{
				// Setting Base in any letter case first re-derives each palette color still
				// matching the old base, then stores the new base, so customized colors survive.
				if (String.Compare(name, "Base", true) == 0)
				{
					ApplyBaseColor(value, false);
					SetItem(name, value);
					return;
				}

				// Assigning Color.Empty removes the entry, which lets ApplyBaseColor later treat
				// it as unset and fill it.
				if (value == Color.Empty)
					SetItem(name, null);
				else
					SetItem(name, value);
			}
		}

		public Color GetColor(string name, params string[] inherit)
		{
			// Falls back through the inherit names in order, returning Color.Empty when none is
			// set.
			object o = Lookup(name, inherit);
			if (o == null)
				return Color.Empty;
			else
				return (Color)o;
		}

		internal override bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			if (IsCustom() == false)
				return true;

			Color baseColor = this["Base"];
			if (baseColor == Color.Empty)
				baseColor = SuperFormTheme.DefaultBaseColor;
			// A separate bag holding the full palette for the effective base is the reference; an
			// entry is written only if it differs from it.
			ColorBag dummy = new ColorBag();
			dummy.ApplyBaseColor(baseColor, true);

			writer.WriteStartElement("Colors");
			if (baseColor != SuperFormTheme.DefaultBaseColor)
				writer.WriteAttributeString("base", ColorUtil.ToXmlString(baseColor));
			
			// Example: with the default base and Text set to red, only a Text attribute is
			// written; Base and any color equal to its derived value are left out.
			foreach (DictionaryEntry ent in Items)
			{
				Color value = (Color)ent.Value;
				string key = ent.Key as string;
				if (dummy[key] != value)
					writer.WriteAttributeString(key, ColorUtil.ToXmlString(value));
			}
			
			writer.WriteEndElement();
			return true;
		}

		/// <summary>
		/// A missing base is treated as the default.
		/// </summary>
		internal override bool IsCustom()
		{
			Color baseColor = this["Base"];
			if (baseColor == Color.Empty)
				baseColor = SuperFormTheme.DefaultBaseColor;
			if (baseColor != SuperFormTheme.DefaultBaseColor)
				return true;

			ColorBag dummy = new ColorBag();
			dummy.ApplyBaseColor(baseColor, true);
			// An empty bag with the default base returns false, since no entry can differ.
			foreach (DictionaryEntry ent in Items)
			{
				Color value = (Color)ent.Value;
				string key = ent.Key as string;
				if (dummy[key] != value)
					return true;
			}

			return false;
		}

		internal override bool ReadFromXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, "reader");
			EnsureWritable();
			// The bag is emptied before the element name is checked, so a call on the wrong
			// element returns false with the bag already cleared.
			Items.Clear();

			if (reader.Name != "Colors")
				return false;

			if (reader.MoveToFirstAttribute())
			{
				do
				{
					// Every attribute becomes a color keyed by its name, including "base", which
					// matches Base case-insensitively; no derived colors are filled here.
					Items[reader.Name] = ColorUtil.FromXmlString(reader.Value);	
				} while (reader.MoveToNextAttribute());
			}			
			
			// Moves the reader off the Colors element so the theme's loop continues with the next
			// node.
			reader.Read();

			return true;
		}

		public void ApplyBaseColor(Color baseValue, bool overwrite)
		{
			if (!overwrite)
			{
				// Builds the palette for the current base and clears each non-Base entry still
				// equal to it, so those colors are regenerated below while customized ones stay;
				// e.g. a BaseLight equal to Lighten(old, 32) becomes Lighten(new, 32), but a
				// BaseLight set to red stays red.
				ColorBag original = new ColorBag();
				original.ApplyBaseColor(this["Base"], true);
				// Suspending collapses the removals into one Refresh; the fills below are not
				// suspended, so each raises its own change.
				SuspendUpdates();
				foreach (DictionaryEntry ent in original.Items)
				{
					if (string.Compare(ent.Key as string, "Base", true) != 0 && this[ent.Key as string] == original[ent.Key as string])
					{						
						this[ent.Key as string] = Color.Empty;
					}
				}
				ResumeUpdates();
			}
			SetItem("Base", baseValue);

			// Each derived color is set only when overwrite is true or the entry is missing; order
			// matters because WebSideText copies Text, which is set above it.
			if (overwrite || this["BaseLight"] == Color.Empty)
				this["BaseLight"] = ColorUtil.Lighten(baseValue, 32);
			if (overwrite || this["BaseLightLight"] == Color.Empty)
				this["BaseLightLight"] = ColorUtil.Lighten(baseValue, 64);
			if (overwrite || this["BaseHigh"] == Color.Empty)
				this["BaseHigh"] = ColorUtil.Darken(baseValue, 32);
			if (overwrite || this["BaseHighHigh"] == Color.Empty)
				this["BaseHighHigh"] = ColorUtil.Darken(baseValue, 64);
			if (overwrite || this["BaseHighHighHigh"] == Color.Empty)
				this["BaseHighHighHigh"] = ColorUtil.Darken(baseValue, 160);
			if (overwrite || this["BaseDark"] == Color.Empty)
				this["BaseDark"] = ControlPaint.Dark(baseValue, 0.05f);
			if (overwrite || this["BaseDarkDark"] == Color.Empty)
				this["BaseDarkDark"] = ControlPaint.Dark(baseValue, 0.3f);
			if (overwrite || this["BaseHighlight"] == Color.Empty)
				this["BaseHighlight"] = ColorUtil.Lighten(baseValue, 192);
			if (overwrite || this["Text"] == Color.Empty)
				this["Text"] = Color.White;
			if (overwrite || this["GlassPanelText"] == Color.Empty)
				this["GlassPanelText"] = Color.Black;
			if (overwrite || this["GlassPanelHighlightText"] == Color.Empty)
				this["GlassPanelHighlightText"] = baseValue;
			if (overwrite || this["FooterText"] == Color.Empty)
				this["FooterText"] = Color.Black;
			if (overwrite || this["Footer"] == Color.Empty)
				this["Footer"] = Color.FromArgb(0xCC, 0xCC, 0xDC);
			if (overwrite || this["FooterFade"] == Color.Empty)
				this["FooterFade"] = Color.White;
			if (overwrite || this["WebPanel"] == Color.Empty)
				this["WebPanel"] = Color.FromArgb(0xF0, 0xF0, 0xF0);
			if (overwrite || this["WebSide"] == Color.Empty)
				this["WebSide"] = baseValue;
			if (overwrite || this["WebText"] == Color.Empty)
				this["WebText"] = Color.Black;
			if (overwrite || this["WebSideText"] == Color.Empty)
				this["WebSideText"] = this["Text"];

			// PanelFade follows Panel only when a Panel color exists; Panel itself is never
			// generated, so a bag without it gets no PanelFade.
			if (this["Panel"] != Color.Empty)
				if (overwrite || this["PanelFade"] == Color.Empty)
					this["PanelFade"] = ColorUtil.Lighten(this["Panel"], 32);
		}
	}
	#endregion
}
