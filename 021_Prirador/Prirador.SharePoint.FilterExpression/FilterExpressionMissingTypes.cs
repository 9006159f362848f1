// Types the filter-expression code uses and no copy defines, written from their callers
// (WhereSqlBuilder, FilterElement*, DateTimeFilterControl): the members they call only.
using System;
using System.Globalization;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FilterExpression
{
    public enum FilterElementType
    {
        Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, IsNull, IsNotNull, In, NotIn,
        Like, NotLike, Contains, NotContains, StartsWith, NotStartsWith, EndsWith, NotEndsWith,
        Between, Exists, NotExists, Custom, AndBlock, OrBlock,
        // The condition keys the providers give (Eq, Neq, ...), which WhereSqlBuilder parses into this enum.
        Eq = Equal, Neq = NotEqual, Lt = Less, Leq = LessOrEqual, Gt = Greater, Geq = GreaterOrEqual, BeginsWith = StartsWith
    }

    [Serializable]
    public class OrBlockFilterElement : AbstractFilterElement
    {
        public OrBlockFilterElement() : base(FilterElementType.OrBlock) { }
    }

    internal static class Resources
    {
        public static string GetLocalizedString(string key)
        {
            return SPUtility.GetLocalizedString("$Resources:" + key, "Prirador.SharePoint.FilterExpression", (uint)CultureInfo.CurrentUICulture.LCID);
        }
    }
}
