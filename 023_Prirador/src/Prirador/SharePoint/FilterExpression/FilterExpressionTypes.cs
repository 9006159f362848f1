namespace Prirador.SharePoint.FilterExpression
{
	public enum ConditionElementType
	{
		NotSet,
		//
		// Summary:
		//     String data type
		Text,
		//
		// Summary:
		//     Integer data type.
		Integer,
		//
		// Summary:
		//     Single Selection in the List
		SingleSelect = 6,
		//
		// Summary:
		//     Multiple Selection in the List
		MultiSelect,
		//
		// Summary:
		//     User data type.
		Custom = 255
	}

	public interface IFunctionValue
	{
		void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node);
		MethodElementParams Value { get; set; }
	}

	/// <summary>
	/// The condition value binds with its condition element as well as the node and key.
	/// </summary>
	public interface IConditionValue
	{
		void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);
		object Value { get; set; }
	}

	/// <summary>
	/// Element is zero, the default; the block types group child nodes.
	/// </summary>
	public enum FilterExpressionNodeType
	{
		Element,
		OrBlock,
		AndBlock,
		MethodBlock
	}
}
