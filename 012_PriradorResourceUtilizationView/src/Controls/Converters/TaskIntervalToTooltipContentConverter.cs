/*
 * Builds the WPF tooltip content shown for a task interval in the Gantt control. Convert picks a
 * detailed layout when the interval holds exactly one task and a summary list otherwise, including
 * when it holds none. Both layouts are a one-column Grid whose rows are filled in order by a
 * post-incremented row counter, starting with a bold centred heading in row 0. Each field row
 * comes from CreateFieldPanel, which pairs a bold label with a value. The conversion is one-way
 * only.
 */
namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using Prirador.ResourceUtilization.View.Controls.Gantt;
    using Prirador.ResourceUtilization.View.Controls.Utils;

    /// <summary>
    /// Converter which transforms a task interval into a tooltip content, for tooltips
    /// used in the Gantt control.
    /// </summary>
    public class TaskIntervalToTooltipContentConverter : IValueConverter
    {
        /// <summary>
        /// The label's MinWidth makes labels of unequal length start their values at the same x
        /// position when panels are stacked in rows.
        /// </summary>
        internal static StackPanel CreateFieldPanel(string name, double labelWidth, string value)
        {
            StackPanel sp = new StackPanel();
            sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
            TextBlock nameBlock = new TextBlock();
            nameBlock.FontWeight = FontWeights.Bold;
            nameBlock.Text = name;
            nameBlock.MinWidth = labelWidth;
            sp.Children.Add(nameBlock);
            TextBlock valueBlock = new TextBlock();
            // A 2-unit left margin keeps the value from touching the end of the label text.
            valueBlock.Margin = new Thickness(2, 0, 0, 0);
            valueBlock.Text = value;
            sp.Children.Add(valueBlock);
            return sp;
        }
        /// <summary>
        /// Converts a TaskInterval instance into a tooltip content.
        /// </summary>
        /// <param name="value">TaskInterval instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>A tooltip content.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TaskInterval interval = value as TaskInterval;
            // Any count other than one, including zero, falls through to the list layout.
            if (interval.Tasks.Count == 1)
            {
                return this.SingleTask(interval.Tasks[0]);
            }

            return MultipleTasks(interval);
        }

        private object SingleTask(Gantt.Data.Task t)
        {
            string name = string.Empty;
            // A null task name shows as an empty value instead of leaving the field out.
            if (t.TaskName != null)
            {
                name = t.TaskName;
            }

            Grid grid = new Grid();
            // Six rows: the heading plus the five field rows added below, in this order.
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());

            int row = 0;

            TextBlock block = new TextBlock();
            block.FontWeight = FontWeights.Bold;
            block.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

            grid.Children.Add(block);
            // The post-increment places this heading in row 0 and leaves row at 1 for the first
            // field.
            Grid.SetRow(block, row++);
            var titleLine = CreateFieldPanel(string.Format("{0}: ", TextResources.TaskString), 50, name);
            grid.Children.Add(titleLine);
            Grid.SetRow(titleLine, row++);

            // The heading text is set after the block is already in the grid, from the same
            // resource key whose property value also labels the name row.
            block.Text = TextResources.ResourceManager.GetString("TaskString");
            // Start and end are formatted with DateTime.ToString, so their look follows the
            // current culture.
            var startLine = CreateFieldPanel(string.Format("{0}: ", TextResources.StartString), 50, t.StartTime.ToString());         
            grid.Children.Add(startLine);
            Grid.SetRow(startLine, row++);

            var endLine = CreateFieldPanel(string.Format("{0}: ", TextResources.FinishString), 50, t.EndTime.ToString());
            grid.Children.Add(endLine);
            Grid.SetRow(endLine, row++);

            // RoundToOptions.None passes the duration to DurationFormatter without rounding.
            var durationLine = CreateFieldPanel(string.Format("{0}: ", TextResources.DurationString), 50, DurationFormatter.FormatDuration(t.Duration, RoundToOptions.None));
            grid.Children.Add(durationLine);
            Grid.SetRow(durationLine, row++);

            // The percent sign is appended to the number as it stands, so a value of 40 shows as
            // "40%".
            var progressLine = CreateFieldPanel(string.Format("{0}: ", TextResources.ProgressString), 50, t.ProgressPercent.ToString() + "%");
            grid.Children.Add(progressLine);
            Grid.SetRow(progressLine, row++);

            return grid;
        }

        private static object MultipleTasks(TaskInterval interval)
        {
            Grid grid = new Grid();
            // One row for the heading plus one per task, so three tasks need four rows.
            grid.RowDefinitions.Add(new RowDefinition());

            foreach (var item in interval.Tasks)
            {
                grid.RowDefinitions.Add(new RowDefinition());
            }

            grid.ColumnDefinitions.Add(new ColumnDefinition());

            int row = 0;
            TextBlock block = new TextBlock();
            block.FontWeight = FontWeights.Bold;
            block.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // For three tasks the heading reads as the count followed by the appointments resource
            // text, for example "3 " plus that text.
            block.Text = string.Format("{0} {1}", interval.Tasks.Count, TextResources.AppointmentsString);

            grid.Children.Add(block);
            Grid.SetRow(block, row++);

            foreach (var item in interval.Tasks)
            {
                // Each task's DataSource must be a TaskInfo; the cast throws for any other type.
                var tag = ((TaskInfo)item.DataSource).DataSource;
                // The label is the short-date range of the task, and the value is the task name
                // with the linked source's Name added in brackets when that source is not null.
                var tasksString = CreateFieldPanel(
                    string.Format("{0:d} - {1:d}", item.StartTime, item.EndTime),
                    50,
                    item.TaskName + (tag == null ? string.Empty : string.Format(" [{0}]", tag.Name)));
                grid.Children.Add(tasksString);
                Grid.SetRow(tasksString, row++);
            }

            return grid;
        }

        /// <summary>
        /// Unused.
        /// </summary>
        /// <param name="value">Unused.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>Unused.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The tooltip content is display-only, so converting back is not supported.
            throw new NotImplementedException();
        }
    }
}
