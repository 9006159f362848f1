/*
 * Holds the child tasks of one parent task, or the top level when the parent is null. When the
 * GanttModel enables automatic calculation, it derives summary start, end and progress from those
 * children. Each CollectionChanged hooks or unhooks the affected children's events, updates two
 * maps between task IDs and tasks, and requests an update through UpdateScope. The IBindableItem
 * methods do the recalculation: a changed task may only widen the bounds, and anything else
 * recomputes everything. Children's events about resource-list conversion, start-time constraints
 * and their own child collections are raised again from this collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    public class TaskCollection : ObservableCollection<Task>, IBindableItem
    {
        internal event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints;

        public event NotifyCollectionChangedEventHandler ChildCollectionChanged;

        public new event PropertyChangedEventHandler PropertyChanged;

        public TaskCollection(Task parentTask, GanttModel model)
        {
            this.parentTask = parentTask;
            this.model = model;
            internalIDs = new Dictionary<int, Task>();
            internalIDsByLink = new Dictionary<Task, int>();
        }

        /// <summary>
        /// Fast path for one changed child. Only when it starts at or before the current start and
        /// ends at or after the current end can the bounds take its values directly: bounds
        /// 9:00–17:00 and a child at 8:00–18:00 give 8:00–18:00 without a scan. A child inside the
        /// bounds, such as 10:00–16:00, may have set them before, so times, progress and intervals
        /// are all recomputed.
        /// </summary>
        private void UpdateBoundsFromTask(Task child)
        {
            bool needsFullUpdate = false;
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                if (child.StartTime <= StartTime)
                {
                    // Start may already be updated when the end check fails; the full
                    // recomputation below then overwrites it.
                    StartTime = child.StartTime;
                }
                else
                {
                    needsFullUpdate = true;
                }
                if (!needsFullUpdate)
                {
                    if (child.EndTime >= EndTime)
                    {
                        EndTime = child.EndTime;
                    }
                    else
                    {
                        needsFullUpdate = true;
                    }
                }
                if (needsFullUpdate)
                {
                    RecalculateTimes();
                    RecalculateProgress();
                    RegisterIntervals();
                }
            }
            // With automatic times off, needsFullUpdate stays false, so only progress and, for a
            // first child, intervals are refreshed.
            if (!needsFullUpdate && Model.AutoCalculateSummaryTaskProgress)
            {
                RecalculateProgress();
            }
            if (!needsFullUpdate && Count == 1)
            {
                RegisterIntervals();
            }
        }

        /// <summary>
        /// The top-level collection has no parent and registers nothing.
        /// </summary>
        private void RegisterIntervals()
        {
            if (parentTask != null)
            {
                parentTask.Intervals.RegisterFast(this);
            }
        }

        private void OnChildAdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs args)
        {
            InvokeAdjustStartTimeForConstraints(args);
        }

        private void HandleChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            OnChildCollectionChanged(sender, args);
        }

        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            HandleChildPropertyChanged(sender as Task, args);
        }

        protected override void ClearItems()
        {
            // A Reset event carries no old items, so children are detached here, before the base
            // empties the list, to drop their handlers and ID entries.
            foreach (Task task in this)
            {
                RemoveTaskImpl(task);
            }
            base.ClearItems();
        }

        private void InvokeAdjustStartTimeForConstraints(AdjustStartTimeEventArgs args)
        {
            if (AdjustStartTimeForConstraints != null)
            {
                AdjustStartTimeForConstraints(this, args);
            }
        }

        protected void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (ChildCollectionChanged != null)
            {
                ChildCollectionChanged(sender, args);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Subscribers are notified before children are hooked or unhooked. A Replace or Move
            // event lists items as both old and new, so they are detached and then attached again.
            base.OnCollectionChanged(e);
            if (e.OldItems != null)
            {
                foreach (Task task in e.OldItems)
                {
                    RemoveTaskImpl(task);
                }
            }
            if (e.NewItems != null)
            {
                foreach (Task task in e.NewItems)
                {
                    AddTaskImpl(task);
                }
            }
            // An empty collection goes back to the same start, end and progress as a new one: no
            // start yet, no end yet and no progress.
            if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset) && Count == 0 && Model.AutoCalculateSummaryTaskTimes)
            {
                StartTime = DateTime.MaxValue;
                EndTime = DateTime.MinValue;
            }
            if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset) && Count == 0 && Model.AutoCalculateSummaryTaskProgress)
            {
                ProgressPercent = 0d;
            }
        }

        /// <summary>
        /// The public PropertyChanged declared here hides the base's event; raising both keeps
        /// subscribers of either one informed.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
            base.OnPropertyChanged(e);
        }

        void IBindableItem.PartialUpdate(object changedItem)
        {
            // Any argument that isn't a Task, null included, gets the full recomputation.
            if (changedItem is Task)
            {
                UpdateBoundsFromTask(changedItem as Task);
                return;
            }
            ((IBindableItem)this).TotalUpdate();
        }

        void IBindableItem.TotalUpdate()
        {
            RecalculateTimes();
            RecalculateProgress();
            RegisterIntervals();
        }

        /// <summary>
        /// Averages child progress weighted by duration and truncates to a whole percent: children
        /// of 10 h at 50 % and 30 h at 100 % give 35 of 40 hours, 87.5, stored as 87. All-zero
        /// durations give 0; an empty collection or a disabled option leaves the value unchanged.
        /// </summary>
        public void RecalculateProgress()
        {
            if (Model.AutoCalculateSummaryTaskProgress && Count > 0)
            {
                double totalHours = 0d;
                double completedHours = 0d;
                foreach (Task task in this)
                {
                    totalHours += task.Duration.TotalHours;
                    completedHours += task.Duration.TotalHours * task.ProgressPercent / 100d;
                }
                if (totalHours > 0d)
                {
                    ProgressPercent = (int)(completedHours * 100d / totalHours);
                    return;
                }
                ProgressPercent = 0d;
            }
        }

        /// <summary>
        /// Takes the earliest start and latest end of the scheduled children, skipping any whose
        /// start is DateTime.MinValue: 9:00–12:00, 11:00–17:00 and one unscheduled child give
        /// 9:00–17:00. If no child is scheduled, both start and end become DateTime.MinValue.
        /// </summary>
        public void RecalculateTimes()
        {
            if (Model.AutoCalculateSummaryTaskTimes && Count > 0)
            {
                DateTime start = DateTime.MaxValue;
                DateTime end = DateTime.MinValue;
                foreach (Task task in this)
                {
                    if (task.StartTime == DateTime.MinValue)
                    {
                        continue;
                    }
                    if (task.StartTime < start)
                    {
                        start = task.StartTime;
                    }
                    if (task.EndTime > end)
                    {
                        end = task.EndTime;
                    }
                }
                if (start == DateTime.MaxValue)
                {
                    start = DateTime.MinValue;
                }
                StartTime = start;
                EndTime = end;
            }
        }

        public DateTime EndTime
        {
            get { return EndTimeInternal; }
            internal set
            {
                // Raising only on a real change keeps repeated recalculations from firing events
                // when nothing moved.
                if (EndTimeInternal != value)
                {
                    EndTimeInternal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EndTime"));
                }
            }
        }

        private GanttModel Model
        {
            get { return model; }
        }

        public DateTime StartTime
        {
            get { return StartTimeInternal; }
            internal set
            {
                if (StartTimeInternal != value)
                {
                    StartTimeInternal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("StartTime"));
                }
            }
        }

        public double ProgressPercent
        {
            get { return progressPercentInternal; }
            internal set
            {
                if (progressPercentInternal != value)
                {
                    progressPercentInternal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ProgressPercent"));
                }
            }
        }

        internal event ResourceListConvertHandler ConvertResourceListFromResourceString;

        internal void RaiseConvertResourceList(ResourceListConversionArgs args)
        {
            if (ConvertResourceListFromResourceString != null)
            {
                ConvertResourceListFromResourceString(this, args);
            }
        }

        private void OnChildConvertResourceList(object sender, ResourceListConversionArgs args)
        {
            RaiseConvertResourceList(args);
        }

        /// <summary>
        /// Returns null for an ID not in this collection; with duplicate IDs, the child added or
        /// renumbered last wins.
        /// </summary>
        public Task GetTaskById(int id)
        {
            Task task;
            if (internalIDs.TryGetValue(id, out task))
            {
                return task;
            }
            return null;
        }

        /// <summary>
        /// Returns -1 for a task that isn't in this collection.
        /// </summary>
        public int GetIdByTask(Task child)
        {
            int id;
            if (internalIDsByLink.TryGetValue(child, out id))
            {
                return id;
            }
            return -1;
        }

        private void HandleChildPropertyChanged(Task task, PropertyChangedEventArgs e)
        {
            // Start, end and progress changes each queue an update naming the changed task.
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
            {
                UpdateScope.RequestUpdate(this, task);
            }
            if (e.PropertyName == "ProgressPercent")
            {
                UpdateScope.RequestUpdate(this, task);
            }
            // Re-keys both maps when a child's ID changes: a task stored under 5 that becomes 8
            // loses entry 5 and gains 8. This handler is attached only when automatic summary
            // times are on.
            if (e.PropertyName == "ID")
            {
                if (internalIDsByLink.ContainsKey(task))
                {
                    int oldId = internalIDsByLink[task];
                    internalIDs.Remove(oldId);
                    internalIDsByLink.Remove(task);
                }
                internalIDs[task.ID] = task;
                internalIDsByLink[task] = task.ID;
            }
        }

        /// <summary>
        /// Children take this collection's indent level and its parent task.
        /// </summary>
        private void AddTaskImpl(Task task)
        {
            task.ConvertResourceListFromResourceString += new ResourceListConvertHandler(OnChildConvertResourceList);
            task.IndentLevel = IndentLevel;
            if (task != null)
            {
                task.ParentTask = parentTask;
            }
            task.ChildCollectionChanged += new NotifyCollectionChangedEventHandler(HandleChildCollectionChanged);
            internalIDs[task.ID] = task;
            internalIDsByLink[task] = task.ID;
            // With automatic times on, the child is also watched for property and constraint
            // changes. A start earlier than its constraint-adjusted start is moved forward before
            // the update is requested.
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                task.PropertyChanged += new PropertyChangedEventHandler(OnChildPropertyChanged);
                task.AdjustStartTimeForConstraints += new AdjustStartTimeForConstraintsEventHandler(OnChildAdjustStartTimeForConstraints);
                DateTime adjustedStart = task.GetAdjustedStartTime();
                if (task.StartTime < adjustedStart)
                {
                    task.ShiftForwardTo(adjustedStart);
                }
                UpdateScope.RequestUpdate(this, task);
            }
        }

        /// <summary>
        /// Mirrors AddTaskImpl; unsubscribing with a new delegate works because delegates to the
        /// same method on the same object compare equal. The property and constraint handlers are
        /// removed only under the same option that added them.
        /// </summary>
        private void RemoveTaskImpl(Task task)
        {
            task.ConvertResourceListFromResourceString -= new ResourceListConvertHandler(OnChildConvertResourceList);
            if (task != null)
            {
                task.ParentTask = null;
            }
            task.ChildCollectionChanged -= new NotifyCollectionChangedEventHandler(HandleChildCollectionChanged);
            if (internalIDsByLink.ContainsKey(task))
            {
                int oldId = internalIDsByLink[task];
                internalIDs.Remove(oldId);
                internalIDsByLink.Remove(task);
            }
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                task.PropertyChanged -= new PropertyChangedEventHandler(OnChildPropertyChanged);
                task.AdjustStartTimeForConstraints -= new AdjustStartTimeForConstraintsEventHandler(OnChildAdjustStartTimeForConstraints);
                UpdateScope.RequestUpdate(this, null);
            }
        }

        /// <summary>
        /// An empty span: any first child starts at or before MaxValue and ends at or after
        /// MinValue, so the fast path adopts its times.
        /// </summary>
        private System.DateTime StartTimeInternal = DateTime.MaxValue;
        private System.DateTime EndTimeInternal = DateTime.MinValue;

        private Task parentTask;
        private GanttModel model;
        private double progressPercentInternal;

        private int indentLevel;
        /// <summary>
        /// Two maps kept in step, ID to task and task to ID, so the old ID can still be found after
        /// a child's ID changes.
        /// </summary>
        private Dictionary<int, Task> internalIDs;
        private Dictionary<Task, int> internalIDsByLink;

        /// <summary>
        /// Changing the level raises PropertyChanged and copies the new value onto every child.
        /// </summary>
        protected internal int IndentLevel
        {
            get { return indentLevel; }
            set
            {
                if (indentLevel != value)
                {
                    indentLevel = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IndentLevel"));
                    foreach (Task task in this)
                    {
                        task.IndentLevel = value;
                    }
                }
            }
        }
    }
}
