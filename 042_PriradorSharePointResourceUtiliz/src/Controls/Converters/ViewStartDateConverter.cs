/*
 * Works out a date for a Gantt chart view by adding the span the visible width covers to the
 * view's start time, then rounding it up to a whole hour or day. The converter ignores its bound
 * value and only reads the chart passed to its constructor, so each use works off one chart
 * instance. The same calculation is also public as a static method.
 */
using System;
using System.Windows.Data;
using System.Windows;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    internal class ViewStartDateConverter : IValueConverter
    {
        private GanttChart _GanttChart;

        public ViewStartDateConverter(GanttChart ganttChart)
        {
            _GanttChart = ganttChart;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return GetViewStartDate(_GanttChart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the view start time, timescale, view width and band width from the chart on every
        /// call. Nothing is cached, so the result follows the chart's current state.
        /// </summary>
        public static DateTime GetViewStartDate(GanttChart ganttChart)
        {
            var start_Date = ViewStartTimeConverter.GetViewStartTime(ganttChart); var timescaleType = ganttChart.TimeScaleType;
            // The band count is the view width divided by one band's width. Math.Ceiling makes it
            // a whole number before it is turned into a time span.
            var columatedTimespanWidth = Math.Ceiling((double)(ganttChart.ViewWidth / ganttChart.TimeBandWidth));
            var addDateTime = start_Date + TimeScaleCalculator.ToTimeSpan(timescaleType, columatedTimespanWidth);
            // The Hours timescale rounds up to the next hour. Any other timescale rounds up to the
            // next day.
            if (timescaleType == TimeScaleType.Hours)
                return TimeScaleCalculator.RoundUpToNextHour(addDateTime);
            return TimeScaleCalculator.RoundUpToNextDay(addDateTime);
        }
    }
}
