/*
 * Keeps one parent task's children as an observable list and indexes them both ways between task
 * ID and task. Each child's events are hooked up when it joins and released when it leaves. When
 * the model's auto-calculation flags are on, it derives a summary span (earliest start, latest
 * end) and a duration-weighted progress from the children. It does this either one child at a time
 * through PartialUpdate or in full through RecalculateTimes and RecalculateProgress.
 * Resource-conversion, constraint-adjustment and child collection-change events from children are
 * re-raised here, so subscribers only need to listen to this collection.
 */
using System;
using System.Collections.ObjectModel;
using Prirador.SharePoint.GanttView.Controls;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using Prirador.SharePoint.GanttView.Controls.Gantt.Server;
    using Prirador.SharePoint.GanttView.Controls.Utils;

    /// <summary>
    /// IUpdatable gives callers a choice between an incremental update for one child and a full
    /// recalculation.
    /// </summary>
    public class TaskCollection : ObservableCollection<Task>, IUpdatable
    {
        private Task mParent;
        /// <summary>
        /// The start and end fields begin as an empty span (end MinValue, start MaxValue), so in
        /// PartialUpdate the first child's start (&lt;= MaxValue) and end (&gt;= MinValue) always
        /// replace them.
        /// </summary>
        private DateTime mEndTime = DateTime.MinValue;
        private DateTime mStartTime = DateTime.MaxValue;
        private int mIndentLevel;
        private GanttModel mModel;
        private double mProgress;
        /// <summary>
        /// ID-to-task lookup, kept in step with mTaskToId by SubscribeTask, DefinedTask and the
        /// ID-change handler; a later child with the same ID replaces the earlier one here.
        /// </summary>
        private Dictionary<int, Task> mTaskDictionary;
        /// <summary>
        /// Reverse lookup holding the ID each child had when last indexed, so that key can still be
        /// removed after the child's ID has changed.
        /// </summary>
        private Dictionary<Task, int> mTaskToId;
        internal event ConvertResourceListFromResourceStringEventHandler ConvertResourceListFromResourceString;
        internal event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints;
        public event NotifyCollectionChangedEventHandler ChildCollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        public TaskCollection(Task parent, GanttModel model)
        {
            mParent = parent;
            mModel = model;
            mTaskDictionary = new Dictionary<int, Task>();
            mTaskToId = new Dictionary<Task, int>();
        }


        internal void OnConvertResourceListFromResourceString(ConvertResourceListFromResourceStringEventArgs args)
        {
            if (ConvertResourceListFromResourceString != null)
            {
                // Raised with this collection as the sender; requests from child tasks reach
                // subscribers through ChildTask_ConvertResourceListFromResourceString.
                ConvertResourceListFromResourceString(this, args);
            }
        }

        private void ChildTask_ConvertResourceListFromResourceString(object sender, ConvertResourceListFromResourceStringEventArgs e)
        {
            OnConvertResourceListFromResourceString(e);
        }

        public Task GetTaskById(int id)
        {
            Task result;
            if (mTaskDictionary.TryGetValue(id, out result))
            {
                return result;
            }
            // Returns null when no child is indexed under this ID.
            return null;
        }

        public int GetIdByTask(Task child)
        {
            int result;
            if (mTaskToId.TryGetValue(child, out result))
            {
                return result;
            }
            // -1 means the task is not indexed as a child of this collection.
            return -1;
        }

        /// <summary>
        /// Runs on every PropertyChanged of a child; it is only attached while
        /// AutoCalculateSummaryTaskTimes is on (see SubscribeTask).
        /// </summary>
        private void UpdateSummaryTaskViewAfterChildChannged(Task element, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
            {
                // Time and progress changes are handed with the changed child to ViewUpdater.
                ViewUpdater.PartialUpdateView(this, element);
            }
            if (e.PropertyName == "ProgressPercent")
            {
                ViewUpdater.PartialUpdateView(this, element);
            }

            if (e.PropertyName == "ID")
            {

                // The old entry is found through mTaskToId, because element.ID already holds the
                // new value.
                if (mTaskToId.ContainsKey(element))
                {
                    int id = mTaskToId[element];
                    mTaskDictionary.Remove(id);
                    mTaskToId.Remove(element);
                }

                mTaskDictionary[element.ID] = element;
                mTaskToId[element] = element.ID;
            }
        }

        /// <summary>
        /// Example: the span is day 5 to day 20, and a child now spanning day 3 to day 22 only
        /// widens it, so StartTime becomes day 3 and EndTime day 22. A child now starting on day 7
        /// may have been the one that defined day 5, so the span cannot be patched and is
        /// recomputed in full.
        /// </summary>
        private void PartialUpdate(Task child)
        {
            bool fallback = false;
            if (Model.AutoCalculateSummaryTaskTimes)
            {
                if (child.StartTime <= StartTime)
                {
                    StartTime = child.StartTime;
                }
                else
                {
                    // We cannot improve time, so recalculate time for the whole collection.
                    fallback = true;
                }

                if (!fallback)
                {
                    if (child.EndTime >= EndTime)
                    {
                        EndTime = child.EndTime;
                    }
                    else
                    {
                        // We cannot improve time, so recalculate time for the whole collection.
                        fallback = true;
                    }
                }

                // The fallback also recomputes progress, which is why the progress step below is
                // skipped when fallback is set.
                if (fallback)
                {
                    RecalculateTimes();
                    RecalculateProgress();
                }
            }

            // Both when Model.AutoCalculateSummaryTaskTimes true and false.
            if (!fallback && Model.AutoCalculateSummaryTaskProgress)
            {
                RecalculateProgress();
            }
        }

        private void ChildTask_AdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs e)
        {
            OnAdjustTaskTimeOnAdd(e);
        }

        /// <summary>
        /// Passes the original sender through unchanged, unlike the resource-conversion forwarder,
        /// which substitutes this collection.
        /// </summary>
        private void TaskCollection_ChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnChildCollectionChanged(sender, e);
        }

        private void TaskCollection_ChildTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateSummaryTaskViewAfterChildChannged(sender as Task, e);
        }

        /// <summary>
        /// ClearItems raises a Reset, which carries no OldItems. Without this loop the handlers on
        /// the removed children would stay attached. DefinedTask detaches the mode-dependent
        /// handlers under the same check SubscribeTask used.
        /// </summary>
        protected override void ClearItems()
        {
            // Unsubscribe times updater event created by api only
            foreach (Task item in this)
            {
                DefinedTask(item);
            }

            base.ClearItems();
        }

        private void OnAdjustTaskTimeOnAdd(AdjustStartTimeEventArgs e)
        {
            if (AdjustStartTimeForConstraints != null)
            {
                AdjustStartTimeForConstraints(this, e);
            }
        }

        protected void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (ChildCollectionChanged != null)
                ChildCollectionChanged(sender, args);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // The base raises CollectionChanged before children are rewired, so subscribers see
            // the change while removed children still carry this collection's parent.
            base.OnCollectionChanged(e);
            // Replace supplies both OldItems and NewItems, so the old child is released before the
            // new one is attached; Reset carries no OldItems and is covered by ClearItems.
            if (e.OldItems != null)
            {
                foreach (Task item in e.OldItems)
                {
                    // Unsubscribe times updater event created by api only
                    DefinedTask(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (Task item in e.NewItems)
                {
                    SubscribeTask(item);
                }
            }

            // RecalculateTimes and RecalculateProgress do nothing when Count is 0, so the empty
            // span sentinels and zero progress are restored here.
            if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset) && Count == 0)
            {
                if (Model.AutoCalculateSummaryTaskTimes)
                {
                    StartTime = DateTime.MaxValue;
                    EndTime = DateTime.MinValue;
                }
                if (Model.AutoCalculateSummaryTaskProgress)
                {
                    ProgressPercent = 0;
                }
            }
        }


        /// <summary>
        /// The public PropertyChanged declared here is a separate event from the base class's
        /// protected one, and raising both lets subscribers of either hear every change.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }

            base.OnPropertyChanged(e);
        }

        #region IUpdatable Members

        /// <summary>
        /// A Task argument takes the incremental path; anything else, including null, forces a full
        /// recalculation.
        /// </summary>
        void IUpdatable.PartialUpdate(object o)
        {
            if (o is Task)
            {
                PartialUpdate(o as Task);
            }
            else
            {
                (this as IUpdatable).TotalUpdate();
            }
        }

        void IUpdatable.TotalUpdate()
        {
            RecalculateTimes();
            RecalculateProgress();
        }

        #endregion

        /// <summary>
        /// Computes a duration-weighted average of child progress, truncated to a whole number.
        /// Example: a 10-hour child at 50% and a 30-hour child at 100% give 5 + 30 = 35 of 40
        /// hours, which is 87.5 and is stored as 87.
        /// </summary>
        public void RecalculateProgress()
        {
            if (Model.AutoCalculateSummaryTaskProgress && this.Count > 0)
            {
                double totalLength = 0;
                double completedLength = 0;

                // Count total duration
                foreach (Task item in this)
                {
                    totalLength += item.Duration.TotalHours;
                    completedLength += item.Duration.TotalHours * item.ProgressPercent / 100;
                }

                // If every child has zero duration, dividing would fail, so progress is set to 0.
                if (totalLength > 0)
                {
                    ProgressPercent = (int)(completedLength * 100 / totalLength);
                }
                else
                {
                    ProgressPercent = 0;
                }
            }
        }

        public void RecalculateTimes()
        {
            if (Model.AutoCalculateSummaryTaskTimes && this.Count > 0)
            {
                var newStartDateTime = DateTime.MaxValue;
                var newEndDateTime = DateTime.MinValue;
                foreach (Task item in this)
                {
                    // Children whose StartTime is MinValue count as unscheduled and are ignored
                    // for both start and end.
                    if (item.StartTime != DateTime.MinValue)
                    {
                        if (item.StartTime < newStartDateTime)
                        {
                            newStartDateTime = item.StartTime;
                        }
                        if (item.EndTime > newEndDateTime)
                        {
                            newEndDateTime = item.EndTime;
                        }
                    }
                }

                // With no scheduled child, the start becomes MinValue and the end stays MinValue.
                if (newStartDateTime == DateTime.MaxValue) // All tasks were not track time.
                {
                    newStartDateTime = DateTime.MinValue;
                }

                StartTime = newStartDateTime;
                EndTime = newEndDateTime;
            }
        }

        public DateTime EndTime
        {
            get
            {
                return mEndTime;
            }
            internal set
            {
                // No event fires when the value is unchanged, so recalculating to the same span
                // notifies nobody; StartTime and ProgressPercent behave the same way.
                if (mEndTime != value)
                {
                    mEndTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EndTime"));
                }
            }
        }

        private GanttModel Model
        {
            get { return mModel; }
        }

        public DateTime StartTime
        {
            get
            {
                return mStartTime;
            }
            internal set
            {
                if (mStartTime != value)
                {
                    mStartTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("StartTime"));
                }
            }
        }

        public double ProgressPercent
        {
            get
            {
                return mProgress;
            }
            internal set
            {
                if (mProgress != value)
                {
                    mProgress = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ProgressPercent"));
                }
            }
        }



        /// <summary>
        /// Attaches a new child, which takes this collection's indent level and parent and is
        /// indexed under its current ID. Time and constraint handlers are only attached while
        /// AutoCalculateSummaryTaskTimes is on.
        /// </summary>
        private void SubscribeTask(Task child)
        {
            var childtask = child as Task;
            // Subscribe times updater event created by api only
            childtask.ConvertResourceListFromResourceString += ChildTask_ConvertResourceListFromResourceString;
            childtask.IndentLevel = IndentLevel;
            if (childtask != null)
            {
                childtask.ParentTask = mParent;
            }
            childtask.ChildCollectionChanged += TaskCollection_ChildCollectionChanged;
            mTaskDictionary[childtask.ID] = childtask;
            mTaskToId[childtask] = childtask.ID;

            if (Model.AutoCalculateSummaryTaskTimes)
            {
                childtask.PropertyChanged += TaskCollection_ChildTaskPropertyChanged;
                childtask.AdjustStartTimeForConstraints += ChildTask_AdjustStartTimeForConstraints;

                // Auto set correct start time
                DateTime startTimeConstraints = childtask.GetStartTimeFromConstraints();
                // A child starting before the earliest start its constraints allow is moved
                // forward to that start through SetStartTimeWithoutAdjustConstraints.
                if (childtask.StartTime < startTimeConstraints)
                {
                    childtask.SetStartTimeWithoutAdjustConstraints(startTimeConstraints);
                }

                // The collection and the new child go to ViewUpdater only after the child's start
                // is settled.
                ViewUpdater.PartialUpdateView(this, childtask);
            }
        }

        /// <summary>
        /// Reverses SubscribeTask: it clears the parent link, detaches the forwarded events and
        /// drops the ID entries, using the ID stored in mTaskToId rather than the child's current
        /// one.
        /// </summary>
        private void DefinedTask(Task child)
        {
            // Unsubscribe times updater event created by api only
            child.ConvertResourceListFromResourceString -= ChildTask_ConvertResourceListFromResourceString;
            if (child != null)
            {
                child.ParentTask = null;
            }
            child.ChildCollectionChanged -= TaskCollection_ChildCollectionChanged;

            int oldId;
            if (mTaskToId.TryGetValue(child, out oldId))
            {
                mTaskDictionary.Remove(oldId);
                mTaskToId.Remove(child);
            }

            if (Model.AutoCalculateSummaryTaskTimes)
            {
                child.PropertyChanged -= TaskCollection_ChildTaskPropertyChanged;
                child.AdjustStartTimeForConstraints -= ChildTask_AdjustStartTimeForConstraints;

                // null is passed because the removed child no longer belongs here; if this reaches
                // IUpdatable.PartialUpdate, a non-Task argument means a full recalculation.
                ViewUpdater.PartialUpdateView(this, null);
            }
        }

        protected internal int IndentLevel
        {
            get
            {
                return mIndentLevel;
            }
            set
            {
                if (mIndentLevel != value)
                {
                    mIndentLevel = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IndentLevel"));
                    // Every current child takes the new level, and children added later get it in
                    // SubscribeTask.
                    foreach (var item in this)
                    {
                        item.IndentLevel = value;
                    }
                }
            }
        }
    }
}
