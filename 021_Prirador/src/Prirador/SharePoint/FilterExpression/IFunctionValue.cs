/*
 * A value that holds MethodElementParams and binds itself to a filter expression node.
 */
namespace Prirador.SharePoint.FilterExpression
{
	public interface IFunctionValue
	{
		MethodElementParams Value { get; set; }
		void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node);
	}
}
