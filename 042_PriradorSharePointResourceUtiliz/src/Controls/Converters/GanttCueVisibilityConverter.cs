/*
 * Binding converter that ignores the bound value and reads the task bar passed to its constructor.
 * Its result is computed only when the binding calls Convert, so later changes to the bar show up
 * only when the binding is evaluated again. Converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    /// <summary>
    /// Returns true while the task bar is highlighted or one of its cues is visible.
    /// </summary>
    internal class GanttCueVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Read on every Convert call; a null bar makes Convert throw.
        /// </summary>
        private GanttTaskItemBar _taskItemBar;

        public GanttCueVisibilityConverter(GanttTaskItemBar taskItemBar)
        {
            _taskItemBar = taskItemBar;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the case of an unhighlighted bar with both cues not visible gives false. For
            // example, a highlighted bar with both cues collapsed still gives true.
            if (!_taskItemBar.IsHighlighted
                && _taskItemBar.ResizeCueVisibility != Visibility.Visible
                && _taskItemBar.ConnectorCueVisibility != Visibility.Visible)
            {
                return false;
            }
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
