namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// A value editor for one condition, bound to its place in the filter tree.
	/// </summary>
	public interface IConditionValue
	{
		object Value { get; set; }
		void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);
	}
}
