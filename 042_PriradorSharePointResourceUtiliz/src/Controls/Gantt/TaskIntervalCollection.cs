/*
 * Splits the time covered by a task tree into consecutive intervals whose boundaries are task
 * starts and ends. Each interval lists the tasks that cover it. RegisterFast clears the collection
 * and then walks the tasks. A task with a negative ID only groups others, and its children are
 * walked recursively. The first real task seeds one interval. For each later task, find locates
 * where its start and end fall, and insert adds a boundary where none exists yet. The task is then
 * added to the intervals between those positions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{

	public class TaskIntervalCollection : ObservableCollection<TaskInterval>
	{
		#region Methods

		public void RegisterFast(TaskCollection tasks)
		{
			base.Clear();

			if (tasks == null || tasks.Count == 0)
				return;

			RegisterSuit(tasks, this);
		}

		private void RegisterSuit(TaskCollection tasks, TaskIntervalCollection intervals)
		{
			foreach (Task t in tasks)
			{
				if (t.ID < 0) // combined task
				{
					RegisterSuit(t.ChildTasks, intervals);
					continue;
				}

				if (intervals.Count == 0) // initialization
				{
					TaskInterval ti = new TaskInterval { StartTime = t.StartTime, EndTime = t.EndTime };
					ti.Tasks.Add(t);
					intervals.Add(ti);
					continue;
				}

				// insert intervals according to t's bondaries
				int iStart;
				bool start;

				DateTime dtStart = t.StartTime;

				// the first interval which time not later than dtStart
				iStart = find(dtStart, out start);
				if (start)
					insert(dtStart, iStart);

				DateTime dtEnd = t.EndTime;
				int iEnd;
				bool end;

				// the last interval which time not later than dtEnd
				iEnd = find(dtEnd, out end);
				if (end)
					insert(dtEnd, iEnd);

				// task is out of scope
				if (iEnd == -1)
					iEnd = 0;

				// arrange t for all intervals between inserted intervals boundaries
				for (int i = iStart + 1; i <= iEnd; i++)
				{
					if (i >= intervals.Count)
						break;
					intervals[i].Tasks.Add(t);
				}
			}
		}

		private void insert(DateTime started, int index)
		{
			TaskInterval ti;

			// insert to start
			if (index == -1)
			{
				ti = new TaskInterval { StartTime = started, EndTime = base[0].StartTime };
				base.Insert(0, ti);
				return;
			}

			// insert to end
			if (index == base.Count)
			{
				TaskInterval tiLast = new TaskInterval {
					StartTime = base[base.Count - 1].EndTime, EndTime = started };
				base.Add(tiLast);
				return;
			}

			// insert middle
			TaskInterval tiMiddle = new TaskInterval { StartTime = started, EndTime = base[index].EndTime };
			tiMiddle.Tasks.AddRange(base[index].Tasks);
			base[index].EndTime = started;
			if (index + 1 == base.Count)
			{
				base.Add(tiMiddle);
			}
			else
			{
				base.Insert(index + 1, tiMiddle);
			}
		}

		/// <summary>
		/// Returns -1 for a time before the first interval, and Count for a time after every
		/// interval. A time strictly inside interval i returns i. When the time equals an existing
		/// boundary, start is set false so no insert happens, and the index of the interval ending
		/// there is returned.
		/// </summary>
		private int find(DateTime dt, out bool start)
		{
			start = true;
			for (int i = 0; i < base.Count; i++)
			{
				TaskInterval ti = base[i];
				if (i == 0 && dt < ti.StartTime)
				{
					return -1;
				}
				if (ti.StartTime == dt)
				{
					start = false;
					return i - 1;
				}
				if (ti.EndTime == dt)
				{
					start = false;
					return i;
				}
				if (ti.StartTime < dt && dt < ti.EndTime)
				{
					return i;
				}
			}

			return base.Count;
		}

		#endregion
		#region Overrides

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			foreach (TaskInterval ti in this)
			{
				sb.Append(ti.ToString());
			}

			return sb.ToString();
		}

		#endregion
	}
}
