/*
 * Cuts the timeline into sorted, back-to-back intervals whose boundaries are the start and end
 * times of the registered tasks. Each interval lists the tasks that cover it. RegisterFast clears
 * the collection and hands the tasks to Categorize, which looks up each boundary with
 * GetIntervalIndex, splits or extends intervals through AddNewInterval, and then adds the task to
 * the intervals between its start and end.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    /// <summary>
    /// A collection of intervals, which are used to categorize tasks
    /// </summary>
    public class TaskIntervalCollection : ObservableCollection<TaskInterval>
    {
        public void RegisterFast(TaskCollection tasks)
        {
            this.Clear();
            if (tasks == null || tasks.Count == 0)
                return;
            this.Categorize(tasks);
        }
        private void Categorize(TaskCollection tasks)
        {
            foreach(var task in tasks)
            {
                // A task with a negative ID is replaced by its child tasks, recursively, and joins
                // no interval itself.
                if (task.ID < 0)
                {
                    this.Categorize(task.ChildTasks);
                    continue;
                }

                // The first placed task seeds one interval spanning exactly its own start and end.
                if (this.Count == 0)
                {
                    var item = new TaskInterval() { StartTime = task.StartTime, EndTime = task.EndTime };
                    item.Tasks.Add(task);
                    this.Add(item);
                    continue;
                }

                // idxStart is not recomputed after a split, because the new interval always lands
                // right after it, so idxStart + 1 is where the task begins. Example: with [10,20]
                // and a task [12,15], 12 splits index 0 into [10,12][12,20]; 15 then splits index
                // 1 into [12,15][15,20], and only [12,15] gets the task.
                var dtStart = task.StartTime;
                bool exactStart;
                int idxStart = this.GetIntervalIndex(dtStart, out exactStart);
                if (exactStart)
                    this.AddNewInterval(dtStart, idxStart);
                
                var dtEnd = task.EndTime;
                bool exactEnd;
                int idxEnd = this.GetIntervalIndex(dtEnd, out exactEnd);
                if (exactEnd)
                    this.AddNewInterval(dtEnd, idxEnd);

                // An end of -1 lies on the first boundary, as for a zero-length task at the first
                // start time; clamping to 0 lets it still join the first interval when idxStart is
                // -1.
                if (idxEnd == -1) idxEnd = 0;
                for (int i = idxStart + 1; i <= idxEnd; i++)
                {
                    if (i >= this.Count)
                        break;
                    this[i].Tasks.Add(task);
                }
            }
        }
        /// <summary>
        /// A split copies the old interval's tasks into both halves, since any task covering the
        /// whole also covers each part. Before the first or after the last interval, an empty gap
        /// interval reaching the new boundary is added instead, so intervals stay contiguous.
        /// </summary>
        private void AddNewInterval(DateTime date, int index)
        {
            if (index == -1)
            {
                var item = new TaskInterval() { StartTime = date, EndTime = this[0].StartTime };
                this.Insert(0, item);
                return;
            }
            
            if (index == this.Count)
            {
                var item = new TaskInterval() { StartTime = this[this.Count-1].EndTime, EndTime = date };
                this.Add(item);
                return;
            }

            var newOne = new TaskInterval() { StartTime = date, EndTime = this[index].EndTime };
            newOne.Tasks.AddRange(this[index].Tasks);

            this[index].EndTime = date;

            if (index + 1 == this.Count)
            {
                this.Add(newOne);
                return;
            }
            this.Insert(index + 1, newOne);
        }
        /// <summary>
        /// Returns the index just before the interval that starts at the date. exact is false when
        /// a boundary already exists there (i - 1 for a start, i for an end). Otherwise it returns
        /// the containing index with exact true, meaning a split is needed; -1 means before all
        /// intervals, and Count means after them.
        /// </summary>
        private int GetIntervalIndex(DateTime date, out bool exact)
        {
            exact = true;
            for (int i = 0; i < this.Count; i++)
            {
                var item = this[i];
                if (i==0 && date < item.StartTime)
                {
                    return -1;
                }

                if (item.StartTime == date)
                {
                    exact = false;
                    return i - 1;
                }

                if (item.EndTime == date)
                {
                    exact = false;
                    return i;
                }

                if (item.StartTime < date && date < item.EndTime)
                {
                    return i;
                }
            }
            return this.Count;
        }

        /// <summary>
        /// Returns all task info in string.
        /// Used only for debuging
        /// </summary>
        /// <returns>Task info in string</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in this)
            {
                sb.Append(item.ToString());
            }
            return sb.ToString();
        }
    }
}
