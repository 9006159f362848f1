using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using System.Collections.ObjectModel;
using Prirador.SharePoint.GanttView.Controls.Utils;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using System.Collections.Specialized;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Wrapper around a regular ObservableCollection that maintains a list of 
    /// GanttTaskView objects
    /// </summary>
    public class GanttTaskViewCollection : ObservableCollection<GanttTaskView>
    {
        #region Member Variables

        /// <summary>
        /// Dictionary of task views
        /// </summary>
        private Dictionary<Task, GanttTaskView> _TaskViewDict = new Dictionary<Task, GanttTaskView>();

        /// <summary>
        /// Set to true while making a move operation
        /// </summary>
        private bool _MovingItems;

        /// <summary>
        /// Gantt Model
        /// </summary>
        private GanttModel model;

        /// <summary>
        /// GanttControl
        /// </summary>
        private GanttControl Owner;

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public GanttTaskViewCollection(GanttModel model, GanttControl ganttControl)
        {
            // The collection is built before the model event is hooked, so a task added to the
            // model during construction is not seen twice.
            this.model = model;
            Owner = ganttControl;
            InitFromModel();
            InitEvents();
        }

        #endregion

        #region Events

        #region RowVisiblityChanged

        /// <summary>
        /// RowVisiblityChanged Event
        /// </summary>
        public event EventHandler RowVisiblityChanged;

        /// <summary>
        /// Fires RowVisiblityChanged event
        /// </summary>
        protected virtual void OnRowVisiblityChanged()
        {
            if (RowVisiblityChanged != null)
            {
                RowVisiblityChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears collection and view nad rebuilds from model
        /// </summary>
        private void InitFromModel()
        {
            // Clear goes through ClearItems, which unhooks ExpandedChanged and empties the
            // dictionary before the rows are rebuilt.
            Clear();

            // Only root tasks are walked here; InitTask recurses into children, so rows come out
            // in depth-first order with each parent directly above its subtree.
            foreach (Task task in model.Tasks)
            {
                InitTask(task, null, model, 0);
            }
        }

        /// <summary>
        /// Handles task view IsExpanded changed events
        /// </summary>
        private void OnTaskViewIsExpandedChanged(object sender, EventArgs e)
        {
            // Rows after this one are refreshed because rows below a collapsed or expanded parent
            // may change visibility; rows above cannot depend on it.
            GanttTaskView taskView = sender as GanttTaskView;

            // There are probably new visible rows, so we need to make the 
            // following rows adjust their visibility:
            for (int i = IndexOf(taskView) + 1; i < this.Count; i++)
            {
                this[i].UpdateVisibility();
            }

            OnRowVisiblityChanged();
        }

        /// <summary>
        /// Creates a view for a task, recursively
        /// </summary>
        /// <param name="task"></param>
        /// <param name="model"></param>
        /// <param name="indentLevel"></param>
        private void InitTask(Task task, GanttTaskView parentTaskView, GanttModel model, int indentLevel)
        {
            GanttTaskView taskView = new GanttTaskView(task, parentTaskView, model, Owner);

            // Expand node based on settings of user
            bool? UserSetting = null;
            // A saved user choice wins over the depth limit; the limit only applies when no choice
            // is stored for this task ID.
            if (Prirador.SharePoint.GanttView.Book.addinExpander != null) { UserSetting = Prirador.SharePoint.GanttView.Book.addinExpander.addinExpander_getExpanderSettings(task.ID); }
            // With StopExpandLevel 2, tasks at indent 1 and deeper start collapsed, so only roots
            // and their children show; a limit of 0 or less disables this.
            if ( !UserSetting.HasValue && Owner.StopExpandLevel > 0 && indentLevel >= Owner.StopExpandLevel - 1)
            {
                UserSetting = false;
            }

            //// Set the expanded state based on the UserSetting.
            if (UserSetting.HasValue && taskView.IsParent)
                taskView.IsExpanded = (bool)UserSetting;


            // The parent is added before its children, keeping each subtree contiguous after its
            // parent row; Add also registers the view in the dictionary through
            // OnCollectionChanged.
            Add(taskView);

            foreach (Task childTask in task.ChildTasks)
            {
                InitTask(childTask, taskView, model, indentLevel + 1);
            }
        }

        /// <summary>
        /// Sets up events
        /// </summary>
        private void InitEvents()
        {
            model.NewTaskAdded += OnModelNewTaskAdded;
        }

        /// <summary>
        /// Event Handler for when a new task has been added from the owner grid. Since we need to insert this at the proper position,
        /// it's best that the task has already been added to the model, and some extra justification performed here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnModelNewTaskAdded(object sender, NewTaskAddedEventArgs e)
        {
            Task newTask = e.NewTask;

            int IndentLevel = 0;


            // Make sure it's not a summary task, who would have to have a corresponding summary date generated!
            if (newTask.ChildTasks.Count > 0)
            {
                // Only leaf tasks are accepted here because the recursive InitTask would add child
                // rows that the model has not announced.
                throw new NotSupportedException("Encountered a newly added task which already has children. This is not supported.");
            }

            // Grab the parent
            GanttTaskView ParentView = null;

            if (e.Parent != null)
            {
                // This indexer reads the dictionary directly, so a parent with no view throws
                // KeyNotFoundException before the null check is reached.
                ParentView = this[e.Parent];

                if (ParentView == null)
                {
                    throw new NotSupportedException("Encountered a new task whose parent task is not already in the view.");
                }

                // The new row is one level deeper than its parent; root tasks stay at level 0.
                IndentLevel = ParentView.IndentLevel + 1;
            }

            // A child row goes right after the last row of its parent's subtree.
            int insertIndex = Count;
            if (ParentView != null)
            {
                insertIndex = IndexOf(ParentView) + 1;
                while (insertIndex < Count && this[insertIndex].IndentLevel > ParentView.IndentLevel)
                    insertIndex++;
            }

            // InitTask appends at the end of the collection; the new row is then moved there.
            InitTask(newTask, ParentView, model, IndentLevel);
            if (insertIndex < Count - 1)
                base.Move(Count - 1, insertIndex);
        }

        /// <summary>
        /// When a GanttTaskView is removed from the collection this method is called so that
        /// the TaskViewDict can be kept in sync
        /// </summary>
        private void RemoveTaskView(GanttTaskView taskView)
        {
            // Removing the handler here keeps a removed row from still driving visibility updates
            // of the rows that follow it.
            _TaskViewDict.Remove(taskView.Task);
            
            taskView.ExpandedChanged -= OnTaskViewIsExpandedChanged;
        }

        /// <summary>
        /// Register view in Dict
        /// </summary>
        /// <param name="taskView"></param>
        private void AddTaskView(GanttTaskView taskView)
        {
            // Indexer assignment replaces an existing entry for the same task instead of throwing
            // on a duplicate key.
            _TaskViewDict[taskView.Task] = taskView;

            taskView.ExpandedChanged += OnTaskViewIsExpandedChanged;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true if the collection contains the following task
        /// </summary>
        public bool Contains(Task task)
        {
            return _TaskViewDict.ContainsKey(task);
        }

        /// <summary>
        /// Moves the range of tasks from start to start + count to dest. Since rows that make up a
        /// row are not explicity modeled,(they are determined by IsExpanded),
        /// the final destination is determined by searching for the correct insertion point after start + count
        /// </summary>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="dest"></param>
        public int Move(int start, int count, int dest)
        {
            // UI updates are suspended for the whole move, and the flag is reset in finally even
            // if an index is out of range.
            using (new Utils.DispatcherUpdateSuspender())
                try
                {
                    // While this is set, RemoveItem skips its per-row visibility pass; the
                    // renumbering loop below refreshes the affected range once instead.
                    _MovingItems = true;

                    // The range of sort orders that must be renumbered after the move
                    // is determined by when the least recently modified row and the most recently
                    // modified row
                    int n1, n2;
                    int newStart;

                    // Example moving down: start 1, count 3, dest 5. Each pass takes the item at 1
                    // and inserts it at 4, so the three items end at 2..4 and newStart is 5 - 3 =
                    // 2.
                    if (dest > start)
                    {
                        // 1 [2 3 4] 5 6 7 move to 5

                        n1 = start;
                        // The last element that must be renumbered is the one at dest - 1
                        n2 = dest - 1;

                        for (int ctr = 0; ctr < count; ctr++)
                        {
                            GanttTaskView taskView = this[start];

                            // Each removal and insert raises a collection change, so the
                            // dictionary entry is removed and re-added and the handler unhooked
                            // and rehooked for every step.
                            RemoveAt(start);

                            InsertItem(dest - 1, taskView);
                        }

                        // Since count items are removed when counting along the items of the list to find 
                        // actual insertion point 
                        newStart = dest - count;
                    }
                    else
                    {
                        // 1 2 3 4 5 [6 7 8] move to 2
                        n1 = dest;
                        // The last element that must be renumbered is at the end of the range
                        n2 = start + count - 1;

                        // Example moving up: start 5, count 3, dest 1. Item 5 goes to 1, item 6 to
                        // 2, item 7 to 3, and every removal index stays valid because inserts
                        // happen before it.
                        for (int ctr = 0; ctr < count; ctr++)
                        {
                            GanttTaskView taskView = this[start + ctr];

                            // When remove, all the items after it shift down by 1 automatically
                            RemoveAt(start + ctr);

                            InsertItem(dest + ctr, taskView);
                        }

                        newStart = dest;
                    }

                    // Renumber all the tasks
                    for (int j = n1; j <= n2; j++)
                    {
                        // SortOrder is set to the row index, so only rows between n1 and n2
                        // change; rows outside that span keep their order values.
                        this[j].Task.SortOrder = j;
                        this[j].UpdateVisibility();
                    }

                    // The returned index is where the moved block now starts.
                    return newStart;
                }
                finally
                {
                    _MovingItems = false;
                }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// On Collection change, maintain the TaskView Dictionary
        /// if items are added or removed
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Listeners are notified before the dictionary is updated, so a handler that looks up
            // a task by view during this event sees the old state.
            base.OnCollectionChanged(e);

            if (e.OldItems != null)
            {
                foreach (GanttTaskView taskView in e.OldItems)
                {
                    RemoveTaskView(taskView);
                }
            }

            if (e.NewItems != null)
            {
                foreach (GanttTaskView taskView in e.NewItems)
                {
                    AddTaskView(taskView);
                }
            }
        }

        protected override void ClearItems()
        {
            // Reset notifications carry no OldItems, so views must be unregistered here, before
            // the base class empties the list.
            foreach (GanttTaskView taskView in this)
            {
                RemoveTaskView(taskView);
            }

            base.ClearItems();
        }

        protected override void RemoveItem(int index)
        {
            // Index now points at the row that followed the removed one; that row and all after it
            // are refreshed because a removed parent can reveal rows.
            base.RemoveItem(index);

            // Update when the collection is being internally removed
            if (!_MovingItems)
            {
                // After removing a computed task, new rows can be shown. Need to update succeding rows:
                for (int i = index; i < this.Count; i++)
                {
                    this[i].UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Returns the Y-index of the task taking into account those
        /// tasks which are computed and elided from the view.
        /// </summary>
        /// <returns></returns>
        public int VisibleIndexOf(GanttTaskView view)
        {
            // Hidden rows are skipped when counting, so the result is the row position on screen;
            // a view not in the collection gives the last visible index, or -1 if none is visible.
            int cur = -1;

            for (int i = 0; i < Count; i++)
            {
                if (this[i] == view)
                {
                    return cur + 1;
                }
                else if (this[i].IsVisible == Visibility.Visible)
                {
                    cur++;
                }
            }

            return cur;
        }

        /// <summary>
        /// Returns a GanttTaskView based on a Model Task
        /// </summary>
        public GanttTaskView this[Task task]
        {
            get
            {
                // Throws KeyNotFoundException for a task with no view; use Contains first when
                // that is possible.
                return _TaskViewDict[task];
            }
        }

        #endregion
    }
}
