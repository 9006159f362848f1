/*
 * Like a condition value but bound without a condition, with Value typed as MethodElementParams.
 */
namespace Prirador.SharePoint.FilterExpression {
    public interface IFunctionValue {
        void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node);        
        MethodElementParams Value { get; set; }
    }
}
