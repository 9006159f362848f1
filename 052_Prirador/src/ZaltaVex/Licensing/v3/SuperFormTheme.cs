using SaveMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using StatusHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ThemeBag = ZaltaVex.Licensing.v3.Bag;
using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents a theme for a SuperForm.
	/// </summary>
	[Serializable]
	public sealed class SuperFormTheme : IChange
	{
		/// <summary>
		/// Raised when the theme information is changed.
		/// </summary>
		public event StatusHandler Changed;
		readonly ImageBag _images;
		readonly ColorBag _colors;
		Skin _buttonSkin;
		PropertyBag _properties;
		int _updateCount;
		bool _isReadOnly;

		private void OnThemeChanged(ChangeEventArgs e)
		{
			if (Changed != null && _updateCount == 0)
				Changed(this, e);
		}

		/// <summary>
		/// Initializes the <see cref="SuperFormTheme"/> instance.
		/// </summary>
		public SuperFormTheme()
		{
			_images = new ImageBag();
			_colors = new ColorBag();
			_properties = new PropertyBag();

			_images.Changed += OnImagesChanged;
			_colors.Changed += OnColorsChanged;
			_properties.Changed += OnPropertiesChanged;
		}

		/// <summary>
		/// Pushes the bag onto e.Sources and tags the section so theme listeners can tell which
		/// part changed.
		/// </summary>
		private void OnPropertiesChanged(object value, ChangeEventArgs e)
		{
			e.BubbleStack.Push(value);
			e.Name = "Properties";
			OnThemeChanged(e);
		}

        private void OnColorsChanged(object value, ChangeEventArgs e)
        {
            e.BubbleStack.Push(value);
            e.Name = "Colors";
            OnThemeChanged(e);
        }

		private void OnImagesChanged(object value, ChangeEventArgs e)
		{
			e.BubbleStack.Push(value);
			e.Name = "Images";
			OnThemeChanged(e);
		}

		/// <summary>
		/// Initializes the <see cref="SuperFormTheme"/> instance with a specific base color.
		/// </summary>
		public SuperFormTheme(System.Drawing.Color base_color) : this()
		{
			_colors.SetBaseColor(base_color, true);
        }

		/// <summary>
		/// Initializes the <see cref="SuperFormTheme"/> instance by copying a theme and overriding the base color.
		/// </summary>
		public SuperFormTheme(SuperFormTheme copy, System.Drawing.Color base_color) : this()
		{
			// Copies through Dictionary, so no change events are raised and the new bags stay
			// writable even when the source theme was committed.
			foreach (System.Collections.DictionaryEntry item in copy._colors.Dictionary)
			{
				_colors.Dictionary.Add(item.Key, item.Value);
			}
			foreach (System.Collections.DictionaryEntry item in copy._images.Dictionary)
			{
				_images.Dictionary.Add(item.Key, item.Value);
			}
			foreach (System.Collections.DictionaryEntry item in copy._properties.Dictionary)
			{
				_properties.Dictionary.Add(item.Key, item.Value);
			}

			if (copy._buttonSkin != null)
			{
				_buttonSkin = new Skin(copy._buttonSkin);
				_buttonSkin.Modified += OnButtonSkinChanged;
			}

			// Passing Color.Empty keeps the copied colors exactly as they were.
			if (base_color != System.Drawing.Color.Empty)
				_colors.SetBaseColor(base_color, true);
		}

		/// <summary>
		/// Gets the images in the theme.
		/// </summary>
		public ImageBag Images { get { return _images; } }

		/// <summary>
		/// Gets the colors in the theme.
		/// </summary>
		public ColorBag Colors { get { return _colors; } }

		/// <summary>
		/// Gets or sets the theme for the skin on SuperButton controls.
		/// </summary>
		public Skin ButtonSkin
		{ 
			get { return _buttonSkin; }
			set
			{ 
				if (_isReadOnly) throw new System.InvalidOperationException(SR.GetString("E_ReadOnlyObject", "Theme"));
				// Unhooks the old skin first so its later changes no longer raise ThemeChanged for
				// this theme.
				if (_buttonSkin != null) _buttonSkin.Modified -= OnButtonSkinChanged;
				_buttonSkin = value;
				if (value != null) _buttonSkin.Modified += OnButtonSkinChanged;
			} 
		}

		private void OnButtonSkinChanged(object sender, System.EventArgs e) { OnThemeChanged(new ChangeEventArgs("ButtonSkin", this)); }

		/// <summary>
		/// Gets the properties in the theme.
		/// </summary>
		public PropertyBag Properties { get { return _properties; } }

		/// <summary>
		/// Prevents the <see cref="ThemeChanged"/> event from being raised to allow performing updates without causing multiple broadcasts.
		/// </summary>
		public void BeginUpdate()
		{
			// Nests like ThemeBag.SuspendUpdates, but blocks only ThemeChanged. The bags still
			// raise BagChanged.
			System.Threading.Interlocked.Increment(ref _updateCount);
		}

        /// <summary>
		/// Causes the <see cref="ThemeChanged"/> event to be raised with <see cref="CollectionChangeAction.Refresh"/>.
		/// </summary>
		public void EndUpdate()
		{
		    int val = System.Threading.Interlocked.Decrement(ref _updateCount);
		    if (val < 0) throw new System.InvalidOperationException(SR.GetString("E_UnbalancedUpdate"));
		    else if (val == 0)
		        OnThemeChanged(
		            new ChangeEventArgs(
		                "Theme",
		                this,
		                "[ALL]",
		                System.ComponentModel.CollectionChangeAction.Refresh));
		}

        /// <summary>
		/// Changes the theme base color and sets dependent colors.
		/// </summary>
		public void SetBaseColor(System.Drawing.Color color, bool force)
		{
			_colors.SetBaseColor(color, force);
		}

		/// <summary>
		/// Makes the theme read-only.
		/// </summary>
		public void MakeReadOnly()
		{
			// Locks each bag and the skin before setting the theme flag that ButtonSkin and
			// ReadXml check.
			_images.MakeReadOnly();
			_colors.MakeReadOnly();
			_properties.MakeReadOnly();
			if (_buttonSkin != null) _buttonSkin.MakeReadOnly();
			_isReadOnly = true;
		}

		/// <summary>
		/// Writes the theme as XML.
		/// </summary>
		public bool WriteToXml(System.Xml.XmlWriter writer, SaveMode options)
		{
			Check.NotNull(writer, "writer");
			
			// A theme with nothing beyond defaults writes no Theme element at all, yet still
			// reports success.
			if (!HasContent()) return true;

			writer.WriteStartElement("Theme");
			_colors.WriteToXml(writer, options);
			_images.WriteToXml(writer, options);
			_properties.WriteToXml(writer, options);
			if (_buttonSkin != null) _buttonSkin.WriteToXml(writer, options);
			writer.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Gets a value indicating whether the theme contains any information.
		/// </summary>
		public bool HasContent()
		{
			// An empty "Base" in the colors counts as DefaultBaseColor.
			if (_colors.GetNeedsSerialized() || _images.GetNeedsSerialized() || _properties.GetNeedsSerialized() || (_buttonSkin != null && _buttonSkin.HasNonDefaultValues(true))) return true;
			return false;
		}

		/// <summary>
		/// Reads a theme from XML.
		/// </summary>
		public bool ReadFromXml(System.Xml.XmlReader reader)
		{
			if (_isReadOnly) throw new System.InvalidOperationException(SR.GetString("E_ReadOnlyObject", "Theme"));
			
			// Everything is reset before reading. A section that fails leaves the theme partly
			// loaded.
			if (_buttonSkin != null) _buttonSkin.Modified -= OnButtonSkinChanged;
			_buttonSkin = null;
			_colors.Dictionary.Clear();
			_images.Dictionary.Clear();
			_properties.Dictionary.Clear();
			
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
								// Each ReadSection moves the reader past its element itself, so
								// the loop continues without another Read.
								if (!_colors.ReadFromXml(reader))
									return false;
								continue;
							case "Images":
								if (!_images.ReadFromXml(reader))
									return false;
								continue;
							case "Properties":
								if (!_properties.ReadFromXml(reader))
									return false;
								continue;
							case "Skin":
								_buttonSkin = new Skin();
								if (!_buttonSkin.ReadFromXml(reader))
									return false;
								_buttonSkin.Modified += OnButtonSkinChanged;
								// Leaves only the switch. The loop then goes on to the next node.
								break;
							default:
								// Unknown elements are skipped whole, children included.
								reader.Skip();
								continue;
						}
					}
					else 
					{
						// An end tag here is the closing Theme tag. Reading past it ends the loop.
						reader.Read();
						break;
					}
				}
			}
			else reader.Read();
			
			// Shades left out by WriteSection are regenerated here. For example, XML holding only
			// a base attribute yields the full derived palette.
			var color = _colors["Base"];
			if (color == System.Drawing.Color.Empty)
				_colors.SetBaseColor(SuperFormTheme.DefaultBaseColor, false);
			else
				_colors.SetBaseColor(color, false);
			return true;
		}

	    /// <summary>
	    /// Also decides whether WriteSection emits the base attribute: only a base different from
	    /// 0,102,204 is written.
	    /// </summary>
	    public static readonly System.Drawing.Color DefaultBaseColor = System.Drawing.Color.FromArgb(0, 102, 204);
	}
}
