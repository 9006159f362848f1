/*
 * Filter operators, each tagged with a DescriptionAttribute text that can be read through
 * reflection for display.
 */
namespace Prirador.SharePoint.GanttView.Filters
{
    using System.ComponentModel;

    /// <summary>
    /// OperatorType
    /// </summary>
    public enum FilterOperatorType
    {
        [DescriptionAttribute("=")]
        Equal,
        [DescriptionAttribute("<>")]
        NotEqual,
        [DescriptionAttribute(">")]
        GreaterThan,
        [DescriptionAttribute("<")]
        LessThan,
        [DescriptionAttribute(">=")]
        GreaterThanOrEqual,
        [DescriptionAttribute("<=")]
        LessThanOrEqual,
        /// <summary>
        /// The text-match operators from here on carry a name string in Description instead of an
        /// operator symbol.
        /// </summary>
        [DescriptionAttribute("operatorContainsName")]
        Contains,
        [DescriptionAttribute("operatorEndsWithName")]
        EndWith,
        [DescriptionAttribute("operatorStartsWithName")]
        StartsWith
    }
}
