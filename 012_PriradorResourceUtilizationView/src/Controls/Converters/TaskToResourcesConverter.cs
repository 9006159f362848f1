namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Prirador.ResourceUtilization.View.Controls.Gantt;
    using Prirador.ResourceUtilization.View.Controls.Gantt.Data;

    /// <summary>
    /// Convert a GanttTaskView into a Resource instance.
    /// </summary>
    public class TaskToResourcesConverter : IValueConverter
    {
        /// <summary>
        /// Remembers the last converted view so ConvertBack knows which task to change; one
        /// instance must serve a single item.
        /// </summary>
        private GanttTaskView gantttaskview;

        /// <summary>
        /// Convert a GanttTaskView instance.
        /// </summary>
        /// <param name="value">GanttTaskView instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>Resource instance.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GanttTaskView task = value as GanttTaskView;
            this.gantttaskview = task;
            // Only the first assignment's resource is shown; a task with no assignments shows
            // null.
            if (this.gantttaskview != null && this.gantttaskview.Task.Assignments.Count > 0)
            {
                return this.gantttaskview.Task.Assignments[0].Resource;
            }

            return null;
        }

        /// <summary>
        /// Convert a Resource value into a GanttTaskView instance.
        /// Should not be called unless TaskToResourcesConverter has been used on the item before.
        /// </summary>
        /// <param name="value">Resource instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>GanttTaskView instance.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (this.gantttaskview == null)
            {
                throw new Exception("TaskToResourcesConverter.ConvertBack called before Convert, this is not supported.");
            }

            Resource newResource = (Resource)value;
            
            // Replaces all existing assignments, so a task that had several ends up with at most
            // one.
            this.gantttaskview.Task.Assignments.Clear();
            if (newResource != null)
            {
                // The chosen resource is assigned at an allocation of 100. A null selection leaves
                // the task with none.
                this.gantttaskview.Task.Assignments.Add(new ResourceAssignment(newResource, 100));
            }
            
            return this.gantttaskview;
        }
    }
}
