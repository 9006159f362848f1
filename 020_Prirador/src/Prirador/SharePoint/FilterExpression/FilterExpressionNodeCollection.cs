/*
 * Holds filter nodes and keeps each member's ParentNode equal to the node that owns the list. The
 * owner is set through SetOwnerNode, which the node's ChildNodes setter calls; insert, replace,
 * remove and clear then maintain the parent links. It also serves as the IHierarchicalEnumerable
 * behind a node's children, and it offers key lookup through the subtree and an in-place sort by
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class FilterExpressionNodeCollection : Collection<FilterExpressionNode>, IEnumerable, System.Web.UI.IHierarchicalEnumerable
    {
        FilterExpressionNode _parentNode;

        /// <summary>
        /// The owning node, or null for a collection not yet assigned to a node's ChildNodes.
        /// </summary>
        [XmlIgnore]
        protected FilterExpressionNode InnerParentNode
        {
            get { return _parentNode; }
            private set { _parentNode = value; }
        }

        public FilterExpressionNodeCollection()
        { }

        public FilterExpressionNodeCollection(params FilterExpressionNode[] childNodes)
        {
            if (childNodes == null)
                throw new ArgumentNullException("childNodes");

            // Items go through Add and so through InsertItem; with no owner yet, their ParentNode
            // becomes null until SetOwnerNode runs.
            this.AddRange(childNodes);
        }

        public FilterExpressionNodeCollection(FilterExpressionNodeCollection childNodes)
        {
            if (childNodes == null)
                throw new ArgumentNullException("childNodes");

            this.AddRange(childNodes);
        }

        public virtual void AddRange(params FilterExpressionNode[] childNodes)
        {
            if (childNodes == null)
                throw new ArgumentNullException("childNodes");

            for (int i = 0; i < childNodes.Length; i++)
            {
                FilterExpressionNode node = childNodes[i];
                this.Add(node);
            }
        }

        public virtual void AddRange(FilterExpressionNodeCollection childNodes)
        {
            if (childNodes == null)
                throw new ArgumentNullException("childNodes");

            foreach (FilterExpressionNode node in childNodes)
            {
                this.Add(node);
            }
        }

        public FilterExpressionNode Find(string key)
        {
            return Find(key, true);
        }

        /// <summary>
        /// Searches depth-first in list order: a node is checked before its own children, and the
        /// first key equal under ordinal == wins; returns null when nothing matches.
        /// </summary>
        public FilterExpressionNode Find(string key, bool deep)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            foreach (FilterExpressionNode node in this)
            {
                if (node.Key == key)
                    return node;
                else if (deep && node.HasChildNodes)
                {
                    FilterExpressionNode foundResult = node.ChildNodes.Find(key);
                    if (foundResult != null)
                        return foundResult;
                }
            }
            return null;
        }

        internal void SetOwnerNode(FilterExpressionNode node)
        {
            InnerParentNode = node;

            // Re-parents every current item, so a collection filled before it was attached still
            // ends up with correct parents.
            foreach (FilterExpressionNode item in this) { item.ParentNode = InnerParentNode; }
        }

        protected override void InsertItem(int index, FilterExpressionNode item)
        {
            // The comparison skips the ParentNode setter when the link is already right, which
            // lets a read-only node already under this owner be inserted without the ReadOnly
            // exception.
            if (InnerParentNode != item.ParentNode)
                item.ParentNode = InnerParentNode;

            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // Only a non-null parent is cleared, again avoiding the setter and its ReadOnly check
            // when there is nothing to change.
            if (this[index].ParentNode != null)
                this[index].ParentNode = null;

            base.RemoveItem(index);
        }

        protected override void SetItem(int index, FilterExpressionNode item)
        {
            if (InnerParentNode != item.ParentNode)
                item.ParentNode = InnerParentNode;

            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            foreach (FilterExpressionNode node in this)
                node.ParentNode = null;

            base.ClearItems();
        }

        #region IHierarchicalEnumerable Members

        public virtual System.Web.UI.IHierarchyData GetHierarchyData(object enumeratedItem)
        {
            // Returns null for items that do not implement IHierarchyData; every
            // FilterExpressionNode does implement it.
            return enumeratedItem as System.Web.UI.IHierarchyData;
        }

        System.Web.UI.IHierarchyData System.Web.UI.IHierarchicalEnumerable.GetHierarchyData(object enumeratedItem)
        {
            return this.GetHierarchyData(enumeratedItem);
        }

        #endregion

        /// <summary>
        /// Sorts the backing List in place with String.CompareTo, which is culture-sensitive and
        /// needs a non-null Name on the left-hand node. The sort bypasses InsertItem and SetItem,
        /// so parent links are untouched, and the collection itself is returned for chaining.
        /// </summary>
        public FilterExpressionNodeCollection SortByName()
        {
            ((List<FilterExpressionNode>)this.Items).Sort(delegate(FilterExpressionNode a, FilterExpressionNode b) { return a.Name.CompareTo(b.Name); });
            return this;
        }
    }
}
