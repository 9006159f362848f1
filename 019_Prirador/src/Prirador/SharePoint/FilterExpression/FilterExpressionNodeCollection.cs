/*
 * A collection of filter nodes that keeps each member's ParentNode equal to the node owning the
 * collection: insert and replace assign it, while remove and clear reset it to null. SetParentNode
 * sets the owner and rewrites every existing member. It implements IHierarchicalEnumerable so
 * hierarchical data-bound controls can walk the tree. Find searches depth-first by key, and
 * SortByName reorders in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Web.UI;
using System.Xml.Serialization;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class FilterExpressionNodeCollection : Collection<FilterExpressionNode>, IHierarchicalEnumerable
    {
        FilterExpressionNode _parentNode;

        /// <summary>
        /// The owner node; null for a top-level collection, so nodes added there get a null
        /// ParentNode.
        /// </summary>
        [XmlIgnore]
        protected FilterExpressionNode InnerParentNode
        {
            get { return _parentNode; }
            private set { _parentNode = value; }
        }

        public FilterExpressionNodeCollection()
            : base()
        {
        }

        public FilterExpressionNodeCollection(params FilterExpressionNode[] c)
            : base()
        {
            if (c == null)
            {
                throw new ArgumentNullException("childNodes");
            }
            AddRange(c);
        }

        /// <summary>
        /// Adding moves each node's ParentNode to this collection's owner, which is null here, so
        /// copied nodes lose their previous parent.
        /// </summary>
        public FilterExpressionNodeCollection(FilterExpressionNodeCollection c)
            : base()
        {
            if (c == null)
            {
                throw new ArgumentNullException("childNodes");
            }
            AddRange(c);
        }


        public virtual void AddRange(params FilterExpressionNode[] childNodes)
        {
            if (childNodes == null)
            {
                throw new ArgumentNullException("childNodes");
            }
            foreach (FilterExpressionNode node in childNodes)
            {
                Add(node);
            }
        }

        public virtual void AddRange(FilterExpressionNodeCollection childNodes)
        {
            if (childNodes == null)
            {
                throw new ArgumentNullException("childNodes");
            }
            foreach (FilterExpressionNode node in childNodes)
            {
                Add(node);
            }
        }


        public FilterExpressionNode Find(string key)
        {
            return Find(key, true);
        }

        /// <summary>
        /// Depth-first and first-found by ordinal key equality; with deep true, a node's children
        /// are searched before its next sibling. Given [A(B, C), D], Find("C") visits A, B, C and
        /// returns C without reaching D. Null is returned when nothing matches.
        /// </summary>
        public FilterExpressionNode Find(string key, bool deep)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            foreach (FilterExpressionNode node in this)
            {
                if (node.Key == key)
                {
                    return node;
                }
                if (deep && node.HasChildNodes)
                {
                    FilterExpressionNode foundNode = node.ChildNodes.Find(key);
                    if (foundNode != null)
                    {
                        return foundNode;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The owner is set first so later inserts inherit it; existing members are then rewritten
        /// to point at it.
        /// </summary>
        internal void SetParentNode(FilterExpressionNode parentNode)
        {
            InnerParentNode = parentNode;
            foreach (FilterExpressionNode node in this)
            {
                node.ParentNode = InnerParentNode;
            }
        }

        /// <summary>
        /// Add and Insert both arrive here, so every added node is reparented to this collection's
        /// owner.
        /// </summary>
        protected override void InsertItem(int index, FilterExpressionNode item)
        {
            if (InnerParentNode != item.ParentNode)
            {
                item.ParentNode = InnerParentNode;
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (this[index].ParentNode != null)
            {
                this[index].ParentNode = null;
            }
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, FilterExpressionNode item)
        {
            if (InnerParentNode != item.ParentNode)
            {
                item.ParentNode = InnerParentNode;
            }
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            foreach (FilterExpressionNode node2 in this)
            {
                node2.ParentNode = null;
            }
            base.ClearItems();
        }

        /// <summary>
        /// Returns null when the item doesn't implement IHierarchyData.
        /// </summary>
        public virtual IHierarchyData GetHierarchyData(object enumeratedItem)
        {
            return (enumeratedItem as IHierarchyData);
        }

        System.Web.UI.IHierarchyData IHierarchicalEnumerable.GetHierarchyData(object enumeratedItem)
        {
            return GetHierarchyData(enumeratedItem);
        }

        /// <summary>
        /// The cast holds because the parameterless Collection constructor wraps a List. The sort
        /// uses culture-sensitive CompareTo, leaves parents unchanged and returns the same
        /// collection for chaining.
        /// </summary>
        public FilterExpressionNodeCollection SortByName()
        {
            System.Collections.Generic.List<FilterExpressionNode> items = (System.Collections.Generic.List<FilterExpressionNode>)Items;
            items.Sort(delegate(FilterExpressionNode x, FilterExpressionNode y)
            {
                return x.Name.CompareTo(y.Name);
            });
            return this;
        }
    }
}
