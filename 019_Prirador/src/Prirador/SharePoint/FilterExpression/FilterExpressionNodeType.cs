/*
 * Marks a filter node as a condition element or an OR, AND or method block.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public enum FilterExpressionNodeType
    {
        Element,
        OrBlock,
        AndBlock,
        MethodBlock
    }
}
