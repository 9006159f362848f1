/*
 * The ConditionElementType values skip 3 to 5, so casting those integers gives an unnamed value.
 */
namespace Prirador.SharePoint.FilterExpression
{
	public enum ConditionElementType
	{
		NotSet = 0,
		Text = 1,
		Integer = 2,
		SingleSelect = 6,
		MultiSelect = 7,
		Custom = 255
	}

	public enum FilterExpressionNodeType
	{
		Element = 0,
		OrBlock = 1,
		AndBlock = 2,
		MethodBlock = 3
	}
}
