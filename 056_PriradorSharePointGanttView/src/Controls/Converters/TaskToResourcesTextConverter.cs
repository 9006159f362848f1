/*
 * Renders resource assignments as text through ToResourcesText and parses edited text back into a
 * task's assignment list. Convert accepts a GanttTaskView, which it remembers, or a bare list of
 * assignments, which it does not remember. Any other value gives empty text. ConvertBack parses
 * against the remembered view's model GanttResources and writes into that view's task Assignments,
 * then returns the view.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class TaskToResourcesTextConverter : IValueConverter
    {
        private GanttTaskView currentView;

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                if (value is GanttTaskView)
                {
                    var currentView = value as GanttTaskView;
                    this.currentView = currentView;
                    return this.currentView.Task.Assignments.ToResourcesText();
                }
                else if (value is IList<ResourceAssignment>)
                {
                    IList<ResourceAssignment> assignConverter = value as IList<ResourceAssignment>;

                    return assignConverter.ToResourcesText();
                }
            }

            return string.Empty;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ((string)value).ParseResourcesText(this.currentView.Model.GanttResources, this.currentView.Task.Assignments);
            return this.currentView;
        }
    }
}
