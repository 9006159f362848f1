/*
 * Holds a tree of text items that can carry an image, a list type for those items, and a theme
 * made of a color bag, an image bag, a property bag and an optional button skin. Items measure and
 * draw themselves with GDI+. Each item picks up its parent and style through its children
 * collection's Changed event. The theme passes each bag's change event on to its own listeners,
 * tagged with the bag's name, and holds these events back while BeginUpdate calls outnumber
 * EndUpdate calls. The theme reads and writes itself as a "Theme" XML element, and Freeze makes it
 * read-only.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class LayoutItem
	{
		private string _text;
		private LayoutItemCollection _children;
		private bool _isExpanded;
		/// <summary>
		/// Filled in when the item is added to a parent's Children, or lazily by the Style getter.
		/// A null value means the style is inherited.
		/// </summary>
		internal TextStyle style;
		internal LayoutItem parent;
		private System.Drawing.Bitmap _image;
		internal System.Drawing.Rectangle bounds = System.Drawing.Rectangle.Empty;
		
		public LayoutItem()
		{
			_children = new LayoutItemCollection();
			// Because of this subscription, every LayoutItem raised through Children's Changed
			// event is adopted by this item.
			_children.Changed += new FeatureEventHandler(OnChildrenChanged);
		}
		
		public LayoutItem(string text):this()
		{
			_text = text;
		}
		
		private void OnChildrenChanged(object sender, CollectionChangeArgs e)
		{
			// The adopted child's own style is overwritten with this item's Style. If that is
			// null, the child keeps null and resolves it later through its parent.
			LayoutItem item = e.ঀ as LayoutItem;
			if (item != null)
			{
				item.parent = this;
				item.style = Style;
			}
		}
		
		public string Text
		{
			get
			{
				return _text;
			}
			set
			{
				_text = value;
			}
		}
		
		public LayoutItemCollection Children
		{
			get
			{
				return _children;
			}
		}
		
		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				_isExpanded = value;
			}
		}
		
		public TextStyle Style
		{
			get
			{
				// The first read that finds a style on the parent caches it here, so later changes
				// to the parent's style are not seen. While the parent also yields null, each read
				// tries again.
				if (style == null && parent != null)
				{
					style = parent.Style;
				}
				return style;
			}
		}
		
		public LayoutItem Parent
		{
			get
			{
				return parent;
			}
		}
		
		public Bitmap Image
		{
			get
			{
				return _image;
			}
			set
			{
				_image = value;
			}
		}
		
		/// <summary>
		/// Returns SizeF.Empty when no style resolves. An image takes its width plus a 2 pixel gap
		/// from the text width: width 200 with a 16 pixel image leaves 182. The returned height is
		/// raised to the image height when the text is shorter.
		/// </summary>
		public SizeF MeasureText(Graphics graphics, float width)
		{
			if (Style == null)
			{
				return SizeF.Empty;
			}
			
			if (_image != null)
			{
				width -= _image.Width + 2;
			}
			
			using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
			{
				// Clearing NoWrap makes the text wrap at the given width. With float.MaxValue as
				// the height limit, only the width constrains the text.
				format.FormatFlags &= ~StringFormatFlags.NoWrap;
				SizeF size = graphics.MeasureString(_text == null ? "" : _text, Style.Font, new SizeF(width, float.MaxValue), format);
				
				if (_image != null && size.Height < _image.Height)
				{
					size.Height = _image.Height;
				}
				
				return size;
			}
		}

		public SizeF DrawText(Graphics graphics, RectangleF area)
		{
			if (Style == null)
			{
				return SizeF.Empty;
			}
			
			string text = _text;
			if (text == null)
			{
				text = "";
			}
			
			// MeasureText already subtracts the image, so size.Width is the text-only width used
			// for the text rectangle below. The returned size does not include the image's width.
			SizeF size = MeasureText(graphics, area.Width);
			int offset = 0;
			if (_image != null)
			{
				// The image is drawn one pixel above the text's top edge and pushes the text right
				// by its width plus 2.
				graphics.DrawImage(_image, area.X + offset, area.Y - 1);
				offset += _image.Width + 2;
			}
			
			using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
			{
				format.FormatFlags &= ~StringFormatFlags.NoWrap;
				// The int.MaxValue height keeps wrapped lines from being clipped. The text is
				// always painted with the system window-text brush.
				graphics.DrawString(text, Style.Font, SystemBrushes.WindowText, new RectangleF(area.X + offset, area.Y, size.Width, int.MaxValue), format);
				return size;
			}
		}
	}
	
	internal sealed class LayoutItemCollection:WithEventsCollection
	{
		public LayoutItemCollection():base()
		{}
		
		[System.Runtime.CompilerServices.IndexerName("Item")]
		public LayoutItem this[int index]
		{
			get
			{
				// Any element that is not a LayoutItem reads back as null.
				return ax_[index] as LayoutItem;
			}
			set
			{
				ax_[index] = value;
			}
		}
		
		public int AddItem(LayoutItem item)
		{
			return ax_.Add(item);
		}
		
		/// <summary>
		/// A null array is ignored. Items are added one at a time, in order, through AddItem.
		/// </summary>
		public void AddRange(LayoutItem[] items)
		{
			if (items == null)
			{
				return;
			}
			foreach (LayoutItem item in items)
			{
				AddItem(item);
			}
		}
		
		public void AddFrom(LayoutItemCollection items)
		{
			if (items == null)
			{
				return;
			}
			foreach (LayoutItem item in items)
			{
				AddItem(item);
			}
		}
		
		public void InsertItem(int index, LayoutItem item)
		{
			ax_.Insert(index, item);
		}
		
		public void RemoveItem(LayoutItem item)
		{
			ax_.Remove(item);
		}
		
		public void CopyTo(LayoutItem[] array, int index)
		{
			ax_.CopyTo(array, index);
		}
		
		public int IndexOfItem(LayoutItem item)
		{
			return ax_.IndexOf(item);
		}
		
		public bool ContainsItem(LayoutItem item)
		{
			return ax_.Contains(item);
		}
	}
	
	[Serializable()]
	internal sealed class SuperFormTheme:IChange
	{
		public event ItemEventHandler Changed;
		
		/// <summary>
		/// The handler is copied to a local before the null check, so it cannot turn null between
		/// the check and the call. Events are dropped while any update is open.
		/// </summary>
		private void OnChanged(CollectionChangeEventArgs e)
		{
			ItemEventHandler handler = Changed;
			if (handler == null || _updateCount != 0)
			{
				return;
			}
			
			handler.Invoke(this, e);
		}
		
		private readonly ImageBag _images = new ImageBag();
		private readonly ColorBag _colors = new ColorBag();
		private PropertyBag _properties = new PropertyBag();
		
		public SuperFormTheme()
		{
			_images.Changed += OnImagesChanged;
			_colors.Changed += OnColorsChanged;
			_properties.Changed += OnPropertiesChanged;
		}
		
		private void OnPropertiesChanged(object sender, CollectionChangeEventArgs e)
		{
			// The bag that raised the change is pushed onto e.History and e.Name is set to the
			// bag's name, so listeners can tell which part of the theme changed.
			Stack history = e.History;
			history.Push(sender);
			e.Name = "Properties";
			OnChanged(e);
		}
		
		private void OnColorsChanged(object sender, CollectionChangeEventArgs e)
		{
			Stack history = e.History;
			history.Push(sender);
			e.Name = "Colors";
			OnChanged(e);
		}
		
		private void OnImagesChanged(object sender, CollectionChangeEventArgs e)
		{
			Stack history = e.History;
			history.Push(sender);
			e.Name = "Images";
			OnChanged(e);
		}
		
		public SuperFormTheme(Color baseColor):this()
		{
			SetBaseColor(baseColor, true);
		}
		
		/// <summary>
		/// Copies every key/value entry of the source's three bags into this theme's bags. The
		/// source's skin, if any, is copied with the Skin constructor.
		/// </summary>
		public SuperFormTheme(SuperFormTheme source, Color baseColor):this()
		{
			IDictionaryEnumerator enumerator = source._colors.Dictionary.GetEnumerator();
			try
			{
				DictionaryEntry colorEntry;
				while (enumerator.MoveNext())
				{
					colorEntry = (System.Collections.DictionaryEntry) enumerator.Current;
					_colors.Dictionary.Add(colorEntry.Key, colorEntry.Value);
				}
			}
			finally
			{
				IDisposable disposable = enumerator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			
			enumerator = source._images.Dictionary.GetEnumerator();
			try
			{
				DictionaryEntry imageEntry;
				while (enumerator.MoveNext())
				{
					imageEntry = (System.Collections.DictionaryEntry) enumerator.Current;
					_images.Dictionary.Add(imageEntry.Key, imageEntry.Value);
				}
			}
			finally
			{
				IDisposable disposable = enumerator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			
			enumerator = source._properties.Dictionary.GetEnumerator();
			try
			{
				DictionaryEntry propertyEntry;
				while (enumerator.MoveNext())
				{
					propertyEntry = (System.Collections.DictionaryEntry) enumerator.Current;
					_properties.Dictionary.Add(propertyEntry.Key, propertyEntry.Value);
				}
			}
			finally
			{
				IDisposable disposable = enumerator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			
			if (source._buttonSkin != null)
			{
				_buttonSkin = new Skin(source._buttonSkin);
			}
			
			// Color.Empty keeps the copied colors as they are. Any other color is applied as a
			// forced new base.
			if (baseColor == Color.Empty)
			{
				return;
			}
			
			SetBaseColor(baseColor, true);
		}
		
		public ImageBag Images
		{
			get
			{
				return _images;
			}
		}
		
		public ColorBag Colors
		{
			get
			{
				return _colors;
			}
		}
		
		private Skin _buttonSkin;
		
		public Skin ButtonSkin
		{
			get
			{
				return _buttonSkin;
			}
			set
			{
				// Once Freeze has run, the setter throws. The old skin is unhooked before the swap
				// so it no longer raises changes on this theme.
				if (_isReadOnly)
				{
					throw new InvalidOperationException(LicenseLog.Format("E_ReadOnlyObject", "Theme"));
				}
				
				if (_buttonSkin != null)
				{
					_buttonSkin.Changed -= OnButtonSkinChanged;
				}
				
				_buttonSkin = value;
				
				if (value != null)
				{
					_buttonSkin.Changed += OnButtonSkinChanged;
				}
			}
		}
		
		private void OnButtonSkinChanged(object sender, EventArgs e)
		{
			OnChanged(new CollectionChangeEventArgs("ButtonSkin", this));
		}
		
		/// <summary>
		/// Used by ReadXml when the loaded colors yield Color.Empty for "Base".
		/// </summary>
		public static readonly Color DefaultBaseColor = Color.FromArgb(0, 102, 204);
		
		private int _updateCount;
		
		public PropertyBag Properties
		{
			get
			{
				return _properties;
			}
		}
		
		private bool _isReadOnly;
		
		public void BeginUpdate()
		{
			Interlocked.Increment(ref _updateCount);
		}
		
		public void EndUpdate()
		{
			// Calls nest. For example, two BeginUpdate calls return the count to 0 only on the
			// second EndUpdate, which raises one Refresh change named "Theme" for "[ALL]". An
			// extra EndUpdate takes the count below zero and throws.
			int count = Interlocked.Decrement(ref _updateCount);
			if (count < 0)
			{
				throw new InvalidOperationException(LicenseLog.Format("E_UnbalancedUpdate"));
			}
			
			if (count == 0)
			{
				OnChanged(new CollectionChangeEventArgs("Theme", this, "[ALL]", CollectionChangeAction.Refresh));
			}
		}
		
		public void SetBaseColor(Color color, bool force)
		{
			_colors.ApplyBase(color, force);
		}
		
		/// <summary>
		/// Makes each bag and the skin read-only before setting the flag that ButtonSkin's setter
		/// and ReadXml check.
		/// </summary>
		public void Freeze()
		{
			_images.MakeReadOnly();
			_colors.MakeReadOnly();
			_properties.MakeReadOnly();
			
			if (_buttonSkin != null)
			{
				_buttonSkin.ই();
			}
			
			_isReadOnly = true;
		}
		
		public bool WriteXml(XmlWriter writer, SyncState state)
		{
			Guard.ThrowIfNull(writer, "writer");
			
			// A theme with no changes writes no element at all, and the method still returns true.
			// In the shown code it always returns true.
			if (!HasChanges())
			{
				return true;
			}
			
			writer.WriteStartElement("Theme");
			_colors.WriteXml(writer, state);
			_images.WriteXml(writer, state);
			_properties.WriteXml(writer, state);
			
			if (_buttonSkin != null)
			{
				_buttonSkin.zt(writer, state);
			}
			
			writer.WriteEndElement();
			return true;
		}
		
		public bool HasChanges()
		{
			// Checks run in order and stop at the first bag with items, or at a skin whose অ(true)
			// is true.
			if (_colors.HasItems())
			{
				return true;
			}
			
			if (_images.HasItems())
			{
				return true;
			}
			
			if (_properties.HasItems())
			{
				return true;
			}
			
			if (_buttonSkin != null && _buttonSkin.অ(true))
			{
				return true;
			}
			
			return false;
		}
		
		public bool ReadXml(XmlReader reader)
		{
			if (_isReadOnly)
			{
				throw new InvalidOperationException(LicenseLog.Format("E_ReadOnlyObject", "Theme"));
			}
			
			// Any current content is discarded before reading: the skin is unhooked and dropped,
			// and all three dictionaries are cleared.
			if (_buttonSkin != null)
			{
				_buttonSkin.Changed -= OnButtonSkinChanged;
			}
			
			_buttonSkin = null;
			
			_colors.Dictionary.Clear();
			_images.Dictionary.Clear();
			_properties.Dictionary.Clear();
			
			reader.MoveToContent();
			
			// An empty "Theme" element or any other element only advances one node and leaves the
			// theme empty. The base color is then still applied below.
			if (reader.Name == "Theme" && !reader.IsEmptyElement)
			{
				reader.Read();
				
				while (!reader.EOF)
				{
					reader.MoveToContent();
					
					if (reader.IsStartElement())
					{
						string name = reader.Name;
						
						switch (name)
						{
							case "Colors":
							{
								// The loop continues without a Read, because the next node is
								// taken from wherever the bag's ReadXml left the reader. A false
								// result returns at once and leaves the theme partly loaded.
								if (_colors.ReadXml(reader))
								{
									continue;
								}
								return false;
							}
							
							case "Images":
							{
								if (_images.ReadXml(reader))
								{
									continue;
								}
								return false;
							}
							
							case "Properties":
							{
								if (_properties.ReadXml(reader))
								{
									continue;
								}
								return false;
							}
							
							case "Skin":
							{
								_buttonSkin = new Skin();
								
								if (_buttonSkin.আ(reader) == false)
								{
									return false;
								}
								
								_buttonSkin.Changed += OnButtonSkinChanged;
								break;
							}
							// Unknown child elements are skipped with all their content, so the
							// children can come in any order.
							default:
							{
								reader.Skip();
								break;
							}
						}
					}
					else
					{
						// A node that is not a start element, such as the closing Theme tag, is
						// consumed and ends the loop.
						reader.Read();
						break;
					}
				}
			}
			else
			{
				reader.Read();
			}
			
			// The base color is always applied without force after loading: either the stored
			// "Base" or DefaultBaseColor when "Base" reads as Color.Empty.
			System.Drawing.Color baseColor = _colors["Base"];
			if (baseColor == Color.Empty)
			{
				_colors.ApplyBase(DefaultBaseColor, false);
			}
			else
			{
				_colors.ApplyBase(baseColor, false);
			}
			
			return true;
		}
	}
}
