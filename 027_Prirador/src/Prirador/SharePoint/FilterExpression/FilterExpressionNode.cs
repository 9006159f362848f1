using System;
using System.Collections.Specialized;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression {

  ///<summary>
  /// Represents a navigable node that contains provider-specific filter data.
  ///</summary>
  ///<remarks>
  /// A <see cref="FilterExpressionNode"/> is a navigable item in a hierarchy-building data package. The <see cref="ChildNodes"/> 
  /// property contains a collection of objects derieved from FilterExpressionNode, and each contains a <see cref="ParentNode"/> 
  /// property that specifies the item that the <see cref="FilterExpressionNode"/> belongs to. If the <see cref="FilterExpressionNode"/> 
  /// does not have a parent node, the <see cref="ParentNode"/> is null. The object can also represent a node that contains primitive 
  /// data such as an integer or a string; in this case, the property's object does not have child nodes, and the <see cref="HasChildNodes"/> 
  /// property is set to false. The <see cref="FilterExpressionNode"/> creates the shape of the node hierarchy, and any specific implementing 
  /// fields or properties contained in the derived <see cref="FilterExpressionNode"/> creates the content.
  ///</remarks>
  [Serializable()]
  public class FilterExpressionNode : ICloneable, IHierarchyData {

    #region Static

    /// <summary>
    /// Cached once because IHierarchyData.Type returns the same name for every node, derived types
    /// included.
    /// </summary>
    private static readonly string filterExpressionNodeType = typeof(FilterExpressionNode).Name;

    #endregion

    #region Fields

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

    #endregion

    #region Constructors

    ///<summary>
    /// Initializes a new instance of the FilterExpressionNode class with the specified name.
    ///</summary>
    ///<param name="key">The key for the node, to be displayed as Text in the Treeview.</param>
    public FilterExpressionNode(string key)
      : this(key, null, null, null, null) {
    }

    public FilterExpressionNode(string key, string value)
      : this(key, value, null, null, null) {
    }

    public FilterExpressionNode(string key, string value, ConditionElement condition, object conditionValue)
      : this(key, value, condition, conditionValue, null, null) {
    }

    public FilterExpressionNode(string key, string value, ConditionElement condition, object conditionValue, string desc)
      : this(key, value, condition, conditionValue, desc, null) {
    }

    public FilterExpressionNode(string key, string value, ConditionElement condition, object conditionValue, string desc, NameValueCollection attributes)
      : this(FilterExpressionNodeType.Element, key, value, condition, conditionValue, desc, attributes) {
    }


    public FilterExpressionNode(FilterExpressionNodeType nodeType, string key)
      : this(nodeType, key, string.Empty, null, null, string.Empty, null) {
    }

    ///<summary>
    /// Initializes a new instance of the FilterExpressionNode class with the specified node type, key, name,
    /// condition, condition value, tool tip text, and collection of attributes.
    ///</summary>
    ///<param name="key">The primary key for the node, to be displayed as Text in the Treeview.</param>
    ///<param name="name">The value field that provides additional information for key.</param>
    ///<param name="description">The tool tip text that is displayed when the mouse pointer hovers over the node.</param>
    ///<param name="attributes">A <see cref="NameValueCollection"/> that contains attributes about the node that are not represented by other properties.</param>
    public FilterExpressionNode(FilterExpressionNodeType nodeType, string key, string name, ConditionElement condition, object conditionValue, string description, NameValueCollection attributes) {
      _nodeType = nodeType;
      _name = name;
      _condition = condition;
      _value = conditionValue;
      _description = description;
      _attributes = attributes;
      _key = key;

      // Only block-type nodes get a child collection. Element nodes keep ChildNodes null, and the
      // ChildNodes setter rejects them.
      if (NodeType != FilterExpressionNodeType.Element)
        ChildNodes = new FilterExpressionNodeCollection();

      // The check runs after every field is assigned, so a null key still throws, but only after
      // the child collection has been built.
      if (_key == null)
        throw new ArgumentNullException("key");
    }

    #endregion

    #region Properties

    ///<summary>
    /// Gets or sets extra attributes about the node who are not represented by other properties.
    ///</summary>
    ///<value>A <see cref="NameValueCollection"/> that contains attributes about the node that are not represented by other properties.</value>
    public NameValueCollection Attributes {
      get {
        return _attributes;
      }
      set {
        if (_readonly == true)
          throw new InvalidOperationException("FilterExpressionNode is readonly.");

        _attributes = value;
      }
    }

    ///<summary>
    /// Gets a collection of FilterExpressionNodeElement objects that represent
    /// the child nodes of the current FilterExpressionNode object.
    ///</summary>
    ///<value>A <see cref="FilterExpressionNodeCollection"/> that contains all the child nodes of the current instance.</value>
    public virtual FilterExpressionNodeCollection ChildNodes {
      get {
        return _childNodes;
      }
      set {
        if (NodeType == FilterExpressionNodeType.Element)
          throw new InvalidOperationException("FilterExpressionNode is element.");
        if (this.ReadOnly == true)
          throw new InvalidOperationException("FilterExpressionNode is readonly.");

        // The old collection's items are detached first, so they no longer point at this node once
        // another collection replaces it.
        if (_childNodes != null)
          _childNodes.AssignParent(null);

        _childNodes = value;

        // Assigning a collection re-parents all of its current items to this node and records this
        // node as the parent for later inserts.
        if (_childNodes != null)
          _childNodes.AssignParent(this);
      }
    }

    ///<summary>
    /// Gets or sets the tool ti1p text for the node.
    ///</summary>
    ///<value>The string that contains the tool tip text for the node.</value>
    public virtual string Description {
      get {
        return _description;
      }
      set {
        if (_readonly == true)
          throw new InvalidOperationException("FilterExpressionNode is readonly.");

        _description = value;
      }
    }

    ///<summary>
    /// Gets a value indicating whether child nodes exist for the current node.
    ///</summary>
    ///<value>True if child nodes for the current node; otherwise, false.</value>
    public virtual bool HasChildNodes {
      get	{
        // Element nodes have a null ChildNodes, so a null collection counts as having no children.
        var childNodes = ChildNodes;
        return (childNodes != null && childNodes.Count > 0);
      }
    }

    ///<summary>
    /// Gets or sets extra attributes about the node who are not represented by other properties.
    ///</summary>
    ///<value>A <see cref="NameValueCollection"/> that contains attributes about the node that are not represented by other properties.</value>
    public virtual string this[string key] {
      get {
        string value = null;
        // Reads go through Attributes but the null check uses the field. The indexer returns null
        // for a missing key or when no attributes exist yet.
        if (_attributes != null)
          value = Attributes[key];
        return value;
      }
      set {
        if (_readonly == true)
          throw new InvalidOperationException("FilterExpressionNode is readonly.");

        // The attribute collection is created lazily on the first write, so Attributes can stay
        // null until a value is set.
        if (_attributes == null)
          _attributes = new NameValueCollection();

        _attributes[key] = value;
      }
    }


    /// <summary>
    /// Key, Name, Method, Condition, Value and NodeType do not check ReadOnly, unlike Attributes,
    /// Description and ParentNode.
    /// </summary>
    public string Key {
      get { return _key; }
      set { _key = value; }
    }

    public string Name {
      get { return _name; }
      set { _name = value; }
    }

    public MethodElement Method {
      get { return _method; }
      set { _method = value; }
    }

    public ConditionElement Condition {
      get { return _condition; }
      set { _condition = value; }
    }

    public object Value {
      get { return _value; }
      set { _value = value; }
    }

    public FilterExpressionNodeType NodeType {
      get { return _nodeType; }
      set { _nodeType = value; }
    }


    public virtual FilterExpressionNode NextSibling {
      get {
        var parentChildNodes = parentChildNodeCollection;
        if (parentChildNodes != null) {
          // IndexOf uses the collection's equality, so the search relies on this exact instance
          // being in the parent's children. The last child returns null.
          int pos = parentChildNodes.IndexOf(this);
          if (pos >= 0 && pos < parentChildNodes.Count - 1)
            return parentChildNodes[pos + 1];
        }
        return null;
      }
    }
    ///<summary>
    /// Gets the parent node of the current node.
    ///</summary>
    ///<value>A <see cref="FilterExpressionNode"/> that contains the parent node of the current node.</value>
    public virtual FilterExpressionNode ParentNode {
      get {
        return _parentNode;
      }
      set {
        if (_readonly == true)
          throw new InvalidOperationException("FilterExpressionNode is readonly.");

        _parentNode = value;
      }
    }

    public virtual FilterExpressionNode PreviousSibling {
      get {
        var parentChildNodes = parentChildNodeCollection;
        if (parentChildNodes != null) {
          int pos = parentChildNodes.IndexOf(this);
          // The first child, at position 0, has no previous sibling and returns null.
          if (pos > 0 && pos <= parentChildNodes.Count - 1)
            return parentChildNodes[pos - 1];
        }
        return null;
      }
    }

    /// <summary>
    /// Gets or sets a boolean that indicates whether the current node
    /// can be changed.
    /// </summary>
    public bool ReadOnly {
      get {
        return _readonly;
      }
      set {
        _readonly = value;
      }
    }

    private FilterExpressionNodeCollection parentChildNodeCollection {
      get {
        var parentNode = this.ParentNode;
        if (parentNode != null)
          return (FilterExpressionNodeCollection)parentNode.ChildNodes;
        return null;
      }
    }
    #endregion

    #region Methods and Functions

    ///<summary>
    /// Creates a new FilterExpressionNode that is a copy of the current node.
    ///</summary>
    ///<returns>A new FilterExpressionNode that is a copy of this node.</returns>
    public virtual FilterExpressionNode Clone() {
      // Attributes get a new NameValueCollection so edits to the copy do not reach the source.
      // Condition, Value and Method are shared references, and children are not copied.
      NameValueCollection attributes = null;
      if (_attributes != null)
        attributes = new NameValueCollection(_attributes);

      FilterExpressionNode clone = new FilterExpressionNode(NodeType, Key, Name, Condition, Value, Description, attributes);
      clone.Method = Method;
      return clone;
    }

    /// <summary>
    /// Similar to Clone, in addtion cloning the parent nodes.
    /// </summary>
    /// <param name="cloneParentNodes"></param>
    /// <returns></returns>
    public virtual FilterExpressionNode Clone(bool cloneParentNodes) {
      // Only the ancestor chain is copied, with each cloned parent holding just one cloned child.
      // The returned node is the copy of this node, not the new root. Siblings are dropped.
      FilterExpressionNode node = this.Clone();

      if (cloneParentNodes == true) {
        FilterExpressionNode child = node;
        FilterExpressionNode parentNode = ParentNode;
        while (parentNode != null) {
          FilterExpressionNode clonedParentNode = parentNode.Clone();
          // Adding to the cloned parent's collection sets the child's ParentNode through
          // InsertItem, which links the chain upward.
          clonedParentNode.ChildNodes.Add(child);
          parentNode = parentNode.ParentNode;
          child = clonedParentNode;
        }
      }

      return node;
    }
    #endregion

    #region static ToString
    public override string ToString() {
      if (NodeType == FilterExpressionNodeType.AndBlock)
        return "And Block";

      if (NodeType == FilterExpressionNodeType.OrBlock)
        return "Or Block";

      // An element without a Name or Condition falls back to the type name. A null Value prints as
      // nothing, and other values are wrapped in single quotes, e.g. "[Title] Key1_1 'abc'".
      if (NodeType == FilterExpressionNodeType.Element && this.Name != null && this.Condition != null)
        return String.Format("[{0}] {1} {2}",
                                this.Name, 
                                this.Condition.Key, 
                                this.Value == null ? "" : "'" + this.Value.ToString() + "'"
                                );
      
      return base.ToString();
    }

    #endregion

    #region ICloneable, IHierarchyData Members

    object ICloneable.Clone() {
      return this.Clone();
    }

    IHierarchicalEnumerable IHierarchyData.GetChildren() {
      return ChildNodes;
    }

    IHierarchyData IHierarchyData.GetParent() {
      return ParentNode;
    }

    bool IHierarchyData.HasChildren {
      get { return HasChildNodes; }
    }

    object IHierarchyData.Item {
      get { return this; }
    }

    string IHierarchyData.Path {
      // Key serves as the hierarchy path, so two nodes with the same key give the same path.
      get { return Key; }
    }

    string IHierarchyData.Type {
      get { return filterExpressionNodeType; }
    }

    #endregion
  }
}
