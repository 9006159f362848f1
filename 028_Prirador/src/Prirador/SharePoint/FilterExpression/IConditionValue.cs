/*
 * Editor contract for a condition: bound with place, key, node and condition, holding an untyped
 * value.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public interface IConditionValue
    {
        void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);
        object Value { get; set; }
    }
}
