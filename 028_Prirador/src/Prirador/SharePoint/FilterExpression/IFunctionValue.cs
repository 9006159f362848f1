/*
 * Contract for parameter editors that FilterExpressionFunctionParams seeds, binds and reads back.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public interface IFunctionValue
    {
        void BindData(string expressionPlace, string expressionKey, FilterExpressionNode node);
        MethodElementParams Value { get; set; }
    }
}
