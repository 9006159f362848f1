/*
 * Turns a width into a Thickness whose left side equals that width and whose other sides are zero,
 * so bound content is indented by the width. The conversion is one-way.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class WidthToLeftMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double for the cast to succeed.
            return new Thickness((double)value, 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
