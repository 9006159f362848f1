/*
 * Models one node of a filter expression tree: And and Or nodes group child nodes, while Element
 * nodes are leaves carrying a Name, a ConditionElement, a Value and an optional MethodElement.
 * Parent links are kept up to date automatically: assigning ChildNodes, or adding to and removing
 * from a FilterExpressionNodeCollection, updates ParentNode, which the sibling lookups rely on. A
 * ReadOnly flag blocks changes to attributes, description, children and parent, but not to key,
 * name, condition, value, method or node type. The class also implements IHierarchyData so a node
 * tree can feed ASP.NET hierarchical data-bound controls, and it offers shallow cloning,
 * optionally with a cloned chain of ancestors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Serialization;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class FilterExpressionNode : ICloneable, System.Web.UI.IHierarchyData
    {
        /// <summary>
        /// Cached type name, returned as IHierarchyData.Type.
        /// </summary>
        private static readonly string filterExpressionNodeType = typeof(FilterExpressionNode).Name;

        NameValueCollection _attributes;
        FilterExpressionNodeCollection _childNodes;
        string _description;
        string _key;
        FilterExpressionNode _parentNode;
        bool _readonly;
        string _name;
        ConditionElement _condition;
        object _value;
        FilterExpressionNodeType _nodeType;
        MethodElement _method;

        /// <summary>
        /// The shorter constructors all chain down to the full one; those that take no node type
        /// create Element nodes.
        /// </summary>
        public FilterExpressionNode(string key)
            : this(key, null, null, null, null)
        { }

        public FilterExpressionNode(string key, string name)
            : this(key, name, null, null, null)
        { }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value)
            : this(key, name, condition, value, null, null)
        { }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description)
            : this(key, name, condition, value, description, null)
        { }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description, NameValueCollection attributes)
            : this(FilterExpressionNodeType.Element, key, name, condition, value, description, attributes)
        { }

        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key)
            : this(nodeType, key, string.Empty, null, null, string.Empty, null)
        { }

        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key, string name, ConditionElement condition, object value, string description, NameValueCollection attributes)
        {
            _nodeType = nodeType;
            _name = name;
            _condition = condition;
            _value = value;
            _description = description;
            _attributes = attributes;
            _key = key;

            // Only non-Element nodes get a child collection; Element nodes keep ChildNodes null,
            // and the setter rejects assigning one.
            if (NodeType != FilterExpressionNodeType.Element)
                ChildNodes = new FilterExpressionNodeCollection();

            // The key is checked after the fields are set, so a null key still makes the
            // constructor throw ArgumentNullException.
            if (_key == null)
                throw new ArgumentNullException("key");
        }

        public NameValueCollection Attributes
        {
            get { return _attributes; }
            set
            {
                if (_readonly)
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");

                _attributes = value;
            }
        }

        public virtual FilterExpressionNodeCollection ChildNodes
        {
            get { return _childNodes; }
            set
            {
                if (NodeType == FilterExpressionNodeType.Element)
                    throw new InvalidOperationException("FilterExpressionNode is element.");
                if (ReadOnly)
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");

                // The order matters: the old collection is detached first, so its items lose their
                // ParentNode, and then every item of the new collection is pointed at this node;
                // assigning null only detaches.
                if (_childNodes != null)
                    _childNodes.SetOwnerNode(null);

                _childNodes = value;

                if (_childNodes == null)
                    return;

                _childNodes.SetOwnerNode(this);
            }
        }

        public virtual string Description
        {
            get { return _description; }
            set
            {
                if (_readonly)
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");

                _description = value;
            }
        }

        public virtual bool HasChildNodes
        {
            get
            {
                FilterExpressionNodeCollection childNodes = ChildNodes;

                // The IList test is false for null, so Element nodes, whose ChildNodes is null,
                // report no children.
                if (childNodes is IList)
                    return childNodes.Count > 0;

                return false;
            }
        }

        public virtual string this[string key]
        {
            get
            {
                // Returns null both when there are no attributes and when the key is absent; the
                // setter creates the collection on first use.
                return _attributes == null ? null : Attributes[key];
            }
            set
            {
                if (_readonly)
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                if (_attributes == null)
                    _attributes = new NameValueCollection();

                _attributes[key] = value;
            }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public MethodElement Method
        {
            get { return _method; }
            set { _method = value; }
        }

        public ConditionElement Condition
        {
            get { return _condition; }
            set { _condition = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FilterExpressionNodeType NodeType
        {
            get { return _nodeType; }
            set { _nodeType = value; }
        }

        public virtual FilterExpressionNode NextSibling
        {
            get
            {
                // Siblings come from the parent's ChildNodes through IndexOf; for children [a, b,
                // c], b gives c, while c, or a node without a parent, gives null.
                FilterExpressionNodeCollection childNodes = this.InnerParentNodeChildNodes;
                if (childNodes is IList)
                {
                    int index = ((IList)childNodes).IndexOf(this);
                    if (index >= 0 && index < ((IList)childNodes).Count - 1)
                    {
                        return (FilterExpressionNode)((IList)childNodes)[index + 1];
                    }
                }

                return null;
            }
        }

        public virtual FilterExpressionNode ParentNode
        {
            get { return _parentNode; }
            set
            {
                // Because this setter honours ReadOnly, adding a read-only node to a collection
                // owned by a different node, or removing it while it has a parent, throws.
                if (_readonly)
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");

                _parentNode = value;
            }
        }

        public virtual FilterExpressionNode PreviousSibling
        {
            get
            {
                FilterExpressionNodeCollection childNodes = this.InnerParentNodeChildNodes;
                if (childNodes is IList)
                {
                    int index = ((IList)childNodes).IndexOf(this);
                    // Index 0 has no previous sibling; for [a, b, c], b gives a.
                    if (index > 0 && index <= ((IList)childNodes).Count - 1)
                    {
                        return (FilterExpressionNode)((IList)childNodes)[index - 1];
                    }
                }

                return null;
            }
        }

        public bool ReadOnly
        {
            get { return _readonly; }
            set { _readonly = value; }
        }

        private FilterExpressionNodeCollection InnerParentNodeChildNodes
        {
            get
            {
                // Null when the node has no parent, which makes both sibling lookups return null.
                return ParentNode != null ? ParentNode.ChildNodes : null;
            }
        }

        /// <summary>
        /// A shallow copy: children and parent are not copied, and Condition, Value and Method are
        /// shared references. Only the attributes are copied into a new collection, so edits to
        /// them stay separate.
        /// </summary>
        public virtual FilterExpressionNode Clone()
        {
            NameValueCollection nvc = null;
            if (_attributes != null)
                nvc = new NameValueCollection(_attributes);

            // NodeType is passed through, so cloning an And or Or node creates a fresh, empty
            // child collection in the constructor.
            FilterExpressionNode clone = new FilterExpressionNode(this.NodeType, this.Key, this.Name, this.Condition, this.Value, this.Description, nvc);
            clone.Method = this.Method;
            return clone;
        }

        public virtual FilterExpressionNode Clone(bool cloneParentNodes)
        {
            FilterExpressionNode newNode = this.Clone();
            // Clones each ancestor in turn and links only the path back to this node, then returns
            // the topmost clone; for root > and > leaf, leaf.Clone(true) returns a root copy whose
            // only child is an and copy holding only the leaf copy. Every ancestor must be
            // non-Element, since its clone's ChildNodes is used.
            if (cloneParentNodes)
            {
                FilterExpressionNode node = newNode;
                FilterExpressionNode parent = this.ParentNode;
                while (parent != null)
                {
                    FilterExpressionNode newParent = parent.Clone();
                    // Adding through the collection sets node.ParentNode to newParent.
                    newParent.ChildNodes.Add(node);
                    parent = parent.ParentNode;
                    node = newParent;
                }
                newNode = node;
            }
            return newNode;
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion

        #region IHierarchyData Members

        System.Web.UI.IHierarchicalEnumerable System.Web.UI.IHierarchyData.GetChildren()
        {
            return ChildNodes;
        }

        System.Web.UI.IHierarchyData System.Web.UI.IHierarchyData.GetParent()
        {
            return ParentNode;
        }

        bool System.Web.UI.IHierarchyData.HasChildren
        {
            get { return HasChildNodes; }
        }

        object System.Web.UI.IHierarchyData.Item
        {
            get { return this; }
        }

        string System.Web.UI.IHierarchyData.Path
        {
            // Only the node's own Key, not a path from the root.
            get { return Key; }
        }

        string System.Web.UI.IHierarchyData.Type
        {
            get { return filterExpressionNodeType; }
        }

        #endregion

        public override string ToString()
        {
            if (NodeType == FilterExpressionNodeType.And)
                return "And Block";
            if (NodeType == FilterExpressionNodeType.Or)
                return "Or Block";
            // An Element with Name Title, a condition keyed Eq and Value 5 prints [Title] Eq '5';
            // a null Value leaves the last part empty, and other cases fall back to
            // Object.ToString.
            if (NodeType == FilterExpressionNodeType.Element && Name != null && Condition != null)
                return String.Format("[{0}] {1} {2}", Name, Condition.Key, Value == null ? "" : "'" + Value.ToString() + "'");

            return base.ToString();
        }
    }
}
