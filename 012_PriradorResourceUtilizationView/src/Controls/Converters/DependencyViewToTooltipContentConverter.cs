/*
 * Builds tooltip content for a dependency link as a Grid of three rows and two columns, filled
 * with label and value panels from the TaskViewToTooltipContentConverter helper. All label text
 * comes from TextResources. The bound value is expected to be a GanttDependencyView, whose
 * Dependency supplies the link type, the lag and the from and to tasks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Gantt;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;
using Prirador.ResourceUtilization.View.Controls.Utils;
using System.Windows.Controls.Primitives;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
   public  class DependencyViewToTooltipContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            GanttDependencyView dependencyView = value as GanttDependencyView;
            Grid tipContent = new Grid();
            tipContent.RowDefinitions.Add(new RowDefinition());
            tipContent.RowDefinitions.Add(new RowDefinition());
            tipContent.RowDefinitions.Add(new RowDefinition());
            tipContent.ColumnDefinitions.Add(new ColumnDefinition());
            tipContent.ColumnDefinitions.Add(new ColumnDefinition());
            // The type text comes from a resource key built from the type's name plus LinkString,
            // so a type named T is looked up as TLinkString.
            string typeString = TextResources.ResourceManager.GetString(dependencyView.Dependency.Type.ToString() + "LinkString");
            var dependencyTypePanel = TaskViewToTooltipContentConverter.GetLablelValueStackPanel(string.Format("{0}: ", TextResources.ResourceManager.GetString("TaskLinkString")), 60, typeString);
            tipContent.Children.Add(dependencyTypePanel);
            var lagPanel=TaskViewToTooltipContentConverter.GetLablelValueStackPanel(string.Format("{0}: ", TextResources.ResourceManager.GetString("LagString")),30, DurationFormatter.FormatDuration(dependencyView.Dependency.Lag, RoundToOptions.None));

            // The lag shares the first row with the link type. It is right-aligned, kept 5 units
            // from the type panel by its left margin and moved to column 1, while the type panel
            // stays in the default row and column 0.
            lagPanel.HorizontalAlignment = HorizontalAlignment.Right;
            lagPanel.Margin = new Thickness(5, 0, 0, 0);
            tipContent.Children.Add(lagPanel);
            Grid.SetColumn(lagPanel, 1);
            // The placeholders put argument 2 first: with IDString resolving to X, ID 7 and task
            // name Design, the text is (X 7) Design.
            string fromTaskString = string.Format("({2} {0}) {1}", dependencyView.Dependency.From.ID, dependencyView.Dependency.From.TaskName, TextResources.ResourceManager.GetString("IDString"));
            var fromTaskPanel = TaskViewToTooltipContentConverter.GetLablelValueStackPanel(string.Format("{0}: ", TextResources.ResourceManager.GetString("FromString")), 50,fromTaskString);
            tipContent.Children.Add(fromTaskPanel);
            Grid.SetRow(fromTaskPanel, 1);
            // The from and to rows span both columns, so the task text can use the full tooltip
            // width instead of one column.
            Grid.SetColumnSpan(fromTaskPanel, 2);
            string toTaskString = string.Format("({2} {0}) {1}", dependencyView.Dependency.To.ID, dependencyView.Dependency.To.TaskName, TextResources.ResourceManager.GetString("IDString"));
            var toTaskPanel = TaskViewToTooltipContentConverter.GetLablelValueStackPanel(string.Format("{0}: ", TextResources.ResourceManager.GetString("ToXString")),50,toTaskString);
            tipContent.Children.Add(toTaskPanel);
            Grid.SetRow(toTaskPanel, 2);
            Grid.SetColumnSpan(toTaskPanel, 2);
            return tipContent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
