/*
 * Two-way binding converter between a Gantt task view and a single resource. Convert exposes the
 * resource of the task's first assignment. ConvertBack replaces all assignments with at most one
 * assignment to the chosen resource. Because the instance holds the last converted view, each
 * instance serves one binding, and Convert must run before ConvertBack.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class TaskToResourcesConverter : IValueConverter
    {
        private GanttTaskView _ganttTaskView;
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // A value that is not a GanttTaskView gives null. The view is kept so that
            // ConvertBack edits the same task.
            _ganttTaskView = value as GanttTaskView;
            Resource resourceList = null;
            // A task with several assignments shows only the first one; a task with none gives
            // null.
            if (_ganttTaskView != null && _ganttTaskView.Task.Assignments.Count > 0)
            {
                resourceList = _ganttTaskView.Task.Assignments[0].Resource;
            }
            return resourceList;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (_ganttTaskView == null)
            {
                throw new Exception("TaskToResourcesConverter.ConvertBack called before Convert, this is not supported.");
            }
            // The cast throws if the binding sends anything other than a Resource or null.
            Resource selectedResource = (Resource)value;
            // Clearing first means that picking null leaves the task unassigned. A task with two
            // assignments ends with exactly one after a non-null pick.
            _ganttTaskView.Task.Assignments.Clear();
            if(selectedResource != null)
            {
                _ganttTaskView.Task.Assignments.Add(new ResourceAssignment(selectedResource, 100.0));
            }
            return _ganttTaskView;
        }

        #endregion
    }
}
