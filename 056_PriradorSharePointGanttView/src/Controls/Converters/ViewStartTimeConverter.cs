/*
 * Computes the first time shown in a Gantt chart's viewport by stepping back from the anchor time
 * by half the view width, ignoring the bound value; ViewEndTimeConverter builds on this result.
 */
using System;
using System.Windows.Data;
using Gantt = Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    class ViewStartTimeConverter : IValueConverter
    {
        private Gantt.GanttChart chart;

        public ViewStartTimeConverter(Gantt.GanttChart chart) {
            this.chart = chart;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return GetStartTime(this.chart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }

        public static DateTime GetStartTime(Gantt.GanttChart chart) {
            DateTime anchorTime = chart.AnchorTime;
            Gantt.TimeScaleType scale = chart.TimeScaleType;
            // Only half the width lies before the anchor: a 700-wide view with 100-wide bands
            // gives 3.5, rounded up to 4 bands.
            double bandCount = Math.Ceiling(chart.ViewWidth / 2.0 / chart.TimeBandWidth);
            DateTime startTime = anchorTime - Utils.ʂ.ɝ(scale, bandCount);

            return AlignToScale(startTime, scale);
        }

        public static DateTime AlignToScale(DateTime time, Gantt.TimeScaleType scale) {
            // Non-Day scales are snapped back to midnight; the Day scale keeps the time of day.
            if (scale != Gantt.TimeScaleType.Day) {
                time = time.Date;
            }
            return time;
        }
    }
}
