/*
 * Computes the first time a Gantt view shows by stepping back from the chart's anchor time by half
 * the view width, counted in whole time bands, then cutting the result to midnight unless the
 * scale is hours. Convert ignores its bound value and reads only the chart given at construction,
 * and ConvertBack is not supported.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    /// <summary>
    /// This converter provides the row stack with the start time for the data associated with it.
    /// </summary>
    internal class ViewStartTimeConverter : IValueConverter
    {
        GanttChart chart;

        public ViewStartTimeConverter(GanttChart chart)
        {
            this.chart = chart;
        }
        #region IValueConverter Members

        public object Convert(object value,
           Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return GetViewStartTime(chart);
        }

        public object ConvertBack(object value,
            Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion

        public static DateTime GetViewStartTime(GanttChart gc)
        {
            DateTime time = gc.AnchorTime;
            TimeScaleType timeScaleType = gc.TimeScaleType;
            // Example: a ViewWidth of 500 and a TimeBandWidth of 25 give 250 / 25 = 10 bands,
            // while a width of 510 gives 10.2, which rounds up to 11, so the anchor lands at or
            // right of the view's center.
            double bandsToSubtractFromView = Math.Ceiling((gc.ViewWidth / 2) / gc.TimeBandWidth);

            DateTime r = time - TimeScaleCalculator.ToTimeSpan(timeScaleType, bandsToSubtractFromView);

            return TruncateToScale(r, timeScaleType);
        }

        public static DateTime TruncateToScale(DateTime time, TimeScaleType timeScaleType)
        {
            // Any scale other than hours drops the time of day, so day-based views start at
            // midnight.
            if (timeScaleType != TimeScaleType.Hours)
            {
                time = time.Date;
            }
            return time;
        }
    }
}
