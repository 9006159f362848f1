/*
 * Holds one node of a tree of text items, each with an optional icon, and measures and draws it
 * with GDI+. Its children live in a TextNodeCollection. When that collection raises Changed with a
 * TextNode, the node is linked back to this one as parent and given this node's style. Otherwise
 * Style falls back to the parent lazily. Draw measures first, then paints the icon and the wrapped
 * text beside it.
 */
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class TextNode
	{
		private string _text;
		private TextNodeCollection _children;
		private bool _visible;
		internal TextStyle style;
		internal TextNode parent;
		private Bitmap _icon;
		internal Rectangle Bounds = Rectangle.Empty;

		public TextNode()
		{
			_children = new TextNodeCollection();
			_children.Changed += new NodeChangedHandler(OnChildrenChanged);
		}

		public TextNode(string text) : this()
		{
			_text = text;
		}

		private void OnChildrenChanged(object sender, NodeEventArgs e)
		{
			// Overwrites any style the child already had with this node's effective style, so a
			// child reported here takes the style of the node it was added under.
			TextNode node = e.Item as TextNode;
			if (node != null)
			{
				node.parent = this;
				node.style = Style;
			}
		}

		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		public TextNodeCollection Children
		{
			get { return _children; }
		}

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}

		public TextStyle Style
		{
			get
			{
				// The inherited style is cached into the field on first read, so a later change to
				// the parent's style does not reach a child that has already read it.
				if (style == null && parent != null)
					style = parent.Style;
				return style;
			}
		}

		public TextNode Parent
		{
			get { return parent; }
		}

		public Bitmap Icon
		{
			get { return _icon; }
			set { _icon = value; }
		}

		public SizeF MeasureText(Graphics g, float width)
		{
			if (Style == null)
				return SizeF.Empty;

			if (_icon != null)
				width -= _icon.Width + 2;

			using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
			{
				// Clearing NoWrap lets the text wrap within the width, and the height bound is
				// unlimited, so the returned height grows with the line count but never drops
				// below the icon height.
				format.FormatFlags &= ~StringFormatFlags.NoWrap;
				SizeF size = g.MeasureString(_text == null ? "" : _text, Style.Font, new SizeF(width, float.MaxValue), format);
				if (_icon != null && size.Height < _icon.Height)
					size.Height = _icon.Height;
				return size;
			}
		}

		public SizeF Draw(Graphics g, RectangleF bounds)
		{
			if (Style == null)
				return SizeF.Empty;

			string text = _text;
			if (text == null)
				text = "";

			SizeF size = MeasureText(g, bounds.Width);
			int offset = 0;
			if (_icon != null)
			{
				g.DrawImage(_icon, bounds.X + offset, bounds.Y - 1f);
				offset += _icon.Width + 2;
			}

			using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
			{
				format.FormatFlags &= ~StringFormatFlags.NoWrap;
				// Uses the same format and the width MeasureText returned, so the painted text
				// fits the size handed back to the caller.
				g.DrawString(text, Style.Font, SystemBrushes.WindowText, new RectangleF(bounds.X + offset, bounds.Y, size.Width, int.MaxValue), format);
				return size;
			}
		}
	}
}
