/*
 * Turns a width into a left-only margin for one-way bindings, e.g. 120 becomes Thickness(120, 0,
 * 0, 0).
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class WidthToLeftMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double; null or a boxed int throws on the cast.
            return new Thickness((double)value, 0d, 0d, 0d);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
