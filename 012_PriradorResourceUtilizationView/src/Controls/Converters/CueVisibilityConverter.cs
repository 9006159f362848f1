/*
 * Decides whether a task bar's cues stay shown, reading the bar passed to the constructor instead
 * of the bound value and returning a bool.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Gantt;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
   internal class CueVisibilityConverter : IValueConverter
    {
        private GanttTaskItemBar _ganttItemBar;

        public CueVisibilityConverter(GanttTaskItemBar ganttItemBar)
        {
            _ganttItemBar = ganttItemBar;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns false only when the mouse is not over the bar and neither the resize cue nor
            // the connector cue is Visible; any one of the three gives true.
            if (!_ganttItemBar._isMouseOver && _ganttItemBar.ResizeCueVisibility != Visibility.Visible
                && _ganttItemBar.ConnectorCueVisibility != Visibility.Visible)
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
