/*
 * Reports the content-area height of a Gantt chart that is passed as the converter parameter. The
 * bound value is ignored. The converter prefers the actual height of the first
 * ScrollContentPresenter found under the chart. If none is found, it uses the chart's own height
 * minus 18, never going below zero.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Collections.Generic;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    /// <summary>
    /// Converts a Gantt chart to the height of its content area.
    /// </summary>
    internal class GanttChartHeightConverter : IValueConverter
    {
        #region IValueConverter Members

        public static double GetContentHeight(Gantt.GanttChart ganttChart)
        {
            // Find the chart body ScrollContentPresenter.
            List<System.Windows.Controls.ScrollContentPresenter> scps = new List<System.Windows.Controls.ScrollContentPresenter>();
            // The two boolean flags are passed as false, and the result list is filled in place
            // through the ref argument.
            VisualTreeHelpers.CollectDescendants<ScrollContentPresenter>(ganttChart, ref scps, false, false);
            if (scps.Count > 0)
            {
                // The first presenter collected is treated as the chart body, so the result
                // depends on the order in which CollectDescendants reports them.
                return scps[0].ActualHeight;
            }
            else
            {
                // For example, a chart 100 high gives 82, while one 10 high gives -8, which is
                // clamped to 0.
                double height = ganttChart.ActualHeight - 18.0;
                if (height <= 0)
                    return 0.0;

                return height;
            }
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The chart arrives through the parameter, and the `as` cast yields null if anything
            // else is passed.
            Gantt.GanttChart ganttChart = parameter as Gantt.GanttChart;
            return GetContentHeight(ganttChart);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
