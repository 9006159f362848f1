/*
 * Turns a TimeSpan binding value into display text through DurationFormatter with no rounding. The
 * conversion is one-way.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class TimeSpanToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed TimeSpan; null or any other type makes the unboxing cast
            // throw.
            TimeSpan timeSpan = (TimeSpan)value;
            return DurationFormatter.FormatDuration(timeSpan, RoundToOptions.None);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
