/*
 * Picks a row background brush in a fixed order: first the bound ColorCodingInfo's background
 * color when it is set; then the view configuration's summary-task color for parent rows;
 * otherwise transparent. The converter parameter carries the GanttTaskView used for the summary
 * test. The configuration is read from the application's root MainPage on every call.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class RowBackgroundColorCodingValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var schema = value as ColorCodingInfo;
            if (schema != null)
            {
                if (schema.BackgroundColor != null)
                {
                    return new SolidColorBrush(ColorHelper.FromRgb(schema.BackgroundColor.Value));
                }
            }

            var summaryTaskBackgroundColor = ((MainPage)Application.Current.RootVisual).ViewConfig.SummaryTaskBackgroundColor;
            if (summaryTaskBackgroundColor != null)
            {
                var ganttTask = parameter as GanttTaskView;
                // A row gets the summary color only if it has a task with a positive ID and is a
                // parent row. Rows with an ID of zero or below fall through to transparent.
                if (ganttTask != null && ganttTask.Task != null && ganttTask.Task.ID > 0 && ganttTask.IsParent)
                {
                    return new SolidColorBrush(ColorHelper.FromRgb(summaryTaskBackgroundColor.Value));
                }
            }

            return new SolidColorBrush(Colors.Transparent);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
