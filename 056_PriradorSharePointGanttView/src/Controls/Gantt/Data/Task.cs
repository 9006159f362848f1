/*
 * Represents one Gantt task as a WPF element that mirrors a bound data-source object in both
 * directions and schedules itself through its GanttModel. Eleven BindingWrapper fields read and
 * write the source's fields, and all of them report into BoundValue_ValueChanged, which sets the
 * matching property. OnPropertyChanged writes property changes back, and two flags keep the two
 * directions from echoing each other. Child tasks live in a TaskCollection whose events bubble up
 * through this task, and summary values are recalculated in PartialUpdate and TotalUpdate. Start
 * times pass through dependency constraints and working-time adjustment before they are stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

using Prirador.SharePoint.GanttView.Controls.Gantt.Core;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
	#region Task
	public class Task : FrameworkElement, INotifyPropertyChanged, IUpdateable
	{
		#region Fields

		private ResourceAssignmentCollection _Assignments;
		private TaskCollection _ChildTasks;
		private Int32 _ID;
		private TimeSpan _Effort;
		private Double _ProgressPercent;
		private string _TaskName;
		private string _Description;
		private Int32 _SortOrder = -1;
		private Int32 _IndentLevel;
		/// <summary>
		/// _OutlineNumber, _Duration and _EndTime are caches where null means recompute on the next
		/// read; OnPropertyChanged clears each one when "SortOrder", "Duration" or "EndTime" is
		/// raised.
		/// </summary>
		private string _OutlineNumber;
		private TimeSpan? _Duration;
		private DateTime? _EndTime;

		/// <summary>
		/// The object that every wrapper reads from and writes to; AddChildTask passes the same
		/// Binding objects over a child's own source object.
		/// </summary>
		private object dataSource;
		private BindingWrapper<Int32> boundID;
		private BindingWrapper<Int32> boundIndentLevel;
		private BindingWrapper<Int32> boundSortOrder;
		private BindingWrapper<String> boundTaskName;
		private BindingWrapper<String> boundDescription;
		private BindingWrapper<String> boundPredecessorIndex;
		private BindingWrapper<String> boundResourceName;
		private BindingWrapper<DateTime> boundStartTime;
		private BindingWrapper<DateTime> boundPreferredStartTime;
		private BindingWrapper<TimeSpan> boundEffort;
		private BindingWrapper<Double> boundProgressPercent;

		// Set while values are pushed to the data source, so that echoes from the source are ignored
		private bool isUpdatingDataSource;
		// Set while values are taken from the data source, so that they are not pushed back
		private bool isUpdatingFromDataSource;

		#endregion

		#region Events

		public event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints;

		public event NotifyCollectionChangedEventHandler ChildCollectionChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		internal event ResourceStringConversionEventHandler ConvertResourceListFromResourceString;

		#endregion

        /// <summary>
        /// Model must be assigned first because CreateChildTaskCollection passes it to the new
        /// TaskCollection. The ID comes from a shared counter, so each task starts with a distinct
        /// ID until a bound ID replaces it through PullBoundID. Bound values are not read here;
        /// AddChildTask pulls them after construction.
        /// </summary>
        internal Task(GanttModel model, object dataSource,
            Binding idBinding, Binding sortOrderBinding, Binding taskNameBinding, Binding indentLevelBinding,
            Binding startTimeBinding, Binding preferredStartTimeBinding, Binding effortBinding,
            Binding predecessorIndexBinding, Binding progressPercentBinding, Binding descriptionBinding, Binding resourceNameBinding)
		{
			Model = model;
            _ID = GanttModel.taskIDCounter++;

			_Assignments = new ResourceAssignmentCollection();
			Properties = new Dictionary<string, object>();
			_ChildTasks = CreateChildTaskCollection();
			_ChildTasks.PropertyChanged += ChildTasks_PropertyChanged;
			_ChildTasks.CollectionChanged += OnCollectionChanged;
			_ChildTasks.ChildCollectionChanged += ChildTasks_ChildCollectionChanged;
			_ChildTasks.AdjustStartTimeForConstraints += OnChildCollectionAdjustStartTimeForConstraints;
			_Assignments.CollectionChanged += Assignments_CollectionChanged;

			//set the pending start time to Today adjusted for model working time
			_StartTime = model.AdjustForWorkingTime(DateTime.Today);

            // by default, we are not indented
            _IndentLevel = -1;
            // The child collection sits one level deeper than this task, so with the default of -1
            // top-level children are at level 0; the IndentLevel setter keeps the two in step
            // later.
            ChildTasks.IndentLevel = _IndentLevel + 1;

			this.dataSource = dataSource;

			// No need to have a different handler for each property
            // So all properties can use the same handle as a means of tracking and notifying the data source
			// of changes
			boundID =                   new BindingWrapper<Int32>(this.dataSource, idBinding);
			boundTaskName =             new BindingWrapper<String>(this.dataSource, taskNameBinding);
			boundSortOrder =            new BindingWrapper<Int32>(this.dataSource, sortOrderBinding);
			boundIndentLevel =          new BindingWrapper<Int32>(this.dataSource, indentLevelBinding);
			boundStartTime =            new BindingWrapper<DateTime>(this.dataSource, startTimeBinding);
            boundPreferredStartTime =   new BindingWrapper<DateTime>(this.dataSource, preferredStartTimeBinding);
			boundEffort =               new BindingWrapper<TimeSpan>(this.dataSource, effortBinding);
			boundPredecessorIndex =     new BindingWrapper<String>(this.dataSource, predecessorIndexBinding);
			boundProgressPercent =      new BindingWrapper<Double>(this.dataSource, progressPercentBinding);
			boundDescription =          new BindingWrapper<String>(this.dataSource, descriptionBinding);
            boundResourceName =         new BindingWrapper<String>(this.dataSource, resourceNameBinding);

			// One handler serves all wrappers and tells them apart by comparing the sender with
			// each field.
			boundID.ValueChanged += BoundValue_ValueChanged;
			boundTaskName.ValueChanged += BoundValue_ValueChanged;
			boundSortOrder.ValueChanged += BoundValue_ValueChanged;
			boundIndentLevel.ValueChanged += BoundValue_ValueChanged;
			boundStartTime.ValueChanged += BoundValue_ValueChanged;
			boundPreferredStartTime.ValueChanged += BoundValue_ValueChanged;
			boundEffort.ValueChanged += BoundValue_ValueChanged;
			boundProgressPercent.ValueChanged += BoundValue_ValueChanged;
			boundPredecessorIndex.ValueChanged += BoundValue_ValueChanged;
			boundDescription.ValueChanged += BoundValue_ValueChanged;
            boundResourceName.ValueChanged += BoundValue_ValueChanged;

            // Resource conversion requests from descendants are re-raised from this task, so a
            // handler on the top task serves the whole subtree.
            ChildTasks.ConvertResourceListFromResourceString += this.ChildTasks_ConvertResourceListFromResourceString;
		}

        #region Properties
        // Description and scheduling
        public string TaskName
		{
			get { return _TaskName; }

			set
			{
				if (_TaskName != value)
				{
					_TaskName = value;
					OnPropertyChanged("TaskName");
				}
			}
		}

		public ResourceAssignmentCollection Assignments
		{
			get { return _Assignments; }
		}

		public TaskCollection ChildTasks
		{
			get { return _ChildTasks; }
		}

		public object DataSource { get { return dataSource; } }

		public string Description
		{
			get { return _Description; }

			set
			{
				if (_Description != value)
				{
					_Description = value;
					OnPropertyChanged("Description");
				}
			}
		}

		public TimeSpan Duration
		{
			get
			{
                // Perf optimization, calculating Duration is relatively costly
                // Duration is cached since it is currently only dependent on
                // EndTime (which is also cached).
                //
                if (_Duration == null)
                    _Duration = Model.GetActualDuration(this);

				return _Duration.Value;
			}

			set
			{
				// Reading Duration here fills the cache. The setter stores no duration: it
				// converts the value to effort, and the Effort setter clears the caches through
				// its notifications.
				if (Duration != value)
				{
					// Modifying Effort will also modify Duration, after recalculation, and trigger
					// the OnPropertyChanged event for Duration
					//
					Effort = Model.CalculateEffortBasedOnDuration(value, this);
				}
			}
		}

		public TimeSpan Effort
		{
			get { return _Effort; }

			set
			{
				if (Effort != value)
				{
					// Duration and EndTime are raised so their caches are dropped and recomputed
					// from the new effort on the next read.
					_Effort = value;
					OnPropertyChanged("Effort");
                    // Changes in Effort affect EndTime (which is dependent on StartTime+Duration)
					OnPropertyChanged("Duration");
					OnPropertyChanged("EndTime");
				}
			}
		}

		public DateTime EndTime
		{
			get
            {
                // Perf optimization, calculating EndTime is relatively costly
                // EndTime is cached since it is currently only dependent on
                // StartTime & Duration (both of which are also cached).
                //
                if (_EndTime == null)
                    _EndTime = Model.GetActualEndTime(StartTime, Duration);

                return _EndTime.Value;
			}

			set
			{
				// An end earlier than StartTime is ignored without error. Otherwise the end
				// becomes a working-time duration and then effort, so only Effort is actually
				// stored.
				if (EndTime != value && value >= StartTime)
				{
					// Modifying EndTime will also modify Duration, after recalculation, and trigger
					// the OnPropertyChanged event for Duration and EndTime
					//
					Duration = Model.GetActualDuration(StartTime, value);
				}
			}
		}

		public Int32 ID
		{
			get { return _ID; }

			set
			{
				if (_ID != value)
				{
                    _ID = value;
                    OnPropertyChanged("ID");
                }
			}
		}

		private GanttModel _Model;
		public GanttModel Model
		{
			get { return _Model; }
			set { _Model = value; }
		}

		private Task parentTask;
		public Task ParentTask
		{
			get { return parentTask; }
			set { parentTask = value; }
		}

		private string _PredecessorIndexString;
		public string PredecessorIndexString
		{
            get { return _PredecessorIndexString; }

			internal set
			{
				if (_PredecessorIndexString != value)
				{
					_PredecessorIndexString = value;
					OnPropertyChanged("PredecessorIndexString");
				}
			}
		}

		private DateTime _PreferredStartTime = Task.GetDefaultPreferredStartTime();
		public DateTime PreferredStartTime
		{
			get
			{
				return _PreferredStartTime;
			}
			set
			{
				if (PreferredStartTime != value)
				{
					_PreferredStartTime = value;
					OnPropertyChanged("PreferredStartTime");
				}
			}
		}

		public DateTime ProgressEndTime
		{
			// Progress is measured against effort, counted as working time from the start: at 25
			// percent of 8 hours of effort the result is 120 working minutes after StartTime.
			get { return Model.GetActualEndTime(StartTime, TimeSpan.FromMinutes(ProgressPercent / 100 * Effort.TotalMinutes)); }
		}

		public Double ProgressPercent
		{
			get { return _ProgressPercent; }

			set
			{
				if (ProgressPercent != value)
				{
					// The range is checked only when the value differs; an out-of-range bound
					// value also throws when it arrives through BoundValue_ValueChanged.
					if (value < 0 || value > 100)
						throw new ArgumentException(string.Format("Specified value for ProgressPercent ({0}) is out of valid range, please specify a value between 0 and 100.", value));

					_ProgressPercent = value;
					OnPropertyChanged("ProgressPercent");
				}
			}
		}

		public IDictionary<string, Object> Properties { get; private set; }

		public Int32 SortOrder
		{
			get { return _SortOrder; }

			set
			{
				if (_SortOrder != value)
				{
					_SortOrder = value;
					OnPropertyChanged("SortOrder");
					// SortOrder will need to recalculate.
					OnPropertyChanged("OutlineNumber");
				}
			}
		}

		protected internal Int32 IndentLevel
		{
            get { return _IndentLevel; }

            set
			{
				if (IndentLevel != value)
				{
					_IndentLevel = value;
					OnPropertyChanged("IndentLevel");
                    // Keeps the child collection one level deeper than this task.
                    ChildTasks.IndentLevel = value + 1;
				}
			}
		}

		private DateTime _StartTime = DateTime.MinValue;
		public DateTime StartTime
		{
			get { return _StartTime; }

			set
			{
				if (StartTime != value)
				{
					// The proposed start is first moved by predecessor constraints and handlers,
					// then snapped to working time. The second comparison skips the notification
					// when the adjusted value equals the current start, for example when a
					// requested time outside working hours snaps back to the existing start.
					AdjustStartTimeEventArgs args = new AdjustStartTimeEventArgs(this, value);
					OnAdjustStartTimeForConstraints(args);
					value = args.StartTime;
					value = Model.AdjustForWorkingTime(value);
					if (StartTime != value)
					{
						_StartTime = value;
                        using (new AutoDelayingModelUpdate())
						{
							// EndTime is raised first so its cache is cleared before StartTime
							// listeners read EndTime.
							OnPropertyChanged("EndTime");
						    OnPropertyChanged("StartTime");
						}
					}
				}
			}
		}

        public string OutlineNumber
        {
            get
            {
                // Computed lazily from the task's position; the cache is dropped when SortOrder
                // changes.
                if (_OutlineNumber == null)
                    _OutlineNumber = GetActualOutlineNumber();

                return _OutlineNumber;
            }

            set
            {
                if (_OutlineNumber != value)
                {
                    _OutlineNumber = value;
                    OnPropertyChanged("OutlineNumber");
                }
            }
        }
        #endregion

        #region Methods

		internal static DateTime GetDefaultPreferredStartTime()
		{
			return DateTime.Today;
		}

		protected TaskCollection CreateChildTaskCollection()
		{
			return new TaskCollection(this, Model);
		}

		internal Task AddChildTask(object childDataSource)
		{
			// The child reuses this task's Binding objects over its own data source. Its ID is
			// pulled before it joins ChildTasks and the other bound values only after, so those
			// values arrive while the task is already a member.
			Task task = new Task(Model, childDataSource,
				boundID.Binding, boundSortOrder.Binding, boundTaskName.Binding, boundIndentLevel.Binding,
				boundStartTime.Binding, boundPreferredStartTime.Binding, boundEffort.Binding,
				boundPredecessorIndex.Binding, boundProgressPercent.Binding, boundDescription.Binding, boundResourceName.Binding);
			task.PullBoundID();
			ChildTasks.Add(task);
			task.PullBoundValues();
			return task;
		}

		internal DateTime GetConstrainedStartTime()
		{
			// Runs the same constraint pass as the StartTime setter on the current start without
			// storing the result; with constraints turned off it returns StartTime unchanged.
			AdjustStartTimeEventArgs e = new AdjustStartTimeEventArgs(this, StartTime);
			OnAdjustStartTimeForConstraints(e);
			return e.StartTime;
		}

		// Returns true if shifting this task (and the tasks depending on it) by the given amount
		// would reach the given limit or the limit recorded for any of the affected tasks.
		internal bool WouldShiftReachLimit(DateTime limit, TimeSpan shift, IDictionary<Task, DateTime> taskLimits)
		{
			// Without a model nothing is checked and false is returned.
			if (Model != null)
			{
				Task[] allTasks = Model.AllTasks;
				WorkTimeSchedule schedule = Model.WorkTimeSchedule;
				// The shift counts working time when a schedule exists; with no schedule, an end
				// at 15:00 shifted by 3 hours gives 18:00, which reaches a 17:00 limit.
				DateTime shiftedEnd = schedule == null
					? EndTime + shift
					: new TimeIntervalCollection(schedule.GetWorkingIntervalsAfter(EndTime, shift)).Finish;

				if (shiftedEnd >= limit)
					return true;

				DateTime taskLimit;
				if (taskLimits != null && taskLimits.TryGetValue(this, out taskLimit) && shiftedEnd >= taskLimit)
					return true;

				// Leaf tasks follow dependencies; summary tasks only test their children, after
				// their own shifted end was tested above.
				if (ChildTasks.Count == 0)
				{
					// Walks up through the ancestors so that links drawn from a summary task also
					// count for its leaves; each step scans every task in the model for
					// predecessor links starting at current.
					for (Task current = this; current != null; current = current.ParentTask)
					{
						foreach (Task successor in allTasks)
						{
							foreach (Dependency dependency in Model.Dependencies.GetPredecessors(successor))
							{
								if (dependency.From == current)
								{
									// Only finish-to-start and start-to-start links propagate;
									// other dependency types end the search along that link. The
									// shifted value is this leaf's own start or end, even when the
									// link starts at an ancestor.
									if (dependency.Type == DependencyType.FinishToStart || dependency.Type == DependencyType.StartToStart)
									{
										// A successor whose start the shifted end (or shifted start,
										// for start-to-start) plus lag stays before is not pushed, so
										// the recursion stops along that branch.
										DateTime shiftedFrom = dependency.Type == DependencyType.StartToStart
											? (schedule == null
												? StartTime + shift
												: new TimeIntervalCollection(schedule.GetWorkingIntervalsAfter(StartTime, shift)).Finish)
											: shiftedEnd;
										if (AddWorkingTime(shiftedFrom, dependency.Lag, schedule) >= successor.StartTime
											&& successor.WouldShiftReachLimit(limit, shift, taskLimits))
											return true;
									}
								}
							}
						}
					}
				}
				else
				{
					foreach (Task child in ChildTasks)
					{
						// The first child found to reach a limit settles the answer.
						if (child.WouldShiftReachLimit(limit, shift, taskLimits))
							return true;
					}
				}
			}

			return false;
		}

		private DateTime AddWorkingTime(DateTime start, TimeSpan offset, WorkTimeSchedule schedule)
		{
			// Without a schedule the lag is plain clock time: 15:00 plus a 2-hour lag gives 17:00,
			// and a negative lag subtracts.
			if (schedule == null)
				return start + offset;

			// A negative lag is counted backward through working intervals, so the earliest of them
			// starts the result. Both results are then snapped onto working time.
			if (offset >= TimeSpan.Zero)
			{
				DateTime finish = new TimeIntervalCollection(schedule.GetWorkingIntervalsAfter(start, offset)).Finish;
				return schedule.AdjustForWorkingTime(finish);
			}

			DateTime earlierStart = new TimeIntervalCollection(schedule.GetWorkingIntervalsBefore(start, -offset)).Start;
			return schedule.AdjustForWorkingTime(earlierStart);
		}

		public virtual void OnAddedPredecessorDependency(Dependency dependency)
		{
			// Only dependencies that end at this task are tracked; their later property changes
			// rebuild the predecessor string through Predecessor_PropertyChanged.
			if (dependency.To == this)
			{
				dependency.PropertyChanged += Predecessor_PropertyChanged;
				UpdatePredecessorIndexString();
			}
		}

		public virtual void OnRemovedPredecessorDependency(Dependency dependency)
		{
			// Unsubscribes without checking To, which is harmless in .NET when the handler was
			// never added; the string is then rebuilt from the model's current predecessor list.
			dependency.PropertyChanged -= Predecessor_PropertyChanged;
			UpdatePredecessorIndexString();
		}

		private void UpdatePredecessorIndexString()
		{
			// The setter pushes the new string to the bound predecessor field unless the change
			// came from the data source.
			string indexString = GanttModel.FormatPredecessorIndexString(Model.Dependencies.GetPredecessors(this));
			PredecessorIndexString = indexString;
		}

		private void Predecessor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdatePredecessorIndexString();
		}

		private void OnAdjustStartTimeForConstraints(AdjustStartTimeEventArgs e)
		{
			// Nothing changes when constraints are off, or when the task has progress and
			// in-progress tasks may not move.
			if (Model.EnforceDependencyConstraints)
			{
				if (Model.CanShiftInProgressTasks || ProgressPercent <= 0)
				{
					// Keeps the latest of the proposed start and every predecessor's earliest
					// start, so this step only moves a start later: a proposed 09:00 with
					// predecessors allowing 10:00 and 13:00 gives 13:00.
					DateTime earliest = e.StartTime;
					foreach (Dependency dependency in Model.Dependencies.GetPredecessors(this))
					{
						DateTime constrained = dependency.GetEarliestStartTime();
						if (constrained > earliest)
							earliest = constrained;
					}

					e.StartTime = earliest;
					// External handlers see the constrained value and may change it again; they
					// are reached only when both checks above pass.
					if (AdjustStartTimeForConstraints != null)
						AdjustStartTimeForConstraints(this, e);
				}
			}
		}

		private void OnChildCollectionAdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs e)
		{
			// Constraint requests from the child collection are answered with this task's own
			// constraints and handlers.
			OnAdjustStartTimeForConstraints(e);
		}

		protected void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			if (ChildCollectionChanged != null)
				ChildCollectionChanged(sender, args);
		}

		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnChildCollectionChanged(this, e);
			// When the last child is removed the task stops being a summary, so the model
			// reschedules it from its preferred start.
			if (e.Action == NotifyCollectionChangedAction.Remove && ChildTasks.Count == 0)
				Model.RescheduleTask(this, PreferredStartTime);
		}

		private void ChildTasks_ChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Events from a nested collection are re-raised with this task as sender; a Task
			// sender from deeper levels passes through unchanged.
			if (sender is TaskCollection)
				sender = this;

			OnChildCollectionChanged(sender, e);
		}

		private void ChildTasks_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Child scheduling or progress changes request a deferred update with a null tag,
			// which PartialUpdate handles with TotalUpdate; each request depends on the matching
			// auto-calculate option.
			if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime" || e.PropertyName == "Effort")
			{
				if (Model.AutoCalculateSummaryTaskTimes)
					AutoDelayingModelUpdate.RequestUpdate(this, null);
			}

			if (e.PropertyName == "ProgressPercent" && Model.AutoCalculateSummaryTaskProgress)
				AutoDelayingModelUpdate.RequestUpdate(this, null);
		}

		private void Assignments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Any change that carries items, or a reset, requests an update tagged so that
			// PartialUpdate pushes the resource string and refreshes EndTime.
			if (e.NewItems != null || e.OldItems != null || e.Action == NotifyCollectionChangedAction.Reset)
				AutoDelayingModelUpdate.RequestUpdate(this, "AssignmentsCollectionChanged");
		}

		private void RaisePropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		protected void OnPropertyChanged(string name)
		{
			// Caches are cleared before any listener runs, so handlers reading EndTime, Duration
			// or OutlineNumber get recomputed values.
			if (name == "EndTime")
				_EndTime = null;

			if (name == "Duration")
				_Duration = null;

			if (name == "SortOrder")
				_OutlineNumber = null;

			// Changes that came from the data source are not written back; for the others the flag
			// makes BoundValue_ValueChanged ignore the wrapper's echo. Names without a case, such
			// as Duration or EndTime, are never written to the source.
			if (!isUpdatingFromDataSource)
			{
				try
				{
					isUpdatingDataSource = true;
					switch (name)
					{
						case "TaskName":
							boundTaskName.Value = TaskName;
							break;
						case "IndentLevel":
							boundIndentLevel.Value = IndentLevel;
							break;
						case "StartTime":
							boundStartTime.Value = StartTime;
							break;
						case "PreferredStartTime":
							boundPreferredStartTime.Value = PreferredStartTime;
							break;
						case "Effort":
							boundEffort.Value = Effort;
							break;
						case "ProgressPercent":
							boundProgressPercent.Value = ProgressPercent;
							break;
						case "Description":
							boundDescription.Value = Description;
							break;
						case "ID":
							boundID.Value = ID;
							break;
						case "SortOrder":
							boundSortOrder.Value = SortOrder;
							break;
						case "PredecessorIndexString":
							boundPredecessorIndex.Value = PredecessorIndexString;
							break;
						case "Assignments":
							// Assignments have no single bound value; they are converted to a
							// resource string first.
							UpdateResourceNameFromAssignments();
							break;
					}
				}
				finally
				{
					isUpdatingDataSource = false;
				}
			}

			RaisePropertyChanged(name);
		}

		private void BoundValue_ValueChanged(object sender, EventArgs e)
		{
			// An echo of a write made by OnPropertyChanged; applying it would feed the value back
			// into the source.
			if (isUpdatingDataSource)
				return;

			try
			{
				// While this is set, the property setters below do not push their values back to
				// the source.
				isUpdatingFromDataSource = true;
				if (sender == boundID)
				{
					ID = boundID.Value;
				}
				else if (sender == boundSortOrder)
				{
					SortOrder = boundSortOrder.Value;
				}
				else if (sender == boundTaskName)
				{
					TaskName = boundTaskName.Value;
				}
				else if (sender == boundStartTime)
				{
					// With empty dates hidden, an unset start (DateTime.MinValue) becomes today,
					// and the preferred start is left alone in that case.
					if (!Model.DataSourceConfig.ShowEmptyDateTask && boundStartTime.Value == DateTime.MinValue)
					{
						StartTime = GetDefaultPreferredStartTime();
					}
					else
					{
						StartTime = boundStartTime.Value;
						// Without a separate preferred-start binding, the bound start doubles as
						// the preferred start.
						if (!boundPreferredStartTime.IsBound)
							PreferredStartTime = StartTime;
					}
				}
				else if (sender == boundPreferredStartTime)
				{
					if (!Model.DataSourceConfig.ShowEmptyDateTask && boundPreferredStartTime.Value == DateTime.MinValue)
						PreferredStartTime = GetDefaultPreferredStartTime();
					else
						PreferredStartTime = boundPreferredStartTime.Value;
				}
				else if (sender == boundIndentLevel)
				{
					IndentLevel = boundIndentLevel.Value;
				}
				else if (sender == boundProgressPercent)
				{
					ProgressPercent = boundProgressPercent.Value;
				}
				else if (sender == boundEffort)
				{
					Effort = boundEffort.Value;
				}
				else if (sender == boundDescription)
				{
					Description = boundDescription.Value;
				}
				else if (sender == boundPredecessorIndex)
				{
					PredecessorIndexString = boundPredecessorIndex.Value;
				}
				else if (sender == boundResourceName)
				{
					// The resource string replaces the whole assignment list.
					UpdateAssignmentsFromResourceName(boundResourceName.Value);
				}
			}
			finally
			{
				isUpdatingFromDataSource = false;
			}
		}

		internal void PullBoundID()
		{
			// Reads the bound ID on demand by calling the change handler as if the wrapper had
			// fired.
			if (boundID.IsBound)
				BoundValue_ValueChanged(boundID, EventArgs.Empty);
		}

		internal void PullBoundValues()
		{
			// StartTime is pulled before PreferredStartTime so that a bound preferred start
			// replaces the copy the start handler makes; unbound fields keep their defaults. The
			// ID is left to PullBoundID.
			if (boundSortOrder.IsBound)
				BoundValue_ValueChanged(boundSortOrder, EventArgs.Empty);
			if (boundTaskName.IsBound)
				BoundValue_ValueChanged(boundTaskName, EventArgs.Empty);
			if (boundDescription.IsBound)
				BoundValue_ValueChanged(boundDescription, EventArgs.Empty);
			if (boundStartTime.IsBound)
				BoundValue_ValueChanged(boundStartTime, EventArgs.Empty);
			if (boundPreferredStartTime.IsBound)
				BoundValue_ValueChanged(boundPreferredStartTime, EventArgs.Empty);
			if (boundEffort.IsBound)
				BoundValue_ValueChanged(boundEffort, EventArgs.Empty);
			if (boundIndentLevel.IsBound)
				BoundValue_ValueChanged(boundIndentLevel, EventArgs.Empty);
			if (boundProgressPercent.IsBound)
				BoundValue_ValueChanged(boundProgressPercent, EventArgs.Empty);
			if (boundPredecessorIndex.IsBound)
				BoundValue_ValueChanged(boundPredecessorIndex, EventArgs.Empty);
			if (boundResourceName.IsBound)
				BoundValue_ValueChanged(boundResourceName, EventArgs.Empty);
		}

		private void UpdateResourceNameFromAssignments()
		{
			// With no assignments an empty string is written without asking any converter.
			if (Assignments.Count == 0)
			{
				boundResourceName.Value = string.Empty;
				return;
			}

			// Here the assignments are filled in and the string is read back from ResourceString;
			// UpdateAssignmentsFromResourceName converts the other way, passing false.
			ResourceStringConversionEventArgs args = new ResourceStringConversionEventArgs(string.Empty, true);
			foreach (ResourceAssignment assignment in Assignments)
				args.Assignments.Add(assignment);

			OnConvertResourceListFromResourceString(args);
			boundResourceName.Value = args.ResourceString;
		}

		private void UpdateAssignmentsFromResourceName(string resourceString)
		{
			// A null or empty string clears the list without any conversion.
			if (string.IsNullOrEmpty(resourceString))
			{
				Assignments.Clear();
				return;
			}

			ResourceStringConversionEventArgs args = new ResourceStringConversionEventArgs(resourceString, false);
			OnConvertResourceListFromResourceString(args);
			// Clearing happens after conversion, so a converter that throws leaves the old
			// assignments; each Clear and Add raises Assignments_CollectionChanged.
			Assignments.Clear();
			foreach (ResourceAssignment assignment in args.Assignments)
				Assignments.Add(assignment);
		}

		internal void OnConvertResourceListFromResourceString(ResourceStringConversionEventArgs args)
		{
			// With no handler attached the args come back unchanged.
			if (ConvertResourceListFromResourceString != null)
				ConvertResourceListFromResourceString(this, args);
		}

		private void ChildTasks_ConvertResourceListFromResourceString(object sender, ResourceStringConversionEventArgs args)
		{
			OnConvertResourceListFromResourceString(args);
		}

		internal string GetActualOutlineNumber()
		{
			// Builds a dotted path from positions: a task at index 0 under a parent numbered "2"
			// gets "2.1", and a top-level task at index 2 gets "3". A task not found in its list
			// gets an empty string, and the parent's number comes from the parent's own cache.
			string prefix = string.Empty;
			int index = -1;
			if (ParentTask != null)
			{
				prefix = ParentTask.OutlineNumber + ".";
				index = ParentTask.ChildTasks.IndexOf(this);
			}
			else
			{
				index = Model.Tasks.IndexOf(this);
			}

			if (index != -1)
				return prefix + (index + 1).ToString();

			return string.Empty;
		}

		public void PartialUpdate(object tag)
		{
			// Any other tag, including null, recomputes the summary values through TotalUpdate.
			if ((string) tag == "AssignmentsCollectionChanged")
			{
				OnPropertyChanged("Assignments");
				OnPropertyChanged("EndTime");
			}

			else TotalUpdate();
		}

		internal void ShiftForwardTo(DateTime target)
		{
			// Only forward moves are allowed; a target before the current start throws.
			if (StartTime > target)
				throw new Exception("Shifting task and children backward is not allowed in BaseTask.ShiftForwardTo.");

			// If this task has children, then shift them instead of self
			//
			if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
			{
                using (new AutoDelayingModelUpdate())
				{
					foreach (Task task in ChildTasks)
					{
						if (task.StartTime < target)
							task.ShiftForwardTo(target);
					}
				}
			}
			else
			{
				// The target goes through the model's adjustment with a zero duration, then
				// through the StartTime setter, which applies constraints and working time again.
				var actualtarget = Model.AdjustTimeSoonerAsNecessary(target, TimeSpan.Zero);
				this.StartTime = actualtarget;
			}
		}

		public override string ToString()
		{
			// Effort is shown in hours, so 90 minutes appears as 1.5.
			return string.Format("{0}; {1}/{2}hrs; ChildCount: {3} ",
				TaskName, StartTime.ToShortDateString(), Effort.TotalHours, ChildTasks.Count);
		}

		public void TotalUpdate()
		{
			// Start is set before end so the EndTime setter compares against the new start; the
			// end is stored as effort through Duration, and a child end earlier than the new start
			// is ignored.
			if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
			{
				StartTime = ChildTasks.StartTime;
				EndTime = ChildTasks.EndTime;
			}

			// Progress is copied from the child collection only when that option is on.
			if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskProgress)
				ProgressPercent = ChildTasks.ProgressPercent;
		}
        #endregion
    }
    #endregion
}
