namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Web.UI;

    /// <summary>
    /// Node in the filter expression tree
    /// </summary>
    [Serializable()]
    public class FilterExpressionNode : ICloneable, IHierarchyData
    {
        /// <summary>
        /// Reported as the IHierarchyData type name for every node.
        /// </summary>
        private static readonly string filterExpressionNodeType = typeof(FilterExpressionNode).Name;
        /// <summary>
        /// Backing stores of properties. 
        /// </summary>
        private NameValueCollection _attributes;
        private FilterExpressionNodeCollection _childNodes;
        private string _description;
        private string _key;
        private FilterExpressionNode _parentNode;
        private bool _readonly;
        private string _name;
        private ConditionElement _condition;
        private object _value;
        private FilterExpressionNodeType _nodeType;
        private MethodElement _method;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="key">Unique node key. Cannot be null.</param>
        public FilterExpressionNode(string key) : this(key, null, null, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="key">Unique node key. Cannot be null.</param>
        /// <param name="name">Visible name for tree view node.</param>
        public FilterExpressionNode(string key, string name) : this(key, name, null, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="key">Unique node key. Cannot be null.</param>
        /// <param name="name">Visible name for tree view node.</param>
        /// <param name="condition">Conditional operator</param>
        /// <param name="value">Value for expression</param>
        public FilterExpressionNode(string key, string name, ConditionElement condition, object value)
            : this(key, name, condition, value, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="key">Unique node key. Cannot be null.</param>
        /// <param name="name">Visible name for tree view node.</param>
        /// <param name="condition">Conditional operator</param>
        /// <param name="value">Value for expression</param>
        /// <param name="description">Extended description (help)</param>
        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description)
            : this(key, name, condition, value, description, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="key">Unique node key. Cannot be null.</param>
        /// <param name="name">Visible name for tree view node.</param>
        /// <param name="condition">Conditional operator</param>
        /// <param name="value">Value for expression</param>
        /// <param name="description">Extended description (help)</param>
        /// <param name="attributes">Arbitrary attribute set</param>
        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description, NameValueCollection attributes)
            : this(FilterExpressionNodeType.Element, key, name, condition, value, description, attributes)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="nodeType">Type of the node</param>
        /// <param name="key">Unique node key. Cannot be null.</param>
        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key)
            : this(nodeType, key, String.Empty, null, null, String.Empty, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterExpressionNode"/> class.
        /// </summary>
        /// <param name="nodeType">Type of the node</param>
        /// <param name="key">Unique node key. Cannot be null.</param>
        /// <param name="name">Visible name for tree view node.</param>
        /// <param name="condition">Conditional operator</param>
        /// <param name="value">Value for expression</param>
        /// <param name="description">Extended description (help)</param>
        /// <param name="attributes">Arbitrary attribute set</param>
        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key, string name, ConditionElement condition, object value, string description, NameValueCollection attributes)
        {
            // Fields are assigned directly, so the read-only checks in the property setters are
            // bypassed during construction.
            _nodeType = nodeType;
            _name = name;
            _condition = condition;
            _value = value;
            this._description = description;
            this._attributes = attributes;
            this._key = key;

            // Determine is node element or block
            if (this.NodeType != FilterExpressionNodeType.Element)
            {
                // Blocks always start with an empty, owned child collection. Elements keep a null
                // collection because their setter throws.
                ChildNodes = new FilterExpressionNodeCollection();
            }

            // The check comes after assignment, so a null key throws only once the fields are set.
            // The instance is never returned to the caller.
            if (_key == null)
            {
                throw new ArgumentNullException("key");
            }
        }


        #region Properties

        /// <summary>
        /// Gets or sets arbitrary attribute set.
        /// </summary>
        /// <value>The attributes.</value>
        public NameValueCollection Attributes
        {
            get { return _attributes; }
            set
            {
                // Only Attributes, Description, ParentNode, ChildNodes and the indexer honour
                // ReadOnly. Key, Name, Condition, Value, NodeType and Method can still be changed
                // on a read-only node.
                if (_readonly) throw new InvalidOperationException("FilterExpressionNode is readonly.");
                _attributes = value;
            }
        }

        /// <summary>
        /// Gets child notes.
        /// </summary>
        /// <value>The child nodes.</value>
        public virtual FilterExpressionNodeCollection ChildNodes
        {
            get
            {
                return _childNodes;
            }
            set
            {
                // The element check comes first, so an Element node cannot take even a null
                // collection.
                if (this.NodeType == FilterExpressionNodeType.Element)
                {
                    throw new InvalidOperationException("FilterExpressionNode is element.");
                }
                if (this.ReadOnly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }
                if (_childNodes != null)
                {
                    // The old children are detached and the new ones are attached, keeping each
                    // child's ParentNode consistent with the collection that holds it. Setting
                    // ParentNode on a read-only child throws.
                    _childNodes.SetParentNodeForItems(null);
                }
                _childNodes = value;
                if (_childNodes != null)
                {
                    _childNodes.SetParentNodeForItems(this);
                }
            }
        }

        /// <summary>
        /// Gets or sets the extended description of the node.
        /// </summary>
        /// <value>It may be null.</value>
        public virtual string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_readonly) throw new InvalidOperationException("FilterExpressionNode is readonly.");
                _description = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has child nodes.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has child nodes; otherwise, <c>false</c>.
        /// </value>
        public virtual bool HasChildNodes
        {
            get
            {
                IList nodes = ChildNodes;
                return nodes != null && nodes.Count > 0;
            }
        }

        /// <summary>
        /// Gets or sets node attribute value.
        /// </summary>
        /// <value>The arbitrary attribute value.</value>
        public virtual string this[string key]
        {
            get
            {
                string result = null;
                // Returns null when there are no attributes or the key is missing. The setter
                // creates the collection the first time it is used.
                if (_attributes != null)
                {
                    result = this.Attributes[key];
                }
                return result;
            }
            set
            {
                if (_readonly) throw new InvalidOperationException("FilterExpressionNode is readonly.");
                if (_attributes == null)
                {
                    _attributes = new NameValueCollection();
                }
                _attributes[key] = value;
            }
        }

        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                // The key is not checked for null here, unlike in the constructor.
                _key = value;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public MethodElement Method
        {
            get
            {
                return _method;
            }
            set
            {
                _method = value;
            }
        }
        public ConditionElement Condition
        {
            get
            {
                return _condition;
            }
            set
            {
                _condition = value;
            }
        }
        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
        public FilterExpressionNodeType NodeType
        {
            get
            {
                return _nodeType;
            }
            set
            {
                // Changing the type does not create or clear ChildNodes. A block switched from
                // Element keeps a null collection until one is assigned.
                _nodeType = value;
            }
        }

        /// <summary>
        /// Gets node placed directly after this node.
        /// </summary>
        /// <value>The next sibling.</value>
        public virtual FilterExpressionNode NextSibling
        {
            get
            {
                IList siblings = ParentNodeCollection;
                if (siblings != null)
                {
                    int index = siblings.IndexOf(this);
                    // Null for the last child, for a root node, or for a node that its parent's
                    // collection does not contain.
                    if (index >= 0 && index < siblings.Count - 1)
                    {
                        return (FilterExpressionNode)siblings[index + 1];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets parent node.
        /// </summary>
        /// <value>The parent node.</value>
        public virtual FilterExpressionNode ParentNode
        {
            get
            {
                return _parentNode;
            }
            set
            {
                if (_readonly) throw new InvalidOperationException("FilterExpressionNode is readonly.");
                _parentNode = value;
            }
        }

        /// <summary>
        /// Gets node placed directly before this node.
        /// </summary>
        /// <value>The previous sibling.</value>
        public virtual FilterExpressionNode PreviousSibling
        {
            get
            {
                IList siblings = ParentNodeCollection;
                if (siblings != null)
                {
                    int index = siblings.IndexOf(this);
                    // Null for the first child or for a root node.
                    if (index > 0 && index <= siblings.Count - 1)
                    {
                        return (FilterExpressionNode)siblings[index - 1];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is read-only.
        /// </summary>
        /// <value><c>true</c> if read-only; otherwise, <c>false</c>.</value>
        public bool ReadOnly
        {
            get
            {
                return _readonly;
            }
            set
            {
                _readonly = value;
            }
        }

        private FilterExpressionNodeCollection ParentNodeCollection
        {
            get
            {
                FilterExpressionNode parent = ParentNode;
                return parent != null ? parent.ChildNodes : null;
            }
        }

        #endregion

        #region Member Methods

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A FilterExpressionNode object that represents a copy of the current <see cref="FilterExpressionNode"/>.</returns>
        public virtual FilterExpressionNode Clone()
        {
            // Shallow copy: attributes are copied into a new collection, but condition, value and
            // method are shared. Children and the parent are not copied.
            NameValueCollection nameValueEntries = null;
            if (_attributes != null)
            {
                nameValueEntries = new NameValueCollection(_attributes);
            }
            FilterExpressionNode clone = new FilterExpressionNode(this.NodeType, this.Key, this.Name, this.Condition, this.Value, this.Description, nameValueEntries);
            clone.Method = this.Method;
            return clone;
        }

        /// <summary>
        /// Clones this instance, with option to clone this node's parent nodes as well. If true, each <see cref="FilterExpressionNode"/> up to and including the root node will be cloned.
        /// </summary>
        /// <param name="cloneParentNodes">if set to <c>true</c> each parent node up to and including the root will be cloned.</param>
        /// <returns>A FilterExpressionNode object that represents a copy of the current <see cref="FilterExpressionNode"/>. If cloneParentNodes is <c>true</c> each parent node up to and including the root will be cloned.</returns>
        public virtual FilterExpressionNode Clone(bool cloneParentNodes)
        {
            FilterExpressionNode result = Clone();
            if (cloneParentNodes)
            {
                FilterExpressionNode child = result;
                FilterExpressionNode parent = this.ParentNode;
                while (parent != null)
                {
                    FilterExpressionNode newParent = parent.Clone();
                    // Each cloned ancestor receives only the one child on this path, so siblings
                    // are dropped. The returned node is the cloned leaf, and its clone parents can
                    // be reached through ParentNode. This relies on each parent being a block with
                    // a child collection.
                    newParent.ChildNodes.Add(child);

                    parent = parent.ParentNode;
                    child = newParent;
                }
            }
            return result;
        }
        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }
        #endregion

        #region IHierarchyData Members

        //Hide these explicitly.
        IHierarchicalEnumerable IHierarchyData.GetChildren()
        {
            return this.ChildNodes;
        }

        IHierarchyData IHierarchyData.GetParent()
        {
            return this.ParentNode;
        }

        bool IHierarchyData.HasChildren
        {
            get { return this.HasChildNodes; }
        }

        object IHierarchyData.Item
        {
            get { return this; }
        }

        string IHierarchyData.Path
        {
            // The key serves as the path, so paths are unique only if keys are unique across the
            // tree.
            get { return this.Key; }
        }

        string IHierarchyData.Type
        {
            get { return FilterExpressionNode.filterExpressionNodeType; }
        }

        #endregion

        public override string ToString()
        {
            if (this.NodeType == FilterExpressionNodeType.AndBlock)
            {
                return ("And Block");
            }
            else if (this.NodeType == FilterExpressionNodeType.OrBlock)
            {
                return ("Or Block");
            }
            else if (this.NodeType == FilterExpressionNodeType.Element && this.Name != null && this.Condition != null)
            {
                // Example: Name "Title", condition key "Eq", value 5 gives "[Title] Eq '5'". A
                // null value leaves the last part empty.
                return String.Format("[{0}] {1} {2}", Name, Condition.Key, Value == null ? "" : "'" + Value.ToString() + "'");
            }
            else
            {
                return base.ToString();
            }
        }
    }
}
