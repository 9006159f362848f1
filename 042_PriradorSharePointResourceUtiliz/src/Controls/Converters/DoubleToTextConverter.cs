/*
 * Shows doubles as text and TimeSpans as a count of days, then parses edited text back into a
 * double or a TimeSpan depending on the target type.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class DoubleToTextConverter : IValueConverter
    {

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double)
            {
                var doble = (double)value;
                // The "G" format uses the current thread culture rather than the culture argument.
                return doble.ToString("G");
            }
            if (value is TimeSpan)
                return ((TimeSpan) value).TotalDays.ToString("0.##");

            // Null and any other type show as empty text.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        { 
            if (value == null)
                return null;

            // Any target other than TimeSpan gets a double, and text that does not parse becomes
            // 0.0.
            if (targetType != typeof (TimeSpan))
            {
                if (value is double)
                    return value;
                double result;
                if (double.TryParse(value.ToString(), out result))
                    return result;
                return 0.0;
            }
          
            double days;
            if (value is TimeSpan)
                return value;
            // Text is read as days, so "2.5" gives 2 days 12 hours, and text that does not parse
            // gives TimeSpan.Zero.
            if (double.TryParse(value.ToString(), out days))
                return TimeSpan.FromDays(days);
            return TimeSpan.Zero;
        }

        #endregion
    }
}
