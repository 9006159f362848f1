/*
 * Builds a task hierarchy, a dependency graph and a resource list from data-bound source items,
 * and keeps them consistent as they change. The constructor reads every item through the supplied
 * bindings and nests tasks by comparing each item's indent level with the previous item's. Only
 * after all tasks exist does it parse their predecessor strings into dependencies, so a
 * predecessor may appear later in the source. Collection-change handlers keep the ID dictionary in
 * step with added and removed tasks, and tell a task when one of its predecessor links is added or
 * removed. Dependency creation checks ancestry between related task pairs unless
 * ValidateDependencySetting is off, and the scheduling helpers use the WorkTimeSchedule when one
 * is set and plain date arithmetic otherwise.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using Prirador.SharePoint.GanttView.Controls.Converters;
    using Prirador.SharePoint.GanttView.Controls.Utils;

    /// <summary>
    /// A collection which will be the entry point for creating a task hierarchy. Here we have tasks, dependency and resource collections which form the basis of the gantt model. 
    /// This data model could be databound to the user interface via the Tasks, Dependencies and GanttResources collections. 
    /// </summary>
    public class GanttModel : INotifyPropertyChanged, IEnumerable
    {
        // The dictionary helps to do faster lookups by task ID
        private Dictionary<int, Task> m_taskById = new Dictionary<int, Task>();

        #region Constructors

        #region public
        /// <summary>
        /// The flags are first set to true and later replaced by the caller's values.
        /// CanShiftInProgressTasks has no parameter and stays true. The bindings are stored in
        /// fields before the item loop, because ConstructTask reads those fields for every item.
        /// </summary>
        public GanttModel(ICollection itemsSource, bool validateDependencySettings, bool EnforceDependencyConstraints, bool autoCalculateSummaryTaskTimes, bool autoCalculateSummaryTaskProgress, Binding idBinding, Binding predecessorIndexStringBinding, Binding startTimeBinding, Binding indentLevelBinding, Binding nameBinding, Binding stateBinding, Binding stageBinding, Binding resourceNamesBinding, Binding sortOrderBinding, Binding durationBinding, IEnumerable resourcesSource, Binding resourceIdBinding, Binding resourceNameBinding, WorkTimeSchedule schedule)
        {
            ValidateDependencySetting = true;
            this.EnforceDependencyConstraints = true;
            AutoCalculateSummaryTaskTimes = true;
            AutoCalculateSummaryTaskProgress = true;
            this.CanShiftInProgressTasks = true;

            // Replaces the instance created by the field initializer, so the dictionary is empty
            // before the first task is added.
            m_taskById = new Dictionary<int, Task>();
            m_tasks = CreateTaskCollection();
            m_dependencies = new DependenciesCollection();
            m_ganttResources = new GanttResourcesCollection();

            // Wired before any task is added, so that each task added during loading, at root
            // level or nested through ChildCollectionChanged, reaches AddTaskToDictionary.
            // InitializeDependencyList later finds predecessors by ID through that dictionary.
            m_tasks.ChildCollectionChanged += new NotifyCollectionChangedEventHandler(OnTaskCollectionChanged);
            m_tasks.CollectionChanged += new NotifyCollectionChangedEventHandler(OnTaskCollectionChanged);
            // Each added or removed dependency is reported to its To task through
            // OnDependenciesChanged.
            m_dependencies.CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnDependenciesChanged);

            this.WorkTimeSchedule = schedule;
            ValidateDependencySetting = validateDependencySettings;
            this.EnforceDependencyConstraints = EnforceDependencyConstraints;
            AutoCalculateSummaryTaskTimes = autoCalculateSummaryTaskTimes;
            this.AutoCalculateSummaryTaskProgress = autoCalculateSummaryTaskProgress;

            m_itemsSource = itemsSource;
            m_resourcesSource = resourcesSource;

            // gStack holds the ancestors of tmpTask, the most recently added task, and iLevel is
            // tmpTask's depth. For a task at depth 2 the stack holds its root and its level-1
            // parent, with the parent on top.
            Stack<Task> gStack = new Stack<Task>();
            Task tmpTask = null;
            // The following variable to hold the indent level of the tasks currently being processed.
            int iLevel = 0;

            this.taskIdBinding = idBinding;
            this.taskNameBinding = nameBinding;
            this.predecessorIndexStringBinding = predecessorIndexStringBinding;
            this.startTimeBinding = startTimeBinding;
            this.indentLevelBinding = indentLevelBinding;
            this.stateBinding = stateBinding;
            this.stageNameBinding = stageBinding;
            this.resourceNamesBinding = resourceNamesBinding;
            this.sortOrderBinding = sortOrderBinding;
            this.durationBinding = durationBinding;
            // Stored with the other resource binding, but ConstructTask passes only
            // resourceSourceNameBinding to each Task.
            this.resourceSourceIdBidning = resourceIdBinding;
            this.resourceSourceNameBinding = resourceNameBinding;

            // Resource strings on the task collection are resolved through
            // OnResourceListResolution, which matches them against this model's GanttResources.
            DataBoundTasks.ConvertResourceListFromResourceString += this.OnResourceListResolution;

            // Tasks with a non-empty predecessor string are only collected here. Their links are
            // built in the second pass, once every ID referenced in those strings has been
            // registered.
            IList tasksWithPredecessorIdStrings = new List<Task>();
            using (new SkipDependencyValidation())
            {
                // Resources are added before any task is constructed, so GanttResources is already
                // filled when tasks are built.
                if (resourcesSource != null)
                {
                    foreach (object resourceData in resourcesSource as IEnumerable)
                        this.GanttResources.Add(new Resource(resourceData, resourceIdBinding));
                }

                // The hierarchy comes only from the order of items and each item's indent relative
                // to the item before it; IDs play no part in nesting.
                foreach (object data in (IEnumerable)itemsSource)
                {
                    using (PropertyReader<int> levelReader = new PropertyReader<int>(data, indentLevelBinding))
                    {
                        int indentLevel = levelReader.Value;
                        // A negative indent aborts the whole load with NotSupportedException,
                        // leaving the tasks added so far in the model.
                        if (indentLevel < 0)
                            throw new NotSupportedException("Specified Indent is < 0 and not supported.");

                        Task taskToAdd = ConstructTask(data);
                        taskToAdd.Initialize();

                        // An indent of 0 starts a new root and clears the ancestor stack. The
                        // first item always becomes a root, even with an indent of 3, and iLevel
                        // is reset to 0 either way.
                        if (indentLevel == 0 || tmpTask == null)
                        {
                            Tasks.Add(taskToAdd);
                            tmpTask = taskToAdd;
                            iLevel = 0;
                            gStack.Clear();
                        }
                        else if (indentLevel > iLevel)
                        {
                            // Any deeper indent nests exactly one level below the previous task.
                            // For example, a previous task at level 1 followed by an item with
                            // indent 4 gets the new task at level 2, and iLevel becomes 2.
                            tmpTask.ChildTasks.Add(taskToAdd);
                            gStack.Push(tmpTask);
                            tmpTask = taskToAdd;
                            ++iLevel;
                        }
                        else
                        {
                            // Covers a sibling or a step back up. For example, with iLevel 3 the
                            // stack is [root, L1, L2]; an item with indent 1 gives levelDif 2, two
                            // pops leave root on top, and the task becomes root's child at level
                            // 1. An equal indent pops nothing and adds a sibling of tmpTask.
                            int levelDif = iLevel - indentLevel;

                            // While going from a child to its parent level, pop the parents left behind
                            for (int i = 1; i <= levelDif; ++i)
                                gStack.Pop();

                            // After the pops, the top of the stack is the parent for the new
                            // task's level; the stack stays unchanged, since the new task shares
                            // that parent.
                            gStack.Peek().ChildTasks.Add(taskToAdd);
                            tmpTask = taskToAdd;

                            iLevel = iLevel - levelDif;
                        }
                        // Called only after the task has been placed under its parent or at the
                        // root.
                        taskToAdd.AfterInitialized();

                        if (!string.IsNullOrEmpty(taskToAdd.PredecessorIndexString))
                            tasksWithPredecessorIdStrings.Add(taskToAdd);
                    }
                }
            }

            using (new SkipDependencyValidation())
            {
                try
                {
                    // Set for the whole linking pass and cleared in finally, so the static flag is
                    // reset even if linking throws.
                    Dependency.IsInitializing = true;
                    foreach (Task task in tasksWithPredecessorIdStrings)
                        InitializeDependencyList(task);

                    // Ensure we broadcast the changes to all the dependencies of the 
                    // task whose start day moved.
                    if (this.EnforceDependencyConstraints)
                    {
                        // For each task in the LazyTaskCollection built from the dependencies,
                        // every predecessor link applies its constraint to the dependent task's
                        // start through UpdateDependentTaskStartDay.
                        LazyTaskCollection tasks = new LazyTaskCollection(this.Dependencies);
                        foreach (Task task in tasks)
                        {
                            foreach (Dependency dep in this.Dependencies.GetPredecessors(task))
                            {
                                dep.UpdateDependentTaskStartDay();
                            }
                        }
                    }
                }
                finally
                {
                    Dependency.IsInitializing = false;
                }
            }
        }
        #endregion
        #endregion

        #region Events
        /// <summary>
        /// Raised through OnNewTaskAdded; in this class that happens in CreateNewTask.
        /// </summary>
        public event NewTaskAddedEventHandler NewTaskAdded;

        /// <summary>
        /// Raised by OnPropertyChanged; in this class only the WorkTimeSchedule setter calls it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Properties

        /// <summary>
        /// Gets the collection of tasks which comprise this gantt model. This is a hierarchical collection in which each task has a child task collection ( Task.ChildTasks Property ).
        /// This is original-live and bindable!
        /// </summary>
        public ObservableCollection<Task> Tasks
        {
            // Holds only root tasks; nested tasks are reached through each task's ChildTasks.
            get { return m_tasks; }
        }

        /// <summary>
        /// Gets the number of tasks in this gantt model.
        /// </summary>
        public int TaskCount
        {
            // Counts tasks at every depth, because AddTaskToDictionary registers whole subtrees.
            get { return m_taskById.Count; }
        }

        /// <summary>
        /// Gets a dictionary of tasks keyed by task ID.
        /// Please note that this is not a copy of internal 
        /// dictionary, so any modification should be done 
        /// using API methods on this GanttModel object.
        /// </summary>
        public Dictionary<int, Task> TaskById
        {
            // Returns the live dictionary, so outside changes bypass the maxTaskId tracking and
            // duplicate-ID checks in AddTaskToDictionary.
            get { return m_taskById; }
        }

        /// <summary>
        /// Kept so that CreateNewTask can append new items; that works only when the source is an
        /// IList.
        /// </summary>
        private ICollection m_itemsSource;
        private IEnumerable m_resourcesSource;
        private Binding taskIdBinding;
        private Binding predecessorIndexStringBinding;
        private Binding resourceSourceIdBidning;
        private Binding resourceSourceNameBinding;
        private Binding taskNameBinding;
        private Binding startTimeBinding;
        private Binding indentLevelBinding;
        private Binding stateBinding;
        private Binding stageNameBinding;
        private Binding resourceNamesBinding;
        private Binding sortOrderBinding;
        private Binding durationBinding;

        /// <summary>
        /// Gets a copy of all the tasks in this gantt model.
        /// </summary>
        public Task[] AllTasks
        {
            get
            {
                // Each access allocates a new array sized by TaskCount. The array follows the
                // dictionary's value order, not the hierarchy.
                Task[] clonedTaskArray = new Task[TaskCount];
                m_taskById.Values.CopyTo(clonedTaskArray, 0);

                return clonedTaskArray;
            }
        }

        /// <summary>
        /// Gets or sets whether or not the summary task start/end times will be adjusted automatically when any of their children gets changed.
        /// </summary>
        public bool AutoCalculateSummaryTaskTimes { get; set; }

        /// <summary>
        /// Gets or sets whether or not the summary task progress will be adjusted automatically when any of their children gets changed.
        /// </summary>
        public bool AutoCalculateSummaryTaskProgress { get; set; }

        /// <summary>
        /// Gets or sets whether tasks in progress can have their effective solid line bar shifted towards left or right depending on whether the task is ahead/behind schedule.
        /// </summary>
        public bool CanShiftInProgressTasks { get; set; }

        /// <summary>
        /// Gets the collection of dependencies e.g. to which successors a particular task has.
        /// </summary>
        public DependenciesCollection Dependencies
        {
            get { return m_dependencies; }
        }

        /// <summary>
        /// Gets or sets whether no matter if task start is calculated 
        /// outside the working time or not it should be modified to 
        /// the task calendar non-working time.
        /// </summary>
        public bool EnforceDependencyConstraints { get; set; }

        /// <summary>
        /// Gets the collection of resources assigned to the tasks in this model.
        /// </summary>
        public GanttResourcesCollection GanttResources
        {
            get { return m_ganttResources; }
        }

        /// <summary>
        /// The task with the specified 'id' or null if none exists.
        /// </summary>
        public Task this[int id]
        {
            get
            {
                Task task;
                if (m_taskById.TryGetValue(id, out task))
                    return task;

                return null;
            }
        }

        /// <summary>
        /// Gets or sets whether model will check that existing dependencies do not have cyclic references and would not result in cyclic references.
        /// </summary>
        public bool ValidateDependencySetting { get; set; }

        /// <summary>
        /// Null is allowed; the work-time helpers then fall back to plain DateTime arithmetic.
        /// </summary>
        public WorkTimeSchedule WorkTimeSchedule
        {
            get { return m_schedule; }
            set
            {
                // PropertyChanged is raised only when a different schedule instance is assigned.
                if (m_schedule != value)
                {
                    m_schedule = value;
                    OnPropertyChanged("WorkTimeSchedule");
                }
            }
        }

        /// <summary>
        /// Read from the application's root visual, cast with as to MainPage, on every access;
        /// nothing is cached.
        /// </summary>
        public DataSourceConfig DataSourceConfig
        {
            get
            {
                return (Application.Current.RootVisual as MainPage).DataSourceConfig;
            }
        }
        #endregion

        #region IEnumerable Members
        /// <summary>
        /// Enumerates root tasks only, not nested ones.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (m_tasks != null)
                return m_tasks.GetEnumerator();
            
            return null;
        }
        #endregion

        #region Methods

        #region public
        public Task CreateNewTask(object boundObject)
        {
            return CreateNewTask(boundObject, true);
        }

        /// <summary>
        /// Appends the item to the source list when addToBoundList is set. The task is built from
        /// the stored bindings and added at root level, which registers it in the ID dictionary
        /// through OnTaskCollectionChanged. The predecessor string is wired last, once the task can
        /// be found by ID.
        /// </summary>
        public Task CreateNewTask(object boundObject, bool addToBoundList)
        {
            // This check runs even when addToBoundList is false, because SortOrder is later taken
            // from the list's count.
            if (!(this.m_itemsSource is IList))
                throw new NotSupportedException("The bound ItemsSource should be of type IList to be able to add the new item into it.");

            IList source = this.m_itemsSource as IList;
            if (addToBoundList)
                source.Add(boundObject);

            Task task = ConstructTask(boundObject);
            task.Initialize();

            Tasks.Add(task);

            task.AfterInitialized();
            // Uses the index of the last item in the source. For example, 5 items plus the
            // appended one give a count of 6 and a SortOrder of 5; without the append it is the
            // index of the existing last item.
            task.SortOrder = source.Count - 1;
            OnNewTaskAdded(new NewTaskAddedEventArgs(task, null, -1));
            // Unlike the constructor, this runs without SkipDependencyValidation, and each link
            // still passes CanAddNewDependency.
            InitializeDependencyList(task);

            return task;
        }

        #endregion
        #endregion

        #region internal
        /// <summary>
        /// Static, so the counter is shared by every GanttModel in the process.
        /// </summary>
        internal static int s_nextDependencyID = 1;    // Always start from 1 so that we always have a valid ID.

        /// <summary>
        /// Helper to produce a predecessor string for an existing dependency list (e.g. could be used when serializing or saving custom data).
        /// </summary>
        /// <param name="dependencies">The dependency collection to convert to a predecessor string.</param>
        /// <returns>The predecessor string conversion of the supplied dependency collection.</returns>
        internal static string GetPredecessorStringFromDependencies(IList<Dependency> dependencies)
        {
            // Serializes each dependency as the From task's ID, a type suffix and an optional lag
            // in hours, joined by commas, in the form GetPredecessorData parses. For example, task
            // 4 with StartToStart and a 2 h lag gives "4SS+2", and task 7 with FinishToStart and
            // no lag gives "7", so both together give "4SS+2,7". A null or empty list gives an
            // empty string.
            string ids = string.Empty;
            if (dependencies != null)
            {
                string id;
                foreach (Dependency dependency in dependencies)
                {
                    id = dependency.From.ID.ToString();
                    // FinishToStart has no case and gets no suffix, since the parser treats a bare
                    // ID as FinishToStart.
                    switch (dependency.Type)
                    {
                        case DependencyType.StartToStart:
                            id += "SS";
                            break;
                        case DependencyType.FinishToFinish:
                            id += "FF";
                            break;
                        case DependencyType.StartToFinish:
                            id += "SF";
                            break;
                    }

                    // A zero lag is omitted. Hours use the invariant culture, so a lag of -90
                    // minutes is written as "-1.5" whatever the current locale.
                    if (dependency.Lag > TimeSpan.Zero)
                        id += '+' + dependency.Lag.TotalHours.ToString(CultureInfo.InvariantCulture);
                    else if (dependency.Lag < TimeSpan.Zero)
                        id += '-' + (-dependency.Lag.TotalHours).ToString(CultureInfo.InvariantCulture);

                    ids += id;
                    ids += ',';
                }
            }

            // Removes the comma left after the last entry.
            return ids.TrimEnd(',');
        }

        #region protected
        #region properties
        private IList ItemsSourceList
        {
            get { return this.m_itemsSource as IList; }
        }
        #endregion
        #endregion
        #endregion

        #region private
        #region methods
        /// <summary>
        /// Unregisters the task and its whole subtree. An ID entry is removed only when it maps to
        /// this same instance, so an entry now held by another task with that ID is left in place.
        /// </summary>
        private void ConstructHierarchyFromID(Task task)
        {
            Task dictionaryEntry = null;

            if (!m_taskById.TryGetValue(task.ID, out dictionaryEntry))
                dictionaryEntry = null;

            if ((dictionaryEntry != null) && (dictionaryEntry == task))
                m_taskById.Remove(task.ID);

            foreach (Task child in (Collection<Task>)task.ChildTasks)
                ConstructHierarchyFromID(child);
        }

        /// <summary>
        /// Tests if the supplied ancestorTask is an ancestor of the descendant at any 
        /// level of the heirarchy.
        /// </summary>
        /// <param name="ancestorTask">The ancestor in question.</param>
        /// <param name="descendant">The potential descendant.</param>
        /// <returns>Yes, if ancestorTask is an ancestor of descendant.</returns>
        /// <remarks>
        /// Ancestors are those at a higher level of the task hierarcy. Essentially,
        /// this method traverses downwards through the children of ancestorTask to see
        /// if along the way descendant was encountered.
        /// </remarks>
        internal bool IsAncestor(Task ancestorTask, Task descendant)
        {
            // Depth-first search through ancestorTask's subtree. A task is not its own ancestor
            // unless it appears among its own descendants.
            foreach (Task task in ancestorTask.ChildTasks)
            {
                if (task == descendant)
                    return true;

                if (IsAncestor(task, descendant))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the leaf tasks under task, or task itself if it has no children. Contains keeps
        /// each leaf at most once, even when several predecessors share a subtree.
        /// </summary>
        private static void AddIndependentTasks(List<Task> rootTasks, Task task)
        {
            if (task.ChildTasks.Count == 0)
            {
                if (!rootTasks.Contains(task))
                    rootTasks.Add(task);
                return;
            }

            foreach (Task child in task.ChildTasks)
                AddIndependentTasks(rootTasks, child);
        }
        #endregion
        #endregion

        #region protected
        #region properties
        /// <summary>
        /// Throws ArgumentException when CanAddNewDependency refuses the pair. The add to
        /// Dependencies raises OnDependenciesChanged, which tells the To task about its new
        /// predecessor.
        /// </summary>
        protected Dependency CreateNewDependencyInternal(Task from, Task to, DependencyType type, TimeSpan lag)
        {
            if (!CanAddNewDependency(from, to))
                throw new ArgumentException(string.Format("Cannot add a dependency between tasks {0} and {1}.", from.TaskName, to.TaskName));

            using (new SkipDependencyValidation())
            {
                // Lag is assigned after construction and before the add, so the collection-change
                // handlers see the final lag.
                Dependency dependency = new Dependency(this, from, to, type);
                dependency.Lag = lag;

                this.Dependencies.Add(dependency);

                return dependency;
            }
        }

        /// <summary>
        /// Returns the leaf tasks found under dep.From for each predecessor link of task, that is,
        /// under the predecessors.
        /// </summary>
        protected List<Task> GetPredecessorsHierarchy(Task task)
        {
            // Gathers the leaf tasks under the From side of every predecessor link. LevelResources
            // uses them as the tasks that must be levelled before this one.
            List<Task> hierarchyTasks = new List<Task>();

            foreach (Dependency dep in this.Dependencies.GetPredecessors(task))
                GanttModel.AddIndependentTasks(hierarchyTasks, dep.From);  // Add the leaf tasks to the collection

            return hierarchyTasks;
        }
        #endregion

        #region methods
        /// <summary>
        /// A root collection has a null parent task and a reference back to this model.
        /// </summary>
        protected TaskCollection CreateTaskCollection()
        {
            return new Data.TaskCollection(null, this);
        }

        /// <summary>
        /// Maps each assigned resource to its allocation units. Dictionary.Add throws
        /// ArgumentException if one task lists the same resource twice.
        /// </summary>
        protected static Dictionary<Resource, double> GetResourcesDictionary(Task task)
        {
            Dictionary<Resource, double> totalResources = new Dictionary<Resource, double>();

            foreach (ResourceAssignment assignment in task.Assignments)
                totalResources.Add(assignment.Resource, assignment.AllocationUnits);

            return totalResources;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #endregion

        #region internal
        /// <summary>
        /// One more than the largest ID ever registered. For example, IDs 1, 5 and 3 give 6, and an
        /// empty model gives 0, because maxTaskId starts at -1. maxTaskId is never lowered, so
        /// removing the highest-ID task does not free its ID.
        /// </summary>
        internal int GetNextTaskID()
        {
            return maxTaskId + 1;
        }

        /// <summary>
        /// Performs resource levelling for all resources and the tasks to which 
        /// they are allocated basing the resourcing on available effort 
        /// availability and effort required to complete the task.
        /// </summary>
        /// <param name="includeCompletingTasks">Whether or not tasks which are complete should be included in the levelling.</param>
        /// <param name="start">The start DateTime to base the levelling calculations on.</param>
        internal virtual void LevelResources(bool includeCompletingTasks, DateTime start)
        {
            // Only leaf tasks with assignments take part. Each waits for the leaf tasks under its
            // predecessors, and tasks are processed in rounds. resourceAvailability maps each
            // resource to cumulative allocation levels and the date until which each level is
            // occupied. A task starts at the latest date among the levels its own allocation would
            // push above 1.0, or at the start parameter if that is later. The occupied levels are
            // then updated with the task's end time.
            if (this.AllTasks.Length <= 0)
                return;

            Dictionary<Task, List<Task>> taskWaitingList = new Dictionary<Task, List<Task>>();
            Dictionary<Task, Dictionary<Resource, double>> taskResourcesList = new Dictionary<Task, Dictionary<Resource, double>>();

            foreach (Task task in this.AllTasks)
            {
                if ((task.ChildTasks.Count == 0) && (task.Assignments != null) && (task.Assignments.Count != 0))
                {
                    taskWaitingList.Add(task, this.GetPredecessorsHierarchy(task));
                    taskResourcesList.Add(task, GanttModel.GetResourcesDictionary(task));
                }
            }

            // Keyed per resource; each inner entry maps a combined allocation level to the date
            // until which that much of the resource is in use.
            Dictionary<object, Dictionary<double, DateTime>> resourceAvailability = new Dictionary<object, Dictionary<double, DateTime>>();

            // size is the waiting count before a round and is used to notice a round that makes no
            // progress.
            int size = taskWaitingList.Count;
            while (size > 0)
            {
                List<Task> processedList = new List<Task>();

                foreach (Task task1 in taskWaitingList.Keys)
                {
                    bool allregistered = true;

                    foreach (Task waitingTask in taskWaitingList[task1])
                    {
                        // A waited-for task blocks only while it is still waiting and was not
                        // handled earlier in this round. Leaves without assignments never enter
                        // taskWaitingList, so they do not block.
                        if (taskWaitingList.ContainsKey(waitingTask) && !processedList.Contains(waitingTask))
                        {
                            allregistered = false;
                            break;
                        }
                    }

                    if (allregistered)
                    {
                        // Example: the resource is recorded as {1.0: Mon 17:00} after a full-time
                        // task A, and task B needs it at 0.5. Since 1.0 + 0.5 > 1.0, B's start
                        // moves to Mon 17:00.
                        DateTime newStart = start;
                        Dictionary<Resource, double> resourcesToAssociate = taskResourcesList[task1];

                        // Get the latest start over all resources   
                        foreach (Resource resource in resourcesToAssociate.Keys)
                        {
                            double effort = resourcesToAssociate[resource];
                            Dictionary<double, DateTime> effortDates;
                            if (resourceAvailability.TryGetValue(resource, out effortDates))
                            {
                                foreach (double effort2 in effortDates.Keys)
                                {
                                    // Only levels that would exceed full allocation together with
                                    // this task's effort delay it; for example, a recorded 0.4
                                    // with a new 0.5 gives 0.9 and does not delay.
                                    if ((effort2 + effort) > 1.0)
                                    {
                                        DateTime date = effortDates[effort2];
                                        if (date > newStart)
                                            newStart = date;
                                    }
                                }
                            }
                        }

                        // Tasks already in progress keep their start unless includeCompletingTasks
                        // is set, yet they still occupy their resources below.
                        if (includeCompletingTasks || (task1.ProgressPercent == 0.0))
                        {
                            if (newStart != task1.StartTime)
                                task1.StartTime = newStart;
                        }

                        // Read after the possible move, so the recorded occupancy uses the task's
                        // updated end.
                        DateTime endTime = task1.EndTime;

                        // Update the effort availability list for registered resources      
                        foreach (Resource resource in resourcesToAssociate.Keys)
                        {
                            double effort = resourcesToAssociate[resource];

                            if (!resourceAvailability.ContainsKey(resource))
                                resourceAvailability.Add(resource, new Dictionary<double, DateTime>());

                            Dictionary<double, DateTime> effortDates = resourceAvailability[resource];
                            // The task's own effort is occupied until its end. Each existing level
                            // still busy after newStart is stacked with this effort until the
                            // earlier of the two dates. Continuing the example, the old 1.0 level
                            // ends exactly at B's start, so only {0.5: Tue 17:00} is added.
                            Dictionary<double, DateTime> newEffortDates = new Dictionary<double, DateTime>();
                            newEffortDates.Add(effort, endTime);

                            foreach (double key in effortDates.Keys)
                            {
                                double newEffort = key;
                                DateTime date = effortDates[newEffort];

                                if (date > newStart)
                                {
                                    if (date < endTime)
                                        newEffortDates.Add(newEffort + effort, date);
                                    else
                                        newEffortDates.Add(newEffort + effort, endTime);
                                }
                            }

                            foreach (double key in newEffortDates.Keys)
                            {
                                double newEffort = key;
                                DateTime date = newEffortDates[newEffort];

                                // When a level already exists, the later of the two dates is kept.
                                if (!effortDates.ContainsKey(newEffort))
                                    effortDates.Add(newEffort, date);
                                else if (date > effortDates[newEffort])
                                    effortDates[newEffort] = date;
                            }
                        }

                        processedList.Add(task1);
                    }
                }
                // Processed tasks are removed only after the round, which keeps
                // taskWaitingList.Keys unchanged while it is being enumerated.
                foreach (Task task in processedList)
                    taskWaitingList.Remove(task);

                // A round that processed nothing means the remaining tasks wait on one another;
                // levelling stops and leaves them unchanged.
                if (taskWaitingList.Count == size)
                    return;

                size = taskWaitingList.Count;
            }
        }

        internal virtual void OnNewTaskAdded(NewTaskAddedEventArgs args)
        {
            if (NewTaskAdded != null)
                NewTaskAdded(this, args);
        }

        /// <summary>
        /// First drops the links directly between from and to found in to's subtree. Links reached
        /// through from's successors that lead to to, and through to's successors that lead back to
        /// from, are removed by RemoveDependencyAssociatedWith. The whole check is then repeated
        /// for each child of to.
        /// </summary>
        internal void RemoveDependenciesWithCheck(Task from, Task to)
        {
            RemoveDependencies(from, to);

            foreach (Dependency successor in this.Dependencies.GetSuccessors(from))
            {
                RemoveDependencyAssociatedWith(successor, to);
            }
            
            foreach (Dependency successor in this.Dependencies.GetSuccessors(to))
            {
                RemoveDependencyAssociatedWith(successor, from);
            }

            foreach (Task child in to.ChildTasks)
            {
                this.RemoveDependenciesWithCheck(from, child);
            }
        }

        /// <summary>
        /// Dependencies of the task and all its descendants are removed before the task leaves its
        /// collection. The collection change then unregisters the subtree from the ID dictionary.
        /// </summary>
        internal void RemoveTask(Task parent, Task taskToDelete)
        {
            ValidateDependenciesOnDel(taskToDelete);
            if (parent != null)
                parent.ChildTasks.Remove(taskToDelete);
            else
                this.Tasks.Remove(taskToDelete);
        }

        /// <summary>
        /// Gets the tasks that the task itself reports as critical against the latest end time of all tasks.
        /// </summary>
        internal List<Task> GetCriticalTasks(TimeSpan slack)
        {
            // projectEnd is the latest EndTime of all tasks. With no tasks it stays at MinValue
            // and the result is an empty list.
            DateTime projectEnd = DateTime.MinValue;
            Task[] tasks = AllTasks;
            foreach (Task task in tasks)
            {
                if (task.EndTime > projectEnd)
                    projectEnd = task.EndTime;
            }

            List<Task> criticalTasks = new List<Task>();
            foreach (Task task in tasks)
            {
                if (task.IsCritical(projectEnd, slack, null))
                    criticalTasks.Add(task);
            }

            return criticalTasks;
        }
        #endregion

        #region private
        #region event handlers
        /// <summary>
        /// sender is a Task when the change comes from a child collection, and the root collection
        /// otherwise. A task added under a parent first loses its links to that parent, then it and
        /// its subtree are registered by ID. Removed tasks are unregistered together with their
        /// subtrees.
        /// </summary>
        void OnTaskCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Task parentTask = sender as Task;

            if (e.NewItems != null)
            {
                foreach (Task task in e.NewItems)
                {
                    if (parentTask != null)
                        RemoveDependencies(parentTask, task);

                    AddTaskToDictionary(task);
                }
            }
            else if (e.OldItems != null)
            {
                foreach (Task task in e.OldItems)
                    ConstructHierarchyFromID(task);
            }
        }

        /// <summary>
        /// Removals are reported before additions, so in a replace the To task drops the old link
        /// before it learns of the new one.
        /// </summary>
        private void OnDependenciesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Dependency dependency in e.OldItems)
                    dependency.To.OnRemovedPredecessorDependency(dependency);

            if (e.NewItems != null)
                foreach (Dependency dependency in e.NewItems)
                    dependency.To.OnAddedPredecessorDependency(dependency);
        }

        /// <summary>
        /// Walks the list from the end, so the loop stays correct even when each Remove shortens
        /// this same list. The method then repeats for every descendant.
        /// </summary>
        private void ValidateDependenciesOnDel(Task task)         // Recursive
        {
            IList<Dependency> dependencyCollection = this.m_dependencies[task];
            if (dependencyCollection != null)
            {
                for (int i = ((ICollection<Dependency>)dependencyCollection).Count - 1; i >= 0; --i)
                {
                    Dependency dependency = dependencyCollection[i];
                    this.Dependencies.Remove(dependency);
                }
            }

            foreach (Task child in task.ChildTasks)
            {
                ValidateDependenciesOnDel(child);
            }
        }
        #endregion

        #region methods
        #region internal
        /// <summary>
        /// MinValue and MaxValue act as unset markers and pass through, as does any time when no
        /// schedule is set.
        /// </summary>
        internal DateTime GetCompleteWorkTimeStart(DateTime time)
        {
            if (time != DateTime.MinValue && time != DateTime.MaxValue && this.WorkTimeSchedule != null)
                return WorkTimeSchedule.GetCompleteWorkTimeStart(time);
            else
                return time;
        }

        /// <summary>
        /// When summary times are calculated automatically, only leaves receive a start and
        /// summaries follow their children. Each task that gets a start takes the later of start
        /// and its PreferredStartTime; for example, start Mon 08:00 with a preferred Tue 08:00
        /// gives Tue 08:00.
        /// </summary>
        internal void AssignStartFinishWithValidations(Task summaryTask, DateTime start)
        {
            if (summaryTask.ChildTasks.Count > 0 && AutoCalculateSummaryTaskTimes)
            {
                foreach (Task child in summaryTask.ChildTasks)
                    AssignStartFinishWithValidations(child, start);
            }
            else
            {
                if (summaryTask.PreferredStartTime > start)
                    start = summaryTask.PreferredStartTime;

                summaryTask.StartTime = start;
            }
        }

        /// <summary>
        /// Registering the same instance again is accepted. A different task with an existing ID
        /// throws before the dictionary is touched. maxTaskId tracks the largest ID seen, and the
        /// subtree is registered recursively.
        /// </summary>
        private void AddTaskToDictionary(Task task)
        {
            Task dictionaryEntry = null;

            if (!m_taskById.TryGetValue(task.ID, out dictionaryEntry))
                dictionaryEntry = null;

            // In the message, {2} is the ID, {0} the new task's name and {1} the existing task's
            // name.
            if ((dictionaryEntry != null) && (dictionaryEntry != task))
                throw new Exception(string.Format("A new task ({0}) with the ID ({2}) same as another task ({1}) was added. This is not supported.", task.TaskName, dictionaryEntry.TaskName, task.ID));

            m_taskById[task.ID] = task;

            if (maxTaskId < task.ID)
                maxTaskId = task.ID;

            foreach (Task child in (Collection<Task>)task.ChildTasks)
                AddTaskToDictionary(child);
        }

        /// <summary>
        /// Makes sure that Dependencies are deleted when a Task is changed from child to parent.
        /// This is important as there will be additional calls after cutting the task 
        /// to delete the task from the DataBound Collection.
        /// </summary>
        /// <param name="parentTask">new parent</param>
        /// <param name="child">the task that is being added as a child to the new parent</param>
        private void RemoveDependencies(Task parentTask, Task child)
        {
            // Only links whose other end is parentTask are removed; other links of child stay. The
            // same filter is applied to every descendant of child.
            IList<Dependency> dependencyCollection = this.m_dependencies[child];
            if (dependencyCollection != null)
            {
                for (int i = ((ICollection<Dependency>)dependencyCollection).Count - 1; i >= 0; --i)
                {
                    Dependency dependency = dependencyCollection[i];
                    if (dependency.From == parentTask || dependency.To == parentTask)
                        this.Dependencies.Remove(dependency);
                }
            }

            foreach (Task sibling in child.ChildTasks)
            {
                RemoveDependencies(parentTask, sibling);
            }
        }

        // Remove a dependency only if it is associated with both 'from' and 'to'.
        private void RemoveDependencyAssociatedWith(Dependency dependency, Task task)
        {
            // A direct link to task is removed at once. Otherwise the search follows the
            // successors of dependency.To; if a child of dependency.To is an ancestor of task, the
            // dependency is removed and the search through further children stops, and otherwise
            // that child's successors are searched. The final loop repeats this for each child of
            // task, which the direct-match return skips.
            if (dependency.To == task)
            {
                this.Dependencies.Remove(dependency);
                return;
            }
            else
            {
                foreach (Dependency successor in this.Dependencies.GetSuccessors(dependency.To))
                {
                    RemoveDependencyAssociatedWith(successor, task);
                }

                foreach (Task child in dependency.To.ChildTasks)
                {
                    if (IsAncestor(child, task))
                    {
                        this.Dependencies.Remove(dependency);
                        break;
                    }
                    else
                    {
                        foreach (Dependency successor in this.Dependencies.GetSuccessors(child))
                        {
                            RemoveDependencyAssociatedWith(successor, task);
                        }
                    }
                }
            }

            foreach (Task child in task.ChildTasks)
                RemoveDependencyAssociatedWith(dependency, child);
        }
        #endregion
        #endregion

        #region data binding
        /// <summary>
        /// The cast succeeds because m_tasks is always built by CreateTaskCollection.
        /// </summary>
        public TaskCollection DataBoundTasks
        {
            get { return (TaskCollection)this.Tasks; }
        }

        /// <summary>
        /// The parser's error text is ignored. Unknown IDs and links refused by CanAddNewDependency
        /// are skipped, so loading continues past a bad predecessor entry.
        /// </summary>
        void InitializeDependencyList(Task task)
        {
            if (!string.IsNullOrEmpty(task.PredecessorIndexString))
            {
                int[] taskIDs;
                DependencyType[] dependencyTypes;
                TimeSpan[] dependencyLags;
                string errorString;

                GanttModel.GetPredecessorData(task.PredecessorIndexString, out taskIDs, out dependencyTypes, out dependencyLags, out errorString);

                for (int iPred = 0; iPred < taskIDs.Length; ++iPred)
                {
                    Task fromTask = this[taskIDs[iPred]];
                    if (fromTask != null)
                    {
                        // Checking first means CreateNewDependencyInternal will not throw for a
                        // refused link.
                        if (CanAddNewDependency(fromTask, task))
                            CreateNewDependencyInternal(fromTask, task, dependencyTypes[iPred], dependencyLags[iPred]);
                    }  
                    // Intentionally ignore if dependencies cannot be added because of cycle or dependencies already exist etc.

                }
            }
        }

        Task ConstructTask(object boundObject)
        {
            return new Task(this,
                            boundObject,
                            taskIdBinding,
                            predecessorIndexStringBinding,
                            startTimeBinding,
                            indentLevelBinding,
                            taskNameBinding,
                            stateBinding,
                            stageNameBinding,
                            resourceNamesBinding,
                            sortOrderBinding,
                            durationBinding,
                            resourceSourceNameBinding);
        }

        /// <summary>
        /// ToStringFromList selects the direction. Parsing clears the assignment list and rebuilds
        /// it from the string against GanttResources; formatting writes the current assignments
        /// back to e.ResourceString.
        /// </summary>
        private void OnResourceListResolution(object sender, ResourcesResolutionEventArgs e)
        {
            if (!e.ToStringFromList)
            {
                e.Assignments.Clear();
                ResourcesConverter.ConvertFromString(e.ResourceString, GanttResources, e.Assignments);
            }
            else    // To String
                e.ResourceString = ResourcesConverter.ConvertToString(e.Assignments);
        }
        #endregion

        #region value conversion
        #region methods
        /// <summary>
        /// Matching is case-insensitive, so "SS", "ss" and "Ss" give the same type. An unknown code
        /// returns false and still sets type to FinishToStart.
        /// </summary>
        static bool GetDependencyType(string typeString, out DependencyType type)
        {
            typeString = typeString.ToLower();
            switch (typeString)
            {
                case "ss":
                    type = DependencyType.StartToStart;
                    return true;

                case "sf":
                    type = DependencyType.StartToFinish;
                    return true;

                case "fs":
                    type = DependencyType.FinishToStart;
                    return true;

                case "ff":
                    type = DependencyType.FinishToFinish;
                    return true;

                default:
                    type = DependencyType.FinishToStart;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Each comma-separated entry is an ID, an optional two-letter type and an optional lag in
        /// hours after + or -. For example, "3SS+2, 5-1.5, 5FF" yields ID 3 StartToStart with +2 h
        /// and ID 5 FinishToStart with -1.5 h; the second 5 is dropped as a duplicate. Errors
        /// accumulate in errorString while the valid entries are still returned.
        /// </summary>
        internal static void GetPredecessorData(string predecessorIndexString, out int[] taskIDs, out DependencyType[] dependencyTypes, out TimeSpan[] dependencyLags, out string errorString)
        {
            errorString = string.Empty;
            IList<int> taskIDList = new List<int>();
            IList<DependencyType> dependencyTypeList = new List<DependencyType>();
            IList<TimeSpan> dependencyLagList = new List<TimeSpan>();

            if (!string.IsNullOrEmpty(predecessorIndexString))
            {
                string[] dependencyStrings = predecessorIndexString.Split(',');

                foreach (string dependencystr in dependencyStrings)
                {
                    string depString = dependencystr.Trim();

                    if (depString.Length > 0)
                    {
                        string[] dependencyIdEq;
                        bool bLagPositive = true;
                        // Any '-' marks a negative lag; "5-1.5" splits into "5" and "1.5". Only
                        // the first two parts of a split are used.
                        if (depString.Contains('-'))
                        {
                            dependencyIdEq = depString.Split('-');
                            bLagPositive = false;
                        }
                        else
                            dependencyIdEq = depString.Split('+');

                        int taskId = -1;
                        DependencyType type = DependencyType.FinishToStart;
                        TimeSpan lag = TimeSpan.Zero;

                        string id = dependencyIdEq[0].Trim();

                        // A bare number is a FinishToStart link. Otherwise the last two characters
                        // are taken as the type code, so "10SS" becomes ID 10 and type "SS".
                        if (!int.TryParse(id, out taskId))
                        {
                            // Text of one character, such as "x", cannot hold a type code; it is
                            // reported and the entry skipped.
                            if (id.Length < 2)
                            {
                                errorString += string.Format("Unexpected string encountered: {0}. (Valid examples: 10, 10SS, 5FS, etc.)", id);
                                continue;
                            }

                            taskId = -1;
                            string depTypeString = id.Substring(id.Length - 2, 2);
                            id = id.Substring(0, id.Length - 2);
                            if (!int.TryParse(id, out taskId))
                            {
                                taskId = -1;
                                errorString += id + " is not a valid ID (number).";
                            }

                            // An unknown type code is reported, but the entry is kept as
                            // FinishToStart, because GetDependencyType sets that type on failure.
                            if (taskId != -1 && !GetDependencyType(depTypeString, out type))
                                errorString += depTypeString + " is not a valid Dependency Type";
                        }

                        if (taskId != -1)
                        {
                            if (dependencyIdEq.Length > 1)
                            {
                                double value = 0.0;
                                // A lag that does not parse is reported and left as zero hours;
                                // the link itself is still added.
                                if (!double.TryParse(dependencyIdEq[1].Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                                    errorString += dependencyIdEq[1].Trim() + " is not a valid lag string. Specify a valid number.";

                                lag = TimeSpan.FromHours(value);
                                if (!bLagPositive)
                                    lag = -lag;
                            }

                            // The first entry for an ID wins; later entries with the same ID are
                            // ignored.
                            if (taskIDList.IndexOf(taskId) == -1)
                            {
                                taskIDList.Add(taskId);
                                dependencyTypeList.Add(type);
                                dependencyLagList.Add(lag);
                            }
                        }
                    }
                }
            }

            // The three arrays are parallel: index i of each describes the same link.
            taskIDs = new int[taskIDList.Count];
            taskIDList.CopyTo(taskIDs, 0);

            dependencyTypes = new DependencyType[dependencyTypeList.Count];
            dependencyTypeList.CopyTo(dependencyTypes, 0);

            dependencyLags = new TimeSpan[dependencyLagList.Count];
            dependencyLagList.CopyTo(dependencyLags, 0);
        }
        #endregion
        #endregion

        #endregion

        #region Worktime helper methods

        /// <summary>Given two dates, provides the total effort hours between them.</summary>
        /// <param name="fromDate">From date marks the beginning of the date range.</param>
        /// <param name="toDate">to date marks the end of the date range.</param>
        internal TimeSpan EffortBetween(DateTime fromDate, DateTime toDate)
        {
            // An unset start gives zero effort. Without a schedule the result is the plain time
            // difference, which is negative when toDate is earlier than fromDate.
            if (fromDate == DateTime.MinValue || fromDate == DateTime.MaxValue)
                return TimeSpan.Zero;
            
            if (WorkTimeSchedule != null)
                return WorkTimeSchedule.GetEffortBetweenDates(fromDate, toDate);
            else
                return toDate - fromDate;
        }

        /// <summary>
        /// Without a schedule the end is start plus effort, and any exception from that addition,
        /// such as leaving the DateTime range, yields MaxValue. With a schedule the result comes
        /// from CalculateFinishDate.
        /// </summary>
        internal DateTime GetEndDateAfterEffort(DateTime start, TimeSpan effort)
        {
            DateTime end;

            if (WorkTimeSchedule == null)
            {
                try
                {
                    end = start + effort;
                }
                catch (Exception)
                {
                    end = DateTime.MaxValue;
                }
            }
            else
                return WorkTimeSchedule.CalculateFinishDate(start, effort);

            return end;
        }

        internal TimeSpan GetEffort(Task task)
        {
            return task.Effort;
        }

        /// <summary>
        /// Returns the given effort unchanged; task does not affect the result.
        /// </summary>
        internal TimeSpan GetTotalEffort(TimeSpan effort, Task task)
        {
            return effort;
        }

        /// <summary>
        /// Passes the current schedule, which may be null, to DateTimeUtils.
        /// </summary>
        internal DateTime CalculateFinishDate(DateTime startTime, TimeSpan requiredDuration)
        {
            return Prirador.SharePoint.GanttView.Controls.Utils.DateTimeUtils.CalculateFinishDate(startTime, requiredDuration, this.WorkTimeSchedule);
        }

        /// <summary>
        /// The start is first moved to the beginning of complete work time, and the finish is then
        /// computed from that moved start. For example, with no schedule, start Mon 09:00 and 8 h
        /// of effort give Mon 09:00 to Mon 17:00.
        /// </summary>
        internal void GetCompleteStartFinish(DateTime start, TimeSpan effort, ref DateTime completeStart, ref DateTime completeFinish)
        {
            completeStart = start;

            completeFinish = completeStart + effort;
            completeStart = GetCompleteWorkTimeStart(completeStart);
            completeFinish = GetEndDateAfterEffort(completeStart, effort);
        }

        /// <summary>
        /// The default link is FinishToStart with no lag.
        /// </summary>
        internal Dependency CreateNewDependency(Task from, Task to)
        {
            return CreateNewDependency(from, to, DependencyType.FinishToStart, TimeSpan.Zero);
        }
        #endregion

        #region IDependencyValidation
        /// <summary>
        /// Goes through the same validation as loading, so a refused pair throws ArgumentException.
        /// The successor task is then notified of its new predecessor link.
        /// </summary>
        public Dependency CreateNewDependency(Task from, Task to, DependencyType type, TimeSpan lag)
        {
            Dependency newDependency = this.CreateNewDependencyInternal(from, to, type, lag);
            to.OnAddedPredecessorDependency(newDependency);

            return newDependency;
        }

        /// <summary>
        /// Any parse error is returned unchanged as the message. Otherwise every referenced ID must
        /// belong to a task in this model; the string is not checked against existing links or
        /// ancestry.
        /// </summary>
        public bool ValidatePredecessorString(string predIndexString, Task editedTask, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (!string.IsNullOrEmpty(predIndexString))
            {
                int[] taskIDs;
                DependencyType[] dependencyTypes;
                TimeSpan[] dependencyLags;

                GanttModel.GetPredecessorData(predIndexString, out taskIDs, out dependencyTypes, out dependencyLags, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                    return false;

                for (int iPred = 0; iPred < taskIDs.Length; ++iPred)
                {
                    if (this[taskIDs[iPred]] == null)
                    {
                        errorMessage = taskIDs[iPred] + " is not a valid Task ID";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A link from a task to itself, or a second link between the same pair, is refused before
        /// the recursive check runs.
        /// </summary>
        internal bool CanAddNewDependency(Task from, Task to)
        {
            // If we are not validating the dependency settings, then always allow the operation
            if (!ValidateDependencySetting)
                return true;

            if (from == to || Dependencies.DoesDependencyExist(from, to, false))
                return false;

            return GetValidDependency(from, to, null);
        }

        /// <summary>
        /// Refuses a pair when either task is an ancestor of the other. It then repeats the check
        /// for from against each child and successor of to, and for each child and predecessor of
        /// from against to. processedTuples records each pair's result so that a pair reached again
        /// along another path is answered from the record.
        /// </summary>
        bool GetValidDependency(Task from, Task to, Dictionary<string, bool> processedTuples)
        {
            // If we are not validating the dependency settings, then always allow the operation
            if (!ValidateDependencySetting)
                return true;

            if (processedTuples == null)
                processedTuples = new Dictionary<string, bool>();

            // Keys join the two IDs with a dash, so the pair 3 and 12 is stored as "3-12",
            // distinct from "12-3".
            string key = string.Format("{0}-{1}", from.ID, to.ID);

            bool result;
            if (processedTuples.TryGetValue(key, out result))
            {
                return result;
            }

            if (this.IsAncestor(from, to) || this.IsAncestor(to, from))
            {
                processedTuples.Add(key, false);
                return false;
            }

            // Ensure that if this (from --> to) dependency is added, none of the successors/children of the to task
            // would have a cyclic dependency.
            foreach (Task child in to.ChildTasks)
            {
                if (!GetValidDependency(from, child, processedTuples))
                {
                    processedTuples.Add(key, false);
                    return false;
                }
            }
            foreach (Dependency successor in Dependencies.GetSuccessors(to))
            {
                if (!GetValidDependency(from, successor.To, processedTuples))
                {
                    processedTuples.Add(key, false);
                    return false;
                }
            }

            // Ensure that if this (from --> to) dependency is added, none of the predecessors/parent of the from task
            // are also successor/ancestor of the to task.
            foreach (Task child in from.ChildTasks)
            {
                if (!GetValidDependency(child, to, processedTuples))
                {
                    processedTuples.Add(key, false);
                    return false;
                }
            }
            foreach (Dependency dependencyToPred in Dependencies.GetPredecessors(from))
            {
                if (!GetValidDependency(dependencyToPred.From, to, processedTuples))
                {
                    processedTuples.Add(key, false);
                    return false;
                }
            }

            processedTuples.Add(key, true);
            return true;
        }
        #endregion

# region Member variables
        /// <summary>
        /// The root task collection; its change events feed the ID dictionary.
        /// </summary>
        private TaskCollection m_tasks;
        private DependenciesCollection m_dependencies;
        private GanttResourcesCollection m_ganttResources;
        /// <summary>
        /// Null when no work-time schedule is set; the helpers then use plain date arithmetic.
        /// </summary>
        private WorkTimeSchedule m_schedule;

        // ID for any new task to be added.
        private int maxTaskId = -1;

        #endregion
    }
}
