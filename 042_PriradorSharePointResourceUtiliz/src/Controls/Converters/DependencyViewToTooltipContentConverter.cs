/*
 * Builds tooltip content for a Gantt dependency as a grid of three rows and two columns. The first
 * row holds the link type and, right-aligned in the second column, the lag. The second and third
 * rows hold the from and to tasks, each spanning both columns. Label texts come from
 * TextResources, and each panel is built by CreateFieldPanel on TaskViewToTooltipContentConverter.
 * Conversion is one way only.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class DependencyViewToTooltipContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a GanttDependencyView, because the `as` cast gives null for
            // any other type and every later step reads its Dependency.
            Gantt.GanttDependencyView dependencyView = value as Gantt.GanttDependencyView;
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The resource key is the dependency type's enum name with "LinkString" appended, so
            // each type needs a matching resource entry.
            string dependencyTypeAsText = TextResources.ResourceManager.
                GetString(dependencyView.Dependency.Type.ToString() + "LinkString");
            // Each label is passed with its own numeric argument (60, 30, 50) to the shared panel
            // factory.
            StackPanel linkType = TaskViewToTooltipContentConverter.CreateFieldPanel(
                String.Format("{0}: ", TextResources.ResourceManager.GetString("TaskLinkString")), 60.0,
                dependencyTypeAsText);
            grid.Children.Add(linkType);
            
            StackPanel lag = TaskViewToTooltipContentConverter.CreateFieldPanel(
                String.Format("{0}: ", TextResources.ResourceManager.GetString("LagString")), 30.0,
                DurationFormatter.FormatDuration(dependencyView.Dependency.Lag, RoundToOptions.None));
            // The lag sits in column 1, right-aligned, with a 5-unit left gap from the link-type
            // panel.
            lag.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            lag.Margin = new System.Windows.Thickness(5, 0, 0, 0);
            grid.Children.Add(lag);
            Grid.SetColumn(lag, 1);

            // Argument {2} comes first in the format, so an ID of 7, a task name of "Design" and
            // an IDString resource of "ID" give "(ID 7) Design".
            string from = String.Format("({2} {0}) {1}", dependencyView.Dependency.From.ID,
                dependencyView.Dependency.From.TaskName, TextResources.ResourceManager.GetString("IDString"));
            StackPanel fromTask = TaskViewToTooltipContentConverter.CreateFieldPanel(
                String.Format("{0}: ", TextResources.ResourceManager.GetString("FromString")), 50.0, from);
            grid.Children.Add(fromTask);
            Grid.SetRow(fromTask, 1);
            // Spanning both columns keeps long task names from being confined to the first column.
            Grid.SetColumnSpan(fromTask, 2);
            string to = String.Format("({2} {0}) {1}", dependencyView.Dependency.To.ID,
                dependencyView.Dependency.To.TaskName, TextResources.ResourceManager.GetString("IDString"));
            StackPanel toTask = TaskViewToTooltipContentConverter.CreateFieldPanel(
                String.Format("{0}: ", TextResources.ResourceManager.GetString("ToXString")), 50.0, to);
            grid.Children.Add(toTask);
            Grid.SetRow(toTask, 2);
            Grid.SetColumnSpan(toTask, 2);

            return grid;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
