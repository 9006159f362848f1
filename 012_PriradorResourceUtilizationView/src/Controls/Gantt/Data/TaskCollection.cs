/*
 * Keeps the child tasks of one parent task (the parent may be null) as an observable list and
 * derives summary values from them: the earliest start, the latest end and a duration-weighted
 * progress percentage. OnCollectionChanged hooks each added task and unhooks each removed one. An
 * added task gets this collection's indent level and parent, and when the model auto-calculates
 * summary times its property and constraint events are watched too. Watched time and progress
 * changes go to UpdateScope.ChildTask_TimeChanged with this collection. The IRefreshable members
 * then either widen the range incrementally or recalculate everything and queue the parent's
 * intervals for redrawing. Child events are re-raised from this collection, and ID changes keep
 * two lookup dictionaries in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt.Data
{
    /// <summary>
    /// Collection with gantt tasks
    /// </summary>
    public class TaskCollection : ObservableCollection<Task>, IRefreshable
    {
        #region Private members

        private Task fParentTask;
        private GanttModel fModel;
        /// <summary>
        /// Sentinels for an empty range. Starting at MaxValue and MinValue means the first child
        /// compared in UpdateParent always moves both bounds outward.
        /// </summary>
        private DateTime fStartTime = DateTime.MaxValue;
        private DateTime fEndTime = DateTime.MinValue;
        private double fProgressPercent = 0;
        private AdjustStartTimeForConstraintsEventHandler fStartTimeOfChildChangedEvent;
        private NotifyCollectionChangedEventHandler fChildCollectionChangedEvent;
        private PropertyChangedEventHandler fPropertyChangedEvent;
        /// <summary>
        /// Paired maps written only when a child raises a PropertyChanged for "ID" (see
        /// ChildTask_StartTimeChanged). GetTaskById and GetIdByTask read them.
        /// </summary>
        private Dictionary<int, Task> tasksLookupById;
        private Dictionary<Task, int> tasksLookupByTask;

        private int fIndentLevel;

        #endregion

        #region Events

        internal event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints
        {
            // Lock-free subscription. It reads the current delegate, builds a combined one and
            // swaps it in only if the field still holds what was read. If another thread changed
            // the field meanwhile, CompareExchange returns that newer value and the loop retries
            // with it.
            add
            {
                AdjustStartTimeForConstraintsEventHandler origEvent;
                AdjustStartTimeForConstraintsEventHandler newEvent = this.fStartTimeOfChildChangedEvent;
                do
                {
                    origEvent = newEvent;
                    AdjustStartTimeForConstraintsEventHandler combinedEvent = (AdjustStartTimeForConstraintsEventHandler)System.Delegate.Combine(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<AdjustStartTimeForConstraintsEventHandler>(ref this.fStartTimeOfChildChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
            // Mirror of add using Delegate.Remove. Removing a handler that was never added leaves
            // the list unchanged.
            remove
            {
                AdjustStartTimeForConstraintsEventHandler origEvent;
                AdjustStartTimeForConstraintsEventHandler newEvent = this.fStartTimeOfChildChangedEvent;
                do
                {
                    origEvent = newEvent;
                    AdjustStartTimeForConstraintsEventHandler combinedEvent = (AdjustStartTimeForConstraintsEventHandler)System.Delegate.Remove(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<AdjustStartTimeForConstraintsEventHandler>(ref this.fStartTimeOfChildChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
        }

        /// <summary>
        /// Occures after child collection was changed
        /// </summary>
        public event NotifyCollectionChangedEventHandler ChildCollectionChanged
        {
            // Same compare-and-swap loop as AdjustStartTimeForConstraints, so concurrent
            // subscriptions are not lost.
            add
            {
                NotifyCollectionChangedEventHandler origEvent;
                NotifyCollectionChangedEventHandler newEvent = this.fChildCollectionChangedEvent;
                do
                {
                    origEvent = newEvent;
                    NotifyCollectionChangedEventHandler combinedEvent = (NotifyCollectionChangedEventHandler)System.Delegate.Combine(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref this.fChildCollectionChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
            remove
            {
                NotifyCollectionChangedEventHandler origEvent;
                NotifyCollectionChangedEventHandler newEvent = this.fChildCollectionChangedEvent;
                do
                {
                    origEvent = newEvent;
                    NotifyCollectionChangedEventHandler combinedEvent = (NotifyCollectionChangedEventHandler)System.Delegate.Remove(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref this.fChildCollectionChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
        }

        /// <summary>
        /// Occures when some property of childen was changed
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged
        {
            // Hides the base collection's PropertyChanged with its own handler list.
            // OnPropertyChanged raises this list first and then the base event, so both sets of
            // subscribers are notified.
            add
            {
                PropertyChangedEventHandler origEvent;
                PropertyChangedEventHandler newEvent = this.fPropertyChangedEvent;
                do
                {
                    origEvent = newEvent;
                    PropertyChangedEventHandler combinedEvent = (PropertyChangedEventHandler)System.Delegate.Combine(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.fPropertyChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
            remove
            {
                PropertyChangedEventHandler origEvent;
                PropertyChangedEventHandler newEvent = this.fPropertyChangedEvent;
                do
                {
                    origEvent = newEvent;
                    PropertyChangedEventHandler combinedEvent = (PropertyChangedEventHandler)System.Delegate.Remove(origEvent, value);
                    newEvent = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.fPropertyChangedEvent, combinedEvent, origEvent);
                }
                while (origEvent != newEvent);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// parentTask may be null, in which case RegisterForVisualization does nothing. The model
        /// is consulted on every change to decide whether summary times and progress are calculated
        /// at all.
        /// </summary>
        public TaskCollection(Task parentTask, GanttModel model)
            : base()
        {
            fParentTask = parentTask;
            fModel = model;
            tasksLookupById = new Dictionary<int, Task>();
            tasksLookupByTask = new Dictionary<Task, int>();
        }

        #endregion

        #region methods 

        /// <summary>
        /// Refresh time in manager because his which fit this time's range were changed
        /// </summary>
        private void UpdateParent(Task child)
        {
            // Incremental update for one changed child. Example: the range is 08:00–17:00 and a
            // child now spans 07:00–18:00, so the bounds are only pushed out to 07:00 and 18:00. A
            // child at 09:00–10:00 fails the start test, which sets RefreshTime and recomputes
            // everything, because that child may have defined a bound that must now shrink.
            bool RefreshTime = false;
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                //optimized code change only when current time range fit min and max time in tasks collection
                if (child.StartTime <= this.StartTime)
                {
                    this.StartTime = child.StartTime;
                }
                else
                {
                    RefreshTime = true;
                }

                // The end is only compared when the start test passed. A child ending before the
                // current end also forces the full recalculation.
                if (!RefreshTime && child.EndTime >= this.EndTime)
                {
                    this.EndTime = child.EndTime;
                }
                else
                {
                    RefreshTime = true;
                }

                if (RefreshTime)
                {
                    RecalculateTimes();
                    RecalculateProgress();
                    RegisterForVisualization();
                }
            }

            // Skipped after a full refresh, which already recalculated progress. It is also
            // reached when automatic times are off, since RefreshTime then stays false.
            if (!RefreshTime && Model.AutoCalculateSummaryTaskProgress)
                RecalculateProgress();

            //there can be no child Task instances, but we should update view for empty collection
            if (!RefreshTime && this.Count == 1)
                RegisterForVisualization();
        }

        /// <summary>
        /// Initiates this TaskCollection to be added to the cache update queue
        /// </summary>
        private void RegisterForVisualization()
        {
            // A collection with no parent task is never queued.
            if (fParentTask != null)
                fParentTask.Intervals.RegisterFast(this);
        }

        private void ChildTask_AdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs e)
        {
            FireAdjustStartTimeForConstraints(e);
        }

        private void child_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnChildCollectionChanged(sender, e);
        }

        private void ChildTask_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast with as, so a sender that is not a Task arrives as null.
            this.ChildTask_StartTimeChanged(sender as Task, e);
        }

        protected override void ClearItems()
        {
            // RemoveTask detaches the mode-dependent handlers under the same check AddTask used.
            // Because the children are unhooked here before the base clear, the Reset
            // notification carries no OldItems to process.
            foreach (Task item in this)
            {
                RemoveTask(item);
            }
            // The resulting Reset reaches OnCollectionChanged with Count 0, which restores the
            // StartTime and EndTime sentinels in auto-times mode.
            base.ClearItems();
        }

        private void FireAdjustStartTimeForConstraints(AdjustStartTimeEventArgs e)
        {
            if (fStartTimeOfChildChangedEvent != null)
            {
                // Re-raises a child's constraint request with this collection as sender instead of
                // the child.
                fStartTimeOfChildChangedEvent(this, e);
            }
        }

        protected void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Keeps the original sender and arguments, unlike the other forwarded events, which
            // report this collection as sender.
            if (fChildCollectionChangedEvent != null)
                fChildCollectionChangedEvent(sender, args);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The base notification goes out before any items are hooked or unhooked. Old items
            // are processed before new ones, so a Replace detaches the outgoing task first, and a
            // Move unhooks and then rehooks the same task.
            base.OnCollectionChanged(e);

            if (e.OldItems != null)
            {
                foreach (Task item in e.OldItems)
                {
                    RemoveTask(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (Task item in e.NewItems)
                {
                    AddTask(item);
                }
            }

            // Only a Reset that leaves the collection empty restores the MaxValue and MinValue
            // sentinels, so the next added child defines the range anew.
            if (e.Action == NotifyCollectionChangedAction.Reset && Count == 0)
            {
                //should be reset flags
                if (Model.AutoCalculateSummaryTaskTimes)
                {
                    this.StartTime = DateTime.MaxValue;
                    this.EndTime = DateTime.MinValue;
                }
            }
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This collection's own subscribers get the event first, with this collection as
            // sender, then the base collection's handlers.
            if (fPropertyChangedEvent != null)
                fPropertyChangedEvent(this, e);

            base.OnPropertyChanged(e);
        }

        #endregion

        #region New API 2011 R3

        /// <summary>
        /// Recalculates Progress for the summary task
        /// </summary>
        public void RecalculateProgress()
        {
            // Duration-weighted average. Example: children of 10 h at 50% and 30 h at 100% give 5
            // + 30 = 35 complete hours out of 40, so 35*100/40 = 87.5, which the int cast
            // truncates to 87. A zero total duration gives 0, and an empty collection keeps its
            // previous value.
            if (Model.AutoCalculateSummaryTaskProgress && Count > 0)
            {
                double totalHours = 0;
                double totalCompleteHours = 0;
                foreach (Task child in this)
                {
                    totalHours += child.Duration.TotalHours;
                    totalCompleteHours += (child.Duration.TotalHours * child.ProgressPercent) / 100;
                }
                if (totalHours > 0)
                {
                    ProgressPercent = (int)((totalCompleteHours * 100) / totalHours);
                }
                else
                {
                    ProgressPercent = 0;
                }
            }
        }

        /// <summary>
        /// Recalculates time properties for the summary task
        /// </summary>
        public void RecalculateTimes()
        {
            // Children whose StartTime is DateTime.MinValue are skipped as unscheduled. If every
            // child is skipped, both bounds end up as MinValue rather than the MaxValue start
            // sentinel. An empty collection keeps its previous times.
            if (Model.AutoCalculateSummaryTaskTimes && Count > 0)
            {
                DateTime minDate = DateTime.MaxValue;
                DateTime maxDate = DateTime.MinValue;
                foreach (Task child in this)
                {
                    if (child.StartTime == DateTime.MinValue)
                        continue;
                    if (child.StartTime < minDate)
                        minDate = child.StartTime;
                    if (child.EndTime > maxDate)
                        maxDate = child.EndTime;
                }
                if (minDate == DateTime.MaxValue)
                    minDate = DateTime.MinValue;
                StartTime = minDate;
                EndTime = maxDate;
            }
        }

        /// <summary>
        /// Returns maximal date of the child tasks
        /// </summary>
        public DateTime EndTime
        {
            get { return fEndTime; }
            internal set
            {
                if (fEndTime != value)
                {
                    fEndTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EndTime"));
                }
            }
        }

        private GanttModel Model
        {
            get { return fModel; }
        }

        /// <summary>
        /// Returns minimal date of the child tasks
        /// </summary>
        public DateTime StartTime
        {
            get { return fStartTime; }
            internal set
            {
                // All three summary setters notify only on an actual change, so recalculations
                // that produce the same value raise nothing.
                if (fStartTime != value)
                {
                    fStartTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("StartTime"));
                }
            }
        }

        /// <summary>
        /// Returns overall progress for the summary tasks
        /// </summary>
        public double ProgressPercent
        {
            get { return fProgressPercent; }
            internal set
            {
                if (fProgressPercent != value)
                {
                    fProgressPercent = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ProgressPercent"));
                }
            }
        }

        internal event ConvertResourceListEventHandler ConvertResourceListFromResourceString;

        internal void RaiseConvertResourceListFromResourceString(ConvertResourceListEventArgs e)
        {
            if (ConvertResourceListFromResourceString != null)
                this.ConvertResourceListFromResourceString(this, e);
        }

        /// <summary>
        /// Bubbles a child's resource-string conversion request up with this collection as sender.
        /// </summary>
        private void ChildTask_ConvertResourceListFromResourceString(object sender,
            ConvertResourceListEventArgs e)
        {
            this.RaiseConvertResourceListFromResourceString(e);
        }

        /// <summary>
        /// Returns null for an unknown ID. Entries exist only for children whose ID change was
        /// observed.
        /// </summary>
        public Task GetTaskById(int id)
        {
            Task child;
            if(tasksLookupById.TryGetValue(id, out child))
                return child;
            return null;
        }

        /// <summary>
        /// Returns -1 when the task has no entry.
        /// </summary>
        public int GetIdByTask(Task child)
        {
            int id;
            if(tasksLookupByTask.TryGetValue(child, out id))
                return id;
            return -1;
        }

        /// <summary>
        /// Realize changing of Time and Progress
        /// </summary>
        private void ChildTask_StartTimeChanged(Task sender, PropertyChangedEventArgs e)
        {
            // Time and progress changes both go to the same UpdateScope call, with this collection
            // and the changed child.
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
                UpdateScope.ChildTask_TimeChanged(this, sender);
            if (e.PropertyName == "ProgressPercent")
                UpdateScope.ChildTask_TimeChanged(this, sender);
            if (e.PropertyName == "ID")
            {
                // An ID change drops the child's old pair before storing the new one. Example: ID
                // 5 becoming 7 removes 5→task and task→5, then stores 7→task and task→7. If
                // another task was already stored under 7, the indexer overwrites that entry.
                if (tasksLookupByTask.ContainsKey(sender))
                {
                    var id = tasksLookupByTask[sender];
                    tasksLookupById.Remove(id);
                    tasksLookupByTask.Remove(sender);
                }
                tasksLookupById[sender.ID] = sender;
                tasksLookupByTask[sender] = sender.ID;
            }
        }

        private void AddTask(Task item)
        {
            // Every added task takes this collection's indent level and parent task, and its
            // resource-list and child-collection events are forwarded from here.
            Task task = item;
            task.ConvertResourceListFromResourceString += new ConvertResourceListEventHandler(ChildTask_ConvertResourceListFromResourceString);
            task.IndentLevel = IndentLevel;

            if (task != null)
            {
                task.ParentTask = fParentTask;
            }
            task.ChildCollectionChanged += new NotifyCollectionChangedEventHandler(child_CollectionChanged);
            // Property and constraint events are hooked only when summary times are automatic.
            // RemoveTask checks the same flag to unhook them.
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                task.PropertyChanged += new PropertyChangedEventHandler(ChildTask_PropertyChanged);
                task.AdjustStartTimeForConstraints += new AdjustStartTimeForConstraintsEventHandler(ChildTask_AdjustStartTimeForConstraints);

                // The task is shifted only when it starts earlier than the time
                // GetAdjustedStartTime returns.
                DateTime minStartTime = task.GetAdjustedStartTime();

                if (task.StartTime < minStartTime)
                    task.ShiftForwardTo(minStartTime);

                UpdateScope.ChildTask_TimeChanged(this, task);
            }
        }

        private void RemoveTask(Task item)
        {
            // Delegates are removed by target and method, so these fresh instances match the ones
            // added in AddTask.
            item.ConvertResourceListFromResourceString -= new ConvertResourceListEventHandler(ChildTask_ConvertResourceListFromResourceString);
            if (item != null)
            {
                item.ParentTask = null;
            }
            item.ChildCollectionChanged -= new NotifyCollectionChangedEventHandler(child_CollectionChanged);
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                item.PropertyChanged -= new PropertyChangedEventHandler(ChildTask_PropertyChanged);
                item.AdjustStartTimeForConstraints -= new AdjustStartTimeForConstraintsEventHandler(ChildTask_AdjustStartTimeForConstraints);
                // Passes null rather than the removed task. IRefreshable.PartialUpdate answers any
                // sender that is not a Task with a full TotalUpdate.
                UpdateScope.ChildTask_TimeChanged(this, null);
            }
        }

        protected internal int IndentLevel
        {
            get { return fIndentLevel; }
            // A change is pushed to every current child. Children added later pick it up in
            // AddTask.
            set
            {
                if (fIndentLevel != value)
                {
                    fIndentLevel = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IndentLevel"));
                    foreach (Task task in this)
                    {
                        task.IndentLevel = value;
                    }
                }
            }
        }


        /// <summary>
        /// A Task sender takes the incremental path in UpdateParent. Anything else, null included,
        /// recalculates times and progress from scratch.
        /// </summary>
        void IRefreshable.PartialUpdate(object sender)
        {
            if (sender is Task)
                this.UpdateParent(sender as Task);
            else
                (this as IRefreshable).TotalUpdate();
        }

        void IRefreshable.TotalUpdate()
        {
            // Times and progress are both recomputed from all children before the parent's
            // intervals are queued, so the redraw sees both new values.
            RecalculateTimes();
            RecalculateProgress();
            RegisterForVisualization();
        }

        #endregion
    }
}
