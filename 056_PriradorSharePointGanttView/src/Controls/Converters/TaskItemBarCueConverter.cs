/*
 * Yields a bool for the task bar's cue binding, ignoring the bound value: true when the bar's kg
 * flag is set or when its resize or connector cue is visible, otherwise false. The conversion is
 * one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    class TaskItemBarCueConverter : IValueConverter
    {
        GanttTaskItemBar taskBar = null;

        public TaskItemBarCueConverter(GanttTaskItemBar taskBar) {
            this.taskBar = taskBar;
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return !(!this.taskBar.kg && (this.taskBar.ResizeCueVisibility != Visibility.Visible && this.taskBar.ConnectorCueVisibility != Visibility.Visible));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
