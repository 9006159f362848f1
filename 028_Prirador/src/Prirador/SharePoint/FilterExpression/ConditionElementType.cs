/*
 * Kinds of condition element stored as int; values 3 to 5 are unused and Custom is 255.
 */
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace Prirador.SharePoint.FilterExpression
{
    public enum ConditionElementType : int
    {
        NotSet = 0,
        Text = 1,
        Integer = 2,
        SingleSelect = 6,
        MultiSelect = 7,
        Custom = 255
    }
}
