/*
 * Reports the height available for rows in a Gantt chart, taking the chart from the converter
 * parameter rather than the bound value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Converters {
    internal class ViewportHeightConverter : IValueConverter {

        public static double GetViewportHeight(GanttChart chart) {
            var presenters = new List<ScrollContentPresenter>();
            // The first ScrollContentPresenter found under the chart supplies the height; without
            // one, the chart's height less 18 is used, floored at 0, so a chart 10 high gives 0.
            VisualTreeHelpers.CollectDescendants<ScrollContentPresenter>(chart, ref presenters, false, false);
            if (presenters.Count > 0)
                return presenters[0].ActualHeight;
            double height = chart.ActualHeight - 18;
            if (height <= 0)
                return 0;
            else
                return height;


        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            GanttChart chart = parameter as GanttChart;
            return GetViewportHeight(chart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
