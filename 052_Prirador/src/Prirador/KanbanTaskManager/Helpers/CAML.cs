/*
 * Builds CAML query text by string concatenation. Each comparison helper wraps a FieldRef/Value
 * pair in the element of its name, And, Or and Where nest those results, and ViewQuery puts a
 * where clause, an ordering and a field list into a View element with a row limit. Only FieldValue
 * escapes its value; every other helper inserts its input as given. Names, attributes and dates
 * passed to them must therefore already be valid XML text.
 */
using System.Linq;
using System.Security;
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>Builds CAML fragments; each comparison method is named after its CAML element.</summary>
    internal static class CAML
    {
        internal static string Where(string condition) { return "<Where>" + condition + "</Where>"; }
        /// <summary>
        /// And and Or take exactly two conditions; three must be nested, as in And(a, And(b, c)).
        /// </summary>
        internal static string And(string first, string second) { return "<And>" + first + second + "</And>"; }
        internal static string Or(string first, string second) { return "<Or>" + first + second + "</Or>"; }
        internal static string Eq(string fieldValue) { return "<Eq>" + fieldValue + "</Eq>"; }
        internal static string Neq(string fieldValue) { return "<Neq>" + fieldValue + "</Neq>"; }
        internal static string Lt(string fieldValue) { return "<Lt>" + fieldValue + "</Lt>"; }
        internal static string Leq(string fieldValue) { return "<Leq>" + fieldValue + "</Leq>"; }
        internal static string Gt(string fieldValue) { return "<Gt>" + fieldValue + "</Gt>"; }
        internal static string Geq(string fieldValue) { return "<Geq>" + fieldValue + "</Geq>"; }
        internal static string Contains(string fieldValue) { return "<Contains>" + fieldValue + "</Contains>"; }
        internal static string BeginsWith(string fieldValue) { return "<BeginsWith>" + fieldValue + "</BeginsWith>"; }
        internal static string IsNull(string fieldRef) { return "<IsNull>" + fieldRef + "</IsNull>"; }
        internal static string IsNotNull(string fieldRef) { return "<IsNotNull>" + fieldRef + "</IsNotNull>"; }

        /// <summary>The builder for a condition operator ("Eq", "Leq", "IsNull" ...), found by its name.</summary>
        internal static System.Func<string, string> GetAndOr(string op)
        {
            // CreateDelegate binds only a static method of this exact, case-sensitive name that
            // takes one string; any other name, such as "And", which takes two, throws
            // ArgumentException.
            return (System.Func<string, string>)System.Delegate.CreateDelegate(typeof(System.Func<string, string>), typeof(CAML), op);
        }

        internal static string FieldRef(string name) { return "<FieldRef Name='" + name + "' />"; }

        internal static string FieldValue(string name, string type, string value, string attributes = "")
        {
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, so "a&b"
            // becomes "a&amp;b"; attributes is inserted raw into the FieldRef.
            return "<FieldRef Name='" + name + "' " + attributes + " /><Value Type='" + type + "'>" + SecurityElement.Escape(value) + "</Value>";
        }

        internal static string DateFieldValue(string name, string date)
        {
            // The date text is not escaped, and the comparison includes the time of day.
            return FieldRef(name) + "<Value Type='DateTime' IncludeTimeValue='TRUE'>" + date + "</Value>";
        }

        /// <summary>
        /// Each OrderByField supplies its own text through ToString, joined in the order given.
        /// </summary>
        internal static string OrderBy(params OrderByField[] fields) { return "<OrderBy>" + string.Concat(fields.Select(f => f.ToString())) + "</OrderBy>"; }

        /// <summary>Field references, or internal names that are turned into field references.</summary>
        internal static string ViewFields(string[] fields) { return "<ViewFields>" + string.Concat(fields.Select(f => f.StartsWith("<") ? f : FieldRef(f))) + "</ViewFields>"; }

        /// <summary>A View element; orderBy is an OrderBy element or the name of the field to order by.</summary>
        internal static string ViewQuery(SPViewScope scope, string where, string orderBy, string viewFields, int rowLimit)
        {
            // Text that does not start with "<" is taken as a field name, so "Modified" becomes an
            // OrderBy on that field; empty text adds no ordering, and a null orderBy throws on
            // Length.
            if (orderBy.Length > 0 && !orderBy.StartsWith("<")) orderBy = OrderBy(new OrderByField(orderBy));
            // The scope is written by its enum name and the row limit as a number.
            return "<View Scope='" + scope + "'><Query>" + where + orderBy + "</Query>" + viewFields + "<RowLimit>" + rowLimit + "</RowLimit></View>";
        }
    }
}
