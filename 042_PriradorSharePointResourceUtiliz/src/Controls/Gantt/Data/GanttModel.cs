using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    /// <summary>
    /// Represents the base in-memory data model (using Binding) for the project being managed in the Gantt Control.
    /// </summary>
    public class GanttModel : INotifyPropertyChanged, IEnumerable
    {
        #region Private members
        /// <summary>
        /// Creates the model from the bound items, the bound resources and the property bindings.
        /// </summary>
        public GanttModel(
            ICollection itemsSource,
            bool validateDependencySetting,
            bool enforceDependencySetting,
            bool autoCalculateSummaryTaskTimesSetting,
            bool autoCalculateSummaryTaskProgressSetting,
            Binding startTime,
            Binding endTime,
            Binding wbsIndex,
            Binding indentLevel,
            Binding name,
            Binding resources,
            Binding sortOrder,
            Binding predIndex,
            Binding progressPercent,
            Binding effort,
            IEnumerable resourcesSource,
            Binding resourceId,
            Binding taskId,
            WorkTimeSchedule workTimeSchedule)
        {

            // These defaults are overwritten by the constructor arguments below; only
            // CanShiftInProgressTasks keeps its default.
            this.ValidateDependencySetting = true;
            this.EnforceDependencyConstraints = true;
            this.AutoCalculateSummaryTaskTimes = true;
            this.AutoCalculateSummaryTaskProgress = true;
            this.CanShiftInProgressTasks = true;

            this.idToTask = new Dictionary<int, Task>();
            this.tasks = this.CreateTaskCollection();
            this.dependencies = new DependenciesCollection();

            this.ganttResources = new GanttResourcesCollection();

            // Both the top-level and nested collection changes are routed to one handler, which
            // keeps the ID lookup in step with the whole hierarchy.
            this.tasks.ChildCollectionChanged += this.OnTaskCollectionChanged;
            this.tasks.CollectionChanged += this.OnTaskCollectionChanged;
            this.dependencies.CollectionChanged += this.OnDependenciesCollectionChanged;

            this.WorkTimeSchedule = workTimeSchedule;
            this.ValidateDependencySetting = validateDependencySetting;
            this.EnforceDependencyConstraints = enforceDependencySetting;
            this.AutoCalculateSummaryTaskTimes = autoCalculateSummaryTaskTimesSetting;
            this.AutoCalculateSummaryTaskProgress = autoCalculateSummaryTaskProgressSetting;

            this.itemsSource = itemsSource;
            this.resourceSource = resourcesSource;

            int indentLevelVal = 0, maxIndentLevel = 0; // root starts with indent 0
            var boundItemsStack = new Stack<Task>();
            Task prevTask = null;

            this.startTimePropertyBinding = startTime;
            this.endBindingTimeProperty = endTime;
            this.wbsPropertyBinding = wbsIndex;
            this.indentPropertyBinding = indentLevel;
            this.taskNamePropertyBinding = name;
            this.resourcePropertyBinding = resources;
            this.sortOrderPropertyBinding = sortOrder;
            this.predIndexPropertyBinding = predIndex;
            this.progressPropertyBinding = progressPercent;
            this.effortPropertyBinding = effort;
            this.resourceIdBinding = resourceId;
            this.taskIdPropertyBinding = taskId;

            // This handler is attached to a collection owned by this model. It turns resource
            // strings into resource lists against GanttResources, so resources must be loaded
            // before tasks bind.
            DataBoundTasks.ConvertResourceListFromResourceString += this.OnConvertResourceListFromResourceString;

            // used later to initialize dependencies
            IList<Task> tasksWithDependencies = new List<Task>();

            // Create all tasks and insert into the entire task hierarchy
            using (new UpdateScope())
            {
                if (this.resourceSource != null)
                {
                    foreach (object resourceObject in this.resourceSource)
                    {
                        this.GanttResources.Add(new Resource(resourceObject, resourceId));
                    }
                }

                foreach (object o in this.itemsSource)
                {
                    using (
                        var indentLevelAccessor = new BindableValue<int>(o, this.indentPropertyBinding))
                    {
                        // Validate indentLevel
                        indentLevelVal = indentLevelAccessor.Value;
                        if (indentLevelVal < 0)
                        {
                            throw new NotSupportedException(
                                "Specified Indent is < 0 and not supported.");
                        }


                        // Create new task
                        Task task = this.CreateTask(o);
                        // The ID binding is read before the task goes into a collection. Adding it
                        // triggers AddTaskToListRecursive, which indexes the task by ID and throws
                        // on duplicates.
                        task.RefreshIdBinding();

                        // update hierarchy data...
                        if (indentLevelVal == 0 || prevTask == null)
                        {
                            this.Tasks.Add(task);
                            prevTask = task;
                            maxIndentLevel = 0;
                            boundItemsStack.Clear();
                        }
                        else if (indentLevelVal > maxIndentLevel)
                        {
                            prevTask.ChildTasks.Add(task);
                            boundItemsStack.Push(prevTask);
                            prevTask = task;
                            maxIndentLevel += 1;
                        }
                        else // near or at same level
                        {
                            // Going shallower pops one ancestor per level. For example, going from
                            // level 3 to level 1 pops two, and the task is added under the level-0
                            // ancestor left on top.
                            int diff = maxIndentLevel - indentLevelVal;
                            for (int i = 1; i <= diff; i++)
                            {
                                boundItemsStack.Pop();
                            }

                            // Peek throws on an empty stack. That happens only when the indent
                            // target pops past the root, which the zero-indent branch above
                            // prevents for indent 0.
                            boundItemsStack.Peek().ChildTasks.Add(task);
                            prevTask = task;
                            maxIndentLevel = maxIndentLevel - diff;
                        }

                        // Finally do the linking an connections
                        task.RefreshBindings();
                        // Links are created only after every task exists, because a predecessor
                        // string can refer to a task that appears later in the bound list.
                        if (!string.IsNullOrEmpty(task.PredecessorIndexString))
                        {
                            tasksWithDependencies.Add(task);
                        }
                    }
                } // for
            } // using

            // SECOND PASS: Create dependency links
            using (new UpdateScope())
            {
                try
                {
                    // Updates are held back while links are built and constraints applied, and
                    // always restored in the finally block even if a link fails.
                    Dependency.SuppressUpdates = true;
                    foreach (Task task in tasksWithDependencies)
                    {
                        this.CreateDependencies(task);
                    }

                    // THIRD (and last) PASS : apply constraints
                    if (this.EnforceDependencyConstraints)
                    {
                        // Constraints are applied in TaskOrder sequence over the dependencies, so
                        // a task's predecessors are settled before the task itself is moved.
                        var hierarchy = new TaskOrder(this.Dependencies);
                        foreach (Task task in hierarchy)
                        {
                            foreach (Dependency predecessor in this.Dependencies.GetPredecessors(task))
                            {
                                predecessor.EnforceConstraint();
                            }
                        }
                    }
                }
                finally
                {
                    Dependency.SuppressUpdates = false;
                }
            }
        }

        /// <summary>
        /// NewTaskAdded event with properties
        /// </summary>
        public event NewTaskAddedEventHandler NewTaskAdded;

        /// <summary>
        /// Raised when a property on the control changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Remove the specified task and its children from the id to tasks lookup dictionary
        /// </summary>
        /// <param name="task"></param>
        private void RemoveFromTaskListRecursive(Task task)
        {
            // remove from tasksbyid
            Task t = null;
            if (!this.idToTask.TryGetValue(task.ID, out t))
            {
                t = null;
            }

            // The lookup entry is removed only if it is this exact task instance, so removing a
            // task never drops a different task that now holds the same ID.
            if (t != null && t == task)
            {
                this.idToTask.Remove(task.ID);
            }

            foreach (Task childTask in task.ChildTasks)
            {
                this.RemoveFromTaskListRecursive(childTask);
            }
        }

        /// <summary>
        /// Adds the task to the list if it is a leaf, otherwise adds its leaf descendants
        /// </summary>
        /// <param name="taskCollection"></param>
        /// <param name="task"></param>
        private static void AddChildrenRecursiveIfLeaf(List<Task> taskCollection, Task task)
        {
            // If task has no children
            if (task.ChildTasks.Count == 0)
            {
                // Leaves reached through more than one path are listed once.
                if (!taskCollection.Contains(task))
                {
                    taskCollection.Add(task);
                }
            }
            else
            {
                foreach (Task child in task.ChildTasks)
                {
                    AddChildrenRecursiveIfLeaf(taskCollection, child);
                }
            }
        }

        /// <summary>
        /// Does alternate ancestor/descendant dependency creation exist in the system dependency tree
        /// </summary>
        /// <param name="from">from task</param>
        /// <param name="to">to task</param>
        /// <param name="historyDict">dictionary of validation results</param>
        /// <returns></returns>
        private bool IsValidDependencyRecursive(Task from, Task to, Dictionary<string, bool> historyDict)
        {
            // With validation off, every pair is accepted and nothing is cached.
            if (this.ValidateDependencySetting)
            {
                // validate to is not to an ancestor of from
                // so we cache results within the chain
                if (historyDict == null)
                {
                    historyDict = new Dictionary<string, bool>();
                }

                // Results are cached per ordered "from-to" ID pair across the whole recursive
                // walk, so each pair is checked once and cycles through shared tasks end.
                string key = string.Format("{0}-{1}", from.ID, to.ID);

                bool isValid;
                if (historyDict.TryGetValue(key, out isValid))
                {
                    return isValid;
                }

                // A link between a task and any of its ancestors or descendants is refused in
                // either direction.
                if (this.IsDescendant(from, to)
                    || this.IsDescendant(to, from))
                {
                    historyDict.Add(key, false);
                    return false;
                }

                // The walk then spreads to the children and successors of "to" and to the children
                // and predecessors of "from". A link is refused if any task downstream of "to" is
                // related by hierarchy to any task upstream of "from".
                historyDict[key] = true;

                foreach (Task childTask in to.ChildTasks)
                {
                    if (!this.IsValidDependencyRecursive(from, childTask, historyDict))
                    {
                        historyDict[key] = false;
                        return false;
                    }
                }

                foreach (Dependency dependency in this.Dependencies.GetSuccessors(to))
                {
                    if (!this.IsValidDependencyRecursive(from, dependency.To, historyDict))
                    {
                        historyDict[key] = false;
                        return false;
                    }
                }

                foreach (Task childTask in from.ChildTasks)
                {
                    if (!this.IsValidDependencyRecursive(childTask, to, historyDict))
                    {
                        historyDict[key] = false;
                        return false;
                    }
                }

                foreach (Dependency dependency in this.Dependencies.GetPredecessors(from))
                {
                    if (!this.IsValidDependencyRecursive(dependency.From, to, historyDict))
                    {
                        historyDict[key] = false;
                        return false;
                    }
                }

                historyDict[key] = true;
            }

            return true;
        }

        /// <summary>
        /// Utility function which deletes the dependency in the hierarchy between the
        /// 1.) All successors of depToProcess.From
        ///     and the 'to' task
        /// 2.) All successors of depToProcess.To
        ///     and the 'to' task
        /// </summary>
        /// <param name="depToProcess"></param>
        /// <param name="to"></param>
        private void RemoveHierarchyRecursiveIfFound(Dependency depToProcess, Task to)
        {
            // The dependency being looked at is removed when it leads straight to the target, or
            // when one of its "to" task's children has the target as a descendant.
            if (depToProcess.To == to)
            {
                this.Dependencies.Remove(depToProcess);
            }
            else
            {
                foreach (Dependency dependency in this.Dependencies.GetSuccessors(depToProcess.To))
                {
                    this.RemoveHierarchyRecursiveIfFound(dependency, to);
                }

                foreach (Task child in depToProcess.To.ChildTasks)
                {
                    if (this.IsDescendant(child, to))
                    {
                        this.Dependencies.Remove(depToProcess);
                        break;
                    }

                    foreach (Dependency successor in this.Dependencies.GetSuccessors(child))
                    {
                        this.RemoveHierarchyRecursiveIfFound(successor, to);
                    }
                }

                // Recursing over the target's children also removes chains that end inside the
                // target's subtree.
                foreach (Task c in to.ChildTasks)
                {
                    this.RemoveHierarchyRecursiveIfFound(depToProcess, c);
                }
            }
        }

        /// <summary>
        /// Event fired when the tasks collection or child collections change, to 
        /// remove dependencies between new tasks and their parent and to keep the id lookup in sync.
        /// </summary>
        /// <param name="sender">the Collection object</param>
        /// <param name="e">event args containing list of added/deleted tasks</param>
        private void OnTaskCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var task = sender as Task;
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                this.idToTask.Clear();
                foreach (Task topTask in this.tasks)
                {
                    this.AddTaskToListRecursive(topTask);
                }
            }

            if (e.OldItems != null)
            {
                foreach (Task o in e.OldItems)
                {
                    this.RemoveFromTaskListRecursive(o);
                }
            }

            if (e.NewItems != null)
            {
                foreach (Task o in e.NewItems)
                {
                    // Only nested child collections pass a Task as the sender. Links between a
                    // moved task's subtree and its new parent are removed, since a parent cannot
                    // link to its own descendants.
                    if (task != null)
                    {
                        this.tasksCollectionChanged_RemoveDependenciesInTaskSubtree(task, o);
                    }

                    this.AddTaskToListRecursive(o);
                }
            }
        }

        /// <summary>
        /// Adjusts a time to the work time schedule
        /// </summary>
        /// <param name="time">time</param>
        /// <returns>time adjusted to work hours, or the time as is if it is Max or Min or there is no schedule</returns>
        internal DateTime AdjustToWorkTime(DateTime time)
        {
            // MinValue and MaxValue are used as "unset" or "open-ended" markers, so they pass
            // through without work-hour adjustment.
            if (WorkTimeSchedule != null && time != DateTime.MinValue && time != DateTime.MaxValue)
            {
                return WorkTimeSchedule.GetNextStartOfWorking(time);
            }

            return time;
        }

        /// <summary>
        /// Sets the start time of a task (or of the children of a summary task), not earlier than its preferred start
        /// </summary>
        /// <param name="task">t</param>
        /// <param name="startTime">propsed start</param>
        internal void SetTaskStartTime(Task task, DateTime startTime)
        {
            // With auto-calculated summary times, a summary task's start is set through its
            // children; its own start is left to be worked out from them.
            if (task.ChildTasks.Count > 0 && this.AutoCalculateSummaryTaskTimes)
            {
                foreach (Task childTask in task.ChildTasks)
                {
                    this.SetTaskStartTime(childTask, startTime);
                }
            }
            else
            {
                // A leaf never starts before its preferred start: asking for 8:00 when the
                // preferred start is 10:00 gives 10:00.
                if (task.PreferredStartTime > startTime)
                {
                    startTime = task.PreferredStartTime;
                }

                task.StartTime = startTime;
            }
        }

        /// <summary>
        /// Add the task and its children to the id lookup and track the highest id
        /// </summary>
        /// <param name="task">t</param>
        private void AddTaskToListRecursive(Task task)
        {
            Task t = null;
            if (!this.idToTask.TryGetValue(task.ID, out t))
            {
                t = null;
            }

            // A second, different task with an ID already in use is rejected. Re-adding the same
            // instance just overwrites its own entry.
            if (t != null && t != task)
            {
                throw new Exception(string.Format(
                    "A new task ({0}) with the ID ({2}) same as another task ({1}) was added. This is not supported.",
                    task.TaskName,
                    t.TaskName,
                    task.ID));
            }
            else
            {
                this.idToTask[task.ID] = task;
            }

            // maxTaskId only ever grows; removing tasks does not lower it, so GetNextTaskId never
            // reuses a removed ID. Starting at -1, an empty model hands out 0.
            if (this.maxTaskId < task.ID)
            {
                this.maxTaskId = task.ID;
            }

            foreach (Task childTask in task.ChildTasks)
            {
                this.AddTaskToListRecursive(childTask);
            }
        }

        /// <summary>
        /// Removes the dependencies between the given parent and the task subtree.
        /// </summary>
        /// <param name="parentT">parent</param>
        /// <param name="t">t</param>
        private void tasksCollectionChanged_RemoveDependenciesInTaskSubtree(Task parentT, Task t)
        {
            IList<Dependency> dependenciesOfTask = this.Dependencies[t];
            if (dependenciesOfTask != null)
            {
                // The loop runs backwards because removing a dependency can shrink the list being
                // walked.
                for (int i = dependenciesOfTask.Count - 1; i >= 0; i--)
                {
                    Dependency d = dependenciesOfTask[i];
                    if (d.From == parentT || d.To == parentT)
                    {
                        this.Dependencies.Remove(d);
                    }
                }
            }

            foreach (Task child in t.ChildTasks)
            {
                this.tasksCollectionChanged_RemoveDependenciesInTaskSubtree(parentT, child);
            }
        }

        /// <summary>
        /// Event fired when the dependency collection changes for whatever reason - new, move, del - whatever.
        /// </summary>
        /// <param name="sender">the Collection object</param>
        /// <param name="e">event args containing list of added/deleted dependencies</param>
        private void OnDependenciesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // notify the successor tasks of removed dependencies
            if (e.OldItems != null)
            {
                foreach (Dependency dependency in e.OldItems)
                {
                    // Each collection change tells the successor task, so the task's own
                    // predecessor list follows the shared collection.
                    dependency.To.OnRemovedPredecessorDependency(dependency);
                }
            }

            // and of added dependencies
            if (e.NewItems != null)
            {
                foreach (Dependency dependency in e.NewItems)
                {
                    dependency.To.OnAddedPredecessorDependency(dependency);
                }
            }
        }

        /// <summary>
        /// This function recursively walks a task hierarchy and removes any dependency links of the
        /// task's subtree with any dependency.
        /// </summary>
        /// <param name="task">the task to start with</param>
        private void tasks_RemoveDependenciesForDecendentTree(Task task)
        {
            IList<Dependency> dependenciesOfTask = this.Dependencies[task];
            if (dependenciesOfTask != null)
            {
                // Every dependency touching the task is removed, in reverse for the same reason,
                // before moving on to its children.
                for (int i = dependenciesOfTask.Count - 1; i >= 0; i--)
                {
                    Dependency d = dependenciesOfTask[i];
                    this.Dependencies.Remove(d);
                }
            }

            foreach (Task child in task.ChildTasks)
            {
                this.tasks_RemoveDependenciesForDecendentTree(child);
            }
        }

        #region General Settings
        #region Data Validation
        /// <summary>
        /// Given two tasks and a proposed dependency connecting the "from" task with the "to" task,
        /// validate that it is a valid connection.
        /// </summary>
        /// <param name="from">from task</param>
        /// <param name="to">to task</param>
        /// <returns></returns>
        internal bool CanCreateDependency(Task from, Task to)
        {
            if (!this.ValidateDependencySetting)
            {
                return true;
            }

            // Self-links and links that already exist between the pair are refused before the more
            // costly recursive walk.
            return from != to && !this.Dependencies.DoesDependencyExist(from, to, false)
                   && this.IsValidDependencyRecursive(from, to, null);
        }
        #endregion
        #endregion
        #region Duration/Work Adjustment
        /// <summary>
        /// Returns the effort of the task.
        /// </summary>
        /// <param name="task">task</param>
        /// <returns></returns>
        internal TimeSpan GetTaskEffort(Task task)
        {
            return task.Effort;
        }
        #endregion
        #region Duration Calculation
        /// <summary>
        /// Calculate the duration based on settings in the start and end times
        /// </summary>
        /// <param name="start">Start time</param>
        /// <param name="end">End time</param>
        /// <returns></returns>
        internal TimeSpan GetWorkDuration(DateTime start, DateTime end)
        {
            // An unset start, MinValue or MaxValue, gives a zero duration instead of a huge or
            // overflowing span.
            if (start == DateTime.MinValue || start == DateTime.MaxValue)
            {
                return TimeSpan.Zero;
            }

            if (WorkTimeSchedule != null)
            {
                return WorkTimeSchedule.Between(start, end);
            }
            else
            {
                return end - start;
            }
        }
        #endregion
        #region Duration to End time calculation
        /// <summary>
        /// Given a start time, calculate the end time based on settings.
        /// </summary>
        /// <param name="start">start time</param>
        /// <param name="duration">duration</param>
        /// <returns>end time</returns>
        internal DateTime AddDurationToDate(DateTime start, TimeSpan duration)
        {
            DateTime endTime;
            if (WorkTimeSchedule == null)
            {
                // Adding to a date near MaxValue overflows and throws, so the end is clamped to
                // MaxValue.
                try
                {
                    endTime = start + duration;
                }
                catch (Exception)
                {
                    endTime = DateTime.MaxValue;
                }
            }
            else
            {
                return WorkTimeSchedule.FinishTimeForWorkTime(start, duration);
            }

            return endTime;
        }
        #endregion
        #region Work Adjustment
        /// <summary>
        /// Returns the given time period unchanged.
        /// </summary>
        /// <param name="timePeriod"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        internal TimeSpan ApplyTaskLag(TimeSpan timePeriod, Task task)
        {
            return timePeriod;
        }
        #endregion
        #region Adjust End Time
        /// <summary>
        /// Given a start time and a desired duration, adds the duration in working time
        /// according to the work time schedule.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        internal DateTime AddWorkingDuration(DateTime start, TimeSpan duration)
        {
            return TimeScaleCalculator.AddWorkTime(start, duration, this.WorkTimeSchedule);
        }
        #endregion
        #region Start End Time Calculation
        /// <summary>
        /// Adjust wrongly placed time dependency start during none working times based on settings
        /// </summary>
        /// <param name="startTime">start time to adjust if needed</param>
        /// <param name="duration">working duration</param>
        /// <param name="start">adjusted start time</param>
        /// <param name="end">end time adjusted for non work times</param>
        internal void ComputeStartAndFinish(DateTime startTime, TimeSpan duration, ref DateTime start, ref DateTime end)
        {
            start = startTime;
            // This value is replaced two lines below by the work-time calculation; only the
            // adjusted start and the schedule-based end are returned.
            end = start + duration;

            start = AdjustToWorkTime(start);
            end = this.AddDurationToDate(start, duration);
        }
        #endregion
        #region Create new dependency
        /// <summary>
        /// This function is used when you wish to link two tasks between them
        /// the task(to) waits for the first one(from) to finish before it can start
        /// </summary>
        /// <param name="from">task to depend upon</param>
        /// <param name="to">the task that waits for from</param>
        /// <returns>new dependency</returns>
        internal Dependency CreateFinishToStartDependency(Task from, Task to)
        {
            return this.CreateNewDependency(from, to, DependencyType.FinishToStart, TimeSpan.Zero);
        }

        /// <summary>
        /// protected version of CreateNewDependency
        /// </summary>
        /// <param name="from">from</param>
        /// <param name="to">to</param>
        /// <param name="type">the dependency type</param>
        /// <param name="lag">the lag of the dependency</param>
        /// <returns></returns>
        protected Dependency CreateNewDependencyInternal(Task from, Task to, DependencyType type, TimeSpan lag)
        {
            // An invalid pair throws rather than returning null; CreateDependencies checks
            // CanCreateDependency first to avoid this.
            if (!this.CanCreateDependency(from, to))
            {
                throw new ArgumentException(
                    string.Format("Cannot add a dependency between tasks {0} and {1}.", from.TaskName, to.TaskName));
            }

            using (new UpdateScope())
            {
                var dep = new Dependency(this, from, to, type) { Lag = lag };
                this.Dependencies.Add(dep);
                return dep;
            }
        }
        #endregion
        #region Get Previous Level
        /// <summary>
        /// Returns the tasks that can finish within the given offset of the latest end time of all tasks
        /// </summary>
        /// <param name="adjustmentOffset">adsjustement</param>
        internal List<Task> GetTasksEndingAt(TimeSpan adjustmentOffset)
        {
            // go thru all tasks, determine the max end
            // Then find any tasks that can finish by max end
            var maximumEnd = DateTime.MinValue;
            // The task array is copied once and used for both passes, because AllTasks builds a
            // new array on every read.
            var allTasks = this.AllTasks;
            foreach (Task task in allTasks)
            {
                if (task.EndTime > maximumEnd)
                {
                    maximumEnd = task.EndTime;
                }
            }

            var collection = new List<Task>();
            foreach (Task task in allTasks)
            {
                if (task.CanFinishWithin(maximumEnd, adjustmentOffset, null))
                {
                    collection.Add(task);
                }
            }

            return collection;
        }
        #endregion
        #region Enumeration
        /// <summary>
        /// Support enumeration
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // The enumerator covers only top-level tasks; use AllTasks to walk the whole
            // hierarchy.
            if (this.tasks != null)
            {
                return this.tasks.GetEnumerator();
            }

            return null;
        }
        #endregion
        #region Get Max ID
        /// <summary>
        /// Return the next free task id in the model
        /// </summary>
        /// <returns></returns>
        internal int GetNextTaskId()
        {
            return this.maxTaskId + 1;
        }
        #endregion
        #region Get Predecessors
        /// <summary>
        /// Return all leaf tasks that are bound to the predecessor dependencies of the specified task
        /// primarily used for resource leveling.
        /// </summary>
        /// <param name="task">t</param>
        /// <returns></returns>
        protected List<Task> GetPredecessorsHierarchy(Task task)
        {
            var tasks = new List<Task>();
            foreach (Dependency dependency in this.Dependencies.GetPredecessors(task))
            {
                // The leaves are collected from dependency.From, the predecessor of the task
                // passed in.
                AddChildrenRecursiveIfLeaf(tasks, dependency.From);
            }

            return tasks;
        }

        /// <summary>
        /// Return resources dictionary for the leveling algorithm
        /// </summary>
        /// <param name="task">t</param>
        /// <returns></returns>
        protected static Dictionary<Resource, double> GetResourcesDictionary(Task task)
        {
            var resources = new Dictionary<Resource, double>();
            foreach (ResourceAssignment assignment in task.Assignments)
            {
                // Add throws if the same resource is assigned twice to one task.
                resources.Add(assignment.Resource, assignment.AllocationUnits);
            }

            return resources;
        }

        #endregion
        #region IsParent-Child Relationship
        /// <summary>
        /// Does one task contain another in its hierarchy? Grand children included
        /// </summary>
        /// <param name="from">parent</param>
        /// <param name="to">child</param>
        /// <returns></returns>
        internal bool IsDescendant(Task from, Task to)
        {
            foreach (Task child in from.ChildTasks)
            {
                if (child == to)
                {
                    return true;
                }

                // check the grandchildren
                if (this.IsDescendant(child, to))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
        #region Resource Leveling
        /// <summary>
        /// Resource leveling, shifts leaf tasks with resource assignments so that the allocation
        /// of a resource does not exceed 100%. Tasks are processed in the order of the predecessor hierarchy.
        /// </summary>
        /// <param name="includeCompletingTasks">whether in progress tasks are shifted too</param>
        /// <param name="start">Time to shift tasks to</param>
        internal virtual void LevelResources(bool includeCompletingTasks, DateTime start)
        {
            if (this.AllTasks.Length > 0)
            {
                // 1.) Collect the leaf tasks with resource assignments
                var tasksWithResourcesAssignments = new Dictionary<Task, List<Task>>();
                var taskToResources = new Dictionary<Task, Dictionary<Resource, double>>(); // for a specified task, what are the resource alloc units

                foreach (Task task in this.AllTasks)
                {
                    // Only leaves with assignments are leveled; summary tasks and unassigned tasks
                    // are never moved.
                    if (task.ChildTasks.Count == 0 && task.Assignments != null && task.Assignments.Count != 0)
                    {
                        tasksWithResourcesAssignments.Add(task, this.GetPredecessorsHierarchy(task));
                        taskToResources.Add(task, GetResourcesDictionary(task));
                    }
                }

                // 2.) Level the tasks whose predecessors are leveled
                // 3.) Update the resource allocation end times
                // 4.) Repeat until all tasks are leveled or no progress is made
                var resourceTasksDependentOnEachOther = new Dictionary<object, Dictionary<double, DateTime>>();
                int tasksToLeveleCount = tasksWithResourcesAssignments.Count;
                while (tasksToLeveleCount > 0)
                {
                    int numLeveledTasksInThisPass = 0;
                    var taskForWhichResourcesHaveBeenLeveled = new List<Task>();
                    // A task is leveled in a pass only when none of its listed tasks is still
                    // waiting. Tasks leveled earlier in the same pass count, so chains can finish
                    // in a single pass.
                    foreach (Task task in tasksWithResourcesAssignments.Keys)
                    {
                        bool areAllPredecessorTasksLeveled = true;
                        foreach (Task predecessorTask in tasksWithResourcesAssignments[task])
                        {
                            if (tasksWithResourcesAssignments.ContainsKey(predecessorTask))
                            {
                                if (!taskForWhichResourcesHaveBeenLeveled.Contains(predecessorTask))
                                {
                                    areAllPredecessorTasksLeveled = false;
                                    break;
                                }
                            }
                        }

                        if (areAllPredecessorTasksLeveled)
                        {
                            // save parameters
                            DateTime taskStart = start;
                            Dictionary<Resource, double> resourcesForTask = taskToResources[task];

                            foreach (Resource resource in resourcesForTask.Keys)
                            {
                                double tasksResourceAllocUnits = resourcesForTask[resource];

                                // for a given resource in the "tasks" resource allocation list
                                // check if we have been processed
                                Dictionary<double, DateTime> allocUnitsToEndDate;
                                // allocUnitsToEndDate maps a combined allocation to the time it
                                // lasts until. Any level that would go over 1.0 with this task
                                // pushes its start to that end time. For example, 0.6 held until
                                // Friday plus a new 0.5 means the task starts on Friday.
                                if (resourceTasksDependentOnEachOther.TryGetValue(resource, out allocUnitsToEndDate))
                                {
                                    // this resource has been used by an already leveled task.
                                    // if the allocation together exceeds 100%, start after that allocation ends
                                    foreach (double unit in allocUnitsToEndDate.Keys)
                                    {
                                        if (unit + tasksResourceAllocUnits > 1.0)
                                        {
                                            DateTime preLeveledEndDate = allocUnitsToEndDate[unit];
                                            if (preLeveledEndDate > taskStart)
                                            {
                                                taskStart = preLeveledEndDate;
                                            }
                                        }
                                    }
                                }
                            }

                            // Move the task unless it is in progress and in progress tasks are not included
                            if (includeCompletingTasks || task.ProgressPercent == 0)
                            {
                                if (taskStart != task.StartTime)
                                {
                                    // move task
                                    task.StartTime = taskStart;
                                }
                            }

                            // Update the allocation end times for the resources of this task
                            DateTime taskEnd = task.EndTime;

                            foreach (Resource resource in resourcesForTask.Keys)
                            {
                                double tasksResourceAllocUnits = resourcesForTask[resource];
                                if (!resourceTasksDependentOnEachOther.ContainsKey(resource))
                                {
                                    resourceTasksDependentOnEachOther.Add(resource, new Dictionary<double, DateTime>());
                                }

                                Dictionary<double, DateTime> allocUnitsToEndDate = resourceTasksDependentOnEachOther[resource];
                                var units = new Dictionary<double, DateTime>();
                                units.Add(tasksResourceAllocUnits, taskEnd);

                                foreach (double existingUnit in allocUnitsToEndDate.Keys)
                                {
                                    DateTime endDate = allocUnitsToEndDate[existingUnit];

                                    // overlapping allocations add up until the earlier end
                                    if (endDate > taskStart)
                                    {
                                        if (endDate < taskEnd)
                                        {
                                            // Add throws when two overlapping levels sum to the
                                            // same value; keys are exact doubles, so 0.1+0.2 and
                                            // 0.3 count as different levels.
                                            units.Add(existingUnit + tasksResourceAllocUnits, endDate);
                                        }
                                        else
                                        {
                                            units.Add(existingUnit + tasksResourceAllocUnits, taskEnd);
                                        }
                                    }
                                }

                                // add new ones (that form the chain of currently leveled tasks)
                                foreach (double thrUnits in units.Keys)
                                {
                                    DateTime endDate = units[thrUnits];

                                    // If a level is already recorded, the later end time wins, so
                                    // the record never shortens.
                                    if (!allocUnitsToEndDate.ContainsKey(thrUnits))
                                    {
                                        allocUnitsToEndDate.Add(thrUnits, endDate);
                                    }
                                    else if (endDate > allocUnitsToEndDate[thrUnits])
                                    {
                                        allocUnitsToEndDate[thrUnits] = endDate;
                                    }
                                }
                            }

                            taskForWhichResourcesHaveBeenLeveled.Add(task);
                        }
                    }

                    foreach (Task task in taskForWhichResourcesHaveBeenLeveled)
                    {
                        numLeveledTasksInThisPass++;
                        tasksWithResourcesAssignments.Remove(task);
                    }

                    // When no task could be leveled, as with a cycle among predecessors, the loop
                    // stops and those tasks stay where they are.
                    if (numLeveledTasksInThisPass == 0)
                    {
                        // to prevent infinite loops in bad data models
                        // with no progress in level
                        break; // while
                    }

                    tasksToLeveleCount = tasksWithResourcesAssignments.Count;
                }
            }
        }
        #endregion
        #region Event
        /// <summary>
        /// Raise the New Task event
        /// </summary>
        /// <param name="args">Args</param>
        internal virtual void OnNewTaskAdded(NewTaskAddedEventArgs args)
        {
            if (this.NewTaskAdded != null)
            {
                this.NewTaskAdded(this, args);
            }
        }

        /// <summary>
        /// OnPropertyChanged event wrapper function.
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        #region Adjust Dependency
        /// <summary>
        /// Utility function to modify a dependency hierarchy to add dependency specified
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        internal void MergeTaskDependencies(Task from, Task to)
        {
            // Direct links between "from" and anything in the "to" subtree go first. Then chains
            // that reach the other side through successors are cut in both directions, so the new
            // link adds no indirect duplicate.
            this.tasksCollectionChanged_RemoveDependenciesInTaskSubtree(from, to);

            foreach (Dependency dependency in this.Dependencies.GetSuccessors(from))
            {
                this.RemoveHierarchyRecursiveIfFound(dependency, to);
            }

            foreach (Dependency dependency in this.Dependencies.GetSuccessors(to))
            {
                this.RemoveHierarchyRecursiveIfFound(dependency, from);
            }

            foreach (Task child in to.ChildTasks)
            {
                this.MergeTaskDependencies(from, child);
            }
        }

        /// <summary>
        /// Removes the dependencies of the "to" task and its kids and removes it from
        /// the "from" task or from the top level
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        internal void RemoveTask(Task from, Task to)
        {
            // Links are cleared before the task is taken out of its collection; the collection
            // change then also removes the subtree from the ID lookup.
            this.tasks_RemoveDependenciesForDecendentTree(to);

            if (from != null)
            {
                from.ChildTasks.Remove(to);
            }
            else
            {
                this.Tasks.Remove(to);
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Should the system validate dependencies against alternate ancestor-descendant links, or other
        /// circular links that may cause undesired behavior?
        /// </summary>
        public bool ValidateDependencySetting { get; set; }

        /// <summary>
        /// Collection of all Top Tasks (task collections are nested for hierarchy)
        /// </summary>
        public ObservableCollection<Task> Tasks
        {
            get { return this.tasks; }
        }

        /// <summary>
        /// Total tasks in the entire hierarchy
        /// </summary>
        public int TaskCount
        {
            get { return this.idToTask.Count; }
        }

        /// <summary>
        /// Dictionary of tasks in hierarchy and their ids for lookup
        /// </summary>
        public Dictionary<int, Task> TaskById
        {
            get { return this.idToTask; }
        }

        /// <summary>
        /// Array of all tasks in the hierarchy
        /// </summary>
        public Task[] AllTasks
        {
            get
            {
                // The copy is sized from the lookup count, so the array holds exactly the tasks in
                // the ID lookup, in dictionary order.
                var allTasks = new Task[this.TaskCount];
                this.idToTask.Values.CopyTo(allTasks, 0);
                return allTasks;
            }
        }

        /// <summary>
        /// do summary tasks aggregate values off children or display their own values
        /// </summary>
        public bool AutoCalculateSummaryTaskTimes { get; set; }

        /// <summary>
        /// do summary tasks aggregate values off children or display their own values
        /// </summary>
        public bool AutoCalculateSummaryTaskProgress { get; set; }

        /// <summary>
        /// Can resource leveling, other effects shift tasks that are in progress?
        /// </summary>
        public bool CanShiftInProgressTasks { get; set; }

        /// <summary>
        /// Collection of all dependency objects in the model
        /// </summary>
        public DependenciesCollection Dependencies
        {
            get { return this.dependencies; }
        }

        /// <summary>
        /// Should the model enforce the dependency constraints
        /// </summary>
        public bool EnforceDependencyConstraints { get; set; }

        /// <summary>
        /// Collection of all Resources in the model
        /// </summary>
        public GanttResourcesCollection GanttResources
        {
            get { return this.ganttResources; }
        }

        /// <summary>
        /// Get a task given its task ID
        /// </summary>
        /// <param name="id">Task ID to lookup</param>
        /// <returns></returns>
        public Task this[int id]
        {
            get
            {
                Task result;
                return this.idToTask.TryGetValue(id, out result) ? result : null;
            }
        }

        /// <summary>
        /// The work time schedule used for time calculations
        /// </summary>
        public WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                return this.workTimeSchedule;
            }

            set
            {
                // An unchanged schedule raises no change notice.
                if (this.workTimeSchedule == value)
                {
                    return;
                }

                this.workTimeSchedule = value;

                this.OnPropertyChanged("WorkTimeSchedule");
            }
        }
        #endregion
        #region IBindableGanttModel
        /// <summary>
        /// The bound items source as a list
        /// </summary>
        private IList ItemsSourceCollection
        {
            get { return this.itemsSource as IList; }
        }

        /// <summary>
        /// The top-level Tasks as a task collection
        /// </summary>
        public TaskCollection DataBoundTasks
        {
            get { return (TaskCollection)Tasks; }
        }
        #endregion
        #region Fields
        /// <summary>
        /// Collection of resources in the model
        /// </summary>
        private readonly GanttResourcesCollection ganttResources;

        /// <summary>
        /// The collection of Tasks at the top-level (of the hierarchy)
        /// </summary>
        private readonly TaskCollection tasks;

        /// <summary>
        /// Lookup of all tasks in the hierarchy by their ID
        /// </summary>
        private readonly Dictionary<int, Task> idToTask;

        /// <summary>
        /// collection of dependencies in the model as a single list
        /// </summary>
        private readonly DependenciesCollection dependencies;

        /// <summary>
        /// WorkTimeScheduleObject
        /// </summary>
        private WorkTimeSchedule workTimeSchedule;

        /// <summary>
        /// The bound flat list of items representing the tasks
        /// </summary>
        private readonly ICollection itemsSource;

        /// <summary>
        /// Original resources bound enumerable for lookup later
        /// </summary>
        private readonly IEnumerable resourceSource;

        /// <summary>
        /// Initial task index.
        /// </summary>
        internal static int initialTaskIndex = 1;

        private int maxTaskId = -1;
        #endregion
        #region Binding member private data
        /// <summary>
        /// The Binding Start property that is being used to read the value of the Binding Start property.
        /// </summary>
        private Binding startTimePropertyBinding;

        /// <summary>
        /// The Binding End property that is being used to read the value of the Binding End property.
        /// </summary>
        private Binding endBindingTimeProperty;

        /// <summary>
        /// The Binding WBS property that is being used to read the value of the Binding WBS property.
        /// </summary>
        private Binding wbsPropertyBinding;

        /// <summary>
        /// The Binding PredecessorIndex property that is being used to read the value of the Binding PredecessorIndex property.
        /// </summary>
        private Binding predIndexPropertyBinding;

        /// <summary>
        /// The Binding Name property that is being used to read the value of the Binding Name property.
        /// </summary>
        private Binding taskNamePropertyBinding;

        /// <summary>
        /// The Binding Resource property that is being used to read the value of the Binding Resource property.
        /// </summary>
        private Binding resourcePropertyBinding;

        /// <summary>
        /// The Binding SortOrder property that is being used to read the value of the Binding SortOrder property.
        /// </summary>
        private Binding sortOrderPropertyBinding;

        /// <summary>
        /// The Binding Indent property that is being used to read the value of the Binding Indent property.
        /// </summary>
        private Binding indentPropertyBinding;

        /// <summary>
        /// The Binding PercentComplete property that is being used to read the value of the Binding PercentComplete property.
        /// </summary>
        private Binding progressPropertyBinding;

        /// <summary>
        /// The Binding Effort property that is being used to read the value of the Binding Effort property.
        /// </summary>
        private Binding effortPropertyBinding;

        /// <summary>
        /// The Binding ResourceId property that is being used to read the id of a bound resource.
        /// </summary>
        private Binding resourceIdBinding;

        /// <summary>
        /// The Binding Id property that is being used to read the id of a task.
        /// </summary>
        private Binding taskIdPropertyBinding;
        #endregion
        #region Task creation factory methods
        /// <summary>
        /// Get a collection for tasks based on your own extended task collection
        /// </summary>
        /// <returns></returns>
        protected TaskCollection CreateTaskCollection()
        {
            return new TaskCollection(null, this);
        }

        /// <summary>
        /// Create a new Task to add to the model and the bounded collection.
        /// </summary>
        /// <param name="boundObject">bound object</param>
        /// <returns></returns>
        public Task CreateNewTask(object boundObject)
        {
            return this.CreateNewTask(boundObject, true);
        }

        /// <summary>
        /// Create a new Task to add to the model and the bounded collection.
        /// </summary>
        /// <param name="boundObject">Task bound object</param>
        /// <param name="addToBoundList">Whether to add it to the bounded list as well</param>
        /// <returns></returns>
        public Task CreateNewTask(object boundObject, bool addToBoundList)
        {
            // New items can only be written back when the source is an IList; a read-only
            // ICollection cannot take them.
            if (!(this.itemsSource is IList))
            {
                throw new NotSupportedException(
                    "The bound ItemsSource should be of type IList to be able to add the new item into it.");
            }

            var itemsSourceAsList = this.itemsSource as IList;
            if (addToBoundList)
            {
                itemsSourceAsList.Add(boundObject);
            }

            Task t = this.CreateTask(boundObject);

            t.RefreshIdBinding();
            // The ID is bound before the task is added, so the lookup indexes it under its real
            // ID; other bindings are refreshed afterwards.
            this.Tasks.Add(t);
            t.RefreshBindings();

            // The new task goes at the end of the bound list, so its sort order is the last index,
            // which is Count - 1.
            t.SortOrder = itemsSourceAsList.Count - 1;
            this.OnNewTaskAdded(new NewTaskAddedEventArgs(t, null, -1));

            // Dependencies are built after the task is in the model, so a predecessor string can
            // refer to it.
            this.CreateDependencies(t);

            return t;
        }
        #endregion

        #region Task Helpers
        /// <summary>
        /// Create a new dependency relationship between two tasks, and a specified dependency.
        /// Throws an exception if no dependency is possible.
        /// </summary>
        /// <param name="from">The task that depends on nothing, but the other tasks would depend on</param>
        /// <param name="to">The task that will be waiting on the time/time constraints of the from task</param>
        /// <param name="type"></param>
        /// <param name="lag">the lag of start/time withrespect to the other</param>
        /// <returns>the newly created dependency</returns>
        public Dependency CreateNewDependency(Task from, Task to, DependencyType type, TimeSpan lag)
        {
            Dependency dependency = this.CreateNewDependencyInternal(from, to, type, lag);
            // The internal create adds the link to the collection, which already notifies the "to"
            // task. This call informs it a second time, so the handler is expected to cope with
            // being called twice.
            to.OnAddedPredecessorDependency(dependency);
            return dependency;
        }

        /// <summary>
        /// Validate predecessor index string
        /// </summary>
        /// <param name="predIndexString">format ID[Type][+Lag],...</param>
        /// <param name="editedTask">the task being edited</param>
        /// <param name="errorMessage">Error message for the user</param>
        /// <returns>True if validated</returns>
        public bool ValidatePredecessorString(string predIndexString, Task editedTask, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (!string.IsNullOrEmpty(predIndexString))
            {
                int[] indices;
                DependencyType[] types;
                TimeSpan[] lags;
                GanttModel.ParsePredecessorString(predIndexString, out indices, out types, out lags, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return false;
                }

                // Every ID must already exist in the model; the first unknown ID ends the check
                // with an error message.
                for (int i = 0; i < indices.Length; i++)
                {
                    if (this[indices[i]] == null)
                    {
                        errorMessage = indices[i] + " is not a valid Task ID";
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion
        /// <summary>
        /// Converts a list of dependencies to a readable/savable string
        /// </summary>
        /// <param name="predecessorList"></param>
        /// <returns></returns>
        internal static string SerializePredecessors(IList<Dependency> predecessorList)
        {
            var dependencyString = string.Empty;

            if (predecessorList != null)
            {
                foreach (Dependency dependency in predecessorList)
                {
                    var dep = dependency.From.ID.ToString();
                    // FinishToStart gets no suffix and is written as the bare ID, which the parser
                    // reads back as FinishToStart.
                    switch (dependency.Type)
                    {
                        case DependencyType.StartToStart:
                            dep += "SS";
                            break;
                        case DependencyType.FinishToFinish:
                            dep += "FF";
                            break;
                        case DependencyType.StartToFinish:
                            dep += "SF";
                            break;
                    }

                    // A zero lag writes nothing. Negative lags are written as "-" plus the
                    // positive hours, so the output parses back to the same value, for example
                    // "4SS-2".
                    if (dependency.Lag > TimeSpan.Zero)
                    {
                        dep += "+" + dependency.Lag.TotalHours.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (dependency.Lag < TimeSpan.Zero)
                    {
                        dep += "-" + (-dependency.Lag.TotalHours).ToString(CultureInfo.InvariantCulture);
                    }

                    dependencyString += dep;
                    dependencyString += ",";
                }
            }

            // A comma follows every entry, so the last one is trimmed off; an empty or null list
            // gives an empty string.
            return dependencyString.TrimEnd(',');
        }
        /// <summary>
        /// For a given task, if a predecessor string kept in it, create the dependency settings
        /// </summary>
        /// <param name="t">task</param>
        private void CreateDependencies(Task t)
        {
            if (!string.IsNullOrEmpty(t.PredecessorIndexString))
            {
                int[] indices;
                DependencyType[] types;
                TimeSpan[] lags;
                string validationString;
                ParsePredecessorString(t.PredecessorIndexString, out indices, out types, out lags, out validationString);

                // ok now for each dependency we created, create a new dependency object between this task and the other
                for (int i = 0; i < indices.Length; i++)
                {
                    Task task = this[indices[i]];

                    // Unknown IDs and links that fail validation are skipped without an error, and
                    // parse errors in validationString are ignored too, so bad predecessor text
                    // from bound data never stops loading.
                    if (task != null && this.CanCreateDependency(task, t))
                    {
                        this.CreateNewDependencyInternal(task, t, types[i], lags[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Create a task based on a bound object. This function will not add a task
        /// the observable collection in the model "tasks" member.  Make sure you that you
        /// add it there as well otherwise it won't appear in the UI.
        /// </summary>
        /// <param name="boundObject">bound object</param>
        /// <returns></returns>
        private Task CreateTask(object boundObject)
        {
            return new Task(
                this,
                boundObject,
                this.startTimePropertyBinding,
                this.endBindingTimeProperty,
                this.wbsPropertyBinding,
                this.indentPropertyBinding,
                this.taskNamePropertyBinding,
                this.resourcePropertyBinding,
                this.sortOrderPropertyBinding,
                this.predIndexPropertyBinding,
                this.progressPropertyBinding,
                this.effortPropertyBinding,
                this.taskIdPropertyBinding);
        }

        /// <summary>
        /// Central handler for pasing resources string into an explicit list of resources
        /// similar in style to predecessor lists.
        /// </summary>
        /// <param name="s">s</param>
        /// <param name="e">ConvertResourceList From event args</param>
        private void OnConvertResourceListFromResourceString(object s, ResourceListConversionArgs e)
        {
            if (!e.ConvertToString)
            {
                e.ResourceAssignments.Clear();
                ResourceListConverter.ProcessResources(
                    e.ResourceString,
                    this.GanttResources,
                    e.ResourceAssignments);
            }
            else
            {
                e.ResourceString = ResourceListConverter.CreateResourcesString(e.ResourceAssignments);
            }
        }

        /// <summary>
        /// Given a dependency type in string, check if it is a valid type
        /// </summary>
        /// <param name="s">shorthanded string</param>
        /// <param name="t">dependency type found</param>
        /// <returns></returns>
        private static bool CheckDependencyTypeIfFound(string s, out DependencyType t)
        {
            // The match ignores case, so "Fs" and "FS" are the same.
            s = s.ToLower();
            switch (s)
            {
                case "ss":
                    t = DependencyType.StartToStart;
                    break;
                case "sf":
                    t = DependencyType.StartToFinish;
                    break;
                case "fs":
                    t = DependencyType.FinishToStart;
                    break;
                case "ff":
                    t = DependencyType.FinishToFinish;
                    break;
                default:
                    // The out parameter must be assigned even on failure; the caller decides from
                    // the return value.
                    t = DependencyType.FinishToStart;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Given a predecessor string, process and return the three arrays of different sets
        /// </summary>
        /// <param name="predecessorString">pred string</param>
        /// <param name="predecessorIndices">parent indices</param>
        /// <param name="dependencyTypes">Dependency types (FF, FS,SS, ...)</param>
        /// <param name="lags">Lag times for the task</param>
        /// <param name="validationMessage">Any validation needed</param>
        internal static void ParsePredecessorString(
            string predecessorString,
            out int[] predecessorIndices,
            out DependencyType[] dependencyTypes,
            out TimeSpan[] lags,
            out string validationMessage)
        {
            validationMessage = string.Empty;
            IList<int> indices = new List<int>();
            IList<DependencyType> dependcyTypes = new List<DependencyType>();
            IList<TimeSpan> dependcyLags = new List<TimeSpan>();
            if (!string.IsNullOrEmpty(predecessorString))
            {
                string[] predecessors = predecessorString.Split(new[] { ',' });
                foreach (string singlePredecessor in predecessors)
                {
                    string pred = singlePredecessor.Trim();
                    if (pred.Length == 0)
                    {
                        continue;
                    }

                    string[] val;
                    bool isLag = true;
                    // A '-' anywhere in the entry makes the lag negative and is the only split
                    // point, so "22FS-2" gives a lag of -2 hours; a '+' is looked for only when no
                    // '-' is present.
                    if (pred.Contains('-'))
                    {
                        // ex. 22FS-2
                        val = pred.Split(new[] { '-' });
                        isLag = false;
                    }
                    else
                    {
                        // ex. 22FS+2, 22FS
                        val = pred.Split(new[] { '+' });
                    }

                    var id = -1;
                    DependencyType depType = DependencyType.FinishToStart;
                    TimeSpan t = TimeSpan.Zero;

                    // The text before the sign is either a bare ID ("22") or an ID with a
                    // two-letter type suffix ("22FS"); a bare ID keeps the default FinishToStart
                    // type.
                    string foundId = val[0].Trim();
                    bool valid = int.TryParse(foundId, out id);

                    // if its not valid, try removing last 2 characters and assume it to be SS/FF etc,.
                    if (!valid)
                    {
                        // One character that is not a number cannot carry a two-letter type, so it
                        // is reported and the entry is skipped.
                        if (foundId.Length < 2)
                        {
                            validationMessage += string.Format(
                                "Unexpected string encountered: {0}. (Valid examples: 10, 10SS, 5FS, etc.)",
                                foundId);
                            continue;
                        }

                        id = -1;
                        // The last two characters are taken as the type and the rest as the ID, so
                        // "10SS" gives ID 10 and StartToStart, and "5ff" works too because the
                        // type check lowercases.
                        string chars = foundId.Substring(foundId.Length - 2, 2);
                        foundId = foundId.Substring(0, foundId.Length - 2);
                        valid = int.TryParse(foundId, out id);
                        if (!valid)
                        {
                            id = -1;
                            validationMessage += foundId + " is not a valid ID (number).";
                        }

                        // The type is checked only when the ID parsed; on an unknown type the out
                        // value falls back to FinishToStart, and the entry is still added with
                        // that type.
                        if (id != -1 && !GanttModel.CheckDependencyTypeIfFound(chars, out depType))
                        {
                            validationMessage += chars + " is not a valid Dependency Type";
                        }
                    }

                    if (id != -1)
                    {
                        if (val.Length > 1)
                        {
                            double lag = 0;
                            // A lag that does not parse leaves lag at 0 but still reports an
                            // error; callers that ignore the message get a zero lag.
                            var isValid = double.TryParse(val[1].Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out lag);
                            if (!isValid)
                            {
                                validationMessage += val[1].Trim()
                                                     + " is not a valid lag string. Specify a valid number.";
                            }

                            // Lags are in hours, so "3FS+1.5" gives a 90-minute lag. This matches
                            // SerializePredecessors, which writes TotalHours.
                            t = TimeSpan.FromHours(lag);
                            if (!isLag)
                            {
                                t = -t;
                            }
                        }

                        // When an ID appears twice, only its first entry is kept, with that
                        // entry's type and lag. The three lists stay index-aligned because they
                        // are always added to together.
                        if (indices.IndexOf(id) == -1)
                        {
                            indices.Add(id);
                            dependcyTypes.Add(depType);
                            dependcyLags.Add(t);
                        }
                    }
                }
            }

            // All three arrays have the same length and order. On empty or null input they are
            // empty, not null, so callers can loop over them without a check.
            predecessorIndices = new int[indices.Count];
            indices.CopyTo(predecessorIndices, 0);
            dependencyTypes = new DependencyType[dependcyTypes.Count];
            dependcyTypes.CopyTo(dependencyTypes, 0);
            lags = new TimeSpan[dependcyLags.Count];
            dependcyLags.CopyTo(lags, 0);
        }
    }
}
