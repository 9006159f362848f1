/*
 * A condition value bound to an expression place, key, node and condition; Value is untyped.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public interface IConditionValue
    {
        void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);
        object Value { get; set; }
    }
}
