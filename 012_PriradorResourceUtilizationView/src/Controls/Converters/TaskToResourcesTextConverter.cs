namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Windows.Data;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

    /// <summary>
    /// Text converter which can convert a text with the resources information
    /// into a list of ResourceAssignment instances.
    /// </summary>
    public class TaskToResourcesTextConverter : IValueConverter
    {
        /// <summary>
        /// Set only when Convert receives a GanttTaskView; a bare assignment list leaves it
        /// unchanged.
        /// </summary>
        private GanttTaskView task;

        /// <summary>
        /// Convert a task value into a string with the resource ids and allocations.
        /// </summary>
        /// <param name="value">Either a GanttTaskView or a IList&lt;ResourceAssignment&gt;.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>A string with the resource ids and allocations.</returns>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                if (value is GanttTaskView)
                {
                    GanttTaskView task = value as GanttTaskView;
                    this.task = task;
                    // Text comes from ResourceAssignmentFormatter, which also parses it back in
                    // ConvertBack.
                    return ResourceAssignmentFormatter.FormatAssignments(task.Task.Assignments);
                }
                else if (value is IList<ResourceAssignment>)
                {
                    return ResourceAssignmentFormatter.FormatAssignments(value as IList<ResourceAssignment>);
                }
            }

            // Null and unknown types show as an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Convert a string with resource ids and allocations into the task's ResourceAssignment entries.
        /// </summary>
        /// <param name="value">String with resource ids and allocations.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>The GanttTaskView instance.</returns>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Edits the remembered task's assignment list in place against the model's resources,
            // and needs Convert to have received a GanttTaskView first.
            ResourceAssignmentFormatter.UpdateAssignments((string)value, this.task.Model.GanttResources, this.task.Task.Assignments);

            return this.task;
        }
    }
}
