/*
 * Value kinds for filter conditions, with explicit codes that skip three to five.
 */
namespace Prirador.SharePoint.FilterExpression
{
    public enum ConditionElementType
    {
        NotSet,
        Text,
        Integer,

        SingleSelect = 6,
        MultiSelect = 7,

        Custom = 255
    }
}
