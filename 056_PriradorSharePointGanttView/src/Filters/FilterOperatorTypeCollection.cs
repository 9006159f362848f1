/*
 * Display list of FilterOperatorType values, used by EnumValueConverter.
 */
namespace Prirador.SharePoint.GanttView.Filters
{
    public class FilterOperatorTypeCollection : EnumCollection<FilterOperatorType>
    {


    }
}
