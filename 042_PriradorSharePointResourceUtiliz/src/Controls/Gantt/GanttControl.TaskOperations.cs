namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

    /// <summary>
    /// The rest of 012's GanttControl: members its callers (MainPage, ShiftAndConnectionTracker) name
    /// and no version of the control defines, written from those calls.
    /// </summary>
    public sealed partial class GanttControl
    {
        /// <summary>Adds a bound item at the end of the list and its task to the model.</summary>
        internal void AddTask(object item)
        {
            Model.CreateNewTask(item);
        }

        /// <summary>Puts a bound item right after the row at <paramref name="index"/> (a group header) and adds its task.</summary>
        internal void InsertTask(object item, int index)
        {
            ((IList)ItemsSource).Insert(index + 1, item);
            Model.CreateNewTask(item, false);
        }

        /// <summary>The task with the ID and all tasks under it.</summary>
        internal List<Task> GetTaskWithSubtasks(int id)
        {
            var result = new List<Task>();
            AddWithSubtasks(Model[id], result);
            return result;
        }

        private static void AddWithSubtasks(Task task, List<Task> result)
        {
            if (task == null)
                return;
            result.Add(task);
            foreach (Task child in task.ChildTasks)
                AddWithSubtasks(child, result);
        }

        /// <summary>Rounds a time to the time scale, then moves it into work time.</summary>
        internal DateTime SnapTimeToTimeScaleWithWorktimeCheck(DateTime time)
        {
            return Model.AdjustToWorkTime(RoundTime(time));
        }

        /// <summary>Moves a start into work time and gives the end of the effort worked from there.</summary>
        internal void SnapAndCapDateToWorktime(DateTime start, TimeSpan effort, out DateTime newStart, out DateTime newEnd)
        {
            newStart = Model.AdjustToWorkTime(start);
            newEnd = Model.AddDurationToDate(newStart, effort);
        }
    }
}
