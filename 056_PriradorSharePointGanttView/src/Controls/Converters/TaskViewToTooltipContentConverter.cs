/*
 * Builds the hover tooltip for a Gantt bar as a one-column grid with a bold centred header, a
 * task-name row, and then labelled rows that depend on the kind of task. Convert picks exactly one
 * layout by testing, in order, an unset start, a milestone, a group and a parent, and otherwise
 * uses the plain-task layout. Every row is made by CreateLabeledValue, so all labels share one
 * minimum width. The conversion is one-way.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class TaskViewToTooltipContentConverter : IValueConverter
    {
        /// <summary>
        /// Returns a horizontal pair of text blocks: a bold label with a minimum width, then the
        /// value offset 2 units to its right. Labels padded to the same width stack into an aligned
        /// column across rows; every caller passes 50, so a wider label pushes its value further
        /// right.
        /// </summary>
        internal static StackPanel CreateLabeledValue(string label, double labelWidth, string text)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            TextBlock labelBlock = new TextBlock();
            labelBlock.FontWeight = System.Windows.FontWeights.Bold;
            labelBlock.Text = label;
            labelBlock.MinWidth = labelWidth;
            panel.Children.Add(labelBlock);
            TextBlock valueBlock = new TextBlock();
            valueBlock.Margin = new System.Windows.Thickness(2, 0, 0, 0);
            valueBlock.Text = text;
            panel.Children.Add(valueBlock);
            return panel;
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a GanttTaskView; anything else leaves taskView null, and the first
            // member access throws.
            GanttTaskView taskView = value as GanttTaskView;
            // A null task name becomes an empty string, so the name row and the colon search in
            // the group branch both work on a real string.
            string taskName = string.Empty;
            if (taskView.Task.TaskName != null)
            {
                taskName = taskView.Task.TaskName;
            }
            // Six rows fit the longest layout: header, name, start, finish, duration and progress,
            // used by the unset-start, parent and plain-task branches. Milestones use four rows
            // and groups use five, which leaves the rest empty.
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Next free row; each element is placed with row++, so rows fill from top to bottom in
            // the order the elements are added.
            int row = 0;
            // The header text is left empty here and is set by whichever branch runs below.
            TextBlock header = new TextBlock();
            header.FontWeight = System.Windows.FontWeights.Bold;
            header.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            grid.Children.Add(header);
            Grid.SetRow(header, row++);
            StackPanel namePanel = CreateLabeledValue(string.Format("{0}: ", TextResources.TaskString), 50, taskName);
            grid.Children.Add(namePanel);
            Grid.SetRow(namePanel, row++);
            // An unset start is tested first, so a task whose start is DateTime.MinValue gets this
            // layout even if it is also a milestone, group or parent. Start, finish and duration
            // show the not-set resource text; only progress shows a real value.
            if (taskView.Task.StartTime == DateTime.MinValue)
            {
                header.Text = TextResources.ResourceManager.GetString("TaskString");
                StackPanel startPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.StartString), 50, TextResources.ResourceManager.GetString("NotSetValue"));
                grid.Children.Add(startPanel);
                Grid.SetRow(startPanel, row++);
                StackPanel finishPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.FinishString), 50, TextResources.ResourceManager.GetString("NotSetValue"));
                grid.Children.Add(finishPanel);
                Grid.SetRow(finishPanel, row++);
                StackPanel durationPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.DurationString), 50, TextResources.ResourceManager.GetString("NotSetValue"));
                grid.Children.Add(durationPanel);
                Grid.SetRow(durationPanel, row++);
                // Progress is the number with a percent sign appended, so 40 is shown as 40%.
                StackPanel progressPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.ProgressString), 50, taskView.Task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressPanel);
                Grid.SetRow(progressPanel, row++);
            }
            else if (taskView.IsMilestone)
            {
                // Milestones show only the finish time and progress; no start or duration row is
                // added.
                header.Text = TextResources.MilestoneString;
                StackPanel finishPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.FinishString), 50, taskView.Task.EndTime.ToString());
                grid.Children.Add(finishPanel);
                Grid.SetRow(finishPanel, row++);
                StackPanel progressPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.ProgressString), 50, taskView.Task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressPanel);
                Grid.SetRow(progressPanel, row++);
            }
            else if (taskView.IsGroup)
            {
                // Group rows show start, finish and duration but no progress.
                header.Text = TextResources.GroupByString;
                // The group label is the task name up to its first colon. For a name such as
                // Status: Open, the header becomes the group-by text plus " Status". Without a
                // colon the header is just the group-by text.
                int colonIndex = taskName.IndexOf(':');
                if (colonIndex != -1)
                {
                    header.Text = header.Text + " " + taskName.Substring(0, colonIndex);
                }
                StackPanel startPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.StartString), 50, taskView.Task.StartTime.ToString());
                grid.Children.Add(startPanel);
                Grid.SetRow(startPanel, row++);
                StackPanel finishPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.FinishString), 50, taskView.Task.EndTime.ToString());
                grid.Children.Add(finishPanel);
                Grid.SetRow(finishPanel, row++);
                StackPanel durationPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.Format(taskView.Task.Duration, RoundToOptions.None));
                grid.Children.Add(durationPanel);
                Grid.SetRow(durationPanel, row++);
            }
            else if (taskView.IsParent)
            {
                // Parent tasks use the same four rows as a plain task, under the summary header.
                header.Text = TextResources.SummaryString;
                StackPanel startPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.StartString), 50, taskView.Task.StartTime.ToString());
                grid.Children.Add(startPanel);
                Grid.SetRow(startPanel, row++);
                StackPanel finishPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.FinishString), 50, taskView.Task.EndTime.ToString());
                grid.Children.Add(finishPanel);
                Grid.SetRow(finishPanel, row++);
                StackPanel durationPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.Format(taskView.Task.Duration, RoundToOptions.None));
                grid.Children.Add(durationPanel);
                Grid.SetRow(durationPanel, row++);
                StackPanel progressPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.ProgressString), 50, taskView.Task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressPanel);
                Grid.SetRow(progressPanel, row++);
            }
            else
            {
                // Plain tasks share the header resource with the unset-start case but show real
                // start, finish, duration and progress values.
                header.Text = TextResources.ResourceManager.GetString("TaskString");
                StackPanel startPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.StartString), 50, taskView.Task.StartTime.ToString());
                grid.Children.Add(startPanel);
                Grid.SetRow(startPanel, row++);
                StackPanel finishPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.FinishString), 50, taskView.Task.EndTime.ToString());
                grid.Children.Add(finishPanel);
                Grid.SetRow(finishPanel, row++);
                StackPanel durationPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.Format(taskView.Task.Duration, RoundToOptions.None));
                grid.Children.Add(durationPanel);
                Grid.SetRow(durationPanel, row++);
                StackPanel progressPanel = CreateLabeledValue(string.Format("{0}: ", TextResources.ProgressString), 50, taskView.Task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressPanel);
                Grid.SetRow(progressPanel, row++);
            }
            // The grid itself is the converted value, so a fresh set of elements is built on every
            // conversion.
            return grid;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
