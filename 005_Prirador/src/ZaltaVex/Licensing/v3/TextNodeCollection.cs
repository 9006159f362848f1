/*
 * Gives typed access to TextNode items held in the InnerList of WithEventsCollection, passing each
 * add, insert, remove, search and copy straight to that list. A null array or collection given to
 * AddRange is ignored. The indexer yields null for an entry that is not a TextNode.
 */
using System;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3
{
	#region NODE COLLECTION
	internal sealed class TextNodeCollection : WithEventsCollection
	{
		public TextNodeCollection() : base()
		{
		}
		
		public int Add(TextNode e)
		{
			return InnerList.Add(e);
		}
		public void AddRange(TextNode[] e)
		{
			if (e == null)
				return;
			foreach (TextNode m in e)
				Add(m);
		}
		public void AddRange(TextNodeCollection c)
		{
			if (c == null)
				return;
			foreach (TextNode i in c)
				Add(i);		
		}
		public void Insert(int c, TextNode e)
		{
			InnerList.Insert(c, e);
		}
		public void Remove(TextNode c)
		{
			InnerList.Remove(c);
		}
		
		public void CopyTo(TextNode[] c, int e)
		{
			InnerList.CopyTo(c, e);
		}
		public int IndexOf(TextNode c)
		{
			return InnerList.IndexOf(c);
		}
		public bool Contains(TextNode c)
		{
			return InnerList.Contains(c);
		}

		#region Indexers
		[IndexerName("Item")]
		public TextNode this[int index]
		{
			get
			{
				return InnerList[index] as TextNode;
			}
			set
			{
				InnerList[index] = value;
			}
		}

		#endregion
	}
	#endregion
}
