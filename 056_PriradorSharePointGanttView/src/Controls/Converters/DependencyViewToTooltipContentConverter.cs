/*
 * Builds the tooltip for a dependency link as a new three-row, two-column grid each time a binding
 * converts a GanttDependencyView. The first row holds the link type on the left and its lag on the
 * right; the second and third rows span both columns and name the source and target tasks. Labels
 * and the type name come from TextResources, and each labeled pair is made by
 * TaskViewToTooltipContentConverter.CreateLabeledValue. The conversion is one-way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class DependencyViewToTooltipContentConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            GanttDependencyView link = value as GanttDependencyView;

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The resource key is the dependency type's name with "LinkString" appended, so each
            // type value needs a matching string resource.
            string linkTypeString = TextResources.ResourceManager.GetString(link.Dependency.Type.ToString() + "LinkString");
            var typeStackPanel = TaskViewToTooltipContentConverter.CreateLabeledValue(string.Format("{0}: ", TextResources.ResourceManager.GetString("TaskLinkString")), 60, linkTypeString);
            grid.Children.Add(typeStackPanel);

            // The lag is formatted with RoundToOptions.None and placed in column 1, right-aligned
            // with a 5-unit left margin, while the type panel stays at the grid's default row 0,
            // column 0.
            var lagStackPanel = TaskViewToTooltipContentConverter.CreateLabeledValue(string.Format("{0}: ", TextResources.ResourceManager.GetString("LagString")), 30, DurationFormatter.FormatDuration(link.Dependency.Lag, RoundToOptions.None));
            lagStackPanel.HorizontalAlignment = HorizontalAlignment.Right;
            lagStackPanel.Margin = new Thickness(5, 0, 0, 0);
            grid.Children.Add(lagStackPanel);
            Grid.SetColumn(lagStackPanel, 1);

            // For a task with ID 5 named Design, the text is the IDString resource and 5 in
            // parentheses, followed by Design.
            string fromTaskInfo = string.Format("({2} {0}) {1}", link.Dependency.From.ID, link.Dependency.From.TaskName, TextResources.ResourceManager.GetString("IDString"));
            var fromStackPanel = TaskViewToTooltipContentConverter.CreateLabeledValue(string.Format("{0}: ", TextResources.ResourceManager.GetString("FromString")), 50, fromTaskInfo);
            grid.Children.Add(fromStackPanel);
            Grid.SetRow(fromStackPanel, 1);
            Grid.SetColumnSpan(fromStackPanel, 2);

            string toTaskInfo = string.Format("({2} {0}) {1}", link.Dependency.To.ID, link.Dependency.To.TaskName, TextResources.ResourceManager.GetString("IDString"));
            var toStackPanel = TaskViewToTooltipContentConverter.CreateLabeledValue(string.Format("{0}: ", TextResources.ResourceManager.GetString("ToXString")), 50, toTaskInfo);
            grid.Children.Add(toStackPanel);
            Grid.SetRow(toStackPanel, 2);
            Grid.SetColumnSpan(toStackPanel, 2);
            return grid;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }

        #endregion
    }
}
