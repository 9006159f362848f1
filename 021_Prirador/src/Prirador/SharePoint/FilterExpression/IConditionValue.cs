namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Contract for the controls that edit a condition's value; the value is read back through
	/// Value.
	/// A value editor for one condition, bound to its place in the filter tree.
	/// </summary>
	public interface IConditionValue
	{
		/// <summary>
		/// Вызывается во время инициализации элемента выражения.
		/// </summary>
		/// <param name="expressionPlace">Where type of expression is being used.</param>
		/// <param name="expressionKey">Uniq identifier of expression.</param>
		/// <param name="node">Parent node</param>
		/// <param name="condition">Condition element.</param>
		void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);

		/// <summary>
		/// Значение, которое было введено в поле.
		/// </summary>
		/// <value>The value.</value>
		object Value { get; set; }
	}
}
