/*
 * Computes the right edge of the chart's visible time range from its view start, view width and
 * time band width. The bound value is ignored, and the result is recomputed from the chart on
 * every call.
 */
using System;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Gantt;
using System.Windows;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
   internal class ViewEndTimeConverter : IValueConverter
    {
       private GanttChart _ganttChart;
        public ViewEndTimeConverter(GanttChart ganttChart)
        {
            this._ganttChart = ganttChart;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ComputeViewEnd(_ganttChart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static DateTime ComputeViewEnd(GanttChart ganttChart)
        {
            DateTime centerDate = ViewStartTimeConverter.ComputeViewStart(ganttChart);
            TimeScaleType type = ganttChart.TimeScaleType;
            // A whole view width is counted in blocks, rounded up: a width of 1000 with a band
            // width of 120 gives 8.33, so 9 blocks are added to the start.
            double numBlocks = Math.Ceiling((ganttChart.ViewWidth) / ganttChart.TimeBandWidth);           
            DateTime rightDate = centerDate + TimeScaleCalculator.ConvertScaleToTimeSpan(type, numBlocks);
            // Only the hourly scale uses CeilToHour; every other scale goes through CeilToDay.
            if (type == TimeScaleType.Hourly)
            {
                return TimeScaleCalculator.CeilToHour(rightDate);
            }
            else
            {
                return TimeScaleCalculator.CeilToDay(rightDate);
            }
        }
    }
}
