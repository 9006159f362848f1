using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	/// <summary>
	/// Event arguments describing a move of rows.
	/// </summary>
	internal class MoveEventArgs : CancelEventArgs
	{
		#region Fields (4)

		private int _count;
		private int _destinationIndex;
		private bool _isForced;
		private int _startIndex;
		#endregion

		#region Constructors (1)

		/// <summary>
		/// Initializes the arguments class with the moved range and its destination.
		/// </summary>
		/// <param name="startIndex">Start index of the moved rows</param>
		/// <param name="count">Count of moved rows</param>
		/// <param name="destinationIndex">Destination row</param>
		/// <param name="isForced">Flag, if the move is forced</param>
		public MoveEventArgs(int startIndex, int count, int destinationIndex, bool isForced)
		{
			StartIndex = startIndex;
			Count = count;
			DestinationIndex = destinationIndex;
			IsForced = isForced;
		}

		#endregion

		#region Properties (4)

		/// <summary>
		/// Count of moved rows.
		/// </summary>
		public int Count { get { return _count; } private set { _count = value; } }

		/// <summary>
		/// Destination row of the move.
		/// </summary>
		public int DestinationIndex { get { return _destinationIndex; } private set { _destinationIndex = value; } }

		/// <summary>
		/// Gets whether the move is forced.
		/// </summary>
		public bool IsForced { get { return _isForced; } private set { _isForced = value; } }

		/// <summary>
		/// Start index of the moved rows.
		/// </summary>
		public int StartIndex { get { return _startIndex; } private set { _startIndex = value; } }

		#endregion

	}

	/// <summary>
	/// The rows of the gantt view as a flat list in depth-first order, with a map from each Task to
	/// its row.
	/// </summary>
	public class GanttTaskViewCollection : ObservableCollection<GanttTaskView>
	{
		#region Fields (3)

		/// <summary>
		/// Entries are added and removed only through OnCollectionChanged and ClearItems, so the
		/// map matches the items.
		/// </summary>
		private Dictionary<Task, GanttTaskView> _taskToViewMap = new Dictionary<Task, GanttTaskView>();
		private GanttControl _owner;
		private bool _skipVisuals;

		#endregion

		#region Constructors (1)

		/// <summary>
		/// Initializes a new instance of the <see cref="GanttTaskViewCollection"/> class.
		/// </summary>
		public GanttTaskViewCollection (GanttModel model, GanttControl owner)
		{
			_model = model;
			_owner = owner;
			InitializeFromModel ();
			SetupEvents ();
		}

		#endregion

		#region Properties (1)

		/// <summary>
		/// Gets the task view mapped to the given task.
		/// </summary>
		/// <param name="task">Task to return the view for.</param>
		public GanttTaskView this [Task task]
		{
			get
			{
				return _taskToViewMap [task];
			}
		}
		#endregion

		#region Methods (8)

		// Public Methods (3)

		/// <summary>
		/// Determines whether the view collection contains a view for the specified task.
		/// </summary>
		/// <param name="task">Task whose membership in the collection to test.</param>
		public bool Contains (Task task)
		{
			return _taskToViewMap.ContainsKey (task);
		}

		/// <summary>
		/// Move a row to specific position
		/// </summary>
		/// <param name="start">Start index for moving row(s)</param>
		/// <param name="count">Modes count of rows for moving</param>
		/// <param name="dest">Destination row</param>
		public int Move (int start, int count, int dest)
		{
			int returnDestinationIndex;

			using (new UpdateScope ())
			{
				try
				{
					// Suppresses the per-row refresh in RemoveItem during the move; the affected
					// range is refreshed once in the loop below.
					_skipVisuals = true;
					int startIndex, endIndex;
					// When moving down, each pass takes the item at start and puts it before dest,
					// which shifts down by one because of the removal; the block then sits at
					// dest-count.
					if (dest > start)
					{
						startIndex = start;
						endIndex = dest - 1;

						for (int i=0; i < count; ++i)
						{
							GanttTaskView view = this [start];
							RemoveAt (start);
							InsertItem (dest-1, view);
						}

						// Moving rows 2-3 (count 2) to dest 6 leaves them at 4 and 5, so 4 is
						// returned.
						returnDestinationIndex = dest-count;
					}
					else
					{
						startIndex = dest;
						endIndex = start + count - 1;

						for (int i=0; i < count; ++i)
						{
							// When moving up, the item at start+i goes to dest+i and the rows
							// between shift down.
							GanttTaskView view = this [start+i];
							RemoveAt (start+i);
							InsertItem (dest+i, view);
						}
						returnDestinationIndex = dest;
					}

					// SortOrder is rewritten only for rows whose position changed, keeping it
					// equal to the list index.
					for (int i = startIndex; i <= endIndex; ++i)
					{
						this [i].Task.SortOrder = i;
						this [i].RaiseVerticalPositionChanged ();
					}
				}
				finally
				{
					// Reset in finally so a failed move does not leave row refreshes turned off.
					_skipVisuals = false;
				}
			}

			return returnDestinationIndex;
		}

		/// <summary>
		/// Returns the position of the view among the visible rows.
		/// </summary>
		/// <param name="view">Task view to look for.</param>
		public int VisibleIndexOf (GanttTaskView view)
		{
			// Counts visible rows before the view; the view's own visibility is not checked.
			int visibleIndex = -1;

			for (int i = 0; i < Count; i++)
			{
				if (this [i] == view)
					return visibleIndex + 1;

				if (this [i].IsVisible == System.Windows.Visibility.Visible)
					visibleIndex++;
			}

			// When the view is absent this is the index of the last visible row, or -1 if none are
			// visible.
			return visibleIndex;
		}

		// Protected Methods (4)

		/// <summary>
		/// Clears the items.
		/// </summary>
		protected override void ClearItems ()
		{
			// Cleanup runs first because base.ClearItems raises a Reset event with no OldItems, so
			// OnCollectionChanged would not remove the handlers.
			foreach (GanttTaskView view in this)
			{
				CleanupAfterTaskView (view);
			}
			base.ClearItems ();
		}

		/// <summary>
		/// Raises the CollectionChanged event.
		/// </summary>
		protected override void OnCollectionChanged (NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged (e);

			// A replace lists both old and new items; cleanup comes first so the new view's map
			// entry is not removed when both share a task.
			if (e.OldItems != null)
				foreach (GanttTaskView view in e.OldItems)
					CleanupAfterTaskView (view);

			if (e.NewItems != null)
				foreach (GanttTaskView view in e.NewItems)
					WorkupTaskView (view);
		}

		/// <summary>
		/// Raises the <see cref="RowVisiblityChanged"/> event.
		/// </summary>
		protected virtual void OnRowVisiblityChanged ()
		{
			if (_rowVisibilityChanged != null)
				_rowVisibilityChanged (this, EventArgs.Empty);
		}

		/// <summary>
		/// Removes the item.
		/// </summary>
		/// <param name="index">Index of the item to be removed.</param>
		protected override void RemoveItem (int index)
		{
			base.RemoveItem (index);

			if (!_skipVisuals)
			{
				// Rows after the removed one get a new index and may change visibility, so each is
				// told to refresh.
				for (var i = index; i < Count; i++)
				{
					this [i].RaiseVerticalPositionChanged ();
				}
			}
		}

		// Private Methods (5)

		private void CleanupAfterTaskView (GanttTaskView view)
		{
			_taskToViewMap.Remove (view.Task);
			view.ExpandedChanged -= IsExpandedChanged;
		}

		private void InsertTasks (Task task, GanttTaskView parentView, GanttModel model, int indentLevel)
		{
			GanttTaskView view = new GanttTaskView (task, parentView, model, _owner);

			bool? isExpanded = null;
			// A saved expand state for the task comes first; only without one does StopExpandLevel
			// decide.
			if (ClientViewSettings.Current != null) isExpanded = ClientViewSettings.Current.GetTaskIsExpanded (task.ID);

			if (!isExpanded.HasValue)
			{
				// With StopExpandLevel 2, rows at indent 1 and deeper start collapsed; 0 or less
				// turns the limit off.
				if (_owner.StopExpandLevel>0 && indentLevel >= _owner.StopExpandLevel-1)
					isExpanded = false;
			}

			if (isExpanded.HasValue && view.IsParent)
				view.IsExpanded = isExpanded.Value;

			// The parent is added before its children, which keeps the list in depth-first order.
			base.Add (view);

			foreach (Task childTask in task.ChildTasks)
			{
				InsertTasks (childTask, view, model, indentLevel+1);
			}
		}

		private void InitializeFromModel ()
		{
			base.Clear ();

			foreach (Task task in _model.Tasks)
			{
				InsertTasks (task, null, _model, 0);
			}
		}

		private void model_NewTaskAdded (object sender, NewTaskAddedEventArgs e)
		{
			Task task = e.NewTask;
			int indentLevel = 0;

			// Only childless tasks are handled here, because one row is made for the task and none
			// for descendants.
			if (task.ChildTasks.Count > 0)
				throw new NotSupportedException ("Encountered a newly added task which already has children. This is not supported.");

			GanttTaskView parentView = null;
			if (e.Parent != null)
			{
				// The indexer throws KeyNotFoundException for an unknown parent, so the null check
				// below only catches a null stored in the map.
				parentView = this [e.Parent];

				if (parentView == null)
					throw new NotSupportedException ("Encountered a new task whose parent task is not already in the view.");

				indentLevel = parentView.IndentLevel + 1;
			}



			// A child row goes right after the last row of its parent's subtree.
			int insertIndex = Count;
			if (parentView != null)
			{
				insertIndex = IndexOf (parentView) + 1;
				while (insertIndex < Count && this [insertIndex].IndentLevel > parentView.IndentLevel)
					insertIndex++;
			}

			InsertTasks (task, parentView, _model, indentLevel);

			if (insertIndex < Count - 1)
			{
				MoveItem (Count - 1, insertIndex);
				for (int index = insertIndex; index < Count; index++)
				{
					this [index].RaiseVerticalPositionChanged ();
				}
			}
		}

		private void IsExpandedChanged (object sender, EventArgs e)
		{
			GanttTaskView taskView = (GanttTaskView)sender;

			// Every row after the toggled one is refreshed, not only its descendants, because any
			// later row may move.
			for (int index = IndexOf (taskView) + 1; index < Count; index++)
			{
				this [index].RaiseVerticalPositionChanged ();
			}

			OnRowVisiblityChanged ();
		}

		private void SetupEvents ()
		{
			_model.NewTaskAdded += new NewTaskAddedEventHandler (model_NewTaskAdded);
		}

		private void WorkupTaskView (GanttTaskView view)
		{
			/// The map is set here before model_NewTaskAdded() handles the corresponding NewTaskAdded event.
			_taskToViewMap [view.Task] = view;
			view.ExpandedChanged += IsExpandedChanged;
		}

		#endregion

		#region Events (1)

		private EventHandler _rowVisibilityChanged;
		/// <summary>
		/// Raised when row visibility(row) changed
		/// </summary>
		public event EventHandler RowVisiblityChanged
		{
			add
			{
				EventHandler _oldHandler;
				EventHandler _currentHandler = _rowVisibilityChanged;

				do
				{
					_oldHandler = _currentHandler;
					// Delegates cannot be changed in place, so a new combined delegate is swapped
					// in and the swap is retried if another thread changed the field meanwhile.
					EventHandler _newHandler = (EventHandler)System.Delegate.Combine (_oldHandler, value);
					_currentHandler = System.Threading.Interlocked.CompareExchange<EventHandler> (ref _rowVisibilityChanged, _newHandler, _oldHandler);
				} while (_currentHandler != _oldHandler);
			}
			remove
			{
				EventHandler _oldHandler;
				EventHandler _currentHandler = _rowVisibilityChanged;

				do
				{
					_oldHandler = _currentHandler;
					EventHandler _newHandler = (EventHandler)System.Delegate.Remove (_oldHandler, value);
					_currentHandler = System.Threading.Interlocked.CompareExchange<EventHandler> (ref _rowVisibilityChanged, _newHandler, _oldHandler);
				} while (_currentHandler != _oldHandler);
			}
		}

		#endregion

		#region Fields (1)

		private GanttModel _model;

		#endregion
	}
}
