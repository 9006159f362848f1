/*
 * Kinds of condition value; the numbers skip 3 to 5, and Custom is 255.
 */
namespace Prirador.SharePoint.FilterExpression {
    public enum ConditionElementType {
        NotSet = 0,
        Text = 1,
        Integer = 2,
        SingleSelect = 6,
        MultiSelect = 7,
        Custom = 255,
    }
}
