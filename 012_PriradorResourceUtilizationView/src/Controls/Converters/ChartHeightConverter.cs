/*
 * Supplies the usable height of the GanttChart passed as the binding parameter, and ignores the
 * bound value itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Gantt;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
   internal class ChartHeightConverter : IValueConverter
    {
        public static double ComputeChartHeight(GanttChart ganttChart)
        {
            List<ScrollContentPresenter> sCP = new List<ScrollContentPresenter>();
            AncestorFinder.FindVisualChildren<ScrollContentPresenter>(ganttChart, ref sCP, false, false);
            // When the chart contains a ScrollContentPresenter, the first one found gives the
            // height directly.
            if (sCP.Count > 0)
            {
                return sCP[0].ActualHeight;
            }
            // Otherwise 18 is taken off the chart height and the result is clamped at zero, so an
            // ActualHeight of 300 gives 282 and one of 10 gives 0.
            var height = ganttChart.ActualHeight - 18d;
            if (height <= 0)
            {
                return 0;
            }
            return height;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            GanttChart ganttChart = parameter as GanttChart;
            return ComputeChartHeight(ganttChart);               
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
