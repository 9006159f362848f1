using System;

namespace Prirador.SharePoint.FilterExpression
{
  /// <summary>
  /// Serializable because items travel inside a ConditionElement stored in ViewState.
  /// </summary>
  [Serializable]
  public class ConditionSelectItem
  {
    #region ctor
    /// <summary>
    /// Initializes a new instance of the <see cref="ConditionSelectItem"/> class.
    /// </summary>
    public ConditionSelectItem() { }
    /// <summary>
    /// Initializes a new instance of the <see cref="ConditionSelectItem"/> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="name">The name.</param>
    /// <param name="description">The description.</param>
    public ConditionSelectItem(
            string key,
            string name,
            string description
    )
    {
      // Key becomes the list item value and Name the shown text when bound to a list control.
      this.Key = key;
      this.Name = name;
      this.Description = description;
    }
    #endregion

    private string _key;
    /// <summary>
    /// Gets or sets the key.
    /// </summary>
    /// <value>The key.</value>
    public string Key { get { return _key; } set { _key = value; } }
    private string _name;
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get { return _name; } set { _name = value; } }
    private string _description;
    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    /// <value>The description.</value>
    public string Description { get { return _description; } set { _description = value; } }
  }
}
