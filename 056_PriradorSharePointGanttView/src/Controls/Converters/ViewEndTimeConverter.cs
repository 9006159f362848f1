/*
 * Computes the last time shown in a Gantt chart's viewport, starting from ViewStartTimeConverter's
 * start time and ignoring the bound value.
 */
using System;
using System.Windows.Data;
using Gantt = Prirador.SharePoint.GanttView.Controls.Gantt;
using Utils = Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    class ViewEndTimeConverter : IValueConverter
    {
        private Gantt.GanttChart chart;

        public ViewEndTimeConverter(Gantt.GanttChart chart) {
            this.chart = chart;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return GetEndTime(this.chart);
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }

        public static DateTime GetEndTime(Gantt.GanttChart chart) {
            DateTime startTime = ViewStartTimeConverter.GetStartTime(chart);
            Gantt.TimeScaleType scale = chart.TimeScaleType;
            // Bands covering the full width are counted and rounded up: a 700-wide view with
            // 100-wide bands gives 7, and a 750-wide view gives 8.
            double bandCount = Math.Ceiling(chart.ViewWidth / chart.TimeBandWidth);
            DateTime endTime = startTime + Utils.ʂ.ɝ(scale, bandCount);
            // The Day scale and every other scale finish the end time through different helpers,
            // ʂ.ɛ and ʂ.ɚ respectively.
            if (scale == Gantt.TimeScaleType.Day) {
                return Utils.ʂ.ɛ(endTime);
            }

            return Utils.ʂ.ɚ(endTime);
        }
    }
}
