/*
 * Represents one schedule task as a WPF element and keeps it in two-way sync with a bound data
 * item. Each bound field is wrapped in a BindingValue; property setters write changes out through
 * OnPropertyChanged, and value changes from the data come back in through bindings_ValueChanged,
 * with two flags stopping each direction from echoing into the other. Duration and EndTime are
 * computed from Effort, StartTime and the model and then cached, and OnPropertyChanged clears
 * these caches. Events from child tasks bubble up to this task: summary recalculation runs through
 * UpdateScope.Refresh and then PartialUpdate or TotalUpdate, and start-time adjustment and
 * resource conversion requests are forwarded to this task's own handlers. Every StartTime
 * assignment first passes through dependency constraints and then through work-time enforcement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt.Data
{
  /// <summary>
  /// A single task in a project schedule.
  /// </summary>
  /// <remarks>
  /// A task may have zero or more subtasks and zero or more predecessors. It also has zero or more resource assignments.
  /// </remarks>
  public class Task : FrameworkElement, INotifyPropertyChanged, IRefreshable
  {
    /// <summary>
    /// Raised by OnAdjustStartTimeForConstraints after predecessor end times are applied, so
    /// subscribers can move the start further; child tasks' requests are forwarded here too.
    /// </summary>
    public event AdjustStartTimeForConstraintsEventHandler AdjustStartTimeForConstraints;
    /// <summary>
    /// Carries changes to child collections upward, with the sender replaced by the owning task
    /// whenever the source is a TaskCollection.
    /// </summary>
    public event NotifyCollectionChangedEventHandler ChildCollectionChanged;
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The constructor replaces this with today's date after work-time enforcement.
    /// </summary>
    private DateTime startTime = DateTime.MinValue;
    private DateTime preferredStartTime = GetToday();
    /// <summary>
    /// Stays -1 until the bound sort order or a caller sets it.
    /// </summary>
    private int sortOrder = -1;
    private TimeSpan effort;
    private double progressPercent;
    /// <summary>
    /// Null means Duration is recomputed from the model on its next read;
    /// OnPropertyChanged("Duration") resets it.
    /// </summary>
    private TimeSpan? cachedDuration = null;
    /// <summary>
    /// Null means EndTime is recomputed from StartTime and Duration on its next read;
    /// OnPropertyChanged("EndTime") resets it.
    /// </summary>
    private DateTime? cachedEndTime = null;
    private string predecessorIndexString;
    private string taskName;
    private string description;
    private ResourceAssignmentCollection assignments;
    private TaskCollection childTasks;
    private TaskIntervalCollection intervals;
    private IDictionary<string, object> properties;
    private int id;
    #region Inialization 
    /// <summary>
    /// Converts between a resource name string and ResourceAssignment objects; callers set the flag
    /// to true for assignments-to-names and false for names-to-assignments. If nothing subscribes,
    /// the args are left unchanged.
    /// </summary>
    internal event ConvertResourceListEventHandler ConvertResourceListFromResourceString;

    /// <summary>
    /// Wraps each binding with the data item in a BindingValue. Model must be assigned before
    /// CreateChildTaskCollection, because that method passes this.Model to the new collection.
    /// </summary>
    internal Task(GanttModel ganttModel, object item, Binding startItemIDBinding, 
                  Binding taskSortOrderBinding, Binding taskNameBinding, Binding indentLevelBinding, 
                  Binding startTimeBinding, Binding endTimeBinding, Binding durationBinding, Binding predecessorBinding,
                  Binding progressBinding, Binding descriptionBinding, Binding resourcesBinding)
    {
      Model = ganttModel;
      // Taken from a shared counter; NotifyIdChanged can later replace it with the bound ID.
      id = GanttModel.NextID++;

      assignments = new ResourceAssignmentCollection();
      properties = new Dictionary<string, object>();
      childTasks = CreateChildTaskCollection();
      childTasks.PropertyChanged += childTasks_PropertyChanged;
      childTasks.CollectionChanged += OnChildTaskCollectionChanged;
      childTasks.ChildCollectionChanged += childTasks_ChildCollectionChanged;
      // A child's start-time request is handled by this task as well, so this task's dependency
      // rules and subscribers also apply to it.
      childTasks.AdjustStartTimeForConstraints += allTasks_AdjustStartTimeForConstraints;
      assignments.CollectionChanged += OnAssignmentCollectionChanged;

      // Assigned to the field directly, so constraints and change notifications are skipped during
      // construction.
      startTime = ganttModel.EnforceWorkTime(DateTime.Today);

      // Starts at -1 so that any bound level of 0 or more differs and goes through the setter,
      // which also sets the children's level.
      fIndentLevel = -1;

      this.dataSource = item;
      this.idValue = new BindingValue<int>(dataSource, startItemIDBinding);
      this.sortOrderValue = new BindingValue<int>(dataSource, taskSortOrderBinding);
      this.taskNameValue = new BindingValue<string>(dataSource, taskNameBinding);
      this.indentLevelValue = new BindingValue<int>(dataSource, indentLevelBinding);
      this.startTimeValue = new BindingValue<DateTime>(dataSource, startTimeBinding);
      // Built from the endTimeBinding argument; AddChildTask passes
      // preferredStartTimeValue.Binding in that position, so children reuse the same binding.
      this.preferredStartTimeValue = new BindingValue<DateTime>(dataSource, endTimeBinding);
      this.durationValue = new BindingValue<TimeSpan>(dataSource, durationBinding);
      this.predecessorValue = new BindingValue<string>(dataSource, predecessorBinding);
      this.progressValue = new BindingValue<double>(dataSource, progressBinding);
      this.descriptionValue = new BindingValue<string>(dataSource, descriptionBinding);
      this.resourcesValue = new BindingValue<string>(dataSource, resourcesBinding);

      // Every wrapper reports to one handler, which chooses the target property by comparing the
      // sender.
      idValue.ValueChanged += bindings_ValueChanged;
      taskNameValue.ValueChanged += bindings_ValueChanged;
      sortOrderValue.ValueChanged += bindings_ValueChanged;
      indentLevelValue.ValueChanged += bindings_ValueChanged;
      startTimeValue.ValueChanged += bindings_ValueChanged;
      preferredStartTimeValue.ValueChanged += bindings_ValueChanged;
      durationValue.ValueChanged += bindings_ValueChanged;
      predecessorValue.ValueChanged += bindings_ValueChanged;
      progressValue.ValueChanged += bindings_ValueChanged;
      descriptionValue.ValueChanged += bindings_ValueChanged;
      resourcesValue.ValueChanged += bindings_ValueChanged;

      // Children raise their conversion requests through this task, so a subscriber on an ancestor
      // serves every task below it in the chain.
      ChildTasks.ConvertResourceListFromResourceString += childTasks_ConvertResourceListFromResourceString;
      
      intervals = new TaskIntervalCollection();
    }

    /// <summary>
    /// Writes the current assignments back to the data item as a names string. An empty list writes
    /// an empty string and does not raise the conversion event.
    /// </summary>
    private void RefreshDataSourceAssignmentList()
    {
      // if no assignments, clear out the resource bindings list and return
      if (Assignments.Count == 0)
      {
        resourcesValue.Value = String.Empty;
        return;
      }

      // Output is filled with the assignments, and the handler is expected to set ResourceNames,
      // which is then stored.
      ConvertResourceListEventArgs pair = new ConvertResourceListEventArgs(String.Empty, true);
      foreach (ResourceAssignment assignment in Assignments)
        pair.Output.Add(assignment);

      ConvertResourceList(pair);
      resourcesValue.Value = pair.ResourceNames;
    }

    internal void ConvertResourceList(ConvertResourceListEventArgs pair)
    {
      if (ConvertResourceListFromResourceString != null)
        ConvertResourceListFromResourceString(this, pair);
    }

    /// <summary>
    /// Applies a names string from the data item to Assignments. A null or empty string just clears
    /// the list.
    /// </summary>
    private void SetBindingAssignmentList(string assignmentList)
    {
      // if no assignments in grid, clear out assignment list and return
      if (String.IsNullOrEmpty(assignmentList))
      {
        Assignments.Clear();
        return;
      }

      ConvertResourceListEventArgs pair = new ConvertResourceListEventArgs(assignmentList, false);
      ConvertResourceList(pair);
      // The clear happens only after conversion, so an exception from a handler leaves the
      // existing assignments in place. Each Clear and Add raises OnAssignmentCollectionChanged.
      Assignments.Clear();
      foreach (ResourceAssignment assignment in pair.Output)
        Assignments.Add(assignment);
    }

    private void childTasks_ConvertResourceListFromResourceString(object sender, ConvertResourceListEventArgs pair)
    {
      ConvertResourceList(pair);
    }

    /// <summary>
    /// Recalculation is requested only for the properties a summary depends on and only when the
    /// matching model flag is on. The null tag makes PartialUpdate fall through to TotalUpdate.
    /// </summary>
    private void childTasks_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "StartTime" ||
          e.PropertyName == "EndTime" ||
          e.PropertyName == "Effort")
      {
        if (Model.AutoCalculateSummaryTaskTimes)
          UpdateScope.Refresh(this, null);
      }

      if (e.PropertyName == "ProgressPercent")
      {
        if (Model.AutoCalculateSummaryTaskProgress)
          UpdateScope.Refresh(this, null);
      }
    }

    /// <summary>
    /// Only the sender of the collection directly below is replaced; events relayed from deeper
    /// levels keep the task sender that a lower level already set.
    /// </summary>
    private void childTasks_ChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      if (sender is TaskCollection)
        sender = this;
      OnChildCollectionChanged(sender, args);
    }

    private void OnAssignmentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Add, Remove, Replace and Move carry item lists, but Reset carries none, so Reset is tested
      // by its action. The tag is the string PartialUpdate checks for.
      if (e.NewItems != null || e.OldItems != null || e.Action == NotifyCollectionChangedAction.Reset)
        UpdateScope.Refresh(this, "AssignmentsCollectionChanged");
    }

    #endregion

    #region Properties

    public TaskIntervalCollection Intervals
    {
      get { return intervals; }
    }

    public ResourceAssignmentCollection Assignments
    {
      get { return assignments; }
    }

    public TaskCollection ChildTasks
    {
      get { return childTasks; }
    }

    public string Description
    {
      get { return description; }
      set
      {
        if (description != value)
        {
          description = value;
          OnPropertyChanged("Description");
        }
      }
    }

    public TimeSpan Duration
    {
      get
      {
        // Duration is derived from effort and assignments and cached;
        // OnPropertyChanged("Duration") clears it, and an assignment change clears it and the end
        // time, since the two caches must be cleared together to stay consistent.
        if (this.cachedDuration == null) this.cachedDuration = this.Model.ConvertEffortToDuration(this);   // NOTE: keep in sync with AssignmentsCollectionChanged
        return this.cachedDuration.Value;
      }
      set
      {
        // Reading Duration here fills the cache before the comparison. The new value is stored as
        // effort, and the Effort setter then clears both caches.
        if (Duration != value)
          Effort = Model.ConvertDurationToEffort(value, this);
      }
    }

    /// <summary>
    /// Effort is the stored quantity, and Duration and EndTime are derived from it. Changing it
    /// raises all three notifications, and those clear both caches.
    /// </summary>
    public TimeSpan Effort
    {
      get { return effort; }
      set
      {
        if (Effort != value)
        {
          effort = value;
          OnPropertyChanged("Effort");
          OnPropertyChanged("Duration");
          OnPropertyChanged("EndTime");
        }
      }
    }

    public DateTime EndTime
    {
      get
      {
        if (this.cachedEndTime == null) this.cachedEndTime = this.Model.CalculateIntervalEnd(this.StartTime, this.Duration);   // NOTE: keep in sync with AssignmentsCollectionChanged
        return this.cachedEndTime.Value;
      }
      set
      {
        // An end before StartTime is ignored. Otherwise the span is turned into a Duration and
        // then into Effort; for example, start 9:00 and end 17:00 becomes the model's work-time
        // difference between the two.
        if (EndTime != value && value >= this.StartTime)
          Duration = Model.GetDifferenceInTimes(StartTime, value);
      }
    }

    public int ID
    {
      get { return id; }
      set
      {
        if (id != value)
        {
          id = value;
          OnPropertyChanged("ID");
        }
      }
    }

    public GanttModel Model { get; set; }

    public Task ParentTask { get; set; }

    /// <summary>
    /// Written only from the dependency list or from the predecessor binding; OnPropertyChanged
    /// then writes it back to the data item.
    /// </summary>
    public string PredecessorIndexString
    {
      get { return predecessorIndexString; }
      internal set
      {
        if (predecessorIndexString != value)
        {
          predecessorIndexString = value;
          this.OnPropertyChanged("PredecessorIndexString");
        }
      }
    }

    public DateTime PreferredStartTime 
    {
      get { return preferredStartTime; }
      set 
      { 
        if (PreferredStartTime != value)
        {
          preferredStartTime = value;
          OnPropertyChanged("PreferredStartTime");
        }
      }
    }

    public DateTime ProgressEndTime
    {
      // Uses Effort rather than Duration. For example, 50% of 8h effort is 240 minutes, laid out
      // from StartTime by the model's interval calculation.
      get { return Model.CalculateIntervalEnd(StartTime, TimeSpan.FromMinutes(((ProgressPercent / 100) * Effort.TotalMinutes))); }
    }

    public double ProgressPercent
    {
      get { return progressPercent; }
      set
      {
        if (ProgressPercent != value)
        {
          // Checked only when the value changes; 0 and 100 are allowed, and a rejected value
          // leaves the field unchanged.
          if (value < 0 || value > 100)
            throw new ArgumentException(String.Format("Specified value for ProgressPercent ({0}) is out of valid range, please specify a value between 0 and 100.", value));

          progressPercent = value;
          OnPropertyChanged("ProgressPercent");
        }
      }
    }

    /// <summary>
    /// A free key/value store that the class itself never reads.
    /// </summary>
    public IDictionary<string, object> Properties
    {
      get { return properties; }
    }

    public int SortOrder
    {
      get { return sortOrder; }
      set
      {
        if (sortOrder != value)
        {
          sortOrder = value;
          OnPropertyChanged("SortOrder");
        }
      }
    }

    public DateTime StartTime
    {
      get { return startTime; }
      set
      {
        if (StartTime != value)
        {
          // Dependency rules may move the requested start later, and subscribers may change it
          // again.
          AdjustStartTimeEventArgs args = new AdjustStartTimeEventArgs(this, value);
          OnAdjustStartTimeForConstraints(args);
          value = args.StartTime;

          // Work time is enforced after the constraints. The second comparison is needed because
          // the adjustments can bring the value back to the current start.
          value = Model.EnforceWorkTime(value);
          if (StartTime != value)
          {
            startTime = value;
            // EndTime is raised first so its cache is cleared before StartTime listeners read it;
            // the UpdateScope groups both notifications.
            using (new UpdateScope())
            {
              OnPropertyChanged("EndTime");
              OnPropertyChanged("StartTime");
            }
          }
        }
      }
    }

    public string TaskName
    {
      get { return taskName; }
      set
      {
        if (taskName != value)
        {
          taskName = value;
          OnPropertyChanged("TaskName");
        }
      }
    }
    #endregion

    /// <summary>
    /// Computes the start the constraints would produce, without assigning it.
    /// </summary>
    internal DateTime GetAdjustedStartTime()
    {
      AdjustStartTimeEventArgs args = new AdjustStartTimeEventArgs(this, StartTime);
      OnAdjustStartTimeForConstraints(args);
      return args.StartTime;
    }

    private void allTasks_AdjustStartTimeForConstraints(object sender, AdjustStartTimeEventArgs e)
    {
      OnAdjustStartTimeForConstraints(e);
    }

    /// <summary>
    /// Subscribes only to dependencies that point at this task, so changes to them keep
    /// PredecessorIndexString current.
    /// </summary>
    public virtual void OnAddedPredecessorDependency(Dependency dependency)
    {
      if (dependency.To == this)
      {
        dependency.PropertyChanged += this.dependency_PropertyChanged;
        this.UpdatePredecessorIndexStringProperty();
      }
    }

    private void dependency_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      this.UpdatePredecessorIndexStringProperty();
    }

    private void UpdatePredecessorIndexStringProperty()
    {
      // Rebuilding the string goes through the setter, which also writes it to the predecessor
      // binding.
      string indexString = GanttModel.ConvertTasksListToString(this.Model.Dependencies.GetPredecessors(this));
      this.PredecessorIndexString = indexString;
    }

    /// <summary>
    /// Without a schedule this is plain addition; for example, 10:00 plus a 2h lag gives 12:00.
    /// With a schedule, a non-negative lag goes through GetBackwardWorkTimeInterval and a negative
    /// lag is negated and sent through GetForwardWorkTimeInterval, and the end is then snapped to
    /// work time.
    /// </summary>
    private DateTime CalculateIntervalEnd(DateTime start, TimeSpan lag, WorkTimeSchedule schedule)
    {
      if (schedule == null)
        return start + lag;
      if (lag >= TimeSpan.Zero)
      {
        DateTime end = new TimeIntervalCollection(schedule.GetBackwardWorkTimeInterval(start, lag)).Finish;
        return schedule.AdjustToWorkTime(end);
      }
      DateTime reverseEnd = new TimeIntervalCollection(schedule.GetForwardWorkTimeInterval(start, -lag)).Finish;
      return schedule.AdjustToWorkTime(reverseEnd);
    }

    /// <summary>
    /// This method determines whether a backwards shift of this task and its
    /// subtasks with respect to the Preferred Start Time would take us beyone the
    /// beginning of time. Returns true if the shift is OK. 
    /// </summary>
    internal bool CanScheduleBy(DateTime earliest, TimeSpan timeDelta, IDictionary<Task, DateTime> preferredStartTimes)
    {
      // Without a model there is nothing to test against.
      if (Model == null)
        return false;
      // Holds every task, because any of them may be a successor of this task or one of its
      // ancestors.
      Task[] tasks = Model.AllTasks;
      WorkTimeSchedule schedule = Model.WorkTimeSchedule;
      // Let's see what this task's end time would be if we do this ...
      DateTime end = schedule != null ? new TimeIntervalCollection(schedule.GetBackwardWorkTimeInterval(EndTime, timeDelta)).Finish : EndTime + timeDelta;
      // If the task ends at or after the earliest time, return true
      if (end >= earliest)
        return true;
      // If the task ends at or after its preferred start time, return true
      DateTime spt;
      // Tasks missing from the dictionary, or a null dictionary, skip this test.
      if (preferredStartTimes != null && preferredStartTimes.TryGetValue(this, out spt) && end >= spt)
        return true;
      // Test children if they exist
      if (ChildTasks.Count == 0)
      {
        // Check to see if any successor jobs start too early
        for (Task p = this; p != null; p = p.ParentTask)
        {
          // The enclosing loop walks p from this task up the ParentTask chain, so dependencies
          // leaving any ancestor count too. Each pass scans all tasks for predecessors that come
          // from p.
          foreach (Task t in tasks)
          {
            IEnumerable<Dependency> predecessors = Model.Dependencies.GetPredecessors(t);
            foreach (Dependency d in predecessors)
            {
              if (d.From != p) continue;
              // Only finish-to-start and start-to-start links are tested. A link passes when the
              // shifted end plus its lag still reaches the successor's start and that successor
              // can itself be shifted, which recurses along successor chains.
              if (d.Type != DependencyType.FinishToStart && d.Type != DependencyType.StartToStart) continue;
              // Test our release date after the backward jump against the successor's 
              if (CalculateIntervalEnd(end, d.Lag, schedule) >= t.StartTime && t.CanScheduleBy(earliest, timeDelta, preferredStartTimes))
                return true;
            }
          }
        }
      }
      else
        foreach (Task ct in ChildTasks)
          if (ct.CanScheduleBy(earliest, timeDelta, preferredStartTimes))
            return true;
      // Reached by a leaf with no qualifying successor, or by a summary task none of whose
      // children can shift.
      return false;
    }

    protected void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      if (ChildCollectionChanged != null)
        ChildCollectionChanged(sender, args);
    }

    /// <summary>
    /// Removing the last child makes this task a leaf, so the model updates the preferred times
    /// using this task's own PreferredStartTime.
    /// </summary>
    private void OnChildTaskCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      this.OnChildCollectionChanged(this, args);
      if (args.Action == NotifyCollectionChangedAction.Remove && ChildTasks.Count == 0)
        Model.UpdatePreferredTimes (this, this.PreferredStartTime);
    }

    private void FirePropertyChanged(string name)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Clears the cache that matches the name, then writes the value to the data item unless the
    /// change came from that item, and finally raises PropertyChanged in both cases. Duration and
    /// EndTime have no case, so for them only the cache is cleared.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
      if (name == "EndTime")
        this.cachedEndTime = null;
      if (name == "Duration")
        this.cachedDuration = null;
      if (!isCallerUpdating)
      {
        try
        {
          // While this flag is set, bindings_ValueChanged ignores the echo from the write; the
          // finally block resets it even if the write throws.
          isUpdatingSourceData = true;

          switch (name)
          {
            #region Name Changed
            case "TaskName":
              taskNameValue.Value = TaskName;
              break;
            #endregion
            #region IndentLevel changed 
            case "IndentLevel":
              indentLevelValue.Value = IndentLevel;
              break;
            #endregion 

            #region StartTime changed 
            case "StartTime":
              startTimeValue.Value = StartTime;
              break;
            #endregion

            #region PreferredStartTime changed 
            case "PreferredStartTime":
              preferredStartTimeValue.Value = PreferredStartTime;
              break;
            #endregion
            #region Duration changed 
            case "Effort":
              // The duration binding carries Effort, because Duration is derived and is never
              // written back.
              durationValue.Value = Effort;
              break;
            #endregion 
            #region Progress Changed
            case "ProgressPercent":
              progressValue.Value = ProgressPercent;
              break;
            #endregion
            #region Description changed 
            case "Description":
              descriptionValue.Value = Description;
              break;
            #endregion
            #region ID changed 
            case "ID":
              idValue.Value = ID;
              break;
            #endregion 
            #region TaskSortOrder changed 
            case "SortOrder":
              sortOrderValue.Value = SortOrder;
              break;
            #endregion 
            #region predecessorIndexString changed 
            case "PredecessorIndexString":
              predecessorValue.Value = PredecessorIndexString;
              break;
            #endregion 
            #region assignmentList changed 
            case "Assignments":
              // Rebuilds the resource names string from the current assignments.
              RefreshDataSourceAssignmentList();
              break;
            #endregion 
          }
        }
        finally
        {
          isUpdatingSourceData = false;
        }
      }
      FirePropertyChanged(name);
    }

    /// <summary>
    /// Called by AddChildTask before the child joins the collection, so the bound ID replaces the
    /// counter value first.
    /// </summary>
    internal void NotifyIdChanged()
    {
      if (idValue.HasChanged)
        bindings_ValueChanged(idValue, EventArgs.Empty);
    }

    /// <summary>
    /// Pulls every changed bound value except the ID into the properties. Start time comes before
    /// preferred start time, so a bound preferred value wins over the copy the start-time handler
    /// makes.
    /// </summary>
    internal void NotifyChangedValues()
    {
      if (sortOrderValue.HasChanged)
        bindings_ValueChanged(sortOrderValue, EventArgs.Empty);
      if (taskNameValue.HasChanged)
        bindings_ValueChanged(taskNameValue, EventArgs.Empty);
      if (descriptionValue.HasChanged) 
        bindings_ValueChanged(descriptionValue, EventArgs.Empty);
      if (startTimeValue.HasChanged)
        bindings_ValueChanged(startTimeValue, EventArgs.Empty);
      if (preferredStartTimeValue.HasChanged)
        bindings_ValueChanged(preferredStartTimeValue, EventArgs.Empty);
      if (durationValue.HasChanged)
        bindings_ValueChanged(durationValue, EventArgs.Empty);
      if (indentLevelValue.HasChanged)
        bindings_ValueChanged(indentLevelValue, EventArgs.Empty);
      if (progressValue.HasChanged)
        bindings_ValueChanged(progressValue, EventArgs.Empty);
      if (predecessorValue.HasChanged)
        bindings_ValueChanged(predecessorValue, EventArgs.Empty);
      if (resourcesValue.HasChanged)
        bindings_ValueChanged(resourcesValue, EventArgs.Empty);
    }

    private void OnAdjustStartTimeForConstraints(AdjustStartTimeEventArgs e)
    {
      // Applies only when enforcement is on and the task has not started, or in-progress tasks may
      // move. The start becomes the latest of the requested time and each predecessor's end with
      // lag; for example, a 9:00 request with predecessors ending at 10:00 and 8:00 gives 10:00.
      if (Model.EnforceDependencyConstraints && (Model.CanShiftInProgressTasks || ProgressPercent <= 0.0))
      {
        DateTime newStartTime = e.StartTime;
        foreach (Dependency d in Model.Dependencies.GetPredecessors(this))
        {
          DateTime adjustedEndTime = d.GetAdjustedEndTimeWithLag();
          if (adjustedEndTime > newStartTime)
            newStartTime = adjustedEndTime;
        }
        e.StartTime = newStartTime;

        if (AdjustStartTimeForConstraints != null)
          AdjustStartTimeForConstraints(this, e);
      }
    }

    /// <summary>
    /// Unsubscribes without checking direction, then rebuilds the predecessor string.
    /// </summary>
    public virtual void OnRemovedPredecessorDependency(Dependency dependency)
    {
      dependency.PropertyChanged -= this.dependency_PropertyChanged;
      this.UpdatePredecessorIndexStringProperty();
    }

    public void PartialUpdate(object tag)
    {
      // An assignment change only clears the duration and end-time caches; every other tag
      // recomputes summary values.
      if ((string)tag == "AssignmentsCollectionChanged")
      {
        // Assignments writes the names back first. Duration and EndTime are then raised, since the
        // model's effort-to-duration conversion reads the assignments and both caches must be
        // refreshed.
        OnPropertyChanged("Assignments");
        OnPropertyChanged("Duration");
        OnPropertyChanged("EndTime");   //  NOTE: keep in sync with the get for Duration and EndTime
      }
      else
        this.TotalUpdate();
    }
    /// <summary>
    /// This method shifts the tasks forward to the given time. External
    /// callers should have already ensured that the citing is legitimate.
    /// </summary>
    internal void ShiftForwardTo(DateTime newstart)
    {
      // Moving backward is refused; the same or a later time is allowed.
      if (StartTime > newstart)
        throw new Exception("Shifting task and children backward is not allowed in BaseTask.ShiftForwardTo.");

      // For a computed summary, only children that start earlier are moved, recursively, and this
      // task's own times then follow through child notifications. The UpdateScope groups these
      // moves.
      if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
      {
        using (new UpdateScope())
          foreach (Task child in ChildTasks)
            if (child.StartTime < newstart)
              child.ShiftForwardTo(newstart);
      }
      else
      {
        // No sub-tasks, we can shift directly
        DateTime enforcedStartTime = Model.EnforceWorkTimeAndConstraints(newstart, TimeSpan.Zero);
        // A leaf gets the model's work-time and constraint adjustment with zero duration, and the
        // setter then applies its own constraint and work-time pass.
        this.StartTime = enforcedStartTime;
      }
    }

    public override string ToString()
    {
      // Produces text such as "Design; <short date>/8hrs; ChildCount: 2".
      return string.Format("{0}; {1}/{2}hrs; ChildCount: {3} ", TaskName, StartTime.ToShortDateString(),
          Effort.TotalHours, ChildTasks.Count);
    }

    internal static DateTime GetToday()
    {
      DateTime today = DateTime.Today;

      return today;
    }

    /// <summary>
    /// Aggregates start, end and progress from the children, each only when its model flag is on.
    /// StartTime must be set before EndTime, because the EndTime setter ignores ends before
    /// StartTime and measures the span from it.
    /// </summary>
    public void TotalUpdate()
    {
      // NOTE: keep in sync with get for ProgressEndTime and EndTime
      if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskTimes)
      {
        StartTime = ChildTasks.StartTime;
        EndTime = ChildTasks.EndTime;
      }
      
      // NOTE: keep in sync with get for ProgressEndTime and EndTime
      if (ChildTasks.Count > 0 && Model.AutoCalculateSummaryTaskProgress)
      {
        ProgressPercent = ChildTasks.ProgressPercent;
      }
    }

    /// <summary>
    /// Applies a change from the data item to the matching property. isCallerUpdating makes
    /// OnPropertyChanged skip writing it back, and changes are ignored while this task is itself
    /// writing to the source.
    /// </summary>
    private void bindings_ValueChanged(object sender, EventArgs e)
    {
      if (isUpdatingSourceData)
        return;

      try
      {
        isCallerUpdating = true;

        #region ID changed
        if (sender == idValue)
          ID = idValue.Value;
        #endregion

        #region SortOrder changed
        else if (sender == sortOrderValue)
          SortOrder = sortOrderValue.Value;
        #endregion 
        #region taskName changed 
        else if (sender == taskNameValue)
          TaskName = taskNameValue.Value;
        #endregion
        #region StartTime changed 
        else if (sender == startTimeValue)
        {
          // MinValue counts as no value and becomes today; in that case PreferredStartTime is left
          // as it is.
          if (startTimeValue.Value == DateTime.MinValue) 
            StartTime = GetToday();
          else
          {
            StartTime = startTimeValue.Value;
            // Until the preferred binding changes, the preferred start follows the bound start.
            if (!preferredStartTimeValue.HasChanged)
              PreferredStartTime = StartTime;
          }
        }
        #endregion

        #region PreferredStartTime changed 
        else if (sender == preferredStartTimeValue)
        {
          // As with the start time, MinValue from the data falls back to today.
          if (preferredStartTimeValue.Value == DateTime.MinValue)
            PreferredStartTime = GetToday();
          else
            PreferredStartTime = preferredStartTimeValue.Value;
        }
        #endregion 

        #region IndentLevel changed 
        else if (sender == indentLevelValue)
          IndentLevel = indentLevelValue.Value;
        #endregion 

        #region Percentage Complete Changed 
        else if (sender == progressValue)
          ProgressPercent = progressValue.Value;
        #endregion 
        #region Duration changed 

        else if (sender == durationValue)
          Effort = durationValue.Value;
        #endregion 

        #region Description Changed 
        else if (sender == descriptionValue)
          Description = descriptionValue.Value;
        #endregion

        #region predecessorIndexString changed 
        else if (sender == predecessorValue)
          PredecessorIndexString = predecessorValue.Value;
        #endregion

        #region Resource assignments changes
        else if (sender == resourcesValue)
          SetBindingAssignmentList(resourcesValue.Value);
        #endregion
      }
      finally
      {
        isCallerUpdating = false;
      }
    }

    #region bindings information

    #region Imports
    /// <summary>
    /// One wrapper per bound field; AddChildTask reads their Binding objects so children share
    /// them.
    /// </summary>
    private BindingValue<int> idValue;
    private BindingValue<int> sortOrderValue;
    private BindingValue<int> indentLevelValue;
    private BindingValue<string> predecessorValue;
    private BindingValue<string> taskNameValue;
    private BindingValue<string> descriptionValue;
    private BindingValue<string> resourcesValue;
    private BindingValue<DateTime> startTimeValue;
    private BindingValue<DateTime> preferredStartTimeValue;
    private BindingValue<TimeSpan> durationValue;
    private BindingValue<double> progressValue;
    #endregion

    /// <summary>
    /// True while OnPropertyChanged writes to the data item.
    /// </summary>
    private bool isUpdatingSourceData;
    private int fIndentLevel;
    /// <summary>
    /// True while bindings_ValueChanged applies a value from the data item.
    /// </summary>
    private bool isCallerUpdating;
    private object dataSource;

    #region DataRecord members
    public object DataSource
    {
      get { return dataSource; }
    }

    protected TaskCollection CreateChildTaskCollection()
    {
      // Reads this.Model, so Model must already be assigned.
      return new TaskCollection(this, this.Model);
    }

    protected internal int IndentLevel
    {
      get { return fIndentLevel; }
      set
      {
        if (fIndentLevel != value)
        {
          fIndentLevel = value;
          OnPropertyChanged("IndentLevel");
          // Children are placed one level deeper, for example 0 for this task and 1 for its
          // children.
          ChildTasks.IndentLevel = value + 1;
        }
      }
    }

    /// <summary>
    /// Creates a child task for the given data item, using the same bindings as this task,
    /// and adds it to the child tasks.
    /// </summary>
    internal Task AddChildTask(object item)
    {
      // The child shares every binding with this task. Its ID is applied before it joins
      // ChildTasks, and its remaining bound values are applied once it is a member.
      Task result = new Task(Model, item, idValue.Binding, sortOrderValue.Binding, taskNameValue.Binding, indentLevelValue.Binding, startTimeValue.Binding, preferredStartTimeValue.Binding,
        durationValue.Binding, predecessorValue.Binding, progressValue.Binding, descriptionValue.Binding, resourcesValue.Binding);
      result.NotifyIdChanged();
      this.ChildTasks.Add(result);
      result.NotifyChangedValues();
      return result;
    }

    #endregion
    #endregion
  }
}
