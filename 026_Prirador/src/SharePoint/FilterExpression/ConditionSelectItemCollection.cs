using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
  /// <summary>
  /// Serializable so it can be held in ViewState as part of a ConditionElement.
  /// </summary>
  [Serializable]
  public class ConditionSelectItemCollection : Collection<ConditionSelectItem>
  {
    #region ctor
    /// <summary>
    /// Initializes a new instance of the <see cref="ConditionSelectItemCollection"/> class.
    /// </summary>
    public ConditionSelectItemCollection() { }
    #endregion
  }
}
