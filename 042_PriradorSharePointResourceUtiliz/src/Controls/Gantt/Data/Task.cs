/*
 * Task keeps a Gantt task in two-way sync with an arbitrary data object through eleven
 * BindableValue wrappers. Values read from the source flow through
 * OnDataBindingHelper_ValueChanged into the typed properties. Property setters report through
 * OnPropertyChanged, which writes the value back to the matching binding and then raises
 * PropertyChanged. Two flags stop a change from bouncing back and forth between the task and its
 * source. Events from the child TaskCollection and the assignments bubble up and request summary
 * recalculation, which comes back through PartialUpdate and TotalUpdate. Every StartTime change
 * first passes dependency constraints and is then snapped to working time by the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    /// <summary>
    /// Represents an activity that is performed as part of project work.
    /// </summary>
    public class Task : FrameworkElement, INotifyPropertyChanged, IBindableItem
    {
        /// <summary>
        /// The order of steps matters here. Model is set first because CreateChildTaskCollection
        /// and AdjustToWorkTime read it. ValueChanged handlers are attached only after each
        /// BindableValue is built, so values present in the source at construction reach the task
        /// only when RefreshIdBinding or RefreshBindings is called.
        /// </summary>
        internal Task(GanttModel model, object dataSource, System.Windows.Data.Binding bindingID, System.Windows.Data.Binding bindingSortOrder, System.Windows.Data.Binding bindingTaskName, System.Windows.Data.Binding bindingIndentLevel, System.Windows.Data.Binding bindingStartTime, System.Windows.Data.Binding bindingPreferredStartTime, System.Windows.Data.Binding bindingEffort, System.Windows.Data.Binding bindingPredecessors, System.Windows.Data.Binding bindingProgressPercent, System.Windows.Data.Binding bindingDescription, System.Windows.Data.Binding bindingResources)
        {
            this.Model = model;
            // Post-increments the shared counter on GanttModel, so each new task gets a distinct
            // default id until an active ID binding replaces it.
            fID = GanttModel.initialTaskIndex++;
            fAssignmentsInternal = new ResourceAssignmentCollection();
            fProperties = new Dictionary<string, object>();
            fChildTaskCollection = CreateChildTaskCollection();
            fChildTaskCollection.PropertyChanged += new PropertyChangedEventHandler(fChildTaskCollection_PropertyChanged);
            fChildTaskCollection.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(fChildTaskCollection_CollectionChanged);
            fChildTaskCollection.ChildCollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(fChildTaskCollection_ChildCollectionChanged);
            fChildTaskCollection.AdjustStartTimeForConstraints += new AdjustStartTimeForConstraintsEventHandler(fChildTaskCollection_AdjustStartTimeForConstraints);
            fAssignmentsInternal.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(fAssignments_CollectionChanged);
            // Replaces the MinValue field initializer with today, snapped to working time by the
            // model, so a task with no start binding still starts inside working hours.
            fStartTimeInternal = model.AdjustToWorkTime(System.DateTime.Today);
            // Starts at -1 so that a first assignment of 0 counts as a change and pushes 1 down to
            // the child collection.
            indentLevel = -1;
            this.fDataSource = dataSource;
            fIDBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <int>(fDataSource, bindingID);
            fTaskNameBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <string>(fDataSource, bindingTaskName);
            fSortOrderBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <int>(fDataSource, bindingSortOrder);
            fIndentBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <int>(fDataSource, bindingIndentLevel);
            fStartTimeBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <System.DateTime>(fDataSource, bindingStartTime);
            fPreferredStartTimeBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <System.DateTime>(fDataSource, bindingPreferredStartTime);
            fEffortBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <System.TimeSpan>(fDataSource, bindingEffort);
            fPredecessorsBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <string>(fDataSource, bindingPredecessors);
            fProgressPercentBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <double>(fDataSource, bindingProgressPercent);
            fDescriptionBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <string>(fDataSource, bindingDescription);
            fResourcesBinding = new Prirador.SharePoint.ResourceUtilizationView.Controls.Utils.BindableValue <string>(fDataSource, bindingResources);
            fIDBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fTaskNameBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fSortOrderBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fIndentBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fStartTimeBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fPreferredStartTimeBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fEffortBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fPredecessorsBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fProgressPercentBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fDescriptionBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            fResourcesBinding.ValueChanged += new EventHandler(OnDataBindingHelper_ValueChanged);
            // Conversion requests raised by child tasks are re-raised on this task, so one handler
            // on the root task serves the whole tree.
            ChildTasks.ConvertResourceListFromResourceString += new ResourceListConvertHandler(OnChildTasks_ConvertResourceListFromResourceString);
            fIntervalsInternal = new TaskIntervalCollection();
        }

        /// <summary>
        /// Any add, remove or reset on this collection requests a deferred
        /// "AssignmentsCollectionChanged" update, which later rewrites the resource string.
        /// </summary>
        private ResourceAssignmentCollection fAssignmentsInternal;
        /// <summary>
        /// Created and owned by this task; its property, collection, child-collection and
        /// constraint events are all wired in the constructor.
        /// </summary>
        private TaskCollection fChildTaskCollection;
        private TaskIntervalCollection fIntervalsInternal;
        private string fTaskName;
        private string fDescription;
        private System.TimeSpan fEffort;
        /// <summary>
        /// Object that every binding of this task reads from and writes to; child tasks reuse the
        /// same Binding definitions against their own objects.
        /// </summary>
        private object fDataSource;

        /// <summary>
        /// Updates the resource string in the data source from the task assignments.
        /// </summary>
        private void SetResourceStringFromTaskAssignments()
        {
            // With no assignments the string is cleared directly and no conversion event is
            // raised.
            if (Assignments.Count == 0)
            {
                fResourcesBinding.Value = string.Empty;
                return;
            }

            // The second argument is true here and false in SetTaskAssignmentsFromResourceString,
            // which tells the handler which direction the conversion runs.
            var info = new ResourceListConversionArgs(string.Empty, true);
            foreach (var ra in Assignments)
            {
                info.ResourceAssignments.Add(ra);
            }

            // The string written back is whatever the handler left in info.ResourceString; with no
            // handler attached, nothing fills it in.
            RaiseConvertResourceList(info);
            fResourcesBinding.Value = info.ResourceString;
        }

        /// <summary>
        /// Raises the ConvertResourceListFromResourceString event.
        /// </summary>
        /// <param name="args"></param>
        internal void RaiseConvertResourceList(ResourceListConversionArgs args)
        {
            // For a child task, the subscriber is its parent through
            // OnChildTasks_ConvertResourceListFromResourceString, so the request climbs until a
            // task with an outside handler is reached.
            if (ConvertResourceListFromResourceString != null)
            {
                ConvertResourceListFromResourceString(this, args);
            }
        }

        /// <summary>
        /// Converts the resource string to task assignments.
        /// </summary>
        /// <param name="value"></param>
        private void SetTaskAssignmentsFromResourceString(string value)
        {
			// A null or empty resource string clears all assignments without raising the
			// conversion event.
			if (string.IsNullOrEmpty(value))
			{
			    Assignments.Clear();
			    return;
			}
			var info = new ResourceListConversionArgs(value, false);
        	RaiseConvertResourceList(info);
            // Clear and each Add raise CollectionChanged, and each of those requests an
            // assignments update through fAssignments_CollectionChanged.
            Assignments.Clear();
            foreach (var a in info.ResourceAssignments)
            {
                Assignments.Add(a);
            }
        }

        void OnChildTasks_ConvertResourceListFromResourceString(object sender, ResourceListConversionArgs e)
        {
            RaiseConvertResourceList(e);
        }

        /// <summary>
        /// Ignored while fIsUpdatingDataSource is set, meaning the change was caused by this task
        /// writing the binding in OnPropertyChanged. Setting fIsUpdatingFromDataSource makes the
        /// property setters below skip writing the value back to the source.
        /// </summary>
        void OnDataBindingHelper_ValueChanged(object sender, EventArgs e)
        {
            if (!fIsUpdatingDataSource)
            {
                try
                {
                    fIsUpdatingFromDataSource = true;

                    if (sender == fIDBinding)
                    {
                        this.ID = fIDBinding.Value;
                    }
                    else if (sender == fSortOrderBinding)
                    {
                        this.SortOrder = fSortOrderBinding.Value;
                    }
                    else if (sender == fTaskNameBinding)
                    {
                        this.TaskName = fTaskNameBinding.Value;
                    }
                    else if (sender == fStartTimeBinding)
                    {
                        // DateTime.MinValue is treated as "no date in the source" and falls back
                        // to today, passed through the StartTime setter's constraints and
                        // snapping.
                        if (fStartTimeBinding.Value == DateTime.MinValue)
                            this.StartTime = Task.GetToday();
                        else
                        {
                            this.StartTime = fStartTimeBinding.Value;
                            // Without a preferred-start binding, the preferred start follows the
                            // start time. It takes the value after constraint adjustment and
                            // work-time snapping, not the raw source value.
                            if (!fPreferredStartTimeBinding.HasActiveBinding)
                                this.PreferredStartTime = this.StartTime;
                        }
                    }
                    else if (sender == fPreferredStartTimeBinding)
                    {
                        if (fPreferredStartTimeBinding.Value == DateTime.MinValue)
                            this.PreferredStartTime = Task.GetToday();
                        else
                            this.PreferredStartTime = fPreferredStartTimeBinding.Value;
                    }
                    else if (sender == fIndentBinding)
                    {
                        this.IndentLevel = fIndentBinding.Value;
                    }
                    else if (sender == fProgressPercentBinding)
                    {
                        this.ProgressPercent = fProgressPercentBinding.Value;
                    }
                    else if (sender == fEffortBinding)
                    {
                        this.Effort = (System.TimeSpan)fEffortBinding.Value;
                    }
                    else if (sender == fDescriptionBinding)
                    {
                        this.Description = fDescriptionBinding.Value;
                    }
                    else if (sender == fPredecessorsBinding)
                    {
                        // Only the string is stored; dependencies are not rebuilt from it here.
                        this.PredecessorIndexString = fPredecessorsBinding.Value;
                    }
                    else if (sender == fResourcesBinding)
                    {
                        // Resources arrive as a string and are turned into assignments through the
                        // conversion event.
                        this.SetTaskAssignmentsFromResourceString(fResourcesBinding.Value);
                    }
                }
                finally
                {
                    // Reset in finally so that a throwing setter does not leave write-back
                    // disabled. For example, a ProgressPercent of 150 throws ArgumentException.
                    fIsUpdatingFromDataSource = false;
                }
            }
        }

        /// <summary>
        /// Kept separate from RefreshBindings so that AddChildTask can read the child's ID before
        /// the child is added to ChildTasks.
        /// </summary>
        internal void RefreshIdBinding()
        {
            if (fIDBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fIDBinding, EventArgs.Empty);
        }

        /// <summary>
        /// Pulls the current value of each active binding; inactive ones are skipped and keep their
        /// defaults. StartTime is pulled before PreferredStartTime, so when both are bound the
        /// preferred value from the source is the one that remains.
        /// </summary>
        internal void RefreshBindings()
        {
            if (fSortOrderBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fSortOrderBinding, EventArgs.Empty);

            if (fTaskNameBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fTaskNameBinding, EventArgs.Empty);

            if (fDescriptionBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fDescriptionBinding, EventArgs.Empty);

            if (fStartTimeBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fStartTimeBinding, EventArgs.Empty);

            if (fPreferredStartTimeBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fPreferredStartTimeBinding, EventArgs.Empty);

            if (fEffortBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fEffortBinding, EventArgs.Empty);

            if (fIndentBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fIndentBinding, EventArgs.Empty);

            if (fProgressPercentBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fProgressPercentBinding, EventArgs.Empty);

            if (fPredecessorsBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fPredecessorsBinding, EventArgs.Empty);

            if (fResourcesBinding.HasActiveBinding)
                OnDataBindingHelper_ValueChanged(fResourcesBinding, EventArgs.Empty);
        }

        /// <summary>
        /// Passes this task as owner together with Model, so Model must already be set when this
        /// runs.
        /// </summary>
        protected TaskCollection CreateChildTaskCollection()
        {
            return new TaskCollection(this, Model);
        }

        /// <summary>
        /// The child reuses this task's Binding definitions against its own data object. Its ID is
        /// pulled before it joins ChildTasks, and the remaining values after, so their change
        /// events are raised while the collection already holds the child.
        /// </summary>
        internal Task AddChildTask(object dataSourceForSubTask)
        {
            Task childTask = new Task(this.Model, dataSourceForSubTask, fIDBinding.SourceBinding, fSortOrderBinding.SourceBinding, fTaskNameBinding.SourceBinding, fIndentBinding.SourceBinding, fStartTimeBinding.SourceBinding, fPreferredStartTimeBinding.SourceBinding, fEffortBinding.SourceBinding, fPredecessorsBinding.SourceBinding, fProgressPercentBinding.SourceBinding, fDescriptionBinding.SourceBinding, fResourcesBinding.SourceBinding);
            childTask.RefreshIdBinding();
            ChildTasks.Add(childTask);
            childTask.RefreshBindings();

            return childTask;
        }

        private DateTime fStartTimeInternal = System.DateTime.MinValue;
        /// <summary>
        /// Defaults to today at midnight, without the work-time snapping that StartTime gets in the
        /// constructor.
        /// </summary>
        private DateTime fPreferredStartTime = Task.GetToday();

        /// <summary>
        /// True while OnPropertyChanged writes a binding; makes OnDataBindingHelper_ValueChanged
        /// ignore the echo.
        /// </summary>
        private bool fIsUpdatingDataSource = false;
        /// <summary>
        /// True while a source value is being applied; makes OnPropertyChanged skip writing back to
        /// the source.
        /// </summary>
        private bool fIsUpdatingFromDataSource = false;

        private int indentLevel;
        /// <summary>
        /// Setting a new level also sets the child collection's level to one deeper. For example, a
        /// task at 2 puts its children at 3.
        /// </summary>
        protected internal int IndentLevel
        {
            get
            {
                return indentLevel;
            }
            set
            {
                if (indentLevel != value)
                {
                    indentLevel = value;
                    OnPropertyChanged("IndentLevel");

                    this.ChildTasks.IndentLevel = value + 1;
                }
            }
        }

        /// <summary>
        /// Cleared only when "EndTime" is raised through OnPropertyChanged. StartTime and Effort
        /// changes both raise that name.
        /// </summary>
        private System.Nullable<System.DateTime> fEndTimeCache = null;
        /// <summary>
        /// Cleared only when "Duration" is raised. Effort raises it, but StartTime does not.
        /// </summary>
        private System.Nullable<System.TimeSpan> fDurationCache = null;

        /// <summary>
        /// Gets or sets the name of this instance.
        /// </summary>
        /// <value>The name of this instance.</value>
        public string TaskName
        {
            get
            {
                return fTaskName;
            }
            set
            {
                if (fTaskName != value)
                {
                    fTaskName = value;
                    OnPropertyChanged("TaskName");
                }
            }
        }

        /// <summary>
        /// Defines the time intervals for this instance.
        /// </summary>
        /// <value>The intervals for this instance.</value>
        public TaskIntervalCollection Intervals
        {
            get
            {
                return fIntervalsInternal;
            }
        }

        /// <summary>
        /// Gets the collection of resource assignments for a Task.
        /// </summary>
        /// <value>The assignments.</value>
        public ResourceAssignmentCollection Assignments
        {
            get
            {
                return fAssignmentsInternal;
            }
        }

        /// <summary>
        /// Gets the collection of subtasks for a Task.
        /// </summary>
        /// <value>The child tasks.</value>
        public TaskCollection ChildTasks
        {
            get
            {
                return fChildTaskCollection;
            }
        }

        /// <summary>
        /// Gets or sets notes about the work to be completed by the task.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get
            {
                return fDescription;
            }
            set
            {
                if (fDescription != value)
                {
                    fDescription = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Gets or sets the total span of active working time for a task
        /// </summary>
        /// <remarks>
        ///     Note that <see cref="Duration"/> is derived from <see cref="Effort"/>, based upon the resources assigned to the task. <see cref="Duration"/> cannot be explicitly set, <see cref="Effort"/> must be used for this purpose.
        /// </remarks>
        /// <value>The time span between the Task's StartTime and EndTime</value>
        public System.TimeSpan Duration
        {
            // Calculated by Model.GetTaskEffort for this task on first read and then reused until
            // "Duration" is raised.
            get
            {
                if (!fDurationCache.HasValue)
                {
                    fDurationCache = Model.GetTaskEffort(this);
                }
                return fDurationCache.Value;
            }
            set
            {
                // Compares against the computed Duration and stores the result as Effort via
                // Model.ApplyTaskLag. The Effort setter then raises "Duration", which clears this
                // cache.
                if (this.Duration != value)
                {
                    this.Effort = Model.ApplyTaskLag(value, this);
                }
            }
        }

        /// <summary>
        /// Gets or sets the amount of labor required to complete a task.
        /// </summary>
        /// <remarks>
        ///     <see cref="Effort"/> defines the total amount of labor required to complete a task
        /// </remarks>
        /// <value>The effort.</value>
        public System.TimeSpan Effort
        {
            get
            {
                return fEffort;
            }
            set
            {
                // Raises Effort, Duration and EndTime so both caches are cleared and dependent
                // bindings and listeners refresh. Only Effort is written back to the source.
                if (this.Effort != value)
                {
                    fEffort = value;
                    OnPropertyChanged("Effort");
                    OnPropertyChanged("Duration");
                    OnPropertyChanged("EndTime");
                }
            }
        }

        /// <summary>
        /// Gets or sets the time at which work is scheduled to finish.
        /// </summary>
        /// <value>The end time.</value>
        public System.DateTime EndTime
        {
            // End is StartTime plus Duration, added by the model so that its working-time rules
            // apply, and cached until "EndTime" is raised.
            get
            {
                if (!fEndTimeCache.HasValue)
                {
                    fEndTimeCache = Model.AddDurationToDate(StartTime, Duration);
                }
                return fEndTimeCache.Value;
            }
            set
            {
                if (this.EndTime != value)
                {
                    // An end earlier than StartTime is ignored without error. A valid end becomes
                    // a working duration, then through the Duration setter an Effort.
                    if (value >= StartTime)
                    {
                        this.Duration = Model.GetWorkDuration(StartTime, value);
                    }
                }
            }
        }

        /// <summary>
        /// The 0 initializer is always replaced in the constructor by the shared counter.
        /// </summary>
        private int fID = 0;
        /// <summary>
        /// Gets or sets the task id.
        /// </summary>
        /// <value>The id.</value>
        public int ID
        {
            get
            {
                return fID;
            }
            set
            {
                if (fID != value)
                {
                    fID = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        private GanttModel fModel;

        /// <summary>
        /// Gets the model that this Task object is associated with.
        /// </summary>
        /// <value>The model.</value>
        public GanttModel Model
        {
            get
            {
                return fModel;
            }
            set
            {
                fModel = value;
            }
        }

        private Task fParentTask;

        /// <summary>
        /// Gets the parent Task of this instance
        /// </summary>
        /// <value>The parent task.</value>
        public Task ParentTask
        {
            get
            {
                return fParentTask;
            }
            set
            {
                fParentTask = value;
            }
        }

        private string fPredecessors;
        /// <summary>
        /// Gets or sets the predecessor string.
        /// </summary>
        /// <value>The predecessor string.</value>
        public string PredecessorIndexString
        {
            get
            {
                return fPredecessors;
            }
            internal set
            {
                if (fPredecessors != value)
                {
                    fPredecessors = value;
                    OnPropertyChanged("PredecessorIndexString");
                }
            }
        }

        /// <summary>
        /// Gets or sets the date/time that work is scheduled to begin at.
        /// </summary>
        /// <value>The start time.</value>
        public System.DateTime PreferredStartTime
        {
            get
            {
                return fPreferredStartTime;
            }
            set
            {
                if (this.PreferredStartTime != value)
                {
                    fPreferredStartTime = value;
                    OnPropertyChanged("PreferredStartTime");
                }
            }
        }

        /// <summary>
        /// Gets the time at which the specified progress amount is to be achieved.
        /// </summary>
        /// <value>The progress end time.</value>
        public System.DateTime ProgressEndTime
        {
            get
            {
                // Adds the completed share of Effort, not Duration, to StartTime through the
                // model. For example, 25 percent of an 8 hour effort is 0.25 × 480 = 120 minutes.
                return Model.AddDurationToDate(StartTime, System.TimeSpan.FromMinutes(System.Convert.ToDouble(((ProgressPercent / 100) * this.Effort.TotalMinutes))));
            }
        }

        private double fProgressPercent = 0;
        /// <summary>
        /// Gets the progress percent of work completed to date.
        /// </summary>
        /// <value>The progress percnet.</value>
        public double ProgressPercent
        {
            get
            {
                return fProgressPercent;
            }
            set
            {
                if (this.ProgressPercent != value)
                {
                    // 0 and 100 are both accepted. Out-of-range values throw before anything is
                    // stored, so the old value is kept.
                    if (value < 0 || value > 100)
                        throw new System.ArgumentException(string.Format("Specified value for ProgressPercent ({0}) is out of valid range, please specify a value between 0 and 100.", value));

                    fProgressPercent = value;
                    OnPropertyChanged("ProgressPercent");
                }
            }
        }

        private IDictionary<string, object> fProperties;

        /// <summary>
        /// Property Bag object, used to stash misc properties on the Task object
        /// </summary>
        /// <value>The properties.</value>
        public System.Collections.Generic.IDictionary<string, object> Properties
        {
            get
            {
                return fProperties;
            }
        }

        /// <summary>
        /// -1 until a sort order is set by code or by an active binding.
        /// </summary>
        private int fSortOrder = -1;

        /// <summary>
        /// Gets or sets the sort order for a Task
        /// </summary>
        /// <value>The sort order.</value>
        public int SortOrder
        {
            get
            {
                return fSortOrder;
            }
            set
            {
                if (fSortOrder != value)
                {
                    fSortOrder = value;
                    OnPropertyChanged("SortOrder");
                }
            }
        }

        /// <summary>
        /// Gets the date/time that work is scheduled to begin at.
        /// </summary>
        /// <value>The start time.</value>
        public System.DateTime StartTime
        {
            get
            {
                return fStartTimeInternal;
            }
            set
            {
                // A new value first goes through dependency constraints, which can only move it
                // later. It is then snapped to working time and compared again, because snapping
                // may land on the current start, in which case nothing is stored or raised.
                if (StartTime != value)
                {
                    AdjustStartTimeEventArgs args = new AdjustStartTimeEventArgs(this, value);
                    OnAdjustStartTimeForConstraints(args);
                    value = args.StartTime;

                    value = Model.AdjustToWorkTime(value);
                    if (StartTime != value)
                    {
                        fStartTimeInternal = value;
                        // EndTime is raised before StartTime, so the end cache is already cleared
                        // when StartTime listeners run. Both notifications happen inside one
                        // UpdateScope.
                        using (new UpdateScope())
                        {
                            OnPropertyChanged("EndTime");
                            OnPropertyChanged("StartTime");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the model's current predecessor list for this task. Assigning the result
        /// raises PredecessorIndexString, which is written back to the predecessor binding.
        /// </summary>
        private void RebuildPredecessorIndexString()
        {
            string ids = GanttModel.SerializePredecessors(Model.Dependencies.GetPredecessors(this));
            PredecessorIndexString = ids;
        }

        /// <summary>
        /// A child's requested start also passes this task's own predecessor constraints and then
        /// this task's event. The adjustment therefore climbs through every ancestor.
        /// </summary>
        void fChildTaskCollection_AdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs e)
        {
            OnAdjustStartTimeForConstraints(e);
        }

        /// <summary>
        /// Re-raised with this task as sender. When a removal leaves no children, the task's start
        /// goes back to its PreferredStartTime through the model.
        /// </summary>
        void fChildTaskCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnChildCollectionChanged(this, e);
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && this.ChildTasks.Count == 0)
                Model.SetTaskStartTime(this, this.PreferredStartTime);
        }

        /// <summary>
        /// Any property change on a subscribed predecessor dependency, such as its lag or type,
        /// rebuilds the predecessor string.
        /// </summary>
        void OnDependencyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RebuildPredecessorIndexString();
        }

        /// <summary>
        /// Without a calendar this is plain date arithmetic. A zero or positive span walks forward
        /// through working time, and a negative span walks backward. Either way the result is moved
        /// to the next start of working time.
        /// </summary>
        System.DateTime AddTimeSpanForTaskWorkCalendar(System.DateTime value, System.TimeSpan addition, WorkTimeSchedule workCal)
        {
            if (workCal == null)
            {
                return value + addition;
            }
            else
            {
                if (addition >= System.TimeSpan.Zero)
                {
                    TimeIntervalCollection coll = new TimeIntervalCollection(workCal.FromToForwardGetAllWorkingTime(value, addition));
                    System.DateTime endTime = coll.Finish;
                    return workCal.GetNextStartOfWorking(endTime);
                }
                else
                {
                    TimeIntervalCollection coll = new TimeIntervalCollection(workCal.FromToBackGetAllWorkingTime(value, -addition));
                    System.DateTime startTime = coll.Start;
                    return workCal.GetNextStartOfWorking(startTime);
                }
            }
        }

        /// <summary>
        /// Date only, with the time of day at midnight.
        /// </summary>
        internal static System.DateTime GetToday()
        {
            return System.DateTime.Today;
        }

        /// <summary>
        /// Direct TaskCollection senders are replaced by this task; senders from deeper levels pass
        /// through unchanged, so handlers see which task's children changed.
        /// </summary>
        void fChildTaskCollection_ChildCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (sender is TaskCollection)
            {
                sender = this;
            }
            OnChildCollectionChanged(sender, e);
        }

        /// <summary>
        /// Only StartTime, EndTime, Effort and ProgressPercent of a child trigger recalculation,
        /// each only if the matching model switch is on. The null tag makes PartialUpdate treat the
        /// request as a total update.
        /// </summary>
        void fChildTaskCollection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime" || e.PropertyName == "Effort")
            {
                if (Model.AutoCalculateSummaryTaskTimes)
                    UpdateScope.RequestUpdate(this, null);
            }
            if (e.PropertyName == "ProgressPercent")
            {
                if (Model.AutoCalculateSummaryTaskProgress)
                    UpdateScope.RequestUpdate(this, null);
            }
        }

        void fAssignments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove, replace or reset qualifies. A Move with no item lists does not
            // request an update.
            if (e.NewItems != null || e.OldItems != null || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                UpdateScope.RequestUpdate(this, "AssignmentsCollectionChanged");
            }
        }

        /// <summary>
        /// Returns the constrained start without snapping it to working time and without changing
        /// the task.
        /// </summary>
        internal System.DateTime GetAdjustedStartTime()
        {
            AdjustStartTimeEventArgs args = new AdjustStartTimeEventArgs(this, StartTime);
            OnAdjustStartTimeForConstraints(args);
            return args.StartTime;
        }

        /// <summary>
        /// Determines whether delaying the end of this task, or of a task that depends on it, by the given shift reaches the given limit.
        /// </summary>
        internal bool CanFinishWithin(System.DateTime limit, System.TimeSpan shift, IDictionary<Task, System.DateTime> taskLimits)
        {
            // Delays the end by the shift and returns true if it reaches the overall limit or this
            // task's own entry in taskLimits. Otherwise the shift is followed into successors for
            // a leaf task, or into children for a summary task. Example without a calendar: end
            // 10:00 plus a 2 hour shift gives 12:00, which reaches a limit of 11:00.
            if (Model == null)
                return false;

            Task[] allTasks = Model.AllTasks;
            WorkTimeSchedule workCal = Model.WorkTimeSchedule;
            // With a calendar, the shift is counted in working time forward from EndTime.
            System.DateTime shiftedEndTime = workCal == null ? EndTime + shift : new TimeIntervalCollection(workCal.FromToForwardGetAllWorkingTime(EndTime, shift)).Finish;
            if (shiftedEndTime >= limit)
                return true;

            System.DateTime taskLimit;
            // taskLimits may be null, or may lack this task; either way that check is skipped.
            if (taskLimits != null && taskLimits.TryGetValue(this, out taskLimit) && shiftedEndTime >= taskLimit)
                return true;

            if (ChildTasks.Count == 0)
            {
                // This task and each of its ancestors are treated as predecessors, so a dependency
                // drawn from a summary task also carries a delay that starts in one of its leaves.
                for (Task ancestor = this; ancestor != null; ancestor = ancestor.ParentTask)
                {
                    foreach (Task successor in allTasks)
                    {
                        foreach (Dependency dependency in Model.Dependencies.GetPredecessors(successor))
                        {
                            // Only finish-to-start and start-to-start dependencies pass the delay
                            // on; every other type is ignored.
                            if (dependency.From == ancestor && (dependency.Type == DependencyType.FinishToStart || dependency.Type == DependencyType.StartToStart))
                            {
                                // A successor is followed only if the shifted end (or shifted
                                // start, for start-to-start) plus lag reaches its current start; a
                                // successor with enough slack takes up the delay.
                                System.DateTime shiftedFrom = dependency.Type == DependencyType.StartToStart
                                    ? (workCal == null ? StartTime + shift : new TimeIntervalCollection(workCal.FromToForwardGetAllWorkingTime(StartTime, shift)).Finish)
                                    : shiftedEndTime;
                                // Example: shifted end 12:00 plus 1 hour lag gives 13:00; a
                                // successor starting at 14:00 has slack and is not followed. A
                                // successor that is followed is checked with the same full shift.
                                if (AddTimeSpanForTaskWorkCalendar(shiftedFrom, dependency.Lag, workCal) >= successor.StartTime && successor.CanFinishWithin(limit, shift, taskLimits))
                                    return true;
                            }
                        }
                    }
                }
            }
            else
            {
                // A summary task reaches the limit if any child does.
                foreach (Task childTask in ChildTasks)
                {
                    if (childTask.CanFinishWithin(limit, shift, taskLimits))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called when a predecessor dependency is added.
        /// </summary>
        /// <param name="dependency"></param>
        public virtual void OnAddedPredecessorDependency(Dependency dependency)
        {
            // Only dependencies that end at this task are watched, and they rebuild this task's
            // predecessor string.
            if (dependency.To == this)
            {
                dependency.PropertyChanged += new PropertyChangedEventHandler(OnDependencyPropertyChanged);
                RebuildPredecessorIndexString();
            }
        }

        /// <summary>
        /// Called when [adjust start time for constraints].
        /// </summary>
        /// <param name="args">The <see cref="Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.AdjustStartTimeEventArgs"/> instance containing the event data.</param>
        private void OnAdjustStartTimeForConstraints(AdjustStartTimeEventArgs args)
        {
            // Constraints apply only when the model enforces them, and a task already in progress
            // is held unless the model allows shifting such tasks. In those cases args are left
            // unchanged and the event is not raised.
            if (Model.EnforceDependencyConstraints)
            {
                if (Model.CanShiftInProgressTasks || ProgressPercent <= 0)
                {
                    //if task in progress and canShiftInProgressTasks OR task not in progress
                    System.DateTime startTimeToUse = args.StartTime;
                    System.DateTime theDependentTaskFinishTime;

                    foreach (Dependency theDependency in Model.Dependencies.GetPredecessors(this))
                    {
                        // The latest earliest start among all predecessors wins, and the requested
                        // start is never moved earlier.
                        theDependentTaskFinishTime = theDependency.GetEarliestStart();
                        if (theDependentTaskFinishTime > startTimeToUse)
                            startTimeToUse = theDependentTaskFinishTime;
                    }

                    args.StartTime = startTimeToUse;
                    // Raised after this task's own predecessors are applied, so a parent handling
                    // it starts from the already adjusted value.
                    if (AdjustStartTimeForConstraints != null)
                        AdjustStartTimeForConstraints(this, args);
                }
            }
        }

        /// <summary>
        /// Occurs when [adjust start time for constraints].
        /// </summary>
        public event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints;

        /// <summary>
        /// Represents the method that handles the ChildCollectionChanged event on a Task.
        /// </summary>
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler ChildCollectionChanged;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when a resource string and a resource assignment list are converted into each other.
        /// </summary>
        internal event ResourceListConvertHandler ConvertResourceListFromResourceString;

        /// <summary>
        /// Called when [child collection changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        protected void OnChildCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            if (ChildCollectionChanged != null)
            {
                ChildCollectionChanged(sender, args);
            }
        }

        private void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="name">The name.</param>
        protected void OnPropertyChanged(String name)
        {
            // Cache clearing happens first and always, even while a source value is being applied.
            if (name == "EndTime")
                fEndTimeCache = null;
            if (name == "Duration")
                fDurationCache = null;

            if (!fIsUpdatingFromDataSource)
            {
                try
                {
                    // Writing a binding can raise ValueChanged; this flag makes that echo ignored.
                    fIsUpdatingDataSource = true;

                    // Names with no case here, such as EndTime and Duration, are only announced.
                    // "Assignments" rebuilds the resource string rather than copying a value.
                    switch (name)
                    {
                        case "TaskName":
                            fTaskNameBinding.Value = TaskName;
                            break;
                        case "IndentLevel":
                            fIndentBinding.Value = IndentLevel;
                            break;
                        case "StartTime":
                            fStartTimeBinding.Value = StartTime;
                            break;
                        case "PreferredStartTime":
                            fPreferredStartTimeBinding.Value = PreferredStartTime;
                            break;
                        case "Effort":
                            fEffortBinding.Value = Effort;
                            break;
                        case "ProgressPercent":
                            fProgressPercentBinding.Value = ProgressPercent;
                            break;
                        case "Description":
                            fDescriptionBinding.Value = Description;
                            break;
                        case "ID":
                            fIDBinding.Value = ID;
                            break;
                        case "SortOrder":
                            fSortOrderBinding.Value = SortOrder;
                            break;
                        case "PredecessorIndexString":
                            fPredecessorsBinding.Value = PredecessorIndexString;
                            break;
                        case "Assignments":
                            SetResourceStringFromTaskAssignments();
                            break;
                    }
                }
                finally
                {
                    fIsUpdatingDataSource = false;
                }
            }

            // Listeners are notified in every case, including changes that came from the data
            // source.
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// Occurs when a dependency is removed.
        /// </summary>
        /// <param name="dependency"></param>
        public virtual void OnRemovedPredecessorDependency(Dependency dependency)
        {
            // Removes the handler without checking the dependency's target; removing a handler
            // that was never added leaves the event unchanged.
            dependency.PropertyChanged -= new PropertyChangedEventHandler(OnDependencyPropertyChanged);
            RebuildPredecessorIndexString();
        }

        /// <summary>
        /// Handles updates to the Task from a data source object (e.g. an ITask or ITaskAssignment instance)
        /// </summary>
        /// <param name="tag">A value indicating the type of partial update.</param>
        public void PartialUpdate(object tag)
        {
            // tag must be a string or null; anything other than "AssignmentsCollectionChanged",
            // including null, runs a total update.
            if ((String)tag == "AssignmentsCollectionChanged")
            {
                this.OnPropertyChanged("Assignments");
                // Raising EndTime clears the end cache, so the end is computed again with the new
                // assignments.
                this.OnPropertyChanged("EndTime");
            }
            else // total
            {
                TotalUpdate();
            }
        }

        /// <summary>
        /// Shifts the task and all of its children to a start time on or after the specified startTime.
        /// Calling ShiftForwardTo with a startTime prior to the StartTime of the task generates an exception.
        /// </summary>
        /// <param name="startTime">The start time.</param>
        internal void ShiftForwardTo(System.DateTime startTime)
        {
            // A target earlier than the current start throws; an equal target is allowed.
            if (StartTime > startTime)
                throw new System.Exception("Shifting task and children backward is not allowed in BaseTask.ShiftForwardTo.");

            // A summary task with auto-calculated times moves only the children that start before
            // the target, inside one UpdateScope, and its own dates then follow from the
            // children's changes.
            if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
            {
                using (new UpdateScope())
                {
                    foreach (Task childTask in ChildTasks)
                    {
                        if (childTask.StartTime < startTime)
                            childTask.ShiftForwardTo(startTime);
                    }
                }
            }
            else
            {
                // Snaps the target to working time by adding a zero working span. The StartTime
                // setter still applies constraints, so the result may be later than requested.
                System.DateTime snappedStartTime = Model.AddWorkingDuration(startTime, System.TimeSpan.Zero);
                this.StartTime = snappedStartTime;
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString()
        {
            // Produces the name, short start date, effort in hours and child count, for example
            // "Design; <date>/8hrs; ChildCount: 2 ".
            return string.Format("{0}; {1}/{2}hrs; ChildCount: {3} ", this.TaskName, this.StartTime.ToShortDateString(), this.Effort.TotalHours, this.ChildTasks.Count);
        }

        /// <summary>
        /// Called whenever the child tasks change, so that parent task properties are updated.
        /// </summary>
        public void TotalUpdate()
        {
            // Start must be set before end, because the EndTime setter measures the new duration
            // from the current StartTime. If the children's end is earlier than the new start, the
            // end is left unchanged.
            if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
            {
                this.StartTime = this.ChildTasks.StartTime;
                this.EndTime = this.ChildTasks.EndTime;
            }
            if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskProgress)
            {
                // Goes through the range-checked setter, so a value outside 0 to 100 from the
                // children throws.
                this.ProgressPercent = this.ChildTasks.ProgressPercent;
            }
        }

        // bindings of the task properties to the data source
        private BindableValue<int> fIDBinding;
        private BindableValue<string> fTaskNameBinding;
        private BindableValue<int> fSortOrderBinding;
        private BindableValue<int> fIndentBinding;
        /// <summary>
        /// A DateTime.MinValue read from either date binding is treated as "not set" and replaced
        /// by today.
        /// </summary>
        private BindableValue<System.DateTime> fStartTimeBinding;
        private BindableValue<System.DateTime> fPreferredStartTimeBinding;
        private BindableValue<System.TimeSpan> fEffortBinding;
        private BindableValue<string> fPredecessorsBinding;
        private BindableValue<double> fProgressPercentBinding;
        private BindableValue<string> fDescriptionBinding;
        /// <summary>
        /// Holds resources as a single string; the conversion event turns it into assignments and
        /// back.
        /// </summary>
        private BindableValue<string> fResourcesBinding;

        /// <summary>
        /// Gets the underlying data object
        /// </summary>
        /// <value>The data source.</value>
        public object DataSource
        {
            get
            {
                return fDataSource;
            }
        }
    }
}
