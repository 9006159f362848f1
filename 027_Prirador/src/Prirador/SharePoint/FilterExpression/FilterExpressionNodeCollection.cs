using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI;

namespace Prirador.SharePoint.FilterExpression {
  /// <summary>
  /// Keeps each item's ParentNode in step with the node that owns the collection, through the
  /// Collection&lt;T&gt; insert, set, remove and clear overrides.
  /// </summary>
  [Serializable()]
  public class FilterExpressionNodeCollection : Collection<FilterExpressionNode>, IHierarchicalEnumerable {
    private FilterExpressionNode _parentNode;

    [System.Xml.Serialization.XmlIgnore]
    protected FilterExpressionNode InnerParentNode {
      get { return _parentNode; }
      private set { _parentNode = value; }
    }

    /// <summary>
    /// Return child node with given key
    /// </summary>
    /// <param name="key">The key for the node, to be displayed as Text in the Treeview.</param>
    /// <returns></returns>
    public FilterExpressionNode Find(string key) {
      return Find(key, true);
    }

    /// <summary>
    /// This is a depth-first, pre-order search that returns the first match. A nested search always
    /// goes deep, even when deep is false only the top level is limited, and lower levels still
    /// descend.
    /// </summary>
    public FilterExpressionNode Find(string key, bool deep) {
      if (key == null)
        throw new ArgumentNullException("key");

      foreach (var node in this) {
        // Keys are compared with ordinal string equality, so the match is case-sensitive.
        if (node.Key == key)
          return node;

        if (deep == true && node.HasChildNodes) {
          var child = node.ChildNodes.Find(key);
          if (child != null)
            return child;
        }
      }
      return null;
    }

    #region Constructors

    ///<summary>
    /// Initializes a new instance of the FilterExpressionNodeCollection class.
    ///</summary>
    public FilterExpressionNodeCollection() {
    }

    public FilterExpressionNodeCollection(params FilterExpressionNode[] childNodes) {
      if (childNodes == null)
        throw new ArgumentNullException("childNodes");

      AddRange(childNodes);
    }

    public FilterExpressionNodeCollection(FilterExpressionNodeCollection childNodes) {
      if (childNodes == null)
        throw new ArgumentNullException("childNodes");

      AddRange(childNodes);
    }
    #endregion

    #region Methods and Functions

    ///<summary>
    /// Adds an array of <see cref="FilterExpressionNode"/> objects to the existing collection.
    ///</summary>
    ///<param name="childNodes">An array of <see cref="FilterExpressionNode"/> objects that represent the child nodes of a specified <see cref="FilterExpressionNode"/>.</param>
    public virtual void AddRange(params FilterExpressionNode[] childNodes) {
      if (childNodes == null)
        throw new ArgumentNullException("childNodes");

      foreach (var node in childNodes)
        Add(node);
    }

    ///<summary>
    /// Adds a collection of <see cref="FilterExpressionNode"/> objects to the existing collection.
    ///</summary>
    ///<param name="childNodes">A <see cref="FilterExpressionNodeCollection"/> that represent the child nodes of a specified <see cref="FilterExpressionNode"/>.</param>
    public virtual void AddRange(FilterExpressionNodeCollection childNodes) {
      if (childNodes == null)
        throw new ArgumentNullException("childNodes");

      foreach (var node in childNodes)
        Add(node);
    }

    #endregion

    #region methods for collection manipulation
    ///<summary>
    /// Sets the value of the internal member _parentNode to a specific <see cref="FilterExpressionNode"/>.
    ///</summary>
    ///<param name="parentNode">A <see cref="FilterExpressionNode"/> that specifies the parent node.</param>
    internal void AssignParent(FilterExpressionNode parentNode) {
      InnerParentNode = parentNode;

      foreach (var node in this)
        node.ParentNode = InnerParentNode;
    }

    protected override void InsertItem(int index, FilterExpressionNode item) {
      // Adding a node sets its parent to this collection's owner, or null if the collection has no
      // owner. A node that is already in another collection stays in that one too.
      if (InnerParentNode != item.ParentNode)
        item.ParentNode = InnerParentNode;
      base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index) {
      // A removed node is detached so it does not keep pointing at its old parent.
      if (this[index].ParentNode != null)
        this[index].ParentNode = null;

      base.RemoveItem(index);
    }

    protected override void SetItem(int index, FilterExpressionNode item) {
      // Replacing an item attaches the new one to the owner. The old item at that index keeps its
      // ParentNode.
      if (InnerParentNode != item.ParentNode)
        item.ParentNode = InnerParentNode;

      base.SetItem(index, item);
    }

    protected override void ClearItems() {
      foreach (var node in this)
        node.ParentNode = null;
      base.ClearItems();
    }

    #endregion

    ///<summary>
    /// Returns the <see cref="IHierarchyData"/> object for a specific enumerated object.
    ///</summary>
    ///<param name="enumeratedItem">The item for which to get <see cref="IHierarchyData"/>.</param>
    ///<returns>The <see cref="IHierarchyData"/> in the hierachical data model that is represented by the specified object.</returns>
    public virtual IHierarchyData GetHierarchyData(object enumeratedItem) {
      return enumeratedItem as IHierarchyData;
    }

    #region IHierarchicalEnumerable Members

    IHierarchyData IHierarchicalEnumerable.GetHierarchyData(object enumeratedItem) {
      return this.GetHierarchyData(enumeratedItem);
    }
    #endregion

    #region Sorting
    public FilterExpressionNodeCollection SortByName() {
      // This relies on Items being the List<T> that Collection<T> creates by default. The
      // collection is sorted in place and returned. A null Name throws during the sort.
      List<FilterExpressionNode> l = (List<FilterExpressionNode>)this.Items;
      l.Sort(delegate(FilterExpressionNode n1, FilterExpressionNode n2) { return n1.Name.CompareTo(n2.Name); });
      return this;
    }
    #endregion
  }
}
