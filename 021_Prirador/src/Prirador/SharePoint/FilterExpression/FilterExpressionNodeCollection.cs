#region using


using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Web.UI;
#endregion

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Represents a strong-typed collection of FilterExpressionNode objects.
	/// </summary>
	[Serializable]
	public class FilterExpressionNodeCollection : Collection<FilterExpressionNode>, System.Collections.IEnumerable, IHierarchicalEnumerable
	{
		/// <summary>
		/// Parent shared by every item added here; null until SetParentNodeForItems runs, so items
		/// added earlier get a null parent.
		/// </summary>
		private FilterExpressionNode _parentNode;

		/// <summary>
		/// Gets or sets the parent node.
		/// </summary>
		/// <value>The parent node.</value>
		[XmlIgnore]
		protected FilterExpressionNode InnerParentNode
		{
			get { return _parentNode; }
			private set { _parentNode = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionNodeCollection"/> class.
		/// </summary>
		public FilterExpressionNodeCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionNodeCollection"/> class.
		/// </summary>
		/// <param name="childNodes">The child nodes.</param>
		public FilterExpressionNodeCollection(params FilterExpressionNode[] childNodes)
		{
			if (childNodes == null)
			{
				throw new ArgumentNullException("childNodes");
			}
			this.AddRange(childNodes);
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="FilterExpressionNodeCollection"/> class.
		/// </summary>
		/// <param name="childNodes">The child nodes.</param>
		public FilterExpressionNodeCollection(FilterExpressionNodeCollection childNodes)
		{
			if (childNodes == null)
			{
				throw new ArgumentNullException("childNodes");
			}
			this.AddRange(childNodes);
		}

		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <param name="childNodes">The child nodes.</param>
		public virtual void AddRange(params FilterExpressionNode[] childNodes)
		{
			// Check Null argument.
			if (childNodes == null)
			{
				throw new ArgumentNullException("childNodes");
			}
			// Add the specified items into the collection.
			foreach (FilterExpressionNode node in childNodes)
			{
				this.Add(node);
			}
		}
		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <param name="childNodes">The child nodes.</param>
		public virtual void AddRange(FilterExpressionNodeCollection childNodes)
		{
			// Check Null argument.
			if (childNodes == null)
			{
				throw new ArgumentNullException("childNodes");
			}
			// Add the specified items into the collection.
			foreach (FilterExpressionNode node in childNodes)
			{
				this.Add(node);
			}
		}

		/// <summary>
		/// Finds the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		public FilterExpressionNode Find(string key)
		{
			// Searches the whole subtree, not just direct children.
			return Find(key, true);
		}
		/// <summary>
		/// Finds the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="deep">if set to <c>true</c> [deep].</param>
		/// <returns></returns>
		public FilterExpressionNode Find(string key, bool deep)
		{
			// Null argument check.
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// Depth-first: a match at this level wins only if no earlier sibling's subtree holds
			// the key. With duplicate keys the first one met in this order is returned.
			foreach (FilterExpressionNode node in this)
			{
				if (node.Key == key)
				{
					return node;
				}
				else if (deep && node.HasChildNodes)
				{
					// The nested call is always deep, whatever the caller passed.
					FilterExpressionNode res = node.ChildNodes.Find(key);
					if (res != null)
						return res;
				}
			}
			return null;
		}

		/// <summary>
		/// Re-points every current item at the new parent, and items added later take the same
		/// parent through InsertItem and SetItem.
		/// </summary>
		internal void SetParentNodeForItems(FilterExpressionNode node)
		{
			InnerParentNode = node;

			foreach (FilterExpressionNode fen in this)
			{
				fen.ParentNode = InnerParentNode;
			}
		}

		#region Collection<FilterExpressionNode> Members
		/// <summary>
		/// Inserts the item.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="item">The item.</param>
		protected override void InsertItem(int index, FilterExpressionNode item)
		{
			// Adding a node moves it under this collection's parent. A node placed in two
			// collections keeps only the parent of the last one.
			if (InnerParentNode != item.ParentNode)
				item.ParentNode = InnerParentNode;

			base.InsertItem(index, item);
		}
		/// <summary>
		/// Removes the item.
		/// </summary>
		/// <param name="index">The index.</param>
		protected override void RemoveItem(int index)
		{
			// Detaches the node before removal so it no longer points at the old parent.
			if (this[index].ParentNode != null)
				this[index].ParentNode = null;

			base.RemoveItem(index);
		}

		/// <summary>
		/// Sets the item.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <param name="item">The item.</param>
		protected override void SetItem(int index, FilterExpressionNode item)
		{
			if (InnerParentNode != item.ParentNode)
				item.ParentNode = InnerParentNode;

			base.SetItem(index, item);
		}

		/// <summary>
		/// Clears the items.
		/// </summary>
		protected override void ClearItems()
		{
			// Parents are cleared before base.ClearItems empties the list; after that the items
			// can no longer be reached to detach them.
			foreach (FilterExpressionNode fen in this)
			{
				fen.ParentNode = null;
			}

			base.ClearItems();
		}
		#endregion

		#region IHierarchicalEnumerable Members

		/// <summary>
		/// Gets the hierarchy data.
		/// </summary>
		/// <param name="enumeratedItem">The enumerated item.</param>
		/// <returns></returns>
		public virtual IHierarchyData GetHierarchyData(object enumeratedItem)
		{
			// Items that do not implement IHierarchyData yield null rather than an exception.
			IHierarchyData hierarchyInformation = (enumeratedItem as IHierarchyData);
			return hierarchyInformation;
		}

		IHierarchyData IHierarchicalEnumerable.GetHierarchyData(object enumeratedItem)
		{
			return GetHierarchyData(enumeratedItem);
		}

		/// <summary>
		/// Сортируем коллекцию по имени.
		/// </summary>
		public FilterExpressionNodeCollection SortByName()
		{
			((System.Collections.Generic.List<FilterExpressionNode>)Items).Sort(delegate(FilterExpressionNode a, FilterExpressionNode b) { return a.Name.CompareTo(b.Name); });
			// Sorts in place and returns the same instance so calls can be chained. The cast
			// relies on Collection<T> built with its default constructor keeping a List<T>; a null
			// Name in the first operand throws.
			return this;
		}

		#endregion
	}
}
