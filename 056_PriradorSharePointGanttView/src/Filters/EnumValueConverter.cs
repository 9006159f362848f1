/*
 * Maps an int filter operator to its display entry in one shared FilterOperatorTypeCollection, and
 * maps a chosen entry back to the boxed enum value.
 */
using System;
using System.Windows.Data;

namespace Prirador.SharePoint.GanttView.Filters
{
    public class EnumValueConverter : IValueConverter
    {

        static FilterOperatorTypeCollection items = new FilterOperatorTypeCollection();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The int value is used as a list position, so this relies on the enum values being 0,
            // 1, 2 and so on, in list order.
            return items[(int)value];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                if (value.GetType() == targetType)
                {
                    return value;
                }
                // Any value not already of the target type is taken to be an EnumContainer.
                return ((EnumContainer)value).EnumOriginalValue;
            }
            return null;
        }
    }
}
