/*
 * One-way binding converter that reads the GanttResources of a bound GanttModel; a null source
 * gives null.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    internal class GanttResourcesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // Any non-null value that isn't a GanttModel throws an invalid cast here.
                return ((GanttModel)value).GanttResources;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
