/*
 * BindData gives a condition value its place, key, node and condition; Value holds the result as
 * an untyped object.
 */
namespace Prirador.SharePoint.FilterExpression {
    public interface IConditionValue {
        void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node, ConditionElement condition);
        object Value { get; set; }
    }
}
