/*
 * Binding converter that turns a boolean into a text brush: true gives a dark blue brush, and
 * anything else gives black. Converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class BoolToTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The as-cast gives null for any value that is not a boolean, so such values fall
            // through to black like false.
            bool? summary = value as bool?;
            if(summary.HasValue && summary.Value)
            {
                return new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x33, 0x99));
            }
            return new SolidColorBrush(Colors.Black);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
