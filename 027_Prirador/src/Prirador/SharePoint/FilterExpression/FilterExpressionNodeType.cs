/*
 * Node kinds for a filter expression tree: element, OR, AND or method block.
 */
namespace Prirador.SharePoint.FilterExpression {
    public enum FilterExpressionNodeType {           
        Element = 0,        
        OrBlock = 1,        
        AndBlock = 2,
        MethodBlock = 3,
    }
}
