/*
 * Builds the content of a Gantt task tooltip as a WPF Grid, for a one-way binding from a
 * GanttTaskView. Convert picks one of three layouts from the view's flags, checked in order:
 * milestone, then group, then parent versus plain task. It fills the grid's rows with label/value
 * panels made by CreateFieldPanel. Each call creates new controls, so no tooltips share state, and
 * ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class TaskViewToTooltipContentConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Returns a horizontal panel holding a bold label and then the value text, offset 2 units
        /// to the right. The label is kept at least minWidth wide so that stacked panels line up
        /// their values; every caller here passes 50.
        /// </summary>
        internal static StackPanel CreateFieldPanel(string label, double minWidth, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock title = new TextBlock();
            title.FontWeight = System.Windows.FontWeights.Bold;
            title.Text = label;
            title.MinWidth = minWidth;
            panel.Children.Add(title);
            TextBlock value = new TextBlock();
            value.Margin = new System.Windows.Thickness(2, 0, 0, 0);
            value.Text = text;
            panel.Children.Add(value);
            return panel;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding source is expected to be a GanttTaskView, and the task data itself is
            // read from its Task property.
            var ganttTask = value as GanttTaskView;
            var task = ganttTask.Task;

            // A null TaskName is shown as an empty string. The group branch below relies on it
            // being non-null when it calls IndexOf.
            var taskName = string.Empty;

            if (task.TaskName != null)
            {
                taskName = task.TaskName;
            }

            var grid = new Grid();

            // Six rows fit the largest layout: title, task name, start, finish, duration and
            // progress. Smaller layouts leave the trailing rows empty.
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // rowNumber is incremented after each placement, so controls fill rows in the order
            // they are added.
            int rowNumber = 0;

            // The title text is left empty here and set by whichever branch below runs.
            TextBlock titleCtrl = new TextBlock();
            titleCtrl.FontWeight = System.Windows.FontWeights.Bold;
            titleCtrl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            grid.Children.Add(titleCtrl);
            Grid.SetRow(titleCtrl, rowNumber++);

            var taskCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.TaskString), 50, taskName);
            grid.Children.Add(taskCtrl);
            Grid.SetRow(taskCtrl, rowNumber++);


            // Milestones show only finish and progress, so they fill rows 0 to 3. Because this
            // check comes first, a view that is both a milestone and a group gets the milestone
            // layout.
            if (ganttTask.IsMilestone)
            {
                titleCtrl.Text = TextResources.MilestoneString;

                var finishCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.FinishString), 50, task.EndTime.ToString());
                grid.Children.Add(finishCtrl);
                Grid.SetRow(finishCtrl, rowNumber++);

                // Progress is shown as the raw number followed by a percent sign, e.g. 40 becomes
                // "40%".
                var progressCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.ProgressString), 50, task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressCtrl);
                Grid.SetRow(progressCtrl, rowNumber++);

                return grid;
            }
            else if (ganttTask.IsGroup)
            {
                // Groups show only a title, so the task-name row is removed. The title becomes a
                // space followed by the name up to its first colon, e.g. "Design: phase 1" gives "
                // Design"; without a colon the whole name is used.
                grid.Children.Remove(taskCtrl);
                titleCtrl.Text = string.Empty;
                var sepIndex = taskName.IndexOf(':');
                if (sepIndex != -1)
                {
                    titleCtrl.Text = titleCtrl.Text + " " + taskName.Substring(0, sepIndex);
                }
                else
                {
                    titleCtrl.Text = titleCtrl.Text + " " + taskName;
                }
                return grid;
            }

            // Parent (summary) tasks and ordinary tasks fill the same six rows and differ only in
            // the title text.
            if (ganttTask.IsParent)
            {
                titleCtrl.Text = TextResources.SummaryString;

                var startCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.StartString), 50, task.StartTime.ToString());
                grid.Children.Add(startCtrl);
                Grid.SetRow(startCtrl, rowNumber++);

                var finishCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.FinishString), 50, task.EndTime.ToString());
                grid.Children.Add(finishCtrl);
                Grid.SetRow(finishCtrl, rowNumber++);

                // Duration is formatted with no rounding.
                var durationCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.FormatDuration(task.Duration, RoundToOptions.None));
                grid.Children.Add(durationCtrl);
                Grid.SetRow(durationCtrl, rowNumber++);

                var progressCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.ProgressString), 50, task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressCtrl);
                Grid.SetRow(progressCtrl, rowNumber++);

                return grid;
            }
            else
            {
                // The title reads the TaskString resource by key through the ResourceManager,
                // rather than through the TaskString property used for the task-name label.
                titleCtrl.Text = TextResources.ResourceManager.GetString("TaskString");

                var startCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.StartString), 50, task.StartTime.ToString());
                grid.Children.Add(startCtrl);
                Grid.SetRow(startCtrl, rowNumber++);

                var finishCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.FinishString), 50, task.EndTime.ToString());
                grid.Children.Add(finishCtrl);
                Grid.SetRow(finishCtrl, rowNumber++);

                var durationCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.FormatDuration(task.Duration, RoundToOptions.None));
                grid.Children.Add(durationCtrl);
                Grid.SetRow(durationCtrl, rowNumber++);

                var progressCtrl = CreateFieldPanel(string.Format("{0}: ", TextResources.ProgressString), 50, task.ProgressPercent.ToString() + "%");
                grid.Children.Add(progressCtrl);
                Grid.SetRow(progressCtrl, rowNumber++);
                return grid;
            }
        }

        /// <summary>
        /// Tooltip content is one-way, so converting back always throws NotImplementedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
