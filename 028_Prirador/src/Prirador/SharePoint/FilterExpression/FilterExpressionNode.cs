/*
 * Models one node of a filter expression tree: either an element holding a field name, a
 * condition, a value and an optional method, or a block (AND, OR, method) that owns a child
 * collection. It implements IHierarchyData so the tree can feed hierarchical ASP.NET data binding,
 * and ICloneable for copying. Parent links go through the child collection: assigning ChildNodes
 * calls AttachParent(null) on the old collection and AttachParent(this) on the new one. Sibling
 * navigation looks the node up in its parent's children. ReadOnly guards only some setters.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web.Security;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class FilterExpressionNode : ICloneable, IHierarchyData 
    {
        /// <summary>
        /// Class name cached once and returned as IHierarchyData.Type for every node.
        /// </summary>
        private static readonly string filterExpressionNodeType = typeof(FilterExpressionNode).Name;

        private NameValueCollection _attributes;
        private FilterExpressionNodeCollection _childNodes;
        private string _description;
        private string _key;
        /// <summary>
        /// Back link used by ParentChildNodes for sibling lookup and by Clone(true) to walk up to
        /// the root.
        /// </summary>
        private FilterExpressionNode _parentNode;
        /// <summary>
        /// When true, the setters of Attributes, ChildNodes, Description, ParentNode and the
        /// indexer throw InvalidOperationException; Key, Name, Condition, Value, Method and
        /// NodeType ignore it.
        /// </summary>
        private bool _readonly;
        
        //custom props
        private string _name;
        private ConditionElement _condition;
        private Object _value;
        private FilterExpressionNodeType _nodeType;
        private MethodElement _method;

        /// <summary>
        /// All the short constructors create Element nodes, which have no child collection.
        /// </summary>
        public FilterExpressionNode(string key)
            : this(key, null, null, null, null)
        {
        }

        public FilterExpressionNode(string key, string name)
            : this(key, name, null, null, null)
        {
        }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value)
            :this(key, name, condition, value, null)
        {
        }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description)
            : this(key, name, condition, value, description, null)
        {
        }

        public FilterExpressionNode(string key, string name, ConditionElement condition, object value, string description, NameValueCollection attributes)
            : this(FilterExpressionNodeType.Element, key, name, condition, value, description, attributes)
        {
        }

        /// <summary>
        /// Creates a node of the given type with empty name and description; a non-Element type
        /// gets an empty child list.
        /// </summary>
        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key)
            : this(nodeType, key, String.Empty, null, null, String.Empty, null)
        {
        }

        public FilterExpressionNode(FilterExpressionNodeType nodeType, string key, string name,ConditionElement condition,  Object value, String description, NameValueCollection attributes)
        {
            _nodeType = nodeType;
            _name = name;
            _condition = condition;
            _value = value;
            _description = description;
            _attributes = attributes;
            _key = key;
            // Only non-Element nodes get a child collection, assigned through the property so it
            // is attached to this node. ReadOnly is still false here, so the setter's checks pass.
            if (NodeType != FilterExpressionNodeType.Element)
            {
                ChildNodes = new FilterExpressionNodeCollection();
            }
            // A null key throws ArgumentNullException; an empty key is accepted.
            if (_key == null)
            {
                throw new ArgumentNullException("key");
            }
        }


        public NameValueCollection Attributes
        {
            get { return _attributes; }
            set
            {
                if (_readonly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }

                _attributes = value;
            }
        }

        
        public virtual FilterExpressionNodeCollection ChildNodes
        {

            get { return _childNodes; }
            set
            {
                // Elements can never hold children. The NodeType setter creates no collection, so
                // a node switched from Element to a block keeps ChildNodes null until one is
                // assigned.
                if (NodeType == FilterExpressionNodeType.Element)
                {
                    throw new InvalidOperationException("FilterExpressionNode is element.");
                }
                
                if (ReadOnly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }

                if (_childNodes != null)
                {
                    _childNodes.AttachParent(null);
                }

                _childNodes = value;

                if (_childNodes != null)
                {
                    _childNodes.AttachParent(this);
                }
            }
        }

        public virtual string Description
        {
            get { return _description; }
            set
            {
                if (_readonly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }
                _description = value;
            }
        }

        public virtual bool HasChildNodes
        {
            get
            {
                IList childNodes = ChildNodes;

                return childNodes != null && childNodes.Count > 0;
            }
        }

        /// <summary>
        /// Reads return null while no attributes exist; writes create the NameValueCollection on
        /// first use.
        /// </summary>
        public virtual string this[string key]
        {
            get
            {
                string value = null;
                if (_attributes != null)
                {
                    value = Attributes[key];
                }
                return value;
            }
            set
            {
                if (_readonly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }
                if (_attributes == null)
                {
                    _attributes = new NameValueCollection();
                }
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

        public Object Value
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
                IList parentChildNodes = ParentChildNodes;
                if (parentChildNodes != null)
                {
                    // Position comes from IndexOf on the parent's children. With children a, b, c,
                    // the next sibling of b is c and that of c is null; a node without a parent,
                    // or not found in the list, also gets null.
                    int index = parentChildNodes.IndexOf(this);
                    if (index >= 0 && index < parentChildNodes.Count - 1)
                    {
                        return (FilterExpressionNode)parentChildNodes[index + 1];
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
                if (_readonly)
                {
                    throw new InvalidOperationException("FilterExpressionNode is readonly.");
                }
                _parentNode = value;
            }
    
        }

        public virtual FilterExpressionNode PreviousSibling
        {
            get
            {
                IList parentChildNodes = ParentChildNodes;
                if (parentChildNodes != null)
                {
                    int index = parentChildNodes.IndexOf(this);
                    // Mirror of NextSibling: index 0, a missing parent or a node not in the list
                    // gives null.
                    if (index > 0 && index <= parentChildNodes.Count - 1)
                    {
                        return (FilterExpressionNode)parentChildNodes[index - 1];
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

        /// <summary>
        /// Null when there is no parent, and also when the parent is an Element, whose ChildNodes
        /// is null.
        /// </summary>
        private FilterExpressionNodeCollection ParentChildNodes
        {
            get
            {
                FilterExpressionNode parent = ParentNode;
                if (parent != null)
                {
                    return parent.ChildNodes;
                }
                return null;
            }
        }

        /// <summary>
        /// Copies only this node. Attributes go into a new NameValueCollection, while Condition,
        /// Value and Method are shared with the original. Children are not copied (a block clone
        /// starts with an empty collection), and the clone has no parent and ReadOnly false.
        /// </summary>
        public virtual FilterExpressionNode Clone()
        {
            NameValueCollection attributes = null;
            if (_attributes != null)
            {
                attributes = new NameValueCollection(_attributes);
            }

            FilterExpressionNode cloned = new FilterExpressionNode(NodeType, Key, Name, Condition, Value, Description, attributes);
            cloned.Method = Method;
            return cloned;
        }

        /// <summary>
        /// With cloneParentNodes, copies the path from the root down to this node: each ancestor is
        /// cloned and given only the previously cloned node as its child. For R &gt; B &gt; E,
        /// E.Clone(true) puts E' into B'.ChildNodes and B' into R'.ChildNodes, and returns E'.
        /// </summary>
        public virtual FilterExpressionNode Clone(bool cloneParentNodes)
        {
            FilterExpressionNode cloned = Clone();
            if (cloneParentNodes)
            {
                FilterExpressionNode clonedParent = cloned;
                FilterExpressionNode parent = ParentNode;
                while (parent != null)
                {
                    FilterExpressionNode newClonedParent = parent.Clone();
                    newClonedParent.ChildNodes.Add(clonedParent);
                    parent = parent.ParentNode;
                    clonedParent = newClonedParent;
                }
            }
            return cloned;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #region IHierarchyData members

        IHierarchicalEnumerable IHierarchyData.GetChildren()
        {
            return ChildNodes;
        }

        IHierarchyData IHierarchyData.GetParent()
        {
            return ParentNode;
        }

        bool IHierarchyData.HasChildren
        {
            get { return HasChildNodes; }
        }

        object IHierarchyData.Item
        {
            get { return this; }
        }

        /// <summary>
        /// The node's key alone is reported as its hierarchy path.
        /// </summary>
        string IHierarchyData.Path
        {
            get { return Key; }
        }

        string IHierarchyData.Type
        {
            get { return filterExpressionNodeType; }
        }

        #endregion

        /// <summary>
        /// An AndBlock gives "And Block". An element named Title with condition key Key1_1 and
        /// value 5 gives [Title] Key1_1 '5', and with a null value [Title] Key1_1 followed by a
        /// space. Other node types, and elements lacking a name or condition, fall back to the type
        /// name.
        /// </summary>
        public override string ToString()
        {
            if (NodeType == FilterExpressionNodeType.AndBlock)
            {
                return "And Block";
            }

            if (NodeType == FilterExpressionNodeType.OrBlock)
            {
                return "Or Block";
            }

            if (NodeType == FilterExpressionNodeType.Element && Name != null && Condition != null)
            {
                return String.Format("[{0}] {1} {2}", Name, Condition.Key, Value == null ? "" : "'" + Value.ToString() + "'");
            }
            return base.ToString();
        }
    }
}
