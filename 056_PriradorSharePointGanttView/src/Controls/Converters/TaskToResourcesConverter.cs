/*
 * Presents a task's assignments as a single resource for a two-way binding. Convert returns the
 * first assignment's resource and remembers the view it was given. ConvertBack then rewrites that
 * remembered view's assignments. Convert must run first, or ConvertBack throws.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class TaskToResourcesConverter : IValueConverter
    {
        /// <summary>
        /// State shared between calls: the last value passed to Convert, which is null if that
        /// value was not a GanttTaskView.
        /// </summary>
        private GanttTaskView currentView;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var currentView = value as GanttTaskView;
            this.currentView = currentView;
            // A null or non-GanttTaskView value gives null.
            if (this.currentView != null && this.currentView.Task.Assignments.Count > 0)
            {
                return this.currentView.Task.Assignments[0].Resource;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (this.currentView == null)
            {
                throw new Exception("TaskToResourcesConverter.ConvertBack called before Convert, this is not supported.");
            }

            var resource = (Resource)value;
            // All existing assignments are dropped. A non-null resource is then assigned alone at
            // 100.0, so choosing null leaves the task with no assignments.
            this.currentView.Task.Assignments.Clear();
            if (resource != null)
            {
                this.currentView.Task.Assignments.Add(new ResourceAssignment(resource, 100.0));
            }

            return this.currentView;
        }
    }
}
