using System.Drawing;

/// <summary>
/// Represents an item in a tree list that draws its text next to an optional image.
/// </summary>
internal sealed class TreeItem
{
	internal Rectangle Bounds;
	private string _text;
	private TreeItemCollection _items;
	private bool _expanded;
	internal ItemContainer CachedContainer;
	internal TreeItem Owner;
	private Bitmap _image;

	public TreeItem()
	{
		Bounds = Rectangle.Empty;
		_items = new TreeItemCollection();
		_items.ItemAdded += new ProgressHandler(OnItemAdded);
	}

	public TreeItem(string text) : this()
	{
		_text = text;
	}

	private void OnItemAdded(object sender, CollectionChangeEventArgs e)
	{
		// New children take this item as owner and inherit its container.
		TreeItem item = e.Item as TreeItem;
		if (item != null)
		{
			item.Owner = this;
			item.CachedContainer = Container;
		}
	}

	/// <summary>
	/// Gets or sets the text of the item.
	/// </summary>
	public string Text
	{
		get { return _text; }
		set { _text = value; }
	}

	/// <summary>
	/// Gets the child items.
	/// </summary>
	public TreeItemCollection Items
	{
		get { return _items; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether the item is expanded.
	/// </summary>
	public bool Expanded
	{
		get { return _expanded; }
		set { _expanded = value; }
	}

	/// <summary>
	/// Gets the container hosting the item, taken from the owning item when not set.
	/// </summary>
	public ItemContainer Container
	{
		get
		{
			// Resolved once from the owner chain and cached. A later change of owner does not
			// refresh it.
			if (CachedContainer == null && Owner != null)
				CachedContainer = Owner.Container;
			return CachedContainer;
		}
	}

	/// <summary>
	/// Gets the item that owns this item.
	/// </summary>
	public TreeItem Parent
	{
		get { return Owner; }
	}

	/// <summary>
	/// Gets or sets the image drawn before the text.
	/// </summary>
	public Bitmap Image
	{
		get { return _image; }
		set { _image = value; }
	}

	/// <summary>
	/// Measures the space needed by the item within a given width.
	/// </summary>
	public SizeF MeasureText(Graphics graphics, float width)
	{
		// Without a container there is no font, so the item measures as empty.
		if (Container == null)
			return SizeF.Empty;

		// Leaves room for the image plus a 2-pixel gap. For example, width 200 with a 16-pixel
		// image leaves 182 for text.
		if (_image != null)
			width -= _image.Width + 2;

		using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
		{
			// Clears NoWrap so the text wraps within the width. The float.MaxValue height lets it
			// grow downwards without limit.
			format.FormatFlags &= ~StringFormatFlags.NoWrap;
			SizeF size = graphics.MeasureString(_text == null ? "" : _text, Container.Font, new SizeF(width, float.MaxValue), format);
			// A single short line still takes at least the image's height.
			if (_image != null && size.Height < _image.Height)
				size.Height = _image.Height;
			return size;
		}
	}

	/// <summary>
	/// Draws the item within the given bounds and returns the size used.
	/// </summary>
	public SizeF Draw(Graphics graphics, RectangleF bounds)
	{
		if (Container == null)
			return SizeF.Empty;

		string text = _text;
		if (text == null)
			text = "";

		SizeF size = MeasureText(graphics, bounds.Width);
		int offset = 0;
		if (_image != null)
		{
			// The image sits 1 pixel above the text's top edge.
			graphics.DrawImage(_image, bounds.X + offset, bounds.Y - 1f);
			// Same offset as the width taken off in MeasureText, so the text fits the measured
			// size.
			offset += _image.Width + 2;
		}

		using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
		{
			format.FormatFlags &= ~StringFormatFlags.NoWrap;
			// An int.MaxValue height means the text is never clipped vertically.
			graphics.DrawString(text, Container.Font, SystemBrushes.WindowText, new RectangleF(bounds.X + offset, bounds.Y, size.Width, int.MaxValue), format);
			return size;
		}
	}
}
