/*
 * Models one node of a tree drawn by a TreeList, holding text, an optional bitmap, an expanded
 * flag and a typed child collection. A node measures and paints itself using its owner's font. Its
 * parent and owner links are set when its parent's child collection reports it through the Changed
 * event. Otherwise, the owner is found lazily by walking up the parent chain. With no owner,
 * measuring and painting return an empty size.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3 {
	sealed class TreeListNode {
		string _text;
		TreeListNodeCollection _nodes;
		bool _isExpanded;
		internal TreeList _treeList;
		internal TreeListNode _parentNode;
		Bitmap _image;
		internal Rectangle _virtualBounds = Rectangle.Empty;
		
		public TreeListNode() {
			_nodes = new TreeListNodeCollection();
			_nodes.Changed += new CollectionEventHandler(_nodes_Changed);
		}
		
		public TreeListNode(string text) : this() {
			_text = text;
		}
		
		/// <summary>
		/// Links the reported node to this node and passes on this node's owner, which may still be
		/// null before this node is attached; the child can then find it later through the parent
		/// chain.
		/// </summary>
		void _nodes_Changed(object sender, CollectionEventArgs e) {
			TreeListNode node = e.Element as TreeListNode;
			if (node != null) {
				node._parentNode = this;
				node._treeList = TreeList;
			}
		}

		public string Text {
			get { return _text; }
			set { _text = value; }
		}
		
		public TreeListNodeCollection Nodes {
			get { return _nodes; }
		}
		
		public bool IsExpanded {
			get { return _isExpanded; }
			set { _isExpanded = value; }
		}
		
		public TreeList TreeList {
			get {
				// The first owner found up the chain is cached and not looked up again.
				if (_treeList == null && _parentNode != null) _treeList = _parentNode.TreeList;
				return _treeList;
			}
		}
		
		public TreeListNode ParentNode {
			get { return _parentNode; }
		}
		
		public Bitmap Image {
			get { return _image; }
			set { _image = value; }
		}

		public SizeF MeasureItem(Graphics g, float maxWidth) {
			if (TreeList == null) return SizeF.Empty;
			// Reserves the image width plus a 2-pixel gap, so at maxWidth 200 a 16-pixel image
			// leaves 182 for text.
			if (_image != null) maxWidth -= _image.Width + 2;
			using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)) {
				sf.FormatFlags &= ~StringFormatFlags.NoWrap;
				SizeF size = g.MeasureString(_text ?? "", TreeList.Font, new SizeF(maxWidth, float.MaxValue), sf);
				if (_image != null && size.Height < _image.Height) size.Height = _image.Height;
				return size;
			}
		}
		
		public SizeF PaintItem(Graphics g, RectangleF bounds) {
			if (TreeList == null) return SizeF.Empty;
			string text = _text ?? "";
			// Passes the full width because MeasureItem subtracts the image space itself.
			SizeF size = MeasureItem(g, bounds.Width);
			int horizOffset = 0;
			if (_image != null) {
				g.DrawImage(_image, bounds.X + horizOffset, bounds.Y - 1);
				horizOffset += _image.Width + 2;
			}
			using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)) {
				sf.FormatFlags &= ~StringFormatFlags.NoWrap;
				g.DrawString(text, TreeList.Font, SystemBrushes.WindowText,
					new RectangleF(bounds.X + horizOffset, bounds.Y, size.Width, int.MaxValue),
					sf);
				return size;
			}
		}
	}
	
	sealed class TreeListNodeCollection : WithEventsCollection {

		public TreeListNodeCollection() : base() {
		}
		
		public new TreeListNode this[int index] {
			// A non-node element reads as null.
			get { return List[index] as TreeListNode; }
			set { List[index] = value; }
		}
		
		public int Add(TreeListNode node) {
			return List.Add(node);
		}
		
		public void AddRange(TreeListNode[] nodes) {
			if (nodes == null) return;
			foreach (TreeListNode node in nodes) Add(node);
		}
		
		public void AddRange(TreeListNodeCollection nodes) {
			if (nodes == null) return;
			foreach (TreeListNode node in nodes) Add(node);
		}
		
		public void Insert(int index, TreeListNode node) {
			List.Insert(index, node);
		}

		public void Remove(TreeListNode node) {
			List.Remove(node);
		}
		
		public void CopyTo(TreeListNode[] array, int index) {
			List.CopyTo(array, index);
		}
		
		public int IndexOf(TreeListNode node) {
			return List.IndexOf(node);
		}
		
		public bool Contains(TreeListNode node) {
			return List.Contains(node);
		}
	}
}
