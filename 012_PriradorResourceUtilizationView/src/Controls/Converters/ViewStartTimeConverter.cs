/*
 * Computes the left edge of the chart's visible time range by stepping back half a view width from
 * the chart's AnchorTime. ViewEndTimeConverter builds its end time on this start.
 */
using System;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Gantt;
using System.Windows;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    internal class ViewStartTimeConverter : IValueConverter
    {
        private GanttChart _ganttChart;
        public ViewStartTimeConverter(GanttChart ganttChart)
        {
            this._ganttChart = ganttChart;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ComputeViewStart(_ganttChart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }


        public static DateTime ComputeViewStart(GanttChart ganttChart)
        {
            DateTime anchorTime = ganttChart.AnchorTime;
            TimeScaleType type = ganttChart.TimeScaleType;
            // Half the width is counted in blocks, rounded up: a width of 1000 with a band width
            // of 120 gives 500 / 120 = 4.17, so 5 blocks are subtracted from the anchor.
            double numBlocks = Math.Ceiling((ganttChart.ViewWidth / 2) / ganttChart.TimeBandWidth);
            DateTime centerDate = anchorTime - TimeScaleCalculator.ConvertScaleToTimeSpan(type, numBlocks);
            return TruncateToScale(centerDate, type);
        }

        public static DateTime TruncateToScale(DateTime centerDate, TimeScaleType type)
        {
            // Every scale except hourly drops the time of day, so 14:30 becomes midnight of that
            // day; on the hourly scale the value stays as it is.
            if (type != TimeScaleType.Hourly)
                return centerDate.Date;
            return centerDate;
        }
    }
}
