/*
 * Shows doubles and TimeSpans as text and parses edited text back, reading a TimeSpan as a number
 * of days.
 */
using System;
using System.Windows.Data;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    public class DoubleToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double)
            {
                double dValue = (double)value;
                return dValue.ToString("G");
            }
            else if (value is TimeSpan)
            {
                // Days are shown with at most two decimals, so 36 hours gives 1.5. Values of any
                // other type, null included, give an empty string.
                return ((TimeSpan)value).TotalDays.ToString("0.##");
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            double doubleValue;
            if (targetType == typeof(TimeSpan))
            {
                if (value is TimeSpan)
                {
                    return value;
                }
                else if (double.TryParse(value.ToString(), out doubleValue))
                {
                    return TimeSpan.FromDays(doubleValue);
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
            else
            {
                if (value is double)
                {
                    return value;
                }
                else if (double.TryParse(value.ToString(), out doubleValue))
                {
                    return doubleValue;
                }
            }
            // For any other target type, text that does not parse falls through to 0.
            return 0d;
        }
    }
}
