/*
 * Keeps a flat list of row views that mirrors the model's task tree in depth-first order, so each
 * row follows its parent and comes before the parent's next sibling. A dictionary maps each task
 * to its view. OnCollectionChanged keeps that map and the ExpandedChanged subscriptions in step as
 * items are added, removed or moved. New model tasks are slotted in after their parent's subtree,
 * and Move shifts a block of rows and renumbers SortOrder across the touched range. Rows below a
 * change get RaiseVerticalPositionChanged so their positions refresh; _reorganizingViews stops
 * RemoveItem from doing this while Move runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    public class GanttTaskViewCollection : ObservableCollection<GanttTaskView>
    {
        private GanttModel _model;
        private GanttControl _control;
        /// <summary>
        /// Task-to-view lookup used by the indexer and Contains. It holds one entry per task, and a
        /// later view for the same task replaces the earlier one.
        /// </summary>
        private Dictionary<Task, GanttTaskView> _viewByTask = new Dictionary<Task, GanttTaskView>();
        /// <summary>
        /// True only inside Move, so the RemoveItem calls Move makes skip their per-row refresh.
        /// </summary>
        private bool _reorganizingViews;
        public event EventHandler RowVisiblityChanged;

        public GanttTaskViewCollection(GanttModel model, GanttControl control)
        {
            _model = model;
            _control = control;
            Initialize();
            model.NewTaskAdded += new NewTaskAddedEventHandler(model_NewTaskAdded);
        }

        protected override void ClearItems()
        {
            foreach (GanttTaskView view in this)
            {
                RemoveView(view);
            }

            // Clear raises a Reset notification that carries no OldItems, so the views must be
            // unregistered here before the base clears the list.
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            // Old items are unregistered before new ones are registered, so a moved item, which
            // appears in both lists, ends up registered.
            if (e.OldItems != null)
            {
                foreach (GanttTaskView oldView in e.OldItems)
                {
                    RemoveView(oldView);
                }
            }

            if (e.NewItems != null)
            {
                foreach (GanttTaskView newView in e.NewItems)
                {
                    RegisterView(newView);
                }
            }
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);

            // Move refreshes its whole affected range itself once it finishes.
            if (_reorganizingViews)
            {
                return;
            }

            // Refresh vertical position of subsequent views
            for (int index2 = index; index2 < base.Count; index2++)
            {
                this[index2].RaiseVerticalPositionChanged();
            }
        }

        private void Initialize()
        {
            // Clearing first lets the list be rebuilt from scratch. Only the model's top-level
            // tasks are walked here, because CreateAndAddTaskView recurses into the children.
            Clear();

            foreach (Task task in _model.Tasks)
            {
                CreateAndAddTaskView(task, null, _model, 0);
            }
        }

        private void RegisterView(GanttTaskView view)
        {
            // Uses indexer assignment, so a second view for the same task overwrites the first
            // entry instead of throwing.
            _viewByTask[view.Task] = view;
            view.ExpandedChanged += new EventHandler(view_ExpandedChanged);
        }

        private void RemoveView(GanttTaskView view)
        {
            _viewByTask.Remove(view.Task);
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in RegisterView.
            view.ExpandedChanged -= new EventHandler(view_ExpandedChanged);
        }

        private void view_ExpandedChanged(object sender, EventArgs e)
        {
            GanttTaskView view = (GanttTaskView)sender;
            // Expanding or collapsing shows or hides descendant rows, so any row after this one
            // may shift vertically. IndexOf is a linear search.
            for (int i = this.IndexOf(view) + 1; i < this.Count; i++)
            {
                this[i].RaiseVerticalPositionChanged();
            }

            OnRowVisiblityChanged();
        }

        private void model_NewTaskAdded(object sender, NewTaskAddedEventArgs e)
        {
            Task newTask = e.NewTask;
            int indentLevel = 0;
            // Only a childless task is accepted; any other task throws before the list is touched.
            if (newTask.ChildTasks.Count > 0)
            {
                throw new NotSupportedException(
                    "Encountered a newly added task which already has children. This is not supported.");
            }

            GanttTaskView parentView = null;
            if (e.Parent != null)
            {
                // Looks the parent up in the dictionary. The new row is indented one level deeper
                // than its parent, and top-level tasks stay at 0.
                parentView = this[e.Parent];
                if (parentView == null)
                {
                    throw new NotSupportedException(
                        "Encountered a new task whose parent task is not already in the view.");
                }

                indentLevel = parentView.IndentLevel + 1;
            }

            // A child row goes right after the last row of its parent's subtree.
            int insertIndex = this.Count;
            // Steps past each deeper-indented row after the parent. Example: a parent at index 2
            // with indent 0, rows 3 and 4 at indent 1 and row 5 at indent 0 gives insertIndex 5.
            // With no parent, the row stays at the end.
            if (parentView != null)
            {
                insertIndex = this.IndexOf(parentView) + 1;
                while (insertIndex < this.Count && this[insertIndex].IndentLevel > parentView.IndentLevel)
                {
                    insertIndex++;
                }
            }

            // The view is appended at the end first, then moved into place.
            CreateAndAddTaskView(newTask, parentView, _model, indentLevel);

            // Continuing the example with 7 rows before the add: the new view sits at 7, is moved
            // to 5, and rows 5 to 7 are refreshed. If insertIndex is the last index, the row is
            // already in place.
            if (insertIndex < this.Count - 1)
            {
                MoveItem(this.Count - 1, insertIndex);
                for (int i = insertIndex; i < this.Count; i++)
                {
                    this[i].RaiseVerticalPositionChanged();
                }
            }
        }

        protected virtual void OnRowVisiblityChanged()
        {
            if (RowVisiblityChanged != null)
            {
                RowVisiblityChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Moves count rows starting at start so they sit before the row that was at dest, and
        /// returns the block's new first index. Example with rows A to F: start 1, count 2, dest 5
        /// gives A D E B C F and returns 3; start 3, count 2, dest 1 also gives A D E B C F and
        /// returns 1. Each removal goes through RemoveItem, so the flag is set first and cleared in
        /// finally, even on an exception.
        /// </summary>
        public int Move(int start, int count, int dest)
        {
            int result;

            using (new UpdateScope())
            {
                try
                {
                    _reorganizingViews = true;

                    int rangeStart, rangeEnd, result2;
                    if (dest > start)
                    {
                        // Takes the row at start each time and inserts it at dest - 1, which keeps
                        // the block's order; rows from start to dest - 1 change position.
                        rangeStart = start;
                        rangeEnd = dest - 1;
                        for (int i = 0; i < count; i++)
                        {
                            GanttTaskView view = this[start];
                            base.RemoveAt(start);
                            base.InsertItem(dest - 1, view);
                        }

                        result2 = dest - count;
                    }
                    else
                    {
                        // Each block row is taken in turn from start + i and placed at dest + i;
                        // rows from dest to the block's old end change position.
                        rangeStart = dest;
                        rangeEnd = start + count - 1;
                        for (int i = 0; i < count; i++)
                        {
                            GanttTaskView view = this[start + i];
                            base.RemoveAt(start + i);
                            base.InsertItem(dest + i, view);
                        }

                        result2 = dest;
                    }

                    // SortOrder is set to the row's flat index, so the task order follows the list
                    // order across the touched range.
                    for (int i = rangeStart; i <= rangeEnd; i++)
                    {
                        this[i].Task.SortOrder = i;
                        this[i].RaiseVerticalPositionChanged();
                    }

                    result = result2;
                }
                finally
                {
                    _reorganizingViews = false;
                }
            }

            return result;
        }

        private void CreateAndAddTaskView(Task task, GanttTaskView parentView, GanttModel model, int indentLevel)
        {
            GanttTaskView newView = new GanttTaskView(task, parentView, model, _control);

            // Expansion priority: first a stored per-task state from AppSettings, then the level
            // limit below, and otherwise the view's own default.
            bool? defaultExpansionState = null;
            if (AppSettings.Instance != null)
            {
                defaultExpansionState = AppSettings.Instance.GetIsExpandedState(task.ID);
            }

            // If we have a limit on expansion, automatically collapse the
            // row if it is at the maximum level
            if (!defaultExpansionState.HasValue && _control.StopExpandLevel > 0 &&
                indentLevel >= _control.StopExpandLevel - 1)
            {
                // Example: a StopExpandLevel of 2 collapses rows at indent 1 and deeper, so only
                // the top two levels show. A value of 0 or less means no limit.
                defaultExpansionState = false;
            }


            // If we have a stored expansion state, expand or collapse the row 
            // to match it
            if (defaultExpansionState.HasValue && newView.IsParent)
            {
                // Applied only to rows that have children.
                newView.IsExpanded = defaultExpansionState.Value;
            }

            // Added before its children are recursed into, which gives parent-then-children order.
            this.Add(newView);

            foreach (Task childTask in task.ChildTasks)
            {
                CreateAndAddTaskView(childTask, newView, model, indentLevel + 1);
            }
        }

        public GanttTaskView this[Task task]
        {
            // Throws KeyNotFoundException for a task that has no view; check with Contains first.
            get { return _viewByTask[task]; }
        }

        public bool Contains(Task task)
        {
            return _viewByTask.ContainsKey(task);
        }

        /// <summary>
        /// Returns how many visible rows come before view. Example: visible, hidden, visible, then
        /// view gives 2. If view isn't in the list, the result is the number of visible rows minus
        /// one.
        /// </summary>
        public int VisibleIndexOf(GanttTaskView view)
        {
            int result = -1;
            for (int i = 0; i < base.Count; i++)
            {
                if (this[i] == view)
                {
                    return result + 1;
                }

                if (this[i].IsVisible == Visibility.Visible)
                {
                    result++;
                }
            }

            return result;
        }
    }
}
