/*
 * Kinds of filter tree node, numbered 0 to 3 in order.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public enum FilterExpressionNodeType : int
    {
        Element,
        OrBlock,
        AndBlock,
        MethodBlock
    }
}
